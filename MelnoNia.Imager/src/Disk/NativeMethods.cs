using System.Runtime.InteropServices;

namespace MelnoNia.Imager.Disk;

/// <summary>
/// Win32-Konstanten, Strukturen und Typ-Namen fuer Disk-/Volume-IOCTLs.
/// Die Funktionen selbst stehen in NativeMethods.Win32.cs (kernel32); der
/// net10.0-Build ersetzt sie durch den Image-Datei-Stand-in unter stubs/Imager/.
/// </summary>
internal static partial class NativeMethods
{
    /// <summary>
    /// Sharing both read and write lets the volume stay in use by others while this handle is open.
    /// </summary>
    public const uint GENERIC_READ = 0x80000000;
    public const uint FILE_SHARE_READ = 0x00000001;
    public const uint FILE_SHARE_WRITE = 0x00000002;
    public const uint OPEN_EXISTING = 3;
    public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
    public const uint FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000;

    public const uint IOCTL_DISK_GET_LENGTH_INFO = 0x0007405C;
    public const uint IOCTL_DISK_GET_DRIVE_LAYOUT_EX = 0x00070050;
    public const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;
    public const uint FSCTL_GET_VOLUME_BITMAP = 0x0009006F;

    /// <summary>
    /// ERROR_MORE_DATA is the same value under a second name, so a check against either name
    /// matches the same error code.
    /// </summary>
    public const int ErrorInsufficientBuffer = 122;
    public const int ErrorMoreData = 234;
    public const int ERROR_MORE_DATA = ErrorMoreData;

    /// <summary>
    /// SetFilePointerEx takes a uint here, so these values must be cast when passed.
    /// </summary>
    public enum EMoveMethod : uint
    {
        FILE_BEGIN = 0,
        FILE_CURRENT = 1,
        FILE_END = 2,
    }

    /// <summary>DRIVE_LAYOUT_INFORMATION_EX, die ersten 8 Bytes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DRIVE_LAYOUT_INFORMATION_EX_HEADER
    {
        /// <summary>
        /// Two 4-byte fields give the 8 bytes after which the MBR or GPT union begins.
        /// </summary>
        public uint PartitionStyle;
        public uint PartitionCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DRIVE_LAYOUT_INFORMATION_MBR
    {
        public uint Signature;
        public uint Checksum;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DRIVE_LAYOUT_INFORMATION_GPT
    {
        /// <summary>
        /// The 16-byte Guid puts StartingUsableOffset at 16, UsableLength at 24 and
        /// MaxPartitionCount at 32, padded to 40 bytes in all.
        /// </summary>
        public Guid DiskId;
        public long StartingUsableOffset;
        public long UsableLength;
        public uint MaxPartitionCount;
    }

    /// <summary>PARTITION_INFORMATION_EX bis vor die Union (Union ab Offset 32, Eintrag 144 Bytes).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PARTITION_INFORMATION_EX_HEADER
    {
        public uint PartitionStyle;
        /// <summary>
        /// Four bytes of padding after PartitionStyle put StartingOffset at 8. PartitionNumber
        /// lands at 24, the two bools at 28 and 29, and padding brings the header to 32.
        /// </summary>
        public long StartingOffset;
        public long PartitionLength;
        public uint PartitionNumber;
        /// <summary>
        /// U1 matches the 1-byte native BOOLEAN. Default bool marshaling is 4 bytes and would shift
        /// every later field.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool RewritePartition;
        [MarshalAs(UnmanagedType.U1)] public bool IsServicePartition;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PARTITION_INFORMATION_MBR
    {
        /// <summary>
        /// The two 1-byte bools put HiddenSectors at 4 and PartitionId at 8.
        /// </summary>
        public byte PartitionType;
        [MarshalAs(UnmanagedType.U1)] public bool BootIndicator;
        [MarshalAs(UnmanagedType.U1)] public bool RecognizedPartition;
        public uint HiddenSectors;
        public Guid PartitionId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PARTITION_INFORMATION_GPT
    {
        public Guid PartitionType;
        public Guid PartitionId;
        public ulong Attributes;
        /// <summary>
        /// 36 UTF-16 characters take 72 bytes, so this struct is 16+16+8+72 = 112 bytes, and 32 +
        /// 112 gives the 144-byte entry.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 36)] public string Name;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct STARTING_LCN_INPUT_BUFFER
    {
        /// <summary>
        /// Cluster number from which FSCTL_GET_VOLUME_BITMAP starts returning bits.
        /// </summary>
        public long StartingLcn;
    }

    /// <summary>VOLUME_BITMAP_BUFFER ohne das Bitmap-Array (Bits ab Offset 16).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VOLUME_BITMAP_BUFFER_HEADER
    {
        public long StartingLcn;
        public long BitmapSize;
    }

    /// <summary>
    /// The keys must stay in lowercase hyphenated form without braces, or they never match. Any
    /// GUID not listed maps to "Unknown".
    /// </summary>
    public static string GptTypeName(Guid type) => type.ToString().ToLowerInvariant() switch
    {
        "00000000-0000-0000-0000-000000000000" => "Unused",
        "c12a7328-f81f-11d2-ba4b-00a0c93ec93b" => "EFI System",
        "e3c9e316-0b5c-4db8-817d-f92df00215ae" => "Microsoft Reserved",
        "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7" => "Basic Data",
        "de94bba4-06d1-4d40-a16a-bfd50179d6ac" => "Windows Recovery",
        "5808c8aa-7e8f-42e0-85d2-e1e90434cfb3" => "LDM Metadata",
        "af9b60a0-1431-4f62-bc68-3311714a69ad" => "LDM Data",
        "e75caf8f-f680-4cee-afa3-b001e56efc2d" => "Storage Spaces",
        "21686148-6449-6e6f-744e-656564454649" => "BIOS Boot",
        "0fc63daf-8483-4772-8e79-3d69d8477de4" => "Linux Filesystem",
        "0657fd6d-a4ab-43c4-84e5-0933c84b4f4f" => "Linux Swap",
        _ => "Unknown",
    };

    /// <summary>
    /// Several type bytes share one label. Any byte not listed maps to "Unknown".
    /// </summary>
    public static string MbrTypeName(byte type) => type switch
    {
        0x00 => "Empty",
        0x01 => "FAT12",
        0x04 or 0x06 or 0x0E => "FAT16",
        0x05 or 0x0F => "Extended",
        0x07 => "NTFS/exFAT",
        0x0B or 0x0C => "FAT32",
        0x12 or 0x27 => "Recovery",
        0x42 => "LDM",
        0x82 => "Linux Swap",
        0x83 => "Linux",
        0xEE => "GPT Protective",
        0xEF => "EFI System",
        _ => "Unknown",
    };
}
