/*
 * Writes a type-0 WBMP: two zero header bytes, the width and height as variable-length integers
 * with 7 bits per byte, then each row packed most significant bit first into whole bytes. This is
 * the layout WbmpReader parses.
 */
using System.IO;

namespace ChartDirector.Internal
{
    //****************************************************************************
    // Writes images in the WBMP format
    //****************************************************************************
    internal class VarIntBitWriter
    {
        //========================================================================
        // Support methods
        //========================================================================
        private static void WriteMultiByteInt(Stream os, int n)
        {
            int count;
            // The byte count follows the highest occupied 7-bit group, so 200 (bit 7 set) needs 2
            // bytes.
            if ((n & 0xf0000000) != 0)
                count = 5;
            else
                if ((n & 0x0fe00000) != 0)
                count = 4;
            else
                    if ((n & 0x001fc000) != 0)
                count = 3;
            else
                        if ((n & 0x00003f80) != 0)
                count = 2;
            else
                            count = 1;

            // Every leading byte carries 7 bits with its high bit set, and only the final byte has
            // it clear. For 200 the bytes are 0x81 then 0x48.
            if (count >= 5)
                os.WriteByte((byte)((n >> 28) & 0xf | 0x80));
            if (count >= 4)
                os.WriteByte((byte)((n >> 21) & 0x7f | 0x80));
            if (count >= 3)
                os.WriteByte((byte)((n >> 14) & 0x7f | 0x80));
            if (count >= 2)
                os.WriteByte((byte)((n >> 7) & 0x7f | 0x80));
            os.WriteByte((byte)(n & 0x7f));
        }

        //========================================================================
        // WBMP Support code
        //========================================================================

        //
        // Write out the WBMP data
        // type 0 (uncompressed, black and white), Fixed header, width and height
        //
        internal static void WriteBitPackedRows(Stream os, byte[] data, int width)
        {
            os.WriteByte((byte)0);			// type
            os.WriteByte((byte)0);			// fixed header
            VarIntBitWriter.WriteMultiByteInt(os, width);					// width
            // data holds one byte per pixel. Height is data.Length / width, so a trailing partial
            // row is dropped, and width 0 writes no rows.
            int height = width == 0 ? 0 : data.Length / width;
            VarIntBitWriter.WriteMultiByteInt(os, height);					// height

            //
            // Write the pixel data, one byte per 8 pixels.
            //
            for (int y = 0; y < height; ++y)
            {
                int lineOfs = y * width;
                int cnt = 0;
                byte writeByte = 0;
                for (int i = lineOfs; i < lineOfs + width; ++i)
                {
                    writeByte <<= 1;
                    // Only the low bit of each data byte is used, and the row's first pixel ends
                    // up in the most significant bit.
                    writeByte |= (byte)(data[i] & 1);
                    if (++cnt >= 8)
                    {
                        os.WriteByte(writeByte);
                        writeByte = 0;
                        cnt = 0;
                    }
                }
                if (cnt > 0)
                {
                    // A partial last byte is shifted so its pixels start at the top bit, with zero
                    // padding below, matching how WbmpReader skips padding.
                    writeByte <<= (8 - cnt);
                    os.WriteByte(writeByte);
                }
            }
        }
    }
}
