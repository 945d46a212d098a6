using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LanviNia.Kern;

/// <summary>Die Teilen-Vorlage des Servers.</summary>
public static class TeilenVorlage
{
    /// <summary>Der Server füllt install.html mit Sprache und Code: ein Probecode muss im Teilen-Link ankommen, kein Platzhalter darf stehen bleiben.</summary>
    public static async Task<string?> Pruefen(string server)
    {
        using var antwort = await Web.Http.GetAsync(new Uri(Synchronisierung.Basis(server), "install.html?lang=de&k=PRUEFCODE&teilen=1"));
        if (!antwort.IsSuccessStatusCode) return "Die Teilen-Vorlage fehlt auf dem Server (HTTP " + (int)antwort.StatusCode + ").";
        string html = await antwort.Content.ReadAsStringAsync();
        if (Regex.Match(html, @"\{\{\w+\}\}") is { Success: true } platzhalter)
            return "Die Teilen-Vorlage des Servers enthält den unbekannten Platzhalter " + platzhalter.Value + ".";
        return html.Contains("k=PRUEFCODE") ? null : "Die Teilen-Vorlage des Servers gibt den Kopplungscode nicht weiter.";
    }
}

/// <summary>Benutzerkonto am Server und das Übertragen der Daten.</summary>
public static class Synchronisierung
{
    internal static Uri Basis(string server) => new(server.EndsWith("/") ? server : server + "/");

    /// <summary>Schickt JSON an den Kontoserver; eine Ablehnung ({"fehler": ...}) kommt als InvalidOperationException.</summary>
    internal static async Task<JsonObject> Senden(string server, string pfad, JsonObject inhalt)
    {
        using var antwort = await Web.Http.PostAsync(new Uri(Basis(server), pfad), new StringContent(inhalt.ToJsonString(), Encoding.UTF8, "application/json"));
        JsonObject? j = null;
        try { j = JsonNode.Parse(await antwort.Content.ReadAsStringAsync()) as JsonObject; } catch (JsonException) { }
        if (j?["fehler"] is JsonNode fehler) throw new InvalidOperationException((string?)fehler);
        antwort.EnsureSuccessStatusCode();
        return j ?? throw new InvalidDataException("Der Server hat keine gültige Antwort geliefert.");
    }

    public static Task<JsonObject> BenutzerAktion(string server, string name, string kennwort, JsonObject aktion)
    {
        // "name" gehört bei der Namensanfrage dem neuen Namen, der Benutzer geht als "benutzer" mit.
        aktion["benutzer"] = name;
        aktion["kennwort"] = kennwort;
        return Senden(server, "api/benutzer", aktion);
    }

    public static Task<JsonObject> Uebertragen(string server, string name, string kennwort, string richtung, JsonObject? paket) =>
        BenutzerAktion(server, name, kennwort, new JsonObject { ["aktion"] = "daten", ["richtung"] = richtung, ["paket"] = paket });

    /// <summary>Ein Konto mit lesbarem Kennwort: das geschützte gilt nur für diesen Benutzer auf diesem Rechner.</summary>
    internal static JsonObject KontoOffen(Konto k)
    {
        var o = JsonSerializer.SerializeToNode(k, Dienst.Json)!.AsObject();
        o.Remove("kennwortGeschuetzt");
        o["kennwort"] = k.KennwortKlar;
        return o;
    }

    private static readonly string[] Tabellen = Ablage.KontaktTabellen.Concat(Ablage.KalenderTabellen).ToArray();

    /// <summary>Einstellungen, die das Programm mit Kennwort.Schuetzen ablegt.</summary>
    private static readonly string[] GeschuetzteEinstellungen = { "webRiskSchluessel", "klipySchluessel", "deeplSchluessel", "vertrauenSyncKennwort" };

    /// <summary>
    /// Was mit Kennwort.Schuetzen geschützt ist, gilt nur für diesen Benutzer: es reist lesbar wie die Kennwörter der Konten
    /// (art Kennwort.Lesen) und wird beim Import für den neuen Benutzer geschützt (art Kennwort.Schuetzen).
    /// </summary>
    private static JsonObject Umschluesseln(JsonObject paket, Func<string, string> art)
    {
        var felder = (paket["tabellen"]?["kalender_zugaenge"] as JsonArray ?? new()).OfType<JsonObject>().Select(z => (z, "kennwort"))
            .Concat(GeschuetzteEinstellungen.Select(n => (z: paket["einstellungen"] as JsonObject, n)));
        foreach (var (o, f) in felder) if (o?[f] is JsonValue v && v.TryGetValue(out string? s) && s != "") o[f] = art(s);
        return paket;
    }

    public static JsonObject Exportieren(Dienst dienst) => Umschluesseln(new()
    {
        ["konten"] = new JsonArray(dienst.Konten.Alle().Select(k => (JsonNode)KontoOffen(k)).ToArray()),
        ["einstellungen"] = JsonSerializer.SerializeToNode(dienst.Einstellungen.Alle(), Dienst.Json),
        ["tabellen"] = new JsonObject(Tabellen.Select(t => new KeyValuePair<string, JsonNode?>(t, JsonSerializer.SerializeToNode(dienst.Ablage.Abfrage("SELECT * FROM " + t), Dienst.Json)))),
    }, Kennwort.Lesen);

    public static void Importieren(Dienst dienst, JsonObject paket)
    {
        Umschluesseln(paket, Kennwort.Schuetzen);
        foreach (var o in paket["konten"]?.AsArray() ?? new JsonArray())
        {
            var k = o.Deserialize<Konto>(Dienst.Json)!;
            k.KennwortGeschuetzt = Kennwort.Schuetzen((string?)o!["kennwort"] ?? "");
            dienst.Konten.Speichern(k);
        }
        foreach (var e in paket["einstellungen"]?.AsObject() ?? new JsonObject())
            dienst.Einstellungen.Setzen(e.Key, JsonSerializer.SerializeToElement(e.Value));
        // Kontakte und Kalender ersetzen die hiesigen ganz; nur Spalten, die die Tabelle hier hat.
        foreach (string t in Tabellen)
        {
            if (paket["tabellen"]?[t] is not JsonArray zeilen) continue;
            var spalten = dienst.Ablage.Abfrage("SELECT name FROM pragma_table_info($t)", ("$t", t)).Select(z => (string)z["name"]!).ToList();
            dienst.Ablage.Ausfuehren("DELETE FROM " + t);
            foreach (var z in zeilen.OfType<JsonObject>())
            {
                var namen = spalten.Where(z.ContainsKey).ToList();
                dienst.Ablage.Ausfuehren("INSERT INTO " + t + "(" + string.Join(",", namen) + ") VALUES(" + string.Join(",", namen.Select(n => "$" + n)) + ")",
                    namen.Select(n => ("$" + n, z[n] is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? (v.TryGetValue(out long l) ? l : (object)(double)v) : (object?)(string?)z[n])).ToArray());
            }
        }
    }
}
