namespace LanviNia.Kern;

/// <summary>Der Spam-Check mit der Sperrliste von Mail Guard.</summary>
public sealed partial class Dienst
{
    /// <summary>Verschiebt jetzt in jedem Konto die Mail gesperrter Absender in den Spam-Ordner und sagt, wie viele es waren.</summary>
    private async Task<object> SpamCheck()
    {
        var liste = await MailGuard.Sperrliste();
        var verschoben = 0;
        foreach (var k in Konten.Alle())
        {
            var zahl = await PostfachVon(k.Id).GuardAktualisieren(liste, lebenszeit.Token);
            verschoben += zahl;
            if (zahl > 0)
                foreach (var o in Ablage.Abfrage("SELECT id FROM ordner WHERE konto=$k AND rolle IN ('posteingang','spam')", ("$k", k.Id)))
                    Senden("geaendert", new { konto = k.Id, ordner = o["id"] });
        }
        return new { verschoben };
    }
}
