namespace LanviNia.Kern;

/// <summary>Lädt eine neuere Version herunter und startet sie.</summary>
public sealed class Aktualisierung
{
    private readonly Lizenz lizenz;
    public Aktualisierung(Lizenz lizenz) { this.lizenz = lizenz; }

    public void Aufraeumen() => throw new NotImplementedException();
    public Task<(bool ok, string meldung, string datei)> Holen(Action<long, long> fortschritt) => throw new NotImplementedException();
    public (bool, string meldung) Starten(string datei) => throw new NotImplementedException();
}
