/*
 * Tests three comparison paths on hand-built data: the snapshot comparison engine, the inventory
 * comparison engine and the growth-delta calculator. A fourth test reaches a private date parser
 * in the snapshot collector through reflection. Each test builds two in-memory inputs, runs one
 * comparison and checks the result fields. Only the date test touches shared state: it switches
 * the thread's current culture and restores it in a finally block.
 */
using System.Globalization;
using System.Reflection;
using WelvaTo.Core.Compare;
using WelvaTo.Core.Snapshot;
using Xunit;

namespace MelnoNia.Tests.Core;

public class CompareTests
{
    [Fact]
    public void SnapshotCompareReportsUpdatesSoftwareServicesOsAndDiskDelta()
    {
        // Old side: updates KB1 and KB2, software App 1.0 and Old, used disk 40.
        var a = new DiskSnapshot
        {
            OperatingSystem = new() { Version = "10.0.20348", BuildNumber = "20348" },
            WindowsUpdates = { new() { HotFixID = "KB1" }, new() { HotFixID = "KB2" } },
            InstalledSoftware = { new() { Name = "App", Version = "1.0" }, new() { Name = "Old", Version = "2" } },
            Services = { new() { Name = "svc", DisplayName = "Svc", StartType = "Auto", State = "Running" },
                         new() { Name = "other", DisplayName = "Other", StartType = "Manual", State = "Stopped" } },
            DiskUsage = new() { UsedBytes = 40 },
        };
        // New side: KB1 is gone, KB3 and KB4 are new, App moves to 1.1, New replaces Old, svc
        // becomes Disabled, and used disk drops to 38.
        var b = new DiskSnapshot
        {
            OperatingSystem = new() { Version = "10.0.20348", BuildNumber = "20349" },
            WindowsUpdates = { new() { HotFixID = "KB2" }, new() { HotFixID = "KB3", InstalledOn = new DateTime(2026, 1, 2) },
                               new() { HotFixID = "KB4", InstalledOn = new DateTime(2026, 1, 3) } },
            InstalledSoftware = { new() { Name = "App", Version = "1.1" }, new() { Name = "New", Version = "3" } },
            Services = { new() { Name = "svc", DisplayName = "Svc", StartType = "Disabled", State = "Stopped" },
                         new() { Name = "other", DisplayName = "Other", StartType = "Manual", State = "Running" } },
            DiskUsage = new() { UsedBytes = 38 },
        };

        var r = new CompareEngine().Compare(a, b);

        // Expects the added updates newest first: KB4 (January 3) comes before KB3 (January 2).
        Assert.Equal(new[] { "KB4", "KB3" }, r.AddedUpdates.Select(u => u.HotFixID));
        Assert.Equal("KB1", Assert.Single(r.RemovedUpdates).HotFixID);
        Assert.Equal(("App", "1.0", "1.1"), Assert.Single(r.UpdatedSoftware) is var u ? (u.Name, u.VersionA, u.VersionB) : default);
        Assert.Equal("New", Assert.Single(r.AddedSoftware).Name);
        Assert.Equal("Old", Assert.Single(r.RemovedSoftware).Name);
        // Only the start type change counts, not the state change of "other".
        Assert.Equal("svc", Assert.Single(r.ChangedServices).Name);
        // Both sides have the same OS version string, so no version delta is expected.
        Assert.Null(r.OSVersionDelta);
        Assert.Equal("Build 20348 → 20349", r.BuildNumberDelta);
        // Used bytes go from 40 to 38, so the delta is 38 − 40 = −2.
        Assert.Equal(-2, r.DiskUsageDeltaBytes);
        // 2 added + 1 removed update + 1 updated, 1 added and 1 removed program + 1 changed
        // service = 7. The build and disk deltas do not add to this count.
        Assert.Equal(7, r.TotalChanges);
    }

    [Fact]
    public void SnapshotHotfixDateReadsUsAndGermanFormsWhateverTheRegionalSettings()
    {
        // The parser is private and static, so it is found by name. If it were renamed, the `!`
        // would make the lookup fail with a NullReferenceException at this point.
        var parse = typeof(SnapshotCollector).GetMethod("ParseWmiDate", BindingFlags.NonPublic | BindingFlags.Static)!;
        var before = CultureInfo.CurrentCulture;
        // Under German settings the culture's own short-date order is day.month. Both assertions
        // must therefore parse without relying on the current culture.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            Assert.Equal(new DateTime(2024, 11, 5), parse.Invoke(null, new object[] { "11/5/2024" }));
            Assert.Equal(new DateTime(2024, 11, 5), parse.Invoke(null, new object[] { "05.11.2024" }));
        }
        finally { CultureInfo.CurrentCulture = before; }
    }

    /// <summary>
    /// Builds an inventory with the given VDA version and software list. The agent version is empty
    /// and FSLogix is null, so each component starts unset.
    /// </summary>
    private static DiskInventory Inv(string vda, params (string Name, string Version)[] software) => new()
    {
        Citrix = new() { VDAVersion = vda, EVBENORAgentVersion = "", FSLogixVersion = null! },
        Software = software.Select(s => new SoftwareInfo { Name = s.Name, Version = s.Version }).ToList(),
    };

    [Fact]
    public void InventoryCompareGroupsVersionsHotfixesServicesAndComponentVersions()
    {
        // "Tool" and "tool" merge into one entry with versions 1.0 and 2.0. The blank-named entry
        // is expected to produce no removal.
        var a = Inv("2402.0", ("Tool", "1.0"), ("tool", "2.0"), ("Gone", "1"), ("", "9"));
        a.Hotfixes = [new() { HotFixID = "kb100" }, new() { HotFixID = " " }];
        a.Services = [new() { Name = "Spooler", Status = "Running", StartType = "Auto" }];
        // The same two versions appear under other casing, one with a trailing space, so they must
        // compare equal to the old side.
        var b = Inv("2411.0", ("TOOL", "2.0"), ("Tool", "1.0 "), ("Fresh", "5"));
        // kb100 and KB100 match. KB200 and kb200 count as one added hotfix, and the blank " " on
        // the old side is not reported as removed.
        b.Hotfixes = [new() { HotFixID = "KB100" }, new() { HotFixID = "KB200" }, new() { HotFixID = "kb200" }];
        // The service name differs only in case and is still paired, so only its status change is
        // reported.
        b.Services = [new() { Name = "spooler", Status = "Stopped", StartType = "Auto" }];
        b.Citrix.EVBENORAgentVersion = "7.22";

        var r = new InventoryCompareEngine().Compare(a, b);

        // Same version set in another order and case is no update.
        Assert.Empty(r.UpdatedSoftware);
        Assert.Equal("Fresh", Assert.Single(r.AddedSoftware).Name);
        Assert.Equal("Gone", Assert.Single(r.RemovedSoftware).Name);
        Assert.Equal("KB200", Assert.Single(r.AddedHotfixes).HotFixID);
        Assert.Empty(r.RemovedHotfixes);
        Assert.Equal(("Running", "Stopped"), Assert.Single(r.ChangedServices) is var s ? (s.StatusA, s.StatusB) : default);
        // VDA moved between known versions; the agent appeared on one side only and so is no change.
        Assert.NotNull(r.CitrixChanges);
        Assert.True(r.CitrixChanges!.VDAChanged);
        Assert.False(r.CitrixChanges.EVBENORChanged);
        Assert.False(r.CitrixChanges.FSLogixChanged);

        // The VDA version is "1" on both sides, so no component change object is expected. The
        // versions for X merge into "1 / 2".
        var v = new InventoryCompareEngine().Compare(Inv("1", ("X", "1")), Inv("1", ("x", "1"), ("X", "2")));
        Assert.Equal(("1", "1 / 2"), Assert.Single(v.UpdatedSoftware) is var c ? (c.VersionA, c.VersionB) : default);
        Assert.Null(v.CitrixChanges);
    }

    [Fact]
    public void GrowthDeltaComputesSignedDeltasRatesAndHumanFormat()
    {
        // The store grows from 50 GiB to 55 GiB, a 5 GiB rise, which is 10 % of the older size.
        // Used bytes go from 0 to 100, and capacity is known only on the newer side. The captures
        // are 10 days apart.
        var older = new DiskInventory { CapturedAt = new DateTime(2026, 1, 1), StoreFileSizeBytes = 50L << 30, InternalUsedBytes = 0, InternalCapacityBytes = null };
        var newer = new DiskInventory { CapturedAt = new DateTime(2026, 1, 11), StoreFileSizeBytes = 55L << 30, InternalUsedBytes = 100, InternalCapacityBytes = 10 };

        var d = GrowthDeltaCalculator.Compute(older, newer)!;
        Assert.Equal(5L << 30, d.StoreFileSizeDeltaBytes);
        Assert.Equal(10.0, d.StoreFileSizeGrowthPct);
        Assert.Equal(100, d.InternalUsedDeltaBytes);
        Assert.Null(d.InternalUsedGrowthPct);          // zero basis
        Assert.Null(d.InternalCapacityDeltaBytes);     // missing on one side
        Assert.Equal(10.0, d.DaysBetween);
        Assert.True(d.HasData);

        // Reversed timestamps give no day count; no shared size gives no delta at all.
        Assert.Null(GrowthDeltaCalculator.Compute(newer, older)!.DaysBetween);
        Assert.Null(GrowthDeltaCalculator.Compute(new DiskInventory(), newer));

        // The units are powers of 1024: 1610612736 / 1073741824 = 1.5, and the sign is kept.
        // Values under 1024 stay in bytes.
        Assert.Equal("-1.5 GB", GrowthDeltaCalculator.FormatBytesHuman(-1610612736));
        Assert.Equal("3 MB", GrowthDeltaCalculator.FormatBytesHuman(3 * 1048576));
        Assert.Equal("512 B", GrowthDeltaCalculator.FormatBytesHuman(512));
    }
}
