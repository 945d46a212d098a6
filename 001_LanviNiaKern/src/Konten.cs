using System.Text.Json.Serialization;

namespace LanviNia.Kern;

/// <summary>konten.json im Datenordner.</summary>
public sealed class Konten
{
    private readonly string datenOrdner;
    public Konten(string datenOrdner) { this.datenOrdner = datenOrdner; }

    public List<Konto> Alle() => throw new NotImplementedException();
    public Konto? Holen(string id) => throw new NotImplementedException();
    public void Speichern(Konto konto) => throw new NotImplementedException();
    public void Entfernen(string id) => throw new NotImplementedException();
    public void Reihenfolge(List<string> ids) => throw new NotImplementedException();
}

public sealed class Konto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Absender { get; set; } = "";
    public string Adresse { get; set; } = "";
    public Server Eingang { get; set; } = new();
    public Server Ausgang { get; set; } = new();
    [JsonIgnore] public string KennwortKlar => throw new NotImplementedException();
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
