namespace LanviNia.Kern;

public static class EmlExport
{
    public static string Name(string betreff) => throw new NotImplementedException();
    public static string FreierPfad(string ordner, string name) => throw new NotImplementedException();
    public static Task Schreiben(string quelle, string ziel, bool einzeln) => throw new NotImplementedException();
}
