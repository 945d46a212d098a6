using System.Text.Json.Nodes;

namespace LanviNia.Kern;

/// <summary>Die Lizenz: Probezeit oder LANVEDOR-Token, geprüft beim Lizenzserver.</summary>
public sealed class Lizenz
{
    /// <summary>Datei, die statt der Registry die Lizenzdaten hält, wenn das Programm mit eigenem Datenordner läuft.</summary>
    public static string? RegistryErsatz;

    private readonly string datenOrdner;
    public Lizenz(string datenOrdner) { this.datenOrdner = datenOrdner; }

    public bool Darf() => throw new NotImplementedException();
    public Task Nachpruefen() => throw new NotImplementedException();
    public bool NachpruefenFaellig() => throw new NotImplementedException();
    public JsonObject Zustand() => throw new NotImplementedException();
    public Task<(bool, string meldung)> Aktivieren(string token) => throw new NotImplementedException();
    public void TokenEntfernen() => throw new NotImplementedException();
    public Task VersionHolen() => throw new NotImplementedException();
}
