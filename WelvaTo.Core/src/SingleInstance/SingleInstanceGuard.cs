using System.Text.Json;
using Serilog;

namespace WelvaTo.Core.SingleInstance;

/// <summary>
/// Information ueber die aktuell laufende Instanz, wird zusaetzlich als JSON auf Platte
/// geschrieben - so kann eine zweite Instanz (oder eine Statusanzeige) auch dann noch
/// sagen, wer gerade laeuft, wenn sie selbst den Mutex nicht bekommt.
/// </summary>
public sealed class InstanceHolderInfo
{
    public string UserName { get; init; } = "";
    public string SessionName { get; init; } = "";
    public string MachineName { get; init; } = "";
    public DateTime StartedUtc { get; init; }
    public int ProcessId { get; init; }
}

/// <summary>
/// Instanzsperre ueber einen benannten Mutex plus Holder-Info-Datei
/// (C:\ProgramData\MelnoNia\instance.lock).
///
/// Zwei Ebenen:
/// 1. Innerhalb desselben Prozesses verhindert eine statische Namensliste, dass
///    derselbe Mutex-Name ein zweites Mal erworben wird.
/// 2. Ueber Prozessgrenzen hinweg sperrt der Mutex; die Holder-Info (JSON) kann
///    von einer zweiten Instanz ausgelesen werden.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private const string DefaultMutexName = @"Global\MelnoNia_SingleInstance";

    /// <summary>Liste aller Mutex-Namen, die in diesem Prozess bereits per TryAcquire gehalten werden.</summary>
    private static readonly HashSet<string> _heldNames = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _heldLock = new();

    private readonly string _mutexName;
    private readonly string _lockFile;
    private Mutex? _mutex;
    private bool _owned;

    /// <summary>Absoluter Standardpfad der Holder-Info-Datei: C:\ProgramData\MelnoNia\instance.lock</summary>
    private static string DefaultLockFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "MelnoNia", "instance.lock");

    public SingleInstanceGuard(string? mutexName = null, string? lockFile = null)
    {
        _mutexName = mutexName ?? DefaultMutexName;
        _lockFile = lockFile ?? DefaultLockFilePath;
    }

    public AcquireResult TryAcquire()
    {
        // 1) Innerhalb desselben Prozesses bereits gehalten: sofort als laufend melden.
        lock (_heldLock)
        {
            // A second guard in the same process with the same name would otherwise succeed,
            // because the mutex is re-entrant for its owning thread.
            if (_heldNames.Contains(_mutexName)) return AcquireResult.AlreadyRunning;
        }

        // createdNew is not used; ownership depends only on the WaitOne result.
        _mutex = new Mutex(initiallyOwned: false, _mutexName, out var createdNew);

        try
        {
            // A zero timeout makes this a non-blocking check, so a second instance returns at
            // once.
            if (_mutex.WaitOne(timeout: TimeSpan.Zero))
            {
                lock (_heldLock) _heldNames.Add(_mutexName);
                _owned = true;
                WriteHolderInfo();
                return AcquireResult.Acquired;
            }
            return AcquireResult.AlreadyRunning;
        }
        catch (AbandonedMutexException)
        {
            lock (_heldLock) _heldNames.Add(_mutexName);
            _owned = true;
            WriteHolderInfo();
            return AcquireResult.AcquiredFromAbandoned;
        }
    }

    /// <summary>
    /// Informationen des aktuell haltenden Prozesses, falls die Holder-Info-Datei
    /// existiert und parsebar ist (JSON mit Benutzer, PID, Sitzung, Zeitpunkt). Null bei
    /// fehlender Datei UND bei kaputter Nutzlast - wer das Ergebnis nutzt, soll nie eine
    /// Ausnahme bekommen.
    /// </summary>
    public InstanceHolderInfo? ReadHolderInfo()
    {
        try
        {
            if (!File.Exists(_lockFile)) return null;
            return TryParseHolderInfo(File.ReadAllText(_lockFile));
        }
        catch { return null; }
    }

    public void Release()
    {
        // Only the owner removes the name and lock file, so a guard that got AlreadyRunning leaves
        // the running instance's info in place.
        if (_owned)
        {
            lock (_heldLock) _heldNames.Remove(_mutexName);
            DeleteLockFile();
            // ReleaseMutex throws if called from a thread other than the one that acquired it; the
            // mutex is still disposed below.
            try { _mutex?.ReleaseMutex(); } catch { /* Nicht im eigenen Thread gezogen */ }
            _owned = false;
        }
        try { _mutex?.Dispose(); } catch { }
        _mutex = null;
    }

    public void Dispose() => Release();

    public static string SerializeHolderInfo(InstanceHolderInfo info) =>
        JsonSerializer.Serialize(info);

    /// <summary>Parsebare Holder-Info oder null (bleibt wie ReadHolderInfo exception-sicher).</summary>
    public static InstanceHolderInfo? TryParseHolderInfo(string json)
    {
        try
        {
            var info = JsonSerializer.Deserialize<InstanceHolderInfo>(json);
            // Info without a UserName is treated as unparsable, so callers get null rather than an
            // empty holder.
            if (info == null || string.IsNullOrEmpty(info.UserName)) return null;
            return info;
        }
        catch { return null; }
    }

    private void WriteHolderInfo()
    {
        try
        {
            var info = new InstanceHolderInfo
            {
                UserName = Environment.UserDomainName + "\\" + Environment.UserName,
                SessionName = Environment.GetEnvironmentVariable("SESSIONNAME") ?? "Console",
                MachineName = Environment.MachineName,
                StartedUtc = DateTime.UtcNow,
                ProcessId = Environment.ProcessId
            };
            var dir = Path.GetDirectoryName(_lockFile) ?? "";
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_lockFile, SerializeHolderInfo(info));
        }
        catch
        {
            // Soll die App nicht am Info-Schreiben scheitern lassen.
        }
    }

    private void DeleteLockFile()
    {
        try
        {
            if (File.Exists(_lockFile)) File.Delete(_lockFile);
        }
        catch
        {
            // Laesst die Datei zurueck, sie wird beim naechsten Start ueberschrieben.
        }
    }
}
