using MailKit;
using MimeKit;

namespace LanviNia.Kern;

/// <summary>Sicherungsstände der Konten und Daten in einem Ordner.</summary>
public sealed class Sicherung
{
    public string Ordner { get; }
    public Sicherung(string ordner) { Ordner = ordner; }

    public Task<Stand> Erstellen(IEnumerable<Postfach> postfaecher, Func<Dictionary<string, byte[]>> daten, CancellationToken ct) => throw new NotImplementedException();
    public object Liste() => throw new NotImplementedException();
    public Stand Lesen(string id) => throw new NotImplementedException();
    public MimeMessage Nachricht(Mail mail) => throw new NotImplementedException();
    public string VorWiederherstellung(Dictionary<string, byte[]> daten) => throw new NotImplementedException();

    public sealed record Stand(string Id, DateTime Zeit, List<Mail> Mails, List<SicherungsOrdner>? Ordner, Dictionary<string, byte[]>? Daten);
    public sealed record Mail(string Konto, string Ordner, MessageFlags Flags, DateTimeOffset Datum, string Grund);
    public sealed record SicherungsOrdner(string Konto, string Pfad);
}
