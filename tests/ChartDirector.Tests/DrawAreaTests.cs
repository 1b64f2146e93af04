/*
 * Exercises DrawArea's raster operations by drawing known shapes and reading pixels back, either
 * directly or after writing PNG, BMP, GIF, JPEG or WBMP bytes and loading them into a fresh
 * DrawArea. Colors are 0xRRGGBB ints whose top byte is inverted alpha, so zero there means opaque.
 * Lossy JPEG output is compared per channel within a tolerance. Unlicensed output gains a yellow
 * band across its bottom rows, which the PNG and merge tests expect to find. Each test builds its
 * own DrawArea, and Load turns exceptions on so that a failed decode throws.
 */
using System.IO;
using ChartDirector;
using ChartDirector.Internal;
using Xunit;

namespace ChartDirector.Tests
{
    //
    // DrawArea's raster side: drawing, the image formats it writes and loads, and the rules the
    // drawing rests on (inverted alpha, clipping, the unregistered mark).
    //
    public class DrawAreaTests
    {
        /// <summary>
        /// Opaque colors with a top byte of zero; a solid fill reads back as exactly these values,
        /// so most checks compare with Assert.Equal.
        /// </summary>
        private const int Red = 0xff0000;
        private const int Blue = 0x0000ff;
        private const int White = 0xffffff;

        // 120 x 80, white, a red filled square at (10, 10)-(49, 49) with its edge in red too, and a
        // blue line along y = 60
        private static DrawArea CreateDrawing()
        {
            // setSize fills the whole canvas with the given background color.
            DrawArea d = new DrawArea();
            d.setSize(120, 80, White);
            d.rect(10, 10, 49, 49, Red, Red);
            d.hline(60, 110, 60, Blue);
            return d;
        }

        /// <summary>
        /// Exceptions are turned on before loading, so a decode failure throws here instead of
        /// leaving an empty image behind.
        /// </summary>
        private static DrawArea Load(byte[] image)
        {
            DrawArea d = new DrawArea();
            d.setEnableExceptions(true);
            d.load(new MemoryStream(image), -1);
            return d;
        }

        /// <summary>
        /// Compares all four bytes, alpha included, within the tolerance. For example, expected
        /// 0xff0000 and actual 0xf80305 pass with tolerance 8, since the channel differences are
        /// -7, 3 and 5.
        /// </summary>
        private static void AssertClose(int expected, int actual, int tolerance)
        {
            for (int shift = 0; shift < 32; shift += 8)
            {
                Assert.InRange(((actual >> shift) & 0xff) - ((expected >> shift) & 0xff), -tolerance, tolerance);
            }
        }

        [Fact]
        public void PngDecodesBackWithTheDrawnPixelsAndTheUnregisteredMark()
        {
            byte[] png = CreateDrawing().outPNG();

            // A PNG file begins with the byte 0x89 followed by the letters PNG.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new byte[] { png[0], png[1], png[2], png[3] });
            DrawArea back = Load(png);
            Assert.Equal(120, back.getWidth());
            Assert.Equal(80, back.getHeight());
            // The square's corners at (10,10) and (49,49) are painted, so rect coordinates are
            // inclusive, while columns 9 and 50 beside the square stay white.
            Assert.Equal(Red, back.getPixel(10, 10));
            Assert.Equal(Red, back.getPixel(49, 49));
            Assert.Equal(White, back.getPixel(50, 30));
            Assert.Equal(White, back.getPixel(9, 30));
            Assert.Equal(Blue, back.getPixel(80, 60));
            // the unlicensed output carries the yellow bar over the bottom 9 rows
            Assert.Equal(0xffff00, back.getPixel(2, 79));
            // Row 70 lies above the 9-row band, which covers rows 71 to 79.
            Assert.Equal(White, back.getPixel(2, 70));
        }

        [Fact]
        public void BmpDecodesBackWithTheDrawnPixels()
        {
            byte[] bmp = CreateDrawing().outBMP();

            Assert.Equal((byte)'B', bmp[0]);
            Assert.Equal((byte)'M', bmp[1]);
            DrawArea back = Load(bmp);
            Assert.Equal(120, back.getWidth());
            Assert.Equal(80, back.getHeight());
            Assert.Equal(Red, back.getPixel(30, 30));
            Assert.Equal(White, back.getPixel(50, 30));
            Assert.Equal(Blue, back.getPixel(110, 60));
        }

        [Fact]
        public void GifDecodes()
        {
            byte[] gif = CreateDrawing().outGIF();

            Assert.Equal("GIF8", System.Text.Encoding.ASCII.GetString(gif, 0, 4));
            DrawArea back = Load(gif);
            Assert.Equal(120, back.getWidth());
            Assert.Equal(80, back.getHeight());
            Assert.Equal(Red, back.getPixel(30, 30));
            Assert.Equal(Blue, back.getPixel(80, 60));

            // An interlaced GIF of 1 x 2 pixels: row 0 black, row 1 (the second pass) white.
            DrawArea interlaced = Load(new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 0x01, 0x00, 0x02, 0x00, 0x80, 0x00, 0x00,
                0x00, 0x00, 0x00, 0xff, 0xff, 0xff, 0x2c, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x02, 0x00, 0x40,
                0x02, 0x02, 0x44, 0x0a, 0x00, 0x3b });
            // The mask drops the alpha byte, so only the color is compared.
            Assert.Equal(0x000000, interlaced.getPixel(0, 0) & 0xffffff);
            Assert.Equal(White, interlaced.getPixel(0, 1) & 0xffffff);
        }

        [Fact]
        public void JpegDecodes()
        {
            byte[] jpeg = CreateDrawing().outJPG(95);

            Assert.Equal(0xff, jpeg[0]);
            Assert.Equal(0xd8, jpeg[1]);
            DrawArea back = Load(jpeg);
            Assert.Equal(120, back.getWidth());
            Assert.Equal(80, back.getHeight());
            // JPEG is lossy, so pixels well inside flat areas are compared within 8 per channel.
            AssertClose(Red, back.getPixel(30, 30), 8);
            AssertClose(White, back.getPixel(90, 30), 8);
        }

        [Fact]
        public void WbmpHoldsOneBitPerPixel()
        {
            DrawArea d = new DrawArea();
            d.setSize(20, 20, White);
            d.rect(0, 0, 9, 19, 0x000000, 0x000000);
            // outWMP writes WBMP at one bit per pixel, and WbmpReader decodes it back to 0xRRGGBB
            // ints stored row by row.
            byte[] wbmp = d.outWMP();

            WbmpReader reader = new WbmpReader();
            int[] pixels = reader.ReadPixels(new MemoryStream(wbmp));
            Assert.Equal(20, reader.GetWidth());
            Assert.Equal(20, reader.GetHeight());
            // Index y * 20 + x: column 3 of row 5 lies in the black left half, and column 15 lies
            // in the white right half.
            Assert.Equal(0, pixels[5 * 20 + 3]);
            Assert.Equal(0xffffff, pixels[5 * 20 + 15]);
        }

        [Fact]
        public void LoadedPngMergesIntoAnotherDrawArea()
        {
            // (the loaded image has the unregistered mark on its bottom 9 rows)
            DrawArea image = new DrawArea();
            image.setSize(30, 30, Blue);
            DrawArea loaded = Load(image.outPNG());

            DrawArea d = new DrawArea();
            d.setSize(80, 80, White);
            // The loaded 30 x 30 image lands with its top-left corner at (20, 10), covering x 20
            // to 49 and y 10 to 39; its bottom row, 39, is inside the yellow band.
            d.merge(loaded, 20, 10, Chart.TopLeft, 0);

            Assert.Equal(Blue, d.getPixel(20, 10));
            Assert.Equal(Blue, d.getPixel(49, 20));
            Assert.Equal(0xffff00, d.getPixel(30, 39));
            Assert.Equal(White, d.getPixel(19, 10));
            Assert.Equal(White, d.getPixel(50, 20));
            Assert.Equal(White, d.getPixel(30, 40));
        }

        [Fact]
        public void LoadingAMissingOrCorruptFileFails()
        {
            // A random name gives a path that cannot exist, and the corrupt file holds the PNG
            // signature followed by three stray bytes.
            string missing = Path.Combine(Path.GetTempPath(), "no-such-image-" + System.Guid.NewGuid().ToString("N") + ".png");
            string corrupt = Path.GetTempFileName();
            File.WriteAllBytes(corrupt, new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3 });
            try
            {
                // With exceptions left off, each failed load returns false.
                Assert.False(new DrawArea().load(missing));
                Assert.False(new DrawArea().loadPNG(corrupt));

                DrawArea strict = new DrawArea();
                strict.setEnableExceptions(true);
                IOException error = Assert.Throws<IOException>(() => strict.loadPNG(corrupt));
                Assert.Equal("Cannot determine image size - probably corrupted image", error.Message);
            }
            finally
            {
                File.Delete(corrupt);
            }
        }

        [Fact]
        public void AlphaByteIsInvertedZeroOpaque()
        {
            DrawArea d = new DrawArea();
            d.setSize(30, 10, White);
            // A top byte of 0x00 is opaque and 0x80 is about half transparent, so half blue over
            // white gives 0x7f7fff, within 2 per channel.
            d.rect(0, 0, 9, 9, 0x00ff0000, 0x00ff0000);
            d.rect(10, 0, 19, 9, unchecked((int)0x800000ff), unchecked((int)0x800000ff));
            // A Chart.Transparent fill leaves the white beneath it untouched.
            d.rect(20, 0, 29, 9, Chart.Transparent, Chart.Transparent);

            Assert.Equal(Red, d.getPixel(5, 5));
            AssertClose(0x7f7fff, d.getPixel(15, 5), 2);
            Assert.Equal(White, d.getPixel(25, 5));

            DrawArea clear = new DrawArea();
            clear.setSize(20, 20, Chart.Transparent);
            Assert.Equal(Chart.Transparent, clear.getPixel(5, 5));
            // Full transparency survives PNG output; row 2 lies well above the band added at the
            // bottom.
            Assert.Equal(Chart.Transparent, Load(clear.outPNG()).getPixel(5, 2));
        }

        [Fact]
        public void ClipRectLimitsDrawing()
        {
            DrawArea d = new DrawArea();
            d.setSize(40, 40, White);
            // The clip rect's corners are inclusive: the 10 x 10 square from (10,10) to (19,19) is
            // painted, and nothing outside it is.
            d.setClipRect(10, 10, 19, 19);
            d.rect(0, 0, 39, 39, Red, Red);

            Assert.Equal(Red, d.getPixel(10, 10));
            Assert.Equal(Red, d.getPixel(19, 19));
            Assert.Equal(White, d.getPixel(9, 15));
            Assert.Equal(White, d.getPixel(20, 15));
            Assert.Equal(White, d.getPixel(15, 20));
        }

        [Fact]
        public void RemovingADynamicLayerKeepsTheLinesDrawnBeforeIt()
        {
            DrawArea d = new DrawArea();
            d.setSize(100, 100, White);
            d.DrawLineColored(10, 50, 90, 50, Red, 1);
            // Drawing done after initDynamicLayer is discarded by removeDynamicLayer, while the
            // red line drawn before the layer must remain.
            d.initDynamicLayer();
            d.hline(10, 90, 20, Blue);
            d.removeDynamicLayer();

            Assert.Equal(Red, d.getPixel(50, 50) & 0xffffff);
            Assert.Equal(White, d.getPixel(50, 20) & 0xffffff);

            // A color derived in the removed layer is made anew, not taken from the freed index.
            int red = d.linearGradientColor(0, 0, 99, 0, Red, 0xfe0000);
            d.initDynamicLayer();
            d.adjustBrightness(red, 0.5);
            d.removeDynamicLayer();
            d.initDynamicLayer();
            // A blue gradient is made in the new layer, so a stale lookup would give a blue-based
            // color instead of the dark red checked at the end of this test.
            d.linearGradientColor(0, 0, 99, 0, Blue, 0x0000fe);
            int darkRed = d.adjustBrightness(red, 0.5);
            d.rect(0, 0, 99, 9, darkRed, darkRed);
            // Halving the brightness of red, 0xff0000, gives about 0x800000.
            AssertClose(0x800000, d.getPixel(50, 5), 8);
        }

        [Fact]
        public void GradientColorRunsFromStartToEnd()
        {
            DrawArea d = new DrawArea();
            d.setSize(101, 10, White);
            // The gradient runs from red at x 0 to blue at x 100, so at x 50 each channel is about
            // half, around 0x800080.
            int gradient = d.linearGradientColor(0, 0, 100, 0, Red, Blue);
            d.rect(0, 0, 100, 9, gradient, gradient);

            AssertClose(Red, d.getPixel(0, 5), 6);
            AssertClose(0x800080, d.getPixel(50, 5), 6);
            AssertClose(Blue, d.getPixel(100, 5), 6);
        }

        [Fact]
        public void FlipMirrorsThePixels()
        {
            DrawArea d = new DrawArea();
            d.setSize(20, 10, White);
            d.rect(0, 0, 4, 9, Red, Red);
            // hFlip mirrors the image across its width, so red columns 0 to 4 become columns 15 to
            // 19.
            d.hFlip();

            Assert.Equal(Red, d.getPixel(19, 5));
            Assert.Equal(Red, d.getPixel(15, 5));
            Assert.Equal(White, d.getPixel(14, 5));
            Assert.Equal(White, d.getPixel(0, 5));

            // Move takes each offset with its sign: 5 to the left, 3 down.
            d.move(-5, 3);
            // Moved 5 left and 3 down, the red band covers columns 10 to 14 from row 3, leaving
            // (12, 1) above it and (17, 5) to its right white.
            Assert.Equal(Red, d.getPixel(12, 5));
            Assert.Equal(White, d.getPixel(12, 1));
            Assert.Equal(White, d.getPixel(17, 5));
        }
    }
}
