namespace LanviNia.Kern;

public static class Fehler
{
    /// <summary>
    /// Die Meldung, die die Oberfläche zu einer Ausnahme zeigt: die innerste, die etwas sagt. Hüllen wie
    /// "One or more errors occurred" oder "An error occurred while sending the request" tragen den Grund innen.
    /// </summary>
    public static string Text(Exception ex)
    {
        var text = ex.Message;
        for (var e = ex.InnerException; e != null; e = e.InnerException)
            if (!string.IsNullOrWhiteSpace(e.Message)) text = e.Message;
        return text;
    }
}
