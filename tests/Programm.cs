using System.Diagnostics;

namespace LanviNia.Tests;

/// <summary>Startet das gebaute LanviNia.exe unter Mono, wie der Startbefehl der README.</summary>
internal static class Programm
{
    // tests/bin/<Konfiguration>/net48 -> 002_LanviNia/bin/<Konfiguration>/net48
    public static string Exe => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "002_LanviNia", "bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48", "LanviNia.exe"));

    public static Process Starten(Dictionary<string, string> umgebung, string argumente = "")
    {
        var si = new ProcessStartInfo("mono", $"\"{Exe}\" {argumente}") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var e in umgebung) si.EnvironmentVariables[e.Key] = e.Value;
        return Process.Start(si);
    }
}
