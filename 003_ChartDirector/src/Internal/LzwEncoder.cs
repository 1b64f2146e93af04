/*
 * Writes a palette image as a GIF stream. Encode writes the header, a global color table rounded
 * up to a power of two, an optional transparency extension and the image descriptor, reorders rows
 * into interlaced pass order when asked, and then hands the pixel indices to Compress. Compress
 * runs LZW with an open-addressed hash of prefix-plus-byte keys and emits variable-width codes
 * through WriteBits. WriteBits packs the codes into sub-blocks that FlushBlock writes, each behind
 * a length byte. The bit buffer, code width and block buffer are shared instance state, so one
 * Compress must finish before another starts.
 */
namespace ChartDirector.Internal;

using System;
using System.Drawing.Text;
using System.IO;

internal class LzwEncoder
{
    private Stream stream;

    private const int MaxBits = 12;

    private const int MaxCodes = 4096;

    /// <summary>
    /// Current output code width in bits; OutputCode raises it and a clear code resets it.
    /// </summary>
    private int codeSize;

    /// <summary>
    /// Largest code that fits in codeSize bits; once the next code to assign exceeds it, the width
    /// grows by one.
    /// </summary>
    private int maxCode;

    private const int HashSize = 5003;

    /// <summary>
    /// Bits not yet written: bitBuffer holds them with the oldest in the low positions, and
    /// bitCount says how many of them are valid.
    /// </summary>
    private int bitCount;

    private int bitBuffer;

    private int blockLength;

    /// <summary>
    /// Hash slots keyed by (byte &lt;&lt; 12) + prefix code, with the matching code in codeTable at
    /// the same slot; ClearTable marks every slot -1, meaning empty.
    /// </summary>
    private int[] hashCodes = new int[5003];

    private int[] codeTable = new int[5003];

    /// <summary>
    /// Pending sub-block bytes; the block is flushed at 254 bytes, so it never fills.
    /// </summary>
    private byte[] block = new byte[256];

    internal LzwEncoder(Stream stream)
    {
        this.stream = stream;
    }

    private void WriteByte(int value)
    {
        this.stream.WriteByte((byte)value);
    }

    private void WriteShort(int value)
    {
        this.WriteByte(value & 0xFF);
        this.WriteByte(value >> 8);
    }

    private void WriteBytes(byte[] data, int offset, int length)
    {
        this.stream.Write(data, offset, length);
    }

    internal void Encode(byte[] pixels, int width, int height, int[] palette, int paletteSize, bool interlaced, int 
        background, int transparent)
    {
        // Rounds the palette up to a power of two: bits is the bit count of index paletteSize-1,
        // at least 1. For 5 colors, 4 shifts to 2, then 1, then 0, giving bits 3 and an 8-entry
        // table, so palette must hold 2^bits entries.
        paletteSize--;
        int bits = 1;
        while ((paletteSize = paletteSize >> 1) > 0)
        {
            bits++;
        }
        paletteSize = 1 << bits;
        this.WriteByte(71);
        this.WriteByte(73);
        this.WriteByte(70);
        this.WriteByte(56);
        // This header byte depends only on whether a transparent index was given (transparent >=
        // 0).
        this.WriteByte(transparent < 0 ? 0x37 : 0x39);
        this.WriteByte(97);
        this.WriteShort(width);
        this.WriteShort(height);
        // The high bit announces the global color table, and both size fields hold bits-1, which
        // matches the 2^bits entries written below.
        int flags = 128;
        flags |= (bits - 1) << 4;
        flags |= bits - 1;
        this.WriteByte(flags);
        this.WriteByte(background);
        this.WriteByte(0);
        int initCodeSize;
        for (int n = 0; n < paletteSize; n++)
        {
            int rgb = palette[n];
            this.WriteByte(rgb >> 16);
            this.WriteByte(rgb >> 8);
            this.WriteByte(rgb);
        }
        // The extension is written only for a transparent index; its flags byte 1 enables
        // transparency and its index byte is transparent.
        if (transparent >= 0)
        {
            this.WriteByte(33);
            this.WriteByte(249);
            this.WriteByte(4);
            this.WriteByte(1);
            this.WriteByte(0);
            this.WriteByte(0);
            this.WriteByte(transparent);
            this.WriteByte(0);
        }
        this.WriteByte(44);
        this.WriteShort(0);
        this.WriteShort(0);
        this.WriteShort(width);
        this.WriteShort(height);
        // Images of 8 rows or fewer are never interlaced.
        if (height <= 8)
        {
            interlaced = false;
        }
        this.WriteByte(interlaced ? 64 : 0);
        // LZW minimum code size, at least 2 even for a 2-color table; Compress starts one bit
        // wider so the clear code and end code fit.
        initCodeSize = bits <= 1 ? 2 : bits;
        this.WriteByte(initCodeSize);
        if (interlaced)
        {
            // Rows are taken every 8th from 0, every 8th from 4, every 4th from 2, then every 2nd
            // from 1. For height 10 the order is 0, 8, 4, 2, 6, 1, 3, 5, 7, 9. After pass 3, row
            // becomes 8 >> 4 and pass 4 ends the loop.
            byte[] reordered = new byte[width * height];
            int outPos = 0;
            int pass = 0;
            int row = 0;
            while (pass < 4)
            {
                Array.Copy(pixels, row * width, reordered, outPos, width);
                outPos += width;
                switch (pass)
                {
                    case 0: 
                    case 1: 
                    {
                        row += 8;
                        break;
                    }

                    case 2: 
                    {
                        row += 4;
                        break;
                    }

                    case 3: 
                    {
                        row += 2;
                        break;
                    }
                }
                if (row >= height)
                {
                    pass++;
                    row = 8 >> pass;
                }
            }
            this.Compress(initCodeSize + 1, reordered, width * height);
        }
        else
        {
            this.Compress(initCodeSize + 1, pixels, width * height);
        }
        // A zero-length block closes the image data, and the trailer byte follows it.
        this.WriteByte(0);
        this.WriteByte(59);
    }

    private void Compress(int initBits, byte[] data, int length)
    {
        // With initBits 9, the clear code is 256, the end code 257 and the first free code 258.
        int clearCode = 1 << initBits - 1;
        int endCode = clearCode + 1;
        int nextCode = clearCode + 2;
        // shift ends at 4, the first value where 5003 << (8 - shift) reaches 65536. The probe
        // (byte << 4) ^ prefix then stays below 4096, inside the 5003 slots.
        int shift = 8;
        while (HashSize << 8 - shift < 65536)
        {
            --shift;
        }
        this.ClearTable();
        this.ResetBlock();
        this.StartCodes(clearCode, initBits);
        int pos = 0;
        // The first byte is read unconditionally, so data must hold at least one pixel.
        int prefix = data[pos++] & 0xFF;
        while (pos < length)
        {
            int current = data[pos++] & 0xFF;
            // key is unique for each (prefix, byte) pair because prefix codes stay below 4096.
            int key = (current << 12) + prefix;
            int slot = this.FindSlot(current << shift ^ prefix, key);
            if (this.hashCodes[slot] == key)
            {
                prefix = this.codeTable[slot];
            }
            else
            {
                this.OutputCode(prefix, nextCode);
                prefix = current;
                // Codes stop at 4095. When the table is full, it is emptied and a clear code
                // resets the width instead of adding an entry.
                if (nextCode < 4096)
                {
                    this.hashCodes[slot] = key;
                    this.codeTable[slot] = nextCode++;
                }
                else
                {
                    this.ClearTable();
                    nextCode = clearCode + 2;
                    this.OutputClear(clearCode, initBits);
                }
            }
        }
        // Writes the pending string, then the end code, then any partial byte.
        this.OutputCode(prefix, nextCode);
        this.OutputCode(endCode, nextCode);
        this.FlushBits();
    }

    private void StartCodes(int clearCode, int bits)
    {
        this.WriteBits(clearCode, bits);
        this.SetCodeSize(bits);
    }

    private void SetCodeSize(int bits)
    {
        this.codeSize = bits;
        // At 12 bits, maxCode is 4096, which nextCode never exceeds, so the width stops at 12.
        if (this.codeSize == 12)
        {
            this.maxCode = 4096;
        }
        else
        {
            this.maxCode = (1 << this.codeSize) - 1;
        }
    }

    private void OutputCode(int code, int nextCode)
    {
        this.WriteBits(code, this.codeSize);
        if (nextCode > this.maxCode)
        {
            this.SetCodeSize(this.codeSize + 1);
        }
    }

    private void OutputClear(int clearCode, int bits)
    {
        this.WriteBits(clearCode, this.codeSize);
        this.SetCodeSize(bits);
    }

    private void ClearTable()
    {
        ArrayUtil.a<int>(this.hashCodes, -1);
    }

    private int FindSlot(int slot, int key)
    {
        // Collision step is HashSize - slot, or 1 for slot 0. The index moves down by that step
        // and wraps by adding HashSize until it finds the key or an empty slot.
        int step = slot == 0 ? 1 : HashSize - slot;
        while ((this.hashCodes[slot] >= 0) && (this.hashCodes[slot] != key))
        {
            if ((slot = slot - step) < 0)
            {
                slot += HashSize;
            }
        }
        return slot;
    }

    private void ResetBlock()
    {
        this.blockLength = 0;
    }

    private void WriteBits(int code, int bits)
    {
        // Codes are packed low bit first: a 9-bit code 300 into an empty buffer emits byte 44 and
        // leaves 1 bit pending.
        this.bitBuffer |= code << this.bitCount;
        this.bitCount += bits;
        while (this.bitCount >= 8)
        {
            this.AddToBlock((byte)(this.bitBuffer & 0xFF));
            this.bitBuffer >>= 8;
            this.bitCount -= 8;
        }
    }

    private void AddToBlock(byte value)
    {
        this.block[this.blockLength++] = value;
        if (this.blockLength >= 254)
        {
            this.FlushBlock();
        }
    }

    private void FlushBlock()
    {
        if (this.blockLength > 0)
        {
            this.WriteByte(this.blockLength);
            this.WriteBytes(this.block, 0, this.blockLength);
            this.blockLength = 0;
        }
    }

    private void FlushBits()
    {
        // Pads the last partial byte with zero bits before the final block goes out.
        if (this.bitCount > 0)
        {
            this.AddToBlock((byte)(this.bitBuffer & 0xFF));
        }
        this.FlushBlock();
    }
}
