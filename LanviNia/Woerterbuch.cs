/*
 * Adds a word to the Windows spell checker's user dictionary through COM for three language tags
 * and counts how many succeed. If none succeed, it appends the word to the user's dictionary file
 * for two languages. Returns an anonymous object whose ok flag is true if either path succeeded
 * for at least one language.
 */
using System.Runtime.InteropServices;

namespace LanviNia;

/// Nimmt ein Wort in das Benutzerwörterbuch der Windows-Rechtschreibprüfung auf, für jede unterstützte Sprache.
/// Gelingt das für keine Sprache, wird das Wort direkt in die Wörterbuchdatei des Benutzers geschrieben.
internal static partial class Woerterbuch
{
    /// <summary>
    /// Only the COM path tries all three tags; the file fallback uses de-DE and en-US.
    /// </summary>
    private static readonly string[] Sprachen = { "de-DE", "en-US", "en-GB" };

    /// <summary>
    /// With IUnknown-based interop, methods are called by vtable slot in declaration order, so the
    /// order of these declarations must stay as it is.
    /// </summary>
    [ComImport, Guid("8E018A9D-2415-4677-BF08-794EA61F94BB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellCheckerFactory
    {
        void get_SupportedLanguages(out IntPtr wert);
        void IsSupported([MarshalAs(UnmanagedType.LPWStr)] string sprache, out int ja);
        void CreateSpellChecker([MarshalAs(UnmanagedType.LPWStr)] string sprache, out ISpellChecker pruefer);
    }

    [ComImport, Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellChecker
    {
        void get_LanguageTag(out IntPtr wert);
        void Check([MarshalAs(UnmanagedType.LPWStr)] string text, out IntPtr fehler);
        void Suggest([MarshalAs(UnmanagedType.LPWStr)] string wort, out IntPtr vorschlaege);
        void Add([MarshalAs(UnmanagedType.LPWStr)] string wort);
    }

    public static object Lernen(string wort)
    {
        wort = wort.Trim();
        // The word is trimmed first, so "  ab " becomes "ab" and is accepted; "a b", a single
        // letter or more than 60 characters return ok false.
        if (wort.Length < 2 || wort.Length > 60 || wort.Any(char.IsWhiteSpace)) return new { ok = false };
        var gelernt = 0;
        try
        {
            var fabrik = (ISpellCheckerFactory)new SpellCheckerFactory();
            foreach (var sprache in Sprachen)
            {
                try
                {
                    fabrik.IsSupported(sprache, out var ja);
                    // A zero result means the language is not supported, so it is skipped.
                    if (ja == 0) continue;
                    fabrik.CreateSpellChecker(sprache, out var pruefer);
                    pruefer.Add(wort);
                    // Counts per language, so a word added for all three gives 3.
                    gelernt++;
                    Marshal.ReleaseComObject(pruefer);
                }
                catch { }
            }
            Marshal.ReleaseComObject(fabrik);
        }
        catch { }
        if (gelernt == 0)
        {
            // Wörterbuchdatei des Benutzers (Unicode, je Zeile ein Wort).
            foreach (var sprache in new[] { "de-DE", "en-US" })
            {
                try
                {
                    var ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Spelling", sprache);
                    Directory.CreateDirectory(ordner);
                    var datei = Path.Combine(ordner, "default.dic");
                    // Read as UTF-16 to match the file's encoding; an exact, case-sensitive line
                    // match prevents duplicate entries.
                    var vorhanden = File.Exists(datei) ? File.ReadAllLines(datei, System.Text.Encoding.Unicode) : Array.Empty<string>();
                    if (!vorhanden.Contains(wort)) File.AppendAllLines(datei, new[] { wort }, System.Text.Encoding.Unicode);
                    // Also counts if the word was already in the file.
                    gelernt++;
                }
                catch { }
            }
        }
        return new { ok = gelernt > 0 };
    }
}
