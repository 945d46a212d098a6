using System.Text.Json;

namespace LanviNia.Kern;

/// <summary>einstellungen.json im Datenordner.</summary>
public sealed class Einstellungen
{
    private readonly string datenOrdner;
    public Einstellungen(string datenOrdner) { this.datenOrdner = datenOrdner; }

    public string Text(string name, string vorgabe = "") => throw new NotImplementedException();
    public Dictionary<string, JsonElement> Alle() => throw new NotImplementedException();
    public void Setzen(string name, JsonElement wert) => throw new NotImplementedException();
}
