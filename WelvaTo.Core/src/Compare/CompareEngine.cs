/*
 * Compares two disk snapshots, with the first as the baseline and the second as the later state.
 * Compare creates one CompareResult and passes it to five helpers, and each helper fills its own
 * properties, so their order does not change the outcome. Updates are matched by ID, software and
 * services by name, OS fields by value, and disk usage by subtraction.
 */
using WelvaTo.Core.Snapshot;

namespace WelvaTo.Core.Compare;

public class CompareEngine
{
    public CompareResult Compare(DiskSnapshot a, DiskSnapshot b)
    {
        var result = new CompareResult { SnapshotA = a, SnapshotB = b };

        CompareUpdates(a, b, result);
        CompareSoftware(a, b, result);
        CompareServices(a, b, result);
        CompareOS(a, b, result);
        CompareDiskUsage(a, b, result);

        return result;
    }

    private static void CompareUpdates(DiskSnapshot a, DiskSnapshot b, CompareResult result)
    {
        var idsA = a.WindowsUpdates.Select(u => u.HotFixID).ToHashSet();
        var idsB = b.WindowsUpdates.Select(u => u.HotFixID).ToHashSet();

        // Added updates are listed newest InstalledOn first, while removed ones keep snapshot A's
        // order. Matching uses only HotFixID, so repeated entries with one ID all pass through.
        result.AddedUpdates = b.WindowsUpdates.Where(u => !idsA.Contains(u.HotFixID))
            .OrderByDescending(u => u.InstalledOn).ToList();
        result.RemovedUpdates = a.WindowsUpdates.Where(u => !idsB.Contains(u.HotFixID)).ToList();
    }

    private static void CompareSoftware(DiskSnapshot a, DiskSnapshot b, CompareResult result)
    {
        // Grouping by Name keeps only the first entry for each name, so duplicate names don't
        // throw.
        var dictA = a.InstalledSoftware.GroupBy(s => s.Name).ToDictionary(g => g.Key, g => g.First());
        var dictB = b.InstalledSoftware.GroupBy(s => s.Name).ToDictionary(g => g.Key, g => g.First());

        result.AddedSoftware = dictB.Where(kv => !dictA.ContainsKey(kv.Key))
            .Select(kv => new SoftwareDelta(kv.Value.Name, null, kv.Value.Version, kv.Value.Publisher))
            .OrderBy(s => s.Name).ToList();
        result.RemovedSoftware = dictA.Where(kv => !dictB.ContainsKey(kv.Key))
            .Select(kv => new SoftwareDelta(kv.Value.Name, kv.Value.Version, null, kv.Value.Publisher))
            .OrderBy(s => s.Name).ToList();
        // A name present in both snapshots with a different Version lands here. For example, Foo
        // 1.0 in A and 1.1 in B gives (Foo, 1.0, 1.1), with Publisher taken from A.
        result.UpdatedSoftware = dictA.Where(kv => dictB.ContainsKey(kv.Key) && dictB[kv.Key].Version != kv.Value.Version)
            .Select(kv => new SoftwareDelta(kv.Value.Name, kv.Value.Version, dictB[kv.Key].Version, kv.Value.Publisher))
            .OrderBy(s => s.Name).ToList();
    }

    private static void CompareServices(DiskSnapshot a, DiskSnapshot b, CompareResult result)
    {
        // ToDictionary throws ArgumentException if one snapshot holds two services with the same
        // Name.
        var dictA = a.Services.ToDictionary(s => s.Name);
        var dictB = b.Services.ToDictionary(s => s.Name);

        // Only start-type differences are reported, so a State-only change or a service found in
        // one snapshot gives no entry.
        result.ChangedServices = dictA.Where(kv => dictB.ContainsKey(kv.Key) && dictB[kv.Key].StartType != kv.Value.StartType)
            .Select(kv => new ServiceDelta(kv.Value.Name, kv.Value.DisplayName, kv.Value.StartType, dictB[kv.Key].StartType, kv.Value.State, dictB[kv.Key].State))
            .OrderBy(s => s.DisplayName).ToList();
    }

    private static void CompareOS(DiskSnapshot a, DiskSnapshot b, CompareResult result)
    {
        // Each delta string is set only when the values differ.
        if (a.OperatingSystem.Version != b.OperatingSystem.Version)
            result.OSVersionDelta = $"{a.OperatingSystem.Version} → {b.OperatingSystem.Version}";
        if (a.OperatingSystem.BuildNumber != b.OperatingSystem.BuildNumber)
            result.BuildNumberDelta = $"Build {a.OperatingSystem.BuildNumber} → {b.OperatingSystem.BuildNumber}";
    }

    private static void CompareDiskUsage(DiskSnapshot a, DiskSnapshot b, CompareResult result)
    {
        // The value is B minus A, so 100 GB used before and 120 GB after gives +20 GB in bytes,
        // and a shrink gives a negative value.
        result.DiskUsageDeltaBytes = b.DiskUsage.UsedBytes - a.DiskUsage.UsedBytes;
    }
}
