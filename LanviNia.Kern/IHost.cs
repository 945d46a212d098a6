namespace LanviNia.Kern;

/// <summary>Was der Dienst vom Programmfenster braucht: Töne, Hinweise, Dialoge und die Anbindung an Windows.</summary>
public interface IHost
{
    void Ton(string ton);
    void KalenderHinweis(IReadOnlyList<Erinnerung> termine);
    void Erinnerungen(IReadOnlyList<Erinnerung> offen, bool vorholen);
    void NeueMails(List<NeueMail> mails);
    Task<List<string>> DateienWaehlen(string? titel, string? filter);
    Task<string?> OrdnerWaehlen();
    Task<string?> SpeichernUnter(string vorschlag);
    void Oeffnen(string pfadOderUrl);
    void ExplorerMenue(bool an);
    bool MailStandard { get; }
    void MailStandardFestlegen();
    void Autostart(bool an);
    bool AutostartAn { get; }
}

/// <summary>Eine neu eingetroffene Mail für den Hinweis.</summary>
public sealed record NeueMail(long Id, string Konto, string KontoName, string VonName, string VonAdresse, string Betreff);

/// <summary>Eine fällige Erinnerung: die Schlüssel zum Beenden und Verschieben, der Termin und wann sie fällig wurde.</summary>
public sealed record Erinnerung(List<string> Schluessel, string TerminId, string Kalender, string Farbe, string Titel,
    string Ort, string Notiz, DateTime Beginn, DateTime Ende, bool Ganztag, DateTime Faellig);
