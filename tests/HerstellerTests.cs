/*
 * Tests the calls that reach an HTTP server: update search, download with progress and checksum,
 * and starting the update script. It also covers sign-in, license tokens, username requests,
 * syncing all data to the server and back into a fresh instance, and phone pairing. Each test
 * creates its own TestDienst and disposes it at the end. The server address is built from a port
 * base in the environment, and the tests rely on that server's fixed accounts and its faulty
 * kaputt/ paths.
 */
using System.Text.Json.Nodes;
using LanviNia.Kern;
using Xunit;

namespace LanviNia.Tests;

/// <summary>Gegen den Stand-in stubs/hersteller.py.</summary>
public class HerstellerTests
{
    /// <summary>
    /// The port is 82 above LANVINIA_PORTBASIS; if the variable is missing, int.Parse throws and no
    /// test in the class can run.
    /// </summary>
    private static readonly string Server = "http://127.0.0.1:" + (int.Parse(Environment.GetEnvironmentVariable("LANVINIA_PORTBASIS")!) + 82) + "/";
    private static readonly object Anna = new { server = Server, name = "anna", kennwort = "geheim" };
    /// <summary>
    /// An account with a protected password and an incoming host, so sync can be checked for both
    /// after the transfer.
    /// </summary>
    private static Konto Konto(string id, string kennwort) => new() { Id = id, Adresse = id + "@example.org", Eingang = new Server { Host = "imap.example.org" }, KennwortGeschuetzt = Kennwort.Schuetzen(kennwort) };

    [Fact]
    public async Task UpdateSuchen()
    {
        using var t = new TestDienst();
        var d = (await t.Rufen("updateSuchen"))!;
        Assert.Equal(("1.0.3", "1.0.4", true), ((string?)d["version"], (string?)d["neueste"], (bool)d["neuer"]!));
    }

    [Fact]
    public async Task UpdateHolenMitFortschrittUndPruefsumme()
    {
        using var t = new TestDienst();
        var update = Environment.GetEnvironmentVariable("LANVINIA_UPDATESERVER")!;
        // The kaputt/ path delivers only half the file, which must be reported as incomplete;
        // finally restores the address for the rest of the run.
        Environment.SetEnvironmentVariable("LANVINIA_UPDATESERVER", update + "kaputt/");   // liefert die Datei nur halb
        try { Assert.Contains("nicht vollständig", await t.Fehler("updateHolen")); }
        finally { Environment.SetEnvironmentVariable("LANVINIA_UPDATESERVER", update); }
        // Clears earlier events so only progress from the good download counts; its last event
        // must report all bytes received.
        t.Ereignisse.Clear();
        await t.Rufen("updateHolen");
        var letzte = JsonNode.Parse(t.Ereignisse.Last(e => e.Contains("update.fortschritt")))!["d"]!;
        Assert.Equal((long)letzte["gesamt"]!, (long)letzte["von"]!);
    }

    [Fact]
    public async Task UpdateStartenStartetUndBeendet()
    {
        using var t = new TestDienst();
        Assert.Contains("zuerst herunterladen", await t.Fehler("updateStarten"));
        await t.Rufen("updateHolen");
        var alt = Path.Combine(Path.GetTempPath(), "LanviNia-Update", "alt.sh");   // vor dem Start, vor weniger als einer Minute
        File.WriteAllText(alt, "");
        File.SetLastWriteTimeUtc(alt, DateTime.UtcNow.AddSeconds(-30));
        t.Dienst.Update.Aufraeumen();
        Assert.False(File.Exists(alt));
        // Starting must announce that the service ends; the launched script writes a marker file,
        // polled for up to five seconds.
        await t.Rufen("updateStarten");
        Assert.Contains(t.Ereignisse, e => e.Contains("\"beenden\""));
        var merker = Path.Combine(Environment.GetEnvironmentVariable("LANVINIA_LAUF")!, "update-gestartet");   // schreibt das Skript
        for (int i = 0; i < 50 && !File.Exists(merker); i++) await Task.Delay(100);
        Assert.True(File.Exists(merker));
    }

    [Fact]
    public async Task ServerAnmelden()
    {
        using var t = new TestDienst();
        Assert.Equal("anna", (string?)(await t.Rufen("serverAnmelden", Anna))!["name"]);
        // The password check is case-sensitive: a capital G is refused.
        Assert.Contains("falsch", await t.Fehler("serverAnmelden", new { server = Server, name = "anna", kennwort = "Geheim" }));
    }

    [Fact]
    public async Task ServerTokenSetzenAbgelehntStandEntfernen()
    {
        using var t = new TestDienst();
        var p = new { server = Server, name = "bernd", kennwort = "sommer24", token = "ABCD-1234-EFGH" };
        // Calls serverTokenStand or serverTokenEntfernen with the same credentials and returns the
        // token field.
        async Task<string?> Token(string m) => (string?)(await t.Rufen("serverToken" + m, p))!["token"];
        Assert.Contains("kein gültiges Lizenz-Token", await t.Fehler("serverTokenSetzen", p));
        // After the refused token both status and removal return no token, so the two empty values
        // leave a single space.
        Assert.Equal(" ", $"{await Token("Stand")} {await Token("Entfernen")}");
    }

    [Fact]
    public async Task BenutzernameAnfragen()
    {
        using var t = new TestDienst();
        var p = new { server = Server, name = "anna", kennwort = "geheim", neu = "Bernd" };
        // A taken name is refused; a request for a free one is lowercased and left pending as
        // angefragt.
        Assert.Contains("vergeben", await t.Fehler("benutzernameAnfragen", p));
        // p is an anonymous type, so with copies it changing only neu.
        var d = (await t.Rufen("benutzernameAnfragen", p with { neu = "Anna.Neu" }))!;
        Assert.Equal(("anna.neu", "angefragt"), ((string?)d["name"], (string?)d["stand"]));
    }

    [Fact]
    public async Task SynchronisierenZumServerUndZurueckAufFrischenOrdner()
    {
        using var t = new TestDienst();
        var p = new { server = Server, name = "anna", kennwort = "geheim", richtung = "" };
        // An empty direction is refused before anything is sent.
        Assert.Equal("Bitte die Übertragungsrichtung auswählen.", await t.Fehler("synchronisieren", p));
        t.Dienst.Konten.Speichern(Konto("anna", "pw1"));
        await t.Rufen("einstellung", new { s = "ton", w = "aus" });
        await t.Rufen("kontaktSpeichern", new { kontakt = new { nachname = "Muster", emails = new[] { new { adresse = "max@muster.de" } } } });
        await t.Rufen("kalenderNeu", new { name = "Verein", farbe = "#ff0000" });
        await t.Rufen("terminSpeichern", new { titel = "Zahnarzt", beginn = "2030-05-07T10:00" });
        // Schlüssel und Kalenderkennwort reisen lesbar und sind danach für den neuen Benutzer geschützt.
        await t.Rufen("schluesselSetzen", new { art = "deepl", wert = "deepl-probe:fx" });
        await t.Rufen("kalenderVerbinden", new { adresse = Environment.GetEnvironmentVariable("LANVINIA_CALDAV"), benutzer = "test", kennwort = "geheim" });
        var paket = Synchronisierung.Exportieren(t.Dienst);
        // The exported package carries the key and the calendar password readable, not protected.
        Assert.Equal("deepl-probe:fx geheim", paket["einstellungen"]!["deeplSchluessel"] + " " + paket["tabellen"]!["kalender_zugaenge"]![0]!["kennwort"]);
        // The windows direction reports no restart; the server direction into the fresh instance
        // below does, and only after its restart are the received data checked.
        Assert.False((bool)(await t.Rufen("synchronisieren", p with { richtung = "windows" }))!["neustart"]!);

        using var neu = new TestDienst();
        Assert.True((bool)(await neu.Rufen("synchronisieren", p with { richtung = "server" }))!["neustart"]!);
        neu.Neustart();
        var k = neu.Dienst.Konten.Holen("anna")!;
        Assert.Equal(("imap.example.org", "pw1", "aus"), (k.Eingang.Host, k.KennwortKlar, neu.Dienst.Einstellungen.Text("ton")));
        // Both values need Kennwort.Lesen here, so they arrived stored in protected form.
        Assert.Equal("deepl-probe:fx geheim", Kennwort.Lesen(neu.Dienst.Einstellungen.Text("deeplSchluessel")) + " " + Kennwort.Lesen((string)neu.Dienst.Ablage.Wert("SELECT kennwort FROM kalender_zugaenge")!));
        var daten = (await neu.Rufen("kontakte"))!.ToJsonString() + (await neu.Rufen("kalender"))!.ToJsonString()
            + (await neu.Rufen("termine", new { von = "2030-05-01", bis = "2030-06-01" }))!.ToJsonString();
        Assert.Matches("max@muster.de.*Verein.*Zahnarzt", daten);
    }

    [Fact]
    public async Task HandyBenutzerKoppeln()
    {
        using var t = new TestDienst();
        var d = (await t.Rufen("handyBenutzerKoppeln", new { server = Server.TrimEnd('/'), name = "anna", kennwort = "geheim", en = true, teilen = true }))!;
        // The code is two groups of four capitals or digits, the expiry a time of day, and the QR
        // code SVG markup.
        Assert.Matches(@"^[A-Z0-9]{4}-[A-Z0-9]{4} \d\d:\d\d <svg", d["code"] + " " + d["bis"] + " " + d["qr"]);
        // The install link carries the code without its dash plus the language and sharing flags
        // as query values.
        Assert.Equal(Server + "install.html?lang=en&k=" + ((string)d["code"]!).Replace("-", "") + "&teilen=1", (string?)d["url"]);
        var kaputt = await t.Rufen("handyBenutzerKoppeln", new { server = Server + "kaputt/", name = "anna", kennwort = "geheim", teilen = true });
        // With the kaputt/ server the hint still contains its unreplaced teilenLink placeholder.
        Assert.Contains("{{teilenLink}}", (string?)kaputt!["teilenHinweis"]);
    }

    [Fact]
    public async Task HandyKoppelnNurMitLizenz()
    {
        using var t = new TestDienst();
        // During the trial phone pairing is refused because it needs a license.
        Assert.Contains("nur mit einer Lizenz", await t.Fehler("handyKoppeln", new { server = Server }));
    }
}
