using System.Text.Json.Nodes;

namespace LanviNia.Kern;

/// <summary>Koppelt die Konten mit der Handy-App über den Kontoserver.</summary>
public static class HandyKopplung
{
    public sealed record Ergebnis(string Url, string Code, DateTime Bis, List<(string, bool, string)> Konten);
    public static Task<Ergebnis> Koppeln(string server, string token, List<Konto> konten, Einstellungen einstellungen, bool en) => throw new NotImplementedException();
    public static Task<JsonObject> GooglePruefen(string server, string token, Einstellungen einstellungen, string eingabe) => throw new NotImplementedException();
}
