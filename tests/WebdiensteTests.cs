/*
 * Integration tests send web-service requests and compare the answers with expected values. The
 * requests cover translation, saving and testing keys, GIF search and loading, and link safety
 * checks. Helper methods wrap the request names. Most assertions join several response fields with
 * "|" so that one Equal checks them all together. Later requests depend on state set earlier in
 * the same test, through stored keys, settings and an environment variable.
 */
namespace LanviNia.Tests;

/// <summary>Gegen stubs/webdienste.py; die gültigen Schlüssel stehen in stubs/webdienste.json.</summary>
public class WebdiensteTests : DienstTest
{
    /// <summary>
    /// Stores a key of the given kind, and later requests in the same test use it.
    /// </summary>
    Task<JsonNode> Schluessel(string art, string wert) => R("schluesselSetzen", new { art, wert });
    Task<JsonNode> Check(string eingabe) => R("sicherheitscheck", new { eingabe });
    /// <summary>
    /// Returns the entry whose "quelle" equals name. First throws if nothing matches, so a missing
    /// source fails the test.
    /// </summary>
    static JsonNode Quelle(JsonNode d, string name) => d["quellen"].AsArray().First(q => (string)q["quelle"] == name);
    async Task<string> Uebersetzen(string text, string ziel) => Felder(await R("uebersetzen", new { text, ziel }), "text", "quellsprache", "anbieter");

    [Fact]
    public async Task UebersetzenFreiUndMitDeepL()
    {
        // With no key stored, the free translator answers and reports DE as the source language.
        Assert.Equal("Bon Matin et merci|DE|Google Übersetzer (frei)", await Uebersetzen("Guten Morgen und danke", "fr"));
        // Once this key is stored, the next translation goes to the keyed provider.
        await Schluessel("deepl", "deepl-probe:fx");
        Assert.Equal("The Invoice is paid.|DE|DeepL", await Uebersetzen("Die Rechnung ist bezahlt.", "en"));
    }

    [Fact]
    public async Task SchluesselSetzenStandUndTesten()
    {
        foreach (var (art, wert) in new[] { ("deepl", "deepl-probe:fx"), ("klipy", "klipy-probe"), ("webRisk", "webrisk-probe") })
        {
            // A wrong value must be rejected before the right one is accepted.
            Assert.Contains("lehnt den Schlüssel ab", await t.Fehler("schluesselTesten", new { art, wert = "falsch" }));
            Assert.True((bool)(await R("schluesselTesten", new { art, wert }))["ok"]);
            // The spaces around the value check that the stored key is trimmed. The test with an
            // empty wert that follows must then use the stored key.
            await Schluessel(art, " " + wert + " ");
            Assert.True((bool)(await R("schluesselTesten", new { art, wert = "" }))["ok"]);
        }
        // The settings file must not contain the key text in readable form.
        Assert.DoesNotContain("probe", File.ReadAllText(Pfad("einstellungen.json")));
        Assert.Equal("{\"klipy\":true,\"webRisk\":true,\"deepl\":true}", (await R("schluesselStand")).ToJsonString());
        // An empty value removes the key, so the status turns false and a test with no value
        // fails.
        await Schluessel("klipy", "");
        Assert.False((bool)(await R("schluesselStand"))["klipy"]);
        Assert.Contains("KLIPY-Schlüssel", await t.Fehler("schluesselTesten", new { art = "klipy", wert = "" }));
    }

    [Fact]
    public async Task GifSucheMitUndOhneSchluesselUndLaden()
    {
        // Without a key, the search answers with ohneSchluessel and an empty list instead of an
        // error.
        Assert.Equal("true|[]", Felder(await R("gifSuche", new { q = "katze" }), "ohneSchluessel", "gifs"));
        await Schluessel("klipy", "klipy-probe");
        var gif = (await R("gifSuche", new { q = "katze", seite = 2 }))["gifs"][0];
        // The URLs carry the query, the page and the index. For example, page 2 and the first
        // entry give katze-2-0.
        Assert.Matches("/katze-2-0-hd.gif[|].*/katze-2-0-sm.gif$", Felder(gif, "url", "vorschau"));
        Assert.StartsWith("image/gif|R0lGODlh", Felder(await R("gifLaden", new { url = gif["url"] }), "mime", "daten"));   // GIF89a
    }

    [Fact]
    public async Task SicherheitscheckMitDomainlistenOhneGoogleSchluessel()
    {
        // A subdomain of a listed domain counts as a hit, and the hit reported is the listed
        // domain itself.
        var g = await Check("https://www.login.phishing-bank.test/anmelden");
        Assert.Equal("warnung|phishing-bank.test|nichtGeprueft", g["status"] + "|" + Quelle(g, "CERT Polska")["treffer"] + "|" + Quelle(g, "Google Web Risk")["status"]);
        var a = await Check("mailto:service@konto-sperre.test");
        // A mailto address is flagged as an address and checked by its domain.
        Assert.Equal("warnung|true|warnung", Felder(a, "status", "istAdresse") + "|" + Quelle(a, "Phishing.Database")["status"]);
        Assert.Equal("keinTreffer", (string)(await Check("xphishing-bank.test"))["status"]);   // nur ganze Domainteile
        Assert.StartsWith("Bitte einen Link", await t.Fehler("sicherheitscheck", new { eingabe = "Hallo Welt" }));
    }

    [Fact]
    public async Task SicherheitscheckMitGoogleSchluesselUndUnerreichbar()
    {
        await Schluessel("webRisk", "webrisk-probe");
        var d = await Check("http://downloads.schadsoftware.test/setup.exe");
        Assert.Equal("warnung|[\"MALWARE\",\"UNWANTED_SOFTWARE\"]", d["status"] + "|" + Quelle(d, "Google Web Risk")["gefahren"].ToJsonString());
        var w = Env("LANVINIA_WEBRISK");
        // Port 1 on loopback should be unreachable, so the keyed source fails and the overall
        // status drops to teilweiseGeprueft. The finally block restores the old value.
        Environment.SetEnvironmentVariable("LANVINIA_WEBRISK", "http://127.0.0.1:1");
        try { Assert.Equal("teilweiseGeprueft", (string)(await Check("harmlos.example"))["status"]); }
        finally { Environment.SetEnvironmentVariable("LANVINIA_WEBRISK", w); }
    }

    [Fact]
    public async Task SicherheitscheckZentralNurMitLizenzToken()
    {
        // Turns on the central check. Without a token it stays unchecked and gives a hint.
        await R("einstellung", new { s = "googleServerCheck", w = true });
        var q = Quelle(await Check("konto-sperre.test"), "Google Web Risk (zentral)");
        Assert.Equal("nichtGeprueft|Die zentrale Prüfung gibt es nur mit LANVEDOR-Token.", Felder(q, "status", "hinweis"));
    }
}
