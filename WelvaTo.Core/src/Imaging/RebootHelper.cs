/*
 * Detects whether a remote machine really restarted: the probe script prints one line "BOOTTIME:"
 * plus the last boot time to the minute, ParseBootTime pulls that value out, and IsRebootVerified
 * compares a reading taken before the reboot with one taken after it.
 */
namespace WelvaTo.Core.Imaging;

public static class RebootHelper
{
    public const string BootTimeProbeScript = "Write-Output ('BOOTTIME:' + (Get-CimInstance Win32_OperatingSystem).LastBootUpTime.ToString('yyyy-MM-dd HH:mm', [System.Globalization.CultureInfo]::InvariantCulture))";

    /// <summary>
    /// The wait is never shorter than 60 seconds: a readinessTimeoutSec of 30 gives startUtc plus
    /// 60 s, and 300 gives plus 300 s.
    /// </summary>
    public static DateTime ComputeRebootDeadline(DateTime startUtc, int readinessTimeoutSec)
        => startUtc.AddSeconds(Math.Max(60, readinessTimeoutSec));

    public static string ParseMarker(string stdout, string prefix)
    {
        if (string.IsNullOrWhiteSpace(stdout)) return "";
        foreach (var raw in stdout.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith(prefix, StringComparison.Ordinal))
                return line[prefix.Length..].Trim();
        }
        return "";
    }

    public static string ParseBootTime(string stdout) => ParseMarker(stdout, "BOOTTIME:");

    /// <summary>
    /// An empty reading on either side counts as not verified, so a failed probe is never taken as
    /// a reboot.
    /// </summary>
    public static bool IsRebootVerified(string baselineBootTime, string currentBootTime)
        => baselineBootTime.Length > 0 && currentBootTime.Length > 0
           && !string.Equals(baselineBootTime, currentBootTime, StringComparison.Ordinal);
}
