using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviNia.Kern;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace LanviNia.Tests;

/// <summary>Gegen stubs/guard.py (Mail Guard und vertraute Absender), Dovecot und Radicale.</summary>
public class MailGuardTests
{
    static readonly string server = Environment.GetEnvironmentVariable("LANVINIA_MAILGUARD")!;
    static int Port(string n) => int.Parse(Environment.GetEnvironmentVariable(n)!);

    /// <summary>Meldet an wie ein Benutzer: die geöffnete Adresse im Browser aufrufen.</summary>
    static async Task Verbinden(TestDienst t, string adresse)
    {
        await t.Rufen("mailguardVerbinden", new { adresse });
        Assert.Equal("wartet", (string?)(await t.Rufen("mailguardStand"))!["status"]);
        new WebClient().DownloadString(t.Host.Geoeffnet.Last());
        Assert.Equal("{\"status\":\"verbunden\",\"adresse\":\"" + adresse + "\"}", (await t.Rufen("mailguardStand"))!.ToJsonString());
    }

    static async Task Bis(Func<bool> ok) { for (var i = 0; i < 100 && !ok(); i++) await Task.Delay(100); }

    /// <summary>Die Liste eines Benutzers auf dem Server, wie ein anderes Gerät sie liest oder schreibt.</summary>
    static string Fern(string name, string[]? liste = null)
    {
        using var w = new WebClient { Encoding = Encoding.UTF8 };
        w.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(name + ":richtig"));
        var a = liste == null ? w.DownloadString(server + "vertraut") : w.UploadString(server + "vertraut", "PUT", JsonSerializer.Serialize(new { liste }));
        return JsonNode.Parse(a)!["liste"]!.ToJsonString();
    }

    [Fact]
    public async Task VerbindenStatusUndTrennen()
    {
        using var t = new TestDienst();
        await Verbinden(t, "ich@example.org");
        Assert.Equal("ich@example.org", (string?)(await t.Rufen("start"))!["mailguard"]);
        Assert.True((bool)(await t.Rufen("mailguardStatus"))!["verbunden"]!);
        await t.Rufen("mailguardTrennen");
        Assert.False((bool)(await t.Rufen("mailguardStatus"))!["verbunden"]!);
        Assert.Null((await t.Rufen("mailguardStand"))!["adresse"]);
    }

    [Fact]
    public async Task SperrenUndEntsperren()
    {
        using var t = new TestDienst();
        Assert.Empty((await t.Rufen("entsperren", new { adressen = new[] { "x@spam.example" } }))!.AsArray());
        await Verbinden(t, "sperrt@example.org");
        var neu = await t.Rufen("sperren", new { eintraege = new[] { "X@Spam.Example", "werbung.example", "kein eintrag" } });
        Assert.Equal("[\"x@spam.example\",\"werbung.example\"]", neu!.ToJsonString());
        Assert.Empty((await t.Rufen("sperren", new { eintraege = new[] { "werbung.example" } }))!.AsArray());
        Assert.Equal("[\"werbung.example\"]", (await t.Rufen("entsperren", new { adressen = new[] { "werbung.example", "nie@gesperrt.example" } }))!.ToJsonString());
        Assert.Equal(new[] { "x@spam.example" }, await t.Dienst.MailGuard.Sperrliste());
    }

    [Fact]
    public async Task AbrufUndSpamCheckVerschiebenGesperrteInDenSpam()
    {
        using var t = new TestDienst();
        var postfach = Path.Combine(Environment.GetEnvironmentVariable("LANVINIA_LAUF")!, "mail", "bert@localhost");
        if (Directory.Exists(postfach)) Directory.Delete(postfach, true);
        async Task Senden(string von)
        {
            using var c = new SmtpClient();
            await c.ConnectAsync("127.0.0.1", Port("LANVINIA_TEST_SMTP"), SecureSocketOptions.None);
            await c.SendAsync(new MimeMessage(new[] { MailboxAddress.Parse(von) }, new[] { MailboxAddress.Parse("bert@localhost") }, "von " + von, new TextPart { Text = "." }));
        }
        async Task<string> Zahlen() => string.Join(" ", (await t.Rufen("ordner"))!.AsArray().Where(o => (string)o!["rolle"]! is "posteingang" or "spam").Select(o => o!["anzahl"]));
        // Gesperrt wird vorab; ohne Verbindung holt der erste Abruf alles in den Posteingang.
        await Verbinden(t, "bert@localhost");
        await t.Rufen("sperren", new { eintraege = new[] { "a@block.example", "domain.example" } });
        await t.Rufen("mailguardTrennen");
        foreach (var von in new[] { "a@block.example", "x@sub.domain.example", "ok@block.example" }) await Senden(von);
        await t.Rufen("kontoSpeichern", new { adresse = "bert@localhost", kennwort = "bert-geheim",
            eingang = new { host = "127.0.0.1", port = Port("LANVINIA_TEST_IMAP") }, ausgang = new { host = "127.0.0.1", port = Port("LANVINIA_TEST_SMTP") } });
        Assert.Equal("3 0", await Zahlen());
        await Verbinden(t, "bert@localhost");
        Assert.Equal(2, (int)(await t.Rufen("spamCheck"))!["verschoben"]!);
        Assert.Equal("1 2", await Zahlen());
        // Als "kein Spam" Zurückgeholtes bleibt im Posteingang.
        var spam = (await t.Rufen("ordner"))!.AsArray().First(o => (string)o!["rolle"]! == "spam")!["id"];
        var id = (await t.Rufen("liste", new { ordner = spam }))!.AsArray()[0]!["id"];
        await t.Rufen("rolleVerschieben", new { ids = new[] { id }, rolle = "posteingang" });
        Assert.Equal(0, (int)(await t.Rufen("spamCheck"))!["verschoben"]!);
        // Beim Abruf landet neue Mail gesperrter Absender gleich im Spam, nach dem Entsperren wieder im Posteingang.
        await Senden("y@domain.example");
        await t.Rufen("abrufen");
        Assert.Equal("2 2", await Zahlen());
        await t.Rufen("entsperren", new { adressen = new[] { "domain.example" } });
        await Senden("z@domain.example");
        await t.Rufen("abrufen");
        Assert.Equal("3 2", await Zahlen());
    }

    [Fact]
    public async Task SicherheitscheckNenntDenEintragDerSperrliste()
    {
        using var t = new TestDienst();
        Assert.StartsWith("Nicht verbunden", (string?)(await t.Rufen("sicherheitscheck", new { eingabe = "https://boese.example/" }))!["guard"]);
        await Verbinden(t, "prueft@example.org");
        await t.Rufen("sperren", new { eintraege = new[] { "boese.example", "x@y.example" } });
        Assert.Equal("Gesperrt: boese.example", (string?)(await t.Rufen("sicherheitscheck", new { eingabe = "https://shop.boese.example/a" }))!["guard"]);
        Assert.Equal("Gesperrt: x@y.example", (string?)(await t.Rufen("sicherheitscheck", new { eingabe = "x@y.example" }))!["guard"]);
        Assert.StartsWith("Kein Eintrag", (string?)(await t.Rufen("sicherheitscheck", new { eingabe = "https://y.example/" }))!["guard"]);
    }

    [Fact]
    public void TrefferNachAdresseDomainUnterdomainOhneGrossschreibung()
    {
        var liste = new HashSet<string> { "boese@example.org", "Spam.Example", "@werbung.example" };
        Assert.Equal("boese@example.org", MailGuard.Treffer(liste, " Boese@Example.ORG"));
        Assert.Equal("", MailGuard.Treffer(liste, "gut@example.org"));
        Assert.Equal("Spam.Example", MailGuard.Treffer(liste, "wer@spam.example"));
        Assert.Equal("Spam.Example", MailGuard.Treffer(liste, "wer@mail.news.SPAM.example"));
        Assert.Equal("", MailGuard.Treffer(liste, "wer@nospam.example"));
        Assert.Equal("@werbung.example", MailGuard.Treffer(liste, "a@werbung.example"));
    }

    [Fact]
    public async Task VertrauteAbsenderGleichenSichMitDemServerAb()
    {
        var name = "nutzer-" + Guid.NewGuid().ToString("N");
        using var t = new TestDienst();
        await t.Rufen("einstellung", new { s = "vertraut", w = new[] { "anna@example.org" } });
        Fern(name, new[] { "bob@example.org" });
        Assert.Equal("Name oder Kennwort falsch.", await t.Fehler("vertrauenVerbinden", new { server, name, kennwort = "falsch" }));
        Assert.False((bool)(await t.Rufen("vertrauenStand"))!["aktiv"]!);
        var liste = (await t.Rufen("vertrauenVerbinden", new { server, name, kennwort = "richtig" }))!["liste"]!;
        Assert.Equal("[\"bob@example.org\",\"anna@example.org\"]", liste.ToJsonString());
        Assert.Equal(server, (string?)(await t.Rufen("vertrauenStand"))!["server"]);
        // Lokal entfernt und hinzugefügt: der Server folgt.
        await t.Rufen("einstellung", new { s = "vertraut", w = new[] { "anna@example.org", "carl@example.org" } });
        await Bis(() => Fern(name) == "[\"anna@example.org\",\"carl@example.org\"]");
        Assert.Equal("[\"anna@example.org\",\"carl@example.org\"]", Fern(name));
        // Ein anderes Gerät ändert die Liste: die nächste Runde bringt sie und meldet es.
        Fern(name, new[] { "dora@example.org" });
        t.Dienst.Starten();
        await Bis(() => t.Ereignisse.Any(e => e.Contains("vertrauenAbgeglichen")));
        Assert.Contains("{\"e\":\"vertrauenAbgeglichen\",\"d\":{\"liste\":[\"dora@example.org\"]}}", t.Ereignisse);
        Assert.True((bool)(await t.Rufen("vertrauenTrennen"))!["serverGetrennt"]!);
        Assert.False((bool)(await t.Rufen("vertrauenStand"))!["aktiv"]!);
        Assert.Equal("[\"dora@example.org\"]", (await t.Rufen("start"))!["einstellungen"]!["vertraut"]!.ToJsonString());
    }

    [Fact]
    public async Task KalenderVomMailGuard()
    {
        using var t = new TestDienst();
        Assert.Contains("nicht verbunden", await t.Fehler("kalenderVomMailGuard"));
        await Verbinden(t, "kalender@example.org");
        await t.Rufen("kalenderVomMailGuard");
        var k = (await t.Rufen("kalender"))!;
        Assert.Equal("nextcloud test", string.Join(" ", k["zugaenge"]!.AsArray().Select(z => $"{z!["art"]} {z["benutzer"]}")));
        Assert.Contains(k["kalender"]!.AsArray(), c => (string?)c!["name"] == "Privat");
    }
}
