using System.Text.Json.Nodes;

namespace LanviNia.Kern;

/// <summary>Koppelt die Konten mit der Handy-App über den Kontoserver.</summary>
public static class HandyKopplung
{
    public sealed record Ergebnis(string Url, string Code, DateTime Bis, List<(string, bool, string)> Konten);
    public static Task<Ergebnis> Koppeln(string server, string token, List<Konto> konten, Einstellungen einstellungen, bool en) => throw new NotImplementedException();
    public static Task<JsonObject> GooglePruefen(string server, string token, Einstellungen einstellungen, string eingabe) => throw new NotImplementedException();
}

/// <summary>Die Teilen-Vorlage des Servers.</summary>
public static class TeilenVorlage
{
    public static Task<string?> Pruefen(string server) => throw new NotImplementedException();
}

/// <summary>Benutzerkonto am Server und das Übertragen der Daten.</summary>
public static class Synchronisierung
{
    public static Task<JsonObject> BenutzerAktion(string server, string name, string kennwort, JsonObject aktion) => throw new NotImplementedException();
    public static Task<JsonObject> Uebertragen(string server, string name, string kennwort, string richtung, JsonObject? paket) => throw new NotImplementedException();
    public static JsonObject Exportieren(Dienst dienst) => throw new NotImplementedException();
    public static void Importieren(Dienst dienst, JsonObject paket) => throw new NotImplementedException();
}
