/*
 * Creates three raw disk images in a fresh temp folder and then lists their paths, in GPT, MBR,
 * short order and separated by the platform path separator, in the environment variable named by
 * NativeMethods.DiskImagesVariable. The variable's earlier value is read when the fixture is
 * created and put back in Dispose, which also removes the folder. Each image is finished and its
 * stream closed before the variable is set. xUnit creates one instance for the whole "ImagerDisks"
 * collection, so all tests in it read the same images.
 */
using System.Security.Cryptography;
using DiscUtils;
using DiscUtils.Ntfs;
using DiscUtils.Partitions;
using DiscUtils.Streams;
using MelnoNia.Imager.Disk;
using Xunit;

namespace MelnoNia.Tests.Imager;

/// <summary>
/// Builds small disk images in a temp folder and points the imager's device layer at them:
/// PhysicalDrive0 = GPT (ESP with random bytes, NTFS Basic Data with files and one deleted file),
/// PhysicalDrive1 = MBR (own boot code and signature, one NTFS-type partition),
/// PhysicalDrive2 = 4196 bytes (ends inside a 4 KiB cluster).
/// </summary>
public sealed class ImagerDiskFixture : IDisposable
{
    /// <summary>
    /// All offsets are whole 512-byte sectors: the ESP covers 1 MiB to 5 MiB and the data partition
    /// 6 MiB to 22 MiB, which leaves room at the end of the 24 MiB disk for the backup GPT.
    /// </summary>
    public const long GptDiskSize = 24L << 20;
    public const long EspOffset = 2048 * 512, EspLength = 8192 * 512;
    public const long DataOffset = 12288 * 512, DataLength = 32768 * 512;
    public const long MbrDiskSize = 8L << 20;
    /// <summary>
    /// Written to the image in BitConverter byte order straight after the 440 bytes of boot code.
    /// </summary>
    public const uint MbrSignature = 0xC0FFEE42;

    /// <summary>
    /// A field initializer runs before the constructor body, so this holds the value from before
    /// the fixture overwrote the variable. A null value is passed back unchanged in Dispose.
    /// </summary>
    private readonly string? _previousDisks = Environment.GetEnvironmentVariable(NativeMethods.DiskImagesVariable);

    public string Dir { get; } = Directory.CreateTempSubdirectory("melnonia-imager-").FullName;
    public string GptImage => Path.Combine(Dir, "gpt.img");
    public string MbrImage => Path.Combine(Dir, "mbr.img");
    public Guid DiskId { get; }
    public Guid EspId { get; }
    public Guid DataId { get; }
    /// <summary>
    /// Random 3 MiB content that tests can compare with what they read back from the NTFS volume.
    /// </summary>
    public byte[] BigFile { get; } = RandomNumberGenerator.GetBytes(3 << 20);
    /// <summary>
    /// 440 bytes fill the boot code area that comes before the MBR disk signature.
    /// </summary>
    public byte[] MbrBootCode { get; } = RandomNumberGenerator.GetBytes(440);

    public ImagerDiskFixture()
    {
        using (var fs = new FileStream(GptImage, FileMode.Create, FileAccess.ReadWrite))
        {
            fs.SetLength(GptDiskSize);
            // Ownership.None leaves the FileStream open when the disk is disposed, so the outer
            // using closes it.
            using var disk = new DiscUtils.Raw.Disk(fs, Ownership.None);
            var gpt = GuidPartitionTable.Initialize(disk);
            // Create takes inclusive first and last sectors, so the ESP runs from sector 2048 to
            // 2048 + 8192 - 1 = 10239.
            int esp = gpt.Create(EspOffset / 512, (EspOffset + EspLength) / 512 - 1, GuidPartitionTypes.EfiSystem, 0, "EFI system partition");
            int data = gpt.Create(DataOffset / 512, (DataOffset + DataLength) / 512 - 1, GuidPartitionTypes.WindowsBasicData, 0, "Basic data partition");
            DiskId = gpt.DiskGuid;
            EspId = ((GuidPartitionInfo)gpt.Partitions[esp]).Identity;
            DataId = ((GuidPartitionInfo)gpt.Partitions[data]).Identity;

            using (var espStream = gpt.Partitions[esp].Open())
            {
                // Fills the whole 4 MiB ESP with random bytes, so the partition has no
                // recognisable file system.
                espStream.Write(RandomNumberGenerator.GetBytes((int)EspLength));
            }
            using var dataStream = gpt.Partitions[data].Open();
            // The hidden-sector value 12288 is the partition's first sector, so the NTFS boot
            // sector matches where the partition really starts.
            NtfsFileSystem.Format(dataStream, "Windows", Geometry.FromCapacity(GptDiskSize), DataOffset / 512, DataLength / 512);
            using var ntfs = new NtfsFileSystem(dataStream);
            ntfs.CreateDirectory(@"data");
            using (var f = ntfs.OpenFile(@"data\big.bin", FileMode.Create, FileAccess.ReadWrite)) f.Write(BigFile);
            using (var f = ntfs.OpenFile(@"data\gone.bin", FileMode.Create, FileAccess.ReadWrite)) f.Write(RandomNumberGenerator.GetBytes(2 << 20));
            // The file is written first and then deleted, so its clusters are free in the bitmap
            // and may still hold its old data.
            ntfs.DeleteFile(@"data\gone.bin");
        }

        using (var fs = new FileStream(MbrImage, FileMode.Create, FileAccess.ReadWrite))
        {
            fs.SetLength(MbrDiskSize);
            // The disk is disposed in an inner block, so the partition table is written before the
            // raw writes below change sector 0.
            using (var disk = new DiscUtils.Raw.Disk(fs, Ownership.None))
            {
                var mbr = BiosPartitionTable.Initialize(disk);
                // One active NTFS-type primary partition from sector 2048 to the last sector,
                // 16383.
                mbr.CreatePrimaryBySector(2048, MbrDiskSize / 512 - 1, BiosPartitionTypes.Ntfs, true);
            }
            // Raw writes cover bytes 0 to 443 (boot code, then signature). The partition entries
            // from byte 446 and the 0x55AA marker are left as DiscUtils wrote them.
            fs.Position = 0;
            fs.Write(MbrBootCode);
            fs.Write(BitConverter.GetBytes(MbrSignature));
        }

        string shortImage = Path.Combine(Dir, "short.img");
        // 4096 + 100 = 4196 bytes: one full 4 KiB cluster plus 100 bytes of a second one.
        File.WriteAllBytes(shortImage, RandomNumberGenerator.GetBytes(4096 + 100));

        Environment.SetEnvironmentVariable(NativeMethods.DiskImagesVariable,
            string.Join(Path.PathSeparator, GptImage, MbrImage, shortImage));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(NativeMethods.DiskImagesVariable, _previousDisks);
        // An IOException during cleanup is swallowed, so the temp folder can stay behind if a file
        // in it is still open.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>The image tests share the environment variable, the console and the global logger.</summary>
[CollectionDefinition("ImagerDisks", DisableParallelization = true)]
public sealed class ImagerDisksCollection : ICollectionFixture<ImagerDiskFixture>
{
}
