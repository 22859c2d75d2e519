using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace WelvaTo.Core.EVBENOR;

/// <summary>
/// Lauf-Cache für die Farm-Abfragen einer Bereitstellung: Serverliste und Store-Pfade.
///
/// <para>Der Cache ist an eine Instanz gebunden, nicht klassenweit: er hält die Antworten
/// nur für die Lebenszeit eines Laufs. Leere Ergebnisse werden nicht gecacht.</para>
///
/// <para>Zugriffe werden über ein Semaphor serialisiert.</para>
/// </summary>
public sealed class EvbenorFarmCache
{
    private readonly Func<Task<List<string>>> _loadServers;
    private readonly Func<string, Task<string>> _loadStorePath;

    private List<string>? _servers;
    private readonly Dictionary<string, string> _storePaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _gate = new(1, 1);

    private int _loads;
    private int _hits;

    public EvbenorFarmCache(Func<Task<List<string>>> loadServers, Func<string, Task<string>> loadStorePath)
    {
        _loadServers = loadServers;
        _loadStorePath = loadStorePath;
    }

    /// <summary>Zählwerte für die Status-Leiste.</summary>
    public string Stats => $"loads={Volatile.Read(ref _loads)} hits={Volatile.Read(ref _hits)}";

    public async Task<List<string>> GetFarmServersAsync()
    {
        // The gate is held across the load, so concurrent callers wait and then hit the cache
        // instead of loading again.
        await _gate.WaitAsync();
        try
        {
            if (_servers != null)
            {
                CountHit();
                // Returns a copy, so callers cannot change the cached list.
                return new List<string>(_servers);
            }
            // A null from the loader is treated as an empty list. Loader exceptions pass to the
            // caller after the gate is released.
            var r = await _loadServers() ?? new List<string>();
            // An empty list is not cached, so the next call loads again.
            if (r.Count > 0) _servers = new List<string>(r);
            CountLoad($"server list ({r.Count} server)");
            return r;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Liefert den Store-Pfad des Ziels, leer bei Ladefehler.</summary>
    public async Task<string> GetStorePathAsync(string storeName)
    {
        if (string.IsNullOrWhiteSpace(storeName)) return "";
        await _gate.WaitAsync();
        try
        {
            if (_storePaths.TryGetValue(storeName, out var hit))
            {
                CountHit();
                return hit;
            }
            var r = await _loadStorePath(storeName) ?? "";
            // Blank paths from a failed load are not cached, so the next call retries.
            if (!string.IsNullOrWhiteSpace(r)) _storePaths[storeName] = r;
            CountLoad($"store path '{storeName}'");
            return r;
        }
        finally { _gate.Release(); }
    }

    private void CountHit()
    {
        Interlocked.Increment(ref _hits);
    }

    private void CountLoad(string what)
    {
        Interlocked.Increment(ref _loads);
        Log.Debug("Farm run cache: {What} loaded via snapin", what);
    }
}
