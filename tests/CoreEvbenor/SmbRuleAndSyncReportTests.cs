/*
 * Tests the helpers for the SMB firewall rule and the sync report text. RemoteAddressFilter turns
 * a set of addresses into a sorted IPv4 list and then into a PowerShell array literal, which
 * SmbFirewallHelper puts into its rule script. The Parse methods read the marker lines that the
 * scripts print. EvbenorSyncReport builds its German summary from the synced, skipped and failed
 * servers and the cancel flag.
 */
using WelvaTo.Core.EVBENOR;
using Xunit;

namespace MelnoNia.Tests.CoreEvbenor;

/// <summary>The SMB firewall rule scripts and their answers, the rule's address list, and the sync report text.</summary>
public class SmbRuleAndSyncReportTests
{
    [Fact]
    public void RemoteAddressesKeepOnlyUsableIpv4AndBecomeAPowerShellArray()
    {
        var ips = RemoteAddressFilter.Filter(new HashSet<string>
        {
            "10.0.0.2", "10.0.0.1", " 10.0.0.1", "127.0.0.1", "169.254.10.1", "0.0.0.0", "224.0.0.251",
            "255.255.255.255", "fe80::1", "::1", "not-an-ip",
        });
        Assert.Equal(new[] { "10.0.0.1", "10.0.0.2" }, ips);
        Assert.Equal("@('10.0.0.1','10.0.0.2')", RemoteAddressFilter.BuildPowerShellArray(ips));
        // A set holding only IPv6 addresses leaves nothing.
        Assert.Empty(RemoteAddressFilter.Filter(new HashSet<string> { "fe80::1", "::1" }));
    }

    [Fact]
    public void FirewallRuleScriptsAndAnswers()
    {
        var body = SmbFirewallHelper.BuildScriptBody("@('10.0.0.1')");
        Assert.Contains("$ips = @('10.0.0.1')", body);
        Assert.Contains("-LocalPort 445 -RemoteAddress $ips", body);
        Assert.Contains("'MelnoNia-SMB-In'", SmbFirewallHelper.BuildRemoveScript());

        // The arguments are the run's success flag, stdout and stderr. CREATED means the rule was
        // created, and FWRULE:ERR: carries its message. A failed run returns stderr trimmed, and
        // output with no marker means nothing was created.
        Assert.True(SmbFirewallHelper.ParseResult(true, "FWRULE:CREATED\r\n", "").Created);
        Assert.Equal((false, "Access denied"), SmbFirewallHelper.ParseResult(true, "FWRULE:ERR:Access denied\r\n", ""));
        Assert.Equal((false, "WinRM cannot complete"), SmbFirewallHelper.ParseResult(false, "", " WinRM cannot complete\r\n"));
        Assert.False(SmbFirewallHelper.ParseResult(true, "", "").Created);

        Assert.True(SmbFirewallHelper.ParseCheckResult("SMB445:OPEN\r\n"));
        Assert.False(SmbFirewallHelper.ParseCheckResult("SMB445:CLOSED"));
        Assert.True(SmbFirewallHelper.ParseOwnRuleResult("OWNRULE:YES"));
        Assert.False(SmbFirewallHelper.ParseOwnRuleResult("OWNRULE:NO"));
    }

    [Fact]
    public async Task PermanentRuleWithoutAddressesIsNotPushed()
    {
        // An empty address list fails with a non-empty reason.
        var (ok, detail) = await EvbenorService.ApplyPermanentSmbRuleAsync("mt01.corp.local", "u", "p", new List<string>());
        Assert.False(ok);
        Assert.NotEqual("", detail);
    }

    [Fact]
    public void SyncReportSummaryNamesEveryOutcome()
    {
        var empty = new EvbenorSyncReport { SourceServer = "EVB01" };
        Assert.False(empty.HasFailures);
        // A report with no target servers says so in its summary.
        Assert.Equal("Quelle EVB01: keine weiteren Server", empty.Summary);

        var r = new EvbenorSyncReport { SourceServer = "EVB01" };
        r.SyncedServers.Add("EVB02");
        r.SkippedServers.Add("EVB03");
        r.FailedServers["evb04"] = "SMB (445) blockiert";
        Assert.True(r.HasFailures);
        // The sections run OK, then shared store, then errors with the reason in parentheses. Any
        // failure makes HasFailures true.
        Assert.Equal("Quelle EVB01: OK: EVB02; gemeinsamer Store: EVB03; Fehler: evb04 (SMB (445) blockiert)", r.Summary);
        // The failure map ignores case in its keys.
        Assert.True(r.FailedServers.ContainsKey("EVB04"));

        var cancelled = new EvbenorSyncReport { Cancelled = true };
        // A cancelled run counts as a failure, and its summary becomes just "abgebrochen".
        Assert.True(cancelled.HasFailures);
        Assert.Equal("abgebrochen", cancelled.Summary);
    }
}
