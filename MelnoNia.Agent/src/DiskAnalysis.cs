/*
 * Measures used and total bytes on drive C: and turns the used amount into an imaging-time
 * estimate for a chosen link speed. Analyze first runs wmic through cmd.exe. If that yields no
 * positive used value, it falls back to a PowerShell Get-Volume query, and after that to a fixed
 * 80 GB. The result is a DiskAnalysis carrying the raw numbers plus formatted strings for display.
 */
using System.Diagnostics;
using System.Globalization;

namespace MelnoNia.Agent;

public class DiskAnalysis
{
    public long   UsedBytes       { get; set; }
    public long   TotalBytes      { get; set; }
    public long   ImagingBytes    { get; set; }
    public int    NetworkSpeedGbps { get; set; }
    public double EffectiveSpeedMBps { get; set; }
    public double EstimatedMinutes   { get; set; }

    private static readonly CultureInfo _inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Below 1 GiB the value shows as whole MB, otherwise as GB with one decimal, e.g. 536870912
    /// gives "512 MB" and 5368709120 gives "5.0 GB"; invariant culture keeps the dot as separator.
    /// </summary>
    public string UsedFormatted    => UsedBytes  < 1024L*1024*1024 ? (UsedBytes / (1024.0*1024)).ToString("F0", _inv) + " MB"  : (UsedBytes / (1024.0*1024*1024)).ToString("F1", _inv) + " GB";
    public string TotalFormatted   => TotalBytes < 1024L*1024*1024 ? (TotalBytes / (1024.0*1024)).ToString("F0", _inv) + " MB" : (TotalBytes / (1024.0*1024*1024)).ToString("F1", _inv) + " GB";
    public string ImagingFormatted => ImagingBytes < 1024L*1024*1024 ? (ImagingBytes / (1024.0*1024)).ToString("F0", _inv) + " MB" : (ImagingBytes / (1024.0*1024*1024)).ToString("F1", _inv) + " GB";
    /// <summary>
    /// Sixty minutes or more switch to hours: 90 gives "1.5 h", 45 gives "45 min".
    /// </summary>
    public string EstimatedFormatted => EstimatedMinutes >= 60
        ? $"{EstimatedMinutes / 60.0:F1} h"
        : $"{EstimatedMinutes:F0} min";

    public string Summary =>
        $"Belegt: {UsedFormatted} (VHDX ca. gleich gross) | Schaetzung: ca. {EstimatedFormatted} @ {NetworkSpeedGbps} GbE ({EffectiveSpeedMBps:F0} MB/s eff.)";
}

/// <summary>
/// Belegte Bytes auf C: plus Netzwerk-Zeitschaetzung.
/// WMIC zuerst, dann PowerShell als Fallback.
/// </summary>
public static class DiskAnalyzer
{
    /// <summary>
    /// 80 GiB, used for both used and total when both probes fail.
    /// </summary>
    private const long FallbackBytes = 80L * 1024 * 1024 * 1024;

    public static DiskAnalysis Analyze(int networkSpeedGbps = 10)
    {
        var (used, total) = TryWmic();
        // A zero from wmic, whether from failure or no data row, triggers the PowerShell probe,
        // whose result replaces both values even if it also returns zero.
        if (used <= 0)
        {
            var ps = TryPowerShell();
            used  = ps.used;
            total = ps.total;
        }

        if (used <= 0)
        {
            used = FallbackBytes; total = FallbackBytes;
            Console.WriteLine("[Agent] Warnung: Disk-Analyse fehlgeschlagen, verwende Fallback 80 GB.");
        }

        // Effective MB/s per link speed; unlisted speeds below 10 get the 1 GbE rate, and 10 or
        // more, e.g. 40, get the 10 GbE rate.
        var effectiveSpeedMBps = networkSpeedGbps switch
        {
            1  => 30.0,
            10 => 53.0,
            25 => 65.0,
            _  => networkSpeedGbps < 10 ? 30.0 : 53.0
        };

        var usedMb       = used / (1024.0 * 1024.0);
        // Adds a 20% margin: 100 GiB used is 102400 MB, which at 53 MB/s is about 1932 s or 32.2
        // min, and times 1.2 gives about 38.6 min.
        var estimatedMin = usedMb / effectiveSpeedMBps / 60.0 * 1.2;
        // A floor of 5 minutes keeps small disks from showing a near-zero estimate.
        if (estimatedMin < 5) estimatedMin = 5;

        return new DiskAnalysis
        {
            UsedBytes        = used,
            TotalBytes       = total,
            ImagingBytes     = used,
            NetworkSpeedGbps = networkSpeedGbps,
            EffectiveSpeedMBps = effectiveSpeedMBps,
            EstimatedMinutes = estimatedMin
        };
    }

    /// <summary>
    /// WMIC-Ausgabe als CSV: Header "Node,FreeSpace,Size", danach die Datenzeile.
    /// Die Datenzeile wird von hinten gesucht.
    /// </summary>
    private static (long used, long total) TryWmic()
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName  = "cmd.exe",
                Arguments = "/c wmic logicaldisk where \"DeviceID='C:'\" get FreeSpace,Size /format:csv",
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            // Output is read to the end before waiting, so a full pipe cannot stall the child; the
            // 5 s wait only bounds the exit afterwards.
            var output = proc!.StandardOutput.ReadToEnd();
            proc.WaitForExit(5000);

            // Scanning from the end reaches the data row first; blank lines are skipped after
            // trimming, and the header is recognized by its Node prefix.
            foreach (var line in output.Split('\n').Reverse())
            {
                var t = line.Trim();
                if (string.IsNullOrEmpty(t) || t.StartsWith("Node")) continue;

                // "Computername,FreeSpace,Size"
                var parts = t.Split(',');
                // The first non-header line decides the result: any malformed or non-positive
                // field ends the scan with (0, 0) instead of trying earlier lines.
                if (parts.Length < 3) break;
                if (!long.TryParse(parts[1].Trim(), out var free)) break;
                if (!long.TryParse(parts[2].Trim(), out var size)) break;
                if (size <= 0) break;

                // Used is size minus free, e.g. Size 500000000000 and FreeSpace 200000000000 give
                // 300000000000 used.
                return (size - free, size);
            }
        }
        catch { }
        return (0, 0);
    }

    /// <summary>
    /// Fallback falls wmic fehlt oder nichts liefert:
    /// Get-Volume -DriveLetter C liefert Size und SizeRemaining.
    /// </summary>
    private static (long used, long total) TryPowerShell()
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName  = "powershell.exe",
                Arguments = @"-NoProfile -NonInteractive -Command ""$v=Get-Volume -DriveLetter C -ErrorAction Stop;Write-Output (($v.Size-$v.SizeRemaining).ToString()+':'+$v.Size.ToString())""",
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            var output = proc!.StandardOutput.ReadToEnd().Trim();
            proc.WaitForExit(8000);

            var parts = output.Split(':');
            // Requires exactly two numeric parts and a positive total; a used value of zero passes
            // here but the caller still treats it as failure.
            if (parts.Length == 2
                && long.TryParse(parts[0].Trim(), out var u)
                && long.TryParse(parts[1].Trim(), out var t)
                && t > 0)
            {
                return (u, t);
            }
        }
        catch { }
        return (0, 0);
    }
}
