/*
 * Tests mail handling against a local IMAP/SMTP test server. The areas covered are account
 * discovery and checks, fetching and push delivery through IDLE, parsing of text, HTML and
 * multipart bodies, flags, moves within and between accounts, role folders such as spam and trash,
 * and folders changed on the server by other programs. Each test uses helpers inherited from
 * MailTest to send mail and set up the anna and bert accounts, then reads results back as JSON.
 * Server opens a separate MailKit IMAP session as anna, so a test can check what actually sits on
 * the server.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

namespace LanviNia.Tests;

public sealed class MailTests : MailTest
{
    /// <summary>
    /// Counts the mail ids in one account's folder of the given role; the inbox is the default.
    /// </summary>
    async Task<int> Zahl(string k, string rolle = "posteingang") => (await Ids(k, rolle)).Count;
    Task<JsonNode> Mail(long id) => R("mail", new { id });
    async Task<string> Text(long id) => ((string)(await Mail(id))["text"]).Trim();
    /// <summary>
    /// The "geladen" count of the first storage entry, which shows whether message bodies were
    /// loaded or cleared.
    /// </summary>
    async Task<int> Geladen() => (int)(await R("speicher"))[0]["geladen"];
    /// <summary>
    /// Polls up to 100 times at 100 ms, about ten seconds, and returns quietly even if the
    /// condition never holds; the assertion that follows then reports the failure.
    /// </summary>
    static async Task Bis(Func<Task<bool>> ok) { for (var i = 0; i < 100 && !await ok(); i++) await Task.Delay(100); }

    static async Task<ImapClient> Server()
    {
        // An IMAP session of its own, without TLS, as anna; callers dispose of it.
        var c = new ImapClient();
        await c.ConnectAsync("127.0.0.1", Imap, SecureSocketOptions.None);
        await c.AuthenticateAsync("anna@localhost", "anna-geheim");
        return c;
    }

    [Fact]
    public async Task Konten()
    {
        // Account ids in their current order, joined by spaces.
        async Task<string> K() => string.Join(" ", (await R("konten")).AsArray().Select(x => x["id"]));
        var s = await R("kontoSuchen", new { adresse = "anna@localhost" });
        // Discovery must find localhost on the IMAP port with no encryption and the address as
        // login, plus the SMTP port for sending.
        Assert.Equal($"localhost {Imap} keine anna@localhost|{Smtp}", string.Join(" ", s["eingang"].AsObject().Select(e => e.Value)) + "|" + s["ausgang"]["port"]);
        var k = new { adresse = "anna@localhost", kennwort = "anna-geheim", eingang = s["eingang"], ausgang = s["ausgang"] };
        Assert.True((bool)await R("kontoPruefen", k));
        // A wrong password fails with the server's message, prefixed by the stage that failed.
        Assert.Equal("Posteingang: Authentication failed.", await t.Fehler("kontoPruefen", new { adresse = "anna@localhost", kennwort = "x", eingang = s["eingang"] }));
        await Senden("eins");
        // Mit den gefundenen Servern und ohne id: ein neues Konto.
        var a = (string)(await R("kontoSpeichern", k))["id"];
        await Konto("bert");
        var m = (await Ids(a)).Single();
        // Reading the only mail's text loads one body, so the load count is 1.
        Assert.Equal(("Hallo eins", 1), (await Text(m), await Geladen()));
        // Clearing drops the load count to 0, but the text is still readable afterwards.
        await R("kontoLeeren", new { id = a });
        Assert.Equal(0, await Geladen());
        Assert.Equal("Hallo eins", await Text(m));
        // Naming only bert moves it to the front; the new account keeps its place behind it.
        await R("kontoReihe", new { ids = new[] { "bert" } });
        Assert.Equal("bert " + a, await K());
        await R("kontoEntfernen", new { id = a });
        Assert.Equal("bert", await K());
    }

    [Fact]
    public async Task AbrufMeldetNeueEinmalNichtDieSchonDaWaren()
    {
        // "alt" is on the server before the account exists, so it is present without being
        // announced.
        await Senden("alt");
        await Konto("anna");
        for (var i = 0; i < 3; i++) await Senden("neu" + i);
        await R("abrufen");
        Assert.Equal(4, await Zahl("anna"));
        // Subjects of every announced batch, sorted and joined; the lock guards the list the host
        // fills.
        string Gemeldet() { lock (t.Host.Mails) return string.Join(" ", t.Host.Mails.SelectMany(l => l).Select(m => m.Betreff).OrderBy(x => x)); }
        Assert.Equal("neu0 neu1 neu2", Gemeldet());
        // A second fetch must not announce the same mails again.
        await R("abrufen");
        // Ohne Abruf: das Warten auf dem Server (IDLE) holt und meldet die nächste, einmal.
        await Senden("neu3");
        // "neu0 neu1 neu2" has 14 characters, so a longer string means neu3 was announced.
        await Bis(async () => Gemeldet().Length > 14);
        Assert.Equal("neu0 neu1 neu2 neu3", Gemeldet());
        // Each announced batch must match exactly one neueMails event, so nothing is reported
        // twice.
        lock (t.Ereignisse) Assert.Equal(t.Host.Mails.Count, t.Ereignisse.Count(e => e.Contains("\"neueMails\"")));
        Assert.True((bool)await R("ordnerAbgleichen", new { ordner = await OrdnerId("anna", "posteingang") }));
        // Verließ eine Mail den Posteingang, holt das Warten die nächste neue trotzdem gleich.
        await R("loeschen", new { ids = (await Ids("anna")).Take(1) });
        await Senden("neu4");
        // With four subjects the string has 19 characters, so a longer one means neu4 arrived.
        await Bis(async () => Gemeldet().Length > 19);
        Assert.Equal("neu0 neu1 neu2 neu3 neu4", Gemeldet());
        // Nach der Probezeit holt auch das Warten nichts mehr.
        t.Lizenzdaten("probeStart", "2000-01-01T00:00:00Z");
        await Senden("neu5");
        // Six mails were fetched and one was deleted, so the count stays at 5 because neu5 never
        // comes in.
        await Task.Delay(2000);
        Assert.Equal(5, await Zahl("anna"));
    }

    [Fact]
    public async Task ListeUndMailTextHtmlMultipart()
    {
        await Senden("text");
        await Senden("html", new TextPart("html") { Text = "<p>Hallo <b>Welt</b> &amp; mehr</p>" });
        var b = new BodyBuilder { TextBody = "Teil", HtmlBody = "<img src=\"cid:b1\">" };
        b.LinkedResources.Add("b.png", new byte[] { 1, 2, 3 }).ContentId = "b1";
        b.Attachments.Add("plan.txt", new byte[] { 80 });
        // Three shapes of mail: plain text, HTML only, and multipart with text and HTML, an inline
        // image referenced as cid:b1 and a small attachment.
        await Senden("multi", b.ToMessageBody());
        await Konto("anna");
        var m = new List<JsonNode>();
        foreach (var id in await Ids("anna")) m.Add(await Mail(id));
        // The ids list the most recently sent mail first.
        Assert.Equal("multi html text", string.Join(" ", m.Select(x => x["betreff"])));
        // A text-only mail still has an html field, and it contains the text.
        Assert.Contains("Hallo text", (string)m[2]["html"]);
        // For an HTML-only mail, the text comes from the HTML with the tags removed and &amp;
        // decoded.
        Assert.Equal("Hallo Welt & mehr", (string)m[1]["text"]);
        // The inline image's content is embedded as a base64 data URI in place of cid:b1; the
        // first attachment's fields are joined in order, ending with its name and type.
        Assert.Equal("Teil|<img src=\"data:image/png;base64,AQID\">|0 plan.txt text/plain",
            Felder(m[0], "text", "html") + "|" + string.Join(" ", m[0]["anhaenge"][0].AsObject().Select(e => e.Value)));
        // Opening all three mails loaded three bodies.
        Assert.Equal(3, await Geladen());
    }

    [Fact]
    public async Task KennzeichenUndVerschieben()
    {
        for (var i = 0; i < 4; i++) await Senden("m" + i);
        await BeideKonten();
        var ids = await Ids("anna");
        // Afterwards the first id is read and flagged, the second is read and then unread again,
        // and the rest are untouched.
        await R("kennzeichen", new { ids = ids.Take(2), art = "gelesen", an = true });
        await R("kennzeichen", new { ids = ids.Take(1), art = "markiert", an = true });
        await R("kennzeichen", new { ids = ids.Skip(1).Take(1), art = "gelesen", an = false });
        using (var c = await Server())
        {
            await c.Inbox.OpenAsync(FolderAccess.ReadOnly);
            // Recent is masked out below because the IMAP server sets that flag itself.
            var f = await c.Inbox.FetchAsync(0, -1, MessageSummaryItems.Flags | MessageSummaryItems.Envelope);
            // Sorted by subject from m0 to m3, the read and flagged mail is last, so Ids lists m3
            // first.
            Assert.Equal("None None None Seen, Flagged", string.Join(" ", f.OrderBy(s => s.Envelope.Subject).Select(s => s.Flags & ~MessageFlags.Recent)));
        }
        await R("verschieben", new { ids = ids.Take(1), ziel = await OrdnerId("anna", "archiv") });
        Assert.Equal(1, await Zahl("anna", "archiv"));
        // Zwischen Konten wird der Quellordner gemeldet.
        var quelle = $"\"geaendert\",\"d\":{{\"konto\":\"anna\",\"ordner\":{await OrdnerId("anna", "posteingang")}}}";
        var ziel = await OrdnerId("bert", "posteingang");
        // Clearing the events first makes sure the match below comes from this move.
        lock (t.Ereignisse) t.Ereignisse.Clear();
        Assert.Equal(1, (int)await R("verschieben", new { ids = ids.Skip(1).Take(1), ziel }));
        lock (t.Ereignisse) Assert.Contains(t.Ereignisse, e => e.Contains(quelle));
        await R("verschieben", new { ids = ids.Skip(2).Take(1), ziel, kopieren = true });
        // The copy reaches bert without a direct wait, so poll first.
        await Bis(async () => await Zahl("bert") == 2);
        // The inbox started with 4; one mail went to the archive and one was moved to bert, and
        // the copy leaves anna's mail in place, giving 2; bert has one moved and one copied mail.
        Assert.Equal((2, 2), (await Zahl("anna"), await Zahl("bert")));
    }

    [Fact]
    public async Task RollenLoeschenUndLeerenMitScheiterndemKonto()
    {
        for (var i = 0; i < 3; i++) await Senden("m" + i);
        await BeideKonten();
        var ids = await Ids("anna");
        await R("rolleVerschieben", new { ids = ids.Take(2), rolle = "spam" });
        // Taking a mail back out of spam records it in spam_nichtspam, so the table holds one row.
        await R("rolleVerschieben", new { ids = ids.Take(1), rolle = "posteingang" });
        Assert.Equal(1L, t.Dienst.Ablage.Wert("SELECT COUNT(*) FROM spam_nichtspam"));
        await R("rolleVerschieben", new { ids = ids.Skip(2), rolle = "archiv" });
        Assert.Equal((1, 1, 1), (await Zahl("anna"), await Zahl("anna", "spam"), await Zahl("anna", "archiv")));
        await R("loeschen", new { ids = ids.Take(1) });
        Assert.Equal((0, 1), (await Zahl("anna"), await Zahl("anna", "papierkorb")));
        // Deleting a mail that is already in the trash removes it for good.
        await R("loeschen", new { ids = ids.Take(1) });
        Assert.Equal(0, await Zahl("anna", "papierkorb"));
        // bert gets a wrong password, so emptying across all accounts runs into one failure.
        await Konto("bert", "falsch");
        var r = await R("rolleLeeren", new { rolle = "spam" });
        // Emptying spam still handles anna's one mail and collects bert's error rather than
        // stopping.
        Assert.Equal("1 bert@localhost: Authentication failed.", r["anzahl"] + " " + r["fehler"][0]);
        // The trash was empty after the second delete, so the one mail emptied here came there
        // when spam was emptied.
        Assert.Equal(1, (int)(await R("rolleLeeren", new { rolle = "papierkorb", konto = "anna" }))["anzahl"]);
        await R("abrufen");
        // After the next fetch the trash is still empty, which confirms the server state.
        Assert.Equal(0, await Zahl("anna", "papierkorb"));
    }

    [Fact]
    public async Task OrdnerRollenAbosUndVomServerGeaenderte()
    {
        await Senden("alt");
        await Konto("anna");
        async Task<JsonArray> Ordner() => (await R("ordner")).AsArray();
        // Roles come from the server's special-use folders, and the list is sorted by path.
        Assert.Equal("Archive:archiv Drafts:entwuerfe INBOX:posteingang Junk:spam Sent:gesendet Trash:papierkorb", string.Join(" ", (await Ordner()).Select(o => o["pfad"] + ":" + o["rolle"])));
        // Der Name einer Rolle, die Archive schon durch Special-Use hat, gibt keine zweite.
        var neu = (long)(await R("ordnerAnlegen", new { konto = "anna", name = "Archiv" }))["id"];
        JsonNode Neu(JsonNode? l) => l.AsArray().Single(x => (long)x["id"] == neu);
        // The new folder has no role and is visible.
        Assert.Equal("Archiv||1", Felder(Neu(await Ordner()), "pfad", "rolle", "sichtbar"));
        Assert.Contains((await R("ordnerAbos", new { konto = "anna" })).AsArray(), x => x["pfad"] + " " + x["abo"] == "Archiv true");
        // Subscribing only INBOX hides the new folder, and the result is the updated folder list.
        Assert.Equal(0, (int)Neu(await R("ordnerAbosSetzen", new { konto = "anna", pfade = new[] { "INBOX" } }))["sichtbar"]);
        await R("ordnerLoeschen", new { ordner = neu });
        Assert.DoesNotContain(await Ordner(), x => (long)x["id"] == neu);
        // Ein anderes Programm löscht Projekte und legt Archive neu an: der nächste Abruf baut beide neu auf.
        neu = (long)(await R("ordnerAnlegen", new { konto = "anna", name = "Projekte" }))["id"];
        // All mails go to Archive, which is then deleted together with them on the server.
        await R("rolleVerschieben", new { ids = await Ids("anna"), rolle = "archiv" });
        using (var c = await Server())
        {
            await (await c.GetFolderAsync("Projekte")).DeleteAsync();
            await (await c.GetFolderAsync("Archive")).DeleteAsync();
            // The new Archive is created at the top of the first personal namespace with one
            // unrelated mail, so its role has to be found again.
            var f = await c.GetFolder(c.PersonalNamespaces[0]).CreateAsync("Archive", true);
            await f.AppendAsync(new MimeMessage(new[] { MailboxAddress.Parse("x@example.org") }, new InternetAddress[0], "ersatz", new TextPart()), MessageFlags.None);
        }
        await R("abrufen");
        Assert.DoesNotContain(await Ordner(), x => (long)x["id"] == neu);
        Assert.Equal("ersatz", (string)(await R("liste", new { ordner = await OrdnerId("anna", "archiv") })).AsArray().Single()["betreff"]);
    }
}
