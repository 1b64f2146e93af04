/*
 * Reads a PNG byte stream chunk by chunk and turns it into an array of 32-bit pixels, one per
 * image pixel at index row * width + x. Decode checks the signature, then calls ReadChunk until
 * the IEND chunk. The header chunk must come first, because it allocates the pixel array that
 * later chunks check for. Every chunk byte except lengths and stored CRCs passes through ReadData,
 * which fills one shared buffer and feeds the running CRC that FinishChunk compares at the end of
 * each chunk. Image data is inflated by a nested reader that can continue across consecutive IDAT
 * chunks. DecodePass unfilters each row and converts it to pixels whose top byte holds
 * transparency (0 is opaque, and 0xFF000000 marks a fully transparent pixel).
 */
using System;
using System.IO;
using System.IO.Hashing;

namespace ChartDirector.Internal {
    //
    // A simple PNG decoder
    //
    class PngDecoder
    {
        /// <summary>
        /// The source stream, read strictly forward and never seeked.
        /// </summary>
        private Stream input;
        /// <summary>
        /// Shared scratch buffer: every Read helper and IdatReader copy out of it, so its contents
        /// are only valid until the next read. ReadData replaces it with a larger array when a
        /// request exceeds its size, and it never shrinks.
        /// </summary>
        private byte[] buffer = new byte[32768]; //32K buffer
        /// <summary>
        /// Reset at each chunk's length field, so it covers the chunk type and data but not the
        /// length or the stored CRC itself.
        /// </summary>
        private Crc32 crc = new Crc32();

        /// <summary>
        /// Stays null until the header chunk allocates it, and ReadChunk relies on that null to
        /// reject chunks that arrive before a header.
        /// </summary>
        private int[] pixels;    // a w x h int array to store the decoded image
        private int width;      // width
        private int height;      // height
        /// <summary>
        /// Sample depth from the header; values below 8 select the bit-packed paths in DecodePass.
        /// </summary>
        private int bitDepth;      // bits per pixel
        private int colorType;      // color type
        private bool interlaced;      // interlace method
        /// <summary>
        /// Set on the first IDAT chunk. The nested reader pulls in any following IDAT chunks it
        /// needs, and IDAT chunks that ReadChunk meets later are skipped whole.
        /// </summary>
        private bool dataRead;              // already read the IDAT data?
        /// <summary>
        /// Holds 256 entries once created, so any 8-bit index is in range; entries beyond the
        /// palette chunk's count stay 0, which reads as opaque black.
        /// </summary>
        private int[] palette;	 // the color palette

        /// <summary>
        /// Compared with 24-bit RGB or raw gray sample values. Its default has the top byte set and
        /// so equals none of them, which means nothing is transparent until a tRNS chunk sets it.
        /// </summary>
        private int transparentColor = unchecked((int)0xFF000000);	// the transparent color
        /// <summary>
        /// These three stay -1 unless a truecolor tRNS chunk at a depth other than 8 sets them;
        /// 16-bit samples are never negative, so the default matches no pixel.
        /// </summary>
        private int transparentRed = -1;   //red component for the transparent color in truecolor mode
        private int transparentBlue = -1;   //blue component for the transparent color in truecolor mode
        private int transparentGreen = -1;   //green component for the transparent color in truecolor mode
        /// <summary>
        /// Only stores the stream; nothing is read until Decode is called.
        /// </summary>
        internal PngDecoder(Stream stream) {
            input = stream;
        }

        /// <summary>
        /// The 8 signature bytes are read as two raw ints, outside the CRC; the second int is only
        /// read if the first matched.
        /// </summary>
        private void ReadSignature() { //read the png signature
            if ((ReadRawInt() != unchecked((int)0x89504E47)) || (ReadRawInt() != unchecked((int)0x0D0A1A0A)))
                throw new System.IO.IOException("Invalid PNG format - incorrect signature");
        }

        /// <summary>
        /// Reads the 13 header bytes and returns 13, so ReadChunk skips any extra bytes in a longer
        /// header before checking the CRC.
        /// </summary>
        private int ParseHeader(int length) { //parse header
            if (length < 13)
                throw new System.IO.IOException("Invalid PNG format - header too short");

            width = ReadInt();
            height = ReadInt();
            bitDepth = ReadByte();
            colorType = ReadByte();
            // The compression and filter bytes are read to keep the position and CRC right, but
            // their values are not checked.
            ReadByte();    //compression method, not used
            ReadByte();    //filter method, not used
            interlaced = (ReadByte() != 0 ? true : false);
            // The product is checked as a long before allocating: 50000 x 50000 is 2.5 billion,
            // which would overflow the int multiplication below.
            if (width <= 0 || height <= 0 || (long)width * height > int.MaxValue)
                throw new System.IO.IOException("Invalid PNG format - invalid image size");
            // A second header chunk would replace this array and its dimensions.
            pixels = new int[width * height];
            return 13;
        }

        /// <summary>
        /// Reads at most 256 RGB triples and returns the bytes consumed. For non-paletted images it
        /// consumes nothing, and ReadChunk skips the whole chunk.
        /// </summary>
        private int ParsePalette(int length) { // parse palette
            if (colorType != 3)
                return 0;
            // For example, a 9-byte chunk gives 3 entries, while a 1000-byte chunk reads 768 bytes
            // and leaves 232 for FinishChunk to skip; a trailing partial triple is read but not
            // used.
            int used = Math.Min(length, 256 * 3);
            ReadData(used);
            int count = Math.Min(256, used/3);
            palette = new int[256];
            for (int i = 0; i < count; ++i) {
                int j = i * 3;
                // Stored as 0xRRGGBB with a zero top byte, meaning opaque until a tRNS chunk adds
                // transparency.
                palette[i] = ((buffer[j] << 16) | (buffer[j + 1] << 8) | buffer[j + 2]);
            }
            return used;
        }

        /// <summary>
        /// Applies a tRNS chunk according to the colour type and returns the bytes consumed. For
        /// colour types 0 and 2 a chunk of the wrong size returns 0, and so does any other type;
        /// FinishChunk then skips it whole.
        /// </summary>
        private int ParseTransparency(int length) { //parse transparency
            switch (colorType) {
            case 3:
                // A tRNS chunk that arrives before the palette has nothing to modify and is
                // ignored.
                if (palette == null)
                    return 0;
                // The palette has 256 entries, so at most 256 alpha values are read.
                int used = Math.Min(length, palette.Length);
                ReadData(used);
                for (int i = 0; i < used; ++i) {
                    // Alpha is inverted into the transparency byte. Alpha 255 gives 0 and leaves
                    // the entry opaque; alpha 0x80 gives 0x7F and ORs 0x7F000000 into the entry;
                    // alpha 0 gives 255.
                    int j = buffer[i] ^ 0xFF;
                    if (j == 255)
                        palette[i] = unchecked((int)0xFF000000);
                    else
                        palette[i] |= (j << 24);
                }

                return used;
            case 0:
                if (length != 2)
                    return 0;

                // The full 16-bit gray value is kept and is later compared with raw samples before
                // any scaling to 8 bits.
                transparentColor = ReadShort();
                return 2;
            case 2:
                if (length != 6)
                    return 0;

                if (bitDepth == 8) {
                    // For 8-bit images only the low byte of each 16-bit sample is kept, packed as
                    // 0xRRGGBB: samples 0x0012, 0x0034 and 0x0056 give 0x123456, which matches the
                    // 24-bit colours built in DecodePass.
                    transparentColor = ((ReadShort() << 16) & 0xFF0000) | ((ReadShort() << 8) & 0xFF00) | (ReadShort() & 0xFF);
                } else {
                    // At other depths the three samples are kept separately and compared in full
                    // with each pixel's 16-bit samples.
                    transparentRed = ReadShort();
                    transparentGreen = ReadShort();
                    transparentBlue = ReadShort();
                }

                return 6;
            default:
                return 0;
            }
        }

        /// <summary>
        /// Call once after construction; afterwards GetWidth, GetHeight and GetPixels return the
        /// result. Any format error, CRC mismatch or early end of stream throws IOException.
        /// </summary>
        internal void Decode() {// read in the png file
            ReadSignature();
            do {
                // Chunks are read in order until IEND, and any bytes after it are never read.
                if (ReadChunk() == unchecked((int)0x49454E44))
                    break;    //IEND chunk found
            } while (true);
        }

        /// <summary>
        /// Reads a big-endian int without adding it to the CRC; it is used for the signature, chunk
        /// lengths and stored CRCs.
        /// </summary>
        private int ReadRawInt()// read a 4 byte int in Motorola format
        {
            if (ArrayUtil.ReadFully(input, buffer, 0, 4) != 4)
                throw new System.IO.IOException("Unexpected EOF");
            return ((buffer[0] & 0xFF) << 24) | ((buffer[1] & 0xFF) << 16) | ((buffer[2] & 0xFF) << 8) | ((buffer[3] & 0xFF));
        }

        private int ReadChunkLength()// start a new crc value and read a 4 byte int in Motorola format
        {
            // Resetting here makes each chunk's CRC start at its type field, because the length
            // itself is read raw.
            crc.Reset();
            int length = ReadRawInt();
            // A length field above int.MaxValue reads as negative and is rejected here rather than
            // reaching the buffer allocation in ReadData.
            if (length < 0)
                throw new System.IO.IOException("Invalid PNG format - invalid chunk length");
            return length;
        }

        /// <summary>
        /// Grows the shared buffer when needed, fills it from the stream and hashes the bytes, so
        /// every chunk byte read through here reaches the CRC.
        /// </summary>
        private void ReadData(int length) {// read length bytes of data into buffer, enlarging the buffer if it is too small
            if (buffer.Length < length)
                buffer = new byte[length];

            // A short count from ReadFully is treated as the stream ending.
            if (ArrayUtil.ReadFully(input, buffer, 0, length) != length)
                throw new System.IO.IOException("Unexpected EOF");
            crc.Append(new ReadOnlySpan<byte>(buffer, 0, length));
        }

        private int ReadByte()// read a byte
        {
            ReadData(1);
            return buffer[0] & 0xFF;
        }

        private int ReadShort()// read a 16 bit int in Motorola format
        {
            ReadData(2);
            return ((buffer[0] & 0xFF) << 8) | (buffer[1] & 0xFF);
        }

        /// <summary>
        /// Unlike ReadRawInt, this value is hashed, so it is used for fields inside a chunk,
        /// including the chunk type.
        /// </summary>
        private int ReadInt()// read a 32 bit in Motorola format
        {
            ReadData(4);
            return ((buffer[0] & 0xFF) << 24) | ((buffer[1] & 0xFF) << 16) | ((buffer[2] & 0xFF) << 8) | (buffer[3] & 0xFF);
        }
        /// <summary>
        /// Discards bytes in pieces no larger than the buffer while still feeding the CRC: 70000
        /// bytes with a 32768-byte buffer are read as 32768, 32768 and 4464, after which length
        /// turns negative and the loop stops.
        /// </summary>
        private void Skip(int length) {//skip length bytes of data
            while (length > 0) {
                ReadData(Math.Min(length, buffer.Length));
                length -= buffer.Length;
            }
        }

        /// <summary>
        /// length is the unread rest of the chunk's data; the stored CRC that follows it is read
        /// raw, so it is not hashed into itself.
        /// </summary>
        private void FinishChunk(int length) { //skip the rest of the chunk and check the CRC
            Skip(length);
            // The stored CRC is read as a signed int, so the computed unsigned value is cast the
            // same way before the bit patterns are compared.
            if ((int)crc.GetCurrentHashAsUInt32() != ReadRawInt())
                throw new System.IO.IOException("Invalid PNG format - CRC error");
        }

        /// <summary>
        /// Reads a whole chunk, including its CRC check, and returns its type so Decode can stop at
        /// IEND. Known chunks report how many data bytes they consumed, and the rest is skipped.
        /// </summary>
        private int ReadChunk()// read a chunk, returns the chunk type
        {
            int length = ReadChunkLength();
            int type = ReadInt();
            // Any chunk before the header is rejected, because pixels is still null.
            if ((pixels == null) && (type != unchecked((int)0x49484452)))
                throw new System.IO.IOException("Invalid PNG format - no header");

            int used = 0;
            switch (type) {
            case unchecked((int)0x49484452): // new image
                used = ParseHeader(length);
                break;

            case unchecked((int)0x49444154): // new data
                // Only the first IDAT chunk starts decoding, and the reader pulls in any following
                // IDAT chunks itself.
                if (!dataRead) {
                    dataRead = true;

                    // for paletted images, a palette must be defined
                    if ((colorType == 3) && (palette == null))
                        throw new System.IO.IOException("Invalid PNG format - no palatte");

                    // used is length minus the unread bytes of the IDAT chunk that decoding ended
                    // in, which may be a later chunk. FinishChunk below therefore skips exactly
                    // the rest of that chunk and checks its CRC, which was reset when the reader
                    // opened it.
                    used = ParseImageData(length);
                }
                break;

            case unchecked((int)0x504C5445): // palette
                used = ParsePalette(length);
                break;

            case unchecked((int)0x74524E53): // transparent
                used = ParseTransparency(length);
                break;

            default:
                break;
            }

            // Unknown chunks have used == 0 and are skipped whole, but their CRC is still checked.
            FinishChunk(length - used);
            return type;
        }

        /// <summary>
        /// Sub filter: each byte adds the byte one pixel to the left. It works left to right, so
        /// the left neighbour is already reconstructed; the first pixel's bytes have no left
        /// neighbour and stay as read. Byte addition wraps modulo 256.
        /// </summary>
        private static void PredictSub(byte[] row, int bytesPerPixel) {// predictor - horizontal
            for (int i = bytesPerPixel; i < row.Length; ++i)
                row[i] += row[i - bytesPerPixel];
        }

        /// <summary>
        /// Up filter: adds the byte above. For the first row of a pass, prev is all zeros.
        /// </summary>
        private static void PredictUp(byte[] row, byte[] prev)// predictor - vertical
        {
            for (int i = 0; i < row.Length; ++i)
                row[i] += prev[i];
        }

        /// <summary>
        /// Average filter: adds the floor of (left + above) / 2, taking left as 0 for the first
        /// pixel. The sum is done in int, so it cannot wrap before halving: 200 and 100 give 150.
        /// </summary>
        private static void PredictAverage(byte[] row, byte[] prev, int bytesPerPixel) {// predictor - average
            for (int i = 0; i < bytesPerPixel; ++i) // - first pixel
                row[i] += (byte)(prev[i] / 2);
            for (int i = bytesPerPixel; i < row.Length; ++i)
                row[i] += (byte)((prev[i] + row[i - bytesPerPixel]) / 2);
        }

        private static int Abs(int i)// absolute value
        {
            return (i >= 0) ? i : -i;
        }

        /// <summary>
        /// Returns whichever of left, above or upper-left is closest to left + above - upper-left,
        /// preferring left and then above on ties. With left 10, above 20 and diagonal 15, the
        /// estimate is 15, the distances are 5, 5 and 0, and 15 is returned.
        /// </summary>
        private static int PaethPredictor(int left, int above, int diagonal) // predictor - paeth
        {
            int i = left + above - diagonal;
            int dLeft = Abs(i - left);
            int dAbove = Abs(i - above);
            int dDiagonal = Abs(i - diagonal);
            if (dLeft <= dAbove && dLeft <= dDiagonal) return left;
            if (dAbove <= dDiagonal) return above;
            return diagonal;
        }

        /// <summary>
        /// For the first pixel, left and upper-left count as 0, so the predictor reduces to the
        /// byte above, which is added directly.
        /// </summary>
        private static void PredictPaeth(byte[] row, byte[] prev, int bytesPerPixel) {// predictor - paeth
            for (int i = 0; i < bytesPerPixel; ++i) // - first pixel
                row[i] += prev[i];
            for (int i = bytesPerPixel; i < row.Length; ++i)
                row[i] += (byte)PaethPredictor(row[i - bytesPerPixel], prev[i], prev[i - bytesPerPixel]);
        }

        /// <summary>
        /// Inflates the image data in seven passes when interlaced, or one full-image pass
        /// otherwise, and returns how much of the current IDAT chunk was consumed.
        /// </summary>
        private int ParseImageData(int length) {// read the data chunk
            IdatReader reader = new IdatReader(this, length);
            if (interlaced) {
                // The four tables supply each pass's start column, start row, column step and row
                // step, in DecodePass's parameter order.
                for (int i = 0; i < 7; ++i)
                    DecodePass(reader, FontTableConstants.BitMaskLow[i], FontTableConstants.BitMaskHigh[i], FontTableConstants.BitWeights[i], FontTableConstants.BitWeightsAlt[i]);
            } else
                DecodePass(reader, 0, 0, 1, 1);
            // GetChunkRemaining refers to the IDAT chunk the reader is in now, not necessarily the
            // one ReadChunk opened.
            return length - reader.GetChunkRemaining();
        }

        /// <summary>
        /// Presents the data of consecutive IDAT chunks as one compressed stream and inflates it on
        /// demand. It reads through the decoder's stream, buffer and CRC, so no other decoder reads
        /// may happen while it is in use.
        /// </summary>
        private class IdatReader {
            internal PngDecoder decoder;
            /// <summary>
            /// Data bytes not yet read from the IDAT chunk the reader is currently in.
            /// </summary>
            private int remaining;
            private DeflateReader inflater;
            internal IdatReader(PngDecoder owner, int length) {
                decoder = owner;
                remaining = length;
                inflater = new DeflateReader(new ChunkStream(this));
            }

            /// <summary>
            /// Fills exactly count bytes of inflated data or throws; a read of zero or less means
            /// the compressed data ended before the image did.
            /// </summary>
            internal void Write(byte[] data, int offset, int count) {
                try {
                    while (count > 0) {
                        int n = inflater.Read(data, offset, count);
                        if (n <= 0)
                            throw new System.IO.IOException("Invalid PNG format - pixel stream too short");
                        offset += n;
                        count -= n;
                    }
                } catch (InvalidDataException) {
                    // An InvalidDataException raised while inflating is rethrown as the same
                    // IOException type as the other format errors here.
                    throw new System.IO.IOException("Invalid PNG format - image compression error");
                }
            }

            /// <summary>
            /// Supplies compressed bytes to the inflater. When the current chunk is used up, it
            /// checks that chunk's CRC, opens the next chunk and requires it to be IDAT; the loop
            /// also passes over zero-length IDAT chunks.
            /// </summary>
            private int ReadChunkData(byte[] data, int offset, int count) {
                while (remaining == 0) { // read next IDAT chunk if necessary
                    decoder.FinishChunk(0);
                    remaining = decoder.ReadChunkLength();
                    if (decoder.ReadInt() != unchecked((int)0x49444154))
                        throw new System.IO.IOException("Invalid PNG format - pixel stream too short");
                }
                // Capping the size at the buffer length means ReadData never reallocates here; the
                // bytes are then copied out of the decoder's shared buffer.
                int size = Math.Min(Math.Min(remaining, count), decoder.buffer.Length);
                decoder.ReadData(size);
                Array.Copy(decoder.buffer, 0, data, offset, size);
                remaining -= size;
                return size;
            }

            internal int GetChunkRemaining() {
                return remaining;
            }

            //
            // The compressed data of the IDAT chunks as one stream
            //
            private class ChunkStream : Stream {
                private IdatReader reader;
                internal ChunkStream(IdatReader owner) {
                    reader = owner;
                }
                public override int Read(byte[] buffer, int offset, int count) {
                    return reader.ReadChunkData(buffer, offset, count);
                }
                public override bool CanRead { get { return true; } }
                public override bool CanSeek { get { return false; } }
                public override bool CanWrite { get { return false; } }
                public override long Length { get { throw new NotSupportedException(); } }
                public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
                public override void Flush() {
                }
                public override long Seek(long offset, SeekOrigin origin) {
                    throw new NotSupportedException();
                }
                public override void SetLength(long value) {
                    throw new NotSupportedException();
                }
                public override void Write(byte[] buffer, int offset, int count) {
                    throw new NotSupportedException();
                }
            }
        }

        /// <summary>
        /// Decodes the rows of one pass: startX and startY give the first column and row, and stepX
        /// and stepY the spacing, for example (0, 0, 1, 1) for a non-interlaced image. Each row is
        /// a filter byte followed by packed samples, and the pixels go straight to their final
        /// indexes in pixels.
        /// </summary>
        private void DecodePass(IdatReader reader, int startX, int startY, int stepX, int stepY) {
            // A pass that starts beyond the image has no rows or columns and contributes no data.
            if (startX >= width || startY >= height)
                return;

            // Ceiling division: width 10, startX 4 and stepX 8 give (10 - 4 + 7) / 8 = 1 pixel.
            int pixelsPerRow = (width - startX + stepX - 1) / stepX;  // number of pixels per row
            int bytesPerRow = pixelsPerRow;                                    // number of bytes per row

            if (bitDepth < 8) {
                int pixelsPerByte = 8 / bitDepth;
                // For example, 10 pixels at 2 bits give (10 + 3) / 4 = 3 bytes, the last one
                // partly padding.
                bytesPerRow = (pixelsPerRow + pixelsPerByte - 1) / pixelsPerByte;
            } else {
                // Bytes per sample times samples per pixel: 16-bit RGBA gives 2 * 4 = 8 bytes per
                // pixel, while gray and paletted images keep one sample.
                bytesPerRow *= bitDepth >> 3;
                switch (colorType) {
                case 2://RGB
                    bytesPerRow *= 3;
                    break;

                case 6://RGBA
                    bytesPerRow <<= 2;
                    break;

                case 4://Gray+transparency
                    bytesPerRow <<= 1;
                    break;

                default:
                    break;
                }
            }

            // The two row buffers alternate, so the previous row is still available to the Up,
            // Average and Paeth filters.
            byte[] current = new byte[bytesPerRow];
            byte[] previous = new byte[bytesPerRow];
            // After the first swap these zeros become the previous row, so the first row of each
            // pass is unfiltered against zeros.
            for (int k = 0; k < bytesPerRow; ++k) //prime the filter algorithm
                current[k] = 0;

            // Filter distance in bytes: 8-bit RGB at 10 pixels gives 30 / 10 = 3. Sub-byte depths
            // give 0, which is raised to 1.
            int bytesPerPixel = Math.Max(1, bytesPerRow / pixelsPerRow);

            for (int row = startY; row < height; row += stepY) {
                // Swap the row buffers, so that the last row becomes the previous row
                byte[] temp = current;
                current = previous;
                previous = temp;

                // The filter byte is read into current[0] and saved, then the whole buffer is
                // refilled with the row's sample bytes, so the filter byte is not part of the row
                // data.
                reader.Write(current, 0, 1);
                int filter = current[0];
                reader.Write(current, 0, current.Length);

                switch (filter) { //predictor algorithm
                case 1:
                    PredictSub(current, bytesPerPixel);       // sub
                    break;
                case 2:
                    PredictUp(current, previous);       // up
                    break;
                case 3:
                    PredictAverage(current, previous, bytesPerPixel);   // average
                    break;
                case 4:
                    PredictPaeth(current, previous, bytesPerPixel);   // paeth
                    break;
                // Filter 0 and any unknown filter value leave the bytes as read.
                default:
                    break;
                }

                // p walks the destination indexes of this row's pixels in the pass, stepping by
                // stepX up to the row end.
                int start = row * width + startX;
                int end = row * width + width;
                int pos = 0;

                switch (colorType) {
                case 2: // RGB
                    if (bitDepth == 8) { // 24 bits
                        for (int p = start; p < end; p += stepX) {
                            int c = current[pos++] << 16;
                            c |= current[pos++] << 8;
                            c |= current[pos++];
                            // A colour equal to the truecolor tRNS value becomes the transparent
                            // marker.
                            if (c == transparentColor)
                                pixels[p] = unchecked((int)0xFF000000); // transparent
                            else
                                pixels[p] = c;
                        }
                    } else { //48 bits
                        for (int p = start; p < end; p += stepX) {
                            // Full 16-bit samples are compared with the tRNS values, but the
                            // stored colour keeps only the high byte of each: r = 0x1234 gives red
                            // 0x12.
                            int r = (current[pos++] << 8 | current[pos++]);
                            int g = (current[pos++] << 8 | current[pos++]);
                            int b = (current[pos++] << 8 | current[pos++]);
                            if (r == transparentRed && g == transparentGreen && b == transparentBlue)
                                pixels[p] = unchecked((int)0xFF000000); // transparent
                            else
                                pixels[p] = ((r << 8) & 0xFF0000) | (g & 0xFF00) | ((b >> 8) & 0xFF);
                        }
                    }
                    break;

                case 6: // RGBA
                    if (bitDepth == 8) { //32 bits
                        for (int p = start; p < end; p += stepX) {
                            // Zero alpha gives the transparent marker. Otherwise alpha is inverted
                            // into the top byte, so 255 stores 0 and 0x40 stores 0xBF.
                            if (current[pos + 3] == 0) {// alpha is 0
                                pixels[p] = unchecked((int)0xFF000000);
                                pos += 4;
                            } else {
                                int c = current[pos++] << 16;
                                c |= current[pos++] << 8;
                                c |= current[pos++];
                                c |= ((current[pos++] ^ 0xFF) << 24);
                                pixels[p] = c;
                            }
                        }
                    } else { //64 bits
                        for (int p = start; p < end; p += stepX) {
                            // Each pixel spans 8 bytes, and only the high byte of each sample is
                            // used, at offsets 0, 2 and 4 for colour and 6 for alpha.
                            if (current[pos + 6] == 0) { // alpha is 0
                                pixels[p] = unchecked((int)0xFF000000);
                                pos += 8;
                            } else {
                                int c = current[pos++] << 16;
                                ++pos;
                                c |= current[pos++] << 8;
                                ++pos;
                                c |= current[pos++];
                                ++pos;
                                c |= ((current[pos++] ^ 0xFF) << 24);
                                ++pos;
                                pixels[p] = c;
                            }
                        }
                    }
                    break;

                case 4: // Gray + transparency
                    if (bitDepth == 8) { // 16 bits
                        for (int p = start; p < end; p += stepX) {
                            // Gray is copied into red, green and blue, so 0x40 becomes 0x404040,
                            // and alpha is inverted into the top byte as for RGBA.
                            if (current[pos + 1] == 0) { // alpha is 0
                                pixels[p] = unchecked((int)0xFF000000);
                                pos += 2;
                            } else {
                                int c = current[pos++];
                                c |= (c << 16) | (c << 8);
                                c |= ((current[pos++] ^ 0xFF) << 24);
                                pixels[p] = c;
                            }
                        }
                    } else { // 32 bits
                        for (int p = start; p < end; p += stepX) {
                            // 16-bit gray with alpha: only the high bytes of gray (offset 0) and
                            // alpha (offset 2) are used.
                            if (current[pos + 2] == 0) { // alpha is 0
                                pixels[p] = unchecked((int)0xFF000000);
                                pos += 4;
                            } else {
                                int c = current[pos++];
                                ++pos;
                                c |= (c << 16) | (c << 8);
                                c |= ((current[pos++] ^ 0xFF) << 24);
                                ++pos;
                                pixels[p] = c;
                            }
                        }
                    }
                    break;

                case 0: { // Gray
                    switch (bitDepth) {
                    case 8:// Data is 8 bits, which maps directly to the pixels
                        for (int p = start; p < end; p += stepX) {
                            int v = current[pos++];
                            // Compared with the raw 16-bit tRNS gray value.
                            if (v == transparentColor)
                                pixels[p] = unchecked((int)0xFF000000);
                            else
                                pixels[p] = (v << 16) | (v << 8) | v;
                        }
                        break;

                    case 16:  // Data is 16 bits
                        for (int p = start; p < end; p += stepX) {
                            // The full 16-bit value is compared with the tRNS gray, then its high
                            // byte fills each channel: 0xAB12 gives 0xABABAB.
                            int v = current[pos++] << 8;
                            v |= current[pos++];
                            if (v == transparentColor)
                                pixels[p] = unchecked((int)0xFF000000);
                            else
                                pixels[p] = ((v << 8) & 0xFF0000) | (v & 0xFF00) | ((v >> 8) & 0xFF);
                        }
                        break;

                    default: { // Sample bits from multiple bytes
                            // Samples are taken most significant bits first. shift starts at 8 -
                            // bitDepth for each new byte and falls by bitDepth, so 2-bit samples
                            // use shifts 6, 4, 2 and 0 before the next byte is loaded.
                            int mask = (1 << bitDepth) - 1;
                            int shift = 0;
                            byte bits = 0;
                            for (int p = start; p < end; p += stepX) {
                                if (shift <= 0) {
                                    bits = current[pos++];
                                    shift = 8 - bitDepth;
                                } else
                                    shift -= bitDepth;
                                int v = ((bits >> shift) & mask);
                                // Transparency is tested on the raw sample before it is scaled to
                                // 8 bits.
                                if (v == transparentColor)
                                    pixels[p] = unchecked((int)0xFF000000);
                                else {
                                    // Repeating the sample's bits fills 8 bits: 2-bit 0b10 becomes
                                    // 0b10101010 (0xAA), and 1-bit 1 becomes 0xFF.
                                    for (int k = bitDepth; k < 8; k += bitDepth) // Scale to 8 bits
                                        v |= (v << bitDepth);
                                    pixels[p] = (v << 16) | (v << 8) | v;
                                }
                            }
                        }
                        break;
                    }
                }
                break;

                case 3: { // Paletted
                        switch (bitDepth) {
                        case 8:// Data is 8 bits, which maps directly to the pixels
                            for (int p = start; p < end; p += stepX) {
                                int v = current[pos++];
                                // Any byte indexes the 256-entry palette, including entries the
                                // palette chunk did not define, which stay 0.
                                pixels[p] = palette[v];
                            }
                            break;

                        default: { // Sample bits from multiple bytes
                                int mask = (1 << bitDepth) - 1;
                                int shift = 0;
                                byte bits = 0;
                                for (int p = start; p < end; p += stepX) {
                                    if (shift <= 0) {
                                        bits = current[pos++];
                                        shift = 8 - bitDepth;
                                    } else
                                        shift -= bitDepth;
                                    // Unpacked the same way as sub-byte gray, so the index is at
                                    // most 2^bitDepth - 1.
                                    int v = ((bits >> shift) & mask);
                                    pixels[p] = palette[v];
                                }
                            }
                            break;
                        }
                    }
                    break;

                default:
                    break;
                }
            }
        }

        internal int GetWidth() {
            return width;
        }

        internal int GetHeight() {
            return height;
        }

        /// <summary>
        /// Returns the decoder's own array, not a copy.
        /// </summary>
        internal int[] GetPixels() {
            return pixels;
        }
    }
}
