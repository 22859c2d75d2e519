namespace WelvaTo.Core.Imaging;

/// <summary>
/// Minimale Ansicht auf einen Target-Job, wie ihn ImagingRouter sieht:
/// nur sortQueue-Index + Sync-Marker, ohne Target-Objekt-Referenzen — reine
/// Routing-Mathematik soll isoliert testbar sein.
/// WeightBytes: VHD-Groesse in Bytes; 0 = unbekannt.
/// </summary>
public sealed record RoutingJob(int Index, bool IsSync, long WeightBytes = 0);

/// <summary>
/// Eine Routing-Entscheidung aus ImagingRouter.PickOne: liefert KEINE
/// Target-Objekt-Referenz, sondern (TargetServer, IsHost, SlotOnTarget).
/// </summary>
public sealed record RoutingPick(string TargetServer, bool IsHost, int SlotOnTarget);

/// <summary>
/// Eine Zuweisung aus einer Startliste: ein Job-Index aus der SortQueue
/// (= RoutingJob.Index) mit der Routing-Entscheidung, auf welchem Ziel und
/// Slot er laufen soll.
/// </summary>
public sealed record RoutingAssignment(int JobIndex, string TargetServer, bool IsHost, int SlotOnTarget);
