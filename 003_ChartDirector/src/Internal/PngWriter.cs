/*
 * Writes a PNG stream chunk by chunk. WriteHeader must come first: it writes the two fixed lead
 * words and the 13-byte header chunk, and it stores width, height, bit depth, color type and
 * interlacing, which the pixel writers use to lay out rows. Every chunk is written through
 * BeginChunk and EndChunk with Put* calls between them, and the length given to BeginChunk must
 * equal the bytes put. IdatWriter compresses the filtered rows and splits the output into data
 * chunks of up to 32768 bytes. Other chunks appear in the order the caller writes them, and
 * WriteEnd closes the stream.
 */
namespace ChartDirector.Internal;

using System;
using System.Drawing.Text;
using System.IO;

internal class PngWriter
{
    private Stream stream;

    private int width;

    private int height;

    private int bitDepth;

    private int colorType;

    private bool interlaced;

    private Crc32 crc = new Crc32();

    internal PngWriter(Stream stream)
    {
        this.stream = stream;
    }

    internal void WriteHeader(int width, int height, int bitDepth, int colorType, bool interlaced)
    {
        // Written raw, so these words are not fed to crc.
        this.WriteRawInt(-1991225785);
        this.WriteRawInt(218765834);
        this.width = width;
        this.height = height;
        this.bitDepth = bitDepth;
        this.colorType = colorType;
        this.interlaced = interlaced;
        this.WriteImageHeader(width, height, bitDepth, colorType, interlaced ? 1 : 0, 0, 0);
    }

    private void WriteImageHeader(int width, int height, int bitDepth, int colorType, int interlace, int compression, int filter)
    {
        // 13 bytes: width and height as big-endian ints, then five single bytes. Compression and
        // filter methods are always 0, and interlace is 1 or 0.
        this.BeginChunk(1229472850, 13);
        this.PutInt(width);
        this.PutInt(height);
        this.PutByte(bitDepth);
        this.PutByte(colorType);
        this.PutByte(compression);
        this.PutByte(filter);
        this.PutByte(interlace);
        this.EndChunk();
    }

    internal void WritePalette(int[] colors, int count)
    {
        // Three bytes per entry, red then green then blue; count must not exceed colors.Length.
        byte[] data = new byte[count * 3];
        int pos = 0;
        for (int n = 0; n < count; n++)
        {
            int color = colors[n];
            data[pos++] = (byte)(color >> 16);
            data[pos++] = (byte)(color >> 8);
            data[pos++] = (byte)color;
        }
        this.WriteChunk(1347179589, data);
    }

    internal void WritePixelArgb(int[] pixels, int level)
    {
        // One compressor serves every row and pass, so the whole image becomes one compressed
        // stream, which Finish completes.
        PngWriter.IdatWriter writer = new PngWriter.IdatWriter(this, 32768, level);
        if (this.interlaced)
        {
            // Seven passes, each taking its start column, start row, column step and row step from
            // the matching InterlaceTables entries.
            for (int pass = 0; pass < 7; pass++)
            {
                this.WritePass(writer, pixels, InterlaceTables.ah[pass], InterlaceTables.ai[pass], InterlaceTables.aj[pass], InterlaceTables.ak[pass]);
            }
        }
        else
        {
            this.WritePass(writer, pixels, 0, 0, 1, 1);
        }
        writer.Finish();
    }

    internal void WritePixelBytes(byte[] pixels, int level)
    {
        PngWriter.IdatWriter writer = new PngWriter.IdatWriter(this, 32768, level);
        if (this.interlaced)
        {
            for (int pass = 0; pass < 7; pass++)
            {
                this.WritePass(writer, pixels, InterlaceTables.ah[pass], InterlaceTables.ai[pass], InterlaceTables.aj[pass], InterlaceTables.ak[pass]);
            }
        }
        else
        {
            this.WritePass(writer, pixels, 0, 0, 1, 1);
        }
        writer.Finish();
    }

    private void WritePass(PngWriter.IdatWriter writer, int[] pixels, int startX, int startY, int stepX, int stepY)
    {
        // A pass can be empty on a small image when it starts past the right or bottom edge; it
        // then adds no rows at all, not even filter bytes.
        if ((startX >= this.width) || (startY >= this.height))
        {
            return;
        }
        // Pixels per pass row, rounded up: width 10, start 1 and step 2 give 5, at columns 1, 3,
        // 5, 7 and 9.
        int count = (this.width - startX + stepX - 1) / stepX;
        int rowBytes = count;
        byte[] row;
        // Bytes per row: depths below 8 pack several pixels per byte, so 5 pixels at 2 bits need 2
        // bytes. Otherwise the count is bytes per sample times 3 for color type 2, 4 for type 6, 2
        // for type 4, and 1 for types 0 and 3.
        if (this.bitDepth < 8)
        {
            int perByte = 8 / this.bitDepth;
            rowBytes = (count + perByte - 1) / perByte;
        }
        else
        {
            rowBytes *= this.bitDepth / 8;
            switch (this.colorType)
            {
                case 2: 
                {
                    rowBytes *= 3;
                    break;
                }

                case 6: 
                {
                    rowBytes *= 4;
                    break;
                }

                case 4: 
                {
                    rowBytes *= 2;
                    break;
                }
            }
        }
        row = new byte[rowBytes];
        for (int y = startY; y < this.height; y += stepY)
        {
            int start = y * this.width + startX;
            // end is the first pixel of the next row, so x walks only this row in steps of stepX.
            int end = y * this.width + this.width;
            int pos = 0;
            switch (this.colorType)
            {
                case 2: 
                {
                    for (int x = start; x < end; x += stepX)
                    {
                        int color = pixels[x];
                        row[pos++] = (byte)(color >> 16);
                        row[pos++] = (byte)(color >> 8);
                        row[pos++] = (byte)color;
                    }
                    break;
                }

                case 6: 
                {
                    for (int x = start; x < end; x += stepX)
                    {
                        int color = pixels[x];
                        row[pos++] = (byte)(color >> 16);
                        row[pos++] = (byte)(color >> 8);
                        row[pos++] = (byte)color;
                        // The pixel's top byte is stored inverted as alpha, so 0 there becomes
                        // 255.
                        row[pos++] = (byte)((color >> 24) ^ 0xFF);
                    }
                    break;
                }

                case 4: 
                {
                    // At depth 8, gray is the low byte and alpha is the next byte inverted. At
                    // depth 16, gray is the low 16 bits and alpha is 65535 minus the high 16 bits,
                    // so 0x00008000 gives gray 0x8000 and alpha 65535.
                    if (this.bitDepth == 8)
                    {
                        for (int x = start; x < end; x += stepX)
                        {
                            int value = pixels[x];
                            row[pos++] = (byte)value;
                            row[pos++] = (byte)((value >> 8) ^ 0xFF);
                        }
                    }
                    else
                    {
                        for (int x = start; x < end; x += stepX)
                        {
                            int value = pixels[x];
                            row[pos++] = (byte)(value >> 8);
                            row[pos++] = (byte)value;
                            int alpha = 65535 - ((value >> 16) & 0xFFFF);
                            row[pos++] = (byte)(alpha >> 8);
                            row[pos++] = (byte)alpha;
                        }
                    }
                    break;
                }

                case 0: 
                case 3: 
                {
                    int depth = this.bitDepth;
                    if (depth != 8)
                    {
                        if (depth == 16)
                        {
                            for (int x = start; x < end; x += stepX)
                            {
                                int value = pixels[x];
                                row[pos++] = (byte)(value >> 8);
                                row[pos++] = (byte)value;
                            }
                        }
                        else
                        {
                            // Packs pixels most significant first: at depth 4, values 3 and 10
                            // give byte 0x3A. A final partial byte is shifted up to the top.
                            int mask = (1 << this.bitDepth) - 1;
                            int bits = 0;
                            byte packed = 0;
                            for (int x = start; x < end; x += stepX)
                            {
                                packed <<= this.bitDepth;
                                packed |= (byte)(pixels[x] & mask);
                                bits += this.bitDepth;
                                if (bits >= 8)
                                {
                                    row[pos++] = packed;
                                    packed = 0;
                                    bits = 0;
                                }
                            }
                            if (bits > 0)
                            {
                                packed <<= 8 - bits;
                                row[pos++] = packed;
                            }
                        }
                    }
                    else
                    {
                        for (int x = start; x < end; x += stepX)
                        {
                            row[pos++] = (byte)pixels[x];
                        }
                    }
                    break;
                }
            }
            // Each row is preceded by filter type 0, so no prediction is applied.
            writer.WriteByte(0);
            writer.WriteData(row);
        }
    }

    private void WritePass(PngWriter.IdatWriter writer, byte[] pixels, int startX, int startY, int stepX, int stepY)
    {
        if ((startX >= this.width) || (startY >= this.height))
        {
            return;
        }
        int count = (this.width - startX + stepX - 1) / stepX;
        // Row size assumes depths of 1, 2, 4 or 8, where 8 / bitDepth pixels fit in one byte.
        int perByte = 8 / this.bitDepth;
        byte[] row = new byte[(count + perByte - 1) / perByte];
        for (int y = startY; y < this.height; y += stepY)
        {
            int start = y * this.width + startX;
            int end = y * this.width + this.width;
            int pos = 0;
            if (this.bitDepth == 8)
            {
                for (int x = start; x < end; x += stepX)
                {
                    row[pos++] = pixels[x];
                }
            }
            else
            {
                int mask = (1 << this.bitDepth) - 1;
                int bits = 0;
                byte packed = 0;
                for (int x = start; x < end; x += stepX)
                {
                    packed <<= this.bitDepth;
                    packed |= (byte)(pixels[x] & mask);
                    bits += this.bitDepth;
                    if (bits >= 8)
                    {
                        row[pos++] = packed;
                        packed = 0;
                        bits = 0;
                    }
                }
                if (bits > 0)
                {
                    packed <<= 8 - bits;
                    row[pos++] = packed;
                }
            }
            writer.WriteByte(0);
            writer.WriteData(row);
        }
    }

    internal void WriteEnd()
    {
        // A null array gives a zero-length chunk, and PutBytes writes no data.
        this.WriteChunk(1229278788, (byte[])null);
    }

    internal void WriteSrgb(int intent)
    {
        this.BeginChunk(1934772034, 1);
        this.PutByte(intent);
        this.EndChunk();
    }

    internal void WriteGamma(double gamma)
    {
        this.BeginChunk(1732332865, 4);
        // Stored as gamma × 100000 rounded, so 0.45455 becomes 45455.
        this.PutInt((int)(gamma * 100000 + 0.5));
        this.EndChunk();
    }

    internal void WriteChromaticity(double whiteX, double whiteY, double redX, double redY, double greenX, double 
        greenY, double blueX, double blueY)
    {
        this.BeginChunk(1665684045, 32);
        this.PutInt((int)(whiteX * 100000 + 0.5));
        this.PutInt((int)(whiteY * 100000 + 0.5));
        this.PutInt((int)(redX * 100000 + 0.5));
        this.PutInt((int)(redY * 100000 + 0.5));
        this.PutInt((int)(greenX * 100000 + 0.5));
        this.PutInt((int)(greenY * 100000 + 0.5));
        this.PutInt((int)(blueX * 100000 + 0.5));
        this.PutInt((int)(blueY * 100000 + 0.5));
        this.EndChunk();
    }

    /// <summary>
    /// Writes the one-byte intent chunk, then gamma and chromaticity chunks with fixed values.
    /// </summary>
    internal void WriteColorSpace(int intent)
    {
        this.WriteSrgb(intent);
        this.WriteGamma(0.45455);
        this.WriteChromaticity(0.3127, 0.329, 0.64, 0.33, 0.3, 0.6, 0.15, 0.06);
    }

    internal void WriteIccProfile(String name, byte[] profile)
    {
        profile = this.Deflate(profile);
        // Length counts the name bytes, its terminating zero, a compression method byte 0 and the
        // compressed profile.
        this.BeginChunk(1766015824, (name == null ? 0 : name.Length) + profile.Length + 2);
        this.PutCString(name);
        this.PutByte(0);
        this.PutBytes(profile);
        this.EndChunk();
    }

    internal void WriteSBitGray(int gray)
    {
        this.BeginChunk(1933723988, 1);
        this.PutByte(gray);
        this.EndChunk();
    }

    internal void WriteSBitGrayAlpha(int gray, int alpha)
    {
        this.BeginChunk(1933723988, 2);
        this.PutByte(gray);
        this.PutByte(alpha);
        this.EndChunk();
    }

    internal void WriteSBitRgb(int red, int green, int blue)
    {
        this.BeginChunk(1933723988, 3);
        this.PutByte(red);
        this.PutByte(green);
        this.PutByte(blue);
        this.EndChunk();
    }

    internal void WriteSBitRgba(int red, int green, int blue, int alpha)
    {
        this.BeginChunk(1933723988, 4);
        this.PutByte(red);
        this.PutByte(green);
        this.PutByte(blue);
        this.PutByte(alpha);
        this.EndChunk();
    }

    internal void WriteTransparency(byte[] alphas)
    {
        this.BeginChunk(1951551059, alphas.Length);
        this.PutBytes(alphas);
        this.EndChunk();
    }

    internal void WriteTransparencyRgb(int color)
    {
        this.BeginChunk(1951551059, 6);
        // Each channel is written as a 16-bit value, six bytes in all.
        this.PutShort((color >> 16) & 0xFF);
        this.PutShort((color >> 8) & 0xFF);
        this.PutShort(color & 0xFF);
        this.EndChunk();
    }

    internal void WriteTransparencyGray(int gray)
    {
        this.BeginChunk(1951551059, 2);
        this.PutShort(gray);
        this.EndChunk();
    }

    internal void WriteHistogram(int[] frequencies)
    {
        this.BeginChunk(1749635924, frequencies.Length * 2);
        for (int n = 0; n < frequencies.Length; n++)
        {
            this.PutShort(frequencies[n]);
        }
        this.EndChunk();
    }

    internal void WriteTime(System.DateTime time)
    {
        // Seven bytes: a 16-bit year, then month, day, hour, minute and second as single bytes, as
        // the DateTime holds them.
        this.BeginChunk(1950960965, 7);
        this.PutShort(time.Year);
        this.PutByte(time.Month);
        this.PutByte(time.Day);
        this.PutByte(time.Hour);
        this.PutByte(time.Minute);
        this.PutByte(time.Second);
        this.EndChunk();
    }

    internal void WriteBackgroundGray(int gray)
    {
        this.BeginChunk(1649100612, 2);
        this.PutShort(gray);
        this.EndChunk();
    }

    internal void WriteBackgroundRgb(int red, int green, int blue)
    {
        this.BeginChunk(1649100612, 6);
        this.PutShort(red);
        this.PutShort(green);
        this.PutShort(blue);
        this.EndChunk();
    }

    internal void WriteBackgroundPalette(int index)
    {
        this.BeginChunk(1649100612, 1);
        this.PutByte(index);
        this.EndChunk();
    }

    internal void WriteText(String keyword, String text)
    {
        // Keyword, a zero separator, then the text with no terminator; each character keeps only
        // its low 8 bits, so character counts match byte counts.
        this.BeginChunk(1950701684, (keyword == null ? 0 : keyword.Length) + (text == null ? 0 : text.
            Length) + 1);
        this.PutCString(keyword);
        this.PutString(text);
        this.EndChunk();
    }

    internal void WriteCompressedText(String keyword, String text)
    {
        byte[] data = this.DeflateLatin1(text);
        // The +2 counts the keyword's terminating zero and the compression method byte 0.
        this.BeginChunk(2052348020, (keyword == null ? 0 : keyword.Length) + (data == null ? 0 : data.Length
            ) + 2);
        this.PutCString(keyword);
        this.PutByte(0);
        this.PutBytes(data);
        this.EndChunk();
    }

    internal void WriteInternationalText(String keyword, String language, String translatedKeyword, String text, bool compressed)
    {
        byte[] data = this.ToUtf8(text);
        if (compressed)
        {
            data = this.Deflate(data);
        }
        byte[] translated = this.ToUtf8(translatedKeyword);
        // Keyword and its zero, the compression flag and the method byte (hence +3), then the
        // language and its zero, the UTF-8 translated keyword and its zero, and finally the text,
        // as UTF-8 and deflated when compressed is true.
        int length = (keyword == null ? 0 : keyword.Length) + 3;
        length += (language == null ? 0 : language.Length) + 1;
        length += (translated == null ? 0 : translated.Length) + 1;
        length += data == null ? 0 : data.Length;
        this.BeginChunk(1767135348, length);
        this.PutCString(keyword);
        this.PutByte(compressed ? 1 : 0);
        this.PutByte(0);
        this.PutCString(language);
        this.PutBytes(translated);
        this.PutByte(0);
        this.PutBytes(data);
        this.EndChunk();
    }

    internal void WriteSuggestedPalette(String name, int[] colors, int[] frequencies)
    {
        // Name and its zero, a sample-depth byte 8, then six bytes per color: red, green, blue,
        // the inverted top byte as alpha, and a 16-bit frequency. frequencies needs at least
        // colors.Length entries.
        this.BeginChunk(1934642260, (name == null ? 0 : name.Length) + 2 + colors.Length * 6);
        this.PutCString(name);
        this.PutByte(8);
        for (int n = 0; n < colors.Length; n++)
        {
            int color = colors[n];
            this.PutByte(color >> 16);
            this.PutByte(color >> 8);
            this.PutByte(color);
            this.PutByte((color >> 24) ^ 0xFF);
            this.PutShort(frequencies[n]);
        }
        this.EndChunk();
    }

    internal void WritePhysicalDimensions(int pixelsPerUnitX, int pixelsPerUnitY, int unit)
    {
        // Nine bytes: two 32-bit pixel densities and a unit byte.
        this.BeginChunk(1883789683, 9);
        this.PutInt(pixelsPerUnitX);
        this.PutInt(pixelsPerUnitY);
        this.PutByte(unit);
        this.EndChunk();
    }

    private void WriteChunk(int type, byte[] data, int offset, int length)
    {
        this.BeginChunk(type, length);
        this.PutBytes(data, offset, length);
        this.EndChunk();
    }

    private void WriteChunk(int type, byte[] data)
    {
        this.WriteChunk(type, data, 0, data == null ? 0 : data.Length);
    }

    private byte[] Deflate(byte[] data)
    {
        // Null stays null, so callers count it as length 0. The bytes are read from memory only
        // after the ZlibStream is closed.
        if (data == null)
        {
            return null;
        }
        MemoryStream output = new MemoryStream();
        ZlibStream zlib = new ZlibStream(output);
        zlib.Write(data, 0, data.Length);
        zlib.Close();
        return output.ToArray();
    }

    private byte[] DeflateLatin1(String text)
    {
        if (text == null)
        {
            return null;
        }
        // One byte per character, keeping its low 8 bits.
        byte[] data = new byte[text.Length];
        for (int n = 0; n < text.Length; n++)
        {
            data[n] = (byte)text[n];
        }
        return this.Deflate(data);
    }

    private byte[] ToUtf8(String text)
    {
        if (text == null)
        {
            return null;
        }
        // The first pass sizes the output and the second encodes each UTF-16 unit on its own.
        // Units 1 to 127 take one byte, units above 2047 take three, and the rest take two,
        // including 0, which becomes 0xC0 0x80. 'é' (233) becomes 0xC3 0xA9.
        int size = 0;
        for (int n = 0; n < text.Length; n++)
        {
            char ch = text[n];
            if ((ch >= (char)1) && (ch <= (char)127))
            {
                size++;
            }
            else if (ch > (char)2047)
            {
                size += 3;
            }
            else
            {
                size += 2;
            }
        }
        byte[] result = new byte[size];
        int pos = 0;
        for (int n = 0; n < text.Length; n++)
        {
            char ch = text[n];
            if ((ch >= (char)1) && (ch <= (char)127))
            {
                result[pos++] = (byte)ch;
            }
            else if (ch > (char)2047)
            {
                result[pos++] = (byte)(224 | ((ch >> 12) & 15));
                result[pos++] = (byte)(128 | ((ch >> 6) & 63));
                result[pos++] = (byte)(128 | (ch & 63));
            }
            else
            {
                result[pos++] = (byte)(192 | ((ch >> 6) & 31));
                result[pos++] = (byte)(128 | (ch & 63));
            }
        }
        return result;
    }

    private void BeginChunk(int type, int length)
    {
        // The length is written raw, then crc.a() is called before the type is put. The type and
        // data bytes pass through crc.a, and EndChunk writes crc.b() raw.
        this.WriteRawInt(length);
        this.crc.a();
        this.PutInt(type);
    }

    private void EndChunk()
    {
        this.WriteRawInt((int)this.crc.b());
    }

    private void PutInt(int value)
    {
        this.PutByte(value >> 24);
        this.PutByte(value >> 16);
        this.PutByte(value >> 8);
        this.PutByte(value);
    }

    private void PutShort(int value)
    {
        this.PutByte(value >> 8);
        this.PutByte(value);
    }

    private void PutByte(int value)
    {
        this.crc.a(value);
        this.WriteRawByte(value);
    }

    private void PutBytes(byte[] data, int offset, int length)
    {
        // Returns early on zero length, so a null array with length 0 never reaches crc.a or the
        // stream.
        if (length == 0)
        {
            return;
        }
        this.crc.a(data, offset, length);
        this.WriteRawBytes(data, offset, length);
    }

    private void PutBytes(byte[] data)
    {
        if (data == null)
        {
            return;
        }
        this.PutBytes(data, 0, data.Length);
    }

    private void PutString(String text)
    {
        if (text == null)
        {
            return;
        }
        for (int n = 0; n < text.Length; n++)
        {
            // Each character is passed as its numeric value, and WriteRawByte keeps its low 8
            // bits.
            this.PutByte(text[n]);
        }
    }

    private void PutCString(String text)
    {
        this.PutString(text);
        this.PutByte(0);
    }

    private void WriteRawShort(int value)
    {
        this.WriteRawByte(value >> 8);
        this.WriteRawByte(value);
    }

    private void WriteRawInt(int value)
    {
        this.WriteRawByte(value >> 24);
        this.WriteRawByte(value >> 16);
        this.WriteRawByte(value >> 8);
        this.WriteRawByte(value);
    }

    private void WriteRawByte(int value)
    {
        this.stream.WriteByte((byte)value);
    }

    private void WriteRawBytes(byte[] data, int offset, int length)
    {
        this.stream.Write(data, offset, length);
    }

    /// <summary>
    /// Gathers compressed row data in buffer, writes a data chunk each time buffer fills, and
    /// writes the rest as a last, shorter chunk in Finish.
    /// </summary>
    private class IdatWriter
    {
        internal PngWriter owner;

        private Deflater deflater;

        private byte[] buffer;

        private int count;

        private byte[] single = new byte[1];

        internal IdatWriter(PngWriter owner, int bufferSize, int level)
        {
            this.owner = owner;
            this.deflater = new Deflater();
            this.deflater.a(level);
            this.buffer = new byte[bufferSize];
            this.count = 0;
            // Palette images (color type 3) and depths below 8 select DeflateStrategy.b; other
            // images do not call this setter.
            if ((owner.colorType == 3) || (owner.bitDepth < 8))
            {
                this.deflater.a(DeflateStrategy.b);
            }
        }

        internal void WriteData(byte[] data)
        {
            if (data == null)
            {
                return;
            }
            this.deflater.a(data);
            // After the row is handed to the deflater, Drain repeats until deflater.g() returns
            // true.
            while (!this.deflater.g())
            {
                this.Drain();
            }
        }

        internal void WriteByte(int value)
        {
            this.single[0] = (byte)value;
            this.WriteData(this.single);
        }

        internal void Finish()
        {
            // After e(), Drain repeats until f() returns true; only then does the partial buffer
            // go out as the final chunk.
            this.deflater.e();
            while (!this.deflater.f())
            {
                this.Drain();
            }
            if (this.count > 0)
            {
                this.owner.WriteChunk(1229209940, this.buffer, 0, this.count);
            }
        }

        private void Drain()
        {
            // Adds what c() reports it wrote into the free part of buffer. A full buffer goes out
            // as one chunk of buffer.Length bytes, and count restarts at 0.
            this.count += this.deflater.c(this.buffer, this.count, this.buffer.Length - this.count);
            if (this.count >= this.buffer.Length)
            {
                this.owner.WriteChunk(1229209940, this.buffer);
                this.count = 0;
            }
        }
    }
}
