/*
 * Checks GPT headers that the imager writes against the UEFI layout, recomputing both checksums
 * with its own CRC-32. HeaderValid reads the header size at offset 12 and the entry count and
 * entry size at 80 and 84, so only the bytes those fields cover go into each CRC.
 */
using System.Buffers.Binary;
using System.Text;
using Xunit;

namespace MelnoNia.Tests.Imager;

/// <summary>Checks a GPT header (signature, LBAs, header CRC and entry-array CRC) against its entries.</summary>
internal static class GptAssert
{
    public static void HeaderValid(byte[] header, byte[] entries, long myLba, long alternateLba, long entryLba)
    {
        Assert.Equal("EFI PART", Encoding.ASCII.GetString(header, 0, 8));
        int size = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
        // The header CRC is defined with its own field zeroed, so a copy is cleared at bytes 16 to
        // 19 first.
        byte[] zeroedCrc = header[..size];
        Array.Clear(zeroedCrc, 16, 4);
        Assert.Equal(Crc32(zeroedCrc), BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16)));
        Assert.Equal(myLba, BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(24)));
        Assert.Equal(alternateLba, BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(32)));
        Assert.Equal(entryLba, BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(72)));
        int count = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(80));
        int entrySize = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(84));
        // The entry-array CRC covers count × entrySize bytes, for example 128 × 128 = 16384.
        Assert.Equal(Crc32(entries[..(count * entrySize)]), BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(88)));
    }

    /// <summary>CRC-32 (IEEE 802.3); Crc32("123456789") = 0xCBF43926.</summary>
    public static uint Crc32(ReadOnlySpan<byte> data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            // This is the reflected polynomial processed one bit at a time. -(int)(crc & 1) is all
            // ones when the low bit is set and zero otherwise, so the polynomial is XORed in only
            // in that case.
            for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
        }
        // The final inversion matches the initial value of 0xFFFFFFFF.
        return ~crc;
    }
}
