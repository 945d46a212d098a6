namespace LanviNia.Kern;

/// <summary>Die Kontakte in mail.db, mit Import und Export.</summary>
public sealed class Adressbuch
{
    private readonly Ablage ablage;
    public Adressbuch(Ablage ablage) { this.ablage = ablage; }

    public List<Kontakt> Alle() => throw new NotImplementedException();
    public Kontakt? Holen(string id) => throw new NotImplementedException();
    public Kontakt? ZurAdresse(string adresse) => throw new NotImplementedException();
    public (Kontakt, bool zusammen) SpeichernNeu(Kontakt kontakt) => throw new NotImplementedException();
    public void Loeschen(IEnumerable<string> ids) => throw new NotImplementedException();
    public Dictionary<string, string> AvatarKarte() => throw new NotImplementedException();
    public object Adressen() => throw new NotImplementedException();
    public ImportDatei ImportLesen(string datei) => throw new NotImplementedException();
    public ImportStand ImportPruefen(List<Kontakt> kontakte) => throw new NotImplementedException();
    public ImportStand ImportUebernehmen(List<Kontakt> kontakte, bool zusammen) => throw new NotImplementedException();
    public string AlsVCard(List<Kontakt> kontakte) => throw new NotImplementedException();

    public sealed record ImportDatei(List<Kontakt> Kontakte, string Format);
    public sealed record ImportStand(int Neu, int Doppelt, int Konflikte, int Gelesen, int Uebersprungen);
}
