/*
 * Collects the outcome of comparing two disk snapshots: the two snapshots, system deltas, added
 * and removed hotfixes, added, removed and updated software, changed services and an optional AI
 * text. TotalChanges and Severity are computed on each read from the list contents, so they
 * reflect whatever the lists hold at that moment.
 */
using WelvaTo.Core.Snapshot;

namespace WelvaTo.Core.Compare;

/// <summary>
/// Ergebnis eines Snapshot-Vergleichs zwischen zwei Zeitpunkten.
/// Zeigt Unterschiede in Software, Services, Hotfixes etc.
/// </summary>
public class CompareResult
{
    /// <summary>
    /// Init-only and marked null!, so whoever builds the result must set both snapshots.
    /// </summary>
    public DiskSnapshot SnapshotA { get; init; } = null!;
    public DiskSnapshot SnapshotB { get; init; } = null!;

    // Systemvergleich
    public string? OSVersionDelta { get; set; }
    public string? BuildNumberDelta { get; set; }
    public long DiskUsageDeltaBytes { get; set; }

    // Hotfixes
    public List<HotfixEntry> AddedUpdates { get; set; } = [];
    public List<HotfixEntry> RemovedUpdates { get; set; } = [];

    // Software
    public List<SoftwareDelta> AddedSoftware { get; set; } = [];
    public List<SoftwareDelta> RemovedSoftware { get; set; } = [];
    public List<SoftwareDelta> UpdatedSoftware { get; set; } = [];

    // Services
    public List<ServiceDelta> ChangedServices { get; set; } = [];

    // AI-Analyse (optional)
    public string? AIAnalysis { get; set; }

    /// <summary>
    /// Counts only list entries; OS, build and disk-usage deltas never add to the total.
    /// </summary>
    public int TotalChanges => AddedUpdates.Count + RemovedUpdates.Count
                             + AddedSoftware.Count + RemovedSoftware.Count
                             + UpdatedSoftware.Count + ChangedServices.Count;

    /// <summary>
    /// Only added hotfixes matter here: six added, or one flagged problematic, makes it critical.
    /// </summary>
    public bool HasCriticalChanges => AddedUpdates.Any(u => u.IsKnownProblematic) || AddedUpdates.Count > 5;
    /// <summary>
    /// Critical wins first; e.g. 3 added updates plus 8 added software gives 11 changes and Medium,
    /// while exactly 10 stays Low.
    /// </summary>
    public DeltaSeverity Severity => HasCriticalChanges ? DeltaSeverity.Critical
                                   : TotalChanges > 10 ? DeltaSeverity.Medium
                                   : DeltaSeverity.Low;
}

public record SoftwareDelta(string Name, string? VersionA, string? VersionB, string? Publisher);
public record ServiceDelta(string Name, string DisplayName, string StartTypeA, string StartTypeB, string StateA, string StateB);
