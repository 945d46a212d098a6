using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanviNia.Kern;

/// <summary>Die zentrale Sperrliste von Mail Guard.</summary>
public sealed class MailGuard
{
    /// <summary>Die Verbindung (Adresse und Zugang) liegt im Datenordner.</summary>
    private readonly string datei;
    public MailGuard(string datenOrdner) { datei = Path.Combine(datenOrdner, "mailguard.json"); }

    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>Der Dienst des Herstellers; LANVINIA_MAILGUARD lenkt ihn um.</summary>
    private static Uri Server => new(Environment.GetEnvironmentVariable("LANVINIA_MAILGUARD") is { Length: > 0 } s ? s : "https://mail-app.example/");
    /// <summary>Der Code der Anmeldung, die gerade im Browser läuft.</summary>
    private string? anmeldung;
    private DateTime listeZeit;

    private JsonNode? Stand => File.Exists(datei) ? JsonNode.Parse(File.ReadAllText(datei)) : null;
    /// <summary>Die verbundene Adresse, null ohne Verbindung.</summary>
    public string? Adresse => (string?)Stand?["adresse"];
    public HashSet<string>? LetzteListe { get; private set; }

    /// <summary>Vor jedem Abruf: eine Liste, die keine fünf Minuten alt ist, gilt noch.</summary>
    public async Task<HashSet<string>?> SperrlisteFuerAbruf() =>
        Adresse == null ? null : LetzteListe != null && DateTime.UtcNow - listeZeit < TimeSpan.FromMinutes(5) ? LetzteListe : await Sperrliste();

    public async Task<HashSet<string>> Sperrliste() => Merken(await Anfrage("sperrliste", null));

    private HashSet<string> Merken(JsonNode d)
    {
        listeZeit = DateTime.UtcNow;
        return LetzteListe = new(d["liste"]!.AsArray().Select(e => (string)e!), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Der Eintrag, der die Adresse sperrt: sie selbst, ihre Domain oder eine übergeordnete Domain; sonst "".</summary>
    public static string Treffer(HashSet<string> liste, string adresse)
    {
        var kandidaten = new List<string> { adresse.Trim() };
        for (var d = kandidaten[0].Substring(kandidaten[0].LastIndexOf('@') + 1); d != ""; d = d.IndexOf('.') is var i && i >= 0 ? d.Substring(i + 1) : "")
            kandidaten.Add(d);
        return liste.FirstOrDefault(e => kandidaten.Contains(e.Trim().TrimStart('@'), StringComparer.OrdinalIgnoreCase)) ?? "";
    }

    /// <summary>Beginnt die Anmeldung; die gelieferte Adresse öffnet der Benutzer im Browser.</summary>
    public async Task<string> AnmeldungStarten(string adresse)
    {
        var d = await Senden(new HttpRequestMessage(HttpMethod.Post, new Uri(Server, "anmeldung")), new { adresse });
        anmeldung = (string?)d["code"];
        return (string)d["url"]!;
    }

    /// <summary>Fragt nach, ob der Dienst den Zugang übergeben hat; dann liegt er (mit dem Kalenderkonto) geschützt im Datenordner.</summary>
    public async Task<object> AnmeldungStand()
    {
        if (anmeldung == null) return Adresse == null ? "getrennt" : "verbunden";
        var d = await Senden(new HttpRequestMessage(HttpMethod.Get, new Uri(Server, "anmeldung/" + anmeldung)), null);
        if ((string?)d["status"] != "fertig") return "wartet";
        anmeldung = null;
        var kalender = d["kalender"]?.DeepClone();
        if (kalender != null) kalender["kennwort"] = Kennwort.Schuetzen((string?)kalender["kennwort"] ?? "");
        File.WriteAllText(datei, new JsonObject { ["adresse"] = (string?)d["adresse"], ["zugang"] = Kennwort.Schuetzen((string)d["zugang"]!), ["kalender"] = kalender }.ToJsonString());
        LetzteListe = null;
        return "verbunden";
    }

    public object StatusInfo() => new { verbunden = Adresse != null, adresse = Adresse, anmeldung = anmeldung != null, eintraege = LetzteListe?.Count, stand = LetzteListe == null ? (DateTime?)null : listeZeit };

    public void Trennen() { File.Delete(datei); anmeldung = null; LetzteListe = null; }

    /// <summary>Liefert die Einträge, die neu gesperrt sind.</summary>
    public async Task<List<string>> Sperren(IEnumerable<string> eintraege) => Geaendert(await Anfrage("sperren", new { eintraege }));
    /// <summary>Liefert die Einträge, die es nicht mehr gibt.</summary>
    public async Task<List<string>> Entsperren(List<string> adressen) => Geaendert(await Anfrage("entsperren", new { eintraege = adressen }));

    private List<string> Geaendert(JsonNode d) { Merken(d); return d["geaendert"]!.AsArray().Select(e => (string)e!).ToList(); }

    /// <summary>Das Kalenderkonto, das Mail Guard bei der Anmeldung übergeben hat.</summary>
    public (string adresse, string benutzer, string kennwort) Zugang()
    {
        var k = Stand?["kalender"] ?? throw new InvalidOperationException("Mail Guard ist nicht verbunden oder bietet kein Kalenderkonto an.");
        return ((string)k["adresse"]!, (string?)k["benutzer"] ?? "", Kennwort.Lesen((string?)k["kennwort"] ?? ""));
    }

    private Task<JsonNode> Anfrage(string pfad, object? inhalt)
    {
        var zugang = Kennwort.Lesen((string?)Stand?["zugang"] ?? "");
        if (zugang == "") throw new InvalidOperationException("Mail Guard ist nicht verbunden.");
        var a = new HttpRequestMessage(inhalt == null ? HttpMethod.Get : HttpMethod.Post, new Uri(Server, pfad));
        a.Headers.Authorization = new AuthenticationHeaderValue("Bearer", zugang);
        return Senden(a, inhalt);
    }

    /// <summary>Schickt JSON und liest JSON; eine Ablehnung wirft mit dem Grund des Servers.</summary>
    internal static async Task<JsonNode> Senden(HttpRequestMessage anfrage, object? inhalt, CancellationToken ct = default)
    {
        if (inhalt != null) anfrage.Content = new StringContent(JsonSerializer.Serialize(inhalt, Dienst.Json), Encoding.UTF8, "application/json");
        using var antwort = await http.SendAsync(anfrage, ct);
        JsonNode? d = null;
        try { d = JsonNode.Parse(await antwort.Content.ReadAsStringAsync()); } catch (JsonException) { }
        if (!antwort.IsSuccessStatusCode) throw new HttpRequestException((string?)d?["fehler"] ?? $"Der Server antwortet mit {(int)antwort.StatusCode}.");
        return d ?? throw new HttpRequestException("Der Server antwortet nicht mit JSON.");
    }
}

/// <summary>Gleicht die vertrauten Absender mit dem Server ab.</summary>
public sealed class VertrauenSync
{
    private readonly Einstellungen einstellungen;
    public VertrauenSync(Einstellungen einstellungen) { this.einstellungen = einstellungen; }

    /// <summary>Ein Abgleich nach dem anderen.</summary>
    private readonly SemaphoreSlim sperre = new(1, 1);
    public bool Aktiv => einstellungen.Text("vertrauenSyncServer") != "";

    public void LokalSetzen(JsonElement liste) => einstellungen.Setzen("vertraut", liste);

    /// <summary>Liefert die neue Liste, wenn sich die lokale geändert hat, sonst null; ein Fehler landet in "vertrauenSyncFehler".</summary>
    public async Task<object?> Abgleichen(CancellationToken ct)
    {
        if (!Aktiv) return null;
        await sperre.WaitAsync(ct);
        try
        {
            var neu = await Runde(einstellungen.Text("vertrauenSyncServer"), einstellungen.Text("vertrauenSyncName"),
                Kennwort.Lesen(einstellungen.Text("vertrauenSyncKennwort")), Wert("vertrauenSyncBasis"), ct);
            if (einstellungen.Text("vertrauenSyncFehler") != "") Setzen("vertrauenSyncFehler", "");
            return neu;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested) { Setzen("vertrauenSyncFehler", Fehler.Text(ex)); return null; }
        finally { sperre.Release(); }
    }

    /// <summary>Prüft Name und Kennwort mit dem ersten Abgleich und merkt sich erst danach die Verbindung.</summary>
    public async Task Verbinden(string server, string name, string kennwort)
    {
        await sperre.WaitAsync();
        try
        {
            // Ohne gemeinsamen letzten Stand bleiben lokale und Server-Einträge beide.
            await Runde(server, name, kennwort, default, CancellationToken.None);
            Setzen("vertrauenSyncServer", server);
            Setzen("vertrauenSyncName", name);
            Setzen("vertrauenSyncKennwort", Kennwort.Schuetzen(kennwort));
            Setzen("vertrauenSyncFehler", "");
        }
        finally { sperre.Release(); }
    }

    /// <summary>Vergisst den Server; die lokale Liste bleibt. true, wenn eine Verbindung bestand.</summary>
    public Task<bool> Trennen()
    {
        var war = Aktiv;
        foreach (var n in new[] { "vertrauenSyncServer", "vertrauenSyncName", "vertrauenSyncKennwort", "vertrauenSyncFehler" }) Setzen(n, "");
        return Task.FromResult(war);
    }

    /// <summary>Dreiweg-Abgleich gegen den letzten gemeinsamen Stand: was eine Seite seither hinzugefügt oder entfernt hat, gilt.</summary>
    private async Task<object?> Runde(string server, string name, string kennwort, JsonElement basis, CancellationToken ct)
    {
        List<string> lokal = Eintraege(Wert("vertraut")), alt = Eintraege(basis), fern = await Fern(server, name, kennwort, null, ct);
        var neu = fern.Where(e => lokal.Contains(e) || !alt.Contains(e)).Concat(lokal.Where(e => !alt.Contains(e) && !fern.Contains(e))).ToList();
        if (!neu.SequenceEqual(fern)) await Fern(server, name, kennwort, neu, ct);
        if (!neu.SequenceEqual(alt)) einstellungen.Setzen("vertrauenSyncBasis", Roh(neu));
        if (neu.SequenceEqual(lokal)) return null;
        einstellungen.Setzen("vertraut", Roh(neu));
        return Roh(neu);
    }

    /// <summary>Holt die Liste des Benutzers vom Server, oder schreibt sie dorthin.</summary>
    private static async Task<List<string>> Fern(string server, string name, string kennwort, List<string>? liste, CancellationToken ct)
    {
        var a = new HttpRequestMessage(liste == null ? HttpMethod.Get : HttpMethod.Put, new Uri(new Uri(server.TrimEnd('/') + "/"), "vertraut"));
        a.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(name + ":" + kennwort)));
        return Eintraege(JsonSerializer.SerializeToElement((await MailGuard.Senden(a, liste == null ? null : new { liste = Roh(liste) }, ct))["liste"]));
    }

    private JsonElement Wert(string name) => einstellungen.Alle().TryGetValue(name, out var w) ? w : default;
    private void Setzen(string name, string wert) => einstellungen.Setzen(name, JsonSerializer.SerializeToElement(wert));
    /// <summary>Jeder Eintrag einheitlich als JSON-Text, damit gleiche Einträge gleich vergleichen.</summary>
    private static List<string> Eintraege(JsonElement liste) =>
        liste.ValueKind == JsonValueKind.Array ? liste.EnumerateArray().Select(e => JsonSerializer.Serialize(e, Dienst.Json)).ToList() : new();
    private static JsonElement Roh(List<string> eintraege) => JsonSerializer.Deserialize<JsonElement>("[" + string.Join(",", eintraege) + "]");
}
