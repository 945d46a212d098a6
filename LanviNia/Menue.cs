/*
 * Builds context menus that paint themselves in a background and an accent colour, and renders
 * sample menus to an image. Neu copies the two colours from a template Menue into a new menu,
 * chooses the text colour from the background's brightness and attaches the nested Maler renderer.
 * Maler reads the menu's colours each time it paints. Eintrag creates the items, and Probe draws
 * four colour styles into a two-by-two PNG.
 */
namespace LanviNia;

/// <summary>Ein Kontextmenü in den Farben des Fensters, das es öffnet.</summary>
internal sealed class Menue : ContextMenuStrip
{
    public Color Hg { get; set; }
    public Color Akzent { get; set; }

    /// <summary>Ein leeres Menü in den Farben von <paramref name="farben"/>.</summary>
    public static Menue Neu(Menue farben)
    {
        // The argument only carries the two colours, and the menu returned is a new instance whose
        // BackColor is also set to Hg.
        var m = new Menue { Hg = farben.Hg, Akzent = farben.Akzent, BackColor = farben.Hg };
        // Helle Hintergründe bekommen dunkle Schrift, wie im Erinnerungsfenster.
        m.ForeColor = m.Hg.GetBrightness() > 0.6f ? Color.FromArgb(22, 32, 44) : Color.FromArgb(236, 242, 248);
        // Maler keeps a reference to the menu, so changes to Hg, Akzent or ForeColor appear on the
        // next paint.
        m.Renderer = new Maler(m);
        return m;
    }

    /// <summary>
    /// Items have no image, and haken sets Checked, which OnRenderItemCheck draws as an accent
    /// tick.
    /// </summary>
    public static ToolStripMenuItem Eintrag(string text, EventHandler klick, bool haken) => new(text, null, klick) { Checked = haken };

    private sealed class Maler(Menue m) : ToolStripRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        { using var b = new SolidBrush(m.Hg); e.Graphics.FillRectangle(b, e.AffectedBounds); }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        { using var p = new Pen(m.Akzent); e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1); }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Items that are not selected draw nothing here, so the strip background shows
            // through.
            if (!e.Item.Selected) return;
            // Alpha 70 of 255 lays a faint accent tint over Hg.
            using var b = new SolidBrush(Color.FromArgb(70, m.Akzent));
            e.Graphics.FillRectangle(b, 2, 1, e.Item.Width - 4, e.Item.Height - 2);
        }

        /// <summary>
        /// Every item takes the menu's ForeColor, overriding its own colour.
        /// </summary>
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) { e.TextColor = m.ForeColor; base.OnRenderItemText(e); }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            var r = e.ImageRectangle;
            using var p = new Pen(m.Akzent, 2f);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // For a 16 by 16 rectangle, the points sit at (3.2, 8), (6.72, 12) and (12.8, 4),
            // measured from its corner.
            e.Graphics.DrawLines(p, new PointF[] { new(r.Left + r.Width * .2f, r.Top + r.Height * .5f),
                new(r.Left + r.Width * .42f, r.Top + r.Height * .75f), new(r.Left + r.Width * .8f, r.Top + r.Height * .25f) });
        }
    }

    /// <summary>Zeichnet ein Beispielmenü in den vier Farbstilen der Erinnerungsprobe, zwei mal zwei, in eine PNG-Datei.</summary>
    public static void Probe(string datei)
    {
        var bilder = new List<Bitmap>();
        // The first pair is the one Hauptfenster uses for its menu.
        foreach (var (h, a) in new[] { ("#070d16", "#18c8ff"), ("#eef2f7", "#0a72d6"), ("#2a4a35", "#c4a24f"), ("#000000", "#ffe500") })
        {
            using var m = Neu(new Menue { Hg = ColorTranslator.FromHtml(h), Akzent = ColorTranslator.FromHtml(a) });
            foreach (var t in new[] { "In 5 Minuten", "In 10 Minuten", "In 1 Stunde", "In 1 Tag", "Öffnen", "Beenden" })
                m.Items.Add(Eintrag(t, (_, _) => { }, t == "In 5 Minuten"));
            // Bei (0, 0) gezeigt legt es seine Einträge aus, und DrawToBitmap zeichnet es ganz; der zweite steht wie unter der Maus.
            m.Show(Point.Empty);
            m.Items[1].Select();
            Application.DoEvents();
            var bm = new Bitmap(m.Width, m.Height);
            m.DrawToBitmap(bm, new Rectangle(Point.Empty, m.Size));
            bilder.Add(bm);
        }
        // 20 px Rand und Abstand: 2w + 60 mal 2h + 60.
        int w = bilder[0].Width, hh = bilder[0].Height;
        // With menus 150 by 140 pixels, the sheet is 360 by 340.
        using var ges = new Bitmap(w * 2 + 60, hh * 2 + 60);
        using (var g = Graphics.FromImage(ges))
        {
            g.Clear(Color.FromArgb(128, 128, 128));
            // i % 2 picks the column and i / 2 the row, so i = 3 lands at (40 + w, 40 + hh).
            for (int i = 0; i < 4; i++) g.DrawImage(bilder[i], 20 + i % 2 * (w + 20), 20 + i / 2 * (hh + 20));
        }
        ges.Save(datei, System.Drawing.Imaging.ImageFormat.Png);
    }
}
