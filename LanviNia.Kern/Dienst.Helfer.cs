using System.Text.Json;
using System.Text.Json.Nodes;
using MimeKit;

namespace LanviNia.Kern;

/// <summary>Die Helfer, die die Aufträge in Dienst.Auftraege.cs beantworten.</summary>
public sealed partial class Dienst
{
    /// <summary>Die Optionen jeder Antwort und jeder gespeicherten Datei.</summary>
    /// <remarks>Die Oberfläche schickt und liest camelCase; Umlaute bleiben lesbar.</remarks>
    public static JsonSerializerOptions Json { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Beendet die Schleifen im Hintergrund und schließt jedes Postfach.</summary>
    public void Dispose()
    {
        lebenszeit.Cancel();
        foreach (var pf in postfaecher.Values) try { pf.Dispose(); } catch { }
        postfaecher.Clear();
    }

    /// <summary>Die Konten ohne Kennwort.</summary>
    private object KontenInfo() => Konten.Alle().Select(k => new { k.Id, k.Name, k.Absender, k.Adresse, k.Eingang, k.Ausgang }).ToList();

    /// <summary>Alle Ordner mit der Zahl ihrer Mails und der ungelesenen, in der Folge der Konten.</summary>
    private object OrdnerInfo()
    {
        var folge = Konten.Alle().Select(k => k.Id).ToList();
        return Ablage.Abfrage("SELECT o.id, o.konto, o.pfad, o.rolle, o.sichtbar, (SELECT COUNT(*) FROM mails m WHERE m.ordner=o.id) AS anzahl, " +
                "(SELECT COUNT(*) FROM mails m WHERE m.ordner=o.id AND m.gelesen=0) AS ungelesen FROM ordner o ORDER BY o.pfad")
            .OrderBy(o => folge.IndexOf((string)o["konto"]!)).ToList();
    }

    /// <summary>Was die Oberfläche zur Lizenz zeigt; der Token selbst bleibt im Kern.</summary>
    private object LizenzInfo()
    {
        var z = Lizenz.Zustand();
        return new { status = (string?)z["status"], probeTage = (int?)z["probeTage"], darf = (bool?)z["darf"], token = (string?)z["token"] != "" };
    }
}
