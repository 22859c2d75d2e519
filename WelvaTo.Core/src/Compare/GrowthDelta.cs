using System.Globalization;

namespace WelvaTo.Core.Compare;

/// <summary>
/// Delta between two consecutive maintenance inventories.
///
/// Deltas are signed (positive = grew, negative = shrank). All properties that can
/// be absent end up null when either inventory lacks the underlying value.
/// </summary>
public sealed class GrowthDelta
{
    public long? StoreFileSizeDeltaBytes { get; init; }
    public long? InternalUsedDeltaBytes { get; init; }
    public long? InternalCapacityDeltaBytes { get; init; }
    public double? DaysBetween { get; init; }
    public double? StoreFileSizeGrowthPct { get; init; }
    public double? InternalUsedGrowthPct { get; init; }

    /// <summary>
    /// Capacity alone does not count as data, although Compute still returns an instance when only
    /// capacity differs.
    /// </summary>
    public bool HasData => StoreFileSizeDeltaBytes.HasValue || InternalUsedDeltaBytes.HasValue;
}

public static class GrowthDeltaCalculator
{
    /// <summary>
    /// Returns null only when none of the three sizes is present in both inventories.
    /// </summary>
    public static GrowthDelta? Compute(DiskInventory older, DiskInventory newer)
    {
        var storeDelta = Delta(older.StoreFileSizeBytes, newer.StoreFileSizeBytes);
        var usedDelta = Delta(older.InternalUsedBytes, newer.InternalUsedBytes);
        var capDelta = Delta(older.InternalCapacityBytes, newer.InternalCapacityBytes);

        if (storeDelta is null && usedDelta is null && capDelta is null) return null;

        // Days stay null when the timestamps are equal or out of order, so a rate never divides by
        // zero or goes negative.
        double? days = newer.CapturedAt > older.CapturedAt
            ? (newer.CapturedAt - older.CapturedAt).TotalDays
            : null;

        return new GrowthDelta
        {
            StoreFileSizeDeltaBytes = storeDelta,
            InternalUsedDeltaBytes = usedDelta,
            InternalCapacityDeltaBytes = capDelta,
            DaysBetween = days,
            StoreFileSizeGrowthPct = GrowthPct(older.StoreFileSizeBytes, storeDelta),
            InternalUsedGrowthPct = GrowthPct(older.InternalUsedBytes, usedDelta)
        };
    }

    private static long? Delta(long? oldVal, long? newVal)
    {
        if (oldVal is null || newVal is null) return null;
        return newVal.Value - oldVal.Value;
    }

    private static double? GrowthPct(long? basis, long? delta)
    {
        // A zero or missing basis gives null instead of infinity; e.g. 50 GB growing by 5 GB gives
        // 10.0.
        if (basis is null || delta is null || basis.Value == 0) return null;
        return (double)delta.Value * 100d / basis.Value;
    }

    /// <summary>
    /// Human-readable "X GB" / "X MB" / "X B" formatter. Operates on the signed
    /// delta, so negative values keep their minus sign.
    /// </summary>
    public static string FormatBytesHuman(long bytes)
    {
        // Thresholds use the absolute value so shrinkage picks the same unit as growth, e.g.
        // -1610612736 gives "-1.5 GB".
        var abs = Math.Abs(bytes);
        if (abs >= 1_073_741_824L) return (bytes / 1_073_741_824.0).ToString("F1", CultureInfo.InvariantCulture) + " GB";
        // MB values are rounded to whole numbers while GB keeps one decimal place.
        if (abs >= 1_048_576L) return (bytes / 1_048_576.0).ToString("F0", CultureInfo.InvariantCulture) + " MB";
        return bytes + " B";
    }
}
