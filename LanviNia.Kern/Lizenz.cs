using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace LanviNia.Kern;

/// <summary>
/// Die Lizenz: eine Probezeit ab der ersten Nutzung, danach ein LANVEDOR-Token, den der Lizenzserver bestätigt.
/// Der Stand liegt unter dem Benutzer in der Registry, mit eigenem Datenordner in der Datei <see cref="RegistryErsatz"/>.
/// </summary>
public sealed class Lizenz
{
    /// <summary>Datei, die statt der Registry die Lizenzdaten hält, wenn das Programm mit eigenem Datenordner läuft.</summary>
    public static string? RegistryErsatz;

    private const int ProbeTage = 30;
    private const string Schluessel = @"Software\LanviNia\Lizenz";
    private readonly string? ersatz = RegistryErsatz;
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Der Lizenzserver des Herstellers; LANVINIA_LIZENZSERVER lenkt ihn um.</summary>
    private static string Server => Environment.GetEnvironmentVariable("LANVINIA_LIZENZSERVER") is { Length: > 0 } s ? s : "https://mail-app.example/";

    public Lizenz(string datenOrdner)
    {
        // Die Probezeit beginnt mit der ersten Nutzung und wird nie neu gesetzt.
        if (Lesen("probeStart") == "") Schreiben("probeStart", DateTime.UtcNow.ToString("O"));
    }

    private JsonObject Datei() => File.Exists(ersatz) ? JsonNode.Parse(File.ReadAllText(ersatz!)) as JsonObject ?? new() : new();

    private string Lesen(string name)
    {
        if (ersatz != null) return (string?)Datei()[name] ?? "";
        using var k = Registry.CurrentUser.OpenSubKey(Schluessel);
        return k?.GetValue(name) as string ?? "";
    }

    private void Schreiben(string name, string wert)
    {
        if (ersatz != null) { var d = Datei(); d[name] = wert; File.WriteAllText(ersatz, d.ToJsonString()); return; }
        using var k = Registry.CurrentUser.CreateSubKey(Schluessel);
        k.SetValue(name, wert);
    }

    /// <summary>Verbleibende Tage der Probezeit; ein Beginn in der Zukunft zählt als abgelaufen.</summary>
    private int TageUebrig()
    {
        if (!DateTime.TryParse(Lesen("probeStart"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var start)) return 0;
        var jetzt = DateTime.UtcNow;
        return jetzt < start.ToUniversalTime() ? 0 : Math.Max(0, ProbeTage - (int)(jetzt - start.ToUniversalTime()).TotalDays);
    }

    public bool Darf() => TageUebrig() > 0 || (Lesen("token") != "" && Lesen("status") == "gueltig");

    /// <summary>Fragt den Server, ob ein Token gilt: (gültig, Grund).</summary>
    private static async Task<(bool, string)> Fragen(string token)
    {
        using var antwort = await http.PostAsync(new Uri(new Uri(Server), "lizenz/pruefen"),
            new StringContent(JsonSerializer.Serialize(new { token }), Encoding.UTF8, "application/json"));
        var j = JsonNode.Parse(await antwort.Content.ReadAsStringAsync());
        return ((bool?)j?["gueltig"] == true, (string?)j?["grund"] ?? "Der Lizenzserver hat den Token nicht bestätigt.");
    }

    /// <summary>Prüft einen gespeicherten Token erneut; ist der Server nicht zu erreichen, bleibt der Stand und die Prüfung fällig.</summary>
    public async Task Nachpruefen()
    {
        var token = Lesen("token");
        if (token == "") return;
        try
        {
            var (gueltig, _) = await Fragen(token);
            Schreiben("status", gueltig ? "gueltig" : "ungueltig");
            Schreiben("faellig", "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { Schreiben("faellig", "ja"); throw; }
    }

    public bool NachpruefenFaellig() => Lesen("faellig") == "ja";

    public JsonObject Zustand()
    {
        var tage = TageUebrig();
        var token = Lesen("token");
        return new JsonObject
        {
            ["token"] = token,
            ["status"] = token != "" && Lesen("status") == "gueltig" ? "aktiv" : tage > 0 ? "probezeit" : "abgelaufen",
            ["probeTage"] = tage,
            ["darf"] = Darf(),
        };
    }

    public async Task<(bool, string meldung)> Aktivieren(string token)
    {
        token = token.Trim();
        if (token == "") return (false, "Bitte einen LANVEDOR-Token eintragen.");
        var (gueltig, grund) = await Fragen(token);
        if (!gueltig) return (false, grund);
        Schreiben("token", token);
        Schreiben("status", "gueltig");
        return (true, "Die Lizenz ist aktiv.");
    }

    public void TokenEntfernen() { Schreiben("token", ""); Schreiben("status", ""); }

    /// <summary>Was der Update-Server als neueste Version anbietet (version, datei, groesse, sha256); null, bis VersionHolen lief.</summary>
    public JsonObject? Angebot { get; private set; }

    public async Task VersionHolen() => Angebot = JsonNode.Parse(await http.GetStringAsync(new Uri(new Uri(Aktualisierung.Server), "version.json")))!.AsObject();
}
