/*
 * Copies each partition of a source disk into an already created VHDX, placing every partition at
 * the same byte offset it has on the physical disk, and returns combined byte counts and elapsed
 * time. Copy first maps shadow copies to the starting offsets of their original volumes. It then
 * opens the physical drive and the VHDX and passes each partition, in layout order, to
 * CopyPartition. A partition with a matching shadow and a readable cluster bitmap is copied from
 * the shadow with only its used clusters. Any other partition is copied raw from the physical
 * drive, and the first failure aborts the run.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using MelnoNia.Imager.Diagnostics;
using MelnoNia.Imager.Disk;
using MelnoNia.Imager.Pipeline;
using MelnoNia.Imager.Vss;
using DiscUtils.Vhdx;
using Serilog;

namespace MelnoNia.Imager.BlockCopy;

/// <summary>
/// Kopiert alle Partitionen eines Disk-Layouts via Bitmap-guided Selective Copy in eine VHDX.
/// Partitionen mit aktivem VSS-Shadow werden per Bitmap gelesen (nur belegte Cluster).
/// Partitionen ohne Shadow (z.B. ESP, MSR) werden als Raw kopiert.
/// </summary>
public sealed class BlockCopyOrchestrator
{
    private readonly ILogger _log = Log.ForContext<BlockCopyOrchestrator>();
    /// <summary>
    /// One bitmap reader and one copier instance are shared by all partitions of a run.
    /// </summary>
    private readonly VolumeBitmapReader _bitmapReader = new();
    private readonly BlockCopier _copier = new();

    /// <summary>
    /// Kopiert alle Partitionen. Gibt akkumulierte Stats zurueck.
    /// </summary>
    /// <param name="layout">Disk-Layout aus PartitionLayoutReader.</param>
    /// <param name="shadows">Aktive Shadow-Volumes aus VssSnapshotService.</param>
    /// <param name="sourceVolumes">Originale Volume-Infos (fuer DeviceObject -> GUID-Mapping).</param>
    /// <param name="vhdxPath">Pfad des bereits angelegten VHDX.</param>
    /// <param name="onProgress">Optionaler Fortschritts-Callback (kumulativ geschriebene Bytes, geschaetzte Gesamt-Bytes).</param>
    /// <param name="estimatedBytesTotal">Geschaetzte Gesamt-Byte-Zaehlung — wird als Progress-Total durchgereicht.</param>
    /// <param name="ct">CancellationToken.</param>
    public ImagerResult<BlockCopyStats> Copy(
        PartitionLayoutReader.DiskLayout layout,
        IReadOnlyList<ShadowVolume> shadows,
        IReadOnlyList<PreFlightChecker.SourceVolumeInfo> sourceVolumes,
        string vhdxPath,
        Action<long, long>? onProgress = null,
        long estimatedBytesTotal = 0,
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        long totalWritten = 0;
        long totalSparse = 0;
        int partsCopied = 0;

        // A non-positive estimate falls back to the full disk size: with estimatedBytesTotal 0 and
        // a 500 GB disk, every progress call reports 500 GB as the total.
        long estimatedTotal = estimatedBytesTotal > 0 ? estimatedBytesTotal : layout.DiskSizeBytes;
        // Progress-Callback ist kumulativ.
        long[] cumProgress = new long[1];
        // The bridge treats each value it receives as an increment and adds it to a total shared
        // across all partitions. The caller therefore sees one running count for the whole disk
        // rather than per-partition counts. When onProgress is null the bridge is null and is
        // passed on unchanged.
        Action<long>? progressBridge = onProgress == null ? null : bytes =>
        {
            cumProgress[0] += bytes;
            onProgress(cumProgress[0], estimatedTotal);
        };

        _log.Information(
            "Phase 3d: Block-Copy start — Disk {Disk}, {Count} Partitionen, VHDX: {Path}",
            layout.DiskNumber, layout.Partitions.Count, vhdxPath);

        // Baue Lookup: StartingOffset -> ShadowDeviceObject
        var shadowByOffset = BuildShadowLookup(shadows, sourceVolumes);
        _log.Debug("Shadow-Lookup: {Count} Volumes gemappt", shadowByOffset.Count);

        // Oeffne physische Disk (Quell-PC)
        string physPath = $@"\\.\PhysicalDrive{layout.DiskNumber}";
        // Opened for reading only, while still allowing other readers and writers, so the live
        // disk stays usable during the copy.
        using var physHandle = NativeMethods.CreateFileW(
            physPath,
            NativeMethods.GENERIC_READ,
            NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE,
            IntPtr.Zero,
            NativeMethods.OPEN_EXISTING,
            NativeMethods.FILE_FLAG_SEQUENTIAL_SCAN,
            IntPtr.Zero);

        // An unopenable drive fails the run before the VHDX is opened.
        if (physHandle.IsInvalid)
        {
            int error = Marshal.GetLastWin32Error();
            return ImagerResult<BlockCopyStats>.Failure(
                ImagerErrorCodes.BlockCopyFailed,
                $"Konnte {physPath} nicht oeffnen (Win32 Error {error})");
        }

        // Oeffne VHDX als Stream
        using var vhdxStream = new FileStream(vhdxPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        // With Ownership.None the Disk leaves the stream open. The using on vhdxStream closes it,
        // after the Disk is disposed, because using declarations are disposed in reverse order.
        using var vhdx = new DiscUtils.Vhdx.Disk(vhdxStream, DiscUtils.Streams.Ownership.None);
        _log.Debug("VHDX geoeffnet: {GB:F2} GB Kapazitaet", vhdx.Capacity / 1024.0 / 1024 / 1024);

        // Iteriere Partitionen
        foreach (var partition in layout.Partitions)
        {
            // The GPT type takes precedence over the MBR type, and the result is used only for the
            // log line.
            string typeName = partition.GptType.HasValue
                ? NativeMethods.GptTypeName(partition.GptType.Value)
                : partition.MbrType.HasValue
                    ? NativeMethods.MbrTypeName(partition.MbrType.Value)
                    : "Unknown";

            _log.Information(
                "Partition {Num}: Offset=0x{Off:X} Laenge={LenMB:F0} MB Typ={Type}",
                partition.PartitionNumber, partition.StartingOffset,
                partition.Length / 1024.0 / 1024, typeName);

            // vhdx.Content is the virtual disk as one flat stream, so writing at a partition's
            // StartingOffset reproduces the source layout. Partitions already written stay in the
            // VHDX when a later one fails.
            var result = CopyPartition(
                partition, physHandle, vhdx.Content, shadowByOffset, progressBridge!, ct);

            if (!result.IsSuccess)
                return ImagerResult<BlockCopyStats>.Failure(result.ErrorCode!, result.ErrorMessage!);

            // Sparse bytes are only counted for bitmap-guided partitions, because raw copies
            // report 0.
            totalWritten += result.Value.bytes;
            totalSparse += result.Value.sparse;
            partsCopied++;
        }

        sw.Stop();
        var stats = new BlockCopyStats(partsCopied, totalWritten, totalSparse, sw.Elapsed);
        _log.Information(
            "Phase 3d fertig: {Parts} Partitionen, {WrittenGB:F2} GB geschrieben, {SparseGB:F2} GB sparse, {Secs:F1} s",
            stats.PartitionsCopied,
            stats.TotalBytesWritten / 1024.0 / 1024 / 1024,
            stats.TotalBytesSparse / 1024.0 / 1024 / 1024,
            stats.Duration.TotalSeconds);

        return ImagerResult<BlockCopyStats>.Success(stats);
    }

    /// <summary>Kopiert eine einzelne Partition — Bitmap-guided wenn Shadow vorhanden, sonst Raw.</summary>
    private ImagerResult<(long bytes, long sparse)> CopyPartition(
        PartitionLayoutReader.PartitionEntry partition,
        SafeFileHandle physHandle,
        Stream vhdxContent,
        Dictionary<long, string> shadowByOffset,
        Action<long> onBytes,
        CancellationToken ct = default)
    {
        // The match must be on the exact starting offset. Partitions whose volume was skipped in
        // BuildShadowLookup, such as ESP or MSR, fall through to the raw path.
        if (shadowByOffset.TryGetValue(partition.StartingOffset, out string? shadowDevice))
        {
            // Shadow vorhanden -> Bitmap lesen
            var bitmapResult = _bitmapReader.Read(shadowDevice);
            // A failed bitmap read does not fail the partition; it falls back to a full raw copy
            // from the physical drive.
            if (bitmapResult.IsSuccess)
                return CopyBitmapGuided(partition, shadowDevice, bitmapResult.Value, vhdxContent, onBytes, ct);

            _log.Warning(
                "Bitmap-Read fehlgeschlagen fuer Partition {Num} ({Err}) — Fallback auf Raw-Copy",
                partition.PartitionNumber, bitmapResult.ErrorMessage!);
        }
        else
        {
            _log.Debug("Partition {Num}: kein Shadow -> Raw-Copy", partition.PartitionNumber);
        }

        // Source and destination offsets are identical, because both the physical drive and the
        // VHDX content are addressed from the start of the disk.
        var rawResult = _copier.CopyRaw(
            physHandle, vhdxContent,
            srcOffset: partition.StartingOffset,
            destOffset: partition.StartingOffset,
            lengthBytes: partition.Length,
            ct: ct,
            onBytes: onBytes);

        return rawResult.IsSuccess
            ? ImagerResult<(long, long)>.Success((rawResult.Value, 0))
            : ImagerResult<(long, long)>.Failure(rawResult.ErrorCode!, rawResult.ErrorMessage!);
    }

    /// <summary>Bitmap-guided Copy: nur belegte Cluster aus Shadow-Volume in VHDX.</summary>
    private ImagerResult<(long bytes, long sparse)> CopyBitmapGuided(
        PartitionLayoutReader.PartitionEntry partition,
        string shadowDevice,
        VolumeBitmapReader.VolumeBitmap bitmap,
        Stream vhdxContent,
        Action<long> onBytes,
        CancellationToken ct = default)
    {
        // Free space is computed from the bitmap and reported only if the copy succeeds. For
        // example, 1000 free clusters of 4096 bytes give 4,096,000 bytes.
        long sparseSaved = bitmap.FreeClusters * bitmap.ClusterSizeBytes;

        _log.Debug(
            "Partition {Num}: Bitmap-guided via {Shadow} — {Used} Cluster belegt ({UsedGB:F2} GB)",
            partition.PartitionNumber, shadowDevice,
            bitmap.UsedClusters, bitmap.UsedBytes / 1024.0 / 1024 / 1024);

        using var shadowHandle = NativeMethods.CreateFileW(
            shadowDevice,
            NativeMethods.GENERIC_READ,
            NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE,
            IntPtr.Zero,
            NativeMethods.OPEN_EXISTING,
            NativeMethods.FILE_ATTRIBUTE_NORMAL,
            IntPtr.Zero);

        // Unlike a bitmap read failure, failing to open the shadow fails the whole partition with
        // no raw fallback.
        if (shadowHandle.IsInvalid)
        {
            int error = Marshal.GetLastWin32Error();
            return ImagerResult<(long, long)>.Failure(
                ImagerErrorCodes.BlockCopyFailed,
                $"Shadow {shadowDevice} konnte nicht geoeffnet werden (Win32 Error {error})");
        }

        // destBaseOffset shifts the volume-relative cluster offsets to disk offsets in the VHDX.
        var copyResult = _copier.CopyBitmapGuided(
            shadowHandle, vhdxContent,
            destBaseOffset: partition.StartingOffset,
            bitmap: bitmap,
            ct: ct,
            onBytes: onBytes);

        // The byte count comes from the copier, and the sparse figure is the one computed before
        // copying.
        return copyResult.IsSuccess
            ? ImagerResult<(long, long)>.Success((copyResult.Value, sparseSaved))
            : ImagerResult<(long, long)>.Failure(copyResult.ErrorCode!, copyResult.ErrorMessage!);
    }

    /// <summary>
    /// Baut (StartingOffset -> ShadowDeviceObject) via IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS
    /// auf den originalen Volume-GUID-Pfaden.
    /// </summary>
    private Dictionary<long, string> BuildShadowLookup(
        IReadOnlyList<ShadowVolume> shadows,
        IReadOnlyList<PreFlightChecker.SourceVolumeInfo> sourceVolumes)
    {
        // Keys are disk byte offsets of volumes and values are shadow device paths. Shadows that
        // cannot be placed are left out, so their partitions are copied raw.
        var lookup = new Dictionary<long, string>();

        foreach (var shadow in shadows)
        {
            // Trailing backslashes and letter case are normalized, so a GUID path with or without
            // its final backslash, in any casing, matches the same source volume.
            string origNorm = shadow.OriginalVolume.TrimEnd('\\').ToUpperInvariant();

            // Finde SourceVolumeInfo mit diesem VolumeGuidPath
            var srcVol = sourceVolumes.FirstOrDefault(
                v => v.VolumeGuidPath.TrimEnd('\\').ToUpperInvariant() == origNorm);

            if (srcVol is null)
            {
                _log.Warning("Kein SourceVolumeInfo fuer Shadow {Shadow} — wird ignoriert",
                    shadow.OriginalVolume);
                continue;
            }

            // The offset is queried on the original volume, not on the shadow, because partitions
            // are matched by their position on the physical disk.
            long? offset = NativeMethods.GetVolumeStartingOffset(srcVol.VolumeGuidPath);
            if (offset is null)
            {
                _log.Warning(
                    "IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS fehlgeschlagen fuer {Vol} — Partition wird als Raw kopiert",
                    srcVol.VolumeGuidPath);
                continue;
            }

            // The indexer overwrites, so if two shadows resolve to the same offset, the later one
            // replaces the earlier.
            lookup[offset.Value] = shadow.ShadowDeviceObject;
            _log.Debug("Shadow: Offset 0x{Off:X} ({Letter}) -> {Shadow}",
                offset.Value, srcVol.DriveLetter, shadow.ShadowDeviceObject);
        }

        return lookup;
    }
}
