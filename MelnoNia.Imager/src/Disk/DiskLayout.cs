namespace MelnoNia.Imager.Disk;

/// <summary>
/// Snapshot einer einzelnen Physical-Disk inkl. ihrer Volumes.
/// </summary>
public sealed record PhysicalDisk(
    uint DiskNumber,
    long SizeBytes,
    string Model,
    string BusType,
    string PartitionStyle,
    int PartitionCount,
    IReadOnlyList<VolumeOnDisk> Volumes,
    bool IsBootDisk);

/// <summary>
/// Ein Volume das auf einer bestimmten Disk liegt.
/// </summary>
public sealed record VolumeOnDisk(
    string? DriveLetter,
    string FileSystem,
    long TotalBytes,
    long UsedBytes,
    string Label);

/// <summary>
/// Komplettes Disk-Layout des Systems mit Boot-Disk-Markierung.
/// </summary>
public sealed record DiskLayout(
    uint BootDiskNumber,
    IReadOnlyList<PhysicalDisk> Disks);
