/*
 * Drives the real main window and the Windows integration. A helper types JSON calls into a fresh
 * window on its own STA thread and collects the replies from the window's log. With it the tests
 * check routing and error replies, learning a word, and registry-backed settings. Other tests pass
 * .eml paths between instances over a named channel and inspect the drawn menu sample image. The
 * registry test removes the per-user mail keys before and after running, so a failed run does not
 * leave them behind.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LanviNia.Tests;

public class FensterTests
{
    // Tippt jede Zeile (' für ") in ein Fenster auf frischem Datenordner, auf eigenem STA-Thread, schickt sie ab und liefert die Antworten aus dem Protokoll.
    static List<JsonObject> Tippen(params string[] zeilen)
    {
        // A unique temp folder per call keeps each window's data apart, and the license store is
        // redirected to a file inside it.
        var ordner = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lanvinia-fenster-" + Programm.Neu())).FullName;
        Lizenz.RegistryErsatz = Path.Combine(ordner, "lizenz-testprofil.json");
        var antworten = new List<JsonObject>();
        Exception? fehler = null;
        var t = new Thread(() =>
        {
            try
            {
                var f = new Hauptfenster(ordner, new EventWaitHandle(false, EventResetMode.AutoReset), false, false, new DateiAufrufe("LanviNia-Test-" + Programm.Neu(), new()));
                f.Show();
                foreach (var z in zeilen)
                {
                    // Counts the log lines before sending so only a reply written afterwards is
                    // taken; waiting gives up after 30 seconds.
                    int vorher = f.Protokoll.Lines.Length, bis = Environment.TickCount + 30000;
                    f.Eingabe.Text = z.Replace('\'', '"');
                    f.Abschicken();
                    string? a;
                    // Pumps the message loop while waiting, because the window lives on this
                    // thread; the first new line starting with the id key is the reply.
                    while ((a = f.Protokoll.Lines.Skip(vorher).FirstOrDefault(l => l.StartsWith("{\"id\""))) == null && Environment.TickCount < bis) { Application.DoEvents(); Thread.Sleep(10); }
                    // On timeout an empty object is added, so there is always one answer per typed
                    // line.
                    antworten.Add(JsonNode.Parse(a ?? "{}").AsObject());
                }
                f.Beenden();
            }
            catch (Exception e) { fehler = e; }
        });
        // Windows Forms needs a single-threaded apartment; an exception caught inside the thread
        // is rethrown here after Join so the test fails.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        return fehler == null ? antworten : throw fehler;
    }

    [Fact]
    public void GetippterAufrufErreichtDenDienstUndSeineAntwortDasProtokoll()
    {
        // In order: start keeps its id 3 and reports the trial, text that is not JSON gives ok
        // false, an unknown method gives an error text, and the setting call still succeeds
        // afterwards.
        var a = Tippen("{'id':3,'m':'start'}", "kein JSON", "{'m':'gibtsNicht'}", "{'m':'einstellung','p':{'s':'ton','w':'aus'}}");
        // Nach den Fehlern geht es weiter.
        Assert.Equal("3|probezeit|false|Unbekannter Aufruf: gibtsNicht|true", $"{a[0]["id"]}|{a[0]["d"]["lizenz"]["status"]}|{a[1]["ok"]}|{a[2]["fehler"]}|{a[3]["d"]}");
    }

    [Fact]
    public void WortLernenBeantwortetDasFensterUeberDasWoerterbuch()
    {
        var wort = Programm.Wort();
        // The whole reply echoes id 5 and wraps the service result in d.
        Assert.Equal("{\"id\":5,\"ok\":true,\"d\":{\"ok\":true}}", Tippen("{'id':5,'m':'wortLernen','p':{'wort':'" + wort + "'}}")[0].ToJsonString());
        Assert.Contains(wort, Programm.Gelernt());
    }

    static void MailStandardWeg()
    {
        // With false as second argument a missing key or value does not throw, so the clean-up
        // also works on a clean profile.
        foreach (var k in new[] { @"Software\Clients\Mail\LanviNia", @"Software\Classes\LanviNia.eml" }) Registry.CurrentUser.DeleteSubKeyTree(k, false);
        foreach (var k in new[] { @"Software\Clients\Mail", @"Software\Classes\.eml" }) using (var s = Registry.CurrentUser.OpenSubKey(k, true)) s?.DeleteValue("", false);
    }

    [Fact]
    public void RegistryAufgabenAendernWasDerNaechsteAufrufMeldet()
    {
        const string menue = @"Software\Classes\SystemFileAssociations\.eml\shell\LanviNia";
        MailStandardWeg();
        try
        {
            var a = Tippen("{'m':'autostart','p':{'an':true}}", "{'m':'autostart'}", "{'m':'autostart','p':{'an':false}}",
                "{'m':'mailStandard'}", "{'m':'mailStandardFestlegen'}", "{'m':'mailStandard'}", "{'m':'explorerMenue','p':{'an':true}}");
            // Expected in order: autostart switched on, queried, switched off; mail default
            // queried before and after setting it; explorer menu switched on.
            Assert.Equal("true true false false true true true", string.Join(" ", a.Select(x => x["d"])));
            // The menu command must end with the quoted file placeholder so the clicked file's
            // path is passed on.
            using (var k = Registry.CurrentUser.OpenSubKey(menue + @"\command")) Assert.EndsWith(" \"%1\"", (string)k.GetValue(""));
            Tippen("{'m':'explorerMenue','p':{'an':false}}");
            Assert.Null(Registry.CurrentUser.OpenSubKey(menue));
        }
        finally { MailStandardWeg(); }
    }

    [Fact]
    public async Task DateiAufrufeUebergibtVorhandeneEmlDateienMitVollemPfad()
    {
        var eml = Path.Combine(Path.GetTempPath(), Programm.Neu() + " Post.EML");
        File.WriteAllText(eml, "");
        var kanal = "LanviNia-Test-" + Programm.Neu();
        var da = new TaskCompletionSource<List<string>>();
        using (var aufrufe = new DateiAufrufe(kanal, new()))
        {
            aufrufe.Hoeren(l => da.TrySetResult(l));
            // Only the existing .eml file should arrive: the switch, a wrong extension and a
            // missing file are dropped, the path with a dot segment resolves to the full path, and
            // the capitalised extension still matches.
            DateiAufrufe.Senden(kanal, DateiAufrufe.Dateinamen(new[] { "--tray", Path.Combine(Path.GetTempPath(), ".", Path.GetFileName(eml)), eml + ".txt", eml + "x.eml" }));
            // Waits at most ten seconds; Same checks that the listener's task finished, not the
            // delay.
            Assert.Same(da.Task, await Task.WhenAny(da.Task, Task.Delay(10000)));
        }
        File.Delete(eml);
        Assert.Equal(new[] { eml }, await da.Task);
    }

    [Fact]
    public void MenueprobeZeichnetVierStileZweiMalZwei()
    {
        using var bild = Programm.Probe("LANVINIA_MENUEPROBE");
        // A 20-pixel margin surrounds and separates four equal panels, 60 pixels per axis; a
        // 660-pixel-wide image gives panels 300 wide starting at x 20 and 340.
        int w = (bild.Width - 60) / 2, h = (bild.Height - 60) / 2;
        var stile = new[] { ("#070d16", "#18c8ff"), ("#eef2f7", "#0a72d6"), ("#2a4a35", "#c4a24f"), ("#000000", "#ffe500") };
        for (int i = 0; i < 4; i++)
        {
            // Panel i sits in column i mod 2 and row i div 2.
            int x = 20 + i % 2 * (w + 20), y = 20 + i / 2 * (h + 20), hg = ColorTranslator.FromHtml(stile[i].Item1).ToArgb();
            // Rahmen in der Akzentfarbe, innen unten rechts der Hintergrund; der zweite von sechs Einträgen ist hervorgehoben.
            Assert.Equal(ColorTranslator.FromHtml(stile[i].Item2).ToArgb(), bild.GetPixel(x, y + h / 2).ToArgb());
            Assert.Equal(hg, bild.GetPixel(x + w - 4, y + h - 4).ToArgb());
            // A point a quarter down near the right edge lies in the highlighted entry, so it must
            // differ from the background.
            Assert.NotEqual(hg, bild.GetPixel(x + w - 6, y + h / 4).ToArgb());
        }
    }
}
