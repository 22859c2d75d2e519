using System;
using System.Diagnostics;
using System.Text.Json;
using Serilog;

namespace WelvaTo.Core.EVBENOR;

/// <summary>
/// Globaler EVBENOR-Datencache (Sites, Stores, Disk-Locator, Server) innerhalb eines Prozesses.
/// Geladen wird über das gebündelte PowerShell-Skript, ein PowerShell-Start je Cache-Miss.
///
/// Bewusst grobe Invalidierung: jede Invalidate-Methode leert den gesamten Cache.
///
/// THREAD-SAFETY: lock + Double-Check — parallele Anfragen lösen nur einen Ladevorgang aus.
/// </summary>
public static class EvbenorDataCache
{
    private static readonly object _lock = new();
    private static readonly object _loadLock = new();
    private static DateTime _cachedAt = DateTime.MinValue;
    private static EvbenorConnectionInfo? _cached;

    /// <summary>Cache-Treffer oder Neuladung in ein PowerShell-Start je Cache-Miss.</summary>
    public static EvbenorConnectionInfo Get(bool forceRefresh = false)
    {
        // The setting is read on every call. With caching off, each call reloads under _loadLock.
        var useCache = SettingsManager.Load().CacheEnabled && !forceRefresh;
        if (useCache)
        {
            lock (_lock)
            {
                if (_cached != null)
                {
                    Log.Debug("EvbenorDataCache: hit (age: {Age:F0}s)", (DateTime.UtcNow - _cachedAt).TotalSeconds);
                    return _cached;
                }
            }
        }
        // _loadLock serializes loads while _lock only guards the fields, so hits are not blocked
        // during a slow load.
        lock (_loadLock)
        {
            if (useCache)
            {
                // Second check: a caller that waited on _loadLock takes the result the first
                // loader stored.
                lock (_lock)
                    if (_cached != null) return _cached;
            }
            var fresh = LoadFresh();
            // A forced refresh also stores its result, so later cached reads see the fresh data.
            lock (_lock) { _cached = fresh; _cachedAt = DateTime.UtcNow; }
            return fresh;
        }
    }

    /// <summary>Leert den gesamten Cache.</summary>
    public static void InvalidateAll()
    {
        lock (_lock)
        {
            _cached = null;
            _cachedAt = DateTime.MinValue;
            Log.Debug("EvbenorDataCache: full invalidate");
        }
    }

    /// <summary>
    /// Clears all data, not only disks. The same holds for the other Invalidate* methods.
    /// </summary>
    public static void InvalidateDisks()
    {
        Log.Debug("EvbenorDataCache: InvalidateDisks");
        InvalidateAll();
    }

    public static void InvalidateStores()
    {
        Log.Debug("EvbenorDataCache: InvalidateStores");
        InvalidateAll();
    }

    public static void InvalidateServers()
    {
        Log.Debug("EvbenorDataCache: InvalidateServers");
        InvalidateAll();
    }

    /// <summary>Für die Diagnose: ist etwas im Cache, und seit wann.</summary>
    public static (bool hit, DateTime at) GetCacheStatus() { lock (_lock) return (_cached != null, _cachedAt); }

    private static EvbenorConnectionInfo LoadFresh()
    {
        Log.Debug("EvbenorDataCache: loading fresh via snapin (bundled)");
        var s = new EvbenorService();
        // Blocks on the async load, so callers should not run this on a thread with a
        // synchronization context that the load needs. A null Value is still cached as a
        // disconnected info, so it stays until an invalidate.
        return s.LoadConnectionInfoBundledAsync().GetAwaiter().GetResult().Value
            ?? new EvbenorConnectionInfo { IsDevMode = s.IsDevMode, IsEvbenorUnavailable = s.IsEvbenorUnavailable, IsConnected = false };
    }
}
