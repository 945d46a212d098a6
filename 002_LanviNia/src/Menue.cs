namespace LanviNia;

/// <summary>Ein Kontextmenü in den Farben des Fensters, das es öffnet.</summary>
internal sealed class Menue : ContextMenuStrip
{
    public Color Hg { get; set; }
    public Color Akzent { get; set; }

    public static Menue Neu(Menue farben) => throw new NotImplementedException();
    public static ToolStripMenuItem Eintrag(string text, EventHandler klick, bool haken) => throw new NotImplementedException();
    public static void Probe(string datei) => throw new NotImplementedException();
}
