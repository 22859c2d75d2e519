/*
 * Copies disk data from a raw Win32 handle into a seekable stream in one of two ways.
 * CopyBitmapGuided reads only the cluster runs marked as used in a volume bitmap and writes each
 * run at the same byte offset relative to a destination base. CopyRaw copies one contiguous byte
 * range. Both loops position the source with SetFilePointerEx before each ReadFile, set the
 * destination Position before each Write, report every chunk through onBytes, check the
 * cancellation token after that report, and log once per new tenth of progress. Read and seek
 * errors return a BLOCKCOPY_FAILED result carrying the Win32 error, while cancellation propagates
 * as an OperationCanceledException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using MelnoNia.Imager.Diagnostics;
using MelnoNia.Imager.Disk;
using Serilog;

namespace MelnoNia.Imager.BlockCopy;

/// <summary>
/// Block-level Kopie nur der belegten Cluster einer NTFS-Volume vom Disk-Handle
/// in einen VHDX-Stream. Vermeidet das Mitkopieren von freiem Plattenplatz.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class BlockCopier
{
    private readonly ILogger _log = Log.ForContext<BlockCopier>();

    /// <summary>
    /// Returns the total bytes written, which can differ from UsedClusters times cluster size when
    /// a read comes back short. The one buffer is reused for every chunk, so onBytes receives only
    /// a count, never the data.
    /// </summary>
    public ImagerResult<long> CopyBitmapGuided(
        SafeFileHandle srcHandle,
        Stream destStream,
        long destBaseOffset,
        VolumeBitmapReader.VolumeBitmap bitmap,
        int readBufferClusters = 1024,
        Action<long>? onBytes = null,
        CancellationToken ct = default)
    {
        // Each run is a StartLcn plus a ClusterCount. An empty list succeeds with 0 before any
        // buffer is allocated or the source is touched.
        var runs = RunListBuilder.BuildRunList(bitmap.Bitmap, bitmap.TotalClusters);
        if (runs.Count == 0)
        {
            _log.Information("Keine belegten Cluster - nichts zu kopieren");
            return ImagerResult<long>.Success(0);
        }

        long clusterSize = bitmap.ClusterSizeBytes;
        // With the default of 1024 clusters and 4096-byte clusters the buffer is 4 MiB, and no
        // chunk reads more clusters than this.
        byte[] buffer = new byte[readBufferClusters * clusterSize];
        long totalCopied = 0;
        // Used only as the denominator for the progress log; the copy itself is driven by the
        // runs.
        long totalBytes = bitmap.UsedClusters * clusterSize;
        // Starts at -1 so that -1 / 10 is 0 under C# truncating division, which means the first
        // progress line appears once 10% is reached.
        long lastProgressPct = -1;

        _log.Debug("BitmapGuided: {Runs} Runs, {Clusters} Cluster ({GB:F2} GB) zu kopieren",
            runs.Count, bitmap.UsedClusters, totalBytes / (double)(1L << 30));

        foreach (var run in runs)
        {
            long remaining = run.ClusterCount;
            long lcn = run.StartLcn;
            while (remaining > 0)
            {
                // A run longer than the buffer is split: a 2500-cluster run with 1024-cluster
                // reads becomes chunks of 1024, 1024 and 452.
                long clustersToRead = Math.Min(remaining, readBufferClusters);
                uint bytesToRead = (uint)(clustersToRead * clusterSize);
                // Converts the LCN to a byte offset: with 4096-byte clusters, LCN 10 maps to byte
                // 40960.
                long srcByteOffset = lcn * clusterSize;

                // Position im Quell-Handle setzen
                if (!NativeMethods.SetFilePointerEx(srcHandle, srcByteOffset, out _, (uint)NativeMethods.EMoveMethod.FILE_BEGIN))
                {
                    // Read at once, before any other call can overwrite the thread's last Win32
                    // error.
                    int err = Marshal.GetLastWin32Error();
                    return ImagerResult<long>.Failure("BLOCKCOPY_FAILED",
                        $"SetFilePointerEx fehlgeschlagen bei LCN {lcn} (Win32 Error {err})");
                }

                if (!NativeMethods.ReadFile(srcHandle, buffer, bytesToRead, out uint actuallyRead, IntPtr.Zero))
                {
                    int err = Marshal.GetLastWin32Error();
                    return ImagerResult<long>.Failure("BLOCKCOPY_FAILED",
                        $"ReadFile fehlgeschlagen bei LCN {lcn} (Win32 Error {err})");
                }
                // A successful zero-byte read would otherwise count as one cluster through the
                // Math.Max below and skip data without notice, so it is treated as a failure.
                if (actuallyRead == 0)
                {
                    return ImagerResult<long>.Failure("BLOCKCOPY_FAILED",
                        $"ReadFile lieferte 0 Bytes bei LCN {lcn} (unerwartet EOF)");
                }

                // The destination keeps the source layout, so unused clusters between runs are
                // never written. Example: with a base of 1 MiB and 4096-byte clusters, LCN 10 is
                // written at 1048576 + 40960.
                destStream.Position = destBaseOffset + srcByteOffset;
                destStream.Write(buffer, 0, (int)actuallyRead);

                // Integer division; a short read that is not whole clusters drops the partial
                // cluster from the progress, so the next read starts from the last whole cluster.
                // A read shorter than one cluster (the device ends inside it) still counts that
                // cluster, so the loop moves on instead of reading the same spot forever.
                long clustersActuallyRead = Math.Max(1, actuallyRead / clusterSize);
                lcn += clustersActuallyRead;
                remaining -= clustersActuallyRead;
                // Counts the bytes actually written, including any partial trailing cluster, so
                // the returned total matches the destination writes rather than whole clusters.
                totalCopied += actuallyRead;

                onBytes?.Invoke(actuallyRead);
                // Checked after the chunk is written and reported, so when cancellation throws,
                // the caller's byte count already matches what reached the destination.
                ct.ThrowIfCancellationRequested();

                long pct = totalBytes > 0 ? (totalCopied * 100 / totalBytes) : 100;
                // Logs once per crossed tenth: with lastProgressPct at 13, pct 19 is skipped (1 >
                // 1 is false) and pct 20 logs.
                if (pct / 10 > lastProgressPct / 10)
                {
                    lastProgressPct = pct;
                    _log.Debug("BitmapGuided: {Pct}% ({DoneGB:F1}/{TotalGB:F1} GB)",
                        pct, totalCopied / (double)(1L << 30), totalBytes / (double)(1L << 30));
                }
            }
        }

        // Formatted with the invariant culture so the thousands separator does not depend on the
        // machine's locale.
        _log.Information("BitmapGuided fertig: {Bytes:N0} Bytes kopiert", totalCopied.ToString("N0", CultureInfo.InvariantCulture));
        return ImagerResult<long>.Success(totalCopied);
    }

    /// <summary>
    /// Copies lengthBytes from srcOffset to destOffset in chunks of at most bufferSize, without
    /// consulting any bitmap. Returns the bytes actually written, which is less than lengthBytes if
    /// the source reports end of data early.
    /// </summary>
    public ImagerResult<long> CopyRaw(
        SafeFileHandle srcHandle,
        Stream destStream,
        long srcOffset,
        long destOffset,
        long lengthBytes,
        int bufferSize = 4 * 1024 * 1024,
        Action<long>? onBytes = null,
        CancellationToken ct = default)
    {
        byte[] buffer = new byte[bufferSize];
        long remaining = lengthBytes;
        long srcPos = srcOffset;
        long destPos = destOffset;
        long totalCopied = 0;
        long lastProgressPct = -1;

        _log.Debug("Raw: {LenMB:F0} MB von Offset 0x{SrcOff:X} nach 0x{DstOff:X}",
            lengthBytes / (1024.0 * 1024), srcOffset, destOffset);

        while (remaining > 0)
        {
            // Min caps the last chunk at the remaining length: 10 MiB with a 4 MiB buffer is read
            // as 4, 4, then 2 MiB.
            uint toRead = (uint)Math.Min(remaining, bufferSize);

            // The source is positioned absolutely on every pass, so after a short read the next
            // read resumes exactly at srcPos.
            if (!NativeMethods.SetFilePointerEx(srcHandle, srcPos, out _, (uint)NativeMethods.EMoveMethod.FILE_BEGIN))
            {
                int err = Marshal.GetLastWin32Error();
                return ImagerResult<long>.Failure("BLOCKCOPY_FAILED",
                    $"SetFilePointerEx fehlgeschlagen bei Offset {srcPos} (Win32 Error {err})");
            }

            if (!NativeMethods.ReadFile(srcHandle, buffer, toRead, out uint actuallyRead, IntPtr.Zero))
            {
                int err = Marshal.GetLastWin32Error();
                return ImagerResult<long>.Failure("BLOCKCOPY_FAILED",
                    $"ReadFile fehlgeschlagen bei Offset {srcPos} (Win32 Error {err})");
            }
            // Zero bytes means end of source. The loop stops and succeeds with what was copied so
            // far, whereas the bitmap path fails in the same case.
            if (actuallyRead == 0) break;

            destStream.Position = destPos;
            destStream.Write(buffer, 0, (int)actuallyRead);

            // Advancing by actuallyRead rather than toRead keeps source, destination and remaining
            // in step after a short read.
            remaining -= actuallyRead;
            srcPos += actuallyRead;
            destPos += actuallyRead;
            totalCopied += actuallyRead;

            // Callback BEVOR ggf. Exception aus Cancellation — so bleibt der letzte
            // Fortschritt (letzte Chunk, die geschrieben wurde) im Log erhalten.
            onBytes?.Invoke(actuallyRead);

            ct.ThrowIfCancellationRequested();

            // A length of zero or less never enters the loop, so this fallback only guards the
            // division.
            long pct = lengthBytes > 0 ? (totalCopied * 100 / lengthBytes) : 100;
            if (pct / 10 > lastProgressPct / 10)
            {
                lastProgressPct = pct;
                _log.Debug("Raw: {Pct}% ({DoneGB:F1}/{TotalGB:F1} GB)",
                    pct, totalCopied / (double)(1L << 30), lengthBytes / (double)(1L << 30));
            }
        }

        _log.Information("Raw fertig: {Bytes} Bytes kopiert", totalCopied.ToString("N0", CultureInfo.InvariantCulture));
        return ImagerResult<long>.Success(totalCopied);
    }
}
