using System.Collections.Concurrent;
using System.Diagnostics;
using Serilog;

namespace WelvaTo.Core.EVBENOR;

/// <summary>
/// Koordiniert die Volume-Disk-Mirror-Robocopy-Laeufe so, dass niemals mehr als
/// {MaxStreamsPerVolume} Streams gegen dasselbe Volume laufen.
///
/// Drei Gates:
/// - Routen-Mutex: hoechstens EIN Leg je Server-Paar (Hin- und Rueckrichtung teilen
///   sich den Mutex).
/// - Volume-Stream-Gate: hoechstens {MaxStreamsPerVolume} Streams je Volume gleichzeitig.
/// - Imaging-Writer-Gate: laufende Imaging-Schreibzugriffe zaehlen wie ein Stream; ist ein
///   Volume dadurch voll, wartet der Sync.
/// Wartet der Sync auf eines dieser Gates, pulst er regelmaessig ueber den Heartbeat.
/// </summary>
public sealed class SyncLegScheduler
{
    /// <summary>
    /// Anzahl aktuell laufender Imaging-Writer je Server. Sie zaehlen im Volume-Stream-Gate
    /// wie Sync-Streams - reicht die Summe an die Obergrenze, pausiert der Sync.
    /// </summary>
    public Func<string, int>? ImagingWriterCount { get; set; }

    /// <summary>Poll-Intervall waehrend des Wartens (Default 15s).</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Wartebudget im Volume-Stream-Gate (Default 45 min): wird es ueberschritten, ohne dass
    /// eine Stream-Reservierung glueckt, proceedet der Sync mit Warnung.
    /// </summary>
    public TimeSpan BudgetCap { get; set; } = TimeSpan.FromMinutes(45);

    /// <summary>Maximale gleichzeitige Streams je Volume (Default 2).</summary>
    public int MaxStreamsPerVolume { get; init; } = 2;

    /// <summary>
    /// Keyed by the order-independent RouteKey, so A→B and B→A share one SemaphoreSlim(1,1);
    /// entries are never removed, so one semaphore per pair ever seen stays alive.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _routes = new(StringComparer.Ordinal);
    private readonly object _streamLock = new();
    /// <summary>
    /// Keyed by ShortName (upper-cased first host label), so "evbenor01.corp" and "EVBENOR01" count against
    /// the same volume.
    /// </summary>
    private readonly Dictionary<string, int> _legStreams = new(StringComparer.OrdinalIgnoreCase);

    public static SyncLegScheduler Instance { get; } = new();

    /// <summary>
    /// Uses only the first DNS label, upper-cased: "evbenor01.corp.local" becomes "EVBENOR01". Null becomes
    /// an empty name.
    /// </summary>
    internal static string ShortName(string server)
        => (server ?? "").Split('.')[0].ToUpperInvariant();

    /// <summary>Paar-Schluessel, reihenfolgeunabhaengig (A→B teilt den Mutex mit B→A).</summary>
    internal static string RouteKey(string sourceServer, string targetServer)
    {
        var a = ShortName(sourceServer);
        var b = ShortName(targetServer);
        // Sorts the two names ordinally so the key is the same in both directions: (EVBENOR02, EVBENOR01)
        // and (EVBENOR01, EVBENOR02) both give "EVBENOR01<>EVBENOR02".
        return string.CompareOrdinal(a, b) <= 0 ? $"{a}<>{b}" : $"{b}<>{a}";
    }

    private bool TryReserveStreams(string src, string tgt,
        out int srcStreams, out int tgtStreams, out bool imagingBlocks)
    {
        // Laufende Imaging-Schreibzugriffe zaehlen wie ein Stream. Reicht die Summe an die
        // Obergrenze, ist das Volume fuer Syncs belegt - der Sync pausiert.
        var srcWriters = ImagingWriterCount?.Invoke(src) ?? 0;
        // The writer callbacks run outside _streamLock, so the counts may already have changed by
        // the time the check runs; the next poll picks up the new value.
        var tgtWriters = ImagingWriterCount?.Invoke(tgt) ?? 0;

        lock (_streamLock)
        {
            srcStreams = _legStreams.GetValueOrDefault(src) + srcWriters;
            tgtStreams = _legStreams.GetValueOrDefault(tgt) + tgtWriters;
            // With the default limit of 2 and one imaging writer plus one sync leg on a volume,
            // the count is 2 and the volume is full.
            var srcFull = srcStreams >= MaxStreamsPerVolume;
            var tgtFull = tgtStreams >= MaxStreamsPerVolume;
            // Reports imaging as the cause only when a full volume actually has writers; it
            // selects the heartbeat reason and does not affect the result.
            imagingBlocks = (srcFull && srcWriters > 0) || (tgtFull && tgtWriters > 0);
            if (srcFull || tgtFull) return false;
            // Both volumes are reserved together under the lock, or neither is, so a leg never
            // holds only one side.
            _legStreams[src] = _legStreams.GetValueOrDefault(src) + 1;
            _legStreams[tgt] = _legStreams.GetValueOrDefault(tgt) + 1;
            return true;
        }
    }

    private void ReleaseStreams(string src, string tgt)
    {
        lock (_streamLock)
        {
            // Math.Max: dekrementieren ohne je negativ zu werden.
            _legStreams[src] = Math.Max(0, _legStreams.GetValueOrDefault(src) - 1);
            _legStreams[tgt] = Math.Max(0, _legStreams.GetValueOrDefault(tgt) - 1);
        }
    }

    /// <summary>
    /// Reserviert den Sync-Leg-Slot (Routen-Mutex plus Streams auf beiden Volumes). Wartet,
    /// solange die Route belegt ist oder die Volumes voll sind; waehrenddessen wird der
    /// Heartbeat regelmaessig mit dem Wartegrund aufgerufen.
    ///
    /// Der Routen-Mutex wartet unbegrenzt auf den Vorgaenger; nur das Volume-Stream-Gate
    /// unterliegt dem Wartebudget.
    /// </summary>
    public async Task<IDisposable> AcquireHeavyLegAsync(
        string sourceServer, string targetServer, Action<SyncWait>? heartbeat, CancellationToken ct)
    {
        var src = ShortName(sourceServer);
        var tgt = ShortName(targetServer);
        var route = RouteKey(sourceServer, targetServer);
        var sw = Stopwatch.StartNew();

        // 1) Routen-Mutex (unkonditional auf den Vorgaenger warten).
        var sem = _routes.GetOrAdd(route, _ => new SemaphoreSlim(1, 1));
        // Started once outside the loop so that polling does not queue up extra waiters on the
        // semaphore.
        var waitTask = sem.WaitAsync(ct);
        try
        {
            var routePolls = 0;
            while (true)
            {
                // Races the mutex wait against one poll interval so the heartbeat keeps firing
                // while another leg holds the route.
                if (await Task.WhenAny(waitTask, Task.Delay(PollInterval, ct)) == waitTask)
                {
                    await waitTask; // propagiert ggf. OperationCanceled (vor Gate-Start)
                    break;
                }
                // Task.Delay with ct can end in cancellation, and this check also catches a token
                // cancelled between polls.
                ct.ThrowIfCancellationRequested();
                // Heartbeat on the first poll and then every fourth: with 15 s polls that is about
                // once a minute.
                if ((routePolls++ % 4) == 0) heartbeat?.Invoke(SyncWait.RouteBusy);
            }
        }
        catch
        {
            // Cancel: spaeter doch noch erhaltenen Mutex im Hintergrund wieder freigeben.
            waitTask.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) sem.Release(); },
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            // On any failure the mutex may still be granted to waitTask later; the continuation
            // gives it back so the route is not left held forever.
            throw;
        }

        // 2) Volume-Stream-Gate mit Wartebudget: dauerhafte Gate-Blockade darf den Leg
        // nicht ewig aufhalten.
        var budgetSw = Stopwatch.StartNew();
        // From here on the route mutex is held, so every exit from this block must either release
        // it or hand it to the Releaser.
        try
        {
            var gatePolls = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                if (TryReserveStreams(src, tgt, out var srcStreams, out var tgtStreams, out var imagingBlocks))
                    break;
                // The budget covers only this gate; route waiting is measured by sw and is not
                // counted against BudgetCap.
                if (budgetSw.Elapsed >= BudgetCap)
                {
                    Log.Warning("Sync leg {Route}: volume budget cap reached after {Min:F0} min (src={Src} tgt={Tgt} streams) - proceeding",
                        route, budgetSw.Elapsed.TotalMinutes, srcStreams, tgtStreams);
                    // Once the budget runs out the leg proceeds anyway and takes its streams, so
                    // counts can go above MaxStreamsPerVolume until it is released.
                    ReserveStreamsUnconditionally(src, tgt);
                    break;
                }
                if ((gatePolls++ % 4) == 0)
                    heartbeat?.Invoke(imagingBlocks ? SyncWait.ImagingWrite : SyncWait.VolumeBusy);
                await Task.Delay(PollInterval, ct);
            }
        }
        catch
        {
            // Cancel im Gate-Wait: den bereits gehaltenen Routen-Mutex freigeben.
            sem.Release();
            // The catch block only releases the route mutex; no streams are held here, because
            // both reservation paths come directly before break.
            throw;
        }

        Log.Debug("Sync leg {Route}: slot acquired after {Sec:F0}s (route wait included)", route, sw.Elapsed.TotalSeconds);
        // Ownership of the route mutex and both stream counts passes to the returned handle;
        // disposing it undoes both.
        return new Releaser(this, sem, src, tgt);
    }

    /// <summary>
    /// Reserviert die Streams ohne Pruefung der Obergrenze (nach Ablauf des Wartebudgets).
    /// </summary>
    private void ReserveStreamsUnconditionally(string src, string tgt)
    {
        lock (_streamLock)
        {
            _legStreams[src] = _legStreams.GetValueOrDefault(src) + 1;
            _legStreams[tgt] = _legStreams.GetValueOrDefault(tgt) + 1;
        }
    }

    private sealed class Releaser : IDisposable
    {
        private SyncLegScheduler? _owner;
        private readonly SemaphoreSlim _sem;
        private readonly string _src;
        private readonly string _tgt;

        public Releaser(SyncLegScheduler owner, SemaphoreSlim sem, string src, string tgt)
        {
            _owner = owner;
            _sem = sem;
            _src = src;
            _tgt = tgt;
        }

        public void Dispose()
        {
            // Interlocked.Exchange makes Dispose idempotent and thread-safe: only the first call
            // releases, so a second Dispose cannot over-release the semaphore.
            var o = Interlocked.Exchange(ref _owner, null);
            if (o == null) return;
            // Streams are released before the route mutex, so the next leg on this pair sees the
            // freed streams.
            o.ReleaseStreams(_src, _tgt);
            _sem.Release();
        }
    }
}
