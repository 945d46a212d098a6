using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanviNia.Kern;

/// <summary>Koppelt die Konten mit der Handy-App über den Kontoserver.</summary>
public static class HandyKopplung
{
    public sealed record Ergebnis(string Url, string Code, DateTime Bis, List<(string, bool, string)> Konten);
    public static Task<Ergebnis> Koppeln(string server, string token, List<Konto> konten, Einstellungen einstellungen, bool en) => throw new NotImplementedException();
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
