namespace LanviNia.Kern;

/// <summary>Der SQLite-Speicher mail.db im Datenordner.</summary>
public sealed class Ablage
{
    public string Ordner { get; }

    public Ablage(string datenOrdner) { Ordner = datenOrdner; }

    public List<Dictionary<string, object?>> Abfrage(string sql, params (string, object?)[] werte) => throw new NotImplementedException();
    public object? Wert(string sql, params (string, object?)[] werte) => throw new NotImplementedException();
    public void Ausfuehren(string sql, params (string, object?)[] werte) => throw new NotImplementedException();
    public void KontoLeeren(string konto) => throw new NotImplementedException();
    public Dictionary<string, byte[]> SicherungsDaten() => throw new NotImplementedException();
    public void SicherungsTabellen(byte[] maildb, bool kontakte, bool kalender) => throw new NotImplementedException();
}
