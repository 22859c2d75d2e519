/*
 * Helpers for routing imaging jobs to EVBENOR hosts: refreshing a job's used-byte estimate,
 * running a job under its own cancellation source, and screening candidate hosts by name, remote
 * reachability and current tracked load.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using WelvaTo.Core.Imaging;
using WelvaTo.Core.EVBENOR;

namespace WelvaTo.App.Views.Pages;

public sealed partial class ImagingPage : Page
{
    private async Task<long> RefreshEstimatedUsedBytesAsync(ImagingJobRow j, CancellationToken batchToken)
    {
        // Stores the queried value on the row and returns that same value, so callers get the
        // fresh estimate without reading the row again.
        return j.EstimatedUsedBytes = await QueryMtUsedBytesAsync(j, batchToken);
    }

    private Task RunJobWithOwnTokenAsync(ImagingJobRow j, CancellationTokenSource jcts)
    {
        return RunImagingJobAsync(j, jcts.Token);
    }

    private static bool IsOtherEvbenorHost(string s, string host)
    {
        // Blank names never count as another host, and case is ignored, so "HostA" matches
        // "hosta".
        return !string.IsNullOrWhiteSpace(s) && !s.Equals(host, StringComparison.OrdinalIgnoreCase);
    }

    private async Task<bool> IsRemoteEvbenorUsableAsync(
        string r, string storeName, string user, string pwd,
        EvbenorFarmCache placeFarmCache, ImagingJobRow job)
    {
        var status = await _evbenor.CheckSingleSyncTargetAsync(storeName, r, user, pwd, placeFarmCache);
        // Usable requires WinRM reachable, non-negative free bytes, and either SMB open or a
        // nonzero firewall rule setting.
        var usable = status.WinRmReachable && status.FreeBytes >= 0L &&
                     (status.SmbOpen || _settings.SmbFirewallRule != 0);
        if (!usable)
        {
            Log("[" + job.TargetFqdn + "] Remote " + r + " not reachable - trying next EVBENOR");
        }
        return usable;
    }

    private bool IsEvbenorHostIdle(string r)
    {
        return _loadTracker.CountFor(r) == 0;
    }

    private int LoadForCandidate((string, int, bool) x)
    {
        // Ranks a candidate by the tracker count for its first item.
        return _loadTracker.CountFor(x.Item1);
    }
}
