using System.Runtime.InteropServices;

namespace LanviNia;

/// <summary>Die Rechtschreibprüfungs-Fabrik von Windows (COM-Klasse). Ohne COM scheitert das Anlegen, und Woerterbuch schreibt in die Datei.</summary>
[ComImport, Guid("7AB36653-1796-484B-BDFA-E74F1DB7C1DC")]
internal class SpellCheckerFactory
{
}
