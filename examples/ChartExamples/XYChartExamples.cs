using System;
using System.IO;
using ChartDirector;

namespace ChartExamples
{
    /// <summary>
    /// The XY charts: a contour chart, a discrete heat map, a scatter chart and a chart of the
    /// axis scales. Each is written as one PNG.
    /// </summary>
    internal static class XYChartExamples
    {
        internal static void Write(string folder)
        {
            Save(Contour(), Path.Combine(folder, "contour.png"));
            Save(HeatMap(), Path.Combine(folder, "heatmap.png"));
            Save(Scatter(), Path.Combine(folder, "scatter.png"));
            Save(Axes(), Path.Combine(folder, "axes.png"));
        }

        private static void Save(BaseChart c, string path)
        {
            if (!c.makeChart(path))
                throw new IOException("cannot write " + path);
            Console.WriteLine(path + " (" + new FileInfo(path).Length + " bytes)");
        }

        // z = x * exp(-x^2 - y^2) on a 41 x 41 grid, filled by the color axis, with labelled contours.
        private static XYChart Contour()
        {
            double[] x = new double[41];
            double[] y = new double[41];
            for (int i = 0; i < 41; ++i)
                x[i] = y[i] = -2 + i * 0.1;
            double[] z = new double[41 * 41];
            for (int row = 0; row < 41; ++row)
                for (int col = 0; col < 41; ++col)
                    z[row * 41 + col] = x[col] * Math.Exp(-x[col] * x[col] - y[row] * y[row]);

            XYChart c = new XYChart(600, 500);
            c.setPlotArea(70, 40, 400, 400, Chart.Transparent, -1, 0x000000, Chart.Transparent, Chart.Transparent);
            c.xAxis().setTitle("X");
            c.yAxis().setTitle("Y");
            c.xAxis().setLinearScale(-2, 2);
            c.yAxis().setLinearScale(-2, 2);
            ContourLayer layer = c.addContourLayer(x, y, z);
            layer.setContourLabelStyle("normal", 8, 0x000000);
            ColorAxis colorAxis = layer.setColorAxis(500, 40, Chart.TopLeft, 400, Chart.Right);
            colorAxis.setTitle("Z");
            return c;
        }

        // Six rows of eight cells, colored by their values, with the values as labels.
        private static XYChart HeatMap()
        {
            double[] data = new double[48];
            for (int i = 0; i < data.Length; ++i)
                data[i] = Math.Round(50 + 40 * Math.Sin(i * 0.7) * Math.Cos(i * 0.3));

            XYChart c = new XYChart(600, 400);
            c.setPlotArea(60, 30, 400, 300, Chart.Transparent, -1, Chart.Transparent, Chart.Transparent, Chart.Transparent);
            c.xAxis().setTitle("Column");
            c.yAxis().setTitle("Row");
            // The cells are one unit wide around x = 0 .. 7 and y = 0 .. 5.
            c.xAxis().setLinearScale(-0.5, 7.5);
            c.xAxis().setRounding(false, false);
            c.yAxis().setLinearScale(-0.5, 5.5);
            c.yAxis().setRounding(false, false);
            DiscreteHeatMapLayer layer = c.addDiscreteHeatMapLayer(data, 8);
            layer.setDataLabelFormat("{z}");
            layer.setCellGap(1);
            ColorAxis colorAxis = layer.setColorAxis(490, 30, Chart.TopLeft, 300, Chart.Right);
            colorAxis.setTitle("Value");
            return c;
        }

        // Two sets of points, as circles and as squares.
        private static XYChart Scatter()
        {
            double[] x1 = new double[30], y1 = new double[30], x2 = new double[30], y2 = new double[30];
            for (int i = 0; i < 30; ++i)
            {
                x1[i] = i;
                y1[i] = 20 + i * 2 + 10 * Math.Sin(i);
                x2[i] = i + 0.5;
                y2[i] = 80 - i * 1.5 + 8 * Math.Cos(i * 1.3);
            }

            XYChart c = new XYChart(600, 400);
            c.setPlotArea(60, 30, 500, 320, 0xffffff, -1, 0x000000, 0xdddddd, 0xdddddd);
            c.xAxis().setTitle("Time");
            c.yAxis().setTitle("Level");
            c.addScatterLayer(x1, y1, "Rising", Chart.CircleSymbol, 9, 0x3366cc, 0x000000);
            c.addScatterLayer(x2, y2, "Falling", Chart.SquareSymbol, 7, 0xdc3912, 0x000000);
            c.addLegend(70, 35).setBackground(0xffffff, 0x000000);
            return c;
        }

        // A date x axis, a linear y axis with a mark, and a log y2 axis, each with a title.
        private static XYChart Axes()
        {
            double start = Chart.CTime(new DateTime(2024, 1, 1));
            double[] x = new double[12];
            double[] y = new double[12];
            for (int i = 0; i < 12; ++i)
            {
                x[i] = Chart.CTime(new DateTime(2024, i + 1, 15));
                y[i] = 10 + 35 * Math.Abs(Math.Sin(i * 0.5));
            }

            XYChart c = new XYChart(640, 400);
            c.setPlotArea(70, 40, 480, 300, 0xffffff, 0xf4f4f4, 0x000000, 0xdddddd, 0xdddddd);
            c.xAxis().setDateScale(start, Chart.CTime(new DateTime(2025, 1, 1)));
            c.xAxis().setTitle("Date (2024)");
            c.yAxis().setTitle("Linear scale");
            c.yAxis().addMark(40, 0xff0000, "Limit 40");
            c.yAxis2().setLogScale(1, 1000);
            c.yAxis2().setTitle("Log scale");
            c.addScatterLayer(x, y, "Monthly", Chart.CircleSymbol, 8, 0x109618, 0x000000);
            return c;
        }
    }
}
