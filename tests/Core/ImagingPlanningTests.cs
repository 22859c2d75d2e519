/*
 * Tests the planning helpers that place imaging jobs and guard store space. ImagingRouter keeps
 * non-sync jobs on the host and spreads sync jobs by weight over the candidate servers.
 * VolumeBatchBudget shares one byte budget per volume across overlapping batches. The volume-key
 * and VHDX-size helpers turn store paths and sizes into the keys and estimates those budgets use.
 */
using WelvaTo.Core.EVBENOR;
using WelvaTo.Core.Imaging;
using Xunit;

namespace MelnoNia.Tests.Core;

public class ImagingPlanningTests
{
    [Fact]
    public void RouterKeepsFixedJobsOnHostAndBalancesSyncJobsByWeight()
    {
        // The third value of each RoutingJob is its weight. Jobs 0, 2 and 3 are sync jobs, and job
        // 1 is not.
        var jobs = new[]
        {
            new RoutingJob(0, IsSync: true, 10), new RoutingJob(1, IsSync: false, 50),
            new RoutingJob(2, IsSync: true, 30), new RoutingJob(3, IsSync: true, 10),
        };
        // The server list holds a duplicate, a host name in other case and a blank. All the same,
        // every sync job lands on s1 and its slots run from 0 to 2.
        var r = ImagingRouter.Route(new[] { "s1", "HOST", "s1", "" }, "host", jobs);

        // Results come back in job-index order, not in placement order.
        Assert.Equal(new[] { 0, 1, 2, 3 }, r.Select(a => a.JobIndex));
        // The non-sync job stays on the host, in its first slot.
        Assert.Equal(("host", true, 0), (r[1].TargetServer, r[1].IsHost, r[1].SlotOnTarget));
        // Heaviest sync job first onto the empty s1, then the lighter ones fill s1 up to the host's 50.
        Assert.Equal(("s1", 0), (r[2].TargetServer, r[2].SlotOnTarget));
        Assert.Equal(("s1", 1), (r[0].TargetServer, r[0].SlotOnTarget));
        Assert.Equal(("s1", 2), (r[3].TargetServer, r[3].SlotOnTarget));

        // With s1 preloaded with a load of 2, the single sync job goes to the host instead.
        var withLoad = ImagingRouter.Route(new[] { "s1" }, "host", new[] { new RoutingJob(0, true) },
            initialLoads: new Dictionary<string, int> { ["s1"] = 2 });
        Assert.Equal(("host", 0), (withLoad[0].TargetServer, withLoad[0].SlotOnTarget));

        var pick = ImagingRouter.PickOne(new[] { "s1", "s2" }, "host",
            new Dictionary<string, int> { ["s1"] = 1 }, isSync: true, new Dictionary<string, long> { ["s2"] = 5 });
        Assert.Equal(new RoutingPick("host", true, 0), pick);
        // A non-sync pick goes to the host even when no loads are passed.
        Assert.Equal("host", ImagingRouter.PickOne(new[] { "s1" }, "host", null, isSync: false).TargetServer);
        // A blank host with no jobs yields an empty plan, while a whitespace host with jobs
        // throws.
        Assert.Empty(ImagingRouter.Route(new[] { "s1" }, "", Array.Empty<RoutingJob>()));
        Assert.Throws<ArgumentException>(() => ImagingRouter.Route(new[] { "s1" }, " ", jobs));
    }

    [Fact]
    public void VolumeBudgetIsSharedPoisonedOnOverrunAndFreedWithLastBatch()
    {
        var budget = new VolumeBatchBudget();
        budget.BeginBatch("\\\\nas\\store", 100);
        // Volume keys ignore case, so this call joins the first budget, and its 999 is not
        // applied. The budget stays at 100.
        budget.BeginBatch("\\\\NAS\\store", 999);   // shares the first budget

        var ok = budget.TryConsume("\\\\nas\\store", 60);
        // Consuming 60 bytes from 100 leaves 40.
        Assert.Equal(new ConsumeResult(true, 40, 0, 0, 0), ok);

        var over = budget.TryConsume("\\\\nas\\store", 50);
        Assert.False(over.Success);
        // The failed request reports the 50 bytes needed, the 60 already consumed and the 40 still
        // free. It also marks the volume as poisoned.
        Assert.Equal((50L, 60L, 40L), (over.NeededBytes, over.ConsumedBytes, over.FreeBudget));
        Assert.True(budget.IsPoisoned("\\\\nas\\store"));
        Assert.False(budget.TryConsume("\\\\nas\\store", 1).Success);   // poisoned stays failed

        // Each BeginBatch needs its own EndBatch. After the first one the budget still holds 40,
        // and only after the second is the volume untracked (-1).
        budget.EndBatch("\\\\nas\\store");
        Assert.Equal(40, budget.GetRemaining("\\\\nas\\store"));
        budget.EndBatch("\\\\nas\\store");
        Assert.Equal(-1, budget.GetRemaining("\\\\nas\\store"));
        // Untracked volumes and empty keys both get the shared NoTracking instance.
        Assert.Same(ConsumeResult.NoTracking, budget.TryConsume("\\\\nas\\store", 1));
        Assert.Same(ConsumeResult.NoTracking, budget.TryConsume("", 1));
    }

    [Fact]
    public void StoreLedgerResolvesVolumeKeysAndEstimatesVhdx()
    {
        // A UNC path is preferred over the drive path and cut to its lower-cased server and share.
        Assert.Equal("\\\\srv\\f$", StoreReservationLedger.ResolveVolumeKey(new EvbenorStore { Path = "F:\\Store", UncPath = "\\\\SRV\\F$\\Store" }));
        // A UNC path without a share falls back to the lower-cased drive letter.
        Assert.Equal("d:", StoreReservationLedger.ResolveVolumeKey(new EvbenorStore { Path = "D:\\vdisks", UncPath = "\\\\srv" }));
        Assert.Equal("\\\\nas\\share", VolumeBatchBudget.ResolveVolumeKey(new EvbenorStore { Path = "\\\\NAS\\Share\\sub" }));
        Assert.Equal("\\\\nas", StoreReservationLedger.ResolveVolumeKey(new EvbenorStore { Path = "\\\\NAS" }));
        // A relative path has no volume and gives an empty key.
        Assert.Equal("", StoreReservationLedger.ResolveVolumeKey(new EvbenorStore { Path = "relative" }));
        // Normalizing trims blanks and the trailing backslash and lower-cases the path.
        Assert.Equal("\\\\srv\\store", StoreReservationLedger.NormalizeStorePath(" \\\\SRV\\Store\\ "));
        // The VHDX estimate is 1.35 times the input (10,000 gives 13,500), and both classes agree
        // on it.
        Assert.Equal(13_500, StoreReservationLedger.EstimateVhdxSize(10_000));
        Assert.Equal(13_500, VolumeBatchBudget.EstimateVhdxSize(10_000));
    }
}
