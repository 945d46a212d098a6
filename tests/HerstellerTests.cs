using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LanviNia.Kern;
using Xunit;

namespace LanviNia.Tests;

/// <summary>Update, Kontoserver und Handy-Kopplung gegen den Stand-in stubs/hersteller.py.</summary>
public class HerstellerTests
{
    private static readonly string Server = "http://127.0.0.1:" + (int.Parse(Environment.GetEnvironmentVariable("LANVINIA_PORTBASIS") ?? "10000") + 82) + "/";

    [Fact]
    public async Task UpdateSuchenFindetDieNeuereVersion()
    {
        using var t = new TestDienst();
        var d = (await t.Rufen("updateSuchen"))!;
        Assert.Equal(("1.0.3", "1.0.4", true), ((string?)d["version"], (string?)d["neueste"], (bool)d["neuer"]!));
    }

    [Fact]
    public async Task UpdateHolenMeldetFortschrittUndPrueftDieDatei()
    {
        using var t = new TestDienst();
        var update = Environment.GetEnvironmentVariable("LANVINIA_UPDATESERVER")!;
        Environment.SetEnvironmentVariable("LANVINIA_UPDATESERVER", update + "kaputt/");   // liefert die Datei nur halb
        try { Assert.Contains("nicht vollständig", await t.Fehler("updateHolen")); }
        finally { Environment.SetEnvironmentVariable("LANVINIA_UPDATESERVER", update); }
        t.Ereignisse.Clear();
        Assert.True((bool)(await t.Rufen("updateHolen"))!);
        var letzte = JsonNode.Parse(t.Ereignisse.Last(e => e.Contains("update.fortschritt")))!["d"]!;
        Assert.Equal((long)letzte["gesamt"]!, (long)letzte["von"]!);
    }

    [Fact]
    public async Task UpdateStartenStartetDieDateiUndBeendet()
    {
        using var t = new TestDienst();
        Assert.Contains("zuerst herunterladen", await t.Fehler("updateStarten"));
        var merker = Path.Combine(Environment.GetEnvironmentVariable("LANVINIA_LAUF")!, "update-gestartet");
        File.Delete(merker);
        await t.Rufen("updateHolen");
        Assert.True((bool)(await t.Rufen("updateStarten"))!);
        Assert.Contains(t.Ereignisse, e => e.Contains("\"beenden\""));
        for (int i = 0; i < 50 && !File.Exists(merker); i++) await Task.Delay(100);
        Assert.True(File.Exists(merker));
    }

    [Fact]
    public async Task ServerAnmeldenPrueftDasKennwort()
    {
        using var t = new TestDienst();
        Assert.Equal("anna", (string?)(await t.Rufen("serverAnmelden", new { server = Server, name = "anna", kennwort = "geheim" }))!["name"]);
        Assert.Contains("falsch", await t.Fehler("serverAnmelden", new { server = Server, name = "anna", kennwort = "Geheim" }));
    }

    [Fact]
    public async Task ServerTokenSetzenZeigenEntfernen()
    {
        using var t = new TestDienst();
        async Task<JsonNode?> Token(string m, string token = "") => (await t.Rufen(m, new { server = Server, name = "bernd", kennwort = "sommer24", token }))!["token"];
        Assert.Equal("ABCD-1234-EFGH", (string?)await Token("serverTokenSetzen", "ABCD-1234-EFGH"));
        Assert.Equal("ABCD-1234-EFGH", (string?)await Token("serverTokenStand"));
        Assert.Null(await Token("serverTokenEntfernen"));
        Assert.Null(await Token("serverTokenStand"));
    }

    [Fact]
    public async Task BenutzernameAnfragenNurFuerFreieNamen()
    {
        using var t = new TestDienst();
        Assert.Contains("vergeben", await t.Fehler("benutzernameAnfragen", new { server = Server, name = "anna", kennwort = "geheim", neu = "Bernd" }));
        var d = (await t.Rufen("benutzernameAnfragen", new { server = Server, name = "anna", kennwort = "geheim", neu = "Anna.Neu" }))!;
        Assert.Equal(("anna.neu", "angefragt"), ((string?)d["name"], (string?)d["stand"]));
    }

    [Fact]
    public async Task SynchronisierenZumServerUndZurueckAufFrischenOrdner()
    {
        using var t = new TestDienst();
        var p = new { server = Server, name = "anna", kennwort = "geheim", richtung = "" };
        Assert.Equal("Bitte die Übertragungsrichtung auswählen.", await t.Fehler("synchronisieren", p));
        t.Dienst.Konten.Speichern(new Konto { Id = "k1", Adresse = "anna@example.org", Eingang = new Server { Host = "imap.example.org", Port = 993 }, KennwortGeschuetzt = Kennwort.Schuetzen("pw1") });
        await t.Rufen("einstellung", new { s = "ton", w = "aus" });
        await t.Rufen("kontaktSpeichern", new { kontakt = new { nachname = "Muster", emails = new[] { new { adresse = "max@muster.de" } } } });
        await t.Rufen("kalenderNeu", new { name = "Verein", farbe = "#ff0000" });
        await t.Rufen("terminSpeichern", new { titel = "Zahnarzt", beginn = "2030-05-07T10:00" });
        Assert.False((bool)(await t.Rufen("synchronisieren", p with { richtung = "windows" }))!["neustart"]!);

        using var neu = new TestDienst();
        Assert.True((bool)(await neu.Rufen("synchronisieren", p with { richtung = "server" }))!["neustart"]!);
        neu.Neustart();
        var k = neu.Dienst.Konten.Holen("k1")!;
        Assert.Equal(("anna@example.org", "imap.example.org", "pw1"), (k.Adresse, k.Eingang.Host, k.KennwortKlar));
        Assert.Equal("aus", neu.Dienst.Einstellungen.Text("ton"));
        Assert.Contains("max@muster.de", (await neu.Rufen("kontakte"))!.ToJsonString());
        Assert.Contains("Verein", (await neu.Rufen("kalender"))!.ToJsonString());
        Assert.Contains("Zahnarzt", (await neu.Rufen("termine", new { von = "2030-05-01", bis = "2030-06-01" }))!.ToJsonString());
        Assert.Equal(Server, neu.Dienst.Einstellungen.Text("syncServer"));
    }

    [Fact]
    public async Task HandyBenutzerKoppelnLiefertCodeQrUndZeit()
    {
        using var t = new TestDienst();
        var d = (await t.Rufen("handyBenutzerKoppeln", new { server = Server, name = "anna", kennwort = "geheim" }))!;
        Assert.Matches(@"^[A-Z0-9]{4}-[A-Z0-9]{4}$", (string?)d["code"]);
        Assert.Matches(@"^\d\d:\d\d$", (string?)d["bis"]);
        Assert.StartsWith("<svg", (string?)d["qr"]);
        var kaputt = (await t.Rufen("handyBenutzerKoppeln", new { server = Server + "kaputt/", name = "anna", kennwort = "geheim", teilen = true }))!;
        Assert.Contains("{{teilenLink}}", (string?)kaputt["teilenHinweis"]);
    }

    [Fact]
    public async Task HandyKoppelnMeldetJedesKonto()
    {
        using var t = new TestDienst();
        var lizenz = JsonNode.Parse(File.ReadAllText(Lizenz.RegistryErsatz!))!;
        lizenz["token"] = "TEST-1234-ABCD";
        File.WriteAllText(Lizenz.RegistryErsatz!, lizenz.ToJsonString());
        t.Dienst.Konten.Speichern(new Konto { Id = "a", Adresse = "a@example.org", Eingang = new Server { Host = "imap.example.org" }, KennwortGeschuetzt = Kennwort.Schuetzen("pw") });
        t.Dienst.Konten.Speichern(new Konto { Id = "b", Adresse = "b@example.org", Eingang = new Server { Host = "imap.example.org" } });
        var d = (await t.Rufen("handyKoppeln", new { server = Server }))!;
        Assert.Matches(@"^\d\d:\d\d$", (string?)d["bis"]);
        Assert.Equal("[{\"adresse\":\"a@example.org\",\"gekoppelt\":true,\"hinweis\":\"\"},{\"adresse\":\"b@example.org\",\"gekoppelt\":false,\"hinweis\":\"Kein Kennwort gespeichert.\"}]",
            d["konten"]!.ToJsonString());
        Assert.Equal(Server, t.Dienst.Einstellungen.Text("handyServer"));
        Assert.NotNull((await t.Rufen("handyKoppeln", new { server = Server + "kaputt/", teilen = true }))!["teilenHinweis"]);
    }

    [Fact]
    public async Task KopplungsadresseTraegtSpracheCodeOhneStricheUndTeilen()
    {
        using var t = new TestDienst();
        foreach (var (en, teilen) in new[] { (true, true), (false, false) })
        {
            var d = (await t.Rufen("handyBenutzerKoppeln", new { server = Server.TrimEnd('/'), name = "anna", kennwort = "geheim", en, teilen }))!;
            Assert.Equal(Server + "install.html?lang=" + (en ? "en" : "de") + "&k=" + ((string)d["code"]!).Replace("-", "") + (teilen ? "&teilen=1" : ""), (string?)d["url"]);
        }
    }
}
