using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanviNia.Kern;

/// <summary>Koppelt die Konten mit der Handy-App über den Kontoserver.</summary>
public static class HandyKopplung
{
    public sealed record Ergebnis(string Url, string Code, DateTime Bis, List<(string Adresse, bool Gekoppelt, string Hinweis)> Konten);
    /// <summary>Meldet die Konten mit Kennwort unter dem Lizenz-Token beim Kontoserver an; die Antwort trägt Code, Ablauf und je Konto das Ergebnis.</summary>
    public static async Task<Ergebnis> Koppeln(string server, string token, List<Konto> konten, Einstellungen einstellungen, bool en)
    {
        JsonObject a = await Synchronisierung.Senden(server, "api/koppeln",
            new JsonObject { ["token"] = token, ["konten"] = new JsonArray(konten.Select(k => (JsonNode)Synchronisierung.KontoOffen(k)).ToArray()) });
        string code = (string?)a["code"] ?? throw new InvalidOperationException("Der Server hat keinen Kopplungscode geliefert.");
        // Die zentrale Google-Prüfung fragt denselben Server, wenn googleCheckServer fehlt.
        einstellungen.Setzen("handyServer", JsonSerializer.SerializeToElement(server));
        return new Ergebnis(new Uri(Synchronisierung.Basis(server), "install.html?lang=" + (en ? "en" : "de") + "&k=" + Uri.EscapeDataString(code.Replace("-", ""))).ToString(),
            code, DateTimeOffset.FromUnixTimeSeconds((long?)a["ablauf"] ?? 0).LocalDateTime,
            a["konten"]!.AsArray().Select(k => ((string?)k!["adresse"] ?? "", (bool?)k["gekoppelt"] == true, (string?)k["hinweis"] ?? "")).ToList());
    }
    /// <summary>Web Risk über den zentralen Server, der mit seinem Schlüssel fragt und je Lizenz-Token begrenzt.</summary>
    public static async Task<JsonObject> GooglePruefen(string server, string token, Einstellungen einstellungen, string eingabe)
    {
        const string quelle = "Google Web Risk (zentral)";
        Sicherheitscheck.Ergebnis e = token == ""
            ? new(quelle, "nichtGeprueft", "Die zentrale Prüfung gibt es nur mit LANVEDOR-Token.", Array.Empty<string>())
            : await Sicherheitscheck.Fragen(quelle, eingabe, uri => Web.Http.PostAsync(server.TrimEnd('/') + "/api/webrisk",
                new StringContent(new JsonObject { ["token"] = token, ["uri"] = uri }.ToJsonString(), System.Text.Encoding.UTF8, "application/json")));
        return JsonSerializer.SerializeToNode(new Sicherheitscheck.QuellenErgebnis(e.Quelle, e.Status, e.Hinweis, null, e.Gefahren), Dienst.Json)!.AsObject();
    }
}
