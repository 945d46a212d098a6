namespace LanviNia.Kern;

public sealed partial class Dienst
{
    /// <summary>Diese Version und die neueste beim Update-Server, sobald updateSuchen sie geholt hat.</summary>
    private object UpdateInfo()
    {
        string? neueste = (string?)Lizenz.Angebot?["version"];
        return new { version = Aktualisierung.Version, neueste, neuer = Aktualisierung.Neuer(neueste) };
    }
}
