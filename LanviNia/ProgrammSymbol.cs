namespace LanviNia;

internal static class ProgrammSymbol
{
    /// <summary>Das Programmsymbol aus den eingebetteten Ressourcen, null, wenn es fehlt.</summary>
    public static Icon? Laden()
    {
        using var s = typeof(ProgrammSymbol).Assembly.GetManifestResourceStream("LanviNia.ico");
        return s is null ? null : new Icon(s);
    }
}
