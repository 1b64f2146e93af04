/*
 * Renders a DrawArea as SVG and as PDF and inspects the bytes that come out. SVG tests parse the
 * document and follow each shape's id to the use elements that paint it through an xlink href;
 * fill, stroke, dash and filter attributes sit on those use elements. PDF tests read the file as
 * Latin-1 text, match objects with regular expressions, and call Streams to pull out each stream's
 * bytes by its /Length, inflating compressed ones, so that drawing operators can be searched.
 * Tests that need an image file write a PNG under a unique temp name and delete it in finally.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using ChartDirector;
using Xunit;

namespace ChartDirector.Tests
{
    /// <summary>
    /// SVG and PDF output of a DrawArea, and the rules they rest on: paints defined once and
    /// referenced, dashes, transparency filters, gzip, and the PDF file structure. The licence
    /// check is not passed, so every output carries the yellow unregistered bar.
    /// </summary>
    public class VectorOutputTests
    {
        /// <summary>
        /// Element and attribute names are built from these namespaces, so lookups without them
        /// would find nothing.
        /// </summary>
        private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";
        private static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";

        /// <summary>
        /// Shared fixture whose coordinates the SVG and PDF tests assert on: a bordered rectangle,
        /// a line, a circle and a text.
        /// </summary>
        private static DrawArea Drawing()
        {
            DrawArea d = new DrawArea();
            d.setSize(200, 100, 0xffffff);
            d.rect(10, 10, 60, 40, 0x000000, 0xff0000);
            d.line(70, 20, 190, 20, 0x0000ff, 1);
            d.circle(120, 60, 15, 15, 0x000000, 0x00ff00);
            d.text("Vector", "arial.ttf", 12, 130, 30, 0x000000);
            return d;
        }

        private static XDocument ParseSvg(byte[] svg)
        {
            // Ignoring the DTD lets the reader load a document that declares a DOCTYPE, which the
            // default settings reject with an exception.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
            using (XmlReader reader = XmlReader.Create(new MemoryStream(svg), settings))
            {
                return XDocument.Load(reader);
            }
        }

        // The <use> elements that paint the element with the given id.
        private static List<XElement> UsesOf(XDocument doc, XElement shape)
        {
            string href = "#" + (string)shape.Attribute("id");
            // Attribute values are compared as strings, so the href must match exactly, including
            // its leading '#'.
            return doc.Descendants(Svg + "use").Where(u => (string)u.Attribute(XLink + "href") == href).ToList();
        }

        [Fact]
        public void SvgIsWellFormedAndHoldsTheShapesAndText()
        {
            XDocument doc = ParseSvg(Drawing().outSVG2());

            Assert.Equal(Svg + "svg", doc.Root.Name);
            Assert.Equal("0 0 200 100", (string)doc.Root.Attribute("viewBox"));

            // The rectangle: edges on pixel centres, red inside a black border.
            XElement rect = doc.Descendants(Svg + "rect").Single(r => (string)r.Attribute("x") == "10.5" && (string)r.Attribute("y") == "10.5");
            // The edges lie on pixel centres, so the size is the plain difference: 60 - 10 = 50
            // and 40 - 10 = 30.
            Assert.Equal("50", (string)rect.Attribute("width"));
            Assert.Equal("30", (string)rect.Attribute("height"));
            XElement rectUse = Assert.Single(UsesOf(doc, rect));
            Assert.Equal("#ff0000", (string)rectUse.Attribute("fill"));
            Assert.Equal("#000000", (string)rectUse.Attribute("stroke"));

            XElement line = doc.Descendants(Svg + "line").Single(l => (string)l.Attribute("x1") == "70.5");
            // The line also sits on pixel centres: x 70..190 becomes 70.5..190.5.
            Assert.Equal("190.5", (string)line.Attribute("x2"));
            Assert.Equal("#0000ff", (string)Assert.Single(UsesOf(doc, line)).Attribute("stroke"));

            // The circle is a path of arcs filled green.
            Assert.Contains(doc.Descendants(Svg + "path"), p => ((string)p.Attribute("d")).Contains(" A") && UsesOf(doc, p).Any(u => (string)u.Attribute("fill") == "#00ff00"));

            // 12 points are 16 pixels.
            XElement text = doc.Descendants(Svg + "text").Single(t => t.Value == "Vector");
            Assert.Contains("font-size:16px", (string)text.Attribute("style"));
            Assert.Equal("#000000", (string)Assert.Single(UsesOf(doc, text)).Attribute("fill"));

            // The unregistered mark: a yellow bar over the bottom rows.
            Assert.Contains(doc.Descendants(Svg + "use"), u => (string)u.Attribute("fill") == "#ffff00");
        }

        [Fact]
        public void PdfStartsWithHeaderAndHoldsAPageWithTheDrawing()
        {
            byte[] pdf = Drawing().outPDF2();
            // Latin-1 maps each byte to one char, so string indexes equal byte offsets. The xref
            // and /Length checks rely on this.
            string text = Encoding.Latin1.GetString(pdf);

            Assert.StartsWith("%PDF-1.4\n", text);
            Assert.EndsWith("%%EOF", text);
            // 200 x 100 pixels at 96 dpi is a 150 x 75 point page.
            Assert.Matches(@"/Type/Pages/Kids\[ \d+ 0 R \]/Count 1 ", text);
            Match box = Regex.Match(text, @"/Type/Page/MediaBox\[(\S+) (\S+) (\S+) (\S+)\]");
            Assert.True(box.Success);
            double[] corners = Enumerable.Range(1, 4).Select(i => double.Parse(box.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            // The MediaBox need not start at zero, so the page size is taken as corner
            // differences.
            Assert.Equal(150, corners[2] - corners[0]);
            Assert.Equal(75, corners[3] - corners[1]);

            // The drawing: the red rectangle with its border, the green circle, and the text in a
            // 16 pixel font ("Vector" in hex).
            string content = string.Join("\n", Streams(pdf));
            // The PDF y axis points up, so drawing y is negated: the rectangle's 10 and 40 become
            // -10.5 and -40.5. rg sets the red fill, RG the black stroke, and B* fills and strokes
            // with the even-odd rule.
            Assert.Contains("q 1 0 0 rg 0 0 0 RG 0 J 10.5 -40.5 m 10.5 -10.5 l 60.5 -10.5 l 60.5 -40.5 l 10.5 -40.5 l h B* Q", content);
            // Green fill for the circle.
            Assert.Contains("q 0 1 0 rg", content);
            // The text matrix puts the text at x 130, with y negated like every coordinate here.
            Assert.Matches(@"BT 1 0 0 1 130 -44 Tm +/F\d+ 16 Tf \[<566563746F72>\] TJ ET", content);
            // The unregistered mark: the yellow bar.
            Assert.Contains("q 1 1 0 rg 0 J 0 -100 m 0 -91 l 200 -91 l 200 -100 l 0 -100 l h f* Q", content);
        }

        [Fact]
        public void PdfCrossReferencePointsAtEveryObjectAndStreamLengthsMatch()
        {
            byte[] pdf = Drawing().outPDF2();
            string text = Encoding.Latin1.GetString(pdf);

            // startxref gives the byte offset of the cross-reference table. Because of the Latin-1
            // mapping, that offset is also a string index.
            int startXref = int.Parse(Regex.Match(text, @"startxref\n(\d+)").Groups[1].Value);
            Assert.StartsWith("xref\n0 ", text.Substring(startXref));
            // Each entry is a 10-digit offset, a 5-digit generation, n or f, a space and a
            // newline.
            Match table = Regex.Match(text.Substring(startXref), @"xref\n0 (\d+)\n((?:\d{10} \d{5} [nf] \n)+)");
            int count = int.Parse(table.Groups[1].Value);
            string[] entries = table.Groups[2].Value.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // The count in the subsection header must match both the entries found and the
            // trailer's /Size.
            Assert.Equal(count, entries.Length);
            Assert.Contains("/Size " + count, text);
            for (int i = 0; i < count; ++i)
            {
                // Only in-use entries point at objects; free ones such as entry 0 are skipped.
                if (entries[i].EndsWith("n "))
                {
                    int offset = int.Parse(entries[i].Substring(0, 10));
                    // Each offset must land exactly on the header of object i.
                    Assert.StartsWith(i + " 0 obj\n", text.Substring(offset));
                }
            }

            // Each stream holds exactly /Length bytes before endstream.
            MatchCollection streams = Regex.Matches(text, @"/Length (\d+)>>\nstream\n");
            Assert.NotEmpty(streams);
            foreach (Match m in streams)
            {
                // Stream data begins straight after "stream\n".
                int start = m.Index + m.Length;
                int length = int.Parse(m.Groups[1].Value);
                // Exactly length bytes later the stream must close, so a wrong /Length puts this
                // text off position.
                Assert.StartsWith("\nendstream\nendobj\n", text.Substring(start + length));
            }
        }

        [Fact]
        public void SvgGradientIsDefinedOnceAndReferencedByTheShape()
        {
            DrawArea d = new DrawArea();
            d.setSize(200, 100, 0xffffff);
            // The transparent border means there is no stroke, so the borderless fill rule
            // applies.
            d.rect(10, 10, 110, 50, Chart.Transparent, d.linearGradientColor(10, 0, 110, 0, 0xff0000, 0x0000ff));
            XDocument doc = ParseSvg(d.outSVG2());

            XElement gradient = Assert.Single(doc.Descendants(Svg + "linearGradient"));
            Assert.Equal("userSpaceOnUse", (string)gradient.Attribute("gradientUnits"));
            // The gradient ends get the same half-pixel shift as edges: 10 becomes 10.5 and 110
            // becomes 110.5.
            Assert.Equal("10.5", (string)gradient.Attribute("x1"));
            Assert.Equal("110.5", (string)gradient.Attribute("x2"));
            List<XElement> stops = gradient.Elements(Svg + "stop").ToList();
            Assert.Equal(new[] { "0", "1" }, stops.Select(s => (string)s.Attribute("offset")));
            Assert.Equal(new[] { "#ff0000", "#0000ff" }, stops.Select(s => (string)s.Attribute("stop-color")));

            // A borderless fill covers whole pixels: 10 to 110 is x 11 to 110 in pixel centres.
            string reference = "url(#" + (string)gradient.Attribute("id") + ")";
            // Exactly one use may paint with the gradient, so it is defined once and referenced
            // once.
            XElement use = Assert.Single(doc.Descendants(Svg + "use"), u => (string)u.Attribute("fill") == reference);
            XElement shape = doc.Descendants(Svg + "rect").Single(e => "#" + (string)e.Attribute("id") == (string)use.Attribute(XLink + "href"));
            Assert.Equal("11", (string)shape.Attribute("x"));
            // 110 - 11 = 99.
            Assert.Equal("99", (string)shape.Attribute("width"));
        }

        [Fact]
        public void SvgFadeToTransparentKeepsTheColourOfTheStop()
        {
            DrawArea d = new DrawArea();
            d.setSize(100, 100, 0xffffff);
            // The array pairs positions on a 0..256 scale with colours, so the transparent stop at
            // 128 lands at offset 0.5.
            d.rect(0, 0, 99, 99, Chart.Transparent, d.linearGradientColor(0, 0, 100, 0, new int[] { 0, 0x00ff00, 128, Chart.Transparent, 256, 0x0000ff }));
            XDocument doc = ParseSvg(d.outSVG2());

            // The transparent middle stop is written twice, once in each neighbour's colour.
            List<XElement> stops = Assert.Single(doc.Descendants(Svg + "linearGradient")).Elements(Svg + "stop").ToList();
            Assert.Equal(new[] { "0", "0.5", "0.5", "1" }, stops.Select(s => (string)s.Attribute("offset")));
            Assert.Equal(new[] { "#00ff00", "#00ff00", "#0000ff", "#0000ff" }, stops.Select(s => (string)s.Attribute("stop-color")));
            // A missing attribute casts to null, so the opaque end stops must carry no
            // stop-opacity at all.
            Assert.Equal(new[] { null, "0", "0", null }, stops.Select(s => (string)s.Attribute("stop-opacity")));
        }

        [Fact]
        public void SvgDashedLineGetsADashArray()
        {
            DrawArea d = new DrawArea();
            d.setSize(100, 50, 0xffffff);
            // The test expects the pattern 0x0503 to be written as the dash array "5,3".
            d.line(10, 20, 90, 20, d.dashLineColor(0x000000, 0x0503), 1);
            XDocument doc = ParseSvg(d.outSVG2());

            XElement line = doc.Descendants(Svg + "line").Single(l => (string)l.Attribute("x1") == "10.5");
            XElement use = Assert.Single(UsesOf(doc, line));
            Assert.Equal("#000000", (string)use.Attribute("stroke"));
            Assert.Equal("5,3", (string)use.Attribute("stroke-dasharray"));
        }

        [Fact]
        public void SvgMergeWithTransparencyAddsAnOpacityFilter()
        {
            DrawArea layer = new DrawArea();
            layer.setSize(40, 20, 0x00ff00);
            DrawArea d = new DrawArea();
            d.setSize(100, 50, 0xffffff);
            // The layer is merged at (10, 10) with transparency 128, which has to turn into an SVG
            // filter.
            d.merge(layer, 10, 10, Chart.TopLeft, 128);
            XDocument doc = ParseSvg(d.outSVG2());

            XElement filter = Assert.Single(doc.Descendants(Svg + "filter"));
            // feColorMatrix holds a 4 x 5 matrix, 20 values, and index 18 is the factor that
            // scales alpha.
            string[] values = ((string)filter.Element(Svg + "feColorMatrix").Attribute("values")).Split(' ');
            Assert.Equal(20, values.Length);
            Assert.Equal("0.498", values[18]);
            XElement use = doc.Descendants(Svg + "use").Single(u => (string)u.Attribute("filter") == "url(#" + (string)filter.Attribute("id") + ")");
            Assert.Equal("40", (string)use.Attribute("width"));
            // The merged layer is referenced by id, and the use is sized to the layer's width of
            // 40.
            Assert.StartsWith("#g", (string)use.Attribute(XLink + "href"));
        }

        [Fact]
        public void CompressOptionWritesGzippedSvg()
        {
            byte[] svgz = Drawing().outSVG2("compress");

            // 1f 8b is the gzip magic number.
            Assert.Equal(new byte[] { 0x1f, 0x8b }, svgz.Take(2));
            MemoryStream plain = new MemoryStream();
            using (GZipStream gzip = new GZipStream(new MemoryStream(svgz), CompressionMode.Decompress))
            {
                gzip.CopyTo(plain);
            }
            // After decompression the content must still parse as the same SVG.
            XDocument doc = ParseSvg(plain.ToArray());
            Assert.Single(doc.Descendants(Svg + "text"), t => t.Value == "Vector");
        }

        [Fact]
        public void SvgPatternFromAFileEmbedsTheFile()
        {
            DrawArea tile = new DrawArea();
            tile.setSize(40, 20, 0x00ff00);
            // A GUID in the name keeps parallel or repeated runs from sharing a file.
            string file = Path.Combine(Path.GetTempPath(), "vector-tile-" + Guid.NewGuid().ToString("N") + ".png");
            byte[] png = tile.outPNG2();
            File.WriteAllBytes(file, png);
            try
            {
                DrawArea d = new DrawArea();
                d.setSize(100, 50, 0xffffff);
                d.rect(0, 0, 99, 40, Chart.Transparent, d.patternColor(file, 5, 6));
                XDocument doc = ParseSvg(d.outSVG2());

                XElement pattern = Assert.Single(doc.Descendants(Svg + "pattern"));
                Assert.Equal("userSpaceOnUse", (string)pattern.Attribute("patternUnits"));
                // The tile starts at the offset given, (5, 6), and has the image's size, 40 by 20.
                Assert.Equal(new[] { "5", "6", "40", "20" }, new[] { "x", "y", "width", "height" }.Select(a => (string)pattern.Attribute(a)));
                XElement image = pattern.Element(Svg + "image");
                // The file's exact bytes are embedded as a base64 data URI, so the SVG does not
                // depend on the file.
                Assert.Equal("data:image/png;base64," + Convert.ToBase64String(png), (string)image.Attribute(XLink + "href"));
                Assert.Single(doc.Descendants(Svg + "use"), u => (string)u.Attribute("fill") == "url(#" + (string)pattern.Attribute("id") + ")");
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void PdfPatternColourTilesItsImage()
        {
            DrawArea d = new DrawArea();
            d.setSize(100, 50, 0xffffff);
            // Four colours with width 2 make a 2 x 2 tile image.
            d.rect(0, 0, 99, 40, Chart.Transparent, d.patternColor(new int[] { 0xff0000, 0xffffff, 0xffffff, 0x0000ff }, 2));
            byte[] pdf = d.outPDF2();
            string text = Encoding.Latin1.GetString(pdf);

            // A 2 x 2 tiling pattern whose cell draws the 2 x 2 image it names X0.
            Match pattern = Regex.Match(text, @"(\d+) 0 obj\n<</PatternType 1 /PaintType 1 /TilingType 2 /Resources <</ProcSet\[/PDF /Text /ImageB /ImageC\]/XObject<</X0 (\d+) 0 R >>>> /BBox\[0 0 2 2 \] /XStep 2 /YStep 2 ");
            Assert.True(pattern.Success);
            // Contains on the list needs a whole stream equal to this text, so the pattern cell
            // draws nothing else.
            Assert.Contains("q 2 0 0 2 0 0 cm /X0 Do Q ", Streams(pdf));
            Assert.Matches(pattern.Groups[2].Value + @" 0 obj\n<</Subtype/Image/Width 2/Height 2/", text);
            // The streams are joined here because the operator is searched as a substring of the
            // page content.
            Assert.Contains("/Pattern cs/P0 scn", string.Join("\n", Streams(pdf)));
        }

        [Fact]
        public void PdfPlacesALoadedImageBetweenSaveAndRestore()
        {
            DrawArea source = new DrawArea();
            source.setSize(40, 20, 0x00ff00);
            string file = Path.Combine(Path.GetTempPath(), "vector-image-" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(file, source.outPNG2());
            try
            {
                DrawArea d = new DrawArea();
                // The test expects the PDF to take the loaded image's size of 40 by 20.
                Assert.True(d.loadPNG(file));
                byte[] pdf = d.outPDF2();
                string text = Encoding.Latin1.GetString(pdf);

                Assert.Matches(@"<</Subtype/Image/Width 40/Height 20/BitsPerComponent 8/Interpolate true/ColorSpace/DeviceRGB/", text);
                string content = string.Join("\n", Streams(pdf));
                // The first matrix moves down by the image height, and the second scales the
                // image's unit square to 40 by 20.
                Assert.Contains("q 1 0 0 1 0 -20 cm 40 0 0 20 0 0 cm /X0 Do Q", content);
                // Every save q must have a matching restore Q. The regular expressions count the
                // operators only when they stand as separate words.
                Assert.Equal(Regex.Matches(content, @"(^| )q ").Count, Regex.Matches(content, @" Q( |$)").Count);
            }
            finally
            {
                File.Delete(file);
            }
        }

        // The decoded contents of the PDF's streams (FlateDecode ones inflated).
        private static List<string> Streams(byte[] pdf)
        {
            string text = Encoding.Latin1.GetString(pdf);
            List<string> ret = new List<string>();
            // The dictionary must sit on one line before /Length for a stream to be matched.
            foreach (Match m in Regex.Matches(text, @"<<([^\n]*?)/Length (\d+)>>\nstream\n"))
            {
                byte[] data = new byte[int.Parse(m.Groups[2].Value)];
                // The raw bytes are copied from the byte array at the match index, which works
                // because of the one-to-one Latin-1 mapping.
                Array.Copy(pdf, m.Index + m.Length, data, 0, data.Length);
                if (m.Groups[1].Value.EndsWith("/Filter/FlateDecode"))
                {
                    MemoryStream inflated = new MemoryStream();
                    // FlateDecode data has a zlib wrapper, so ZLibStream reads it.
                    using (ZLibStream zlib = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
                    {
                        zlib.CopyTo(inflated);
                    }
                    data = inflated.ToArray();
                }
                // Decoded bytes go back through Latin-1, so binary content survives as chars.
                ret.Add(Encoding.Latin1.GetString(data));
            }
            return ret;
        }
    }
}
