using System.Drawing;

namespace LanviNia.Tests;

public class StartTests
{
    [Fact]
    public void ErinnerungsprobeSchreibtVierStileZweiMalZwei()
    {
        var png = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        using var p = Programm.Starten(new() { ["LANVINIA_ERINNERUNGSPROBE"] = png });
        Assert.True(p.WaitForExit(60000));
        using var bild = new Bitmap(png);
        // Drei Termine: 64 + 3·78 + 80 = 378 hoch, 540 breit; zwei mal zwei mit 20 px Rand.
        Assert.Equal((540 * 2 + 60, 378 * 2 + 60), (bild.Width, bild.Height));
    }

    [Fact]
    public void LernenSchreibtDasWortEinmalUndLehntLeeresUndZweiWorteAb()
    {
        var wort = "Lanvi" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Assert.True(Ok(Woerterbuch.Lernen(wort)));
        Assert.True(Ok(Woerterbuch.Lernen(" " + wort + " ")));
        var datei = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Spelling", "de-DE", "default.dic");
        Assert.Single(File.ReadAllLines(datei, System.Text.Encoding.Unicode), wort);
        Assert.False(Ok(Woerterbuch.Lernen(" ")));
        Assert.False(Ok(Woerterbuch.Lernen("zwei Worte")));
    }

    private static bool Ok(object antwort) => (bool)antwort.GetType().GetProperty("ok").GetValue(antwort);
}
