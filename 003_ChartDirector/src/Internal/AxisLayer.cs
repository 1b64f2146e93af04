/*
 * Lays out and paints one chart axis: its line, major and minor ticks, tick labels, marks, zones
 * and title, for flat, angled and 3D-projected charts. LayoutAxis sends angled orientation to
 * LayoutAngledAxis and the rest to LayoutLinearAxis, which hands label-table axes to
 * LayoutLabelTable; LayoutRadialLabels is the 3D counterpart. Each layout clears the text box
 * stored on every tick, places mark labels, draws ticks, places cloned label boxes, drops
 * colliding labels, then places the title, widening a Bounds measured from the origin. A null
 * DrawArea measures without painting; only a painting pass stores label boxes, which FormatLabels
 * later turns into area tags.
 */
namespace ChartDirector.Internal
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Holds the settings of one axis in fields filled by the setters below; every layout method
    /// reads them and works in coordinates relative to GetOriginX and GetOriginY, turning them into
    /// absolute positions only when it places a box or draws a line.
    /// </summary>
    internal class AxisLayer
    {
        /// <summary>
        /// One band of color between two axis values, kept in insertion order and drawn by
        /// DrawZonesHorizontal, DrawZonesVertical and DrawRadialZones.
        /// </summary>
        private class ZoneRange
        {
            internal double RangeStart;

            internal double RangeEnd;

            internal int Color;

            internal ZoneRange(double start, double end, int color)
            {
                RangeStart = start;
                this.RangeEnd = end;
                this.Color = color;
            }
        }

        /// <summary>
        /// A pixel interval that a label covers along the axis, SpanStart to SpanEnd inclusive; the
        /// span methods raise SpanEnd to SpanStart when a box is smaller than its font, so the
        /// interval is never reversed. Overlap tests compare these intervals with each other or
        /// with mark spans.
        /// </summary>
        private class TextSpan
        {
            internal int SpanStart;

            internal int SpanEnd;

            internal TextSpan(int start, int end)
            {
                SpanStart = start;
                this.SpanEnd = end;
            }
        }

        /// <summary>
        /// Fallback query handed to ChartHelpers.ReplaceDefaultPlaceholder by FormatLabels and
        /// FormatDivisions before the query is appended to the link.
        /// </summary>
        private const string DefaultQueryFormat = "value={value}&label={label}";

        /// <summary>
        /// When false, only marks with the g flag take part in flat layout, the axis line is drawn
        /// and its width widens the bounds, and ticks skip the pixel on the line; when true, every
        /// mark is laid out, the line is left out, ticks start on the line and stop one pixel
        /// short, and the default title position is mirrored or flipped.
        /// </summary>
        internal bool ShowAllMarks;

        /// <summary>
        /// Base position of the origin; besides adding to the origin, GetTickDirection and
        /// Place3DLabel test whether a base coordinate is zero to choose which way 3D ticks and
        /// labels point.
        /// </summary>
        private int baseX;

        private int baseY;

        private int baseZ;

        /// <summary>
        /// Shift added to the base to form the origin; SetOffset sets only X and Y, so offsetZ
        /// keeps its constructor value of zero.
        /// </summary>
        private int offsetX;

        private int offsetY;

        private int offsetZ;

        /// <summary>
        /// Orientation code: 5 selects the angled layout and is the default, 4 and 6 give a line
        /// drawn upward from the origin, other codes a line drawn to the right, and 4 and 8 send
        /// ticks and labels to the negative side. 3D code uses the absolute value 1 to 4 to pick
        /// directions and the sign to pick label sides.
        /// </summary>
        private int orientation;

        /// <summary>
        /// Direction of the angled axis, compared against 45, 135, 225 and 315 to choose label
        /// placement; SetAngle passes it through ArrayUtil.c with 360.0 first.
        /// </summary>
        private double angle;

        /// <summary>
        /// Pixel positions near which labels get special handling; int.MaxValue in both means no
        /// limits were set, which also changes how the default title position is chosen.
        /// </summary>
        private int limitStart;

        private int limitEnd;

        /// <summary>
        /// Makes HasVisibleContent report true even with no marks and no title.
        /// </summary>
        private bool forceLayout;

        private int lineColor;

        private int lineWidth;

        /// <summary>
        /// Gap between ticks and labels; its sign, combined with the orientation direction, decides
        /// whether labels face outward, and it is added to tickLength only when both point the same
        /// way.
        /// </summary>
        private int labelGap;

        /// <summary>
        /// Distance between the title and the outermost labels or the axis, set by
        /// SetAxisLabelAlign.
        /// </summary>
        private int titleGap = 3;

        /// <summary>
        /// labelOffset shifts each tick label along the axis; labelMargin is how close to either
        /// axis end a shifted label may come before it is dropped.
        /// </summary>
        private int labelOffset;

        private int labelMargin;

        /// <summary>
        /// Tick lengths in pixels; a negative length draws the tick on the opposite side, and zero
        /// suppresses it.
        /// </summary>
        private int tickLength;

        private int minorTickLength;

        /// <summary>
        /// Tick colors; a minorTickColor of -1 makes minor ticks reuse tickColor.
        /// </summary>
        private int tickColor;

        private int minorTickColor;

        /// <summary>
        /// Tick widths; a minorTickWidth of -1 makes minor ticks reuse tickWidth.
        /// </summary>
        private int tickWidth;

        private int minorTickWidth;

        /// <summary>
        /// Template for tick labels: each label is a Clone of it, so changes made through
        /// ConfigureLabelStyle or GetLabelBox reach only labels laid out afterwards.
        /// </summary>
        private TextBoxImpl2 labelStyle;

        /// <summary>
        /// Axis title; an alignment of -1 lets the title layout methods choose its position.
        /// </summary>
        private RotatedTextBox2 title;

        /// <summary>
        /// Marks in the order they were added; they are laid out and drawn in this order, and tick
        /// labels are tested against them for overlap.
        /// </summary>
        private List<Mark> marks = new List<Mark>();

        private List<ZoneRange> zones = new List<ZoneRange>();

        /// <summary>
        /// Picks the major or minor length, then a color and width where a minor value of -1 falls
        /// back to the major one.
        /// </summary>
        private void DrawTick(DrawArea area, int pos, bool minor)
        {
            int length = (minor ? this.minorTickLength : this.tickLength);
            int color = ((minor && this.minorTickColor != -1) ? this.minorTickColor : this.tickColor);
            int width = ((minor && this.minorTickWidth != -1) ? this.minorTickWidth : this.tickWidth);
            this.DrawTickLine(area, pos, length, color, width);
        }

        private void DrawTickLine(DrawArea area, int pos, int length, int color, int width)
        {
            // Nothing is drawn when the color is -16777216 or the length or width is zero.
            if (color != -16777216 && length != 0 && width != 0)
            {
                // dir is -1 for orientation 4 or 8, so a positive length then grows toward smaller
                // coordinates.
                int dir = ((this.orientation == 4 || this.orientation == 8) ? (-1) : 1);
                if (this.IsHorizontal())
                {
                    int start = this.GetOriginX();
                    // With ShowAllMarks false the tick starts one pixel off the origin so it
                    // leaves the axis line uncovered; with it true the tick starts on the origin
                    // and its far end is pulled in by one pixel. Example: origin X 100, length 4,
                    // dir 1 gives 101 to 104 in the first case and 100 to 103 in the second.
                    if (!this.ShowAllMarks)
                    {
                        start += ((length > 0) ? dir : (-dir));
                    }
                    int end = this.GetOriginX() + length * dir;
                    if (this.ShowAllMarks)
                    {
                        end -= ((length > 0) ? dir : (-dir));
                    }
                    // Math.Min and Math.Max order the end points whatever the sign of the length;
                    // tick positions count upward from the origin, hence GetOriginY() - pos.
                    area.line(Math.Min(start, end), this.GetOriginY() - pos, Math.Max(start, end), this.GetOriginY() - pos, color, width);
                }
                else
                {
                    int start = this.GetOriginY();
                    if (!this.ShowAllMarks)
                    {
                        start += ((length > 0) ? dir : (-dir));
                    }
                    int end = this.GetOriginY() + length * dir;
                    if (this.ShowAllMarks)
                    {
                        end -= ((length > 0) ? dir : (-dir));
                    }
                    // In this branch the tick runs along y and pos counts rightward from the
                    // origin; the larger y is passed first.
                    area.line(this.GetOriginX() + pos, Math.Max(start, end), this.GetOriginX() + pos, Math.Min(start, end), color, width);
                }
            }
        }

        /// <summary>
        /// Same major and minor choice as DrawTick, for a tick on the angled axis.
        /// </summary>
        private void DrawAngledTick(DrawArea area, double pos, double sin, double cos, bool minor)
        {
            int length = (minor ? this.minorTickLength : this.tickLength);
            int color = ((minor && this.minorTickColor != -1) ? this.minorTickColor : this.tickColor);
            int width = ((minor && this.minorTickWidth != -1) ? this.minorTickWidth : this.tickWidth);
            this.DrawAngledTickLine(area, pos, sin, cos, length, color, width);
        }

        private void DrawAngledTickLine(DrawArea area, double pos, double sin, double cos, int length, int color, int width)
        {
            if (color != -16777216 && length != 0 && width != 0)
            {
                // The tick's foot lies pos pixels along (sin, -cos) from the origin and the tick
                // runs length pixels along (cos, sin), at a right angle to the axis.
                double x = (double)this.GetOriginX() + pos * sin;
                double y = (double)this.GetOriginY() - pos * cos;
                area.line(x, y, x + (double)length * cos, y + (double)length * sin, color, width);
            }
        }

        private void Draw3DTick(Scene3D projection, DrawArea area, double pos, bool minor, int extra)
        {
            // extra lengthens major ticks by its full value and minor ticks by half with integer
            // division, so extra 5 adds 5 and 2.
            int majorLength = this.tickLength + extra;
            int minorLength = this.minorTickLength + extra / 2;
            int length = (minor ? minorLength : majorLength);
            int color = ((minor && this.minorTickColor != -1) ? this.minorTickColor : this.tickColor);
            int width = ((minor && this.minorTickWidth != -1) ? this.minorTickWidth : this.tickWidth);
            this.Draw3DTickLine(projection, area, pos, length, color, width);
        }

        private void Draw3DTickLine(Scene3D projection, DrawArea area, double pos, int length, int color, int width)
        {
            if (color != -16777216 && length != 0 && width != 0)
            {
                // The foot comes from GetAxisDirection and pos, the tip from GetTickDirection and
                // length combined with the foot; both stay relative to the 3D origin, which
                // Draw3DLine applies through Project.
                Vector3 start = this.GetAxisDirection().a(pos);
                Vector3 end = this.GetTickDirection().a((double)length).a(start, 1.0);
                this.Draw3DLine(projection, area, start, end, color, width);
            }
        }

        /// <summary>
        /// Absolute orientation 1 maps to +x, 4 to -z, 2 and 3 to +y; any other code yields the
        /// zero vector, which puts every point on the origin.
        /// </summary>
        private Vector3 GetAxisDirection()
        {
            switch (Math.Abs(this.orientation))
            {
                case 1:
                    return new Vector3(1.0, 0.0, 0.0);
                case 4:
                    return new Vector3(0.0, 0.0, -1.0);
                case 2:
                case 3:
                    return new Vector3(0.0, 1.0, 0.0);
                default:
                    return new Vector3(0.0, 0.0, 0.0);
            }
        }

        /// <summary>
        /// Perpendicular tick direction for each absolute orientation; its sign is -1 when the
        /// matching base coordinate is zero and +1 otherwise, so baseY 0 with orientation 1 gives
        /// (0, -1, 0).
        /// </summary>
        private Vector3 GetTickDirection()
        {
            switch (Math.Abs(this.orientation))
            {
                case 1:
                case 4:
                    return new Vector3(0.0, (double)((this.baseY == 0) ? (-1) : 1), 0.0);
                case 2:
                    return new Vector3((double)((this.baseX == 0) ? (-1) : 1), 0.0, 0.0);
                case 3:
                    return new Vector3(0.0, 0.0, (double)((this.baseZ == 0) ? (-1) : 1));
                default:
                    return new Vector3(0.0, 0.0, 0.0);
            }
        }

        /// <summary>
        /// Flat pass that draws each mark's tick at the major tick length, passing mark.pv and
        /// mark.e as color and width, and paints the mark's label when b holds, using its own
        /// alignment or the default one.
        /// </summary>
        private void DrawMarks(DrawArea area, Axis axis, bool outward, bool horizontal)
        {
            for (int i = 0; i < this.marks.Count; i++)
            {
                Mark mark = this.marks[i];
                // Marks without the g flag are skipped unless ShowAllMarks is set, matching the
                // filter in LayoutLinearAxis.
                if (!mark.g && !this.ShowAllMarks)
                {
                    continue;
                }
                if (mark.d())
                {
                    this.DrawTickLine(area, axis.i(mark.pt), this.tickLength, mark.pv, mark.e);
                    if (mark.b())
                    {
                        mark.a(area, this.GetLabelAlignment(mark, outward, horizontal));
                    }
                }
            }
        }

        /// <summary>
        /// Angled counterpart of DrawMarks; it applies no g filter and aligns labels through
        /// GetAngledAlignment.
        /// </summary>
        private void DrawAngledMarks(DrawArea area, Axis axis, double sin, double cos, int gap)
        {
            for (int i = 0; i < this.marks.Count; i++)
            {
                Mark mark = this.marks[i];
                if (mark.d())
                {
                    this.DrawAngledTickLine(area, axis.g(mark.pt), sin, cos, this.tickLength, mark.pv, mark.e);
                    if (mark.b())
                    {
                        mark.a(area, this.GetAngledAlignment(mark, gap));
                    }
                }
            }
        }

        /// <summary>
        /// 3D pass: unlike the flat passes, a mark's tick is drawn only when both d and b hold, and
        /// the label is painted at the origin Place3DLabel gave it.
        /// </summary>
        private void Draw3DMarks(Scene3D projection, DrawArea area, Axis axis)
        {
            for (int i = 0; i < this.marks.Count; i++)
            {
                Mark mark = this.marks[i];
                if (mark.d() && mark.b())
                {
                    this.Draw3DTickLine(projection, area, (double)axis.i(mark.pt), this.tickLength, mark.pv, mark.e);
                    mark.paint(area);
                }
            }
        }

        /// <summary>
        /// Converts offsets relative to the axis origin into absolute coordinates for the box.
        /// </summary>
        private void SetLabelOrigin(TextBoxImpl2 box, int dx, int dy, int alignment)
        {
            box.setOrigin(this.GetOriginX() + dx, this.GetOriginY() + dy, alignment);
        }

        /// <summary>
        /// Chooses among three alignments by the text angle after ArrayUtil.c with 180.0: strictly
        /// between 15 and 75 gives slanted, strictly between 105 and 165 gives backSlanted,
        /// anything else, including exactly 15, 75 or 90, gives normal. Example: 45 gives slanted,
        /// 120 backSlanted.
        /// </summary>
        private int PickAlignmentByAngle(double textAngle, int normal, int slanted, int backSlanted)
        {
            textAngle = ArrayUtil.c(textAngle, 180.0);
            if (textAngle > 15.0 && textAngle < 75.0)
            {
                return slanted;
            }
            if (textAngle > 105.0 && textAngle < 165.0)
            {
                return backSlanted;
            }
            return normal;
        }

        /// <summary>
        /// True when pos is within 1.001 pixels of either limit, so a distance of 1 counts and 2
        /// does not; with both limits still int.MaxValue no ordinary position qualifies.
        /// </summary>
        private bool IsNearLimit(int pos)
        {
            if (!(Math.Abs((double)pos - (double)this.limitStart) <= 1.001))
            {
                return Math.Abs((double)pos - (double)this.limitEnd) <= 1.001;
            }
            return true;
        }

        /// <summary>
        /// Places a label beside an upward axis. Alignments 1 and 3 move it down and 7 and 9 up by
        /// half the font height rounded up (font height 11 gives 6). For 4 and 6 a nonzero shift
        /// turns the alignment into a corner and moves the label by the shift less one pixel, e.g.
        /// shift 5 moves it 4; a label near a limit is then pushed half its height, down when dy
        /// equals -axis.ah() and up otherwise.
        /// </summary>
        private void PlaceVerticalAxisLabel(Axis axis, TextBoxImpl2 box, int dx, int dy, bool outward, int shift)
        {
            int alignment = this.GetDefaultAlignment(box, outward, false);
            int adjust = 0;
            int halfFont = ((int)box.getFontHeight() + 1) / 2;
            switch (alignment)
            {
                case 1:
                case 3:
                    adjust += halfFont;
                    break;
                case 7:
                case 9:
                    adjust -= halfFont;
                    break;
                case 4:
                case 6:
                    if (shift > 0)
                    {
                        alignment = ((alignment != 6) ? 7 : 9);
                        adjust += shift - 1;
                    }
                    else if (shift < 0)
                    {
                        alignment = ((alignment != 6) ? 1 : 3);
                        adjust += shift + 1;
                    }
                    if (this.IsNearLimit(dy + this.GetOriginY()))
                    {
                        adjust += ((dy == -axis.ah()) ? box.getHeight() : (-box.getHeight())) / 2;
                    }
                    break;
            }
            this.SetLabelOrigin(box, dx, dy + adjust, alignment);
        }

        /// <summary>
        /// Counterpart for an axis drawn to the right, working on x; here the half-width push near
        /// a limit applies only when shift is zero, going left when dx equals axis.ah() and right
        /// otherwise.
        /// </summary>
        private void PlaceHorizontalAxisLabel(Axis axis, TextBoxImpl2 box, int dx, int dy, bool outward, int shift)
        {
            int alignment = this.GetDefaultAlignment(box, outward, true);
            int adjust = 0;
            int halfFont = ((int)box.getFontHeight() + 1) / 2;
            switch (alignment)
            {
                case 3:
                case 9:
                    adjust += halfFont;
                    break;
                case 7:
                case 1:
                    adjust -= halfFont;
                    break;
                case 8:
                case 2:
                    if (shift > 0)
                    {
                        alignment = ((alignment != 8) ? 1 : 7);
                        adjust += shift - 1;
                    }
                    else if (shift < 0)
                    {
                        alignment = ((alignment != 8) ? 3 : 9);
                        adjust += shift + 1;
                    }
                    else if (this.IsNearLimit(dx + this.GetOriginX()))
                    {
                        adjust += ((dx == axis.ah()) ? (-box.getWidth()) : box.getWidth()) / 2;
                    }
                    break;
            }
            this.SetLabelOrigin(box, dx + adjust, dy, alignment);
        }

        /// <summary>
        /// A gap of 0 centers the box on the point with alignment 5. Otherwise an angle within 45
        /// of 0 or 180 is handled like an upward axis and the rest like a rightward one; outward is
        /// the sign of gap, flipped for angles from 135 to 225 in the first case and strictly
        /// between 225 and 315 in the second. Example: angle 200 with gap 2 gives the upward case
        /// with outward false.
        /// </summary>
        private void PlaceAngledLabel(Axis axis, TextBoxImpl2 box, int x, int y, int gap)
        {
            if (gap == 0)
            {
                this.SetLabelOrigin(box, x, y, 5);
                return;
            }
            bool nearVertical = this.angle >= 315.0 || this.angle <= 45.0;
            bool nearVerticalDown = this.angle >= 135.0 && this.angle <= 225.0;
            if (nearVertical || nearVerticalDown)
            {
                this.PlaceVerticalAxisLabel(axis, box, x, y, (gap > 0) ^ nearVerticalDown, 0);
            }
            else
            {
                this.PlaceHorizontalAxisLabel(axis, box, x, y, (gap > 0) ^ (this.angle > 225.0 && this.angle < 315.0), 0);
            }
        }

        /// <summary>
        /// Places a label at the tick tip of a 3D axis, in screen coordinates after projection; the
        /// case depends on the absolute orientation.
        /// </summary>
        private void Place3DLabel(Scene3D projection, Axis axis, TextBoxImpl2 box, double pos, double offset, int extra)
        {
            int tickExtent = this.tickLength + extra;
            switch (Math.Abs(this.orientation))
            {
                case 1:
                case 4:
                    {
                        Vector3 anchor = this.Project(projection, this.GetTickDirection().a((double)tickExtent).a(this.GetAxisDirection(), pos));
                        // axisAlign is the absolute xd of the transformed axis direction and
                        // axisCross is Math.Sqrt(1 - axisAlign squared); comparing each with the
                        // threshold splits three cases, and tickUp records the sign of the
                        // transformed tick direction's xe.
                        double axisAlign = Math.Abs(projection.TransformPoint(this.GetAxisDirection()).xd);
                        double axisCross = Math.Sqrt(1.0 - axisAlign * axisAlign);
                        double threshold = Math.Sin(ArrayUtil.k(80.0));
                        bool tickUp = projection.TransformPoint(this.GetTickDirection()).xe > 0.0;
                        // First case: the label sits labelGap pixels beyond the projected anchor
                        // on y, with alignment 8 or 2 chosen by tickUp.
                        if (axisAlign >= threshold)
                        {
                            int x = (int)ArrayUtil.g(projection.ScaleToScreenX(anchor.xd));
                            int y = (int)ArrayUtil.g(projection.ScaleToScreenY(anchor.xe) + (double)(this.labelGap * ((!tickUp) ? 1 : (-1))));
                            int alignment = ((!tickUp) ? 8 : 2);
                            box.setOrigin(x, y, alignment);
                        }
                        else if (axisCross >= threshold)
                        {
                            // Second case: the label sits beside the anchor, moved by labelGap
                            // times ArrayUtil.d of the orientation on x, with a corner alignment
                            // that tickUp flips.
                            int alignment = ((this.orientation >= 0) ? 1 : 3);
                            if (tickUp)
                            {
                                alignment = ChartHelpers.FlipVertical(alignment);
                            }
                            int x = (int)ArrayUtil.g(projection.ScaleToScreenX(anchor.xd) + (double)ArrayUtil.d((double)this.orientation) * (double)this.labelGap);
                            box.setOrigin(x, (int)ArrayUtil.g(projection.ScaleToScreenY(anchor.xe)), alignment);
                        }
                        else
                        {
                            // Remaining case blends both: lift is (1 - axisAlign) times 1.35 times
                            // the font height minus labelGap times axisAlign, and side is 6 times
                            // axisAlign times axisCross plus labelGap times axisCross, both before
                            // ArrayUtil.g. Example: axisAlign 0.6, axisCross 0.8, font height 10,
                            // labelGap 3 give lift 5.4 - 1.8 = 3.6 and side 2.88 + 2.4 = 5.28.
                            int lift = (int)ArrayUtil.g((1.0 - axisAlign) * 1.35 * (double)box.getFontHeight() - (double)this.labelGap * axisAlign) * (tickUp ? (-1) : 1);
                            int side = (int)ArrayUtil.g(6.0 * axisAlign * axisCross + (double)this.labelGap * axisCross);
                            int alignment = ((this.orientation >= 0) ? 7 : 9);
                            if (tickUp)
                            {
                                alignment = ChartHelpers.FlipVertical(alignment);
                            }
                            int x = (int)ArrayUtil.g(projection.ScaleToScreenX(anchor.xd) + (double)ArrayUtil.d((double)this.orientation) * (double)side);
                            int y = (int)ArrayUtil.g(projection.ScaleToScreenY(anchor.xe) - lift);
                            box.setOrigin(x, y, alignment);
                        }
                        break;
                    }
                case 2:
                case 3:
                    {
                        // sideDir is along x for absolute orientation 3 and along z for 2,
                        // positive when the matching base coordinate is nonzero and negative
                        // otherwise.
                        Vector3 sideDir = ((Math.Abs(this.orientation) == 3) ? new Vector3(this.baseX != 0 ? 1 : (-1), 0.0, 0.0) : new Vector3(0.0, 0.0, this.baseZ != 0 ? 1 : (-1)));
                        Vector3 projectedSide = projection.TransformPoint(sideDir.c());
                        // alignLeft follows the sign of the projected side's xd; when that is
                        // within 1E-06 of zero, the sign of xf combined with the transformed tick
                        // direction breaks the tie.
                        bool alignLeft = projectedSide.xd >= 0.0;
                        if (Math.Abs(projectedSide.xd) < 1E-06)
                        {
                            alignLeft = (projectedSide.xf >= 0.0) ^ (projection.TransformPoint(this.GetTickDirection()).xd < 0.0);
                        }
                        Vector3 sideOffset = sideDir.c().a((double)this.labelGap);
                        Vector3 tickOffset = this.GetTickDirection().a((double)(tickExtent + this.labelGap));
                        // Compares how far right the side offset and the tick offset land on
                        // screen; alignLeft XOR that result picks which offset moves the anchor,
                        // and the box is anchored with 4 or 6.
                        bool sideFurther = projection.ScaleToScreenX(this.Project(projection, sideOffset).xd) > projection.ScaleToScreenX(this.Project(projection, tickOffset).xd);
                        Vector3 anchor = this.Project(projection, this.GetAxisDirection().a(pos).c(alignLeft ^ sideFurther ? tickOffset : sideOffset));
                        int x = (int)ArrayUtil.g(projection.ScaleToScreenX(anchor.xd));
                        int y = (int)ArrayUtil.g(projection.ScaleToScreenY(anchor.xe));
                        int alignment = (alignLeft ? 4 : 6);
                        box.setOrigin(x, y, alignment);
                        break;
                    }
            }
        }

        /// <summary>
        /// Returns the vertical pixels used for overlap tests: for alignments 1 and 3 only one font
        /// height at the bottom of the box, for 7 and 9 one font height at its top, otherwise the
        /// whole box. Example: top 100, height 30, font height 12 with alignment 1 gives 117 to
        /// 129.
        /// </summary>
        private TextSpan GetVerticalSpan(TextBoxImpl2 box, bool outward)
        {
            int start;
            int end;
            switch (this.GetDefaultAlignment(box, outward, false))
            {
                case 1:
                case 3:
                    end = box.getTopY() + box.getHeight() - 1;
                    start = end - (int)box.getFontHeight();
                    break;
                case 7:
                case 9:
                    start = box.getTopY();
                    end = start + (int)box.getFontHeight();
                    break;
                default:
                    start = box.getTopY();
                    end = start + box.getHeight() - 1;
                    break;
            }
            if (end < start)
            {
                end = start;
            }
            return new TextSpan(start, end);
        }

        /// <summary>
        /// Horizontal counterpart: 1 and 7 take one font width from the left edge, 3 and 9 one font
        /// width ending at the right edge, other alignments the full width.
        /// </summary>
        private TextSpan GetHorizontalSpan(TextBoxImpl2 box, bool outward)
        {
            int start;
            int end;
            switch (this.GetDefaultAlignment(box, outward, true))
            {
                case 1:
                case 7:
                    start = box.getLeftX();
                    end = start + (int)box.getFontWidth();
                    break;
                case 3:
                case 9:
                    end = box.getLeftX() + box.getWidth() - 1;
                    start = end - (int)box.getFontWidth();
                    break;
                default:
                    start = box.getLeftX();
                    end = start + box.getWidth() - 1;
                    break;
            }
            if (end < start)
            {
                end = start;
            }
            return new TextSpan(start, end);
        }

        /// <summary>
        /// Repeats the case choice of PlaceAngledLabel so the span is measured the way the label
        /// was placed.
        /// </summary>
        private TextSpan GetAngledSpan(TextBoxImpl2 box, int gap)
        {
            bool nearVertical = this.angle >= 315.0 || this.angle <= 45.0;
            bool nearVerticalDown = this.angle >= 135.0 && this.angle <= 225.0;
            if (nearVertical || nearVerticalDown)
            {
                return this.GetVerticalSpan(box, (gap > 0) ^ nearVerticalDown);
            }
            return this.GetHorizontalSpan(box, (gap > 0) ^ (this.angle > 225.0 && this.angle < 315.0));
        }

        /// <summary>
        /// Picks the end used for the default title position. When min times max is negative the
        /// result depends on where zero falls: true once axis.i(0.0) reaches the larger of four
        /// fifths of axis.ah() and axis.ah() less 20 when axis.af() holds or 50 otherwise. Else the
        /// larger magnitude decides: min -10 and max -1 give true, min 0 and max 5 give false.
        /// </summary>
        private bool TitleAtLowSide(Axis axis)
        {
            double minValue = axis.getMinValue();
            double maxValue = axis.getMaxValue();
            if (minValue * maxValue < 0.0)
            {
                return axis.i(0.0) >= Math.Max(axis.ah() * 4 / 5, axis.ah() - ((!axis.af()) ? 50 : 20));
            }
            return Math.Abs(minValue) >= Math.Abs(maxValue);
        }

        /// <summary>
        /// Positions the title of an upward axis and paints it when area is given; extent holds the
        /// bounds measured so far, relative to the origin.
        /// </summary>
        private void LayoutVerticalTitle(DrawArea area, Axis axis, Bounds extent)
        {
            int alignment = this.title.p();
            // With alignment -1 and no limits the orientation code itself is used, mirrored when
            // ShowAllMarks is set; with limits it becomes 2 or 8 by TitleAtLowSide.
            if (alignment == -1)
            {
                if (this.limitStart == int.MaxValue && this.limitEnd == int.MaxValue)
                {
                    alignment = ((!this.ShowAllMarks) ? this.orientation : ChartHelpers.MirrorHorizontal(this.orientation));
                }
                else
                {
                    alignment = (this.TitleAtLowSide(axis) ? 2 : 8);
                }
            }
            // Codes 2, 8 and 10 to 13 keep the text level; every other code turns it to 90.
            switch (alignment)
            {
                case 2:
                case 8:
                case 10:
                case 11:
                case 12:
                case 13:
                    this.title.SetAngle(0.0);
                    break;
                default:
                    this.title.SetAngle(90.0);
                    break;
            }
            // Codes 8, 10 and 11 go to -axis.ah() and codes 2, 12 and 13 to the origin, each
            // pushed further out by titleGap plus three quarters of the label font height, so gap
            // 3 and font height 12 give 12 pixels; 4 to 6 take the middle.
            int dy = 0;
            switch (alignment)
            {
                case 7:
                case 9:
                    dy = -axis.ah();
                    break;
                case 8:
                case 10:
                case 11:
                    dy = -axis.ah() - this.titleGap - (int)(this.labelStyle.getFontHeight() * 3.0 / 4.0);
                    break;
                case 4:
                case 5:
                case 6:
                    dy = -axis.ah() / 2;
                    break;
                case 1:
                case 3:
                    dy = 0;
                    break;
                case 2:
                case 12:
                case 13:
                    dy = this.titleGap + (int)(this.labelStyle.getFontHeight() * 3.0 / 4.0);
                    break;
            }
            // dx puts left-side codes titleGap past extent.MinX and right-side codes past
            // extent.MaxX, so the title clears the labels already measured. Example: code 4 with
            // MinX -30 and gap 3 gives -33.
            int dx = 0;
            switch (alignment)
            {
                case 7:
                case 4:
                case 1:
                    dx = extent.MinX - this.titleGap;
                    break;
                case 8:
                case 5:
                case 2:
                case 10:
                case 11:
                case 12:
                case 13:
                    dx = 0;
                    break;
                case 9:
                case 6:
                case 3:
                    dx = extent.MaxX + this.titleGap;
                    break;
            }
            // Maps the position code to the anchor code of the box; a title at 4 is anchored with
            // 6, one at 7 or 12 with 9.
            alignment = alignment switch
            {
                7 or 12 => 9,
                4 => 6,
                1 or 10 => 3,
                8 => 2,
                5 => 5,
                2 => 8,
                9 or 13 => 7,
                6 => 4,
                3 or 11 => 1,
                _ => alignment,
            };
            this.SetLabelOrigin(this.title, dx, dy, alignment);
            // Placement happens even with a null area, so the caller can measure the title through
            // ExtendBounds.
            if (area != null)
            {
                this.title.a(area, alignment);
            }
        }

        /// <summary>
        /// Counterpart for axes drawn to the right; the text is always level, the default without
        /// limits flips the orientation vertically when ShowAllMarks is set, and with limits it is
        /// 1 or 3 by TitleAtLowSide.
        /// </summary>
        private void LayoutHorizontalTitle(DrawArea area, Axis axis, Bounds extent)
        {
            int alignment = this.title.p();
            if (alignment == -1)
            {
                if (this.limitStart == int.MaxValue && this.limitEnd == int.MaxValue)
                {
                    alignment = ((!this.ShowAllMarks) ? this.orientation : ChartHelpers.FlipVertical(this.orientation));
                }
                else
                {
                    alignment = (this.TitleAtLowSide(axis) ? 1 : 3);
                }
            }
            this.title.SetAngle(0.0);
            // dy clears the labels: codes 7 to 9 go titleGap beyond extent.MinY, 1 to 3 beyond
            // extent.MaxY, the rest stay on the line.
            int dy = 0;
            switch (alignment)
            {
                case 7:
                case 8:
                case 9:
                    dy = extent.MinY - this.titleGap;
                    break;
                case 1:
                case 2:
                case 3:
                    dy = extent.MaxY + this.titleGap;
                    break;
                case 4:
                case 5:
                case 6:
                case 10:
                case 11:
                case 12:
                case 13:
                    dy = 0;
                    break;
            }
            // dx spreads the title along the axis: 2, 5 and 8 at axis.ah() / 2, 3 and 9 at
            // axis.ah(), and 4, 6 and 10 to 13 titleGap beyond either end.
            int dx = 0;
            switch (alignment)
            {
                case 1:
                case 7:
                    dx = 0;
                    break;
                case 4:
                case 10:
                case 12:
                    dx = -this.titleGap;
                    break;
                case 2:
                case 5:
                case 8:
                    dx = axis.ah() / 2;
                    break;
                case 3:
                case 9:
                    dx = axis.ah();
                    break;
                case 6:
                case 11:
                case 13:
                    dx = axis.ah() + this.titleGap;
                    break;
            }
            // As in the vertical case, maps each position code to the box anchor used for
            // placement.
            alignment = alignment switch
            {
                7 or 11 => 1,
                4 => 6,
                1 or 13 => 7,
                8 => 2,
                5 => 5,
                2 => 8,
                9 or 10 => 3,
                6 => 4,
                3 or 12 => 9,
                _ => alignment,
            };
            this.SetLabelOrigin(this.title, dx, dy, alignment);
            if (area != null)
            {
                this.title.a(area, alignment);
            }
        }

        /// <summary>
        /// Places a 3D title from the screen direction (dirX, dirY) of the projected axis and a
        /// distance, which LayoutRadialLabels gives as extent.MaxX, plus titleGap. It paints only
        /// when area is given; LayoutRadialLabels passes null and PaintAxis paints the title later.
        /// </summary>
        private void Layout3DTitle(Scene3D projection, DrawArea area, Axis axis, int distance, double dirY, double dirX)
        {
            distance += this.titleGap;
            int alignment = this.title.p();
            int x = 0;
            int y = 0;
            switch (Math.Abs(this.orientation))
            {
                case 1:
                case 4:
                    {
                        // The side of the axis comes from ArrayUtil.d of the orientation and the
                        // sign of dirY; when |dirY| is at most 0.0001, ArrayUtil.d of dirX and the
                        // transformed tick direction's xe decide instead.
                        if (Math.Abs(dirY) > 0.0001)
                        {
                            distance *= ArrayUtil.d((double)this.orientation) * ((dirY <= 0.0) ? 1 : (-1));
                        }
                        else
                        {
                            distance *= ArrayUtil.d(dirX) * ((projection.TransformPoint(this.GetTickDirection()).xe >= 0.0) ? (-1) : 1);
                        }
                        // The shift (-dirY, dirX) times distance is perpendicular to the axis on
                        // screen; bands of |dirY| and |dirX| then choose 8, 4 or 6, or a corner,
                        // and a negative shiftY flips it. In the middle band shiftX becomes
                        // ArrayUtil.d(shiftX) times |distance|.
                        double shiftX = (0.0 - (double)distance) * dirY;
                        double shiftY = (double)distance * dirX;
                        if (Math.Abs(dirY) <= Math.Cos(ArrayUtil.k(80.0)))
                        {
                            alignment = 8;
                        }
                        else if (Math.Abs(dirX) <= Math.Sin(ArrayUtil.k(30.0)))
                        {
                            alignment = ((this.orientation >= 0) ? 4 : 6);
                            shiftX = ArrayUtil.d(shiftX) * Math.Abs(distance);
                        }
                        else
                        {
                            alignment = ((this.orientation >= 0) ? 7 : 9);
                        }
                        if (shiftY < 0.0)
                        {
                            alignment = ChartHelpers.FlipVertical(alignment);
                        }
                        // The anchor is the screen midpoint of the projected axis, moved by the
                        // shift.
                        Vector3 start = this.Project(projection, new Vector3(0.0, 0.0, 0.0));
                        Vector3 end = this.Project(projection, this.GetAxisDirection().a((double)axis.ah()));
                        x = (int)ArrayUtil.g(projection.ScaleToScreenX((start.xd + end.xd) / 2.0) + shiftX);
                        y = (int)ArrayUtil.g(projection.ScaleToScreenY((start.xe + end.xe) / 2.0) + shiftY);
                        break;
                    }
                case 2:
                case 3:
                    // An explicit alignment of 4 or 6 turns the title to 90 and puts it distance
                    // pixels beside the axis start on the side the tick direction faces; any other
                    // value gives level text at one end of the axis, moved by twice the label font
                    // height.
                    if (alignment == 4 || alignment == 6)
                    {
                        this.title.SetAngle(90.0);
                        alignment = ((projection.TransformPoint(this.GetTickDirection()).xd >= 0.0) ? 4 : 6);
                        Vector3 start = this.Project(projection, new Vector3(0.0, 0.0, 0.0));
                        Vector3 end = this.Project(projection, this.GetAxisDirection().a((double)axis.ah()));
                        x = (int)ArrayUtil.g(projection.ScaleToScreenX(start.xd) + (double)(((alignment == 4) ? 1 : (-1)) * distance));
                        y = (int)ArrayUtil.g(projection.ScaleToScreenY((start.xe + end.xe) / 2.0));
                    }
                    else
                    {
                        this.title.SetAngle(0.0);
                        Vector3 axisDir = projection.TransformPoint(this.GetAxisDirection());
                        bool flip = (axisDir.xe <= 0.0) ^ (axisDir.xf < 0.0);
                        alignment = ((projection.TransformPoint(this.GetTickDirection()).xd >= 0.0) ? 1 : 3);
                        if (flip)
                        {
                            alignment = ChartHelpers.FlipVertical(alignment);
                        }
                        Vector3 anchor = this.Project(projection, this.GetAxisDirection().a((double)((axisDir.xf >= 0.0) ? axis.ah() : 0)));
                        x = (int)projection.ScaleToScreenX(anchor.xd);
                        y = (int)projection.ScaleToScreenY(anchor.xe);
                        int lift = (int)ArrayUtil.g(this.labelStyle.getFontHeight() * 2.0);
                        y += lift * (flip ? 1 : (-1));
                    }
                    break;
            }
            this.title.setOrigin(x, y, alignment);
            if (area != null)
            {
                this.title.paint(area);
            }
        }

        /// <summary>
        /// Draws the axis line from the origin, axis.ah() pixels to the right or upward.
        /// </summary>
        private void DrawAxisLine(DrawArea area, Axis axis, bool horizontal)
        {
            int x = this.GetOriginX();
            int y = this.GetOriginY();
            int length = axis.ah();
            int width = this.lineWidth;
            if (horizontal)
            {
                area.line(x, y, x + length, y, this.lineColor, width);
            }
            else
            {
                area.line(x, y, x, y - length, this.lineColor, width);
            }
        }

        private void LayoutTitle(DrawArea area, Axis axis, Bounds extent, bool horizontal)
        {
            if (horizontal)
            {
                this.LayoutHorizontalTitle(area, axis, extent);
            }
            else
            {
                this.LayoutVerticalTitle(area, axis, extent);
            }
        }

        /// <summary>
        /// Upward axes count positions toward smaller y, so pos becomes -pos and offset becomes the
        /// x distance.
        /// </summary>
        private void PlaceAxisLabel(Axis axis, TextBoxImpl2 box, int pos, int offset, bool outward, bool horizontal, int shift)
        {
            if (horizontal)
            {
                this.PlaceHorizontalAxisLabel(axis, box, pos, offset, outward, shift);
            }
            else
            {
                this.PlaceVerticalAxisLabel(axis, box, offset, -pos, outward, shift);
            }
        }

        /// <summary>
        /// Adds the box's top-left corner and its far edge (left plus width, top plus height) to
        /// the bounds, relative to the origin.
        /// </summary>
        private void ExtendBounds(Bounds extent, TextBoxImpl2 box)
        {
            extent.Include(box.getLeftX() - this.GetOriginX(), box.getTopY() - this.GetOriginY());
            extent.Include(box.getLeftX() + box.getWidth() - this.GetOriginX(), box.getTopY() + box.getHeight() - this.GetOriginY());
        }

        /// <summary>
        /// Records as the bounds' x the largest distance of any box corner from the line through
        /// (originX, originY) along the screen direction, using the cross product of each corner
        /// with (dirX, dirY). Absolute orientations 2 and 3 use (0, 1), which measures plain
        /// horizontal distance. Example: direction (1, 0) with top -20 and bottom -5 gives 20.
        /// </summary>
        private void ExtendProjectedBounds(Bounds extent, TextBoxImpl2 box, double originX, double originY, double dirY, double dirX)
        {
            if (Math.Abs(this.orientation) == 3 || Math.Abs(this.orientation) == 2)
            {
                dirY = 1.0;
                dirX = 0.0;
            }
            double left = (double)box.getLeftX() - originX;
            double top = (double)box.getTopY() - originY;
            double right = left + (double)box.getWidth();
            double bottom = top + (double)box.getHeight();
            double distance = Math.Abs(left * dirY - top * dirX);
            distance = Math.Max(distance, Math.Abs(left * dirY - bottom * dirX));
            distance = Math.Max(distance, Math.Abs(right * dirY - top * dirX));
            distance = Math.Max(distance, Math.Abs(right * dirY - bottom * dirX));
            extent.Include((int)Math.Ceiling(distance), 0);
        }

        private TextSpan GetLabelSpan(TextBoxImpl2 box, bool outward, bool horizontal)
        {
            if (!horizontal)
            {
                return this.GetVerticalSpan(box, outward);
            }
            return this.GetHorizontalSpan(box, outward);
        }

        /// <summary>
        /// A label's own alignment wins; -1 falls back to the default chosen by text angle.
        /// </summary>
        private int GetLabelAlignment(TextBoxImpl2 box, bool outward, bool horizontal)
        {
            if (box.p() == -1)
            {
                return this.GetDefaultAlignment(box, outward, horizontal);
            }
            return box.p();
        }

        /// <summary>
        /// Default tick label alignment: rightward axes give 8, 9, 7 outward or 2, 1, 3 inward for
        /// normal, slanted and back-slanted text; upward axes give 4, 1, 7 outward or 6, 9, 3
        /// inward.
        /// </summary>
        private int GetDefaultAlignment(TextBoxImpl2 box, bool outward, bool horizontal)
        {
            if (horizontal)
            {
                return this.PickAlignmentByAngle(box.getTextAngle(), outward ? 8 : 2, outward ? 9 : 1, outward ? 7 : 3);
            }
            return this.PickAlignmentByAngle(box.getTextAngle(), outward ? 4 : 6, outward ? 1 : 9, outward ? 7 : 3);
        }

        /// <summary>
        /// Same precedence as GetLabelAlignment, followed by the gap and angle cases of
        /// PlaceAngledLabel.
        /// </summary>
        private int GetAngledAlignment(TextBoxImpl2 box, int gap)
        {
            if (box.p() != -1)
            {
                return box.p();
            }
            if (gap == 0)
            {
                return 5;
            }
            bool nearVertical = this.angle >= 315.0 || this.angle <= 45.0;
            bool nearVerticalDown = this.angle >= 135.0 && this.angle <= 225.0;
            if (nearVertical || nearVerticalDown)
            {
                return this.GetLabelAlignment(box, (gap > 0) ^ nearVerticalDown, false);
            }
            return this.GetLabelAlignment(box, (gap > 0) ^ (this.angle > 225.0 && this.angle < 315.0), true);
        }

        /// <summary>
        /// Lays out a straight axis drawn right or upward and returns the bounds of everything
        /// placed, relative to the origin; with a null area it only measures. Mark labels are
        /// placed first so tick labels can be tested against them, ticks and labels follow, marks
        /// are painted over them, then the line width and title widen the bounds.
        /// </summary>
        private Bounds LayoutLinearAxis(Axis axis, DrawArea area, bool horizontal)
        {
            if (axis.getLabelTable() != null)
            {
                return this.LayoutLabelTable(axis, area, horizontal);
            }
            // The bounds always include the origin and the far end of the axis, even when nothing
            // else is laid out.
            Bounds extent = new Bounds();
            extent.Include(0, 0);
            if (horizontal)
            {
                extent.Include(axis.ah(), 0);
            }
            else
            {
                extent.Include(0, -axis.ah());
            }
            double[] ticks = axis.getTicks();
            if (!this.HasVisibleContent() && (ticks == null || ticks.Length == 0))
            {
                return extent;
            }
            // Clears each tick's stored box so FormatLabels sees only labels painted by this pass.
            for (int i = 0; i < ticks.Length; i++)
            {
                axis.e(ticks[i]).SetTextBox((TextBoxImpl2)null);
            }
            if (area != null && !this.ShowAllMarks)
            {
                this.DrawAxisLine(area, axis, horizontal);
            }
            int direction = ((this.orientation != 4 && this.orientation != 8) ? 1 : (-1));
            // outward is labelGap times direction times 2 plus direction, tested above zero, so a
            // gap of 0 counts as outward. Example: direction 1, gap 0 gives 1, outward; direction
            // -1, gap 0 gives -1, inward; direction 1, gap -1 gives -1, inward.
            bool outward = this.labelGap * direction * 2 + direction > 0;
            int labelDistance = this.labelGap;
            // The tick length is added only when gap and tick point the same way, zero counting as
            // positive: gap 1 with tick 4 gives 5, gap 1 with tick -4 stays 1. labelDistance then
            // takes the direction's sign.
            if ((this.labelGap >= 0 && this.tickLength >= 0) || (this.labelGap < 0 && this.tickLength < 0))
            {
                labelDistance += this.tickLength;
            }
            labelDistance *= direction;
            double labelShift = axis.p();
            double tickShift = axis.t();
            // Tick labels keep to the gap alone, without the tick length, when labels and ticks
            // are shifted differently or labelOffset is set, unless ShowAllMarks; mark labels
            // always use labelDistance.
            int labelPos = (((tickShift != labelShift || this.labelOffset != 0) && !this.ShowAllMarks) ? (this.labelGap * direction) : labelDistance);
            // Both major and minor tick extents enter the bounds on the cross-axis coordinate,
            // whichever is longer.
            int minTick = Math.Min(direction * this.tickLength, direction * this.minorTickLength);
            int maxTick = Math.Max(direction * this.tickLength, direction * this.minorTickLength);
            extent.Include(horizontal ? 0 : minTick, horizontal ? minTick : 0);
            extent.Include(horizontal ? 0 : maxTick, horizontal ? maxTick : 0);
            for (int i = 0; i < this.marks.Count; i++)
            {
                Mark mark = this.marks[i];
                if ((!mark.g && !this.ShowAllMarks) || !mark.d() || !mark.b())
                {
                    continue;
                }
                // Marks with the g flag are placed like tick labels, at the mark's position.
                if (mark.g)
                {
                    this.PlaceAxisLabel(axis, mark, axis.i(mark.pt), labelDistance, outward, horizontal, 0);
                }
                else
                {
                    // Other marks sit against the axis line: by default past both the line width
                    // and labelDistance via Math.Max, at the Math.Min side for alignments 1, 4, 7
                    // (upward) or 7, 8, 9 (rightward), and at half the line width for the middle
                    // group; ChartHelpers.RotateAlignment then converts the alignment.
                    int lineExtent = this.lineWidth * direction;
                    int alignment = mark.p();
                    if (!horizontal)
                    {
                        int dx = Math.Max(Math.Max(0, lineExtent), labelDistance);
                        int dy = -axis.i(mark.pt);
                        switch (alignment)
                        {
                            case 1:
                            case 4:
                            case 7:
                                dx = Math.Min(Math.Min(0, lineExtent), labelDistance);
                                break;
                            case 2:
                            case 5:
                            case 8:
                                dx = lineExtent / 2;
                                break;
                        }
                        this.SetLabelOrigin(mark, dx, dy, ChartHelpers.RotateAlignment(alignment));
                    }
                    else
                    {
                        int dx = axis.i(mark.pt);
                        int dy = Math.Max(Math.Max(0, lineExtent), labelDistance);
                        switch (alignment)
                        {
                            case 4:
                            case 5:
                            case 6:
                                dy = lineExtent / 2;
                                break;
                            case 7:
                            case 8:
                            case 9:
                                dy = Math.Min(Math.Min(0, lineExtent), labelDistance);
                                break;
                        }
                        this.SetLabelOrigin(mark, dx, dy, ChartHelpers.RotateAlignment(alignment));
                    }
                }
                this.ExtendBounds(extent, mark);
            }
            double firstTick = axis.ad();
            // Ticks and labels are both skipped when labelStyle.q() is -16777216.
            if (this.labelStyle.q() != -16777216)
            {
                int labelAlignment = this.GetLabelAlignment(this.labelStyle, outward, horizontal);
                // Parallel arrays indexed by tick: labels holds the placed box, spans its
                // interval, levels its rank; a level of -1 means no label is kept for that tick.
                TextBoxImpl2[] labels = new TextBoxImpl2[ticks.Length];
                TextSpan[] spans = new TextSpan[ticks.Length];
                int[] levels = new int[ticks.Length];
                ArrayUtil.a(levels, -1);
                for (int i = 0; i < ticks.Length; i++)
                {
                    double tick = ticks[i];
                    TextSpec info = axis.e(tick);
                    // Ticks are drawn only when painting and flag 2 is clear; flag 1 makes the
                    // shifted tick minor, and axis.j must accept the shifted value. The tick equal
                    // to axis.ad() also gets a major tick at tick - tickShift.
                    if (area != null && !info.HasFlag(2))
                    {
                        if (tick == firstTick)
                        {
                            this.DrawTick(area, axis.i(tick - tickShift), false);
                        }
                        if (axis.j(tick + tickShift))
                        {
                            this.DrawTick(area, axis.i(tick + tickShift), info.HasFlag(1));
                        }
                    }
                    // No label for flag 4, for text that ArrayUtil.b flags, or where axis.j
                    // rejects the shifted position.
                    if (info.HasFlag(4) || ArrayUtil.b(info.GetText()) || !axis.j(tick + labelShift))
                    {
                        continue;
                    }
                    int pos = axis.i(tick + labelShift);
                    // A zero label with flag 8 is dropped when it lies within a pixel of a limit
                    // and, on a rightward axis, exactly at either end.
                    if (this.IsNearLimit(horizontal ? (this.GetOriginX() + pos) : (this.GetOriginY() - pos)) && tick == 0.0 && info.HasFlag(8) && (!horizontal || (pos == 0 || pos == axis.ah())))
                    {
                        continue;
                    }
                    int offset = (axis.w() ? (-this.labelOffset) : this.labelOffset);
                    // A label whose offset would carry it past labelMargin from an end is dropped.
                    // Example: axis.ah() 200, margin 10, offset 15, pos 190 gives 190 + 15 - 1 =
                    // 204 > 190, so it is skipped.
                    if ((offset > 0 && pos + offset - 1 > axis.ah() - this.labelMargin) || (offset < 0 && pos + offset + 1 < this.labelMargin))
                    {
                        continue;
                    }
                    // Each candidate gets its own clone so every painted label can be stored on
                    // its tick.
                    TextBoxImpl2 label = this.labelStyle.Clone();
                    label.setAlignment(labelAlignment);
                    label.setText(info.GetText());
                    // The shift sign flips when exactly one of axis.w() and axis.af() holds.
                    int shift = ((axis.w() ^ axis.af()) ? (-this.labelOffset) : this.labelOffset);
                    this.PlaceAxisLabel(axis, label, pos, labelPos, outward, horizontal, shift);
                    TextSpan span = this.GetLabelSpan(label, outward, horizontal);
                    bool overlaps = false;
                    for (int j = 0; j < this.marks.Count; j++)
                    {
                        Mark mark = this.marks[j];
                        if (mark.g && mark.d() && mark.b())
                        {
                            TextSpan markSpan = this.GetLabelSpan(mark, outward, horizontal);
                            // The overlap test trims one pixel at each edge: a label span 0 to 20
                            // is clear of a mark span 19 to 30 but overlaps 18 to 30.
                            if (markSpan.SpanStart < span.SpanEnd - 1 && markSpan.SpanEnd > span.SpanStart + 1)
                            {
                                overlaps = true;
                                break;
                            }
                        }
                    }
                    if (!overlaps)
                    {
                        // Flag 8 labels rank by their layer; others get int.MaxValue, which
                        // RemoveOverlaps treats as unranked and handles first.
                        levels[i] = (info.HasFlag(8) ? info.GetLayer() : int.MaxValue);
                        spans[i] = span;
                        labels[i] = label;
                    }
                }
                // Only labels on rightward axes are thinned against each other; on upward axes
                // every label that passed the mark test is kept.
                if (horizontal)
                {
                    this.RemoveOverlaps(levels, spans);
                }
                // Only surviving labels widen the bounds; when painting they are painted and
                // stored on their tick for FormatLabels.
                for (int i = 0; i < levels.Length; i++)
                {
                    if (levels[i] < 0)
                    {
                        continue;
                    }
                    TextBoxImpl2 label = labels[i];
                    this.ExtendBounds(extent, label);
                    if (area != null)
                    {
                        label.paint(area);
                        axis.e(ticks[i]).SetTextBox(label);
                    }
                }
            }
            // Marks are painted after the labels, so they lie over them.
            if (area != null)
            {
                this.DrawMarks(area, axis, outward, horizontal);
            }
            if (!this.ShowAllMarks)
            {
                // The line width is split around the line with the odd pixel after it: width 4
                // gives 1 before and 2 after, width 1 gives none.
                int before = (this.lineWidth - 1) / 2;
                int after = this.lineWidth - 1 - before;
                if (horizontal)
                {
                    extent.Include(0, before);
                    extent.Include(axis.ah(), after);
                }
                else
                {
                    extent.Include(before, 0);
                    extent.Include(after, -axis.ah());
                }
            }
            // title.j() false means a title is placed; its box is added to the bounds after
            // placement.
            if (!this.title.j())
            {
                this.LayoutTitle(area, axis, extent, horizontal);
                this.ExtendBounds(extent, this.title);
            }
            return extent;
        }

        /// <summary>
        /// Thins overlapping labels by rank: unranked labels (int.MaxValue) are processed first,
        /// then ranked levels from the highest present down to the lowest, each through
        /// RemoveOverlapsAtLevel. Example: levels -1, 2, int.MaxValue, 1 give passes for
        /// int.MaxValue, 2 and 1.
        /// </summary>
        private void RemoveOverlaps(int[] levels, TextSpan[] spans)
        {
            if (ArrayUtil.b(levels))
            {
                return;
            }
            int minLevel = 99999999;
            int maxLevel = -1;
            bool hasUnranked = false;
            for (int i = 0; i < levels.Length; i++)
            {
                int level = levels[i];
                if (level == int.MaxValue)
                {
                    hasUnranked = true;
                }
                else if (level != -1)
                {
                    if (level < minLevel)
                    {
                        minLevel = level;
                    }
                    if (level > maxLevel)
                    {
                        maxLevel = level;
                    }
                }
            }
            if (hasUnranked)
            {
                this.RemoveOverlapsAtLevel(levels, spans, int.MaxValue);
            }
            for (; maxLevel >= minLevel; maxLevel--)
            {
                this.RemoveOverlapsAtLevel(levels, spans, maxLevel);
            }
        }

        /// <summary>
        /// For each label at this level, scans forward over surviving neighbours while they
        /// overlap; meeting a higher level removes the current label, otherwise every overlapping
        /// follower is removed. It then scans back, removing overlapping earlier labels of lower
        /// level and stopping at one of equal or higher level. Ties favour the earlier label, and
        /// two unranked labels never remove each other. Example at equal levels, spans 0–20, 15–35,
        /// 40–60: the second goes, the third stays.
        /// </summary>
        private void RemoveOverlapsAtLevel(int[] levels, TextSpan[] spans, int level)
        {
            for (int i = 0; i < levels.Length; i++)
            {
                if (levels[i] != level)
                {
                    continue;
                }
                TextSpan span = spans[i];
                int j = i + 1;
                for (; j < levels.Length; j++)
                {
                    if (0 > levels[j])
                    {
                        continue;
                    }
                    if (spans[j].SpanStart >= span.SpanEnd - 1 || spans[j].SpanEnd <= span.SpanStart + 1 || (level == int.MaxValue && levels[j] == int.MaxValue))
                    {
                        break;
                    }
                    if (level < levels[j])
                    {
                        levels[i] = -1;
                        break;
                    }
                }
                if (levels[i] == -1)
                {
                    continue;
                }
                // Clears every index between the label and the first clear follower, including
                // ones already at -1.
                for (j--; j > i; j--)
                {
                    levels[j] = -1;
                }
                for (j = i - 1; j >= 0; j--)
                {
                    if (0 <= levels[j] && (level <= levels[j] || spans[j].SpanStart >= span.SpanEnd - 1 || spans[j].SpanEnd <= span.SpanStart + 1))
                    {
                        break;
                    }
                }
                for (j++; j < i; j++)
                {
                    levels[j] = -1;
                }
            }
        }

        /// <summary>
        /// Lays out an axis whose labels come from a CDMLTable: rows or columns whose style text is
        /// a key are sized to span between successive key positions on the axis, the table is laid
        /// out and handed to labelTable.e, and the bounds grow by the table's size on the side
        /// axis.aa() gives. With a null area it calls axis.jx.layoutLegend() first.
        /// </summary>
        private Bounds LayoutLabelTable(Axis axis, DrawArea area, bool horizontal)
        {
            if (area == null)
            {
                axis.jx.layoutLegend();
            }
            Bounds extent = new Bounds();
            extent.Include(0, 0);
            if (horizontal)
            {
                extent.Include(axis.ah(), 0);
            }
            else
            {
                extent.Include(0, -axis.ah());
            }
            if (area != null && !this.ShowAllMarks)
            {
                this.DrawAxisLine(area, axis, horizontal);
            }
            CDMLTable labelTable = axis.getLabelTable();
            axis.p();
            double tickShift = axis.t();
            if (horizontal)
            {
                int colCount = labelTable.getColCount();
                // Leading columns without a key are skipped here; their widths are subtracted from
                // the x passed to labelTable.e, so the first key column starts at the origin.
                int firstKey = 0;
                while (firstKey < colCount && !this.IsTableKey(((TextBoxImpl2)(object)labelTable.getColStyle(firstKey)).getText()))
                {
                    firstKey++;
                }
                int lastPos = 0;
                for (int i = firstKey; i < colCount; i++)
                {
                    string text = ((TextBoxImpl2)(object)labelTable.getColStyle(i)).getText();
                    if (!this.IsTableKey(text))
                    {
                        break;
                    }
                    int pos;
                    // When tickShift is zero or axis.w() XOR (tickShift > 0) holds, a column ends
                    // at its own key's position; otherwise it ends at the next key's position, or
                    // at axis.ah() after the last key.
                    if (tickShift == 0.0 || axis.w() ^ (tickShift > 0.0))
                    {
                        pos = axis.i(ArrayUtil.f(text.Substring(2)) + tickShift);
                    }
                    else
                    {
                        text = ((i < colCount - 1) ? ((TextBoxImpl2)(object)labelTable.getColStyle(i + 1)).getText() : null);
                        if (!this.IsTableKey(text))
                        {
                            pos = axis.ah();
                        }
                        else
                        {
                            pos = axis.i(ArrayUtil.f(text.Substring(2)) + tickShift);
                        }
                    }
                    // Each width is the distance from the previous end, which starts at 0; keys at
                    // positions 0, 40 and 100 give widths 0, 40 and 60.
                    labelTable.getColStyle(i).setWidth(Math.Abs(pos - lastPos));
                    lastPos = pos;
                }
                labelTable.layout();
                int leadingWidth = 0;
                for (int i = 0; i < firstKey; i++)
                {
                    leadingWidth += labelTable.getColWidth(i);
                }
                // Orientation 2 uses the origin y plus (axis.ab() - 1) / 2; other orientations
                // subtract axis.ab() / 2 and the table height.
                if (this.orientation == 2)
                {
                    labelTable.e(this.GetOriginX() - leadingWidth, this.GetOriginY() + (axis.ab() - 1) / 2);
                }
                else
                {
                    labelTable.e(this.GetOriginX() - leadingWidth, this.GetOriginY() - axis.ab() / 2 - labelTable.getHeight());
                }
            }
            else
            {
                int rowCount = labelTable.getRowCount();
                int firstKey = 0;
                while (firstKey < rowCount && !this.IsTableKey(((TextBoxImpl2)(object)labelTable.getRowStyle(firstKey)).getText()))
                {
                    firstKey++;
                }
                // Rows are sized from axis.ah() toward 0 with the opposite shift test, and after
                // the last key a row ends at 0.
                int lastPos = axis.ah();
                for (int i = firstKey; i < rowCount; i++)
                {
                    string text = ((TextBoxImpl2)(object)labelTable.getRowStyle(i)).getText();
                    if (!this.IsTableKey(text))
                    {
                        break;
                    }
                    int pos;
                    if (tickShift == 0.0 || axis.w() ^ (tickShift < 0.0))
                    {
                        pos = axis.i(ArrayUtil.f(text.Substring(2)) + tickShift);
                    }
                    else
                    {
                        text = ((i < rowCount - 1) ? ((TextBoxImpl2)(object)labelTable.getRowStyle(i + 1)).getText() : null);
                        if (!this.IsTableKey(text))
                        {
                            pos = 0;
                        }
                        else
                        {
                            pos = axis.i(ArrayUtil.f(text.Substring(2)) + tickShift);
                        }
                    }
                    labelTable.getRowStyle(i).setHeight(Math.Abs(pos - lastPos));
                    lastPos = pos;
                }
                labelTable.layout();
                int leadingHeight = 0;
                for (int i = 0; i < firstKey; i++)
                {
                    leadingHeight += labelTable.getRowHeight(i);
                }
                if (this.orientation == 6)
                {
                    labelTable.e(this.GetOriginX() + (axis.ab() - 1) / 2, this.GetOriginY() - axis.ah() - leadingHeight);
                }
                else
                {
                    labelTable.e(this.GetOriginX() - axis.ab() / 2 - labelTable.getWidth(), this.GetOriginY() - axis.ah() - leadingHeight);
                }
            }
            if (area != null)
            {
                labelTable.paint(area);
            }
            // The bounds grow by the table's height or width: positive y for 2, negative y for 8,
            // negative x for 4, positive x for 6.
            switch (axis.aa())
            {
                case 2:
                    extent.Include(0, labelTable.getHeight());
                    break;
                case 8:
                    extent.Include(0, -labelTable.getHeight());
                    break;
                case 4:
                    extent.Include(-labelTable.getWidth(), 0);
                    break;
                case 6:
                    extent.Include(labelTable.getWidth(), 0);
                    break;
            }
            if (!this.title.j())
            {
                this.LayoutTitle(area, axis, extent, horizontal);
                this.ExtendBounds(extent, this.title);
            }
            return extent;
        }

        /// <summary>
        /// A key is text longer than two characters starting with "*!"; the rest, such as "12.5" in
        /// "*!12.5", is handed to ArrayUtil.f as the axis value.
        /// </summary>
        private bool IsTableKey(string text)
        {
            if (text != null && text.Length > 2 && text[0] == '*')
            {
                return text[1] == '!';
            }
            return false;
        }

        /// <summary>
        /// Paints an axis drawn at an arbitrary angle; it always returns null, so angled axes
        /// contribute no bounds, and with a null area it does nothing.
        /// </summary>
        private Bounds LayoutAngledAxis(Axis axis, DrawArea area)
        {
            if (area == null)
            {
                return null;
            }
            double[] ticks = axis.getTicks();
            if (ticks == null || ticks.Length == 0)
            {
                if (this.marks.Count == 0)
                {
                    return null;
                }
            }
            for (int i = 0; i < ticks.Length; i++)
            {
                axis.e(ticks[i]).SetTextBox((TextBoxImpl2)null);
            }
            // The line runs axis.ah() pixels along (sin, -cos) from the origin, and labels move
            // labelDistance pixels along (cos, sin), across it.
            double radians = ArrayUtil.k(this.angle);
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            double endX = (double)axis.ah() * sin;
            double endY = (double)(-axis.ah()) * cos;
            area.line(this.GetOriginX(), this.GetOriginY(), (double)this.GetOriginX() + endX, (double)this.GetOriginY() + endY, this.lineColor, this.lineWidth);
            int labelDistance = this.labelGap;
            // Unlike the linear layout, a gap of exactly 0 does not add the tick length here.
            if ((this.labelGap > 0 && this.tickLength >= 0) || (this.labelGap < 0 && this.tickLength < 0))
            {
                labelDistance += this.tickLength;
            }
            double perpX = (double)labelDistance * cos;
            double perpY = (double)labelDistance * sin;
            // Mark labels are placed before tick labels so the latter can be tested against them.
            for (int i = 0; i < this.marks.Count; i++)
            {
                Mark mark = this.marks[i];
                if (mark.g && mark.d() && mark.b())
                {
                    double pos = axis.g(mark.pt);
                    this.PlaceAngledLabel(axis, mark, (int)(pos * sin + perpX), (int)((0.0 - pos) * cos + perpY), this.labelGap);
                }
            }
            if (this.labelStyle.q() != -16777216)
            {
                for (int i = 0; i < ticks.Length; i++)
                {
                    TextSpec info = axis.e(ticks[i]);
                    double pos = axis.g(ticks[i]);
                    if (!info.HasFlag(2))
                    {
                        this.DrawAngledTick(area, pos, sin, cos, info.HasFlag(1));
                    }
                    // No label for flag 4 or text that ArrayUtil.b flags; the tick above is still
                    // drawn unless flag 2 is set.
                    if (info.HasFlag(4) || ArrayUtil.b(info.GetText()))
                    {
                        continue;
                    }
                    TextBoxImpl2 label = this.labelStyle.Clone();
                    label.setText(info.GetText());
                    double x = pos * sin;
                    double y = (0.0 - pos) * cos;
                    this.PlaceAngledLabel(axis, label, (int)(x + perpX), (int)(y + perpY), this.labelGap);
                    // The overlap test here has no one-pixel allowance, and surviving tick labels
                    // are not thinned against each other.
                    TextSpan span = this.GetAngledSpan(label, this.labelGap);
                    bool overlaps = false;
                    for (int j = 0; j < this.marks.Count; j++)
                    {
                        Mark mark = this.marks[j];
                        if (mark.g && mark.d() && mark.b())
                        {
                            TextSpan markSpan = this.GetAngledSpan(mark, this.labelGap);
                            if (markSpan.SpanStart < span.SpanEnd && markSpan.SpanEnd > span.SpanStart)
                            {
                                overlaps = true;
                                break;
                            }
                        }
                    }
                    if (overlaps)
                    {
                        continue;
                    }
                    // The box alignment is set just before painting; placement above chose its
                    // anchor through GetDefaultAlignment.
                    label.setAlignment(this.GetAngledAlignment(label, this.labelGap));
                    label.paint(area);
                    info.SetTextBox(label);
                }
            }
            // Marks are painted last, over the tick labels.
            this.DrawAngledMarks(area, axis, sin, cos, this.labelGap);
            return null;
        }

        /// <summary>
        /// 3D counterpart of LayoutLinearAxis: it projects the axis ends to find the screen
        /// direction, places mark labels with Place3DLabel, draws ticks and places labels, drops
        /// labels whose boxes collide with mark boxes, and returns bounds whose x is the largest
        /// perpendicular distance of any label from the projected axis. The title is only
        /// positioned here; PaintAxis must run afterwards to paint it with the axis line.
        /// </summary>
        internal Bounds LayoutRadialLabels(Axis axis, DrawArea area, Scene3D projection, int extra)
        {
            Bounds extent = new Bounds();
            double[] ticks = axis.getTicks();
            if (!this.HasVisibleContent() && (ticks == null || ticks.Length == 0))
            {
                return extent;
            }
            for (int i = 0; i < ticks.Length; i++)
            {
                axis.e(ticks[i]).SetTextBox((TextBoxImpl2)null);
            }
            Vector3 start = this.Project(projection, new Vector3(0.0, 0.0, 0.0));
            Vector3 end = this.Project(projection, this.GetAxisDirection().a((double)axis.ah()));
            double originX = projection.ScaleToScreenX(start.xd);
            double originY = projection.ScaleToScreenY(start.xe);
            extent.Include(0, 0);
            double spanX = projection.ScaleToScreenX(end.xd) - originX;
            double spanY = projection.ScaleToScreenY(end.xe) - originY;
            // (dirX, dirY) is the unit screen direction of the axis, reused by
            // ExtendProjectedBounds and Layout3DTitle.
            double length = Math.Sqrt(spanX * spanX + spanY * spanY);
            double dirY = spanY / length;
            double dirX = spanX / length;
            // extra lengthens every tick and with it the distance to the labels.
            int tickExtent = this.tickLength + extra;
            int direction = ((this.orientation != 4 && this.orientation != 8) ? 1 : (-1));
            bool outward = this.labelGap * direction * 2 + direction > 0;
            int labelDistance = this.labelGap;
            if ((this.labelGap >= 0 && tickExtent >= 0) || (this.labelGap < 0 && tickExtent < 0))
            {
                labelDistance += tickExtent;
            }
            labelDistance *= direction;
            double labelShift = axis.p();
            double tickShift = axis.t();
            int labelPos = ((tickShift != labelShift && !this.ShowAllMarks) ? (this.labelGap * direction) : labelDistance);
            for (int i = 0; i < this.marks.Count; i++)
            {
                Mark mark = this.marks[i];
                if (mark.d() && mark.b())
                {
                    this.Place3DLabel(projection, axis, mark, (double)axis.i(mark.pt), (double)labelPos, extra);
                    this.ExtendProjectedBounds(extent, mark, originX, originY, dirY, dirX);
                }
            }
            double firstTick = axis.ad();
            if (this.labelStyle.q() != -16777216)
            {
                // While measuring, one clone serves every tick; when painting, each clone is
                // stored on its tick and a fresh one is made for the next.
                TextBoxImpl2 label = null;
                int labelAlignment = this.GetLabelAlignment(this.labelStyle, outward, true);
                for (int i = 0; i < ticks.Length; i++)
                {
                    double tick = ticks[i];
                    TextSpec info = axis.e(tick);
                    if (area != null && !info.HasFlag(2))
                    {
                        if (tick == firstTick)
                        {
                            this.Draw3DTick(projection, area, axis.g(tick - tickShift), false, extra);
                        }
                        if (axis.j(tick + tickShift))
                        {
                            this.Draw3DTick(projection, area, axis.g(tick + tickShift), info.HasFlag(1), extra);
                        }
                    }
                    if (info.HasFlag(4) || ArrayUtil.b(info.GetText()) || !axis.j(tick + labelShift))
                    {
                        continue;
                    }
                    double pos = axis.g(tick + labelShift);
                    if (label == null)
                    {
                        label = this.labelStyle.Clone();
                    }
                    label.setAlignment(labelAlignment);
                    label.setText(info.GetText());
                    this.Place3DLabel(projection, axis, label, pos, (double)labelPos, extra);
                    int left = label.getLeftX();
                    int right = left + label.getWidth() - 1;
                    int top = label.getTopY();
                    int bottom = top + label.getHeight() - 1;
                    bool overlaps = false;
                    for (int j = 0; j < this.marks.Count; j++)
                    {
                        Mark mark = this.marks[j];
                        if (mark.d() && mark.b())
                        {
                            int markLeft = mark.getLeftX();
                            int markRight = markLeft + mark.getWidth() - 1;
                            int markTop = mark.getTopY();
                            int markBottom = markTop + mark.getHeight() - 1;
                            // Overlap here compares whole boxes on both axes, trimming one pixel
                            // at each edge as in the flat layout.
                            if (markLeft < right - 1 && markRight > left + 1 && markTop < bottom - 1 && markBottom > top + 1)
                            {
                                overlaps = true;
                                break;
                            }
                        }
                    }
                    if (overlaps)
                    {
                        continue;
                    }
                    if (area != null)
                    {
                        label.paint(area);
                    }
                    this.ExtendProjectedBounds(extent, label, originX, originY, dirY, dirX);
                    if (area != null)
                    {
                        info.SetTextBox(label);
                        label = null;
                    }
                }
            }
            if (area != null)
            {
                this.Draw3DMarks(projection, area, axis);
            }
            if (!this.title.j())
            {
                // Called with a null area so the title is only positioned, extent.MaxX plus
                // titleGap from the axis.
                this.Layout3DTitle(projection, null, axis, extent.MaxX, dirY, dirX);
            }
            return extent;
        }

        /// <summary>
        /// Draws the projected axis line and paints the title where Layout3DTitle put it, so it
        /// needs a prior LayoutRadialLabels.
        /// </summary>
        internal void PaintAxis(Axis axis, DrawArea area, Scene3D projection)
        {
            this.Draw3DLine(projection, area, new Vector3(0.0, 0.0, 0.0), this.GetAxisDirection().a((double)axis.ah()), this.lineColor, this.lineWidth);
            if (!this.title.j())
            {
                this.title.paint(area);
            }
        }

        /// <summary>
        /// Places a point given relative to the axis through GetOrigin3D and projects it with the
        /// scene.
        /// </summary>
        private Vector3 Project(Scene3D projection, Vector3 point)
        {
            return projection.ProjectPoint(this.GetOrigin3D().c(point));
        }

        private void Draw3DLine(Scene3D projection, DrawArea area, Vector3 start, Vector3 end, int color, int width)
        {
            projection.DrawLine(area, this.Project(projection, start), this.Project(projection, end), color, width);
        }

        /// <summary>
        /// Defaults: angled orientation 5, no limits, label gap 1, major ticks 4 and minor 3, minor
        /// color and width -1 to reuse the major ones, alignment -1 for labels and title, and a
        /// bold title of size 8.
        /// </summary>
        internal AxisLayer(DrawArea area)
        {
            this.ShowAllMarks = false;
            this.baseX = 0;
            this.baseY = 0;
            this.baseZ = 0;
            this.offsetX = 0;
            this.offsetY = 0;
            this.offsetZ = 0;
            this.orientation = 5;
            this.angle = 0.0;
            this.forceLayout = false;
            this.lineColor = -65535;
            this.lineWidth = 1;
            this.limitStart = int.MaxValue;
            this.limitEnd = int.MaxValue;
            this.labelGap = 1;
            this.labelStyle = new MaxWidthTextBox(area);
            this.labelStyle.setAlignment(-1);
            this.tickLength = 4;
            this.minorTickLength = 3;
            this.tickColor = -65535;
            this.minorTickColor = -1;
            this.tickWidth = 1;
            this.minorTickWidth = -1;
            this.title = new RotatedTextBox2(area);
            this.title.setFontStyle("bold");
            this.title.setFontSize(8.0);
            this.title.setAlignment(-1);
            this.title.setFontAngle(0.000135792468);
        }

        internal void SetShowAllMarks(bool showAll)
        {
            this.ShowAllMarks = showAll;
        }

        internal bool IsShowAllMarks()
        {
            return this.ShowAllMarks;
        }

        internal void SetForceLayout(bool force)
        {
            this.forceLayout = force;
        }

        /// <summary>
        /// True when forced, when any mark exists, or when title.j() is false; layouts without
        /// ticks return early otherwise.
        /// </summary>
        internal bool HasVisibleContent()
        {
            if (!this.forceLayout && this.marks.Count <= 0)
            {
                return !this.title.j();
            }
            return true;
        }

        internal void SetBase(int x, int y, int z)
        {
            this.baseX = x;
            this.baseY = y;
            this.baseZ = z;
        }

        internal void SetOffset(int x, int y)
        {
            this.offsetX = x;
            this.offsetY = y;
        }

        /// <summary>
        /// The origin is base plus offset on each axis.
        /// </summary>
        internal int GetOriginX()
        {
            return this.baseX + this.offsetX;
        }

        internal int GetOriginY()
        {
            return this.baseY + this.offsetY;
        }

        private Vector3 GetOrigin3D()
        {
            return new Vector3((double)this.GetOriginX(), (double)this.GetOriginY(), (double)(this.baseZ + this.offsetZ));
        }

        internal void SetOrientation(int value)
        {
            this.orientation = value;
        }

        internal int GetOrientation()
        {
            return this.orientation;
        }

        /// <summary>
        /// True for orientation 4 or 6, the codes LayoutAxis lays out with the line running upward;
        /// RunsHorizontally covers every code except these and 5.
        /// </summary>
        internal bool IsHorizontal()
        {
            if (this.orientation != 4)
            {
                return this.orientation == 6;
            }
            return true;
        }

        private bool RunsHorizontally()
        {
            if (!this.IsHorizontal())
            {
                return !this.IsAngled();
            }
            return false;
        }

        private bool IsAngled()
        {
            return this.orientation == 5;
        }

        /// <summary>
        /// Limits are compared with GetOriginX() + pos on rightward layouts and GetOriginY() - pos
        /// on upward ones.
        /// </summary>
        internal void SetLimits(int start, int end)
        {
            this.limitStart = start;
            this.limitEnd = end;
        }

        internal void SetAngle(double value)
        {
            this.angle = ArrayUtil.c(value, 360.0);
        }

        /// <summary>
        /// A title color of -1 reuses the label color and a tick color of -1 reuses the axis color.
        /// </summary>
        internal void SetColors(int axisColor, int labelColor, int titleColor, int majorTickColor)
        {
            if (titleColor == -1)
            {
                titleColor = labelColor;
            }
            if (majorTickColor == -1)
            {
                majorTickColor = axisColor;
            }
            this.lineColor = axisColor;
            this.labelStyle.setFontColor(labelColor);
            this.title.setFontColor(titleColor);
            this.tickColor = majorTickColor;
        }

        internal void SetLineWidth(int width)
        {
            this.lineWidth = width;
        }

        internal int GetLineWidth()
        {
            return this.lineWidth;
        }

        /// <summary>
        /// Minor ticks get half the length rounded away from zero: 5 gives 3, -5 gives -3, 4 gives
        /// 2.
        /// </summary>
        internal void SetTickOffset(int length)
        {
            this.tickLength = length;
            if (length >= 0)
            {
                this.minorTickLength = (length + 1) / 2;
            }
            else
            {
                this.minorTickLength = (length - 1) / 2;
            }
        }

        internal void SetTickOffsets(int majorLength, int minorLength)
        {
            this.tickLength = majorLength;
            this.minorTickLength = minorLength;
        }

        /// <summary>
        /// Tick widths; a minor width of -1 reuses the major width.
        /// </summary>
        internal void SetAlign(int majorWidth, int minorWidth)
        {
            this.tickWidth = majorWidth;
            this.minorTickWidth = minorWidth;
        }

        internal void SetAltColors(int majorColor, int minorColor)
        {
            this.tickColor = majorColor;
            this.minorTickColor = minorColor;
        }

        internal void SetLabelGap(int gap)
        {
            this.labelGap = gap;
        }

        internal void SetSpacing(int offset, int margin)
        {
            this.labelOffset = offset;
            this.labelMargin = margin;
        }

        /// <summary>
        /// Changes the shared template, so the change reaches labels laid out after the call; the
        /// template itself is returned.
        /// </summary>
        internal TextBox ConfigureLabelStyle(string font, double fontSize, int fontColor, double fontAngle)
        {
            this.labelStyle.setFontStyle(font);
            this.labelStyle.setFontSize(fontSize);
            this.labelStyle.setFontColor(fontColor);
            this.labelStyle.setFontAngle(fontAngle);
            return this.labelStyle;
        }

        internal TextBox GetLabelBox()
        {
            return this.labelStyle;
        }

        /// <summary>
        /// Returns 20 or 50. Orientations 4 and 6, and angled axes within 60 of 0 or 180, follow
        /// one rule and all other axes the opposite rule, both decided by ArrayUtil.b over the
        /// label text angle modulo 180.
        /// </summary>
        internal int GetLabelMaxExtent()
        {
            double textAngle = Math.Abs(this.labelStyle.getTextAngle()) % 180.0;
            if (this.IsHorizontal() || (this.IsAngled() && (this.angle >= 300.0 || this.angle <= 60.0 || (this.angle >= 120.0 && this.angle <= 240.0))))
            {
                if (!ArrayUtil.b(75.1, textAngle, 104.9))
                {
                    return 20;
                }
                return 50;
            }
            if (!ArrayUtil.b(15.0, textAngle, 165.0))
            {
                return 50;
            }
            return 20;
        }

        /// <summary>
        /// The title font falls back to "bold" when ArrayUtil.b(font) holds; the title box is
        /// returned for further settings.
        /// </summary>
        internal TextBox ConfigureAxisLabel(string text, string font, double fontSize, int fontColor)
        {
            this.title.setText(text);
            this.title.setFontStyle(ArrayUtil.b(font) ? "bold" : font);
            this.title.setFontSize(fontSize);
            this.title.setFontColor(fontColor);
            return this.title;
        }

        internal void SetAxisLabelAlign(int alignment, int gap)
        {
            this.title.setAlignment(alignment);
            this.titleGap = gap;
        }

        /// <summary>
        /// The mark is appended, so marks added later are laid out and painted later; it is
        /// returned for further settings.
        /// </summary>
        internal Mark AddMark(DrawArea area, Axis axis, double value, int color, string text, string font, double fontSize)
        {
            Mark mark = new Mark(area, axis)
            {
                pt = value
            };
            mark.setMarkColor(color);
            mark.setText(text);
            mark.setFontStyle(font);
            mark.setFontSize(fontSize);
            this.marks.Add(mark);
            return mark;
        }

        /// <summary>
        /// Returns null for an index out of range instead of throwing.
        /// </summary>
        internal Mark GetMark(int index)
        {
            if (index < 0 || index >= this.marks.Count)
            {
                return null;
            }
            return this.marks[index];
        }

        internal void AddZone(double start, double end, int color)
        {
            this.zones.Add(new ZoneRange(start, end, color));
        }

        /// <summary>
        /// Angled axes return null; others return the bounds from the linear or label-table layout,
        /// taking the upward branch for orientations 4 and 6.
        /// </summary>
        internal Bounds LayoutAxis(Axis axis, DrawArea area)
        {
            if (this.IsAngled())
            {
                return this.LayoutAngledAxis(axis, area);
            }
            return this.LayoutLinearAxis(axis, area, this.RunsHorizontally());
        }

        /// <summary>
        /// Draws each mark's line and label across a plot of the given width in one of two passes,
        /// handling only marks whose f equals inFront. The back pass draws the line shifted by the
        /// depth plus a connector when there is depth; the front pass draws one line through the
        /// depth, or with splitLine a front segment plus a slanted segment.
        /// </summary>
        internal void DrawMarksHorizontal(DrawArea area, Axis axis, int x, int y, int width, int depthX, int depthY, bool inFront, bool splitLine)
        {
            for (int i = 0; i < this.marks.Count; i++)
            {
                Mark mark = this.marks[i];
                if (mark.f != inFront || !mark.d())
                {
                    continue;
                }
                // Mark positions count upward from y.
                int pos = y - axis.i(mark.pt);
                if (mark.c())
                {
                    if (!inFront)
                    {
                        area.line(x + depthX, pos - depthY, x + depthX + width, pos - depthY, mark.pu, mark.e);
                        if (depthX > 0 || depthY > 0)
                        {
                            area.line(x, pos, x + depthX, pos - depthY, mark.pu, mark.e);
                        }
                    }
                    else if (!splitLine)
                    {
                        area.line(x, pos, x + width + depthX, pos, mark.pu, mark.e);
                    }
                    else
                    {
                        area.line(x, pos, x + width, pos, mark.pu, mark.e);
                        if (depthX > 0 || depthY > 0)
                        {
                            area.line(x + width, pos, x + width + depthX, pos - depthY, mark.pu, mark.e);
                        }
                    }
                }
                // Marks with the g flag get a label here only when the axis has a label table;
                // otherwise LayoutLinearAxis placed their labels.
                if (mark.g && axis.getLabelTable() == null)
                {
                    continue;
                }
                int alignment = mark.p();
                // Their alignment is forced to 9 when axis.aa() is 6 and to 7 otherwise.
                if (mark.g)
                {
                    if (axis.aa() == 6)
                    {
                        alignment = 9;
                    }
                    else
                    {
                        alignment = 7;
                    }
                }
                // The label is anchored inside the plot width at the mark line, shifted by the
                // depth on the back pass, and its alignment is flipped vertically before use.
                int labelX = x + 1 + DrawArea.AlignOffsetX(width - 1, alignment);
                int labelY = pos - mark.e / 2 + DrawArea.AlignOffsetY(mark.e, alignment);
                if (!inFront)
                {
                    labelX += depthX;
                    labelY -= depthY;
                }
                alignment = ChartHelpers.FlipVertical(alignment);
                mark.setOrigin(labelX, labelY, alignment);
                mark.a(area, alignment);
            }
        }

        /// <summary>
        /// Counterpart for marks across a plot of the given height; positions count rightward from
        /// x and the alignment is mirrored horizontally.
        /// </summary>
        internal void DrawMarksVertical(DrawArea area, Axis axis, int x, int y, int height, int depthX, int depthY, bool inFront, bool splitLine)
        {
            for (int i = 0; i < this.marks.Count; i++)
            {
                Mark mark = this.marks[i];
                if (mark.f != inFront || !mark.d())
                {
                    continue;
                }
                int pos = x + axis.i(mark.pt);
                if (mark.c())
                {
                    if (!inFront)
                    {
                        area.line(pos + depthX, y - depthY, pos + depthX, y - depthY - height, mark.pu, mark.e);
                        if (depthX > 0 || depthY > 0)
                        {
                            area.line(pos, y, pos + depthX, y - depthY, mark.pu, mark.e);
                        }
                    }
                    else if (!splitLine)
                    {
                        area.line(pos, y, pos, y - depthY - height, mark.pu, mark.e);
                    }
                    else
                    {
                        area.line(pos, y, pos, y - height, mark.pu, mark.e);
                        if (depthX > 0 || depthY > 0)
                        {
                            area.line(pos, y - height, pos + depthX, y - height - depthY, mark.pu, mark.e);
                        }
                    }
                }
                if (mark.g && axis.getLabelTable() == null)
                {
                    continue;
                }
                int alignment = mark.p();
                if (mark.g)
                {
                    if (axis.aa() == 8)
                    {
                        alignment = 7;
                    }
                    else
                    {
                        alignment = 1;
                    }
                }
                int labelX = pos - mark.e / 2 + DrawArea.AlignOffsetX(mark.e, alignment);
                int labelY = y - height + 1 + DrawArea.AlignOffsetY(height - 1, alignment);
                if (!inFront)
                {
                    labelX += depthX;
                    labelY -= depthY;
                }
                alignment = ChartHelpers.MirrorHorizontal(alignment);
                mark.setOrigin(labelX, labelY, alignment);
                mark.a(area, alignment);
            }
        }

        /// <summary>
        /// Draws mark lines as polar lines at axis.i of each mark value through the given angles;
        /// labels are not handled here.
        /// </summary>
        internal void DrawRadialMarks(DrawArea area, Axis axis, int centerX, int centerY, double[] angles, bool inFront)
        {
            for (int i = 0; i < this.marks.Count; i++)
            {
                Mark mark = this.marks[i];
                if (mark.f != inFront || !mark.d())
                {
                    continue;
                }
                RadialAxis.DrawPolarLine(area, centerX, centerY, axis.i(mark.pt), angles, mark.pu, mark.e);
            }
        }

        /// <summary>
        /// Each zone's ends go through axis.i and ArrayUtil.c with 0 and axis.ah(); the zone is
        /// filled as a rectangle shifted by the depth, plus a side surface when there is depth.
        /// </summary>
        internal void DrawZonesHorizontal(DrawArea area, Axis axis, int x, int y, int width, int depthX, int depthY)
        {
            for (int i = 0; i < this.zones.Count; i++)
            {
                ZoneRange zone = this.zones[i];
                int start = ArrayUtil.c(0, axis.i(zone.RangeStart), axis.ah());
                int end = ArrayUtil.c(0, axis.i(zone.RangeEnd), axis.ah());
                area.rect(x + depthX, y - end - depthY, x + depthX + width, y - depthY - start, zone.Color, zone.Color);
                if (depthX > 0 || depthY > 0)
                {
                    area.surface(x, y - start, x, y - end, depthX, depthY, zone.Color, zone.Color);
                }
            }
        }

        /// <summary>
        /// Same as DrawZonesHorizontal with the band running along x across a plot of the given
        /// height.
        /// </summary>
        internal void DrawZonesVertical(DrawArea area, Axis axis, int x, int y, int height, int depthX, int depthY)
        {
            for (int i = 0; i < this.zones.Count; i++)
            {
                ZoneRange zone = this.zones[i];
                int start = ArrayUtil.c(0, axis.i(zone.RangeStart), axis.ah());
                int end = ArrayUtil.c(0, axis.i(zone.RangeEnd), axis.ah());
                area.rect(x + depthX + start, y - depthY, x + depthX + end, y - depthY - height, zone.Color, zone.Color);
                if (depthX > 0 || depthY > 0)
                {
                    area.surface(x + start, y, x + end, y, depthX, depthY, zone.Color, zone.Color);
                }
            }
        }

        /// <summary>
        /// Radial zones become polar bands between the two mapped positions.
        /// </summary>
        internal void DrawRadialZones(DrawArea area, Axis axis, int centerX, int centerY, double[] angles)
        {
            for (int i = 0; i < this.zones.Count; i++)
            {
                ZoneRange zone = this.zones[i];
                int start = ArrayUtil.c(0, axis.i(zone.RangeStart), axis.ah());
                int end = ArrayUtil.c(0, axis.i(zone.RangeEnd), axis.ah());
                RadialAxis.DrawPolarBand(area, centerX, centerY, start, end, angles, zone.Color);
            }
        }

        /// <summary>
        /// Builds area tags for the tick labels stored by the last painting layout; ticks whose
        /// label was dropped or not painted get none. A url of "{disable}" returns null, and
        /// label-table axes go to FormatTableLabels.
        /// </summary>
        internal string FormatLabels(Axis axis, string url, string queryFormat, string extraAttr, int offsetX, int offsetY)
        {
            if (url != null && url.Equals("{disable}"))
            {
                return null;
            }
            queryFormat = ChartHelpers.ReplaceDefaultPlaceholder(queryFormat, DefaultQueryFormat);
            url = ChartHelpers.AppendQuery(url, queryFormat);
            if (axis.getLabelTable() != null)
            {
                return this.FormatTableLabels(axis, url, extraAttr, offsetX, offsetY);
            }
            StringBuilder stringBuilder = new StringBuilder();
            double[] ticks = axis.getTicks();
            for (int i = 0; i < ticks.Length; i++)
            {
                TextBoxImpl2 label = axis.e(ticks[i]).GetTextBox();
                if (label != null)
                {
                    ChartHelpers.AppendAreaTag(stringBuilder, ChartHelpers.BuildAreaShape(label.r(), offsetX, offsetY), axis.a(url, ticks[i], 2), axis.a(extraAttr, ticks[i], 1));
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Finds the first keyed row, returns an empty string if there is none, then adds one tag
        /// per keyed column using the cell in that row, valued from the column key. The branch for
        /// orientation 4 or 6 swaps rows and columns.
        /// </summary>
        private string FormatTableLabels(Axis axis, string url, string extraAttr, int offsetX, int offsetY)
        {
            StringBuilder stringBuilder = new StringBuilder();
            CDMLTable labelTable = axis.getLabelTable();
            int rowCount = labelTable.getRowCount();
            int colCount = labelTable.getColCount();
            if (!this.IsHorizontal())
            {
                int row = 0;
                while (row < rowCount && !this.IsTableKey(((TextBoxImpl2)(object)labelTable.getRowStyle(row)).getText()))
                {
                    row++;
                }
                if (row >= rowCount)
                {
                    return stringBuilder.ToString();
                }
                for (int i = 0; i < colCount; i++)
                {
                    string text = ((TextBoxImpl2)(object)labelTable.getColStyle(i)).getText();
                    if (this.IsTableKey(text))
                    {
                        double value = ArrayUtil.f(text.Substring(2));
                        TextBoxImpl2 cell = (TextBoxImpl2)(object)labelTable.getCell(i, row);
                        ChartHelpers.AppendAreaTag(stringBuilder, ChartHelpers.BuildAreaShape(cell.r(), offsetX, offsetY), axis.a(url, value, 2), axis.a(extraAttr, value, 1));
                    }
                }
            }
            else
            {
                int col = 0;
                while (col < colCount && !this.IsTableKey(((TextBoxImpl2)(object)labelTable.getColStyle(col)).getText()))
                {
                    col++;
                }
                if (col >= colCount)
                {
                    return stringBuilder.ToString();
                }
                for (int i = 0; i < rowCount; i++)
                {
                    string text = ((TextBoxImpl2)(object)labelTable.getRowStyle(i)).getText();
                    if (this.IsTableKey(text))
                    {
                        double value = ArrayUtil.f(text.Substring(2));
                        TextBoxImpl2 cell = (TextBoxImpl2)(object)labelTable.getCell(col, i);
                        ChartHelpers.AppendAreaTag(stringBuilder, ChartHelpers.BuildAreaShape(cell.r(), offsetX, offsetY), axis.a(url, value, 2), axis.a(extraAttr, value, 1));
                    }
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Splits the axis into at least one equal division and adds one tag per division, valued
        /// at axis.d of its midpoint. For scale type 2 that value goes through ArrayUtil.d with
        /// precision range divided by divisions times 100: range 1000 with 10 divisions gives 1.
        /// Offsets include the origin because GetDivisionRegion works relative to it.
        /// </summary>
        internal string FormatDivisions(Axis axis, int divisions, int thickness, string url, string queryFormat, string extraAttr, int offsetX, int offsetY)
        {
            divisions = Math.Max(1, divisions);
            offsetX += this.GetOriginX();
            offsetY += this.GetOriginY();
            if (url != null && url.Equals("{disable}"))
            {
                return null;
            }
            queryFormat = ChartHelpers.ReplaceDefaultPlaceholder(queryFormat, DefaultQueryFormat);
            url = ChartHelpers.AppendQuery(url, queryFormat);
            double length = axis.ah();
            double precision = ((axis.getScaleType() != 2) ? 0.0 : (Math.Abs(axis.getMaxValue() - axis.getMinValue()) / (double)(divisions * 100)));
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < divisions; i++)
            {
                double start = length * (double)i / (double)divisions;
                double end = length * (double)(i + 1) / (double)divisions;
                double value = ArrayUtil.d(axis.d((start + end) / 2.0), precision);
                ChartHelpers.AppendAreaTag(stringBuilder, ChartHelpers.BuildAreaShape(this.GetDivisionRegion(start, end, thickness), offsetX, offsetY), axis.a(url, value, 2), axis.a(extraAttr, value, 1));
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// For non-angled axes or angles on a multiple of 90 the region is a straight run upward,
        /// rightward, downward or leftward from the origin; other angles follow (sin, -cos), like
        /// the line in LayoutAngledAxis.
        /// </summary>
        private int[] GetDivisionRegion(double start, double end, int thickness)
        {
            double normalizedAngle = ArrayUtil.c(this.angle, 360.0);
            if (!this.IsAngled() || normalizedAngle % 90.0 == 0.0)
            {
                int from = (int)ArrayUtil.g(start);
                int to = (int)ArrayUtil.g(end);
                if (this.IsHorizontal() || (this.IsAngled() && normalizedAngle == 0.0))
                {
                    return ChartHelpers.BuildLineCoords(0, -from, 0, -to, thickness);
                }
                if (this.RunsHorizontally() || (this.IsAngled() && normalizedAngle == 90.0))
                {
                    return ChartHelpers.BuildLineCoords(from, 0, to, 0, thickness);
                }
                if (normalizedAngle == 180.0)
                {
                    return ChartHelpers.BuildLineCoords(0, from, 0, to, thickness);
                }
                return ChartHelpers.BuildLineCoords(-from, 0, -to, 0, thickness);
            }
            normalizedAngle = ArrayUtil.k(normalizedAngle);
            double cos = Math.Cos(normalizedAngle);
            double sin = Math.Sin(normalizedAngle);
            int startX = (int)ArrayUtil.g(start * sin);
            int startY = (int)ArrayUtil.g((0.0 - start) * cos);
            int endX = (int)ArrayUtil.g(end * sin);
            int endY = (int)ArrayUtil.g((0.0 - end) * cos);
            return ChartHelpers.BuildLineCoords(startX, startY, endX, endY, thickness);
        }
    }
}
