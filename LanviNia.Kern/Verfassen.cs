/*
 * Turns a composed draft into a MimeMessage and sends it, or tests a server, over SMTP with
 * MailKit. Bauen fills in the header fields and feeds text, HTML with embedded images and
 * attachments into a BodyBuilder. The caller supplies a callback that returns parts of stored
 * mails to re-attach. Senden and Pruefen each open their own SmtpClient, so nothing is shared
 * between calls.
 */
using System.Text.RegularExpressions;
using MailKit.Net.Smtp;
using MailKit;
using MimeKit;
using MimeKit.Utils;

namespace LanviNia.Kern;

public static class Verfassen
{
    /// <param name="entwurf">Erlaubt das Bauen ohne Empfänger, etwa zum Speichern eines Entwurfs.</param>
    public static MimeMessage Bauen(Konto k, Entwurf e, MimeMessage? bezug, Func<long,int,MimeKit.MimeEntity?> anhangHolen, bool entwurf = false)
    {
        var m = new MimeMessage();
        // An empty or whitespace Absender falls back to the account Name as the display name.
        m.From.Add(new MailboxAddress(string.IsNullOrWhiteSpace(k.Absender) ? k.Name : k.Absender, k.Adresse));
        Liste(m.To, e.An); Liste(m.Cc, e.Cc); Liste(m.Bcc, e.Bcc);
        // Drafts skip this check so they can be saved without recipients.
        if (!entwurf && m.To.Count + m.Cc.Count + m.Bcc.Count == 0) throw new InvalidOperationException("Bitte mindestens einen Empfänger eintragen.");
        m.Subject = e.Betreff ?? "";
        // Threading headers are set only for reply and reply-all, and only when the referenced
        // mail has a Message-Id. The old References chain is copied first so that the new id comes
        // last.
        if (bezug is not null && (e.Art == "antworten" || e.Art == "allen") && !string.IsNullOrEmpty(bezug.MessageId))
        {
            m.InReplyTo = bezug.MessageId;
            foreach (var r in bezug.References) m.References.Add(r);
            m.References.Add(bezug.MessageId);
        }
        // Without plain text, the HTML is converted so the message still gets a text part.
        var b = new BodyBuilder { TextBody = string.IsNullOrWhiteSpace(e.Text) ? Html.AlsText(e.Html ?? "") : e.Text };
        if (!string.IsNullOrWhiteSpace(e.Html))
        {
            var gesehen = new Dictionary<string,string>();
            // Group 1 is the quote, group 2 the image type and group 3 the Base64 data. \1
            // requires the same closing quote. For example, src="data:image/jpeg;base64,…" becomes
            // src="cid:<new id>" with a resource named bild1.jpg.
            b.HtmlBody = Regex.Replace(e.Html, @"(?<attribut>src|background)=([""'])data:(image/[a-z0-9.+-]+);base64,([A-Za-z0-9+/=\s]+)\1",
                treffer => {
                    var t = treffer.Groups[3].Value;
                    // Identical data strings reuse the first resource's Content-Id instead of
                    // being embedded twice.
                    if (!gesehen.TryGetValue(t, out var id)) {
                        // Nicht lesbare Bilddaten bleiben unverändert stehen.
                        try {
                            var ct = ContentType.Parse(treffer.Groups[2].Value);
                            var img = b.LinkedResources.Add("bild" + (gesehen.Count+1) + "." + ct.MediaSubtype.Replace("jpeg","jpg").Replace("svg+xml","svg"), Convert.FromBase64String(t), ct);
                            img.ContentId = MimeUtils.GenerateMessageId();
                            id = img.ContentId; gesehen[t] = id;
                        } catch { return treffer.Value; }
                    }
                    return $"{treffer.Groups["attribut"].Value}={treffer.Groups[1].Value}cid:{id}{treffer.Groups[1].Value}";
                }, RegexOptions.IgnoreCase);
        }
        foreach (var a in e.Anhaenge)
        {
            // A part from a stored mail is skipped silently when the callback returns null.
            // Otherwise a file path is used, or else Daten is decoded from Base64, with
            // application/octet-stream when Typ is empty.
            if (a.AusMail > 0 && a.Nr >= 0) { var part = anhangHolen(a.AusMail, a.Nr); if (part is not null) b.Attachments.Add(part); }
            else if (a.Pfad != "") b.Attachments.Add(a.Pfad);
            else b.Attachments.Add(a.Name, Convert.FromBase64String(a.Daten), ContentType.Parse(string.IsNullOrEmpty(a.Typ)?"application/octet-stream":a.Typ));
        }
        m.Body = b.ToMessageBody();
        return m;
    }

    static void Liste(InternetAddressList l, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // Entries are split on commas and semicolons, and blank entries are dropped. Any entry
        // that fails to parse or lacks an @ aborts with an exception.
        foreach (var ziel in text.Split([',',';']).Select(s => s.Trim()).Where(s => s != ""))
        {
            if (!MailboxAddress.TryParse(ziel, out var a) || !a.Address.Contains('@')) throw new InvalidOperationException($"„{ziel}“ ist keine gültige Mailadresse.");
            l.Add(a);
        }
    }

    public static async Task Senden(Konto k, MimeMessage m, CancellationToken ct = default)
    {
        using var c = new SmtpClient { Timeout = 60_000 };
        await c.ConnectAsync(k.Ausgang.Host, k.Ausgang.Port, Postfach.Art(k.Ausgang.Sicher), ct);
        // An empty outgoing user name falls back to the incoming one. Login only happens when the
        // server advertises authentication.
        var benutzer = string.IsNullOrEmpty(k.Ausgang.Benutzer) ? k.Eingang.Benutzer : k.Ausgang.Benutzer;
        if (c.Capabilities.HasFlag(SmtpCapabilities.Authentication)) await c.AuthenticateAsync(benutzer, k.KennwortKlar, ct);
        await c.SendAsync(m, ct);
        await c.DisconnectAsync(true, ct);
    }

    /// <summary>Prüft Verbindung und Anmeldung am SMTP-Server; Fehler kommen als Ausnahme.</summary>
    public static async Task Pruefen(Server s, string kennwort, CancellationToken ct = default)
    {
        using var c = new SmtpClient { Timeout = 20_000 };
        await c.ConnectAsync(s.Host, s.Port, Postfach.Art(s.Sicher), ct);
        if (c.Capabilities.HasFlag(SmtpCapabilities.Authentication)) await c.AuthenticateAsync(s.Benutzer, kennwort, ct);
        await c.DisconnectAsync(true, ct);
    }
}
