using System.Text;
using System.Text.Json.Nodes;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace LanviNia.Tests;

/// <summary>Gegen Dovecot und aiosmtpd aus stubs/dienste/mail.sh; jeder Test beginnt mit leeren Postfächern von anna und bert.</summary>
public sealed class MailTests : IDisposable
{
    static readonly int Imap = int.Parse(Environment.GetEnvironmentVariable("LANVINIA_TEST_IMAP")!), Smtp = int.Parse(Environment.GetEnvironmentVariable("LANVINIA_TEST_SMTP")!);
    readonly TestDienst t = new();

    public MailTests()
    {
        foreach (var n in new[] { "anna", "bert" })
            try { Directory.Delete(Path.Combine(Environment.GetEnvironmentVariable("LANVINIA_LAUF")!, "mail", n + "@localhost"), true); } catch (DirectoryNotFoundException) { }
    }

    public void Dispose() => t.Dispose();

    static async Task Senden(string an, string betreff, MimeEntity? inhalt = null)
    {
        using var c = new SmtpClient();
        await c.ConnectAsync("127.0.0.1", Smtp, SecureSocketOptions.None);
        await c.SendAsync(new MimeMessage(new[] { new MailboxAddress("Carla", "carla@example.org") }, new[] { MailboxAddress.Parse(an + "@localhost") },
            betreff, inhalt ?? new TextPart("plain") { Text = "Hallo " + betreff }));
    }

    static async Task<ImapClient> Server(string n)
    {
        var c = new ImapClient();
        await c.ConnectAsync("127.0.0.1", Imap, SecureSocketOptions.None);
        await c.AuthenticateAsync(n + "@localhost", n + "-geheim");
        return c;
    }

    async Task<string> Konto(string n, string? id = null, string? kennwort = null) => (string)(await t.Rufen("kontoSpeichern", new
    {
        id, name = n, adresse = n + "@localhost", kennwort = kennwort ?? n + "-geheim",
        eingang = new { host = "127.0.0.1", port = Imap, sicher = "keine" }, ausgang = new { host = "127.0.0.1", port = Smtp, sicher = "keine" },
    }))!["id"]!;

    async Task<JsonNode> O(string konto, string rolle) => (await t.Rufen("ordner"))!.AsArray().First(o => (string)o!["konto"]! == konto && (string)o["rolle"]! == rolle)!;
    async Task<long> Id(string konto, string rolle) => (long)(await O(konto, rolle))["id"]!;
    async Task<int> Zahl(string konto, string rolle) => (int)(await O(konto, rolle))["anzahl"]!;
    async Task<List<long>> Ids(string konto, string rolle) => (await t.Rufen("liste", new { ordner = await Id(konto, rolle) }))!.AsArray().Select(m => (long)m!["id"]!).ToList();

    static async Task Bis(Func<Task<bool>> ok)
    {
        for (var i = 0; i < 100 && !await ok(); i++) await Task.Delay(100);
        Assert.True(await ok());
    }

    [Fact]
    public async Task KontoSuchenPruefenSpeichernOrdnenLeerenEntfernen()
    {
        var s = (await t.Rufen("kontoSuchen", new { adresse = "anna@localhost" }))!;
        Assert.Equal("localhost " + Imap + " keine anna@localhost", string.Join(" ", s["eingang"]!.AsObject().Select(e => e.Value)));
        Assert.Equal(Smtp, (int)s["ausgang"]!["port"]!);
        Assert.True((bool)(await t.Rufen("kontoPruefen", new { adresse = "anna@localhost", kennwort = "anna-geheim", eingang = s["eingang"], ausgang = s["ausgang"] }))!);
        Assert.Equal("Posteingang: Authentication failed.", await t.Fehler("kontoPruefen", new { adresse = "anna@localhost", kennwort = "falsch", eingang = s["eingang"], ausgang = s["ausgang"] }));
        await Senden("anna", "eins");
        string a = await Konto("anna"), b = await Konto("bert");
        await t.Rufen("kontoReihe", new { ids = new[] { b } });
        Assert.Equal(new[] { b, a }, (await t.Rufen("konten"))!.AsArray().Select(k => (string)k!["id"]!));
        var mail = (await Ids(a, "posteingang")).Single();
        Assert.Equal("Hallo eins", ((string)(await t.Rufen("mail", new { id = mail }))!["text"]!).Trim());
        async Task<int> Geladen() => (int)(await t.Rufen("speicher"))!.AsArray().Single(k => (string)k!["konto"]! == a)!["geladen"]!;
        Assert.Equal(1, await Geladen());
        await t.Rufen("kontoLeeren", new { id = a });
        Assert.Equal(0, await Geladen());
        Assert.Equal("Hallo eins", ((string)(await t.Rufen("mail", new { id = mail }))!["text"]!).Trim());
        Assert.Equal(1, await Geladen());
        await t.Rufen("kontoEntfernen", new { id = a });
        Assert.Equal(new[] { b }, (await t.Rufen("konten"))!.AsArray().Select(k => (string)k!["id"]!));
        Assert.DoesNotContain((await t.Rufen("ordner"))!.AsArray(), o => (string)o!["konto"]! == a);
    }

    [Fact]
    public async Task AbrufenBringtNeueUndMeldetSieEinmalNieDieSchonDaWaren()
    {
        await Senden("anna", "alt");
        var a = await Konto("anna");
        for (var i = 0; i < 3; i++) await Senden("anna", "neu" + i);
        await t.Rufen("abrufen");
        Assert.Equal(4, await Zahl(a, "posteingang"));
        List<string> Gemeldet() { lock (t.Host.Mails) return t.Host.Mails.SelectMany(l => l).Select(m => m.Betreff).OrderBy(x => x).ToList(); }
        Assert.Equal(new[] { "neu0", "neu1", "neu2" }, Gemeldet());
        await t.Rufen("abrufen");
        Assert.Equal(3, Gemeldet().Count);
        // Ohne Abruf: das Warten auf dem Server (IDLE) holt und meldet die nächste.
        await Senden("anna", "neu3");
        await Bis(async () => Gemeldet().Count == 4);
        Assert.Equal(5, await Zahl(a, "posteingang"));
        lock (t.Ereignisse) Assert.Equal(t.Host.Mails.Count, t.Ereignisse.Count(e => e.Contains("\"e\":\"neueMails\"")));
        await t.Rufen("ordnerAbgleichen", new { ordner = await Id(a, "posteingang") });
        Assert.Equal(5, await Zahl(a, "posteingang"));
    }

    [Fact]
    public async Task ListeNeuesteZuerstMailTextHtmlUndMultipartSpeicher()
    {
        await Senden("anna", "text");
        await Senden("anna", "html", new TextPart("html") { Text = "<p>Hallo <b>Welt</b> &amp; mehr</p>" });
        var b = new BodyBuilder { TextBody = "Teil Text", HtmlBody = "<p><img src=\"cid:bild1\"></p>" };
        b.LinkedResources.Add("bild.png", new byte[] { 1, 2, 3 }).ContentId = "bild1";
        b.Attachments.Add("plan.txt", Encoding.UTF8.GetBytes("Plan"));
        await Senden("anna", "multi", b.ToMessageBody());
        var a = await Konto("anna");
        var ids = await Ids(a, "posteingang");
        var m = new List<JsonNode>();
        foreach (var id in ids) m.Add((await t.Rufen("mail", new { id }))!);
        Assert.Equal(new[] { "multi", "html", "text" }, m.Select(x => (string)x["betreff"]!));
        Assert.Contains("Hallo text", (string)m[2]["html"]!);
        Assert.Equal("Hallo Welt & mehr", (string)m[1]["text"]!);
        Assert.Equal("Teil Text", ((string)m[0]["text"]!).Trim());
        Assert.Contains("src=\"data:image/png;base64,AQID\"", (string)m[0]["html"]!);
        Assert.Equal("0 plan.txt text/plain", string.Join(" ", m[0]["anhaenge"]!.AsArray().Single()!.AsObject().Select(e => e.Value)));
        Assert.True((long)(await t.Rufen("speicher"))!.AsArray().Single()!["bytes"]! > 0);
    }

    [Fact]
    public async Task KennzeichenAufDemServerVerschiebenImKontoZwischenKontenUndAlsKopie()
    {
        for (var i = 0; i < 4; i++) await Senden("anna", "m" + i);
        string a = await Konto("anna"), b = await Konto("bert");
        var ids = await Ids(a, "posteingang");
        await t.Rufen("kennzeichen", new { ids = ids.Take(2), art = "gelesen", an = true });
        await t.Rufen("kennzeichen", new { ids = ids.Take(1), art = "markiert", an = true });
        await t.Rufen("kennzeichen", new { ids = ids.Skip(1).Take(1), art = "gelesen", an = false });
        using (var c = await Server("anna"))
        {
            await c.Inbox.OpenAsync(FolderAccess.ReadOnly);
            var f = (await c.Inbox.FetchAsync(0, -1, MessageSummaryItems.Flags | MessageSummaryItems.Envelope)).OrderBy(s => s.Envelope.Subject).Select(s => s.Flags!.Value & ~MessageFlags.Recent);
            Assert.Equal("None None None Seen, Flagged", string.Join(" ", f));
        }
        Assert.Equal(1, (int)(await t.Rufen("verschieben", new { ids = ids.Take(1), ziel = await Id(a, "archiv") }))!);
        Assert.Equal(1, await Zahl(a, "archiv"));
        var quelle = $"\"geaendert\",\"d\":{{\"konto\":\"{a}\",\"ordner\":{await Id(a, "posteingang")}}}";
        lock (t.Ereignisse) t.Ereignisse.Clear();
        Assert.Equal(1, (int)(await t.Rufen("verschieben", new { ids = ids.Skip(1).Take(1), ziel = await Id(b, "posteingang") }))!);
        lock (t.Ereignisse) Assert.Contains(t.Ereignisse, e => e.Contains(quelle));
        Assert.Equal(1, (int)(await t.Rufen("verschieben", new { ids = ids.Skip(2).Take(1), ziel = await Id(b, "posteingang"), kopieren = true }))!);
        await Bis(async () => await Zahl(b, "posteingang") == 2);
        Assert.Equal(2, await Zahl(a, "posteingang"));
    }

    [Fact]
    public async Task SpamArchivZurueckLoeschenUndLeerenMitEinemScheiterndenKonto()
    {
        for (var i = 0; i < 3; i++) await Senden("anna", "m" + i);
        string a = await Konto("anna"), b = await Konto("bert");
        var ids = await Ids(a, "posteingang");
        Assert.Equal(2, (int)(await t.Rufen("rolleVerschieben", new { ids = ids.Take(2), rolle = "spam" }))!);
        await t.Rufen("rolleVerschieben", new { ids = ids.Take(1), rolle = "posteingang" });
        Assert.Equal(1L, t.Dienst.Ablage.Wert("SELECT COUNT(*) FROM spam_nichtspam WHERE konto=$k", ("$k", a)));
        await t.Rufen("rolleVerschieben", new { ids = ids.Skip(2), rolle = "archiv" });
        Assert.Equal((1, 1, 1), (await Zahl(a, "posteingang"), await Zahl(a, "spam"), await Zahl(a, "archiv")));
        Assert.Equal(1, (int)(await t.Rufen("loeschen", new { ids = ids.Take(1) }))!);
        Assert.Equal((0, 1), (await Zahl(a, "posteingang"), await Zahl(a, "papierkorb")));
        await t.Rufen("loeschen", new { ids = ids.Take(1) });
        Assert.Equal(0, await Zahl(a, "papierkorb"));
        await Konto("bert", b, "falsch");
        var r = (await t.Rufen("rolleLeeren", new { rolle = "spam" }))!;
        Assert.StartsWith("bert@localhost: ", (string)r["fehler"]!.AsArray().Single()!);
        Assert.Equal(1, (int)r["anzahl"]!);
        Assert.Equal(1, (int)(await t.Rufen("rolleLeeren", new { rolle = "papierkorb", konto = a }))!["anzahl"]!);
        using var c = await Server("anna");
        var korb = await c.GetFolderAsync("Trash");
        await korb.OpenAsync(FolderAccess.ReadOnly);
        Assert.Equal(0, korb.Count);
    }

    [Fact]
    public async Task OrdnerRollenAbosAnlegenLoeschenUndAufDemServerNeuAngelegte()
    {
        await Senden("anna", "alt");
        var a = await Konto("anna");
        Assert.Equal("Archive:archiv Drafts:entwuerfe INBOX:posteingang Junk:spam Sent:gesendet Trash:papierkorb",
            string.Join(" ", (await t.Rufen("ordner"))!.AsArray().Select(o => o!["pfad"] + ":" + o["rolle"])));
        // Der Name einer Rolle, die Archive schon per Special-Use hat, gibt keine zweite.
        var neu = (await t.Rufen("ordnerAnlegen", new { konto = a, name = "Archiv" }))!;
        var o = (await t.Rufen("ordner"))!.AsArray().Single(x => (long)x!["id"]! == (long)neu["id"]!)!;
        Assert.Equal("Archiv  1", o["pfad"] + " " + o["rolle"] + " " + o["sichtbar"]);
        Assert.Contains((await t.Rufen("ordnerAbos", new { konto = a }))!.AsArray(), x => (string)x!["pfad"]! == "Archiv" && (bool)x["abo"]!);
        var abos = (await t.Rufen("ordnerAbosSetzen", new { konto = a, pfade = new[] { "INBOX" } }))!.AsArray();
        Assert.Equal(0, (int)abos.Single(x => (string)x!["pfad"]! == "Archiv")!["sichtbar"]!);
        await t.Rufen("ordnerLoeschen", new { ordner = (long)neu["id"]! });
        Assert.DoesNotContain((await t.Rufen("ordner"))!.AsArray(), x => (string)x!["pfad"]! == "Archiv");
        // Ein anderes Programm löscht einen Ordner und legt Archive neu an: der nächste Abruf baut beide neu auf.
        var p = (long)(await t.Rufen("ordnerAnlegen", new { konto = a, name = "Projekte" }))!["id"]!;
        await t.Rufen("rolleVerschieben", new { ids = await Ids(a, "posteingang"), rolle = "archiv" });
        using (var c = await Server("anna"))
        {
            await (await c.GetFolderAsync("Projekte")).DeleteAsync();
            await (await c.GetFolderAsync("Archive")).DeleteAsync();
            await (await c.GetFolder(c.PersonalNamespaces[0]).CreateAsync("Archive", true)).AppendAsync(new MimeMessage(new[] { MailboxAddress.Parse("x@example.org") }, new[] { MailboxAddress.Parse("anna@localhost") }, "ersatz", new TextPart("plain")), MessageFlags.None);
        }
        await t.Rufen("abrufen", new { });
        Assert.DoesNotContain((await t.Rufen("ordner"))!.AsArray(), x => (long)x!["id"]! == p);
        Assert.Equal("ersatz", (string)(await t.Rufen("liste", new { ordner = await Id(a, "archiv") }))!.AsArray().Single()!["betreff"]!);
    }
}
