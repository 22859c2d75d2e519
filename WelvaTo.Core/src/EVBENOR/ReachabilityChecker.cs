using System.Net.NetworkInformation;
using Serilog;
using WelvaTo.Core.Storage;

namespace WelvaTo.Core.EVBENOR;

/// <summary>Ergebnis einer Erreichbarkeitspruefung. Method ist "ICMP" oder "TCP"; leer, wenn die Pruefung selbst scheiterte.</summary>
public record ReachabilityResult(bool IsReachable, string Method, string Detail);

/// <summary>
/// Erreichbarkeit eines Master-Targets: per Ping oder per TCP-Probe, je nach
/// <see cref="AppSettings.UseIcmp"/>, sowie Einzelports und SMB-/WinRM-Bereitschaft.
/// </summary>
public class ReachabilityChecker
{
    private const int TimeoutMs = 5000;
    internal const int SmbPort = 445;
    private const int WinRmPort = 5985;

    private readonly Lazy<bool> _useIcmp = new(() => SettingsManager.Load().UseIcmp);

    /// <summary>Ping when UseIcmp is set, otherwise the TCP probe of the server reachability check.</summary>
    public async Task<ReachabilityResult> CheckAsync(string host, CancellationToken ct)
    {
        if (!_useIcmp.Value)
        {
            var ok = await EvbenorServerReachabilityChecker.IsReachableAsync(host, ct);
            return new ReachabilityResult(ok, "TCP", ok ? "" : $"{host}: keine Antwort per TCP");
        }
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(host, TimeSpan.FromMilliseconds(TimeoutMs), cancellationToken: ct);
            var ok = reply.Status == IPStatus.Success;
            return new ReachabilityResult(ok, "ICMP", ok ? "" : $"{host}: {reply.Status}");
        }
        catch (PingException ex)
        {
            Log.Debug("Reachability {Host}: ping failed ({Msg})", host, ex.InnerException?.Message ?? ex.Message);
            return new ReachabilityResult(false, "ICMP", $"{host}: {ex.InnerException?.Message ?? ex.Message}");
        }
    }

    /// <summary>True when a TCP connection to the port opens within the timeout.</summary>
    public async Task<bool> CheckPortAsync(string host, int port, CancellationToken ct)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeoutMs);
        return await EvbenorServerReachabilityChecker.TryPortAsync(host, port, timeoutCts.Token);
    }

    /// <summary>
    /// Readiness of a target for the install: Online (the FQDN answers), Ready (SMB 445 and WinRM
    /// 5985 open on the IPv4 address) and Responding (the target answers at all, by name or on
    /// WinRM, even with SMB closed).
    /// </summary>
    public async Task<(bool Online, bool Ready, bool Responding)> CheckReadinessAsync(string fqdn, string ipv4, CancellationToken ct)
    {
        var online = CheckAsync(fqdn, ct);
        var smb = CheckPortAsync(ipv4, SmbPort, ct);
        var winRm = CheckPortAsync(ipv4, WinRmPort, ct);
        await Task.WhenAll(online, smb, winRm);
        bool isOnline = online.Result.IsReachable;
        return (isOnline, smb.Result && winRm.Result, isOnline || winRm.Result);
    }
}
