using System.Net;
using System.Text.Json;

namespace LanviNia.Tests;

public class KalenderTests : DienstTest
{
    /// <summary>
    /// The X-WR-CALNAME line becomes the calendar's name when subscribed.
    /// </summary>
    static string Ics(string ev) => "BEGIN:VCALENDAR\r\nX-WR-CALNAME:Feiertage\r\n" + ev + "END:VCALENDAR\r\n";
    /// <summary>
    /// An all-day event whose UID doubles as its summary, so replacement by UID shows up in the
    /// titles.
    /// </summary>
    static string Ev(string uid, string tag, string mehr = "") => $"BEGIN:VEVENT\r\nUID:{uid}\r\nSUMMARY:{uid}\r\nDTSTART;VALUE=DATE:{tag}\r\n{mehr}END:VEVENT\r\n";
    Task<JsonNode> Neu(string titel, string beginn, string? wiederholung = null, int? erinnerung = null, bool ganztags = false, object? kalender = null) =>
        R("terminSpeichern", new { titel, beginn, wiederholung, erinnerung, ganztags, kalender });
    /// <summary>
    /// Replaces the service clock with a fixed moment in May of the test year; reminders are then
    /// judged against it.
    /// </summary>
    void Uhr(int tag, int h, int m, int s = 0) => t.Dienst.Jetzt = () => new DateTime(2030, 5, tag, h, m, s);
    async Task<JsonArray> Offen() => (await R("erinnerungen")).AsArray();
    async Task<JsonArray> Kalender() => (await R("kalender"))["kalender"].AsArray();

    // Mai 2030 als "Titel@Tag.Stunde".
    async Task<string> Mai() => string.Join(" ", (await R("termine", new { von = "2030-05-01", bis = "2030-06-01" })).AsArray()
        .Select(x => x["titel"] + "@" + ((DateTime)x["beginn"]).ToString("dd.HH")));

    [Fact]
    public async Task KalenderAnlegenEinstellenEntfernen()
    {
        var id = (string)(await R("kalenderNeu", new { name = "Arbeit", farbe = "#ff0000" }))["id"];
        await R("kalenderEinstellen", new { id, name = "Büro", sichtbar = false, erinnerung = 10 });
        Assert.Equal("Büro|false|10", Felder((await Kalender()).Single(x => (string)x["id"] == id), "name", "sichtbar", "erinnerung"));
        await R("kalenderEntfernen", new { id });
        // Only the built-in lokal calendar remains.
        Assert.Equal("lokal", (string)(await Kalender()).Single()["id"]);
    }

    [Fact]
    public async Task TermineEinzelnUndWoechentlich()
    {
        var arzt = await Neu("A", "2030-05-07T10:00");
        var sport = await Neu("S", "2030-04-29T18:00", "FREQ=WEEKLY;BYDAY=MO,TH;COUNT=8");
        await Neu("B", "2030-01-01T12:00", "FREQ=MONTHLY;BYDAY=2TU");
        // Worked example: the weekly rule starts on an April Monday, the first of its 8
        // occurrences, so May holds the other seven on Mondays and Thursdays; the second-Tuesday
        // rule begun in January gives day 14.
        Assert.Equal("S@02.18 S@06.18 A@07.10 S@09.18 S@13.18 B@14.12 S@16.18 S@20.18 S@23.18", await Mai());
        Assert.Equal("A", (string)(await R("termin", new { id = arzt }))["titel"]);
        // With nurDieses and the occurrence time only that occurrence on day 9 goes; without them
        // the whole single event is deleted.
        await R("terminLoeschen", new { id = sport, nurDieses = true, vorkommen = "2030-05-09T18:00:00" });
        await R("terminLoeschen", new { id = arzt });
        Assert.Equal("S@02.18 S@06.18 S@13.18 B@14.12 S@16.18 S@20.18 S@23.18", await Mai());
    }

    [Fact]
    public async Task IcsImportieren()
    {
        t.Host.Dateien = new() { Datei("a.ics", Ics(Ev("Messe", "20300514") + Ev("Fest", "20300520", "RRULE:FREQ=DAILY;COUNT=2\r\n"))) };
        Assert.Equal(2, (int)await R("kalenderImport", new { kalender = "lokal" }));
        // The daily rule with COUNT=2 yields two days, and the second import leaves no duplicates.
        await R("kalenderImport", new { kalender = "lokal" });    // gleiche UIDs ersetzen
        Assert.Equal("Messe@14.00 Fest@20.00 Fest@21.00", await Mai());
    }

    [Fact]
    public async Task AboUndAbgleichen()
    {
        var datei = Path.Combine(Env("LANVINIA_ABO_ORDNER"), "f.ics");
        File.WriteAllText(datei, Ics(Ev("Maifeiertag", "20300501")));
        // Subscribing fetches the file through the served folder and takes the calendar name from
        // the file.
        Assert.Equal("Feiertage|abo", Felder(await R("kalenderAbo", new { url = Env("LANVINIA_KALENDER_ANMELDUNG") + "f.ics" }), "name", "quelle"));
        File.WriteAllText(datei, Ics(Ev("Himmelfahrt", "20300530")));
        // After the file changes, syncing replaces the old event rather than keeping both.
        await R("kalenderAbgleichen");
        Assert.Equal("Himmelfahrt@30.00", await Mai());
    }

    [Fact]
    public async Task CalDavVerbinden()
    {
        var url = Env("LANVINIA_CALDAV");
        // Wrong credentials surface the HTTP 401 status in the error.
        Assert.Contains("401", await t.Fehler("kalenderVerbinden", new { adresse = url, benutzer = "test", kennwort = "falsch" }));
        var zugang = await R("kalenderVerbinden", new { adresse = url, benutzer = "test", kennwort = "geheim" });
        await R("kalenderAbgleichen");
        Assert.Equal("Zahnarzt@06.09", await Mai());
        var id = await Neu("Friseur", "2030-05-08T15:00", kalender: (await Kalender()).Single(k => (string)k["quelle"] == "caldav")["id"]);
        // Reads the server's collection directly with the same credentials to prove local saves
        // and deletes reach it.
        string Server() => new WebClient { Credentials = new NetworkCredential("test", "geheim") }.DownloadString(url + "test/privat/");
        Assert.Contains("SUMMARY:Friseur", Server());
        await R("terminLoeschen", new { id });
        Assert.DoesNotContain("Friseur", Server());
        await R("kalenderZugangEntfernen", new { id = zugang });
        // Removing the account also removes its calendar's events, so May is empty.
        Assert.Equal("", await Mai());
    }

    [Fact]
    public async Task AnmeldenBeimAnbieter()
    {
        await R("kalenderAnmelden", new { adresse = "https://cloud.example.org" });
        // Until sign-in completes the state is null; posting the form to the page the host opened
        // finishes it, and the account then shows its user name.
        Assert.Null(await R("kalenderAnmeldeStand"));
        new WebClient().UploadValues(t.Host.Geoeffnet.Single(), new() { ["user"] = "test", ["password"] = "geheim" });
        Assert.NotNull(await R("kalenderAnmeldeStand"));
        Assert.Equal("test", (string)(await R("kalender"))["zugaenge"][0]["benutzer"]);
    }

    [Fact]
    public async Task GeburtstagOhneJahrFolgtDemKontakt()
    {
        var id = (await R("kontaktSpeichern", new { kontakt = new { vorname = "Eva", geburtstag = "--05-14" } }))["id"];
        // A birthday without a year still appears on that day; saving the contact with a new date
        // moves the event.
        Assert.Equal("Eva@14.00", await Mai());
        await R("kontaktSpeichern", new { kontakt = new { id, vorname = "Eva", geburtstag = "1969-05-20" } });
        Assert.Equal("Eva@20.00", await Mai());
    }

    [Fact]
    public async Task ErinnerungMitHinweisTonUndFenster()
    {
        // At 8:44:30 a 15-minute reminder for a 9:00 event is thirty seconds from due, yet saving
        // already raises one notice and the glocke sound.
        Uhr(6, 8, 44, 30);
        await Neu("Zahnarzt", "2030-05-06T09:00", erinnerung: 15);
        Assert.Equal(("Zahnarzt", "glocke"), (t.Host.Hinweise.Single().Single().Titel, t.Host.Toene.Single()));
        Uhr(6, 8, 45, 10);
        var ids = (await Offen()).Single()["ids"];
        Assert.Equal("Zahnarzt", t.Host.Offen.Last().Single().Titel);
        // Snoozing 10 minutes at 8:45:10 hides it until 8:55:10, when it is open again.
        await R("erinnerungSpaeter", new { schluessel = ids, minuten = 10 });
        Assert.Empty(t.Host.Offen.Last());
        Uhr(6, 8, 55, 10);
        Assert.Single(await Offen());
        await R("erinnerungBeenden", new { schluessel = ids });
        Assert.Empty(await Offen());
    }

    [Fact]
    public async Task EigeneErinnerungUndSchluesselJeVorkommen()
    {
        var id = await Neu("Sport", "2030-05-06T18:00", "FREQ=WEEKLY", 15);
        Assert.Equal("[15]", (await R("terminErinnerung", new { id }))["minuten"].ToJsonString());
        await R("terminErinnerungSpeichern", new { id, melden = new { minuten = new[] { 60, 15 }, ton = "gong" } });
        Uhr(6, 17, 50);
        var e = (await Offen()).Single();
        // At 17:50 both the 60 and the 15 minute lead times for 18:00 are past, yet they form one
        // entry with two keys and the chosen gong.
        Assert.Equal(("gong", 2), (t.Host.Toene.Last(), e["ids"].AsArray().Count));    // beide Vorläufe in einer Zeile
        await R("erinnerungBeenden", new { schluessel = e["ids"] });
        // Ending applies per occurrence, so the next weekly one on day 13 reminds again.
        Uhr(13, 17, 50);
        Assert.Equal(13, ((DateTime)(await Offen()).Single()["beginn"]).Day);
    }

    [Fact]
    public async Task ToeneUndIhreRueckfaelle()
    {
        Assert.Contains((await R("toene")).AsArray(), x => (string)x["datei"] == "glocke");
        t.Host.Dateien = new() { "/tmp/eigen.wav" };
        Assert.Equal("/tmp/eigen.wav", (string)await R("tonWaehlen"));
        await R("erinnerungTonProbe", new { ton = "gong" });
        Assert.Equal("gong", t.Host.Toene.Last());
        // Resolves the sound for an empty name, an unknown one, windows and gong.
        string Ton() => string.Join(" ", new[] { "", "fehlt", "windows", "gong" }.Select(t.Dienst.ErinnerungsTon));
        // Empty and unknown names fall back to glocke, windows maps to kalender and a known name
        // is kept.
        Assert.Equal("glocke glocke kalender gong", Ton());
        t.Dienst.Einstellungen.Setzen("erinnerungTon", JsonSerializer.SerializeToElement("harfe"));
        // Once erinnerungTon is set, it replaces glocke as the fallback.
        Assert.Equal("harfe harfe kalender gong", Ton());
    }
}
