using System.Text.Json;
using System.Text.Json.Nodes;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace LanviNia.Kern;

/// <summary>Die Helfer der Mail-Aufträge: Liste, Lesen, Speicherplatz und die Konten einrichten.</summary>
public sealed partial class Dienst
{
    /// <summary>Die Mails eines Ordners, die neuesten zuerst; "anzahl" und "ab" blättern.</summary>
    private object Liste(JsonObject p) => Ablage.Abfrage(
        "SELECT id, betreff, von_name AS vonName, von_adresse AS vonAdresse, datum, gelesen, markiert FROM mails WHERE ordner=$o ORDER BY datum DESC, id DESC LIMIT $n OFFSET $a",
        ("$o", (long)p["ordner"]!), ("$n", (long?)p["anzahl"] ?? 500), ("$a", (long?)p["ab"] ?? 0));

    /// <summary>
    /// Eine Mail zum Lesen, geladen, wenn sie noch nicht lokal liegt. Die Anhänge tragen als nr ihre Stelle in
    /// MimeMessage.Attachments.
    /// </summary>
    private async Task<object> MailInfo(long id)
    {
        var z = Ablage.Abfrage("SELECT m.ordner, m.datei, m.gelesen, m.markiert, o.konto FROM mails m JOIN ordner o ON o.id=m.ordner WHERE m.id=$i", ("$i", id))
            .FirstOrDefault() ?? throw new InvalidOperationException("Die Mail gibt es nicht mehr.");
        var datei = (string)z["datei"]!;
        if (datei == "" || !File.Exists(Path.Combine(Ablage.Ordner, datei)))
        {
            await PostfachVon((string)z["konto"]!).Laden(id);
            datei = (string)Ablage.Wert("SELECT datei FROM mails WHERE id=$i", ("$i", id))!;
        }
        using var m = await MimeMessage.LoadAsync(Path.Combine(Ablage.Ordner, datei));
        var (text, html) = Html.Koerper(m);
        return new
        {
            id, ordner = z["ordner"], konto = z["konto"], betreff = m.Subject ?? "", von = m.From.ToString(), an = m.To.ToString(), cc = m.Cc.ToString(),
            datum = m.Date.ToUnixTimeSeconds(), gelesen = z["gelesen"], markiert = z["markiert"], text, html,
            anhaenge = m.Attachments.Select((a, nr) => new { nr, name = a.ContentDisposition?.FileName ?? a.ContentType.Name ?? "Anhang", typ = a.ContentType.MimeType }).ToList(),
        };
    }

    /// <summary>Was die lokal abgelegten Mails je Konto auf der Platte belegen.</summary>
    private Task<object> SpeicherInfo() => Task.Run<object>(() => Konten.Alle().Select(k =>
    {
        var dateien = Ablage.Abfrage("SELECT m.datei FROM mails m JOIN ordner o ON o.id=m.ordner WHERE o.konto=$k AND m.datei<>''", ("$k", k.Id))
            .Select(z => new FileInfo(Path.Combine(Ablage.Ordner, (string)z["datei"]!))).Where(f => f.Exists).ToList();
        var mails = Ablage.Wert("SELECT COUNT(*) FROM mails m JOIN ordner o ON o.id=m.ordner WHERE o.konto=$k", ("$k", k.Id));
        return new { konto = k.Id, k.Adresse, mails, geladen = dateien.Count, bytes = dateien.Sum(f => f.Length) };
    }).ToList());

    /// <summary>
    /// Sucht die Server zur Domain der Adresse: imap./smtp., mail. und die Domain selbst auf den üblichen Ports, alle
    /// zugleich; je Richtung zählt der erste in dieser Folge, der antwortet, null wenn keiner. LANVINIA_IMAP_PORTS und
    /// LANVINIA_SMTP_PORTS ersetzen die üblichen Ports.
    /// </summary>
    private async Task<object> KontoSuchen(JsonObject p)
    {
        var adresse = ((string?)p["adresse"] ?? "").Trim();
        var at = adresse.LastIndexOf('@');
        if (at < 1 || at == adresse.Length - 1) throw new InvalidOperationException("Bitte eine vollständige Mailadresse eintragen.");
        var domain = adresse.Substring(at + 1);
        async Task<Server?> Suchen(string vorsatz, string variable, string ports, Func<IMailService> neu)
        {
            var kandidaten = new[] { vorsatz, "mail.", "" }.SelectMany(h => (Environment.GetEnvironmentVariable(variable) is { Length: > 0 } e ? e : ports)
                .Split(',').Select(port => (host: h + domain, port: int.Parse(port)))).ToList();
            var sicher = await Task.WhenAll(kandidaten.Select(async k =>
            {
                using var c = neu();
                c.Timeout = 10_000;
                try { await c.ConnectAsync(k.host, k.port, SecureSocketOptions.Auto); }
                catch { return null; }
                // Auto verschlüsselt auf 993 und 465 gleich, sonst mit STARTTLS, wo der Server es anbietet.
                return k.port is 993 or 465 ? "ssl" : c.IsSecure ? "starttls" : "keine";
            }));
            var i = Array.FindIndex(sicher, s => s != null);
            return i < 0 ? null : new Server { Host = kandidaten[i].host, Port = kandidaten[i].port, Sicher = sicher[i]!, Benutzer = adresse };
        }
        var eingang = Suchen("imap.", "LANVINIA_IMAP_PORTS", "993,143", () => new ImapClient());
        var ausgang = Suchen("smtp.", "LANVINIA_SMTP_PORTS", "465,587,25", () => new SmtpClient());
        return new { eingang = await eingang, ausgang = await ausgang };
    }

    /// <summary>Das Konto aus den Feldern der Oberfläche; ohne neues "kennwort" gilt das gespeicherte, ohne Benutzer die Adresse.</summary>
    private Konto KontoAus(JsonObject p)
    {
        var k = p.Deserialize<Konto>(Json)!;
        if (k.Eingang.Benutzer == "") k.Eingang.Benutzer = k.Adresse;
        k.KennwortGeschuetzt = (string?)p["kennwort"] is { Length: > 0 } kw ? Kennwort.Schuetzen(kw) : Konten.Holen(k.Id)?.KennwortGeschuetzt ?? "";
        return k;
    }

    /// <summary>Meldet sich am IMAP- und am SMTP-Server an; scheitert es, steht die Antwort des Servers im Fehler.</summary>
    private async Task<object> KontoPruefen(JsonObject p)
    {
        var k = KontoAus(p);
        try { using var c = await Postfach.Verbinden(k); await c.DisconnectAsync(true); }
        catch (Exception ex) { throw new InvalidOperationException("Posteingang: " + Fehler.Text(ex)); }
        var aus = k.Ausgang;
        try { await Verfassen.Pruefen(new Server { Host = aus.Host, Port = aus.Port, Sicher = aus.Sicher, Benutzer = aus.Benutzer != "" ? aus.Benutzer : k.Eingang.Benutzer }, k.KennwortKlar); }
        catch (Exception ex) { throw new InvalidOperationException("Postausgang: " + Fehler.Text(ex)); }
        return true;
    }

    /// <summary>Legt das Konto an oder ändert es, gibt ihm sein Postfach und ruft es gleich ab, wenn die Lizenz es erlaubt.</summary>
    private async Task<object> KontoSpeichern(JsonObject p)
    {
        var k = KontoAus(p);
        if (string.IsNullOrEmpty(k.Id)) k.Id = Guid.NewGuid().ToString("N");
        Konten.Speichern(k);
        var pf = PostfachAnlegen(k);
        pf.KontoNeu(k);
        if (Lizenz.Darf()) { await KontoAbgleichen(k.Id); pf.WartenStarten(); }
        return new { id = k.Id, konten = KontenInfo(), ordner = OrdnerInfo() };
    }
}
