using System.Numerics;

namespace MelnoNia.Imager.Disk;

/// <summary>
/// Counting von gesetzten Bits in einer Byte-Bitmap.
///
/// Konvention:
/// Bit i liegt im Byte i/8, Bit-Position i%8 (LSB-first).
/// "Gesetzt" = 1 = benutzt.
/// Letztes Byte ggf. mit Padding-Bits, die ignoriert werden muessen.
/// </summary>
public static class BitArrayCounter
{
    /// <summary>
    /// Zaehlt gesetzte Bits in den ersten <paramref name="totalBits"/> Bits der Bitmap.
    /// Padding-Bits im letzten Byte (Bit-Position >= totalBits) werden ignoriert.
    /// </summary>
    public static long CountSetBits(byte[] bitmap, long totalBits)
    {
        ArgumentNullException.ThrowIfNull(bitmap);

        if (totalBits < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(totalBits), "totalBits darf nicht negativ sein");
        }

        long bitmapBits = bitmap.Length * 8L;
        // This check also makes sure bitmap[fullBytes] exists whenever a remainder is left over,
        // so the final partial-byte read cannot go out of range.
        if (totalBits > bitmapBits)
        {
            throw new ArgumentOutOfRangeException(
                nameof(totalBits),
                $"totalBits ({totalBits}) > bitmap-Kapazitaet ({bitmapBits})");
        }

        if (totalBits == 0)
        {
            return 0;
        }

        long count = 0;
        long fullBytes = totalBits / 8;

        // Performance-Optimum: 4-Byte-Loop mit BitOperations.PopCount
        long limit4 = fullBytes / 4;

        for (long idx = 0; idx < limit4; idx++)
        {
            int offset = (int)(idx * 4);
            // The four bytes are joined little-endian into one word. PopCount ignores bit order,
            // so the result is the same as counting the four bytes one by one.
            uint v = (uint)(bitmap[offset]
                | (bitmap[offset + 1] << 8)
                | (bitmap[offset + 2] << 16)
                | (bitmap[offset + 3] << 24));
            count += BitOperations.PopCount(v);
        }

        // Restliche volle Bytes
        for (long idx = limit4 * 4; idx < fullBytes; idx++)
        {
            count += BitOperations.PopCount(bitmap[idx]);
        }

        // Parsing-Rest: nur erste (totalBits % 8) Bits aus naechstem Byte
        int remainder = (int)(totalBits % 8);
        if (remainder > 0)
        {
            byte lastByte = bitmap[fullBytes];
            // Example: totalBits 13 gives fullBytes 1, remainder 5 and mask 0x1F. Only bits 0 to 4
            // of byte 1 are counted, and padding bits 5 to 7 are dropped.
            byte mask = (byte)((1 << remainder) - 1);
            count += BitOperations.PopCount((uint)(lastByte & mask));
        }

        return count;
    }

    /// <summary>
    /// Prueft ob ein bestimmtes Bit gesetzt ist.
    /// </summary>
    public static bool IsBitSet(byte[] bitmap, long bitIndex)
    {
        ArgumentNullException.ThrowIfNull(bitmap);

        if (bitIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bitIndex));
        }

        long byteOffset = bitIndex / 8;
        int bitOffset = (int)(bitIndex % 8);

        // The byte index is compared rather than the bit index, so every bit of the last byte
        // counts as in range, including padding bits.
        if (byteOffset >= bitmap.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(bitIndex), $"bitIndex {bitIndex} ausserhalb bitmap-Kapazitaet");
        }

        return (bitmap[byteOffset] & (1 << bitOffset)) != 0;
    }
}
