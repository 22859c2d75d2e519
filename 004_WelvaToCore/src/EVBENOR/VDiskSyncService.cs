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
