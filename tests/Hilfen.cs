global using System.Text.Json.Nodes;
global using LanviNia.Kern;
global using Xunit;
using System.Text.Json;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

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
        JsonNode.Parse(await Dienst.Aufruf(JsonSerializer.Serialize(new { id = 1, m, p }))).AsObject();

    /// <summary>Das Ergebnis d eines Aufrufs, der gelingen muss.</summary>
    public async Task<JsonNode?> Rufen(string m, object? p = null)
    {
        var a = await Antwort(m, p);
        Assert.True((bool)a["ok"], m + ": " + a["fehler"]);
        return a["d"];
    }

    /// <summary>Der Fehlertext eines Aufrufs, der scheitern muss.</summary>
    public async Task<string> Fehler(string m, object? p = null)
    {
        var a = await Antwort(m, p);
        Assert.False((bool)a["ok"], m + " hätte scheitern sollen: " + a["d"]?.ToJsonString());
        return (string)a["fehler"];
    }

    /// <summary>Ändert ein Feld der gespeicherten Lizenzdaten (Probebeginn).</summary>
    public void Lizenzdaten(string feld, string wert)
    {
        var l = JsonNode.Parse(File.ReadAllText(Lizenz.RegistryErsatz));
        l[feld] = wert;
        File.WriteAllText(Lizenz.RegistryErsatz, l.ToJsonString());
    }

    public void Dispose()
    {
        try { Dienst.Dispose(); } catch { }
        try { Directory.Delete(Ordner, true); } catch { }
    }
}

/// <summary>Grundlage der Testklassen: ein frischer TestDienst je Test und kurze Aufrufe.</summary>
public abstract class DienstTest : IDisposable
{
    private protected readonly TestDienst t = new();
    public void Dispose() => t.Dispose();
    protected async Task<JsonNode> R(string m, object? p = null) => (await t.Rufen(m, p))!;
    protected string Pfad(string name) => Path.Combine(t.Ordner, name);
    protected string Datei(string name, string inhalt) { File.WriteAllText(Pfad(name), inhalt); return Pfad(name); }
    protected static string Env(string n) => Environment.GetEnvironmentVariable(n);
    /// <summary>Die Felder k von n, mit | verbunden.</summary>
    protected static string Felder(JsonNode n, params string[] k) => string.Join("|", k.Select(x => n[x]?.ToString()));
}

/// <summary>Gegen Dovecot und aiosmtpd aus stubs/dienste/mail.sh; jeder Test beginnt mit leeren Postfächern von anna und bert (Kennwort: Name + "-geheim").</summary>
public abstract class MailTest : DienstTest
{
    protected static readonly int Imap = Port("IMAP"), Smtp = Port("SMTP");
    static int Port(string n) => int.Parse(Env("LANVINIA_TEST_" + n));

    protected MailTest()
    {
        foreach (var n in new[] { "anna", "bert" })
            try { Directory.Delete(Path.Combine(Env("LANVINIA_LAUF"), "mail", n + "@localhost"), true); } catch (DirectoryNotFoundException) { }
    }

    protected static async Task Senden(string betreff, MimeEntity? inhalt = null, string an = "anna")
    {
        using var c = new SmtpClient();
        await c.ConnectAsync("127.0.0.1", Smtp, SecureSocketOptions.None);
        await c.SendAsync(new MimeMessage(new[] { MailboxAddress.Parse("c@example.org") }, new[] { MailboxAddress.Parse(an + "@localhost") }, betreff, inhalt ?? new TextPart { Text = "Hallo " + betreff }));
    }

    /// <summary>Speichert das Konto n@localhost unter der id n.</summary>
    protected Task<JsonNode> Konto(string n, string? kennwort = null) => R("kontoSpeichern", new
    {
        id = n, adresse = n + "@localhost", kennwort = kennwort ?? n + "-geheim",
        eingang = new { host = "127.0.0.1", port = Imap }, ausgang = new { host = "127.0.0.1", port = Smtp },
    });

    protected async Task BeideKonten() { await Konto("anna"); await Konto("bert"); }

    protected async Task<long> OrdnerId(string k, string rolle) => (long)(await R("ordner")).AsArray().First(o => (string)o["konto"] == k && (string)o["rolle"] == rolle)["id"];

    /// <summary>Die Mails eines Ordners, neueste zuerst, wahlweise nur die mit diesem Betreff.</summary>
    protected async Task<List<long>> Ids(string k, string rolle = "posteingang", string? betreff = null) =>
        (await R("liste", new { ordner = await OrdnerId(k, rolle) })).AsArray().Where(m => betreff == null || (string)m["betreff"] == betreff).Select(m => (long)m["id"]).ToList();
}
