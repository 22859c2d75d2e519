using System.Linq;
using System.Management;
using MelnoNia.Imager.Diagnostics;
using Serilog;

namespace MelnoNia.Imager.Disk;

/// <summary>
/// Enumeriert alle physischen Disks (<c>\\.\PhysicalDriveN</c>) per WMI
/// (<c>Win32_DiskDrive</c>) und reichert pro Disk Partition-Count sowie
/// Volume-Liste aus <c>Win32_DiskPartition</c> + <c>Win32_LogicalDisk</c> an.
///
/// <para>
/// <b>Warum WMI?</b> Der WMI-Provider liefert in einem Aufruf alles, was
/// für ein erstes Disk-Inventar reicht: Pro-Disk-Größe, Model-String
/// (markant bei langsamem USB-Stick vs. NVMe), InterfaceType
/// (USB/SCSI/BusType) und die verschachtelten Partition-/Volume-Beziehungen.
/// </para>
///
/// <para>
/// Verwaltet inkonsistente Disks robust: einzelne „volume-lose" Disks
/// (frisch formatiert, in Windows nur als Disk-Index ohne Letter sichtbar)
/// werden mit leerer Volume-Liste zurückgegeben statt das gesamte
/// Enumerate hochfliegen zu lassen.
/// </para>
/// </summary>
public sealed class PhysicalDiskEnumerator
{
    private readonly ILogger _log = Log.ForContext<PhysicalDiskEnumerator>();

    /// <summary>
    /// Listet alle physischen Disks im System auf. Der Aufrufer kann die
    /// Boot-Disk-Nummer ueber <paramref name="knownBootDiskNumber"/> mitgeben;
    /// wird sie nicht gegeben, ermittelt <see cref="GetBootDiskNumber"/> sie
    /// anhand des System-Drive-Letters.
    /// </summary>
    public ImagerResult<DiskLayout> Enumerate(uint? knownBootDiskNumber = null)
    {
        try
        {
            _log.Debug("Disk-Inventar wird erstellt via WMI");
            // A caller-supplied number skips both WMI queries; if the lookup throws, the whole
            // inventory fails with the coded result below, not just the boot flag.
            var bootDiskNumber = knownBootDiskNumber ?? GetBootDiskNumber();
            _log.Debug("Boot-Disk-Nummer: {Disk}", bootDiskNumber);

            var disks = new List<PhysicalDisk>();

            using var diskSearcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_DiskDrive");

            foreach (ManagementObject diskMo in diskSearcher.Get())
            {
                var disk = BuildDiskInfo(diskMo, bootDiskNumber);
                if (disk is not null)
                {
                    disks.Add(disk);
                    _log.Debug("Disk {Num} enumeriert: {Size} bytes, {Style}, {Parts} Partition(en), {Vols} Volume(s)",
                        disk.DiskNumber, disk.SizeBytes, disk.PartitionStyle, disk.PartitionCount, disk.Volumes.Count);
                }
            }

            // WMI returns disks in no guaranteed order, so they are sorted by index to give
            // callers a stable list.
            disks = disks.OrderBy(d => d.DiskNumber).ToList();
            return ImagerResult<DiskLayout>.Success(new DiskLayout(bootDiskNumber, disks));
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Disk-Inventar-Enumeration fehlgeschlagen");
            // Any failure outside a single disk, including the boot-disk lookup, maps to this one
            // code; per-disk errors are caught in BuildDiskInfo instead.
            return ImagerResult<DiskLayout>.Failure(
                "PREFLIGHT_SOURCE_DISK_NOT_FOUND",
                $"WMI-Enumeration fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Ermittelt den Disk-Index der Boot-Disk: SystemDrive aus
    /// Win32_OperatingSystem → zugehoerige Partition via
    /// Win32_LogicalDiskToPartition → DiskIndex.
    /// </summary>
    internal static uint GetBootDiskNumber()
    {
        using var osSearcher = new ManagementObjectSearcher(
            "SELECT SystemDrive FROM Win32_OperatingSystem");

        // SystemDrive ist z. B. "C:" ("X:" bei PE).
        var systemDrive = osSearcher.Get().Cast<ManagementObject>().First()["SystemDrive"].ToString()!;

        // The drive letter is spliced straight into the WQL text, so it must be a plain "C:" style
        // DeviceID.
        using var partitionSearcher = new ManagementObjectSearcher(
            $@"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{systemDrive}'}} " +
            $"WHERE AssocClass = Win32_LogicalDiskToPartition");

        // Only the first associated partition counts; if the system drive spans several, its disk
        // index alone decides.
        var firstPartition = partitionSearcher.Get().Cast<ManagementObject>().First();
        return Convert.ToUInt32(firstPartition["DiskIndex"]);
    }

    /// <summary>
    /// Baut für ein einzelnes Win32_DiskDrive-MO eine Disk-Information zusammen.
    /// Rückgabe null nur bei nicht-reparierbarer WMI-Inkonsistenz (z. B. fehlendem
    /// Index-Schlüssel) — selten in der Praxis.
    ///
    /// Für den Partition-Style (GPT/MBR/RAW) wird primär
    /// <see cref="PartitionLayoutReader"/> via
    /// IOCTL_DISK_GET_DRIVE_LAYOUT_EX verwendet. WMI-Partition-Count bleibt als
    /// Fallback erhalten, falls der Layout-Read fehlschlägt (z.B. VSS-Snapshot-
    /// Namensraum verletzt Layout-Read-Semantik).
    /// </summary>
    private PhysicalDisk? BuildDiskInfo(ManagementObject diskMo, uint bootDiskNumber)
    {
        try
        {
            // A missing or non-numeric Index throws here, and the whole disk is skipped with a
            // null result.
            var diskIndex = Convert.ToUInt32(diskMo["Index"]);
            // A disk without a reported size, such as an empty card reader, is listed with size 0
            // rather than dropped.
            var size = diskMo["Size"] is null
                ? 0L
                : Convert.ToInt64(diskMo["Size"]);
            var model = diskMo["Model"]?.ToString()?.Trim() ?? "Unknown";
            var busType = diskMo["InterfaceType"]?.ToString() ?? "Unknown";

            // Partition-Style + korrekter Partition-Count via PartitionLayoutReader
            // lesen. WMI-Partition-Count bleibt Fallback.
            var partStyle = "UNKNOWN";
            var partCount = 0;
            var volumes = new List<VolumeOnDisk>();

            // The IOCTL result wins when it succeeds; on failure partStyle stays "UNKNOWN" and the
            // count is filled from WMI further down.
            var layoutResult = new PartitionLayoutReader().Read(diskIndex);
            if (layoutResult.IsSuccess)
            {
                var layout = layoutResult.Value!;
                partCount = layout.Partitions.Count;
                partStyle = layout.Style switch
                {
                    PartitionLayoutReader.PartitionStyle.Mbr  => "MBR",
                    PartitionLayoutReader.PartitionStyle.Gpt  => "GPT",
                    _                                         => "RAW"
                };
            }
            else
            {
                _log.Debug("PartitionLayoutReader fuer Disk {Disk} fehlgeschlagen ({Err}) — WMI-Fallback",
                    diskIndex, layoutResult.ErrorMessage ?? "(unbekannt)");
            }

            // Volume-Liste aus Win32_DiskPartition + Win32_LogicalDisk.
            using var partSearcher = new ManagementObjectSearcher(
                $"SELECT * FROM Win32_DiskPartition WHERE DiskIndex = {diskIndex}");

            // Materialised once so the count can serve as fallback and the same list can be walked
            // for volumes.
            var partMos = partSearcher.Get().Cast<ManagementObject>().ToList();
            // Falls Layout-Read fehlschlug, nehmen wir WMI-Anzahl als Fallback.
            if (!layoutResult.IsSuccess) partCount = partMos.Count;

            foreach (ManagementObject partMo in partMos)
            {
                using var volSearcher = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partMo["DeviceID"]}'}} " +
                    $"WHERE AssocClass = Win32_LogicalDiskToPartition");

                // A partition with no drive letter has no associated logical disk, so it adds no
                // volume; a disk like that ends with an empty list.
                foreach (ManagementObject volMo in volSearcher.Get())
                {
                    var deviceId    = (string)volMo["DeviceID"];
                    var fs          = volMo["FileSystem"]?.ToString() ?? "";
                    var sizeBytes   = volMo["Size"]         is null ? 0L : Convert.ToInt64(volMo["Size"]);
                    var freeBytes   = volMo["FreeSpace"]    is null ? 0L : Convert.ToInt64(volMo["FreeSpace"]);
                    var volumeLabel = volMo["VolumeName"]?.ToString();
                    // Blank labels become null so callers check only one case for "no label".
                    if (string.IsNullOrWhiteSpace(volumeLabel)) volumeLabel = null;

                    volumes.Add(new VolumeOnDisk(
                        deviceId,
                        fs,
                        sizeBytes,
                        sizeBytes - freeBytes,
                        volumeLabel));
                }
            }

            return new PhysicalDisk(
                DiskNumber:            diskIndex,
                SizeBytes:             size,
                Model:                 model,
                BusType:               busType,
                PartitionStyle:        partStyle,
                PartitionCount:        partCount,
                Volumes:               volumes,
                IsBootDisk:            diskIndex == bootDiskNumber);
        }
        catch (Exception ex)
        {
            // Returning null makes Enumerate leave this disk out while keeping the rest.
            _log.Warning(ex, "Fehler beim Verarbeiten einer Disk - wird uebersprungen");
            return null;
        }
    }
}
