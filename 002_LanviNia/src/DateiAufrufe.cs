namespace LanviNia;

/// <summary>Übergibt EML-Dateien eines zweiten Starts über einen Namenskanal an das laufende Exemplar.</summary>
internal sealed class DateiAufrufe : IDisposable
{
    private readonly string kanal;
    public List<string> Dateien { get; }

    public DateiAufrufe(string kanal, List<string> dateien) { this.kanal = kanal; Dateien = dateien; }

    public static List<string> Dateinamen(string[] args) => throw new NotImplementedException();
    public static void Senden(string kanal, List<string> dateien) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
