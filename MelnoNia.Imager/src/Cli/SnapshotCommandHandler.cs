/*
 * Creates a VSS snapshot set for the source volumes found by the pre-flight checks, logs each
 * shadow copy, and can keep the set alive for a given number of seconds so it can be inspected.
 * The VssSnapshotSet is disposed when the try block is left, so the snapshots exist only while
 * this method runs, including the hold time. Exit codes are 0 on success, 1 when pre-flight or
 * snapshot creation fails, and 2 on an exception.
 */
using MelnoNia.Imager.Diagnostics;
using MelnoNia.Imager.Pipeline;
using MelnoNia.Imager.Vss;
using Serilog;

namespace MelnoNia.Imager.Cli;

/// <summary>
/// Handler für den `snapshot`-Subcommand: VSS-Snapshot anlegen, Pfade anzeigen, ggf. Inspizieren.
/// </summary>
public sealed class SnapshotCommandHandler
{
    public int Run(string workspace, int holdSeconds)
    {
        var logger = Log.ForContext<SnapshotCommandHandler>();

        try
        {
            // Quell-Volumes via Pre-Flight holen
            var preFlight = new PreFlightChecker();
            var preFlightResult = preFlight.Run(workspace);
            if (!preFlightResult.IsSuccess)
            {
                logger.Error("Pre-Flight fehlgeschlagen [{Code}]: {Message}", preFlightResult.ErrorCode, preFlightResult.ErrorMessage);
                return 1;
            }

            // Duplicate volume GUID paths are removed so each volume is requested only once in the
            // snapshot set.
            var volumeGuids = preFlightResult.Value.SourceVolumes
                .Select(v => v.VolumeGuidPath)
                .Distinct()
                .ToList();

            logger.Information("Snapshot wird angelegt fuer {Count} Volume(s)", volumeGuids.Count);

            using var vss = new VssSnapshotSet();
            ImagerResult<IReadOnlyList<ShadowVolume>> result = vss.CreateSnapshot(volumeGuids, null);
            if (!result.IsSuccess)
            {
                logger.Error("VSS-Snapshot fehlgeschlagen [{Code}]: {Message}", result.ErrorCode, result.ErrorMessage);
                return 1;
            }

            logger.Information("--- Snapshot-Set angelegt ---");
            foreach (var sv in result.Value)
            {
                logger.Information("Original:  {Orig}", sv.OriginalVolume);
                logger.Information("Shadow:    {Shadow}", sv.ShadowDeviceObject);
                logger.Information("ShadowId:  {Id}", sv.ShadowId);
                logger.Information("Erstellt:  {Time:O}", sv.CreationTime);
                logger.Information("---");
            }

            // Zero or a negative value skips the hold and goes straight to disposal.
            if (holdSeconds > 0)
            {
                logger.Information("Halte Snapshot fuer {Seconds}s - zum Inspizieren: dir /b \"<Shadow>\\\"", holdSeconds);
                logger.Information("Hinweis: Pfade ohne trailing Backslash funktionieren manchmal nicht - immer \"{Path}\\\" verwenden.",
                    result.Value[0].ShadowDeviceObject);
                Thread.Sleep(TimeSpan.FromSeconds(holdSeconds));
            }

            // There is no explicit cleanup call here: the using declaration disposes the set when
            // the return below leaves the block.
            logger.Information("Cleanup wird durchgefuehrt (via Dispose)...");
            return 0;
        }
        catch (Exception ex)
        {
            logger.Fatal(ex, "Snapshot Handler abgestuerzt");
            return 2;
        }
    }
}
