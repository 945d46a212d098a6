using System.Text.Json;

namespace LanviNia.Kern;

/// <summary>Die zentrale Sperrliste von Mail Guard.</summary>
public sealed class MailGuard
{
    private readonly string datenOrdner;
    public MailGuard(string datenOrdner) { this.datenOrdner = datenOrdner; }

    public string? Adresse => throw new NotImplementedException();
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
