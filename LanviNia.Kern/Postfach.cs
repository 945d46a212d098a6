using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace LanviNia.Kern;

/// <summary>
/// Ein Konto auf dem IMAP-Server, abgelegt in der Ablage. Alle Aufträge teilen eine Verbindung und laufen unter
/// einer Sperre nacheinander; das Warten auf neue Mail (IDLE) hält eine zweite.
/// </summary>
public sealed class Postfach : IDisposable
{
    private Konto konto;
    private readonly Ablage ablage;
    private readonly SemaphoreSlim sperre = new(1, 1);
    private ImapClient? imap;
    private CancellationTokenSource? warten;

    public event Action<string, int, int>? SicherungsFortschritt;
    public event Action<string, long>? Geaendert;
    public Func<CancellationToken, Task>? VorAutomatischemAbruf { get; set; }
    /// <summary>Ob die Lizenz einen Abruf erlaubt; das Warten fragt vor jedem Abruf.</summary>
    public Func<bool>? DarfAbrufen { get; set; }

    public Postfach(Konto konto, Ablage ablage) { this.konto = konto; this.ablage = ablage; }

    /// <summary>Die Einstellung "Sicher" eines Servers: "ssl" (gleich verschlüsselt), "starttls", "keine"; sonst wählt MailKit nach dem Port.</summary>
    public static SecureSocketOptions Art(string sicher) => sicher.ToLowerInvariant() switch
    {
        "ssl" => SecureSocketOptions.SslOnConnect,
        "starttls" => SecureSocketOptions.StartTls,
        "keine" => SecureSocketOptions.None,
        _ => SecureSocketOptions.Auto,
    };

    /// <summary>Eine angemeldete Verbindung zum Posteingangsserver des Kontos.</summary>
    internal static async Task<ImapClient> Verbinden(Konto k, CancellationToken ct = default)
    {
        var c = new ImapClient { Timeout = 60_000 };
        try
        {
            await c.ConnectAsync(k.Eingang.Host, k.Eingang.Port, Art(k.Eingang.Sicher), ct);
            await c.AuthenticateAsync(k.Eingang.Benutzer, k.KennwortKlar, ct);
            return c;
        }
        catch { c.Dispose(); throw; }
    }

    /// <summary>
    /// Führt einen Auftrag auf der gemeinsamen Verbindung aus. Reißt eine schon offene ab (etwa weil ein anderes Programm
    /// den gewählten Ordner löschte), läuft er einmal auf einer neuen.
    /// </summary>
    private async Task<T> Mit<T>(Func<ImapClient, Task<T>> auftrag)
    {
        await sperre.WaitAsync();
        try
        {
            while (true)
            {
                var neu = imap is not { IsConnected: true, IsAuthenticated: true };
                if (neu) { imap?.Dispose(); imap = null; imap = await Verbinden(konto); }
                try { return await auftrag(imap!); }
                catch (Exception ex) when (ex is IOException or ImapProtocolException or ServiceNotConnectedException)
                {
                    imap?.Dispose(); imap = null;
                    if (neu) throw;
                }
            }
        }
        finally { sperre.Release(); }
    }

    private Task Mit(Func<ImapClient, Task> auftrag) => Mit(async c => { await auftrag(c); return true; });

    private string Pfad(long ordner) => ablage.Wert("SELECT pfad FROM ordner WHERE id=$o AND konto=$k", ("$o", ordner), ("$k", konto.Id)) as string
        ?? throw new InvalidOperationException("Der Ordner fehlt.");

    private async Task<IMailFolder> Oeffnen(ImapClient c, long ordner, FolderAccess zugriff)
    {
        var f = await c.GetFolderAsync(Pfad(ordner));
        await f.OpenAsync(zugriff);
        return f;
    }

    /// <summary>Die Mails je Ordner mit ihren UIDs; was nicht mehr gespeichert ist, fällt weg.</summary>
    private List<(long ordner, List<(long id, UniqueId uid)> mails)> NachOrdner(IEnumerable<long> ids) => ids
        .SelectMany(id => ablage.Abfrage("SELECT id, ordner, uid FROM mails WHERE id=$i", ("$i", id)))
        .GroupBy(z => (long)z["ordner"]!)
        .Select(g => (g.Key, g.Select(z => ((long)z["id"]!, new UniqueId((uint)(long)z["uid"]!))).ToList())).ToList();

    /// <summary>Löscht Mails samt ihrer lokalen Datei; bedingung ist fester Text mit dem Wert $w.</summary>
    private void Entfernen(string bedingung, long wert)
    {
        foreach (var m in ablage.Abfrage("SELECT datei FROM mails WHERE datei<>'' AND " + bedingung, ("$w", wert)))
            try { File.Delete(Path.Combine(ablage.Ordner, (string)m["datei"]!)); } catch { }
        ablage.Ausfuehren("DELETE FROM mails WHERE " + bedingung, ("$w", wert));
    }

    private static async Task<(List<IMailFolder> alle, HashSet<string> abos)> Ordnerliste(ImapClient c)
    {
        var ns = c.PersonalNamespaces[0];
        var alle = (await c.GetFoldersAsync(ns)).Where(f => (f.Attributes & (FolderAttributes.NoSelect | FolderAttributes.NonExistent)) == 0).ToList();
        return (alle, (await c.GetFoldersAsync(ns, true)).Select(f => f.FullName).ToHashSet());
    }

    /// <summary>Die Rollen mit ihrem Special-Use-Kennzeichen und den Namen, an denen sie ein Server ohne Kennzeichen erkennen lässt.</summary>
    private static readonly (FolderAttributes art, string rolle, string namen)[] Rollen =
    {
        (FolderAttributes.Trash, "papierkorb", "|trash|deleted items|deleted messages|papierkorb|gelöschte elemente|gelöschte objekte|"),
        (FolderAttributes.Junk, "spam", "|junk|spam|junk e-mail|junk-e-mail|"),
        (FolderAttributes.Archive, "archiv", "|archive|archiv|"),
        (FolderAttributes.Sent, "gesendet", "|sent|sent items|sent messages|gesendet|gesendete elemente|gesendete objekte|"),
        (FolderAttributes.Drafts, "entwuerfe", "|drafts|entwürfe|"),
    };

    /// <summary>
    /// Übernimmt die Ordner des Servers mit ihrer Rolle, jede Rolle höchstens einmal: Special-Use vor dem Namen.
    /// Sichtbar sind abonnierte Ordner und immer der Posteingang. Ordner, die der Server nicht mehr hat, gehen mit ihren Mails.
    /// </summary>
    public Task OrdnerAbgleichen() => Mit(async c =>
    {
        var (alle, abos) = await Ordnerliste(c);
        var rollen = alle.ToDictionary(f => f.FullName, f => f.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase) ? "posteingang"
            : Rollen.FirstOrDefault(r => f.Attributes.HasFlag(r.art)).rolle ?? "");
        foreach (var f in alle)
            if (rollen[f.FullName] == "" && Rollen.FirstOrDefault(x => x.namen.Contains("|" + f.Name.ToLowerInvariant() + "|")).rolle is { } r && !rollen.ContainsValue(r))
                rollen[f.FullName] = r;
        foreach (var f in alle)
            ablage.Ausfuehren("INSERT INTO ordner(konto, pfad, rolle, sichtbar) VALUES($k, $p, $r, $s) ON CONFLICT(konto, pfad) DO UPDATE SET rolle=$r, sichtbar=$s",
                ("$k", konto.Id), ("$p", f.FullName), ("$r", rollen[f.FullName]), ("$s", abos.Contains(f.FullName) || rollen[f.FullName] == "posteingang" ? 1 : 0));
        foreach (var o in ablage.Abfrage("SELECT id, pfad FROM ordner WHERE konto=$k", ("$k", konto.Id)))
            if (!rollen.ContainsKey((string)o["pfad"]!)) OrdnerWeg((long)o["id"]!);
    });

    private void OrdnerWeg(long ordner)
    {
        Entfernen("ordner=$w", ordner);
        ablage.Ausfuehren("DELETE FROM ordner WHERE id=$o", ("$o", ordner));
    }

    /// <summary>
    /// Holt die Köpfe neuer Mails eines Ordners, übernimmt geänderte Kennzeichen und entfernt, was der Server nicht mehr
    /// hat. Liefert die Zahl der neuen.
    /// </summary>
    public Task<int> Abgleichen(long ordner) => Mit(async c =>
    {
        var f = await Oeffnen(c, ordner, FolderAccess.ReadOnly);
        if (ablage.Wert("SELECT uidvalidity FROM ordner WHERE id=$o", ("$o", ordner)) is long v && v != f.UidValidity)
        {
            Entfernen("ordner=$w", ordner);
            ablage.Ausfuehren("UPDATE ordner SET uidvalidity=$v WHERE id=$o", ("$v", (long)f.UidValidity), ("$o", ordner));
        }
        var stand = f.Count == 0 ? new List<IMessageSummary>() : await f.FetchAsync(0, -1, MessageSummaryItems.UniqueId | MessageSummaryItems.Flags);
        var lokal = ablage.Abfrage("SELECT id, uid, gelesen, markiert FROM mails WHERE ordner=$o", ("$o", ordner)).ToDictionary(z => (uint)(long)z["uid"]!);
        var da = stand.Select(s => s.UniqueId.Id).ToHashSet();
        foreach (var z in lokal.Where(z => !da.Contains(z.Key))) Entfernen("id=$w", (long)z.Value["id"]!);
        foreach (var s in stand)
            if (lokal.TryGetValue(s.UniqueId.Id, out var z) && ((long)z["gelesen"]! != Kennung(s.Flags, MessageFlags.Seen) || (long)z["markiert"]! != Kennung(s.Flags, MessageFlags.Flagged)))
                ablage.Ausfuehren("UPDATE mails SET gelesen=$g, markiert=$m WHERE id=$i",
                    ("$g", Kennung(s.Flags, MessageFlags.Seen)), ("$m", Kennung(s.Flags, MessageFlags.Flagged)), ("$i", z["id"]));
        var neu = stand.Where(s => !lokal.ContainsKey(s.UniqueId.Id)).Select(s => s.UniqueId).ToList();
        if (neu.Count == 0) return 0;
        var koepfe = await f.FetchAsync(neu, MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate);
        foreach (var s in koepfe.OrderBy(s => s.UniqueId.Id))
        {
            var von = s.Envelope.From.Mailboxes.FirstOrDefault();
            ablage.Ausfuehren("INSERT INTO mails(ordner, uid, betreff, von_name, von_adresse, datum, gelesen, markiert, msgid) VALUES($o, $u, $b, $n, $a, $d, $g, $m, $i)",
                ("$o", ordner), ("$u", (long)s.UniqueId.Id), ("$b", s.Envelope.Subject ?? ""), ("$n", von?.Name ?? ""), ("$a", von?.Address ?? ""),
                ("$d", (s.Envelope.Date ?? s.InternalDate ?? DateTimeOffset.Now).ToUnixTimeSeconds()),
                ("$g", Kennung(s.Flags, MessageFlags.Seen)), ("$m", Kennung(s.Flags, MessageFlags.Flagged)), ("$i", s.Envelope.MessageId ?? ""));
        }
        return koepfe.Count;
    });

    private static long Kennung(MessageFlags? flags, MessageFlags flag) => (flags ?? MessageFlags.None).HasFlag(flag) ? 1 : 0;

    /// <summary>
    /// Wartet auf der zweiten Verbindung auf neue Mail im Posteingang (IDLE, sonst alle zwei Minuten NOOP), holt sie
    /// und meldet Geaendert. Nach einem Fehler geht es nach einer Minute neu los.
    /// </summary>
    public void WartenStarten()
    {
        lock (sperre)
        {
            if (warten != null) return;
            warten = new CancellationTokenSource();
            var ct = warten.Token;
            _ = Task.Run(() => Warten(ct));
        }
    }

    private async Task Warten(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
            try
            {
                using var c = await Verbinden(konto, ct);
                var eingang = c.Inbox;
                await eingang.OpenAsync(FolderAccess.ReadOnly, ct);
                while (true)
                {
                    var vorher = eingang.Count;
                    using (var fertig = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // Vor den 30 Minuten, nach denen Server ein IDLE beenden dürfen, neu ansetzen.
                        fertig.CancelAfter(TimeSpan.FromMinutes(9));
                        EventHandler<EventArgs> neu = (_, _) => fertig.Cancel();
                        // Eine Mail, die den Posteingang verließ, senkt den Stand; sonst brächte die nächste neue die Zahl nur auf vorher zurück.
                        EventHandler<MessageEventArgs> weg = (_, _) => vorher--;
                        eingang.CountChanged += neu; eingang.MessageExpunged += weg;
                        try
                        {
                            if (c.Capabilities.HasFlag(ImapCapabilities.Idle)) await c.IdleAsync(fertig.Token, ct);
                            else { await Task.Delay(TimeSpan.FromMinutes(2), fertig.Token).ContinueWith(_ => { }); await c.NoOpAsync(ct); }
                        }
                        finally { eingang.CountChanged -= neu; eingang.MessageExpunged -= weg; }
                    }
                    if (eingang.Count <= vorher || DarfAbrufen?.Invoke() == false || ablage.Wert("SELECT id FROM ordner WHERE konto=$k AND rolle='posteingang'", ("$k", konto.Id)) is not long ordner) continue;
                    if (VorAutomatischemAbruf != null) await VorAutomatischemAbruf(ct);
                    await Abgleichen(ordner);
                    Geaendert?.Invoke(konto.Id, ordner);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch { await Task.Delay(TimeSpan.FromMinutes(1), ct).ContinueWith(_ => { }); }
    }

    /// <summary>Lädt die ganze Nachricht in eine Datei unter mails/&lt;konto&gt;/ im Datenordner.</summary>
    public Task Laden(long mail) => Mit(async c =>
    {
        var (ordner, mails) = NachOrdner(new[] { mail }).Single();
        var f = await Oeffnen(c, ordner, FolderAccess.ReadOnly);
        using var nachricht = await f.GetMessageAsync(mails[0].uid);
        var datei = Path.Combine("mails", konto.Id, mail + ".eml");
        Directory.CreateDirectory(Path.Combine(ablage.Ordner, "mails", konto.Id));
        await nachricht.WriteToAsync(Path.Combine(ablage.Ordner, datei));
        ablage.Ausfuehren("UPDATE mails SET datei=$d WHERE id=$i", ("$d", datei), ("$i", mail));
    });

    /// <summary>Legt Nachrichten mit Kennzeichen und Eingangszeit in einem Ordner ab; die Zeilen bringt der nächste Abgleich.</summary>
    public Task<int> Anhaengen(long ordner, List<(MimeMessage, MessageFlags, DateTimeOffset)> nachrichten) => Mit(async c =>
    {
        var f = await c.GetFolderAsync(Pfad(ordner));
        foreach (var (nachricht, flags, datum) in nachrichten) await f.AppendAsync(nachricht, flags & ~MessageFlags.Recent, datum);
        return nachrichten.Count;
    });

    /// <summary>Die Nachrichten vom Server, mit Kennzeichen und Eingangszeit, zum Kopieren in einen anderen Ordner.</summary>
    public Task<List<(MimeMessage nachricht, MessageFlags flags, DateTimeOffset datum)>> Holen(List<long> ids) => Mit(async c =>
    {
        var liste = new List<(MimeMessage, MessageFlags, DateTimeOffset)>();
        foreach (var (ordner, mails) in NachOrdner(ids))
        {
            var f = await Oeffnen(c, ordner, FolderAccess.ReadOnly);
            foreach (var s in await f.FetchAsync(mails.Select(m => m.uid).ToList(), MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate))
                liste.Add((await f.GetMessageAsync(s.UniqueId), (s.Flags ?? MessageFlags.None) & ~MessageFlags.Recent, s.InternalDate ?? DateTimeOffset.Now));
        }
        return liste;
    });

    /// <summary>Setzt oder löscht "gelesen" (\Seen) oder "markiert" (\Flagged) auf dem Server und in der Ablage.</summary>
    public Task Kennzeichen(List<long> ids, string art, bool an) => Mit(async c =>
    {
        var (flag, spalte) = art switch
        {
            "gelesen" => (MessageFlags.Seen, "gelesen"),
            "markiert" => (MessageFlags.Flagged, "markiert"),
            _ => throw new InvalidOperationException("Unbekanntes Kennzeichen."),
        };
        foreach (var (ordner, mails) in NachOrdner(ids))
        {
            var f = await Oeffnen(c, ordner, FolderAccess.ReadWrite);
            var uids = mails.Select(m => m.uid).ToList();
            if (an) await f.AddFlagsAsync(uids, flag, true); else await f.RemoveFlagsAsync(uids, flag, true);
            foreach (var (id, _) in mails) ablage.Ausfuehren("UPDATE mails SET " + spalte + "=$w WHERE id=$i", ("$w", an ? 1 : 0), ("$i", id));
        }
    });

    /// <summary>Verschiebt innerhalb des Kontos; die Zeilen wandern mit ihrer id und Datei mit, wo der Server die neue UID nennt.</summary>
    public Task<int> Verschieben(List<long> ids, long ziel) => Mit(async c =>
    {
        var zf = await c.GetFolderAsync(Pfad(ziel));
        var zahl = 0;
        foreach (var (ordner, mails) in NachOrdner(ids).Where(g => g.ordner != ziel))
        {
            var f = await Oeffnen(c, ordner, FolderAccess.ReadWrite);
            var karte = await f.MoveToAsync(mails.Select(m => m.uid).ToList(), zf);
            foreach (var (id, uid) in mails)
                if (karte.TryGetValue(uid, out var neu)) ablage.Ausfuehren("UPDATE mails SET ordner=$z, uid=$u WHERE id=$i", ("$z", ziel), ("$u", (long)neu.Id), ("$i", id));
                else Entfernen("id=$w", id);
            zahl += mails.Count;
        }
        return zahl;
    });

    /// <summary>Löscht auf dem Server für immer (\Deleted und Expunge) und in der Ablage.</summary>
    public Task Endgueltig(List<long> ids) => Mit(async c =>
    {
        foreach (var (ordner, mails) in NachOrdner(ids))
        {
            var f = await Oeffnen(c, ordner, FolderAccess.ReadWrite);
            var uids = mails.Select(m => m.uid).ToList();
            await f.AddFlagsAsync(uids, MessageFlags.Deleted, true);
            if (c.Capabilities.HasFlag(ImapCapabilities.UidPlus)) await f.ExpungeAsync(uids); else await f.ExpungeAsync();
            foreach (var (id, _) in mails) Entfernen("id=$w", id);
        }
    });

    /// <summary>In den Papierkorb; was schon darin liegt oder wo das Konto keinen hat, für immer.</summary>
    public async Task<int> Loeschen(List<long> ids)
    {
        var korb = ablage.Wert("SELECT id FROM ordner WHERE konto=$k AND rolle='papierkorb'", ("$k", konto.Id)) as long?;
        var weg = ids.Where(id => korb == null || ablage.Wert("SELECT ordner FROM mails WHERE id=$i", ("$i", id)) as long? == korb).ToList();
        if (weg.Count > 0) await Endgueltig(weg);
        return weg.Count + (korb is long k ? await Verschieben(ids.Except(weg).ToList(), k) : 0);
    }

    /// <summary>Alle Ordner des Kontos mit ihrem Abo, zum Auswählen, welche die Liste zeigt.</summary>
    public Task<object> OrdnerAbos() => Mit<object>(async c =>
    {
        var (alle, abos) = await Ordnerliste(c);
        return alle.Select(f => new { pfad = f.FullName, name = f.Name, abo = abos.Contains(f.FullName) }).ToList();
    });

    /// <summary>Abonniert genau die genannten Ordner.</summary>
    public Task AbosSetzen(HashSet<string> pfade) => Mit(async c =>
    {
        var (alle, abos) = await Ordnerliste(c);
        foreach (var f in alle)
            if (pfade.Contains(f.FullName) && !abos.Contains(f.FullName)) await f.SubscribeAsync();
            else if (!pfade.Contains(f.FullName) && abos.Contains(f.FullName)) await f.UnsubscribeAsync();
    });

    /// <summary>Leert einen Ordner auf dem Server: in den Papierkorb, und der Papierkorb selbst (oder ohne einen) für immer.</summary>
    public Task<int> OrdnerLeeren(long ordner, long? papierkorb) => Mit(async c =>
    {
        var f = await Oeffnen(c, ordner, FolderAccess.ReadWrite);
        var uids = await f.SearchAsync(SearchQuery.All);
        if (uids.Count == 0) return 0;
        if (papierkorb is long korb && korb != ordner) await f.MoveToAsync(uids, await c.GetFolderAsync(Pfad(korb)));
        else { await f.AddFlagsAsync(uids, MessageFlags.Deleted, true); await f.ExpungeAsync(); }
        Entfernen("ordner=$w", ordner);
        return uids.Count;
    });

    public async Task OrdnerLoeschen(long ordner)
    {
        await Mit(async c =>
        {
            var f = await c.GetFolderAsync(Pfad(ordner));
            // Dovecot trennt, wer den eigenen gewählten Ordner löscht.
            if (f.IsOpen) await f.CloseAsync();
            await f.DeleteAsync();
        });
        OrdnerWeg(ordner);
    }

    /// <summary>Legt einen abonnierten Ordner auf oberster Ebene an und liefert seine id und seinen Pfad.</summary>
    public async Task<object> OrdnerAnlegen(string name)
    {
        var pfad = await Mit(async c =>
        {
            var f = await c.GetFolder(c.PersonalNamespaces[0]).CreateAsync(name, true);
            await f.SubscribeAsync();
            return f.FullName;
        });
        await OrdnerAbgleichen();
        return new { id = ablage.Wert("SELECT id FROM ordner WHERE konto=$k AND pfad=$p", ("$k", konto.Id), ("$p", pfad)), pfad };
    }

    public string KontoId => konto.Id;

    /// <summary>
    /// Liest für eine Sicherung jeden Ordner des Servers (auch leere) und jede Nachricht darin, wie sie auf dem Server
    /// liegt. Eine Nachricht, die der Server nicht ganz herausgibt, bleibt als Kopf mit dem Grund erhalten.
    /// </summary>
    internal Task SicherungLesen(Action<string> ordner, Action<string, SicherungsNachricht> nachricht, CancellationToken ct) => Mit(async c =>
    {
        var (alle, _) = await Ordnerliste(c);
        for (var i = 0; i < alle.Count; i++)
        {
            var f = alle[i];
            ordner(f.FullName);
            await f.OpenAsync(FolderAccess.ReadOnly, ct);
            foreach (var s in f.Count == 0 ? [] : await f.FetchAsync(0, -1, MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate | MessageSummaryItems.Envelope, ct))
            {
                var (betreff, von, flags, datum) = (s.Envelope?.Subject ?? "", s.Envelope?.From.ToString() ?? "", (s.Flags ?? MessageFlags.None) & ~MessageFlags.Recent, s.InternalDate ?? DateTimeOffset.Now);
                using var roh = new MemoryStream();
                var grund = "";
                try { using var m = await f.GetMessageAsync(s.UniqueId, ct); await m.WriteToAsync(roh, ct); }
                catch (Exception ex) when (ex is ImapCommandException or ParseException or FormatException)
                {
                    grund = Fehler.Text(ex);
                    roh.SetLength(0);
                    using var kopf = new MimeMessage { Subject = betreff, Date = s.Envelope?.Date ?? datum, Body = new TextPart("plain") { Text = "Nicht vollständig gesichert: " + grund } };
                    if (s.Envelope != null) kopf.From.AddRange(s.Envelope.From);
                    await kopf.WriteToAsync(roh, ct);
                }
                nachricht(f.FullName, new SicherungsNachricht(roh.ToArray(), betreff, von, flags, datum, grund));
            }
            SicherungsFortschritt?.Invoke(f.FullName, i + 1, alle.Count);
        }
        return true;
    });

    /// <summary>Der Ordner, in den eine gesicherte Nachricht zurückgeht: der vorhandene mit diesem Pfad, sonst neu angelegt und abonniert.</summary>
    public async Task<long> WiederherstellungsOrdner(string pfad)
    {
        long? Id() => ablage.Wert("SELECT id FROM ordner WHERE konto=$k AND pfad=$p", ("$k", konto.Id), ("$p", pfad)) as long?;
        if (Id() is long id) return id;
        await Mit(async c =>
        {
            var ns = c.PersonalNamespaces[0];
            var f = c.GetFolder(ns);
            foreach (var teil in pfad.Split(ns.DirectorySeparator))
                f = (await f.GetSubfoldersAsync()).FirstOrDefault(u => u.Name == teil) ?? await f.CreateAsync(teil, true);
            await f.SubscribeAsync();
        });
        await OrdnerAbgleichen();
        return Id() ?? throw new InvalidOperationException("Der Ordner fehlt.");
    }
    /// <summary>
    /// Legt die Mail ohne Anhang nr (gezählt wie MimeMessage.Attachments) neu im Ordner ab und löscht erst dann die alte;
    /// liefert die id der neuen.
    /// </summary>
    public async Task<long> AnhangEntfernen(long mail, int nr)
    {
        var ordner = NachOrdner(new[] { mail }).Single().ordner;
        var (n, flags, datum) = (await Holen(new() { mail })).Single();
        var alle = Dienst.Anhaenge(n);
        if (nr < 0 || nr >= alle.Count) throw new InvalidOperationException("Diesen Anhang gibt es nicht mehr.");
        // BodyParts zählt den äußersten Teil nicht mit.
        foreach (var mp in n.BodyParts.Prepend(n.Body).OfType<Multipart>().ToList()) mp.Remove(alle[nr]);
        await Anhaengen(ordner, new() { (n, flags, datum) });
        await Endgueltig(new() { mail });
        await Abgleichen(ordner);
        return ablage.Wert("SELECT id FROM mails WHERE ordner=$o AND msgid=$m ORDER BY id DESC LIMIT 1", ("$o", ordner), ("$m", n.MessageId ?? "")) as long? ?? 0;
    }

    /// <summary>Neue Kontodaten: die nächste Verbindung meldet sich damit an, ein laufendes Warten beginnt neu.</summary>
    public void KontoNeu(Konto neu)
    {
        konto = neu;
        sperre.Wait();
        try { imap?.Dispose(); imap = null; } finally { sperre.Release(); }
        if (warten == null) return;
        Stoppen();
        WartenStarten();
    }

    private void Stoppen()
    {
        lock (sperre) { warten?.Cancel(); warten = null; }
    }

    /// <summary>Die zuletzt angewandte Sperrliste und bis zu welcher UID der Posteingang des Servers mit ihr geprüft ist.</summary>
    private HashSet<string>? guardListe;
    private uint guardBis;

    /// <summary>
    /// Verschiebt Mail gesperrter Absender aus dem Posteingang des Servers in den Spam-Ordner, bevor ein Abruf sie holt.
    /// Mit derselben Liste wie zuletzt nur, was seither kam; was als "kein Spam" zurückgeholt wurde, bleibt. Liefert die Zahl.
    /// </summary>
    public Task<int> GuardAktualisieren(HashSet<string> sperrliste, CancellationToken ct) => Mit(async c =>
    {
        if (ablage.Wert("SELECT id FROM ordner WHERE konto=$k AND rolle='spam'", ("$k", konto.Id)) is not long spam
            || ablage.Wert("SELECT id FROM ordner WHERE konto=$k AND rolle='posteingang'", ("$k", konto.Id)) is not long eingang) return 0;
        if (guardListe == null || !guardListe.SetEquals(sperrliste)) guardBis = 0;
        guardListe = sperrliste;
        var f = await Oeffnen(c, eingang, FolderAccess.ReadWrite);
        var uids = await f.SearchAsync(SearchQuery.Uids(new UniqueIdRange(new UniqueId(guardBis + 1), UniqueId.MaxValue)), ct);
        if (uids.Count == 0) return 0;
        var treffer = (await f.FetchAsync(uids, MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate, ct))
            .Where(s => s.Envelope.From.Mailboxes.FirstOrDefault() is { } von && MailGuard.Treffer(sperrliste, von.Address) != ""
                && ablage.Wert("SELECT 1 FROM spam_nichtspam WHERE konto=$k AND nachricht=$n", ("$k", konto.Id), ("$n", s.Envelope.MessageId is { Length: > 0 } id ? id
                    : von.Address + "\n" + (s.Envelope.Subject ?? "") + "\n" + (s.Envelope.Date ?? s.InternalDate)?.ToUnixTimeSeconds())) == null)
            .Select(s => s.UniqueId).ToList();
        // Was schon in der Ablage liegt, wandert mit seiner id mit; der Rest kommt beim Abruf gleich im Spam-Ordner an.
        if (treffer.Count > 0)
            foreach (var paar in await f.MoveToAsync(treffer, await c.GetFolderAsync(Pfad(spam)), ct))
                ablage.Ausfuehren("UPDATE mails SET ordner=$s, uid=$n WHERE ordner=$e AND uid=$u", ("$s", spam), ("$n", (long)paar.Value.Id), ("$e", eingang), ("$u", (long)paar.Key.Id));
        guardBis = uids.Max(u => u.Id);
        return treffer.Count;
    });

    /// <summary>Ohne Mail Guard: die Liste vergessen, der nächste Abgleich prüft wieder alles.</summary>
    public void GuardTrennen() { guardListe = null; guardBis = 0; }

    public void Dispose()
    {
        Stoppen();
        imap?.Dispose();
    }
}
