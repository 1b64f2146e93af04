/*
 * Decodes a type-0 WBMP stream into one int per pixel in row-major order: 0 for a clear bit and
 * 0xFFFFFF for a set bit. ReadPixels reads the type byte, then the header field, width and height
 * as variable-length integers via ReadMultiByteInt. It checks the sizes before allocating, then
 * unpacks byte-padded rows. GetWidth and GetHeight report the dimensions from the last header
 * read.
 */
using System;
using System.IO;

namespace ChartDirector.Internal
{
    //========================================================================
    // Internal Class - WBMP
    // Reads images in the Wireless Bitmap (WBMP) file format. Only type 0 is
    // supported, which is an uncompressed black and white image with no
    // colour palette.
    //========================================================================
    internal class WbmpReader
    {
        private int width;
        private int height;

        //=================================================
        // Get an integer from the stream.
        //=================================================
        private static int ReadMultiByteInt(Stream stream)
        {
            int i = 0;
            int b;
            do
            {
                // Each byte adds its low 7 bits, and a set high bit means another byte follows.
                // The bytes 0x81 0x48 give 1*128 + 72 = 200.
                b = (int)stream.ReadByte();	//read()
                if (b < 0)
                    throw new System.IO.IOException("Invalid WBMP format - unexpected EOF");
                // Refusing to shift once i exceeds int.MaxValue >> 7 keeps the result from
                // overflowing.
                if (i > (int.MaxValue >> 7))
                    throw new System.IO.IOException("Invalid WBMP format - integer field too large");
                i = (i << 7) | (b & 0x7F);
            } while ((b & 0x80) != 0);
            return i;
        }


        //======================================================
        // Read the WBMP from a stream etc..
        //======================================================
        internal int[] ReadPixels(Stream stream)
        {
            //
            // Check the WBMP Type
            //
            int wbmpType = (int)stream.ReadByte(); // read()
            // An empty stream returns -1 here, which also fails this check.
            if (wbmpType != 0)
                throw new System.IO.IOException("Invalid WBMP format - WBMP type is " +
                                         wbmpType + "???");

            //
            // Get the extra WBMP fields
            //
            int fixedHeaderField = WbmpReader.ReadMultiByteInt(stream);
            this.width = Math.Max(0, WbmpReader.ReadMultiByteInt(stream));
            this.height = Math.Max(0, WbmpReader.ReadMultiByteInt(stream));

            //
            // Create the BMP
            //
            long pixelCount = (long)width * height;
            // Rows are padded to whole bytes, so width 10 needs 2 bytes per row.
            long rowBytesLong = ((long)width + 7) / 8;
            long dataSize = rowBytesLong * height;
            // The sizes are checked in 64-bit arithmetic before any array is allocated.
            if ((pixelCount > int.MaxValue) || (dataSize > int.MaxValue))
                throw new System.IO.IOException("Invalid WBMP format - image size " + width + " x " + height + " is too large");

            if (width == 0 || height == 0)
                return new int[0];		// return an empty array if no data

            // For seekable streams, missing pixel data is detected before the pixel array is
            // allocated.
            if (stream.CanSeek && (stream.Length - stream.Position < dataSize))
                throw new System.IO.IOException("Invalid WBMP format - unexpected EOF");

            int[] pix = new int[(int)pixelCount];

            //
            // Try to read data
            //
            int rowBytes = (int)rowBytesLong;
            byte[] stuff = new byte[(int)dataSize];
            int targ = stuff.Length;
            if (ArrayUtil.ReadFully(stream, stuff, 0, targ) != targ)
                throw new System.IO.IOException("Invalid WBMP format - unexpected EOF");

            //
            // create the pixel array
            //
            int idx = 0;
            for (int i = 0; i < height; i++)
            {
                int k = i * rowBytes;
                for (int j = 0; j < rowBytes; j++)
                {
                    int inbit = stuff[k + j];
                    // Bits are read most significant first, and the last byte of a row yields only
                    // width - 8*j pixels. With width 10 the second byte gives 2 pixels, and its
                    // padding bits are skipped.
                    for (int l = Math.Min(8, width - j * 8), l1 = 0; l1 < l; l1++)
                        pix[idx++] = ((inbit >> (7 - l1)) & 1) == 0 ? 0 : 0xffffff; // Black / White
                }
            }
            return pix;
        }

        //
        // Get the bmp width in pixels as an int
        //
        internal int GetWidth()
        {
            // Zero until ReadPixels has parsed a header.
            return this.width;
        }

        //
        // Get the bmp height in pixels as an int
        //
        internal int GetHeight()
        {
            return this.height;
        }
    }
}
