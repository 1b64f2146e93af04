/*
 * Legend and drawing helpers. A LegendEntry keeps one item's formatter, color, style and layer.
 * CreateText builds its text box; the entry is then measured, positioned through SetPosition or
 * Offset, and painted by its LegendBox. LabelTemplate is a formatter that puts a fixed string in
 * place of label directives, and PolygonShape2 draws a filled polygon.
 */
using System;
using ChartDirector;

namespace ChartDirector.Internal
{
    class LegendEntry : IComparable<LegendEntry>
    {
        internal LegendBox legendBox;
        private int offsetX;
        private int offsetY;
        private int sortOrder;
        private LabelFormatter formatter;
        private TTFText text;
        private int color;
        private int style;
        private DrawLayer layer;

        internal LegendEntry(LegendBox box, int order, LabelFormatter labelFormatter, int entryColor, int entryStyle, DrawLayer entryLayer)
        {
            legendBox = box;
            sortOrder = order;
            formatter = labelFormatter;
            this.color = entryColor;
            this.style = entryStyle;
            this.layer = entryLayer;
            offsetX = 0;
            offsetY = 0;
            text = null;
        }

        public int CompareTo(LegendEntry rhs)
        {
            return ChartDirector.Internal.ChartMath.d((double)(sortOrder - rhs.sortOrder));
        }

        private bool HasNoIcon()
        {
            return this.style == -999;
        }

        /// <summary>
        /// The text width is the limit minus the icon width, but at least 1. Until this runs,
        /// GetWidth and GetLineHeight count only the icon.
        /// </summary>
        internal void CreateText(DrawArea area, int maxWidth, int maxHeight)
        {
            int iconWidth = this.HasNoIcon() ? 0 : legendBox.tm + legendBox.e;
            text = area.CreateText(formatter.Format(legendBox.j, 0), ((TextBoxImpl2)legendBox).k, ((TextBoxImpl2)legendBox).l, legendBox.n, legendBox.m, 0d, false, Math.Max(1, maxWidth - iconWidth), maxHeight, TextBoxModes.b);
        }

        internal EntryLayout GetLayout(DrawArea area)
        {
            EntryLayout layout;
            layout = default(EntryLayout);
            if (this.layer != null)
            {
                layout.c = this.layer.GetWidth();
                layout.d = this.layer.GetHeight();
            }
            else
            {
                layout.c = 0;
                layout.d = 0;
            }

            layout.a = this.style > 0;
            // The second flag needs the first, plus a match on the top 16 bits of the color after
            // conversion to ARGB.
            layout.b = layout.a && (area.getARGBColor(this.color) & unchecked((int)0xffff0000)) == unchecked((int)0xfffe0000);
            return layout;
        }

        /// <summary>
        /// Paints at the given point shifted by the offset stored through SetPosition and Offset.
        /// </summary>
        internal void Draw(DrawArea area, int x, int y, int entryWidth, bool option)
        {
            area.SetPaletteColor(this.color, -65529);
            legendBox.a(area, offsetX + x, offsetY + y, this.color, this.style, this.layer, text, entryWidth);
        }

        internal int GetWidth()
        {
            return (text == null ? 0 : text.getWidth()) + (this.HasNoIcon() ? 0 : legendBox.tm + legendBox.e);
        }

        /// <summary>
        /// The taller of the text line and the icon plus one; an entry with neither text nor icon
        /// still gets 1.
        /// </summary>
        internal int GetLineHeight()
        {
            return Math.Max(text == null ? 0 : text.getLineDistance(), this.HasNoIcon() ? 1 : legendBox.d + 1);
        }

        internal void SetPosition(int x, int y)
        {
            offsetX = x;
            offsetY = y;
        }

        internal void Offset(int dx, int dy)
        {
            offsetX += dx;
            offsetY += dy;
        }

        internal int GetOffsetX()
        {
            return offsetX;
        }

        internal int GetOffsetY()
        {
            return offsetY;
        }

        internal string FormatLabel(string format, int mode)
        {
            return formatter.Format(format, mode);
        }
    }

    class LabelTemplate : LabelFormatter
    {
        private string template;
        internal LabelTemplate(string text)
        {
            template = text;
        }

        /// <summary>
        /// Mode 0, used by LegendEntry.CreateText, returns the stored text unchanged. Otherwise
        /// label and dataSetName directives in format take the stored text, and the rest is left to
        /// SubstituteValues.
        /// </summary>
        internal override string Format(string format, int mode)
        {
            if (mode == 0)
            {
                return template;
            }

            TextTemplate parser = new TextTemplate(format, mode);
            string directive;
            while ((directive = parser.ReadDirective()) != null)
            {
                if (directive.Equals("label") || directive.Equals("dataSetName"))
                {
                    parser.ReplaceCurrent(template);
                }
            }

            return parser.SubstituteValues((ValueFormatter)null);
        }
    }

    class PolygonShape2 : DrawObj
    {
        private int[] points;
        private int edgeColor = unchecked((int)0xff000000);
        private int fillColor = unchecked((int)0xffff0001);

        internal PolygonShape2(int[] coords, int fill, int edge, int zOrder)
        {
            // The coordinates are copied, so later changes to the caller's array do not alter the
            // shape.
            points = (int[])coords.Clone();
            fillColor = fill;
            edgeColor = edge;
            setZOrder(zOrder);
        }

        internal override void paint(DrawArea drawArea)
        {
            drawArea.polyShape(points, fillColor, edgeColor);
        }
    }
}
