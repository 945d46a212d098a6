namespace LanviNia.Kern;

public static class EmlExport
{
    /// <summary>Der Dateiname aus dem Betreff, gekürzt, damit der Pfad unter der Windows-Grenze bleibt.</summary>
    public static string Name(string betreff) =>
        (string.IsNullOrWhiteSpace(betreff) ? "E-Mail" : Dienst.Sicherer(betreff.Length > 100 ? betreff[..100] : betreff)) + ".eml";

    /// <summary>Der Pfad im Ordner, den es noch nicht gibt: "name.eml", sonst "name (2).eml", "name (3).eml" …</summary>
    public static string FreierPfad(string ordner, string name)
    {
        var ziel = Path.Combine(ordner, name);
        for (int n = 2; File.Exists(ziel); n++) ziel = Path.Combine(ordner, $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}");
        return ziel;
    }

    /// <summary>Kopiert die gespeicherte Mail. Einzeln hat der Speichern-Dialog das Überschreiben schon bestätigt;
    /// bei mehreren ist der Name frei und bleibt es: eine Datei, die inzwischen dort liegt, wird nicht überschrieben.</summary>
    public static async Task Schreiben(string quelle, string ziel, bool einzeln)
    {
        using var q = File.OpenRead(quelle);
        using var z = new FileStream(ziel, einzeln ? FileMode.Create : FileMode.CreateNew);
        await q.CopyToAsync(z);
    }
}
