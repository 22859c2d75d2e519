using System.Runtime.InteropServices;
using Serilog;

namespace WelvaTo.Core.Security;

/// <summary>
/// Prüft ob Domain-Account + Passwort gültig sind — reine Validierung des
/// Redirect-User-Credentials, KEIN AutoLogon: Windows' native LogonUser-API
/// (LOGON32_LOGON_NETWORK) liefert beim Passwort-/Account-Verify einen
/// Win32-Error-Code, aus dem eine begründete Diagnose abgeleitet wird — inkl.
/// infrastrukturseitiger Sperren wie 1909 (Konto gesperrt).
/// </summary>
public static class CredentialValidator
{
    /// <summary>
    /// Network logon only verifies the password and account state; it creates no interactive
    /// session and no profile.
    /// </summary>
    private const int LOGON32_LOGON_NETWORK = 3;
    private const int LOGON32_PROVIDER_DEFAULT = 0;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUser(string lpszUsername, string? lpszDomain, string lpszPassword,
        int dwLogonType, int dwLogonProvider, out nint phToken);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    /// <summary>
    /// Credential-Check:
    /// <see cref="CredentialCheckStatus.Valid"/> (gültig), <see cref="CredentialCheckStatus.WrongUserOrPassword"/>,
    /// <see cref="CredentialCheckStatus.AccountLocked"/> (Konto gesperrt — Infrastruktur-
    /// Problem unabhängig vom Passwort), <see cref="CredentialCheckStatus.NotConfigured"/>
    /// (leer), <see cref="CredentialCheckStatus.NotVerifiable"/> (sonstiger Fehler).
    /// </summary>
    public static CredentialCheckResult Validate(string userRaw, string password)
    {
        // Null input counts as empty; the trimmed name is reported back in every result.
        string user = (userRaw ?? "").Trim();
        if (user.Length == 0 || string.IsNullOrEmpty(password))
            return new CredentialCheckResult(CredentialCheckStatus.NotConfigured, user, 0);

        var (domain, userName) = SplitAccount(user);

        try
        {
            // LogonUser takes the domain separately, so the account is split first; a "." domain
            // targets the local account database.
            if (LogonUser(userName, domain, password, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out var token))
            {
                // The token is closed right away because only the success of the call matters
                // here.
                CloseHandle(token);
                return new CredentialCheckResult(CredentialCheckStatus.Valid, user, 0);
            }

            // The error must be read right after the failed call, before anything else can
            // overwrite the last Win32 error.
            var err = Marshal.GetLastWin32Error();
            var status = MapWin32Error(err);
            Log.Information("CredentialValidator: logon check for {User} failed, Win32={Err}, status={Status}",
                user, err, status);
            return new CredentialCheckResult(status, user, err);
        }
        catch (Exception ex)
        {
            // Any exception is reported as not verifiable rather than as a wrong password, so it
            // never reads as a rejected credential.
            Log.Warning(ex, "CredentialValidator: exception for {User}", user);
            return new CredentialCheckResult(CredentialCheckStatus.NotVerifiable, user, 0);
        }
    }

    public static (string? Domain, string User) SplitAccount(string userRaw)
    {
        int bs = userRaw.IndexOf('\\');
        // Only the first backslash splits; "DOM\a\b" gives domain "DOM" and user "a\b".
        if (bs >= 0) return (userRaw[..bs], userRaw[(bs + 1)..]);
        if (userRaw.Contains('@')) return (null, userRaw);   // UPN — LogonUser-domain=null + UPN als user
        return (".", userRaw);                                // nur Username → lokaler Account
    }

    /// <summary>
    /// Codes not listed fall through to NotVerifiable, so the caller never claims a wrong password
    /// without 1326.
    /// </summary>
    public static CredentialCheckStatus MapWin32Error(int error) => error switch
    {
        1326 => CredentialCheckStatus.WrongUserOrPassword,   // ERROR_LOGON_FAILURE
        1909 => CredentialCheckStatus.AccountLocked,         // ERROR_ACCOUNT_LOCKED_OUT
        1331 => CredentialCheckStatus.AccountDisabled,       // ERROR_ACCOUNT_DISABLED
        1330 => CredentialCheckStatus.PasswordExpired,       // ERROR_PASSWORD_EXPIRED
        1907 => CredentialCheckStatus.PasswordExpired,       // ERROR_PASSWORD_MUST_CHANGE
        1793 => CredentialCheckStatus.AccountExpired,        // ERROR_ACCOUNT_EXPIRED
        1327 or 1328 or 1329 => CredentialCheckStatus.LogonRestricted, // Logon-Hours/Workstations/Type
        _ => CredentialCheckStatus.NotVerifiable,
    };
}
