/*
 * Shows a borderless, topmost reminder popup for a list of Kern.Erinnerung items and keeps at most
 * one such window in a static field that Zeigen creates, refreshes or closes. All layout lives in
 * 96-dpi logical units. OnPaint scales the Graphics by S, and mouse positions are divided by S
 * before Treffer maps them to a hit id ("x", a button name, "z" plus a row index, or "alle").
 * Klick turns those ids into calls of the three callbacks handed to Zeigen, and a 30-second timer
 * repaints so relative times stay current. Probe renders four colour variants off screen into one
 * PNG.
 */
using System.Drawing.Drawing2D;

namespace LanviNia;

/// <summary>
/// Ein kleines Fenster unten rechts, das an anstehende Termine erinnert.
/// Bis zu vier Termine stehen untereinander, und die Farbkante jedes Termins
/// zeigt, aus welchem Kalender er kommt.
///
/// Ein Termin lässt sich öffnen, um eine wählbare Zeit verschieben
/// (5 Minuten bis 1 Woche) oder beenden – einzeln oder alle zusammen.
/// </summary>
internal sealed class Erinnerungsfenster : Form
{
    // Maße in logischen Pixeln (96 dpi).
    private const int Breite = 540;
    /// <summary>
    /// Height of the header band; rows start right below it, and MouseDown only starts a drag above
    /// this line.
    /// </summary>
    private const int Kopf = 64;
    // Eine Zeile: Titel oben, Zeit und Ort darunter.
    private const int Zeile = 78;
    /// <summary>
    /// Height of the footer that holds the buttons; FussY and the separator line are derived from
    /// it.
    /// </summary>
    private const int Fuss = 80;
    /// <summary>
    /// Only this many rows are drawn and hit-tested; any further items appear only as the "+ n
    /// more" line, for which Neu reserves 28 extra pixels.
    /// </summary>
    private const int MaxZeilen = 4;

    /// <summary>
    /// The one window Zeigen and Schliessen work on; OnFormClosed clears it only while it still
    /// points to the closing form, so closing a replaced window does not forget its successor.
    /// </summary>
    private static Erinnerungsfenster? offen;
    /// <summary>
    /// Logical height; Neu recomputes it from the item count, so 200 only holds until the first
    /// Neu.
    /// </summary>
    private int hoehe = 200;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool FlashWindow(nint h, bool an);

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint h, int attr, ref int wert, int groesse);

    /// <summary>Skalierung gegenüber 96 dpi.</summary>
    private float S => DeviceDpi / 96f;

    /// <summary>
    /// Turns device-pixel mouse positions into logical ones for Treffer; at 144 dpi S is 1.5, so
    /// (300, 90) becomes (200, 60).
    /// </summary>
    private System.Drawing.Point Logisch(System.Drawing.Point p) =>
        new((int)(p.X / S), (int)(p.Y / S));

    // ---- öffentliche Einstiege ----

    /// <summary>
    /// Zeigt die Erinnerungen, oder bringt das offene Fenster mit der neuen Liste nach vorn.
    /// <paramref name="vorholen"/> nur, wenn jemand ausdrücklich hingesehen hat.
    /// </summary>
    public static void Zeigen(IReadOnlyList<Kern.Erinnerung> l, bool vorholen,
        System.Drawing.Color hg, System.Drawing.Color akzent, bool en,
        Action<List<string>> beenden, Action<List<string>, int> zurueck, Action<string> oeffnen)
    {
        // An empty list closes the window and forgets it instead of showing an empty popup.
        if (l.Count == 0)
        {
            offen?.Close();
            offen = null;
            return;
        }
        // Die Farben werden beim Bauen des Fensters festgelegt.
        // Ändern sich Hintergrund, Akzent oder Sprache, wird es neu gebaut.
        if (offen is null || offen.IsDisposed || offen.hg != hg || offen.akzent != akzent || offen.en != en)
        {
            // Colours are fixed in the constructor, so a change of background, accent or language
            // needs a fresh window.
            offen?.Close();
            offen = new Erinnerungsfenster(hg, akzent, en, beenden, zurueck, oeffnen);
            // Neu must run before Platzieren, because Platzieren sizes the window from the height
            // Neu computes; Show comes last so the window appears already in its corner.
            offen.Neu(l);
            offen.Platzieren();
            offen.Show();
        }
        else
        {
            // Same look: only the list changes, and Groesse keeps the bottom-right corner where it
            // was.
            offen.Neu(l);
        }
        // Without vorholen the window stays unfocused, because ShowWithoutActivation is true.
        if (vorholen) offen.Vorholen();
    }

    /// <summary>
    /// Closing runs OnFormClosed, which stops the timer.
    /// </summary>
    public static void Schliessen()
    {
        offen?.Close();
        offen = null;
    }

    // ---- Inneres ----

    private readonly System.Drawing.Color hg, akzent, text, text2, flaeche, linie;
    private readonly bool en;
    private readonly Action<List<string>> beenden;
    private readonly Action<List<string>, int> zurueck;
    private readonly Action<string> oeffnen;
    /// <summary>
    /// Colour settings reused each time the "wahl" menu is built.
    /// </summary>
    private readonly Menue menueFarben;
    private List<Kern.Erinnerung> liste = [];
    /// <summary>
    /// Index of the selected item in liste; Klick clamps it again before use.
    /// </summary>
    private int wahl;
    /// <summary>
    /// Hit id under the mouse, in the same strings Treffer returns; it drives all hover drawing.
    /// </summary>
    private string? maus;
    /// <summary>Die Minuten für „Später": 5, 10, 15, 30, 1, 2 und 4 Stunden, 1 Tag oder 1 Woche.</summary>
    private int spaeter = 5;
    /// <summary>
    /// Grab point in client coordinates, set on MouseDown and used by MausBewegt while zieht is
    /// true.
    /// </summary>
    private System.Drawing.Point ziehen;
    private bool zieht;
    /// <summary>
    /// Repaints every 30 seconds so texts like "in 12 min" and the overdue colour stay current.
    /// </summary>
    private readonly System.Windows.Forms.Timer uhr = new() { Interval = 30000 };

    private Erinnerungsfenster(
        System.Drawing.Color hg, System.Drawing.Color akzent, bool en,
        Action<List<string>> beenden, Action<List<string>, int> zurueck, Action<string> oeffnen)
    {
        this.hg = hg;
        this.akzent = akzent;
        this.en = en;
        this.beenden = beenden;
        this.zurueck = zurueck;
        this.oeffnen = oeffnen;
        // Brightness above 0.6 counts as a light background and gets dark text; flaeche is the
        // background pushed 4 % toward black on light or 7 % toward white on dark.
        var d = hg.GetBrightness() > 0.6f;
        text = d ? System.Drawing.Color.FromArgb(22, 32, 44) : System.Drawing.Color.FromArgb(236, 242, 248);
        text2 = d ? System.Drawing.Color.FromArgb(93, 107, 124) : System.Drawing.Color.FromArgb(160, 174, 190);
        flaeche = Mischen(hg, d ? System.Drawing.Color.Black : System.Drawing.Color.White, d ? 0.04 : 0.07);
        // Divider and border colour: 30 % of the way from the background to the secondary text.
        linie = Mischen(hg, text2, 0.30);
        menueFarben = new Menue { Hg = hg, Akzent = akzent };

        Text = en ? "Reminders – LanviNia" : "Erinnerungen – LanviNia";
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = true;        // man soll es finden, aber es ist kein vollwertiges Fenster
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        BackColor = hg;
        DoubleBuffered = true;
        // Lets the form's KeyDown handler see arrow, Enter and Delete keys first.
        KeyPreview = true;
        Icon = ProgrammSymbol.Laden() ?? Icon;

        // Abwarten, auswählen, öffnen.
        MouseMove += MausBewegt;
        MouseLeave += (_, _) => { maus = null; Invalidate(); };
        // e.Y is in device pixels, hence the comparison against Kopf * S, while Treffer needs the
        // logical point.
        MouseDown += (_, e) =>
        {
            // Übers Fensterband schieben – aber ein Klick in den Text bleibt ein Klick.
            if (e.Y < Kopf * S && Treffer(Logisch(e.Location)) is null) { zieht = true; ziehen = e.Location; }
        };
        MouseUp += (_, _) => zieht = false;
        // Every click goes through Treffer; a click on empty space yields null, which Klick
        // ignores.
        MouseClick += (_, e) => Klick(Treffer(Logisch(e.Location)));
        // The first click of a double click has already selected the row through MouseClick, so
        // "oeffnen" opens that row.
        MouseDoubleClick += (_, e) =>
        {
            // Ein Doppelklick auf eine Terminzeile öffnet den gewählten Termin.
            if (Treffer(Logisch(e.Location)) is { } a && a.StartsWith('z')) Klick("oeffnen");
        };
        KeyDown += (_, e) =>
        {
            // Down stops at the last visible row: with 6 items it goes no further than index 3,
            // with 2 items no further than 1.
            if (e.KeyCode == Keys.Down) { wahl = Math.Min(wahl + 1, Math.Min(liste.Count, MaxZeilen) - 1); Invalidate(); }
            else if (e.KeyCode == Keys.Up) { wahl = Math.Max(wahl - 1, 0); Invalidate(); }
            else if (e.KeyCode == Keys.Enter) Klick("oeffnen");
            else if (e.KeyCode == Keys.Delete) Klick("beenden");
        };

        // Das „vor 12 Minuten" muss lebendig bleiben – und der Termin, dessen Stunde geschlagen hat, auch.
        uhr.Tick += (_, _) => Invalidate();
        uhr.Start();
    }

    /// <summary>
    /// Lets Show display the popup without taking focus away from the active application.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    private void Neu(IReadOnlyList<Kern.Erinnerung> l)
    {
        // Remembers the selected item's TerminId so the selection follows that item into the new
        // list.
        var alt = wahl < liste.Count ? liste[wahl].TerminId : null;
        liste = [.. l];
        // If the item is gone, FindIndex gives -1, Max turns it into 0, and the first row is
        // selected; the outer clamp keeps the index inside the new list.
        wahl = Math.Max(0, Math.Min(liste.Count - 1,
            alt is null ? 0 : Math.Max(0, liste.FindIndex(x => x.TerminId == alt))));
        // Example: 3 items give 64 + 3 * 78 + 80 = 378; 6 items give 64 + 4 * 78 + 28 + 80 = 484.
        hoehe = Kopf + Math.Min(liste.Count, MaxZeilen) * Zeile
            + (liste.Count > MaxZeilen ? 28 : 0) + Fuss;
        Groesse();
        Invalidate();
    }

    /// <summary>
    /// Converts the logical size to device pixels, rounding up, and does nothing when the size
    /// already matches.
    /// </summary>
    private void Groesse()
    {
        var g = new System.Drawing.Size(
            (int)Math.Ceiling(Breite * S), (int)Math.Ceiling(hoehe * S));
        if (Size == g) return;
        // Wächst das Fenster, wächst es nach oben und links –
        // die rechte untere Ecke bleibt stehen.
        var u = Bottom; var r = Right;
        Size = g;
        // Before the first Show the position is still unset and Platzieren sets it, so
        // re-anchoring happens only once the window is visible.
        if (Visible) { Top = u - g.Height; Left = r - g.Width; }
    }

    /// <summary>
    /// A move to a monitor with another DPI changes S, so the pixel size must be recomputed.
    /// </summary>
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        Groesse();
        Invalidate();
    }

    private void Platzieren()
    {
        // Anchors the window 14 logical pixels inside the primary screen's working area, which
        // leaves the taskbar uncovered.
        var wa = Screen.PrimaryScreen!.WorkingArea;
        Groesse();   // die Größe, die dieser Monitor kennt – vorher wäre sie ihm noch fremd
        Location = new System.Drawing.Point(wa.Right - Width - (int)(14 * S), wa.Bottom - Height - (int)(14 * S));
    }

    /// <summary>Holt das Fenster nach vorn und lässt es in der Taskleiste blinken.</summary>
    private void Vorholen()
    {
        // A minimized window is restored first, otherwise bringing it forward would show nothing.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        if (!Visible) Show();
        // Switching TopMost off and back on moves the window to the top of the topmost windows
        // again.
        TopMost = false; TopMost = true; BringToFront();
        // Any exception from the taskbar flash is swallowed, so bringing the window forward still
        // completes.
        try { FlashWindow(Handle, true); } catch { }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int ecken = 2;      // abgerundete Ecken, von Windows 11
        DwmSetWindowAttribute(Handle, 33, ref ecken, sizeof(int));
    }

    /// <summary>
    /// Each row is 72 logical pixels high, leaving a 6-pixel gap, and is inset 12 pixels on both
    /// sides.
    /// </summary>
    private System.Drawing.Rectangle ZeileRect(int i) =>
        new(12, Kopf + i * Zeile, Breite - 24, Zeile - 6);

    private System.Drawing.Rectangle XRect => new(Breite - 46, 16, 32, 32);

    /// <summary>
    /// Buttons start 15 pixels below the footer line; being 48 high, they end 17 pixels above the
    /// bottom edge.
    /// </summary>
    private int FussY => hoehe - Fuss + 15;

    /// <summary>
    /// Unknown keys give Rectangle.Empty, which contains no point.
    /// </summary>
    private System.Drawing.Rectangle Knopf(string k) => k switch
    {
        "oeffnen" => new(16, FussY, 108, 48),
        "wahl" => new(134, FussY, 132, 48),
        "spaeter" => new(276, FussY, 96, 48),
        "beenden" => new(388, FussY, 136, 48),
        _ => System.Drawing.Rectangle.Empty,
    };

    /// <summary>
    /// The first match wins: close cross, then buttons, then rows, then "alle", which is only a
    /// target with more than one item, just as it is only drawn then.
    /// </summary>
    private string? Treffer(System.Drawing.Point p)
    {
        if (XRect.Contains(p)) return "x";
        foreach (var k in new[] { "oeffnen", "wahl", "spaeter", "beenden" })
            if (Knopf(k).Contains(p)) return k;
        for (int i = 0; i < Math.Min(liste.Count, MaxZeilen); i++)
            if (ZeileRect(i).Contains(p)) return "z" + i;
        if (liste.Count > 1 && AlleRect.Contains(p)) return "alle";
        return null;
    }

    private System.Drawing.Rectangle AlleRect => new(Breite - 196, 20, 140, 26);

    /// <summary>
    /// Every action works on the selected item, with its index clamped to the current list.
    /// </summary>
    private void Klick(string? was)
    {
        if (was is null || liste.Count == 0) return;
        var e = liste[Math.Min(wahl, liste.Count - 1)];
        switch (was)
        {
            // Only hides: the instance stays in offen, so a later Zeigen just calls Neu, and only
            // vorholen shows it again.
            case "x": Hide(); break;
            case "oeffnen": oeffnen(e.TerminId); break;
            case "beenden": beenden(e.Schluessel); break;
            // Collects the keys of all items, including those beyond the four visible rows.
            case "alle": beenden(liste.SelectMany(x => x.Schluessel).ToList()); break;
            case "spaeter": zurueck(e.Schluessel, spaeter); break;
            case "wahl":
                // Choosing an entry only changes the snooze length and the button label; snoozing
                // needs a click on "spaeter".
                var m = Menue.Neu(menueFarben);
                foreach (var (min, de, g) in Zeiten)
                {
                    m.Items.Add(Menue.Eintrag(en ? "In " + g : "In " + de, (_, _) =>
                    {
                        spaeter = min;
                        Invalidate();
                    }, min == spaeter));
                }
                // The button position is converted to device pixels, and the menu's own height
                // plus 4 is subtracted, so it opens above the button.
                m.Show(this, new System.Drawing.Point(
                    (int)(Knopf("wahl").X * S), (int)(Knopf("wahl").Y * S) - m.PreferredSize.Height - 4));
                break;
            default:
                // Row ids are "z0" to "z3"; the digit after the 'z' is the row index.
                if (was.StartsWith('z')) { wahl = int.Parse(was[1..]); Invalidate(); }
                break;
        }
    }

    // ---- Zeichnen ----

    private string Wann(Kern.Erinnerung e)
    {
        // Example: a start 12.3 minutes away gives "in 13 min" (rounded up), 90 minutes away gives
        // "in 2 h", and a start 7.8 minutes past with the end already over gives "overdue 7 min"
        // (rounded down).
        var jetzt = DateTime.Now;
        string tag, uhr;
        tag = e.Beginn.Date == jetzt.Date ? (en ? "Today" : "Heute")
            : e.Beginn.Date == jetzt.Date.AddDays(1) ? (en ? "Tomorrow" : "Morgen")
            : e.Beginn.ToString(en ? "ddd, MMM d" : "ddd, d. MMM",
                System.Globalization.CultureInfo.GetCultureInfo(en ? "en-US" : "de-DE"));
        uhr = e.Ganztag ? (en ? "all day" : "ganztägig") : e.Beginn.ToString("HH:mm") + (en ? "" : " Uhr");
        string rest;
        // "now" covers the span between start and end; after the end the text says overdue.
        if (e.Beginn > jetzt)
        {
            var d = e.Beginn - jetzt;
            rest = d.TotalMinutes < 60 ? (en ? $"in {Math.Ceiling(d.TotalMinutes)} min" : $"in {Math.Ceiling(d.TotalMinutes)} Min.")
                : d.TotalHours < 24 ? (en ? $"in {Math.Round(d.TotalHours)} h" : $"in {Math.Round(d.TotalHours)} Std.")
                : (en ? $"in {Math.Round(d.TotalDays)} days" : $"in {Math.Round(d.TotalDays)} Tagen");
        }
        else if (e.Ende > jetzt) rest = en ? "now" : "läuft jetzt";
        else
        {
            var d = jetzt - e.Beginn;
            rest = d.TotalMinutes < 60 ? (en ? $"overdue {Math.Floor(d.TotalMinutes)} min" : $"überfällig seit {Math.Floor(d.TotalMinutes)} Min.")
                 : (en ? "overdue" : "überfällig");
        }
        return $"{tag}, {uhr} · {rest}";
    }

    /// <summary>
    /// Drawn entirely in logical units; ScaleTransform maps them to device pixels.
    /// </summary>
    protected override void OnPaint(PaintEventArgs pe)
    {
        var g = pe.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.ScaleTransform(S, S);

        var voll = new System.Drawing.Rectangle(0, 0, Breite, hoehe);
        // Vertical gradient from a background 5 % lighter at the top down to the plain background.
        using (var fl = new LinearGradientBrush(voll, Mischen(hg, System.Drawing.Color.White, 0.05), hg, 90f))
            g.FillRectangle(fl, voll);
        using (var gp = new GraphicsPath())
        {
            // The ellipse reaches beyond the top-left corner, so only a quarter of an accent glow
            // fading to transparent shows.
            gp.AddEllipse(-120, -120, 300, 240);
            using var glanz = new PathGradientBrush(gp)
            {
                CenterColor = System.Drawing.Color.FromArgb(42, akzent),
                SurroundColors = [System.Drawing.Color.FromArgb(0, akzent)],
            };
            g.FillPath(glanz, gp);
        }
        // A 3-pixel accent strip along the top and a 1-pixel accent frame.
        using (var akz = new SolidBrush(akzent)) g.FillRectangle(akz, 0, 0, Breite, 3);
        using (var rahmen = new Pen(akzent)) g.DrawRectangle(rahmen, 0, 0, Breite - 1, hoehe - 1);

        using var form = new StringFormat
        {
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap,
            LineAlignment = StringAlignment.Center,
        };
        // Font sizes are in pixels, so they scale only through the transform and match the logical
        // layout.
        using var kopfschrift = new Font("Segoe UI Semibold", 19f, System.Drawing.GraphicsUnit.Pixel);
        using var schrift = new Font("Segoe UI", 14f, System.Drawing.GraphicsUnit.Pixel);
        using var name = new Font("Segoe UI Semibold", 17f, System.Drawing.GraphicsUnit.Pixel);
        using var kleine = new Font("Segoe UI", 14.5f, System.Drawing.GraphicsUnit.Pixel);
        using var haupt = new SolidBrush(text);
        using var nebenbei = new SolidBrush(text2);
        using var akzentHaupt = new SolidBrush(akzent);

        // Das Glöckchen.
        var bell = new System.Drawing.Rectangle(16, 16, 32, 32);
        using (var hof = new SolidBrush(System.Drawing.Color.FromArgb(40, akzent))) g.FillEllipse(hof, bell);
        using (var stift = new Pen(akzent, 1.8f))
        {
            var w = System.Drawing.Rectangle.Inflate(bell, -7, -7);
            g.DrawArc(stift, w.X, w.Y, w.Width, w.Height * 1.4f, 180, 180);
            g.DrawLine(stift, w.X - 1, w.Y + w.Height * .75f, w.Right + 1, w.Y + w.Height * .75f);
            g.DrawLine(stift, w.X + w.Width / 2f - 2, w.Bottom + 1, w.X + w.Width / 2f + 2, w.Bottom + 1);
        }
        // The count covers all items, including those not shown as rows.
        string kopf = liste.Count == 1 ? (en ? "1 reminder" : "1 Erinnerung") : (en ? $"{liste.Count} reminders" : $"{liste.Count} Erinnerungen");
        g.DrawString(kopf, kopfschrift, haupt, new System.Drawing.RectangleF(58, 12, 240, 40), form);

        if (liste.Count > 1)
        {
            var ar = AlleRect;
            using var mitte = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
            g.DrawString(en ? "Dismiss all" : "Alle beenden", schrift, maus == "alle" ? akzentHaupt : nebenbei, ar, mitte);
        }

        using (var schluss = new Pen(maus == "x"
                ? System.Drawing.Color.FromArgb(232, 80, 80) : text2, 1.7f))
        {
            var w = XRect;
            w.Inflate(-9, -9);
            g.DrawLine(schluss, w.Left, w.Top, w.Right, w.Bottom);
            g.DrawLine(schluss, w.Right, w.Top, w.Left, w.Bottom);
        }

        for (int i = 0; i < Math.Min(liste.Count, MaxZeilen); i++)
        {
            var e = liste[i];
            var r = ZeileRect(i);
            bool gw = i == wahl, uebers = maus == "z" + i;
            // The calendar colour is an HTML colour string; if it cannot be parsed, the accent is
            // used.
            var farbe = Farbe(e.Farbe, akzent);

            using (var weg = Rund(r, 9))
            {
                // Selected rows get 20 % accent in the fill, hovered rows 10 %.
                using var flaeche = new SolidBrush(gw ? Mischen(this.flaeche, akzent, .20)
                    : uebers ? Mischen(this.flaeche, akzent, .10) : this.flaeche);
                g.FillPath(flaeche, weg);
                using var rand = new Pen(gw ? akzent : linie, gw ? 1.6f : 1f);
                g.DrawPath(rand, weg);
            }
            using (var kante = new SolidBrush(farbe))
                using (var leiste = Rund(new System.Drawing.Rectangle(r.X + 8, r.Y + 10, 4, r.Height - 20), 2))
                    g.FillPath(kante, leiste);

            int links = r.X + 22, breit = r.Width - 34;
            // The title leaves 150 pixels on the right for the calendar name, which is drawn
            // right-aligned in a 158-pixel field.
            g.DrawString(e.Titel != "" ? e.Titel : (en ? "(no title)" : "(ohne Titel)"), name, haupt,
                new System.Drawing.RectangleF(links, r.Y + 8, breit - 150, 28), form);
            using (var rechts = new StringFormat(form) { Alignment = StringAlignment.Far })
                using (var kq = new SolidBrush(farbe))
                    g.DrawString(e.Kalender, schrift, kq, new System.Drawing.RectangleF(r.Right - 170, r.Y + 8, 158, 28), rechts);
            string zeile2 = Wann(e) + (e.Ort != "" ? " · " + e.Ort : "");
            // Items whose start has passed, except all-day ones, get the accent colour.
            g.DrawString(zeile2, kleine, e.Beginn < DateTime.Now && !e.Ganztag ? akzentHaupt : nebenbei,
                new System.Drawing.RectangleF(links, r.Y + 38, breit, 26), form);
        }
        // Uses the 28 pixels Neu reserves above the footer line.
        if (liste.Count > MaxZeilen)
            g.DrawString(en ? $"+ {liste.Count - MaxZeilen} more" : $"+ {liste.Count - MaxZeilen} weitere", schrift, nebenbei,
                new System.Drawing.RectangleF(24, hoehe - Fuss - 30, 300, 28), form);

        using (var strich = new Pen(linie)) g.DrawLine(strich, 12, hoehe - Fuss, Breite - 12, hoehe - Fuss);

        // Throws if spaeter is not a value from Zeiten.
        var aktuell = Zeiten.First(z => z.Min == spaeter);
        KnopfZeichnen(g, "oeffnen", en ? "Open" : "Öffnen", false);
        KnopfZeichnen(g, "wahl", en ? aktuell.En : aktuell.De, false, pfeil: true);
        KnopfZeichnen(g, "spaeter", en ? "Snooze" : "Später", false);
        KnopfZeichnen(g, "beenden", en ? "Dismiss" : "Beenden", true);
    }

    /// <summary>
    /// The main button gets an accent gradient and a glow on hover; the others get a background
    /// gradient and a border that turns accent on hover.
    /// </summary>
    private void KnopfZeichnen(Graphics g, string id, string beschriftung, bool haupt, bool pfeil = false)
    {
        var r = Knopf(id);
        bool gw = maus == id;
        using var weg = Rund(r, 8);
        if (haupt)
        {
            using var farbe = new LinearGradientBrush(r,
                Mischen(akzent, System.Drawing.Color.White, gw ? .28 : .14),
                Mischen(akzent, System.Drawing.Color.Black, .12), 90f);
            g.FillPath(farbe, weg);
            if (gw) using (var schein = new Pen(System.Drawing.Color.FromArgb(120, akzent), 4))
                    g.DrawPath(schein, weg);
        }
        else
        {
            using var flaeche = new LinearGradientBrush(r,
                Mischen(this.flaeche, System.Drawing.Color.White, gw ? .12 : .05), this.flaeche, 90f);
            g.FillPath(flaeche, weg);
            using var rand = new Pen(gw ? akzent : Mischen(linie, akzent, .35), gw ? 1.6f : 1.1f);
            g.DrawPath(rand, weg);
        }
        // die helle Kante oben
        using (var innen = new Pen(System.Drawing.Color.FromArgb(gw ? 70 : 34, System.Drawing.Color.White)))
            g.DrawLine(innen, r.X + 8, r.Y + 1.5f, r.Right - 8, r.Y + 1.5f);

        // Weighted luma with weights 299/587/114: accent #ffe500 gives 210, so dark text; #0a72d6
        // gives 94, so white text.
        var schriftfarbe = haupt
            ? (akzent.R * 299 + akzent.G * 587 + akzent.B * 114) / 1000 > 150
                ? System.Drawing.Color.FromArgb(10, 16, 24) : System.Drawing.Color.White
            : text;
        using var schrift = new Font("Segoe UI Semibold", 15f, System.Drawing.GraphicsUnit.Pixel);
        using var b = new SolidBrush(schriftfarbe);
        using var f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        // Mit Pfeil wird der Schrift die Breite des Pfeils genommen: sonst läuft der
        // Text unter den Pfeil.
        var feld = pfeil ? new System.Drawing.RectangleF(r.X + 4, r.Y, r.Width - 22, r.Height)
                         : new System.Drawing.RectangleF(r.X, r.Y, r.Width, r.Height);
        g.DrawString(beschriftung, schrift, b, feld, f);
        if (pfeil)
        {
            using var stift = new Pen(gw ? akzent : text2, 1.8f);
            // A chevron 8 pixels wide, centred 16 pixels from the button's right edge.
            int x = r.Right - 16, m = r.Y + r.Height / 2;
            g.DrawLines(stift, [new System.Drawing.PointF(x - 4, m - 2), new System.Drawing.PointF(x, m + 2), new System.Drawing.PointF(x + 4, m - 2)]);
        }
    }

    /// <summary>
    /// d is the corner radius, so each arc gets the diameter 2d; Max(1, ...) keeps the arcs
    /// non-empty for d of 0. The caller disposes the path.
    /// </summary>
    private static System.Drawing.Drawing2D.GraphicsPath Rund(System.Drawing.Rectangle r, int d)
    {
        var w = new GraphicsPath();
        int m = Math.Max(1, d * 2);
        w.AddArc(r.X, r.Y, m, m, 180, 90);
        w.AddArc(r.Right - m, r.Y, m, m, 270, 90);
        w.AddArc(r.Right - m, r.Bottom - m, m, m, 0, 90);
        w.AddArc(r.X, r.Bottom - m, m, m, 90, 90);
        w.CloseFigure();
        return w;
    }

    private static System.Drawing.Color Farbe(string s, System.Drawing.Color vorgabe)
    {
        // A string that ColorTranslator cannot parse falls back to the given colour.
        try { return System.Drawing.ColorTranslator.FromHtml(s); } catch { return vorgabe; }
    }

    /// <summary>
    /// Linear mix per channel with an opaque result; t = 0.5 between (0,0,0) and (200,100,50) gives
    /// (100,50,25).
    /// </summary>
    private static System.Drawing.Color Mischen(System.Drawing.Color a, System.Drawing.Color b, double t) =>
        System.Drawing.Color.FromArgb(
            (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));

    /// <summary>
    /// Snooze lengths in minutes with German and English labels; the "wahl" menu lists them in this
    /// order.
    /// </summary>
    private static readonly (int Min, string De, string En)[] Zeiten =
    [
        (5, "5 Minuten", "5 minutes"), (10, "10 Minuten", "10 minutes"), (15, "15 Minuten", "15 minutes"),
        (30, "30 Minuten", "30 minutes"), (60, "1 Stunde", "1 hour"), (120, "2 Stunden", "2 hours"),
        (240, "4 Stunden", "4 hours"), (1440, "1 Tag", "1 day"), (10080, "1 Woche", "1 week"),
    ];

    /// <summary>
    /// During a drag the form moves by how far the mouse has left the grab point, which keeps the
    /// same spot under the cursor.
    /// </summary>
    private void MausBewegt(object? a, System.Windows.Forms.MouseEventArgs e)
    {
        // Das Fensterband zieht an der Maus weiter.
        if (zieht) { Location = new System.Drawing.Point(Location.X + e.X - ziehen.X, Location.Y + e.Y - ziehen.Y); return; }
        var t = Treffer(Logisch(e.Location));
        // Repaints and changes the cursor only when the hit target changes, not on every mouse
        // move.
        if (t != maus) { maus = t; Cursor = t is null ? Cursors.Default : Cursors.Hand; Invalidate(); }
    }

    /// <summary>
    /// Stops the timer with the window and clears offen only if it still refers to this window.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        uhr.Dispose();
        if (ReferenceEquals(offen, this)) offen = null;
        base.OnFormClosed(e);
    }

    // ---- Probelauf ----

    /// <summary>Zeichnet das Fenster in vier Farbstilen und legt die Bilder nebeneinander in eine PNG-Datei.</summary>
    public static void Probe(string datei)
    {
        // Sample items: one timed in 28 minutes, one all-day item tomorrow and one all-day item
        // today.
        var jetzt = DateTime.Now;
        var l = new List<LanviNia.Kern.Erinnerung>
        {
            new(["a"], "a", "Privat", "#2f7de1", "Zahnarzt, Kontrolle", "Praxis Dr. Weiß", "",
                jetzt.AddMinutes(28), jetzt.AddMinutes(73), false, jetzt),
            new(["b"], "b", "Müllkalender", "#d07a2b", "Restmüll rausstellen", "", "",
                jetzt.Date.AddDays(1), jetzt.Date.AddDays(2), true, jetzt),
            new(["c"], "c", "Geburtstage", "#c2547a", "Erika Muster (57)", "", "",
                jetzt.Date, jetzt.Date.AddDays(1), true, jetzt),
        };
        var stil = new[]
        {
            ("#070d16", "#18c8ff"),
            ("#eef2f7", "#0a72d6"),
            ("#2a4a35", "#c4a24f"),
            ("#000000", "#ffe500"),
        };
        var bilder = new List<Bitmap>();
        foreach (var (h, a) in stil)
        {
            var f = new Erinnerungsfenster(System.Drawing.ColorTranslator.FromHtml(h),
                System.Drawing.ColorTranslator.FromHtml(a), false, _ => { }, (_, _) => { }, _ => { });
            // Fully transparent, out of the taskbar and far off screen, so rendering shows nothing
            // to the user.
            f.Opacity = 0; f.ShowInTaskbar = false; f.Location = new System.Drawing.Point(-20000, -20000);
            f.Neu(l);
            // Forces hover on the main button and selects the first row so both states appear in
            // the images.
            f.maus = "beenden"; f.wahl = 0;
            f.Show();
            // Lets the shown form create its handle and finish pending work before it is copied to
            // the bitmap.
            Application.DoEvents();
            var bm = new Bitmap(f.Width, f.Height);
            f.DrawToBitmap(bm, new System.Drawing.Rectangle(0, 0, f.Width, f.Height));
            f.Close();
            bilder.Add(bm);
        }
        // A 2 × 2 grid with 20-pixel margins and gaps, sized from the first image.
        using var ges = new Bitmap(bilder[0].Width * 2 + 60, bilder[0].Height * 2 + 60);
        using (var g = Graphics.FromImage(ges))
        {
            // Neutral grey so light and dark variants both stand out.
            g.Clear(System.Drawing.Color.FromArgb(128, 128, 128));
            for (int i = 0; i < bilder.Count; i++)
                g.DrawImage(bilder[i], 20 + (i % 2) * (bilder[0].Width + 20), 20 + (i / 2) * (bilder[0].Height + 20));
        }
        ges.Save(datei, System.Drawing.Imaging.ImageFormat.Png);
    }
}
