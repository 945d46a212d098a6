using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanviNia.Kern;

/// <summary>Die zentrale Sperrliste von Mail Guard.</summary>
public sealed class MailGuard
{
    private readonly string datenOrdner;
    /// <summary>Die Verbindung (Adresse und Zugang) liegt im Datenordner.</summary>
    private readonly string datei;
    public MailGuard(string datenOrdner) { this.datenOrdner = datenOrdner; datei = Path.Combine(datenOrdner, "mailguard.json"); }

    /// <summary>Die verbundene Adresse, null ohne Verbindung.</summary>
    public string? Adresse => File.Exists(datei) ? (string?)JsonNode.Parse(File.ReadAllText(datei))?["adresse"] : null;
    public HashSet<string>? LetzteListe => throw new NotImplementedException();
    public Task<HashSet<string>?> SperrlisteFuerAbruf() => throw new NotImplementedException();
    public Task<HashSet<string>> Sperrliste() => throw new NotImplementedException();
    public static string Treffer(HashSet<string> liste, string adresse) => throw new NotImplementedException();
    public Task<string> AnmeldungStarten(string adresse) => throw new NotImplementedException();
    public Task<object> AnmeldungStand() => throw new NotImplementedException();
    public object StatusInfo() => throw new NotImplementedException();
    public void Trennen() => throw new NotImplementedException();
    public Task<List<string>> Sperren(IEnumerable<string> eintraege) => throw new NotImplementedException();
    public Task<List<string>> Entsperren(List<string> adressen) => throw new NotImplementedException();
    public (string adresse, string benutzer, string kennwort) Zugang() => throw new NotImplementedException();
}

/// <summary>Gleicht die vertrauten Absender mit dem Server ab.</summary>
public sealed class VertrauenSync
{
    private readonly Einstellungen einstellungen;
    public VertrauenSync(Einstellungen einstellungen) { this.einstellungen = einstellungen; }

    public bool Aktiv => throw new NotImplementedException();
    public Task<object?> Abgleichen(CancellationToken ct) => throw new NotImplementedException();
    public void LokalSetzen(JsonElement liste) => throw new NotImplementedException();
    public Task Verbinden(string server, string name, string kennwort) => throw new NotImplementedException();
    public Task<bool> Trennen() => throw new NotImplementedException();
}
