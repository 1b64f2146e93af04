using System;
using System.IO;
using ChartDirector;

namespace ChartExamples
{
    /// <summary>
    /// A polar chart's radial axis with a mark, and a tree map of two levels. Each is written as
    /// one PNG.
    /// </summary>
    internal static class PolarTreeMapExamples
    {
        internal static void Write(string folder)
        {
            Save(Polar(), Path.Combine(folder, "polar.png"));
            Save(TreeMap(), Path.Combine(folder, "treemap.png"));
        }

        private static void Save(BaseChart c, string path)
        {
            if (!c.makeChart(path))
                throw new IOException("cannot write " + path);
            Console.WriteLine(path + " (" + new FileInfo(path).Length + " bytes)");
        }

        // The radial axis for data from 0 to 100, with a grid circle at each labelled tick and a
        // red mark at 70.
        private static PolarChart Polar()
        {
            PolarChart c = new PolarChart(460, 460);
            c.setPlotArea(230, 230, 190);
            c.radialAxis().setLinearScale(0, 100);
            c.radialAxis().addMark(70, 0xff0000, "Target 70").setLineWidth(2);
            return c;
        }

        // Four regions, squarified, each split into its products, which take the region's color
        // (the products of one region in strips, of another by binary split), labelled: regions
        // with their names, products with names and sales.
        private static TreeMapChart TreeMap()
        {
            TreeMapChart c = new TreeMapChart(600, 400);
            TreeMapNode root = c.getRootNode();
            root.setPos(10, 10, 580, 370);
            int[] colors = { 0x3366cc, 0xdc3912, 0xff9900, 0x109618 };
            root.setData(null, new string[] { "North", "South", "East", "West" }, colors);
            double[][] sales =
            {
                new double[] { 42, 30, 18, 12, 7 },
                new double[] { 25, 20, 9 },
                new double[] { 33, 21, 16, 8, 5, 3 },
                new double[] { 28, 14 }
            };
            string[] products = { "Tea", "Coffee", "Juice", "Water", "Milk", "Soda" };
            for (int i = 0; i < 4; ++i)
            {
                TreeMapNode region = root.getNode(i);
                region.setData(sales[i], products);
                region.setColors(-1, 0x000000);
                region.setLabelFormat("{label}", "Arial Bold", 12, 0xffffff, Chart.TopLeft).setMargin(4);
                for (int j = 0; j < region.getNodeCount(); ++j)
                {
                    TreeMapNode item = region.getNode(j);
                    item.setColors(-1, 0xffffff);
                    item.setLabelFormat("{label}\n{value}", "Arial", 9, 0xffffff, Chart.Center);
                }
            }
            root.getNode(1).setLayoutMethod(Chart.TreeMapStrip);
            root.getNode(2).setLayoutMethod(Chart.TreeMapBinaryByValue);
            return c;
        }
    }
}
