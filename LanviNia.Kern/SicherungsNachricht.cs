/*
 * Record bundling raw bytes with MailKit message flags, a timestamp and text fields.
 */
using MailKit;

namespace LanviNia.Kern;

/// <summary>
/// Hinweis may be omitted by callers and then defaults to empty.
/// </summary>
public sealed record SicherungsNachricht(
    byte[] Roh,
    string Betreff,
    string Von,
    MessageFlags Flags,
    DateTimeOffset Datum,
    string Hinweis = "");
