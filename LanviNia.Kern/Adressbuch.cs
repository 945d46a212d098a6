/*
 * Keeps contacts as JSON rows in the kontakte table, reads import files in vCard, LDIF or CSV
 * form, and writes vCard 3.0 exports. All three parsers turn a file into (field, kind, value)
 * triples, and Karte maps these onto a Kontakt by matching patterns against the field name.
 * Duplicates are found the same way everywhere: Treffer treats two contacts as the same as soon as
 * they share one exact e-mail address. Every write goes through Schreiben, which stamps the change
 * time and replaces the whole row.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanviNia.Kern;

/// <summary>Die Kontakte in mail.db, mit Import und Export.</summary>
public sealed class Adressbuch
{
    private readonly Ablage ablage;
    public Adressbuch(Ablage ablage) { this.ablage = ablage; }

    /// <summary>
    /// Loads and deserializes every row, then sorts by name, ignoring case under the current
    /// culture. Address lookups, saves and imports all start from this full list.
    /// </summary>
    public List<Kontakt> Alle() => ablage.Abfrage("SELECT json FROM kontakte").Select(z => Lesen((string)z["json"]!))
        .OrderBy(k => k.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    /// <summary>
    /// Returns null when no row has this id, because only a string result is deserialized.
    /// </summary>
    public Kontakt? Holen(string id) => ablage.Wert("SELECT json FROM kontakte WHERE id = $id", ("$id", id)) is string j ? Lesen(j) : null;
    /// <summary>
    /// Builds a throwaway contact that holds only the trimmed, lower-cased address, so Treffer can
    /// match it. A stored address must equal this normalized form exactly to be found.
    /// </summary>
    public Kontakt? ZurAdresse(string adresse) => Treffer(Alle(), new Kontakt { Emails = { new() { Adresse = adresse.Trim().ToLowerInvariant() } } });

    /// <summary>
    /// Returns the contact that was written and whether the new data was merged into an already
    /// stored contact instead.
    /// </summary>
    public (Kontakt, bool zusammen) SpeichernNeu(Kontakt kontakt)
    {
        // Bereinigen runs before the Leer check, so the check sees the cleaned values.
        kontakt.Bereinigen();
        if (kontakt.Leer) throw new InvalidOperationException("Bitte einen Namen, eine E-Mail-Adresse oder eine Telefonnummer eintragen.");
        // Ein neuer Kontakt mit der Adresse eines gespeicherten ergänzt diesen, statt ihn zu verdoppeln.
        Kontakt? alt = kontakt.Id == "" ? Treffer(Alle(), kontakt) : null;
        // The stored contact takes over the new data and keeps its own id. The passed object is
        // then not written.
        if (alt != null) alt.Uebernehmen(kontakt);
        else if (kontakt.Id == "") kontakt.Id = Guid.NewGuid().ToString("N");
        Schreiben(alt ?? kontakt);
        return (alt ?? kontakt, alt != null);
    }

    public void Loeschen(IEnumerable<string> ids)
    {
        // One DELETE per id. An id that matches no row simply deletes nothing.
        foreach (var id in ids) ablage.Ausfuehren("DELETE FROM kontakte WHERE id = $id", ("$id", id));
    }

    /// <summary>
    /// Maps every address of every contact that has a picture to that picture. When two contacts
    /// share an address, the later one in name order wins, because each assignment overwrites the
    /// previous one.
    /// </summary>
    public Dictionary<string, string> AvatarKarte()
    {
        var karte = new Dictionary<string, string>();
        foreach (var k in Alle().Where(k => k.Avatar != null))
            foreach (var e in k.Emails) karte[e.Adresse] = k.Avatar!;
        return karte;
    }

    // Ein Name, der nur die Adresse selbst ist, bleibt leer.
    public object Adressen() => Alle().SelectMany(k => k.Emails.Select(e => new { Name = k.Emails.Any(x => x.Adresse == k.Name) ? "" : k.Name, e.Adresse })).ToList();

    /// <summary>
    /// Reads the whole file, decodes it, picks the format and returns the parsed contacts with
    /// their format name. Nothing is stored yet.
    /// </summary>
    public ImportDatei ImportLesen(string datei)
    {
        byte[] b = File.ReadAllBytes(datei);
        // Decoding is strict UTF-8, which throws on invalid bytes, with a leading byte-order mark
        // removed. If that fails, the bytes are decoded as code page 1252.
        string text;
        // Was kein gültiges UTF-8 ist, kommt meist aus Windows-Programmen (Outlook-CSV).
        try { text = new UTF8Encoding(false, true).GetString(b).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { text = Encoding.GetEncoding(1252).GetString(b); }
        (IEnumerable<Kontakt> kontakte, string format) = Regex.IsMatch(text, @"^\s*BEGIN:VCARD", RegexOptions.IgnoreCase) ? (VCards(text), "vCard")
            : Regex.IsMatch(text, @"^dn::?", RegexOptions.Multiline | RegexOptions.IgnoreCase) ? (Ldif(text), "LDIF") : (Csv(text), "CSV");
        // The format tests run in order: text starting with BEGIN:VCARD is vCard; otherwise any
        // line starting with dn: or dn:: makes it LDIF; everything else is CSV. Empty contacts are
        // dropped here, so previews and counts never see them.
        return new(kontakte.Where(k => !k.Leer).ToList(), format);
    }

    /// <summary>
    /// A dry run: it counts new entries, duplicates and conflicts but writes nothing.
    /// </summary>
    public ImportStand ImportPruefen(List<Kontakt> kontakte) => Import(kontakte, null);
    /// <summary>
    /// Writes new contacts. When zusammen is true, duplicates are merged into the stored contact;
    /// when false, they are left alone and reported as skipped.
    /// </summary>
    public ImportStand ImportUebernehmen(List<Kontakt> kontakte, bool zusammen) => Import(kontakte, zusammen);

    /// Prüfen (zusammen null) zählt wie Übernehmen: auch ein zweiter Eintrag derselben Adresse in der Datei ist doppelt.
    private ImportStand Import(List<Kontakt> kontakte, bool? zusammen)
    {
        // alle starts as the stored contacts and grows with each new file entry. A later entry
        // with the same address therefore counts as a duplicate of an earlier one, even in a dry
        // run.
        List<Kontakt> alle = Alle();
        int neu = 0, doppelt = 0, konflikte = 0;
        // Kopien, damit die Vorschau unverändert bleibt.
        foreach (var k in kontakte.Select(k => Lesen(JsonSerializer.Serialize(k, Dienst.Json))))
        {
            // No stored or earlier contact shares an address, so the entry is new. It gets a fresh
            // id even in a dry run; there it only lives in the local list.
            if (Treffer(alle, k) is not { } alt)
            {
                neu++; k.Id = Guid.NewGuid().ToString("N"); alle.Add(k);
                if (zusammen != null) Schreiben(k);
                continue;
            }
            doppelt++;
            // Ein Konflikt: ein Feld, das beide verschieden ausgefüllt haben; Ergaenzen behält dort das Gespeicherte.
            string[] F(Kontakt x) => new[] { x.Vorname, x.Nachname, x.Anzeige, x.Firma, x.Position, x.Geburtstag, x.Webseite, x.Notiz };
            // Compares the eight text fields pairwise. For example, stored Firma "A" against
            // imported "B" is a conflict, but stored "" against imported "B" is not. One differing
            // field counts the whole contact once.
            if (F(alt).Zip(F(k), (a, n) => a != "" && n != "" && a != n).Contains(true)) konflikte++;
            // Merges only when asked, and writes the stored contact back with its new change time.
            if (zusammen == true) { alt.Ergaenzen(k); Schreiben(alt); }
        }
        // Gelesen is the number of entries passed in. Uebersprungen equals Doppelt only when
        // duplicates were declined, and is 0 for a dry run or a merge.
        return new(neu, doppelt, konflikte, kontakte.Count, zusammen == false ? doppelt : 0);
    }

    /// vCard 3.0 (RFC 2426), Zeilen nach 75 Zeichen gefaltet.
    public string AlsVCard(List<Kontakt> kontakte)
    {
        var sb = new StringBuilder();
        // Escapes backslash, comma and semicolon with a backslash, drops CR, and turns LF into the
        // two characters \n, as vCard text values need.
        string E(string s) => Regex.Replace(s, @"[\\,;]", @"\$0").Replace("\r", "").Replace("\n", @"\n");
        // Unknown or empty kinds become OTHER.
        string T(string art) => art switch { "arbeit" => "WORK", "mobil" => "CELL", "privat" => "HOME", _ => "OTHER" };
        // Writes nothing for an empty value. Otherwise it folds the line by inserting CRLF and a
        // space after every 75 characters that are followed by more text. A 160-character line
        // becomes 75, 75 and 10 characters, with two continuation lines that start with a space.
        void Z(string name, string wert) { if (wert != "") sb.Append(Regex.Replace(name + ":" + wert, ".{75}(?=.)", "$0\r\n ") + "\r\n"); }
        foreach (var k in kontakte)
        {
            // BEGIN, VERSION and N are always written, since N holds at least its separators. N is
            // family;given followed by three empty parts.
            Z("BEGIN", "VCARD"); Z("VERSION", "3.0"); Z("FN", E(k.Name)); Z("N", E(k.Nachname) + ";" + E(k.Vorname) + ";;;");
            Z("ORG", E(k.Firma)); Z("TITLE", E(k.Position));
            foreach (var e in k.Emails) Z("EMAIL;TYPE=" + T(e.Art), E(e.Adresse));
            foreach (var t in k.Telefone) Z("TEL;TYPE=" + T(t.Art), E(t.Nummer));
            // The ADR slots are post box, extended, street, locality, region, postal code and
            // country, so the first two and the region stay empty.
            foreach (var a in k.Adressen) Z("ADR;TYPE=" + T(a.Art), ";;" + E(a.Strasse) + ";" + E(a.Ort) + ";;" + E(a.Plz) + ";" + E(a.Land));
            // Each group name is escaped before joining with commas, so a comma inside a name
            // stays escaped and does not split it.
            Z("BDAY", E(k.Geburtstag)); Z("URL", E(k.Webseite)); Z("NOTE", E(k.Notiz)); Z("CATEGORIES", string.Join(",", k.Gruppen.Select(E)));
            // Avatar is a data URL. Its image subtype, upper-cased, becomes TYPE, and everything
            // after the first comma is written as the base64 payload.
            if (k.Avatar is { } bild) Z("PHOTO;ENCODING=b;TYPE=" + Regex.Match(bild, @"image/(\w+)").Groups[1].Value.ToUpperInvariant(), bild.Substring(bild.IndexOf(',') + 1));
            Z("UID", k.Id); Z("END", "VCARD");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Deserializes with the shared Dienst.Json options. The result is taken as non-null.
    /// </summary>
    private static Kontakt Lesen(string json) => JsonSerializer.Deserialize<Kontakt>(json, Dienst.Json)!;
    /// <summary>
    /// Returns the first contact in alle that shares any exact address with k, so list order
    /// decides between several matches. A contact without addresses never matches.
    /// </summary>
    private static Kontakt? Treffer(List<Kontakt> alle, Kontakt k) => alle.FirstOrDefault(a => a.Emails.Any(e => k.Emails.Any(n => n.Adresse == e.Adresse)));

    private void Schreiben(Kontakt k)
    {
        // The change time in Unix milliseconds is set before serializing, so the stored JSON
        // carries it. INSERT OR REPLACE overwrites the whole row of an existing id.
        k.Geaendert = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        ablage.Ausfuehren("INSERT OR REPLACE INTO kontakte (id, json) VALUES ($id, $json)", ("$id", k.Id), ("$json", JsonSerializer.Serialize(k, Dienst.Json)));
    }

    /// vCard 2.1/3.0/4.0: gefaltete Zeilen, QUOTED-PRINTABLE mit weichen Umbrüchen, maskierte und zusammengesetzte Werte.
    private static IEnumerable<Kontakt> VCards(string text)
    {
        // Unfolds lines by deleting every line break that is followed by a space or tab, then
        // removes CR and splits on LF.
        string[] zeilen = Regex.Replace(text, @"\r?\n[ \t]", "").Replace("\r", "").Split('\n');
        // Collects (property, kind, value) triples of the current card. BEGIN clears the list, and
        // END hands it to Karte, so a card is produced only at its END line.
        var felder = new List<(string, string, string)>();
        for (int i = 0; i < zeilen.Length; i++)
        {
            // The groups are: an optional group prefix such as item1., which is dropped; the
            // property name; the parameter list, where quoted values may contain ; and :; and the
            // value after the first colon outside quotes.
            var m = Regex.Match(zeilen[i], @"^(?:[\w-]+\.)?([\w-]+)((?:;(?:""[^""]*""|[^:;""])*)*):(.*)$");
            if (!m.Success) continue;
            string name = m.Groups[1].Value.ToUpperInvariant(), para = m.Groups[2].Value, roh = m.Groups[3].Value;
            if (name == "BEGIN") { felder.Clear(); continue; }
            if (name == "END") { yield return Karte(felder); continue; }
            // For quoted-printable, a trailing = joins the next raw line. Each =XX pair then
            // becomes one byte, and the bytes are decoded in the CHARSET parameter or UTF-8. For
            // example, M=C3=BCller decodes to Müller.
            if (para.ToUpperInvariant().Contains("QUOTED-PRINTABLE"))
            {
                while (roh.EndsWith("=") && i + 1 < zeilen.Length) roh = roh.Remove(roh.Length - 1) + zeilen[++i];
                var bytes = new List<byte>();
                for (int j = 0; j < roh.Length; j++)
                    if (roh[j] == '=' && j + 2 < roh.Length) { bytes.Add(Convert.ToByte(roh.Substring(j + 1, 2), 16)); j += 2; }
                    else bytes.Add((byte)roh[j]);
                var cs = Regex.Match(para, @"CHARSET=([^;]+)", RegexOptions.IgnoreCase).Groups[1].Value;
                roh = Encoding.GetEncoding(cs == "" ? "UTF-8" : cs).GetString(bytes.ToArray());
            }
            // Die Art steht in TYPE= oder (2.1) als bloßes Wort.
            string typ = string.Join(",", para.Split(';').Select(p => p.StartsWith("TYPE=", StringComparison.OrdinalIgnoreCase) ? p.Substring(5) : p.Contains('=') ? "" : p));
            // Splits on semicolons not preceded by a backslash, then unescapes: \n or \N becomes a
            // newline and any other escaped character stands for itself. For example, Berg;Anna\,
            // M. gives t = [Berg, Anna, M.].
            string[] t = Regex.Split(roh, @"(?<!\\);").Select(s => Regex.Replace(s, @"\\(.)", x => x.Groups[1].Value is "n" or "N" ? "\n" : x.Groups[1].Value)).ToArray();
            // v rejoins the parts with plain semicolons for properties that have a single value.
            string v = string.Join(";", t);
            // Returns part n, or "" when the value has fewer parts.
            string T(int n) => n < t.Length ? t[n] : "";
            // N part 0 is family and part 1 is given. ADR parts 2, 3, 5 and 6 are street, city,
            // postal code and country; the region is ignored. TEL loses a tel: prefix. PHOTO
            // becomes a data URL, with jpeg assumed unless the kind names png, gif or webp. X-
            // properties are dropped. The English field names here are picked to hit Karte's
            // patterns.
            if (name == "N") felder.AddRange(new[] { ("family", "", T(0)), ("given", "", T(1)) });
            else if (name == "ADR") felder.AddRange(new[] { ("street", typ, T(2)), ("city", typ, T(3)), ("zip", typ, T(5)), ("country", typ, T(6)) });
            else if (name == "ORG") felder.Add(("org", "", T(0)));
            else if (name == "TEL") felder.Add(("tel", typ, Regex.Replace(v, "^tel:", "")));
            else if (name == "PHOTO") felder.Add(("photo", "", v.StartsWith("data:") ? v
                : "data:image/" + (Regex.Match(typ.ToLowerInvariant(), "png|gif|webp").Value is var b && b != "" ? b : "jpeg") + ";base64," + v));
            else if (!name.StartsWith("X-")) felder.Add((name, typ, v));
        }
    }

    /// CSV mit Kopfzeile (RFC 4180), getrennt durch Komma, Semikolon oder Tab, was die Kopfzeile am meisten hat.
    private static IEnumerable<Kontakt> Csv(string text)
    {
        // Only the first line decides the separator. On a tie, comma beats semicolon and semicolon
        // beats tab, because OrderByDescending keeps the original order of equal keys.
        string kopf = text.Split('\n')[0];
        char trenner = new[] { ',', ';', '\t' }.OrderByDescending(c => kopf.Count(x => x == c)).First();
        var zeilen = new List<List<string>>();
        // z is the current row, f the current field and q whether the parser is inside quotes.
        var z = new List<string>(); var f = new StringBuilder(); bool q = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Inside quotes everything belongs to the field, including separators and line breaks.
            // A doubled quote adds one quote and skips the second; a single quote closes. Outside
            // quotes, a separator ends the field, LF also ends the row, and CR is ignored.
            if (q) { if (c != '"') f.Append(c); else if (i + 1 < text.Length && text[i + 1] == '"') { f.Append(c); i++; } else q = false; }
            else if (c == '"') q = true;
            else if (c == trenner || c == '\n') { z.Add(f.ToString()); f.Clear(); if (c == '\n') { zeilen.Add(z); z = new(); } }
            else if (c != '\r') f.Append(c);
        }
        // The last field and row are added even when the text has no final newline. A trailing
        // newline leaves one row with a single empty field, which yields no fields in Karte.
        z.Add(f.ToString()); zeilen.Add(z);
        // Skips the header row and pairs each cell with its heading, which serves as both field
        // and kind. Zip stops at the shorter of the two, so extra cells are ignored.
        return zeilen.Skip(1).Select(r => Karte(r.Zip(zeilen[0], (v, h) => (h, h, v))));
    }

    /// LDIF (RFC 2849): Sätze durch Leerzeilen getrennt, gefaltete Zeilen, base64-Werte nach „::“.
    private static IEnumerable<Kontakt> Ldif(string text) =>
        Regex.Split(Regex.Replace(text.Replace("\r", ""), @"\n ", ""), @"\n\s*\n").Select(satz => Karte(satz.Split('\n')
            .Select(z => Regex.Match(z, @"^([\w;-]+)(::?)\s*(.*)$")).Where(m => m.Success).Select(m => (m.Groups[1].Value, m.Groups[1].Value,
                m.Groups[2].Value == "::" ? Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[3].Value)) : m.Groups[3].Value))));

    /// Ordnet Felder (Spaltenkopf, Attribut oder vCard-Eigenschaft; Art, bei CSV und LDIF der Kopf selbst; Wert) dem Kontakt zu, in dieser Reihenfolge.
    private static Kontakt Karte(IEnumerable<(string feld, string art, string wert)> felder)
    {
        var k = new Kontakt();
        // Blank values are skipped before matching, so an empty column can neither add nor
        // overwrite anything.
        foreach (var (feld, art, v) in felder.Where(x => x.wert.Trim() != ""))
        {
            string f = feld.ToLowerInvariant();
            // art2 is cleared when the kind is the heading itself and Kontakt.Art(art, true) finds
            // no kind in it, i.e. reports "sonst".
            bool F(string muster) => Regex.IsMatch(f, muster);
            // Ein Kopf wie „E-Mail-Adresse“ nennt keine Art: privat statt sonst.
            string art2 = art == feld && Kontakt.Art(art, true) == "sonst" ? "" : art;
            // Felder derselben Art (privat, arbeit) bilden eine Anschrift.
            Kontakt.Anschrift A()
            {
                // Returns the one address of this kind, creating it on first use. The kind comes
                // from the raw art, not art2.
                var a = k.Adressen.FirstOrDefault(x => x.Art == Kontakt.Art(art));
                if (a == null) k.Adressen.Add(a = new() { Art = Kontakt.Art(art) });
                return a;
            }
            // The first matching pattern wins, so order matters. Type, label and mail display-name
            // columns are ignored before "mail" can catch them; "E-mail Display Name" is skipped,
            // while "E-mail Address" becomes an address. Several street columns are joined with ",
            // ". A birthday keeps only its date part before any T, is tried in four layouts and
            // stored as yyyy-MM-dd. A year-less value starting with -- stays as it is, and
            // anything else becomes "".
            if (F("type|label|display.+mail|mail.+display")) { }
            else if (F("mail")) k.Emails.Add(new() { Adresse = v, Art = art2 });
            else if (F("phone|tel|mobil|handy|fax|pager")) k.Telefone.Add(new() { Nummer = v, Art = art2 });
            else if (F(@"city|\bort\b|stadt|locality|^l$")) A().Ort = v;
            else if (F("zip|postal ?code|plz|postleitzahl")) A().Plz = v;
            else if (F(@"country|(?<!bundes)land\b|^c$")) A().Land = v;
            else if (F("street|stra(ss|ß)e|adres|address( 2)?$")) { var a = A(); a.Strasse = a.Strasse == "" ? v : a.Strasse + ", " + v; }
            else if (F("first|given|vorname")) k.Vorname = v;
            else if (F("last|family|surname|nachname|^sn$")) k.Nachname = v;
            else if (F("^(fn|cn|name|display ?name|anzeigename|full ?name)$")) k.Anzeige = v;
            else if (F("job|position|beruf|title$")) k.Position = v;
            else if (F("company|organi[sz]ation|firma|unternehmen|^org$|^o$")) k.Firma = v;
            else if (F("birthday|geburtstag|^bday$"))
                k.Geburtstag = DateTime.TryParseExact(Regex.Replace(v, "T.*", ""), new[] { "yyyy-MM-dd", "yyyyMMdd", "d.M.yyyy", "M/d/yyyy" }, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var d) ? d.ToString("yyyy-MM-dd") : v.StartsWith("--") ? v : "";
            else if (F("web|url|homepage")) k.Webseite = v;
            else if (F("note|notiz|bemerkung|description")) k.Notiz = v;
            else if (F("categor|kategorie|group|gruppe")) k.Gruppen.AddRange(Regex.Split(v, "[,;]|:::"));
            else if (F("photo|foto|avatar")) k.Avatar = v;
        }
        // Bereinigen runs before the display-name decision, so Name is computed from the cleaned
        // parts.
        k.Bereinigen();
        // Der volle Name (FN, cn) wird nur Anzeigename, wo er vom Namen aus den Teilen abweicht.
        string anzeige = k.Anzeige; k.Anzeige = "";
        // Anzeige is cleared first so that Name is computed without it. The full name is kept only
        // if it differs from the name the other fields already give.
        if (k.Name != anzeige) k.Anzeige = anzeige;
        return k;
    }

    public sealed record ImportDatei(List<Kontakt> Kontakte, string Format);
    /// <summary>
    /// Counts from Import: new entries, duplicates, duplicates with conflicting fields, entries
    /// passed in, and duplicates skipped.
    /// </summary>
    public sealed record ImportStand(int Neu, int Doppelt, int Konflikte, int Gelesen, int Uebersprungen);
}
