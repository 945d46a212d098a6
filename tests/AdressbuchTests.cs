using System.Text.Json.Nodes;
using LanviNia.Kern;
using Xunit;

namespace LanviNia.Tests;

public class AdressbuchTests
{
    private static string Datei(TestDienst t, string name, string inhalt) { var p = Path.Combine(t.Ordner, name); File.WriteAllText(p, inhalt); return p; }
    private static async Task<string> Speichern(TestDienst t, object kontakt) => (string)(await t.Rufen("kontaktSpeichern", new { kontakt }))!["id"]!;
    private static async Task<JsonNode> ZurAdresse(TestDienst t, string adresse) => (await t.Rufen("kontaktZurAdresse", new { adresse }))!;
    private const string Vcf = "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Anna Muster\r\nN:Muster;Anna;;;\r\nEMAIL;TYPE=WORK:anna@firma.de\r\nTEL;TYPE=CELL:0171 1\r\nEND:VCARD\r\n";

    [Fact]
    public async Task SpeichernLegtAnFuehrtGleicheAdresseZusammenUndLehntLeeresAb()
    {
        using var t = new TestDienst();
        var id = await Speichern(t, new { vorname = "Anna", emails = new[] { new { adresse = " Anna@Firma.de " } } });
        var zweiter = await t.Rufen("kontaktSpeichern", new { kontakt = new { nachname = "Muster", emails = new[] { new { adresse = "anna@firma.de" } } } });
        Assert.Equal((true, id), ((bool)zweiter!["zusammen"]!, (string)zweiter["id"]!));
        var k = await t.Rufen("kontakt", new { id });
        Assert.Equal(("Anna Muster", "anna@firma.de"), ((string)k!["vorname"]! + " " + k["nachname"], (string)k["emails"]![0]!["adresse"]!));
        Assert.Contains("Namen", await t.Fehler("kontaktSpeichern", new { kontakt = new { notiz = "nur Notiz" } }));
        Assert.Single((await t.Rufen("kontakte"))!.AsArray());
    }

    [Fact]
    public async Task AbfragenUndLoeschen()
    {
        using var t = new TestDienst();
        const string bild = "data:image/png;base64,iVBORw0KGgo=";
        var id = await Speichern(t, new { anzeige = "Mama", avatar = bild, emails = new[] { new { adresse = "mama@x.de" } } });
        await Speichern(t, new { emails = new[] { new { adresse = "ohne@name.de" } } });
        await Speichern(t, new { firma = "Bäckerei", telefone = new[] { new { nummer = "030 1" } } });
        var alle = (await t.Rufen("kontakte"))!.AsArray();   // nach Name: Bäckerei, Mama, ohne@name.de
        Assert.Equal(("Bäckerei", id), ((string)alle[0]!["firma"]!, (string)alle[1]!["id"]!));
        Assert.Equal(id, (string)(await ZurAdresse(t, "MAMA@x.de"))["id"]!);
        Assert.Equal("[{\"name\":\"Mama\",\"adresse\":\"mama@x.de\"},{\"name\":\"\",\"adresse\":\"ohne@name.de\"}]", (await t.Rufen("kontaktAdressen"))!.ToJsonString());
        Assert.Equal(bild, (string)(await t.Rufen("avatarKarte"))!["mama@x.de"]!);
        await t.Rufen("kontakteLoeschen", new { ids = new[] { id } });
        Assert.Null(await t.Rufen("kontakt", new { id }));
    }

    [Fact]
    public async Task ImportAusDreiFormatenZaehltUndUebernimmtInBeidenModi()
    {
        using var t = new TestDienst();
        await Speichern(t, new { vorname = "Anna", nachname = "Anders", emails = new[] { new { adresse = "anna@firma.de" } } });
        t.Host.Dateien = new() { Datei(t, "a.vcf", Vcf), Datei(t, "b.csv", "First Name,Last Name,E-mail Address\nBert,Berg,bert@x.de\n"),
            Datei(t, "c.ldif", "dn: cn=Cora\ncn: Cora\nmail: cora@x.de\n\ndn: cn=Bert\nmail: bert@x.de\nbirthday: 1970-01-02\n") };
        var v = await t.Rufen("kontakteImport");
        // Anna ist gespeichert (Nachname im Konflikt), Bert steht zweimal in den Dateien.
        Assert.Equal((2, 2, 1, 4, "vCard, CSV, LDIF"), ((int)v!["neu"]!, (int)v["doppelt"]!, (int)v["konflikte"]!, (int)v["gelesen"]!, (string)v["format"]!));
        Assert.Contains("abgelaufen", await t.Fehler("kontakteImportUebernehmen", new { token = "alt", modus = "zusammen" }));
        var u = await t.Rufen("kontakteImportUebernehmen", new { token = (string)v["token"]!, modus = "zusammen" });
        Assert.Equal((2, 2, 0), ((int)u!["neu"]!, (int)u["ergaenzt"]!, (int)u["uebersprungen"]!));
        var anna = await ZurAdresse(t, "anna@firma.de");
        Assert.Equal(("Anders", "0171 1", "1970-01-02"), ((string)anna["nachname"]!, (string)anna["telefone"]![0]!["nummer"]!, (string)(await ZurAdresse(t, "bert@x.de"))["geburtstag"]!));

        t.Host.Dateien = new() { Datei(t, "d.vcf", Vcf.Replace("0171 1", "0171 2")) };
        var w = await t.Rufen("kontakteImport");
        var s = await t.Rufen("kontakteImportUebernehmen", new { token = (string)w!["token"]!, modus = "ueberspringen" });
        Assert.Equal((0, 1), ((int)s!["neu"]!, (int)s["uebersprungen"]!));
        Assert.Single((await ZurAdresse(t, "anna@firma.de"))["telefone"]!.AsArray());
        w = await t.Rufen("kontakteImport");
        await t.Rufen("kontakteImportVerwerfen");
        Assert.Contains("erneut öffnen", await t.Fehler("kontakteImportUebernehmen", new { token = (string)w!["token"]!, modus = "zusammen" }));
    }

    [Fact]
    public async Task VcfOeffnenZeigtOhneZuSpeichern()
    {
        using var t = new TestDienst();
        t.Host.Dateien = new() { Datei(t, "a.vcf", Vcf) };
        Assert.Equal("Anna", (string)(await t.Rufen("vcfOeffnen"))![0]!["vorname"]!);
        Assert.Empty((await t.Rufen("kontakte"))!.AsArray());
    }

    [Fact]
    public async Task ExportAllerUndGewaehlterLiestSichGleichWiederEin()
    {
        using var t = new TestDienst();
        var ids = new List<string> { await Speichern(t, new { vorname = "Bert" }), await Speichern(t, new { firma = "Cafe" }), await Speichern(t, new {
            vorname = "Ö", nachname = "Semi;kolon", anzeige = "Chefin", firma = "A, B", notiz = "zwei\nZeilen", geburtstag = "1980-05-17", gruppen = new[] { "Familie" },
            emails = new[] { new { adresse = "o@x.de", art = "arbeit" }, new { adresse = "o2@x.de", art = "sonst" } }, telefone = new[] { new { nummer = "+49 1", art = "mobil" } },
            adressen = new[] { new { strasse = "Weg 1", plz = "12345", ort = "Ort", land = "DE", art = "privat" } }, avatar = "data:image/jpeg;base64," + new string('A', 100) }) };
        t.Host.Speichern = Path.Combine(t.Ordner, "alle.vcf");
        Assert.Equal(3, (int)(await t.Rufen("kontakteExport"))!["anzahl"]!);
        var vorher = (await t.Rufen("kontakte"))!.AsArray();
        await t.Rufen("kontakteLoeschen", new { ids });
        t.Host.Dateien = new() { t.Host.Speichern };
        await t.Rufen("kontakteImportUebernehmen", new { token = (string)(await t.Rufen("kontakteImport"))!["token"]!, modus = "zusammen" });
        string Ohne(JsonNode? k) { var o = k!.DeepClone().AsObject(); o.Remove("id"); o.Remove("geaendert"); return o.ToJsonString(); }
        var nachher = (await t.Rufen("kontakte"))!.AsArray();
        Assert.Equal(vorher.Select(Ohne), nachher.Select(Ohne));
        t.Host.Speichern = Path.Combine(t.Ordner, "zwei.vcf");   // Bert und Cafe, nicht Chefin
        Assert.Equal(2, (int)(await t.Rufen("kontakteExport", new { ids = nachher.Take(2).Select(k => (string)k!["id"]!) }))!["anzahl"]!);
    }

    private static Kontakt Lesen(string name, string inhalt) { using var t = new TestDienst(); return t.Dienst.Adressbuch.ImportLesen(Datei(t, name, inhalt)).Kontakte.Single(); }

    [Fact]
    public void VCardMitGefaltetenUndQuotedPrintableZeilen()
    {
        var k = Lesen("a.vcf", "BEGIN:VCARD\r\nVERSION:2.1\r\nN;CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE:M=C3=BC=\r\nller;J=C3=B6rg\r\nORG;CHARSET=ISO-8859-1;QUOTED-PRINTABLE:B=FCro\r\n" +
            "NOTE:lan\r\n ge Zeile\\, mit Komma\r\nitem1.EMAIL;INTERNET;WORK:J@x.de\r\nTEL;VALUE=uri;TYPE=\"cell,voice\":tel:+49 1\r\nEND:VCARD\r\n");
        Assert.Equal(("Müller", "Jörg", "Büro", "lange Zeile, mit Komma", "j@x.de", "arbeit", "+49 1", "mobil"),
            (k.Nachname, k.Vorname, k.Firma, k.Notiz, k.Emails[0].Adresse, k.Emails[0].Art, k.Telefone[0].Nummer, k.Telefone[0].Art));
    }

    [Fact]
    public void CsvMitAnfuehrungszeichenTrennerUndUmbruchImFeld()
    {
        var k = Lesen("a.csv", "Vorname;Nachname;E-Mail-Adresse;Notizen;Straße geschäftlich;Ort geschäftlich;Geburtstag\r\n" +
            "\"Anna \"\"Nanni\"\"\";Muster;a@x.de;\"Zeile 1\r\nZeile 2; mit Semikolon\";Weg 1;Berlin;17.5.1980\r\n");
        Assert.Equal(("Anna \"Nanni\"", "Zeile 1\r\nZeile 2; mit Semikolon", "1980-05-17", "privat", "Weg 1", "Berlin", "arbeit"),
            (k.Vorname, k.Notiz, k.Geburtstag, k.Emails[0].Art, k.Adressen[0].Strasse, k.Adressen[0].Ort, k.Adressen[0].Art));
    }

    [Fact]
    public void LdifMitBase64UndGefalteterZeile()
    {
        var k = Lesen("a.ldif", "version: 1\ndn: cn=x\nsn:: " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Müller")) + "\ngivenName: J\n örg\nmail: j@x.de\n");
        Assert.Equal(("Müller", "Jörg"), (k.Nachname, k.Vorname));
    }
}
