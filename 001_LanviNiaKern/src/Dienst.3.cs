using System.Text.Json;
using System.Text.Json.Nodes;
using MimeKit;

namespace LanviNia.Kern;

/// <summary>Die Helfer, die die Aufträge in Dienst.2.cs beantworten.</summary>
public sealed partial class Dienst
{
    /// <summary>Die Optionen jeder Antwort und jeder gespeicherten Datei.</summary>
    public static JsonSerializerOptions Json { get; } = new();

    public void Dispose() => throw new NotImplementedException();

    private object KontenInfo() => throw new NotImplementedException();
    private object OrdnerInfo() => throw new NotImplementedException();
    private object LizenzInfo() => throw new NotImplementedException();
    private object UpdateInfo() => throw new NotImplementedException();
    private object Liste(JsonObject p) => throw new NotImplementedException();
    private Task<object> MailInfo(long id) => throw new NotImplementedException();
    private Task<object> KontoSuchen(JsonObject p) => throw new NotImplementedException();
    private Task<object> KontoPruefen(JsonObject p) => throw new NotImplementedException();
    private Task<object> KontoSpeichern(JsonObject p) => throw new NotImplementedException();
    private Task<object> SpeicherInfo() => throw new NotImplementedException();
    private Task<object> AntwortVorlage(long id, string art) => throw new NotImplementedException();
    private Task<object> WeiterleitenAlsEml(List<long> ids) => throw new NotImplementedException();
    private Task<object> MailSenden(JsonObject p, bool entwurf) => throw new NotImplementedException();
    private Task<(string name, MimeEntity teil)> Anhang(long mail, int nr) => throw new NotImplementedException();
    private Task AnhangSchreiben(MimeEntity teil, Stream ziel) => throw new NotImplementedException();
    private static string Sicherer(string name) => throw new NotImplementedException();
    private Task<object> SpamCheck() => throw new NotImplementedException();
    public Task<object> EmlDateienOeffnen(List<string> dateien) => throw new NotImplementedException();
}
