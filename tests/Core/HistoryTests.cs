/*
 * Tests the history repositories against per-user folders that TempUserDirs redirects into a temp
 * folder through the XDG variables. The variables are restored on Dispose. Because those variables
 * are process-wide, the test class sits in the CoreProcessState collection, which xUnit does not
 * run in parallel with itself. Each test returns early on systems other than Linux. The tests
 * cover imaging runs (order, removal, orphan selection), copying from the legacy data folder,
 * unreadable files, and updates and queries of HistoryEntry.
 */
using WelvaTo.Core.History;
using Xunit;

namespace MelnoNia.Tests.Core;

/// <summary>Points the per-user data folders (XDG on Linux) at a temp folder for the test's lifetime.</summary>
public sealed class TempUserDirs : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor, so the previous values are captured before
    /// they are overwritten. Restoring a null value removes the variable again.
    /// </summary>
    private readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    public string Root { get; } = Directory.CreateTempSubdirectory("core-tests-").FullName;

    public TempUserDirs()
    {
        // GetFolderPath returns "" for a folder that does not exist, so both are created first.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        // A failed delete is ignored, so cleanup cannot fail a test that has already passed.
        try { Directory.Delete(Root, true); } catch { }
    }
}

[Collection("CoreProcessState")]
public class HistoryTests
{
    [Fact]
    public void ImagingRunsAreStoredNewestFirstRemovedAndOrphansSelected()
    {
        if (!OperatingSystem.IsLinux()) return;
        using var dirs = new TempUserDirs();
        // Fixed UTC times one hour apart give a known order. The entries are added oldest first
        // and must load newest first.
        var t0 = new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);

        var repo = new HistoryRepository();
        repo.Add(new ImagingHistoryEntry { VDiskName = "disk-a", StartedAt = t0, Success = true });
        repo.Add(new ImagingHistoryEntry { VDiskName = "disk-b", StartedAt = t0.AddHours(1) });
        repo.Add(new ImagingHistoryEntry { VDiskName = "disk-c", StartedAt = t0.AddHours(2) });
        // Runs are written under GarsaRen/MelnoNia in the redirected config folder.
        Assert.True(File.Exists(Path.Combine(dirs.Root, "config", "GarsaRen", "MelnoNia", "imaging-runs.json")));

        var loaded = new HistoryRepository().Load();
        Assert.Equal(new[] { "disk-c", "disk-b", "disk-a" }, loaded.Select(e => e.VDiskName));

        // Only an Absent probe marks an entry orphaned; Unknown keeps it.
        var probe = new Dictionary<string, VDiskPresence> { ["disk-a"] = VDiskPresence.Present, ["disk-b"] = VDiskPresence.Absent, ["disk-c"] = VDiskPresence.Unknown };
        // The probe is asked once per entry through the delegate. Only disk-b is reported Absent.
        var orphaned = HistoryOrphanCleanup.SelectOrphaned(loaded, e => probe[e.VDiskName]);
        var gone = Assert.Single(orphaned);
        Assert.Equal("disk-b", gone.VDiskName);

        // An entry is identified by name and start time. The remaining list comes back newest
        // first, and a fresh repository sees the removal on disk.
        var left = repo.RemoveEntry(gone.VDiskName, gone.StartedAt);
        Assert.Equal(new[] { "disk-c", "disk-a" }, left.Select(e => e.VDiskName));
        Assert.Equal(2, new HistoryRepository().Load().Count);
        // A null probe delegate is rejected with ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => HistoryOrphanCleanup.SelectOrphaned(loaded, null!));
    }

    [Fact]
    public void LegacyRunsFileIsCopiedOnceAndCorruptFileLoadsEmpty()
    {
        if (!OperatingSystem.IsLinux()) return;
        using var dirs = new TempUserDirs();
        // The legacy file sits in the data folder, not the config folder.
        var legacyDir = Directory.CreateDirectory(Path.Combine(dirs.Root, "data", "GarsaRen", "MelnoNia")).FullName;
        File.WriteAllText(Path.Combine(legacyDir, "imaging-runs.json"), "[{\"VDiskName\":\"legacy\"}]");

        Assert.Equal("legacy", Assert.Single(new HistoryRepository().Load()).VDiskName);
        // After loading, the legacy file is still there, so it was copied and not moved.
        Assert.True(File.Exists(Path.Combine(legacyDir, "imaging-runs.json")));

        var runs = Path.Combine(dirs.Root, "config", "GarsaRen", "MelnoNia", "imaging-runs.json");
        // Unparseable JSON in the new location loads as an empty list instead of throwing.
        File.WriteAllText(runs, "{ not json");
        Assert.Empty(new HistoryRepository().Load());
        // A run added while the file cannot be read does not save over it.
        new HistoryRepository().Add(new ImagingHistoryEntry { VDiskName = "new" });
        Assert.Equal("{ not json", File.ReadAllText(runs));
    }

    [Fact]
    public async Task HistoryEntriesAreUpdatedInPlaceAndQueriedByTarget()
    {
        if (!OperatingSystem.IsLinux()) return;
        using var dirs = new TempUserDirs();
        var repo = new HistoryRepository();
        // The second entry differs only in the case of its target and is stored separately.
        // Re-adding first with its own Id updates that entry.
        var first = new HistoryEntry { Target = "mt1.corp", Status = "Success" };
        await repo.AddOrUpdateAsync(first);
        await repo.AddOrUpdateAsync(new HistoryEntry { Target = "MT1.corp", Status = "Failed" });
        first.Status = "Failed";
        await repo.AddOrUpdateAsync(first);

        var recent = await repo.GetRecentAsync();
        Assert.Equal(2, recent.Count);
        Assert.Equal(first.Id, recent[1].Id);                       // kept its position
        // Target lookups ignore case, so both entries match.
        Assert.Equal(2, (await repo.GetByTargetAsync("mt1.CORP")).Count);
        // Once first is changed to Failed, no entry for the target has Status "Success", so the
        // result is null.
        Assert.Null(await repo.GetLastSuccessfulAsync("mt1.corp"));
    }
}
