/*
 * Starts the program as one instance per user and data folder. Two environment variables start a
 * preview of the reminder window or of the menu instead. Otherwise the names of a mutex, a wake
 * event, a quit event and a file channel are built, each carrying an optional data-folder suffix.
 * A later start either passes its file arguments to the running instance and wakes it, or makes
 * older-version instances quit and takes over the mutex. The owning instance creates the data
 * folder and the main window, and a background thread that closes the window when the quit event
 * is set.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LanviNia;

internal static class Start
{
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int prozess);

    /// Beendet laufende Exemplare älteren Standes über das Beenden-Ereignis; true, wenn eines gefunden wurde.
    private static bool AeltereBeenden(EventWaitHandle beenden)
    {
        var eigene = Version.Parse(FileVersionInfo.GetVersionInfo(Environment.ProcessPath!).FileVersion ?? "0.0.0.0");
        var eigeneZeit = DateTime.MinValue;
        // If the write time cannot be read, the same-file test below never adds a process.
        try { eigeneZeit = File.GetLastWriteTime(Environment.ProcessPath!); } catch { }
        var ältere = new List<Process>();
        foreach (var p in Process.GetProcessesByName("LanviNia"))
        {
            if (p.Id == Environment.ProcessId) continue;
            // A process whose main module cannot be read, because access is denied or it has
            // exited, is skipped.
            try
            {
                // Niedrigere Dateiversion.
                if (Version.TryParse(FileVersionInfo.GetVersionInfo(p.MainModule!.FileName).FileVersion, out var v) && v < eigene) ältere.Add(p);
                // Dieselbe Programmdatei, aber vor ihrer letzten Änderung gestartet.
                else if (string.Equals(p.MainModule.FileName, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase) && p.StartTime < eigeneZeit.AddSeconds(-2d)) ältere.Add(p);
            }
            catch { }
        }
        if (ältere.Count == 0) return false;
        // The quit event is manual-reset, so every older instance sees it; each gets four seconds
        // to exit before it is killed.
        beenden.Set();
        foreach (var p in ältere) try { if (!p.WaitForExit(4000)) { p.Kill(); p.WaitForExit(4000); } } catch { }
        return true;
    }

    /// Beim zweiten Start nicht noch ein Fenster öffnen, sondern das vorhandene sichtbar machen.
    [STAThread]
    private static void Main(string[] args)
    {
        // Probe des Erinnerungsfensters, über eine Umgebungsvariable ausgelöst.
        var erinnerungsprobe = Environment.GetEnvironmentVariable("LANVINIA_ERINNERUNGSPROBE");
        if (!string.IsNullOrEmpty(erinnerungsprobe))
        {
            ApplicationConfiguration.Initialize();
            Erinnerungsfenster.Probe(erinnerungsprobe);
            return;
        }

        // Probe des Menüs, über eine Umgebungsvariable ausgelöst.
        var menueprobe = Environment.GetEnvironmentVariable("LANVINIA_MENUEPROBE");
        if (!string.IsNullOrEmpty(menueprobe))
        {
            ApplicationConfiguration.Initialize();
            Menue.Probe(menueprobe);
            return;
        }

        // LANVINIA_DATEN trennt auf demselben Konto Mutex, Ereignisse und Namenskanal von den anderen Exemplaren ab.
        var daten = Environment.GetEnvironmentVariable("LANVINIA_DATEN");
        // The suffix is the first 16 hex characters of SHA-256 over the upper-cased full path, so
        // different spellings of one folder give the same names; without the variable the suffix
        // is empty.
        var kennung = string.IsNullOrWhiteSpace(daten) ? "" : "-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(daten).ToUpperInvariant()))).Substring(0, 16);
        // erster is true only if this process created and now owns the mutex.
        using var einmal = new Mutex(true, @"LanviNia-Einmal-" + Environment.UserName + kennung, out var erster);
        var wecker = new EventWaitHandle(false, EventResetMode.AutoReset, @"LanviNia-Wecken-" + Environment.UserName + kennung);
        // The channel name hashes the user name plus the suffix down to 24 hex characters.
        var kanal = @"LanviNia-Dateien-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Environment.UserName + kennung))).Substring(0, 24);
        var dateien = DateiAufrufe.Dateinamen(args);
        // Sends the files, then lets any process take the foreground and sets the wake event so
        // the running window can bring itself to the front.
        void Uebergeben()
        {
            try { DateiAufrufe.Senden(kanal, dateien); }
            catch (Exception e) { MessageBox.Show("Die EML-Datei konnte nicht an LanviNia übergeben werden.\n\n" + e.Message, "LanviNia", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            AllowSetForegroundWindow(-1);
            wecker.Set();
        }

        var beenden = new EventWaitHandle(false, EventResetMode.ManualReset, @"LanviNia-Beenden-" + Environment.UserName + kennung);
        if (!erster)
        {
            // A separate data folder gets no version takeover; files are always handed over.
            if (kennung != "") { Uebergeben(); return; }
            // Läuft kein älteres Exemplar, die Dateien an das laufende übergeben und es wecken.
            if (!AeltereBeenden(beenden))
            {
                Uebergeben();
                bool frei;
                // Waits up to eight seconds for the mutex to become free; an abandoned mutex
                // counts as acquired, and if it is still held this start ends.
                try { frei = einmal.WaitOne(8000); }
                catch (AbandonedMutexException) { frei = true; }
                if (!frei) return;
            }
            else
            {
                // If the older instances do not release the mutex within ten seconds, the files go
                // to the running instance instead.
                try { if (!einmal.WaitOne(10000)) { Uebergeben(); return; } }
                catch (AbandonedMutexException) { }
            }
            // The manual-reset event would stay set and make this instance's own quit thread close
            // it at once.
            beenden.Reset();
        }

        ApplicationConfiguration.Initialize();
        var datenordner = (Environment.GetEnvironmentVariable("LANVINIA_DATEN") is { Length: > 0 } d) ? d
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanviNia");
        Directory.CreateDirectory(datenordner);
        // Mit eigenem Datenordner liegen die Lizenzdaten in einer Datei statt in der Registry.
        if (kennung != "") LanviNia.Kern.Lizenz.RegistryErsatz = Path.Combine(datenordner, "lizenz-testprofil.json");
        // Receives the files passed on startup on the channel; disposed when Main returns.
        using var aufrufe = new DateiAufrufe(kanal, dateien);
        var fenster = new Hauptfenster(datenordner, wecker, args.Contains("--versteckt"), args.Contains("--tray"), aufrufe);
        // A background thread, so it does not keep the process alive; the close call is sent to
        // the UI thread, and a failure, such as a window already gone, is ignored.
        new Thread(() => { beenden.WaitOne(); try { fenster.BeginInvoke(new Action(fenster.Beenden)); } catch { } }) { IsBackground = true }.Start();
        Application.Run(fenster);
        // Keeps the mutex referenced until the message loop ends.
        GC.KeepAlive(einmal);
    }
}
