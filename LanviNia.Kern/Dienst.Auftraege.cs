/*
 * Routes every request from the user interface to its handler: Auftrag switches on the request
 * name, reads its parameters from the optional JSON object, calls the settings store, the local
 * mail database (Ablage), the per-account Postfach objects, backups, address book, calendar,
 * MailGuard and the host window, and returns a small anonymous object or plain value for the
 * interface. A few requests rely on state left by earlier ones in the same Dienst instance.
 * kontakteImportUebernehmen needs the preview and token stored by kontakteImport within 15
 * minutes. updateStarten uses the file path stored by updateHolen. emlImportieren looks up keys in
 * emlDateien. anhangLoeschen removes entries that anhangMini put into miniCache. A request name no
 * case knows throws InvalidOperationException.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MailKit;
using MimeKit;

namespace LanviNia.Kern;

/// <summary>Alle Aufträge, die die Bedienoberfläche an das Programm stellt.</summary>
public sealed partial class Dienst : IDisposable
{
    /// <summary>
    /// Returns whatever the matching case produces. Most cases dereference p with the
    /// null-forgiving operator, so they expect a parameter object. Optional fields read with ??
    /// fall back to defaults such as "", false, 1 or "de". Fields cast directly with (long), (int),
    /// (bool) or (string) have no default.
    /// </summary>
    public async Task<object?> Auftrag(string art, JsonObject? p)
    {
        // Each case either returns directly or throws InvalidOperationException with a German
        // message that the interface can show; nothing falls through to the next case.
        switch (art)
        {
            case "start":
                // Startup snapshot: version, accounts, folders, licence state, every setting, the
                // data folder and the MailGuard address (null when not connected), so the
                // interface can build itself from one call.
                return new { version = Aktualisierung.Version, konten = KontenInfo(), ordner = OrdnerInfo(), lizenz = LizenzInfo(),
                             einstellungen = Einstellungen.Alle(), datenordner = Ablage.Ordner, mailguard = MailGuard.Adresse, };
            case "einstellung":
                // The setting "vertraut" does not go to the generic store: it is handed to
                // Vertrauen.LokalSetzen and then reconciled by VertrauenAbgleichen. Any other name
                // s is stored as given.
                if ((string?)p!["s"] == "vertraut")
                {
                    // p["w"] is turned into a JsonElement by SerializeToElement, so whatever JSON
                    // the interface sent, including null, is stored in that form.
                    Vertrauen.LokalSetzen(JsonSerializer.SerializeToElement(p["w"]));
                    VertrauenAbgleichen();
                }
                else
                    Einstellungen.Setzen((string?)p!["s"]!, JsonSerializer.SerializeToElement(p["w"]));
                // Setting a value always reports true; failures surface only as exceptions from
                // the store.
                return true;
            case "vertrauenVerbinden":
                // Missing server, name or password become "" and are passed on unchanged. After
                // connecting, the current "vertraut" list is read back from the settings and
                // returned.
                await Vertrauen.Verbinden((string?)p!["server"] ?? "", (string?)p["name"] ?? "", (string?)p["kennwort"] ?? "");
                return new { liste = Einstellungen.Alle()["vertraut"] };
            case "vertrauenTrennen":
                // Passes through whatever Trennen reports, under the key serverGetrennt.
                return new { serverGetrennt = await Vertrauen.Trennen() };
            case "gifSuche":
                // The search defaults to page 1 and language "de" when the interface omits them.
                return await GifSuche.Suchen(Einstellungen, (string?)p!["q"] ?? "", (int?)p["seite"] ?? 1, (string?)p["sprache"] ?? "de");
            case "schluesselStand":
                // Reports only whether each of the three service keys is set, by checking that the
                // unwrapped value is non-empty; the keys themselves never leave this method.
                return new { klipy = Kennwort.Lesen(Einstellungen.Text("klipySchluessel")) != "", webRisk = Kennwort.Lesen(Einstellungen.Text("webRiskSchluessel")) != "", deepl = Kennwort.Lesen(Einstellungen.Text("deeplSchluessel")) != "" };
            case "uebersetzen":
            {
                // The key stays in its stored form until Kennwort.Lesen is applied just before the
                // call.
                string schluessel = Einstellungen.Text("deeplSchluessel");
                // The target code is trimmed and upper-cased, so " en " becomes "EN".
                string ziel = ((string?)p!["ziel"] ?? "").Trim().ToUpperInvariant();
                // Three bare codes are mapped to regional variants; every other code passes
                // through unchanged. Example: "PT" becomes "PT-PT", while "DE" stays "DE".
                string deeplZiel = ziel switch { "EN" => "EN-GB", "PT" => "PT-PT", "ZH" => "ZH-HANS", _ => ziel };
                // DeepL is used only when a key is stored and the mapped code is in
                // Uebersetzen.Ziele. Example: "zh" with a key becomes "ZH-HANS" and goes to DeepL
                // if that code is listed. Without a key, FreiUebersetzen receives "ZH".
                if (schluessel != "" && Uebersetzen.Ziele.Contains(deeplZiel))
                {
                    JsonObject ergebnis = await Uebersetzen.Text(Kennwort.Lesen(schluessel), (string?)p["text"] ?? "", deeplZiel);
                    // Tags the result with its provider so the interface can show where the
                    // translation came from.
                    ergebnis["anbieter"] = "DeepL";
                    return ergebnis;
                }
                // The fallback gets the unmapped code ziel, not deeplZiel.
                return await FreiUebersetzen.Text((string?)p["text"] ?? "", ziel);
            }
            case "schluesselSetzen":
            {
                // Maps the interface name to the settings key; an unknown name throws before
                // anything is stored.
                string name = (string?)p!["art"] switch
                {
                    "webRisk" => "webRiskSchluessel",
                    "klipy" => "klipySchluessel",
                    "deepl" => "deeplSchluessel",
                    _ => throw new InvalidOperationException("Unbekannter Schlüssel."),
                };
                string wert = ((string?)p["wert"] ?? "").Trim();
                // An empty input stores "" and so clears the key. Any other value is stored only
                // after passing through Kennwort.Schuetzen.
                Einstellungen.Setzen(name, JsonSerializer.SerializeToElement(wert == "" ? "" : Kennwort.Schuetzen(wert)));
                return true;
            }
            case "schluesselTesten":
            {
                // A typed key is tested as entered. When the field is empty, the stored key is
                // unwrapped and tested instead.
                string wert = ((string?)p!["wert"] ?? "").Trim();
                // Web Risk branch: an empty key is rejected before any request is made.
                if ((string?)p["art"] == "webRisk")
                {
                    if (wert == "")
                    {
                        string gespeichert = Einstellungen.Text("webRiskSchluessel");
                        wert = gespeichert != "" ? Kennwort.Lesen(gespeichert) : "";
                    }
                    if (wert == "")
                        throw new InvalidOperationException("Bitte den Google-Web-Risk-API-Schlüssel eintragen.");
                    // Probes with a fixed URL. Only the status "nichtGeprueft" counts as failure,
                    // and its hint becomes the error. Any other status, even a warning, proves the
                    // key works.
                    Sicherheitscheck.Ergebnis ergebnis = await Sicherheitscheck.Pruefen("https://example.com/", wert);
                    if (ergebnis.Status == "nichtGeprueft")
                        throw new InvalidOperationException(ergebnis.Hinweis);
                    return new { ok = true, text = "Verbindung zu Google Web Risk steht." };
                }
                if ((string?)p["art"] == "deepl")
                {
                    if (wert == "")
                    {
                        string gespeichert = Einstellungen.Text("deeplSchluessel");
                        wert = gespeichert != "" ? Kennwort.Lesen(gespeichert) : "";
                    }
                    // Translates a fixed short phrase into EN-GB as a probe. Unlike the Web Risk
                    // branch, an empty key is not rejected here, so the outcome rests on
                    // Uebersetzen.Text. The translated text is returned as probe.
                    JsonObject probe = await Uebersetzen.Text(wert, "Hallo Welt", "EN-GB");
                    return new { ok = true, text = "Verbindung zu DeepL steht.", probe = (string?)probe["text"] };
                }
                // Every other art value, including a missing one, tests KLIPY with the same
                // typed-or-stored key rule.
                if (wert == "")
                {
                    string gespeichert = Einstellungen.Text("klipySchluessel");
                    wert = gespeichert != "" ? Kennwort.Lesen(gespeichert) : "";
                }
                JsonObject treffer = await GifSuche.KlipySuchen(wert, "hallo", 1, "de");
                // anzahl is the length of the "gifs" array. The ! means a response without that
                // array throws.
                return new { ok = true, text = "Verbindung zu KLIPY steht.", anzahl = treffer["gifs"]!.AsArray().Count };
            }
            case "gifLaden":
                // Downloads the GIF behind the given URL through GifSuche.Laden; a missing url is
                // passed as "".
                return await GifSuche.Laden((string?)p!["url"] ?? "");
            case "vertrauenStand":
                // Combines the live flag from Vertrauen with the server and last error recorded in
                // the settings.
                return new { aktiv = Vertrauen.Aktiv, server = Einstellungen.Text("vertrauenSyncServer"), fehler = Einstellungen.Text("vertrauenSyncFehler") };
            case "konten":
                return KontenInfo();
            case "serverAnmelden":
                // Sends the "anmelden" action with the given credentials; the server's JSON answer
                // is returned unchanged.
                return await Synchronisierung.BenutzerAktion((string?)p!["server"] ?? "", (string?)p["name"] ?? "", (string?)p["kennwort"] ?? "",
                    new JsonObject { ["aktion"] = "anmelden" });
            case "serverTokenSetzen":
            case "serverTokenEntfernen":
            case "serverTokenStand":
            {
                // The three token requests share one server call. art picks the action name:
                // serverTokenSetzen becomes benutzerTokenSetzen, serverTokenEntfernen becomes
                // benutzerTokenEntfernen, and serverTokenStand falls to benutzerTokenStand. token
                // defaults to "".
                string server = (string?)p!["server"] ?? "", name = (string?)p["name"] ?? "", kennwort = (string?)p["kennwort"] ?? "";
                return await Synchronisierung.BenutzerAktion(server, name, kennwort,
                    new JsonObject { ["aktion"] = art switch { "serverTokenSetzen" => "benutzerTokenSetzen",
                                                               "serverTokenEntfernen" => "benutzerTokenEntfernen",
                                                               _ => "benutzerTokenStand" }, ["token"] = (string?)p["token"] ?? "" });
            }
            case "benutzernameAnfragen":
            {
                // The outer name and password authenticate. The wanted new name from "neu" travels
                // inside the action object under the key "name".
                string server = (string?)p!["server"] ?? "", name = (string?)p["name"] ?? "", kennwort = (string?)p["kennwort"] ?? "";
                return await Synchronisierung.BenutzerAktion(server, name, kennwort,
                    new JsonObject { ["aktion"] = "namensAnfrage", ["name"] = (string?)p["neu"] ?? "" });
            }
            case "synchronisieren":
            {
                // The direction must be exactly "windows" or "server"; anything else, including a
                // missing value, stops before any network call.
                string richtung = (string?)p!["richtung"] ?? "";
                if (richtung is not ("windows" or "server"))
                    throw new InvalidOperationException("Bitte die Übertragungsrichtung auswählen.");
                string server = (string?)p["server"] ?? "";
                string name = (string?)p["name"] ?? "";
                // "windows" uploads the local export built by Synchronisierung.Exportieren.
                // "server" sends null and expects a package back.
                JsonObject ergebnis = await Synchronisierung.Uebertragen(
                    server, name, (string?)p["kennwort"] ?? "", richtung,
                    richtung == "windows" ? Synchronisierung.Exportieren(this) : null);
                if (richtung == "server")
                {
                    // A reply without "paket" throws before anything is imported, so local data
                    // stay as they were.
                    JsonObject paket = ergebnis["paket"]?.AsObject()
                        ?? throw new InvalidDataException("Der Server hat keine Daten geliefert.");
                    Synchronisierung.Importieren(this, paket);
                }
                // Server and name are remembered only once the transfer and any import have
                // finished without an exception; the password is never stored here.
                Einstellungen.Setzen("syncServer", JsonSerializer.SerializeToElement(server));
                Einstellungen.Setzen("syncName", JsonSerializer.SerializeToElement(name));
                // A restart is requested only after data were imported from the server.
                return new { neustart = richtung == "server", meldung = "Übertragung abgeschlossen." };
            }
            case "sicherheitscheck":
            {
                string eingabe = (string?)p!["eingabe"] ?? "";
                // Starts from the combined result of the free lists. It is converted into a
                // mutable JsonObject so Web Risk results can be merged into its "quellen" array,
                // "status" and "hinweis".
                JsonObject antwort = JsonSerializer.SerializeToNode(await Sicherheitscheck.GesamtPruefen(eingabe), Json)!.AsObject();
                string webRisk = Einstellungen.Text("webRiskSchluessel");
                // Three paths for Web Risk. With a stored key, the local check runs. Without a key
                // and with the switch googleServerCheck off, only a "not checked" source entry is
                // added. With the switch on, the check goes through HandyKopplung.
                if (webRisk != "")
                {
                    Sicherheitscheck.Ergebnis google = await Sicherheitscheck.Pruefen(eingabe, Kennwort.Lesen(webRisk));
                    (antwort["quellen"] as JsonArray)?.Add(JsonSerializer.SerializeToNode(
                        new Sicherheitscheck.QuellenErgebnis(google.Quelle, google.Status, google.Hinweis, null, google.Gefahren), Json));
                    antwort["quelle"] = "CERT Polska, Phishing.Database und Google Web Risk";
                    // A warning from Web Risk always overrides the overall status. "nichtGeprueft"
                    // lowers it to "teilweiseGeprueft" only when it is not already a warning.
                    // Example: the lists report a clean result and Web Risk was not run, so the
                    // status becomes "teilweiseGeprueft".
                    if (google.Status == "warnung")
                    {
                        antwort["status"] = "warnung";
                        antwort["hinweis"] = "Mindestens eine Quelle meldet eine Bedrohung. Details stehen bei der jeweiligen Quelle.";
                    }
                    else if (google.Status == "nichtGeprueft" && (string?)antwort["status"] != "warnung")
                    {
                        antwort["status"] = "teilweiseGeprueft";
                        antwort["hinweis"] = "Google Web Risk wurde nicht ausgeführt: " + google.Hinweis;
                    }
                }
                else if (!Schalter("googleServerCheck", false))
                {
                    (antwort["quellen"] as JsonArray)?.Add(JsonSerializer.SerializeToNode(
                        new Sicherheitscheck.QuellenErgebnis("Google Web Risk", "nichtGeprueft",
                            "Nicht abgefragt: Google-Web-Risk-Schlüssel unter Einstellungen > LANVEDOR Sicherheitscheck eintragen.", null, Array.Empty<string>()), Json));
                }
                else
                {
                    // The server address comes from googleCheckServer. If that is unset,
                    // handyServer is used, and then a built-in default. The licence token is read
                    // from Lizenz.Zustand and defaults to "".
                    JsonObject google = await HandyKopplung.GooglePruefen(
                        Einstellungen.Text("googleCheckServer", Einstellungen.Text("handyServer", "https://mail-app.example/")),
                        (string?)Lizenz.Zustand()["token"] ?? "", Einstellungen, eingabe);
                    (antwort["quellen"] as JsonArray)?.Add(google.DeepClone());
                    antwort["quelle"] = "Kostenlose Domainlisten und zentral begrenzter Google Web Risk";
                    // Same status rules as the local Web Risk branch, but read from the "status"
                    // field of the returned JSON.
                    if ((string?)google["status"] == "warnung")
                    {
                        antwort["status"] = "warnung";
                        antwort["hinweis"] = "Mindestens eine Quelle meldet eine Bedrohung. Details stehen bei der jeweiligen Quelle.";
                    }
                    else if ((string?)google["status"] == "nichtGeprueft" && (string?)antwort["status"] != "warnung")
                    {
                        antwort["status"] = "teilweiseGeprueft";
                        antwort["hinweis"] = "Google wurde nicht ausgeführt. Die Ergebnisse der verfügbaren kostenlosen Alternativlisten stehen unten.";
                    }
                }
                // The MailGuard block list is consulted only when an address is connected;
                // otherwise a fixed note is stored under "guard".
                if (MailGuard.Adresse is null)
                    antwort["guard"] = "Nicht verbunden – keine zentrale Sperrliste abgefragt.";
                else
                    try
                    {
                        (Uri ziel, bool istAdresse) = Sicherheitscheck.Ziel(eingabe);
                        // The list is fetched afresh for this check.
                        HashSet<string> sperrliste = await MailGuard.Sperrliste();
                        string treffer = istAdresse
                            ? LanviNia.Kern.MailGuard.Treffer(sperrliste, eingabe.Trim())
                            : Sicherheitscheck.CertTreffer(new HashSet<string>(sperrliste.Where(eintrag => !eintrag.Contains('@')), StringComparer.OrdinalIgnoreCase), ziel.IdnHost);
                        // An empty hit string means no entry matched.
                        antwort["guard"] = treffer != "" ? "Gesperrt: " + treffer : "Kein Eintrag in der verbundenen Guard-Blacklist.";
                    }
                    catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
                    {
                        // Only HTTP, invalid-operation and cancellation errors are turned into
                        // this note. Any other exception ends the whole request, and the results
                        // gathered above are then lost.
                        antwort["guard"] = "Prüfung der zentralen Sperrliste nicht verfügbar.";
                    }
                return antwort;
            }
            case "emlOeffnen":
            {
                // Lets the user pick .eml files and hands the list to EmlDateienOeffnen; an empty
                // list is passed on as it is.
                List<string> dateien = await host.DateienWaehlen("EML-Dateien öffnen", "E-Mail-Dateien (*.eml)|*.eml");
                return await EmlDateienOeffnen(dateien);
            }
            case "emlExportieren":
            {
                // Duplicate ids are dropped, so each mail is exported once.
                List<long> ids = Ids(p).Distinct().ToList();
                if (ids.Count == 0)
                    throw new InvalidOperationException("Bitte mindestens eine E-Mail auswählen.");
                // For one mail, a save dialog is shown for it later. For several, one folder is
                // chosen up front, and cancelling that dialog returns abgebrochen with nothing
                // written.
                string? ordner = ids.Count > 1 ? await host.OrdnerWaehlen() : null;
                if (ids.Count > 1 && ordner is null)
                    return new { abgebrochen = true, anzahl = 0, fehler = Array.Empty<object>() };
                int anzahl = 0;
                List<object> fehler = new();
                // Per-mail failures are collected in fehler and the loop goes on with the next id.
                foreach (long id in ids)
                {
                    try
                    {
                        // One row per mail id is expected. A missing row is reported as a per-mail
                        // error.
                        Dictionary<string, object?>? mail = Ablage.Abfrage("SELECT m.betreff, m.datei, o.konto FROM mails m JOIN ordner o ON o.id=m.ordner WHERE m.id=$i", ("$i", id)).SingleOrDefault();
                        if (mail is null)
                            throw new InvalidOperationException("Die E-Mail ist nicht mehr vorhanden.");
                        string quelle = (string)mail["datei"]!;
                        // If the mail has no local file, or its file is gone from the data folder,
                        // the full message is first loaded through the account's Postfach and the
                        // file name is read again.
                        if (quelle == "" || !File.Exists(Path.Combine(Ablage.Ordner, quelle)))
                        {
                            await PostfachVon((string)mail["konto"]!).Laden(id);
                            quelle = Ablage.Wert("SELECT datei FROM mails WHERE id=$i", ("$i", id)) as string ?? "";
                        }
                        if (quelle == "")
                            throw new InvalidOperationException("Die vollständige E-Mail konnte nicht geladen werden.");
                        string vorschlag = EmlExport.Name((string)mail["betreff"]!);
                        // In folder mode, EmlExport.FreierPfad chooses the file name. In single
                        // mode, cancelling the save dialog returns abgebrochen with the count so
                        // far.
                        string? ziel = ordner is null ? await host.SpeichernUnter(vorschlag) : EmlExport.FreierPfad(ordner, vorschlag);
                        if (ziel is null)
                            return new { abgebrochen = true, anzahl, fehler };
                        // The third argument is true only when the user named the file in a
                        // dialog, not when a free path in a folder was chosen.
                        await EmlExport.Schreiben(Path.Combine(Ablage.Ordner, quelle), ziel, ordner is null);
                        anzahl++;
                    }
                    catch (Exception ex)
                    {
                        // Each error keeps the mail id, so the interface can tell which messages
                        // failed.
                        fehler.Add(new { id, text = Fehler.Text(ex) });
                    }
                }
                return new { abgebrochen = false, anzahl, fehler };
            }
            case "emlImportieren":
            {
                // DarfArbeiten runs first, before the target folder is read or any message is
                // appended.
                DarfArbeiten();
                long ziel = (long)p!["ziel"]!;
                // The target must be a known folder; its account decides which Postfach receives
                // the messages.
                string? zielKonto = Ablage.Wert("SELECT konto FROM ordner WHERE id=$i", ("$i", ziel)) as string;
                if (zielKonto is null)
                    throw new InvalidOperationException("Bitte einen Zielordner auswählen.");
                int angelegt = 0;
                // Keys are deduplicated. A key unknown to emlDateien throws at once, and messages
                // appended before it stay appended.
                foreach (string schluessel in ((p["ids"] as JsonArray) ?? new JsonArray()).Select(n => (string)n!).Distinct())
                {
                    if (!emlDateien.TryGetValue(schluessel, out string? pfad))
                        throw new InvalidOperationException("Bitte die EML-Datei erneut öffnen.");
                    using MimeMessage nachricht = await MimeMessage.LoadAsync(pfad);
                    // Each imported message is stored as already read (Seen), with the date taken
                    // from its own Date header.
                    angelegt += await PostfachVon(zielKonto).Anhaengen(ziel,
                        new List<(MimeMessage, MessageFlags, DateTimeOffset)> { (nachricht, MessageFlags.Seen, nachricht.Date) });
                }
                // The target account is synced once, after all appends.
                await KontoAbgleichen(zielKonto);
                return angelegt;
            }
            case "sicherungen":
                // Lists the backup folder, the stored backups and the last recorded backup error.
                return new { ordner = Sicherung.Ordner, staende = Sicherung.Liste(), fehler = Einstellungen.Text("sicherungFehler") };
            case "sicherungOrdner":
            {
                // Cancelling the dialog returns the current folder and changes nothing.
                string? ordner = await host.OrdnerWaehlen();
                if (ordner is null)
                    return Sicherung.Ordner;
                // The path is normalised before the checks, so relative forms compare correctly.
                ordner = Path.GetFullPath(ordner);
                // Rejects any folder under the program directory, by a case-insensitive prefix
                // compare, and the mail data folder itself, by exact case-insensitive equality.
                bool imProgramm = ordner.StartsWith(Path.GetFullPath(AppContext.BaseDirectory), StringComparison.OrdinalIgnoreCase);
                bool imPostfach = ordner.Equals(Ablage.Ordner, StringComparison.OrdinalIgnoreCase);
                if (imProgramm || imPostfach)
                    throw new InvalidOperationException("Bitte einen eigenen Sicherungsordner außerhalb des Programmordners und des laufenden Mailbestands wählen.");
                // A temporary file is written and deleted to prove the folder is writable. If
                // either step throws, the setting and the Sicherung instance stay unchanged.
                Directory.CreateDirectory(ordner);
                string pruefung = Path.Combine(ordner, Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(pruefung, "LanviNia Schreibprüfung");
                File.Delete(pruefung);
                Einstellungen.Setzen("sicherungOrdner", JsonSerializer.SerializeToElement(ordner));
                // Later backup calls in this instance use the new folder at once.
                Sicherung = new Sicherung(ordner);
                return ordner;
            }
            case "sicherungErstellen":
            {
                Sicherung.Stand neu = await SicherungErstellen();
                // warnungen counts the saved mails that carry a non-empty Grund.
                return new { neu.Id, neu.Zeit, anzahl = neu.Mails.Count, warnungen = neu.Mails.Count(m => m.Grund != "") };
            }
            case "sicherungLesen":
            {
                Sicherung.Stand stand = Sicherung.Lesen((string?)p!["id"]!);
                return new { stand.Id, stand.Zeit, stand.Mails, stand.Ordner };
            }
            case "sicherungMail":
            {
                Sicherung.Stand daten = Sicherung.Lesen((string?)p!["id"]!);
                // The index must address an existing mail in this backup; there is no wrap-around.
                int index = (int)p["index"]!;
                if (index < 0 || index >= daten.Mails.Count)
                    throw new InvalidOperationException("Die Nachricht fehlt in dieser Sicherung.");
                using MimeMessage nachricht = Sicherung.Nachricht(daten.Mails[index]);
                // Only the HTML rendering of the body is returned, together with subject and
                // sender.
                string html = Html.Koerper(nachricht).html;
                return new { betreff = nachricht.Subject, von = nachricht.From.ToString(), html };
            }
            case "sicherungDatenZurueck":
            {
                // A backup without Daten cannot restore settings and stops here.
                Dictionary<string, byte[]>? daten = Sicherung.Lesen((string?)p!["id"]!).Daten
                    ?? throw new InvalidOperationException("Dieser Stand enthält noch keine gesicherten Einstellungen.");
                // Only an explicit true selects a part; missing or false fields leave that part
                // alone.
                bool kontakte = (bool?)p["kontakte"] == true, kalender = (bool?)p["kalender"] == true,
                     einstellungen = (bool?)p["einstellungen"] == true, konten = (bool?)p["konten"] == true;
                if (!kontakte && !kalender && !einstellungen && !konten)
                    throw new InvalidOperationException("Bitte Daten zur Wiederherstellung auswählen.");
                // Both JSON files are parsed before anything changes, so bad JSON throws while the
                // current data are still untouched.
                Dictionary<string, JsonElement>? gesicherteEinstellungen = daten.TryGetValue("einstellungen.json", out byte[]? eb)
                    ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(eb) : null;
                List<Konto>? gesicherteKonten = daten.TryGetValue("konten.json", out byte[]? kb)
                    ? JsonSerializer.Deserialize<List<Konto>>(kb, Json) : null;
                // Current data are saved first through VorWiederherstellung. The returned value
                // goes back as rueckweg.
                string vormals = Sicherung.VorWiederherstellung(Ablage.SicherungsDaten());
                // Contacts and calendar are restored from the backed-up "mail.db". The dictionary
                // indexer throws if the backup lacks that entry.
                if (kontakte || kalender) Ablage.SicherungsTabellen(daten["mail.db"], kontakte, kalender);
                // Settings whose names start with "sicherung" or "handy" are skipped, so the
                // backup folder and phone-pairing values keep their current state.
                if (einstellungen && gesicherteEinstellungen is not null)
                    foreach ((string name, JsonElement wert) in gesicherteEinstellungen)
                        if (!name.StartsWith("sicherung", StringComparison.OrdinalIgnoreCase)
                            && !name.StartsWith("handy", StringComparison.OrdinalIgnoreCase))
                            Einstellungen.Setzen(name, wert);
                // Each restored account is saved and gets a Postfach, which KontoNeu then
                // initialises.
                if (konten && gesicherteKonten is not null)
                    foreach (Konto konto in gesicherteKonten)
                    {
                        Konten.Speichern(konto);
                        PostfachAnlegen(konto).KontoNeu(konto);
                    }
                // Always asks for a restart, so all parts read the restored data afresh.
                return new { rueckweg = vormals, neustart = true };
            }
            case "sicherungOriginalZurueck":
            {
                DarfArbeiten();
                Sicherung.Stand daten = Sicherung.Lesen((string?)p!["id"]!);
                // Selected mail indices are deduplicated, so each message is restored once.
                int[] ausgewaehlt = ((p["mails"] as JsonArray) ?? new JsonArray()).Select(n => (int)n!).Distinct().ToArray();
                // An optional folder choice is deserialised from the request, allowing a folder to
                // be restored without picking mails.
                Sicherung.SicherungsOrdner? ordnerWahl = p["ordner"] is { } o
                    ? JsonSerializer.Deserialize<Sicherung.SicherungsOrdner>(o, Json) : null;
                // The chosen folder is accepted if the backup's folder list contains it, by
                // Equals, or if any saved mail has the same account and path.
                if (ordnerWahl is not null && !(daten.Ordner ?? new List<Sicherung.SicherungsOrdner>()).Contains(ordnerWahl)
                    && !daten.Mails.Any(m => m.Konto == ordnerWahl.Konto && m.Ordner == ordnerWahl.Pfad))
                    throw new InvalidOperationException("Der Ordner fehlt in dieser Sicherung.");
                // && binds tighter than ||, so this fails when neither mails nor a folder were
                // chosen, or when any index is out of range. Example: no mails plus a folder
                // passes, and only the folder is recreated.
                if (ausgewaehlt.Length == 0 && ordnerWahl is null || ausgewaehlt.Any(n => n < 0 || n >= daten.Mails.Count))
                    throw new InvalidOperationException("Bitte gültige Nachrichten auswählen.");
                int geholt = 0;
                try
                {
                    // The chosen folder is recreated first, even when no mails are selected.
                    if (ordnerWahl is not null)
                        await PostfachVon(ordnerWahl.Konto).WiederherstellungsOrdner(ordnerWahl.Pfad);
                    IEnumerable<Sicherung.Mail> ziele = ausgewaehlt.Select(n => daten.Mails[n]);
                    // Grouping by account and original folder resolves each restore folder once
                    // per group.
                    foreach (var gruppe in ziele.GroupBy(m => (m.Konto, m.Ordner)))
                    {
                        Postfach postfach = PostfachVon(gruppe.Key.Konto);
                        long ordner = await postfach.WiederherstellungsOrdner(gruppe.Key.Ordner);
                        foreach (Sicherung.Mail quelle in gruppe)
                        {
                            using MimeMessage nachricht = Sicherung.Nachricht(quelle);
                            // Each message keeps its saved flags and date.
                            geholt += await postfach.Anhaengen(ordner,
                                new List<(MimeMessage, MessageFlags, DateTimeOffset)> { (nachricht, quelle.Flags, quelle.Datum) });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is rethrown with the number of messages already restored; those
                    // restored messages are not removed again.
                    throw new InvalidOperationException(
                        $"{geholt} Nachrichten wurden bereits wiederhergestellt. Weitere Nachrichten konnten nicht zurückgeholt werden: {Fehler.Text(ex)}");
                }
                return new { anzahl = geholt };
            }
            case "sicherungZurueckholen":
            {
                DarfArbeiten();
                Sicherung.Stand daten = Sicherung.Lesen((string?)p!["id"]!);
                int[] ausgewaehlt = ((p["mails"] as JsonArray) ?? new JsonArray()).Select(n => (int)n!).Distinct().ToArray();
                // Unlike sicherungOriginalZurueck, this needs at least one mail and sends all of
                // them to one chosen folder.
                if (ausgewaehlt.Length == 0 || ausgewaehlt.Any(n => n < 0 || n >= daten.Mails.Count))
                    throw new InvalidOperationException("Bitte Nachrichten auswählen.");
                long ziel = (long)p["ziel"]!;
                // The target folder decides the receiving account; an unknown folder stops before
                // anything is appended.
                string? zielKonto = Ablage.Wert("SELECT konto FROM ordner WHERE id=$i", ("$i", ziel)) as string;
                if (zielKonto is null)
                    throw new InvalidOperationException("Der Zielordner fehlt.");
                Postfach zielPostfach = PostfachVon(zielKonto);
                int geholt = 0;
                foreach (int nummer in ausgewaehlt)
                {
                    Sicherung.Mail quelle = daten.Mails[nummer];
                    using MimeMessage nachricht = Sicherung.Nachricht(quelle);
                    // Saved flags and date are kept, as in the original-folder restore.
                    geholt += await zielPostfach.Anhaengen(ziel,
                        new List<(MimeMessage, MessageFlags, DateTimeOffset)> { (nachricht, quelle.Flags, quelle.Datum) });
                }
                // The target account is synced once all messages are in.
                await KontoAbgleichen(zielKonto);
                return geholt;
            }
            // Current folder tree, as also sent at startup.
            case "ordner":     return OrdnerInfo();
            // Liste receives the whole parameter object, presumably the interface's list request
            // as sent.
            case "liste":      return Liste(p!);
            // The mail id is required and passed to MailInfo.
            case "mail":       return await MailInfo((long)p!["id"]!);
            case "kennzeichen":
            {
                DarfArbeiten();
                // Selected mails are grouped by account, so each Postfach sets the flag art to on
                // or off for its own mails.
                foreach (var gruppe in NachKonto(Ids(p)))
                    await PostfachVon(gruppe.Key!).Kennzeichen(gruppe.Value, (string)p!["art"]!, (bool)p["an"]!);
                return true;
            }
            case "verschieben":
            {
                DarfArbeiten();
                long ziel = (long)p!["ziel"]!;
                // An unknown target folder yields "" as the account, so no source group counts as
                // the same account.
                string zielKonto = Ablage.Wert("SELECT konto FROM ordner WHERE id=$o", ("$o", ziel)) as string ?? "";
                // Copying happens only when "kopieren" is present and true.
                bool kopieren = p["kopieren"] is { } k && (bool)k;
                // The source folders of all selected mails are collected before anything moves.
                // They are used later for change notices.
                List<long> quellOrdner = Ids(p).Select(id => Ablage.Wert("SELECT ordner FROM mails WHERE id=$i", ("$i", id)))
                    .OfType<long>().Distinct().ToList();
                int verschoben = 0;
                foreach ((string quelle, List<long> liste) in NachKonto(Ids(p)))
                {
                    // Within one account, a move goes through Verschieben. A copy fetches the
                    // messages and appends them again to the target folder.
                    if (quelle == zielKonto)
                    {
                        if (!kopieren)
                            verschoben += await PostfachVon(quelle).Verschieben(liste, ziel);
                        else
                        {
                            Postfach postfach = PostfachVon(quelle);
                            List<(MimeMessage nachricht, MessageFlags flags, DateTimeOffset datum)> kopie = await PostfachVon(quelle).Holen(liste);
                            verschoben += await postfach.Anhaengen(ziel, kopie);
                        }
                        continue;
                    }
                    // Across accounts, messages are fetched from the source and appended to the
                    // target. Unless copying, they are then finally deleted at the source, and a
                    // change notice is sent for each recorded source folder.
                    List<(MimeMessage nachricht, MessageFlags flags, DateTimeOffset datum)> nachrichten = await PostfachVon(quelle).Holen(liste);
                    verschoben += await PostfachVon(zielKonto).Anhaengen(ziel, nachrichten);
                    if (!kopieren)
                    {
                        await PostfachVon(quelle).Endgueltig(liste);
                        foreach (long ordner in quellOrdner)
                            Senden("geaendert", new { konto = quelle, ordner });
                    }
                }
                // The target account is synced in the background. The continuation reads the
                // task's Exception so a fault counts as observed instead of surfacing as an
                // unobserved task exception.
                _ = Task.Run(() => KontoAbgleichen(zielKonto)).ContinueWith(aufgabe => { _ = aufgabe.Exception; });
                return verschoben;
            }
            case "rolleVerschieben":
            {
                DarfArbeiten();
                // The role names a folder type per account, for example "spam", "archiv" or
                // "posteingang".
                string rolle = (string)p!["rolle"]!;
                int verschoben = 0;
                foreach ((string konto, List<long> liste) in NachKonto(Ids(p)))
                {
                    // The target is looked up per account. If one account lacks it, the request
                    // throws, and mails of accounts handled earlier stay moved.
                    object? zielOrdner = Ablage.Wert("SELECT id FROM ordner WHERE konto=$k AND rolle=$r", ("$k", konto), ("$r", rolle));
                    if (zielOrdner is null)
                        throw new InvalidOperationException(rolle switch
                        {
                            "spam" => "Dieses Konto hat keinen Spam-Ordner.",
                            "archiv" => "Dieses Konto hat keinen Archiv-Ordner.",
                            _ => "Der Zielordner fehlt.",
                        });
                    // Before moving to the inbox, each mail still in a spam folder is recorded as
                    // not spam. The key is its message id, or, when that is empty, sender, subject
                    // and date joined by newlines. This must run before the move, because the
                    // query only matches rows whose folder has the spam role. INSERT OR IGNORE
                    // keeps repeated entries out.
                    if (rolle == "posteingang")
                        foreach (long id in liste)
                            Ablage.Ausfuehren("INSERT OR IGNORE INTO spam_nichtspam(konto,nachricht) SELECT o.konto, CASE WHEN m.msgid<>'' THEN m.msgid ELSE m.von_adresse||char(10)||m.betreff||char(10)||m.datum END FROM mails m JOIN ordner o ON o.id=m.ordner WHERE m.id=$i AND o.rolle='spam'", ("$i", id));
                    verschoben += await PostfachVon(konto).Verschieben(liste, (long)zielOrdner);
                    // The target folder is synced in the background, with its exception observed
                    // as above.
                    _ = Task.Run(() => PostfachVon(konto).Abgleichen((long)zielOrdner)).ContinueWith(aufgabe => { _ = aufgabe.Exception; });
                }
                return verschoben;
            }
            case "loeschen":
            {
                DarfArbeiten();
                int geloescht = 0;
                // Deletion runs per account on that account's Postfach.
                foreach (var gruppe in NachKonto(Ids(p)))
                    geloescht += await PostfachVon(gruppe.Key!).Loeschen(gruppe.Value);
                // Afterwards, the trash folder of every account, not only the affected ones, is
                // synced in the background.
                foreach (Konto konto in Konten.Alle())
                {
                    object? papierkorb = Ablage.Wert("SELECT id FROM ordner WHERE konto=$k AND rolle='papierkorb'", ("$k", konto.Id));
                    if (papierkorb is not null)
                    {
                        _ = Task.Run(() => PostfachVon(konto.Id).Abgleichen((long)papierkorb)).ContinueWith(aufgabe => { _ = aufgabe.Exception; });
                    }
                }
                return geloescht;
            }
            case "abrufen":
                DarfArbeiten();
                // All accounts are synced in parallel, and the call returns only when every sync
                // has finished.
                await Task.WhenAll(Konten.Alle().Select(konto => KontoAbgleichen(konto.Id)));
                return OrdnerInfo();
            case "ordnerAbgleichen":
            {
                DarfArbeiten();
                // An unknown folder is ignored, and the call still reports true.
                long ordner = (long)p!["ordner"]!;
                string? konto = Ablage.Wert("SELECT konto FROM ordner WHERE id=$o", ("$o", ordner)) as string;
                if (konto is not null)
                    await PostfachVon(konto).Abgleichen(ordner);
                return true;
            }
            case "ordnerAbos":
                DarfArbeiten();
                // Returns the folder subscription list reported by the account's Postfach.
                return await PostfachVon((string)p!["konto"]!).OrdnerAbos();

            case "ordnerAbosSetzen":
            {
                DarfArbeiten();
                string konto = (string)p!["konto"]!;
                // Empty paths are dropped, and the set compares paths exactly, case-sensitively.
                HashSet<string> pfade = ((p["pfade"] as JsonArray) ?? new JsonArray()).Select(n => (string)n!).Where(pfad => pfad != "").ToHashSet(StringComparer.Ordinal);
                await PostfachVon(konto).AbosSetzen(pfade);
                // After the subscriptions change, the folder list is synced so the returned tree
                // shows the new state.
                await PostfachVon(konto).OrdnerAbgleichen();
                return OrdnerInfo();
            }
            case "rolleLeeren":
            {
                DarfArbeiten();
                string rolle = (string)p!["rolle"]!;
                // Only the spam and trash roles can be emptied here.
                if (rolle != "spam" && rolle != "papierkorb")
                    throw new InvalidOperationException("Nur Spam und Papierkorb lassen sich gemeinsam leeren.");
                int geloescht = 0;
                List<string> uebersprungen = new();
                // An optional account id limits the run to that account; without it, every account
                // is processed.
                string? nurKonto = (string?)p["konto"];
                foreach (Konto konto in Konten.Alle().Where(k => nurKonto is null || k.Id == nurKonto))
                    try
                    {
                        Postfach postfach = PostfachVon(konto.Id);
                        // The account's folders are synced first, so folders that only now appear
                        // on the server are included.
                        await postfach.OrdnerAbgleichen();
                        // The trash folder passed on prefers a visible one (sichtbar DESC). It is
                        // null when the account has none.
                        object? papierkorb = Ablage.Wert("SELECT id FROM ordner WHERE konto=$k AND rolle='papierkorb' ORDER BY sichtbar DESC LIMIT 1", ("$k", konto.Id));
                        foreach (Dictionary<string, object?> ordner in Ablage.Abfrage("SELECT id FROM ordner WHERE konto=$k AND rolle=$r", ("$k", konto.Id), ("$r", rolle)))
                            try
                            {
                                // A failing folder is recorded under its account address and
                                // skipped. A failing account is recorded by the outer catch, so
                                // the remaining accounts still run.
                                geloescht += await postfach.OrdnerLeeren((long)ordner["id"]!, (long?)papierkorb);
                            }
                            catch (Exception ex)
                            {
                                uebersprungen.Add($"{konto.Adresse}: {ex.Message}");
                            }
                    }
                    catch (Exception ex)
                    {
                        uebersprungen.Add($"{konto.Adresse}: {ex.Message}");
                    }
                // Returns the total deleted, the skipped accounts and folders with their messages,
                // and a fresh folder tree.
                return new { anzahl = geloescht, fehler = uebersprungen, ordner = OrdnerInfo() };
            }
            case "ordnerLoeschen":
            {
                DarfArbeiten();
                long ordner = (long)p!["ordner"]!;
                // An unknown folder throws before the Postfach is asked to delete anything.
                string konto = Ablage.Wert("SELECT konto FROM ordner WHERE id=$o", ("$o", ordner)) as string
                    ?? throw new InvalidOperationException("Der Ordner fehlt.");
                await PostfachVon(konto).OrdnerLoeschen(ordner);
                return OrdnerInfo();
            }
            case "ordnerAnlegen":
            {
                DarfArbeiten();
                // The account's Postfach creates the folder; its return value goes back to the
                // interface unchanged.
                return await PostfachVon((string)p!["konto"]!).OrdnerAnlegen((string)p["name"]!);
            }
            case "kontoSuchen":
                return await KontoSuchen(p!);
            case "kontoPruefen":
                return await KontoPruefen(p!);
            case "kontoSpeichern":
                return await KontoSpeichern(p!);
            case "kontoEntfernen":
            {
                string id = (string)p!["id"]!;
                // The cached Postfach is removed and disposed first. Then the local data and the
                // account record are deleted.
                if (postfaecher.TryRemove(id, out Postfach? postfach))
                    postfach.Dispose();
                Ablage.KontoLeeren(id);
                Konten.Entfernen(id);
                return true;
            }
            case "kontoReihe":
                // The new order is the given id list; the refreshed account info is returned.
                Konten.Reihenfolge((p!["ids"] as JsonArray)!.Select(n => (string)n!).ToList());
                return KontenInfo();
            case "kontoLeeren":
            {
                string id = (string)p!["id"]!;
                // Only mails with a local file are touched. Each file is deleted, and its row
                // keeps the mail but gets an empty file name. A failed delete is ignored, and the
                // name is still cleared.
                foreach (Dictionary<string, object?> mail in Ablage.Abfrage("SELECT m.id, m.datei FROM mails m JOIN ordner o ON o.id=m.ordner WHERE o.konto=$k AND m.datei<>''", ("$k", id)))
                {
                    try { File.Delete(Path.Combine(Ablage.Ordner, (string)mail["datei"]!)); } catch { }
                    Ablage.Ausfuehren("UPDATE mails SET datei='' WHERE id=$i", ("$i", mail["id"]));
                }
                return true;
            }
            case "speicher":
                return await SpeicherInfo();
            case "antwortVorlage":
                // The mail id and reply kind are required.
                return await AntwortVorlage((long)p!["id"]!, (string)p["art"]!);
            case "weiterleitenEml":
                // Duplicate ids are dropped before forwarding as .eml.
                return await WeiterleitenAlsEml(Ids(p).Distinct().ToList());
            case "senden":
                // The same routine sends or, with true, stores a draft.
                return await MailSenden(p!, false);
            case "entwurfSpeichern":
                return await MailSenden(p!, true);
            case "anhangSpeichern":
            {
                (string name, MimeEntity teil) = await Anhang((long)p!["id"]!, (int)p["nr"]!);
                // The save dialog is suggested the attachment's own name. Cancelling returns
                // false.
                string? ziel = await host.SpeichernUnter(name);
                if (ziel is null)
                    return false;
                try
                {
                    using Stream ausgabe = File.Create(ziel);
                    // The using declaration disposes the stream when the try block ends, before
                    // the existence check below.
                    await AnhangSchreiben(teil, ausgabe);
                }
                catch (UnauthorizedAccessException)
                {
                    throw new InvalidOperationException($"Windows lässt LanviNia nicht in diesen Ordner schreiben: {ziel}. Meist ist das der Überwachte Ordnerzugriff von Windows Defender. LanviNia dort zulassen oder einen anderen Ordner wählen.");
                }
                // The file is checked after writing, because it may be missing even when no
                // exception occurred.
                if (!File.Exists(ziel))
                    throw new InvalidOperationException($"Die Datei ist nach dem Speichern nicht da: {ziel}. Bitte einen anderen Ordner wählen.");
                return ziel;
            }
            case "alleAnhaengeSpeichern":
            {
                long nachricht = (long)p!["id"]!;
                // An empty or missing list returns 0 without opening a folder dialog.
                List<int> teile = (p["nrs"] as JsonArray)?.Select(n => (int)n!).ToList() ?? new List<int>();
                if (teile.Count == 0) return 0;
                string? ordner = await host.OrdnerWaehlen();
                if (ordner is null) return 0;
                int gesichert = 0;
                string erster = "";
                foreach (int nr in teile)
                {
                    (string name, MimeEntity teil) = await Anhang(nachricht, nr);
                    // A blank name becomes "Anhang" before Sicherer adjusts it for use as a file
                    // name.
                    string sicherer = Sicherer(string.IsNullOrWhiteSpace(name) ? "Anhang" : name);
                    string ziel = Path.Combine(ordner, sicherer);
                    int n = 2;
                    // Existing names get a counter before the extension. Example: "bericht.pdf"
                    // becomes "bericht (2).pdf", then "bericht (3).pdf".
                    while (File.Exists(ziel))
                    {
                        ziel = Path.Combine(ordner, Path.GetFileNameWithoutExtension(sicherer) + " (" + n + ")" + Path.GetExtension(sicherer));
                        n++;
                    }
                    // An access denial ends the whole request. Attachments saved before it stay on
                    // disk.
                    try
                    {
                        using Stream ausgabe = File.Create(ziel);
                        await AnhangSchreiben(teil, ausgabe);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        throw new InvalidOperationException($"Windows lässt LanviNia nicht in diesen Ordner schreiben: {ordner}. Meist ist das der Überwachte Ordnerzugriff von Windows Defender. LanviNia dort zulassen oder einen anderen Ordner wählen.");
                    }
                    // erster keeps the first path actually saved. It stays "" when nothing was
                    // saved.
                    if (File.Exists(ziel)) { gesichert++; if (erster == "") erster = ziel; }
                }
                return new { anzahl = gesichert, pfad = erster };
            }
            case "anhangDownload":
            {
                (string name, MimeEntity teil) = await Anhang((long)p!["id"]!, (int)p["nr"]!);
                // LANVINIA_DOWNLOADS overrides the download folder. An empty value is treated as
                // unset.
                string? umgebung = Environment.GetEnvironmentVariable("LANVINIA_DOWNLOADS");
                // A non-empty LANVINIA_DOWNLOADS wins. Otherwise the Downloads folder in the user
                // profile is used.
                string download = umgebung is { Length: > 0 }
                    ? umgebung
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                // The folder is created if needed; it does nothing when the folder already exists.
                Directory.CreateDirectory(download);
                string sicherer = Sicherer(name);
                string ziel = Path.Combine(download, sicherer);
                int n = 2;
                // Same counter naming as when saving all attachments, so no existing download is
                // overwritten.
                while (File.Exists(ziel))
                {
                    ziel = Path.Combine(download, Path.GetFileNameWithoutExtension(sicherer) + " (" + n + ")" + Path.GetExtension(sicherer));
                    n++;
                }
                try
                {
                    using Stream ausgabe = File.Create(ziel);
                    await AnhangSchreiben(teil, ausgabe);
                }
                catch (UnauthorizedAccessException)
                {
                    throw new InvalidOperationException($"Windows lässt LanviNia nicht in den Download-Ordner schreiben: {download}. Rechtsklick auf den Anhang und Speichern unter nehmen.");
                }
                // The path is returned only after the file is confirmed on disk.
                if (!File.Exists(ziel)) throw new InvalidOperationException("Die Datei ist nach dem Speichern nicht da: " + ziel);
                return ziel;
            }
            case "ordnerZeigen":
            {
                string pfad = (string?)p!["pfad"] ?? "";
                // Only an existing file is shown; otherwise the call returns false.
                if (!File.Exists(pfad))
                    return false;
                try
                {
                    // Explorer is started with /select so the file is highlighted. A failure to
                    // start it is swallowed, and true is still returned.
                    Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{pfad}\"") { UseShellExecute = false });
                }
                catch { }
                return true;
            }
            case "anhangOeffnen":
            {
                (string name, MimeEntity teil) = await Anhang((long)p!["id"]!, (int)p["nr"]!);
                // Each opening gets its own random 8-character folder under the temp path, so
                // attachments with equal names do not overwrite each other.
                string ordner = Path.Combine(Path.GetTempPath(), "lanvinia-anhaenge", Guid.NewGuid().ToString("N")[..8]);
                Directory.CreateDirectory(ordner);
                string ziel = Path.Combine(ordner, Sicherer(name));
                // The using block closes the file before host.Oeffnen, so the opening program gets
                // a complete file.
                using (Stream ausgabe = File.Create(ziel))
                    await AnhangSchreiben(teil, ausgabe);
                host.Oeffnen(ziel);
                return true;
            }
            case "anhangMini":
            {
                string? pfad = (string?)p!["pfad"];
                // The cache key is "p:" plus the path for local files, or mail id and part number
                // for attachments. Example: mail 17, part 2 gives "17:2". anhangLoeschen relies on
                // this form.
                string schluessel = pfad is { Length: > 0 } ? "p:" + pfad : (long)p["ausMail"]! + ":" + (int)p["nr"]!;
                // miniCache is locked on every access. The lock is not held during the slow work
                // below, so two requests for the same key may both compute it.
                lock (miniCache)
                    if (miniCache.TryGetValue(schluessel, out object? bildwinzig))
                        return bildwinzig;
                byte[] inhalt;
                if (pfad is { Length: > 0 })
                {
                    // Missing files and files over 40 << 20 bytes (41,943,040) get an empty
                    // result, which is not cached.
                    if (!File.Exists(pfad) || new FileInfo(pfad).Length > 40 << 20)
                        return new { mime = "", daten = "", drehen = 0 };
                    inhalt = await File.ReadAllBytesAsync(pfad);
                }
                else
                {
                    var (_, teil) = await Anhang((long)p["ausMail"]!, (int)p["nr"]!);
                    using MemoryStream ms = new();
                    // Writing the attachment into memory runs on the thread pool.
                    await Task.Run(() => AnhangSchreiben(teil, ms));
                    inhalt = ms.ToArray();
                }
                (byte[]? vorschau, int drehen) = Vorschaubild.Aus(inhalt);
                // With a preview, JPEG data and the rotation are returned. Without one, the raw
                // content goes out as base64 only up to 3,000,000 bytes; larger content yields
                // empty data.
                object ergebnis = vorschau is null
                    ? (inhalt.Length > 3_000_000
                        ? new { mime = "", daten = "", drehen = 0 }
                        : new { mime = "", daten = Convert.ToBase64String(inhalt), drehen = 0 })
                    : new { mime = "image/jpeg", daten = Convert.ToBase64String(vorschau), drehen };
                lock (miniCache)
                {
                    // Once more than 400 entries exist, the whole cache is cleared before the new
                    // one is added.
                    if (miniCache.Count > 400)
                        miniCache.Clear();
                    miniCache[schluessel] = ergebnis;
                }
                return ergebnis;
            }
            case "anhangLoeschen":
            {
                DarfArbeiten();
                long nachricht = (long)p!["id"]!;
                // The mail must still exist, and its account decides which Postfach removes the
                // attachment.
                string konto = Ablage.Wert("SELECT o.konto FROM mails m JOIN ordner o ON o.id=m.ordner WHERE m.id=$i", ("$i", nachricht)) as string
                    ?? throw new InvalidOperationException("Die Mail gibt es nicht mehr.");
                // The folder is read before the removal, so the change notice names the right
                // folder.
                long ordner = (long)Ablage.Wert("SELECT ordner FROM mails WHERE id=$i", ("$i", nachricht))!;
                // Removing an attachment gives the mail a new id, which is returned to the
                // interface.
                long neu = await PostfachVon(konto).AnhangEntfernen(nachricht, (int)p["nr"]!);
                // Cached thumbnails of the old mail are dropped by the prefix id plus colon.
                // Example: id 17 removes "17:0" and "17:3" but not "170:1".
                lock (miniCache)
                    foreach (string alt in miniCache.Keys.Where(k => k.StartsWith(nachricht + ":", StringComparison.Ordinal)).ToList())
                        miniCache.Remove(alt);
                Senden("geaendert", new { konto, ordner });
                return new { id = neu };
            }
            case "anhangVorschau":
            {
                byte[] inhalt;
                string name;
                string? pfad = (string?)p!["pfad"];
                if (pfad is { Length: > 0 })
                {
                    if (!File.Exists(pfad))
                        throw new InvalidOperationException("Die Datei gibt es nicht mehr.");
                    name = Path.GetFileName(pfad);
                    FileInfo info = new(pfad);
                    // Local files over 25 << 20 bytes (26,214,400) are reported as "gross" with
                    // size only, without being read.
                    if (info.Length > 25 << 20)
                        return new { name, groesse = info.Length, art = "gross", mime = "", daten = "" };
                    inhalt = await File.ReadAllBytesAsync(pfad);
                }
                else
                {
                    (name, MimeEntity teil) = await Anhang((long)p["ausMail"]!, (int)p["nr"]!);
                    using MemoryStream ms = new();
                    await AnhangSchreiben(teil, ms);
                    inhalt = ms.ToArray();
                    // Mail attachments are written fully into memory first; the same size limit is
                    // then applied to the result.
                    if (inhalt.Length > 25 << 20)
                        return new { name, groesse = inhalt.Length, art = "gross", mime = "", daten = "" };
                }
                (string typ, string mime) = Path.GetExtension(name).TrimStart('.').ToLowerInvariant() switch
                {
                    "png" => ("bild", "image/png"),
                    "jpg" or "jpeg" => ("bild", "image/jpeg"),
                    "gif" => ("bild", "image/gif"),
                    "bmp" => ("bild", "image/bmp"),
                    "webp" => ("bild", "image/webp"),
                    "svg" => ("bild", "image/svg+xml"),
                    "pdf" => ("pdf", "application/pdf"),
                    "txt" or "md" or "csv" or "log" or "json" or "xml" or "ini" or "ics" or "vcf" => ("text", "text/plain"),
                    _ => ("andere", ""),
                };
                // The type comes from the file extension alone, not the content. Text kinds return
                // at most the first 200,000 bytes decoded as UTF-8.
                if (typ == "text")
                    return new { name, groesse = inhalt.Length, art = typ, mime, daten = Encoding.UTF8.GetString(inhalt, 0, Math.Min(inhalt.Length, 200000)) };
                // Images and PDFs are returned as base64; any other type returns empty data.
                return new { name, groesse = inhalt.Length, art = typ, mime, daten = typ != "andere" ? Convert.ToBase64String(inhalt) : "" };
            }
            case "anhangDateiOeffnen":
            {
                string? pfad = (string?)p!["pfad"];
                // A local path is opened directly, if the file still exists.
                if (pfad is { Length: > 0 })
                {
                    if (!File.Exists(pfad))
                        throw new InvalidOperationException("Die Datei gibt es nicht mehr.");
                    host.Oeffnen(pfad);
                    return true;
                }
                (string name, MimeEntity teil) = await Anhang((long)p["ausMail"]!, (int)p["nr"]!);
                // Mail attachments are written to a fresh temp folder first, as in anhangOeffnen.
                string ordner = Path.Combine(Path.GetTempPath(), "lanvinia-anhaenge", Guid.NewGuid().ToString("N")[..8]);
                Directory.CreateDirectory(ordner);
                string ziel = Path.Combine(ordner, Sicherer(name));
                using (Stream ausgabe = File.Create(ziel))
                    await AnhangSchreiben(teil, ausgabe);
                host.Oeffnen(ziel);
                return true;
            }
            case "dateienWaehlen":
            {
                List<string> dateien = await host.DateienWaehlen(null, null);
                // Each chosen file is returned with full path, file name and size in bytes.
                return dateien.Select(d => new { pfad = d, name = Path.GetFileName(d), groesse = new FileInfo(d).Length }).ToList();
            }
            case "toene":
                // Returns the list of available tones from Toene.
                return Toene();
            case "tonProbe":
                // A missing file name is passed to the host as "".
                host.Ton((string?)p!["datei"] ?? "");
                return true;
            case "handyBenutzerKoppeln":
            {
                // The server defaults to a built-in address and is trimmed.
                string server = ((string?)p!["server"] ?? "https://mail-app.example/").Trim();
                // When sharing is requested, TeilenVorlage.Pruefen runs first. A returned message
                // ends the request with that hint and no code is created.
                if ((bool?)p["teilen"] == true
                        && await TeilenVorlage.Pruefen(server) is string fehler)
                    return new { teilenHinweis = fehler };
                JsonObject code = await Synchronisierung.BenutzerAktion(server, (string?)p["name"] ?? "", (string?)p["kennwort"] ?? "",
                    new JsonObject { ["aktion"] = "geraetecode" });
                // The server must return a device code.
                string geraetecode = (string?)code["code"]
                    ?? throw new InvalidOperationException("Der Server hat keinen Gerätecode geliefert.");
                Uri basis = new(server.EndsWith("/") ? server : server + "/");
                // Hyphens are removed from the code, and it is escaped. Example: "AB-CD" becomes
                // "ABCD". The language is "en" only when en is true.
                string url = new Uri(basis, "install.html?lang=" + ((bool?)p["en"] == true ? "en" : "de") + "&k="
                    + Uri.EscapeDataString(geraetecode.Replace("-", "")) + ((bool?)p["teilen"] == true ? "&teilen=1" : "")).ToString();
                // The expiry is Unix seconds, returned as local time in HH:mm.
                long? bis = (long?)code["ablauf"];
                if (!bis.HasValue)
                    throw new InvalidOperationException("Die Gültigkeit des Gerätecodes fehlt.");
                return new { url, code = geraetecode, bis = DateTimeOffset.FromUnixTimeSeconds(bis.Value).LocalDateTime.ToString("HH:mm"), qr = Qr(url), persoenlich = true, konten = Array.Empty<object>() };
            }
            case "handyKoppeln":
            {
                string server = ((string?)p!["server"] ?? "https://mail-app.example/").Trim();
                if ((bool?)p["teilen"] == true
                        && await TeilenVorlage.Pruefen(server) is string fehler)
                    return new { teilenHinweis = fehler };
                // Pairs with the licence token and all accounts. The result lists, per account,
                // whether pairing worked.
                HandyKopplung.Ergebnis ergebnis = await HandyKopplung.Koppeln(server, (string?)Lizenz.Zustand()["token"] ?? "",
                    Konten.Alle(), Einstellungen, (bool?)p["en"] ?? false);
                // When sharing is requested, "&teilen=1" is appended to the URL returned by
                // Koppeln.
                string url = ergebnis.Url + ((bool?)p["teilen"] == true ? "&teilen=1" : "");
                return new { url, code = ergebnis.Code, bis = ergebnis.Bis.ToString("HH:mm"), qr = Qr(url),
                             konten = ergebnis.Konten.Select(k => new { adresse = k.Adresse, gekoppelt = k.Gekoppelt, hinweis = k.Hinweis }) };
            }
            case "erinnerungTonProbe":
            {
                string ton = (string?)p!["ton"] ?? "";
                // "aus" means silent; any other value is resolved through ErinnerungsTon before
                // playing.
                if (ton != "aus")
                    host.Ton(ErinnerungsTon(ton));
                return true;
            }
            case "tonWaehlen":
            {
                List<string> dateien = await host.DateienWaehlen("Ton wählen", "Töne (*.wav)|*.wav");
                // Returns the first chosen .wav file, or null when nothing was chosen.
                return dateien.Count > 0 ? dateien[0] : null;
            }
            case "explorerMenue":
            {
                // Defaults to on. The setting is stored before the host changes the Explorer menu.
                bool an = (bool?)p!["an"] ?? true;
                Einstellungen.Setzen("explorerMenue", JsonSerializer.SerializeToElement(an));
                host.ExplorerMenue(an);
                return an;
            }
            case "mailStandard":         return host.MailStandard;
            case "mailStandardFestlegen": host.MailStandardFestlegen(); return true;
            case "autostart":
            {
                // The state changes only when "an" is given; the current autostart state is
                // returned either way.
                if (p!["an"] is { } an)
                    host.Autostart((bool)an);
                return host.AutostartAn;
            }
            case "hinweisProbe":
            {
                // Shows a sample new-mail notice with fixed sample data; only the subject can come
                // from the request.
                host.NeueMails(new List<NeueMail> { new NeueMail(0, "", "LanviNia", "LANVEDOR Tools", "info@mail-app.example",
                    (string?)p!["betreff"] ?? "So sieht der Hinweis bei neuer Mail aus") });
                // The configured tone is played unless it is "aus".
                string ton = Einstellungen.Text("ton");
                if (ton != "aus")
                    host.Ton(ton);
                return true;
            }
            case "oeffnen":
            {
                // Only absolute http and https URLs are opened. Anything else is ignored, and true
                // is still returned.
                if (Uri.TryCreate((string?)p!["url"], UriKind.Absolute, out Uri? ziel) && ziel.Scheme is "http" or "https")
                    host.Oeffnen(ziel.ToString());
                return true;
            }
            case "mailguardVerbinden":
                // Opens the sign-in page whose address AnmeldungStarten returns.
                host.Oeffnen(await MailGuard.AnmeldungStarten((string?)p!["adresse"] ?? ""));
                return true;
            case "mailguardStatus":
                return MailGuard.StatusInfo();
            case "mailguardStand":
                return new { status = await MailGuard.AnmeldungStand(), adresse = MailGuard.Adresse };
            case "mailguardTrennen":
                // After disconnecting, every open Postfach is told via GuardTrennen.
                MailGuard.Trennen();
                foreach (Postfach postfach in postfaecher.Values)
                    postfach.GuardTrennen();
                return true;
            case "sperren":
            {
                // The listed entries are sent to MailGuard, and a spam check is started in the
                // background without waiting for it.
                List<string> gesperrt = await MailGuard.Sperren(((p!["eintraege"] as JsonArray) ?? new JsonArray()).Select(n => (string)n!));
                _ = Task.Run(() => SpamCheck());
                return gesperrt;
            }
            case "entsperren":
            {
                // Blank entries are dropped. Without a connection, or with nothing left, an empty
                // list is returned without contacting MailGuard.
                List<string> adressen = ((p!["adressen"] as JsonArray) ?? new JsonArray())
                    .Select(n => (string?)n ?? "").Where(adresse => !string.IsNullOrWhiteSpace(adresse)).ToList();
                if (MailGuard.Adresse is null || adressen.Count == 0)
                    return new List<string>();
                return await MailGuard.Entsperren(adressen);
            }
            case "spamCheck":
                return await SpamCheck();
            case "kontakte":
                return Adressbuch.Alle();
            case "kontakt":
                return Adressbuch.Holen((string)p!["id"]!);
            case "kontaktZurAdresse":
                return Adressbuch.ZurAdresse((string)p!["adresse"]!);
            case "kontaktSpeichern":
            {
                // The contact is deserialised with the shared options. A JSON null throws.
                Kontakt kontakt = JsonSerializer.Deserialize<Kontakt>(p!["kontakt"], Json)
                    ?? throw new InvalidOperationException("Leerer Kontakt.");
                (Kontakt gespeichert, bool zusammen) = Adressbuch.SpeichernNeu(kontakt);
                // A "kontakte" event lets open views reload; zusammen reports whether the contact
                // was merged with an existing one.
                Senden("kontakte", new { });
                return new { gespeichert.Id, zusammen };
            }
            case "kontakteLoeschen":
                Adressbuch.Loeschen(((p!["ids"] as JsonArray) ?? new JsonArray()).Select(n => (string)n!));
                Senden("kontakte", new { });
                return true;
            case "avatarKarte":
                return Adressbuch.AvatarKarte();
            case "kontaktAdressen":
                return Adressbuch.Adressen();
            case "kontakteImport":
            {
                // Any earlier preview is discarded first, so a cancelled dialog leaves nothing to
                // apply.
                kontaktImport = null;
                List<string> dateien = await host.DateienWaehlen("Adressbuch importieren", "Adressbücher (*.vcf;*.csv;*.ldif;*.ldi;*.txt)|*.vcf;*.vcard;*.csv;*.ldif;*.ldi;*.txt|Alle Dateien|*.*");
                if (dateien.Count == 0)
                    return null;
                List<Kontakt> kontakte = new();
                List<string> formate = new();
                foreach (string datei in dateien)
                {
                    // Each file is read separately; its detected format is collected for the
                    // summary.
                    Adressbuch.ImportDatei gelesen = Adressbuch.ImportLesen(datei);
                    kontakte.AddRange(gelesen.Kontakte);
                    formate.Add(gelesen.Format);
                }
                // Duplicates and conflicts are judged over all files together.
                Adressbuch.ImportStand pruefung = Adressbuch.ImportPruefen(kontakte);
                string token = Guid.NewGuid().ToString("N");
                string format = string.Join(", ", formate.Distinct());
                // The preview is kept with a random token and an expiry 15 minutes ahead in UTC.
                kontaktImport = (kontakte, format, token, DateTime.UtcNow.AddMinutes(15));
                return new { token, format, pruefung.Neu, pruefung.Doppelt, pruefung.Konflikte, pruefung.Gelesen };
            }
            case "vcfOeffnen":
            {
                List<string> dateien = await host.DateienWaehlen("Visitenkarte öffnen", "Visitenkarten (*.vcf;*.vcard)|*.vcf;*.vcard");
                if (dateien.Count == 0)
                    return null;
                // Hands the chosen card files to VcfDateienOeffnen; cancelling the dialog returns
                // null.
                return VcfDateienOeffnen(dateien);
            }
            case "kontakteImportVerwerfen":
                kontaktImport = null;
                return true;
            case "kontakteImportUebernehmen":
            {
                // Applying requires the stored preview, the same token and an unexpired preview;
                // otherwise the user must import again.
                if (kontaktImport is not { } vorschau)
                    throw new InvalidOperationException("Bitte den Kontaktimport erneut öffnen.");
                if (DateTime.UtcNow > vorschau.Bis || (string?)p!["token"] != vorschau.Token)
                    throw new InvalidOperationException("Die Importvorschau ist abgelaufen. Bitte erneut öffnen.");
                string? modus = (string?)p["modus"];
                // The duplicate mode must be "zusammen" (merge) or "ueberspringen" (skip).
                if (modus is not ("zusammen" or "ueberspringen"))
                    throw new InvalidOperationException("Bitte die Behandlung doppelter Kontakte auswählen.");
                Adressbuch.ImportStand stand = Adressbuch.ImportUebernehmen(vorschau.Kontakte, modus == "zusammen");
                kontaktImport = null;
                Senden("kontakte", new { });
                // ergaenzt is duplicates minus skipped. Example: 10 duplicates with 4 skipped
                // gives 6 merged.
                return new { neu = stand.Neu, ergaenzt = stand.Doppelt - stand.Uebersprungen, uebersprungen = stand.Uebersprungen,
                             konflikte = stand.Konflikte, format = vorschau.Format };
            }
            case "kontakteExport":
            {
                // Without an id list, every contact is exported.
                HashSet<string>? ids = (p!["ids"] as JsonArray)?.Select(n => (string)n!).ToHashSet();
                List<Kontakt> kontakte = Adressbuch.Alle().Where(k => ids is null || ids.Contains(k.Id)).ToList();
                // A single contact suggests its own name as the file name; several suggest one
                // shared name.
                string? ziel = await host.SpeichernUnter(kontakte.Count == 1 ? Sicherer(kontakte[0].Name) + ".vcf" : "LanviNia-Adressbuch.vcf");
                if (ziel is null)
                    return null;
                // Written as UTF-8 without a byte order mark.
                await File.WriteAllTextAsync(ziel, Adressbuch.AlsVCard(kontakte), new UTF8Encoding(false));
                return new { anzahl = kontakte.Count, datei = ziel };
            }
            case "lizenz":
                return LizenzInfo();
            case "lizenzAktivieren":
            {
                (bool gueltig, string meldung) = await Lizenz.Aktivieren((string?)p!["token"] ?? "");
                // A rejected activation throws with the message from Lizenz.
                if (!gueltig)
                    throw new InvalidOperationException(meldung);
                // After a valid activation, every account's Postfach is restarted with
                // WartenStarten.
                foreach (Konto konto in Konten.Alle())
                    PostfachVon(konto.Id).WartenStarten();
                return LizenzInfo();
            }
            case "lizenzEntfernen":
                // Removes the stored token and returns the updated licence state.
                Lizenz.TokenEntfernen();
                return LizenzInfo();
            case "updateSuchen":
                // Fetches the newest version first, so UpdateInfo reports it.
                await Lizenz.VersionHolen();
                return UpdateInfo();
            case "kalender":
                // Returns calendars, accesses without passwords, the sync interval and the
                // MailGuard address.
                return new { kalender = Kalender.Alle(),
                             zugaenge = Kalender.Zugaenge().Select(z => new { id = z.Id, art = z.Art, adresse = z.Adresse, benutzer = z.Benutzer, fehler = z.Fehler }),
                             takt = KalenderTakt(), mailguard = MailGuard.Adresse };
            case "termine":
                return Kalender.Liste((string)p!["von"]!, (string)p["bis"]!);
            case "termin":
                return Kalender.Termin((string)p!["id"]!);
            case "terminErinnerung":
                return Kalender.EigeneErinnerung((string)p!["id"]!);
            case "terminErinnerungSpeichern":
                // The own reminder is saved, and reminders are re-checked before returning.
                Kalender.EigeneErinnerungSpeichern((string)p!["id"]!, p["melden"] as JsonObject);
                await ErinnerungenPruefen();
                return true;
            case "terminSpeichern":
            {
                string id = await Kalender.TerminSpeichern(p!);
                // After saving an appointment, the reminder check runs without being awaited.
                _ = ErinnerungenPruefen();
                return id;
            }
            case "terminLoeschen":
                // nurDieses defaults to false. vorkommen names the occurrence when only one is
                // deleted.
                await Kalender.TerminLoeschen((string)p!["id"]!, (bool?)p["nurDieses"] ?? false, (string?)p["vorkommen"]);
                _ = ErinnerungenPruefen();
                return true;
            case "kalenderEinstellen":
                return Kalender.Einstellen((string)p!["id"]!, p);
            case "kalenderNeu":
                // A new local calendar gets a default colour when none is given.
                return Kalender.NeuerLokaler((string?)p!["name"] ?? "", (string?)p["farbe"] ?? "#2f7de1");
            case "kalenderEntfernen":
                Kalender.Entfernen((string)p!["id"]!);
                return true;
            case "kalenderVerbinden":
            {
                // The access type defaults to "caldav". An existing id is passed to
                // Kalender.Verbinden, otherwise null.
                KalenderZugang zugang = await Kalender.Verbinden((string?)p!["art"] ?? "caldav",
                    (string?)p["adresse"] ?? "", (string?)p["benutzer"] ?? "", (string?)p["kennwort"] ?? "", (string?)p["id"]);
                // Calendar sync starts without being awaited; the access id is returned at once.
                _ = KalenderAbgleichen();
                return zugang.Id;
            }
            case "kalenderVomMailGuard":
            {
                (string adresse, string benutzer, string kennwort) = MailGuard.Zugang();
                // Uses MailGuard's credentials to add a "nextcloud" calendar access.
                KalenderZugang zugang = await Kalender.Verbinden("nextcloud", adresse, benutzer, kennwort, null);
                _ = KalenderAbgleichen();
                return zugang.Id;
            }
            case "kalenderAnmelden":
            {
                string adresse = await Kalender.AnmeldungStarten((string?)p!["adresse"]!);
                // Opens the sign-in page in the browser; the result is picked up later by
                // kalenderAnmeldeStand.
                host.Oeffnen(adresse);
                return true;
            }
            case "kalenderAnmeldeStand":
            {
                // When sign-in has finished, a sync is started and the new access id returned;
                // otherwise null.
                KalenderZugang? zugang = await Kalender.AnmeldungStand();
                if (zugang is not null)
                    _ = KalenderAbgleichen();
                return zugang?.Id;
            }
            case "kalenderZugangEntfernen":
                Kalender.ZugangEntfernen((string)p!["id"]!);
                return true;
            case "kalenderAbo":
                // Subscribes to the calendar URL; the colour has its own default.
                return await Kalender.AboAnlegen((string?)p!["url"]!, (string?)p["name"] ?? "", (string?)p["farbe"] ?? "#d07a2b");
            case "kalenderAbgleichen":
                await KalenderAbgleichen();
                return Kalender.Alle();
            case "kalenderImport":
            {
                // The target calendar defaults to "lokal". Counts from all chosen files are
                // summed.
                List<string> dateien = await host.DateienWaehlen("Kalenderdatei wählen", "Kalender (*.ics)|*.ics");
                if (dateien.Count == 0)
                    return null;
                int importiert = 0;
                foreach (string datei in dateien)
                    importiert += await Kalender.Importieren((string?)p!["kalender"] ?? "lokal", await File.ReadAllTextAsync(datei));
                return importiert;
            }
            case "erinnerungen":
            {
                // A null check result gives an empty list.
                var stand = await ErinnerungenPruefen();
                return stand?.Offen.Select(e => new { ids = e.Schluessel, id = e.TerminId, quelle = e.Kalender, farbe = e.Farbe,
                    titel = e.Titel, ort = e.Ort, beginn = e.Beginn, ende = e.Ende, ganztags = e.Ganztag }) ?? Enumerable.Empty<object>();
            }
            case "erinnerungBeenden":
                // Missing keys become an empty list.
                await ErinnerungBeenden(((p!["schluessel"] as JsonArray) ?? new JsonArray()).Select(n => (string)n!));
                return true;
            case "erinnerungSpaeter":
                // Postpones by 5 minutes unless another number is given.
                await ErinnerungSpaeter(((p!["schluessel"] as JsonArray) ?? new JsonArray()).Select(n => (string)n!), (int?)p["minuten"] ?? 5);
                return true;
            case "erinnerungProbe":
            {
                // The sample starts 15 minutes from now and lasts one hour.
                DateTime jetzt = Jetzt();
                var beispiel = new Erinnerung(new List<string> { "probe" }, "probe", "LanviNia", "#2f7de1",
                    (string?)p!["titel"] ?? "So sieht die Erinnerung aus", "Beispielort", "",
                    jetzt.AddMinutes(15), jetzt.AddMinutes(75), false, jetzt);
                // "hinweis" shows a notification, "ton" plays only the sound, and any other kind
                // opens the reminder window.
                if ((string?)p["art"] == "hinweis")
                    host.KalenderHinweis(new[] { beispiel });
                else if ((string?)p["art"] != "ton")
                    host.Erinnerungen(new[] { beispiel }, true);
                string ton = (string?)p["ton"] ?? "";
                if (ton != "aus")
                    host.Ton(ErinnerungsTon(ton));
                return true;
            }
            case "updateHolen":
            {
                (bool ok, string meldung, string datei) = await Update.Holen((von, gesamt) => Senden("update.fortschritt", new { von, gesamt }));
                if (!ok)
                    throw new InvalidOperationException(meldung);
                // The downloaded file is kept for updateStarten.
                updateDatei = datei;
                return true;
            }
            case "updateStarten":
            {
                (bool gestartet, string meldung) = Update.Starten(updateDatei ?? "");
                if (!gestartet)
                    throw new InvalidOperationException(meldung);
                // Only after a successful start is the interface told to close.
                Senden("beenden", new { });
                return true;
            }
            default:
                // Unknown names are reported with the name itself.
                throw new InvalidOperationException("Unbekannter Aufruf: " + art);
        }
    }
}
