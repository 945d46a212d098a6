namespace LanviNia.Kern;

/// <summary>Schützt Kennwörter und Schlüssel für den angemeldeten Benutzer.</summary>
public static class Kennwort
{
    public static string Schuetzen(string klar) => throw new NotImplementedException();
    public static string Lesen(string geschuetzt) => throw new NotImplementedException();
}
