using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace LanviNia.Tests;

public class KalenderTests
{
    private static string Env(string n) => Environment.GetEnvironmentVariable(n)!;
    private static string Ics(string ereignisse) => "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nX-WR-CALNAME:Feiertage\r\n" + ereignisse + "END:VCALENDAR\r\n";
    private static string Ev(string uid, string titel, string tag) => $"BEGIN:VEVENT\r\nUID:{uid}\r\nSUMMARY:{titel}\r\nDTSTART;VALUE=DATE:{tag}\r\nEND:VEVENT\r\n";

    /// <summary>Die Termine im Mai 2030 als "Titel@Tag.Stunde".</summary>
    private static async Task<string> Mai(TestDienst t) => string.Join(" ", (await t.Rufen("termine", new { von = "2030-05-01", bis = "2030-06-01" }))!.AsArray()
        .Select(x => (string)x!["titel"]! + "@" + ((DateTime)x["beginn"]!).ToString("dd.HH")));

    private static async Task<string> Termin(TestDienst t, string titel, string beginn, object? mehr = null)
    {
        var p = JsonSerializer.SerializeToNode(mehr ?? new { })!.AsObject();
        p["titel"] = titel; p["beginn"] = beginn;
        return (string)(await t.Rufen("terminSpeichern", p))!;
    }

    [Fact]
    public async Task KalenderAnlegenEinstellenEntfernen()
    {
        using var t = new TestDienst();
        var id = (string)(await t.Rufen("kalenderNeu", new { name = "Arbeit", farbe = "#ff0000" }))!["id"]!;
        await t.Rufen("kalenderEinstellen", new { id, name = "Büro", sichtbar = false, erinnerung = 10 });
        var k = (await t.Rufen("kalender"))!["kalender"]!.AsArray().Single(x => (string)x!["id"]! == id)!;
        Assert.Equal(("Büro", "#ff0000", false, 10), ((string)k["name"]!, (string)k["farbe"]!, (bool)k["sichtbar"]!, (int)k["erinnerung"]!));
        await t.Rufen("kalenderEntfernen", new { id });
        Assert.Equal("lokal", (string)(await t.Rufen("kalender"))!["kalender"]!.AsArray().Single()!["id"]!);
    }

    [Fact]
    public async Task TermineEinzelnUndWoechentlich()
    {
        using var t = new TestDienst();
        var arzt = await Termin(t, "Arzt", "2030-05-07T10:00");
        var sport = await Termin(t, "Sport", "2030-04-29T18:00", new { wiederholung = "FREQ=WEEKLY;BYDAY=MO,TH;COUNT=8" });
        Assert.Equal("Sport@02.18 Sport@06.18 Arzt@07.10 Sport@09.18 Sport@13.18 Sport@16.18 Sport@20.18 Sport@23.18", await Mai(t));
        Assert.Equal("Arzt", (string)(await t.Rufen("termin", new { id = arzt }))!["titel"]!);
        await t.Rufen("terminLoeschen", new { id = sport, nurDieses = true, vorkommen = "2030-05-09T18:00:00" });
        await t.Rufen("terminLoeschen", new { id = arzt });
        Assert.Equal("Sport@02.18 Sport@06.18 Sport@13.18 Sport@16.18 Sport@20.18 Sport@23.18", await Mai(t));
        await t.Rufen("terminLoeschen", new { id = sport });
        Assert.Equal("", await Mai(t));
    }

    [Fact]
    public async Task WiederholungenUeberEinenMonat()
    {
        using var t = new TestDienst();
        await Termin(t, "A", "2030-04-28T07:00", new { wiederholung = "FREQ=DAILY;INTERVAL=3;UNTIL=20300510T070000" });
        await Termin(t, "B", "2030-01-01T12:00", new { wiederholung = "FREQ=MONTHLY;BYDAY=2TU" });
        await Termin(t, "C", "2029-03-31T08:00", new { wiederholung = "FREQ=MONTHLY;INTERVAL=2" });
        await Termin(t, "D", "2000-05-15", new { ganztags = true, wiederholung = "FREQ=YEARLY" });
        Assert.Equal("A@01.07 A@04.07 A@07.07 A@10.07 B@14.12 D@15.00 C@31.08", await Mai(t));
    }

    [Fact]
    public async Task IcsImportieren()
    {
        using var t = new TestDienst();
        t.Host.Dateien = new() { Path.Combine(t.Ordner, "a.ics") };
        File.WriteAllText(t.Host.Dateien[0], Ics(Ev("m", "Messe", "20300514") + Ev("f", "Fest", "20300520").Replace("END:VEVENT", "RRULE:FREQ=DAILY;COUNT=2\r\nEND:VEVENT")));
        Assert.Equal(2, (int)(await t.Rufen("kalenderImport", new { kalender = "lokal" }))!);
        await t.Rufen("kalenderImport", new { kalender = "lokal" });    // dieselben UIDs ersetzen
        Assert.Equal("Messe@14.00 Fest@20.00 Fest@21.00", await Mai(t));
    }

    [Fact]
    public async Task AboUndAbgleichen()
    {
        using var t = new TestDienst();
        var datei = Path.Combine(Env("LANVINIA_ABO_ORDNER"), "feiertage.ics");
        File.WriteAllText(datei, Ics(Ev("1", "Maifeiertag", "20300501")));
        var abo = await t.Rufen("kalenderAbo", new { url = Env("LANVINIA_KALENDER_ANMELDUNG") + "feiertage.ics" });
        Assert.Equal(("Feiertage", "abo"), ((string)abo!["name"]!, (string)abo["quelle"]!));
        File.WriteAllText(datei, Ics(Ev("2", "Himmelfahrt", "20300530")));
        await t.Rufen("kalenderAbgleichen");
        Assert.Equal("Himmelfahrt@30.00", await Mai(t));
    }

    [Fact]
    public async Task CalDavVerbinden()
    {
        using var t = new TestDienst();
        Assert.Contains("401", await t.Fehler("kalenderVerbinden", new { adresse = Env("LANVINIA_CALDAV"), benutzer = "test", kennwort = "falsch" }));
        var zugang = (string)(await t.Rufen("kalenderVerbinden", new { adresse = Env("LANVINIA_CALDAV"), benutzer = "test", kennwort = "geheim" }))!;
        await t.Rufen("kalenderAbgleichen");
        Assert.Equal("Zahnarzt@06.09", await Mai(t));
        var privat = (string)(await t.Rufen("kalender"))!["kalender"]!.AsArray().Single(k => (string)k!["quelle"]! == "caldav")!["id"]!;
        var friseur = await Termin(t, "Friseur", "2030-05-08T15:00", new { kalender = privat });
        var server = new WebClient { Credentials = new NetworkCredential("test", "geheim"), Encoding = System.Text.Encoding.UTF8 };
        Assert.Contains("SUMMARY:Friseur", server.DownloadString(Env("LANVINIA_CALDAV") + "test/privat/"));
        await t.Rufen("terminLoeschen", new { id = friseur });
        Assert.DoesNotContain("Friseur", server.DownloadString(Env("LANVINIA_CALDAV") + "test/privat/"));
        await t.Rufen("kalenderZugangEntfernen", new { id = zugang });
        Assert.Equal("", await Mai(t));
    }

    [Fact]
    public async Task AnmeldenBeimAnbieter()
    {
        using var t = new TestDienst();
        await t.Rufen("kalenderAnmelden", new { adresse = "https://cloud.example.org" });
        Assert.Null(await t.Rufen("kalenderAnmeldeStand"));
        new WebClient().UploadValues(t.Host.Geoeffnet.Single(), new System.Collections.Specialized.NameValueCollection { ["user"] = "test", ["password"] = "geheim" });
        Assert.NotNull(await t.Rufen("kalenderAnmeldeStand"));
        Assert.Equal("test", (string)(await t.Rufen("kalender"))!["zugaenge"]![0]!["benutzer"]!);
    }

    [Fact]
    public async Task GeburtstagFolgtDemKontakt()
    {
        using var t = new TestDienst();
        var id = (string)(await t.Rufen("kontaktSpeichern", new { kontakt = new { vorname = "Eva", geburtstag = "--05-14" } }))!["id"]!;
        Assert.Equal("Eva@14.00", await Mai(t));
        await t.Rufen("kontaktSpeichern", new { kontakt = new { id, vorname = "Eva", geburtstag = "1969-05-20" } });
        Assert.Equal("Eva@20.00", await Mai(t));
    }

    [Fact]
    public async Task ErinnerungMitHinweisTonUndFenster()
    {
        using var t = new TestDienst();
        t.Dienst.Jetzt = () => new DateTime(2030, 5, 6, 8, 44, 30);
        await Termin(t, "Zahnarzt", "2030-05-06T09:00", new { erinnerung = 15 });
        Assert.Equal(("Zahnarzt", "glocke"), (t.Host.Hinweise.Single().Single().Titel, t.Host.Toene.Single()));
        Assert.Empty((await t.Rufen("erinnerungen"))!.AsArray());
        t.Dienst.Jetzt = () => new DateTime(2030, 5, 6, 8, 45, 10);
        var ids = (await t.Rufen("erinnerungen"))!.AsArray().Single()!["ids"]!.AsArray();
        Assert.Equal("Zahnarzt", t.Host.Offen.Last().Single().Titel);
        await t.Rufen("erinnerungSpaeter", new { schluessel = ids, minuten = 10 });
        Assert.Empty(t.Host.Offen.Last());
        t.Dienst.Jetzt = () => new DateTime(2030, 5, 6, 8, 55, 10);
        Assert.Single((await t.Rufen("erinnerungen"))!.AsArray());
        await t.Rufen("erinnerungBeenden", new { schluessel = ids });
        Assert.Empty((await t.Rufen("erinnerungen"))!.AsArray());
    }

    [Fact]
    public async Task SchluesselJeVorkommenUndVorlauf()
    {
        using var t = new TestDienst();
        var id = await Termin(t, "Sport", "2030-05-06T18:00", new { wiederholung = "FREQ=WEEKLY", erinnerung = 15 });
        Assert.Equal("[15]", (await t.Rufen("terminErinnerung", new { id }))!["minuten"]!.ToJsonString());
        await t.Rufen("terminErinnerungSpeichern", new { id, melden = new { minuten = new[] { 60, 15 }, ton = "gong" } });
        t.Dienst.Jetzt = () => new DateTime(2030, 5, 6, 17, 50, 0);
        var e = (await t.Rufen("erinnerungen"))!.AsArray().Single()!;
        Assert.Equal(("gong", 2), (t.Host.Toene.Last(), e["ids"]!.AsArray().Count));    // beide Vorläufe in einer Zeile
        await t.Rufen("erinnerungBeenden", new { schluessel = e["ids"] });
        t.Dienst.Jetzt = () => new DateTime(2030, 5, 13, 17, 50, 0);
        Assert.Equal(new DateTime(2030, 5, 13, 18, 0, 0), (DateTime)(await t.Rufen("erinnerungen"))!.AsArray().Single()!["beginn"]!);
    }

    [Fact]
    public async Task ToeneUndIhreRueckfaelle()
    {
        using var t = new TestDienst();
        Assert.Contains((await t.Rufen("toene"))!.AsArray(), x => (string)x!["datei"]! == "glocke");
        t.Host.Dateien = new() { "/tmp/eigen.wav" };
        Assert.Equal("/tmp/eigen.wav", (string)(await t.Rufen("tonWaehlen"))!);
        await t.Rufen("erinnerungTonProbe", new { ton = "gong" });
        Assert.Equal("gong", t.Host.Toene.Last());
        Assert.Equal(("glocke", "kalender"), (t.Dienst.ErinnerungsTon("fehlt"), t.Dienst.ErinnerungsTon("windows")));
        t.Dienst.Einstellungen.Setzen("erinnerungTon", JsonSerializer.SerializeToElement("harfe"));
        Assert.Equal(("harfe", "harfe", "gong"), (t.Dienst.ErinnerungsTon(""), t.Dienst.ErinnerungsTon("fehlt"), t.Dienst.ErinnerungsTon("gong")));
        t.Dienst.Einstellungen.Setzen("erinnerungTon", JsonSerializer.SerializeToElement("windows"));
        Assert.Equal("kalender", t.Dienst.ErinnerungsTon(""));
    }
}
