using System;
using ChartDirector.Internal;

namespace ChartDirector
{
    /// <summary>
    /// The base of the 3-D charts (SurfaceChart, ThreeDScatterChart): a plot region, a box of
    /// width along x, depth along y and height along z, seen from a view angle in perspective.
    /// While the chart lays out, it adds its points to the projection (Scene3D) in the box's
    /// coordinates: x across, height up and y-depth towards the eye (the low end of the y axis is
    /// at the front); they are projected once the layout is done. The x and y axes run along the
    /// edges of the floor nearer the eye, the z axis up the vertical edge at the left of the box,
    /// and the color axis follows the z axis unless told otherwise.
    /// </summary>
    public abstract class ThreeDChart : BaseChart
    {
        /// <summary>
        /// The projection of the box onto the chart.
        /// </summary>
        internal Scene3D ad = new Scene3D();

        /// <summary>
        /// The width of the plot region along x.
        /// </summary>
        internal int r;

        /// <summary>
        /// The height of the plot region along z.
        /// </summary>
        internal int s;

        /// <summary>
        /// The depth of the plot region along y.
        /// </summary>
        internal int t;

        // The point of the chart the center of the box is drawn at.
        private int centerX;
        private int centerY;

        // The view angles in degrees: the eye is elevation above the floor, and the box is turned
        // rotation about the vertical.
        private double elevation = 20;
        private double rotation = 30;

        private Axis xAxisObj;
        private Axis yAxisObj;
        private Axis zAxisObj;
        private ColorAxis colorAxisObj;
        private bool projected;

        internal ThreeDChart(int width, int height, int bgColor, int edgeColor, int raisedEffect)
            : base(width, height, bgColor, edgeColor, raisedEffect)
        {
            xAxisObj = new Axis(this, oh, d);
            yAxisObj = new Axis(this, oh, d);
            zAxisObj = new Axis(this, oh, d);
            colorAxisObj = new ColorAxis(this, oh, d);
            colorAxisObj.syncAxis(zAxisObj);
            // The 3-D axes of AxisLayer: 1 along x, 4 along y (towards the back), 2 up.
            xAxisObj.layer.SetOrientation(1);
            yAxisObj.layer.SetOrientation(4);
            zAxisObj.layer.SetOrientation(2);
            setPlotRegion(of / 2, og / 2, of / 2, of / 2, og / 2);
        }

        /// <summary>
        /// Places the center of the box at (cx, cy) and sets its width along x, depth along y and
        /// height along z in pixels.
        /// </summary>
        public virtual void setPlotRegion(int cx, int cy, int xWidth, int yDepth, int zHeight)
        {
            centerX = cx;
            centerY = cy;
            r = xWidth;
            t = yDepth;
            s = zHeight;
            xAxisObj.SetLength(r);
            yAxisObj.SetLength(t);
            zAxisObj.SetLength(s);
        }

        /// <summary>
        /// Sets the view angles in degrees: the elevation of the eye above the floor and the
        /// rotation of the box about the vertical.
        /// </summary>
        public virtual void setViewAngle(double elevation, double rotation)
        {
            this.elevation = elevation;
            this.rotation = rotation;
        }

        public virtual Axis xAxis()
        {
            return xAxisObj;
        }

        public virtual Axis yAxis()
        {
            return yAxisObj;
        }

        public virtual Axis zAxis()
        {
            return zAxisObj;
        }

        public virtual ColorAxis colorAxis()
        {
            return colorAxisObj;
        }

        /// <summary>
        /// Places the color axis: (x, y) is its point named by alignment, length its length and
        /// orientation the side of the bar its labels are on.
        /// </summary>
        public virtual ColorAxis setColorAxis(int x, int y, int alignment, int length, int orientation)
        {
            colorAxisObj.setAxisPos(x, y, alignment);
            colorAxisObj.setLength(length);
            colorAxisObj.setOrientation(orientation);
            return colorAxisObj;
        }

        /// <summary>
        /// Lays out the chart, then projects the points it added.
        /// </summary>
        public override void layout()
        {
            base.layout();
            if (projected)
                return;
            projected = true;
            colorAxisObj.aj();

            // The center of the box is the origin; the eye looks at it from the depth limit in
            // front, and the chart's y runs down.
            ad.SetOffset(-r / 2.0, -s / 2.0, -t / 2.0);
            ad.SetTransform(new Matrix3().RotateX(-ChartMath.k(elevation)).RotateY(ChartMath.k(rotation)));
            ad.SetDepthLimit(3.0 * Math.Max(r, Math.Max(s, t)));
            ad.SetScale(1, -1, centerX, centerY);
            ad.ProcessPending();
        }

        /// <summary>
        /// Paints the contents, then the axes and the color axis.
        /// </summary>
        internal override void paintContents()
        {
            // Seen from below, the floor is in front.
            onPaintContents((elevation < 0) ? 1 : 0);

            // The x and y axes are on the floor edges nearer the eye, labelled on the side away
            // from the box.
            double centerScreenX = ScreenX(r / 2.0, 0, t / 2.0);
            int xAxisZ = (Depth(r / 2.0, 0, t) >= Depth(r / 2.0, 0, 0)) ? t : 0;
            int yAxisX = (Depth(r, 0, t / 2.0) >= Depth(0, 0, t / 2.0)) ? r : 0;
            PaintAxis(xAxisObj, (ScreenX(r / 2.0, 0, xAxisZ) >= centerScreenX) ? 1 : -1, 0, 0, xAxisZ);
            PaintAxis(yAxisObj, (ScreenX(yAxisX, 0, t / 2.0) >= centerScreenX) ? 4 : -4, yAxisX, 0, t);

            // The z axis is on the vertical edge at the left, with its ticks along the side of the
            // box that points further left.
            int zAxisX = 0;
            int zAxisZ = 0;
            foreach (int x in new int[] { 0, r })
                foreach (int z in new int[] { 0, t })
                    if (ScreenX(x, 0, z) < ScreenX(zAxisX, 0, zAxisZ))
                    {
                        zAxisX = x;
                        zAxisZ = z;
                    }
            double alongX = ScreenX(zAxisX + ((zAxisX == 0) ? -1 : 1), 0, zAxisZ);
            double alongZ = ScreenX(zAxisX, 0, zAxisZ + ((zAxisZ == 0) ? -1 : 1));
            PaintAxis(zAxisObj, (alongX <= alongZ) ? 2 : 3, zAxisX, 0, zAxisZ);

            colorAxisObj.paint();
        }

        private void PaintAxis(Axis axis, int orientation, int x, int y, int z)
        {
            axis.layer.SetOrientation(orientation);
            axis.layer.SetBase(x, y, z);
            axis.layer.LayoutRadialLabels(axis, oh, ad, 0);
            axis.layer.PaintAxis(axis, oh, ad);
        }

        /// <summary>
        /// How near the eye a point of the box is.
        /// </summary>
        private double Depth(double x, double y, double z)
        {
            return ad.ProjectPoint(new Vector3(x, y, z)).xf;
        }

        /// <summary>
        /// The x coordinate on the chart of a point of the box.
        /// </summary>
        private double ScreenX(double x, double y, double z)
        {
            return ad.ScaleToScreenX(ad.ProjectPoint(new Vector3(x, y, z)).xd);
        }
    }
}
