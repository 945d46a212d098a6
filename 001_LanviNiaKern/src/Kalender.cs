using System.Text.Json.Nodes;

namespace LanviNia.Kern;

/// <summary>Kalender und Termine in mail.db: lokal, Abos, CalDAV und Geburtstage, dazu die Erinnerungen.</summary>
public sealed class Kalender
{
    private readonly Ablage ablage;
    private readonly Adressbuch adressbuch;
    public Kalender(Ablage ablage, Adressbuch adressbuch) { this.ablage = ablage; this.adressbuch = adressbuch; }

    public void DoppelteZusammenfassen() => throw new NotImplementedException();
    public void Aufraeumen(DateTime jetzt) => throw new NotImplementedException();
    public List<KalenderZugang> Zugaenge() => throw new NotImplementedException();
    public List<Eintrag> Alle() => throw new NotImplementedException();
    public Task Abgleichen() => throw new NotImplementedException();
    public Stand Pruefen(DateTime jetzt) => throw new NotImplementedException();
    public void Beenden(IEnumerable<string> schluessel) => throw new NotImplementedException();
    public void Spaeter(IEnumerable<string> schluessel, int minuten, DateTime jetzt) => throw new NotImplementedException();
    public void GeburtstageNeu() => throw new NotImplementedException();
    public object Liste(string von, string bis) => throw new NotImplementedException();
    public object Termin(string id) => throw new NotImplementedException();
    public object EigeneErinnerung(string id) => throw new NotImplementedException();
    public void EigeneErinnerungSpeichern(string id, JsonObject? melden) => throw new NotImplementedException();
    public Task<string> TerminSpeichern(JsonObject p) => throw new NotImplementedException();
    public Task TerminLoeschen(string id, bool nurDieses, string? vorkommen) => throw new NotImplementedException();
    public object Einstellen(string id, JsonObject p) => throw new NotImplementedException();
    public object NeuerLokaler(string name, string farbe) => throw new NotImplementedException();
    public void Entfernen(string id) => throw new NotImplementedException();
    public Task<KalenderZugang> Verbinden(string art, string adresse, string benutzer, string kennwort, string? id) => throw new NotImplementedException();
    public Task<string> AnmeldungStarten(string adresse) => throw new NotImplementedException();
    public Task<KalenderZugang?> AnmeldungStand() => throw new NotImplementedException();
    public void ZugangEntfernen(string id) => throw new NotImplementedException();
    public Task<object> AboAnlegen(string url, string name, string farbe) => throw new NotImplementedException();
    public Task<int> Importieren(string kalender, string ics) => throw new NotImplementedException();

    public sealed class Eintrag
    {
        public string Quelle { get; set; } = "";
    }

    public sealed record Stand(string? Ton, List<Erinnerung> Neu, List<Erinnerung> Offen, bool Vorholen);
}

public sealed class KalenderZugang
{
    public string Id { get; set; } = "";
    public string Art { get; set; } = "";
    public string Adresse { get; set; } = "";
    public string Benutzer { get; set; } = "";
    public string Fehler { get; set; } = "";
}

/// <summary>Die mitgelieferten Töne.</summary>
public static class LanvedorToene
{
    public sealed record Ton(string Id, string De, string En);
    public static IReadOnlyList<Ton> Liste => throw new NotImplementedException();
    public static bool Gibt(string name) => throw new NotImplementedException();
}
