using System.Text.Json;
using System.Text.Json.Serialization;
using MailKit;
using MimeKit;

namespace LanviNia.Kern;

/// <summary>
/// Sicherungsstände in einem Ordner: je Stand ein Unterordner mit stand.json, den Nachrichten als .eml unter mails/
/// und den Datendateien unter daten/. stand.json wird zuletzt geschrieben; ein Ordner ohne sie ist kein Stand.
/// </summary>
public sealed class Sicherung
{
    public string Ordner { get; }
    public Sicherung(string ordner) { Ordner = ordner; }

    /// <summary>Sichert jedes Konto so, wie es auf dem Server liegt, samt leerer Ordner, und die Datendateien.</summary>
    public async Task<Stand> Erstellen(IEnumerable<Postfach> postfaecher, Func<Dictionary<string, byte[]>> daten, CancellationToken ct)
    {
        var (id, ziel) = Neu("");
        try
        {
            var mails = new List<Mail>();
            var ordner = new List<SicherungsOrdner>();
            Directory.CreateDirectory(Path.Combine(ziel, "mails"));
            foreach (var pf in postfaecher)
                await pf.SicherungLesen(pfad => ordner.Add(new(pf.KontoId, pfad)), (pfad, n) =>
                {
                    var datei = Path.Combine(id, "mails", mails.Count + ".eml");
                    File.WriteAllBytes(Path.Combine(Ordner, datei), n.Roh);
                    mails.Add(new Mail(pf.KontoId, pfad, n.Flags, n.Datum, n.Hinweis, n.Betreff, n.Von, datei));
                }, ct);
            return Ablegen(new Stand(id, DateTime.Now, mails, ordner, daten()), ziel);
        }
        catch { try { Directory.Delete(ziel, true); } catch { } throw; }
    }

    /// <summary>Die Stände, der neueste zuerst.</summary>
    public object Liste() => !Directory.Exists(Ordner) ? new List<object>() : Directory.GetDirectories(Ordner)
        .Where(d => File.Exists(Path.Combine(d, "stand.json"))).Select(d => Lesen(Path.GetFileName(d)))
        .OrderByDescending(s => s.Zeit)
        .Select(s => new { s.Id, s.Zeit, anzahl = s.Mails.Count, warnungen = s.Mails.Count(m => m.Grund != ""), daten = s.Daten != null }).ToList();

    public Stand Lesen(string id)
    {
        var ordner = Path.Combine(Ordner, Path.GetFileName(id ?? ""));
        if (id is null or "" || !File.Exists(Path.Combine(ordner, "stand.json"))) throw new InvalidOperationException("Diese Sicherung gibt es nicht.");
        var stand = JsonSerializer.Deserialize<Stand>(File.ReadAllBytes(Path.Combine(ordner, "stand.json")), Dienst.Json)!;
        var daten = Path.Combine(ordner, "daten");
        return stand with { Daten = Directory.Exists(daten) ? Directory.GetFiles(daten).ToDictionary(Path.GetFileName, File.ReadAllBytes) : null };
    }

    public MimeMessage Nachricht(Mail mail) => MimeMessage.Load(Path.Combine(Ordner, mail.Datei));

    /// <summary>Legt die jetzigen Datendateien vor einer Wiederherstellung als eigenen Stand ab; der Pfad ist der Rückweg.</summary>
    public string VorWiederherstellung(Dictionary<string, byte[]> daten)
    {
        var (id, ziel) = Neu("-vor-wiederherstellung");
        Ablegen(new Stand(id, DateTime.Now, new(), new(), daten), ziel);
        return ziel;
    }

    private (string id, string ziel) Neu(string zusatz)
    {
        var id = DateTime.Now.ToString("yyyyMMdd-HHmmss") + zusatz;
        for (var n = 2; Directory.Exists(Path.Combine(Ordner, id)); n++) id = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + n + zusatz;
        var ziel = Path.Combine(Ordner, id);
        Directory.CreateDirectory(ziel);
        return (id, ziel);
    }

    private static Stand Ablegen(Stand stand, string ziel)
    {
        Directory.CreateDirectory(Path.Combine(ziel, "daten"));
        foreach (var d in stand.Daten!) File.WriteAllBytes(Path.Combine(ziel, "daten", d.Key), d.Value);
        File.WriteAllText(Path.Combine(ziel, "stand.json"), JsonSerializer.Serialize(stand, Dienst.Json));
        return stand;
    }

    /// <summary>Die Datendateien liegen unter daten/, nicht in stand.json.</summary>
    public sealed record Stand(string Id, DateTime Zeit, List<Mail> Mails, List<SicherungsOrdner>? Ordner,
        [property: JsonIgnore] Dictionary<string, byte[]>? Daten);
    /// <summary>Eine gesicherte Nachricht; Grund sagt, warum sie nicht vollständig gelesen wurde, Datei liegt relativ zum Sicherungsordner.</summary>
    public sealed record Mail(string Konto, string Ordner, MessageFlags Flags, DateTimeOffset Datum, string Grund, string Betreff, string Von, string Datei);
    public sealed record SicherungsOrdner(string Konto, string Pfad);
}
