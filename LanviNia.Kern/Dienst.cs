using MailKit;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using QRCoder;

namespace LanviNia.Kern;

/// <summary>
/// Alles zusammen: Ablage, Konten, Einstellungen und das Abrufen im Hintergrund. Eine Instanz für
/// die ganze Anwendung.
/// </summary>
public sealed partial class Dienst : IDisposable
{
    public Ablage Ablage { get; }
    public Konten Konten { get; }
    public Einstellungen Einstellungen { get; }
    public VertrauenSync Vertrauen { get; }
    public Lizenz Lizenz { get; }
    public Aktualisierung Update { get; }
    public MailGuard MailGuard { get; }
    public Adressbuch Adressbuch { get; }
    public Kalender Kalender { get; }
    public Sicherung Sicherung { get; private set; }

    /// <summary>Meldet Ereignisse zurück an die Oberfläche (neue Mail, Status usw.).</summary>
    public event Action<string>? Ereignis;

    private readonly IHost host;
    private (List<Kontakt> Kontakte, string Format, string Token, System.DateTime Bis)? kontaktImport;
    private string? updateDatei;
    private readonly CancellationTokenSource lebenszeit = new();
    private readonly ConcurrentDictionary<string, Postfach> postfaecher = new();
    private readonly ConcurrentDictionary<string, string> emlDateien = new();

    /// <summary>
    /// Only the calendar paths read this clock. Backup timing and the hint limit use the system
    /// clock directly.
    /// </summary>
    public Func<System.DateTime> Jetzt = () => System.DateTime.Now;

    private int erinnertZahl = -1;
    private readonly SemaphoreSlim erinnerSperre = new(1, 1);
    /// <summary>
    /// The key is the inbox folder id. The value is the highest mail id already reported, and
    /// gemeldetDatum holds the highest date.
    /// </summary>
    private readonly ConcurrentDictionary<long, long> gemeldet = new();
    private readonly ConcurrentDictionary<long, long> gemeldetDatum = new();
    private readonly object meldeSperre = new();
    private readonly Dictionary<string, object> miniCache = new();

    /// <summary>Wartet die angegebene Zeit, liefert false, sobald der Dienst beendet wird.</summary>
    private async Task<bool> Warten(TimeSpan zeit)
    {
        try
        {
            await Task.Delay(zeit, lebenszeit.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    private Postfach PostfachAnlegen(Konto k)
    {
        // One Postfach per account id. Handlers are attached only when it is created, so repeated
        // calls do not attach them twice.
        return postfaecher.GetOrAdd(k.Id, _ =>
        {
            var pf = new Postfach(k, Ablage);
            pf.DarfAbrufen = Lizenz.Darf;
            pf.SicherungsFortschritt += (pfad, fertig, gesamt) =>
                Senden("sicherungsFortschritt", new { konto = k.Id, pfad, fertig, gesamt });
            pf.VorAutomatischemAbruf = async ct =>
            {
                // Without a Mail Guard address, the fetch runs without a block list.
                if (MailGuard.Adresse == null) return;
                HashSet<string>? sperr = null;
                try { sperr = await MailGuard.SperrlisteFuerAbruf(); }
                catch (Exception ex) { GuardHinweis(Fehler.Text(ex)); sperr = MailGuard.LetzteListe; }
                if (sperr == null) return;
                try { await pf.GuardAktualisieren(sperr, ct); }
                catch (OperationCanceledException) { throw; }
                catch { /* Datei nicht lesbar, Abruf geht trotzdem weiter */ }
            };
            pf.Geaendert += (konto, ordner) =>
            {
                Senden("geaendert", new { konto, ordner, neu = true });
                NeueMelden(konto);
            };
            return pf;
        });
    }

    private System.DateTime guardHinweisZeit;

    /// <summary>
    /// Meldet der Oberfläche, dass Mail Guard nicht erreichbar ist, höchstens einmal in 30 Minuten.
    /// </summary>
    private void GuardHinweis(string text)
    {
        // guardHinweisZeit starts at its default value, so the first hint always goes out.
        if (System.DateTime.UtcNow - guardHinweisZeit < System.TimeSpan.FromMinutes(30)) return;
        guardHinweisZeit = System.DateTime.UtcNow;
        Senden("guardHinweis", new { text = "Mail Guard gerade nicht erreichbar, der Abruf läuft normal weiter. " + text });
    }

    private Postfach PostfachVon(string konto)
    {
        if (!postfaecher.TryGetValue(konto, out var pf)) throw new InvalidOperationException("Das Konto gibt es nicht mehr.");
        return pf;
    }

    private void Senden(string e, object d) => Ereignis?.Invoke(JsonSerializer.Serialize(new { e, d }, Json));

    public Dienst(string datenOrdner, IHost host)
    {
        this.host = host;
        Ablage = new Ablage(datenOrdner);
        Sicherung = new Sicherung(System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "LanviNia", "Sicherungen"));
        Konten = new Konten(datenOrdner);
        Einstellungen = new Einstellungen(datenOrdner);
        Vertrauen = new VertrauenSync(Einstellungen);
        var si = Einstellungen.Text("sicherungOrdner", "");
        if (!string.IsNullOrWhiteSpace(si)) Sicherung = new Sicherung(si);   // eigener Ziel schlägt den LANVEDOR-Ordner
        Lizenz = new Lizenz(datenOrdner);
        Update = new Aktualisierung(Lizenz);
        _ = Task.Run(async () => { Update.Aufraeumen(); await Task.Delay(TimeSpan.FromMinutes(3)); Update.Aufraeumen(); });
        MailGuard = new MailGuard(datenOrdner);
        Adressbuch = new Adressbuch(Ablage);
        Kalender = new Kalender(Ablage, Adressbuch);
        // A failed merge must not stop start-up.
        try { Kalender.DoppelteZusammenfassen(); } catch { }
        // Every known account gets its mailbox here. PostfachVon throws for any account added
        // without one.
        foreach (var k in Konten.Alle()) PostfachAnlegen(k);
    }

    public void Starten()
    {
        VertrauenAbgleichen();
        // This has to run before any fetch, so that the first NeueMelden per inbox only stores a
        // baseline. Without it, the whole existing inbox would be announced as new.
        GemeldetMerken();
        KalenderStarten();
        _ = Task.Run(async () =>
        {
            try { await Lizenz.Nachpruefen(); Senden("lizenz", LizenzInfo()); } catch { }
            // If the licence forbids it, there is no first fetch and waiting is not started for
            // any account.
            if (!Lizenz.Darf()) return;
            foreach (var k in Konten.Alle()) { KontoAbgleichen(k.Id); PostfachVon(k.Id).WartenStarten(); }
        });
        _ = Task.Run(async () =>
        {
            var minuten = 0;
            var seitAbruf = 0;
            while (await Warten(TimeSpan.FromMinutes(1)))
            {
                minuten++;
                seitAbruf++;
                await VertrauenAbgleichen();
                // Automatische Sicherung nach Takt und Uhrzeit
                try { if (SicherungFaellig()) await SicherungErstellen(); }
                catch (OperationCanceledException) when (lebenszeit.IsCancellationRequested) { break; }
                catch (Exception ex) { Senden("sicherungFehler", new { fehler = Fehler.Text(ex) }); }
                // One full day is 1440 minutes, so the licence is always rechecked once a day. In
                // between, it is rechecked on the hour only when the licence says a recheck is
                // due.
                if (minuten % 1440 == 0 || (minuten % 60 == 0 && Lizenz.NachpruefenFaellig()))
                {
                    try { await Lizenz.Nachpruefen(); Senden("lizenz", LizenzInfo()); } catch { }
                }
                var takt = Takt();
                if (takt <= 0) continue;
                // seitAbruf counts minutes since the last fetch. With the default interval of 10,
                // every tenth minute fetches. While the licence forbids fetching, the count keeps
                // rising, so a fetch follows in the first minute after it is allowed again.
                if (seitAbruf < takt) continue;
                if (!Lizenz.Darf()) continue;
                seitAbruf = 0;
                foreach (var k in Konten.Alle()) await KontoAbgleichen(k.Id);
            }
        });
    }

    /// <summary>
    /// Gleicht die vertrauten Einträge ab und meldet eine Änderung an die Oberfläche.
    /// </summary>
    private async Task VertrauenAbgleichen()
    {
        try
        {
            var stand = await Vertrauen.Abgleichen(lebenszeit.Token);
            if (stand != null)  // nur wenn sich wirklich etwas geändert hat
                Senden("vertrauenAbgeglichen", new { liste = Einstellungen.Alle()["vertraut"] });
        }
        catch (OperationCanceledException) when (lebenszeit.IsCancellationRequested) { }
        catch (Exception) { /* bleibt leise: der letzte lokale Stand gilt weiter */ }
    }

    private System.DateTime sicherungWiederAb = System.DateTime.MinValue;

    private bool SicherungFaellig()
    {
        var takt = Einstellungen.Text("sicherungTakt", "aus");
        if (takt == "aus" || Konten.Alle().Count == 0) return false;
        // This waits out the 30-minute pause after a failure, and never starts while a backup is
        // still running.
        if (System.DateTime.Now < sicherungWiederAb || System.Threading.Volatile.Read(ref sicherungAktiv) != 0) return false;
        // A missing or unreadable last time makes a backup due at once. The value is written with
        // "O" in SicherungErstellen, so it parses back with RoundtripKind.
        if (!System.DateTime.TryParse(Einstellungen.Text("sicherungLetzte", ""), null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var letzte)) return true;
        if (!System.TimeSpan.TryParse(Einstellungen.Text("sicherungZeit", "03:00"), out var ab))
            ab = System.TimeSpan.FromHours(3);
        // Only "stunde" ignores the time of day. For the others, the due time is measured from
        // midnight of the last backup day. For example, a "woche" backup that last ran at 14:20
        // becomes due at 03:00 seven days after that day began. Unknown values behave like daily.
        var faellig = takt switch
        {
            "stunde" => letzte.AddHours(1),
            "woche" => letzte.Date.AddDays(7).Add(ab),
            "monat" => letzte.Date.AddMonths(1).Add(ab),
            _ => letzte.Date.AddDays(1).Add(ab),
        };
        return System.DateTime.Now >= faellig;
    }

    private int sicherungAktiv;

    /// <summary>
    /// Erstellt eine Sicherung. Läuft bereits eine, gibt es keinen zweiten Durchlauf, sondern
    /// einen verständlichen Hinweis.
    /// </summary>
    private async Task<Sicherung.Stand> SicherungErstellen()
    {
        // Only the caller that changes 0 to 1 may run. The message reaches the interface word for
        // word, because Aufruf passes InvalidOperationException text through unchanged.
        if (Interlocked.CompareExchange(ref sicherungAktiv, 1, 0) != 0)
            throw new System.InvalidOperationException("Eine Sicherung läuft bereits.");
        try
        {
            try
            {
                var stand = await Sicherung.Erstellen(Konten.Alle().Select(k => PostfachVon(k.Id)),
                    Ablage.SicherungsDaten, lebenszeit.Token);
                // The time is stored with "O" for parsing, and with "g" for display.
                Einstellungen.Setzen("sicherungLetzte", JsonSerializer.SerializeToElement(System.DateTime.Now.ToString("O")));
                Einstellungen.Setzen("sicherungFehler", JsonSerializer.SerializeToElement(""));    // wieder geklappt, die rote Zeile fällt weg
                return stand;
            }
            catch (System.Exception ex) when (ex is not OperationCanceledException)
            {
                // Nicht jeden Minuten-Takt erneut versuchen, wenn ein Ziel längere Zeit nicht beschreibbar ist.
                sicherungWiederAb = System.DateTime.Now.AddMinutes(30);
                Einstellungen.Setzen("sicherungFehler", JsonSerializer.SerializeToElement(System.DateTime.Now.ToString("g") + ": " + Fehler.Text(ex)));
                throw;
            }
        }
        finally
        {
            // The flag is reset and the end is reported even on failure or cancellation. Otherwise
            // no later backup could ever start.
            System.Threading.Interlocked.Exchange(ref sicherungAktiv, 0);
            Senden("sicherungBeendet", new { });
        }
    }

    /// <summary>
    /// Die zweite Schleife: lädt die Freigaben im eingestellten Takt, die erste prüft alle
    /// 20 Sekunden auf fällige Erinnerungen. Die Erinnerungsschleife braucht nichts ausser den fertig
    /// geladenen Terminen, ein fehlendes Netz nimmt ihr darum keine Erinnerung.
    /// </summary>
    private void KalenderStarten()
    {
        _ = Task.Run(async () =>
        {
            if (!await Warten(TimeSpan.FromSeconds(3))) return;     // erst ansehen, wenn alles geladen ist
            var runde = 0;
            while (true)
            {
                var st = await ErinnerungenPruefen();
                if (!await Warten(TimeSpan.FromSeconds(20))) return;
                // Each round waits 20 seconds, so 4320 rounds make 86,400 seconds, which is one
                // day. Clean-up of past entries runs once a day, counted from the start of the
                // service.
                if (++runde % 4320 != 0) continue;                 // einmal am Tag: Vergangenes aufräumen
                try { Kalender.Aufraeumen(Jetzt()); } catch { }
            }
        });
        _ = Task.Run(async () =>
        {
            var minuten = 0;
            while (true)
            {
                // The calendar is always loaded once at start. The interval is read every minute,
                // so a changed setting works without a restart. A value of 0 or less stops only
                // the repeated loading.
                if (minuten == 0 || (KalenderTakt() > 0 && minuten % KalenderTakt() == 0))
                    await KalenderAbgleichen();
                if (!await Warten(TimeSpan.FromMinutes(1))) return;
                minuten++;
            }
        });
    }

    /// <summary>Wie oft Freigaben geladen werden: in Minuten, 0 schaltet den Abruf aus.</summary>
    public int KalenderTakt()
    {
        var n = Einstellungen.Alle().TryGetValue("kalenderTakt", out var v) ? v : default;
        if (n.ValueKind == JsonValueKind.Number) return n.GetInt32();
        return n.ValueKind == JsonValueKind.String && int.TryParse(n.GetString(), out var t) ? t : 15;
    }

    /// <summary>Alle freigegebenen Kalender neu holen, danach sofort erinnern.</summary>
    public async Task KalenderAbgleichen()
    {
        // With nothing connected and no subscription, no status is sent at all.
        if (Kalender.Zugaenge().Count == 0 && !Kalender.Alle().Any(k => k.Quelle == "abo")) return;  // nichts verbunden, nichts geladen
        Senden("kalenderStatus", new { text = "abruf" });
        // Errors are ignored, so the status is still cleared and the interface does not stay on
        // "abruf".
        try { await Kalender.Abgleichen(); } catch { }
        Senden("kalenderStatus", new { text = "", zeit = System.DateTimeOffset.Now.ToUnixTimeSeconds() });
        Senden("kalenderGeaendert", new { });
        await ErinnerungenPruefen();
    }

    /// <summary>
    /// Prüft fällige Erinnerungen. Bleibt die Liste unverändert, wird Windows nicht neu benachrichtigt.
    /// Mit <paramref name="zuruecksetzen"/> (nach Beenden oder Später) wird es in jedem Fall benachrichtigt.
    /// </summary>
    public async Task<Kalender.Stand?> ErinnerungenPruefen(bool zuruecksetzen = false)
    {
        // The reminder loop, calendar loading and interface calls all come through here.
        // erinnertZahl is only read and written under this lock.
        await erinnerSperre.WaitAsync();
        try
        {
            if (zuruecksetzen) erinnertZahl = -1;
            var st = Kalender.Pruefen(Jetzt());
            if (st.Ton != null) host.Ton(ErinnerungsTon(st.Ton));            // der Kalender bestimmt den Ton
            // A new reminder whose appointment is already in the open list gets no extra small
            // window. The open list shows it instead.
            var neu = st.Neu.Where(n => !st.Offen.Any(o => o.TerminId == n.TerminId)).ToList();
            if (neu.Count > 0) host.KalenderHinweis(neu);     // ein kleines Fenster je Termin
            // erinnertZahl is -1 at start and after ending or snoozing, so the host always gets a
            // fresh list on the next check.
            if (st.Offen.Count != erinnertZahl || st.Vorholen) host.Erinnerungen(st.Offen, st.Vorholen);
            if (st.Offen.Count != erinnertZahl) Senden("erinnerungen", new { zahl = st.Offen.Count });
            erinnertZahl = st.Offen.Count;
            return st;
        }
        catch { return null; }
        finally { erinnerSperre.Release(); }
    }

    /// <summary>Beendet Erinnerungen und prüft danach neu.</summary>
    public async Task ErinnerungBeenden(IEnumerable<string> schluessel) { Kalender.Beenden(schluessel); await ErinnerungenPruefen(zuruecksetzen: true); }

    public async Task ErinnerungSpaeter(IEnumerable<string> schluessel, int minuten)
    { Kalender.Spaeter(schluessel, minuten, Jetzt()); await ErinnerungenPruefen(zuruecksetzen: true); }

    /// <summary>Holt von einem Konto was neu ist und meldet anschließend den Stand.</summary>
    private async Task<int> KontoAbgleichen(string konto, bool alleOrdner = false)
    {
        var pf = PostfachVon(konto);
        try
        {
            var neu = 0;
            Senden("status", new { konto, text = "abruf" });
            if (pf.VorAutomatischemAbruf != null) await pf.VorAutomatischemAbruf(CancellationToken.None);
            Senden("status", new { konto, text = "abruf", schritt = "ordnerliste" });
            await pf.OrdnerAbgleichen();
            // Was gezeigt wird, ist Standard: Posteingang und alles mit einer Rolle, dazu alles,
            // worin schon Mail liegt. Bei mehr als zwölf Ordnern bleiben leere Ordner ohne Rolle
            // aussen vor. „Alle Ordner" holt auch die Leeren.
            var alle = Ablage.Abfrage("SELECT id, rolle FROM ordner WHERE konto=$k AND sichtbar=1",
                ("$k", konto));
            // With 12 or fewer visible folders, all are fetched. Example: 15 folders, 5 with a
            // role and 3 empty without one, gives 12 folders. The inbox comes first, then folders
            // with a role, then the rest.
            var ziele = alle
                .Where(o => alleOrdner || (string)o["rolle"] != "" || alle.Count <= 12 ||
                            Convert.ToInt64(Ablage.Wert("SELECT COUNT(*) FROM mails WHERE ordner=$o", ("$o", o["id"]))) > 0)
                .OrderBy(o => (string)o["rolle"] == "posteingang" ? 0 : (string)o["rolle"] != "" ? 1 : 2)
                .ToList();
            var erledigt = 0;
            foreach (var o in ziele)
            {
                var id = (long)o["id"];
                try
                {
                    var pfad = Ablage.Wert("SELECT pfad FROM ordner WHERE id=$i", ("$i", id)) as string ?? "";
                    Senden("status", new { konto, text = "abruf", schritt = "ordner", pfad, fertig = erledigt, gesamt = ziele.Count });
                    var k = await pf.Abgleichen(id);
                    neu += k;
                    Senden("geaendert", new { konto, ordner = id, neu = k > 0 });
                }
                catch (Exception ex) when (OrdnerFehlt(ex))
                {
                    // The folder that went missing adds no count. erledigt still advances, so the
                    // progress reaches gesamt.
                    await pf.OrdnerAbgleichen();          // Namensraum geändert, einmal neu aufbauen
                }
                erledigt++;
            }
            Senden("status", new { konto, text = "", zeit = System.DateTimeOffset.Now.ToUnixTimeSeconds() });
            NeueMelden(konto);
            return neu;
        }
        catch (Exception ex)
        {
            Senden("status", new { konto, text = "fehler", fehler = Fehler.Text(ex) });
            // -1 marks a failed account. JetztAbrufen counts these as errors.
            return -1;
        }
    }

    /// <summary>Erkennt, ob ein Ordner auf dem Server nicht mehr existiert.</summary>
    private static bool OrdnerFehlt(Exception ex) =>
        ex is FolderNotFoundException
        || (ex is CommandException && (ex.Message.Contains("Mailbox doesn't exist", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("mailbox does not exist", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("folder not found", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("Unknown Mailbox", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("NONEXISTENT", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Alle Konten gleichzeitig, dabei alle Ordner. Liefert die Zahl neuer Mails und die Zahl
    /// der Konten, deren Abruf fehlschlug.
    /// </summary>
    public async Task<(int neueMails, int fehler)> JetztAbrufen()
    {
        // Ohne gültige Lizenz wird nicht abgerufen, jedes Konto zählt dann als Fehler.
        if (!Lizenz.Darf()) return (0, Konten.Alle().Count);
        var ergebnisse = await Task.WhenAll(Konten.Alle().Select(k => KontoAbgleichen(k.Id, alleOrdner: true)));
        // Results 3, -1 and 2 give (5, 1).
        return (ergebnisse.Where(n => n >= 0).Sum(), ergebnisse.Count(n => n < 0));
    }

    public int Takt()
    {
        var n = Einstellungen.Alle().TryGetValue("abrufTakt", out var v) ? v : default;
        // The setting may be a number or a numeric string. Without it, the interval is 10 minutes.
        if (n.ValueKind == JsonValueKind.Number) return n.GetInt32();
        if (n.ValueKind == JsonValueKind.String && int.TryParse(n.GetString(), out var t)) return t;
        return 10;
    }

    public bool Schalter(string name, bool vorgabe)
    {
        if (!Einstellungen.Alle().TryGetValue(name, out var v)) return vorgabe;
        // Only "an", "ja" and "true" count as on, with exact case. Any other string is off, not
        // the default.
        return v.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false,
            JsonValueKind.String => v.GetString() is "an" or "ja" or "true", _ => vorgabe };
    }

    /// <summary>Meldet neu eingetroffene, ungelesene Mail im Posteingang an Oberfläche und System.</summary>
    public void NeueMelden(string konto)
    {
        List<NeueMail> fuerListe;
        // The lock keeps parallel account fetches and Geaendert events from reporting the same
        // mail twice. The host calls run outside the lock.
        lock (meldeSperre)
        {
            var posteingang = Ablage.Wert("SELECT id FROM ordner WHERE konto=$k AND rolle='posteingang'", ("$k", konto));
            if (posteingang is not long kasten) return;
            var zuletzt = Ablage.Wert("SELECT MAX(id) FROM mails WHERE ordner=$o", ("$o", kasten)) is long z ? z : 0;
            var jetzt = Ablage.Wert("SELECT MAX(datum) FROM mails WHERE ordner=$o", ("$o", kasten)) is long d ? d : 0;
            // The baseline is stored per inbox folder id, not per account. If an account has no
            // inbox, nothing is stored and nothing is ever reported for it.
            if (!gemeldet.TryGetValue(kasten, out var bisher))     // erste Runde: Stand merken, nichts melden
            {
                gemeldet[kasten] = zuletzt;
                gemeldetDatum[kasten] = jetzt;
                return;
            }
            if (zuletzt <= bisher) return;
            // Nur Mail zum Hinweis zählen, die zeitlich nach dem bisher Gemeldeten eingetroffen ist,
            // mit zehn Minuten Spielraum. Eine höhere id allein heißt nicht, dass die Mail neu ist.
            var frist = gemeldetDatum.GetValueOrDefault(kasten);
            gemeldet[kasten] = zuletzt;
            // The date mark only moves forward, so a batch of older mail cannot lower the bar for
            // the next round.
            gemeldetDatum[kasten] = Math.Max(frist, jetzt);
            var kname = Konten.Holen(konto)?.Name ?? "";
            fuerListe = Ablage.Abfrage("SELECT id, von_name, von_adresse, betreff FROM mails " +
                "WHERE ordner=$o AND id>$b AND datum>$d AND gelesen=0 ORDER BY datum DESC LIMIT 20",
                ("$o", kasten), ("$b", bisher), ("$d", frist - 600)).Select(z =>
                new NeueMail((long)z["id"], konto, kname, (string)z["von_name"], (string)z["von_adresse"], (string)z["betreff"])).ToList();
        }
        if (fuerListe.Count == 0) return;
        Senden("neueMails", fuerListe);
        if (Schalter("hinweis", true)) host.NeueMails(fuerListe);   // System-Hinweis optional, in Einstellungen abwählbar
        var tonwahl = Einstellungen.Text("ton", "");
        // An empty sound setting still plays. Only "aus" keeps it silent.
        if (tonwahl != "aus") host.Ton(tonwahl);
    }

    /// <summary>Merkt sich beim Start je Konto den Stand, ohne etwas zu melden.</summary>
    private void GemeldetMerken()
    {
        foreach (var k in Konten.Alle()) NeueMelden(k.Id);
    }

    /// <summary>Erzeugt den QR-Code eines Textes als SVG.</summary>
    private static string Qr(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        return new SvgQRCode(data).GetGraphic(8, "#000000", "#ffffff", true, SvgQRCode.SizingMode.ViewBoxAttribute);
    }

    /// <summary>Mitgelieferte Töne und die, die Windows eh schon da hat.</summary>
    private static List<object> Toene()
    {
        var eigen = LanvedorToene.Liste
            .Select(t => (object)new { name = t.De, en = t.En, datei = t.Id, gruppe = "lanvedor" })
            .ToList();
        var windows = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media");
        // If the system media folder is missing or unreadable, only the bundled sounds are listed.
        try { eigen.AddRange(Directory.GetFiles(windows, "*.wav").OrderBy(f => f)
            .Select(f => (object)new { name = Path.GetFileNameWithoutExtension(f), en = Path.GetFileNameWithoutExtension(f), datei = f, gruppe = "windows" })); }
        catch { }
        return eigen;
    }

    /// <summary>
    /// Was eine Erinnerung spielt: der Ton des Termins, sonst der eingestellte. Unbekannte Töne
    /// fallen auf die Glocke zurück, der Systemton auf den Kalenderton.
    /// </summary>
    public string ErinnerungsTon(string ton)
    {
        var grund = Einstellungen.Text("erinnerungTon", "glocke");
        if (grund != "windows" && !LanvedorToene.Gibt(grund) && !File.Exists(grund)) grund = "glocke";
        var t = string.IsNullOrEmpty(ton) ? grund : ton;
        // Example: an empty or unknown appointment sound falls back to the setting. If the setting
        // is itself unknown, "glocke" is used.
        if (t != "windows" && !LanvedorToene.Gibt(t) && !File.Exists(t)) t = grund;
        // "windows", from the appointment or from the setting, is played as "kalender".
        return t == "windows" ? "kalender" : t;
    }

    public async Task<string> Aufruf(string roh)
    {
        long id = 0;
        try
        {
            var anfrage = JsonNode.Parse(roh)!.AsObject();
            // The id is read before running the request, so error replies carry it too. If parsing
            // fails, the reply uses id 0.
            id = (long?)anfrage["id"] ?? 0;
            var m = (string?)anfrage["m"] ?? "";
            var p = anfrage["p"] as JsonObject ?? new();
            var d = await Auftrag(m, p);
            // Birthdays are rebuilt only after a contact change succeeded.
            if (m is "kontaktSpeichern" or "kontakteLoeschen" or "kontakteImportUebernehmen")
                Kalender.GeburtstageNeu();       // der Termin folgt der Adresse aus dem Adressbuch
            return JsonSerializer.Serialize(new { id, ok = true, d }, Json);
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { id, ok = false, fehler = ex is InvalidOperationException ? ex.Message : Fehler.Text(ex) }, Json);
        }
    }

    /// <summary>Prüft an einer Stelle, ob die Lizenz Abrufen und Senden erlaubt.</summary>
    private void DarfArbeiten()
    {
        if (!Lizenz.Darf())
            throw new InvalidOperationException("Die Probezeit ist abgelaufen. Zum Abrufen und Senden bitte unter Einstellungen > Lizenz einen LANVEDOR-Token eintragen.");
    }

    private static List<long> Ids(JsonObject p) =>
        (p["ids"] as JsonArray ?? new()).Select(x => (long)x!).ToList();

    /// <summary>Fasst eine Liste von Mail-Ids je Konto zusammen.</summary>
    private Dictionary<string, List<long>> NachKonto(IEnumerable<long> ids)
    {
        var nach = new Dictionary<string, List<long>>();
        foreach (var id in ids)
        {
            var konto = Ablage.Wert("SELECT o.konto FROM mails m JOIN ordner o ON o.id=m.ordner WHERE m.id=$i", ("$i", id)) as string;
            // Ids of mail that is no longer stored are skipped without error.
            if (konto == null) continue;
            if (!nach.TryGetValue(konto, out var liste)) nach[konto] = liste = new List<long>();
            liste.Add(id);
        }
        return nach;
    }
}
