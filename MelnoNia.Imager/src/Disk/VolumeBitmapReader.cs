using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using MelnoNia.Imager.Diagnostics;
using Serilog;

namespace MelnoNia.Imager.Disk;

/// <summary>
/// Liest die NTFS-Cluster-Allocation-Bitmap eines Volumes via
/// <c>FSCTL_GET_VOLUME_BITMAP</c>. Output: eine byte[]-Bitmap mit
/// 1 Bit pro Cluster (1 = used, 0 = free), in bit-rueckgabe-Reihenfolge
/// (LSB zuerst).
///
/// <para>
/// Die Bitmap-Länge entspricht dem Volume-Cluster-Zaehler: bei 100 GB Volume
/// mit 4 KiB Clustern sind das ~26 Mio Bits = ~3.2 MiB Bitmap.
/// </para>
/// </summary>
public sealed class VolumeBitmapReader
{
    /// <summary>Ergebnis-Objekt: Bitmap plus Metadaten für sparsity-statistische Auswertung.</summary>
    public sealed record VolumeBitmap(
        string VolumePath,
        long ClusterSizeBytes,
        long TotalClusters,
        long UsedClusters,
        long FreeClusters,
        long UsedBytes,
        byte[] Bitmap);

    private readonly ILogger _log = Log.ForContext<VolumeBitmapReader>();

    /// <summary>
    /// Liest die Bitmap eines Volumes (NTFS-only; bei ReFS/FAT32 sind hier
    /// Fehler erwartbar — Caller muss das vorher pruefen).
    /// </summary>
    public ImagerResult<VolumeBitmap> Read(string volumePath)
    {
        // Trailing-Backslash entfernen für Volume-GUID-Form: \\?\Volume{...}
        // bleibt unveraendert.
        var devicePath = volumePath.TrimEnd('\\');

        // 1. Cluster-Size ueber GetDiskFreeSpace ermitteln.
        // GetDiskFreeSpace nimmt einen Root-Pfad mit abschliessendem Backslash;
        // fehlt dieser, wird er angehaengt.
        var rootPathForQuery = volumePath.EndsWith("\\") ? volumePath : volumePath + "\\";

        _log.Debug("Oeffne Volume {Path} fuer Bitmap-Read", devicePath);

        if (!NativeMethods.GetDiskFreeSpace(rootPathForQuery,
            out var sectorsPerCluster,
            out var bytesPerSector,
            out var freeClusters,
            out var totalClusters))
        {
            var err = Marshal.GetLastWin32Error();
            return ImagerResult<VolumeBitmap>.Failure(
                "DISK_BITMAP_FAILED", $"GetDiskFreeSpace fehlgeschlagen ({err})");
        }

        // Widened to long before multiplying; e.g. 8 sectors × 512 bytes = 4096-byte clusters.
        var clusterSizeBytes = (long)sectorsPerCluster * bytesPerSector;

        _log.Debug(
            "Cluster: SectorsPerCluster={Spc} BytesPerSector={Bps} -> ClusterSize={Cs} Bytes",
            sectorsPerCluster, bytesPerSector, clusterSizeBytes);

        // 2. Volume per CreateFile oeffnen (FILE_ATTRIBUTE_NORMAL) → FSCTL_GET_VOLUME_BITMAP
        using var handle = NativeMethods.CreateFileW(
            devicePath,
            NativeMethods.GENERIC_READ,
            NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE,
            IntPtr.Zero,
            NativeMethods.OPEN_EXISTING,
            NativeMethods.FILE_ATTRIBUTE_NORMAL,
            IntPtr.Zero);

        if (handle.IsInvalid)
        {
            var err = Marshal.GetLastWin32Error();
            return ImagerResult<VolumeBitmap>.Failure(
                "DISK_BITMAP_FAILED", $"CreateFile auf {devicePath} fehlgeschlagen (Win32 Error {err})");
        }

        // 3. Erst-Read mit kleinem Buffer um die BitmapSize zu erfahren — dann
        //    zweiter Read mit passender Groesse (FSCTL_GET_VOLUME_BITMAP
        //    liefert ERROR_MORE_DATA wenn output_buffer zu klein).
        var totalClustersFromFsctl = QueryBitmapSize(handle);
        // Zero or negative means the probe header held no usable size, so the real read is never
        // tried.
        if (totalClustersFromFsctl <= 0)
        {
            return ImagerResult<VolumeBitmap>.Failure(
                "DISK_BITMAP_FAILED",
                $"Konnte BitmapSize nicht ermitteln (totalClusters={totalClustersFromFsctl})");
        }

        _log.Information(
            "Volume {Path}: {Clusters} Cluster total ({Size} GB Volume-Groesse)",
            devicePath, totalClustersFromFsctl,
            totalClustersFromFsctl * clusterSizeBytes / (1024L * 1024 * 1024));

        // 4. Bitmap-Buffer-Groesse = ceil(totalClusters/8) + HEADER-Groesse + ein bisschen Puffer
        var bitmapBytes      = (totalClustersFromFsctl + 7) / 8;
        // The header occupies 16 bytes ahead of the bits, which are copied from offset 16 below.
        var bufferSize       = 16 + bitmapBytes + 4096;        // 16 = Header, 4096 = Reserve
        _log.Debug("Allokiere {Mb} MB fuer Bitmap-Buffer", bufferSize / 1024 / 1024);

        var outBuf = Marshal.AllocHGlobal((nint)bufferSize);
        try
        {
            // 5. Echter Read mit STARTING_LCN_INPUT_BUFFER (StartingLcn=0)
            var inBuf = new NativeMethods.STARTING_LCN_INPUT_BUFFER { StartingLcn = 0 };
            var inPtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.STARTING_LCN_INPUT_BUFFER>());
            try
            {
                Marshal.StructureToPtr(inBuf, inPtr, false);

                if (!NativeMethods.DeviceIoControl(
                    handle,
                    NativeMethods.FSCTL_GET_VOLUME_BITMAP,
                    inPtr,
                    (uint)Marshal.SizeOf<NativeMethods.STARTING_LCN_INPUT_BUFFER>(),
                    outBuf,
                    (uint)bufferSize,
                    out _,
                    IntPtr.Zero))
                {
                    var err = Marshal.GetLastWin32Error();
                    // ERROR_MORE_DATA is let through, so a result may be built from a partial
                    // bitmap; every other error ends the read.
                    if (err != NativeMethods.ERROR_MORE_DATA)
                    {
                        return ImagerResult<VolumeBitmap>.Failure(
                            "DISK_BITMAP_FAILED",
                            $"FSCTL_GET_VOLUME_BITMAP fehlgeschlagen (Win32 Error {err})");
                    }
                    // ERROR_MORE_DATA bedeutet "buffer too small". Bei dieser
                    // Pre-Allocation-Groesse passiert es normalerweise nicht; daher nur ein Log-Hinweis.
                    _log.Warning(
                        "FSCTL_GET_VOLUME_BITMAP lieferte ERROR_MORE_DATA - Bitmap moeglicherweise unvollstaendig (sollte nicht passieren)");
                }

                var bitmapHeader = Marshal.PtrToStructure<NativeMethods.VOLUME_BITMAP_BUFFER_HEADER>(outBuf);
                if (bitmapHeader.BitmapSize <= 0)
                {
                    return ImagerResult<VolumeBitmap>.Failure(
                        "DISK_BITMAP_FAILED", $"Bitmap-Header zeigt BitmapSize={bitmapHeader.BitmapSize}");
                }

                // The byte count is taken from the header of this read, not the probe, so a volume
                // that changed in between still gets a matching array; the int cast limits it to
                // about 2 GiB of bitmap.
                var bitmapByteCount = (int)((bitmapHeader.BitmapSize + 7) / 8);
                var bitmap = new byte[bitmapByteCount];

                Marshal.Copy(outBuf + 16, bitmap, 0, bitmapByteCount);

                // The count is limited to BitmapSize bits, so padding bits in the last byte are
                // not counted as used.
                var usedClusters = BitArrayCounter.CountSetBits(bitmap, bitmapHeader.BitmapSize);
                var freeClustersCount = bitmapHeader.BitmapSize - usedClusters;
                // E.g. 250,000 used clusters × 4096 bytes = 1,024,000,000 bytes.
                var usedBytes = usedClusters * clusterSizeBytes;

                _log.Information(
                    "Bitmap: Total={Total} Used={Used} ({UsedPct:F1}%) Free={Free} -> {UsedGB:F2} GB belegt",
                    bitmapHeader.BitmapSize, usedClusters,
                    (100.0 * usedClusters / bitmapHeader.BitmapSize),
                    freeClustersCount, usedBytes / 1024.0 / 1024 / 1024);

                return ImagerResult<VolumeBitmap>.Success(new VolumeBitmap(
                    VolumePath:         devicePath,
                    ClusterSizeBytes:   clusterSizeBytes,
                    TotalClusters:      bitmapHeader.BitmapSize,
                    UsedClusters:       usedClusters,
                    FreeClusters:       freeClustersCount,
                    UsedBytes:          usedBytes,
                    Bitmap:             bitmap));
            }
            finally
            {
                Marshal.FreeHGlobal(inPtr);
            }
        }
        finally
        {
            // Freed in every path, including the early failure returns inside the inner try.
            Marshal.FreeHGlobal(outBuf);
        }
    }

    /// <summary>
    /// Ruft FSCTL_GET_VOLUME_BITMAP mit kleinem Output-Buffer (32 Bytes) auf.
    /// Der Kernel liefert dabei i. d. R. ERROR_MORE_DATA, der Header enthaelt
    /// aber die BitmapSize des gesamten Volumes.
    /// </summary>
    private long QueryBitmapSize(SafeFileHandle handle)
    {
        var inBuf = new NativeMethods.STARTING_LCN_INPUT_BUFFER { StartingLcn = 0 };
        var inPtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.STARTING_LCN_INPUT_BUFFER>());
        // Klein: Header (16 Bytes) + 16 Bytes für Überhang
        var probeBuffer = Marshal.AllocHGlobal(32);

        try
        {
            Marshal.StructureToPtr(inBuf, inPtr, false);
            // The return value is ignored on purpose: with a 32-byte buffer the call normally
            // reports ERROR_MORE_DATA while still writing the header.
            _ = NativeMethods.DeviceIoControl(
                handle,
                NativeMethods.FSCTL_GET_VOLUME_BITMAP,
                inPtr,
                (uint)Marshal.SizeOf<NativeMethods.STARTING_LCN_INPUT_BUFFER>(),
                probeBuffer,
                32,
                out _,
                IntPtr.Zero);
            // Egal was wir bekommen — der Header steht drin.

            var header = Marshal.PtrToStructure<NativeMethods.VOLUME_BITMAP_BUFFER_HEADER>(probeBuffer);
            // If the call failed before writing anything, this reads uninitialised memory; a
            // result of zero or less is rejected by the caller.
            return header.BitmapSize;
        }
        finally
        {
            Marshal.FreeHGlobal(inPtr);
            Marshal.FreeHGlobal(probeBuffer);
        }
    }
}
