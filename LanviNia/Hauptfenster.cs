using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviNia.Kern;
using Registry = Microsoft.Win32.Registry;

namespace LanviNia;

/// <summary>Das Programmfenster: spricht mit dem Dienst und ist sein Host.</summary>
/// <remarks>
/// Die Oberfläche in ihrer schlichtesten Form: oben eine Zeile für den Aufruf als JSON ({"m": …, "p": …}),
/// Enter schickt ihn ab; darunter das Protokoll jeder Antwort und jedes Ereignisses, so wie es kommt.
/// </remarks>
internal sealed class Hauptfenster : Form, IHost
{
    private readonly bool tray;
    private readonly Dienst dienst;
    private readonly NotifyIcon symbol;
    internal readonly TextBox Eingabe = new() { Dock = DockStyle.Top, Font = new Font(FontFamily.GenericMonospace, 10f) };
    internal readonly TextBox Protokoll = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
        BackColor = SystemColors.Window, MaxLength = int.MaxValue, Font = new Font(FontFamily.GenericMonospace, 9f) };
    /// <summary>Erst ein ausdrückliches Vorholen zeigt ein versteckt gestartetes Fenster.</summary>
    private bool zeigen, ende;
    // Der erste Farbstil der Proben, für Erinnerungsfenster und Menü.
    private static readonly Color Hg = ColorTranslator.FromHtml("#070d16"), Akzent = ColorTranslator.FromHtml("#18c8ff");

    public Hauptfenster(string datenordner, EventWaitHandle wecker, bool versteckt, bool tray, DateiAufrufe aufrufe)
    {
        this.tray = tray;
        zeigen = !versteckt;
        Text = "LanviNia";
        Icon = ProgrammSymbol.Laden() ?? Icon;
        ClientSize = new Size(900, 600);
        Controls.Add(Protokoll);
        Controls.Add(Eingabe);
        Eingabe.KeyDown += (_, e) => { if (e.KeyCode != Keys.Enter) return; e.SuppressKeyPress = true; Abschicken(); };
        var menue = Menue.Neu(new Menue { Hg = Hg, Akzent = Akzent });
        menue.Items.Add(Menue.Eintrag("Öffnen", (_, _) => Vorholen(), false));
        menue.Items.Add(Menue.Eintrag("Beenden", (_, _) => Beenden(), false));
        symbol = new NotifyIcon { Icon = Icon, Text = "LanviNia", Visible = tray, ContextMenuStrip = menue };
        symbol.DoubleClick += (_, _) => Vorholen();
        // Ereignisse, Weckruf und übergebene Dateien kommen über BeginInvoke, auch solange das Fenster versteckt ist.
        CreateHandle();
        dienst = new Dienst(datenordner, this);
        dienst.Ereignis += e => Im(() => { Schreiben(e); if ((string?)JsonNode.Parse(e)?["e"] == "beenden") Beenden(); });
        dienst.Starten();
        if (aufrufe.Dateien.Count > 0) EmlOeffnen(aufrufe.Dateien);
        aufrufe.Hoeren(l => Im(() => EmlOeffnen(l)));
        new Thread(() => { while (wecker.WaitOne()) Im(Vorholen); }) { IsBackground = true }.Start();
    }

    /// <summary>Beendet Dienst und Fenster, auch im Infobereich.</summary>
    public void Beenden() { ende = true; Close(); }

    protected override void SetVisibleCore(bool value) => base.SetVisibleCore(value && zeigen);

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Mit Symbol im Infobereich schließt das X nur das Fenster; Beenden steht im Menü des Symbols.
        if (tray && !ende && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        symbol.Dispose();
        Erinnerungsfenster.Schliessen();
        dienst.Dispose();
        base.OnFormClosed(e);
    }

    private void Vorholen()
    {
        zeigen = true;
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>Auf den Fenster-Thread; nach dem Schließen geht nichts mehr dorthin.</summary>
    private void Im(Action a) { try { BeginInvoke(a); } catch (InvalidOperationException) { } }

    private Task<T> ImFenster<T>(Func<T> f)
    {
        var t = new TaskCompletionSource<T>();
        Im(() => { try { t.SetResult(f()); } catch (Exception e) { t.SetException(e); } });
        return t.Task;
    }

    private void Schreiben(string zeile) => Protokoll.AppendText(zeile + Environment.NewLine);

    /// <summary>Schickt die getippte Zeile ab (Enter).</summary>
    internal void Abschicken()
    {
        var roh = Eingabe.Text.Trim();
        Eingabe.Clear();
        if (roh != "") Ausfuehren(roh);
    }

    private async void Ausfuehren(string roh)
    {
        Schreiben("> " + roh);
        Schreiben(await Aufruf(roh));
    }

    /// <summary>"wortLernen" beantwortet das Fenster (das Wörterbuch ist das des Systems), alles andere der Dienst, auch was kein JSON ist.</summary>
    private async Task<string> Aufruf(string roh)
    {
        try
        {
            var a = JsonNode.Parse(roh)!.AsObject();
            if ((string?)a["m"] == "wortLernen")
                return JsonSerializer.Serialize(new { id = (long?)a["id"] ?? 0, ok = true, d = Woerterbuch.Lernen((string?)a["p"]?["wort"] ?? "") }, Dienst.Json);
        }
        catch { }
        return await dienst.Aufruf(roh);
    }

    private async void EmlOeffnen(List<string> dateien)
    {
        Schreiben("> EML: " + string.Join(", ", dateien));
        object antwort;
        try { antwort = new { ok = true, d = await dienst.EmlDateienOeffnen(dateien) }; }
        catch (Exception e) { antwort = new { ok = false, fehler = Fehler.Text(e) }; }
        Schreiben(JsonSerializer.Serialize(antwort, Dienst.Json));
    }

    private void Hinweis(string titel, string text) => Im(() =>
    {
        symbol.Visible = true;
        symbol.ShowBalloonTip(10000, titel, text, ToolTipIcon.Info);
    });

    // ---- IHost ----

    public void Ton(string ton)
    {
        // Mitgelieferte Töne liegen als <id>.wav im Ordner toene neben dem Programm; ohne Datei klingt der Systemton.
        // Ohne Tonausgabe bleibt es still, ohne dass der Aufruf scheitert.
        try
        {
            var datei = File.Exists(ton) ? ton : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "toene", ton + ".wav");
            if (File.Exists(datei)) new System.Media.SoundPlayer(datei).Play(); else System.Media.SystemSounds.Asterisk.Play();
        }
        catch { }
    }

    public void NeueMails(List<NeueMail> mails) => Hinweis(mails.Count == 1 ? "Neue Mail" : $"{mails.Count} neue Mails",
        string.Join("\n", mails.Take(3).Select(m => (m.VonName != "" ? m.VonName : m.VonAdresse) + ": " + m.Betreff)));

    public void KalenderHinweis(IReadOnlyList<Erinnerung> termine)
    {
        foreach (var t in termine)
            Hinweis(t.Titel != "" ? t.Titel : "(ohne Titel)", (t.Ganztag ? t.Beginn.ToString("d") : t.Beginn.ToString("g")) + (t.Ort != "" ? " · " + t.Ort : ""));
    }

    public void Erinnerungen(IReadOnlyList<Erinnerung> offen, bool vorholen) => Im(() => Erinnerungsfenster.Zeigen(offen, vorholen, Hg, Akzent, false,
        s => _ = dienst.ErinnerungBeenden(s), (s, m) => _ = dienst.ErinnerungSpaeter(s, m),
        // Den Termin öffnen heißt hier: das Fenster vor und den Termin ins Protokoll.
        id => { Vorholen(); Ausfuehren(JsonSerializer.Serialize(new { m = "termin", p = new { id } })); }));

    public Task<List<string>> DateienWaehlen(string? titel, string? filter) => ImFenster(() =>
    {
        using var d = new OpenFileDialog { Multiselect = true, Title = titel ?? "", Filter = filter ?? "" };
        return d.ShowDialog(this) == DialogResult.OK ? d.FileNames.ToList() : new List<string>();
    });

    public Task<string?> OrdnerWaehlen() => ImFenster(() =>
    {
        using var d = new FolderBrowserDialog();
        return d.ShowDialog(this) == DialogResult.OK ? d.SelectedPath : null;
    });

    public Task<string?> SpeichernUnter(string vorschlag) => ImFenster(() =>
    {
        using var d = new SaveFileDialog { FileName = vorschlag };
        return d.ShowDialog(this) == DialogResult.OK ? d.FileName : null;
    });

    public void Oeffnen(string pfadOderUrl) => Process.Start(Environment.OSVersion.Platform == PlatformID.Win32NT
        ? new ProcessStartInfo(pfadOderUrl) { UseShellExecute = true }
        // Monos ShellExecute gibt vor xdg-open auf: ausserhalb Windows den Öffner direkt, das Ziel in einfachen Anführungszeichen.
        : new ProcessStartInfo("xdg-open", "'" + pfadOderUrl.Replace("'", @"'\''") + "'") { UseShellExecute = false })?.Dispose();

    // Die Schlüssel des angemeldeten Benutzers: der Eintrag im Explorer-Menü für .eml, Mailprogramm und .eml-Öffner, Autostart.
    private const string MenueSchluessel = @"Software\Classes\SystemFileAssociations\.eml\shell\LanviNia", Lauf = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static string Programm => "\"" + Application.ExecutablePath + "\"";
    private static void Setzen(string pfad, string wert) { using var k = Registry.CurrentUser.CreateSubKey(pfad); k.SetValue("", wert); }
    private static string? Lesen(string pfad) { using var k = Registry.CurrentUser.OpenSubKey(pfad); return k?.GetValue("") as string; }

    public void ExplorerMenue(bool an)
    {
        if (!an) { Registry.CurrentUser.DeleteSubKeyTree(MenueSchluessel, false); return; }
        Setzen(MenueSchluessel, "Mit LanviNia öffnen");
        Setzen(MenueSchluessel + @"\command", Programm + " \"%1\"");
    }

    public bool MailStandard => Lesen(@"Software\Clients\Mail") == "LanviNia" && Lesen(@"Software\Classes\.eml") == "LanviNia.eml";

    public void MailStandardFestlegen()
    {
        Setzen(@"Software\Clients\Mail\LanviNia\shell\open\command", Programm);
        Setzen(@"Software\Clients\Mail", "LanviNia");
        Setzen(@"Software\Classes\LanviNia.eml\shell\open\command", Programm + " \"%1\"");
        Setzen(@"Software\Classes\.eml", "LanviNia.eml");
    }

    public void Autostart(bool an)
    {
        using var k = Registry.CurrentUser.CreateSubKey(Lauf);
        // Nach dem Anmelden still im Infobereich.
        if (an) k.SetValue("LanviNia", Programm + " --versteckt --tray"); else k.DeleteValue("LanviNia", false);
    }

    public bool AutostartAn { get { using var k = Registry.CurrentUser.OpenSubKey(Lauf); return k?.GetValue("LanviNia") != null; } }
}
