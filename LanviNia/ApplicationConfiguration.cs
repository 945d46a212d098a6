namespace LanviNia;

/// <summary>Auf net48 erzeugt der Compiler das nicht: hier von Hand.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
