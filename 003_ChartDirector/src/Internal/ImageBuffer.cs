/*
 * Holds a rendered text image with its placement and crops it to the smallest box of nonzero
 * bytes. TrimMargins derives the row stride and channel count from the buffer length, PixelWidth
 * and PixelHeight, so those must match Pixels when it runs. It then shifts Top and Left by the
 * rows and columns it removed.
 */
namespace ChartDirector.Internal
{
    class ImageBuffer
    {
        internal FontEngine Options;
        internal double TextWidth;
        internal double OffsetX, OffsetY;
        internal int Top, Left, PixelWidth, PixelHeight;
        internal byte[] Pixels;
        internal int Channels;

        protected internal void TrimMargins()
        {
            byte[] source = this.Pixels;
            if (source == null)
            {
                Top = Left = this.PixelWidth = this.PixelHeight = 0;
                return;
            }
            // PixelWidth and PixelHeight must be above zero, since both are divisors here.
            int last = source.Length;
            int stride = last / PixelHeight;
            int channels = stride / PixelWidth;
            while (last > 0 && source[--last] == 0)
            {
            }
            // When no byte after the first is nonzero, the buffer is left unchanged.
            if (last == 0)
            {
                return;
            }
            int first = -1;
            while (source[++first] == 0)
            {
            }
            // Rows come from the first and last nonzero bytes; bottomRow is exclusive.
            int topRow = first / stride;
            int bottomRow = last / stride + 1;
            int leftColumn = 0;
            // Each byte column is scanned from the bottom row upward for a nonzero byte. The byte
            // index found is divided by channels afterwards.
            for (; leftColumn < stride; leftColumn++)
            {
                int position = leftColumn + source.Length - stride;
                while (position >= 0 && source[position] == 0)
                {
                    position -= stride;
                }
                if (position >= 0)
                {
                    break;
                }
            }
            int rightColumn = stride - 1;
            for (; rightColumn >= 0; rightColumn--)
            {
                int position = rightColumn + source.Length - stride;
                while (position >= 0 && source[position] == 0)
                {
                    position -= stride;
                }
                if (position >= 0)
                {
                    break;
                }
            }
            leftColumn /= channels;
            rightColumn /= channels;
            rightColumn++;
            // Example: a 10×4 one-channel buffer inked only at row 1, columns 3–5, gives topRow 1,
            // bottomRow 2 and columns 3 to 6 exclusive. It becomes 3×1, with Top lowered by 1 and
            // Left raised by 3.
            Top -= topRow;
            this.PixelHeight = bottomRow - topRow;
            Left += leftColumn;
            int oldWidth = PixelWidth;
            this.PixelWidth = rightColumn - leftColumn;
            stride = this.PixelWidth * channels;
            this.Pixels = new byte[stride * this.PixelHeight];
            for (int row = 0; row < this.PixelHeight; row++)
            {
                int sourceIndex = ((row + topRow) * oldWidth + leftColumn) * channels;
                int targetIndex = row * stride;
                for (int k = 0; k < stride; k++)
                {
                    this.Pixels[targetIndex++] = source[sourceIndex++];
                }
            }
            // A ClearType image whose pixels all have equal R, G and B carries no color, so it is
            // reduced to one byte per pixel.
            if (channels == 3)
            {
                bool hasColor = false;
                for (int k = 0; k < this.Pixels.Length; k += 3)
                {
                    if (this.Pixels[k] != this.Pixels[k + 1] || this.Pixels[k] != this.Pixels[k + 2])
                    {
                        hasColor = true;
                        break;
                    }
                }
                if (!hasColor)
                {
                    byte[] gray = new byte[this.Pixels.Length / 3];
                    for (int k = 0; k < gray.Length; k++)
                    {
                        gray[k] = this.Pixels[k * 3];
                    }
                    this.Pixels = gray;
                    Channels = 1;
                }
            }
        }
    }
}
