/*
 * Writes a PNG stream: the signature and header, optional extra chunks, the image data and the end
 * chunk, each chunk framed as length, type, data and CRC. WriteHeader has to come first, because
 * it stores the size, depth, colour type and interlace flag that the pixel writers read; WriteEnd
 * writes the closing chunk. Pixels arrive either as ints whose top byte holds inverted alpha, or
 * as bytes of palette indexes or gray levels, and every row is sent unfiltered. Image data is
 * deflated through ImageDataWriter, which cuts the compressed output into IDAT chunks of a fixed
 * size.
 */
using System;
using System.IO;
using System.IO.Hashing;

namespace ChartDirector.Internal {
    //
    // A simple PNG encoder
    //
    class PngEncoder {
        /// <summary>
        /// Reset by BeginChunk and fed by every Put method, so it covers each chunk's type and data
        /// but not its length or the CRC that EndChunk writes.
        /// </summary>
        private Crc32 crc = new Crc32();
        private Stream output;

        /// <summary>
        /// These five fields are set by WriteHeader and read by WritePass, so pixel writing depends
        /// on WriteHeader having run.
        /// </summary>
        private int width;
        private int height;
        private int bitDepth;     //bits per palette/pixel
        private int colorType;     //color type
        private bool interlaced;             //interlace method

        internal PngEncoder(Stream stream) {
            output = stream;
        }

        /// <summary>
        /// Writes the 8-byte signature raw, outside any chunk, then the header chunk. The
        /// compression and filter method bytes are written as 0.
        /// </summary>
        internal void WriteHeader(int width, int height, int bitDepth, int colorType, bool interlaced) {
            RawWriteInt(unchecked((int)0x89504E47));
            RawWriteInt(unchecked((int)0x0D0A1A0A));

            this.width = width;
            this.height = height;
            this.bitDepth = bitDepth;
            this.colorType = colorType;
            this.interlaced = interlaced;

            WriteHeaderChunk(width, height, bitDepth, colorType, (interlaced == true ? 1 : 0), 0, 0);
        }

        private void WriteHeaderChunk(int width, int height, int bitDepth, int colorType, int interlace, int compression, int filter) {// Write header
            // The declared length has to match the bytes the Put calls write, and nothing checks
            // it; here 4 + 4 + 5 single bytes = 13.
            BeginChunk(unchecked((int)0x49484452), 13); // 13 bytes in length

            PutInt(width);   // width
            PutInt(height);   // height
            PutByte(bitDepth);    // color depth
            PutByte(colorType);    // color type
            PutByte(compression); // compression type
            PutByte(filter); // filter type
            PutByte(interlace); // interlace type
            EndChunk();
        }

        /// <summary>
        /// Writes count entries of 3 bytes each from 0xRRGGBB ints. The top byte is dropped, so
        /// palette transparency is not written here; WriteTransparencyPalette writes it separately.
        /// </summary>
        internal void WritePalette(int[] colors, int count) // Write palette
        {
            byte[] data = new byte[count * 3];
            int i = 0;
            for (int j = 0; j < count; ++j) {
                int c = colors[j];
                data[i++] = (byte)((c) >> 16);
                data[i++] = (byte)((c) >> 8);
                data[i++] = (byte)(c);
            }
            WriteChunk(unchecked((int)0x504C5445), data);
        }

        /// <summary>
        /// Encodes the whole image from one int per pixel at row * width + x; level is passed to
        /// the deflater.
        /// </summary>
        internal void WritePixels(int[] data, int level) // Write 32 bits RGBA or gray scale value
        {
            ImageDataWriter writer = new ImageDataWriter(this, 32768, level);
            if (interlaced) {
                for (int i = 0; i < 7; ++i)
                    WritePass(writer, data, FontTableConstants.BitMaskLow[i], FontTableConstants.BitMaskHigh[i], FontTableConstants.BitWeights[i], FontTableConstants.BitWeightsAlt[i]);
            } else
                WritePass(writer, data, 0, 0, 1, 1);

            // Finish has to run after the last pass, so the deflater's remaining output and the
            // final partial IDAT chunk are written.
            writer.Finish();
        }

        /// <summary>
        /// Like WritePixels, but for a byte array with one palette index or gray level per pixel,
        /// at depths of 8 bits or fewer.
        /// </summary>
        internal void WriteRawPixels(byte[] data, int level) { // Write 8bits Paletted or gray scale value
            ImageDataWriter writer = new ImageDataWriter(this, 32768, level);
            if (interlaced) {
                for (int i = 0; i < 7; ++i)
                    WritePass(writer, data, FontTableConstants.BitMaskLow[i], FontTableConstants.BitMaskHigh[i], FontTableConstants.BitWeights[i], FontTableConstants.BitWeightsAlt[i]);
            } else
                WritePass(writer, data, 0, 0, 1, 1);

            writer.Finish();
        }

        /// <summary>
        /// Converts each row of one pass into bytes according to colour type and depth, then sends
        /// a filter byte of 0 followed by the row. The pass parameters give the first column and
        /// row and their steps, with (0, 0, 1, 1) covering the whole image.
        /// </summary>
        private void WritePass(ImageDataWriter writer, int[] data, int startX, int startY, int stepX, int stepY) { //Write pixels in 32bits RGBA or gray scale values
            if (startX >= width || startY >= height) // Skip empty pass
                return;

            // Ceiling division: width 10, startX 4 and stepX 8 give 1 pixel.
            int pixelsPerRow = (width - startX + stepX - 1) / stepX; // number of pixels per row
            int bytesPerRow = pixelsPerRow;                       // number of bytes per row
            if (bitDepth < 8) {
                int pixelsPerByte = 8 / bitDepth;
                bytesPerRow = (bytesPerRow + pixelsPerByte - 1) / pixelsPerByte;
            } else {
                // Bytes per sample times samples per pixel, for example 2 * 3 = 6 bytes for 16-bit
                // RGB.
                bytesPerRow *= bitDepth / 8;
                switch (colorType) {
                case 2: // RGB
                    bytesPerRow *= 3;
                    break;

                case 6: // RGBA
                    bytesPerRow <<= 2;
                    break;

                case 4: // Gray + transparency
                    bytesPerRow <<= 1;
                    break;

                default:break;
                }
            }

            byte[] rowData = new byte[bytesPerRow];
            for (int row = startY; row < height; row += stepY) {
                int start = row * width + startX;
                int end = row * width + width;
                int pos = 0;

                switch (colorType) {
                case 2: // RGB
                    for (int p = start; p < end; p += stepX) {
                        int c = data[p];
                        // RGB takes the 0xRRGGBB bytes of each int and ignores its top byte.
                        rowData[pos++] = (byte)(c >> 16);
                        rowData[pos++] = (byte)(c >> 8);
                        rowData[pos++] = (byte)(c);
                    }
                    break;

                case 6: // RGBA
                    for (int p = start; p < end; p += stepX) {
                        int c = data[p];
                        rowData[pos++] = (byte)(c >> 16);
                        rowData[pos++] = (byte)(c >> 8);
                        rowData[pos++] = (byte)(c);
                        // The top byte holds transparency with 0 as opaque, so inverting it gives
                        // PNG alpha: 0 becomes 255 and 0xFF becomes 0.
                        rowData[pos++] = (byte)((c >> 24) ^ 0xff);
                    }
                    break;

                case 4: // Gray and transparency
                    if (bitDepth == 8) {
                        for (int p = start; p < end; p += stepX) {
                            int c = data[p];
                            // 8-bit gray with alpha reads gray from bits 0-7 and transparency from
                            // bits 8-15: 0x0040 writes 0x40, then 0xFF.
                            rowData[pos++] = (byte)(c);
                            rowData[pos++] = (byte)((c >> 8) ^ 0xff); // By inverting, make opaque pixel as 0
                        }
                    } else {
                        for (int p = start; p < end; p += stepX) {
                            int c = data[p];
                            // 16-bit gray takes the low 16 bits, big-endian, and alpha is 65535
                            // minus the high 16 bits: c = 0x0000ABCD writes AB CD FF FF.
                            rowData[pos++] = (byte)(c >> 8);
                            rowData[pos++] = (byte)c;
                            int alpha = 65535 - ((c >> 16) & 0xffff);              // By inverting, make opaque pixel as 0
                            rowData[pos++] = (byte)(alpha >> 8);
                            rowData[pos++] = (byte)alpha;
                        }
                    }
                    break;

                case 0: // Gray scale and paletted
                case 3:
                    switch (bitDepth) {
                    case 8:// Data is 8 bits, which maps directly to the pixels
                        for (int p = start; p < end; p += stepX)
                            rowData[pos++] = (byte)data[p];
                        break;

                    case 16:  // Data is 16 bits
                        for (int p = start; p < end; p += stepX) {
                            int c = data[p];
                            // 16-bit gray takes the low 16 bits of each int, big-endian.
                            rowData[pos++] = (byte)(c >> 8);
                            rowData[pos++] = (byte)c;
                        }
                        break;

                    default: { // Sample using multiple bytes
                            // For depths below 8, each sample's low bits are shifted in from the
                            // right and the byte is stored once 8 bits are filled. A leftover
                            // partial byte is shifted so its samples sit in the high bits: five
                            // 2-bit samples fill one byte and leave the fifth in the top 2 bits of
                            // a second byte.
                            int mask = (1 << bitDepth) - 1;
                            int bitCount = 0;
                            byte b = 0;
                            for (int p = start; p < end; p += stepX) {
                                b = (byte)(b << bitDepth);
                                b |= (byte)(data[p] & mask);
                                bitCount = bitCount + bitDepth;
                                if (bitCount >= 8) {
                                    rowData[pos++] = b;
                                    b = 0;
                                    bitCount = 0;
                                }
                            }
                            if (bitCount > 0) {
                                b = (byte)(b << (8 - bitCount));
                                rowData[pos++] = b;
                            }
                        }
                        break;
                    }
                    break;

                default:
                    break;
                }

                // Filter type 0 means the row bytes go out unchanged.
                writer.WriteByte(0);            // Write predictor
                writer.Write(rowData); // Write pixels
            }
        }

        /// <summary>
        /// Byte-array version of the pass writer: each byte is one sample, copied directly at 8
        /// bits or packed most significant first at smaller depths, as in the int version.
        /// </summary>
        private void WritePass(ImageDataWriter writer, byte[] data, int startX, int startY, int stepX, int stepY) { // Write pixels in 8bits Paletted or gray scale values
            if (startX >= width || startY >= height)
                return;

            int pixelsPerRow = (width - startX + stepX - 1) / stepX;
            // 8 / bitDepth gives 1 pixel per byte at 8 bits, 2 at 4 bits and 8 at 1 bit.
            int pixelsPerByte = 8 / bitDepth;
            byte[] rowData = new byte[(pixelsPerRow + pixelsPerByte - 1) / pixelsPerByte];

            for (int row = startY; row < height; row += stepY) {
                int start = row * width + startX;
                int end = row * width + width;
                int pos = 0;

                if (bitDepth == 8)
                    for (int p = start; p < end; p += stepX)
                        rowData[pos++] = data[p];
                else {
                    int mask = (1 << bitDepth) - 1;
                    int bitCount = 0;
                    byte b = 0;
                    for (int p = start; p < end; p += stepX) {
                        b = (byte)(b << bitDepth);
                        b |= (byte)(data[p] & mask);
                        bitCount = bitCount + bitDepth;
                        if (bitCount >= 8) {
                            rowData[pos++] = b;
                            b = 0;
                            bitCount = 0;
                        }
                    }
                    if (bitCount > 0) {
                        b = (byte)(b << (8 - bitCount));
                        rowData[pos++] = b;
                    }
                }

                writer.WriteByte(0);            // Write predictor
                writer.Write(rowData); // write pixels
            }
        }

        internal void WriteEnd() {
            // A zero-length chunk: with null data, PutBytes writes nothing, so only the length,
            // the type and the CRC are written.
            WriteChunk(unchecked((int)0x49454E44), null); // IEND Len = 0
        }

        //Chunk: sRGB - rendering intent
        internal void WriteSrgb(int intent) {
            // The rendering intent is written as a single byte.
            BeginChunk(unchecked((int)0x73524742), 1);
            PutByte(intent);
            EndChunk();
        }

        internal void WriteGamma(double gamma) { //Chunk: gAMA
            BeginChunk(unchecked((int)0x67414D41), 4);
            // Scaled by 100000 and rounded: 0.45455 is written as 45455.
            PutInt((int)(gamma * 100000 + 0.5));
            EndChunk();
        }

        internal void WriteChromaticities(double whiteX, double whiteY, double redX, double redY, double greenX, double greenY, double blueX, double blueY) { //Chunk: cHRM
            // Eight values, each scaled by 100000 and rounded the same way: 0.3127 is written as
            // 31270.
            BeginChunk(unchecked((int)0x6348524D), 32);
            PutInt((int)(whiteX * 100000 + 0.5));
            PutInt((int)(whiteY * 100000 + 0.5));
            PutInt((int)(redX * 100000 + 0.5));
            PutInt((int)(redY * 100000 + 0.5));
            PutInt((int)(greenX * 100000 + 0.5));
            PutInt((int)(greenY * 100000 + 0.5));
            PutInt((int)(blueX * 100000 + 0.5));
            PutInt((int)(blueY * 100000 + 0.5));
            EndChunk();
        }

        internal void WriteStandardSrgb(int intent) {
            // Writes the sRGB chunk, then the gamma and chromaticity chunks with the fixed values
            // below.
            WriteSrgb(intent);
            WriteGamma(0.45455);
            WriteChromaticities(0.3127, 0.3290, 0.6400, 0.3300, 0.3000, 0.6000, 0.1500, 0.0600);
        }

        internal void WriteIccProfile(string name, byte[] profile) { //Chunk: iCCP - ICC profile
            // The profile is deflated first, so its compressed size goes into the chunk length.
            profile = Compress(profile); //compress the data
            // Length is the name's characters, plus its null terminator, plus the compression
            // method byte, plus the compressed profile. Each name character is written as one
            // byte.
            BeginChunk(unchecked((int)0x69434350), (name == null ? 0 : name.Length) + profile.Length + 2);
            PutKeyword(name);        // Profile name (null terminated)

            PutByte(0);         // Compression method

            PutBytes(profile);        // Profile data

            EndChunk();
        }

        internal void WriteSignificantBitsGray(int gray) //Chunk: sBIT (significant bits)
        {
            BeginChunk(unchecked((int)0x73424954), 1);
            PutByte(gray);
            EndChunk();
        }

        internal void WriteSignificantBitsGrayAlpha(int gray, int alpha) { //Chunk: sBIT (significant bits)
            BeginChunk(unchecked((int)0x73424954), 2);
            PutByte(gray);
            PutByte(alpha);
            EndChunk();
        }

        internal void WriteSignificantBitsRgb(int red, int green, int blue) { //Chunk: sBIT (significant bits)
            BeginChunk(unchecked((int)0x73424954), 3);
            PutByte(red);
            PutByte(green);
            PutByte(blue);
            EndChunk();
        }
        internal void WriteSignificantBitsRgba(int red, int green, int blue, int alpha) { //Chunk: sBIT (significant bits)
            BeginChunk(unchecked((int)0x73424954), 4);
            PutByte(red);
            PutByte(green);
            PutByte(blue);
            PutByte(alpha);
            EndChunk();
        }
        internal void WriteTransparencyPalette(byte[] alphas) { // Chunk: tRNS - alpha values of palette entries
            // One alpha byte per palette entry, in palette order.
            BeginChunk(unchecked((int)0x74524E53), alphas.Length);
            PutBytes(alphas);
            EndChunk();
        }

        internal void WriteTransparentRgb(int color) {//Chunk: tRNS (transparent RGB color)
            BeginChunk(unchecked((int)0x74524E53), 6);
            // Each 8-bit component goes out as a 16-bit value: 0x102030 writes 0x0010, 0x0020 and
            // 0x0030.
            PutShort((color >> 16) & 0xff);
            PutShort((color >> 8) & 0xff);
            PutShort(color & 0xff);
            EndChunk();
        }

        internal void WriteTransparentGray(int gray) {//Chunk: tRNS (transparent gray level)
            BeginChunk(unchecked((int)0x74524E53), 2);
            // The gray level is written as 16 bits.
            PutShort(gray);
            EndChunk();
        }

        internal void WriteHistogram(int[] frequencies) {//Chunk: hIST (palette histogram)
            // Two bytes per frequency, each written as its low 16 bits.
            BeginChunk(unchecked((int)0x68495354), frequencies.Length * 2);
            for (int i = 0; i < frequencies.Length; ++i) {
                PutShort(frequencies[i]);
            }
            EndChunk();
        }

        internal void WriteTime(System.DateTime time) { // Chunk: tIME
            // The year takes 2 bytes and the other five fields 1 byte each, giving 7 bytes.
            BeginChunk(unchecked((int)0x74494D45), 7);
            PutShort(time.Year);
            PutByte(time.Month);
            PutByte(time.Day);
            PutByte(time.Hour);
            PutByte(time.Minute);
            PutByte(time.Second);
            EndChunk();
        }

        internal void WriteBackgroundGray(int gray) { // Chunk: bKGD (grayscale image uses 2 bytes for the background gray level)
            BeginChunk(unchecked((int)0x624B4744), 2);
            PutShort(gray);
            EndChunk();
        }

        internal void WriteBackgroundRgb(int red, int green, int blue) { // Chunk: bKGD (truecolor image uses 6 bytes for the background color - 3 RGB components)
            BeginChunk(unchecked((int)0x624B4744), 6);
            PutShort(red);
            PutShort(green);
            PutShort(blue);
            EndChunk();
        }

        internal void WriteBackgroundPalette(int index) { // Chunk: bKGD (palette image uses only 1 byte for the background color index)
            BeginChunk(unchecked((int)0x624B4744), 1);
            PutByte(index);
            EndChunk();
        }

        internal void WriteText(string keyword, string text) { // Write textual data
            // Length is keyword characters, plus the null terminator, plus text characters.
            // PutString writes the low byte of each character, so the character count equals the
            // byte count.
            BeginChunk(unchecked((int)0x74455874), (keyword == null ? 0 : keyword.Length) + (text == null ? 0 : text.Length) + 1);
            PutKeyword(keyword);
            PutString(text);
            EndChunk();
        }

        internal void WriteCompressedText(string keyword, string text) { // write compressed textual data
            // CompressText keeps only the low byte of each character before deflating.
            byte[] comp = CompressText(text);
            // The 2 extra bytes are the keyword's null terminator and the compression method byte.
            BeginChunk(unchecked((int)0x7A545874), (keyword == null ? 0 : keyword.Length) + (comp == null ? 0 : comp.Length) + 2);
            PutKeyword(keyword);
            PutByte(0); // Compression method

            PutBytes(comp);        // Text data

            EndChunk();
        }

        internal void WriteInternationalText(string keyword, string language, string translatedKeyword, string text, bool compress) { // Write international textual data
            // The text is sent as UTF-8, deflated only when compress is set; the flag byte written
            // below records which.
            byte[] comp = ToUtf8(text);
            if (compress)
                comp = Compress(comp);
            byte[] keywordBytes = ToUtf8(translatedKeyword);
            // The 3 covers the keyword's null terminator, the compression flag and the method
            // byte. The +1 terms below are the null terminators after the language and the
            // translated keyword.
            int length = (keyword == null ? 0 : keyword.Length) + 3;
            length += (language == null ? 0 : language.Length) + 1;
            length += (keywordBytes == null ? 0 : keywordBytes.Length) + 1;
            length += (comp == null ? 0 : comp.Length);
            BeginChunk(unchecked((int)0x69545874), length);
            PutKeyword(keyword);
            PutByte(compress == true ? 1 : 0); // Compression flag
            PutByte(0); // Compression method
            PutKeyword(language); // language
            PutBytes(keywordBytes); // UTF-8 encoded keyword
            PutByte(0); // null
            PutBytes(comp); // data string
            EndChunk();
        }

        internal void WriteSuggestedPalette(string name, int[] colors, int[] frequencies) { // write suggested palette
            // Length is the name, plus its null terminator, plus the depth byte, plus 6 bytes per
            // entry (4 for colour, 2 for frequency). frequencies needs at least colors.Length
            // entries.
            BeginChunk(unchecked((int)0x73504C54), (name == null ? 0 : name.Length) + 2 + colors.Length * 6);
            PutKeyword(name);
            PutByte(8); // Sample depth

            for (int i = 0; i < colors.Length; ++i) {
                int c = colors[i];
                PutByte(c >> 16);
                PutByte(c >> 8);
                PutByte(c);
                // The inverted top byte gives alpha, as in the RGBA pixel path.
                PutByte((c >> 24) ^ 0xff);
                PutShort(frequencies[i]);
            }
            EndChunk();
        }

        internal void WritePhysicalDimensions(int x, int y, int unit) {//Chunk: pHYs (Resolution of PNG image)
            // Two 4-byte pixel-per-unit values and a unit byte make 9 bytes.
            BeginChunk(unchecked((int)0x70485973), 9);
            PutInt(x);
            PutInt(y);
            PutByte(unit);
            EndChunk();
        }

        /// <summary>
        /// Frames data[offset .. offset + length) as one chunk.
        /// </summary>
        private void WriteChunk(int type, byte[] data, int offset, int length) { // Write a PNG chunk
            BeginChunk(type, length);
            PutBytes(data, offset, length);
            EndChunk();
        }

        private void WriteChunk(int type, byte[] data)// Write a PNG chunk
        {
            // Null data becomes a zero-length chunk.
            WriteChunk(type, data, 0, (data == null) ? 0 : data.Length);
        }

        /// <summary>
        /// Deflates a whole array into memory and returns the bytes. Null input returns null.
        /// </summary>
        private byte[] Compress(byte[] data) // compress data
        {
            if (data == null)
                return null;
            MemoryStream stream = new MemoryStream();
            DeflateWriter comp = new DeflateWriter(stream);
            comp.Write(data, 0, data.Length);
            comp.Close();
            return stream.ToArray();
        }

        /// <summary>
        /// Keeps only the low byte of each character, so characters above 0xFF lose their high
        /// bits, then deflates the result. Null returns null.
        /// </summary>
        private byte[] CompressText(string s) // compress text data
        {
            if (s == null)
                return null;

            // Convert to bytes
            byte[] data = new byte[s.Length];
            for (int i = 0; i < s.Length; ++i)
                data[i] = (byte)s[i];

            return Compress(data);
        }

        /// <summary>
        /// Uses two passes, first counting bytes and then filling an exact-size array. Characters 1
        /// to 0x7F take one byte, characters up to 0x7FF take two, and characters above that take
        /// three. Character 0 falls into the two-byte branch as C0 80. Each UTF-16 character is
        /// encoded on its own, so U+00E9 gives C3 A9.
        /// </summary>
        private byte[] ToUtf8(string s) { // convert to UTF-8 bytes
            if (s == null)
                return null;

            int count = 0;
            int i;
            for (i = 0; i < s.Length; ++i) {
                char c = s[i];
                if (c >= 1 && c <= 0x7f)
                    ++count;
                else if (c > 0x7ff)
                    count += 3;
                else
                    count += 2;
            }

            byte[] data = new byte[count];
            count = 0;
            for (i = 0; i < s.Length; ++i) {
                char c = s[i];
                if (c >= 1 && c <= 0x7f)
                    data[count++] = (byte)c;
                else if (c > 0x7ff)
                {
                    // Three-byte form: U+20AC gives E2 82 AC.
                    data[count++] = (byte)(0xe0 | ((c >> 12) & 0xf));
                    data[count++] = (byte)(0x80 | ((c >> 6) & 0x3f));
                    data[count++] = (byte)(0x80 | (c & 0x3f));
                } else {
                    data[count++] = (byte)(0xc0 | ((c >> 6) & 0x1f));
                    data[count++] = (byte)(0x80 | (c & 0x3f));
                }
            }
            return data;
        }

        private void BeginChunk(int type, int length) { // Write chunk header - len, type
            // The length is written raw, outside the CRC; the CRC is then reset so it starts at
            // the type.
            RawWriteInt(length);
            crc.Reset();
            PutInt(type);
        }

        private void EndChunk() { // Write the computed checksum
            // Written raw, so the CRC is not hashed into itself.
            RawWriteInt((int)(crc.GetCurrentHashAsUInt32()));
        }

        private void PutInt(int v) {
            PutByte(v >> 24);
            PutByte(v >> 16);
            PutByte(v >> 8);
            PutByte(v);
        }

        private void PutShort(int v) {
            PutByte(v >> 8);
            PutByte(v);
        }

        /// <summary>
        /// Writes the low 8 bits of v and hashes them.
        /// </summary>
        private void PutByte(int v) { // Write a 8 bit int, and accumlate to the checksum computation
            crc.Append(new byte[] { (byte)v });
            RawWriteByte(v);
        }

        private void PutBytes(byte[] data, int offset, int length) { // Write several bytes data, and accumlate to the checksum computation
            // A zero length writes and hashes nothing.
            if (length == 0) return;
            crc.Append(new ReadOnlySpan<byte>(data, offset, length));
            RawWrite(data, offset, length);
        }

        private void PutBytes(byte[] data) { // Write several bytes data, and accumlate to the checksum computation
            if (data == null) return;
            PutBytes(data, 0, data.Length);
        }

        private void PutString(string s) { // string without terminating null
            if (s == null) return;
            for (int i = 0; i < s.Length; ++i)
                PutByte(s[i]);
        }

        /// <summary>
        /// Writes the characters followed by a 0 byte, so a null string writes just the terminator.
        /// </summary>
        private void PutKeyword(string s) { // null-terminated string, e.g. for keyword
            PutString(s);
            PutByte(0);
        }

        /// <summary>
        /// Big-endian and not hashed; used for the signature, chunk lengths and CRCs.
        /// </summary>
        private void RawWriteInt(int i) { // Write an 32 bit int
            RawWriteByte(i >> 24);
            RawWriteByte(i >> 16);
            RawWriteByte(i >> 8);
            RawWriteByte(i);
        }

        private void RawWriteByte(int v) { // throws IOException
            output.WriteByte((byte)v);
        }

        private void RawWrite(byte[] data, int offset, int length) { // throws IOException
            output.Write(data, offset, length);
        }

        /// <summary>
        /// Deflates row bytes into a memory stream and moves that output into a fixed-size buffer.
        /// Each time the buffer fills, it is written as one IDAT chunk of exactly bufferSize bytes,
        /// and Finish writes the last, shorter chunk.
        /// </summary>
        private class ImageDataWriter {
            internal PngEncoder owner;
            private DeflateWriter deflater;
            /// <summary>
            /// Holds deflated output only until the next Flush, which empties it.
            /// </summary>
            private MemoryStream compressed = new MemoryStream();
            private byte[] buffer;
            /// <summary>
            /// Number of compressed bytes waiting in buffer for the next IDAT chunk.
            /// </summary>
            private int count;
            /// <summary>
            /// Reused one-byte array, so WriteByte allocates nothing.
            /// </summary>
            private byte[] single = new byte[1];

            //
            // Write out the IDAT chunk whenever the buffer is filled
            //
            internal ImageDataWriter(PngEncoder encoder, int bufferSize, int level) {
                owner = encoder;
                deflater = new DeflateWriter(compressed, level);
                buffer = new byte[bufferSize];
                count = 0;
            }

            internal void Write(byte[] data) {
                if (data == null) return;
                // Every write is followed by Flush, so compressed output never builds up in the
                // memory stream.
                deflater.Write(data, 0, data.Length);
                Flush();
            }

            internal void WriteByte(int i) {
                single[0] = (byte)i;
                Write(single);
            }

            /// <summary>
            /// Call once after all rows: it finishes the deflater, moves what that produced into
            /// the buffer and writes any partial buffer as the last IDAT chunk. When count is 0, no
            /// empty chunk is written.
            /// </summary>
            internal void Finish() {
                deflater.Finish();
                Flush();
                if (count > 0)
                    owner.WriteChunk(unchecked((int)0x49444154), buffer, 0, count);
            }

            /// <summary>
            /// Rewinds the memory stream and copies its bytes into buffer at count, writing an IDAT
            /// chunk each time the buffer fills. For example, with count 30000 and 5000 new bytes,
            /// 2768 fill the buffer, a chunk is written, and 2232 remain at its start.
            /// </summary>
            private void Flush() {
                compressed.Position = 0;
                int n;
                while ((n = compressed.Read(buffer, count, buffer.Length - count)) > 0) {
                    count = count + n;
                    if (count >= buffer.Length) {
                        owner.WriteChunk(unchecked((int)0x49444154), buffer);
                        count = 0;
                    }
                }
                // Truncating empties the memory stream, so the deflater's next output starts at
                // its beginning.
                compressed.SetLength(0);
            }
        }
    }
}
