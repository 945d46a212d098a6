using System.Text.Json.Nodes;
using LanviNia.Kern;
using Xunit;

namespace LanviNia.Tests;

/// <summary>Gegen stubs/webdienste.py; die gültigen Schlüssel stehen in stubs/webdienste.json.</summary>
public class WebdiensteTests
{
    static Task<JsonNode?> Schluessel(TestDienst t, string art, string wert) => t.Rufen("schluesselSetzen", new { art, wert });
    static async Task<JsonNode> Check(TestDienst t, string eingabe) => (await t.Rufen("sicherheitscheck", new { eingabe }))!;
    static JsonNode? Quelle(JsonNode d, string name) => d["quellen"]!.AsArray().FirstOrDefault(q => (string?)q!["quelle"] == name);

    [Fact]
    public async Task UebersetzenFreiUndMitDeepL()
    {
        using var t = new TestDienst();
        var frei = (await t.Rufen("uebersetzen", new { text = "Guten Morgen und danke", ziel = "fr" }))!;
        Assert.Equal(("Bon Matin et merci", "DE", "Google Übersetzer (frei)"), ((string?)frei["text"], (string?)frei["quellsprache"], (string?)frei["anbieter"]));
        await Schluessel(t, "deepl", "deepl-probe:fx");
        var deepl = (await t.Rufen("uebersetzen", new { text = "Die Rechnung ist bezahlt.", ziel = "en" }))!;
        Assert.Equal(("The Invoice is paid.", "DE", "DeepL"), ((string?)deepl["text"], (string?)deepl["quellsprache"], (string?)deepl["anbieter"]));
    }

    [Fact]
    public async Task SchluesselSetzenStandUndTesten()
    {
        using var t = new TestDienst();
        foreach (var (art, wert) in new[] { ("deepl", "deepl-probe:fx"), ("klipy", "klipy-probe"), ("webRisk", "webrisk-probe") })
        {
            Assert.Contains("lehnt den Schlüssel ab", await t.Fehler("schluesselTesten", new { art, wert = "falsch" }));
            Assert.True((bool?)(await t.Rufen("schluesselTesten", new { art, wert }))!["ok"]);
            await Schluessel(t, art, " " + wert + " ");
            Assert.True((bool?)(await t.Rufen("schluesselTesten", new { art, wert = "" }))!["ok"]);
        }
        Assert.DoesNotContain("probe", File.ReadAllText(Path.Combine(t.Ordner, "einstellungen.json")));
        Assert.Equal("{\"klipy\":true,\"webRisk\":true,\"deepl\":true}", (await t.Rufen("schluesselStand"))!.ToJsonString());
        await Schluessel(t, "klipy", "");
        Assert.False((bool?)(await t.Rufen("schluesselStand"))!["klipy"]);
        Assert.Contains("KLIPY-Schlüssel", await t.Fehler("schluesselTesten", new { art = "klipy", wert = "" }));
    }

    [Fact]
    public async Task GifSucheMitUndOhneSchluesselUndLaden()
    {
        using var t = new TestDienst();
        var ohne = (await t.Rufen("gifSuche", new { q = "katze" }))!;
        Assert.True((bool?)ohne["ohneSchluessel"] == true && ohne["gifs"]!.AsArray().Count == 0);
        await Schluessel(t, "klipy", "klipy-probe");
        var d = (await t.Rufen("gifSuche", new { q = "katze", seite = 2 }))!;
        var gif = d["gifs"]!.AsArray()[0]!;
        Assert.EndsWith("/katze-2-0-hd.gif", (string?)gif["url"]);
        Assert.EndsWith("/katze-2-0-sm.gif", (string?)gif["vorschau"]);
        var bild = (await t.Rufen("gifLaden", new { url = (string?)gif["url"] }))!;
        Assert.Equal("image/gif", (string?)bild["mime"]);
        Assert.StartsWith("GIF89a", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String((string)bild["daten"]!)));
    }

    [Fact]
    public async Task SicherheitscheckMitDomainlistenOhneGoogleSchluessel()
    {
        using var t = new TestDienst();
        var gelistet = await Check(t, "https://www.login.phishing-bank.test/anmelden");
        Assert.Equal("warnung", (string?)gelistet["status"]);
        Assert.Equal("phishing-bank.test", (string?)Quelle(gelistet, "CERT Polska")!["treffer"]);
        Assert.Equal("nichtGeprueft", (string?)Quelle(gelistet, "Google Web Risk")!["status"]);
        var adresse = await Check(t, "service@konto-sperre.test");
        Assert.Equal(("warnung", true), ((string?)adresse["status"], (bool?)adresse["istAdresse"]));
        Assert.Equal("warnung", (string?)Quelle(adresse, "Phishing.Database")!["status"]);
        Assert.Equal("keinTreffer", (string?)(await Check(t, "harmlos.example"))["status"]);
    }

    [Fact]
    public async Task SicherheitscheckMitGoogleSchluesselUndUnerreichbar()
    {
        using var t = new TestDienst();
        await Schluessel(t, "webRisk", "webrisk-probe");
        var d = await Check(t, "http://downloads.schadsoftware.test/setup.exe");
        Assert.Equal("warnung", (string?)d["status"]);
        Assert.Equal(new[] { "MALWARE", "UNWANTED_SOFTWARE" }, Quelle(d, "Google Web Risk")!["gefahren"]!.AsArray().Select(g => (string)g!));
        string? webRisk = Environment.GetEnvironmentVariable("LANVINIA_WEBRISK");
        Environment.SetEnvironmentVariable("LANVINIA_WEBRISK", "http://127.0.0.1:1");
        try { Assert.Equal("teilweiseGeprueft", (string?)(await Check(t, "harmlos.example"))["status"]); }
        finally { Environment.SetEnvironmentVariable("LANVINIA_WEBRISK", webRisk); }
    }

    [Fact]
    public async Task SicherheitscheckZentralMitLizenzToken()
    {
        using var t = new TestDienst();
        await t.Rufen("einstellung", new { s = "googleServerCheck", w = true });
        await t.Rufen("einstellung", new { s = "googleCheckServer", w = Environment.GetEnvironmentVariable("LANVINIA_WEBRISK") });
        var ohneToken = await Check(t, "konto-sperre.test");
        Assert.Equal("nichtGeprueft", (string?)Quelle(ohneToken, "Google Web Risk (zentral)")!["status"]);
        var lizenz = JsonNode.Parse(File.ReadAllText(Lizenz.RegistryErsatz!))!;
        lizenz["token"] = "LANVEDOR-PROBE-0001";
        File.WriteAllText(Lizenz.RegistryErsatz!, lizenz.ToJsonString());
        var zentral = Quelle(await Check(t, "https://konto-sperre.test/"), "Google Web Risk (zentral)")!;
        Assert.Equal(("warnung", "SOCIAL_ENGINEERING"), ((string?)zentral["status"], (string?)zentral["gefahren"]![0]));
    }

    [Fact]
    public void CertTrefferAufUebergeordneteDomains()
    {
        var liste = new HashSet<string>(new[] { "phishing-bank.test", "test" }, StringComparer.OrdinalIgnoreCase);
        Assert.Equal("phishing-bank.test", Sicherheitscheck.CertTreffer(liste, "A.b.Phishing-Bank.test."));
        Assert.Equal("", Sicherheitscheck.CertTreffer(liste, "xphishing-bank.test"));
        Assert.Equal("", Sicherheitscheck.CertTreffer(liste, "andere.test"));
    }

    [Fact]
    public void ZielAusAdresseLinkUndDomain()
    {
        Assert.Equal(("https://mail.example.org/", true), Ergebnis(" mailto:Anna@Mail.Example.org"));
        Assert.Equal(("http://example.org/a?b=1", false), Ergebnis("http://example.org/a?b=1"));
        Assert.Equal(("https://www.example.org/pfad", false), Ergebnis("www.example.org/pfad"));
        foreach (var text in new[] { "Hallo Welt", "localhost", "ftp://example.org/", "" })
            Assert.Throws<InvalidOperationException>(() => Sicherheitscheck.Ziel(text));
        static (string, bool) Ergebnis(string e) { var (uri, adresse) = Sicherheitscheck.Ziel(e); return (uri.AbsoluteUri, adresse); }
    }
}
