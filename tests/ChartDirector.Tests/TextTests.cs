/*
 * Checks that DrawArea draws text onto its pixels, either by counting non-white pixels on a white
 * canvas or by comparing the sizes reported by the TTFText that the text overload without a
 * position returns. Inked is the shared pixel counter. The tests compare measured sizes across
 * font sizes, line-break markup and inline symbols, scan for the colour set by markup, and decode
 * the PNG output to find the mark bar. Each test builds its own DrawArea.
 */
using System.Drawing;
using System.IO;
using ChartDirector;
using Xunit;

namespace ChartDirector.Tests
{
    /// <summary>
    /// Text drawn through DrawArea: glyphs reach the pixels, sizes follow the font, markup lays out
    /// lines, colours and inline symbols, and the unlicensed mark is written on output.
    /// </summary>
    public class TextTests
    {
        private const int White = 0xffffff;

        // Number of pixels in the rectangle (inclusive) that are not white.
        private static int Inked(DrawArea d, int x1, int y1, int x2, int y2)
        {
            int count = 0;
            for (int y = y1; y <= y2; y++)
            {
                for (int x = x1; x <= x2; x++)
                {
                    // getPixel's top byte is masked off, so a white pixel counts as white whatever
                    // that byte holds.
                    if ((d.getPixel(x, y) & 0xffffff) != White)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        [Fact]
        public void TextDrawnThroughDrawAreaInksOnlyItsBox()
        {
            DrawArea d = new DrawArea();
            d.setSize(200, 60, White);
            // This call only measures, and its width and height define the box. The call below
            // draws the same text at (20, 10).
            TTFText t = d.text("Hello", "arial.ttf", 12);
            d.text("Hello", "arial.ttf", 12, 20, 10, 0x000000);

            // The glyphs ink the measured box; hinted glyphs may overhang their advance by a
            // pixel or two, but nothing is drawn farther away.
            int right = 20 + t.getWidth() - 1;
            // Example: a width of 30 and a height of 15 give a box of 20..49 by 10..24. The second
            // assert then needs every inked pixel to lie in 17..52 by 7..27.
            int bottom = 10 + t.getHeight() - 1;
            Assert.True(Inked(d, 20, 10, right, bottom) > 30);
            Assert.Equal(Inked(d, 0, 0, 199, 59), Inked(d, 17, 7, right + 3, bottom + 3));
        }

        [Fact]
        public void MeasuredSizeGrowsWithFontSize()
        {
            DrawArea d = new DrawArea();
            TTFText small = d.text("Sample", "Arial", 8);
            TTFText large = d.text("Sample", "Arial", 16);

            Assert.True(small.getWidth() > 10);
            // Integer arithmetic: a small width of 25 gives 25 * 3 / 2 = 37, so the large width
            // must exceed 37. That is less than double, which leaves slack for hinting.
            Assert.True(large.getWidth() > small.getWidth() * 3 / 2);
            Assert.True(large.getHeight() > small.getHeight() * 3 / 2);
        }

        [Fact]
        public void LineBreakMarkupGivesTwoLines()
        {
            DrawArea d = new DrawArea();
            TTFText one = d.text("Line", "Arial", 10);
            TTFText two = d.text("Line<*br*>Line", "Arial", 10);

            Assert.Equal(one.getWidth(), two.getWidth());
            // The second line adds one line distance, and the width stays the same because both
            // lines are the same text.
            Assert.Equal(one.getLineDistance() + one.getHeight(), two.getHeight());
        }

        [Fact]
        public void ColorMarkupOverridesTheTextColor()
        {
            DrawArea d = new DrawArea();
            d.setSize(100, 40, White);
            d.text("<*color=FF0000*>WWW", "Arial", 10, 5, 5, 0x000000);

            bool red = false;
            bool black = false;
            for (int y = 0; y < 40; y++)
            {
                for (int x = 0; x < 100; x++)
                {
                    int c = d.getPixel(x, y) & 0xffffff;
                    // Finding exact red shows that the markup colour was used. Finding no exact
                    // black (asserted below) shows that the black argument was replaced.
                    red |= c == 0xff0000;
                    black |= c == 0x000000;
                }
            }
            Assert.True(red);
            Assert.False(black);
        }

        [Fact]
        public void ImageMarkupPlacesASymbolOnTheLine()
        {
            DrawArea d = new DrawArea();
            TTFText plain = d.text("A", "Arial", 10);
            TTFText withSymbol = d.text("A<*img=@square,size=12,color=0000FF*>", "Arial", 10);

            // The symbol adds exactly its size, 12, with no gap between it and the text.
            Assert.Equal(plain.getWidth() + 12, withSymbol.getWidth());
            Assert.True(withSymbol.getHeight() >= 12);
        }

        [Fact]
        public void OutputCarriesTheUnlicensedMarkText()
        {
            DrawArea d = new DrawArea();
            d.setSize(300, 100, White);
            // outPNG2 returns PNG bytes, which Bitmap decodes so the pixels can be read with
            // alpha.
            using (Bitmap png = new Bitmap(new MemoryStream(d.outPNG2())))
            {
                // The mark is a yellow bar over the bottom 9 rows with dark text centred in it.
                Assert.Equal(Color.FromArgb(255, 255, 255, 0), png.GetPixel(2, 95));
                int text = 0;
                // Rows 91..99 are the bottom 9 rows of the 100-row image.
                for (int y = 91; y < 100; y++)
                {
                    for (int x = 0; x < 300; x++)
                    {
                        Color c = png.GetPixel(x, y);
                        // The bar has R and G at 255, so a pixel with both below 128 belongs to
                        // the text.
                        if (c.R < 128 && c.G < 128)
                        {
                            text++;
                        }
                    }
                }
                Assert.True(text > 50);
                // The centre keeps the white background, so the mark stays in its bar.
                Assert.Equal(Color.FromArgb(255, 255, 255, 255), png.GetPixel(150, 50));
            }
        }
    }
}
