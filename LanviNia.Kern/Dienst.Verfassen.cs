/*
 * Handles outgoing mail for Dienst: sending and saving drafts, reply and forward templates,
 * forwarding as .eml attachments, and reading attachments of stored mail. Everything that needs a
 * stored message's content goes through MailDatei, which first downloads the full message through
 * the account's mailbox when its file is missing. A sent mail or draft is appended to the
 * account's sent or drafts folder and resynced so it gets a local id; only then is the previous
 * draft removed. Attachments are addressed by mail id plus their index in MimeMessage.Attachments
 * order.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MailKit;
using MimeKit;

namespace LanviNia.Kern;

/// <summary>Senden, Entwürfe, Antworten und Weiterleiten, Anhänge und EML-Dateien.</summary>
public sealed partial class Dienst
{
    /// <summary>Die Datei einer gespeicherten Mail und ihr Konto; fehlt die Datei, wird die Mail erst ganz geladen.</summary>
    private async Task<(string pfad, string konto)> MailDatei(long id)
    {
        // Joins the folder to learn the owning account. SingleOrDefault gives null for an unknown
        // id, which becomes a message for the user.
        var m = Ablage.Abfrage("SELECT m.datei, o.konto FROM mails m JOIN ordner o ON o.id=m.ordner WHERE m.id=$i", ("$i", id)).SingleOrDefault()
            ?? throw new InvalidOperationException("Die E-Mail ist nicht mehr vorhanden.");
        string datei = (string)m["datei"]!, konto = (string)m["konto"]!;
        // An empty file column and a missing file both trigger a full download. The file column is
        // then read again, because the download stores a new file name.
        if (datei == "" || !File.Exists(Path.Combine(Ablage.Ordner, datei)))
        {
            await PostfachVon(konto).Laden(id);
            datei = Ablage.Wert("SELECT datei FROM mails WHERE id=$i", ("$i", id)) as string ?? "";
        }
        if (datei == "") throw new InvalidOperationException("Die vollständige E-Mail konnte nicht geladen werden.");
        return (Path.Combine(Ablage.Ordner, datei), konto);
    }

    /// <summary>Die Anhänge in der Folge, in der die Nummern sie zählen.</summary>
    internal static List<MimeEntity> Anhaenge(MimeMessage n) => n.Attachments.ToList();

    /// <summary>
    /// An attached message is named from its subject through EmlExport.Name. Any other part uses
    /// its file name, or "" when it has none.
    /// </summary>
    internal static string AnhangName(MimeEntity t) => t is MessagePart mp ? EmlExport.Name(mp.Message?.Subject ?? "") : ((MimePart)t).FileName ?? "";

    /// <summary>
    /// entwurf true saves a draft on the server; false sends the mail and then files a copy in the
    /// sent folder.
    /// </summary>
    private async Task<object> MailSenden(JsonObject p, bool entwurf)
    {
        // Entwürfe liegen auf dem Server wie gesendete Mail: beides braucht die Lizenz.
        DarfArbeiten();
        var e = p.Deserialize<Entwurf>(Json)!;
        var k = Konten.Holen((string?)p["konto"] ?? "") ?? throw new InvalidOperationException("Bitte ein Konto auswählen.");
        // bezug is the answered message, loaded when p names one. Any failure while loading leaves
        // it null.
        MimeMessage? bezug = null;
        // Ist die beantwortete Mail fort, geht die Antwort ohne Verweis hinaus.
        if ((long?)p["bezug"] is > 0 and long b) try { bezug = await MimeMessage.LoadAsync((await MailDatei(b)).pfad); } catch { }
        // Attachments taken over from stored mail, as when forwarding, are loaded up front by mail
        // id and index. One that fails to load is missing from teile, so Bauen's lookup returns
        // null for it.
        var teile = new Dictionary<(long, int), MimeEntity>();
        foreach (var a in e.Anhaenge.Where(a => a.AusMail > 0 && a.Nr >= 0))
            try { teile[(a.AusMail, a.Nr)] = (await Anhang(a.AusMail, a.Nr)).teil; } catch { }
        var m = Verfassen.Bauen(k, e, bezug, (id, nr) => teile.TryGetValue((id, nr), out var t) ? t : null, entwurf);
        // Only sending talks to the mail server here. A draft is built and goes straight to the
        // drafts folder.
        if (!entwurf) await Verfassen.Senden(k, m);
        // The target folder is found by its role within this account.
        var ordner = Ablage.Wert("SELECT id FROM ordner WHERE konto=$k AND rolle=$r", ("$k", k.Id), ("$r", entwurf ? "entwuerfe" : "gesendet")) as long?;
        if (ordner is null)
        {
            if (entwurf) throw new InvalidOperationException("Dieses Konto hat keinen Entwürfe-Ordner.");
            // Sent mail with no sent folder is not filed anywhere, and id 0 tells the caller there
            // is no local copy.
            return new { id = 0L };
        }
        var pf = PostfachVon(k.Id);
        // A draft is flagged Seen and Draft, sent mail only Seen, and both are dated now.
        await pf.Anhaengen(ordner.Value, new() { (m, entwurf ? MessageFlags.Seen | MessageFlags.Draft : MessageFlags.Seen, DateTimeOffset.Now) });
        await pf.Abgleichen(ordner.Value);
        // After the resync, finds the new row by Message-ID, newest first, or 0 if it is not
        // there. The old draft is removed only when its id differs from this one, so a draft saved
        // over itself survives.
        var neu = Ablage.Wert("SELECT id FROM mails WHERE ordner=$o AND msgid=$m ORDER BY id DESC LIMIT 1", ("$o", ordner), ("$m", m.MessageId)) as long? ?? 0;
        // Der Entwurf, aus dem diese Mail entstand, weicht erst, wenn ihr Nachfolger liegt.
        if ((long?)p["entwurfId"] is > 0 and long alt && alt != neu)
            foreach (var (konto, ids) in NachKonto(new[] { alt })) await PostfachVon(konto).Endgueltig(ids);
        // Tells the front end that this account's folder changed.
        Senden("geaendert", new { konto = k.Id, ordner });
        return new { id = neu };
    }

    /// <summary>
    /// art is "weiterleiten" for forwarding, "allen" for reply-all, and anything else for a plain
    /// reply.
    /// </summary>
    private async Task<object> AntwortVorlage(long id, string art)
    {
        var (pfad, konto) = await MailDatei(id);
        using var n = await MimeMessage.LoadAsync(pfad);
        bool weiter = art == "weiterleiten";
        var eigene = Konten.Holen(konto)?.Adresse ?? "";
        // A reply goes to Reply-To when the message has one, otherwise to From. A forward starts
        // with no recipients.
        var an = weiter ? new List<MailboxAddress>() : (n.ReplyTo.Count > 0 ? n.ReplyTo : n.From).Mailboxes.ToList();
        // Allen: die übrigen Empfänger ins Cc, ohne die eigene Adresse und ohne Doppelte.
        var cc = art != "allen" ? new List<MailboxAddress>() : n.To.Mailboxes.Concat(n.Cc.Mailboxes)
            .Where(a => !a.Address.Equals(eigene, StringComparison.OrdinalIgnoreCase) && !an.Any(x => x.Address.Equals(a.Address, StringComparison.OrdinalIgnoreCase)))
            .GroupBy(a => a.Address.ToLowerInvariant()).Select(g => g.First()).ToList();
        string betreff = n.Subject ?? "", vorsatz = weiter ? "WG: " : "AW: ";
        // Adds a prefix only if the subject does not already start with one of the usual ones.
        // "Re: Hallo" stays as it is, while "Hallo" becomes "AW: Hallo".
        if (!Regex.IsMatch(betreff, weiter ? @"^\s*(wg|fwd?):" : @"^\s*(aw|re):", RegexOptions.IgnoreCase)) betreff = vorsatz + betreff;
        // Header values are HTML-encoded because they are placed inside the HTML body.
        string H(object? x) => WebUtility.HtmlEncode(x?.ToString() ?? "");
        var kopf = weiter
            ? $"-------- Weitergeleitete Nachricht --------<br>Von: {H(n.From)}<br>Datum: {H(n.Date.LocalDateTime.ToString("g"))}<br>Betreff: {H(n.Subject)}<br>An: {H(n.To)}"
            : $"Am {H(n.Date.LocalDateTime.ToString("g"))} schrieb {H(n.From)}:";
        // The body is an empty paragraph to type in, then the header line, then the original body
        // inside a blockquote.
        var html = $"<p><br></p><p>{kopf}</p><blockquote style=\"margin:0 0 0 .8ex;border-left:1px solid #ccc;padding-left:1ex\">{Html.Koerper(n).html}</blockquote>";
        // A forward carries every attachment as a reference (mail id, index, name) that MailSenden
        // resolves when sending. A reply carries none.
        var anhaenge = weiter ? Anhaenge(n).Select((t, nr) => (object)new { ausMail = id, nr, name = AnhangName(t) }).ToList() : new();
        return new { konto, an = string.Join(", ", an.Select(a => a.Address)), cc = string.Join(", ", cc.Select(a => a.Address)), betreff, html, art, bezug = id, anhaenge };
    }

    /// <summary>
    /// Each selected mail becomes a message/rfc822 attachment carrying its raw file in base64. The
    /// account is taken from the first mail.
    /// </summary>
    private async Task<object> WeiterleitenAlsEml(List<long> ids)
    {
        if (ids.Count == 0) throw new InvalidOperationException("Bitte mindestens eine E-Mail auswählen.");
        string konto = "";
        var betreffe = new List<string>();
        var anhaenge = new List<object>();
        foreach (var id in ids)
        {
            var (pfad, k) = await MailDatei(id);
            if (konto == "") konto = k;
            var betreff = Ablage.Wert("SELECT betreff FROM mails WHERE id=$i", ("$i", id)) as string ?? "";
            betreffe.Add(betreff);
            anhaenge.Add(new { name = EmlExport.Name(betreff), typ = "message/rfc822", daten = Convert.ToBase64String(File.ReadAllBytes(pfad)) });
        }
        // The subject joins all subjects after a single "WG: ".
        return new { konto, an = "", cc = "", betreff = "WG: " + string.Join(", ", betreffe), html = "", art = "weiterleiten", anhaenge };
    }

    private async Task<(string name, MimeEntity teil)> Anhang(long mail, int nr)
    {
        var n = await MimeMessage.LoadAsync((await MailDatei(mail)).pfad);
        var alle = Anhaenge(n);
        // The index is checked against the current attachment list, since the message may have
        // been reloaded since the template was made.
        if (nr < 0 || nr >= alle.Count) throw new InvalidOperationException("Diesen Anhang gibt es nicht mehr.");
        return (AnhangName(alle[nr]), alle[nr]);
    }

    /// <summary>Schreibt den Anhang dekodiert; eine angehängte Mail als ganze .eml.</summary>
    private Task AnhangSchreiben(MimeEntity teil, Stream ziel) =>
        teil is MessagePart mp ? mp.Message.WriteToAsync(ziel) : ((MimePart)teil).Content.DecodeToAsync(ziel);

    /// <summary>Ein Dateiname, den Windows annimmt: ohne verbotene Zeichen, ohne Punkt oder Leerzeichen am Ende, nie leer.</summary>
    internal static string Sicherer(string name)
    {
        // Control characters and the characters Windows forbids become '_', then surrounding
        // spaces and trailing dots and spaces are removed. For example, "a:b?." gives "a_b_".
        var s = new string((name ?? "").Select(c => c < 32 || "<>:\"/\\|?*".IndexOf(c) >= 0 ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
        return s == "" ? "Anhang" : s;
    }

    /// <summary>Merkt sich die Dateien unter Schlüsseln für "emlImportieren" und liefert, was sie zeigen.</summary>
    public async Task<object> EmlDateienOeffnen(List<string> dateien)
    {
        // Each file gets a random key stored in emlDateien, so the front end refers to the file by
        // key, not by path.
        var liste = new List<object>();
        foreach (var d in dateien)
        {
            // Each file is parsed in full. A file that fails to parse throws and ends the whole
            // call.
            using var n = await MimeMessage.LoadAsync(d);
            var id = Guid.NewGuid().ToString("N");
            emlDateien[id] = d;
            liste.Add(new { id, datei = Path.GetFileName(d), betreff = n.Subject ?? "", von = n.From.ToString(), datum = n.Date.ToUnixTimeSeconds(), html = Html.Koerper(n).html });
        }
        return liste;
    }
}
