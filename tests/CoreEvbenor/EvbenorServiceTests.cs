/*
 * Tests EvbenorService and its helper types without a real farm. The parsers turn snap-in or
 * remote script output, either marker lines such as SITE:, HASH: or DISKINFO: or JSON sections,
 * into models. Other tests cover the script builders, the capacity arithmetic, and sync planning
 * driven by an EvbenorFarmCache built from delegates. BundleOutput assembles the text a bundled
 * snap-in run would print, and the bundle test passes it through EvbenorConnectionBundle.Parse and
 * then ToConnectionInfo. The no-farm test expects each farm query to answer with an "unknown"
 * value instead of throwing, which holds only on a machine without the snap-in or a farm.
 */
using WelvaTo.Core;
using WelvaTo.Core.EVBENOR;
using Xunit;

namespace MelnoNia.Tests.CoreEvbenor;

/// <summary>The farm-side jobs of EvbenorService: snap-in output read back into the models, and the service without a farm.</summary>
public class EvbenorServiceTests
{
    /// <summary>
    /// Joins an OK line and the four section markers, each followed by its JSON, with CRLF. The
    /// trailing empty item ends the text with a line break. Sites is a single object rather than an
    /// array, and the second disk has no Enabled field, so both shapes are exercised.
    /// </summary>
    private static string BundleOutput(string servers) => string.Join("\r\n",
        "OK",
        EvbenorConnectionBundle.SectionSites,
        "{\"SiteId\":\"6f1c2b4e-0000-4000-8000-000000000001\",\"SiteName\":\"Site1\",\"Description\":null}",
        EvbenorConnectionBundle.SectionServers,
        servers,
        EvbenorConnectionBundle.SectionStores,
        "[{\"StoreId\":\"6f1c2b4e-0000-4000-8000-000000000002\",\"StoreName\":\"Store1\",\"Path\":\"D:\\\\Store\",\"UncPath\":\"\\\\\\\\evb01\\\\store\",\"SiteName\":\"Site1\"}]",
        EvbenorConnectionBundle.SectionDisks,
        "[{\"DiskLocatorName\":\"win11\",\"StoreName\":\"Store1\",\"SiteName\":\"Site1\",\"Enabled\":false},{\"DiskLocatorName\":\"win10\",\"StoreName\":\"Store1\"}]",
        "");

    [Fact]
    public void BundleOutputBecomesSitesServersStoresAndDisksWithServerIps()
    {
        // Server objects as EvbenorServerTransformScript.Pipeline emits them: addresses under "Ip".
        var servers = "[{\"ServerId\":\"6f1c2b4e-0000-4000-8000-000000000003\",\"ServerName\":\"EVB01\",\"SiteName\":\"Site1\",\"Description\":\"\",\"Ip\":[\"10.0.0.11\",\"10.0.1.11\"],\"ManagementIp\":\"\"}," +
                      "{\"ServerName\":\"EVB02\",\"Ip\":[{\"IPAddressToString\":\"10.0.0.12\"}],\"ManagementIp\":\"\"}]";
        // The site's null Description comes out as "" and the disk without Enabled comes out
        // enabled. Server addresses are read both as plain strings and as objects carrying
        // IPAddressToString.
        var info = EvbenorService.ToConnectionInfo(EvbenorConnectionBundle.Parse(BundleOutput(servers)));

        Assert.True(info.IsConnected);
        Assert.Equal("Site1", Assert.Single(info.Sites).SiteName);
        Assert.Equal("", info.Sites[0].Description);
        Assert.Equal(new[] { "10.0.0.11", "10.0.1.11" }, info.Servers[0].Ips);
        Assert.Equal(new[] { "10.0.0.12" }, info.Servers[1].Ips);
        Assert.Equal(Guid.Parse("6f1c2b4e-0000-4000-8000-000000000003"), info.Servers[0].ServerId);
        var store = Assert.Single(info.Stores);
        // The store Path is a local drive path, which makes IsLocalVolume true.
        Assert.Equal((@"D:\Store", @"\\evb01\store", true), (store.Path, store.UncPath, store.IsLocalVolume));
        Assert.Equal((false, true), (info.Disks[0].Enabled, info.Disks[1].Enabled));
        // The counts in the summary follow the parsed lists: one site, two servers, one store and
        // two disks.
        Assert.Equal("1 Site(s), 2 Server, 1 Store(s), 2 vDisk(s)", info.Summary);

        // A single server is unwrapped by PowerShell into an object, not a one-item array.
        var one = EvbenorService.ToConnectionInfo(EvbenorConnectionBundle.Parse(BundleOutput("{\"ServerName\":\"EVB03\",\"Ip\":[\"10.0.0.13\"]}")));
        Assert.Equal("10.0.0.13", Assert.Single(Assert.Single(one.Servers).Ips));
    }

    [Fact]
    public async Task ServiceReportsItselfUnavailableWithoutPowerShellOrFarm()
    {
        // This test assumes the machine has no snap-in and no farm, so the service marks itself
        // unavailable and in dev mode.
        var s = new EvbenorService();
        var r = await s.LoadConnectionInfoBundledAsync();

        Assert.False(r.Success);
        Assert.False(string.IsNullOrEmpty(r.ErrorMessage));
        Assert.True(r.Value!.IsEvbenorUnavailable);
        Assert.False(r.Value.IsConnected);
        Assert.Equal("EVBENOR nicht erreichbar", r.Value.Summary);
        Assert.True(s.IsEvbenorUnavailable);
        Assert.True(s.IsDevMode);
        Assert.Equal(WelvaTo.Core.Help.HelpTopic.EvbenorUnavailable, s.GetTroubleshootingTopic("mt01.corp.local"));

        // Farm queries without a farm give "unknown" answers, not exceptions.
        Assert.Equal(-1, await s.GetStreamLoadAsync(Environment.MachineName, "", ""));
        Assert.Empty(await s.GetActiveDeviceCountsAsync());
        Assert.False(s.IsConnected("mt01.corp.local"));
        Assert.Null(await s.GetReplicationGoodAsync("win11", "Store1", "Site1"));
        var import = await s.ImportDiskAsync(Path.Combine(Path.GetTempPath(), "win11.vhdx"), "Store1", "Site1", 9, true, 4096, true);
        Assert.False(import.Success);
        Assert.False(string.IsNullOrEmpty(import.ErrorMessage));
    }

    [Fact]
    public void ImportBundleScriptAndMarkers()
    {
        // The disk name O'Brien tests quoting, because inside a single-quoted PowerShell string an
        // apostrophe must be doubled.
        var script = EvbenorImportBundle.BuildScript(EvbenorService.SnapinLoad, "", "O'Brien", "Site1", "Store1",
            true, true, 4096, 9, "");
        Assert.StartsWith(EvbenorService.SnapinLoad, script);
        Assert.Contains("-DiskLocatorName 'O''Brien'", script);
        // PowerShell also reads a typographic apostrophe as a quote.
        Assert.Contains("-DiskLocatorName 'O’’Brien'", EvbenorImportBundle.BuildScript("", "", "O’Brien", "", "", false, false, 0, 0, ""));
        // The script asks for VHDX and carries 4096 as the write cache size and 9 as its type,
        // from the arguments above.
        Assert.Contains(" -VHDX", script);
        Assert.Contains("-WriteCacheSize 4096 -WriteCacheType 9", script);

        // Each marker line sets one field. SITE gives the resolved site, LOCATOR the locator id,
        // WC_ERR the write cache error and LB_OK the flag. With IMPORT_OK and no IMPORT_ERR, the
        // import error stays null.
        var r = EvbenorImportBundle.Parse("SITE:Site1\r\nIMPORT_OK\r\nLOCATOR:abc-1\r\nWC_ERR:denied\r\nLB_OK\r\n");
        Assert.Null(r.ImportError);
        Assert.Equal(("abc-1", "denied", true, "Site1"), (r.DiskLocatorId, r.WriteCacheError, r.LbOk, r.ResolvedSite));
        Assert.True(EvbenorImportBundle.Parse("STORE_NOT_FOUND\n").StoreNotFound);
        // When there are two IMPORT_ERR lines, the first one is kept.
        Assert.Equal("already exists", EvbenorImportBundle.Parse("IMPORT_ERR:already exists\nIMPORT_ERR:outer\n").ImportError);
    }

    [Fact]
    public void SnapinAndRemoteAnswersAreRead()
    {
        // The STREAMOPS line is found among other lines. A value that is not a whole number, such
        // as ERR or 2.5, gives -1.
        Assert.Equal(217, EvbenorLoadProbe.ParseStreamOps("noise\r\nSTREAMOPS:217\r\n"));
        Assert.Equal(-1, EvbenorLoadProbe.ParseStreamOps("STREAMOPS:ERR"));
        Assert.Equal(-1, EvbenorLoadProbe.ParseStreamOps("STREAMOPS:2.5"));

        // Server names are compared without case and by short name, so SERVER:evb01.corp.local
        // matches EVB01. A missing name gives false, and a SERVERSTORE:ERR line gives null
        // whatever servers were listed.
        Assert.True(EvbenorService.ParseServerStore("SERVER:evb01.corp.local\nSERVER:EVB02\nSERVERSTORE:OK\n", "EVB01"));
        Assert.False(EvbenorService.ParseServerStore("SERVER:EVB02\nSERVERSTORE:OK\n", "EVB01"));
        Assert.Null(EvbenorService.ParseServerStore("SERVER:EVB01\nSERVERSTORE:ERR:no snapin\n", "EVB01"));

        // Each DEVICE line splits at the pipe into device and server, and an empty server part is
        // kept as "".
        var devices = EvbenorService.ParseActiveDevices("DEVICE:MT01|evb01.corp.local\r\nDEVICE:MT02|\r\n");
        Assert.Equal(new[] { ("MT01", "evb01.corp.local"), ("MT02", "") }, devices);

        // OK maps to true, PENDING to false and an ERR answer to null.
        Assert.Equal((true, false, (bool?)null), (EvbenorService.ParseReplication("REP:OK")!.Value,
            EvbenorService.ParseReplication("REP:PENDING")!.Value, EvbenorService.ParseReplication("REP:ERR:x")));
        // Without a FREE line the result is -1.
        Assert.Equal(123456789L, EvbenorService.ParseFreeBytes("FREE:123456789\nWINRM:OK"));
        Assert.Equal(-1L, EvbenorService.ParseFreeBytes("WINRM:OK"));
        // Only the first pipe separates the id from the name, so a farm name that contains a pipe
        // stays whole.
        Assert.Equal(("a-guid", "Farm|One"), EvbenorService.ParseFarm("FARM:a-guid|Farm|One")!.Value);
        Assert.True(EvbenorService.ParseDefenderActive("DEFENDER:ACTIVE"));
        Assert.False(EvbenorService.ParseDefenderActive("DEFENDER:ERR:not installed"));

        // Hash values come back upper-cased and ERR is kept as it is. The lookup by an upper-case
        // file name shows that the keys ignore case.
        var hashes = EvbenorService.ParseHashes("HASH:win11.vhdx|abcdef\r\nHASH:win11.pvp|ERR\r\n");
        Assert.Equal(("ABCDEF", "ERR"), (hashes["WIN11.VHDX"], hashes["win11.pvp"]));
    }

    [Fact]
    public void StoreCapacityAndMasterTargetDiskUsage()
    {
        const long Gb = 1024L * 1024 * 1024;
        // 10 GB used needs 13.5 GB of VHDX space.
        var (ok, avail, needed, neededBytes) = EvbenorService.EvaluateStoreCapacity(10 * Gb, 13 * Gb);
        Assert.False(ok);
        Assert.Equal((13.0, 13.5, (long)(13.5 * Gb)), (avail, needed, neededBytes));
        Assert.True(EvbenorService.EvaluateStoreCapacity(10 * Gb, 14 * Gb).Ok);

        // DISKINFO carries size and then free space, so used is 100 - 40 = 60. The warning line
        // before it is ignored.
        Assert.Equal(60L, EvbenorService.ParseMtDiskUsedBytes("WARNING: x\r\nDISKINFO:100:40\r\n"));
        // Non-numeric fields, free space larger than size, and empty output all give 0.
        Assert.Equal(0L, EvbenorService.ParseMtDiskUsedBytes("DISKINFO:abc:1"));
        Assert.Equal(0L, EvbenorService.ParseMtDiskUsedBytes("DISKINFO:40:100"));
        Assert.Equal(0L, EvbenorService.ParseMtDiskUsedBytes(""));
    }

    [Fact]
    public async Task SyncOnSharedStoreSkipsEveryOtherServerAndHonoursExclusions()
    {
        // The farm lists this machine, EVB02 and EVB03, and every store path is the same UNC
        // share.
        var farm = new EvbenorFarmCache(
            () => Task.FromResult(new List<string> { Environment.MachineName, "EVB02.corp.local", "EVB03" }),
            _ => Task.FromResult(@"\\nas\vdisks"));
        // With a UNC store path, the other server is listed as skipped rather than synced. EVB03
        // matches the exclusion "evb03" despite the case difference and does not appear even among
        // the skipped.
        var r = await new EvbenorService().SyncDiskToAllServersAsync("win11", "Store1", "Site1", Environment.MachineName,
            "", "", SmbFirewallRuleMode.Disabled, new Progress<SyncCopyProgress>(), 10, SyncFileSet.Vhdx,
            excludeServers: new[] { "evb03" }, farm);

        Assert.True(r.Success);
        Assert.Equal(new[] { "EVB02.corp.local" }, r.Value!.SkippedServers);
        Assert.False(r.Value.HasFailures);

        // Without a store path there is nothing to sync from.
        var none = new EvbenorFarmCache(() => Task.FromResult(new List<string> { "EVB02" }), _ => Task.FromResult(""));
        var failed = await new EvbenorService().SyncDiskToAllServersAsync("win11", "Store1", "Site1", Environment.MachineName,
            "", "", SmbFirewallRuleMode.Disabled, new Progress<SyncCopyProgress>(), 10, SyncFileSet.Vhdx, null, none);
        Assert.False(failed.Success);
        Assert.Null(failed.Value);
    }

    [Fact]
    public async Task SyncTargetCheckLeavesOutLocalHostAndReportsTargetWithoutWinRm()
    {
        var farm = new EvbenorFarmCache(
            () => Task.FromResult(new List<string> { Environment.MachineName, "127.0.0.1" }),
            _ => Task.FromResult(@"D:\Store"));
        var s = new EvbenorService();
        var t = Assert.Single(await s.CheckSyncTargetsAsync("Store1", Environment.MachineName, "", "", farm));
        Assert.Equal("127.0.0.1", t.Target);
        // Loopback gives no WinRM answer in this setup, so free space stays -1 and the detail
        // carries the reason.
        Assert.False(t.WinRmReachable);
        Assert.Equal(-1, t.FreeBytes);
        Assert.NotEqual("", t.Detail);
        // An unreachable target aborts the pre-flight check when the SMB rule mode is Permanent.
        Assert.True(t.ShouldAbortPreFlight(SmbFirewallRuleMode.Permanent));

        // The single-target readiness check reports the same detail as the batch check.
        var (ready, detail) = await s.CheckRemoteEvbenorReadyAsync("127.0.0.1", "", "", "Store1", CancellationToken.None, farm);
        Assert.False(ready);
        Assert.Equal(t.Detail, detail);
    }
}
