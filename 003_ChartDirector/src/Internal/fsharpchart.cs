/*
 * Reads and writes GIF images. GifDecoder parses the header, the color tables and the extension
 * blocks, then LZW-decodes one chosen frame into packed RGB integers. GifEncoder writes a
 * single-frame image from one palette index byte per pixel. Both pack variable-width LZW codes
 * least significant bit first into length-prefixed sub-blocks. All working state lives in fields,
 * so an instance handles one image at a time, and the decoder's getters mean something only after
 * Decode returns.
 */
using System;
using ChartDirector;
using ChartDirector.Internal;

namespace ChartDirector.Internal
{
    class GifDecoder
    {
        private const int InterlaceFlag = 64;
        private const int ColorTableFlag = 128;
        private System.IO.Stream input;
        /// <summary>
        /// Allocated only for the frame Decode was asked for; it stays null while earlier frames
        /// are skipped, which is how ReadImageData knows to discard their data. Indexed row * width
        /// + column.
        /// </summary>
        private int[] pixels;
        private int width;
        private int height;
        private int blockPos;
        private int blockSize;
        private int bitBuffer;
        private int bitCount;
        private const int MaxCodes = 4096;
        /// <summary>
        /// LZW state: codeSize is the current code width and codeLimit the table size at which it
        /// grows, nextCode is the next free entry, and oldCode/firstChar describe the previous
        /// string. stackTop is the fill level of pixelStack, and -1 means no clear code has been
        /// handled yet.
        /// </summary>
        private int rootCodeSize;
        private int codeSize;
        private int codeLimit;
        private int clearCode;
        private int endCode;
        private int firstChar;
        private int oldCode;
        private int nextCode;
        private int stackTop;

        /// <summary>
        /// Entry k of the string table means string prefix[k] followed by pixel suffix[k];
        /// pixelStack collects a decoded string last pixel first. Each holds the 4096 codes that 12
        /// bits can address.
        /// </summary>
        private byte[] block = new byte[256];
        private int[] suffix = new int[4096];
        private int[] prefix = new int[4096];
        private int[] pixelStack = new int[4096];

        internal GifDecoder(System.IO.Stream stream)
        {
            input = stream;
        }

        /// <summary>
        /// Decodes the frameNumber-th image, counting from 1, and parses and discards the frames
        /// before it. It returns without pixels if the trailer comes first or frameNumber is 0 or
        /// less; malformed or truncated input raises IOException.
        /// </summary>
        internal void Decode(int frameNumber)
        {
            int[] globalPalette = new int[256];
            int[] localPalette = new int[256];
            this.ReadBytes(6);
            if (block[0] != 71 || block[1] != 73 || block[2] != 70)
            {
                throw new System.IO.IOException("Invalid GIF format - non GIF header");
            }

            if (block[3] != 56 || (block[4] != 55 && block[4] != 57 || block[5] != 97))
            {
                throw new System.IO.IOException("Unsupported GIF format - not 87a or 89a");
            }

            // Logical screen descriptor: the top bit of its packed fifth byte announces a global
            // table of 2 << (low three bits) entries, so low bits 7 give 256 colors and 0 gives 2.
            this.ReadBytes(7);
            if ((block[4] & 128) != 0)
            {
                this.ReadColorTable(globalPalette, 2 << (block[4] & 7));
            }
            // Set by a graphic control extension and not reset between frames, so an earlier
            // frame's transparent index still applies later unless replaced.
            int transparentIndex = -1;
            // Each pass reads one introducer byte: 33 starts an extension, 44 an image descriptor
            // and 59 the trailer; any other byte is passed over alone.
            while (frameNumber > 0)
            {
                int blockType = ReadByte();
                switch (blockType)
                {
                    case 33:
                        if (ReadByte() == 249)
                        {
                            this.ReadSubBlock();
                            if ((block[0] & 1) != 0)
                            {
                                transparentIndex = block[3];
                            }
                        }
                        // Skips sub-blocks up to the zero-length terminator: after a graphic
                        // control extension only the terminator is left, while other extensions
                        // have all their data skipped.
                        do
                        {
                        }
                        while (this.ReadSubBlock() != 0);
                        continue;

                    case 44:
                        break;

                    default:
                        if (blockType != 59)
                        {
                            continue;
                        }
                        return;
                }

                // Left, top, width and height as little-endian 16-bit values, then the packed
                // byte. The offsets are not used; pixels is sized to the frame itself.
                this.ReadBytes(9);
                width = block[5] << 8 | block[4];
                height = block[7] << 8 | block[6];
                // The counter reaches zero on the requested frame, so only then is the buffer
                // allocated and the loop ends after this frame.
                if ((frameNumber = frameNumber - 1) == 0)
                {
                    pixels = new int[width * height];
                }

                if ((block[8] & 128) != 0)
                {
                    this.ReadColorTable(localPalette, 2 << (block[8] & 7));
                    this.ReadImageData(localPalette, (block[8] & 64) != 0, transparentIndex);
                }
                else
                {
                    this.ReadImageData(globalPalette, (block[8] & 64) != 0, transparentIndex);
                }
            }
        }

        internal int[] GetPixels()
        {
            return pixels;
        }

        internal int GetWidth()
        {
            return width;
        }

        internal int GetHeight()
        {
            return height;
        }

        private int ReadByte()
        {
            int value = input.ReadByte();
            if (value < 0)
            {
                throw new System.IO.IOException("Invalid GIF format - unexpected EOF");
            }

            return value;
        }

        private int ReadBytes(int count)
        {
            int read = ArrayUtil.ReadFully(input, block, 0, count);
            if (read < count)
            {
                throw new System.IO.IOException("Invalid GIF format - unexpected EOF");
            }

            return read;
        }

        private void ReadColorTable(int[] palette, int count)
        {
            for (int n = 0; n < count; n++)
            {
                palette[n] = ReadByte() << 16 | ReadByte() << 8 | ReadByte();
            }
        }

        private int ReadSubBlock()
        {
            int size = ReadByte();
            if (size > 0)
            {
                this.ReadBytes(size);
            }

            return size;
        }

        private void ResetBlockReader()
        {
            blockPos = 0;
            this.blockSize = 0;
            this.bitCount = 0;
        }

        /// <summary>
        /// After ResetBlockReader position and size are both 0, so the first call's preincrement
        /// gives 1 &gt;= 0 and loads a sub-block. Returns -1 at the terminator.
        /// </summary>
        private int NextDataByte()
        {
            int pos = blockPos + 1;
            blockPos = pos;
            if (pos >= this.blockSize)
            {
                this.blockSize = pos = this.ReadSubBlock();
                if (pos == 0)
                {
                    return -1;
                }

                blockPos = 0;
            }

            return block[blockPos];
        }

        /// <summary>
        /// Takes codes least significant bit first, with the buffered bits forming the low part of
        /// the result. Example: 3 bits buffered and a 12-bit code wanted. The 3 bits fill bits 0-2
        /// and a whole byte fills bits 3-10. One bit of a second byte fills bit 11, and its other 7
        /// bits stay buffered.
        /// </summary>
        private int ReadCode(int bits)
        {
            if (this.bitCount >= bits)
            {
                int code = this.bitBuffer & (1 << bits) - 1;
                this.bitBuffer >>= bits;
                this.bitCount -= bits;
                return code;
            }

            int result = this.bitBuffer;
            bits -= this.bitCount;
            if (bits >= 8)
            {
                if ((this.bitBuffer = this.NextDataByte()) < 0)
                {
                    return -1;
                }

                result |= this.bitBuffer << this.bitCount;
                this.bitCount += 8;
                bits -= 8;
            }

            if (bits > 0)
            {
                if ((this.bitBuffer = this.NextDataByte()) < 0)
                {
                    return -1;
                }

                result |= (this.bitBuffer & (1 << bits) - 1) << this.bitCount;
                this.bitBuffer >>= bits;
                this.bitCount = 8 - bits;
            }
            else
            {
                this.bitBuffer = 0;
                this.bitCount = 0;
            }

            return result;
        }

        /// <summary>
        /// With minimum code size 8 the clear code is 256, the end code 257 and codes start 9 bits
        /// wide. A stackTop of -1 makes the first read set up the table as if a clear code had
        /// come.
        /// </summary>
        private void InitLzw(int minCodeSize)
        {
            this.ResetBlockReader();
            this.rootCodeSize = minCodeSize;
            this.codeSize = minCodeSize + 1;
            this.clearCode = 1 << minCodeSize;
            this.endCode = this.clearCode + 1;
            this.stackTop = -1;
        }

        /// <summary>
        /// One code yields a string of pixels; they are pushed in reverse and returned one per call
        /// by the pop above, and -1 marks the end of data.
        /// </summary>
        private int NextPixelIndex()
        {
            int code, current;
            if (this.stackTop > 0)
            {
                return this.pixelStack[--this.stackTop];
            }

            code = this.ReadCode(this.codeSize);

            if (code < 0)
            {
                return -1;
            }

            // The table is cut back to its literal codes, and the first real code that follows
            // must be a literal; anything above the clear code, the end code included, ends the
            // image.
            if (this.stackTop < 0 || code == this.clearCode)
            {
                this.codeSize = this.rootCodeSize + 1;
                this.codeLimit = 1 << this.codeSize;
                this.nextCode = this.clearCode + 2;
                this.stackTop = 0;
                while (code == this.clearCode)
                {
                    code = this.ReadCode(this.codeSize);
                }

                if (code < 0)
                {
                    return -1;
                }

                if (code > this.clearCode)
                {
                    do
                    {
                    }
                    while (this.ReadSubBlock() != 0);
                    return -1;
                }

                this.oldCode = code;
                this.firstChar = code;
                return code;
            }

            if (code == this.endCode)
            {
                do
                {
                }
                while (this.ReadSubBlock() != 0);
                return -1;
            }

            current = code;
            // A code not yet in the table can only be the string just added: the previous string
            // plus its own first pixel. That pixel is pushed first, so it comes out last, and the
            // previous string is decoded in its place.
            if (current >= this.nextCode)
            {
                this.pixelStack[this.stackTop++] = this.firstChar;
                current = this.oldCode;
            }

            while (current >= this.clearCode)
            {
                this.pixelStack[this.stackTop++] = this.suffix[current];
                current = this.prefix[current];
            }

            this.pixelStack[this.stackTop++] = current;
            // The new entry is the previous string plus this string's first pixel. The width grows
            // one bit whenever nextCode reaches codeLimit, up to 12 bits. At 4096 entries the
            // table stops growing until the next clear code.
            if (this.nextCode < GifDecoder.MaxCodes && this.oldCode < this.nextCode)
            {
                this.prefix[this.nextCode] = this.oldCode;
                this.suffix[this.nextCode] = current;
                this.nextCode++;
                if (this.nextCode >= this.codeLimit && this.codeLimit < GifDecoder.MaxCodes)
                {
                    this.codeSize++;
                    this.codeLimit = 1 << this.codeSize;
                }
            }

            this.oldCode = code;
            this.firstChar = this.pixelStack[--this.stackTop];
            return this.firstChar;
        }

        /// <summary>
        /// For a frame that was not requested, only the code-size byte is read and the data is
        /// skipped. Otherwise rows are filled in order or by interlace pass, and transparent
        /// indices become 0xFF000000.
        /// </summary>
        private void ReadImageData(int[] palette, bool interlaced, int transparentIndex)
        {
            if (pixels == null)
            {
                ReadByte();
                do
                {
                }
                while (this.ReadSubBlock() != 0);
                return;
            }

            this.InitLzw(ReadByte());
            int row = 0;
            int pass = 0;
            int index = 0;
            int rowEnd = width;
            int pixel;
            while ((pixel = this.NextPixelIndex()) >= 0)
            {
                if (pixel == transparentIndex)
                {
                    pixels[index] = unchecked((int)0xFF000000);
                }
                else
                {
                    pixels[index] = palette[pixel];
                }

                // Interlace passes step 8, 8, 4 and 2 rows from starting rows 0, 4, 2 and 1, which
                // is what 8 >> pass gives; it reaches 0 after pass 3. Example, height 10: rows 0,
                // 8, then 4, then 2, 6, then 1, 3, 5, 7, 9.
                if ((index = index + 1) == rowEnd)
                {
                    if (interlaced)
                    {
                        switch (pass)
                        {
                            case 0:
                            case 1:
                                row += 8;
                                break;

                            case 2:
                                row += 4;
                                break;

                            case 3:
                                row += 2;
                                break;
                        }
                        while (row >= height && (row = 8 >> (pass = pass + 1)) != 0)
                        {
                        }

                        if (pass > 3)
                        {
                            break;
                        }
                    }
                    else
                    {
                        row++;
                    }

                    index = row * width;
                    rowEnd = index + width;
                }
                if (row >= height)
                {
                    break;
                }
            }

            // The -1 paths have already used up the terminator; this covers stopping with the
            // image full while data remains.
            if (pixel >= 0)
            {
                do
                {
                }
                while (this.ReadSubBlock() != 0);
            }
        }
    }

    class GifEncoder
    {
        private System.IO.Stream output;
        private const int MaxBits = 12;
        private const int MaxCodeLimit = 4096;
        private int codeBits;
        private int maxCode;
        private const int HashSize = 5003;
        private int bitAccumulator;
        private int bitCount;
        private int packetLength;

        private int[] hashCodes = new int[5003];
        private int[] codeTable = new int[5003];
        private byte[] packet = new byte[256];

        internal GifEncoder(System.IO.Stream stream)
        {
            output = stream;
        }

        private void WriteByte(int value)
        {
            output.WriteByte((byte)value);
        }

        private void WriteShort(int value)
        {
            this.WriteByte(value & 255);
            this.WriteByte(value >> 8);
        }

        private void WriteBytes(byte[] data, int offset, int count)
        {
            output.Write(data, offset, count);
        }

        /// <summary>
        /// pixels needs width * height palette indices, and palette needs the full rounded table
        /// computed below. A negative transparentIndex writes no transparency extension and keeps
        /// version 87a.
        /// </summary>
        internal void WriteGif(byte[] pixels, int width, int height, int[] palette, int colorCount, bool interlaced, int backgroundIndex, int transparentIndex)
        {
            // Finds the bits needed for colorCount colors, at least 1. Five colors: 4 halves to 2
            // and then 1, giving 3 bits and an 8-entry table. 256 colors give 8 bits, and 1 or 2
            // colors give 1 bit.
            colorCount--;
            int bits = 1;
            while ((colorCount = colorCount >> 1) > 0)
            {
                bits++;
            }

            colorCount = 1 << bits;
            this.WriteByte(71);
            this.WriteByte(73);
            this.WriteByte(70);
            this.WriteByte(56);
            this.WriteByte(transparentIndex < 0 ? 55 : 57);
            this.WriteByte(97);
            this.WriteShort(width);
            this.WriteShort(height);
            int flags = 128;
            flags |= bits - 1 << 4;
            flags |= bits - 1;
            this.WriteByte(flags);
            this.WriteByte(backgroundIndex);
            this.WriteByte(0);
            int initBits;
            for (int n = 0; n < colorCount; n++)
            {
                int color = palette[n];
                this.WriteByte(color >> 16);
                this.WriteByte(color >> 8);
                this.WriteByte(color);
            }

            if (transparentIndex >= 0)
            {
                this.WriteByte(33);
                this.WriteByte(249);
                this.WriteByte(4);
                this.WriteByte(1);
                this.WriteByte(0);
                this.WriteByte(0);
                this.WriteByte(transparentIndex);
                this.WriteByte(0);
            }

            this.WriteByte(44);
            this.WriteShort(0);
            this.WriteShort(0);
            this.WriteShort(width);
            this.WriteShort(height);
            if (height <= 8)
            {
                interlaced = false;
            }

            this.WriteByte(interlaced ? 64 : 0);
            // The minimum code size is the palette bit count but at least 2, and codes start one
            // bit wider; a 2-color image uses size 2 and 3-bit codes.
            initBits = bits <= 1 ? 2 : bits;
            this.WriteByte(initBits);
            // Rows are copied in the order the interlace passes store them, so the compressor
            // reads the buffer front to back; pass 4 makes 8 >> pass zero and ends the loop.
            if (interlaced)
            {
                byte[] reordered = new byte[width * height];
                int target = 0;
                int pass = 0;
                int row = 0;
                while (pass < 4)
                {
                    System.Array.Copy((System.Array)pixels, row * width, (System.Array)reordered, target, width);
                    target += width;
                    switch (pass)
                    {
                        case 0:
                        case 1:
                            row += 8;
                            break;

                        case 2:
                            row += 4;
                            break;

                        case 3:
                            row += 2;
                            break;
                    }
                    if (row >= height)
                    {
                        pass++;
                        row = 8 >> pass;
                    }
                }

                this.Compress(initBits + 1, reordered, width * height);
            }
            else
            {
                this.Compress(initBits + 1, pixels, width * height);
            }

            this.WriteByte(0);
            this.WriteByte(59);
        }

        private void Compress(int initBits, byte[] data, int length)
        {
            int clearCode = 1 << initBits - 1;
            int endCode = clearCode + 1;
            int nextCode = clearCode + 2;
            int hashShift = 8;
            // 5003 << (8 - hashShift) gives 5003, 10006, 20012 and 40024, all below 65536, so
            // hashShift stops at 4. That keeps (ch << 4) ^ current under 4096, a valid slot.
            for (; HashSize << 8 - hashShift < 65536; hashShift--)
            {
            }

            this.ClearHashTable();
            this.ResetPacket();
            WriteFirstCode(clearCode, initBits);
            int pos = 0;
            int current = data[pos++] & 255;
            while (pos < length)
            {
                int ch = data[pos++] & 255;
                int key = (ch << 12) + current;
                int slot = this.FindSlot(ch << hashShift ^ current, key);
                if (this.hashCodes[slot] == key)
                {
                    current = this.codeTable[slot];
                }
                else
                {
                    // Emits the matched string and restarts from this pixel, adding the extended
                    // string while codes below 4096 remain. A full table is emptied instead, and a
                    // clear code tells the decoder to reset as well.
                    this.WriteCode(current, nextCode);
                    current = ch;
                    if (nextCode < 4096)
                    {
                        this.hashCodes[slot] = key;
                        this.codeTable[slot] = nextCode++;
                    }
                    else
                    {
                        this.ClearHashTable();
                        nextCode = clearCode + 2;
                        this.WriteClearCode(clearCode, initBits);
                    }
                }
            }

            this.WriteCode(current, nextCode);
            this.WriteCode(endCode, nextCode);
            this.FlushBits();
        }

        private void WriteFirstCode(int code, int bits)
        {
            this.WriteBits(code, bits);
            this.SetCodeBits(bits);
        }

        private void SetCodeBits(int bits)
        {
            codeBits = bits;
            if (codeBits == 12)
            {
                maxCode = 4096;
                return;
            }

            maxCode = (1 << codeBits) - 1;
        }

        /// <summary>
        /// The width is checked after writing. With 9-bit codes, the code written while nextCode is
        /// 512 still uses 9 bits, and later codes use 10.
        /// </summary>
        private void WriteCode(int code, int nextCode)
        {
            this.WriteBits(code, codeBits);
            if (nextCode > maxCode)
            {
                this.SetCodeBits(codeBits + 1);
            }
        }

        private void WriteClearCode(int code, int bits)
        {
            this.WriteBits(code, codeBits);
            this.SetCodeBits(bits);
        }

        private void ClearHashTable()
        {
            ChartDirector.Internal.ChartMath.a<int>(this.hashCodes, -1);
        }

        /// <summary>
        /// Walks downward with wraparound in steps of 5003 minus the start slot (1 for slot 0). It
        /// stops at key or at a negative, free entry. Between clears at most 4096 - clearCode - 2
        /// keys are stored, fewer than 5003 slots.
        /// </summary>
        private int FindSlot(int slot, int key)
        {
            int probe = slot == 0 ? 1 : HashSize - slot;
            while (this.hashCodes[slot] >= 0 && this.hashCodes[slot] != key)
            {
                if ((slot = slot - probe) < 0)
                {
                    slot += HashSize;
                }
            }

            return slot;
        }

        private void ResetPacket()
        {
            this.packetLength = 0;
        }

        private void WriteBits(int code, int bits)
        {
            this.bitAccumulator |= code << this.bitCount;
            this.bitCount += bits;
            while (this.bitCount >= 8)
            {
                this.AddToPacket((byte)(this.bitAccumulator & 255));
                this.bitAccumulator >>= 8;
                this.bitCount -= 8;
            }
        }

        private void AddToPacket(byte value)
        {
            this.packet[this.packetLength++] = value;
            if (this.packetLength >= 254)
            {
                this.FlushPacket();
            }
        }

        private void FlushPacket()
        {
            if (this.packetLength > 0)
            {
                this.WriteByte(this.packetLength);
                this.WriteBytes(this.packet, 0, this.packetLength);
                this.packetLength = 0;
            }
        }

        private void FlushBits()
        {
            if (this.bitCount > 0)
            {
                this.AddToPacket((byte)(this.bitAccumulator & 255));
            }

            this.FlushPacket();
        }
    }
}
