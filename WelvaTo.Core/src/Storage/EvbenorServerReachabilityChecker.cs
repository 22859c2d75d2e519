/*
 * Probes whether servers accept TCP connections. IsReachableAsync tries a connect on every port in
 * CheckPorts under one linked 5-second token, and CheckAllAsync runs that for many FQDNs and zips
 * the answers into a case-insensitive lookup.
 */
using Serilog;
using System.Net.Sockets;

namespace WelvaTo.Core.Storage;

public static class EvbenorServerReachabilityChecker
{
    // All ports are probed in parallel within one shared timeout.
    private static readonly int[] CheckPorts = [135, 445, 54321];
    private const int TimeoutMs = 5000;

    /// <summary>Returns true if the server responds on any of the configured ports.</summary>
    public static async Task<bool> IsReachableAsync(string fqdn, CancellationToken ct = default)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Because of the link, either the caller's cancellation or the timeout stops every pending
        // connect, and TryPortAsync turns that into false rather than an exception.
        timeoutCts.CancelAfter(TimeoutMs);

        try
        {
            var tasks = CheckPorts.Select(port => TryPortAsync(fqdn, port, timeoutCts.Token));
            // WhenAll waits for the slowest port, so a host answering on 135 still waits up to the
            // full timeout if 54321 hangs.
            var results = await Task.WhenAll(tasks);
            var reachable = results.Any(r => r);
            if (!reachable)
                Log.Debug("Reachability {Fqdn}: not reachable (all ports: {Ports})", fqdn, string.Join(",", CheckPorts));
            return reachable;
        }
        catch (Exception ex)
        {
            Log.Debug("Reachability {Fqdn}: not reachable ({Msg})", fqdn, ex.Message);
            return false;
        }
    }

    internal static async Task<bool> TryPortAsync(string fqdn, int port, CancellationToken ct)
    {
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(fqdn, port, ct);
            Log.Debug("Reachability {Fqdn}: reachable via port {Port}", fqdn, port);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Queries all FQDNs in parallel, returns FQDN → bool lookup.</summary>
    public static async Task<IReadOnlyDictionary<string, bool>> CheckAllAsync(
        IEnumerable<string> fqdns, CancellationToken ct = default)
    {
        var fqdnList = fqdns.ToList();
        var results  = await Task.WhenAll(fqdnList.Select(f => IsReachableAsync(f, ct)));

        // Zip pairs names with results by position, which holds because WhenAll keeps input order.
        // A name repeated, even in different case, makes ToDictionary throw.
        return fqdnList.Zip(results)
                       .ToDictionary(x => x.First, x => x.Second,
                                     StringComparer.OrdinalIgnoreCase);
    }
}
