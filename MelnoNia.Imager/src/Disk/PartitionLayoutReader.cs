using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using MelnoNia.Imager.Diagnostics;
using Serilog;

namespace MelnoNia.Imager.Disk;

/// <summary>
/// Layout-Read: liest die PARTITION-TABLE einer Disk per
/// <c>IOCTL_DISK_GET_DRIVE_LAYOUT_EX</c> — kein Mounten, kein Imaging.
///
/// The DriveLayoutInformation union is discriminated by PartitionStyle: the
/// MBR-side fields (MbrSignature/MbrChecksum) or the GPT-side fields (disk GUID,
/// usable range, max partition count) are parsed explicitly, the other set
/// stays null.
///
/// Opens \\.\PhysicalDrive{n} and reads the layout via
/// IOCTL_DISK_GET_DRIVE_LAYOUT_EX.
/// </summary>
public sealed class PartitionLayoutReader
{
    private readonly ILogger _log = Log.ForContext<PartitionLayoutReader>();

    /// <summary>
    /// Reads the partition LAYOUT of a disk by its disk number.
    /// Opens \\.\PhysicalDrive{n} with read-only generic access + acquires
    /// IOCTL_DISK_GET_LENGTH_INFO as DiskSize and DeviceIoControl
    /// IOCTL_DISK_GET_DRIVE_LAYOUT_EX.
    /// </summary>
    /// <param name="diskNumber">0-based Disk-Index.</param>
    public ImagerResult<DiskLayout> Read(uint diskNumber)
    {
        string deviceName = $"\\\\.\\PhysicalDrive{diskNumber}";

        _log.Debug("Oeffne {Path} fuer Layout-Read", deviceName);
        using SafeFileHandle handle = NativeMethods.CreateFileW(
            deviceName,
            NativeMethods.GENERIC_READ,
            NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE,
            IntPtr.Zero,
            NativeMethods.OPEN_EXISTING,
            NativeMethods.FILE_ATTRIBUTE_NORMAL,
            IntPtr.Zero);
        if (handle.IsInvalid)
        {
            // Read the error right after CreateFileW, before any other call can overwrite the last
            // Win32 error.
            int err = Marshal.GetLastWin32Error();
            return ImagerResult<DiskLayout>.Failure(
                "DISK_LAYOUT_FAILED",
                $"CreateFile auf {deviceName} fehlgeschlagen (Win32 Error {err})");
        }

        // DiskSize via IOCTL_DISK_GET_LENGTH_INFO (failure-soft: 0 if failed).
        long diskSize = 0;
        // A size failure is not fatal: diskSize stays 0 and the layout is still read, so callers
        // must treat 0 as unknown size.
        ReadDiskSize(handle, out diskSize);

        // Buffer-Retry-Muster: bis zu 4 Versuche mit verdoppeltem Buffer.
        int bufferSize = 8192;
        // Buffer sizes tried are 8192, 16384, 32768 and 65536 bytes; only BUFFER_TOO_SMALL leads
        // to another attempt, and after the fourth the loop ends with DISK_LAYOUT_FAILED.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            ImagerResult<DiskLayout> result = TryReadLayout(handle, bufferSize, diskNumber, diskSize);
            if (result.IsSuccess)
            {
                return result;
            }
            // BUFFER_TOO_SMALL is retryable; other errors terminal.
            if (result.ErrorCode == "BUFFER_TOO_SMALL")
            {
                // Doubling happens after logging the failed size is known, so the logged value is
                // the size the next attempt will use.
                bufferSize *= 2;
                _log.Debug("Buffer zu klein, vergroessere auf {Size} Bytes", bufferSize);
                continue;
            }
            return result;
        }

        return ImagerResult<DiskLayout>.Failure(
            "DISK_LAYOUT_FAILED",
            "Buffer-Vergroesserung mehrfach noetig - Disk hat ungewoehnlich viele Partitionen?");
    }

    /// <summary>
    /// IOCTL_DISK_GET_LENGTH_INFO — reads the disk size in bytes from
    /// a GET_LENGTH_INFORMATION (64-bit signed). On failure
    /// <paramref name="sizeBytes"/> stays at 0 (soft-fail: a failed
    /// IOCTL_DISK_GET_LENGTH_INFO is not fatal for layout-read, it is only logged).
    /// </summary>
    private void ReadDiskSize(SafeFileHandle handle, out long sizeBytes)
    {
        sizeBytes = 0;

        // GET_LENGTH_INFORMATION is a single signed 64-bit value, so 8 bytes are enough.
        IntPtr buffer = Marshal.AllocHGlobal(8);
        try
        {
            bool ok = NativeMethods.DeviceIoControl(
                handle,
                NativeMethods.IOCTL_DISK_GET_LENGTH_INFO,
                IntPtr.Zero, 0,
                buffer, 8,
                out _,
                IntPtr.Zero);
            if (ok)
            {
                sizeBytes = Marshal.ReadInt64(buffer);
            }
            else
            {
                _log.Debug(
                    "IOCTL_DISK_GET_LENGTH_INFO fehlgeschlagen ({Err}) - DiskSize bleibt 0",
                    Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Versuch mit gegebener Puffergroesse: ruft DeviceIoControl fuer
    /// IOCTL_DISK_GET_DRIVE_LAYOUT_EX auf und parst den OUTPUT-Buffer via
    /// [StructLayout] + Marshal.PtrToStructure — OHNE unsafe-Block.
    /// </summary>
    private ImagerResult<DiskLayout> TryReadLayout(SafeFileHandle handle, int bufferSize, uint diskNumber, long diskSize)
    {
        // The buffer is freed in finally on every path, so parsing must finish copying everything
        // it needs before this method returns.
        IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
        try
        {
            bool ok = NativeMethods.DeviceIoControl(
                handle,
                NativeMethods.IOCTL_DISK_GET_DRIVE_LAYOUT_EX,
                IntPtr.Zero, 0,
                buffer, (uint)bufferSize,
                out _,
                IntPtr.Zero);
            if (!ok)
            {
                int err = Marshal.GetLastWin32Error();
                // ERROR_MORE_DATA (234) and ERROR_INSUFFICIENT_BUFFER (122) are retryable.
                if (err == NativeMethods.ErrorMoreData || err == NativeMethods.ErrorInsufficientBuffer)
                {
                    // This code is matched by string in Read; changing it stops the buffer from
                    // being enlarged.
                    return ImagerResult<DiskLayout>.Failure("BUFFER_TOO_SMALL", $"err={err}");
                }
                return ImagerResult<DiskLayout>.Failure(
                    "DISK_LAYOUT_FAILED",
                    $"DeviceIoControl IOCTL_DISK_GET_DRIVE_LAYOUT_EX fehlgeschlagen (Win32 Error {err})");
            }

            // Parsing runs only after a successful call, so the header and PartitionCount come
            // from a buffer the driver has filled.
            return ImagerResult<DiskLayout>.Success(ParseLayoutBuffer(buffer, diskNumber, diskSize));
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Parses header + union + partition list from an unmanaged buffer via
    /// [StructLayout] marshalling (no unsafe code).
    ///
    /// Offsets: header 0-8 (PartitionStyle, PartitionCount), union 8-48
    /// (MBR-signature/GPT-disk-id), partition entries from 48 on.
    /// </summary>
    internal static DiskLayout ParseLayoutBuffer(IntPtr buffer, uint diskNumber, long diskSize)
    {
        // Type header at offset 0.
        NativeMethods.DRIVE_LAYOUT_INFORMATION_EX_HEADER header =
            Marshal.PtrToStructure<NativeMethods.DRIVE_LAYOUT_INFORMATION_EX_HEADER>(buffer);

        // Values outside 0-2 are cast unchanged; such a style fills neither the MBR nor the GPT
        // fields, which then stay null.
        PartitionStyle style = (PartitionStyle)header.PartitionStyle;

        uint? mbrSignature = null;
        uint? mbrChecksum = null;
        Guid? gptDiskId = null;
        long? gptStartingUsableOffset = null;
        long? gptUsableLength = null;
        uint? gptMaxPartitionCount = null;

        // The union starts right after the 8-byte header (PartitionStyle + PartitionCount), so the
        // MBR and GPT views both read from the same address; which view is valid depends only on
        // style.
        IntPtr unionPtr = IntPtr.Add(buffer, 8);
        if (style == PartitionStyle.Mbr)
        {
            NativeMethods.DRIVE_LAYOUT_INFORMATION_MBR mbr =
                Marshal.PtrToStructure<NativeMethods.DRIVE_LAYOUT_INFORMATION_MBR>(unionPtr);
            mbrSignature = mbr.Signature;
            mbrChecksum = mbr.Checksum;
        }
        else if (style == PartitionStyle.Gpt)
        {
            NativeMethods.DRIVE_LAYOUT_INFORMATION_GPT gpt =
                Marshal.PtrToStructure<NativeMethods.DRIVE_LAYOUT_INFORMATION_GPT>(unionPtr);
            gptDiskId = gpt.DiskId;
            gptStartingUsableOffset = gpt.StartingUsableOffset;
            gptUsableLength = gpt.UsableLength;
            gptMaxPartitionCount = gpt.MaxPartitionCount;
        }

        // PartitionCount is cast to int for the capacity; the list may end up shorter than this
        // because empty slots are skipped.
        List<PartitionEntry> partitions = new((int)header.PartitionCount);
        // PartitionCount can exceed the number of in-use partitions; on MBR it counts table slots,
        // so unused slots show up as zero entries and are filtered below.
        for (int i = 0; i < (int)header.PartitionCount; i++)
        {
            // Each partition is one ENTRY with a 144-byte slot at offset 48+N*144.
            IntPtr entryPtr = IntPtr.Add(
                buffer,
                48 + (i * 144));

            NativeMethods.PARTITION_INFORMATION_EX_HEADER partHeader =
                Marshal.PtrToStructure<NativeMethods.PARTITION_INFORMATION_EX_HEADER>(entryPtr);

            // Empty array slots (PartitionLength = 0) — skip in the list.
            if (partHeader.PartitionLength == 0 && partHeader.StartingOffset == 0)
            {
                continue;
            }

            byte? mbrType = null;
            bool? mbrBoot = null;
            Guid? gptType = null;
            Guid? gptId = null;
            ulong? gptAttributes = null;
            string? gptName = null;

            // The per-partition union starts 32 bytes into the entry, after the fixed header
            // fields; its style is taken from the entry itself, not from the disk-level style.
            IntPtr partUnionPtr = IntPtr.Add(entryPtr, 32);
            PartitionStyle partStyle = (PartitionStyle)partHeader.PartitionStyle;
            // Partitions of any other style keep all style-specific fields null but are still
            // added with their offset and length.
            if (partStyle == PartitionStyle.Mbr)
            {
                NativeMethods.PARTITION_INFORMATION_MBR mbr =
                    Marshal.PtrToStructure<NativeMethods.PARTITION_INFORMATION_MBR>(partUnionPtr);
                mbrType = mbr.PartitionType;
                mbrBoot = mbr.BootIndicator;
            }
            else if (partStyle == PartitionStyle.Gpt)
            {
                NativeMethods.PARTITION_INFORMATION_GPT gpt =
                    Marshal.PtrToStructure<NativeMethods.PARTITION_INFORMATION_GPT>(partUnionPtr);
                gptType = gpt.PartitionType;
                gptId = gpt.PartitionId;
                gptAttributes = gpt.Attributes;
                // A blank or whitespace-only GPT name becomes null, so callers see either a real
                // name or no name.
                gptName = string.IsNullOrWhiteSpace(gpt.Name) ? null : gpt.Name;
            }

            partitions.Add(new PartitionEntry(
                PartitionNumber: partHeader.PartitionNumber,
                StartingOffset: partHeader.StartingOffset,
                Length: partHeader.PartitionLength,
                IsServicePartition: partHeader.IsServicePartition,
                MbrType: mbrType,
                MbrBootIndicator: mbrBoot,
                GptType: gptType,
                GptId: gptId,
                GptAttributes: gptAttributes,
                GptName: gptName));
        }

        return new DiskLayout(
            DiskNumber: diskNumber,
            DiskSizeBytes: diskSize,
            Style: style,
            MbrSignature: mbrSignature,
            MbrChecksum: mbrChecksum,
            GptDiskId: gptDiskId,
            GptStartingUsableOffset: gptStartingUsableOffset,
            GptUsableLength: gptUsableLength,
            GptMaxPartitionCount: gptMaxPartitionCount,
            Partitions: partitions);
    }

    /// <summary>
    /// Enumerates the partition-style values (0/1/2).
    /// </summary>
    public enum PartitionStyle
    {
        /// <summary>MBR-Style (DRIVE_LAYOUT_INFORMATION.Mbr).</summary>
        Mbr = 0,
        /// <summary>GPT-Style (DRIVE_LAYOUT_INFORMATION.Gpt).</summary>
        Gpt = 1,
        /// <summary>RAW - no partition table.</summary>
        Raw = 2,
    }

    /// <summary>
    /// READ-ONLY Layout-Result (one immutable instance per call).
    /// </summary>
    /// <param name="DiskNumber">0-based Disk-Index of the layout-read.</param>
    /// <param name="DiskSizeBytes">Disk size in bytes (via IOCTL_DISK_GET_LENGTH_INFO), 0 on failure.</param>
    /// <param name="Style">Partition-Table-Style (Mbr/Gpt/Raw).</param>
    /// <param name="MbrSignature">MBR only — else null.</param>
    /// <param name="MbrChecksum">MBR only — else null.</param>
    /// <param name="GptDiskId">GPT only — else null.</param>
    /// <param name="GptStartingUsableOffset">GPT only — else null.</param>
    /// <param name="GptUsableLength">GPT only — else null.</param>
    /// <param name="GptMaxPartitionCount">GPT only — else null.</param>
    /// <param name="Partitions">List of partition entries — may be empty (raw / 0 partitions).</param>
    public sealed record DiskLayout(
        uint DiskNumber,
        long DiskSizeBytes,
        PartitionStyle Style,
        uint? MbrSignature,
        uint? MbrChecksum,
        Guid? GptDiskId,
        long? GptStartingUsableOffset,
        long? GptUsableLength,
        uint? GptMaxPartitionCount,
        IReadOnlyList<PartitionEntry> Partitions);

    /// <summary>
    /// One partition entry — MBR-side fields (MbrType/MbrBootIndicator) and GPT-side
    /// fields (Gpt*) sit both as nullable; the Style determines which set is valid.
    /// </summary>
    public sealed record PartitionEntry(
        uint PartitionNumber,
        long StartingOffset,
        long Length,
        bool IsServicePartition,
        byte? MbrType,
        bool? MbrBootIndicator,
        Guid? GptType,
        Guid? GptId,
        ulong? GptAttributes,
        string? GptName);
}
