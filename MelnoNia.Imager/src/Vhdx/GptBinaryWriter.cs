using Serilog;

namespace MelnoNia.Imager.Vhdx;

/// <summary>
/// Builds raw GPT structures (primary and backup) for a VHDX disk, plus a protective MBR.
/// Writes them to a <see cref="VhdxImageFile"/> after the image is fully populated.
/// </summary>
internal static class GptBinaryWriter
{
    private const int SectorSize = 512;
    private const int GptHeaderUsedBytes = 92;
    private const int PartitionEntrySize = 128;
    private const int MaxPartitionEntries = 128;
    /// <summary>
    /// 32 sectors hold 128 entries of 128 bytes each (16384 bytes); the backup header sits right
    /// after them, in the last sector of the disk.
    /// </summary>
    private const int PartitionEntrySectors = MaxPartitionEntries * PartitionEntrySize / SectorSize; // 32
    private const int PrimaryAreaSectors = 1 + 1 + PartitionEntrySectors; // MBR + header + entries = 34
    private const int BackupAreaSectors = PartitionEntrySectors + 1;  // entries + header = 33

    internal sealed record GptData(byte[] PrimaryArea, byte[] BackupArea, long BackupOffset);

    /// <summary>
    /// The result is a byte image of both GPT areas plus the offset of the backup area. The image
    /// file itself is not touched here.
    /// </summary>
    internal static GptData Build(VhdxLayoutMapper.MappedLayout layout, long diskSizeBytes)
    {
        long diskSectors = diskSizeBytes / SectorSize;

        // Usable LBA range: first usable sector (right after primary GPT) and last usable
        // sector (right before backup GPT area at end of disk).
        long firstUsableLba = layout.GptStartingUsableOffset > 0
            ? layout.GptStartingUsableOffset / SectorSize
            : PrimaryAreaSectors;
        // The end offset is exclusive, so subtracting one sector gives the last included LBA. The
        // fallback leaves 34 sectors at the tail, one more than the 33 the backup area needs.
        long lastUsableLba = layout.GptUsableLength > 0
            ? (layout.GptStartingUsableOffset + layout.GptUsableLength) / SectorSize - 1
            : diskSectors - PrimaryAreaSectors;

        var partEntries = BuildPartitionEntries(layout);
        // The same entry bytes go into both copies, so one CRC serves both headers. A change to an
        // entry after this point would make both CRCs stale.
        uint partArrayCrc = ComputeCrc32(partEntries);

        var primaryHeader = BuildGptHeader(
            myLba: 1,
            alternateLba: diskSectors - 1,
            firstUsableLba: firstUsableLba,
            lastUsableLba: lastUsableLba,
            diskGuid: layout.NewDiskId,
            partEntryLba: 2,
            partArrayCrc: partArrayCrc);

        var backupHeader = BuildGptHeader(
            myLba: diskSectors - 1,
            alternateLba: 1,
            firstUsableLba: firstUsableLba,
            lastUsableLba: lastUsableLba,
            diskGuid: layout.NewDiskId,
            partEntryLba: diskSectors - PartitionEntrySectors - 1,
            partArrayCrc: partArrayCrc);

        // Primary area: sector 0 (MBR) + sector 1 (GPT header) + sectors 2..33 (part entries)
        // = 34 sectors = 17408 bytes
        var primaryArea = new byte[PrimaryAreaSectors * SectorSize];
        WriteMbr(primaryArea, diskSectors);
        Buffer.BlockCopy(primaryHeader, 0, primaryArea, SectorSize, primaryHeader.Length);
        Buffer.BlockCopy(partEntries, 0, primaryArea, 2 * SectorSize, partEntries.Length);

        // Backup area: sectors 0..31 (part entries) + sector 32 (GPT header) = 33 sectors = 16896 bytes
        var backupArea = new byte[BackupAreaSectors * SectorSize];
        Buffer.BlockCopy(partEntries, 0, backupArea, 0, partEntries.Length);
        Buffer.BlockCopy(backupHeader, 0, backupArea, PartitionEntrySectors * SectorSize, backupHeader.Length);

        // The backup area is the last 33 sectors: entries at diskSectors-33 and the header at
        // diskSectors-1. On a 1 GiB disk (2097152 sectors) it starts at byte 1073725440.
        long backupOffset = (diskSectors - BackupAreaSectors) * SectorSize;

        return new GptData(primaryArea, backupArea, backupOffset);
    }

    private static void WriteMbr(byte[] buf, long diskSectors)
    {
        // Protective MBR with one 0xEE partition covering the entire disk (LBA 1..end).
        // Windows requires this to recognise the disk as GPT.
        // Partition entry at offset 446.
        buf[446] = 0x00; // status: not bootable
        buf[447] = 0x00; // CHS start
        buf[448] = 0x02;
        buf[449] = 0x00;
        buf[450] = 0xEE; // type: GPT protective
        buf[451] = 0xFF; // CHS end
        buf[452] = 0xFF;
        buf[453] = 0xFF;
        WriteU32(buf, 454, 1); // LBA start = 1
        // The MBR size field is 32 bits, so disks past 2 TiB are capped at 0xFFFFFFFF sectors.
        uint mbrSize = diskSectors - 1 > uint.MaxValue ? uint.MaxValue : (uint)(diskSectors - 1);
        WriteU32(buf, 458, mbrSize);

        // Boot signature.
        buf[510] = 0x55;
        buf[511] = 0xAA;
    }

    private static byte[] BuildGptHeader(
        long myLba,
        long alternateLba,
        long firstUsableLba,
        long lastUsableLba,
        Guid diskGuid,
        long partEntryLba,
        uint partArrayCrc)
    {
        var buf = new byte[SectorSize];

        // Signature: "EFI PART"
        buf[0] = 0x45; buf[1] = 0x46; buf[2] = 0x49; buf[3] = 0x20;
        buf[4] = 0x50; buf[5] = 0x41; buf[6] = 0x52; buf[7] = 0x54;

        WriteU32(buf, 8, 0x00010000);    // revision 1.0
        // Only the first 92 bytes are covered by the header CRC. The rest of the sector stays
        // zero.
        WriteU32(buf, 12, GptHeaderUsedBytes); // header size
        // CRC at [16..19] — zeroed for computation, filled in last.
        WriteI64(buf, 24, myLba);
        WriteI64(buf, 32, alternateLba);
        WriteI64(buf, 40, firstUsableLba);
        WriteI64(buf, 48, lastUsableLba);

        // Guid.ToByteArray gives the mixed-endian layout that GPT stores on disk, so no byte
        // swapping is needed.
        Buffer.BlockCopy(diskGuid.ToByteArray(), 0, buf, 56, 16);

        WriteI64(buf, 72, partEntryLba);
        WriteU32(buf, 80, MaxPartitionEntries); // num entries
        WriteU32(buf, 84, PartitionEntrySize);
        WriteU32(buf, 88, partArrayCrc);

        // Compute header CRC with the CRC field zeroed.
        uint headerCrc = ComputeCrc32(buf.AsSpan(0, GptHeaderUsedBytes));
        WriteU32(buf, 16, headerCrc);

        return buf;
    }

    private static byte[] BuildPartitionEntries(VhdxLayoutMapper.MappedLayout layout)
    {
        var buf = new byte[MaxPartitionEntries * PartitionEntrySize]; // 16 KB

        var ordered = layout.Partitions.OrderBy(p => p.PartitionNumber).ToList();
        // If there are more than 128 partitions, the extra ones are dropped.
        for (int i = 0; i < ordered.Count && i < MaxPartitionEntries; i++)
        {
            var p = ordered[i];
            int off = i * PartitionEntrySize;

            Buffer.BlockCopy(p.GptType.ToByteArray(), 0, buf, off, 16);
            Buffer.BlockCopy(p.NewGptId.ToByteArray(), 0, buf, off + 16, 16);
            WriteI64(buf, off + 32, p.StartingOffset / SectorSize);
            // The ending LBA is inclusive. Example: start 1048576 with length 104857600 gives LBAs
            // 2048..206847.
            WriteI64(buf, off + 40, (p.StartingOffset + p.Length) / SectorSize - 1);
            // The attribute flags are copied unchanged from the layout.
            WriteU64(buf, off + 48, p.GptAttributes);
            // Partition name (UTF-16LE, up to 36 chars) is left empty.
        }

        return buf;
    }

    // ---- CRC32 (standard, IEEE 802.3, LSB-first with reflected poly) ----

    private static uint ComputeCrc32(ReadOnlySpan<byte> data)
    {
        // Standard reflected CRC-32: initial value all ones, with the final XOR applied below.
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return crc ^ 0xFFFFFFFF;
    }

    private static uint ComputeCrc32(byte[] data) => ComputeCrc32(data.AsSpan());

    // ---- Little-endian write helpers ----

    private static void WriteU32(byte[] buf, int off, uint v)
    {
        buf[off] = (byte)v;
        buf[off + 1] = (byte)(v >> 8);
        buf[off + 2] = (byte)(v >> 16);
        buf[off + 3] = (byte)(v >> 24);
    }

    private static void WriteI64(byte[] buf, int off, long v) => WriteU64(buf, off, (ulong)v);

    private static void WriteU64(byte[] buf, int off, ulong v)
    {
        for (int i = 0; i < 8; i++) buf[off + i] = (byte)(v >> (i * 8));
    }
}
