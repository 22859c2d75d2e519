namespace MelnoNia.Imager.Vhdx;

/// <summary>
/// Builds the MBR sector (512 bytes) for a VHDX disk with MBR partitioning.
/// Writes the 4-entry partition table with CHS and LBA values from the mapper.
/// Optionally includes boot code from the original disk (for WINPE bootstrap).
/// </summary>
internal static class MbrBinaryWriter
{
    private const int SectorSize = 512;
    private const int PartitionTableOffset = 446;
    private const int PartitionEntrySize = 16;

    /// <summary>
    /// Only the partitions numbered 1 to 4 get entries. Table slots follow the number order, so a
    /// gap in the numbering shifts later partitions into lower slots.
    /// </summary>
    internal static byte[] Build(MelnoNia.Imager.Disk.PartitionLayoutReader.DiskLayout layout, byte[]? bootstrapCode = null)
    {
        var buf = new byte[SectorSize];

        // Copy bootstrap code if provided (required for WINPE to boot).
        if (bootstrapCode != null && bootstrapCode.Length > 0)
            Buffer.BlockCopy(bootstrapCode, 0, buf, 0, Math.Min(PartitionTableOffset, bootstrapCode.Length));

        // Write partition table entries (offset 446, 16 bytes each, 4 entries max).
        var partitions = layout.Partitions
            .Where(p => p.PartitionNumber >= 1 && p.PartitionNumber <= 4)
            .OrderBy(p => p.PartitionNumber)
            .ToList();

        for (int i = 0; i < partitions.Count && i < 4; i++)
        {
            var p = partitions[i];
            int off = PartitionTableOffset + i * PartitionEntrySize;

            // Bootable flag (0x80 = bootable, 0x00 = not).
            buf[off + 0] = p.MbrBootIndicator == true ? (byte)0x80 : (byte)0x00;

            // CHS start (not meaningful for VHDX, set to max).
            buf[off + 1] = 0xFE; buf[off + 2] = 0xFF; buf[off + 3] = 0xFF;

            // Type indicator.
            buf[off + 4] = p.MbrType ?? 0x00;

            // CHS end (not meaningful, set to max).
            buf[off + 5] = 0xFE; buf[off + 6] = 0xFF; buf[off + 7] = 0xFF;

            // LBA start (offset 8, 4 bytes LE).
            WriteU32(buf, off + 8, (uint)(p.StartingOffset / SectorSize));

            // Partition length in sectors (offset 12, 4 bytes LE).
            WriteU32(buf, off + 12, (uint)(p.Length / SectorSize));
        }

        // MBR boot signature.
        buf[510] = 0x55;
        buf[511] = 0xAA;

        return buf;
    }

    private static void WriteU32(byte[] buf, int off, uint v)
    {
        buf[off + 0] = (byte)v;
        buf[off + 1] = (byte)(v >> 8);
        buf[off + 2] = (byte)(v >> 16);
        buf[off + 3] = (byte)(v >> 24);
    }
}
