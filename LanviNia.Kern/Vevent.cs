/*
 * Reads, writes and expands iCalendar events as plain fields. Lesen unfolds the text and walks it
 * line by line, filling one Vevent per VEVENT block through the shared helpers Text, Zeit and
 * Dauer; Schreiben emits the same fields back in a form Lesen accepts. Vorkommen builds on
 * Beginne, which expands RRULE period by period from the start date and stops at the caller's
 * upper bound, UNTIL or COUNT. All times end up as local times.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LanviNia.Kern;

/// <summary>Ein Termin im iCalendar-Format (RFC 5545), nur was der Kalender braucht: lesen, schreiben, Wiederholungen auflösen.</summary>
internal sealed class Vevent
{
    /// <summary>
    /// Used for every date pattern, so parsing and writing do not depend on the current culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Ordered like DayOfWeek, so an index in this array casts directly to a DayOfWeek value (SU =
    /// 0 = Sunday).
    /// </summary>
    private static readonly string[] Wochentage = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };
    /// <summary>
    /// Roh keeps the raw unfolded lines of the block from BEGIN to END; Regel is the RRULE value
    /// kept verbatim.
    /// </summary>
    public string Uid = "", Titel = "", Ort = "", Notiz = "", Regel = "", Roh = "";
    public DateTime Beginn, Ende;
    public bool Ganztag;
    /// <summary>
    /// Compared by exact DateTime equality in Beginne, so an exception only hides an occurrence
    /// whose date and time match.
    /// </summary>
    public List<DateTime> Ausnahmen = new();
    /// <summary>Minuten vor Beginn, aus den VALARMs.</summary>
    public List<int> Alarme = new();

    /// <summary>Die VEVENTs eines Textes. Geänderte Einzelvorkommen (RECURRENCE-ID) bleiben aussen vor, es zählt die Serie.</summary>
    public static List<Vevent> Lesen(string ics)
    {
        // v is the event currently being built; it is null outside a VEVENT block, so lines there
        // are skipped.
        var liste = new List<Vevent>();
        Vevent? v = null;
        var roh = new StringBuilder();
        // alarm marks lines inside a VALARM, einzeln marks a block carrying RECURRENCE-ID, and
        // dauer holds a DURATION until END decides the end time.
        bool alarm = false, einzeln = false;
        TimeSpan? dauer = null;
        // The regex undoes line folding (a line break followed by a space or tab continues the
        // previous line) before splitting; empty lines disappear.
        foreach (var z in Regex.Replace(ics, @"\r?\n[ \t]", "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int d = z.IndexOf(':');
            if (d < 0) continue;
            // kopf[0] is the property name, and the remaining entries are parameters such as TZID=
            // or VALUE=DATE, which Zeit reads.
            var kopf = z.Substring(0, d).Split(';');
            string name = kopf[0].ToUpperInvariant(), w = z.Substring(d + 1);
            // Starting a block resets all per-event state, so a block left without END is simply
            // replaced.
            if (name == "BEGIN" && w == "VEVENT") { v = new(); roh.Clear(); einzeln = alarm = false; dauer = null; }
            if (v == null) continue;
            roh.Append(z).Append("\r\n");
            // Inside a VALARM only TRIGGER is read; a trigger of -PT15M parses to minus 15 minutes
            // and is stored as 15, while a trigger after the start would be stored as a negative
            // number.
            if (name == "BEGIN" && w == "VALARM") alarm = true;
            else if (name == "END" && w == "VALARM") alarm = false;
            else if (alarm) { if (name == "TRIGGER" && Dauer(w) is TimeSpan t) v.Alarme.Add((int)-t.TotalMinutes); }
            else if (name == "END" && w == "VEVENT")
            {
                // Without DTEND, the end is the start plus DURATION, or one day for an all-day
                // event, or the start itself.
                if (v.Ende == default) v.Ende = v.Beginn + (dauer ?? (v.Ganztag ? TimeSpan.FromDays(1) : TimeSpan.Zero));
                v.Roh = roh.ToString();
                if (!einzeln) liste.Add(v);
                v = null;
            }
            else switch (name)
            {
                case "UID": v.Uid = w; break;
                case "SUMMARY": v.Titel = Text(w); break;
                case "LOCATION": v.Ort = Text(w); break;
                case "DESCRIPTION": v.Notiz = Text(w); break;
                case "DTSTART": (v.Beginn, v.Ganztag) = Zeit(kopf, w); break;
                case "DTEND": v.Ende = Zeit(kopf, w).Item1; break;
                case "DURATION": dauer = Dauer(w); break;
                case "RRULE": v.Regel = w; break;
                // EXDATE may list several comma-separated times, all sharing the same parameters.
                case "EXDATE": v.Ausnahmen.AddRange(w.Split(',').Select(x => Zeit(kopf, x).Item1)); break;
                case "RECURRENCE-ID": einzeln = true; break;
            }
        }
        return liste;
    }

    public string Schreiben()
    {
        // All-day values are written as VALUE=DATE dates; other times are written without a zone
        // suffix, which Zeit reads back unchanged as local time.
        string Z(DateTime d) => Ganztag ? ";VALUE=DATE:" + d.ToString("yyyyMMdd", Inv) : ":" + d.ToString("yyyyMMdd'T'HHmmss", Inv);
        // The backslash is escaped first; otherwise the backslashes added for ';' and ',' would be
        // doubled again.
        string E(string s) => s.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r", "").Replace("\n", "\\n");
        var s = new StringBuilder("BEGIN:VEVENT\r\nUID:" + Uid + "\r\nDTSTAMP:" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", Inv)
            + "\r\nSUMMARY:" + E(Titel) + "\r\nDTSTART" + Z(Beginn) + "\r\nDTEND" + Z(Ende) + "\r\n");
        if (Ort != "") s.Append("LOCATION:" + E(Ort) + "\r\n");
        if (Notiz != "") s.Append("DESCRIPTION:" + E(Notiz) + "\r\n");
        if (Regel != "") s.Append("RRULE:" + Regel + "\r\n");
        foreach (var a in Ausnahmen) s.Append("EXDATE" + Z(a) + "\r\n");
        // Writes each alarm back as a duration before the start, which Lesen turns into the same
        // minute count.
        foreach (var m in Alarme) s.Append("BEGIN:VALARM\r\nACTION:DISPLAY\r\nDESCRIPTION:" + E(Titel) + "\r\nTRIGGER:-PT" + m + "M\r\nEND:VALARM\r\n");
        return s.Append("END:VEVENT\r\n").ToString();
    }

    /// <summary>
    /// Reverses TEXT escaping: \n or \N becomes a line break and \, \; \\ become the plain
    /// character, so "a\,b" reads as "a,b".
    /// </summary>
    private static string Text(string w) => Regex.Replace(w, @"\\([nN,;\\])", m => m.Groups[1].Value is "n" or "N" ? "\n" : m.Groups[1].Value);

    /// <summary>Datum (ganztägig), UTC oder Zeit einer Zone werden Ortszeit; ohne Zone ist die Zeit schon Ortszeit.</summary>
    public static (DateTime, bool ganztag) Zeit(string[] kopf, string w)
    {
        // An eight-character value is a bare date and marks the event as all-day at midnight.
        if (w.Length == 8) return (DateTime.ParseExact(w, "yyyyMMdd", Inv), true);
        var t = DateTime.ParseExact(w.TrimEnd('Z'), "yyyyMMdd'T'HHmmss", Inv);
        if (w.EndsWith("Z")) return (DateTime.SpecifyKind(t, DateTimeKind.Utc).ToLocalTime(), false);
        // The TZID value may be quoted, so the quotes are stripped before the zone is looked up.
        var zone = kopf.FirstOrDefault(k => k.StartsWith("TZID="))?.Substring(5).Trim('"');
        // Unbekannte Zonen (z.B. Olson-Namen unter Windows) bleiben Ortszeit.
        try { if (zone != null) return (TimeZoneInfo.ConvertTime(t, TimeZoneInfo.FindSystemTimeZoneById(zone), TimeZoneInfo.Local), false); } catch { }
        return (t, false);
    }

    private static TimeSpan? Dauer(string w)
    {
        // Accepts an optional sign, weeks, days and a time part. For example, "P1W2D" gives 9
        // days, and "-PT15M" gives minus 15 minutes. Fractions or other forms give null.
        var m = Regex.Match(w, @"^([+-])?P(?:(\d+)W)?(?:(\d+)D)?(?:T(?:(\d+)H)?(?:(\d+)M)?(?:(\d+)S)?)?$");
        if (!m.Success) return null;
        int G(int i) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value) : 0;
        // Weeks are folded into days, since TimeSpan has no week component.
        var t = new TimeSpan(G(2) * 7 + G(3), G(4), G(5), G(6));
        return m.Groups[1].Value == "-" ? -t : t;
    }

    /// <summary>Die Beginne aller Vorkommen, die in [von, bis) liegen oder hineinreichen.</summary>
    public IEnumerable<DateTime> Vorkommen(DateTime von, DateTime bis) => Beginne(bis).Where(b => b >= von || b + (Ende - Beginn) > von);

    /// <summary>
    /// Yields the occurrence starts in ascending order up to bis. Without RRULE there is only
    /// Beginn.
    /// </summary>
    private IEnumerable<DateTime> Beginne(DateTime bis)
    {
        if (Regel == "") { if (Beginn < bis) yield return Beginn; yield break; }
        // Keys are upper-cased but values are not, so FREQ must already be upper case to match.
        var r = Regel.Split(';').Select(t => t.Split('=')).Where(t => t.Length == 2).ToDictionary(t => t[0].ToUpperInvariant(), t => t[1]);
        string R(string k) => r.TryGetValue(k, out var w) ? w : "";
        List<int> Zahlen(string k) => R(k).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
        // A missing or non-positive INTERVAL counts as 1; a missing COUNT means no limit.
        int schritt = int.TryParse(R("INTERVAL"), out var i) && i > 0 ? i : 1, anzahl = int.TryParse(R("COUNT"), out var c) ? c : int.MaxValue, n = 0;
        // UNTIL is converted like DTSTART but without parameters: a trailing Z makes it local
        // time; otherwise it is taken as local already.
        var ende = R("UNTIL") is { Length: > 0 } u ? Zeit(Array.Empty<string>(), u).Item1 : DateTime.MaxValue;
        var tage = R("BYDAY").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        List<int> monatsTage = Zahlen("BYMONTHDAY"), monate = Zahlen("BYMONTH");
        var tag = Beginn.Date;
        // Only the last two characters name the weekday, so "-1FR" maps to Friday.
        DayOfWeek Wt(string t) => (DayOfWeek)Array.IndexOf(Wochentage, t.Substring(t.Length - 2));
        // Die Tage eines Monats: nach BYDAY (auch "2MO", "-1FR"), nach BYMONTHDAY oder der Tag des Beginns.
        IEnumerable<DateTime> ImMonat(DateTime m)
        {
            // m is always the first day of the month being expanded.
            int laenge = DateTime.DaysInMonth(m.Year, m.Month);
            var alle = Enumerable.Range(1, laenge);
            var tt = tage.Length > 0 ? tage.SelectMany(t =>
                {
                    var passend = alle.Where(d => m.AddDays(d - 1).DayOfWeek == Wt(t)).ToList();
                    int nr = t.Length > 2 ? int.Parse(t.Substring(0, t.Length - 2)) : 0;
                    // A numeric prefix picks one match: 2 takes the second Monday, and -1 skips
                    // all but the last, giving the last Friday. Without a prefix, every matching
                    // weekday counts.
                    return nr == 0 ? passend : passend.Skip(nr > 0 ? nr - 1 : passend.Count + nr).Take(1);
                })
                : monatsTage.Count > 0 ? monatsTage.Select(d => d < 0 ? laenge + 1 + d : d) : new[] { tag.Day };
            // Days beyond the month's length are dropped, so a series started on the 31st skips
            // months with fewer days.
            return tt.Where(d => d >= 1 && d <= laenge).Distinct().OrderBy(d => d).Select(d => m.AddDays(d - 1));
        }
        for (int p = 0; ; p++)
        {
            // k is the number of periods from the start, so with INTERVAL=2 the periods are 0, 2,
            // 4 and so on.
            int k = p * schritt;
            // Goes back to the Monday of the start week: the expression gives 0 for Monday and 6
            // for Sunday, so a Wednesday goes back 2 days. It then moves forward 7·k days.
            var woche = tag.AddDays(-(((int)tag.DayOfWeek + 6) % 7) + 7 * k);
            var jahr = new DateTime(tag.Year + k, 1, 1);
            (DateTime start, IEnumerable<DateTime> tageDerPeriode) = R("FREQ") switch
            {
                "DAILY" => (tag.AddDays(k), new[] { tag.AddDays(k) }),
                "WEEKLY" => (woche, (tage.Length > 0 ? tage.Select(Wt) : new[] { tag.DayOfWeek }).Select(x => woche.AddDays(((int)x + 6) % 7)).OrderBy(x => x)),
                "MONTHLY" => (new DateTime(tag.Year, tag.Month, 1).AddMonths(k), ImMonat(new DateTime(tag.Year, tag.Month, 1).AddMonths(k))),
                "YEARLY" => (jahr, (monate.Count > 0 ? monate : new List<int> { tag.Month }).OrderBy(x => x).SelectMany(mo => ImMonat(jahr.AddMonths(mo - 1)))),
                _ => (DateTime.MaxValue, Enumerable.Empty<DateTime>())
            };
            // Periods only move forward, so the first one starting at or after bis ends the
            // expansion.
            if (start >= bis) yield break;
            // Every candidate takes the start's time of day. Days before Beginn in the first
            // period are dropped and do not count toward COUNT.
            foreach (var b in tageDerPeriode.Select(x => x + Beginn.TimeOfDay).Where(x => x >= Beginn))
            {
                // n is counted before the exception check, so dates removed by EXDATE still use up
                // COUNT.
                if (b >= bis || b > ende || n++ >= anzahl) yield break;
                if (!Ausnahmen.Contains(b)) yield return b;
            }
        }
    }
}
