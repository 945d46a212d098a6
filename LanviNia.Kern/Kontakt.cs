using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace LanviNia.Kern;

/// Ein Kontakt aus dem Adressbuch — die persönliche Visitenkarte: Namen, Emails, Telefone,
/// Adressen, Bild. <c>Id</c> ist der beständige Schlüssel.
public sealed class Kontakt
{
    public string Id { get; set; } = "";
    public string Vorname { get; set; } = "";
    public string Nachname { get; set; } = "";
    /// Anzeigename, wie man ihn nannte („Mama”). Ist er gesetzt, trägt er den Kopf allein.
    public string Anzeige { get; set; } = "";
    public string Firma { get; set; } = "";
    public string Position { get; set; } = "";
    public List<Eintrag> Emails { get; set; } = new();
    public List<Telefon> Telefone { get; set; } = new();
    public List<Anschrift> Adressen { get; set; } = new();
    public string Geburtstag { get; set; } = "";
    public string Webseite { get; set; } = "";
    public string Notiz { get; set; } = "";
    /// Avatar als data-URI — oder null.
    public string? Avatar { get; set; }
    public List<string> Gruppen { get; set; } = new();
    /// Wann zuletzt bearbeitet/angelegt.
    public long Geaendert { get; set; }

    /// Der Name, der im Kopf eines Ergebnisses steht.
    [JsonIgnore]
    public string Name
    {
        get
        {
            if (Anzeige != "") return Anzeige;
            // Trim drops the joining space when one part is empty, so "Anna" + "" gives "Anna".
            var voll = (Vorname + " " + Nachname).Trim();
            if (voll != "") return voll;
            if (Firma != "") return Firma;
            return Emails.FirstOrDefault()?.Adresse ?? "";
        }
    }

    /// <summary>
    /// An entry holding only addresses, a note or groups still counts as empty.
    /// </summary>
    [JsonIgnore] public bool Leer => Name == "" && Telefone.Count == 0;

    /// Säubert die Eingabe: getrimmte Felder, leere Einträge fort, Emails klein, Anschriften
    /// ohne Inhalt fort, doppelte Emails, Telefone und Gruppen fort.
    public void Bereinigen()
    {
        Vorname = Getrimmt(Vorname); Nachname = Getrimmt(Nachname); Anzeige = Getrimmt(Anzeige);
        Firma = Getrimmt(Firma); Position = Getrimmt(Position); Geburtstag = Getrimmt(Geburtstag);
        Webseite = Getrimmt(Webseite); Notiz = (Notiz ?? "").Trim();
        // Lower-casing before DistinctBy makes case variants of one address collapse; entries
        // without '@' are dropped.
        Emails = Emails.Where(e => e != null).Select(e => new Eintrag { Adresse = Getrimmt(e.Adresse).ToLowerInvariant(), Art = Art(e.Art) })
            .Where(e => e.Adresse.Contains('@')).DistinctBy(e => e.Adresse).ToList();
        Telefone = Telefone.Where(t => t != null && Getrimmt(t.Nummer) != "").Select(t => new Telefon { Nummer = Getrimmt(t.Nummer), Art = Art(t.Art, true) })
            .DistinctBy(t => Regex.Replace(t.Nummer, @"[^\d+]", "")).ToList();
        Adressen = Adressen.Where(a => a != null).Select(a => new Anschrift { Strasse = Getrimmt(a.Strasse), Plz = Getrimmt(a.Plz), Ort = Getrimmt(a.Ort), Land = Getrimmt(a.Land), Art = Art(a.Art) })
            .Where(a => !a.Leer).ToList();
        // Case-insensitive, so "Familie" and "familie" merge and the first spelling is kept.
        Gruppen = Gruppen.Select(Getrimmt).Where(g => g != "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Nur ein echtes data-URI eines Bildes (WebP, JPEG, PNG, GIF) bleibt, sonst ist es keins.
        if (Avatar != null && !Regex.IsMatch(Avatar, @"^data:image/(webp|jpeg|png|gif);base64,[A-Za-z0-9+/=]+$"))
            Avatar = null;
    }

    internal static string Getrimmt(string? s) => (s ?? "").Trim();

    /// Ordnet ein Etikett einer festen Art zu: „mobil” (nur bei Telefonen), „arbeit”, „privat”
    /// (auch bei leerem Etikett) oder „sonst”.
    public static string Art(string? a, bool telefon = false)
    {
        // Order matters: a label matching both lists, such as "home work", becomes "arbeit"; for
        // phones "mobil" wins over both.
        a = (a ?? "").ToLowerInvariant();
        if (telefon && (a.Contains("cell") || a.Contains("mobil") || a.Contains("handy"))) return "mobil";
        if (a.Contains("work") || a.Contains("arbeit") || a.Contains("gesch") || a.Contains("business") || a.Contains("büro")) return "arbeit";
        if (a.Contains("home") || a.Contains("privat") || a.Contains("internet") || a == "") return "privat";
        return "sonst";
    }

    /// Übernimmt die ausgefüllten Felder eines Kontakts in diesen; leere Felder lassen den
    /// bisherigen Wert stehen.
    public void Uebernehmen(Kontakt k)
    {
        string W(string neu, string alt) => neu != "" ? neu : alt;
        Vorname = W(k.Vorname, Vorname); Nachname = W(k.Nachname, Nachname); Anzeige = W(k.Anzeige, Anzeige);
        Firma = W(k.Firma, Firma); Position = W(k.Position, Position); Geburtstag = W(k.Geburtstag, Geburtstag);
        Webseite = W(k.Webseite, Webseite); Notiz = W(k.Notiz, Notiz);
        Avatar = k.Avatar ?? Avatar;
        // Incoming addresses go first, so when Bereinigen drops duplicates the incoming entry's
        // Art survives and its first address becomes the Name fallback.
        Emails.InsertRange(0, k.Emails);
        Telefone.AddRange(k.Telefone);
        Gruppen.AddRange(k.Gruppen);
        // Matches exact, untrimmed Strasse and Ort only, so an address differing just in Plz or
        // Land is not added.
        foreach (var a in k.Adressen)
            if (!Adressen.Any(x => x.Strasse == a.Strasse && x.Ort == a.Ort)) Adressen.Add(a);
        // Runs last so the merged lists are trimmed, normalised and freed of duplicates.
        Bereinigen();
    }

    /// Nimmt von <paramref name="k"/> auf, was hier fehlt — an einzelnen Feldern: der Stand, den
    /// man gerade sieht, bleibt; was er nicht hatte, wird ergänzt.
    public void Ergaenzen(Kontakt k)
    {
        if (Vorname == "") Vorname = k.Vorname;
        if (Nachname == "") Nachname = k.Nachname;
        if (Anzeige == "") Anzeige = k.Anzeige;
        if (Firma == "") Firma = k.Firma;
        if (Position == "") Position = k.Position;
        if (Geburtstag == "") Geburtstag = k.Geburtstag;
        if (Webseite == "") Webseite = k.Webseite;
        if (Notiz == "") Notiz = k.Notiz;
        Avatar ??= k.Avatar;
        // Appended after the existing ones, so on a duplicate address the existing entry and its
        // Art are kept.
        Emails.AddRange(k.Emails);
        Telefone.AddRange(k.Telefone);
        foreach (var a in k.Adressen)
            if (!Adressen.Any(x => x.Strasse == a.Strasse && x.Ort == a.Ort)) Adressen.Add(a);
        Gruppen.AddRange(k.Gruppen);
        Bereinigen();
    }

    public sealed class Eintrag
    {
        public string Adresse { get; set; } = "";
        public string Art { get; set; } = "privat";
    }

    public sealed class Telefon
    {
        public string Nummer { get; set; } = "";
        public string Art { get; set; } = "privat";
    }

    public sealed class Anschrift
    {
        public string Strasse { get; set; } = "";
        public string Plz { get; set; } = "";
        public string Ort { get; set; } = "";
        public string Land { get; set; } = "";
        public string Art { get; set; } = "privat";
        [JsonIgnore] public bool Leer => Strasse == "" && Plz == "" && Ort == "" && Land == "";
    }
}
