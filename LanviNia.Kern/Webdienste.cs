/*
 * Gives the app its web services over one shared HttpClient, with base addresses that environment
 * variables can redirect. GifSuche and the two translators send a request, turn the response into
 * JSON or an error through Web.Json, and reshape it into a small JsonObject for the interface.
 * Sicherheitscheck normalizes an input with Ziel, then checks the host against two downloaded
 * domain lists cached for an hour. It can also query Web Risk through Fragen. There, network and
 * service failures become a "nichtGeprueft" result instead of an exception.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LanviNia.Kern;

/// <summary>Der gemeinsame HTTP-Zugang der Webdienste.</summary>
internal static class Web
{
    /// <summary>
    /// A request that exceeds the timeout ends in a TaskCanceledException, which Sicherheitscheck
    /// catches.
    /// </summary>
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Die Adresse eines Dienstes; eine Umgebungsvariable lenkt sie um (Tests, Stand-ins).</summary>
    internal static string Adresse(string variable, string vorgabe) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } a ? a.TrimEnd('/') : vorgabe;

    /// <summary>
    /// Disposes the response in every case. A 401 or 403 becomes a key rejection, and any other
    /// failure becomes a message with the status code. An invalid body throws JsonException.
    /// </summary>
    internal static async Task<JsonNode?> Json(HttpResponseMessage antwort, string dienst)
    {
        using (antwort)
        {
            if (antwort.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new InvalidOperationException(dienst + " lehnt den Schlüssel ab.");
            if (!antwort.IsSuccessStatusCode)
                throw new InvalidOperationException(dienst + " antwortet mit HTTP " + (int)antwort.StatusCode + ".");
            return JsonNode.Parse(await antwort.Content.ReadAsStringAsync());
        }
    }
}

/// <summary>GIF-Suche über KLIPY.</summary>
public static class GifSuche
{
    public static async Task<JsonObject> Suchen(Einstellungen einstellungen, string q, int seite, string sprache)
    {
        // Ohne Schlüssel wird nicht gefragt; die Oberfläche zeigt den Hinweis statt der GIFs.
        if (Kennwort.Lesen(einstellungen.Text("klipySchluessel")) is not { Length: > 0 } schluessel)
            return new JsonObject { ["gifs"] = new JsonArray(), ["ohneSchluessel"] = true,
                ["hinweis"] = "Für die GIF-Suche bitte unter Einstellungen einen KLIPY-Schlüssel eintragen." };
        // Any key that is not empty is passed on; an empty one never reaches KlipySuchen from
        // here.
        return await KlipySuchen(schluessel, q, seite, sprache);
    }

    public static async Task<JsonObject> KlipySuchen(string schluessel, string q, int seite, string sprache)
    {
        if (schluessel == "") throw new InvalidOperationException("Bitte den KLIPY-Schlüssel eintragen.");
        // The key is part of the path and escaped with the other values; pages below 1 are raised
        // to 1, with 24 results per page.
        JsonNode? antwort = await Web.Json(await Web.Http.GetAsync(Web.Adresse("LANVINIA_KLIPY", "https://api.klipy.com") + "/api/v1/"
            + Uri.EscapeDataString(schluessel) + "/gifs/search?q=" + Uri.EscapeDataString(q) + "&page=" + Math.Max(seite, 1)
            + "&per_page=24&customer_id=lanvinia&locale=" + Uri.EscapeDataString(sprache)), "KLIPY");
        // Only an explicit false rejects; a missing "result" field passes.
        if ((bool?)antwort?["result"] == false) throw new InvalidOperationException("KLIPY lehnt die Anfrage ab.");
        JsonArray gifs = new();
        foreach (JsonNode? g in antwort?["data"]?["data"] as JsonArray ?? new JsonArray())
        {
            // hd für das Einfügen, die kleine Fassung für die Vorschau
            string? Url(string groesse) => (string?)g?["file"]?[groesse]?["gif"]?["url"];
            // Entries without an hd or md file are skipped. The preview falls back from sm to xs
            // and then to the full file.
            if ((Url("hd") ?? Url("md")) is string voll)
                gifs.Add(new JsonObject { ["id"] = g!["id"]?.DeepClone(), ["titel"] = (string?)g["title"] ?? "", ["vorschau"] = Url("sm") ?? Url("xs") ?? voll, ["url"] = voll });
        }
        // "weitere" is false whenever has_next is missing.
        return new JsonObject { ["gifs"] = gifs, ["weitere"] = (bool?)antwort?["data"]?["has_next"] ?? false };
    }

    /// <summary>Ein GIF als base64, so wie die Oberfläche Bilder einfügt.</summary>
    public static async Task<object> Laden(string url)
    {
        using HttpResponseMessage antwort = await Web.Http.GetAsync(url);
        // A failed download throws HttpRequestException; the whole body is then read into memory
        // for the base64 text.
        antwort.EnsureSuccessStatusCode();
        return new { mime = antwort.Content.Headers.ContentType?.MediaType ?? "image/gif", daten = Convert.ToBase64String(await antwort.Content.ReadAsByteArrayAsync()) };
    }
}

/// <summary>Übersetzen mit DeepL.</summary>
public static class Uebersetzen
{
    /// <summary>Die Zielsprachen, die DeepL annimmt.</summary>
    public static HashSet<string> Ziele { get; } = new(("AR BG CS DA DE EL EN-GB EN-US ES ET FI FR HE HU ID IT JA KO LT LV NB NL PL PT-BR PT-PT "
        + "RO RU SK SL SV TH TR UK VI ZH ZH-HANS ZH-HANT").Split(' '));

    public static async Task<JsonObject> Text(string schluessel, string text, string ziel)
    {
        if (schluessel == "") throw new InvalidOperationException("Bitte den DeepL-Schlüssel eintragen.");
        // Schlüssel der kostenlosen Stufe (":fx") gelten nur bei api-free.
        using HttpRequestMessage anfrage = new(HttpMethod.Post, Web.Adresse("LANVINIA_DEEPL", schluessel.EndsWith(":fx") ? "https://api-free.deepl.com" : "https://api.deepl.com") + "/v2/translate")
        { Content = new StringContent(new JsonObject { ["text"] = new JsonArray(text), ["target_lang"] = ziel }.ToJsonString(), Encoding.UTF8, "application/json") };
        anfrage.Headers.TryAddWithoutValidation("Authorization", "DeepL-Auth-Key " + schluessel);
        // Only the first translation is used; missing fields give empty strings.
        JsonNode? t = (await Web.Json(await Web.Http.SendAsync(anfrage), "DeepL"))?["translations"]?[0];
        return new JsonObject { ["text"] = (string?)t?["text"] ?? "", ["quellsprache"] = (string?)t?["detected_source_language"] ?? "" };
    }
}

/// <summary>Übersetzen ohne Schlüssel.</summary>
public static class FreiUebersetzen
{
    public static async Task<JsonObject> Text(string text, string ziel)
    {
        // Der freie Google-Übersetzer erkennt die Quellsprache selbst (sl=auto); der Text geht im Rumpf, lange Mails passen nicht in die Adresse.
        JsonNode? a = await Web.Json(await Web.Http.PostAsync(Web.Adresse("LANVINIA_UEBERSETZEN", "https://translate.googleapis.com")
            + "/translate_a/single?client=gtx&sl=auto&dt=t&tl=" + Uri.EscapeDataString(ziel),
            new FormUrlEncodedContent(new Dictionary<string, string> { ["q"] = text })), "Der Übersetzer");
        // [[[übersetzt, original, ...], ...], null, quellsprache]
        string uebersetzt = string.Concat((a?[0] as JsonArray ?? new JsonArray()).Select(s => (string?)s?[0]));
        // The detected source language sits at index 2 of the top-level array and is upper-cased
        // to match DeepL's codes.
        return new JsonObject { ["text"] = uebersetzt, ["quellsprache"] = ((string?)a?[2] ?? "").ToUpperInvariant(), ["anbieter"] = "Google Übersetzer (frei)" };
    }
}

/// <summary>Prüft Links, Domains und Adressen gegen Domainlisten und Google Web Risk.</summary>
public static class Sicherheitscheck
{
    /// <summary>
    /// Maps a list URL to its expiry time and its set of domains; every access holds a lock on this
    /// dictionary.
    /// </summary>
    private static readonly Dictionary<string, (DateTime bis, HashSet<string> liste)> listen = new();

    public static async Task<object> GesamtPruefen(string eingabe)
    {
        (Uri ziel, bool istAdresse) = Ziel(eingabe);
        List<QuellenErgebnis> quellen = new();
        foreach ((string quelle, string url) in new[] {
            ("CERT Polska", Web.Adresse("LANVINIA_CERT", "https://hole.cert.pl/domains/v2/domains.txt")),
            ("Phishing.Database", Web.Adresse("LANVINIA_PHISHING", "https://raw.githubusercontent.com/Phishing-Database/Phishing.Database/master/phishing-domains-ACTIVE.txt")) })
            try
            {
                // IdnHost gives the ASCII form of the host, so internationalized names are
                // compared in the form the lists use.
                string treffer = CertTreffer(await Liste(url), ziel.IdnHost);
                quellen.Add(treffer != "" ? new(quelle, "warnung", treffer + " steht auf der Liste von " + quelle + ".", treffer, Array.Empty<string>())
                                          : new(quelle, "keinTreffer", "Nicht auf der Liste von " + quelle + ".", null, Array.Empty<string>()));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Only network errors and timeouts are turned into a result; other exceptions
                // propagate to the caller.
                quellen.Add(new(quelle, "nichtGeprueft", "Liste nicht abrufbar: " + Fehler.Text(ex), null, Array.Empty<string>()));
            }
        // A warning outweighs everything. If one list matches and the other is unreachable, the
        // status is still "warnung".
        string status = quellen.Any(q => q.Status == "warnung") ? "warnung" : quellen.Any(q => q.Status == "nichtGeprueft") ? "teilweiseGeprueft" : "keinTreffer";
        return new { status, hinweis = status switch {
                "warnung" => "Die Domain steht auf einer Liste bekannter Betrugs- und Phishing-Seiten.",
                "teilweiseGeprueft" => "Nicht alle Listen waren abrufbar.",
                _ => "Auf keiner Liste gefunden. Das ist keine Garantie, dass die Seite sicher ist." },
            quelle = "CERT Polska und Phishing.Database", ziel = ziel.IdnHost, istAdresse, quellen };
    }

    /// <summary>Die Domainliste einer Quelle, eine Stunde lang aus dem Speicher.</summary>
    private static async Task<HashSet<string>> Liste(string url)
    {
        // The lock is held only for the lookup, not during the download, so two callers may both
        // fetch the same list; the later one overwrites the entry.
        lock (listen) if (listen.TryGetValue(url, out var l) && l.bis > DateTime.UtcNow) return l.liste;
        string text = await Web.Http.GetStringAsync(url);
        // Trim also removes the carriage return of CRLF lines; blank lines and lines starting with
        // # are ignored, and matching ignores case.
        HashSet<string> liste = new(text.Split('\n').Select(z => z.Trim().TrimEnd('.')).Where(z => z != "" && !z.StartsWith("#")), StringComparer.OrdinalIgnoreCase);
        lock (listen) listen[url] = (DateTime.UtcNow.AddHours(1), liste);
        return liste;
    }

    public static Task<Ergebnis> Pruefen(string url, string schluessel) =>
        Fragen("Google Web Risk", url, uri => Web.Http.GetAsync(Web.Adresse("LANVINIA_WEBRISK", "https://webrisk.googleapis.com")
            + "/v1/uris:search?threatTypes=MALWARE&threatTypes=SOCIAL_ENGINEERING&threatTypes=UNWANTED_SOFTWARE&uri="
            + Uri.EscapeDataString(uri) + "&key=" + Uri.EscapeDataString(schluessel)));

    /// <summary>Eine Web-Risk-Abfrage (direkt oder über einen Server); kann sie nicht fragen, ist das Ergebnis "nichtGeprueft".</summary>
    internal static async Task<Ergebnis> Fragen(string quelle, string eingabe, Func<string, Task<HttpResponseMessage>> senden)
    {
        try
        {
            JsonArray? typen = (await Web.Json(await senden(Ziel(eingabe).Item1.AbsoluteUri), quelle))?["threat"]?["threatTypes"] as JsonArray;
            List<string> gefahren = typen?.Select(t => (string)t!).ToList() ?? new();
            // A response without threat.threatTypes counts as "keinTreffer".
            return gefahren.Count > 0 ? new(quelle, "warnung", quelle + " meldet: " + string.Join(", ", gefahren) + ".", gefahren)
                                      : new(quelle, "keinTreffer", quelle + " kennt keine Bedrohung für diese Adresse.", gefahren);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            // InvalidOperationException carries a usable message, such as a rejected key from
            // Web.Json or invalid input from Ziel; other failures get a generic text.
            return new(quelle, "nichtGeprueft", ex is InvalidOperationException ? ex.Message : quelle + " ist nicht erreichbar.", Array.Empty<string>());
        }
    }

    /// <summary>Das Ziel einer Eingabe: ein Link, eine Domain oder eine E-Mail-Adresse (geprüft wird deren Domain).</summary>
    public static (Uri, bool istAdresse) Ziel(string eingabe)
    {
        string e = Regex.Replace(eingabe.Trim(), "^mailto:", "", RegexOptions.IgnoreCase);
        // Treated as an e-mail address only when there is exactly one @ and no whitespace, '/' or
        // ':' in the local part.
        bool adresse = Regex.IsMatch(e, @"^[^@\s/:]+@[^@\s/]+$");
        string roh = adresse ? "https://" + e.Substring(e.IndexOf('@') + 1) + "/" : e.Contains("://") ? e : "https://" + e;
        // The host must contain a dot, so "localhost" or a single label is rejected.
        if (Uri.TryCreate(roh, UriKind.Absolute, out Uri? uri) && uri.Scheme is "http" or "https" && uri.Host.Contains('.'))
            return (uri, adresse);
        throw new InvalidOperationException("Bitte einen Link, eine Domain oder eine E-Mail-Adresse eingeben.");
    }

    /// <summary>Der Listeneintrag, der den Host selbst oder eine übergeordnete Domain nennt (nie die TLD allein), sonst "".</summary>
    public static string CertTreffer(HashSet<string> liste, string host)
    {
        // Drops one label from the left per step while a dot remains. For a.b.example.com, it
        // checks a.b.example.com, then b.example.com, then example.com, but never com.
        for (string h = host.Trim().TrimEnd('.').ToLowerInvariant(); h.Contains('.'); h = h.Substring(h.IndexOf('.') + 1))
            if (liste.Contains(h)) return h;
        return "";
    }

    /// <summary>
    /// Status is "warnung", "keinTreffer" or "nichtGeprueft"; Gefahren lists the threat types
    /// reported by the service.
    /// </summary>
    public sealed record Ergebnis(string Quelle, string Status, string Hinweis, IReadOnlyList<string> Gefahren);
    /// <summary>
    /// Treffer is the matching list entry, or null when nothing matched or the list could not be
    /// fetched.
    /// </summary>
    public sealed record QuellenErgebnis(string Quelle, string Status, string Hinweis, string? Treffer, IReadOnlyList<string> Gefahren);
}
