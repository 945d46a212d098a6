/*
 * Checks the basics on a fresh data folder: the start reply, settings and accounts surviving a
 * restart or a new instance, protecting and reading passwords, and the trial license states.
 */
namespace LanviNia.Tests;

public class GrundlageTests : DienstTest
{
    [Fact]
    public async Task StartAufFrischemOrdnerZeigtProbezeitUndKeineKonten()
    {
        var d = await R("start");
        Assert.Equal("1.0.3|[]|[]|" + Path.GetFullPath(t.Ordner), Felder(d, "version", "konten", "ordner", "datenordner"));
        Assert.Equal("probezeit|30", Felder(d["lizenz"], "status", "probeTage"));
    }

    [Fact]
    public async Task EinstellungBleibtUeberNeustart()
    {
        // Setting a value replies true; after the restart the stored abrufTakt also sets the
        // service's polling interval.
        Assert.True((bool)await R("einstellung", new { s = "ton", w = "aus" }));
        await R("einstellung", new { s = "abrufTakt", w = 5 });
        t.Neustart();
        Assert.Equal("aus|5|5", Felder((await R("start"))["einstellungen"], "ton", "abrufTakt") + "|" + t.Dienst.Takt());
    }

    [Fact]
    public async Task KontenBehaltenFolgeUndKennwortUeberNeueInstanz()
    {
        foreach (var id in new[] { "a", "b", "c" })
            t.Dienst.Konten.Speichern(new Konto { Id = id, Adresse = id + "@example.org", KennwortGeschuetzt = Kennwort.Schuetzen("geheim-" + id) });
        // The given ids come first in the given order and the omitted account follows, so a
        // partial list still yields a full order.
        var reihe = (await R("kontoReihe", new { ids = new[] { "c", "a" } })).AsArray();
        Assert.Equal(new[] { "c", "a", "b" }, reihe.Select(k => (string)k["id"]));
        // The reply carries no password in clear text.
        Assert.DoesNotContain("geheim", reihe.ToJsonString());
        // A new Konten on the same folder reads the saved order back and decrypts the stored
        // password.
        var neu = new Konten(t.Ordner);
        Assert.Equal(new[] { "c", "a", "b" }, neu.Alle().Select(k => k.Id));
        Assert.Equal("geheim-b", neu.Holen("b").KennwortKlar);
    }

    [Fact]
    public void KennwortHinUndZurueckUndUngeschuetzterText()
    {
        var g = Kennwort.Schuetzen("Päss wört");
        Assert.NotEqual("Päss wört", g);
        // Text that is not a protected value reads as an empty string instead of throwing.
        Assert.Equal(("Päss wört", "", ""), (Kennwort.Lesen(g), Kennwort.Lesen("klartext"), Kennwort.Lesen("AQIDBA==")));
    }

    [Fact]
    public async Task LizenzZeigtProbezeitUndDerServerLehntDenTokenAb()
    {
        Assert.Equal("probezeit", (string)(await R("lizenz"))["status"]);
        var f = await t.Fehler("lizenzAktivieren", new { token = "ABCD-1234-EFGH" });
        // The error quotes the start of the token as entered.
        Assert.Contains("ABCD-123", f);
        Assert.Contains("nicht bekannt", f);
        Assert.Equal("probezeit|false", Felder(await R("lizenzEntfernen"), "status", "token"));
    }

    [Fact]
    public async Task AbgelaufeneProbezeitSperrtAbrufen()
    {
        // Den gespeicherten Beginn der Probezeit in die Vergangenheit legen.
        t.Lizenzdaten("probeStart", DateTime.UtcNow.AddDays(-31).ToString("O"));
        // Thirty-one days back exceeds the thirty-day trial, so fetching is refused and the status
        // becomes abgelaufen.
        Assert.StartsWith("Die Probezeit ist abgelaufen.", await t.Fehler("abrufen"));
        Assert.Equal("abgelaufen", (string)(await R("lizenz"))["status"]);
    }
}
