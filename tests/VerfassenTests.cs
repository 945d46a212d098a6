/*
 * Covers composing and sending mail. The tests check delivery with attachments and a repeated
 * inline image, the sent copy, address checks, a draft replacing the one before it, and the end of
 * the trial. They also cover reply, reply-all and forward templates, forwarding as .eml, saving,
 * opening and previewing attachments, and .eml import and export. Schicken sends a standard mail
 * from anna to bert and returns its id on bert's side after a fetch. Nachricht loads the stored
 * raw file with MimeKit, so the tests check the real MIME structure.
 */
using MimeKit;

namespace LanviNia.Tests;

public sealed class VerfassenTests : MailTest
{
    // Ein JPEG mit Exif-Block: IFD0 trägt die Ausrichtung 6 (90°), IFD1 das Vorschaubild Mini (FF D8 01 02 03 FF D9).
    const string Mini = "/9gBAgP/2Q==";
    /// <summary>
    /// Written to disk as the photo attachment and compared byte for byte after saving.
    /// </summary>
    static readonly byte[] Jpeg = Convert.FromBase64String("/9j/4QBHRXhpZgAASUkqAAgAAAABABIBAwABAAAABgAAABoAAAACAAECBAABAAAAOAAAAAICBAABAAAABwAAAAAAAAD/2AECA//Z/9oAAv/Z");

    async Task<MimeMessage> Nachricht(long id)
    {
        // Opens the mail first so its file exists before its path is read from the mails table.
        await R("mail", new { id });
        return MimeMessage.Load(Pfad((string)t.Dienst.Ablage.Wert("SELECT datei FROM mails WHERE id=$i", ("$i", id))));
    }

    // anna an bert, Cc an sich: ein Bild zweimal im Text, Foto, Notiz und Daten im Anhang; die id bei bert.
    async Task<long> Schicken(string betreff)
    {
        await BeideKonten();
        File.WriteAllBytes(Pfad("foto.jpg"), Jpeg);
        // The same data-URI image is used twice so the test can check it is sent as a single part.
        const string bild = "<img src=\"data:image/png;base64,AQID\">";
        await R("senden", new { konto = "anna", an = "bert@localhost", cc = "anna@localhost", betreff, html = "<p>Hallo</p>" + bild + bild,
            anhaenge = new object[] { new { pfad = Pfad("foto.jpg") }, new { name = "notiz.txt", daten = "Tm90aXo=" }, new { name = "d.bin", daten = "AAE=" } } });
        await R("abrufen");
        return (await Ids("bert")).Single();
    }

    [Fact]
    public async Task SendenKommtAnLiegtInGesendetUndEntwurfWirdErsetzt()
    {
        var m = await Nachricht(await Schicken("Gruß"));
        // The Cc to herself keeps anna among the recipients, and the attachment names keep their
        // order.
        Assert.Equal("bert@localhost anna@localhost foto.jpg notiz.txt d.bin", $"{m.To} {m.Cc} " + string.Join(" ", m.Attachments.Select(a => a.ContentDisposition.FileName)));
        // Das zweimal gezeigte Bild liegt einmal bei und wird zweimal über cid: verwiesen.
        var bild = m.BodyParts.OfType<MimePart>().Single(p => p.ContentType.MediaType == "image" && !p.IsAttachment);
        // Splitting on the cid reference gives three pieces when it occurs exactly twice.
        Assert.Equal(3, m.HtmlBody.Split(new[] { "cid:" + bild.ContentId }, 0).Length);
        // anna's Cc copy is in her inbox, and one copy is in sent.
        Assert.Equal((1, 1), ((await Ids("anna")).Count, (await Ids("anna", "gesendet")).Count));
        // Addresses separated by ';' are checked one by one, and the invalid one is named in the
        // error.
        Assert.Equal("„kaputt“ ist keine gültige Mailadresse.", await t.Fehler("senden", new { konto = "anna", an = "bert@localhost; kaputt" }));
        // Whitespace alone counts as no recipient.
        Assert.Equal("Bitte mindestens einen Empfänger eintragen.", await t.Fehler("senden", new { konto = "anna", an = " " }));
        var e1 = (await R("entwurfSpeichern", new { konto = "anna", betreff = "E1" }))["id"];
        // Passing the first draft's id replaces it, so only e2 is left in drafts.
        var e2 = (long)(await R("entwurfSpeichern", new { konto = "anna", betreff = "E2", entwurfId = e1 }))["id"];
        Assert.Equal(new[] { e2 }, await Ids("anna", "entwuerfe"));
        // Nach der Probezeit sendet nichts mehr, wie beim Abrufen.
        t.Lizenzdaten("probeStart", "2000-01-01T00:00:00Z");
        Assert.StartsWith("Die Probezeit ist abgelaufen.", await t.Fehler("senden", new { konto = "anna", an = "bert@localhost" }));
    }

    [Fact]
    public async Task AntwortenAllenWeiterleitenUndAlsEml()
    {
        var id = await Schicken("Frage");
        var a = await R("antwortVorlage", new { id, art = "antworten" });
        // The reply comes from bert, the receiving account, goes to anna, has no Cc and takes the
        // AW: prefix.
        Assert.Equal("bert|anna@localhost||AW: Frage", Felder(a, "konto", "an", "cc", "betreff"));
        Assert.Contains("Hallo", (string)a["html"]);
        await R("senden", a);
        var w = await R("antwortVorlage", new { id, art = "weiterleiten" });
        // A forward starts without a recipient.
        Assert.Equal("|WG: Frage", Felder(w, "an", "betreff"));
        w["an"] = "anna@localhost";
        await R("senden", w);
        await R("abrufen");
        async Task<long> Id(string b) => (await Ids("anna", betreff: b)).Single();
        var aw = await Nachricht(await Id("AW: Frage"));
        var mid = (await Nachricht(id)).MessageId;
        // The reply threads to the original: In-Reply-To and the only References entry are its
        // Message-ID.
        Assert.Equal((mid, mid), (aw.InReplyTo, aw.References.Single()));
        // The forward keeps all three of the original's attachments.
        Assert.Equal(3, (await Nachricht(await Id("WG: Frage"))).Attachments.Count());
        var e = await R("weiterleitenEml", new { ids = new[] { await Id("Frage"), await Id("AW: Frage") } });
        // Subjects are joined with commas; the file names turn ':' into '_' and add .eml.
        Assert.Equal("WG: Frage, AW: Frage Frage.eml AW_ Frage.eml", e["betreff"] + " " + string.Join(" ", e["anhaenge"].AsArray().Select(x => x["name"])));
    }

    [Fact]
    public async Task AnhaengeEinerEmpfangenenMail()
    {
        var id = await Schicken("Fotos");
        // Host dialogs answer with this folder and this save path.
        var o = t.Host.Ordner = Directory.CreateDirectory(Pfad("ziel")).FullName;
        var x = t.Host.Speichern = Path.Combine(o, "x.jpg");
        Assert.Equal(x, (string)await R("anhangSpeichern", new { id, nr = 0 }));
        Assert.Equal(Jpeg, File.ReadAllBytes(x));
        await R("alleAnhaengeSpeichern", new { id, nrs = new[] { 0, 1 } });
        // Saving the same two again does not overwrite; the names get numbered, as in foto
        // (2).jpg.
        Assert.Equal(Path.Combine(o, "foto (2).jpg"), (string)(await R("alleAnhaengeSpeichern", new { id, nrs = new[] { 0, 1 } }))["pfad"]);
        Assert.Equal("Notiz", File.ReadAllText(Path.Combine(o, "notiz (2).txt")));
        // Downloads go to the folder named by this variable; it is reset afterwards so later tests
        // see no override.
        Environment.SetEnvironmentVariable("LANVINIA_DOWNLOADS", o);
        Assert.Equal(Path.Combine(o, "d.bin"), (string)await R("anhangDownload", new { id, nr = 2 }));
        Environment.SetEnvironmentVariable("LANVINIA_DOWNLOADS", null);
        await R("anhangOeffnen", new { id, nr = 1 });
        await R("anhangDateiOeffnen", new { ausMail = id, nr = 0 });
        Assert.Equal("notiz.txt foto.jpg", string.Join(" ", t.Host.Geoeffnet.Select(Path.GetFileName)));
        // Das Vorschaubild aus dem Exif-Block des gemachten JPEGs, mit seiner Drehung.
        Assert.Equal(Mini + "|image/jpeg|90", Felder(await R("anhangMini", new { ausMail = id, nr = 0 }), "daten", "mime", "drehen"));
        // Each attachment gives its preview kind; text also returns its content, and the binary
        // returns neither type nor data.
        foreach (var (nr, art) in new[] { (0, "bild|image/jpeg"), (1, "text|text/plain|Notiz"), (2, "andere||") })
            Assert.StartsWith(art, Felder(await R("anhangVorschau", new { ausMail = id, nr }), "art", "mime", "daten"));
        // Removing attachment 1 gives a new mail id that keeps the other two attachments.
        var neu = (await R("anhangLoeschen", new { id, nr = 1 }))["id"];
        Assert.Equal("foto.jpg d.bin", string.Join(" ", (await R("mail", new { id = neu }))["anhaenge"].AsArray().Select(a => a["name"])));
        t.Host.Dateien = new() { x };
        // Picking a file reports its name and its size in bytes.
        Assert.Equal($"x.jpg|{Jpeg.Length}", Felder((await R("dateienWaehlen"))[0], "name", "groesse"));
    }

    [Fact]
    public async Task EmlOeffnenImportierenExportieren()
    {
        await Konto("bert");
        // The .eml names bert, one other recipient and anna in Cc.
        t.Host.Dateien = new() { Datei("brief.eml", "From: x@example.org\r\nTo: bert@localhost, c@example.org\r\nCc: anna@localhost\r\nSubject: Brief/1\r\n\r\nLieber Bert\r\n") };
        var o = (await R("emlOeffnen"))[0];
        Assert.Equal("Brief/1|x@example.org", Felder(o, "betreff", "von"));
        Assert.Contains("Lieber Bert", (string)o["html"]);
        var ziel = await OrdnerId("bert", "posteingang");
        // Within one call the repeated id counts once, but the second call imports again, so bert
        // ends up with two copies, which the export of 2 relies on.
        for (var i = 0; i < 2; i++) Assert.Equal(1, (int)await R("emlImportieren", new { ids = new[] { o["id"], o["id"] }, ziel }));
        var ids = await Ids("bert");
        // Allen: die übrigen Empfänger ins Cc, berts eigene Adresse nicht.
        Assert.Equal("x@example.org|c@example.org, anna@localhost", Felder(await R("antwortVorlage", new { id = ids[0], art = "allen" }), "an", "cc"));
        t.Host.Speichern = Pfad("eins.eml");
        // A single export goes to the save path.
        Assert.Equal(1, (int)(await R("emlExportieren", new { ids = ids.Take(1) }))["anzahl"]);
        Assert.Equal("Brief/1", MimeMessage.Load(t.Host.Speichern).Subject);
        t.Host.Ordner = Directory.CreateDirectory(Pfad("export")).FullName;
        Assert.Equal(2, (int)(await R("emlExportieren", new { ids }))["anzahl"]);
        // The '/' in the subject becomes '_' in the file name, and the second copy gets " (2)".
        Assert.Equal("Brief_1 (2).eml Brief_1.eml", string.Join(" ", Directory.GetFiles(t.Host.Ordner).Select(Path.GetFileName).OrderBy(f => f)));
    }
}
