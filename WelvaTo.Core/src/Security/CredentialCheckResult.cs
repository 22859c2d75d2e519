using System.DirectoryServices;
using Serilog;

namespace WelvaTo.Core.Security;

/// <summary>
/// Ergebnis einer Anmeldeinformationspruefung: Status, effektiv verwendeter
/// Benutzer und Win32-Fehlernummer.
/// </summary>
/// <param name="Status">Ergebnis der Pruefung.</param>
/// <param name="User">Effektiv verwendeter Benutzer.</param>
/// <param name="Win32Error">Win32-Fehlernummer fuer die Log-Zeile; 0 wenn nicht zutreffend.</param>
public readonly record struct CredentialCheckResult(
    CredentialCheckStatus Status,
    string? User,
    int Win32Error)
{
    /// <summary>true wenn die Zugangsdaten abgelehnt wurden.</summary>
    public bool IsRejected => Status >= CredentialCheckStatus.WrongUserOrPassword
        && Status <= CredentialCheckStatus.LogonRestricted;
}
