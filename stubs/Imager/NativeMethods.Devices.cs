// Stand-in for the imager's kernel32 device layer (src/Disk/NativeMethods.Win32.cs), compiled only in the
// net10.0 build. Windows disk and volume devices don't exist here, so it maps them to disk-image files:
//   MELNONIA_IMAGER_DISKS = list of raw disk images (separated by Path.PathSeparator); image N is \\.\PhysicalDriveN.
// Volumes are the partitions of those images: \\?\Volume{<GPT partition id>} (MBR: {signature|offset}), and
// \\.\C:, \\.\D:, ... for the Basic Data / NTFS / FAT partitions in disk order. It answers the length, layout,
// volume-extent, free-space and volume-bitmap requests from the image bytes (layout in the Windows byte format,
// the NTFS bitmap through LTRData.DiscUtils.Ntfs), so the imager's own parsing and copying run on real data.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using DiscUtils.Ntfs;
using DiscUtils.Streams;
using Microsoft.Win32.SafeHandles;

namespace MelnoNia.Imager.Disk;

internal static partial class NativeMethods
{
    /// <summary>Environment variable naming the disk images (\\.\PhysicalDrive0, 1, ...).</summary>
    public const string DiskImagesVariable = "MELNONIA_IMAGER_DISKS";

    private const int ErrorInvalidFunction = 1;
    private const int ErrorFileNotFound = 2;
    private const int ErrorInvalidParameter = 87;
    private static readonly Guid BasicDataGuid = new("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");

    private sealed class Device(string file, long offset, long length, bool isVolume)
    {
        public string File { get; } = file;
        public long Offset { get; } = offset;
        public long Length { get; } = length;
        public bool IsVolume { get; } = isVolume;
        public long Position { get; set; }
    }

    private sealed record ImagePartition(
        uint Number, long Offset, long Length, byte MbrType, bool Boot, Guid GptType, Guid GptId, ulong Attributes, string Name);

    private sealed record ImageTable(
        uint Style, uint Signature, Guid DiskId, long UsableOffset, long UsableLength, uint MaxCount, List<ImagePartition> Partitions);

    private sealed record ImageVolume(string Name, char? Letter, string File, long Offset, long Length);

    private static readonly ConditionalWeakTable<SafeFileHandle, Device> Devices = new();

    private static string[] DiskImages() =>
        (Environment.GetEnvironmentVariable(DiskImagesVariable) ?? "")
        .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Access, share mode, disposition, flags and template are ignored in this stub, and the image
    /// file is always opened read-only, whereas CreateFileW on Windows opens the device with the
    /// requested access.
    /// </summary>
    public static SafeFileHandle CreateFileW(
        string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template)
    {
        Device? device = Resolve(name);
        if (device is null)
        {
            Marshal.SetLastPInvokeError(ErrorFileNotFound);
            return new SafeFileHandle(-1, true);
        }
        SafeFileHandle handle = File.OpenHandle(device.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        Devices.Add(handle, device);
        return handle;
    }

    public static bool SetFilePointerEx(SafeFileHandle h, long distance, out long newPos, uint moveMethod)
    {
        newPos = 0;
        if (!Devices.TryGetValue(h, out Device? d)) return Fail(ErrorInvalidParameter);
        long pos = (EMoveMethod)moveMethod switch
        {
            EMoveMethod.FILE_BEGIN => distance,
            EMoveMethod.FILE_CURRENT => d.Position + distance,
            _ => d.Length + distance,
        };
        // A negative target position fails with ERROR_INVALID_PARAMETER in this stub; Windows
        // reports ERROR_NEGATIVE_SEEK for it.
        if (pos < 0) return Fail(ErrorInvalidParameter);
        d.Position = newPos = pos;
        return true;
    }

    /// <summary>
    /// The overlapped argument is ignored, so every read finishes before this returns, unlike
    /// Windows, which can complete an overlapped read later.
    /// </summary>
    public static bool ReadFile(SafeFileHandle h, byte[] buffer, uint toRead, out uint read, IntPtr overlapped)
    {
        read = 0;
        if (!Devices.TryGetValue(h, out Device? d)) return Fail(ErrorInvalidParameter);
        int count = (int)Math.Max(0, Math.Min(Math.Min(toRead, buffer.Length), d.Length - d.Position));
        int total = 0;
        while (total < count)
        {
            int n = RandomAccess.Read(h, buffer.AsSpan(total, count - total), d.Offset + d.Position + total);
            if (n == 0) break;
            total += n;
        }
        d.Position += total;
        read = (uint)total;
        return true;
    }

    public static bool DeviceIoControl(
        SafeFileHandle h, uint code, IntPtr inBuf, uint inSize, IntPtr outBuf, uint outSize, out uint bytesReturned, IntPtr overlapped)
    {
        bytesReturned = 0;
        if (!Devices.TryGetValue(h, out Device? d)) return Fail(ErrorInvalidParameter);
        byte[] answer;
        // Only these three control codes are answered; any other code fails with
        // ERROR_INVALID_FUNCTION, while Windows serves many more.
        switch (code)
        {
            case IOCTL_DISK_GET_LENGTH_INFO:
                answer = BitConverter.GetBytes(d.Length);
                break;
            case IOCTL_DISK_GET_DRIVE_LAYOUT_EX when !d.IsVolume:
                answer = BuildLayoutBuffer(ReadTable(d.File));
                break;
            // A bitmap is built only for NTFS volumes, because BuildBitmapBuffer returns an empty
            // array otherwise, so a FAT volume fails here, whereas Windows also returns volume
            // bitmaps for FAT.
            case FSCTL_GET_VOLUME_BITMAP when d.IsVolume:
                long startLcn = inSize >= 8 ? Marshal.ReadInt64(inBuf) : 0;
                answer = BuildBitmapBuffer(d, startLcn);
                if (answer.Length == 0) return Fail(ErrorInvalidFunction);
                if (outSize < 16) return Fail(ErrorInsufficientBuffer);
                // Like NTFS: the header and as much of the bitmap as fits, then ERROR_MORE_DATA.
                bytesReturned = (uint)Math.Min(answer.Length, outSize);
                Marshal.Copy(answer, 0, outBuf, (int)bytesReturned);
                return bytesReturned == answer.Length || Fail(ErrorMoreData);
            default:
                return Fail(ErrorInvalidFunction);
        }
        if (answer.Length > outSize) return Fail(ErrorInsufficientBuffer);
        Marshal.Copy(answer, 0, outBuf, answer.Length);
        bytesReturned = (uint)answer.Length;
        return true;
    }

    /// <summary>
    /// The mount point may leave out its trailing backslash in this stub, while Windows requires
    /// it.
    /// </summary>
    public static bool GetVolumeNameForVolumeMountPoint(string mountPoint, StringBuilder name, uint length)
    {
        ImageVolume? v = FindVolume(mountPoint);
        string volumeName = v?.Name + "\\";
        if (v is null || volumeName.Length >= length) return Fail(v is null ? ErrorFileNotFound : ErrorInsufficientBuffer);
        name.Clear().Append(volumeName);
        return true;
    }

    /// <summary>
    /// This answers from the host drive that holds the path's root, not from the disk images, and
    /// the directory itself need not exist; Windows fails for a missing directory.
    /// </summary>
    public static bool GetDiskFreeSpaceEx(string dir, out ulong freeToCaller, out ulong total, out ulong totalFree)
    {
        freeToCaller = total = totalFree = 0;
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!);
            freeToCaller = (ulong)drive.AvailableFreeSpace;
            total = (ulong)drive.TotalSize;
            totalFree = (ulong)drive.TotalFreeSpace;
            return true;
        }
        catch (Exception)
        {
            return Fail(ErrorFileNotFound);
        }
    }

    /// <summary>
    /// Cluster sizes and the total come from the NTFS boot sector in the image. Free clusters are
    /// the total minus the set bits of the image's bitmap, so only NTFS volumes are answered, while
    /// Windows answers for any mounted volume.
    /// </summary>
    public static bool GetDiskFreeSpace(
        string root, out uint sectorsPerCluster, out uint bytesPerSector, out uint freeClusters, out uint totalClusters)
    {
        sectorsPerCluster = bytesPerSector = freeClusters = totalClusters = 0;
        ImageVolume? v = FindVolume(root);
        if (v is null) return Fail(ErrorFileNotFound);
        var boot = ReadNtfsBootSector(v.File, v.Offset);
        if (boot is null) return Fail(ErrorInvalidFunction);
        bytesPerSector = (uint)boot.Value.BytesPerSector;
        sectorsPerCluster = (uint)boot.Value.SectorsPerCluster;
        byte[] bitmap = BuildBitmapBuffer(new Device(v.File, v.Offset, v.Length, true), 0);
        totalClusters = (uint)boot.Value.Clusters;
        freeClusters = totalClusters - (uint)BitArrayCounter.CountSetBits(bitmap[16..], boot.Value.Clusters);
        return true;
    }

    /// <summary>Byte offset of a volume on its disk image; null if the name is not a known volume.</summary>
    public static long? GetVolumeStartingOffset(string volumeGuidPath) => FindVolume(volumeGuidPath)?.Offset;

    private static bool Fail(int error)
    {
        Marshal.SetLastPInvokeError(error);
        return false;
    }

    private static Device? Resolve(string name)
    {
        string n = name.TrimEnd('\\');
        const string drivePrefix = @"\\.\PhysicalDrive";
        if (n.StartsWith(drivePrefix, StringComparison.OrdinalIgnoreCase))
        {
            string[] images = DiskImages();
            return int.TryParse(n[drivePrefix.Length..], out int i) && i >= 0 && i < images.Length && File.Exists(images[i])
                ? new Device(images[i], 0, new FileInfo(images[i]).Length, false)
                : null;
        }
        ImageVolume? v = FindVolume(n);
        return v is null ? null : new Device(v.File, v.Offset, v.Length, true);
    }

    /// <summary>Finds a volume by \\?\Volume{guid}, \\.\X:, X: or X:\ (trailing backslash optional).</summary>
    private static ImageVolume? FindVolume(string name)
    {
        string n = name.TrimEnd('\\');
        if (n.StartsWith(@"\\.\", StringComparison.Ordinal) && n.Length == 6) n = n[4..];
        return EnumerateVolumes().FirstOrDefault(v =>
            string.Equals(v.Name, n, StringComparison.OrdinalIgnoreCase)
            || (v.Letter is char c && n.Length == 2 && n[1] == ':' && char.ToUpperInvariant(n[0]) == c));
    }

    private static List<ImageVolume> EnumerateVolumes()
    {
        var volumes = new List<ImageVolume>();
        char letter = 'C';
        foreach (string file in DiskImages().Where(File.Exists))
        {
            ImageTable table = ReadTable(file);
            foreach (ImagePartition p in table.Partitions)
            {
                Guid id = table.Style == 1 ? p.GptId : MbrVolumeId(table.Signature, p.Offset);
                bool lettered = table.Style == 1
                    ? p.GptType == BasicDataGuid
                    : p.MbrType is 0x06 or 0x07 or 0x0B or 0x0C or 0x0E;
                volumes.Add(new ImageVolume($@"\\?\Volume{{{id}}}", lettered && letter <= 'Z' ? letter++ : null, file, p.Offset, p.Length));
            }
        }
        return volumes;
    }

    private static Guid MbrVolumeId(uint signature, long offset)
    {
        var bytes = new byte[16];
        BitConverter.GetBytes(signature).CopyTo(bytes, 0);
        BitConverter.GetBytes(offset).CopyTo(bytes, 8);
        return new Guid(bytes);
    }

    /// <summary>Reads the GPT (LBA 1, 512-byte sectors) or, failing that, the MBR of a disk image.</summary>
    private static ImageTable ReadTable(string file)
    {
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        byte[] head = new byte[1024];
        int got = fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        var parts = new List<ImagePartition>();
        if (got < 512 || head[510] != 0x55 || head[511] != 0xAA)
        {
            return new ImageTable(2, 0, Guid.Empty, 0, 0, 0, parts);
        }

        if (got >= 1024 && Encoding.ASCII.GetString(head, 512, 8) == "EFI PART" && head[450] == 0xEE)
        {
            long firstUsable = BitConverter.ToInt64(head, 512 + 40);
            long lastUsable = BitConverter.ToInt64(head, 512 + 48);
            Guid diskId = new(head.AsSpan(512 + 56, 16));
            long entryLba = BitConverter.ToInt64(head, 512 + 72);
            uint count = BitConverter.ToUInt32(head, 512 + 80);
            int size = (int)BitConverter.ToUInt32(head, 512 + 84);
            byte[] entries = new byte[count * size];
            fs.Position = entryLba * 512;
            fs.ReadExactly(entries);
            uint number = 0;
            for (int i = 0; i < count; i++)
            {
                var e = entries.AsSpan(i * size, size);
                Guid type = new(e[..16]);
                if (type == Guid.Empty) continue;
                long first = BitConverter.ToInt64(e[32..]), last = BitConverter.ToInt64(e[40..]);
                string name = Encoding.Unicode.GetString(e.Slice(56, 72)).TrimEnd('\0');
                parts.Add(new ImagePartition(++number, first * 512, (last - first + 1) * 512, 0, false,
                    type, new Guid(e.Slice(16, 16)), BitConverter.ToUInt64(e[48..]), name));
            }
            return new ImageTable(1, 0, diskId, firstUsable * 512, (lastUsable - firstUsable + 1) * 512, count, parts);
        }

        uint mbrNumber = 0;
        for (int i = 0; i < 4; i++)
        {
            int o = 446 + i * 16;
            uint start = BitConverter.ToUInt32(head, o + 8), sectors = BitConverter.ToUInt32(head, o + 12);
            if (head[o + 4] == 0 || sectors == 0) continue;
            parts.Add(new ImagePartition(++mbrNumber, start * 512L, sectors * 512L, head[o + 4], head[o] == 0x80,
                Guid.Empty, Guid.Empty, 0, ""));
        }
        return new ImageTable(0, BitConverter.ToUInt32(head, 440), Guid.Empty, 0, 0, 0, parts);
    }

    /// <summary>DRIVE_LAYOUT_INFORMATION_EX bytes: 48-byte head, then one 144-byte PARTITION_INFORMATION_EX each.</summary>
    private static byte[] BuildLayoutBuffer(ImageTable t)
    {
        // MBR layouts report the four table slots, used or not, as Windows does.
        int slots = t.Style == 0 ? Math.Max(4, t.Partitions.Count) : t.Partitions.Count;
        byte[] b = new byte[48 + slots * 144];
        BitConverter.TryWriteBytes(b.AsSpan(0), t.Style);
        BitConverter.TryWriteBytes(b.AsSpan(4), (uint)slots);
        if (t.Style == 0)
        {
            BitConverter.TryWriteBytes(b.AsSpan(8), t.Signature);
        }
        else if (t.Style == 1)
        {
            t.DiskId.TryWriteBytes(b.AsSpan(8));
            BitConverter.TryWriteBytes(b.AsSpan(24), t.UsableOffset);
            BitConverter.TryWriteBytes(b.AsSpan(32), t.UsableLength);
            BitConverter.TryWriteBytes(b.AsSpan(40), t.MaxCount);
        }
        for (int i = 0; i < t.Partitions.Count; i++)
        {
            ImagePartition p = t.Partitions[i];
            var e = b.AsSpan(48 + i * 144, 144);
            BitConverter.TryWriteBytes(e, t.Style);
            BitConverter.TryWriteBytes(e[8..], p.Offset);
            BitConverter.TryWriteBytes(e[16..], p.Length);
            BitConverter.TryWriteBytes(e[24..], p.Number);
            if (t.Style == 1)
            {
                p.GptType.TryWriteBytes(e[32..]);
                p.GptId.TryWriteBytes(e[48..]);
                BitConverter.TryWriteBytes(e[64..], p.Attributes);
                Encoding.Unicode.GetBytes(p.Name.AsSpan(0, Math.Min(p.Name.Length, 35)), e[72..]);
            }
            else
            {
                e[32] = p.MbrType;
                e[33] = p.Boot ? (byte)1 : (byte)0;
                e[34] = 1;
                BitConverter.TryWriteBytes(e[36..], (uint)(p.Offset / 512));
            }
        }
        return b;
    }

    private readonly record struct NtfsBoot(int BytesPerSector, int SectorsPerCluster, long Clusters);

    private static NtfsBoot? ReadNtfsBootSector(string file, long offset)
    {
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        byte[] s = new byte[512];
        fs.Position = offset;
        if (fs.ReadAtLeast(s, 512, throwOnEndOfStream: false) < 512 || Encoding.ASCII.GetString(s, 3, 8) != "NTFS    ")
        {
            return null;
        }
        int bps = BitConverter.ToUInt16(s, 0x0B);
        int spc = s[0x0D] <= 0x80 ? s[0x0D] : 1 << (256 - s[0x0D]);
        // Whole clusters only, as NTFS reports them (the last partial cluster is not part of the volume).
        return new NtfsBoot(bps, spc, BitConverter.ToInt64(s, 0x28) / spc);
    }

    /// <summary>VOLUME_BITMAP_BUFFER bytes from StartingLcn on, or empty if the volume isn't NTFS.</summary>
    private static byte[] BuildBitmapBuffer(Device d, long startLcn)
    {
        NtfsBoot? boot = ReadNtfsBootSector(d.File, d.Offset);
        if (boot is null) return [];
        long clusters = Math.Max(0, boot.Value.Clusters - startLcn);
        byte[] b = new byte[16 + (clusters + 7) / 8];
        BitConverter.TryWriteBytes(b.AsSpan(0), startLcn);
        BitConverter.TryWriteBytes(b.AsSpan(8), clusters);
        using var fs = new FileStream(d.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var volume = new SubStream(fs, d.Offset, d.Length);
        using var ntfs = new NtfsFileSystem(volume);
        for (long i = 0; i < clusters; i++)
        {
            if (ntfs.IsClusterInUse(startLcn + i)) b[16 + (i >> 3)] |= (byte)(1 << (int)(i & 7));
        }
        return b;
    }
}
