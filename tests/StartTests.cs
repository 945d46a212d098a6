/*
 * Checks two start-up helpers: the pixel size of the reminder preview image, and that teaching the
 * dictionary a word stores it once while refusing blank input and two words.
 */
namespace LanviNia.Tests;

public class StartTests
{
    [Fact]
    public void ErinnerungsprobeSchreibtVierStileZweiMalZwei()
    {
        using var bild = Programm.Probe("LANVINIA_ERINNERUNGSPROBE");
        // Drei Termine: 64 + 3·78 + 80 = 378 hoch, 540 breit; zwei mal zwei mit 20 px Rand.
        Assert.Equal((540 * 2 + 60, 378 * 2 + 60), (bild.Width, bild.Height));
    }

    [Fact]
    public void LernenSchreibtDasWortEinmalUndLehntLeeresUndZweiWorteAb()
    {
        var wort = Programm.Wort();
        Assert.True(Ok(Woerterbuch.Lernen(wort)));
        Assert.True(Ok(Woerterbuch.Lernen(" " + wort + " ")));
        Assert.Single(Programm.Gelernt(), wort);
        Assert.False(Ok(Woerterbuch.Lernen(" ")));
        Assert.False(Ok(Woerterbuch.Lernen("zwei Worte")));
    }

    /// <summary>
    /// Reads the ok property by reflection, because the answer is typed only as object.
    /// </summary>
    static bool Ok(object antwort) => (bool)antwort.GetType().GetProperty("ok").GetValue(antwort);
}
