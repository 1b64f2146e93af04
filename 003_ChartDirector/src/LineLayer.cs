/*
 * Draws each data set's symbol at every point that has both an x and a y value, and gives each
 * point's image-map square. Both painting and the image map place a point through getXCoor and
 * getYCoor with the data set's y axis, so each square sits over its drawn symbol. A data set with
 * no symbol, or whose symbol yields no target image, draws nothing.
 */
using System;
using ChartDirector.Internal;

namespace ChartDirector
{
    /// <summary>
    /// A layer that draws a symbol at each point of each data set (the base of ScatterLayer).
    /// </summary>
    public class LineLayer : Layer
    {
        public LineLayer()
        {
        }

        internal override void paint()
        {
            for (int ds = 0; ds < ak; ++ds)
            {
                DataSet dataSet = getDataSet(ds);
                double[] yData = dataSet._y;
                int n = ChartMath.a(yData);
                // When al is set, the point count is capped at its length.
                if (al != null)
                    n = Math.Min(n, al.Length);

                CustomSymbol symbol = dataSet.symbol;
                if (symbol == null)
                    continue;
                symbol.Prepare(r);
                symbol.ResolveColors(r, dataSet.color, Chart.LineColor);
                DrawArea image = symbol.GetTarget();
                if (image == null)
                    continue;
                for (int i = 0; i < n; ++i)
                {
                    // A point missing either value is skipped, which leaves a gap.
                    if ((yData[i] == Chart.NoValue) || (getXValue(i) == Chart.NoValue))
                        continue;
                    symbol.Draw(r, getXCoor(getXValue(i)), getYCoor(yData[i], dataSet.useYAxis), image.getWidth(), image.getHeight());
                }
            }
        }

        /// <summary>
        /// The square around the symbol of an item.
        /// </summary>
        internal override int[] getImageMap(int dataSet, int dataItem)
        {
            DataSet d = getDataSet(dataSet);
            double x = getXValue(dataItem);
            double y = getYValue(dataSet, dataItem);
            if ((d == null) || (x == Chart.NoValue) || (y == Chart.NoValue))
                return null;
            // The half-side is at least 3 pixels. For example, symbolSize 9 gives (9+1)/2 = 5, a
            // square from cx-5 to cx+5. Size 4 gives 2, which is raised to 3, and no symbol also
            // gives 3.
            int half = Math.Max(3, (d.symbol == null) ? 0 : (d.symbolSize + 1) / 2);
            int cx = getXCoor(x);
            int cy = getYCoor(y, d.useYAxis);
            return new int[] { cx - half, cy - half, cx + half, cy + half };
        }
    }
}
