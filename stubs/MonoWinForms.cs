// Stand-in für Mono (nur ausserhalb von Windows eingebunden): Monos WinForms kennt weder
// Control.DeviceDpi noch Form.OnDpiChanged noch DpiChangedEventArgs. Die Formulare des Programms
// erben im Namensraum LanviNia von dieser Form und sehen so immer 96 dpi.
namespace LanviNia;

internal class Form : System.Windows.Forms.Form
{
    public new int DeviceDpi => 96;
    protected virtual void OnDpiChanged(DpiChangedEventArgs e) { }
}

internal sealed class DpiChangedEventArgs : EventArgs
{
}
