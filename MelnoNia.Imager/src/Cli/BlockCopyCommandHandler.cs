using MelnoNia.Imager.BlockCopy;
using MelnoNia.Imager.Disk;
using MelnoNia.Imager.Pipeline;
using MelnoNia.Imager.Vss;
using Serilog;

namespace MelnoNia.Imager.Cli;

/// <summary>
/// Handler fuer den Sub-Command <c>blockcopy</c> im <c>--phase migrate</c>-Modus.
///
/// Kompletter Ablauf:
/// <list type="number">
///   <item>Pre-Flight-Checks (Admin, OS, Disk-Zuordnung).</item>
///   <item>Disk-Layout-Read (analog <c>layout</c>).</item>
///   <item>VSS-Snapshot-Set anlegen (alle Volume-GUIDs vom Pre-Flight).</item>
///   <item>BlockCopyOrchestrator.Copy aufrufen mit den Shadow-Pfaden.</item>
///   <item>Snapshots implizit via Dispose entsorgen (in der using-Block-Ausfuehrung).</item>
/// </list>
///
/// Voraussetzung: ein VHDX-Skeleton aus Phase-2 muss im Workspace liegen
/// (oder per --vhdx angegeben sein). Falls nicht, wird mit einer hilfreichen
/// Fehlermeldung beendet (Exit-Code 1).
/// </summary>
public sealed class BlockCopyCommandHandler
{
    /// <summary>
    /// Returns 0 on success, 1 on any reported failure, and 2 on an unexpected exception.
    /// </summary>
    public int Run(string workspace, string? vhdxPathOverride)
    {
        var log = Log.ForContext<BlockCopyCommandHandler>();
        try
        {
            // PRE-FLIGHT.
            var preFlight = new PreFlightChecker();
            // The workspace is passed to the pre-flight check, which also supplies the boot disk
            // number and source volumes.
            var preFlightResult = preFlight.Run(workspace);
            if (!preFlightResult.IsSuccess)
            {
                log.Error("Pre-Flight fehlgeschlagen [{Code}]: {Msg}",
                    preFlightResult.ErrorCode, preFlightResult.ErrorMessage);
                return 1;
            }
            var pf = preFlightResult.Value!;

            // LAYOUT.
            var layoutReader = new PartitionLayoutReader();
            var layoutResult = layoutReader.Read(pf.Inventory.BootDiskNumber);
            if (!layoutResult.IsSuccess)
            {
                log.Error("Layout-Read fehlgeschlagen [{Code}]: {Msg}",
                    layoutResult.ErrorCode, layoutResult.ErrorMessage);
                return 1;
            }
            var layout = layoutResult.Value!;

            // VHDX finden (Skeleton aus Phase 2).
            var vhdxPath = vhdxPathOverride ?? FindLatestVhdx(workspace);
            if (vhdxPath is null)
            {
                log.Error("Keine VHDX-Datei in {Workspace} gefunden. " +
                          "Erst 'skeleton' ausfuehren oder --vhdx angeben.", workspace);
                return 1;
            }
            // Checked separately, because an override path is taken as given and may not exist.
            if (!File.Exists(vhdxPath))
            {
                log.Error("VHDX-Datei nicht gefunden: {Path}", vhdxPath);
                return 1;
            }
            log.Information("Ziel-VHDX: {Path}", vhdxPath);

            // SNAPSHOTS + BLOCK-COPY.
            var volumeGuids = pf.SourceVolumes.Select(v => v.VolumeGuidPath).Distinct().ToList();

            // The snapshots live until the method returns, so the copy below must finish inside
            // this scope.
            using var snapSet = new VssSnapshotSet();
            var snapshotResult = snapSet.CreateSnapshot(volumeGuids);
            if (!snapshotResult.IsSuccess)
            {
                log.Error("VSS-Snapshot fehlgeschlagen [{Code}]: {Msg}",
                    snapshotResult.ErrorCode, snapshotResult.ErrorMessage);
                return 1;
            }
            log.Information("VSS-Snapshot: {Count} Shadow(s) angelegt", snapshotResult.Value!.Count);

            var orchestrator = new BlockCopyOrchestrator();
            // The shadow list, the source volumes and the layout must describe the same disk, so
            // the volumes come from the same pre-flight as the layout.
            var copyResult = orchestrator.Copy(
                layout,
                snapshotResult.Value!,
                pf.SourceVolumes,
                vhdxPath);

            if (!copyResult.IsSuccess)
            {
                log.Error("Block-Copy fehlgeschlagen [{Code}]: {Msg}",
                    copyResult.ErrorCode, copyResult.ErrorMessage);
                return 1;
            }
            var stats = copyResult.Value!;
            log.Information(
                "blockcopy OK: {Written:F2} GB geschrieben, {Sparse:F2} GB sparse, {Secs:F1} s",
                stats.TotalBytesWritten / (1024.0 * 1024 * 1024),
                stats.TotalBytesSparse / (1024.0 * 1024 * 1024),
                stats.Duration.TotalSeconds);
            return 0;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "blockcopy Handler abgestuerzt");
            return 2;
        }
    }

    /// <summary>
    /// Sucht die juengste .vhdx-Datei im Workspace-Verzeichnis. Verwendet die
    /// Write-Zeit als Sortier-Kriterium. null wenn keine gefunden.
    /// </summary>
    private static string? FindLatestVhdx(string workspace)
    {
        if (!Directory.Exists(workspace)) return null;
        var files = Directory.GetFiles(workspace, "*.vhdx");
        return files.OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
    }
}
