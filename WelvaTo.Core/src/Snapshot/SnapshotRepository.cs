/*
 * Stores each DiskSnapshot as indented JSON in a .snapshot file that shares its path with the disk
 * file, only the extension differing. Loading returns null for a missing or unreadable file, so a
 * broken file is skipped instead of stopping a whole folder scan. FindPreviousAsync uses the
 * folder scan to pick the newest snapshot of the same computer taken from a different disk.
 */
using Serilog;
using Newtonsoft.Json;

namespace WelvaTo.Core.Snapshot;

/// <summary>Saves and loads disk snapshots as *.snapshot sidecar files next to the vhdx.</summary>
public class SnapshotRepository
{
    /// <summary>JSON serializer settings shared by all snapshot read/write paths.</summary>
    private static readonly JsonSerializerSettings _json = new()
    {
        Formatting            = Formatting.Indented,     // readable in the store folder
        NullValueHandling     = NullValueHandling.Ignore,
        DateFormatString      = "yyyy-MM-ddTHH:mm:ssZ"
    };

    /// <summary>
    /// Overwrites any existing sidecar for the same disk path.
    /// </summary>
    public async Task SaveAsync(DiskSnapshot snapshot)
    {
        var path = GetSnapshotPath(snapshot.VDiskPath);
        var json = JsonConvert.SerializeObject(snapshot, _json);
        await File.WriteAllTextAsync(path, json);
        Log.Information("Snapshot saved: {Path}", path);
    }

    public async Task<DiskSnapshot?> LoadAsync(string vDiskPath)
    {
        var path = GetSnapshotPath(vDiskPath);
        // A missing file gives null without a warning; a file that fails to read or parse gives
        // null with a warning.
        if (!File.Exists(path)) return null;
        try
        {
            var json = await File.ReadAllTextAsync(path);
            return JsonConvert.DeserializeObject<DiskSnapshot>(json, _json);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Snapshot could not be loaded: {Path}", path);
            return null;
        }
    }

    public async Task<List<DiskSnapshot>> LoadAllAsync(string storePath)
    {
        var snapshots = new List<DiskSnapshot>();
        if (!Directory.Exists(storePath)) return snapshots;

        foreach (var file in Directory.GetFiles(storePath, "*.snapshot"))
        {
            // The .vhd name only serves as input to LoadAsync, whose ChangeExtension maps it back
            // to the same .snapshot file.
            var vDiskPath = file.Replace(".snapshot", ".vhd");
            var snap = await LoadAsync(vDiskPath);
            if (snap != null) snapshots.Add(snap);
        }
        return snapshots.OrderByDescending(s => s.CreatedAt).ToList();
    }

    /// <summary>Sucht den zuletzt gespeicherten Snapshot desselben Computers.</summary>
    public async Task<DiskSnapshot?> FindPreviousAsync(string storePath, string computerName, string currentVDiskName)
    {
        // Matches ComputerName and VDiskName by exact, case-sensitive comparison.
        var all = await LoadAllAsync(storePath);
        return all
            .Where(s => s.ComputerName == computerName && s.VDiskName != currentVDiskName)
            .OrderByDescending(s => s.CreatedAt)
            .FirstOrDefault();
    }

    private static string GetSnapshotPath(string vDiskPath)
        => Path.ChangeExtension(vDiskPath, ".snapshot");
}
