/*
 * Tests the imager's pure layout helpers without any disk. They cover how VhdxLayoutMapper
 * rewrites a GPT layout, how the GPT and MBR writers lay out bytes, how bitmap bits are counted,
 * and how a Windows drive-layout buffer is parsed. Layouts and entries are built in code through
 * positional record constructors. The parser's input is copied into unmanaged memory because it
 * reads from an IntPtr.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using MelnoNia.Imager.Disk;
using MelnoNia.Imager.Vhdx;
using Xunit;
using DiskLayout = MelnoNia.Imager.Disk.PartitionLayoutReader.DiskLayout;
using PartitionEntry = MelnoNia.Imager.Disk.PartitionLayoutReader.PartitionEntry;
using PartitionStyle = MelnoNia.Imager.Disk.PartitionLayoutReader.PartitionStyle;

namespace MelnoNia.Tests.Imager;

public sealed class ImagerRuleTests
{
    /// <summary>
    /// The well-known GPT type GUIDs of an EFI system partition and a Windows basic data partition.
    /// </summary>
    private static readonly Guid EspType = new("c12a7328-f81f-11d2-ba4b-00a0c93ec93b");
    private static readonly Guid BasicDataType = new("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");
    /// <summary>
    /// Bit 63, the top bit of the 64-bit GPT attribute field.
    /// </summary>
    private const ulong NoAutoMount = 0x8000000000000000UL;

    /// <summary>
    /// Only the GPT fields are filled in, the MBR type and boot flag are null, and each call gets a
    /// new random partition GUID.
    /// </summary>
    private static PartitionEntry Gpt(uint number, long offset, long length, Guid type, ulong attributes) =>
        new(number, offset, length, false, null, null, type, Guid.NewGuid(), attributes, null);

    /// <summary>
    /// The MBR counterpart: type and boot flag set, every GPT field null.
    /// </summary>
    private static PartitionEntry Mbr(uint number, long offset, long length, byte type, bool boot) =>
        new(number, offset, length, false, type, boot, null, null, null, null);

    /// <summary>
    /// A 1 GiB disk (2,097,152 sectors) whose usable area starts at LBA 34 (17408 bytes). It is
    /// 2,097,152 - 67 sectors long, so the last usable LBA is sectors - 34, with room for 128
    /// entries.
    /// </summary>
    private static DiskLayout GptLayout(params PartitionEntry[] parts) =>
        new(0, 1L << 30, PartitionStyle.Gpt, null, null, Guid.NewGuid(), 34 * 512, (1L << 30) - 67 * 512, 128, parts);

    [Fact]
    public void GptBinaryWriter_HeadersAndEntryArraysCarryMatchingCrcs()
    {
        // Checks the test's own CRC-32 helper against the standard check value for "123456789"
        // before using it on the headers.
        Assert.Equal(0xCBF43926u, GptAssert.Crc32("123456789"u8));
        // Partitions are given out of number order so that the writer's ordering is tested.
        var mapped = VhdxLayoutMapper.Map(GptLayout(
            Gpt(2, 17L << 20, 100L << 20, BasicDataType, 0),
            Gpt(1, 1L << 20, 16L << 20, EspType, 0)));

        var gpt = GptBinaryWriter.Build(mapped, 1L << 30);

        long sectors = (1L << 30) / 512;
        // The backup entry array fills 32 sectors (128 entries × 128 bytes = 16384 bytes) just
        // before the backup header in the last sector, so it starts at sectors - 33.
        Assert.Equal((sectors - 33) * 512, gpt.BackupOffset);
        // The primary area is laid out as LBA 0, then the header at byte 512 (LBA 1), then the
        // entry array from byte 1024 (LBA 2).
        byte[] entries = gpt.PrimaryArea[1024..];
        // The arguments are the header, its entry array, its own LBA, the other header's LBA and
        // the LBA of its entries. The primary header points to the last sector, and the backup
        // header points back to LBA 1.
        GptAssert.HeaderValid(gpt.PrimaryArea[512..1024], entries, 1, sectors - 1, 2);
        GptAssert.HeaderValid(gpt.BackupArea[(32 * 512)..], gpt.BackupArea[..(32 * 512)], sectors - 1, 1, sectors - 33);
        Assert.Equal(entries, gpt.BackupArea[..(32 * 512)]);
        // Entries are written in partition-number order with inclusive end LBAs.
        Assert.Equal(EspType, new Guid(entries.AsSpan(0, 16)));
        // The ESP's 1 MiB start is LBA 2048, and its 16 MiB length is 32768 sectors, so the
        // inclusive end is 34815. The first and last LBA sit at entry offsets 32 and 40.
        Assert.Equal((2048L, 2048L + 32768 - 1),
            (BinaryPrimitives.ReadInt64LittleEndian(entries.AsSpan(32)), BinaryPrimitives.ReadInt64LittleEndian(entries.AsSpan(40))));
        // Header offsets 40 and 48 hold the first and last usable LBA, and they match the source
        // layout's usable range.
        Assert.Equal(34L, BinaryPrimitives.ReadInt64LittleEndian(gpt.PrimaryArea.AsSpan(512 + 40)));
        Assert.Equal(sectors - 34, BinaryPrimitives.ReadInt64LittleEndian(gpt.PrimaryArea.AsSpan(512 + 48)));
    }

    [Fact]
    public void VhdxLayoutMapper_NewGuidsAndNoAutoMountClearedOnlyOnBasicData()
    {
        // Both partitions carry bit 63 and bit 0, so the test can show which bits survive on which
        // type.
        var source = GptLayout(
            Gpt(1, 1L << 20, 16L << 20, EspType, NoAutoMount | 1),
            Gpt(2, 17L << 20, 100L << 20, BasicDataType, NoAutoMount | 1));

        var mapped = VhdxLayoutMapper.Map(source);

        Assert.NotEqual(source.GptDiskId, mapped.NewDiskId);
        // No mapped partition may reuse any source partition GUID, so the copy does not clash with
        // the original disk.
        Assert.All(mapped.Partitions, p => Assert.DoesNotContain(source.Partitions, s => s.GptId == p.NewGptId));
        // The ESP keeps bit 63, while the basic data partition drops only that bit and keeps bit
        // 0.
        Assert.Equal(NoAutoMount | 1, mapped.Partitions[0].GptAttributes);
        Assert.Equal(1UL, mapped.Partitions[1].GptAttributes);
        Assert.Equal((17L << 20, 100L << 20), (mapped.Partitions[1].StartingOffset, mapped.Partitions[1].Length));
        // Mapping works only on GPT layouts, and an MBR layout throws.
        Assert.Throws<InvalidOperationException>(() => VhdxLayoutMapper.Map(source with { Style = PartitionStyle.Mbr }));
    }

    [Fact]
    public void MbrBinaryWriter_CopiesBootCodeAndWritesPrimaryEntries()
    {
        // 500 patterned bytes, more than the 446 the MBR can hold, so only the first 446 must be
        // copied.
        byte[] bootCode = Enumerable.Range(0, 500).Select(i => (byte)(i * 7)).ToArray();
        var layout = new DiskLayout(0, 1L << 30, PartitionStyle.Mbr, 0x12345678, 0, null, null, null, null, new[]
        {
            Mbr(2, 101L << 20, 200L << 20, 0x07, false),
            Mbr(1, 1L << 20, 100L << 20, 0x07, true),
            Mbr(5, 400L << 20, 10L << 20, 0x07, false),
        });

        byte[] sector = MbrBinaryWriter.Build(layout, bootCode);

        Assert.Equal(bootCode[..446], sector[..446]);
        // Slot 1 (byte 446) holds partition 1 with boot flag 0x80, type 0x07, start LBA 1 MiB /
        // 512 = 2048 and 100 MiB / 512 = 204800 sectors.
        Assert.Equal((0x80, 0x07, 2048u, 204800u),
            (sector[446], sector[450], BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(454)), BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(458))));
        // Slot 2 (byte 462) holds partition 2 with no boot flag and a start LBA of 101 × 2048 =
        // 206848.
        Assert.Equal((0x00, (uint)(101 * 2048)), (sector[462], BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(470))));
        // Slots 3 and 4 stay zero, so partition 5 is not written into the table.
        Assert.Equal(new byte[32], sector[478..510]);
        Assert.Equal(new byte[] { 0x55, 0xAA }, sector[510..]);
        // Without boot code the first 446 bytes are zero.
        Assert.Equal(new byte[446], MbrBinaryWriter.Build(layout)[..446]);
    }

    [Fact]
    public void BitArrayCounter_CountsOnlyTheFirstTotalBits()
    {
        // Bytes 0 to 3 set bits 0 to 31. The byte 0x0F sets bits 32 to 35, and the final 0xFF sets
        // bits 40 to 47, so bits are read from the lowest bit of each byte first.
        byte[] bitmap = { 0xFF, 0xFF, 0xFF, 0xFF, 0x0F, 0xFF };
        // For 43 bits: 32 + bits 32 to 35 + bits 40 to 42 = 39.
        Assert.Equal(32 + 4 + 3, BitArrayCounter.CountSetBits(bitmap, 43));
        Assert.Equal(44, BitArrayCounter.CountSetBits(bitmap, 48));
        Assert.Equal(0, BitArrayCounter.CountSetBits(bitmap, 0));
        // The six bytes hold only 48 bits, so asking for 49 throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => BitArrayCounter.CountSetBits(bitmap, 49));
        // Bit 35 is the 0x08 bit of byte 4 (set), and bit 36 is its 0x10 bit (clear).
        Assert.True(BitArrayCounter.IsBitSet(bitmap, 35));
        Assert.False(BitArrayCounter.IsBitSet(bitmap, 36));
    }

    [Fact]
    public void ParseLayoutBuffer_ReadsWindowsLayoutBytesAndSkipsEmptySlots()
    {
        Guid diskId = Guid.NewGuid(), partId = Guid.NewGuid();
        // A 48-byte DRIVE_LAYOUT_INFORMATION_EX header with two 144-byte PARTITION_INFORMATION_EX
        // slots. The second slot stays all zero, and the parser must drop it.
        byte[] gpt = new byte[48 + 2 * 144];
        // Style 1 is GPT, followed by the slot count of 2. The GPT disk GUID, usable offset,
        // usable length and maximum entry count follow from offset 8.
        BinaryPrimitives.WriteUInt32LittleEndian(gpt, 1);
        BinaryPrimitives.WriteUInt32LittleEndian(gpt.AsSpan(4), 2);
        diskId.TryWriteBytes(gpt.AsSpan(8));
        BinaryPrimitives.WriteInt64LittleEndian(gpt.AsSpan(24), 17408);
        BinaryPrimitives.WriteInt64LittleEndian(gpt.AsSpan(32), 1000000);
        BinaryPrimitives.WriteUInt32LittleEndian(gpt.AsSpan(40), 128);
        var e = gpt.AsSpan(48, 144);
        // The entry holds the style, then the offset at 8, the length at 16, the number at 24 and
        // the service-partition flag at 29. The GPT type, id, attributes and UTF-16 name sit at
        // 32, 48, 64 and 72.
        BinaryPrimitives.WriteUInt32LittleEndian(e, 1);
        BinaryPrimitives.WriteInt64LittleEndian(e[8..], 1 << 20);
        BinaryPrimitives.WriteInt64LittleEndian(e[16..], 16 << 20);
        BinaryPrimitives.WriteUInt32LittleEndian(e[24..], 1);
        e[29] = 1;
        EspType.TryWriteBytes(e[32..]);
        partId.TryWriteBytes(e[48..]);
        BinaryPrimitives.WriteUInt64LittleEndian(e[64..], NoAutoMount);
        Encoding.Unicode.GetBytes("EFI system partition", e[72..]);

        var layout = Parse(gpt);

        Assert.Equal((PartitionStyle.Gpt, (Guid?)diskId, (long?)17408, (long?)1000000, (uint?)128, (uint?)null),
            (layout.Style, layout.GptDiskId, layout.GptStartingUsableOffset, layout.GptUsableLength, layout.GptMaxPartitionCount, layout.MbrSignature));
        var p = Assert.Single(layout.Partitions);
        Assert.Equal((1u, 1L << 20, 16L << 20, true), (p.PartitionNumber, p.StartingOffset, p.Length, p.IsServicePartition));
        Assert.Equal(((Guid?)EspType, (Guid?)partId, (ulong?)NoAutoMount, "EFI system partition", (byte?)null),
            (p.GptType, p.GptId, p.GptAttributes, p.GptName, p.MbrType));

        // The style at offset 0 is left zero (MBR) with one slot. The disk signature is at 8, and
        // the slot's MBR type and boot indicator are at bytes 32 and 33.
        byte[] mbr = new byte[48 + 144];
        BinaryPrimitives.WriteUInt32LittleEndian(mbr.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(mbr.AsSpan(8), 0xC0FFEE42);
        BinaryPrimitives.WriteInt64LittleEndian(mbr.AsSpan(48 + 8), 1 << 20);
        BinaryPrimitives.WriteInt64LittleEndian(mbr.AsSpan(48 + 16), 100 << 20);
        BinaryPrimitives.WriteUInt32LittleEndian(mbr.AsSpan(48 + 24), 1);
        mbr[48 + 32] = 0x07;
        mbr[48 + 33] = 1;

        layout = Parse(mbr);

        Assert.Equal((PartitionStyle.Mbr, (uint?)0xC0FFEE42, (Guid?)null), (layout.Style, layout.MbrSignature, layout.GptDiskId));
        p = Assert.Single(layout.Partitions);
        Assert.Equal(((byte?)0x07, (bool?)true, (Guid?)null), (p.MbrType, p.MbrBootIndicator, p.GptType));
    }

    private static DiskLayout Parse(byte[] bytes)
    {
        // ParseLayoutBuffer reads from a native pointer, so the bytes are copied into unmanaged
        // memory, which is freed in finally whether or not parsing throws.
        IntPtr buffer = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            return PartitionLayoutReader.ParseLayoutBuffer(buffer, 3, 1L << 30);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
