using System.Security.Cryptography;
using System.Text;

namespace LanviNia.Kern;

/// <summary>Schützt Kennwörter und Schlüssel für den angemeldeten Benutzer (Datenschutz des Systems).</summary>
public static class Kennwort
{
    public static string Schuetzen(string klar) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(klar), null, DataProtectionScope.CurrentUser));

    /// <summary>Was kein geschützter Text dieses Benutzers ist, liest sich als "".</summary>
    public static string Lesen(string geschuetzt)
    {
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(geschuetzt), null, DataProtectionScope.CurrentUser)); }
        catch { return ""; }
    }
}
