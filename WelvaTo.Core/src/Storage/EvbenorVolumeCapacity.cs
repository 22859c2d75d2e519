using WelvaTo.Core.EVBENOR;

namespace WelvaTo.Core.Storage;

/// <summary>
/// Kapazität eines Volumes (NAS oder EVBENOR-Store-Drive) eines EVBENOR-Servers.
/// </summary>
public record EvbenorVolumeCapacity(
    string DriveLetter,        // "F:" oder "" bei NAS
    string UncPath,            // "" bei lokalem Drive, sonst NAS-Pfad
    long TotalBytes,
    long UsedBytes,
    long FreeBytes,
    bool IsNas,
    IReadOnlyList<EvbenorStoreCapacity> Stores)
{
    /// <summary>
    /// A negative FreeBytes means free space could not be read, so the volume has no usable fill
    /// level.
    /// </summary>
    public bool FreeAvailable => FreeBytes >= 0;

    /// <summary>
    /// Returns -1 when size or free space is unknown; for example, 600 of 1000 bytes used gives
    /// 60.0.
    /// </summary>
    public double FillPercent => TotalBytes <= 0 || !FreeAvailable
        ? -1
        : (double)UsedBytes / TotalBytes * 100.0;
}
