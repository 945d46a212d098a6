using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using LanviNia.Kern;
using Xunit;

namespace LanviNia.Tests;

public class MailGuardTests
{
    private static readonly string server = Environment.GetEnvironmentVariable("LANVINIA_MAILGUARD")!;

    /// <summary>Meldet an wie ein Benutzer: die geöffnete Adresse im Browser aufrufen.</summary>
    private static async Task Verbinden(TestDienst t, string adresse)
    {
        await t.Rufen("mailguardVerbinden", new { adresse });
        Assert.Equal("wartet", (string?)(await t.Rufen("mailguardStand"))!["status"]);
        await new WebClient().DownloadStringTaskAsync(t.Host.Geoeffnet.Last());
        var d = (await t.Rufen("mailguardStand"))!;
        Assert.Equal("verbunden", (string?)d["status"]);
        Assert.Equal(adresse, (string?)d["adresse"]);
    }

    private static async Task<T> Bis<T>(Func<Task<T?>> probe) where T : class
    {
        for (var i = 0; i < 100; i++) { if (await probe() is T x) return x; await Task.Delay(100); }
        throw new TimeoutException();
    }

    /// <summary>Die Liste eines Benutzers auf dem Server, wie ein anderes Gerät sie liest oder schreibt.</summary>
    private static string Fern(string name, string[]? liste = null)
    {
        using var w = new WebClient { Encoding = Encoding.UTF8 };
        w.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(name + ":richtig"));
        var antwort = liste == null ? w.DownloadString(server + "vertraut") : w.UploadString(server + "vertraut", "PUT", new JsonObject { ["liste"] = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(liste)) }.ToJsonString());
        return JsonNode.Parse(antwort)!["liste"]!.ToJsonString();
    }

    [Fact]
    public async Task VerbindenZeigtAdresseStatusUndTrennen()
    {
        using var t = new TestDienst();
        Assert.Null((await t.Rufen("mailguardStand"))!["adresse"]);
        await Verbinden(t, "ich@example.org");
        Assert.Equal("ich@example.org", (string?)(await t.Rufen("start"))!["mailguard"]);
        Assert.True((bool)(await t.Rufen("mailguardStatus"))!["verbunden"]!);
        await t.Rufen("mailguardTrennen");
        Assert.False((bool)(await t.Rufen("mailguardStatus"))!["verbunden"]!);
        Assert.Null((await t.Rufen("mailguardStand"))!["adresse"]);
    }

    [Fact]
    public async Task SperrenUndEntsperrenAendernDieListeDesKontos()
    {
        using var t = new TestDienst();
        Assert.Empty((await t.Rufen("entsperren", new { adressen = new[] { "x@spam.example" } }))!.AsArray());
        await Verbinden(t, "sperrt@example.org");
        var neu = (await t.Rufen("sperren", new { eintraege = new[] { "X@Spam.Example", "werbung.example", "kein eintrag" } }))!.AsArray();
        Assert.Equal(new[] { "x@spam.example", "werbung.example" }, neu.Select(e => (string)e!));
        Assert.Empty((await t.Rufen("sperren", new { eintraege = new[] { "werbung.example" } }))!.AsArray());
        var weg = (await t.Rufen("entsperren", new { adressen = new[] { "werbung.example", "nie@gesperrt.example" } }))!.AsArray();
        Assert.Equal("werbung.example", (string?)weg.Single());
        Assert.Equal(new[] { "x@spam.example" }, await t.Dienst.MailGuard.Sperrliste());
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
    public void TrefferNachAdresseDomainUnterdomainUndOhneGrossschreibung()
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
        await Bis(() => Task.FromResult(Fern(name) is var f && f.Contains("carl") && !f.Contains("bob") ? f : null));
        // Ein anderes Gerät ändert die Liste: die nächste Runde bringt sie und meldet es.
        Fern(name, new[] { "dora@example.org" });
        t.Dienst.Starten();
        var e = await Bis(() => Task.FromResult(t.Ereignisse.LastOrDefault(x => x.Contains("vertrauenAbgeglichen"))));
        Assert.Contains("[\"dora@example.org\"]", e);
        Assert.True((bool)(await t.Rufen("vertrauenTrennen"))!["serverGetrennt"]!);
        var stand = (await t.Rufen("vertrauenStand"))!;
        Assert.False((bool)stand["aktiv"]!);
        Assert.Equal("[\"dora@example.org\"]", (await t.Rufen("start"))!["einstellungen"]!["vertraut"]!.ToJsonString());
    }
}
