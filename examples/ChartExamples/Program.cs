/*
 * The program checks for the folder argument and creates the folder. For each of seven file names
 * it builds the drawing anew and writes it with outImage, which takes the format from the file's
 * extension. After that, the chart example classes write their PNGs into the same folder. It exits
 * with 1 when no folder is given and 0 otherwise, and a failed write stops the run with an
 * exception.
 */
using System;
using System.IO;
using ChartDirector;

namespace ChartExamples
{
    //
    // Writes one drawing (shapes, a gradient, text and a merged image) through each output format
    // of DrawArea into the folder given as the first argument.
    //
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ChartExamples <output folder>");
                return 1;
            }
            string folder = args[0];
            // CreateDirectory does nothing when the folder already exists, so the program can be
            // run twice on one folder.
            Directory.CreateDirectory(folder);

            string[] files = { "drawing.png", "drawing.gif", "drawing.jpg", "drawing.bmp", "drawing.wbmp", "drawing.svg", "drawing.pdf" };
            foreach (string file in files)
            {
                string path = Path.Combine(folder, file);
                // The drawing is rebuilt for every file, so each format starts from the same
                // untouched area.
                DrawArea d = CreateDrawing();
                // With exceptions on, a failed write throws here, so the size printed next always
                // belongs to a file that was written.
                d.setEnableExceptions(true);
                d.outImage(path);
                Console.WriteLine(path + " (" + new FileInfo(path).Length + " bytes)");
            }
            XYChartExamples.Write(folder);
            PolarTreeMapExamples.Write(folder);
            ThreeDExamples.Write(folder);
            return 0;
        }

        private static DrawArea CreateDrawing()
        {
            // A small image to merge in: a disc on a transparent background
            DrawArea badge = new DrawArea();
            badge.setSize(60, 60, Chart.Transparent);
            badge.circle(30, 30, 28, 28, 0x336699, badge.radialGradientColor(24, 22, 30, 30, 0xffffff, 0x3377cc));

            DrawArea d = new DrawArea();
            d.setSize(400, 260, 0xf8f8f8);
            d.rect(0, 0, 399, 259, 0x888888, Chart.Transparent);
            d.rect(20, 20, 180, 120, 0x000000, d.linearGradientColor(20, 0, 180, 0, 0xffcc00, 0xff3300));
            d.circle(270, 70, 50, 40, 0x006600, 0x66cc66);
            d.polygon(new int[] { 40, 110, 180 }, new int[] { 230, 150, 230 }, 0x000080, 0x8080ff);
            d.line(200, 150, 380, 230, 0xcc0000, 3);
            d.text("Shapes, gradient and text", "Arial Bold", 12, 20, 127, 0x202020);
            // The badge is merged last, so it is drawn over the shapes and the line drawn before
            // it.
            d.merge(badge, 300, 170, Chart.TopLeft, 0);
            return d;
        }
    }
}
