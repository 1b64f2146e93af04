using System;
using System.Collections.Generic;
using ChartDirector.Internal;

namespace ChartDirector
{
    /// <summary>
    /// The legend of a chart: an entry for each named data set, with an icon in the data set's
    /// color and the text made from the entry template ("{dataSetName}" unless setText says
    /// otherwise). The entries run one under another inside the box.
    /// </summary>
    public class LegendBox : TextBoxImpl2
    {
        private const int Transparent = unchecked((int)0xff000000);

        /// <summary>
        /// The width of an icon.
        /// </summary>
        internal int tm = 10;

        /// <summary>
        /// The gap between an icon and its text.
        /// </summary>
        internal int e = 4;

        /// <summary>
        /// The height of an icon.
        /// </summary>
        internal int d = 10;

        /// <summary>
        /// The template of the entry texts.
        /// </summary>
        internal new string j = "{dataSetName}";

        private List<LegendEntry> entries = new List<LegendEntry>();
        private int width;
        private int height;

        internal LegendBox(DrawArea area) : base(area)
        {
        }

        /// <summary>
        /// Sets the template of the entry texts, for example "{dataSetName}".
        /// </summary>
        public override void setText(string text)
        {
            j = text;
        }

        /// <summary>
        /// Adds an entry: its place in the order, the formatter of its text, its color, the style
        /// of its icon and the shape drawn as the icon (or null for a box in the color).
        /// </summary>
        internal void a(int order, LabelFormatter text, int color, int style, DrawLayer icon)
        {
            entries.Add(new LegendEntry(this, order, text, color, style, icon));
        }

        /// <summary>
        /// Draws one entry at (x, y): the icon, then the text after it.
        /// </summary>
        internal void a(DrawArea area, int x, int y, int color, int style, DrawLayer layer, TTFText text, int entryWidth)
        {
            if (style != -999)
            {
                if (layer != null)
                    layer.Render(area, x, y);
                else
                    area.rect(x, y, x + tm - 1, y + d - 1, Chart.LineColor, color);
            }
            if ((text != null) && (q() != Transparent))
                text.draw(x + ((style == -999) ? 0 : tm + e), y, q(), Chart.TopLeft);
        }

        /// <summary>
        /// Makes the texts of the entries and works out the size of the box.
        /// </summary>
        internal void layout()
        {
            entries.Sort();
            int contentWidth = 0;
            int contentHeight = 0;
            for (int i = 0; i < entries.Count; ++i)
            {
                LegendEntry entry = entries[i];
                entry.CreateText(drawArea, Int32.MaxValue, Int32.MaxValue);
                entry.SetPosition(0, contentHeight);
                contentWidth = Math.Max(contentWidth, entry.GetWidth());
                contentHeight += entry.GetLineHeight();
            }
            // A padding of 5 pixels on each side.
            width = contentWidth + 10;
            height = contentHeight + 10;
        }

        public override int getWidth()
        {
            return (entries.Count == 0) ? 0 : width;
        }

        public override int getHeight()
        {
            return (entries.Count == 0) ? 0 : height;
        }

        internal override void paint(DrawArea area)
        {
            if (entries.Count == 0)
                return;
            base.paint(area);
            int left = getLeftX() + 5;
            int top = getTopY() + 5;
            foreach (LegendEntry entry in entries)
                entry.Draw(area, left, top, entry.GetWidth(), false);
        }
    }
}
