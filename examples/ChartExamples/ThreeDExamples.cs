/*
 * Write builds the three charts in turn and hands each one to Save. Save renders the chart with
 * makeChart, throws an IOException when that reports failure, and prints the path and the file
 * size, so a failure stops the charts after it. Each builder fills its own arrays, sets the plot
 * region, view angle and data, then the axis titles, and returns the chart without drawing it. The
 * random data uses the fixed seeds 5 and 7, so repeated runs on one runtime give the same points.
 */
using System;
using System.IO;
using ChartDirector;

namespace ChartExamples
{
    /// <summary>
    /// The 3-D charts: a surface from grid data, a surface from scattered points and a 3-D
    /// scatter chart. Each is written as one PNG.
    /// </summary>
    internal static class ThreeDExamples
    {
        internal static void Write(string folder)
        {
            Save(GridSurface(), Path.Combine(folder, "surface.png"));
            Save(ScatteredSurface(), Path.Combine(folder, "surface_scattered.png"));
            Save(Scatter3D(), Path.Combine(folder, "scatter3d.png"));
        }

        private static void Save(BaseChart c, string path)
        {
            // makeChart reports failure through its result, which is turned into an exception
            // here.
            if (!c.makeChart(path))
                throw new IOException("cannot write " + path);
            Console.WriteLine(path + " (" + new FileInfo(path).Length + " bytes)");
        }

        // z = sin(x) * cos(y) on a 21 x 21 grid, lit and smoothly shaded, colored by its color
        // axis, with contour lines.
        private static SurfaceChart GridSurface()
        {
            double[] x = new double[21];
            double[] y = new double[21];
            for (int i = 0; i < 21; ++i)
                x[i] = y[i] = -3 + i * 0.3;
            // z is row-major, with the row picking y and the column picking x, so point (x[col],
            // y[row]) sits at row * 21 + col; row 1, col 2 is index 23.
            double[] z = new double[21 * 21];
            for (int row = 0; row < 21; ++row)
                for (int col = 0; col < 21; ++col)
                    z[row * 21 + col] = Math.Sin(x[col]) * Math.Cos(y[row]);

            SurfaceChart c = new SurfaceChart(640, 480);
            c.setPlotRegion(280, 220, 300, 300, 200);
            c.setViewAngle(30, 35);
            c.setData(x, y, z);
            c.setLighting(0.6, 0.5, 0.6, 8);
            c.setShadingMode(0);
            c.setContourColor(0x404040);
            c.setColorAxis(560, 90, Chart.TopLeft, 300, Chart.Right).setTitle("Z");
            c.xAxis().setTitle("X");
            c.yAxis().setTitle("Y");
            c.zAxis().setTitle("Z");
            // sin times cos stays within -1 and 1, so this fixed scale holds every z value.
            c.zAxis().setLinearScale(-1, 1);
            return c;
        }

        // 80 scattered points of a hill and a hollow, interpolated into a 20 x 20 grid drawn on
        // the surface.
        private static SurfaceChart ScatteredSurface()
        {
            Random random = new Random(5);
            double[] x = new double[80];
            double[] y = new double[80];
            double[] z = new double[80];
            for (int i = 0; i < 80; ++i)
            {
                // NextDouble is in [0, 1), so each coordinate falls in [-5, 5), inside the x and y
                // scales set below.
                x[i] = random.NextDouble() * 10 - 5;
                y[i] = random.NextDouble() * 10 - 5;
                // A peak of 8 at (1, -1) minus a dip of 5 at (-2, 2). At (1, -1) the first term is
                // 8, and the second is 5 * exp(-18/4), about 0.06, giving z of about 7.94.
                z[i] = 8 * Math.Exp(-((x[i] - 1) * (x[i] - 1) + (y[i] + 1) * (y[i] + 1)) / 6)
                    - 5 * Math.Exp(-((x[i] + 2) * (x[i] + 2) + (y[i] - 2) * (y[i] - 2)) / 4);
            }

            SurfaceChart c = new SurfaceChart(640, 480);
            c.setPlotRegion(280, 230, 300, 300, 160);
            c.setViewAngle(45, 50);
            c.setData(x, y, z);
            // The 80 points lie on no grid, so they are interpolated onto 20 x 20 before drawing;
            // setSurfaceDataGrid then outlines those cells.
            c.setInterpolation(20, 20);
            c.setSurfaceDataGrid(0x808080);
            c.setColorAxis(560, 90, Chart.TopLeft, 300, Chart.Right);
            c.xAxis().setTitle("X");
            c.yAxis().setTitle("Y");
            c.zAxis().setTitle("Z");
            // The scales are fixed because the random points need not reach -5 or 5.
            c.xAxis().setLinearScale(-5, 5);
            c.yAxis().setLinearScale(-5, 5);
            return c;
        }

        // Three groups of points, each higher than the one before, each with its symbol, drop
        // lines and a legend entry.
        private static ThreeDScatterChart Scatter3D()
        {
            Random random = new Random(7);
            ThreeDScatterChart c = new ThreeDScatterChart(640, 480);
            c.setPlotRegion(300, 250, 300, 300, 200);
            c.setViewAngle(20, 30);
            c.addLegend(20, 20);
            string[] names = { "Alpha", "Beta", "Gamma" };
            int[] symbols = { Chart.CircleSymbol, Chart.SquareSymbol, Chart.StarShape(5) };
            double[] centers = { 2, 5, 8 };
            for (int g = 0; g < 3; ++g)
            {
                double[] x = new double[15];
                double[] y = new double[15];
                double[] z = new double[15];
                for (int i = 0; i < 15; ++i)
                {
                    // Each group's x lies within 1.5 of its center, so the second group falls in
                    // [3.5, 6.5).
                    x[i] = centers[g] + random.NextDouble() * 3 - 1.5;
                    y[i] = 1 + random.NextDouble() * 8;
                    // z starts at 20 + 40g and spans 20, so the groups occupy [20, 40), [60, 80)
                    // and [100, 120) and never overlap.
                    z[i] = 20 + g * 40 + random.NextDouble() * 20;
                }
                // names and symbols share the index g, so Alpha uses circles, Beta squares and
                // Gamma five-point stars, each at size 11.
                ThreeDScatterGroup group = c.addScatterGroup(x, y, z, names[g], symbols[g], 11, -1, -1);
                group.setDropLine(0xa0a0a0);
            }
            c.xAxis().setTitle("X");
            c.yAxis().setTitle("Y");
            c.zAxis().setTitle("Z");
            return c;
        }
    }
}
