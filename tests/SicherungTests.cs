/*
 * Covers backups from end to end. The tests create a backup while one is already running, list and
 * read the stored mails and folders, and refuse the data and program folders as target. They
 * restore deleted mails and an empty folder to the server, copy single mails elsewhere, and
 * restore contacts, calendars, settings and accounts with a way back. Anlegen builds a fixed start
 * state of three mails over two accounts and picks the target folder that the host's folder
 * chooser returns.
 */
namespace LanviNia.Tests;

/// <summary>Sicherungen der Konten anna und bert in einen eigenen Sicherungsordner.</summary>
public sealed class SicherungTests : MailTest
{
    // Zwei Mails an anna, eine an bert, beide Konten angelegt und der Sicherungsordner gewählt.
    async Task Anlegen()
    {
        // an: names the receiving account, so anna gets eins and zwei and bert gets drei.
        foreach (var (an, b) in new[] { ("anna", "eins"), ("anna", "zwei"), ("bert", "drei") }) await Senden(b, an: an);
        await BeideKonten();
        // The host's chosen folder is what sicherungOrdner picks up and echoes back.
        t.Host.Ordner = Pfad("sicherung");
        Assert.Equal(t.Host.Ordner, (string)await R("sicherungOrdner"));
    }

    [Fact]
    public async Task ErstellenListeLesenUndMail()
    {
        await Anlegen();
        // Not awaited yet, so the second request meets a backup that is still running.
        var laeuft = R("sicherungErstellen");
        Assert.Equal("Eine Sicherung läuft bereits.", await t.Fehler("sicherungErstellen"));
        var neu = await laeuft;
        Assert.Equal("3|0", Felder(neu, "anzahl", "warnungen"));
        var id = (string)neu["id"];
        // The newest backup is listed first.
        Assert.Equal(id, (string)(await R("sicherungen"))["staende"][0]["id"]);
        var stand = await R("sicherungLesen", new { id });
        var b = stand["mails"].AsArray().Select(m => (string)m["betreff"]).ToList();
        // Sorted, so the check does not depend on the mail order inside the backup.
        Assert.Equal("drei eins zwei", string.Join(" ", b.OrderBy(x => x)));
        Assert.Contains(stand["ordner"].AsArray(), o => (string)o["konto"] == "bert" && (string)o["pfad"] == "Archive");
        // index is a position in the mails array returned by sicherungLesen.
        Assert.Equal("zwei", (string)(await R("sicherungMail", new { id, index = b.IndexOf("zwei") }))["betreff"]);
        // With three mails, index 3 is past the end.
        Assert.Equal("Die Nachricht fehlt in dieser Sicherung.", await t.Fehler("sicherungMail", new { id, index = 3 }));
        // Der Datenordner und der Programmordner sind kein Sicherungsziel.
        foreach (var ziel in new[] { t.Ordner, AppContext.BaseDirectory })
        { t.Host.Ordner = ziel; Assert.StartsWith("Bitte einen eigenen Sicherungsordner", await t.Fehler("sicherungOrdner")); }
    }

    [Fact]
    public async Task GeloeschteMailsUndLeerenOrdnerZurueck()
    {
        await Anlegen();
        await R("ordnerAnlegen", new { konto = "anna", name = "Leer" });
        var id = (string)(await R("sicherungErstellen"))["id"];
        var mails = (await R("sicherungLesen", new { id }))["mails"].AsArray();
        // Positions of anna's mails in the backup, which the restore calls take as mail indexes.
        var annas = Enumerable.Range(0, mails.Count).Where(n => (string)mails[n]["konto"] == "anna").ToArray();
        async Task<long> Leer() => (long)(await R("ordner")).AsArray().First(o => (string)o["pfad"] == "Leer")["id"];
        // Deleting, emptying the trash and removing the folder leave nothing of anna's mails or of
        // Leer on the server.
        await R("loeschen", new { ids = await Ids("anna") });
        await R("rolleLeeren", new { rolle = "papierkorb" });
        await R("ordnerLoeschen", new { ordner = await Leer() });
        Assert.Equal(2, (int)(await R("sicherungOriginalZurueck", new { id, mails = annas }))["anzahl"]);
        // The restored mails show up locally only after a fetch.
        await R("abrufen");
        Assert.Equal(2, (await Ids("anna")).Count);
        // No mails but one folder, given by account and path; Leer() throws if the folder is
        // absent.
        await R("sicherungOriginalZurueck", new { id, mails = Array.Empty<int>(), ordner = new { konto = "anna", pfad = "Leer" } });
        await Leer();
        // Puts one of anna's backed-up mails into bert's archive instead of its original place.
        Assert.Equal(1, (int)await R("sicherungZurueckholen", new { id, mails = new[] { annas[0] }, ziel = await OrdnerId("bert", "archiv") }));
    }

    [Fact]
    public async Task DatenZurueckMitRueckweg()
    {
        await Anlegen();
        var kontakt = (await R("kontaktSpeichern", new { kontakt = new { vorname = "Erika" } }))["id"];
        await R("kalenderNeu", new { name = "Familie" });
        await R("einstellung", new { s = "ton", w = "gong" });
        var id = (string)(await R("sicherungErstellen"))["id"];
        // With no kind of data selected, the call is refused.
        Assert.Equal("Bitte Daten zur Wiederherstellung auswählen.", await t.Fehler("sicherungDatenZurueck", new { id }));
        async Task<JsonNode?> Familie() => (await R("kalender"))["kalender"].AsArray().FirstOrDefault(k => (string)k["name"] == "Familie");
        await R("kontakteLoeschen", new { ids = new[] { kontakt } });
        await R("kalenderEntfernen", new { id = (await Familie())["id"] });
        await R("einstellung", new { s = "ton", w = "aus" });
        await R("kontoEntfernen", new { id = "bert" });
        // All four kinds are restored at once; the result asks for a restart and names an existing
        // folder that holds the data as it was before.
        var d = await R("sicherungDatenZurueck", new { id, kontakte = true, kalender = true, einstellungen = true, konten = true });
        Assert.True((bool)d["neustart"] && Directory.Exists((string)d["rueckweg"]));
        Assert.Equal("Erika", (string)(await R("kontakt", new { id = kontakt }))["vorname"]);
        Assert.NotNull(await Familie());
        Assert.Equal("gong", (string)(await R("start"))["einstellungen"]["ton"]);
        // bert is back, so there are two accounts again.
        Assert.Equal(2, (await R("konten")).AsArray().Count);
    }
}
