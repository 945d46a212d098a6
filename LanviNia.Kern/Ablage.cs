using Microsoft.Data.Sqlite;

namespace LanviNia.Kern;

/// <summary>Der SQLite-Speicher mail.db im Datenordner. Eine offene Verbindung, jeder Zugriff unter einer Sperre.</summary>
public sealed class Ablage
{
    public string Ordner { get; }
    private readonly SqliteConnection db;

    /// <summary>Beim Öffnen angelegt, was fehlt. Rollen der Ordner: 'posteingang', 'papierkorb', 'spam', 'archiv' und die übrigen.</summary>
    private static readonly string[] Schema =
    {
        "CREATE TABLE IF NOT EXISTS ordner(id INTEGER PRIMARY KEY, konto TEXT NOT NULL, pfad TEXT NOT NULL, rolle TEXT NOT NULL DEFAULT '', sichtbar INTEGER NOT NULL DEFAULT 1, " +
            // UIDVALIDITY des Servers beim letzten Abgleich: ändert sie sich, gelten die gespeicherten UIDs nicht mehr.
            "uidvalidity INTEGER NOT NULL DEFAULT 0, " +
            "UNIQUE(konto, pfad))",
        // datei ist relativ zu Ordner, '' solange die Nachricht nicht lokal liegt; datum in Unix-Sekunden.
        // AUTOINCREMENT: eine neue Mail bekommt nie die id einer gelöschten, NeueMelden zählt auf steigende ids.
        "CREATE TABLE IF NOT EXISTS mails(id INTEGER PRIMARY KEY AUTOINCREMENT, ordner INTEGER NOT NULL, datei TEXT NOT NULL DEFAULT '', betreff TEXT NOT NULL DEFAULT '', von_name TEXT NOT NULL DEFAULT '', von_adresse TEXT NOT NULL DEFAULT '', datum INTEGER NOT NULL DEFAULT 0, gelesen INTEGER NOT NULL DEFAULT 0, msgid TEXT NOT NULL DEFAULT '', " +
            // UID der Nachricht in ihrem Ordner auf dem Server; markiert ist \Flagged.
            "uid INTEGER NOT NULL DEFAULT 0, " +
            "markiert INTEGER NOT NULL DEFAULT 0)",
        "CREATE TABLE IF NOT EXISTS spam_nichtspam(konto TEXT NOT NULL, nachricht TEXT NOT NULL, UNIQUE(konto, nachricht))",
        // json: der Kontakt, wie Adressbuch ihn schreibt.
        "CREATE TABLE IF NOT EXISTS kontakte(id TEXT PRIMARY KEY, json TEXT NOT NULL)",
        // Kalender: quelle 'lokal', 'abo' (url: die ICS-Adresse), 'caldav' (zugang, url: die Sammlung) oder 'geburtstage'; erinnerung in Minuten vorher.
        "CREATE TABLE IF NOT EXISTS kalender(id TEXT PRIMARY KEY, name TEXT NOT NULL DEFAULT '', farbe TEXT NOT NULL DEFAULT '', quelle TEXT NOT NULL DEFAULT 'lokal', zugang TEXT NOT NULL DEFAULT '', url TEXT NOT NULL DEFAULT '', sichtbar INTEGER NOT NULL DEFAULT 1, ton TEXT NOT NULL DEFAULT '', erinnerung INTEGER)",
        // ics: der VEVENT-Block; href: seine Adresse auf dem CalDAV-Server; melden: die eigene Erinnerung als JSON.
        "CREATE TABLE IF NOT EXISTS termine(id TEXT PRIMARY KEY, kalender TEXT NOT NULL, uid TEXT NOT NULL, ics TEXT NOT NULL, href TEXT NOT NULL DEFAULT '', melden TEXT)",
        // Zustand je Erinnerung: beendet, verschoben bis (Ticks), gemeldet für (Ticks); beginn des Vorkommens zum Aufräumen.
        "CREATE TABLE IF NOT EXISTS erinnerungen(schluessel TEXT PRIMARY KEY, beginn TEXT NOT NULL DEFAULT '', aus INTEGER NOT NULL DEFAULT 0, bis INTEGER, gemeldet INTEGER)",
        "CREATE TABLE IF NOT EXISTS kalender_zugaenge(id TEXT PRIMARY KEY, art TEXT NOT NULL, adresse TEXT NOT NULL, benutzer TEXT NOT NULL, kennwort TEXT NOT NULL, fehler TEXT NOT NULL DEFAULT '')",
    };

    /// <summary>Was SicherungsTabellen als Kontakte und als Kalender zurücksetzt und die Synchronisierung mitnimmt.</summary>
    internal static readonly string[] KontaktTabellen = { "kontakte" }, KalenderTabellen = { "kalender", "termine", "erinnerungen", "kalender_zugaenge" };

    public Ablage(string datenOrdner)
    {
        Ordner = Path.GetFullPath(datenOrdner);
        Directory.CreateDirectory(Ordner);
        SQLitePCL.Batteries_V2.Init();
        db = new SqliteConnection("Data Source=" + Path.Combine(Ordner, "mail.db"));
        db.Open();
        foreach (var sql in Schema) Ausfuehren(sql);
    }

    private SqliteCommand Befehl(string sql, (string, object?)[] werte)
    {
        var c = db.CreateCommand();
        c.CommandText = sql;
        foreach (var (name, wert) in werte) c.Parameters.AddWithValue(name, wert ?? DBNull.Value);
        return c;
    }

    public List<Dictionary<string, object?>> Abfrage(string sql, params (string, object?)[] werte)
    {
        lock (db)
        {
            using var c = Befehl(sql, werte);
            using var r = c.ExecuteReader();
            var zeilen = new List<Dictionary<string, object?>>();
            while (r.Read())
            {
                var z = new Dictionary<string, object?>();
                for (int i = 0; i < r.FieldCount; i++) z[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
                zeilen.Add(z);
            }
            return zeilen;
        }
    }

    /// <summary>Der erste Wert der ersten Zeile, null ohne Zeile; INTEGER kommt als long.</summary>
    public object? Wert(string sql, params (string, object?)[] werte)
    {
        lock (db) { using var c = Befehl(sql, werte); var w = c.ExecuteScalar(); return w is DBNull ? null : w; }
    }

    public void Ausfuehren(string sql, params (string, object?)[] werte)
    {
        lock (db) { using var c = Befehl(sql, werte); c.ExecuteNonQuery(); }
    }

    /// <summary>Entfernt die Ordner und Mails eines Kontos samt ihrer lokalen Dateien.</summary>
    public void KontoLeeren(string konto)
    {
        foreach (var m in Abfrage("SELECT m.datei FROM mails m JOIN ordner o ON o.id=m.ordner WHERE o.konto=$k AND m.datei<>''", ("$k", konto)))
            try { File.Delete(Path.Combine(Ordner, (string)m["datei"]!)); } catch { }
        Ausfuehren("DELETE FROM mails WHERE ordner IN (SELECT id FROM ordner WHERE konto=$k)", ("$k", konto));
        Ausfuehren("DELETE FROM ordner WHERE konto=$k", ("$k", konto));
    }

    /// <summary>mail.db als stimmige Kopie der offenen Datenbank (SQLite-Backup), dazu einstellungen.json und konten.json.</summary>
    public Dictionary<string, byte[]> SicherungsDaten()
    {
        var kopie = Path.GetTempFileName();
        try
        {
            using (var ziel = new SqliteConnection("Data Source=" + kopie + ";Pooling=False"))
            {
                ziel.Open();
                lock (db) db.BackupDatabase(ziel);
            }
            var daten = new Dictionary<string, byte[]> { ["mail.db"] = File.ReadAllBytes(kopie) };
            foreach (var name in new[] { "einstellungen.json", "konten.json" })
                if (File.Exists(Path.Combine(Ordner, name))) daten[name] = File.ReadAllBytes(Path.Combine(Ordner, name));
            return daten;
        }
        finally { File.Delete(kopie); }
    }

    /// <summary>Setzt die Kontakt- oder Kalendertabellen aus einer gesicherten mail.db an die Stelle der jetzigen.</summary>
    public void SicherungsTabellen(byte[] maildb, bool kontakte, bool kalender)
    {
        var datei = Path.GetTempFileName();
        File.WriteAllBytes(datei, maildb);
        try
        {
            lock (db)
            {
                Ausfuehren("ATTACH DATABASE $d AS alt", ("$d", datei));
                try
                {
                    foreach (var t in (kontakte ? KontaktTabellen : []).Concat(kalender ? KalenderTabellen : []))
                        if (Wert("SELECT COUNT(*) FROM alt.sqlite_master WHERE type='table' AND name=$t", ("$t", t)) is > 0L)
                        {
                            Ausfuehren($"DELETE FROM main.{t}");
                            Ausfuehren($"INSERT INTO main.{t} SELECT * FROM alt.{t}");
                        }
                }
                finally { Ausfuehren("DETACH DATABASE alt"); }
            }
        }
        finally { SqliteConnection.ClearAllPools(); File.Delete(datei); }
    }
}
