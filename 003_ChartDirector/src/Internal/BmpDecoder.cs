/*
 * Decodes a BMP byte array into pixel values kept in this object's fields. Decode reads the file
 * header, then either the 12 byte core header or a header of 40 bytes or more, and sets up the bit
 * field masks and the palette. It then checks that the pixel data fits in the array and converts
 * it row by row. GetWidth, GetHeight and GetPixels are meant to be called after Decode returns
 * true; after a false return GetPixels gives null.
 */
namespace ChartDirector.Internal
{
    //
    // Decodes Windows BMP images (1, 4, 8, 16, 24 and 32 bits per pixel, uncompressed or with bit
    // fields, bottom-up or top-down) into one int per pixel in row-major order, in the library's
    // color format: 0xAARRGGBB with the alpha byte inverted (0 is opaque).
    //
    internal class BmpDecoder
    {
        private int width;
        private int height;
        private int[] pixels;

        /// <summary>
        /// Little-endian read with no bounds check; the callers in Decode check the array length
        /// before reading each header field.
        /// </summary>
        private static int ReadInt(byte[] data, int pos)
        {
            return data[pos] | (data[pos + 1] << 8) | (data[pos + 2] << 16) | (data[pos + 3] << 24);
        }

        private static int ReadShort(byte[] data, int pos)
        {
            return data[pos] | (data[pos + 1] << 8);
        }

        // Shift and scale of a bit field mask, giving an 8 bit value
        private static int ExtractField(int value, int mask)
        {
            if (mask == 0)
            {
                return -1;
            }
            // Keeps only the bits under the mask; the unsigned types let a mask with the top bit
            // set shift right without sign extension.
            uint bits = (uint)(value & mask);
            uint m = (uint)mask;
            // Shifts mask and value together until the mask's lowest set bit reaches bit 0.
            while ((m & 1) == 0)
            {
                m >>= 1;
                bits >>= 1;
            }
            // Scales the field from 0..m to 0..255, rounding below 255: with a 5 bit mask (m =
            // 31), 16 gives (4080 + 15) / 31 = 132 and 31 gives 255. From 255 up the quotient is
            // truncated, so an 8 bit field passes through unchanged.
            return (m >= 255) ? (int)(bits * 255 / m) : (int)((bits * 255 + m / 2) / m);
        }

        //
        // Decodes the BMP file in data. With useAlpha, a 32 bit image takes its alpha from the fourth
        // byte of each pixel, unless every pixel has 0 there (the byte is then unused). Returns false
        // if the data is not a BMP image this decoder can read.
        //
        internal bool Decode(byte[] data, bool useAlpha)
        {
            pixels = null;
            if (data == null || data.Length < 26 || data[0] != 'B' || data[1] != 'M')
            {
                return false;
            }
            int dataOffset = ReadInt(data, 10);
            int headerSize = ReadInt(data, 14);
            int bitCount;
            int compression = 0;
            int colorCount = 0;
            bool topDown = false;
            if (headerSize == 12)
            {
                width = ReadShort(data, 18);
                height = ReadShort(data, 20);
                bitCount = ReadShort(data, 24);
            }
            else
            {
                // The extended header fields read below reach byte 49, and the bit field masks
                // start at byte 54.
                if (headerSize < 40 || data.Length < 14 + 40)
                {
                    return false;
                }
                width = ReadInt(data, 18);
                height = ReadInt(data, 22);
                bitCount = ReadShort(data, 28);
                compression = ReadInt(data, 30);
                colorCount = ReadInt(data, 46);
                if (height < 0)
                {
                    height = -height;
                    topDown = true;
                }
            }
            // Accepts only uncompressed (0) or bit field (3) data. The pixel count cap keeps the
            // pixel array and its byte size within int range.
            if (width <= 0 || height <= 0 || (long)width * height > int.MaxValue / 4 || (compression != 0 && compression != 3))
            {
                return false;
            }

            // bit field masks: in the header (V4/V5) or following a 40 byte header
            int redMask = 0xff0000;
            int greenMask = 0xff00;
            int blueMask = 0xff;
            int alphaMask = 0;
            if (bitCount == 16)
            {
                // These are the 5-5-5 defaults for 16 bit pixels without bit fields.
                redMask = 0x7c00;
                greenMask = 0x3e0;
                blueMask = 0x1f;
            }
            if (compression == 3)
            {
                // The masks start right after a 40 byte info header, so the same offsets serve V4
                // and V5 headers, which hold them inside the header.
                int maskPos = 14 + 40;
                if (maskPos + 12 > data.Length)
                {
                    return false;
                }
                redMask = ReadInt(data, maskPos);
                greenMask = ReadInt(data, maskPos + 4);
                blueMask = ReadInt(data, maskPos + 8);
                if (headerSize >= 56 && maskPos + 16 <= data.Length)
                {
                    alphaMask = ReadInt(data, maskPos + 12);
                }
            }
            else if (bitCount == 32)
            {
                // For 32 bit pixels without bit fields, the top byte is read as alpha.
                alphaMask = unchecked((int)0xff000000);
            }
            if (!useAlpha)
            {
                alphaMask = 0;
            }

            // color table for paletted images
            int[] palette = null;
            if (bitCount <= 8)
            {
                // Core headers store palette entries as 3 byte triples; info headers use 4 bytes
                // with a trailing reserved byte. Both keep the colours in blue, green, red order.
                int entrySize = (headerSize == 12) ? 3 : 4;
                int tablePos = 14 + headerSize;
                if (colorCount <= 0 || colorCount > (1 << bitCount))
                {
                    colorCount = 1 << bitCount;
                }
                // The palette gets all 2^bitCount slots so that any index in the pixel data is
                // valid. Slots the table does not fill stay 0.
                palette = new int[1 << bitCount];
                for (int i = 0; i < colorCount && tablePos + i * entrySize + 2 < data.Length; ++i)
                {
                    int p = tablePos + i * entrySize;
                    palette[i] = (data[p + 2] << 16) | (data[p + 1] << 8) | data[p];
                }
            }
            else if (bitCount != 16 && bitCount != 24 && bitCount != 32)
            {
                return false;
            }

            // Each row is padded to a multiple of 4 bytes: a 10 pixel row at 24 bits is 240 bits,
            // which gives (240 + 31) / 32 * 4 = 32 bytes.
            int stride = ((width * bitCount + 31) / 32) * 4;
            // The last row needs only its pixel bytes, not its padding.
            if (dataOffset < 0 || (long)dataOffset + (long)stride * (height - 1) + (width * bitCount + 7) / 8 > data.Length)
            {
                return false;
            }

            pixels = new int[width * height];
            bool hasAlpha = false;
            for (int row = 0; row < height; ++row)
            {
                // Bottom-up files store the image's top row last.
                int pos = dataOffset + (topDown ? row : height - 1 - row) * stride;
                int target = row * width;
                for (int col = 0; col < width; ++col)
                {
                    int c;
                    switch (bitCount)
                    {
                        case 1:
                            // The most significant bit holds the leftmost pixel.
                            c = palette[(data[pos + (col >> 3)] >> (7 - (col & 7))) & 1];
                            break;
                        case 4:
                            // The high nibble holds the even, left pixel.
                            c = palette[(data[pos + (col >> 1)] >> (((col & 1) == 0) ? 4 : 0)) & 15];
                            break;
                        case 8:
                            c = palette[data[pos + col]];
                            break;
                        case 24:
                            {
                                int p = pos + col * 3;
                                // The bytes are stored in blue, green, red order.
                                c = (data[p + 2] << 16) | (data[p + 1] << 8) | data[p];
                                break;
                            }
                        default:
                            {
                                int value = (bitCount == 16) ? ReadShort(data, pos + col * 2) : ReadInt(data, pos + col * 4);
                                c = (ExtractField(value, redMask) << 16) | (ExtractField(value, greenMask) << 8) | ExtractField(value, blueMask);
                                if (alphaMask != 0)
                                {
                                    int alpha = ExtractField(value, alphaMask);
                                    hasAlpha |= alpha != 0;
                                    // The alpha is inverted, so a file alpha of 255 (opaque)
                                    // becomes 0.
                                    c |= (alpha ^ 0xff) << 24;
                                }
                                break;
                            }
                    }
                    pixels[target + col] = c;
                }
            }
            if (alphaMask != 0)
            {
                for (int i = 0; i < pixels.Length; ++i)
                {
                    int c = pixels[i];
                    // If every pixel had alpha 0, the byte is taken as unused, and clearing the
                    // top byte makes each pixel opaque.
                    if (!hasAlpha)
                    {
                        pixels[i] = c & 0xffffff;
                    }
                    else if ((c & unchecked((int)0xff000000)) == unchecked((int)0xff000000))
                    {
                        // A fully transparent pixel has its colour bits dropped, so every such
                        // pixel gets the same value.
                        pixels[i] = unchecked((int)0xff000000);
                    }
                }
            }
            return true;
        }

        internal int GetWidth()
        {
            return width;
        }

        internal int GetHeight()
        {
            return height;
        }

        internal int[] GetPixels()
        {
            // Returns the decoder's own array, which is replaced on the next Decode call.
            return pixels;
        }
    }
}
