/*
 * Runs the mail guard end to end against a real guard server, a local SMTP/IMAP pair and a
 * TestDienst instance. The tests cover connecting, blocking senders, moving their mail to spam,
 * and keeping the trusted-sender list in step across devices. Verbinden completes the connect
 * handshake by fetching the last opened address the way a browser would, so every test that blocks
 * or checks senders calls it first. Fern reads and writes the server's trusted list directly over
 * HTTP Basic auth, acting as another device, so a test can compare the local list with the
 * server's.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviNia.Kern;
using MailKit.Net.Smtp;
using MimeKit;
using Xunit;

namespace LanviNia.Tests;

public class MailGuardTests
{
    /// <summary>
    /// Prepends the shared prefix to the given name, so "MAILGUARD" reads the prefixed variable; a
    /// missing variable comes back as null.
    /// </summary>
    static string Env(string n) => Environment.GetEnvironmentVariable("LANVINIA_" + n)!;
    /// <summary>
    /// Read once per test process; Fern appends "vertraut" straight onto it, so the URL has to end
    /// with a slash.
    /// </summary>
    static readonly string server = Env("MAILGUARD");
    /// <summary>
    /// Serialises the JSON result so assertions compare exact text, property order included; a null
    /// result throws a NullReferenceException here.
    /// </summary>
    static async Task<string> R(TestDienst t, string m, object? p = null) => (await t.Rufen(m, p))!.ToJsonString();

    // Anmelden wie ein Benutzer, der die geöffnete Adresse im Browser aufruft.
    static async Task Verbinden(TestDienst t, string adresse)
    {
        // Starting the connection only puts the state into waiting; the connection is not yet
        // made.
        await t.Rufen("mailguardVerbinden", new { adresse });
        Assert.Contains("wartet", await R(t, "mailguardStand"));
        // Fetching the most recently opened address is the only step between the waiting state and
        // the connected state asserted next.
        new WebClient().DownloadString(t.Host.Geoeffnet.Last());
        // The whole state object is compared, so an extra field in it would fail this assertion.
        Assert.Equal("{\"status\":\"verbunden\",\"adresse\":\"" + adresse + "\"}", await R(t, "mailguardStand"));
    }

    // Die vertraute Liste, wie ein anderes Gerät sie liest oder schreibt.
    static string Fern(string name, string[]? liste = null)
    {
        using var w = new WebClient { Encoding = Encoding.UTF8 };
        // Every user has the password "richtig", which the trusted-list test also passes when it
        // connects; only the user name tells runs apart.
        w.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(name + ":richtig"));
        // A null list reads with GET, otherwise PUT replaces the list with a {"liste": [...]}
        // body; either way the response's liste array is returned as JSON text.
        return JsonNode.Parse(liste == null ? w.DownloadString(server + "vertraut") : w.UploadString(server + "vertraut", "PUT", JsonSerializer.Serialize(new { liste })))!["liste"]!.ToJsonString();
    }

    [Fact]
    public async Task VerbindenKalenderStatusUndTrennen()
    {
        using var t = new TestDienst();
        await Verbinden(t, "ich@a.test");
        Assert.Contains("\"verbunden\":true", await R(t, "mailguardStatus"));
        // The asserted calendar kind and user show that the calendar settings came from the guard.
        await t.Rufen("kalenderVomMailGuard");
        Assert.Matches("\"art\":\"nextcloud\".*\"benutzer\":\"test\"", await R(t, "kalender"));
        await t.Rufen("mailguardTrennen");
        Assert.Contains("\"verbunden\":false", await R(t, "mailguardStatus"));
        // After disconnecting, the same pull fails with a not-connected message.
        Assert.Contains("nicht verbunden", await t.Fehler("kalenderVomMailGuard"));
    }

    [Fact]
    public async Task SperrenEntsperrenUndSicherheitscheck()
    {
        using var t = new TestDienst();
        // Returns the guard verdict of the security check for an input, which may be a URL or an
        // address.
        async Task<string?> Guard(string eingabe) => (string?)(await t.Rufen("sicherheitscheck", new { eingabe }))!["guard"];
        // Unblocking before any connection is made returns an empty list, not an error.
        Assert.Equal("[]", await R(t, "entsperren", new { adressen = new[] { "x@y.test" } }));
        await Verbinden(t, "sperrt@a.test");
        Assert.Equal("[\"x@y.test\",\"boese.test\"]", await R(t, "sperren", new { eintraege = new[] { "X@Y.Test", "boese.test" } }));
        // An entry that is already blocked is not reported again.
        Assert.Equal("[]", await R(t, "sperren", new { eintraege = new[] { "boese.test" } }));
        // A domain entry also covers subdomains: shop.boese.test matches boese.test.
        Assert.Equal("Gesperrt: boese.test", await Guard("https://shop.boese.test/a"));
        Assert.Equal("Gesperrt: x@y.test", await Guard("X@y.test"));
        Assert.StartsWith("Kein Eintrag", await Guard("https://y.test/"));
        Assert.Equal("[\"boese.test\"]", await R(t, "entsperren", new { adressen = new[] { "boese.test", "nie@da.test" } }));
    }

    [Fact]
    public async Task AbrufUndSpamCheckVerschiebenGesperrteInDenSpam()
    {
        using var t = new TestDienst();
        // Removes this account's local mail store from earlier runs; a missing directory is not an
        // error.
        try { Directory.Delete(Path.Combine(Env("LAUF"), "mail", "bert@localhost"), true); } catch (DirectoryNotFoundException) { }
        async Task Senden(string von)
        {
            using var c = new SmtpClient();
            await c.ConnectAsync("127.0.0.1", int.Parse(Env("TEST_SMTP")), MailKit.Security.SecureSocketOptions.None);
            await c.SendAsync(new MimeMessage(new[] { MailboxAddress.Parse(von) }, new[] { MailboxAddress.Parse("bert@localhost") }, von, new TextPart { Text = "." }));
        }
        // Inbox and spam counts in the order of the folder list, for example "3 0".
        async Task<string> Zahlen() => string.Join(" ", (await t.Rufen("ordner"))!.AsArray().Where(o => (string)o!["rolle"]! is "posteingang" or "spam").Select(o => o!["anzahl"]));
        // Gesperrt wird vorab; ohne Verbindung holt der erste Abruf alles in den Posteingang.
        await Verbinden(t, "bert@localhost");
        await t.Rufen("sperren", new { eintraege = new[] { "a@block.test", "domain.test" } });
        await t.Rufen("mailguardTrennen");
        foreach (var von in new[] { "a@block.test", "x@sub.domain.test", "ok@block.test" }) await Senden(von);
        // The counts are taken directly after saving, with no separate fetch, so saving the
        // account already brings in the mail.
        await t.Rufen("kontoSpeichern", new { adresse = "bert@localhost", kennwort = "bert-geheim", eingang = new { host = "127.0.0.1", port = int.Parse(Env("TEST_IMAP")) } });
        Assert.Equal("3 0", await Zahlen());
        await Verbinden(t, "bert@localhost");
        // The two blocked senders' mails move, so the counts go from "3 0" to "1 2".
        Assert.Equal("{\"verschoben\":2}", await R(t, "spamCheck"));
        Assert.Equal("1 2", await Zahlen());
        // Als "kein Spam" Zurückgeholtes bleibt im Posteingang.
        var spam = (await t.Rufen("ordner"))!.AsArray().First(o => (string)o!["rolle"]! == "spam")!["id"];
        // Takes the first mail in the spam folder and moves it by role rather than by folder id.
        await t.Rufen("rolleVerschieben", new { ids = new[] { (await t.Rufen("liste", new { ordner = spam }))![0]!["id"] }, rolle = "posteingang" });
        Assert.Equal("{\"verschoben\":0}", await R(t, "spamCheck"));
        // Beim Abruf landet neue Mail gesperrter Absender gleich im Spam.
        await Senden("y@domain.test");
        await t.Rufen("abrufen");
        Assert.Equal("2 2", await Zahlen());
    }

    [Fact]
    public async Task VertrauteAbsenderGleichenSichMitDemServerAb()
    {
        // A fresh user name per run keeps lists left by earlier runs out of this one.
        var name = Guid.NewGuid().ToString("N");
        using var t = new TestDienst();
        await t.Rufen("einstellung", new { s = "vertraut", w = new[] { "anna@a.test" } });
        Fern(name, new[] { "bob@a.test" });
        Assert.Equal("Name oder Kennwort falsch.", await t.Fehler("vertrauenVerbinden", new { server, name, kennwort = "falsch" }));
        // The server's entry comes first in the merged list, followed by the local one.
        Assert.Equal("{\"liste\":[\"bob@a.test\",\"anna@a.test\"]}", await R(t, "vertrauenVerbinden", new { server, name, kennwort = "richtig" }));
        // Lokal entfernt und hinzugefügt: der Server folgt.
        await t.Rufen("einstellung", new { s = "vertraut", w = new[] { "anna@a.test", "carl@a.test" } });
        // Polls up to 50 times at 100 ms, about five seconds, until the background round has
        // removed bob on the server.
        for (var i = 0; i < 50 && Fern(name).Contains("bob"); i++) await Task.Delay(100);
        Assert.Equal("[\"anna@a.test\",\"carl@a.test\"]", Fern(name));
        // Ein anderes Gerät ändert die Liste: die nächste Runde bringt sie und meldet es.
        Fern(name, new[] { "dora@a.test" });
        // Starting the service begins a round at once instead of waiting for one.
        t.Dienst.Starten();
        // Die Runden melden nebenher weiter: die Liste nur unter ihrer Sperre lesen.
        for (var i = 0; i < 50; i++) { lock (t.Ereignisse) if (t.Ereignisse.Any(e => e.Contains("vertrauen"))) break; await Task.Delay(100); }
        // The event carries the whole new list, and it no longer holds anna or carl, so the server
        // list replaces the local one.
        lock (t.Ereignisse) Assert.Contains("{\"e\":\"vertrauenAbgeglichen\",\"d\":{\"liste\":[\"dora@a.test\"]}}", t.Ereignisse);
        // Disconnecting reports that the server side was detached, and the state afterwards shows
        // the sync as inactive.
        Assert.Equal("{\"serverGetrennt\":true}", await R(t, "vertrauenTrennen"));
        Assert.Contains("\"aktiv\":false", await R(t, "vertrauenStand"));
    }
}
