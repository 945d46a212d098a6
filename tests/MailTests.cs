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
            if (Path.Combine(Environment.GetEnvironmentVariable("LANVINIA_LAUF")!, "mail", n + "@localhost") is var d && Directory.Exists(d)) Directory.Delete(d, true);
    }

    public void Dispose() => t.Dispose();
    Task<JsonNode?> R(string m, object? p = null) => t.Rufen(m, p);

    static async Task Senden(string betreff, MimeEntity? inhalt = null)
    {
        using var c = new SmtpClient();
        await c.ConnectAsync("127.0.0.1", Smtp, SecureSocketOptions.None);
        await c.SendAsync(new MimeMessage(new[] { MailboxAddress.Parse("c@example.org") }, new[] { MailboxAddress.Parse("anna@localhost") }, betreff, inhalt ?? new TextPart { Text = "Hallo " + betreff }));
    }

    static async Task<ImapClient> Server()
    {
        var c = new ImapClient();
        await c.ConnectAsync("127.0.0.1", Imap, SecureSocketOptions.None);
        await c.AuthenticateAsync("anna@localhost", "anna-geheim");
        return c;
    }

    async Task<string> Konto(string n, string? id = null, string? kennwort = null) => (string)(await R("kontoSpeichern", new
    {
        id, adresse = n + "@localhost", kennwort = kennwort ?? n + "-geheim",
        eingang = new { host = "127.0.0.1", port = Imap }, ausgang = new { host = "127.0.0.1", port = Smtp },
    }))!["id"]!;

    async Task<JsonArray> Ordner() => (await R("ordner"))!.AsArray();
    async Task<JsonNode> O(string k, string rolle) => (await Ordner()).First(o => (string)o!["konto"]! == k && (string)o["rolle"]! == rolle)!;
    async Task<long> Id(string k, string rolle) => (long)(await O(k, rolle))["id"]!;
    async Task<int> Zahl(string k, string rolle) => (int)(await O(k, rolle))["anzahl"]!;
    async Task<List<long>> Ids(string k, string rolle = "posteingang") => (await R("liste", new { ordner = await Id(k, rolle) }))!.AsArray().Select(m => (long)m!["id"]!).ToList();
    async Task<JsonNode> Mail(long id) => (await R("mail", new { id }))!;
    async Task<string> Text(long id) => ((string)(await Mail(id))["text"]!).Trim();
    async Task<int> Geladen() => (int)(await R("speicher"))!.AsArray()[0]!["geladen"]!;
    static async Task Bis(Func<Task<bool>> ok) { for (var i = 0; i < 100 && !await ok(); i++) await Task.Delay(100); }

    [Fact]
    public async Task Konten()
    {
        var s = (await R("kontoSuchen", new { adresse = "anna@localhost" }))!;
        Assert.Equal($"localhost {Imap} keine anna@localhost|{Smtp}", string.Join(" ", s["eingang"]!.AsObject().Select(e => e.Value)) + "|" + s["ausgang"]!["port"]);
        Assert.True((bool)(await R("kontoPruefen", new { adresse = "anna@localhost", kennwort = "anna-geheim", eingang = s["eingang"], ausgang = s["ausgang"] }))!);
        Assert.Equal("Posteingang: Authentication failed.", await t.Fehler("kontoPruefen", new { adresse = "anna@localhost", kennwort = "x", eingang = s["eingang"] }));
        await Senden("eins");
        string a = await Konto("anna"), b = await Konto("bert");
        var mail = (await Ids(a)).Single();
        Assert.Equal("Hallo eins", await Text(mail));
        Assert.Equal(1, await Geladen());
        await R("kontoLeeren", new { id = a });
        Assert.Equal(0, await Geladen());
        Assert.Equal("Hallo eins", await Text(mail));
        await R("kontoReihe", new { ids = new[] { b } });
        Assert.Equal($"{b} {a}", string.Join(" ", (await R("konten"))!.AsArray().Select(k => k!["id"])));
        await R("kontoEntfernen", new { id = a });
        Assert.Equal(b, (string)(await R("konten"))!.AsArray().Single()!["id"]!);
    }

    [Fact]
    public async Task AbrufMeldetNeueEinmalNichtDieSchonDaWaren()
    {
        await Senden("alt");
        var a = await Konto("anna");
        for (var i = 0; i < 3; i++) await Senden("neu" + i);
        await R("abrufen");
        Assert.Equal(4, await Zahl(a, "posteingang"));
        string Gemeldet() { lock (t.Host.Mails) return string.Join(" ", t.Host.Mails.SelectMany(l => l).Select(m => m.Betreff).OrderBy(x => x)); }
        Assert.Equal("neu0 neu1 neu2", Gemeldet());
        await R("abrufen");
        // Ohne Abruf: das Warten auf dem Server (IDLE) holt und meldet die nächste, einmal.
        await Senden("neu3");
        await Bis(async () => Gemeldet().Length > 14);
        Assert.Equal("neu0 neu1 neu2 neu3", Gemeldet());
        lock (t.Ereignisse) Assert.Equal(t.Host.Mails.Count, t.Ereignisse.Count(e => e.Contains("\"neueMails\"")));
        Assert.True((bool)(await R("ordnerAbgleichen", new { ordner = await Id(a, "posteingang") }))!);
    }

    [Fact]
    public async Task ListeUndMailTextHtmlMultipart()
    {
        await Senden("text");
        await Senden("html", new TextPart("html") { Text = "<p>Hallo <b>Welt</b> &amp; mehr</p>" });
        var b = new BodyBuilder { TextBody = "Teil", HtmlBody = "<img src=\"cid:b1\">" };
        b.LinkedResources.Add("b.png", new byte[] { 1, 2, 3 }).ContentId = "b1";
        b.Attachments.Add("plan.txt", Encoding.UTF8.GetBytes("Plan"));
        await Senden("multi", b.ToMessageBody());
        var m = new List<JsonNode>();
        foreach (var id in await Ids(await Konto("anna"))) m.Add(await Mail(id));
        Assert.Equal("multi html text", string.Join(" ", m.Select(x => x["betreff"])));
        Assert.Contains("Hallo text", (string)m[2]["html"]!);
        Assert.Equal("Hallo Welt & mehr", (string)m[1]["text"]!);
        Assert.Equal("Teil|<img src=\"data:image/png;base64,AQID\">|0 plan.txt text/plain",
            m[0]["text"] + "|" + m[0]["html"] + "|" + string.Join(" ", m[0]["anhaenge"]![0]!.AsObject().Select(e => e.Value)));
        Assert.Equal(3, await Geladen());
    }

    [Fact]
    public async Task KennzeichenUndVerschieben()
    {
        for (var i = 0; i < 4; i++) await Senden("m" + i);
        string a = await Konto("anna"), b = await Konto("bert");
        var ids = await Ids(a);
        await R("kennzeichen", new { ids = ids.Take(2), art = "gelesen", an = true });
        await R("kennzeichen", new { ids = ids.Take(1), art = "markiert", an = true });
        await R("kennzeichen", new { ids = ids.Skip(1).Take(1), art = "gelesen", an = false });
        using (var c = await Server())
        {
            await c.Inbox.OpenAsync(FolderAccess.ReadOnly);
            var f = await c.Inbox.FetchAsync(0, -1, MessageSummaryItems.Flags | MessageSummaryItems.Envelope);
            Assert.Equal("None None None Seen, Flagged", string.Join(" ", f.OrderBy(s => s.Envelope.Subject).Select(s => s.Flags & ~MessageFlags.Recent)));
        }
        await R("verschieben", new { ids = ids.Take(1), ziel = await Id(a, "archiv") });
        Assert.Equal(1, await Zahl(a, "archiv"));
        // Zwischen Konten wird der Quellordner gemeldet.
        var quelle = $"\"geaendert\",\"d\":{{\"konto\":\"{a}\",\"ordner\":{await Id(a, "posteingang")}}}";
        lock (t.Ereignisse) t.Ereignisse.Clear();
        Assert.Equal(1, (int)(await R("verschieben", new { ids = ids.Skip(1).Take(1), ziel = await Id(b, "posteingang") }))!);
        lock (t.Ereignisse) Assert.Contains(t.Ereignisse, e => e.Contains(quelle));
        await R("verschieben", new { ids = ids.Skip(2).Take(1), ziel = await Id(b, "posteingang"), kopieren = true });
        await Bis(async () => await Zahl(b, "posteingang") == 2);
        Assert.Equal((2, 2), (await Zahl(a, "posteingang"), await Zahl(b, "posteingang")));
    }

    [Fact]
    public async Task RollenLoeschenUndLeerenMitScheiterndemKonto()
    {
        for (var i = 0; i < 3; i++) await Senden("m" + i);
        string a = await Konto("anna"), b = await Konto("bert");
        var ids = await Ids(a);
        await R("rolleVerschieben", new { ids = ids.Take(2), rolle = "spam" });
        await R("rolleVerschieben", new { ids = ids.Take(1), rolle = "posteingang" });
        Assert.Equal(1L, t.Dienst.Ablage.Wert("SELECT COUNT(*) FROM spam_nichtspam"));
        await R("rolleVerschieben", new { ids = ids.Skip(2), rolle = "archiv" });
        Assert.Equal((1, 1, 1), (await Zahl(a, "posteingang"), await Zahl(a, "spam"), await Zahl(a, "archiv")));
        await R("loeschen", new { ids = ids.Take(1) });
        Assert.Equal((0, 1), (await Zahl(a, "posteingang"), await Zahl(a, "papierkorb")));
        await R("loeschen", new { ids = ids.Take(1) });
        Assert.Equal(0, await Zahl(a, "papierkorb"));
        await Konto("bert", b, "falsch");
        var r = (await R("rolleLeeren", new { rolle = "spam" }))!;
        Assert.Equal("1 bert@localhost: Authentication failed.", r["anzahl"] + " " + r["fehler"]![0]);
        Assert.Equal(1, (int)(await R("rolleLeeren", new { rolle = "papierkorb", konto = a }))!["anzahl"]!);
        await R("abrufen");
        Assert.Equal(0, await Zahl(a, "papierkorb"));
    }

    [Fact]
    public async Task OrdnerRollenAbosUndVomServerGeaenderte()
    {
        await Senden("alt");
        var a = await Konto("anna");
        Assert.Equal("Archive:archiv Drafts:entwuerfe INBOX:posteingang Junk:spam Sent:gesendet Trash:papierkorb", string.Join(" ", (await Ordner()).Select(o => o!["pfad"] + ":" + o["rolle"])));
        // Der Name einer Rolle, die Archive schon durch Special-Use hat, gibt keine zweite.
        var neu = (long)(await R("ordnerAnlegen", new { konto = a, name = "Archiv" }))!["id"]!;
        JsonNode Neu(JsonNode? l) => l!.AsArray().Single(x => (long)x!["id"]! == neu)!;
        var o = Neu(await Ordner());
        Assert.Equal("Archiv  1", o["pfad"] + " " + o["rolle"] + " " + o["sichtbar"]);
        Assert.Contains((await R("ordnerAbos", new { konto = a }))!.AsArray(), x => x!["pfad"] + " " + x["abo"] == "Archiv true");
        Assert.Equal(0, (int)Neu(await R("ordnerAbosSetzen", new { konto = a, pfade = new[] { "INBOX" } }))["sichtbar"]!);
        await R("ordnerLoeschen", new { ordner = neu });
        Assert.DoesNotContain(await Ordner(), x => (long)x!["id"]! == neu);
        // Ein anderes Programm löscht Projekte und legt Archive neu an: der nächste Abruf baut beide neu auf.
        neu = (long)(await R("ordnerAnlegen", new { konto = a, name = "Projekte" }))!["id"]!;
        await R("rolleVerschieben", new { ids = await Ids(a), rolle = "archiv" });
        using (var c = await Server())
        {
            await (await c.GetFolderAsync("Projekte")).DeleteAsync();
            await (await c.GetFolderAsync("Archive")).DeleteAsync();
            var f = await c.GetFolder(c.PersonalNamespaces[0]).CreateAsync("Archive", true);
            await f.AppendAsync(new MimeMessage(new[] { MailboxAddress.Parse("x@example.org") }, new InternetAddress[0], "ersatz", new TextPart()), MessageFlags.None);
        }
        await R("abrufen");
        Assert.DoesNotContain(await Ordner(), x => (long)x!["id"]! == neu);
        Assert.Equal("ersatz", (string)(await R("liste", new { ordner = await Id(a, "archiv") }))!.AsArray().Single()!["betreff"]!);
    }
}
