namespace WelvaTo.Core.History;

/// <summary>
/// Pure core of the "remove interrupted imaging run" function: determines which history
/// entries have no vDisk left. The store probe is injected, so the orphan logic is
/// testable without the UI.
/// </summary>
public static class HistoryOrphanCleanup
{
    /// <summary>
    /// Returns the entries whose vDisk is gone, i.e.
    /// <c>probe(entry) == VDiskPresence.Absent</c>.
    ///
    /// The probe's result is taken at face value; this function only classifies.
    /// Keeping the policy behind this parameter is what lets a test exercise it with a fake probe.
    /// </summary>
    public static List<ImagingHistoryEntry> SelectOrphaned(
        IEnumerable<ImagingHistoryEntry> entries,
        Func<ImagingHistoryEntry, VDiskPresence> probe)
    {
        // Null arguments throw at once, not on later enumeration, because ToList below forces the
        // whole sequence here.
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(probe);

        // Present and any other probe result keep the entry, so an uncertain probe never marks a
        // run as orphaned.
        return entries.Where(e => probe(e) is VDiskPresence.Absent).ToList();
    }
}
