/*
 * Builds an empty VHDX layout skeleton that mirrors the partition layout of a source disk. The
 * disk number comes either from the caller or, if none is given, from the first source volume
 * reported by the pre-flight checks. PartitionLayoutReader then reads that disk's layout, and
 * VhdxSkeletonBuilder writes the skeleton to a timestamped file in the workspace. Each failing
 * step stops the run with exit code 1, and an uncaught exception gives 2.
 */
using System.Globalization;
using MelnoNia.Imager.Diagnostics;
using MelnoNia.Imager.Disk;
using MelnoNia.Imager.Pipeline;
using MelnoNia.Imager.Vhdx;
using Serilog;

namespace MelnoNia.Imager.Cli;

/// <summary>
/// Handler für den `skeleton`-Subcommand: VHDX-Layout-Skeleton aus Quelldisk-Layout bauen.
/// </summary>
public sealed class SkeletonCommandHandler
{
    /// <summary>
    /// An override skips the pre-flight checks entirely, so no workspace or volume check happens
    /// before the layout is read.
    /// </summary>
    public int Run(string workspace, uint? diskNumberOverride)
    {
        var logger = Log.ForContext<SkeletonCommandHandler>();

        try
        {
            uint bootDisk;
            if (diskNumberOverride.HasValue)
            {
                bootDisk = diskNumberOverride.Value;
                logger.Information("Disk-Nummer manuell gesetzt: {Disk}", bootDisk);
            }
            else
            {
                // Boot-Disk-Nummer aus Pre-Flight holen
                var preFlight = new PreFlightChecker().Run(workspace);
                if (!preFlight.IsSuccess)
                {
                    logger.Error("Pre-Flight fehlgeschlagen [{Code}]: {Message}", preFlight.ErrorCode, preFlight.ErrorMessage);
                    return 1;
                }

                var volumes = preFlight.Value.SourceVolumes;
                // Guards the index access below, which would throw on an empty list.
                if (volumes.Count == 0)
                {
                    logger.Error("Keine Volumes gefunden, kann Boot-Disk nicht ermitteln");
                    return 1;
                }
                // Heuristik: erstes Volume (C:) liegt auf BootDisk
                bootDisk = volumes[0].DiskNumber;
                logger.Information("Boot-Disk-Nummer aus Pre-Flight: {Disk}", bootDisk);
            }

            var layoutReader = new PartitionLayoutReader();
            var layoutResult = layoutReader.Read(bootDisk);
            if (!layoutResult.IsSuccess)
            {
                logger.Error("Layout-Read fehlgeschlagen [{Code}]: {Message}", layoutResult.ErrorCode, layoutResult.ErrorMessage);
                return 1;
            }

            PartitionLayoutReader.DiskLayout layout = layoutResult.Value;
            // GB uses floating division: 256,060,514,304 bytes divided by 1024 three times gives
            // 238.47 with the F2 format.
            logger.Information("Quelldisk gelesen: {Style}, {Count} Partitionen, {GB:F2} GB",
                layout.Style, layout.Partitions.Count, layout.DiskSizeBytes / 1024.0 / 1024.0 / 1024.0);

            string vhdxPath = BuildVhdxPath(workspace);

            var builder = new VhdxSkeletonBuilder();
            var buildResult = builder.Build(layout, vhdxPath);
            if (!buildResult.IsSuccess)
            {
                logger.Error("VHDX-Skeleton-Build fehlgeschlagen [{Code}]: {Message}", buildResult.ErrorCode, buildResult.ErrorMessage);
                return 1;
            }

            logger.Information("skeleton OK: {Path}", vhdxPath);
            return 0;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Skeleton-Handler abgestuerzt");
            return 2;
        }
    }

    // Ziel: Workspace\<computername>_<timestamp>.vhdx
    private static string BuildVhdxPath(string workspace)
    {
        // Uses local time and the invariant culture, with no colons in the time part so the result
        // is valid in a file name; runs started within the same second on one machine get the same
        // name.
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
        return Path.Combine(workspace, $"{Environment.MachineName}_{timestamp}.vhdx");
    }
}
