/*
 * Runs the gate that must pass before snapshot and image creation. It confirms the process has an
 * administrator token and that the VSS service is running, starting the service if it is not
 * disabled. It notes any pending reboot, finds the boot disk, lists its lettered volumes through
 * WMI, builds a disk inventory, and checks the workspace for write access and enough free space.
 * Run performs these steps in a fixed order, and the first hard failure returns an ImagerResult
 * failure with a PREFLIGHT_* code, skipping the remaining steps. A pending reboot and a failed
 * inventory only log warnings; on success every gathered value is packed into a PreFlightReport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;
using MelnoNia.Imager.Disk;
using MelnoNia.Imager.Diagnostics;
using Serilog;

namespace MelnoNia.Imager.Pipeline;

/// <summary>
/// Phase 1: Pre-Flight-Checks.
/// Prueft Voraussetzungen bevor Snapshot + Image-Erstellung starten.
/// </summary>
public sealed class PreFlightChecker
{
    private readonly ILogger _log = Log.ForContext<PreFlightChecker>();

    /// <summary>
    /// The workspacePath is passed to CheckWorkspace and copied into the report. The space it must
    /// offer is the boot-disk volumes' used bytes plus 5%.
    /// </summary>
    public ImagerResult<PreFlightReport> Run(string workspacePath)
    {
        _log.Information("Phase 1: Pre-Flight starting");

        // === 1. Admin-Check ===
        if (!IsRunningElevated(out var userName))
        {
            // The user name is read before the role check, so the failure message can name the
            // account even when the check fails.
            return ImagerResult<PreFlightReport>.Failure(
                "PREFLIGHT_NOT_ELEVATED",
                $"Nicht als Administrator gestartet. Aktueller User: {userName}. " +
                "VSS und VirtDisk-API benoetigen elevated Token.");
        }
        _log.Debug("Admin-Check OK - User: {User}", userName);

        // === 2. VSS-Service-Check ===
        if (!IsServiceRunning("VSS", out var vssState))
        {
            return ImagerResult<PreFlightReport>.Failure(
                "PREFLIGHT_VSS_NOT_RUNNING",
                $"VSS-Service nicht erreichbar oder nicht startbar. State: {vssState}");
        }
        _log.Debug("VSS-Service OK");

        // === 3. Pending-Reboot-Check ===
        var pendingReboot = IsPendingReboot();
        // The flag is stored in the report either way, so the caller still sees a pending reboot
        // that only produced a warning here.
        if (pendingReboot)
        {
            _log.Warning("Pending Reboot erkannt - Image koennte inkonsistent sein. " +
                "Empfehlung: erst rebooten, dann erneut imagen.");
            // Warning, kein Hard-Fail. Operator entscheidet ob Production-Image
            // mit pending reboot zu unsicher ist - aktuell Warning ausreichend.
        }

        // === 4. Boot-Disk + Volumes enumerieren ===
        uint bootDiskNumber;
        // These are declared outside the try blocks so they can be used afterwards. Every catch
        // returns, so they are definitely assigned once execution gets past them.
        IReadOnlyList<SourceVolumeInfo> sourceVolumes;
        DiskLayout inventory;
        long totalUsedBytes;

        try
        {
            // Ermittelt die tatsaechliche Boot-Disk statt hartcodiert Disk 0.
            bootDiskNumber = PhysicalDiskEnumerator.GetBootDiskNumber();
        }
        catch (Exception ex)
        {
            // The same PREFLIGHT_SOURCE_DISK_NOT_FOUND code is used for three different causes,
            // and only the message tells them apart.
            return ImagerResult<PreFlightReport>.Failure(
                "PREFLIGHT_SOURCE_DISK_NOT_FOUND",
                $"Boot-Disk-Nummer konnte nicht ermittelt werden: {ex.Message}");
        }
        _log.Debug("Boot-Disk-Nummer: {Disk}", bootDiskNumber);

        try
        {
            sourceVolumes = EnumerateBootDiskVolumes(bootDiskNumber);
        }
        catch (Exception ex)
        {
            // Fail-Fast: Boot-Disk-Volumes sind die Source-of-Truth.
            // Fehlt eine Partition, wird das Image unvollstaendig - Imager bricht ab statt
            // eine kaputte Redundanz-Kopie zu erzeugen.
            return ImagerResult<PreFlightReport>.Failure(
                "PREFLIGHT_SOURCE_DISK_NOT_FOUND",
                $"Volume-Enumeration fehlgeschlagen (Image waere unvollstaendig): {ex.Message}");
        }

        // A boot disk whose partitions all lack drive letters ends up here, because
        // EnumerateBootDiskVolumes only adds partitions that have a logical disk.
        if (sourceVolumes.Count == 0)
        {
            return ImagerResult<PreFlightReport>.Failure(
                "PREFLIGHT_SOURCE_DISK_NOT_FOUND",
                "Keine Boot-Disk-Volumes gefunden.");
        }

        // Dateisystem-Validierung: NTFS (bitmap-basiert) + FAT32 (sektor-weise Fallback).
        foreach (var v in sourceVolumes)
        {
            _log.Information("Volume {Letter} - {Fs} - {Used}/{Total} - Disk={Disk} Part={Part}",
                v.DriveLetter, v.FileSystem,
                FormatBytes(v.UsedBytes), FormatBytes(v.TotalBytes), v.DiskNumber, v.PartitionNumber);

            // The warning fires for any file system other than NTFS and FAT32, including "UNKNOWN"
            // when WMI reports none. It never stops the run.
            if (v.FileSystem != "NTFS" && v.FileSystem != "FAT32")
            {
                _log.Warning("Volume {Letter}: Dateisystem {Fs} - Bitmap-basiertes Copy nur fuer " +
                    "NTFS verfuegbar, FAT32 wird sektor-weise kopiert (langsamer).",
                    v.DriveLetter, v.FileSystem);
            }
        }

        // === 4b. Komplettes Disk-Inventar aller Disks ===
        // Non-fatal: bei Fehler Warning + leeres Layout, Imaging geht weiter.
        var inventoryResult = new PhysicalDiskEnumerator().Enumerate(bootDiskNumber);
        if (inventoryResult.IsSuccess)
        {
            inventory = inventoryResult.Value;
            // Layout-Log
            foreach (var line in DiskLayoutFormatter.FormatCompact(inventory))
            {
                _log.Information("{Line}", line);
            }
        }
        else
        {
            _log.Warning("Disk-Inventar konnte nicht erstellt werden [{Code}]: {Msg}",
                inventoryResult.ErrorCode, inventoryResult.ErrorMessage);
            // The fallback layout keeps the boot disk number with an empty disk list, so the
            // report's Inventory is never null.
            inventory = new DiskLayout(
                bootDiskNumber,
                Array.Empty<PhysicalDisk>());
        }

        // === 5. Workspace-Platz + Schreibrechte ===
        totalUsedBytes = (long)(sourceVolumes.Sum(v => v.UsedBytes) * 1.05); // +5% Puffer
        var workspaceCheck = CheckWorkspace(workspacePath, totalUsedBytes);
        if (!workspaceCheck.IsSuccess)
        {
            // The workspace error code and message are passed through unchanged, so callers see
            // the specific PREFLIGHT_* reason.
            return ImagerResult<PreFlightReport>.Failure(
                workspaceCheck.ErrorCode, workspaceCheck.ErrorMessage);
        }
        long workspaceFree = workspaceCheck.Value;

        _log.Information("Workspace {Path} - Frei: {Free}, geschaetzte VHDX: {Vhdx}",
            workspacePath, FormatBytes(workspaceFree), FormatBytes(totalUsedBytes));

        // IsElevated and VssServiceRunning can be written as true because this line is only
        // reached after both checks passed.
        var report = new PreFlightReport(
            IsElevated: true,
            CurrentUser: userName,
            VssServiceRunning: true,
            PendingReboot: pendingReboot,
            SourceVolumes: sourceVolumes,
            WorkspaceFreeBytes: workspaceFree,
            EstimatedVhdxBytes: totalUsedBytes,
            WorkspacePath: workspacePath,
            Inventory: inventory);

        _log.Information("Phase 1: Pre-Flight OK");
        return ImagerResult<PreFlightReport>.Success(report);
    }

    /// <summary>
    /// IsInRole checks the current process token. Under UAC, an administrator's non-elevated token
    /// does not report the Administrators role, so this stays false until the process is elevated.
    /// </summary>
    private static bool IsRunningElevated(out string userName)
    {
        using var identity = WindowsIdentity.GetCurrent();
        userName = identity.Name;
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Returns true when the service is already running, or when it was started and reached Running
    /// within 15 seconds. A disabled service returns false with its current status. A missing
    /// service, a failed start or a timeout throws, which is logged and reported as state "ERROR".
    /// </summary>
    private bool IsServiceRunning(string serviceName, out string state)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            state = sc.Status.ToString();
            if (sc.Status == ServiceControllerStatus.Running)
                return true;

            // VSS ist auto-start by design - versuche zu starten
            if (sc.StartType != ServiceStartMode.Disabled)
            {
                _log.Debug("Service {Name} nicht laufend ({State}), starte...", serviceName, sc.Status);
                sc.Start();
                // If Running is not reached within 15 seconds, WaitForStatus throws. The catch
                // below turns that into false with state "ERROR".
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                state = sc.Status.ToString();
                return sc.Status == ServiceControllerStatus.Running;
            }

            return false;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Service-Check fuer {Name} fehlgeschlagen", serviceName);
            state = "ERROR";
            return false;
        }
    }

    /// <summary>
    /// Checks three indicators in order and returns true on the first hit. Any exception, such as a
    /// registry read that is denied, is treated as no pending reboot, so this check never blocks
    /// imaging.
    /// </summary>
    private bool IsPendingReboot()
    {
        try
        {
            // Klassische Pending-Reboot-Keys
            using (var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
            {
                // Only the key's existence matters here; its contents are not read.
                if (key is not null) return true;
            }

            using (var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
            {
                if (key is not null) return true;
            }

            using (var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager"))
            {
                // The value is a multi-string. A missing key, a missing value or a value of
                // another type all give null through ?. and as, and an empty array also counts as
                // no pending renames.
                var pendingFileRenameOps = key?.GetValue("PendingFileRenameOperations") as string[];
                if (pendingFileRenameOps is { Length: > 0 })
                    return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            _log.Debug(ex, "Pending-Reboot-Check fehlgeschlagen - ignoriere");
            return false;
        }
    }

    /// <summary>
    /// Enumeriert alle Partitionen der Boot-Disk, fuer die Disk-Management-Layer eine
    /// Drive-Letter meldet (System/Boot-Volumes). Partitionen ohne Drive-Letter
    /// (System Reserved, EFI, MSR, Recovery) werden NICHT hier enumeriert - sie landen
    /// im Disk-Inventar.
    /// </summary>
    private IReadOnlyList<SourceVolumeInfo> EnumerateBootDiskVolumes(uint bootDiskNumber)
    {
        // Collects one SourceVolumeInfo per logical disk linked to a boot-disk partition.
        // Partitions without one only produce a debug log.
        var result = new List<SourceVolumeInfo>();

        // Win32 Disk-Management: Wql-Queries auf Win32_DiskPartition + Win32_LogicalDisk
        try
        {
            using var partitionSearcher = new System.Management.ManagementObjectSearcher(
                "SELECT * FROM Win32_DiskPartition WHERE DiskIndex = " + bootDiskNumber);

            foreach (System.Management.ManagementObject partition in partitionSearcher.Get())
            {
                // The WMI Index of the partition is stored as PartitionNumber for each volume
                // found on it.
                var partitionNumber = Convert.ToUInt32(partition["Index"]);

                // The association query follows Win32_LogicalDiskToPartition from this partition
                // to its lettered logical disks. If one partition returned several, each would add
                // its own entry.
                using var volumeSearcher = new System.Management.ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} " +
                    $"WHERE AssocClass = Win32_LogicalDiskToPartition");

                bool hadVolume = false;
                foreach (System.Management.ManagementObject logicalDisk in volumeSearcher.Get())
                {
                    hadVolume = true;
                    var driveLetter = (string)logicalDisk["DeviceID"];
                    var fileSystem = logicalDisk["FileSystem"]?.ToString() ?? "UNKNOWN";
                    // A missing Size or FreeSpace becomes 0. For example, Size 500 GB with
                    // FreeSpace 320 GB gives UsedBytes of 180 GB.
                    var totalSize = logicalDisk["Size"] == null ? 0L : Convert.ToInt64(logicalDisk["Size"]);
                    var freeSpace = logicalDisk["FreeSpace"] == null ? 0L : Convert.ToInt64(logicalDisk["FreeSpace"]);
                    var usedSpace = totalSize - freeSpace;

                    // Volume-GUID-Path auflösung (fuer Snapshot-Imaging)
                    var volumeGuidPath = GetVolumeGuidPath(driveLetter);

                    result.Add(new SourceVolumeInfo(
                        DriveLetter: driveLetter,
                        VolumeGuidPath: volumeGuidPath,
                        TotalBytes: totalSize,
                        UsedBytes: usedSpace,
                        FileSystem: fileSystem,
                        DiskNumber: bootDiskNumber,           // Volume sitzt auf Boot-Disk
                        PartitionNumber: partitionNumber));   // Physische Partitionsnummer
                }

                if (!hadVolume)
                {
                    // Partition ohne Drive-Letter: System Reserved / EFI / MSR / Recovery
                    // Diese Partitionen sind NICHT als Operator-Volume sichtbar, aber physisch vorhanden.
                    // Imaging via PartitionLayout.
                    _log.Debug("Partition {Index} auf Disk {Disk} ohne Drive-Letter (System Reserved / EFI / MSR / Recovery) - via PartitionLayoutReader enumeriert",
                        partitionNumber, bootDiskNumber);
                }
            }
        }
        catch (Exception ex)
        {
            // The error is rethrown after logging, so Run's catch converts it into a
            // PREFLIGHT_SOURCE_DISK_NOT_FOUND failure.
            _log.Error(ex, "Volume-Enumeration fehlgeschlagen - Image waere unvollstaendig");
            throw;
        }

        return result;
    }

    /// <summary>
    /// The mount-point API needs a trailing backslash, so "C:" becomes "C:\". A 50-character buffer
    /// holds a volume GUID path of the form \\?\Volume{…}\. If the call fails, the drive root is
    /// returned instead, so VolumeGuidPath may hold a plain path like "C:\".
    /// </summary>
    private static string GetVolumeGuidPath(string driveLetter)
    {
        // Driveletter expectation "C:" → "C:\"
        var drivePath = driveLetter.EndsWith("\\") ? driveLetter : driveLetter + "\\";

        // Volume-GUID-Path
        var sb = new System.Text.StringBuilder(50);
        var success = NativeMethods.GetVolumeNameForVolumeMountPoint(drivePath, sb, (uint)sb.Capacity);

        return success ? sb.ToString() : drivePath;
    }

    /// <summary>
    /// On success, returns the free bytes. The steps run in order: empty path, directory exists,
    /// write probe, free-space lookup, then comparison. Any exception is mapped to a failure with a
    /// code rather than thrown to Run.
    /// </summary>
    private ImagerResult<long> CheckWorkspace(string workspacePath, long requiredBytes)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(workspacePath))
            {
                return ImagerResult<long>.Failure("PREFLIGHT_WORKSPACE_NOT_WRITABLE", "Workspace-Pfad ist leer");
            }

            if (!Directory.Exists(workspacePath))
            {
                return ImagerResult<long>.Failure(
                    "PREFLIGHT_WORKSPACE_NOT_WRITABLE",
                    $"Workspace {workspacePath} existiert nicht");
            }

            // Schreibrecht-Test
            var testFile = Path.Combine(workspacePath, $".melnonia-probe-{Guid.NewGuid():N}.tmp");
            try
            {
                // The probe name includes a new GUID so it cannot clash with an existing file. The
                // finally block removes it even if the write throws part-way.
                File.WriteAllBytes(testFile, new byte[1]);
            }
            finally
            {
                if (File.Exists(testFile))
                    File.Delete(testFile);
            }

            // Freier Platz via DriveInfo (nur fuer Lokales Laufwerk)
            long freeBytes;
            // A path starting with \\ is treated as a UNC share. DriveInfo cannot be used there,
            // so free space comes from GetDiskFreeSpaceEx's bytes available to the caller.
            if (workspacePath.StartsWith(@"\\"))
            {
                // UNC-Share - P/Invoke GetDiskFreeSpaceEx
                if (!NativeMethods.GetDiskFreeSpaceEx(workspacePath, out _, out _, out var freeBytesAvail))
                {
                    _log.Warning("Konnte freien Platz auf UNC-Share {Path} nicht ermitteln", workspacePath);
                    // With long.MaxValue the space comparison below always passes, and that value
                    // appears in the report as WorkspaceFreeBytes.
                    freeBytes = long.MaxValue; // Optimistische Annahme bei UNC
                }
                else
                {
                    freeBytes = (long)freeBytesAvail;
                }
            }
            else
            {
                // For a local path, the root is used, for example "D:\Images" gives "D:\".
                // AvailableFreeSpace is the space usable by the current user, which can be lower
                // than the total free space.
                var driveRoot = Path.GetPathRoot(workspacePath);
                var drive = new DriveInfo(driveRoot ?? throw new InvalidOperationException($"Kein Root fuer {workspacePath}"));
                freeBytes = drive.AvailableFreeSpace;
            }

            // The comparison is strict, so free space exactly equal to the requirement passes.
            if (freeBytes < requiredBytes)
            {
                return ImagerResult<long>.Failure(
                    "PREFLIGHT_INSUFFICIENT_SPACE",
                    $"Zu wenig Platz im Workspace. Frei: {FormatBytes(freeBytes)}, " +
                    $"benoetigt (geschaetzt): {FormatBytes(requiredBytes)}");
            }

            return ImagerResult<long>.Success(freeBytes);
        }
        catch (UnauthorizedAccessException)
        {
            // This catches a write-probe denial. Other exceptions, such as an IOException, fall to
            // the general catch with the same error code.
            return ImagerResult<long>.Failure(
                "PREFLIGHT_WORKSPACE_NOT_WRITABLE",
                $"Keine Schreibrechte im Workspace {workspacePath}");
        }
        catch (Exception ex)
        {
            return ImagerResult<long>.Failure(
                "PREFLIGHT_WORKSPACE_NOT_WRITABLE",
                $"Workspace-Check fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Uses binary units with two decimals. For example, 1610612736 is 1.50 GB, values below 1024
    /// print as plain bytes, and negative values also fall through to "B".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1099511627776 => $"{bytes / 1099511627776.0:F2} TB",
        >= 1073741824 => $"{bytes / 1073741824.0:F2} GB",
        >= 1048576 => $"{bytes / 1048576.0:F2} MB",
        >= 1024 => $"{bytes / 1024.0:F2} KB",
        _ => $"{bytes} B"
    };

    /// <summary>
    /// Returned only on success, so both boolean check flags are always true in any instance
    /// created by Run.
    /// </summary>
    public sealed record PreFlightReport(
        bool IsElevated,
        string CurrentUser,
        bool VssServiceRunning,
        bool PendingReboot,
        IReadOnlyList<SourceVolumeInfo> SourceVolumes,
        long WorkspaceFreeBytes,
        long EstimatedVhdxBytes,
        string WorkspacePath,
        // Boot-Disk + alle physischen Disks mit vollem Partitions-/Volume-Inventar
        DiskLayout Inventory);

    /// <summary>
    /// DriveLetter is the WMI DeviceID such as "C:". UsedBytes is Size minus FreeSpace, and
    /// DiskNumber is always the boot disk passed into the enumeration.
    /// </summary>
    public sealed record SourceVolumeInfo(
        string DriveLetter,
        string VolumeGuidPath,
        long TotalBytes,
        long UsedBytes,
        string FileSystem,
        uint DiskNumber,
        uint PartitionNumber);
}
