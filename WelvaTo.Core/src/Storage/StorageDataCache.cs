namespace WelvaTo.Core.Storage;

/// <summary>
/// Singleton cache for EVBENOR store capacity data.
/// Thread-safe for concurrent read and write access.
/// </summary>
public static class StorageDataCache
{
    private static readonly object _lock = new();
    /// <summary>
    /// A null list means no data, either never updated or invalidated.
    /// </summary>
    private static IReadOnlyList<EvbenorServerCapacity>? _capacity;
    private static string? _worstCaseFqdn;
    private static DateTime _updatedAt = DateTime.MinValue;

    /// <summary>
    /// All three fields change under one lock so Get never returns a list paired with another
    /// update's worst case or time.
    /// </summary>
    public static void Update(IReadOnlyList<EvbenorServerCapacity> capacity, string? worstCaseFqdn)
    {
        lock (_lock)
        {
            _capacity     = capacity;
            _worstCaseFqdn = worstCaseFqdn;
            _updatedAt    = DateTime.UtcNow;
        }
    }

    /// <summary>Clears the cache so consumers no longer see stale data.</summary>
    public static void Invalidate()
    {
        lock (_lock)
        {
            _capacity      = null;
            _worstCaseFqdn = null;
            // MinValue together with a null capacity marks the cache as empty.
            _updatedAt     = DateTime.MinValue;
        }
    }

    public static (IReadOnlyList<EvbenorServerCapacity>? Capacity, string? WorstCase, DateTime UpdatedAt) Get()
    {
        lock (_lock) { return (_capacity, _worstCaseFqdn, _updatedAt); }
    }

    public static bool HasData
    {
        get { lock (_lock) { return _capacity is not null; } }
    }
}
