/*
 * Exercises the address-book calls end to end: saving contacts and merging them by address,
 * listing, lookup and deleting, and importing from vCard, CSV and LDIF files. An import hands out
 * a token that a later take-over call must return. Further tests open a vCard without storing it
 * and run a full export and re-import round trip. The private helpers wrap the repeated call
 * shapes. The host's file list and save path are set before each import or export call that reads
 * them.
 */
namespace LanviNia.Tests;

public class AdressbuchTests : DienstTest
{
    /// <summary>
    /// Returns the id of the saved or merged contact, so later calls in the same test can refer to
    /// it.
    /// </summary>
    async Task<string> Speichern(object kontakt) => (string)(await R("kontaktSpeichern", new { kontakt }))["id"];
    Task<JsonNode> ZurAdresse(string adresse) => R("kontaktZurAdresse", new { adresse });
    /// <summary>
    /// Builds the one-element emails array the contact payloads expect, each entry holding only an
    /// address.
    /// </summary>
    static object E(string adresse) => new[] { new { adresse } };
    /// <summary>
    /// A vCard 3.0 card with CRLF line ends; the import test reuses it and swaps the phone number
    /// to get a second, differing card for the same address.
    /// </summary>
    const string Vcf = "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Anna Muster\r\nN:Muster;Anna;;;\r\nEMAIL;TYPE=WORK:anna@firma.de\r\nTEL;TYPE=CELL:0171 1\r\nEND:VCARD\r\n";

    [Fact]
    public async Task SpeichernLegtAnFuehrtGleicheAdresseZusammenUndLehntLeeresAb()
    {
        // The address is padded and in mixed case, so the merge on the next line only matches if
        // saving trims it and ignores case.
        var id = await Speichern(new { vorname = "Anna", emails = E(" Anna@Firma.de ") });
        // A second contact with the same address merges into the first: the reply reports zusammen
        // true with the existing id, and the stored contact then holds the first name from the
        // first save and the last name from this one.
        Assert.Equal("true|" + id, Felder(await R("kontaktSpeichern", new { kontakt = new { nachname = "Muster", emails = E("anna@firma.de") } }), "zusammen", "id"));
        var k = await R("kontakt", new { id });
        Assert.Equal("Anna|Muster|anna@firma.de", Felder(k, "vorname", "nachname") + "|" + k["emails"][0]["adresse"]);
        // A contact with only a note has neither name nor address, so saving is refused with an
        // error mentioning Namen; the count that follows shows neither the merge nor the refusal
        // added a contact.
        Assert.Contains("Namen", await t.Fehler("kontaktSpeichern", new { kontakt = new { notiz = "nur Notiz" } }));
        Assert.Single((await R("kontakte")).AsArray());
    }

    [Fact]
    public async Task AbfragenUndLoeschen()
    {
        const string bild = "data:image/png;base64,iVBORw0KGgo=";
        var id = await Speichern(new { anzeige = "Mama", avatar = bild, emails = E("mama@x.de") });
        await Speichern(new { emails = E("ohne@name.de") });
        await Speichern(new { firma = "Bäckerei", telefone = new[] { new { nummer = "030 1" } } });
        var alle = await R("kontakte");   // nach Name: Bäckerei, Mama, ohne@name.de
        Assert.Equal("Bäckerei|" + id, alle[0]["firma"] + "|" + alle[1]["id"]);
        // Lookup by address ignores case.
        Assert.Equal(id, (string)(await ZurAdresse("MAMA@x.de"))["id"]);
        // The address list has one entry per stored address; the company-only contact has none and
        // is absent, and a contact without any name gets an empty name.
        Assert.Equal("[{\"name\":\"Mama\",\"adresse\":\"mama@x.de\"},{\"name\":\"\",\"adresse\":\"ohne@name.de\"}]", (await R("kontaktAdressen")).ToJsonString());
        // The avatar map is keyed by address and returns the data URL exactly as saved.
        Assert.Equal(bild, (string)(await R("avatarKarte"))["mama@x.de"]);
        await R("kontakteLoeschen", new { ids = new[] { id } });
        Assert.Null(await R("kontakt", new { id }));
    }

    [Fact]
    public async Task ImportAusDreiFormatenZaehltUndUebernimmtInBeidenModi()
    {
        await Speichern(new { vorname = "Anna", nachname = "Anders", emails = E("anna@firma.de") });
        // The CSV last name is quoted because it contains a comma; the LDIF file holds two records
        // separated by a blank line, and the double colon marks a base64 value whose decoded form
        // the later geburtstag assertion checks.
        t.Host.Dateien = new() { Datei("a.vcf", Vcf), Datei("b.csv", "First Name,Last Name,E-mail Address\nBert,\"Berg, B\",bert@x.de\n"),
            Datei("c.ldif", "dn: cn=Cora\ncn: Cora\nmail: cora@x.de\n\ndn: cn=Bert\nmail: bert@x.de\nbirthday:: MTk3MC0wMS0wMg==\n") };
        var v = await R("kontakteImport");
        // Anna ist gespeichert (Nachname im Konflikt), Bert steht zweimal in den Dateien.
        Assert.Equal("2|2|1|4|vCard, CSV, LDIF", Felder(v, "neu", "doppelt", "konflikte", "gelesen", "format"));
        // A token the import did not hand out is refused as expired.
        Assert.Contains("abgelaufen", await t.Fehler("kontakteImportUebernehmen", new { token = "alt", modus = "zusammen" }));
        // Merge mode adds two new contacts and completes two existing ones; the stored contact
        // keeps its own conflicting last name but gains the phone number from the vCard.
        Assert.Equal("2|2|0", Felder(await R("kontakteImportUebernehmen", new { token = v["token"], modus = "zusammen" }), "neu", "ergaenzt", "uebersprungen"));
        var anna = await ZurAdresse("anna@firma.de");
        Assert.Equal("Anders|0171 1|1970-01-02", anna["nachname"] + "|" + anna["telefone"][0]["nummer"] + "|" + (await ZurAdresse("bert@x.de"))["geburtstag"]);

        t.Host.Dateien = new() { Datei("d.vcf", Vcf.Replace("0171 1", "0171 2")) };
        // In skip mode the card whose address already exists is left out entirely, so the stored
        // contact still has one phone number.
        Assert.Equal("0|1", Felder(await R("kontakteImportUebernehmen", new { token = (await R("kontakteImport"))["token"], modus = "ueberspringen" }), "neu", "uebersprungen"));
        Assert.Single((await ZurAdresse("anna@firma.de"))["telefone"].AsArray());
        var w = await R("kontakteImport");
        // Discarding the pending import voids its token; the error asks to open the file again
        // rather than reporting expiry.
        await R("kontakteImportVerwerfen");
        Assert.Contains("erneut öffnen", await t.Fehler("kontakteImportUebernehmen", new { token = w["token"], modus = "zusammen" }));
    }

    [Fact]
    public async Task VcfOeffnenZeigtOhneZuSpeichern()
    {
        // vCard 2.1: quoted-printable über eine weiche Zeilengrenze.
        t.Host.Dateien = new() { Datei("a.vcf", "BEGIN:VCARD\r\nVERSION:2.1\r\nN;CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE:M=C3=BC=\r\nller;J=C3=B6rg\r\nEND:VCARD\r\n") };
        // The trailing equals sign is a soft break that joins the two encoded lines before
        // decoding, and N lists last name before first name.
        Assert.Equal("Jörg|Müller", Felder((await R("vcfOeffnen"))[0], "vorname", "nachname"));
        // Opening only returns the parsed contacts; nothing is stored.
        Assert.Empty((await R("kontakte")).AsArray());
    }

    [Fact]
    public async Task ExportAllerUndGewaehlterLiestSichGleichWiederEin()
    {
        // The third contact fills every field with values vCard must escape or encode: a
        // semicolon, a comma, a newline, a non-ASCII letter and a long avatar data URL.
        var ids = new[] { await Speichern(new { vorname = "Bert" }), await Speichern(new { firma = "Cafe" }), await Speichern(new {
            vorname = "Ö", nachname = "Semi;kolon", anzeige = "Chefin", firma = "A, B", notiz = "zwei\nZeilen", geburtstag = "1980-05-17", gruppen = new[] { "Familie" },
            emails = new[] { new { adresse = "o@x.de", art = "arbeit" }, new { adresse = "o2@x.de", art = "sonst" } }, telefone = new[] { new { nummer = "+49 1", art = "mobil" } },
            adressen = new[] { new { strasse = "Weg 1", plz = "12345", ort = "Ort", land = "DE", art = "privat" } }, avatar = "data:image/jpeg;base64," + new string('A', 100) }) };
        t.Host.Speichern = Pfad("alle.vcf");
        Assert.Equal(3, (int)(await R("kontakteExport"))["anzahl"]);
        var vorher = (await R("kontakte")).AsArray();
        await R("kontakteLoeschen", new { ids });
        // Re-imports the file just exported into the now empty address book.
        t.Host.Dateien = new() { t.Host.Speichern };
        await R("kontakteImportUebernehmen", new { token = (await R("kontakteImport"))["token"], modus = "zusammen" });
        // Id and change stamp are assigned anew on import, so they are removed before comparing;
        // everything else must survive unchanged and in the same order.
        string Ohne(JsonNode? k) { var o = k.DeepClone().AsObject(); o.Remove("id"); o.Remove("geaendert"); return o.ToJsonString(); }
        var nachher = (await R("kontakte")).AsArray();
        Assert.Equal(vorher.Select(Ohne), nachher.Select(Ohne));
        t.Host.Speichern = Pfad("zwei.vcf");   // Bert und Cafe, nicht Chefin
        // Passing ids limits the export to those contacts, here the first two in sorted order.
        Assert.Equal(2, (int)(await R("kontakteExport", new { ids = nachher.Take(2).Select(k => k["id"]) }))["anzahl"]);
    }
}
