/*
 * Keeps a small persisted list of disks that still need a later sync, at most one entry per
 * disk/store pair, as an indented JSON file under the user's application data folder. Each public
 * operation takes one static lock, reads the whole file, changes the list in memory and writes the
 * whole list back, so concurrent callers in this process do not overwrite each other's edits. Read
 * and write errors are logged, not thrown: an unreadable or missing file behaves like an empty
 * list.
 */
using System.IO;
using Newtonsoft.Json;
using Serilog;

namespace WelvaTo.Core.EVBENOR;

/// <summary>
/// Persistierte Erinnerung: diese Disk im Store wartet auf einen Sync, der spaeter
/// nachgeholt wird. Gespeichert als JSON im Anwendungsdatenordner des Benutzers.
/// </summary>
public class SyncPendingEntry
{
    /// <summary>
    /// Together with StoreName this identifies an entry; both are compared case-insensitively.
    /// </summary>
    public string DiskLocatorName { get; set; } = "";
    public string StoreName { get; set; } = "";
    /// <summary>
    /// Local time from DateTime.Now, matching the local-time cutoff that Prune computes.
    /// </summary>
    public DateTime RecordedAt { get; set; }
    public string Reason { get; set; } = "";
}

public static class SyncPendingStore
{
    /// <summary>
    /// Serialises the load-modify-save sequences within this process only.
    /// </summary>
    private static readonly object _lock = new();

    /// <summary>
    /// Every access creates the folder if it is missing, so a save never fails just because the
    /// directory does not exist yet.
    /// </summary>
    private static string FilePath
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "QuanenexIT", "MelnoNia");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "sync-pending.json");
        }
    }

    public static List<SyncPendingEntry> Load()
    {
        lock (_lock) return LoadUnlocked();
    }

    /// <summary>
    /// Removes any existing entry for the same pair first, so adding again refreshes Reason and
    /// RecordedAt instead of adding a duplicate.
    /// </summary>
    public static void Add(string diskLocatorName, string storeName, string reason)
    {
        lock (_lock)
        {
            var entries = LoadUnlocked();
            entries.RemoveAll(e => Matches(e, diskLocatorName, storeName));
            entries.Add(new SyncPendingEntry
            {
                DiskLocatorName = diskLocatorName,
                StoreName = storeName,
                Reason = reason,
                RecordedAt = DateTime.Now
            });
            SaveUnlocked(entries);
            Log.Information("SyncPending: {Disk} vorgemerkt ({Reason})", diskLocatorName, reason);
        }
    }

    public static void Remove(string diskLocatorName, string storeName)
    {
        lock (_lock)
        {
            var entries = LoadUnlocked();
            // Writes only when something was actually removed, so removing an unknown disk leaves
            // the file untouched.
            if (entries.RemoveAll(e => Matches(e, diskLocatorName, storeName)) > 0)
            {
                SaveUnlocked(entries);
                Log.Information("SyncPending: {Disk} erledigt", diskLocatorName);
            }
        }
    }

    /// <summary>Putzt verwaiste Markierungen: nur Eintraege ohne existierende Disk, die
    /// aelter als <paramref name="minAge"/> sind, verfallen.</summary>
    public static void Prune(IEnumerable<(string disk, string store)> existingDisks, TimeSpan minAge)
    {
        // Built before taking the lock; the case-insensitive comparer matches the rule used by
        // Matches.
        var keep = new HashSet<string>(
            existingDisks.Select(d => Key(d.disk, d.store)), StringComparer.OrdinalIgnoreCase);
        var cutoff = DateTime.Now - minAge;
        lock (_lock)
        {
            var entries = LoadUnlocked();
            // An entry goes only if it is both older than the cutoff and absent from the existing
            // disks: with minAge 7 days, an entry for a vanished disk recorded 10 days ago is
            // dropped, one recorded 2 days ago stays.
            if (entries.RemoveAll(e => e.RecordedAt < cutoff && !keep.Contains(Key(e.DiskLocatorName, e.StoreName))) > 0)
                SaveUnlocked(entries);
        }
    }

    private static bool Matches(SyncPendingEntry e, string disk, string store) =>
        e.DiskLocatorName.Equals(disk, StringComparison.OrdinalIgnoreCase) &&
        e.StoreName.Equals(store, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Joins the two names with a pipe, so disk "D1" in store "S" gives "D1|S".
    /// </summary>
    private static string Key(string disk, string store) => $"{disk}|{store}";

    private static List<SyncPendingEntry> LoadUnlocked()
    {
        try
        {
            // A file that deserialises to null, such as the literal null, also yields an empty
            // list.
            if (!File.Exists(FilePath)) return [];
            return JsonConvert.DeserializeObject<List<SyncPendingEntry>>(File.ReadAllText(FilePath)) ?? [];
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SyncPending: Datei nicht lesbar - leere Liste");
            return [];
        }
    }

    private static void SaveUnlocked(List<SyncPendingEntry> entries)
    {
        try
        {
            // Always rewrites the full list, replacing the previous file content.
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(entries, Formatting.Indented));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SyncPending: Datei nicht schreibbar");
        }
    }
}
