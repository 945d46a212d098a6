using System.Text.Json.Nodes;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace LanviNia.Tests;

/// <summary>Sicherungen zweier Konten auf dem Dovecot aus stubs/dienste/mail.sh, in einen eigenen Sicherungsordner.</summary>
public sealed class SicherungTests : IDisposable
{
    static readonly int Imap = int.Parse(Environment.GetEnvironmentVariable("LANVINIA_TEST_IMAP")!), Smtp = int.Parse(Environment.GetEnvironmentVariable("LANVINIA_TEST_SMTP")!);
    readonly TestDienst t = new();
    string anna = "", bert = "";

    public void Dispose() => t.Dispose();
    Task<JsonNode?> R(string m, object? p = null) => t.Rufen(m, p);

    /// <summary>Leere Postfächer, zwei Mails an anna, eine an bert, beide Konten angelegt und der Sicherungsordner gewählt.</summary>
    async Task Anlegen()
    {
        foreach (var n in new[] { "anna", "bert" })
            if (Path.Combine(Environment.GetEnvironmentVariable("LANVINIA_LAUF")!, "mail", n + "@localhost") is var d && Directory.Exists(d)) Directory.Delete(d, true);
        using (var c = new SmtpClient())
        {
            await c.ConnectAsync("127.0.0.1", Smtp, SecureSocketOptions.None);
            foreach (var (an, betreff) in new[] { ("anna", "eins"), ("anna", "zwei"), ("bert", "drei") })
                await c.SendAsync(new MimeMessage(new[] { MailboxAddress.Parse("c@example.org") }, new[] { MailboxAddress.Parse(an + "@localhost") }, betreff, new TextPart { Text = betreff }));
        }
        async Task<string> Konto(string n) => (string)(await R("kontoSpeichern", new
        {
            adresse = n + "@localhost", kennwort = n + "-geheim", eingang = new { host = "127.0.0.1", port = Imap }, ausgang = new { host = "127.0.0.1", port = Smtp },
        }))!["id"]!;
        anna = await Konto("anna"); bert = await Konto("bert");
        t.Host.Ordner = Path.Combine(t.Ordner, "sicherung");
        Assert.Equal(Path.GetFullPath(t.Host.Ordner), (string)(await R("sicherungOrdner"))!);
    }

    async Task<long> Ordner(string konto, string feld, string wert) =>
        (long)(await R("ordner"))!.AsArray().First(o => (string)o!["konto"]! == konto && (string)o[feld]! == wert)!["id"]!;

    [Fact]
    public async Task ErstellenListeLesenUndMail()
    {
        await Anlegen();
        var laeuft = R("sicherungErstellen");
        Assert.Equal("Eine Sicherung läuft bereits.", await t.Fehler("sicherungErstellen"));
        var neu = (await laeuft)!;
        Assert.Equal((3, 0), ((int)neu["anzahl"]!, (int)neu["warnungen"]!));
        var id = (string)neu["id"]!;
        Assert.Equal(id, (string)(await R("sicherungen"))!["staende"]![0]!["id"]!);
        var stand = (await R("sicherungLesen", new { id }))!;
        Assert.Equal(new[] { "drei", "eins", "zwei" }, stand["mails"]!.AsArray().Select(m => (string)m!["betreff"]!).OrderBy(b => b));
        Assert.Contains(stand["ordner"]!.AsArray(), o => (string)o!["konto"]! == bert && (string)o["pfad"]! == "Archive");
        var i = stand["mails"]!.AsArray().Select(m => (string)m!["betreff"]!).ToList().IndexOf("zwei");
        Assert.Equal("zwei", (string)(await R("sicherungMail", new { id, index = i }))!["betreff"]!);
        Assert.Equal("Die Nachricht fehlt in dieser Sicherung.", await t.Fehler("sicherungMail", new { id, index = 3 }));
        // Der Datenordner und der Programmordner sind kein Sicherungsziel.
        foreach (var ziel in new[] { t.Ordner, AppContext.BaseDirectory })
        {
            t.Host.Ordner = ziel;
            Assert.StartsWith("Bitte einen eigenen Sicherungsordner", await t.Fehler("sicherungOrdner"));
        }
    }

    [Fact]
    public async Task GeloeschteMailsUndLeerenOrdnerZurueck()
    {
        await Anlegen();
        await R("ordnerAnlegen", new { konto = anna, name = "Leer" });
        var id = (string)(await R("sicherungErstellen"))!["id"]!;
        var mails = (await R("sicherungLesen", new { id }))!["mails"]!.AsArray();
        var annas = Enumerable.Range(0, mails.Count).Where(n => (string)mails[n]!["konto"]! == anna).ToArray();
        var eingang = await Ordner(anna, "rolle", "posteingang");
        var ids = (await R("liste", new { ordner = eingang }))!.AsArray().Select(m => (long)m!["id"]!).ToList();
        await R("loeschen", new { ids });
        await R("rolleLeeren", new { rolle = "papierkorb" });
        await R("ordnerLoeschen", new { ordner = await Ordner(anna, "pfad", "Leer") });
        Assert.Equal(2, (int)(await R("sicherungOriginalZurueck", new { id, mails = annas }))!["anzahl"]!);
        await R("abrufen");
        Assert.Equal(2, (await R("liste", new { ordner = eingang }))!.AsArray().Count);
        await R("sicherungOriginalZurueck", new { id, mails = Array.Empty<int>(), ordner = new { konto = anna, pfad = "Leer" } });
        await Ordner(anna, "pfad", "Leer");
        Assert.Equal(1, (int)(await R("sicherungZurueckholen", new { id, mails = new[] { annas[0] }, ziel = await Ordner(bert, "rolle", "archiv") }))!);
    }

    [Fact]
    public async Task DatenZurueckMitRueckweg()
    {
        await Anlegen();
        var kontakt = (string)(await R("kontaktSpeichern", new { kontakt = new { vorname = "Erika", emails = new[] { new { adresse = "erika@example.org" } } } }))!["id"]!;
        await R("kalenderNeu", new { name = "Familie" });
        await R("einstellung", new { s = "ton", w = "gong" });
        var id = (string)(await R("sicherungErstellen"))!["id"]!;
        Assert.Equal("Bitte Daten zur Wiederherstellung auswählen.", await t.Fehler("sicherungDatenZurueck", new { id }));
        await R("kontakteLoeschen", new { ids = new[] { kontakt } });
        foreach (var k in (await R("kalender"))!["kalender"]!.AsArray().Where(k => (string)k!["name"]! == "Familie")) await R("kalenderEntfernen", new { id = (string)k!["id"]! });
        await R("einstellung", new { s = "ton", w = "aus" });
        await R("kontoEntfernen", new { id = bert });
        var d = (await R("sicherungDatenZurueck", new { id, kontakte = true, kalender = true, einstellungen = true, konten = true }))!;
        Assert.True((bool)d["neustart"]! && Directory.Exists((string)d["rueckweg"]!));
        Assert.Equal("Erika", (string)(await R("kontakt", new { id = kontakt }))!["vorname"]!);
        Assert.Contains((await R("kalender"))!["kalender"]!.AsArray(), k => (string)k!["name"]! == "Familie");
        Assert.Equal("gong", (string)(await R("start"))!["einstellungen"]!["ton"]!);
        Assert.Equal(2, (await R("konten"))!.AsArray().Count);
    }
}
