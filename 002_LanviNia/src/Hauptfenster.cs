namespace LanviNia;

/// <summary>Das Programmfenster: spricht mit dem Dienst und ist sein Host.</summary>
internal sealed class Hauptfenster : Form
{
    private readonly string datenordner;
    private readonly EventWaitHandle wecker;
    private readonly bool versteckt, tray;
    private readonly DateiAufrufe aufrufe;

    public Hauptfenster(string datenordner, EventWaitHandle wecker, bool versteckt, bool tray, DateiAufrufe aufrufe)
    {
        this.datenordner = datenordner; this.wecker = wecker; this.versteckt = versteckt; this.tray = tray; this.aufrufe = aufrufe;
    }

    public void Beenden() => throw new NotImplementedException();
}
