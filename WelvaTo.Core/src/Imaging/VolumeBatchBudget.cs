using WelvaTo.Core.EVBENOR;

namespace WelvaTo.Core.Imaging;

/// <summary>
/// In-Memory-Ledger des Kapazitaetsbudgets pro Volume-Key: alle Ziele eines
/// Batch-Durchlaufs auf demselben Volume arbeiten gegen dasselbe Frei-Budget.
/// RefCounted: parallele Ziele auf demselben Volume-Key teilen ein Budget;
/// BeginBatch je Aufruf, EndBatch je mitgezaehltem Eintrag.
/// Ist das Budget einmal ueberschritten, bleibt es Poisoned, bis der letzte
/// Eintrag freigegeben ist.
/// </summary>
public sealed class VolumeBatchBudget
{
    /// <summary>Prozessweite Singleton-Instanz.</summary>
    public static readonly VolumeBatchBudget Instance = new();

    /// <summary>
    /// Keys compare case-insensitively, matching the lower-case keys from ResolveVolumeKey.
    /// </summary>
    private readonly Dictionary<string, BudgetEntry> _budgets = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    /// <summary>Statische Naeherung delegiert an <see cref="StoreReservationLedger.EstimateVhdxSize"/>.</summary>
    public static long EstimateVhdxSize(long usedBytes)
        => StoreReservationLedger.EstimateVhdxSize(usedBytes);

    /// <summary>Delegiert an <see cref="StoreReservationLedger.ResolveVolumeKey"/>.</summary>
    public static string ResolveVolumeKey(EvbenorStore store)
        => StoreReservationLedger.ResolveVolumeKey(store);

    /// <summary>Start eines Batch-Durchlaufs fuer einen Volume-Key. Existiert
    /// fuer den Key bereits ein Budget, wird nur dessen RefCount erhoeht
    /// (das bestehende Budget inklusive Poisoned-Status bleibt); sonst wird es
    /// mit freeRealBytes neu angelegt.
    /// </summary>
    public void BeginBatch(string volumeKey, long freeRealBytes)
    {
        // An empty key is never tracked; TryConsume then reports NoTracking.
        if (string.IsNullOrEmpty(volumeKey)) return;
        lock (_lock)
        {
            if (_budgets.TryGetValue(volumeKey, out var existing))
            {
                // A later freeRealBytes is ignored, so all parallel runs on one volume share the
                // first measured budget.
                _budgets[volumeKey] = existing with { RefCount = existing.RefCount + 1 };
                return;
            }
            _budgets[volumeKey] = new BudgetEntry(freeRealBytes, freeRealBytes, false);
        }
    }

    /// <summary>
    /// Vorabzug des geschaetzten VHDX-Platzes. neededBytes ist bereits die
    /// EstimateVhdxSize-Naeherung.
    /// Poisoned oder zu wenig Rest → Budget wird Poisoned, ConsumeResult(
    /// Success=false, RemainingBudget=0, NeededBytes=neededBytes, ConsumedBytes=bisher
    /// verbrauchtes Budget, FreeBudget=Rest) — kein Teilabzug.
    /// Erfolg → RemainingBudget traegt den verbleibenden Rest nach dem Abzug.
    /// Ohne Budget fuer den Key → NoTracking.
    /// </summary>
    public ConsumeResult TryConsume(string volumeKey, long neededBytes)
    {
        if (string.IsNullOrEmpty(volumeKey)) return ConsumeResult.NoTracking;
        lock (_lock)
        {
            if (!_budgets.TryGetValue(volumeKey, out var current)) return ConsumeResult.NoTracking;
            // Once poisoned, every later request fails even if it would fit, until the last
            // reference ends.
            if (current.Poisoned || current.Remaining < neededBytes)
            {
                _budgets[volumeKey] = current with { Poisoned = true };
                // Example: start 100 GB, remaining 30 GB, gives 70 GB already consumed.
                var consumedBytes = (current.StartBudget - current.Remaining);
                return new ConsumeResult(
                    Success: false,
                    RemainingBudget: 0,
                    NeededBytes: neededBytes,
                    ConsumedBytes: consumedBytes,
                    FreeBudget: current.Remaining);
            }
            var next = current with { Remaining = current.Remaining - neededBytes };
            _budgets[volumeKey] = next;
            // On success RemainingBudget holds the remaining budget, not the amount taken.
            return new ConsumeResult(Success: true, RemainingBudget: next.Remaining, NeededBytes: 0, ConsumedBytes: 0, FreeBudget: 0);
        }
    }

    /// <summary>
    /// Releases one batch-run reference; the budget is removed when the last
    /// reference is released.
    /// </summary>
    public void EndBatch(string volumeKey)
    {
        if (string.IsNullOrEmpty(volumeKey)) return;
        lock (_lock)
        {
            if (!_budgets.TryGetValue(volumeKey, out var current)) return;
            // A RefCount of 1 or lower removes the entry, so a new BeginBatch starts with a fresh,
            // unpoisoned budget.
            if (current.RefCount <= 1)
            {
                _budgets.Remove(volumeKey);
                return;
            }
            // Each EndBatch must pair with one BeginBatch; an extra call ends the budget early for
            // other runs.
            _budgets[volumeKey] = current with { RefCount = current.RefCount - 1 };
        }
    }

    /// <summary>Remaining auslesen ohne Mutieren; -1 wenn kein Budget existiert.</summary>
    public long GetRemaining(string volumeKey)
    {
        lock (_lock)
        {
            return _budgets.TryGetValue(volumeKey, out var entry) ? entry?.Remaining ?? -1 : -1;
        }
    }

    /// <summary>Ist das Budget fuer den Key Poisoned?</summary>
    public bool IsPoisoned(string volumeKey)
    {
        lock (_lock)
        {
            return _budgets.TryGetValue(volumeKey, out var entry) ? entry?.Poisoned ?? false : false;
        }
    }

    /// <summary>
    /// Immutable record; every change writes a new copy back into the dictionary under the lock.
    /// </summary>
    private record BudgetEntry(long StartBudget, long Remaining, bool Poisoned, int RefCount = 1);
}
