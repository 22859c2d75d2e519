/*
 * Drives the imager end to end against the disks set up by ImagerDiskFixture: disk 0 is a GPT
 * image with an EFI system partition and an NTFS data partition, disk 1 is MBR, and C: is that
 * NTFS data volume. Most tests call Program.Main through RunMain and then read the result back on
 * their own: the VHDX content through DiscUtils, the raw GPT and MBR bytes, and the NTFS $Bitmap.
 * The block copy test chains PartitionLayoutReader, VhdxSkeletonBuilder and BlockCopyOrchestrator,
 * then checks that every cluster marked used is copied byte for byte.
 */
using System.Buffers.Binary;
using System.Text;
using DiscUtils.Ntfs;
using DiscUtils.Streams;
using MelnoNia.Imager.BlockCopy;
using MelnoNia.Imager.Disk;
using MelnoNia.Imager.Pipeline;
using MelnoNia.Imager.Vhdx;
using MelnoNia.Imager.Vss;
using Xunit;

namespace MelnoNia.Tests.Imager;

/// <summary>
/// The collection shares one ImagerDiskFixture and keeps these tests from running in parallel with
/// others in it. This matters because RunMain swaps the process-wide Console.Out.
/// </summary>
[Collection("ImagerDisks")]
public sealed class ImagerCommandTests
{
    /// <summary>
    /// These are the standard GPT partition type GUIDs for an EFI system partition and a basic data
    /// partition.
    /// </summary>
    private static readonly Guid EspType = new("c12a7328-f81f-11d2-ba4b-00a0c93ec93b");
    private static readonly Guid BasicDataType = new("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");

    private readonly ImagerDiskFixture _disks;

    public ImagerCommandTests(ImagerDiskFixture disks) => _disks = disks;

    /// <summary>
    /// Captures everything Main writes and returns it with the exit code. The finally block puts
    /// the old writer back even if Main throws.
    /// </summary>
    private static (int Rc, string Output) RunMain(params string[] args)
    {
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            return (global::MelnoNia.Imager.Program.Main(args), output.ToString());
        }
        finally
        {
            Console.SetOut(previous);
        }
    }

    /// <summary>
    /// Each call makes a fresh folder, so the single-.vhdx lookups see only the file this test
    /// wrote.
    /// </summary>
    private string NewWorkspace() => Directory.CreateDirectory(Path.Combine(_disks.Dir, Guid.NewGuid().ToString("N"))).FullName;

    private static byte[] ReadVhdx(string path, long offset, int count)
    {
        using var fs = File.OpenRead(path);
        // Ownership.None leaves the file stream to its own using. Offsets here are positions in
        // the virtual disk, not in the VHDX file.
        using var vhdx = new DiscUtils.Vhdx.Disk(fs, Ownership.None);
        var buffer = new byte[count];
        vhdx.Content.Position = offset;
        vhdx.Content.ReadExactly(buffer);
        return buffer;
    }

    [Fact]
    public void Layout_ReadsDiskGuidOffsetsTypesAndNamesFromTheImage()
    {
        // The command must return exit code 0 and print the success banner. The layout is then
        // read directly to check the details.
        var (rc, output) = RunMain("layout", "--disk", "0");
        Assert.Equal(0, rc);
        Assert.Contains(_disks.DiskId.ToString(), output);
        Assert.Contains("--- Layout-Read OK ---", output);

        var layout = new PartitionLayoutReader().Read(0).Value!;
        Assert.Equal(PartitionLayoutReader.PartitionStyle.Gpt, layout.Style);
        Assert.Equal(ImagerDiskFixture.GptDiskSize, layout.DiskSizeBytes);
        Assert.Equal(_disks.DiskId, layout.GptDiskId);
        // Usable space starts at LBA 34, after the protective MBR, the header and 32 entry
        // sectors. It ends 33 sectors before the disk end, leaving room for the backup entries and
        // header, so the total is 67 sectors less.
        Assert.Equal(34 * 512, layout.GptStartingUsableOffset);
        Assert.Equal(ImagerDiskFixture.GptDiskSize - 67 * 512, layout.GptUsableLength);
        Assert.Collection(layout.Partitions,
            p =>
            {
                Assert.Equal((1u, ImagerDiskFixture.EspOffset, ImagerDiskFixture.EspLength), (p.PartitionNumber, p.StartingOffset, p.Length));
                Assert.Equal((EspType, _disks.EspId, "EFI system partition"), (p.GptType, p.GptId, p.GptName));
            },
            p =>
            {
                Assert.Equal((2u, ImagerDiskFixture.DataOffset, ImagerDiskFixture.DataLength), (p.PartitionNumber, p.StartingOffset, p.Length));
                Assert.Equal((BasicDataType, _disks.DataId, "Basic data partition"), (p.GptType, p.GptId, p.GptName));
            });
    }

    [Fact]
    public void Skeleton_Gpt_WritesValidPrimaryAndBackupGptWithNewGuids()
    {
        string ws = NewWorkspace();
        var (rc, _) = RunMain("skeleton", "--disk", "0", "--workspace", ws);
        Assert.Equal(0, rc);
        string vhdx = Assert.Single(Directory.GetFiles(ws, "*.vhdx"));

        long sectors = ImagerDiskFixture.GptDiskSize / 512;
        byte[] primary = ReadVhdx(vhdx, 0, 34 * 512);
        // The backup entry array fills the 32 sectors before the last sector, which holds the
        // backup header, so reading 33 sectors from sectors - 33 gets both.
        byte[] backup = ReadVhdx(vhdx, (sectors - 33) * 512, 33 * 512);

        // A protective MBR has partition type 0xEE in its first entry and ends with the 55 AA
        // signature.
        Assert.Equal(0xEE, primary[450]);
        Assert.Equal(new byte[] { 0x55, 0xAA }, primary[510..512]);
        byte[] header = primary[512..1024];
        byte[] entries = primary[1024..];
        // The primary header sits at LBA 1, names the last LBA as its backup, and has its entries
        // at LBA 2. The backup header points the other way.
        GptAssert.HeaderValid(header, entries, myLba: 1, alternateLba: sectors - 1, entryLba: 2);
        GptAssert.HeaderValid(backup[(32 * 512)..], backup[..(32 * 512)], myLba: sectors - 1, alternateLba: 1, entryLba: sectors - 33);

        // The disk GUID and partition GUIDs must differ from the source, while the type GUIDs are
        // copied.
        Assert.NotEqual(_disks.DiskId, new Guid(header.AsSpan(56, 16)));
        Assert.Equal(EspType, new Guid(entries.AsSpan(0, 16)));
        Assert.NotEqual(_disks.EspId, new Guid(entries.AsSpan(16, 16)));
        // Each entry is 128 bytes: type at 0, unique id at 16, first LBA at 32 and last LBA at 40.
        // The last LBA is inclusive, so the second partition spans 32768 sectors (16 MiB).
        Assert.Equal(2048, BinaryPrimitives.ReadInt64LittleEndian(entries.AsSpan(32)));
        Assert.Equal(BasicDataType, new Guid(entries.AsSpan(128, 16)));
        Assert.Equal(12288, BinaryPrimitives.ReadInt64LittleEndian(entries.AsSpan(128 + 32)));
        Assert.Equal(12288 + 32768 - 1, BinaryPrimitives.ReadInt64LittleEndian(entries.AsSpan(128 + 40)));
        // A zero type GUID in the third slot means only two partitions were written.
        Assert.Equal(Guid.Empty, new Guid(entries.AsSpan(256, 16)));
    }

    [Fact]
    public void Skeleton_Mbr_KeepsBootCodeAndSignatureAndWritesPartitionTable()
    {
        string ws = NewWorkspace();
        var (rc, _) = RunMain("skeleton", "--disk", "1", "--workspace", ws);
        Assert.Equal(0, rc);
        byte[] sector = ReadVhdx(Assert.Single(Directory.GetFiles(ws, "*.vhdx")), 0, 512);

        // The boot code in the first 440 bytes and the disk signature at 440 are carried over from
        // the source MBR.
        Assert.Equal(_disks.MbrBootCode, sector[..440]);
        Assert.Equal(ImagerDiskFixture.MbrSignature, BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(440)));
        // The first table entry starts at 446: active flag 0x80, type 0x07 at 450, start LBA at
        // 454 and sector count at 458. Here the partition covers the whole disk after the first
        // 2048 sectors.
        Assert.Equal(0x80, sector[446]);
        Assert.Equal(0x07, sector[450]);
        Assert.Equal(2048u, BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(454)));
        Assert.Equal((uint)(ImagerDiskFixture.MbrDiskSize / 512 - 2048), BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(458)));
        // The second entry is all zero, so only one partition exists.
        Assert.Equal(new byte[16], sector[462..478]);
        Assert.Equal(new byte[] { 0x55, 0xAA }, sector[510..512]);
    }

    [Fact]
    public void Bitmap_CountsUsedClustersAsTheNtfsBitmapSays()
    {
        var (rc, output) = RunMain("bitmap", "C:");
        Assert.Equal(0, rc);
        Assert.Contains("--- Bitmap-Read OK ---", output);

        // Independent count: the $Bitmap file itself, limited to the volume's whole clusters.
        using var fs = File.OpenRead(_disks.GptImage);
        using var volume = new SubStream(fs, ImagerDiskFixture.DataOffset, ImagerDiskFixture.DataLength);
        byte[] boot = new byte[512];
        volume.ReadExactly(boot);
        // In the NTFS boot sector, sectors per cluster is at 0x0D and total sectors is a 64-bit
        // value at 0x28. The cluster size assumes 512-byte sectors, as the assertion below does.
        int sectorsPerCluster = boot[0x0D];
        long clusters = BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(0x28)) / sectorsPerCluster;
        using var ntfs = new NtfsFileSystem(volume);
        using var bitmapFile = ntfs.OpenFile("$Bitmap", FileMode.Open, FileAccess.Read);
        var ntfsBitmap = new byte[bitmapFile.Length];
        bitmapFile.ReadExactly(ntfsBitmap);
        // Bits go least significant first within each byte, so cluster i is byte i/8, bit i%8.
        // Only the first `clusters` bits count, because $Bitmap is padded past the last whole
        // cluster.
        long expectedUsed = Enumerable.Range(0, (int)clusters).LongCount(i => (ntfsBitmap[i / 8] & (1 << (i % 8))) != 0);

        var result = new VolumeBitmapReader().Read(@"\\.\C:");
        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal(512L * sectorsPerCluster, result.Value!.ClusterSizeBytes);
        Assert.Equal(clusters, result.Value.TotalClusters);
        Assert.Equal(expectedUsed, result.Value.UsedClusters);
        Assert.Equal(clusters - expectedUsed, result.Value.FreeClusters);
        Assert.True(expectedUsed > 768, "big.bin alone takes 768 clusters");
    }

    [Fact]
    public void BlockCopy_LeavesPartitionsUsedDataIdenticalInTheVhdx()
    {
        var layout = new PartitionLayoutReader().Read(0).Value!;
        string vhdx = Path.Combine(NewWorkspace(), "copy.vhdx");
        Assert.True(new VhdxSkeletonBuilder().Build(layout, vhdx).IsSuccess);

        var guidPath = new StringBuilder(50);
        // Gets the volume GUID path for C:, which is used below both as it is and, trimmed of its
        // trailing backslash, inside ShadowVolume.
        Assert.True(NativeMethods.GetVolumeNameForVolumeMountPoint(@"C:\", guidPath, 50));
        var sourceVolumes = new[]
        {
            new PreFlightChecker.SourceVolumeInfo("C:", guidPath.ToString(), ImagerDiskFixture.DataLength, 0, "NTFS", 0, 2),
        };
        // The volume itself stands in for its shadow copy.
        var shadows = new[] { new ShadowVolume(guidPath.ToString(), Guid.NewGuid(), guidPath.ToString().TrimEnd('\\'), Guid.NewGuid(), DateTime.UtcNow) };

        var result = new BlockCopyOrchestrator().Copy(layout, shadows, sourceVolumes, vhdx);

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal(2, result.Value!.PartitionsCopied);
        // A TotalBytesSparse above zero shows the NTFS partition was copied using its bitmap
        // rather than in full.
        Assert.True(result.Value.TotalBytesSparse > 0, "NTFS partition was not copied bitmap-guided");

        // The ESP is compared in full, but the data partition is compared only at clusters marked
        // used, since free clusters need not be copied.
        byte[] source = File.ReadAllBytes(_disks.GptImage);
        Assert.Equal(
            source.AsSpan((int)ImagerDiskFixture.EspOffset, (int)ImagerDiskFixture.EspLength).ToArray(),
            ReadVhdx(vhdx, ImagerDiskFixture.EspOffset, (int)ImagerDiskFixture.EspLength));

        byte[] copied = ReadVhdx(vhdx, ImagerDiskFixture.DataOffset, (int)ImagerDiskFixture.DataLength);
        var bitmap = new VolumeBitmapReader().Read(@"\\.\C:").Value!;
        // The LCN times the cluster size gives the byte offset in the partition. For example,
        // cluster 3 at 4096 bytes per cluster lies at 12288.
        for (long lcn = 0; lcn < bitmap.TotalClusters; lcn++)
        {
            if (!BitArrayCounter.IsBitSet(bitmap.Bitmap, lcn)) continue;
            int off = (int)(lcn * bitmap.ClusterSizeBytes);
            Assert.True(
                source.AsSpan((int)ImagerDiskFixture.DataOffset + off, (int)bitmap.ClusterSizeBytes)
                    .SequenceEqual(copied.AsSpan(off, (int)bitmap.ClusterSizeBytes)),
                $"used cluster {lcn} differs");
        }
        // Mounting the copy as NTFS shows the file system reads back: big.bin is intact and
        // gone.bin does not exist.
        using var ntfs = new NtfsFileSystem(new MemoryStream(copied));
        using var big = ntfs.OpenFile(@"data\big.bin", FileMode.Open, FileAccess.Read);
        var bigCopy = new byte[big.Length];
        big.ReadExactly(bigCopy);
        Assert.Equal(_disks.BigFile, bigCopy);
        Assert.False(ntfs.FileExists(@"data\gone.bin"));
    }

    [Fact]
    public void BlockCopier_ReadShorterThanOneCluster_FinishesTheRun()
    {
        // Two used 4 KiB clusters, but the device ends 100 bytes into the second one.
        var bitmap = new VolumeBitmapReader.VolumeBitmap("short", 4096, 2, 2, 0, 8192, new byte[] { 0b11 });
        // Opens a raw read handle on disk 2, the device that ends partway into its second cluster.
        using var handle = NativeMethods.CreateFileW(@"\\.\PhysicalDrive2", NativeMethods.GENERIC_READ,
            NativeMethods.FILE_SHARE_READ, IntPtr.Zero, NativeMethods.OPEN_EXISTING, 0, IntPtr.Zero);
        var dest = new MemoryStream();

        // Running on a worker thread lets a copier stuck waiting for the rest of the cluster show
        // up as a timeout instead of a hung test.
        var copy = Task.Run(() => new BlockCopier().CopyBitmapGuided(handle, dest, 0, bitmap));

        Assert.True(copy.Wait(TimeSpan.FromSeconds(20)), "CopyBitmapGuided does not finish");
        Assert.True(copy.Result.IsSuccess, copy.Result.ErrorMessage);
        // The destination holds exactly what the device returned, matching short.img byte for
        // byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(_disks.Dir, "short.img")), dest.ToArray());
    }

    [Fact]
    public void BadCommandLine_ExitsWithOneAndInvalidArgsCode()
    {
        // An unknown verb and a non-numeric disk number both exit with 1 and print
        // CLI_INVALID_ARGS.
        var (rc, output) = RunMain("frobnicate");
        Assert.Equal(1, rc);
        Assert.Contains("CLI_INVALID_ARGS", output);

        (rc, output) = RunMain("layout", "--disk", "zero");
        Assert.Equal(1, rc);
        Assert.Contains("CLI_INVALID_ARGS", output);
    }
}
