/*
 * Runs the pre-flight checks for a workspace and turns the outcome into a process exit code plus a
 * log report. PreFlightChecker.Run does the actual checking and returns an ImagerResult; the
 * handler only logs either its error code and message or the fields of the report, and any
 * exception is caught and logged as fatal.
 */
using MelnoNia.Imager.Diagnostics;
using MelnoNia.Imager.Pipeline;
using Serilog;

namespace MelnoNia.Imager.Cli;

/// <summary>
/// Handler für den `preflight`-Subcommand.
/// Einfacher unabhängiger Run (inkl. Elevation).
/// </summary>
public sealed class PreFlightCommandHandler
{
    /// <summary>
    /// Returns 0 when the checks pass, 1 when the checker reports a failure, and 2 when an
    /// exception escapes.
    /// </summary>
    public int Run(string workspace)
    {
        var logger = Log.ForContext<PreFlightCommandHandler>();

        try
        {
            logger.Information("MelnoNia.Imager preflight - Workspace: {Workspace}", workspace);

            var checker = new PreFlightChecker();
            ImagerResult<PreFlightChecker.PreFlightReport> result = checker.Run(workspace);

            if (!result.IsSuccess)
            {
                logger.Error("Pre-Flight fehlgeschlagen [{Code}]: {Message}", result.ErrorCode, result.ErrorMessage);
                return 1;
            }

            var report = result.Value;
            logger.Information("--- Pre-Flight-Report ---");
            logger.Information("User:           {User} (elevated)", report.CurrentUser);
            logger.Information("VSS-Service:    running");
            logger.Information("Pending Reboot: {Pending}", report.PendingReboot ? "JA (Warnung)" : "nein");
            logger.Information("Boot-Disk:      Disk {Disk}", report.Inventory.BootDiskNumber);
            logger.Information("Volumes:        {Count} (mit Drive-Letter, auf Boot-Disk)", report.SourceVolumes.Count);
            foreach (var v in report.SourceVolumes)
            {
                // Sizes are shown in MB by integer division, so fractions are dropped:
                // 1,610,612,736 used bytes show as 1536 MB, and anything under 1 MB shows as 0.
                logger.Information("  {Letter}  FS={Fs}  Used={UsedMB} MB  Total={TotalMB} MB  Part={Part}",
                    v.DriveLetter, v.FileSystem, v.UsedBytes / 1024 / 1024, v.TotalBytes / 1024 / 1024, v.PartitionNumber);
            }
            logger.Information("Workspace:      {Path}", report.WorkspacePath);
            logger.Information("Workspace-Frei: {FreeMB} MB", report.WorkspaceFreeBytes / 1024 / 1024);
            logger.Information("VHDX-Schaetzung: {VhdxMB} MB", report.EstimatedVhdxBytes / 1024 / 1024);
            logger.Information("--- Pre-Flight OK ---");

            return 0;
        }
        catch (Exception ex)
        {
            logger.Fatal(ex, "Pre-Flight Handler abgestuerzt");
            return 2;
        }
    }
}
