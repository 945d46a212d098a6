using System.Text.Json.Nodes;

namespace LanviNia.Kern;

/// <summary>GIF-Suche über KLIPY.</summary>
public static class GifSuche
{
    public static Task<JsonObject> Suchen(Einstellungen einstellungen, string q, int seite, string sprache) => throw new NotImplementedException();
    public static Task<JsonObject> KlipySuchen(string schluessel, string q, int seite, string sprache) => throw new NotImplementedException();
    public static Task<object> Laden(string url) => throw new NotImplementedException();
}

/// <summary>Übersetzen mit DeepL.</summary>
public static class Uebersetzen
{
    public static HashSet<string> Ziele => throw new NotImplementedException();
    public static Task<JsonObject> Text(string schluessel, string text, string ziel) => throw new NotImplementedException();
}

/// <summary>Übersetzen ohne Schlüssel.</summary>
public static class FreiUebersetzen
{
    public static Task<JsonObject> Text(string text, string ziel) => throw new NotImplementedException();
}

/// <summary>Prüft Links, Domains und Adressen gegen Domainlisten und Google Web Risk.</summary>
public static class Sicherheitscheck
{
    public static Task<object> GesamtPruefen(string eingabe) => throw new NotImplementedException();
    public static Task<Ergebnis> Pruefen(string url, string schluessel) => throw new NotImplementedException();
    public static (Uri, bool istAdresse) Ziel(string eingabe) => throw new NotImplementedException();
    public static string CertTreffer(HashSet<string> liste, string host) => throw new NotImplementedException();

    public sealed record Ergebnis(string Quelle, string Status, string Hinweis, IReadOnlyList<string> Gefahren);
    public sealed record QuellenErgebnis(string Quelle, string Status, string Hinweis, string? Treffer, IReadOnlyList<string> Gefahren);
}
