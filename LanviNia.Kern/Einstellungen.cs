using System.Text.Json;

namespace LanviNia.Kern;

/// <summary>einstellungen.json im Datenordner: Name und Wert, so wie die Oberfläche ihn schickt.</summary>
public sealed class Einstellungen
{
    private readonly string datei;
    private readonly Dictionary<string, JsonElement> werte;

    public Einstellungen(string datenOrdner)
    {
        datei = Path.Combine(datenOrdner, "einstellungen.json");
        werte = File.Exists(datei) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllBytes(datei)) ?? new() : new();
    }

    /// <summary>Der Wert als Text; fehlt er oder ist er kein Text, die Vorgabe.</summary>
    public string Text(string name, string vorgabe = "")
    {
        lock (werte) return werte.TryGetValue(name, out var w) && w.ValueKind == JsonValueKind.String ? w.GetString()! : vorgabe;
    }

    public Dictionary<string, JsonElement> Alle() { lock (werte) return new(werte); }

    public void Setzen(string name, JsonElement wert)
    {
        lock (werte)
        {
            werte[name] = wert.Clone();
            File.WriteAllText(datei, JsonSerializer.Serialize(werte, Dienst.Json));
        }
    }
}
