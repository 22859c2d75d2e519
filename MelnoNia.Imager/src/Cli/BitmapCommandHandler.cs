/*
 * Reads a volume's cluster allocation bitmap and logs usage statistics, either straight from the
 * live volume or from a VSS shadow copy of it. A drive-letter argument is rewritten into a device
 * path for the live read. The shadow path instead resolves the original argument to a volume GUID
 * path before snapshotting. Reported failures return exit code 1, exceptions return 2, and success
 * returns 0.
 */
using MelnoNia.Imager.Diagnostics;
using MelnoNia.Imager.Disk;
using MelnoNia.Imager.Vss;
using Serilog;

namespace MelnoNia.Imager.Cli;

/// <summary>
/// Handler fuer den Sub-Command `bitmap`. Liest die NTFS-Cluster-Allocation-
/// Bitmap eines Volumes. Mit `--use-shadow` wird ueber einen VSS-Snapshot
/// gelesen, sonst direkt vom Live-Volume.
/// </summary>
public sealed class BitmapCommandHandler
{
    public int Run(string volume, bool useShadow)
    {
        var log = Log.ForContext<BitmapCommandHandler>();

        try
        {
            // Volume-Eingabe normalisieren:
            //   C:        -> \\.\C:
            //   C:\       -> \\.\C:
            //   \\.\C:    -> unveraendert
            string? volPath;
            // Any other input, such as a volume GUID path or "D:\data", falls through to the else
            // branch unchanged and is not validated here.
            if (volume.Length == 2 && volume[1] == ':')
            {
                volPath = @"\\.\" + volume;
            }
            else if (volume.Length == 3 && volume[1] == ':' && volume[2] == '\\')
            {
                volPath = @"\\.\" + volume[..2];
            }
            else
            {
                volPath = volume;
            }

            log.Information("Bitmap-Read von {Path} (useShadow={UseShadow})", volPath, useShadow);

            // volPath is only read on this live branch; the shadow branch below starts again from
            // the raw argument.
            if (!useShadow)
            {
                var reader = new VolumeBitmapReader();
                var res = reader.Read(volPath);
                if (!res.IsSuccess)
                {
                    log.Error("Bitmap-Read fehlgeschlagen [{Code}]: {Message}", res.ErrorCode, res.ErrorMessage);
                    return 1;
                }
                PrintStats(log, res.Value!);
                return 0;
            }

            // VSS-Pfad: erst Volume in Shadow-Copy snapshotten, dann Bitmap aus
            // dem Shadow-Pfad lesen. Caller braucht Administrator.
            string? volForVss = NormalizeVolumeForVss(volume);
            log.Information("VSS-Snapshot anlegen fuer {Vol}...", volForVss);
            // Because of the using declaration, the snapshot set is disposed only when Run
            // returns, so the shadow device stays readable for the read below.
            using var snapSet = new VssSnapshotSet();
            var snapRes = snapSet.CreateSnapshot([volForVss]);
            if (!snapRes.IsSuccess)
            {
                log.Error("VSS-Snapshot fehlgeschlagen [{Code}]: {Message}", snapRes.ErrorCode, snapRes.ErrorMessage);
                return 1;
            }
            // Only one volume is requested, so only the first returned shadow is read.
            var shadow = snapRes.Value![0];
            log.Information("Lese Bitmap aus Shadow {Shadow}", shadow.ShadowDeviceObject);

            var readerShadow = new VolumeBitmapReader();
            var readShadow = readerShadow.Read(shadow.ShadowDeviceObject);
            if (!readShadow.IsSuccess)
            {
                log.Error("Bitmap-Read aus Shadow fehlgeschlagen [{Code}]: {Message}",
                    readShadow.ErrorCode, readShadow.ErrorMessage);
                return 1;
            }
            PrintStats(log, readShadow.Value!);
            return 0;
        }
        catch (Exception ex)
        {
            // Exit code 2 separates unexpected exceptions from failures that were reported through
            // a result, which return 1.
            log.Fatal(ex, "Bitmap Handler abgestuerzt");
            return 2;
        }
    }

    /// <summary>
    /// Wandelt "C:" oder "C:\" in den VSS-kompatiblen Volume-GUID-Pfad um.
    /// </summary>
    private static string NormalizeVolumeForVss(string input)
    {
        // "C:" becomes "C:\" because the mount-point lookup below is given a root path with a
        // trailing backslash.
        if (input.Length == 2 && input[1] == ':') input += "\\";
        if (input.Length == 3 && input[1] == ':' && input[2] == '\\')
        {
            var sb = new System.Text.StringBuilder(50);
            // If the lookup fails, the method returns the backslash-terminated input, such as
            // "C:\", rather than a GUID path.
            if (NativeMethods.GetVolumeNameForVolumeMountPoint(input, sb, (uint)sb.Capacity))
                return sb.ToString();
        }
        return input;
    }

    private static void PrintStats(ILogger log, VolumeBitmapReader.VolumeBitmap b)
    {
        log.Information("--- Bitmap-Statistik ---");
        log.Information("Volume:         {Path}", b.VolumePath);
        log.Information("Cluster-Size:   {Cs} Bytes", b.ClusterSizeBytes);
        log.Information("Total Cluster:  {Total,15:N0}", b.TotalClusters);
        // The percentage is computed in double, so 250 used of 1,000 total clusters logs 25.00.
        log.Information("Used Cluster:   {Used,15:N0} ({Pct:F2}%)", b.UsedClusters, 100.0 * b.UsedClusters / b.TotalClusters);
        log.Information("Free Cluster:   {Free,15:N0}", b.FreeClusters);
        // Divides by 2^30, so 2,147,483,648 bytes logs as 2.00 GB.
        log.Information("Used Bytes:     {UsedBytes,15:N0} ({GB:F2} GB)", b.UsedBytes, b.UsedBytes / (1024.0 * 1024 * 1024));
        log.Information("Bitmap-Groesse: {Bm,15:N0} Bytes ({Mb:F2} MB)", (long)b.Bitmap.Length, b.Bitmap.Length / (1024.0 * 1024));
        log.Information("--- Bitmap-Read OK ---");
    }
}
