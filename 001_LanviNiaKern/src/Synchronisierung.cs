using System.Text.Json.Nodes;

namespace LanviNia.Kern;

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
