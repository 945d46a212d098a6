using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanviNia.Kern;

/// <summary>konten.json im Datenordner.</summary>
public sealed class Konten
{
    private readonly string datei;
    public Konten(string datenOrdner) { datei = Path.Combine(datenOrdner, "konten.json"); }

    /// <summary>Jeder Aufruf liest die Datei neu: so sieht jeder den Stand, den der letzte geschrieben hat.</summary>
    public List<Konto> Alle()
    {
        lock (datei) return File.Exists(datei) ? JsonSerializer.Deserialize<List<Konto>>(File.ReadAllBytes(datei), Dienst.Json) ?? new() : new();
    }

    public Konto? Holen(string id) => Alle().FirstOrDefault(k => k.Id == id);

    /// <summary>Ersetzt das Konto mit derselben Id an seiner Stelle, ein neues kommt ans Ende.</summary>
    public void Speichern(Konto konto) => Aendern(l => { var i = l.FindIndex(k => k.Id == konto.Id); if (i < 0) l.Add(konto); else l[i] = konto; });

    public void Entfernen(string id) => Aendern(l => l.RemoveAll(k => k.Id == id));

    /// <summary>Die genannten Konten in dieser Folge vorn, nicht genannte behalten ihre Folge dahinter.</summary>
    public void Reihenfolge(List<string> ids) => Aendern(l =>
    {
        var neu = l.OrderBy(k => ids.IndexOf(k.Id) is var i && i < 0 ? int.MaxValue : i).ToList();
        l.Clear(); l.AddRange(neu);
    });

    private void Aendern(Action<List<Konto>> aenderung)
    {
        lock (datei)
        {
            var l = Alle();
            aenderung(l);
            File.WriteAllText(datei, JsonSerializer.Serialize(l, Dienst.Json));
        }
    }
}

public sealed class Konto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Absender { get; set; } = "";
    public string Adresse { get; set; } = "";
    public Server Eingang { get; set; } = new();
    public Server Ausgang { get; set; } = new();
    /// <summary>Das Kennwort, geschützt mit Kennwort.Schuetzen.</summary>
    public string KennwortGeschuetzt { get; set; } = "";
    [JsonIgnore] public string KennwortKlar => Kennwort.Lesen(KennwortGeschuetzt);
}

public sealed class Server
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Sicher { get; set; } = "";
    public string Benutzer { get; set; } = "";
}

/// <summary>Was die Oberfläche zum Senden oder als Entwurf schickt.</summary>
public sealed class Entwurf
{
    public string An { get; set; } = "";
    public string Cc { get; set; } = "";
    public string Bcc { get; set; } = "";
    public string? Betreff { get; set; }
    public string? Text { get; set; }
    public string? Html { get; set; }
    public string Art { get; set; } = "";
    public List<Teil> Anhaenge { get; set; } = new();

    public sealed class Teil
    {
        public long AusMail { get; set; }
        public int Nr { get; set; } = -1;
        public string Pfad { get; set; } = "";
        public string Name { get; set; } = "";
        public string Daten { get; set; } = "";
        public string Typ { get; set; } = "";
    }
}
