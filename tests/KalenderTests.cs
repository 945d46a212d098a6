using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace LanviNia.Tests;

public class KalenderTests
{
    private static string Env(string n) => Environment.GetEnvironmentVariable(n)!;
    private static string Ics(string ev) => "BEGIN:VCALENDAR\r\nX-WR-CALNAME:Feiertage\r\n" + ev + "END:VCALENDAR\r\n";
    private static string Ev(string uid, string tag, string mehr = "") => $"BEGIN:VEVENT\r\nUID:{uid}\r\nSUMMARY:{uid}\r\nDTSTART;VALUE=DATE:{tag}\r\n{mehr}END:VEVENT\r\n";
    private static async Task<string> Neu(TestDienst t, object p) => (string)(await t.Rufen("terminSpeichern", p))!;
    private static void Uhr(TestDienst t, int tag, int h, int m, int s = 0) => t.Dienst.Jetzt = () => new DateTime(2030, 5, tag, h, m, s);
    private static async Task<JsonArray> Offen(TestDienst t) => (await t.Rufen("erinnerungen"))!.AsArray();

    /// <summary>Mai 2030 als "Titel@Tag.Stunde".</summary>
    private static async Task<string> Mai(TestDienst t) => string.Join(" ", (await t.Rufen("termine", new { von = "2030-05-01", bis = "2030-06-01" }))!.AsArray()
        .Select(x => x!["titel"] + "@" + ((DateTime)x["beginn"]!).ToString("dd.HH")));

    [Fact]
    public async Task KalenderAnlegenEinstellenEntfernen()
    {
        using var t = new TestDienst();
        var id = (string)(await t.Rufen("kalenderNeu", new { name = "Arbeit", farbe = "#ff0000" }))!["id"]!;
        await t.Rufen("kalenderEinstellen", new { id, name = "Büro", sichtbar = false, erinnerung = 10 });
        var k = (await t.Rufen("kalender"))!["kalender"]!.AsArray().Single(x => (string)x!["id"]! == id)!;
        Assert.Equal(("Büro", false, 10), ((string)k["name"]!, (bool)k["sichtbar"]!, (int)k["erinnerung"]!));
        await t.Rufen("kalenderEntfernen", new { id });
        Assert.Equal("lokal", (string)(await t.Rufen("kalender"))!["kalender"]!.AsArray().Single()!["id"]!);
    }

    [Fact]
    public async Task TermineEinzelnUndWoechentlich()
    {
        using var t = new TestDienst();
        var arzt = await Neu(t, new { titel = "A", beginn = "2030-05-07T10:00" });
        var sport = await Neu(t, new { titel = "S", beginn = "2030-04-29T18:00", wiederholung = "FREQ=WEEKLY;BYDAY=MO,TH;COUNT=8" });
        Assert.Equal("S@02.18 S@06.18 A@07.10 S@09.18 S@13.18 S@16.18 S@20.18 S@23.18", await Mai(t));
        Assert.Equal("A", (string)(await t.Rufen("termin", new { id = arzt }))!["titel"]!);
        await t.Rufen("terminLoeschen", new { id = sport, nurDieses = true, vorkommen = "2030-05-09T18:00:00" });
        await t.Rufen("terminLoeschen", new { id = arzt });
        Assert.Equal("S@02.18 S@06.18 S@13.18 S@16.18 S@20.18 S@23.18", await Mai(t));
        await t.Rufen("terminLoeschen", new { id = sport });
        Assert.Equal("", await Mai(t));
    }

    [Fact]
    public async Task WiederholungenUeberEinenMonat()
    {
        using var t = new TestDienst();
        await Neu(t, new { titel = "A", beginn = "2030-04-28T07:00", wiederholung = "FREQ=DAILY;INTERVAL=3;UNTIL=20300510T070000" });
        await Neu(t, new { titel = "B", beginn = "2030-01-01T12:00", wiederholung = "FREQ=MONTHLY;BYDAY=2TU" });
        await Neu(t, new { titel = "C", beginn = "2029-03-31T08:00", wiederholung = "FREQ=MONTHLY;INTERVAL=2" });
        await Neu(t, new { titel = "D", beginn = "2000-05-15", ganztags = true, wiederholung = "FREQ=YEARLY" });
        Assert.Equal("A@01.07 A@04.07 A@07.07 A@10.07 B@14.12 D@15.00 C@31.08", await Mai(t));
    }

    [Fact]
    public async Task IcsImportieren()
    {
        using var t = new TestDienst();
        t.Host.Dateien = new() { Path.Combine(t.Ordner, "a.ics") };
        File.WriteAllText(t.Host.Dateien[0], Ics(Ev("Messe", "20300514") + Ev("Fest", "20300520", "RRULE:FREQ=DAILY;COUNT=2\r\n")));
        Assert.Equal(2, (int)(await t.Rufen("kalenderImport", new { kalender = "lokal" }))!);
        await t.Rufen("kalenderImport", new { kalender = "lokal" });    // gleiche UIDs ersetzen
        Assert.Equal("Messe@14.00 Fest@20.00 Fest@21.00", await Mai(t));
    }

    [Fact]
    public async Task AboUndAbgleichen()
    {
        using var t = new TestDienst();
        var datei = Path.Combine(Env("LANVINIA_ABO_ORDNER"), "f.ics");
        File.WriteAllText(datei, Ics(Ev("Maifeiertag", "20300501")));
        var abo = await t.Rufen("kalenderAbo", new { url = Env("LANVINIA_KALENDER_ANMELDUNG") + "f.ics" });
        Assert.Equal(("Feiertage", "abo"), ((string)abo!["name"]!, (string)abo["quelle"]!));
        File.WriteAllText(datei, Ics(Ev("Himmelfahrt", "20300530")));
        await t.Rufen("kalenderAbgleichen");
        Assert.Equal("Himmelfahrt@30.00", await Mai(t));
    }

    [Fact]
    public async Task CalDavVerbinden()
    {
        using var t = new TestDienst();
        var url = Env("LANVINIA_CALDAV");
        Assert.Contains("401", await t.Fehler("kalenderVerbinden", new { adresse = url, benutzer = "test", kennwort = "falsch" }));
        var zugang = await t.Rufen("kalenderVerbinden", new { adresse = url, benutzer = "test", kennwort = "geheim" });
        await t.Rufen("kalenderAbgleichen");
        Assert.Equal("Zahnarzt@06.09", await Mai(t));
        var privat = (await t.Rufen("kalender"))!["kalender"]!.AsArray().Single(k => (string)k!["quelle"]! == "caldav")!["id"];
        var id = await Neu(t, new { titel = "Friseur", beginn = "2030-05-08T15:00", kalender = privat });
        var server = new WebClient { Credentials = new NetworkCredential("test", "geheim") };
        Assert.Contains("SUMMARY:Friseur", server.DownloadString(url + "test/privat/"));
        await t.Rufen("terminLoeschen", new { id });
        Assert.DoesNotContain("Friseur", server.DownloadString(url + "test/privat/"));
        await t.Rufen("kalenderZugangEntfernen", new { id = zugang });
        Assert.Equal("", await Mai(t));
    }

    [Fact]
    public async Task AnmeldenBeimAnbieter()
    {
        using var t = new TestDienst();
        await t.Rufen("kalenderAnmelden", new { adresse = "https://cloud.example.org" });
        Assert.Null(await t.Rufen("kalenderAnmeldeStand"));
        new WebClient().UploadValues(t.Host.Geoeffnet.Single(), new() { ["user"] = "test", ["password"] = "geheim" });
        Assert.NotNull(await t.Rufen("kalenderAnmeldeStand"));
        Assert.Equal("test", (string)(await t.Rufen("kalender"))!["zugaenge"]![0]!["benutzer"]!);
    }

    [Fact]
    public async Task GeburtstagOhneJahrFolgtDemKontakt()
    {
        using var t = new TestDienst();
        var id = (await t.Rufen("kontaktSpeichern", new { kontakt = new { vorname = "Eva", geburtstag = "--05-14" } }))!["id"];
        Assert.Equal("Eva@14.00", await Mai(t));
        await t.Rufen("kontaktSpeichern", new { kontakt = new { id, vorname = "Eva", geburtstag = "1969-05-20" } });
        Assert.Equal("Eva@20.00", await Mai(t));
    }

    [Fact]
    public async Task ErinnerungMitHinweisTonUndFenster()
    {
        using var t = new TestDienst();
        Uhr(t, 6, 8, 44, 30);
        await Neu(t, new { titel = "Zahnarzt", beginn = "2030-05-06T09:00", erinnerung = 15 });
        Assert.Equal(("Zahnarzt", "glocke"), (t.Host.Hinweise.Single().Single().Titel, t.Host.Toene.Single()));
        Uhr(t, 6, 8, 45, 10);
        var ids = (await Offen(t)).Single()!["ids"];
        Assert.Equal("Zahnarzt", t.Host.Offen.Last().Single().Titel);
        await t.Rufen("erinnerungSpaeter", new { schluessel = ids, minuten = 10 });
        Assert.Empty(t.Host.Offen.Last());
        Uhr(t, 6, 8, 55, 10);
        Assert.Single(await Offen(t));
        await t.Rufen("erinnerungBeenden", new { schluessel = ids });
        Assert.Empty(await Offen(t));
    }

    [Fact]
    public async Task EigeneErinnerungUndSchluesselJeVorkommen()
    {
        using var t = new TestDienst();
        var id = await Neu(t, new { titel = "Sport", beginn = "2030-05-06T18:00", wiederholung = "FREQ=WEEKLY", erinnerung = 15 });
        Assert.Equal("[15]", (await t.Rufen("terminErinnerung", new { id }))!["minuten"]!.ToJsonString());
        await t.Rufen("terminErinnerungSpeichern", new { id, melden = new { minuten = new[] { 60, 15 }, ton = "gong" } });
        Uhr(t, 6, 17, 50);
        var e = (await Offen(t)).Single()!;
        Assert.Equal(("gong", 2), (t.Host.Toene.Last(), e["ids"]!.AsArray().Count));    // beide Vorläufe in einer Zeile
        await t.Rufen("erinnerungBeenden", new { schluessel = e["ids"] });
        Uhr(t, 13, 17, 50);
        Assert.Equal(13, ((DateTime)(await Offen(t)).Single()!["beginn"]!).Day);
    }

    [Fact]
    public async Task ToeneUndIhreRueckfaelle()
    {
        using var t = new TestDienst();
        Assert.Contains((await t.Rufen("toene"))!.AsArray(), x => (string)x!["datei"]! == "glocke");
        t.Host.Dateien = new() { "/tmp/eigen.wav" };
        Assert.Equal("/tmp/eigen.wav", (string)(await t.Rufen("tonWaehlen"))!);
        await t.Rufen("erinnerungTonProbe", new { ton = "gong" });
        var d = t.Dienst;
        Assert.Equal(("gong", "glocke", "kalender"), (t.Host.Toene.Last(), d.ErinnerungsTon("fehlt"), d.ErinnerungsTon("windows")));
        d.Einstellungen.Setzen("erinnerungTon", JsonSerializer.SerializeToElement("harfe"));
        Assert.Equal(("harfe", "harfe", "gong"), (d.ErinnerungsTon(""), d.ErinnerungsTon("fehlt"), d.ErinnerungsTon("gong")));
    }
}
