using WelvaTo.Core.Storage;

namespace WelvaTo.Core.EVBENOR;

public enum SyncWait
{
    /// <summary>
    /// None means nothing is blocking; the other members name what the sync is waiting on.
    /// </summary>
    None,
    ImagingWrite,
    RouteBusy,
    VolumeBusy,
}

public enum SyncFileSet
{
    All,
    Vhdx,
    Pvp,
}

/// <summary>Fortschritt eines Sync-Legs: Prozent der Daten oder, mit <see cref="Wait"/> ungleich None, der Wartegrund.</summary>
public sealed class SyncCopyProgress
{
    public SyncWait Wait { get; init; } = SyncWait.None;
    public string Source { get; init; } = "";
    public string Target { get; init; } = "";
    public int Percent { get; init; }
}
