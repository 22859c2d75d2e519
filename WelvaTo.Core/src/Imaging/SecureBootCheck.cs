/*
 * Builds a PowerShell probe that reports a target's Secure Boot certificate state as KEY|value
 * lines. With applyFix it also appends a block that sets AvailableUpdates and starts the update
 * task. Parse reads those lines back into a SecureBootCheckResult and picks a verdict. The marker
 * keys written by the script must match the keys in Parse's switch. The db, KEK, event and payload
 * probes run only on UEFI firmware with Secure Boot on.
 */
namespace WelvaTo.Core.Imaging;

/// <summary>
/// Ergebnis einer Secure-Boot-Zertifikat-Pruefung und ggf. des AvailableUpdates-
/// Fix-Versuchs auf dem Ziel.
/// </summary>
public sealed class SecureBootCheckResult
{
    public SecureBootCertVerdict Verdict { get; init; }
    public bool FixRegistrySet { get; init; }
    public bool FixTaskStarted { get; init; }
    public string FixError { get; init; } = "";
    /// <summary>true = UpdatePayloads-Ordner leer/fehlt.</summary>
    public bool UpdatePayloadsMissing { get; init; }
}

public static class SecureBootCheck
{
    /// <summary>
    /// PS-Probe auf dem Ziel: firmware_type, Confirm-SecureBootUEFI, db/KEK-
    /// Zertifikat-Scan, TPM-WMI-1795-Indikator, UpdatePayloads-Ordner-Existenz.
    /// applyFix=true haengt den AvailableUpdates-0x5944-Fix + Task-Start an,
    /// der nur laeuft, wenn das db- oder KEK-Zertifikat fehlt und der
    /// UpdatePayloads-Ordner nicht als leer erkannt wurde.
    /// </summary>
    public static string BuildProbeScript(bool applyFix)
    {
        // The value -1 in $db, $kek and $pl means "not probed". Only a confirmed 0 from the
        // payload check blocks the fix, so a failed or skipped folder check still lets it run.
        var ps =
            "$fw = $env:firmware_type; Write-Output ('SBFW|' + $fw); " +
            "$on = 0; $db = -1; $kek = -1; $pl = -1; " +
            "if ($fw -eq 'UEFI') { " +
            "try { $on = [int][bool](Confirm-SecureBootUEFI -ErrorAction Stop); Write-Output ('SBON|' + $on) } catch { Write-Output 'SBON|ERR' }; " +
            "if ($on -eq 1) { " +
            "try { $b = (Get-SecureBootUEFI -Name db -ErrorAction Stop).Bytes; $t = [System.Text.Encoding]::ASCII.GetString($b); $db = [int]($t.Contains('Windows UEFI CA 2023') -or $t.Contains('Microsoft UEFI CA 2023')); Write-Output ('SBDB2023|' + $db) } catch { Write-Output 'SBDB2023|ERR' }; " +
            "try { $b2 = (Get-SecureBootUEFI -Name KEK -ErrorAction Stop).Bytes; $t2 = [System.Text.Encoding]::ASCII.GetString($b2); $kek = [int]$t2.Contains('KEK 2K CA 2023'); Write-Output ('SBKEK2023|' + $kek) } catch { Write-Output 'SBKEK2023|ERR' }; " +
            "try { $null = Get-WinEvent -FilterHashtable @{ LogName='System'; ProviderName='Microsoft-Windows-TPM-WMI'; Id=1795; StartTime=(Get-Date).AddDays(-30) } -MaxEvents 1 -ErrorAction Stop; Write-Output 'SBEVT1795|1' } catch { Write-Output 'SBEVT1795|0' }; " +
            "try { $sbu = Join-Path $env:SystemRoot 'System32\\SecureBootUpdates'; $pl = [int]((Test-Path -LiteralPath $sbu) -and (@(Get-ChildItem -LiteralPath $sbu -File -ErrorAction SilentlyContinue).Count -gt 0)); Write-Output ('SBPAYLOAD|' + $pl) } catch { Write-Output 'SBPAYLOAD|ERR' } " +
            "} }";

        // Without the fix block no SBFIX lines are written, so the Fix properties of the result
        // keep their defaults.
        if (!applyFix) return ps;

        // Fix-Block: laeuft nur wenn db/kek-Zertifikat fehlt UND der
        // UpdatePayloads-Ordner nicht als leer erkannt wurde. Fix setzt
        // AvailableUpdates=0x5944 + startet den Microsoft-Task.
        return ps + " if ($on -eq 1 -and ($db -eq 0 -or ($db -eq 1 -and $kek -eq 0)) -and $pl -ne 0) { " +
               "try { $rk = 'HKLM:\\SYSTEM\\CurrentControlSet\\Control\\Secureboot'; if (-not (Test-Path -LiteralPath $rk)) { New-Item -Path $rk -Force | Out-Null }; Set-ItemProperty -LiteralPath $rk -Name 'AvailableUpdates' -Value 0x5944 -Type DWord -Force; Write-Output 'SBFIX|SET'; " +
               "Start-ScheduledTask -TaskPath '\\Microsoft\\Windows\\PI\\' -TaskName 'Secure-Boot-Update' -ErrorAction Stop; Write-Output 'SBFIX|RUN' } catch { Write-Output ('SBFIX|ERR|' + $_.Exception.Message) } }";
    }

    /// <summary>Parst die Marker-Ausgabe (KEY|Wert) der Probe-Skripts in ein
    /// Ergebnis-Objekt.</summary>
    public static SecureBootCheckResult Parse(string stdout)
    {
        // An empty string means the marker did not appear. A key that appears more than once keeps
        // its last value.
        string fw = "", on = "", db = "", kek = "", tpm = "", payload = "";
        bool fixSet = false, fixRun = false;
        string fixErr = "";
        foreach (var raw in (stdout ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            var sep = line.IndexOf('|');
            // This skips lines with no '|' and lines that start with '|'. The value is everything
            // after the first '|', so "SBFIX|ERR|Access denied" yields "ERR|Access denied".
            if (sep <= 0) continue;
            var key = line[..sep];
            var val = line[(sep + 1)..];
            switch (key)
            {
                case "SBFW": fw = val; break;
                case "SBON": on = val; break;
                case "SBDB2023": db = val; break;
                case "SBKEK2023": kek = val; break;
                case "SBEVT1795": tpm = val; break;
                case "SBPAYLOAD": payload = val; break;
                // For an error line, the text after "ERR|" becomes FixError.
                case "SBFIX":
                    if (val == "SET") fixSet = true;
                    else if (val == "RUN") fixRun = true;
                    else if (val.StartsWith("ERR|")) fixErr = val[4..];
                    break;
            }
        }

        SecureBootCertVerdict verdict;
        // The order of checks decides the verdict. SBON|ERR counts as NotApplicable, like Secure
        // Boot off. Example: UEFI, SBON|1, SBDB2023|1 and SBKEK2023|0 give KekUpdateBlocked when
        // SBEVT1795|1 is present and KekMissing when it is absent.
        if (fw.Length == 0) verdict = SecureBootCertVerdict.Unknown;
        else if (fw != "UEFI" || on == "0" || on == "ERR") verdict = SecureBootCertVerdict.NotApplicable;
        else if (on != "1" || db.Length == 0) verdict = SecureBootCertVerdict.Unknown;
        else if (db == "0") verdict = SecureBootCertVerdict.DbMissing;
        else if (db == "ERR") verdict = SecureBootCertVerdict.Unknown;
        else if (kek == "0") verdict = tpm == "1" ? SecureBootCertVerdict.KekUpdateBlocked : SecureBootCertVerdict.KekMissing;
        else if (kek == "1") verdict = SecureBootCertVerdict.Ok;
        else verdict = SecureBootCertVerdict.Unknown;

        // UpdatePayloadsMissing is true only for an explicit "0". An ERR or a missing SBPAYLOAD
        // line leaves it false.
        return new SecureBootCheckResult
        {
            Verdict = verdict,
            FixRegistrySet = fixSet,
            FixTaskStarted = fixRun,
            FixError = fixErr,
            UpdatePayloadsMissing = payload == "0"
        };
    }
}
