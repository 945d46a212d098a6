using System.Text.Json.Nodes;

namespace LanviNia.Kern;

/// <summary>Koppelt die Konten mit der Handy-App über den Kontoserver.</summary>
public static class HandyKopplung
{
    public sealed record Ergebnis(string Url, string Code, DateTime Bis, List<(string, bool, string)> Konten);
    /// <summary>Meldet die Konten mit Kennwort unter dem Lizenz-Token beim Kontoserver an; die Antwort trägt Code, Ablauf und je Konto das Ergebnis.</summary>
    public static async Task<Ergebnis> Koppeln(string server, string token, List<Konto> konten, Einstellungen einstellungen, bool en)
    {
        JsonObject a = await Synchronisierung.Senden(server, "api/koppeln",
            new JsonObject { ["token"] = token, ["konten"] = new JsonArray(konten.Select(k => (JsonNode)Synchronisierung.KontoOffen(k)).ToArray()) });
        string code = (string?)a["code"] ?? throw new InvalidOperationException("Der Server hat keinen Kopplungscode geliefert.");
        // Die zentrale Google-Prüfung fragt denselben Server, wenn googleCheckServer fehlt.
        einstellungen.Setzen("handyServer", System.Text.Json.JsonSerializer.SerializeToElement(server));
        return new Ergebnis(new Uri(Synchronisierung.Basis(server), "install.html?lang=" + (en ? "en" : "de") + "&k=" + Uri.EscapeDataString(code.Replace("-", ""))).ToString(),
            code, DateTimeOffset.FromUnixTimeSeconds((long?)a["ablauf"] ?? 0).LocalDateTime,
            a["konten"]!.AsArray().Select(k => ((string?)k!["adresse"] ?? "", (bool?)k["gekoppelt"] == true, (string?)k["hinweis"] ?? "")).ToList());
    }
    public static Task<JsonObject> GooglePruefen(string server, string token, Einstellungen einstellungen, string eingabe) => throw new NotImplementedException();
}
