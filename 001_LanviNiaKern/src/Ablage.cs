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
        "CREATE TABLE IF NOT EXISTS ordner(id INTEGER PRIMARY KEY, konto TEXT NOT NULL, pfad TEXT NOT NULL, rolle TEXT NOT NULL DEFAULT '', sichtbar INTEGER NOT NULL DEFAULT 1, UNIQUE(konto, pfad))",
        // datei ist relativ zu Ordner, '' solange die Nachricht nicht lokal liegt; datum in Unix-Sekunden.
        "CREATE TABLE IF NOT EXISTS mails(id INTEGER PRIMARY KEY, ordner INTEGER NOT NULL, datei TEXT NOT NULL DEFAULT '', betreff TEXT NOT NULL DEFAULT '', von_name TEXT NOT NULL DEFAULT '', von_adresse TEXT NOT NULL DEFAULT '', datum INTEGER NOT NULL DEFAULT 0, gelesen INTEGER NOT NULL DEFAULT 0, msgid TEXT NOT NULL DEFAULT '')",
        "CREATE TABLE IF NOT EXISTS spam_nichtspam(konto TEXT NOT NULL, nachricht TEXT NOT NULL, UNIQUE(konto, nachricht))",
        // json: der Kontakt, wie Adressbuch ihn schreibt.
        "CREATE TABLE IF NOT EXISTS kontakte(id TEXT PRIMARY KEY, json TEXT NOT NULL)",
    };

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

    public Dictionary<string, byte[]> SicherungsDaten() => throw new NotImplementedException();
    public void SicherungsTabellen(byte[] maildb, bool kontakte, bool kalender) => throw new NotImplementedException();
}
