using System;
using System.Collections;
using ChartDirector.Internal;

namespace ChartDirector
{
    /// <summary>
    /// The base of every chart: the chart's DrawArea with its size, background and border, and
    /// the making of the image. A chart is laid out once (layout), then painted once, and the
    /// image is then written to a file, to bytes or handed on as the DrawArea.
    /// </summary>
    public abstract class BaseChart
    {
        private const int Transparent = unchecked((int)0xff000000);

        /// <summary>
        /// The colors the special colors resolve to: background, line, text, three context
        /// colors, a slot for SameAsMainColor, then the data colors (Chart.DataColor + n).
        /// </summary>
        private static readonly int[] DefaultPalette = new int[]
        {
            0xffffff, 0x000000, 0x000000, 0x000000, 0x808080, 0xc0c0c0, 0xe0e0e0, 0x000000,
            0x3366cc, 0xdc3912, 0xff9900, 0x109618, 0x990099, 0x0099c6, 0xdd4477, 0x66aa00,
            0xb82e2e, 0x316395, 0x994499, 0x22aa99, 0xaaaa11, 0x6633cc, 0xe67300, 0x8b0707
        };

        /// <summary>
        /// The chart's DrawArea.
        /// </summary>
        internal DrawArea oh;

        /// <summary>
        /// The chart's formatter for numbers and dates.
        /// </summary>
        internal ValueFormatter d;

        // The image width and height.
        internal int of;
        internal int og;

        private int bgColor;
        private int edgeColor;
        private int raisedEffect;
        private bool laidOut;
        private bool painted;
        private LegendBox legend;

        internal BaseChart(int width, int height, int bgColor, int edgeColor, int raisedEffect)
        {
            of = Math.Max(1, width);
            og = Math.Max(1, height);
            this.bgColor = bgColor;
            this.edgeColor = edgeColor;
            this.raisedEffect = raisedEffect;
            d = new ValueFormatter();
            oh = new DrawArea();
            oh.setColorTable(DefaultPalette, 0);
            oh.setSize(of, og, bgColor);
        }

        public virtual int getWidth()
        {
            return of;
        }

        public virtual int getHeight()
        {
            return og;
        }

        /////////////////////////////////////////////////////////////////////////
        // Legend
        /////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Adds a legend box at (x, y), with its entries one under another.
        /// </summary>
        public virtual LegendBox addLegend(int x, int y)
        {
            legend = new LegendBox(oh);
            legend.setOrigin(x, y, Chart.TopLeft);
            return legend;
        }

        public virtual LegendBox getLegend()
        {
            return legend;
        }

        /// <summary>
        /// Lays out the chart and the legend, so the legend's size is known.
        /// </summary>
        public virtual LegendBox layoutLegend()
        {
            layout();
            if (legend != null)
                legend.layout();
            return legend;
        }

        /////////////////////////////////////////////////////////////////////////
        // Layout and paint
        /////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Works out the scales and positions of everything on the chart. Runs once.
        /// </summary>
        public virtual void layout()
        {
            if (laidOut)
                return;
            laidOut = true;
            onLayoutContents();
        }

        internal virtual void onLayoutContents()
        {
        }

        internal virtual void onPaintContents(int origin)
        {
        }

        /// <summary>
        /// Paints the contents of the chart. A chart that draws around its contents (the 3-D
        /// charts: axes, color axis) does so here and calls onPaintContents itself.
        /// </summary>
        internal virtual void paintContents()
        {
            onPaintContents(0);
        }

        private void Paint()
        {
            layout();
            if (painted)
                return;
            painted = true;
            if ((edgeColor != Transparent) || (raisedEffect != 0))
                oh.rect(0, 0, of - 1, og - 1, edgeColor, bgColor, raisedEffect);
            paintContents();
            if (legend != null)
            {
                legend.layout();
                legend.paint(oh);
            }
        }

        /////////////////////////////////////////////////////////////////////////
        // Output
        /////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Draws the chart and returns its DrawArea.
        /// </summary>
        public virtual DrawArea makeChart3()
        {
            Paint();
            return oh;
        }

        /// <summary>
        /// Draws the chart and writes it to a file; the extension picks the format (.png, .gif,
        /// .jpg, .bmp, .wbmp, .svg, .pdf).
        /// </summary>
        public virtual bool makeChart(string filename)
        {
            return makeChart3().outImage(filename);
        }

        /// <summary>
        /// Draws the chart and returns it as a bitmap.
        /// </summary>
        public virtual System.Drawing.Image makeImage()
        {
            return makeChart3().outImage();
        }

        /// <summary>
        /// Removes what was drawn on the chart's dynamic layer.
        /// </summary>
        public virtual void removeDynamicLayer()
        {
            oh.removeDynamicLayer();
        }

        /// <summary>
        /// The image map of the chart: an HTML area for each item that has one. url is the link,
        /// queryFormat the query added to it ("{default}" stands for each layer's own), extraAttr
        /// more attributes.
        /// </summary>
        public virtual string getHTMLImageMap(string url, string queryFormat, string extraAttr)
        {
            layout();
            return onGetHTMLImageMap(url, queryFormat, extraAttr, 0, 0);
        }

        internal virtual string onGetHTMLImageMap(string url, string queryFormat, string extraAttr, int offsetX, int offsetY)
        {
            return "";
        }

        /// <summary>
        /// Draws the chart and returns it for a web page: the PNG image, its size and the plot area
        /// as the view bounds (the metrics of getChartMetrics).
        /// </summary>
        public virtual WebImage makeWebImage()
        {
            WebImage image = new WebImage();
            image.image = makeChart3().outPNG();
            image.ParseSizeQuery(getChartMetrics());
            return image;
        }

        /// <summary>
        /// The metrics of the laid-out chart for the web viewer: the plot area as view left, top,
        /// width and height, and the image size, as "vl=60&amp;vt=30&amp;vw=500&amp;vh=300&amp;w=600&amp;h=400".
        /// </summary>
        private string getChartMetrics()
        {
            layout();
            int left = Convert.ToInt32(getProperty(516));
            int top = Convert.ToInt32(getProperty(520));
            return "vl=" + left + "&vt=" + top + "&vw=" + (Convert.ToInt32(getProperty(518)) - left) + "&vh=" +
                (Convert.ToInt32(getProperty(514)) - top) + "&w=" + of + "&h=" + og;
        }

        /// <summary>
        /// Fills the query of the dynamic map area id at (x, y); -1 when no part of the chart has
        /// that area.
        /// </summary>
        internal virtual int getDynaMap(int id, Hashtable attributes, double x, double y)
        {
            return -1;
        }

        /// <summary>
        /// A property of the laid-out chart for the viewers: 514 plot area bottom, 516 left,
        /// 518 right, 520 top; null for others.
        /// </summary>
        internal virtual object getProperty(int id)
        {
            return null;
        }
    }
}
