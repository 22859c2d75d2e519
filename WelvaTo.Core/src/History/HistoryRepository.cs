using System.IO;
using Newtonsoft.Json;
using Serilog;

namespace WelvaTo.Core.History;

/// <summary>
/// Rich model for one completed imaging run — feeds the side panel (error message)
/// and the list row (VHDX size). Distinct from <see cref="HistoryEntry"/>, which carries
/// the small model (Id/Target/Status…) used by <c>AddOrUpdateAsync</c>.
/// </summary>
public class ImagingHistoryEntry
{
    public string VDiskName { get; set; } = "";
    public string TargetFqdn { get; set; } = "";
    public string StoreName { get; set; } = "";
    public string SiteName { get; set; } = "";
    public DateTime StartedAt { get; set; }
    public DateTime FinishedAt { get; set; }
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = "";
    public string LogText { get; set; } = "";
    public double DurationMinutes { get; set; }
    /// <summary>VHDX size in bytes.</summary>
    public long DiskSizeBytes { get; set; }
}

/// <summary>
/// Small model stored in history.json and guarded by the async semaphore, separate from the
/// imaging-runs.json list.
/// </summary>
public class HistoryEntry
{
    /// <summary>
    /// A fresh Id per instance; AddOrUpdateAsync matches on it, so reusing one object updates its
    /// row instead of adding a new one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Target { get; set; } = "";
    public string VDiskName { get; set; } = "";
    public string StorePath { get; set; } = "";
    public DateTime StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public string Status { get; set; } = "Running"; // Running, Success, Failed
    public string? ErrorMessage { get; set; }
    public string? AIDescription { get; set; }
    public long? VDiskSizeBytes { get; set; }

    /// <summary>
    /// Null while FinishedAt is unset, which is how a running entry shows "läuft..." below.
    /// </summary>
    public TimeSpan? Duration => FinishedAt.HasValue ? FinishedAt.Value - StartedAt : null;

    /// <summary>
    /// Whole minutes plus zero-padded seconds, e.g. 125 seconds gives "2:05 min"; minutes are not
    /// capped at 59.
    /// </summary>
    public string DurationFormatted => Duration.HasValue
        ? $"{(int)Duration.Value.TotalMinutes}:{Duration.Value.Seconds:D2} min"
        : "läuft...";

    /// <summary>
    /// Any Status string besides the three known ones shows "?".
    /// </summary>
    public string StatusIcon => Status switch
    {
        "Success" => "✓",
        "Failed" => "✗",
        "Running" => "▶",
        _ => "?"
    };
}

/// <summary>
/// Persistenz des Imaging-HistoryEntry-Modells (<c>imaging-runs.json</c>), mit Migration
/// aus dem Legacy-Pfad <c>%LOCALAPPDATA%\KoetzingIT\MelnoNia\imaging-runs.json</c>.
/// Einmalig: liegt der alte Pfad vor und der neue noch nicht, wird die Datei in den neuen
/// Pfad <b>kopiert</b> (nicht moviert) — alte Datei bleibt als Backup liegen.
/// </summary>
public class HistoryRepository
{
    private readonly string _historyPath;
    private readonly string _runsPath;
    /// <summary>
    /// Guards only the async HistoryEntry path; the ImagingHistoryEntry methods use the static
    /// _syncLock instead, so the two files are locked independently.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public HistoryRepository()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GarsaRen", "MelnoNia");
        Directory.CreateDirectory(dir);
        _historyPath = Path.Combine(dir, "history.json");        // new small model (HistoryEntry; lock-guarded)
        _runsPath = Path.Combine(dir, "imaging-runs.json");       // rich model (ImagingHistoryEntry)

        // One-time migration, never losing data: if the rich-model file does not exist
        // yet but the legacy one under %LOCALAPPDATA%\KoetzingIT\MelnoNia\ does, copy it.
        if (!File.Exists(_runsPath))
        {
            var legacy = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarsaRen", "MelnoNia", "imaging-runs.json");
            // Copy, not move: the legacy file is left in place, and since the check runs only
            // while the new file is absent, the copy never overwrites data.
            if (File.Exists(legacy))
            {
                // A failed copy leaves _runsPath absent, so the next construction tries again.
                try { File.Copy(legacy, _runsPath); }
                catch { /* best-effort — next run will retry */ }
            }
        }
    }

    public List<ImagingHistoryEntry> Load()
    {
        // A read or parse failure returns an empty list; Add and RemoveEntry detect that failure
        // and leave the file as it is.
        return LoadOrNull() ?? new();
    }

    private List<ImagingHistoryEntry>? LoadOrNull()
    {
        lock (_syncLock)
        {
            if (!File.Exists(_runsPath)) return new();
            try
            {
                var json = File.ReadAllText(_runsPath);
                return JsonConvert.DeserializeObject<List<ImagingHistoryEntry>>(json) ?? new();
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Removes every entry matching both name and start time, duplicates included, and returns the
    /// list as saved.
    /// </summary>
    public List<ImagingHistoryEntry> RemoveEntry(string vdiskName, DateTime startedAt)
    {
        // _syncLock is a Monitor and reentrant, so calling Load and Save while holding it does not
        // deadlock.
        lock (_syncLock)
        {
            var loaded = LoadOrNull();
            if (loaded == null) return new();
            var entries = loaded
                .Where(e => e.VDiskName != vdiskName || e.StartedAt != startedAt)
                .ToList();
            Save(entries);
            return entries;
        }
    }

    public void Add(ImagingHistoryEntry entry)
    {
        lock (_syncLock)
        {
            var entries = LoadOrNull();
            if (entries == null) { Log.Warning("Imaging runs could not be loaded"); return; }
            // Newest first; trimming keeps the first 500, so the oldest runs are dropped.
            entries.Insert(0, entry);
            if (entries.Count > 500) entries = entries.Take(500).ToList();
            Save(entries);
        }
    }

    public void Save(List<ImagingHistoryEntry> entries)
    {
        lock (_syncLock)
        {
            try
            {
                // Rewrites the whole file; a write failure is only logged, and callers learn
                // nothing of it.
                File.WriteAllText(_runsPath, JsonConvert.SerializeObject(entries, Formatting.Indented));
            }
            catch (Exception ex) { Log.Warning(ex, "Imaging run could not be saved"); }
        }
    }

    public async Task AddOrUpdateAsync(HistoryEntry entry)
    {
        await _lock.WaitAsync();
        try
        {
            var entries = await TryLoadAllInternalAsync();
            if (entries == null) return;
            // A known Id is replaced in place and keeps its position; only a new Id goes to the
            // top.
            var existing = entries.FindIndex(e => e.Id == entry.Id);
            if (existing >= 0)
                entries[existing] = entry;
            else
                entries.Insert(0, entry);

            // Same 500 cap as the rich model, dropping the oldest entries at the end.
            if (entries.Count > 500)
                entries = entries.Take(500).ToList();
            await SaveAsync(entries);
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Reads without taking _lock, so a read can overlap a write in progress; a failed parse then
    /// yields an empty list.
    /// </summary>
    public async Task<List<HistoryEntry>> GetRecentAsync(int count = 50)
    {
        var entries = await LoadAllInternalAsync();
        return entries.Take(count).ToList();
    }

    public async Task<List<HistoryEntry>> GetByTargetAsync(string target)
    {
        var entries = await LoadAllInternalAsync();
        // Target match ignores case here but is exact in GetLastSuccessfulAsync, so the two can
        // disagree on the same target.
        return entries.Where(e => e.Target.Equals(target, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public async Task<HistoryEntry?> GetLastSuccessfulAsync(string target)
    {
        var entries = await LoadAllInternalAsync();
        // Entries are newest first, so the first match is the most recent successful run.
        return entries.FirstOrDefault(e => e.Target == target && e.Status == "Success");
    }

    private async Task<List<HistoryEntry>> LoadAllInternalAsync()
    {
        // A missing or unreadable file yields an empty list; AddOrUpdateAsync detects an
        // unreadable file and does not save over it.
        return await TryLoadAllInternalAsync() ?? new();
    }

    private async Task<List<HistoryEntry>?> TryLoadAllInternalAsync()
    {
        if (!File.Exists(_historyPath)) return new();

        try
        {
            var json = await File.ReadAllTextAsync(_historyPath);
            return JsonConvert.DeserializeObject<List<HistoryEntry>>(json) ?? new();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "History could not be loaded");
            return null;
        }
    }

    private async Task SaveAsync(List<HistoryEntry> entries)
    {
        var json = JsonConvert.SerializeObject(entries, Formatting.Indented);
        await File.WriteAllTextAsync(_historyPath, json);
    }

    /// <summary>
    /// Static, so every HistoryRepository instance in the process shares one lock for
    /// imaging-runs.json.
    /// </summary>
    private static readonly object _syncLock = new();
}
