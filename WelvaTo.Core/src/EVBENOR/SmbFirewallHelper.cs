namespace WelvaTo.Core.EVBENOR;

/// <summary>
/// PowerShell für die eingehende SMB-Regel (TCP 445) "MelnoNia-SMB-In": anlegen (auf die
/// übergebenen Remote-Adressen begrenzt), prüfen, entfernen, und das Lesen der Ausgabe.
/// </summary>
public static class SmbFirewallHelper
{
    public const string RuleName = "MelnoNia-SMB-In";

    /// <summary>Legt die Regel neu an; <paramref name="psIpArray"/> ist ein PowerShell-Array wie @('10.0.0.1').</summary>
    public static string BuildScriptBody(string psIpArray) =>
        "try { $ips = " + psIpArray + "; " +
        "Remove-NetFirewallRule -Name '" + RuleName + "' -ErrorAction SilentlyContinue; " +
        "New-NetFirewallRule -Name '" + RuleName + "' -DisplayName '" + RuleName + "' -Direction Inbound -Protocol TCP " +
        "-LocalPort 445 -RemoteAddress $ips -Action Allow -Profile Any -ErrorAction Stop | Out-Null; " +
        "Write-Output 'FWRULE:CREATED' } catch { Write-Output ('FWRULE:ERR:' + $_.Exception.Message) }";

    /// <summary>Created nur mit der Bestätigungszeile; sonst der Fehlertext aus Skript, Standard-Error oder Exit-Code.</summary>
    public static (bool Created, string Detail) ParseResult(bool ok, string stdout, string stderr)
    {
        if (EvbenorService.Markers(stdout, "FWRULE:").Contains("CREATED")) return (true, RuleName);
        var err = EvbenorService.Markers(stdout, "FWRULE:ERR:").FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(err)) return (false, err);
        if (!string.IsNullOrWhiteSpace(stderr)) return (false, stderr.Trim());
        return (false, ok ? "keine Bestätigung" : "PowerShell fehlgeschlagen");
    }

    /// <summary>Lässt eine aktive eingehende Allow-Regel TCP 445 zu?</summary>
    public static string BuildCheckScript() =>
        "$open = $false; Get-NetFirewallRule -Direction Inbound -Enabled True -Action Allow -ErrorAction SilentlyContinue | " +
        "ForEach-Object { $pf = $_ | Get-NetFirewallPortFilter -ErrorAction SilentlyContinue; " +
        "if ($pf.Protocol -eq 'TCP' -and (@($pf.LocalPort) -contains '445')) { $open = $true } }; " +
        "if ($open) { Write-Output 'SMB445:OPEN' } else { Write-Output 'SMB445:CLOSED' }";

    public static bool ParseCheckResult(string output) => EvbenorService.Markers(output, "SMB445:").Contains("OPEN");

    /// <summary>Gibt es die eigene Regel schon?</summary>
    public static string BuildOwnRuleCheckScript() =>
        "if (Get-NetFirewallRule -Name '" + RuleName + "' -ErrorAction SilentlyContinue) { Write-Output 'OWNRULE:YES' } else { Write-Output 'OWNRULE:NO' }";

    public static bool ParseOwnRuleResult(string output) => EvbenorService.Markers(output, "OWNRULE:").Contains("YES");

    public static string BuildRemoveScript() =>
        "Remove-NetFirewallRule -Name '" + RuleName + "' -ErrorAction SilentlyContinue";
}
