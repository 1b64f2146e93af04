using System.IO;
using System.IO.Compression;

namespace ChartDirector.Internal
{
    //
    // Writes data in the zlib format (RFC 1950): a two byte header, the deflate data and the
    // Adler-32 checksum of the uncompressed bytes, as PNG image data and PDF /FlateDecode streams
    // need.
    //
    internal class DeflateWriter
    {
        private Stream output;
        private DeflateStream deflater;
        private Adler32Checksum checksum = new Adler32Checksum();

        internal DeflateWriter(Stream output) : this(output, 6)
        {
        }

        // level 0 stores the data uncompressed, 1 to 5 compress fast, 6 to 9 compress best.
        internal DeflateWriter(Stream output, int level)
        {
            this.output = output;
            CompressionLevel compression = (level <= 0) ? CompressionLevel.NoCompression : ((level < 6) ? CompressionLevel.Fastest : CompressionLevel.Optimal);
            output.WriteByte(0x78);
            output.WriteByte((byte)((level <= 0) ? 0x01 : ((level < 6) ? 0x5e : 0x9c)));
            deflater = new DeflateStream(output, compression, true);
        }

        internal void Write(byte[] buffer, int offset, int count)
        {
            checksum.UpdateRange(buffer, offset, count);
            deflater.Write(buffer, offset, count);
        }

        // Ends the deflate data and writes the checksum. The output stream stays open.
        internal void Finish()
        {
            deflater.Close();
            long value = checksum.Value();
            output.WriteByte((byte)(value >> 24));
            output.WriteByte((byte)(value >> 16));
            output.WriteByte((byte)(value >> 8));
            output.WriteByte((byte)value);
        }

        internal void Close()
        {
            Finish();
            output.Close();
        }
    }

    //
    // Reads data in the zlib format: skips the two byte header and inflates the deflate data that
    // follows. Corrupt data raises InvalidDataException.
    //
    internal class DeflateReader
    {
        private DeflateStream inflater;

        internal DeflateReader(Stream input)
        {
            int method = input.ReadByte();
            int flags = input.ReadByte();
            if ((method & 0x0f) != 8 || (flags & 0x20) != 0 || ((method << 8) | flags) % 31 != 0)
            {
                throw new InvalidDataException("Invalid zlib header");
            }
            inflater = new DeflateStream(input, CompressionMode.Decompress);
        }

        internal int Read(byte[] buffer, int offset, int count)
        {
            return inflater.Read(buffer, offset, count);
        }
    }
}
