/*
 * Turns a JSON storage report into the used and total bytes of the boot disk's C: volume, or null
 * when that cannot be found. ParseBootVolume deserializes the report and hands it to
 * SelectBootVolume, which picks the disk and then the volume.
 */
using System.Text.Json;

namespace WelvaTo.Core.Compare;

internal sealed class StorageDoc
{
    public uint BootDiskNumber { get; set; }
    public List<StorageDisk> Disks { get; set; } = new();
}

internal sealed class StorageDisk
{
    public uint DiskNumber { get; set; }
    public bool IsBootDisk { get; set; }
    public List<StorageVolume> Volumes { get; set; } = new();
}

internal sealed class StorageVolume
{
    public string? DriveLetter { get; set; }
    public long TotalBytes { get; set; }
    public long UsedBytes { get; set; }
}

public static class StorageJsonParser
{
    // Prefer IsBootDisk on the disk row; fall back to BootDiskNumber match;
    // then pick the C: volume on that disk.
    public static (long UsedBytes, long TotalBytes)? ParseBootVolume(string? json)
    {
        // Null, empty or whitespace input returns null without trying to parse.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var doc = JsonSerializer.Deserialize<StorageDoc>(json, Opts);
            if (doc == null) return null;
            var v = SelectBootVolume(doc);
            if (v == null) return null;
            return (v.UsedBytes, v.TotalBytes);
        }
        catch { return null; }
    }

    internal static StorageVolume? SelectBootVolume(StorageDoc doc)
    {
        // The flag is checked first. With disks 0 (not flagged) and 1 (flagged) and BootDiskNumber
        // 0, disk 1 wins. If BootDiskNumber is absent from the JSON, it defaults to 0.
        var disk = doc.Disks.FirstOrDefault(d => d.IsBootDisk)
                ?? doc.Disks.FirstOrDefault(d => d.DiskNumber == doc.BootDiskNumber);
        if (disk == null) return null;
        // Only an exact "C:" matches, ignoring case, so "c:" works but "C" or "C:\" do not.
        return disk.Volumes.FirstOrDefault(v =>
            string.Equals(v.DriveLetter, "C:", StringComparison.OrdinalIgnoreCase));
    }

    private static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };
}
