namespace LanviNia.Kern;

public sealed partial class Dienst
{
    /// <summary>Die Kontakte gewählter Visitenkarten zur Ansicht; gespeichert wird erst mit „kontaktSpeichern“.</summary>
    private object VcfDateienOeffnen(List<string> dateien) => dateien.SelectMany(d => Adressbuch.ImportLesen(d).Kontakte).ToList();
}
