
namespace LanviNia.Tests;

public class GrundlageTests
{
    [Fact]
    public async Task StartAufFrischemOrdnerZeigtProbezeitUndKeineKonten()
    {
        using var t = new TestDienst();
        var d = await t.Rufen("start");
        Assert.Equal("1.0.3", (string?)d["version"]);
        Assert.Empty(d["konten"].AsArray());
        Assert.Empty(d["ordner"].AsArray());
        Assert.Equal("probezeit", (string?)d["lizenz"]["status"]);
        Assert.Equal(30, (int?)d["lizenz"]["probeTage"]);
        Assert.Equal(Path.GetFullPath(t.Ordner), (string?)d["datenordner"]);
    }

    [Fact]
    public async Task EinstellungBleibtUeberNeustart()
    {
        using var t = new TestDienst();
        Assert.True((bool)(await t.Rufen("einstellung", new { s = "ton", w = "aus" })));
        await t.Rufen("einstellung", new { s = "abrufTakt", w = 5 });
        t.Neustart();
        var e = (await t.Rufen("start"))["einstellungen"];
        Assert.Equal("aus", (string?)e["ton"]);
        Assert.Equal(5, (int?)e["abrufTakt"]);
        Assert.Equal(5, t.Dienst.Takt());
    }

    [Fact]
    public async Task KontenBehaltenFolgeUndKennwortUeberNeueInstanz()
    {
        using var t = new TestDienst();
        foreach (var id in new[] { "a", "b", "c" })
            t.Dienst.Konten.Speichern(new Konto { Id = id, Adresse = id + "@example.org", KennwortGeschuetzt = Kennwort.Schuetzen("geheim-" + id) });
        var reihe = (await t.Rufen("kontoReihe", new { ids = new[] { "c", "a" } })).AsArray();
        Assert.Equal(new[] { "c", "a", "b" }, reihe.Select(k => (string)k["id"]));
        Assert.DoesNotContain("geheim", reihe.ToJsonString());
        var neu = new Konten(t.Ordner);
        Assert.Equal(new[] { "c", "a", "b" }, neu.Alle().Select(k => k.Id));
        Assert.Equal("geheim-b", neu.Holen("b").KennwortKlar);
    }

    [Fact]
    public void KennwortHinUndZurueckUndUngeschuetzterText()
    {
        var geschuetzt = Kennwort.Schuetzen("Päss wört");
        Assert.NotEqual("Päss wört", geschuetzt);
        Assert.Equal("Päss wört", Kennwort.Lesen(geschuetzt));
        Assert.Equal("", Kennwort.Lesen("klartext"));
        Assert.Equal("", Kennwort.Lesen(Convert.ToBase64String(new byte[] { 1, 2, 3, 4 })));
    }

    [Fact]
    public async Task LizenzZeigtProbezeitUndDerServerLehntDenTokenAb()
    {
        using var t = new TestDienst();
        Assert.Equal("probezeit", (string?)(await t.Rufen("lizenz"))["status"]);
        var fehler = await t.Fehler("lizenzAktivieren", new { token = "ABCD-1234-EFGH" });
        Assert.Contains("ABCD-123", fehler);
        Assert.Contains("nicht bekannt", fehler);
        var d = await t.Rufen("lizenzEntfernen");
        Assert.Equal("probezeit", (string?)d["status"]);
        Assert.False((bool)d["token"]);
    }

    [Fact]
    public async Task AbgelaufeneProbezeitSperrtAbrufen()
    {
        using var t = new TestDienst();
        // Den gespeicherten Beginn der Probezeit in die Vergangenheit legen.
        var datei = Lizenz.RegistryErsatz;
        var stand = JsonNode.Parse(File.ReadAllText(datei));
        stand["probeStart"] = DateTime.UtcNow.AddDays(-31).ToString("O");
        File.WriteAllText(datei, stand.ToJsonString());
        Assert.StartsWith("Die Probezeit ist abgelaufen.", await t.Fehler("abrufen"));
        Assert.Equal("abgelaufen", (string?)(await t.Rufen("lizenz"))["status"]);
    }
}
