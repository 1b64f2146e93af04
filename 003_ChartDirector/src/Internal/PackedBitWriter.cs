/*
 * Writes a 1-bit-per-pixel image: two zero bytes, the width and row count as variable-length
 * integers, then each row's low pixel bits packed most significant first and padded to a whole
 * byte.
 */
namespace ChartDirector.Internal;

using System.IO;

internal class PackedBitWriter
{
    private static void WriteVarInt(Stream stream, int value)
    {
        int byteCount;
        // Big-endian base-128: every byte except the last has its high bit set. Width 300 takes
        // two bytes, 0x82 then 0x2C. A negative value takes five.
        if ((value & 0xF0000000) != 0)
        {
            byteCount = 5;
        }
        else if ((value & 0xFE00000) != 0)
        {
            byteCount = 4;
        }
        else if ((value & 0x1FC000) != 0)
        {
            byteCount = 3;
        }
        else if ((value & 0x3F80) != 0)
        {
            byteCount = 2;
        }
        else
        {
            byteCount = 1;
        }
        if (byteCount >= 5)
        {
            stream.WriteByte((byte)(((value >> 28) & 15) | 128));
        }
        if (byteCount >= 4)
        {
            stream.WriteByte((byte)(((value >> 21) & 127) | 128));
        }
        if (byteCount >= 3)
        {
            stream.WriteByte((byte)(((value >> 14) & 127) | 128));
        }
        if (byteCount >= 2)
        {
            stream.WriteByte((byte)(((value >> 7) & 127) | 128));
        }
        stream.WriteByte((byte)(value & 127));
    }

    internal static void WritePacked(Stream stream, byte[] pixels, int width)
    {
        stream.WriteByte((byte)0);
        stream.WriteByte((byte)0);
        PackedBitWriter.WriteVarInt(stream, width);
        // The row count is pixels.Length / width with any remainder dropped; zero width gives zero
        // rows.
        int rows = width == 0 ? 0 : pixels.Length / width;
        PackedBitWriter.WriteVarInt(stream, rows);
        for (int y = 0; y < rows; y++)
        {
            int start = y * width;
            int bitCount = 0;
            byte packed = 0;
            for (int x = start; x < start + width; x++)
            {
                packed <<= 1;
                packed |= (byte)(pixels[x] & 1);
                if ((bitCount = bitCount + 1) >= 8)
                {
                    stream.WriteByte(packed);
                    packed = 0;
                    bitCount = 0;
                }
            }
            if (bitCount > 0)
            {
                // A partial last byte is left-aligned: with width 10, each row ends with 2 bits in
                // the top of its second byte.
                packed <<= 8 - bitCount;
                stream.WriteByte(packed);
            }
        }
    }
}
