/*
 * Stores calendars and events in the kalender, termine, erinnerungen and kalender_zugaenge tables.
 * Each event is kept as raw iCalendar text that Vevent parses on demand. The sources are local
 * calendars, ICS subscriptions fetched by GET, CalDAV collections read by REPORT and written by
 * PUT and DELETE, and a generated birthday calendar built from the address book. Ersetzen makes a
 * calendar hold exactly a given set of events and is the shared path for subscriptions, CalDAV
 * syncs and birthdays. Pruefen computes reminders from the occurrences around now and keeps
 * per-occurrence state in erinnerungen.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace LanviNia.Kern;

/// <summary>Kalender und Termine in mail.db: lokal, Abos, CalDAV und Geburtstage, dazu die Erinnerungen.</summary>
public sealed class Kalender
{
    private readonly Ablage ablage;
    private readonly Adressbuch adressbuch;
    /// <summary>
    /// A single shared client for subscription downloads and the login flow. DAV requests create
    /// their own client each time.
    /// </summary>
    private static readonly HttpClient http = new();
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The DAV, CalDAV and calendar-color namespaces used to read XML responses.
    /// </summary>
    private static readonly XNamespace D = "DAV:", C = "urn:ietf:params:xml:ns:caldav", A = "http://apple.com/ns/ical/";
    /// <summary>Die zuletzt offenen Schlüssel: kommt einer dazu, holt das Erinnerungsfenster sich nach vorn.</summary>
    private HashSet<string> zuletztOffen = new();
    /// <summary>
    /// The poll endpoint and token of a login flow in progress. It is null when no flow is running
    /// and is cleared once the account is handed over.
    /// </summary>
    private (string endpunkt, string token)? anmeldung;

    public Kalender(Ablage ablage, Adressbuch adressbuch)
    {
        this.ablage = ablage; this.adressbuch = adressbuch;
        // Import und neue Termine ohne Wahl landen im lokalen Kalender, darum gibt es ihn immer.
        ablage.Ausfuehren("INSERT OR IGNORE INTO kalender(id, name, farbe, quelle) VALUES('lokal', 'Kalender', '#2f7de1', 'lokal')");
    }

    /// <summary>Derselbe Termin (UID) zweimal in einem Kalender: der zuerst abgelegte bleibt.</summary>
    public void DoppelteZusammenfassen() =>
        ablage.Ausfuehren("DELETE FROM termine WHERE rowid NOT IN (SELECT MIN(rowid) FROM termine GROUP BY kalender, uid)");

    /// <summary>Vergessen, was zu Vorkommen von vor zwei Wochen beendet oder verschoben wurde.</summary>
    public void Aufraeumen(DateTime jetzt) => ablage.Ausfuehren("DELETE FROM erinnerungen WHERE beginn < $g AND (bis IS NULL OR bis < $t)",
        ("$g", jetzt.AddDays(-14).ToString("yyyyMMdd'T'HHmm", Inv)), ("$t", jetzt.Ticks));

    /// <summary>
    /// Lists the stored accounts with their last sync error; "" means no error.
    /// </summary>
    public List<KalenderZugang> Zugaenge() => ablage.Abfrage("SELECT * FROM kalender_zugaenge")
        .Select(z => new KalenderZugang((string)z["id"]!, (string)z["art"]!, (string)z["adresse"]!, (string)z["benutzer"]!, (string)z["fehler"]!)).ToList();

    /// <summary>
    /// Local calendars sort first, because quelle&lt;&gt;'lokal' is 0 for them, then by name.
    /// erinnerung is null unless it is stored as a number.
    /// </summary>
    public List<Eintrag> Alle() => ablage.Abfrage("SELECT * FROM kalender ORDER BY quelle<>'lokal', name").Select(z => new Eintrag((string)z["id"]!, (string)z["name"]!,
        (string)z["farbe"]!, (string)z["quelle"]!, (string)z["zugang"]!, (string)z["url"]!, (long)z["sichtbar"]! != 0, (string)z["ton"]!, z["erinnerung"] is long e ? (int)e : null)).ToList();

    /// <summary>
    /// Throws a message for the user when the id is unknown.
    /// </summary>
    private Eintrag Kal(string id) => Alle().FirstOrDefault(k => k.Id == id) ?? throw new InvalidOperationException("Diesen Kalender gibt es nicht mehr.");

    /// <summary>Lädt Abos (GET) und CalDAV-Kalender (REPORT) neu; ein Fehler bleibt am Zugang stehen.</summary>
    public async Task Abgleichen()
    {
        // Errors are cleared up front, so only accounts that fail in this run show one.
        ablage.Ausfuehren("UPDATE kalender_zugaenge SET fehler=''");
        // Each calendar is handled in its own try, so one failure does not stop the others. A
        // failed calendar keeps its stored events, because Ersetzen is never reached.
        foreach (var k in Alle().Where(k => k.Quelle is "abo" or "caldav"))
            try
            {
                // A subscription is replaced from the downloaded file. Its events have no href.
                if (k.Quelle == "abo") { Ersetzen(k.Id, Vevent.Lesen(await http.GetStringAsync(Abruf(k.Url))).Select(v => (v, ""))); continue; }
                // CalDAV: a REPORT with Depth 1 asks for the calendar-data of every VEVENT in the
                // collection. Each response's href is resolved against the calendar URL and
                // stored, so later edits and deletes can address that resource.
                var an = Anmeldung(k.Zugang);
                var antworten = await Antworten(await Dav("REPORT", k.Url, an, "<c:calendar-query " + Ns + "><d:prop><c:calendar-data/></d:prop>"
                    + "<c:filter><c:comp-filter name=\"VCALENDAR\"><c:comp-filter name=\"VEVENT\"/></c:comp-filter></c:filter></c:calendar-query>", "1"));
                Ersetzen(k.Id, antworten.SelectMany(r => Vevent.Lesen(Text(r, C + "calendar-data"))
                    .Select(v => (v, new Uri(new Uri(k.Url), Text(r, D + "href")).ToString()))));
            }
            catch (Exception ex) { ablage.Ausfuehren("UPDATE kalender_zugaenge SET fehler=$f WHERE id=$i", ("$f", Fehler.Text(ex)), ("$i", k.Zugang)); }
    }

    /// <summary>
    /// Fällig ist eine Erinnerung zu ihrer Zeit (oder wann sie verschoben wurde) bis sie beendet wird; Hinweis und Ton
    /// kommen eine Minute vorher, einmal je Zeit. Ein nie gemeldeter Termin, der schon vorbei ist, erinnert nicht mehr.
    /// </summary>
    public Stand Pruefen(DateTime jetzt)
    {
        // The stored reminder states, keyed by schluessel. Occurrences are looked for from eight
        // days back to eight days ahead.
        var zustand = ablage.Abfrage("SELECT * FROM erinnerungen").ToDictionary(z => (string)z["schluessel"]!);
        List<Erinnerung> offen = new(), neu = new();
        string? ton = null;
        foreach (var (z, k, v, beginn) in Vorkommen(jetzt.AddDays(-8), jetzt.AddDays(8)))
        {
            // Which minutes-before values apply and which sound, following Melden's order of
            // precedence.
            var (minuten, eigenerTon) = Melden(z, k, v);
            List<string> o = new(), n = new();
            var faellig = DateTime.MaxValue;     // die früheste Zeit der Zeile
            foreach (var m in minuten.Distinct())
            {
                // The key joins event id, occurrence start and minutes. An event "x" starting at
                // 09:00 with 15 minutes gives "x|<date>T0900|15".
                var s = z["id"] + "|" + beginn.ToString("yyyyMMdd'T'HHmm", Inv) + "|" + m;
                zustand.TryGetValue(s, out var st);
                // The due time is the postponed time when one is stored, otherwise the start minus
                // the minutes; 09:00 with 15 minutes gives 08:45.
                var f = st?["bis"] is long t ? new DateTime(t) : beginn.AddMinutes(-m);
                // Skips the reminder when it was dismissed, when it is not due within the next
                // minute, or when it was never stored and its occurrence is already over. The
                // one-minute look-ahead is what makes the notice arrive just before the due time.
                if (st?["aus"] is 1L || f > jetzt.AddMinutes(1) || st == null && beginn + (v.Ende - v.Beginn) <= jetzt) continue;
                if (f < faellig) faellig = f;
                // gemeldet holds the due time in ticks. A reminder is therefore reported once per
                // due time, and once more after every postponement.
                if (st?["gemeldet"] as long? != f.Ticks) { n.Add(s); Zustand(s, "gemeldet", f.Ticks); }
                // A reminder counts as open only once its due time has actually passed.
                if (f <= jetzt) o.Add(s);
            }
            Erinnerung E(List<string> l) => new(l, (string)z["id"]!, k.Name, k.Farbe, v.Titel, v.Ort, v.Notiz, beginn, beginn + (v.Ende - v.Beginn), v.Ganztag, faellig);
            if (o.Count > 0) offen.Add(E(o));
            // The first event that has a new report chooses the sound.
            if (n.Count > 0) { neu.Add(E(n)); ton ??= eigenerTon; }
        }
        var schluessel = new HashSet<string>(offen.SelectMany(e => e.Schluessel));
        // The window is brought forward only when an open key appears that was not open at the
        // previous check. Dismissing reminders never triggers it.
        var vorholen = !schluessel.IsSubsetOf(zuletztOffen);
        zuletztOffen = schluessel;
        // A sound of "aus" means silence. Open reminders are sorted by their earliest due time.
        return new Stand(ton == "aus" ? null : ton, neu, offen.OrderBy(e => e.Faellig).ToList(), vorholen);
    }

    /// <summary>
    /// Dismissal is permanent for that key, because Pruefen skips any key with aus = 1.
    /// </summary>
    public void Beenden(IEnumerable<string> schluessel) { foreach (var s in schluessel) Zustand(s, "aus", 1L); }

    /// <summary>
    /// Stores the new due time in ticks. Pruefen prefers it over start minus minutes.
    /// </summary>
    public void Spaeter(IEnumerable<string> schluessel, int minuten, DateTime jetzt) { foreach (var s in schluessel) Zustand(s, "bis", jetzt.AddMinutes(minuten).Ticks); }

    /// <summary>Schlüssel: Termin|Beginn des Vorkommens|Minuten vorher.</summary>
    private void Zustand(string s, string feld, long wert) => ablage.Ausfuehren($"INSERT INTO erinnerungen(schluessel, beginn, {feld}) VALUES($s, $b, $w) ON CONFLICT(schluessel) DO UPDATE SET {feld}=$w",
        ("$s", s), ("$b", s.Split('|').ElementAtOrDefault(1) ?? ""), ("$w", wert));

    /// <summary>Minuten vorher und Ton: die eigene Erinnerung, sonst die des Termins, sonst die Vorgabe des Kalenders.</summary>
    private static (List<int>, string) Melden(Dictionary<string, object?> z, Eintrag k, Vevent v)
    {
        // An event's own settings are a JSON object {minuten, ton} in the melden column.
        var eigen = z["melden"] is string m ? JsonNode.Parse(m) : null;
        // An own minutes list wins even when it is empty, so a stored [] silences the event's
        // alarms and the calendar's default.
        var minuten = eigen?["minuten"] is JsonArray a ? a.Select(x => (int)x!).ToList()
            : v.Alarme.Count > 0 ? v.Alarme : k.Erinnerung is int e ? new List<int> { e } : new List<int>();
        // The own sound wins, otherwise the calendar's sound.
        return (minuten, (string?)eigen?["ton"] ?? k.Ton);
    }

    /// <summary>Ein Jahrestermin je Kontakt mit Geburtstag; ohne Jahr ("--03-14") beginnt die Reihe im Jahr 2000.</summary>
    public void GeburtstageNeu()
    {
        var termine = new List<(Vevent, string)>();
        // A year-less birthday gets the year 2000 so it parses as a date. Birthdays that do not
        // parse as yyyy-MM-dd are skipped. The UID "geburtstag-" plus the contact id keeps each
        // event's row stable across rebuilds.
        foreach (var k in adressbuch.Alle())
            if (DateTime.TryParseExact(k.Geburtstag.StartsWith("--") ? "2000-" + k.Geburtstag.Substring(2) : k.Geburtstag, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d))
                termine.Add((new Vevent { Uid = "geburtstag-" + k.Id, Titel = k.Name, Beginn = d, Ende = d.AddDays(1), Ganztag = true, Regel = "FREQ=YEARLY" }, ""));
        // The calendar is created only when there is at least one birthday. An existing birthday
        // calendar with none left is emptied by Ersetzen.
        if (termine.Count > 0) ablage.Ausfuehren("INSERT OR IGNORE INTO kalender(id, name, farbe, quelle) VALUES('geburtstage', 'Geburtstage', '#d04f8f', 'geburtstage')");
        Ersetzen("geburtstage", termine);
    }

    /// <summary>Die Vorkommen sichtbarer Kalender von bis ausschließlich bis.</summary>
    public object Liste(string von, string bis) => Vorkommen(Zeit(von), Zeit(bis)).Where(x => x.k.Sichtbar).OrderBy(x => x.beginn)
        .Select(x => new { id = x.z["id"], kalender = x.k.Id, farbe = x.k.Farbe, titel = x.v.Titel, ort = x.v.Ort, notiz = x.v.Notiz, beginn = x.beginn,
            ende = x.beginn + (x.v.Ende - x.v.Beginn), ganztags = x.v.Ganztag, wiederholt = x.v.Regel != "" }).ToList();

    /// <summary>
    /// Reads every event row and expands its occurrences through Vevent.Vorkommen. Rows whose
    /// calendar no longer exists are skipped, and only the first VEVENT of a row counts.
    /// </summary>
    private IEnumerable<(Dictionary<string, object?> z, Eintrag k, Vevent v, DateTime beginn)> Vorkommen(DateTime von, DateTime bis)
    {
        var kalender = Alle().ToDictionary(k => k.Id);
        foreach (var z in ablage.Abfrage("SELECT * FROM termine"))
            if (kalender.TryGetValue((string)z["kalender"]!, out var k))
                foreach (var v in Vevent.Lesen((string)z["ics"]!).Take(1))
                    foreach (var b in v.Vorkommen(von, bis)) yield return (z, k, v, b);
    }

    private (Dictionary<string, object?> z, Vevent v) Lesen(string id)
    {
        var z = ablage.Abfrage("SELECT * FROM termine WHERE id=$i", ("$i", id)).FirstOrDefault() ?? throw new InvalidOperationException("Diesen Termin gibt es nicht mehr.");
        // Only the first VEVENT of the stored text is used.
        return (z, Vevent.Lesen((string)z["ics"]!)[0]);
    }

    public object Termin(string id)
    {
        var (z, v) = Lesen(id);
        // Only the first alarm is reported as erinnerung.
        return new { id, kalender = z["kalender"], uid = v.Uid, titel = v.Titel, ort = v.Ort, notiz = v.Notiz, beginn = v.Beginn, ende = v.Ende, ganztags = v.Ganztag,
            wiederholung = v.Regel, erinnerung = v.Alarme.Count > 0 ? v.Alarme[0] : (int?)null };
    }

    public object EigeneErinnerung(string id)
    {
        var (z, v) = Lesen(id);
        var (minuten, ton) = Melden(z, Kal((string)z["kalender"]!), v);
        // eigen is true when the row has its own reminder settings stored.
        return new { eigen = z["melden"] != null, minuten, ton };
    }

    /// <summary>Eigene Minuten und Ton {minuten, ton} bleiben lokal, auch an Abos und Geburtstagen; null nimmt sie zurück.</summary>
    public void EigeneErinnerungSpeichern(string id, JsonObject? melden) =>
        ablage.Ausfuehren("UPDATE termine SET melden=$m WHERE id=$i", ("$m", melden?.ToJsonString()), ("$i", id));

    /// <summary>{id?, kalender, titel, ort, notiz, beginn, ende, ganztags, wiederholung (RRULE), erinnerung (Minuten vorher)}.</summary>
    public async Task<string> TerminSpeichern(JsonObject p)
    {
        var id = (string?)p["id"];
        var (z, v) = id != null ? Lesen(id) : (null, new Vevent { Uid = Guid.NewGuid().ToString() });
        // The calendar comes from p, otherwise the event's current one, otherwise the local
        // calendar. When it changes, the old row and its server copy are deleted, and with z reset
        // the event is stored anew under an empty href.
        var kal = (string?)p["kalender"] ?? (string?)z?["kalender"] ?? "lokal";
        // In einen anderen Kalender verschoben: dort neu, hier (und auf dem Server) weg.
        if (z != null && (string)z["kalender"]! != kal) { await TerminLoeschen(id!, false, null); z = null; }
        v.Titel = (string?)p["titel"] ?? ""; v.Ort = (string?)p["ort"] ?? ""; v.Notiz = (string?)p["notiz"] ?? "";
        v.Ganztag = (bool?)p["ganztags"] ?? false;
        v.Beginn = Zeit((string)p["beginn"]!);
        // Without an end, the event lasts one hour, or 24 hours when it is all-day.
        v.Ende = p["ende"] is JsonNode e ? Zeit((string)e!) : v.Beginn.AddHours(v.Ganztag ? 24 : 1);
        v.Regel = (string?)p["wiederholung"] ?? "";
        // The editor sets at most one alarm; without one, the event has none.
        v.Alarme = p["erinnerung"] is JsonNode m ? new List<int> { (int)m } : new List<int>();
        return await Speichern(kal, v.Uid, v.Schreiben(), (string?)z?["href"] ?? "");
    }

    /// <summary>Legt den Termin ab, in einem CalDAV-Kalender erst auf dem Server (PUT).</summary>
    private async Task<string> Speichern(string kal, string uid, string ics, string href)
    {
        // Throws before any write when the calendar is unknown.
        var k = Kal(kal);
        if (k.Quelle == "caldav")
        {
            // A new CalDAV resource is named after the escaped UID under the collection URL.
            if (href == "") href = k.Url.TrimEnd('/') + "/" + Uri.EscapeDataString(uid) + ".ics";
            // The VEVENT is wrapped in a minimal VCALENDAR. The local row is written only after
            // the server accepts the PUT, so a failed PUT changes nothing locally.
            var a = await Dav("PUT", href, Anmeldung(k.Zugang), "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//LanviNia//DE\r\n" + ics + "END:VCALENDAR\r\n", typ: "text/calendar");
            a.EnsureSuccessStatusCode();
        }
        return Ablegen(kal, uid, ics, href);
    }

    private string Ablegen(string kal, string uid, string ics, string href)
    {
        // Reuses the row id of an event with the same calendar and UID, so edits and resyncs
        // update in place.
        var id = ablage.Wert("SELECT id FROM termine WHERE kalender=$k AND uid=$u", ("$k", kal), ("$u", uid)) as string ?? Guid.NewGuid().ToString("N");
        ablage.Ausfuehren("INSERT INTO termine(id, kalender, uid, ics, href) VALUES($i, $k, $u, $t, $h) ON CONFLICT(id) DO UPDATE SET ics=$t, href=$h",
            ("$i", id), ("$k", kal), ("$u", uid), ("$t", ics), ("$h", href));
        return id;
    }

    /// <summary>Der Kalender hält genau diese Termine; was fehlt, fällt weg, eigene Erinnerungen der übrigen bleiben.</summary>
    private void Ersetzen(string kal, IEnumerable<(Vevent v, string href)> termine)
    {
        // Stores the raw text when there is one, so the source stays as it was; otherwise it
        // serializes. The update on conflict leaves melden untouched, which is how own reminders
        // survive a resync.
        var bleiben = new HashSet<string>(termine.Select(t => Ablegen(kal, t.v.Uid, t.v.Roh != "" ? t.v.Roh : t.v.Schreiben(), t.href)));
        // Deletes every row of this calendar whose id was not written in this pass.
        foreach (var z in ablage.Abfrage("SELECT id FROM termine WHERE kalender=$k", ("$k", kal)))
            if (!bleiben.Contains((string)z["id"]!)) ablage.Ausfuehren("DELETE FROM termine WHERE id=$i", ("$i", z["id"]));
    }

    /// <summary>Mit nurDieses fällt nur das Vorkommen (sein Beginn) aus der Reihe, als EXDATE.</summary>
    public async Task TerminLoeschen(string id, bool nurDieses, string? vorkommen)
    {
        var (z, v) = Lesen(id);
        var k = Kal((string)z["kalender"]!);
        // Only a repeating event with a given occurrence start loses just that occurrence. In
        // every other case the whole event is deleted.
        if (nurDieses && vorkommen != null && v.Regel != "")
        {
            v.Ausnahmen.Add(Zeit(vorkommen));
            await Speichern(k.Id, v.Uid, v.Schreiben(), (string)z["href"]!);
            return;
        }
        if (k.Quelle == "caldav" && (string)z["href"]! != "")
        {
            var a = await Dav("DELETE", (string)z["href"]!, Anmeldung(k.Zugang));
            // A 404 means the resource is already gone on the server, so the local row is still
            // deleted.
            if (a.StatusCode != HttpStatusCode.NotFound) a.EnsureSuccessStatusCode();
        }
        ablage.Ausfuehren("DELETE FROM termine WHERE id=$i", ("$i", id));
    }

    /// <summary>Ändert name, farbe, sichtbar, ton und erinnerung (Minuten vorher), soweit p sie nennt.</summary>
    public object Einstellen(string id, JsonObject p)
    {
        // Only fields present in p are changed, and their names come from this fixed list. true
        // and false become 1 and 0, numbers become long, and everything else becomes a string or
        // null.
        foreach (var f in new[] { "name", "farbe", "sichtbar", "ton", "erinnerung" })
            if (p.TryGetPropertyValue(f, out var w))
                ablage.Ausfuehren($"UPDATE kalender SET {f}=$w WHERE id=$i", ("$i", id), ("$w", w?.GetValueKind() switch
                {
                    JsonValueKind.True => 1L, JsonValueKind.False => 0L,
                    JsonValueKind.Number => (long)w, _ => (string?)w
                }));
        return Kal(id);
    }

    public object NeuerLokaler(string name, string farbe)
    {
        var id = Guid.NewGuid().ToString("N");
        ablage.Ausfuehren("INSERT INTO kalender(id, name, farbe, quelle) VALUES($i, $n, $f, 'lokal')", ("$i", id), ("$n", name), ("$f", farbe));
        return Kal(id);
    }

    /// <summary>
    /// Deletes the calendar's events before the calendar itself.
    /// </summary>
    public void Entfernen(string id)
    {
        ablage.Ausfuehren("DELETE FROM termine WHERE kalender=$i", ("$i", id));
        ablage.Ausfuehren("DELETE FROM kalender WHERE id=$i", ("$i", id));
    }

    /// <summary>Meldet sich an, sucht die Kalender des Kontos (PROPFIND) und legt den Zugang mit ihnen ab; mit id wird er erneuert.</summary>
    public async Task<KalenderZugang> Verbinden(string art, string adresse, string benutzer, string kennwort, string? id)
    {
        var an = (benutzer, kennwort);
        var basis = adresse.TrimEnd('/') + "/";
        string? haupt = null;
        // Nextcloud antwortet unter remote.php/dav, andere Server an der Adresse selbst.
        foreach (var u in new[] { basis, basis + "remote.php/dav/" })
        {
            // Asks each candidate address for current-user-principal. The first 207 answer with an
            // href wins, resolved against that address.
            var a = await Dav("PROPFIND", u, an, Prop("<d:current-user-principal/>"));
            if ((int)a.StatusCode == 207 && Text((await Antworten(a)).FirstOrDefault(), D + "href", D + "current-user-principal") is { Length: > 0 } h) { haupt = new Uri(new Uri(u), h).ToString(); break; }
        }
        if (haupt == null) throw new InvalidOperationException("Unter dieser Adresse antwortet kein CalDAV-Server.");
        // Follows the principal to its calendar-home-set, then lists the home with Depth 1. Only
        // collections whose resourcetype contains a CalDAV calendar element are kept.
        var heim = new Uri(new Uri(haupt), Text((await Antworten(await Dav("PROPFIND", haupt, an, Prop("<c:calendar-home-set/>")))).FirstOrDefault(), D + "href", C + "calendar-home-set")).ToString();
        var sammlungen = (await Antworten(await Dav("PROPFIND", heim, an, Prop("<d:resourcetype/><d:displayname/><a:calendar-color/>"), "1")))
            .Where(r => r.Descendants(C + "calendar").Any()).ToList();
        id ??= Guid.NewGuid().ToString("N");
        // The password is stored through Kennwort.Schuetzen. Reconnecting updates the account and
        // clears its error.
        ablage.Ausfuehren("INSERT INTO kalender_zugaenge(id, art, adresse, benutzer, kennwort) VALUES($i, $a, $d, $b, $k) ON CONFLICT(id) DO UPDATE SET art=$a, adresse=$d, benutzer=$b, kennwort=$k, fehler=''",
            ("$i", id), ("$a", art), ("$d", adresse), ("$b", benutzer), ("$k", Kennwort.Schuetzen(kennwort)));
        foreach (var r in sammlungen)
        {
            var url = new Uri(new Uri(heim), Text(r, D + "href")).ToString();
            // Colors longer than seven characters, such as "#FF0000FF", are cut to "#FF0000".
            // Shorter or missing ones fall back to the default.
            var farbe = Text(r, A + "calendar-color");
            // A calendar of this account with the same URL is kept as it is. Reconnecting
            // therefore adds only new collections and never removes any.
            if (ablage.Wert("SELECT id FROM kalender WHERE zugang=$z AND url=$u", ("$z", id), ("$u", url)) == null)
                ablage.Ausfuehren("INSERT INTO kalender(id, name, farbe, quelle, zugang, url) VALUES($i, $n, $f, 'caldav', $z, $u)", ("$i", Guid.NewGuid().ToString("N")),
                    ("$n", Text(r, D + "displayname") is { Length: > 0 } n ? n : "Kalender"), ("$f", farbe.Length >= 7 ? farbe.Substring(0, 7) : "#2f7de1"), ("$z", id), ("$u", url));
        }
        return Zugaenge().First(z => z.Id == id);
    }

    /// <summary>
    /// Anmeldung beim Anbieter wie Nextclouds Login Flow v2: die Adresse zum Öffnen im Browser, danach fragt AnmeldungStand,
    /// bis der Anbieter das Konto (Server, Benutzer, App-Kennwort) herausgibt. LANVINIA_KALENDER_ANMELDUNG lenkt auf einen anderen Anbieter.
    /// </summary>
    public async Task<string> AnmeldungStarten(string adresse)
    {
        var server = Environment.GetEnvironmentVariable("LANVINIA_KALENDER_ANMELDUNG") is { Length: > 0 } u ? u : adresse;
        // POSTs to login/v2. The reply carries the browser URL and the poll endpoint and token.
        var a = await http.PostAsync(server.TrimEnd('/') + "/index.php/login/v2", null);
        a.EnsureSuccessStatusCode();
        var j = JsonNode.Parse(await a.Content.ReadAsStringAsync())!;
        anmeldung = ((string)j["poll"]!["endpoint"]!, (string)j["poll"]!["token"]!);
        return (string)j["login"]!;
    }

    /// <summary>null, solange die Anmeldung im Browser aussteht.</summary>
    public async Task<KalenderZugang?> AnmeldungStand()
    {
        // Returns null when no flow is in progress.
        if (anmeldung is not var (endpunkt, token)) return null;
        var a = await http.PostAsync(endpunkt, new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = token }));
        // A 404 means the user has not finished the login in the browser yet.
        if (a.StatusCode == HttpStatusCode.NotFound) return null;
        a.EnsureSuccessStatusCode();
        var j = JsonNode.Parse(await a.Content.ReadAsStringAsync())!;
        // The flow is cleared before connecting, so a later poll does not try to redeem it again.
        anmeldung = null;
        return await Verbinden("nextcloud", (string)j["server"]!, (string)j["loginName"]!, (string)j["appPassword"]!, null);
    }

    public void ZugangEntfernen(string id)
    {
        // Removes every calendar of the account together with its events, then the account.
        foreach (var k in Alle().Where(k => k.Zugang == id)) Entfernen(k.Id);
        ablage.Ausfuehren("DELETE FROM kalender_zugaenge WHERE id=$i", ("$i", id));
    }

    /// <summary>Abonniert eine ICS-Adresse (auch webcal://); ohne Namen gilt der der Datei.</summary>
    public async Task<object> AboAnlegen(string url, string name, string farbe)
    {
        var ics = await http.GetStringAsync(Abruf(url));
        // The name comes from X-WR-CALNAME, otherwise from the host of the fetched URL.
        if (name == "") name = System.Text.RegularExpressions.Regex.Match(ics, @"X-WR-CALNAME:(.*?)\r?\n").Groups[1].Value is { Length: > 0 } n ? n : new Uri(Abruf(url)).Host;
        var id = Guid.NewGuid().ToString("N");
        ablage.Ausfuehren("INSERT INTO kalender(id, name, farbe, quelle, url) VALUES($i, $n, $f, 'abo', $u)", ("$i", id), ("$n", name), ("$f", farbe), ("$u", url));
        // The new calendar is filled at once from the file that was just downloaded.
        Ersetzen(id, Vevent.Lesen(ics).Select(v => (v, "")));
        return Kal(id);
    }

    /// <summary>Übernimmt die Termine einer ICS-Datei; dieselbe UID ersetzt den vorhandenen Termin.</summary>
    public async Task<int> Importieren(string kalender, string ics)
    {
        var termine = Vevent.Lesen(ics);
        foreach (var v in termine)
            await Speichern(kalender, v.Uid, v.Roh, (string?)ablage.Wert("SELECT href FROM termine WHERE kalender=$k AND uid=$u", ("$k", kalender), ("$u", v.Uid)) ?? "");
        // The count includes every event in the file, including those that replaced existing ones.
        return termine.Count;
    }

    private static string Abruf(string url) => url.StartsWith("webcal:", StringComparison.OrdinalIgnoreCase) ? "https:" + url.Substring(7) : url;

    /// <summary>
    /// Parses with the invariant culture, so the front end must send culture-neutral date strings.
    /// </summary>
    private static DateTime Zeit(string s) => DateTime.Parse(s, Inv);

    private (string, string) Anmeldung(string zugang)
    {
        var z = ablage.Abfrage("SELECT benutzer, kennwort FROM kalender_zugaenge WHERE id=$i", ("$i", zugang)).First();
        // Returns the user name with the stored password as Kennwort.Lesen returns it. First
        // throws when the account is gone.
        return ((string)z["benutzer"]!, Kennwort.Lesen((string)z["kennwort"]!));
    }

    private const string Ns = "xmlns:d=\"DAV:\" xmlns:c=\"urn:ietf:params:xml:ns:caldav\" xmlns:a=\"http://apple.com/ns/ical/\"";
    /// <summary>
    /// A PROPFIND body asking for the given properties under the shared namespace prefixes.
    /// </summary>
    private static string Prop(string p) => "<d:propfind " + Ns + "><d:prop>" + p + "</d:prop></d:propfind>";

    private static async Task<HttpResponseMessage> Dav(string methode, string url, (string benutzer, string kennwort) an, string? inhalt = null, string tiefe = "0", string typ = "application/xml")
    {
        var r = new HttpRequestMessage(new HttpMethod(methode), url);
        // Basic authentication with "user:password" encoded as UTF-8 and then base64.
        r.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(an.benutzer + ":" + an.kennwort)));
        // Depth defaults to 0, the resource itself. Listings pass "1".
        r.Headers.Add("Depth", tiefe);
        if (inhalt != null) r.Content = new StringContent(inhalt, Encoding.UTF8, typ);
        // Ein Client je Anfrage: Monos Verbindungspool nähme sonst Verbindungen von HTTP/1.0-Servern wieder, die diese schon geschlossen haben.
        using var neu = new HttpClient();
        var a = await neu.SendAsync(r);
        // 401 and 403 throw a message for the user. Every other status is returned for the caller
        // to check.
        if (a.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new InvalidOperationException($"Der Kalenderserver lehnt die Anmeldung ab ({(int)a.StatusCode} {a.ReasonPhrase}): Benutzer oder Kennwort prüfen.");
        return a;
    }

    private static async Task<List<XElement>> Antworten(HttpResponseMessage a)
    {
        a.EnsureSuccessStatusCode();
        // Returns every DAV response element, whatever its status.
        return XDocument.Parse(await a.Content.ReadAsStringAsync()).Descendants(D + "response").ToList();
    }

    /// <summary>Der Text des ersten Elements name unter r (in unter): "" ohne.</summary>
    private static string Text(XElement? r, XName name, XName? unter = null) =>
        (unter == null ? r?.Descendants(name) : r?.Descendants(unter).Elements(name))?.FirstOrDefault()?.Value ?? "";

    /// <summary>Ein Kalender; Quelle "lokal", "abo", "caldav" oder "geburtstage", Erinnerung: Minuten vorher für Termine ohne eigene.</summary>
    public sealed record Eintrag(string Id, string Name, string Farbe, string Quelle, string Zugang, string Url, bool Sichtbar, string Ton, int? Erinnerung);

    /// <summary>
    /// Ton is null for silence. Neu holds reminders to announce now, Offen those due and not
    /// dismissed, and Vorholen whether the window should come to the front.
    /// </summary>
    public sealed record Stand(string? Ton, List<Erinnerung> Neu, List<Erinnerung> Offen, bool Vorholen);
}

/// <summary>
/// An account as listed to the front end. Fehler holds the last sync error, or "".
/// </summary>
public sealed record KalenderZugang(string Id, string Art, string Adresse, string Benutzer, string Fehler);

/// <summary>Die mitgelieferten Töne: toene/&lt;Id&gt;.wav neben dem Programm (stille Platzhalter).</summary>
public static class LanvedorToene
{
    public sealed record Ton(string Id, string De, string En);
    /// <summary>
    /// The built-in sounds: an id that names the file, with German and English labels.
    /// </summary>
    public static IReadOnlyList<Ton> Liste { get; } = new[] { new Ton("glocke", "Glocke", "Bell"), new Ton("gong", "Gong", "Gong"), new Ton("kalender", "Kalender", "Calendar"), new Ton("harfe", "Harfe", "Harp") };
    /// <summary>
    /// True only for the ids in Liste.
    /// </summary>
    public static bool Gibt(string name) => Liste.Any(t => t.Id == name);
}
