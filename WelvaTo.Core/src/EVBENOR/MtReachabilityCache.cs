using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace WelvaTo.Core.EVBENOR;

/// <summary>
/// Globaler Cache für MT-Server-Reachability, je FQDN.
/// <see cref="RunBulkPreFlightAsync"/> prüft alle Server parallel und legt die Ergebnisse im Cache ab.
/// </summary>
public static class MtReachabilityCache
{
    private static readonly object _lock = new();
    /// <summary>
    /// Keys ignore case, so "SRV.corp" and "srv.CORP" share one entry.
    /// </summary>
    private static readonly Dictionary<string, ReachabilityResult> _cache = new(StringComparer.OrdinalIgnoreCase);
    private static DateTime _lastBulkCheck = DateTime.MinValue;

    /// <summary>Liefert gecachtes Ergebnis (kann null sein wenn nichts im Cache).</summary>
    public static ReachabilityResult? Get(string fqdn)
    {
        lock (_lock)
        {
            return _cache.TryGetValue(fqdn, out var r) ? r : null;
        }
    }

    public static void Set(string fqdn, ReachabilityResult result)
    {
        lock (_lock)
        {
            _cache[fqdn] = result;
            Log.Debug("MtReachabilityCache: {Fqdn} = {Result} ({Method})", fqdn, result.IsReachable ? "reachable" : "unreachable", result.Method);
        }
    }

    /// <summary>Löscht einen einzelnen Eintrag (z.B. vor manuellem Re-Check).</summary>
    public static void Remove(string fqdn)
    {
        lock (_lock) { _cache.Remove(fqdn); }
    }

    /// <summary>Komplett-Cache leeren (z.B. bei Refresh-Klick).</summary>
    public static void InvalidateAll()
    {
        lock (_lock)
        {
            _cache.Clear();
            // Zeitstempel des letzten Bulk-Checks mit zurücksetzen.
            _lastBulkCheck = DateTime.MinValue;
            Log.Debug("MtReachabilityCache: full invalidate");
        }
    }

    /// <summary>Liefert Zeitstempel des letzten vollständigen Bulk-Checks oder <see cref="DateTime.MinValue"/>.</summary>
    public static DateTime GetLastBulkCheck()
    {
        lock (_lock) { return _lastBulkCheck; }
    }

    /// <summary>
    /// Parallele Pre-Flight-Welle für eine Server-Liste. Jedes Ergebnis landet im Cache und wird
    /// via <paramref name="onItemDone"/> gemeldet. Fehler eines Servers werden als
    /// "nicht erreichbar" eingetragen.
    /// </summary>
    public static async Task RunBulkPreFlightAsync(
        IEnumerable<string> fqdns,
        Action<string, ReachabilityResult>? onItemDone = null,
        CancellationToken ct = default)
    {
        var checker = new ReachabilityChecker();
        // Parallel für alle FQDNs; Exceptions je Server werden abgefangen,
        // damit der Rest des Preflights durchläuft.
        await Task.WhenAll(fqdns.Select(async fqdn =>
        {
            try
            {
                var r = await checker.CheckAsync(fqdn, ct);
                // Each result is written as soon as it arrives, so readers can see a partial wave
                // before it ends.
                Set(fqdn, r);
                onItemDone?.Invoke(fqdn, r);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The empty method string marks a result that came from an exception, not from a
                // check.
                var r = new ReachabilityResult(false, "", $"Pre-Flight Fehler: {ex.Message}");
                Set(fqdn, r);
                onItemDone?.Invoke(fqdn, r);
            }
        }));
        // Written only after all servers finish, so a non-MinValue stamp means a full wave
        // completed. A server that repeats in the input is checked twice, and the last result
        // written wins.
        lock (_lock) { _lastBulkCheck = DateTime.UtcNow; }
        Log.Debug("MtReachabilityCache: bulk pre-flight complete");
    }
}
