using System.Text.Json.Nodes;
using LanviNia.Kern;
using MimeKit;
using Xunit;

namespace LanviNia.Tests;

/// <summary>Gegen Dovecot und aiosmtpd aus stubs/dienste/mail.sh; jeder Test beginnt mit leeren Postfächern von anna und bert.</summary>
public class VerfassenTests
{
    // Ein JPEG mit Exif-Block: IFD0 trägt die Ausrichtung 6 (90°), IFD1 das Vorschaubild Mini (FF D8 01 02 03 FF D9).
    const string Mini = "/9gBAgP/2Q==";
    static readonly byte[] Jpeg = Convert.FromBase64String("/9j/4QBHRXhpZgAASUkqAAgAAAABABIBAwABAAAABgAAABoAAAACAAECBAABAAAAOAAAAAICBAABAAAABwAAAAAAAAD/2AECA//Z/9oAAv/Z");

    static async Task<TestDienst> Konten()
    {
        var t = new TestDienst();
        object S(string n) => new { host = "127.0.0.1", port = int.Parse(Environment.GetEnvironmentVariable("LANVINIA_TEST_" + n)!) };
        foreach (var n in new[] { "anna", "bert" })
        {
            try { Directory.Delete(Path.Combine(Environment.GetEnvironmentVariable("LANVINIA_LAUF")!, "mail", n + "@localhost"), true); } catch (DirectoryNotFoundException) { }
            await t.Rufen("kontoSpeichern", new { id = n, adresse = n + "@localhost", kennwort = n + "-geheim", eingang = S("IMAP"), ausgang = S("SMTP") });
        }
        return t;
    }

    static List<long> Ids(TestDienst t, string konto, string rolle, string betreff = "%") => t.Dienst.Ablage.Abfrage("SELECT m.id FROM mails m JOIN ordner o ON o.id=m.ordner " +
        "WHERE o.konto=$k AND o.rolle=$r AND m.betreff LIKE $b ORDER BY m.id", ("$k", konto), ("$r", rolle), ("$b", betreff)).Select(z => (long)z["id"]!).ToList();

    static async Task<MimeMessage> Nachricht(TestDienst t, long id)
    {
        await t.Rufen("mail", new { id });
        return MimeMessage.Load(Path.Combine(t.Ordner, (string)t.Dienst.Ablage.Wert("SELECT datei FROM mails WHERE id=$i", ("$i", id))!));
    }

    /// <summary>anna an bert, Cc an sich: ein Bild zweimal im Text, Foto, Notiz und Daten im Anhang; die id bei bert.</summary>
    static async Task<long> Schicken(TestDienst t, string betreff)
    {
        var foto = Path.Combine(t.Ordner, "foto.jpg");
        File.WriteAllBytes(foto, Jpeg);
        const string bild = "<img src=\"data:image/png;base64,AQID\">";
        await t.Rufen("senden", new { konto = "anna", an = "bert@localhost", cc = "anna@localhost", betreff, html = "<p>Hallo</p>" + bild + bild,
            anhaenge = new object[] { new { pfad = foto }, new { name = "notiz.txt", daten = "Tm90aXo=" }, new { name = "d.bin", daten = "AAE=" } } });
        await t.Rufen("abrufen");
        return Ids(t, "bert", "posteingang", betreff).Single();
    }

    static string Felder(JsonNode n, params string[] k) => string.Join("|", k.Select(x => n[x]?.ToString()));

    [Fact]
    public async Task SendenKommtAnLiegtInGesendetUndEntwurfWirdErsetzt()
    {
        using var t = await Konten();
        var m = await Nachricht(t, await Schicken(t, "Gruß"));
        Assert.Equal("bert@localhost anna@localhost foto.jpg notiz.txt d.bin", $"{m.To} {m.Cc} " + string.Join(" ", m.Attachments.Select(a => a.ContentDisposition.FileName)));
        // Das zweimal gezeigte Bild liegt einmal bei und wird zweimal über cid: verwiesen.
        var bild = m.BodyParts.OfType<MimePart>().Single(p => p.ContentType.MediaType == "image" && !p.IsAttachment);
        Assert.Equal(3, m.HtmlBody.Split(new[] { "cid:" + bild.ContentId }, 0).Length);
        Assert.Equal((1, 1), (Ids(t, "anna", "posteingang", "Gruß").Count, Ids(t, "anna", "gesendet", "Gruß").Count));
        Assert.Equal("„kaputt“ ist keine gültige Mailadresse.", await t.Fehler("senden", new { konto = "anna", an = "bert@localhost; kaputt" }));
        Assert.Equal("Bitte mindestens einen Empfänger eintragen.", await t.Fehler("senden", new { konto = "anna", an = " " }));
        var e1 = (await t.Rufen("entwurfSpeichern", new { konto = "anna", betreff = "E1" }))!["id"];
        var e2 = (long)(await t.Rufen("entwurfSpeichern", new { konto = "anna", betreff = "E2", entwurfId = e1 }))!["id"]!;
        Assert.Equal(new[] { e2 }, Ids(t, "anna", "entwuerfe", "E2").Concat(Ids(t, "anna", "entwuerfe", "E1")));
        // Nach der Probezeit sendet nichts mehr, wie beim Abrufen.
        var l = JsonNode.Parse(File.ReadAllText(Lizenz.RegistryErsatz!))!;
        l["probeStart"] = "2000-01-01T00:00:00Z";
        File.WriteAllText(Lizenz.RegistryErsatz!, l.ToJsonString());
        Assert.StartsWith("Die Probezeit ist abgelaufen.", await t.Fehler("senden", new { konto = "anna", an = "bert@localhost" }));
    }

    [Fact]
    public async Task AntwortenAllenWeiterleitenUndAlsEml()
    {
        using var t = await Konten();
        var id = await Schicken(t, "Frage");
        var a = (await t.Rufen("antwortVorlage", new { id, art = "antworten" }))!;
        Assert.Equal("bert|anna@localhost||AW: Frage", Felder(a, "konto", "an", "cc", "betreff"));
        Assert.Contains("Hallo", (string)a["html"]!);
        await t.Rufen("senden", a);
        var w = (await t.Rufen("antwortVorlage", new { id, art = "weiterleiten" }))!;
        Assert.Equal("|WG: Frage", Felder(w, "an", "betreff"));
        w["an"] = "anna@localhost";
        await t.Rufen("senden", w);
        await t.Rufen("abrufen");
        var aw = await Nachricht(t, Ids(t, "anna", "posteingang", "AW: Frage").Single());
        var mid = (await Nachricht(t, id)).MessageId;
        Assert.Equal((mid, mid), (aw.InReplyTo, aw.References.Single()));
        Assert.Equal(3, (await Nachricht(t, Ids(t, "anna", "posteingang", "WG: Frage").Single())).Attachments.Count());
        var e = (await t.Rufen("weiterleitenEml", new { ids = Ids(t, "anna", "posteingang", "Frage").Concat(Ids(t, "anna", "posteingang", "AW%")) }))!;
        Assert.Equal("WG: Frage, AW: Frage Frage.eml AW_ Frage.eml", e["betreff"] + " " + string.Join(" ", e["anhaenge"]!.AsArray().Select(x => x!["name"])));
    }

    [Fact]
    public async Task AnhaengeEinerEmpfangenenMail()
    {
        using var t = await Konten();
        var id = await Schicken(t, "Fotos");
        var o = t.Host.Ordner = Directory.CreateDirectory(Path.Combine(t.Ordner, "ziel")).FullName;
        var x = t.Host.Speichern = Path.Combine(o, "x.jpg");
        Assert.Equal(x, (string)(await t.Rufen("anhangSpeichern", new { id, nr = 0 }))!);
        Assert.Equal(Jpeg, File.ReadAllBytes(x));
        await t.Rufen("alleAnhaengeSpeichern", new { id, nrs = new[] { 0, 1 } });
        Assert.Equal(Path.Combine(o, "foto (2).jpg"), (string)(await t.Rufen("alleAnhaengeSpeichern", new { id, nrs = new[] { 0, 1 } }))!["pfad"]!);
        Assert.Equal("Notiz", File.ReadAllText(Path.Combine(o, "notiz (2).txt")));
        Environment.SetEnvironmentVariable("LANVINIA_DOWNLOADS", o);
        Assert.Equal(Path.Combine(o, "d.bin"), (string)(await t.Rufen("anhangDownload", new { id, nr = 2 }))!);
        Environment.SetEnvironmentVariable("LANVINIA_DOWNLOADS", null);
        await t.Rufen("anhangOeffnen", new { id, nr = 1 });
        await t.Rufen("anhangDateiOeffnen", new { ausMail = id, nr = 0 });
        Assert.Equal("notiz.txt foto.jpg", string.Join(" ", t.Host.Geoeffnet.Select(Path.GetFileName)));
        // Das Vorschaubild aus dem Exif-Block des gemachten JPEGs, mit seiner Drehung.
        var mini = (await t.Rufen("anhangMini", new { ausMail = id, nr = 0 }))!;
        Assert.Equal(Mini + "|image/jpeg|90", Felder(mini, "daten", "mime", "drehen"));
        foreach (var (nr, art) in new[] { (0, "bild|image/jpeg"), (1, "text|text/plain|Notiz"), (2, "andere||") })
            Assert.StartsWith(art, Felder((await t.Rufen("anhangVorschau", new { ausMail = id, nr }))!, "art", "mime", "daten"));
        var neu = (await t.Rufen("anhangLoeschen", new { id, nr = 1 }))!["id"];
        Assert.Equal("foto.jpg d.bin", string.Join(" ", (await t.Rufen("mail", new { id = neu }))!["anhaenge"]!.AsArray().Select(a => a!["name"])));
        t.Host.Dateien = new() { x };
        Assert.Equal($"x.jpg|{Jpeg.Length}", Felder((await t.Rufen("dateienWaehlen"))![0]!, "name", "groesse"));
    }

    [Fact]
    public async Task EmlOeffnenImportierenExportieren()
    {
        using var t = await Konten();
        t.Host.Dateien = new() { Path.Combine(t.Ordner, "brief.eml") };
        File.WriteAllText(t.Host.Dateien[0], "From: x@example.org\r\nTo: bert@localhost, c@example.org\r\nCc: anna@localhost\r\nSubject: Brief\r\n\r\nLieber Bert\r\n");
        var o = (await t.Rufen("emlOeffnen"))![0]!;
        Assert.Equal("Brief|x@example.org", Felder(o, "betreff", "von"));
        Assert.Contains("Lieber Bert", (string)o["html"]!);
        var ziel = t.Dienst.Ablage.Wert("SELECT id FROM ordner WHERE konto='bert' AND rolle='posteingang'");
        for (var i = 0; i < 2; i++) Assert.Equal(1, (int)(await t.Rufen("emlImportieren", new { ids = new[] { o["id"], o["id"] }, ziel }))!);
        var ids = Ids(t, "bert", "posteingang", "Brief");
        // Allen: die übrigen Empfänger ins Cc, berts eigene Adresse nicht.
        Assert.Equal("x@example.org|c@example.org, anna@localhost", Felder((await t.Rufen("antwortVorlage", new { id = ids[0], art = "allen" }))!, "an", "cc"));
        t.Host.Speichern = Path.Combine(t.Ordner, "eins.eml");
        Assert.Equal(1, (int)(await t.Rufen("emlExportieren", new { ids = ids.Take(1) }))!["anzahl"]!);
        Assert.Equal("Brief", MimeMessage.Load(t.Host.Speichern).Subject);
        t.Host.Ordner = Directory.CreateDirectory(Path.Combine(t.Ordner, "export")).FullName;
        Assert.Equal(2, (int)(await t.Rufen("emlExportieren", new { ids }))!["anzahl"]!);
        Assert.Equal("Brief (2).eml Brief.eml", string.Join(" ", Directory.GetFiles(t.Host.Ordner).Select(Path.GetFileName).OrderBy(f => f)));
    }

    [Fact]
    public void SichereDateinamen() =>
        Assert.Equal("a_b_c_d_.pdf|Anhang|E-Mail.eml", string.Join("|", Dienst.Sicherer("a/b:c*d?.pdf. "), Dienst.Sicherer(".."), EmlExport.Name(" ")));
}
