namespace MelnoNia.Imager.Vss;

/// <summary>
/// Describes a single VSS shadow copy created for one or more source volumes.
/// </summary>
/// <param name="OriginalVolume">Source volume path (e.g. <c>"C:\"</c>).</param>
/// <param name="ShadowId">VSS shadow ID returned by <c>StartSnapshotSetAsync</c>.</param>
/// <param name="ShadowDeviceObject">
/// Filesystem path of the shadow copy device
/// (e.g. <c>\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy3\</c>).
/// Use this string as the file-open prefix for shadow-copy reads.
/// </param>
/// <param name="SnapshotSetId">VSS snapshot set ID.</param>
/// <param name="CreationTime">UTC time the snapshot set was created.</param>
public sealed record ShadowVolume(
    string OriginalVolume,
    Guid ShadowId,
    string ShadowDeviceObject,
    Guid SnapshotSetId,
    DateTime CreationTime);
