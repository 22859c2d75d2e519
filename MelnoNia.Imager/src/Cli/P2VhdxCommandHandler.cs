/*
 * Runs a whole migration in one call. Pre-flight picks the boot disk and its source volumes, and
 * the boot disk's partition layout is read. A partitioned VHDX is then built in the workspace
 * under a fresh timestamped name. Every distinct source volume is snapshotted and the shadows are
 * block-copied into that file. Next comes the boot configuration repair, on GPT disks only, and
 * then the NIC switch to DHCP, which always runs. Each step that fails returns 1 and skips the
 * rest.
 */
using System.Globalization;
using MelnoNia.Imager.BlockCopy;
using MelnoNia.Imager.Bootability;
using MelnoNia.Imager.Disk;
using MelnoNia.Imager.Pipeline;
using MelnoNia.Imager.Vhdx;
using MelnoNia.Imager.Vss;
using Serilog;

namespace MelnoNia.Imager.Cli;

/// <summary>
/// Handler fuer den Sub-Command <c>p2vhdx</c> im <c>--phase migrate</c>-Modus.
///
/// Orchestrierte End-to-End-Migration — kombiniert transparent
/// Skeleton + VSS + Block-Copy + BootabilityFixer + NicDhcpFixer
/// in einem einzigen Commandline-Aufruf.
///
/// Ablauf:
/// <list type="number">
///   <item>Pre-Flight-Checks (Admin, OS_PLATFORM_TYPE, Disk-Zuordnung).</item>
///   <item>Disk-Layout-Read (PartitionLayoutReader).</item>
///   <item>VHDX-Skeleton erstellen (analog <c>skeleton</c>).</item>
///   <item>VSS-Snapshot-Set anlegen + Block-Copy (analog <c>blockcopy</c>).</item>
///   <item>BootabilityFixer.Fix (nur GPT).</item>
///   <item>NicDhcpFixer.Fix (NIC-Konfiguration auf DHCP).</item>
/// </list>
///
/// Voraussetzungen:
/// <list type="bullet">
///   <item>Lokaler Administrator.</item>
///   <item>Boot-Disk des aktuellen Os (Pre-Flight-Anforderung).</item>
///   <item>Workspace-Verzeichnis beschreibbar.</item>
/// </list>
///
/// Exit-Codes:
/// <list type="bullet">
///   <item>0 = Erfolg.</item>
///   <item>1 = Pre-Flight / ValidationError / WriteError / Konfigurationsproblem.</item>
///   <item>2 = Unbehandelte Exception.</item>
/// </list>
/// </summary>
public sealed class P2VhdxCommandHandler
{
    public int Run(string workspace)
    {
        var log = Log.ForContext<P2VhdxCommandHandler>();
        try
        {
            // 1. PRE-FLIGHT — Admin, OS_PLATFORM_TYPE, Disk-Zuordnung.
            var preFlight = new PreFlightChecker();
            // The workspace is handed to pre-flight, which decides whether the run may proceed at
            // all.
            var preFlightResult = preFlight.Run(workspace);
            if (!preFlightResult.IsSuccess)
            {
                log.Error("Pre-Flight fehlgeschlagen [{Code}]: {Msg}",
                    preFlightResult.ErrorCode, preFlightResult.ErrorMessage);
                return 1;
            }

            var pf = preFlightResult.Value!;
            log.Information("Pre-Flight OK — Boot-Disk: {Disk}, {Vols} Volume(s)",
                pf.Inventory.BootDiskNumber, pf.SourceVolumes.Count);

            // 2. LAYOUT — Partition-Table der Boot-Disk via PartitionLayoutReader.
            var layoutReader = new PartitionLayoutReader();
            // The layout comes from the inventory's boot disk, and that same layout object shapes
            // the skeleton, the copy and both fixers.
            var layoutResult = layoutReader.Read(pf.Inventory.BootDiskNumber);
            if (!layoutResult.IsSuccess)
            {
                log.Error("Layout-Read fehlgeschlagen [{Code}]: {Msg}",
                    layoutResult.ErrorCode, layoutResult.ErrorMessage);
                return 1;
            }
            var layout = layoutResult.Value!;
            log.Information("Layout: {Style}, {Count} Partitionen, {GB:F2} GB",
                layout.Style, layout.Partitions.Count, layout.DiskSizeBytes / (1024.0 * 1024 * 1024));

            // 3. SKELETON — partitionierte VHDX erstellen.
            var vhdxPath = BuildVhdxPath(workspace);
            // The path is freshly built each run rather than searched in the workspace, so the
            // skeleton always targets a new file name.
            var skeletonBuilder = new VhdxSkeletonBuilder();
            var skeletonResult = skeletonBuilder.Build(layout, vhdxPath);
            // Returning here leaves whatever the builder may already have written at vhdxPath in
            // place.
            if (!skeletonResult.IsSuccess)
            {
                log.Error("Skeleton-Build fehlgeschlagen [{Code}]: {Msg}",
                    skeletonResult.ErrorCode, skeletonResult.ErrorMessage);
                return 1;
            }
            log.Information("Skeleton erstellt: {Path}", vhdxPath);

            // 4. VSS SNAPSHOT-SET + BLOCK-COPY — alle Source-Volumes lesen.
            var volumeGuids = pf.SourceVolumes.Select(v => v.VolumeGuidPath).Distinct().ToList();
            using var snapSet = new VssSnapshotSet();
            // Distinct collapses repeated GUID paths, so each volume is requested once even when
            // several source volumes share one.
            var snapshotResult = snapSet.CreateSnapshot(volumeGuids);
            if (!snapshotResult.IsSuccess)
            {
                log.Error("VSS-Snapshot fehlgeschlagen [{Code}]: {Msg}",
                    snapshotResult.ErrorCode, snapshotResult.ErrorMessage);
                return 1;
            }
            log.Information("VSS-Snapshot angelegt: {Count} Shadow(s)", snapshotResult.Value!.Count);

            var orchestrator = new BlockCopyOrchestrator();
            // The copy reads from the shadow list rather than the live volumes, together with the
            // source-volume list and the layout that maps them onto the VHDX.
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
            // Byte totals are divided by 2^30, so 5,368,709,120 written bytes logs as 5.00 GB.
            log.Information(
                "Block-Copy OK: {Written:F2} GB geschrieben, {Sparse:F2} GB sparse, {Secs:F1} s",
                stats.TotalBytesWritten / (1024.0 * 1024 * 1024),
                stats.TotalBytesSparse / (1024.0 * 1024 * 1024),
                stats.Duration.TotalSeconds);

            // 5. BOOTABILITY-FIXER — nur fuer GPT-Disks. MBR-Disks
            //    ueberspringen 4a.
            if (layout.Style == PartitionLayoutReader.PartitionStyle.Gpt)
            {
                log.Information("Phase 4a: BCD-Store reparieren ...");
                // The fixer works on the finished VHDX, so it must run after the block copy has
                // filled it.
                var fixer = new BootabilityFixer();
                var fixResult = fixer.Fix(vhdxPath, layout);
                if (!fixResult.IsSuccess)
                {
                    log.Error("Bootability-Fix fehlgeschlagen [{Code}]: {Msg}",
                        fixResult.ErrorCode, fixResult.ErrorMessage);
                    return 1;
                }
                log.Information(
                    "Bootability-Fix OK in {Secs:F1} s",
                    fixResult.Value!.Duration.TotalSeconds);
            }

            // 6. NicDhcpFixer — NIC-Konfiguration im Ziel-OS auf
            //    DHCP stellen. Wird immer ausgefuehrt.
            log.Information("Phase 4b: NIC-Konfiguration auf DHCP stellen ...");
            // This step runs for both MBR and GPT layouts; the snapshot set is still alive here
            // and is disposed only when Run returns.
            var nicFixer = new NicDhcpFixer();
            var nicResult = nicFixer.Fix(vhdxPath, layout);
            if (!nicResult.IsSuccess)
            {
                log.Error("NicDhcp-Fix fehlgeschlagen [{Code}]: {Msg}",
                    nicResult.ErrorCode, nicResult.ErrorMessage);
                return 1;
            }
            log.Information("NicDhcp-Fix OK: {N} NIC(s) in {Secs:F1} s",
                nicResult.Value!.NicsPatched, nicResult.Value!.Duration.TotalSeconds);

            // The final line repeats the VHDX path so the result can be found in the log.
            log.Information("p2vhdx OK — VHDX: {Path}", vhdxPath);
            return 0;
        }
        catch (Exception ex)
        {
            // The static Log is used here rather than the context logger, so this event carries no
            // SourceContext for this handler.
            Log.Fatal(ex, "p2vhdx Handler abgestuerzt");
            return 2;
        }
    }

    /// <summary>
    /// Berechnet den VHDX-Pfad aus Workspace + Machine-Name + Timestamp:
    /// {Machine}_{Date}_{Time}.vhdx
    /// </summary>
    private static string BuildVhdxPath(string workspace)
    {
        // Local time in invariant culture gives a four-digit year, month and day, then an
        // underscore and a 24-hour time with seconds. Two runs on the same machine in the same
        // second therefore produce the same name.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
        // For example, machine SRV01 yields a path like workspace\SRV01_yyyy-MM-dd_HHmmss.vhdx.
        return Path.Combine(workspace, Environment.MachineName + "_" + timestamp + ".vhdx");
    }
}
