using System.Text.Json;
using System.Text.Json.Nodes;
using LanviNia.Kern;

// Die Tests teilen Datenordner-Einstellungen und Server: nacheinander, nicht nebeneinander.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LanviNia.Tests;

/// <summary>Ein Host, der festhält, was der Dienst von ihm wollte, und Dialoge mit vorbereiteten Antworten beantwortet.</summary>
internal sealed class TestHost : IHost
{
    public readonly List<string> Toene = new(), Geoeffnet = new();
    public readonly List<List<NeueMail>> Mails = new();
    public readonly List<IReadOnlyList<Erinnerung>> Hinweise = new(), Offen = new();
    /// <summary>Was der nächste Datei-, Ordner- oder Speichern-Dialog liefert.</summary>
    public List<string> Dateien = new();
    public string? Ordner, Speichern;
    public bool Standard, AutostartIst;
    public bool? Explorer;

    public void Ton(string ton) { lock (Toene) Toene.Add(ton); }
    public void KalenderHinweis(IReadOnlyList<Erinnerung> termine) { lock (Hinweise) Hinweise.Add(termine); }
    public void Erinnerungen(IReadOnlyList<Erinnerung> offen, bool vorholen) { lock (Offen) Offen.Add(offen); }
    public void NeueMails(List<NeueMail> mails) { lock (Mails) Mails.Add(mails); }
    public Task<List<string>> DateienWaehlen(string? titel, string? filter) => Task.FromResult(Dateien);
    public Task<string?> OrdnerWaehlen() => Task.FromResult(Ordner);
    public Task<string?> SpeichernUnter(string vorschlag) => Task.FromResult(Speichern);
    public void Oeffnen(string pfadOderUrl) { lock (Geoeffnet) Geoeffnet.Add(pfadOderUrl); }
    public void ExplorerMenue(bool an) => Explorer = an;
    public bool MailStandard => Standard;
    public void MailStandardFestlegen() => Standard = true;
    public void Autostart(bool an) => AutostartIst = an;
    public bool AutostartAn => AutostartIst;
}

/// <summary>Ein Dienst auf einem frischen Datenordner, wie das Programm ihn anlegt, und Aufrufe wie von der Oberfläche.</summary>
internal sealed class TestDienst : IDisposable
{
    public readonly string Ordner = Path.Combine(Path.GetTempPath(), "lanvinia-test-" + Guid.NewGuid().ToString("N"));
    public readonly TestHost Host = new();
    public readonly List<string> Ereignisse = new();
    public Dienst Dienst { get; private set; }

    public TestDienst()
    {
        Directory.CreateDirectory(Ordner);
        // Die Lizenzdaten liegen wie beim Start mit eigenem Datenordner in einer Datei.
        Lizenz.RegistryErsatz = Path.Combine(Ordner, "lizenz-testprofil.json");
        Dienst = Neu();
    }

    private Dienst Neu()
    {
        var d = new Dienst(Ordner, Host);
        d.Ereignis += e => { lock (Ereignisse) Ereignisse.Add(e); };
        return d;
    }

    /// <summary>Ein neuer Dienst auf demselben Ordner, wie nach einem Neustart.</summary>
    public void Neustart() { Dienst.Dispose(); Dienst = Neu(); }

    /// <summary>Die ganze Antwort auf einen Aufruf {m, p}.</summary>
    public async Task<JsonObject> Antwort(string m, object? p = null) =>
        JsonNode.Parse(await Dienst.Aufruf(JsonSerializer.Serialize(new { id = 1, m, p })))!.AsObject();

    /// <summary>Das Ergebnis d eines Aufrufs, der gelingen muss.</summary>
    public async Task<JsonNode?> Rufen(string m, object? p = null)
    {
        var a = await Antwort(m, p);
        if ((bool?)a["ok"] != true) throw new Xunit.Sdk.XunitException(m + ": " + a["fehler"]);
        return a["d"];
    }

    /// <summary>Der Fehlertext eines Aufrufs, der scheitern muss.</summary>
    public async Task<string> Fehler(string m, object? p = null)
    {
        var a = await Antwort(m, p);
        if ((bool?)a["ok"] != false) throw new Xunit.Sdk.XunitException(m + " hätte scheitern sollen: " + a["d"]?.ToJsonString());
        return (string)a["fehler"]!;
    }

    public void Dispose()
    {
        try { Dienst.Dispose(); } catch { }
        try { Directory.Delete(Ordner, true); } catch { }
    }
}
