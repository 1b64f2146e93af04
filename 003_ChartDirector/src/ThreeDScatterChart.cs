using System;
using System.Collections.Generic;
using ChartDirector.Internal;

namespace ChartDirector
{
    /// <summary>
    /// A 3-D scatter chart: groups of (x, y, z) points, each group drawn as its symbol at the
    /// points, with drop lines to the floor if the group has them, and an entry in the legend.
    /// The symbols farther from the eye are drawn first.
    /// </summary>
    public class ThreeDScatterChart : ThreeDChart
    {
        private const double NoValue = 1.7E+308;

        private List<ThreeDScatterGroup> groups = new List<ThreeDScatterGroup>();
        private List<ScatterPoint> scatterPoints = new List<ScatterPoint>();

        public ThreeDScatterChart(int width, int height)
            : base(width, height, Chart.BackgroundColor, Chart.Transparent, 0)
        {
        }

        /// <summary>
        /// Adds a group of points drawn with a symbol; -1 colors take the next data color and the
        /// line color.
        /// </summary>
        public virtual ThreeDScatterGroup addScatterGroup(double[] xData, double[] yData, double[] zData, string name,
            int symbol, int symbolSize, int fillColor, int edgeColor)
        {
            ThreeDScatterGroup group = new ThreeDScatterGroup(this, groups.Count, name);
            group.SetData(xData, yData, zData);
            group.setDataSymbol(symbol, symbolSize, fillColor, edgeColor);
            groups.Add(group);
            return group;
        }

        /// <summary>
        /// The text of a legend entry: the template with the fields of the group.
        /// </summary>
        internal string a(TextTemplate template, int dataSet)
        {
            string directive;
            while ((directive = template.ReadDirective()) != null)
            {
                if (directive.Equals("dataSetName"))
                    template.ReplaceCurrent(groups[dataSet].name);
            }
            return template.SubstituteValues(d);
        }

        internal override void onLayoutContents()
        {
            // The axes cover the points of all groups.
            double xMin = NoValue;
            double xMax = -NoValue;
            double yMin = NoValue;
            double yMax = -NoValue;
            double zMin = NoValue;
            double zMax = -NoValue;
            foreach (ThreeDScatterGroup group in groups)
            {
                xMin = Math.Min(xMin, ArrayMath.b(group.xValues));
                xMax = Math.Max(xMax, ArrayMath.c(group.xValues));
                yMin = Math.Min(yMin, ArrayMath.b(group.yValues));
                yMax = Math.Max(yMax, ArrayMath.c(group.yValues));
                zMin = Math.Min(zMin, ArrayMath.b(group.zValues));
                zMax = Math.Max(zMax, ArrayMath.c(group.zValues));
            }
            if (xMin <= xMax)
                xAxis().a(xMin, xMax);
            if (yMin <= yMax)
                yAxis().a(yMin, yMax);
            if (zMin <= zMax)
                zAxis().a(zMin, zMax);
            xAxis().aj();
            yAxis().aj();
            zAxis().aj();

            // Each point, and the point under it on the floor, go to the projection.
            foreach (ThreeDScatterGroup group in groups)
            {
                int count = Math.Min(ChartMath.a(group.xValues), Math.Min(ChartMath.a(group.yValues), ChartMath.a(group.zValues)));
                for (int i = 0; i < count; ++i)
                {
                    double x = group.xValues[i];
                    double y = group.yValues[i];
                    double z = group.zValues[i];
                    if ((x == NoValue) || (y == NoValue) || (z == NoValue))
                        continue;
                    double px = xAxis().g(x);
                    double py = t - yAxis().g(y);
                    ScatterPoint point = new ScatterPoint();
                    point.group = group;
                    point.z = z;
                    point.point = ad.AddPoint(px, zAxis().g(z), py);
                    point.floor = ad.AddPoint(px, 0, py);
                    scatterPoints.Add(point);
                }
                group.DrawLegend();
            }
        }

        internal override void onPaintContents(int origin)
        {
            // The points farther from the eye first.
            scatterPoints.Sort(delegate (ScatterPoint p, ScatterPoint q) { return p.point.xf.CompareTo(q.point.xf); });
            foreach (ThreeDScatterGroup group in groups)
                group.DrawSymbols();
            foreach (ScatterPoint p in scatterPoints)
            {
                double x = ad.ScaleToScreenX(p.point.xd);
                double y = ad.ScaleToScreenY(p.point.xe);
                if (p.group.HasDropLine())
                    p.group.DrawDropLine(ad.ScaleToScreenX(p.floor.xd), ad.ScaleToScreenY(p.floor.xe), x, y, p.z);
                p.group.DrawSymbolAt(x, y, p.z);
            }
        }

        private class ScatterPoint
        {
            internal ThreeDScatterGroup group;
            internal double z;
            internal Vector3 point;
            internal Vector3 floor;
        }
    }
}
