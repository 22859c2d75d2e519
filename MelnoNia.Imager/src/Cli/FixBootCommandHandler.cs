using MelnoNia.Imager.Bootability;
using MelnoNia.Imager.Disk;
using MelnoNia.Imager.Pipeline;
using Serilog;

namespace MelnoNia.Imager.Cli;

/// <summary>
/// Handler fuer den Sub-Command <c>fixboot</c> im <c>--phase migrate</c>-Modus
/// (Phase 4a).
///
/// Liest den Disk-Layout, sucht die jungste VHDX im Workspace, ruft
/// <see cref="BootabilityFixer.Fix"/> und danach <see cref="NicDhcpFixer.Fix"/> auf.
///
/// Voraussetzungen (vom Operator vorher zu erfuellen):
/// <list type="number">
///   <item>Lokaler Admin (Pre-Flight prueft).</item>
///   <item>Direkt vorher <c>skeleton</c> und <c>blockcopy</c>
///         ausgefuehrt mit derselben VHDX im Workspace.</item>
/// </list>
/// </summary>
public sealed class FixBootCommandHandler
{
    /// <summary>
    /// Returns 0 only when both fixes succeed, 1 on any reported failure, and 2 on an unexpected
    /// exception.
    /// </summary>
    public int Run(string workspace, string? vhdxPathOverride)
    {
        var log = Log.ForContext<FixBootCommandHandler>();
        try
        {
            // 1. Pre-Flight: brauche Boot-Disk.
            var preFlight = new PreFlightChecker();
            var preFlightResult = preFlight.Run(workspace);
            if (!preFlightResult.IsSuccess)
            {
                log.Error("Pre-Flight fehlgeschlagen [{Code}]: {Msg}",
                    preFlightResult.ErrorCode, preFlightResult.ErrorMessage);
                return 1;
            }
            var pf = preFlightResult.Value!;

            // 2. Layout der Boot-Disk lesen.
            var layoutReader = new PartitionLayoutReader();
            // The layout is read from the live boot disk, not from the VHDX, so it must match the
            // disk that was copied.
            var layoutResult = layoutReader.Read(pf.Inventory.BootDiskNumber);
            if (!layoutResult.IsSuccess)
            {
                log.Error("Layout-Read fehlgeschlagen [{Code}]: {Msg}",
                    layoutResult.ErrorCode, layoutResult.ErrorMessage);
                return 1;
            }
            var layout = layoutResult.Value!;

            // 3. VHDX finden (Default: juengste .vhdx im Workspace).
            var vhdxPath = vhdxPathOverride ?? FindLatestVhdx(workspace);
            if (vhdxPath is null)
            {
                log.Error(
                    "Keine VHDX-Datei in {Workspace} gefunden. Erst 'p2vhdx' oder " +
                    "'skeleton'+'blockcopy' ausführen oder --vhdx angeben.",
                    workspace);
                return 1;
            }
            // Covers an override path that does not exist.
            if (!File.Exists(vhdxPath))
            {
                log.Error("VHDX-Datei nicht gefunden: {Path}", vhdxPath);
                return 1;
            }
            log.Information("VHDX: {Path}", vhdxPath);

            // 4. Fix-Lauf.
            var fixer = new BootabilityFixer();
            // Unlike p2vhdx, this runs the BCD fix whatever the partition style is.
            var fixResult = fixer.Fix(vhdxPath, layout);
            if (!fixResult.IsSuccess)
            {
                log.Error("Bootability-Fix fehlgeschlagen [{Code}]: {Msg}",
                    fixResult.ErrorCode, fixResult.ErrorMessage);
                return 1;
            }
            log.Information(
                "fixboot 4a OK: BCD-Store repariert in {Secs:F1} s",
                fixResult.Value!.Duration.TotalSeconds);

            // 4b: NIC-Konfiguration im Offline-OS auf DHCP setzen.
            var nicFixer = new NicDhcpFixer();
            // Runs only after the BCD fix succeeded. A failure there returns before any NIC
            // change.
            var nicResult = nicFixer.Fix(vhdxPath, layout);
            if (!nicResult.IsSuccess)
            {
                log.Error("NicDhcp-Fix fehlgeschlagen [{Code}]: {Msg}",
                    nicResult.ErrorCode, nicResult.ErrorMessage);
                return 1;
            }
            log.Information(
                "fixboot 4b OK: {N} NIC(s) auf DHCP in {Secs:F1} s",
                nicResult.Value!.NicsPatched, nicResult.Value!.Duration.TotalSeconds);
            return 0;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "fixboot Handler abgestuerzt");
            return 2;
        }
    }

    /// <summary>
    /// Same selection as in blockcopy: the newest .vhdx by last write time, or null.
    /// </summary>
    private static string? FindLatestVhdx(string workspace)
    {
        if (!Directory.Exists(workspace)) return null;
        var files = Directory.GetFiles(workspace, "*.vhdx");
        return files.OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
    }
}
