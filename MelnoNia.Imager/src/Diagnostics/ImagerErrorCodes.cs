/*
 * Holds string error codes that are passed as the ErrorCode of a failed ImagerResult, grouped by
 * value prefix into preflight, VSS, disk, VHDX, block-copy, bootability, network and CLI failures.
 */
namespace MelnoNia.Imager.Diagnostics;

/// <summary>Stabile Fehlercodes des Imagers.</summary>
public static class ImagerErrorCodes
{
    public const string NotElevated = "PREFLIGHT_NOT_ELEVATED";
    public const string VssServiceNotRunning = "PREFLIGHT_VSS_NOT_RUNNING";
    public const string SourceDiskNotFound = "PREFLIGHT_SOURCE_DISK_NOT_FOUND";
    public const string WorkspaceNotWritable = "PREFLIGHT_WORKSPACE_NOT_WRITABLE";
    public const string InsufficientDiskSpace = "PREFLIGHT_INSUFFICIENT_SPACE";
    public const string UnsupportedFileSystem = "PREFLIGHT_UNSUPPORTED_FS";
    public const string PendingReboot = "PREFLIGHT_PENDING_REBOOT";
    public const string VssInitFailed = "VSS_INIT_FAILED";
    public const string VssSnapshotFailed = "VSS_SNAPSHOT_FAILED";
    public const string VssAddVolumeFailed = "VSS_ADD_VOLUME_FAILED";
    public const string VssWriterFailed = "VSS_WRITER_FAILED";
    public const string VssCleanupFailed = "VSS_CLEANUP_FAILED";
    /// <summary>
    /// The value uses the DISK_ prefix even though the constant names a partition layout.
    /// </summary>
    public const string PartitionLayoutFailed = "DISK_LAYOUT_FAILED";
    /// <summary>
    /// Shares the DISK_ prefix with the layout code, so a prefix alone does not identify which step
    /// failed.
    /// </summary>
    public const string BitmapReadFailed = "DISK_BITMAP_FAILED";
    public const string VhdxCreateFailed = "VHDX_CREATE_FAILED";
    public const string VhdxAttachFailed = "VHDX_ATTACH_FAILED";
    public const string VhdxPartitionFailed = "VHDX_PARTITION_FAILED";
    /// <summary>
    /// BlockCopyOrchestrator returns this code when the physical drive or a shadow device cannot be
    /// opened.
    /// </summary>
    public const string BlockCopyFailed = "BLOCKCOPY_FAILED";
    public const string BootabilityFailed = "BOOTABILITY_FAILED";
    public const string NicDhcpFailed = "NIC_DHCP_FAILED";
    public const string InvalidArguments = "CLI_INVALID_ARGS";
}
