using System.Security.Cryptography;
using System.Text;
using Serilog;

namespace WelvaTo.Core.Security;

/// <summary>
/// Zugangsdaten werden per DPAPI (CurrentUser) geschuetzt und als Base64 gespeichert.
///
/// Ein nicht entschluesselbarer DPAPI-Blob (CryptographicException) liefert einen
/// leeren Wert statt einer Ausnahme. Werte ohne DPAPI-Header gelten als alter
/// Klartext und werden als UTF-8 gelesen.
/// </summary>
public static class CredentialProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ENTROPY-PLACEHOLDER");

    /// <summary>DPAPI-Protect eines Klartext-Zugangsdatums, Ergebnis als Base64.</summary>
    public static string Protect(string plaintext)
    {
        if (string.IsNullOrEmpty(plaintext))
            return "";
        // DPAPI exists on Windows only; elsewhere the value is stored in the legacy form that
        // Unprotect reads back (Base64 of the UTF-8 text).
        if (!OperatingSystem.IsWindows())
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(plaintext));

        // With CurrentUser scope only the same user on the same machine can decrypt; the same
        // Entropy bytes must be passed to Unprotect.
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(data);
    }

    /// <summary>
    /// Entschluesselt einen Base64-DPAPI-Blob. Nicht entschluesselbare (korrupte
    /// oder manipulierte) Blobs erzeugen keine Exception beim Aufrufer, sondern
    /// bloss einen leeren Wert. Andernfalls (nicht per DPAPI verschluesselt, also
    /// alter Klartext) wird der Inhalt 1:1 als UTF-8 behandelt.
    /// </summary>
    public static string Unprotect(string stored)
    {
        if (string.IsNullOrEmpty(stored))
            return "";

        byte[] raw;
        try
        {
            raw = Convert.FromBase64String(stored);
        }
        catch
        {
            // Kein Base64 - Wert ist nicht verwendbar.
            return "";
        }

        // Only values that start with the DPAPI header are decrypted; anything else is returned as
        // UTF-8 text.
        if (LooksLikeDpapiBlob(raw))
        {
            try
            {
                var data = ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (CryptographicException ex)
            {
                Log.Warning(ex,
                    "CredentialProtector: DPAPI-Blob nicht entschluesselbar (beschaedigt oder von anderer Maschine, z.B. kopierte config.json) - Wert wird als leer behandelt und muss neu gesetzt werden");
                return "";
            }
        }

        // Stored values without the header are returned as-is after Base64 decoding.
        return Encoding.UTF8.GetString(raw);
    }

    // DPAPI-Blobs beginnen mit diesem 20-Byte-Praefix
    // (Versionsfeld 01 00 00 00 + bekannte DPAPI-Provider-GUID). Ein alter
    // Klartext-Wert dagegen ist UTF-8-Text, nichts Binaeres.
    private static readonly byte[] DpapiBlobHeader =
    [
        0x01, 0x00, 0x00, 0x00, 0xD0, 0x8C, 0x9D, 0xDF,
        0x01, 0x15, 0xD1, 0x11, 0x8C, 0x7A, 0x00, 0xC0,
        0x4F, 0xC2, 0x97, 0xEB
    ];

    private static bool LooksLikeDpapiBlob(byte[] raw) =>
        raw.AsSpan().StartsWith(DpapiBlobHeader);
}
