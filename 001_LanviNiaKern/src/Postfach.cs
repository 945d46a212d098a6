using MailKit;
using MailKit.Security;
using MimeKit;

namespace LanviNia.Kern;

/// <summary>Ein Konto auf dem IMAP-Server, abgelegt in der Ablage.</summary>
public sealed class Postfach : IDisposable
{
    private Konto konto;
    private readonly Ablage ablage;

    public event Action<string, int, int>? SicherungsFortschritt;
    public event Action<string, long>? Geaendert;
    public Func<CancellationToken, Task>? VorAutomatischemAbruf { get; set; }

    public Postfach(Konto konto, Ablage ablage) { this.konto = konto; this.ablage = ablage; }

    public static SecureSocketOptions Art(string sicher) => throw new NotImplementedException();
    public Task OrdnerAbgleichen() => throw new NotImplementedException();
    public Task<int> Abgleichen(long ordner) => throw new NotImplementedException();
    public void WartenStarten() => throw new NotImplementedException();
    public Task Laden(long mail) => throw new NotImplementedException();
    public Task<int> Anhaengen(long ordner, List<(MimeMessage, MessageFlags, DateTimeOffset)> nachrichten) => throw new NotImplementedException();
    public Task<List<(MimeMessage nachricht, MessageFlags flags, DateTimeOffset datum)>> Holen(List<long> ids) => throw new NotImplementedException();
    public Task Kennzeichen(List<long> ids, string art, bool an) => throw new NotImplementedException();
    public Task<int> Verschieben(List<long> ids, long ziel) => throw new NotImplementedException();
    public Task Endgueltig(List<long> ids) => throw new NotImplementedException();
    public Task<int> Loeschen(List<long> ids) => throw new NotImplementedException();
    public Task<object> OrdnerAbos() => throw new NotImplementedException();
    public Task AbosSetzen(HashSet<string> pfade) => throw new NotImplementedException();
    public Task<int> OrdnerLeeren(long ordner, long? papierkorb) => throw new NotImplementedException();
    public Task OrdnerLoeschen(long ordner) => throw new NotImplementedException();
    public Task<object> OrdnerAnlegen(string name) => throw new NotImplementedException();
    public Task<long> WiederherstellungsOrdner(string pfad) => throw new NotImplementedException();
    public Task<long> AnhangEntfernen(long mail, int nr) => throw new NotImplementedException();
    public void KontoNeu(Konto neu) => throw new NotImplementedException();
    public Task GuardAktualisieren(HashSet<string> sperrliste, CancellationToken ct) => throw new NotImplementedException();
    public void GuardTrennen() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
