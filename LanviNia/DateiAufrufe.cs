using System.IO.Pipes;
using System.Text;

namespace LanviNia;

/// <summary>Übergibt EML-Dateien eines zweiten Starts über einen Namenskanal an das laufende Exemplar.</summary>
internal sealed class DateiAufrufe : IDisposable
{
    private readonly string kanal;
    private readonly CancellationTokenSource ende = new();
    public List<string> Dateien { get; }

    public DateiAufrufe(string kanal, List<string> dateien) { this.kanal = kanal; Dateien = dateien; }

    /// <summary>Die vorhandenen .eml-Dateien unter den Argumenten, mit vollem Pfad.</summary>
    public static List<string> Dateinamen(string[] args) =>
        args.Where(a => a.EndsWith(".eml", StringComparison.OrdinalIgnoreCase) && File.Exists(a)).Select(Path.GetFullPath).ToList();

    /// <summary>Schickt die Dateien an das Exemplar, das auf <paramref name="kanal"/> hört, einen Pfad je Zeile.</summary>
    public static void Senden(string kanal, List<string> dateien)
    {
        if (dateien.Count == 0) return;
        using var k = new NamedPipeClientStream(".", kanal, PipeDirection.Out);
        k.Connect(5000);
        var b = Encoding.UTF8.GetBytes(string.Join("\n", dateien));
        k.Write(b, 0, b.Length);
    }

    /// <summary>Hört bis Dispose auf dem Kanal und reicht jede Übergabe an <paramref name="an"/>.</summary>
    public void Hoeren(Action<List<string>> an) => Task.Run(async () =>
    {
        while (!ende.IsCancellationRequested)
            try
            {
                using var s = new NamedPipeServerStream(kanal, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await s.WaitForConnectionAsync(ende.Token);
                var l = (await new StreamReader(s, Encoding.UTF8).ReadToEndAsync()).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (l.Count > 0) an(l);
            }
            catch (OperationCanceledException) { }
            // Kanal belegt oder Verbindung abgerissen: kurz warten statt kreiseln.
            catch (IOException) { await Task.Delay(1000); }
    });

    public void Dispose() => ende.Cancel();
}
