namespace LanviNia.Kern;

public static class Fehler
{
    /// <summary>Die Meldung, die die Oberfläche zu einer Ausnahme zeigt.</summary>
    public static string Text(Exception ex) => throw new NotImplementedException();
}
