namespace WelvaTo.Core.History;

/// <summary>
/// Presence state of a vDisk on the share.
/// </summary>
public enum VDiskPresence
{
    /// <summary>
    /// Unknown is kept apart from Absent, so a failed check is never read as a missing vDisk.
    /// </summary>
    Present,
    Absent,
    Unknown
}
