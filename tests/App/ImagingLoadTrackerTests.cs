/*
 * Tests how ImagingLoadTracker spreads imaging jobs over servers and keeps count of the machines
 * bound to each. AssignBatch places a batch and gives each job a server and a per-server slot;
 * later batches see the weight and machines the earlier ones left. AssignFixedTarget and Release
 * add and remove machines for one server, and WouldCreateDuplicateStore reports a server busy
 * while it has any.
 */
using WelvaTo.App.Services;
using WelvaTo.Core.Imaging;
using Xunit;

namespace MelnoNia.Tests.App;

public class ImagingLoadTrackerTests
{
    [Fact]
    public void Batches_spread_by_weight_and_count_machines_already_running()
    {
        var tracker = new ImagingLoadTracker();
        var servers = new[] { "EVB01", "EVB02", "HOST" };

        var first = tracker.AssignBatch(servers, "HOST", new[]
        {
            new RoutingJob(0, IsSync: false, WeightBytes: 5),
            new RoutingJob(1, IsSync: true, WeightBytes: 30),
            new RoutingJob(2, IsSync: true, WeightBytes: 20),
            new RoutingJob(3, IsSync: true, WeightBytes: 10),
        });

        // Trace: the non-sync job (5) lands on HOST; then sync 30 goes to EVB01 (0 load), 20 to
        // EVB02 (0) and 10 to HOST (5, lightest), giving EVB01 30, EVB02 20, HOST 15.
        Assert.Equal(new[] { "HOST", "EVB01", "EVB02", "HOST" }, first.Select(a => a.TargetServer));
        // Slots count per server, so HOST's second machine gets slot 1 while EVB01 and EVB02 each
        // start at 0.
        Assert.Equal(new[] { 0, 0, 0, 1 }, first.Select(a => a.SlotOnTarget));
        // Server names compare case-insensitively: "host" finds HOST's two machines.
        Assert.Equal(2, tracker.CountFor("host"));

        // The second batch sees the first one's weight (EVB01 30, EVB02 20, HOST 15) and queues
        // behind the two machines already bound to HOST.
        var second = tracker.AssignBatch(servers, "HOST", new[] { new RoutingJob(0, IsSync: true, WeightBytes: 1) });
        Assert.Equal("HOST", second[0].TargetServer);
        // HOST, lightest at 15, gets the job, and with two machines already bound its slot is 2.
        Assert.Equal(2, second[0].SlotOnTarget);
        Assert.Equal(3, tracker.CountFor("HOST"));
    }

    [Fact]
    public void A_server_is_busy_for_a_store_until_its_last_machine_is_released()
    {
        var tracker = new ImagingLoadTracker();
        // A tracker with no machines reports no duplicate.
        Assert.False(tracker.WouldCreateDuplicateStore("Store1", "EVB01", "EVB01"));

        Assert.Equal(0, tracker.AssignFixedTarget("EVB01", 100));
        // "evb01" counts as the same server, so the second fixed target gets slot 1.
        Assert.Equal(1, tracker.AssignFixedTarget("evb01", 100));
        Assert.True(tracker.WouldCreateDuplicateStore("Store1", "EVB01", "EVB01"));
        Assert.False(tracker.WouldCreateDuplicateStore("Store1", "EVB02", "EVB02"));

        tracker.Release("EVB01", 100);
        Assert.True(tracker.WouldCreateDuplicateStore("Store1", "EVB01", "EVB01"));
        tracker.Release("EVB01", 100);
        // The third release finds no machine left; the count below still reads 0.
        tracker.Release("EVB01", 100);

        Assert.Equal(0, tracker.CountFor("EVB01"));
        Assert.False(tracker.WouldCreateDuplicateStore("Store1", "EVB01", "EVB01"));
        // Slots start again at 0 once the server is idle.
        Assert.Equal(0, tracker.AssignFixedTarget("EVB01", 100));
    }
}
