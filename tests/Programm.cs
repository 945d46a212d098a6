/*
 * Test helpers that start the built program under mono with extra environment variables and read
 * back what it produces: the probe PNG, unique names and words, and the lines of the user spelling
 * dictionary.
 */
using System.Diagnostics;
using System.Drawing;

namespace LanviNia.Tests;

/// <summary>Startet das gebaute LanviNia.exe unter Mono, wie der Startbefehl der README.</summary>
internal static class Programm
{
    // tests/bin/<Konfiguration>/net48 -> LanviNia/bin/<Konfiguration>/net48
    public static string Exe => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "LanviNia", "bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48", "LanviNia.exe"));

    public static Process Starten(Dictionary<string, string> umgebung, string argumente = "")
    {
        // The arguments follow the quoted exe path, and standard output and error are redirected.
        var si = new ProcessStartInfo("mono", $"\"{Exe}\" {argumente}") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        // These variables are added to the inherited environment, and a listed key replaces an
        // inherited one.
        foreach (var e in umgebung) si.EnvironmentVariables[e.Key] = e.Value;
        return Process.Start(si);
    }

    /// <summary>Das PNG, das das Programm mit der Probe-Variablen v schreibt.</summary>
    public static Bitmap Probe(string v)
    {
        // A random file name in the temp folder, so that runs never share an image.
        var png = Path.Combine(Path.GetTempPath(), Neu() + ".png");
        using var p = Starten(new() { [v] = png });
        // The test fails if the program does not exit within 60 seconds; only then is the PNG
        // loaded.
        Assert.True(p.WaitForExit(60000));
        return new Bitmap(png);
    }

    public static string Neu() => Guid.NewGuid().ToString("N");
    /// <summary>
    /// "Lanvi" plus eight hex digits gives a 13-character word that no dictionary already holds.
    /// </summary>
    public static string Wort() => "Lanvi" + Neu().Substring(0, 8);

    /// <summary>Die Wörter im Benutzerwörterbuch, das Woerterbuch.Lernen schreibt.</summary>
    public static string[] Gelernt() => File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Spelling", "de-DE", "default.dic"), System.Text.Encoding.Unicode);
}
