/*
 * Downloads a newer release offered by the license service into a temporary folder, checks it
 * against the offered SHA-256 and starts it. Holen relies on Lizenz.Angebot for the version, file
 * name, size and checksum, and fetches the offer only if none is cached. Starten takes the path
 * that Holen returned. Aufraeumen deletes only files written before this instance started, so a
 * download from the current session survives.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace LanviNia.Kern;

/// <summary>Lädt eine neuere Version herunter und startet sie.</summary>
public sealed class Aktualisierung
{
    /// <summary>Diese Version, wie "start" sie meldet.</summary>
    public const string Version = "1.0.3";
    /// <summary>Der Update-Server des Herstellers; LANVINIA_UPDATESERVER lenkt ihn um.</summary>
    public static string Server => Environment.GetEnvironmentVariable("LANVINIA_UPDATESERVER") is { Length: > 0 } s ? s : "https://mail-app.example/";
    /// <summary>
    /// One folder shared by all runs, which is why Aufraeumen goes by write time.
    /// </summary>
    private static readonly string ordner = Path.Combine(Path.GetTempPath(), "LanviNia-Update");

    private readonly Lizenz lizenz;
    private readonly DateTime gestartet = DateTime.UtcNow;   // mit dem Dienst, beim Programmstart
    public Aktualisierung(Lizenz lizenz) { this.lizenz = lizenz; }

    /// <summary>
    /// Compares as System.Version, so "1.0.10" is newer than "1.0.3". A null or unparsable version
    /// is never newer.
    /// </summary>
    public static bool Neuer(string? version) => System.Version.TryParse(version, out var v) && v > System.Version.Parse(Version);

    /// <summary>Löscht Downloads von vor dem Programmstart; was gerade läuft (gesperrt), bleibt bis zum nächsten Mal.</summary>
    public void Aufraeumen()
    {
        if (!Directory.Exists(ordner)) return;
        // Files written before this instance started are deleted. A file still in use throws, the
        // exception is ignored, and the file stays for a later run.
        foreach (var datei in Directory.GetFiles(ordner))
            if (File.GetLastWriteTimeUtc(datei) < gestartet) try { File.Delete(datei); } catch { }
    }

    /// <summary>Lädt die angebotene Datei in den temporären Ordner und prüft ihre SHA-256 gegen das Angebot.</summary>
    public async Task<(bool ok, string meldung, string datei)> Holen(Action<long, long> fortschritt)
    {
        if (lizenz.Angebot == null) await lizenz.VersionHolen();
        JsonObject a = lizenz.Angebot!;
        if (!Neuer((string?)a["version"])) return (false, "Es gibt keine neuere Version.", "");
        // GetFileName strips any directory part from the offered name. The file stays inside the
        // folder, and the request goes to that name relative to the server address.
        string name = Path.GetFileName((string?)a["datei"] ?? "");
        Directory.CreateDirectory(ordner);
        string datei = Path.Combine(ordner, name);
        // ResponseHeadersRead lets the body stream as it arrives, so progress can be reported
        // during the download.
        using (var antwort = await Web.Http.GetAsync(new Uri(new Uri(Server), name), HttpCompletionOption.ResponseHeadersRead))
        {
            antwort.EnsureSuccessStatusCode();
            // The total size comes from the offer's groesse, then from Content-Length, and is -1
            // when neither is known.
            long gesamt = (long?)a["groesse"] ?? antwort.Content.Headers.ContentLength ?? -1, von = 0;
            using var quelle = await antwort.Content.ReadAsStreamAsync();
            using var ziel = File.Create(datei);
            var puffer = new byte[81920];
            // After each chunk is written, progress is reported with the running byte count and
            // the total.
            for (int n; (n = await quelle.ReadAsync(puffer, 0, puffer.Length)) > 0; fortschritt(von += n, gesamt))
                await ziel.WriteAsync(puffer, 0, n);
        }
        string summe;
        // The hash is computed from the file on disk and hex-encoded without dashes; the
        // comparison ignores case.
        using (var sha = SHA256.Create()) using (var f = File.OpenRead(datei))
            summe = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
        if (!summe.Equals((string?)a["sha256"], StringComparison.OrdinalIgnoreCase))
        {
            // A mismatching file is deleted, so Starten cannot run it.
            File.Delete(datei);
            return (false, "Die neue Version kam nicht vollständig an. Bitte noch einmal herunterladen.", "");
        }
        if (Path.DirectorySeparatorChar == '/') chmod(datei, 0x1ED);   // ohne Windows braucht die Datei das Ausführungsrecht (0755)
        return (true, "", datei);
    }

    /// <summary>
    /// Calls the C library's chmod directly. It is used only where the path separator is '/'.
    /// </summary>
    [DllImport("libc")] private static extern int chmod(string pfad, int modus);

    public (bool, string meldung) Starten(string datei)
    {
        if (!File.Exists(datei)) return (false, "Bitte die neue Version zuerst herunterladen.");
        // UseShellExecute lets the system open the file with its associated handler. Any failure
        // is turned into a message instead of an exception.
        try { Process.Start(new ProcessStartInfo(datei) { UseShellExecute = true }); return (true, ""); }
        catch (Exception ex) { return (false, "Die neue Version ließ sich nicht starten: " + Fehler.Text(ex)); }
    }
}
