using System;

namespace ChartDirector.Internal
{
    // Traces the contour lines of a 2D data grid and draws them with labels placed along the lines.
    internal class ContourLayer : RegionBuilder
    {
        // The value that marks a gap in the data
        private const double NoValue = 1.7e+308;

        // Data array as a 2D array so we can manipulate them in the form of z(r, c)
        // where r is the row and c is the column.
        private double[] data;
        private int columnCount;

        // Maipulate the 2d grid in terms of 16 x 16 square grids.
        private const int BlockSize = 16;

        // Precalculate the max/min values in each sub-block in the 2D grid
        private double[] blockMax, blockMin;

        // The array of contour labels.
        private System.Collections.Generic.List<RotatedLabel> labels = new System.Collections.Generic.List<RotatedLabel>();

        // The constructor precalculates the max/min data in 16 x 16 sub-blocks so that
        // it can speed up the search by the threshold later.
        internal ContourLayer(double[] z, int noOfCols) : base()
        {
            data = z;
            columnCount = noOfCols;
            int noOfRows = z.Length / noOfCols;

            // noOfCols/noOfRows are the dimensions of the 2D grid. threshColSize/threshRowSize are
            // the dimensions of the block grid.
            int threshColSize = (noOfCols + BlockSize - 1) / BlockSize;
            int threshRowSize = (noOfRows + BlockSize - 1) / BlockSize;

            // Create the block grid
            blockMax = new double[threshColSize * threshRowSize];
            blockMin = new double[threshColSize * threshRowSize];

            for (int i = 0; i < threshRowSize; ++i)
            {
                // Array offset of this row in the block grid
                int k = i * threshColSize;

                // The rows covered by this block
                int y0 = (i * BlockSize);
                int yEnd = Math.Min(noOfRows, y0 + BlockSize + 1);

                // For every block
                for (int j = 0; j < threshColSize; ++j)
                {
                    // The columns covered by this block
                    int x0 = j * BlockSize;
                    int xEnd = Math.Min(noOfCols, x0 + BlockSize + 1);

                    // Fill in this block
                    double minZ = 1.7e+300;
                    double maxZ = -1.7e+300;
                    for (int y = y0; y < yEnd; ++y)
                    {
                        for (int p = y * noOfCols + x0, xEnd2 = y * noOfCols + xEnd; p < xEnd2; p++)
                        {
                            double z1 = z[p];
                            if (z1 != NoValue)
                            {
                                if (z1 < minZ)
                                {
                                    minZ = z1;
                                }

                                if (z1 > maxZ)
                                {
                                    maxZ = z1;
                                }
                            }
                        }
                    }

                    blockMin[k + j] = minZ;
                    blockMax[k + j] = maxZ;
                }
            }
        }

        // Find all contour lines that pass the given threshold.
        internal void TraceLevel(double threshold, double reserved, int axis)
        {
            // Start with an empty set of segments
            Clear();

            int noOfRows = data.Length / columnCount;
            int threshColSize = (columnCount + BlockSize - 1) / BlockSize;
            int threshRowSize = (noOfRows + BlockSize - 1) / BlockSize;

            for (int i = 0; i < threshRowSize; ++i)
            {
                // Array offset of this row in the block grid
                int k = i * threshColSize;

                // The rows covered by this block
                int y0 = (i * BlockSize);
                int yEnd = Math.Min(noOfRows, y0 + BlockSize + 1);

                // For every block
                for (int j = 0; j < threshColSize; ++j)
                {
                    // Only search blocks whose value range contains the threshold
                    if (blockMin[k + j] <= threshold && blockMax[k + j] >= threshold)
                    {
                        int x0 = j * BlockSize;
                        int xEnd = Math.Min(columnCount, x0 + BlockSize + 1);
                        TraceBlock(x0, y0, xEnd, yEnd, threshold, axis);
                    }
                }
            }
        }

        // Find contour segments in the cells of a block
        private void TraceBlock(int x0, int y0, int xEnd, int yEnd, double c0, int axis)
        {
            int offset0TopRow = y0 * columnCount;
            for (int y = y0 + 1; y < yEnd; ++y)
            {
                int offset1TopRow = offset0TopRow + columnCount;
                double z0 = data[offset0TopRow + x0];
                double z1 = data[offset1TopRow + x0];
                for (int x = x0 + 1; x < xEnd; ++x)
                {
                    double z2 = data[offset0TopRow + x];
                    double z3 = data[offset1TopRow + x];
                    // No contours for any cells involving gaps
                    if ((z0 == NoValue) || (z1 == NoValue) || (z2 == NoValue) || (z3 == NoValue))
                    {
                        z0 = z2;
                        z1 = z3;
                        continue;
                    }

                    // Number of corners exactly at the threshold
                    int c1 = 0;

                    if (z2 == c0)
                    {
                        ++c1;
                    }

                    if (z3 == c0)
                    {
                        ++c1;
                    }

                    if (z0 == c0)
                    {
                        ++c1;
                    }

                    if (z1 == c0)
                    {
                        ++c1;
                    }

                    // Number of corners above the threshold
                    int c2 = 0;
                    if (z2 > c0)
                    {
                        ++c2;
                    }

                    if (z3 > c0)
                    {
                        ++c2;
                    }

                    if (z0 > c0)
                    {
                        ++c2;
                    }

                    if (z1 > c0)
                    {
                        ++c2;
                    }

                    if (c1 == 0)
                    {
                        // No corner at the threshold: the contour crosses the cell edges
                        if ((c2 != 0) && (c2 != 4))
                        {
                            if (ArrayUtil.b(z0, c0, z2))
                            {
                                if (ArrayUtil.b(z2, c0, z3))
                                {
                                    if (ArrayUtil.b(z3, c0, z1))
                                    {
                                        // All four edges are crossed (saddle): the centre value picks which adjacent edges join
                                        if (((z0 + z1 + z2 + z3) / 4 > c0) == (z0 > c0))
                                        {
                                            AddSegment(x, y - Fraction(z3, c0, z2), x - Fraction(z2, c0, z0), y - 1);
                                            AddSegment(x - 1, y - Fraction(z1, c0, z0), x - Fraction(z3, c0, z1), y);
                                        }
                                        else
                                        {
                                            AddSegment(x - 1, y - Fraction(z1, c0, z0), x - Fraction(z2, c0, z0), y - 1);
                                            AddSegment(x, y - Fraction(z3, c0, z2), x - Fraction(z3, c0, z1), y);
                                        }
                                    }
                                    else
                                    {
                                        AddSegment(x, y - Fraction(z3, c0, z2), x - Fraction(z2, c0, z0), y - 1);
                                    }
                                }
                                else if (ArrayUtil.b(z3, c0, z1))
                                {
                                    AddSegment(x - Fraction(z3, c0, z1), y, x - Fraction(z2, c0, z0), y - 1);
                                }
                                else
                                {
                                    AddSegment(x - 1, y - Fraction(z1, c0, z0), x - Fraction(z2, c0, z0), y - 1);
                                }
                            }
                            else if (ArrayUtil.b(z2, c0, z3))
                            {
                                if (ArrayUtil.b(z3, c0, z1))
                                {
                                    AddSegment(x, y - Fraction(z3, c0, z2), x - Fraction(z3, c0, z1), y);
                                }
                                else
                                {
                                    AddSegment(x - 1, y - Fraction(z1, c0, z0), x, y - Fraction(z3, c0, z2));
                                }
                            }
                            else if (ArrayUtil.b(z3, c0, z1))
                            {
                                AddSegment(x - 1, y - Fraction(z1, c0, z0), x - Fraction(z3, c0, z1), y);
                            }
                        }
                    }
                    else if (c1 == 1)
                    {
                        // One corner at the threshold
                        if ((c2 != 0) && (c2 != 3))
                        {
                            int sp = ArrayUtil.d(z0 - c0);
                            int sq = ArrayUtil.d(z1 - c0);
                            int sr = ArrayUtil.d(z2 - c0);
                            int ss = ArrayUtil.d(z3 - c0);
                            if ((sp == sr) || (sq == ss))
                            {
                                AddSegment(x - 1, y - Fraction(z1, c0, z0), x, y - Fraction(z3, c0, z2));
                            }
                            else if ((sp == sq) || (sr == ss))
                            {
                                AddSegment(x - Fraction(z3, c0, z1), y, x - Fraction(z2, c0, z0), y - 1);
                            }
                            else if (z0 == c0)
                            {
                                AddSegment(x, y - Fraction(z3, c0, z2), x - Fraction(z3, c0, z1), y);
                            }
                            else if (z2 == c0)
                            {
                                AddSegment(x - 1, y - Fraction(z1, c0, z0), x - Fraction(z3, c0, z1), y);
                            }
                            else if (z1 == c0)
                            {
                                AddSegment(x, y - Fraction(z3, c0, z2), x - Fraction(z2, c0, z0), y - 1);
                            }
                            else
                            {
                                AddSegment(x - 1, y - Fraction(z1, c0, z0), x - Fraction(z2, c0, z0), y - 1);
                            }
                        }
                    }
                    else if (c1 == 2)
                    {
                        // Two corners at the threshold: the contour may run along the top or left edge
                        if (z0 == c0)
                        {
                            bool b3 = (axis != -1 || c2 != 0) && (axis != 1 || c2 != 2);

                            if (z2 == c0)
                            {
                                if (b3 || ShouldDrawTopEdge(c0, offset0TopRow, x, axis))
                                    AddSegment(x - 1, y - 1, x, y - 1);
                            }
                            else if (z1 == c0)
                            {
                                if (b3 || ShouldDrawLeftEdge(c0, offset0TopRow, x, axis))
                                    AddSegment(x - 1, y - 1, x - 1, y);
                            }
                        }

                        if (c2 == 1)
                        {
                            // One corner above and one below the threshold
                            if (z0 == c0)
                            {
                                if (z2 == c0)
                                {
                                    AddSegment(x - Fraction(z3, c0, z1), y, x - 0.5, y - 1);
                                }
                                else if (z1 == c0)
                                {
                                    AddSegment(x - 1, y - 0.5, x, y - Fraction(z3, c0, z2));
                                }
                                else
                                {
                                    AddSegment(x - 1, y - 1, x, y);
                                }
                            }
                            else if (z2 == c0)
                            {
                                if (z3 == c0)
                                {
                                    AddSegment(x - 1, y - Fraction(z1, c0, z0), x, y - 0.5);
                                }
                                else
                                {
                                    AddSegment(x - 1, y, x, y - 1);
                                }
                            }
                            else
                            {
                                AddSegment(x - 0.5, y, x - Fraction(z2, c0, z0), y - 1);
                            }
                        }
                    }
                    else if (c1 == 3)
                    {
                        // Three corners at the threshold: the contour runs along the top and/or left edge
                        bool b3 = (axis != -1 || c2 != 0) && (axis != 1 || c2 == 0);

                        if (z0 == z2)
                        {
                            if (b3 || ShouldDrawTopEdge(c0, offset0TopRow, x, axis))
                            {
                                AddSegment(x - 1, y - 1, x, y - 1);
                            }
                        }

                        if ((z1 == z0) && (b3 || ShouldDrawLeftEdge(c0, offset0TopRow, x, axis)))
                        {
                            AddSegment(x - 1, y - 1, x - 1, y);
                        }
                    }
                    else
                    {
                        // All four corners are at the threshold level
                        if (ShouldDrawTopEdge(c0, offset0TopRow, x, axis))
                        {
                            AddSegment(x - 1, y - 1, x, y - 1);
                        }

                        if (ShouldDrawLeftEdge(c0, offset0TopRow, x, axis))
                        {
                            AddSegment(x - 1, y - 1, x - 1, y);
                        }
                    }

                    if (c1 >= 2)
                    {
                        // Close the bottom and right edges when the neighbouring cells will not be traced
                        int offset2BottomRow = offset1TopRow + columnCount;
                        if (offset2BottomRow >= data.Length || data[offset2BottomRow + x - 1] == NoValue ||
                            data[offset2BottomRow + x] == NoValue)
                        {
                            AddSegment(x - 1, y, x, y);
                        }

                        if ((x >= (columnCount - 1)) || (data[offset0TopRow + x + 1] == NoValue) ||
                            (data[offset1TopRow + x + 1] == NoValue))
                        {
                            AddSegment(x, y - 1, x, y);
                        }
                    }

                    // The right column of this cell is the left column of the next cell.
                    z0 = z2;
                    z1 = z3;
                }

                offset0TopRow = offset1TopRow;
            }
        }

        // The relative position of v1 between v0 and vEnd
        private double Fraction(double v0, double v1, double vEnd)
        {
            return (v1 - v0) / (vEnd - v0);
        }

        // Decides whether the top edge of the cell is drawn, by looking at the row above it
        private bool ShouldDrawTopEdge(double t, int r0, int x, int a)
        {
            int offset = r0 - columnCount + x;
            if (offset <= 0)
            {
                return true;
            }

            double z0 = data[offset - 1];
            double z1 = data[offset];
            return (IsEdgeSide(t, z0, z1, a));
        }

        // Decides whether the left edge of the cell is drawn, by looking at the column left of it
        private bool ShouldDrawLeftEdge(double t, int r0, int x, int a)
        {
            if (x <= 1)
            {
                return true;
            }

            int offset = r0 + x - 2;
            double z0 = data[offset];
            double z1 = data[offset + columnCount];
            return (IsEdgeSide(t, z0, z1, a));
        }

        // Checks the neighbouring values against the threshold in the given direction
        private bool IsEdgeSide(double t, double z1, double z2, int a)
        {
            if (a == 0)
            {
                return (z1 != t || z2 != t);
            }

            if (a > 0)
            {
                if ((z1 != NoValue) && (z2 != NoValue))
                {
                    return ((z1 < t && z2 <= t) || (z1 <= t && z2 < t));
                }

                return true;
            }

            if ((z1 != NoValue) && (z2 != NoValue))
            {
                return ((z1 > t && z2 >= t) || (z1 >= t && z2 > t));
            }

            return true;
        }

        // The signed squared cosine of the angle between the vectors (x0, y0) - (x, y) and (x0, y0) - (x1, y1).
        private double SignedCosSquared(double x, double y, double x0, double y0, double x1, double y1)
        {
            double dx = x - x0;
            double dy = y - y0;
            double dx1 = x1 - x0;
            double dy1 = y1 - y0;
            double dp = dx * dx1 + dy * dy1;
            double r = ArrayUtil.f(dx, dy) * ArrayUtil.f(dx1, dy1);
            return (0.0 == r) ? -1.0 : (Math.Abs(dp) * dp / r);
        }

        // Draws the traced contour lines in the plot area at (x, y) with size (w, h), and places labels along
        // them.
        internal void DrawContours(DrawArea draw, int x, int y, int w, int h, bool transpose, int lineColor, int edgeColor,
            double smoothInterval, TextBox textBox, double minLabelSpacing, int minContourLength)
        {
            int right = x + w;
            int bottom = y + h;

            // Determine the text size
            int textWidth = 0;
            int textHeight = 0;
            double textGap = -1;
            textWidth = textBox.getWidth();
            textHeight = textBox.getHeight();
            if (minContourLength < 0)
            {
                minContourLength = textWidth * 3;
            }

            if (textGap < 0)
            {
                textGap = Math.Max(1, textBox.getFontHeight() / 4.0);
            }

            // Draw each traced contour
            for (int i = 0; i < Chains.Count; ++i)
            {
                PointChain d0 = Chains[i];

                // Only contour lines with 2 or more points are drawn
                if (d0.Count() < 2)
                {
                    continue;
                }

                // Get the coordinates of the contour points
                double[] x2 = new double[d0.Count()];
                double[] y2 = new double[x2.Length];
                for (int j = d0.Count() - 1; j >= 0; --j)
                {
                    long n = d0.Points[j + d0.Start];
                    x2[j] = x + ((int)((n >> 32) & 0xffffffffL)) / 16.0;
                    y2[j] = y + ((int)(n & 0xffffffffL)) / 16.0;
                }

                // Transpose the contour drawing
                if (transpose)
                {
                    double[] tmpArray;
                    tmpArray = x2;
                    x2 = y2;
                    y2 = tmpArray;
                }

                // Further smoothen the curve, if need be, by using spline interpolation.
                int t3 = y2.Length;
                if (smoothInterval > 0)
                {
                    t3 = GeometryUtil.b(x2, y2, 0, (x2.Length - 1), smoothInterval);
                }

                // Draw the contour path, and adds label to it
                int originalLabelListSize = labels.Count;
                bool closedContour = (t3 >= 4) && (x2[0] == x2[t3 - 1]) && (y2[0] == y2[t3 - 1]);
                bool isCCW = closedContour && (SignedCosSquared(x2[t3 - 2], y2[t3 - 2], x2[0], y2[0], x2[1], y2[1]) <= -0.067);

                // Split the contour path into smaller section, if need be, for ease of labeling. Record the
                // contour positions where the splits occur.
                System.Collections.Generic.List<int> splitList = new System.Collections.Generic.List<int>();
                splitList.Add(0);
                for (int j = 1; (j < t3 - 1) && (textWidth > 0); ++j)
                {
                    if (SignedCosSquared(x2[j - 1], y2[j - 1], x2[j], y2[j], x2[j + 1], y2[j + 1]) > -0.067)
                    {
                        // A closed contour is rotated to start at its first sharp turn
                        if (isCCW)
                        {
                            double[] tmpArray1 = new double[t3];
                            double[] tmpArray2 = new double[t3];
                            int tmpLength = 0;
                            for (int k = j; k < t3; ++k)
                            {
                                tmpArray1[tmpLength] = x2[k];
                                tmpArray2[tmpLength++] = y2[k];
                            }

                            for (int k = 1; k <= j; ++k)
                            {
                                tmpArray1[tmpLength] = x2[k];
                                tmpArray2[tmpLength++] = y2[k];
                            }

                            x2 = tmpArray1;
                            y2 = tmpArray2;
                            j = 0;
                            isCCW = false;
                        }
                        else
                        {
                            splitList.Add(j);
                        }
                    }
                }

                splitList.Add(t3 - 1);
                PolylinePath pp = new PolylinePath(x2, y2, t3);
                for (int j = 0; (j < splitList.Count - 1) && (textWidth > 0); ++j)
                {
                    // Label this section of contour line
                    pp.SetRange(splitList[j], splitList[j + 1]);
                    int l = labels.Count;
                    double labelableLength = pp.LengthBetween(pp.GetStart(), pp.GetEnd());

                    if ((labelableLength < textWidth) || (labelableLength < (double)minContourLength))
                    {
                        // Contours that are too short are not labeled
                        continue;
                    }

                    double labelPitch = minLabelSpacing;
                    double start = Math.Max(textWidth / 2.0, (labelPitch - textWidth) / 2.0);
                    if (isCCW)
                    {
                        // Closed contour - spread the labels evenly
                        int labelCount = (int)Math.Floor(labelableLength / (labelPitch + textWidth));
                        if (labelCount > 0)
                        {
                            labelPitch = labelableLength / labelCount - textWidth;
                            start = labelPitch / 2;
                        }
                    }
                    else
                    {
                        // Center the labels.
                        int labelCount = ArrayUtil.f((labelableLength / (labelPitch + textWidth)));
                        if (labelCount > 0)
                        {
                            start = (labelableLength - labelPitch * (labelCount - 1) - textWidth * labelCount) / 2;
                        }
                    }

                    // Add labels along the contour line at approximately every minLabelSpacing pixels.
                    double u;
                    u = pp.AdvanceBy(pp.GetStart(), start);
                    while (u >= 0)
                    {
                        RotatedLabel la = FindLabelPosition(pp, u, pp.GetEnd(), textWidth, textHeight, textGap, x, y, right, bottom);
                        if (la == null)
                        {
                            break;
                        }

                        labels.Add(la);

                        u = pp.AdvanceBy(la.EndPosition, labelPitch);
                    }

                    // If there is still no label for this section, add the label to the middle of this section
                    if (l == labels.Count)
                    {
                        double midP = pp.AdvanceBy(pp.GetStart(), (labelableLength - textWidth) / 2.0);
                        RotatedLabel la = FindLabelPosition(pp, midP, pp.GetEnd(), textWidth, textHeight, textGap, x, y, right, bottom);
                        if (la == null)
                        {
                            // Try the first half of the section
                            la = FindLabelPosition(pp, (isCCW ? pp.GetStart() : pp.AdvanceBy(pp.GetStart(),
                                                 textBox.getFontHeight() * 96 / 72.0)), midP, textWidth, textHeight, textGap, x, y, right,
                                                 bottom);
                        }

                        if (la != null)
                        {
                            labels.Add(la);
                        }
                    }

                    // For closed contours, drop the last label if it comes too close to the first one.
                    if (isCCW && (labels.Count > l + 1))
                    {
                        double firstToCurrent = pp.LengthBetween(0, labels[originalLabelListSize].StartPosition);
                        double currentToEnd = pp.LengthBetween(labels[labels.Count - 1].EndPosition, pp.GetEnd());
                        if ((firstToCurrent + currentToEnd) < minLabelSpacing)
                        {
                            labels.RemoveAt(labels.Count - 1);
                        }
                    }
                }

                // Draw the contour line, leaving gaps for the labels
                labels.Add(new RotatedLabel((t3 - 1), (t3 - 1), 0, 0, 0, 0, 0));
                pp.SetRange(0, t3 - 1);
                if (closedContour)
                {
                    draw.DrawRawLine(x2[t3 - 2], y2[t3 - 2], x2[0], y2[0], edgeColor);
                }
                else
                {
                    draw.FinishDrawing();
                }

                double pm = 0;
                for (int j = originalLabelListSize; j < labels.Count; ++j)
                {
                    RotatedLabel label = labels[j];
                    double labelPos = label.StartPosition;
                    int intPm = (int)Math.Ceiling(pm);
                    int intLabelPos = (int)Math.Floor(labelPos);
                    if (intPm > intLabelPos)
                    {
                        draw.DrawLineColored(pp.XAt(pm), pp.YAt(pm), pp.XAt(labelPos), pp.YAt(labelPos), lineColor,
                            edgeColor);
                    }
                    else
                    {
                        if (intPm != pm)
                        {
                            draw.DrawLineColored(pp.XAt(pm), pp.YAt(pm), x2[intPm], y2[intPm], lineColor, edgeColor);
                        }

                        for (int k = intPm; k < intLabelPos; ++k)
                        {
                            draw.DrawLineColored(x2[k], y2[k], x2[k + 1], y2[k + 1], lineColor, edgeColor);
                        }

                        if (intLabelPos != labelPos)
                        {
                            draw.DrawLineColored(x2[intLabelPos], y2[intLabelPos], pp.XAt(labelPos), pp.YAt(labelPos), lineColor,
                                edgeColor);
                        }
                    }

                    pm = label.EndPosition;
                }

                labels.RemoveAt(labels.Count - 1);

                // Draw all the labels of the contour layer
                const int extraMargin = 5; // add some margin for anti-alias edge
                DrawArea tmpc = draw.g(textBox.getWidth() + extraMargin * 2, textBox.getHeight() + extraMargin * 2);
                textBox.setOrigin(extraMargin, extraMargin, Chart.TopLeft);
                textBox.paint(tmpc);
                for (int j = originalLabelListSize; j < labels.Count; ++j)
                {
                    labels[j].Draw(draw, tmpc);
                }
            }
        }

        private RotatedLabel FindLabelPosition(PolylinePath pp, double labelPos, double labelPosEnd, int labelWidth, int labelHeight,
            double minGap, // the minimum between the contour line and text bounding box
            int left, int top, int right, int bottom)
        {
            while ((labelPos >= 0) && (labelPos < labelPosEnd))
            {
                double labelPosEndSeg = pp.FirstPointAtDistance(labelPos, labelWidth + 1);
                if (labelPosEndSeg < 0)
                {
                    break;
                }

                if (!pp.IsNearlyStraight(labelPos, labelPosEndSeg, minGap))
                {
                    labelPos = (int)labelPos + 1;
                    continue;
                }

                // Calculate the label text position and the rotation angle of the text
                double x0 = pp.XAt(labelPos);
                double y0 = pp.YAt(labelPos);
                double x1 = pp.XAt(labelPosEndSeg);
                double y1 = pp.YAt(labelPosEndSeg);
                double dx = x1 - x0;
                double dy = y1 - y0;

                if (((dx == 0) && ((x0 <= left) || (x0 >= right))) ||
                    ((dy == 0) && ((y0 <= top) || (y0 >= bottom))))
                {
                    labelPos = (int)labelPos + 1;
                    continue;
                }

                double theta = ArrayUtil.h(dy, dx);
                if ((theta > 90) && (theta < 270))
                {
                    // To ensure the text is readable, we never plot it upside down.
                    theta = ((theta + 180) % 360);
                }

                // The text is centered at the middle of the chord
                double px = x0 + dx / 2;
                double py = y0 + dy / 2;

                RotatedLabel la = new RotatedLabel(labelPos, labelPosEndSeg, px, py, labelWidth, labelHeight, theta);

                // The label must lie inside the plot area and must not overlap other labels.
                bool rejected = !la.IsInside(left, top, right, bottom);
                for (int j = 0; j < labels.Count && (!rejected); ++j)
                {
                    rejected = labels[j].Overlaps(la);
                }

                if (rejected)
                {
                    // Try the next position
                    labelPos = pp.AdvanceBy(labelPos, Math.Max(1, labelWidth));
                    continue;
                }

                return la;
            }

            return null;
        }

        // Implements the path of a contour (using discrete points) with the capability to return points along a path at equal separation.
        private class PolylinePath
        {
            private double[] xs, ys, cumulativeLength;
            private int startIndex = 0, endIndex = 0;

            internal PolylinePath(double[] x2, double[] y2, int numPoint)
            {
                xs = x2;
                ys = y2;
                SetRange(0, numPoint - 1);

                // Compute incremental path length
                cumulativeLength = new double[numPoint];
                cumulativeLength[0] = 0;
                for (int n = 1; n < numPoint; ++n)
                {
                    cumulativeLength[n] = cumulativeLength[n - 1] + ArrayUtil.g(x2[n] - x2[n - 1], y2[n] - y2[n - 1]);
                }
            }

            internal void SetRange(int s, int e)
            {
                startIndex = s;
                endIndex = e;
            }

            // Get start index
            internal int GetStart()
            {
                return startIndex;
            }

            // Get end index
            internal int GetEnd()
            {
                return endIndex;
            }

            // Moves the given point along the path by the distance d2. Returns -1 if the point is outside the range,
            // or the negated remaining distance if the end of the range is reached.
            internal double AdvanceBy(double p, double d2)
            {
                if (d2 == 0)
                {
                    return p;
                }

                int seg = (int)p;
                if ((seg >= GetEnd()) || (seg < GetStart()))
                {
                    return -1.0;
                }

                if (d2 < 0)
                {
                    d2 += SegmentLength(seg) * (p - seg);
                    while ((d2 < 0) && (seg > GetStart()))
                    {
                        d2 += SegmentLength(--seg);
                    }

                    if (d2 < 0)
                    {
                        return -1.0;
                    }

                    p = seg;
                }

                double segLen = SegmentLength(seg);
                double segLeft = segLen * (seg + 1 - p);
                if (segLeft >= d2)
                {
                    // The target is within the current segment
                    return p = (seg + 1 - (segLeft - d2) / segLen);
                }

                d2 -= segLeft;
                for (;;)
                {
                    // Not enough space in current segment, look in the next segment
                    if ((seg = seg + 1) >= GetEnd())
                    {
                        return -d2;
                    }

                    segLen = SegmentLength(seg);
                    if (segLen >= d2)
                    {
                        // The target is within this segment
                        return p = seg + d2 / segLen;
                    }

                    d2 -= segLen;
                }
            }

            // Get the point which is at a given distance from the source. Returns -1 if no such point.
            internal double FirstPointAtDistance(double p, double dist)
            {
                // Source point coordinates
                double x = XAt(p);
                double y = YAt(p);

                double dist2 = dist * dist;
                for (int seg = (int)p + 1; seg <= GetEnd(); ++seg)
                {
                    // Compare the squared distance from x/y to the end of every segment.
                    double distSqrt = ArrayUtil.f(x - xs[seg], y - ys[seg]);
                    if (distSqrt < dist2)
                    {
                        continue;
                    }

                    if (seg == (int)p + 1)
                    {
                        // The point is on the first segment.
                        return Math.Min(seg, p + dist / SegmentLength(seg - 1));
                    }

                    // Prepare to the quadratic formula for the distance between (x, y) to point on the segment at p,
                    // with respect to p. First calculate vector of the source point to the last and the current
                    // segment.
                    double lx = xs[seg - 1] - x;
                    double ly = ys[seg - 1] - y;
                    double cx = xs[seg] - x;
                    double cy = ys[seg] - y;

                    // Calculate those quadratic constants.
                    double qa = ArrayUtil.f((cx - lx), (cy - ly));
                    double qb = 2 * (lx * (cx - lx) + ly * (cy - ly));
                    double qc = ArrayUtil.f(lx, ly) - dist2;

                    // Use the smaller non-negative root.
                    double det = qb * qb - 4 * qa * qc;
                    det = Math.Sqrt(Math.Max(0, det));
                    double r0 = (-qb + det) / (2 * qa);
                    double r1 = (-qb - det) / (2 * qa);
                    return (seg - 1 + ((r0 < 0) || (r1 < 0) ? Math.Max(r0, r1) : Math.Min(r0, r1)));
                }

                // Not enough points in the path to have the given clearance
                return -1.0;
            }

            // Check if all contour points between p1 and p2 lie within a minimum distance of the straight line from
            // p1 to p2, and project onto that line between its end points.
            internal bool IsNearlyStraight(double p1, double p2, double minDist)
            {
                // Coordinates of the source point (p1)
                double x = XAt(p1);
                double y = YAt(p1);

                // Coordinates of the target point (p2)
                double x2 = XAt(p2);
                double y2 = YAt(p2);

                // Vector from source to target
                x2 -= x;
                y2 -= y;
                double lineLen = x2 * x2 + y2 * y2;
                minDist = minDist * minDist * lineLen;

                for (int i = (int)p1 + 1, iEnd = (int)Math.Ceiling(p2); i < iEnd; ++i)
                {
                    // Vector from current contour point to the source
                    double x1 = xs[i] - x;
                    double y1 = ys[i] - y;

                    // The perpendicular distance from the contour point to the line is the absolute value of the
                    // cross-product, but use the square value instead as we can avoid square root. Also the value
                    // is scaled by line length square and thus we can use this scaling to compare with minDist.
                    double perpDist = Math.Abs(x2 * y1 - y2 * x1);
                    if (perpDist * perpDist > minDist)
                    {
                        // Too far from the line
                        return false;
                    }

                    // Scalar product is length project from source to target, scaled by lineLen.
                    double proj = x2 * (xs[i] - x) + y2 * (ys[i] - y);

                    // The projection must fall on the line segment.
                    if ((proj <= 0) || (proj > lineLen))
                    {
                        return false;
                    }
                }

                return true;
            }

            // X and Y value on the path
            internal double XAt(double p)
            {
                int s = (int)p;
                return (xs[s + 1] - xs[s]) * (p - s) + xs[s];
            }

            internal double YAt(double p)
            {
                int s = (int)p;
                return (ys[s + 1] - ys[s]) * (p - s) + ys[s];
            }

            // Get the path length of a segment
            private double SegmentLength(int i)
            {
                return (cumulativeLength[i + 1] - cumulativeLength[i]);
            }

            // Get the path length between two points
            internal double LengthBetween(double p1, double p2)
            {
                int seg1 = (int)Math.Ceiling(p1);
                int seg2 = (int)Math.Floor(p2);
                if (seg1 > seg2)
                {
                    return SegmentLength(seg2) * (p2 - p1);
                }

                double totalLen = 0;
                if (seg1 != p1)
                {
                    totalLen += SegmentLength(seg1 - 1) * (seg1 - p1);
                }

                if (seg2 != seg1)
                {
                    totalLen += cumulativeLength[seg2] - cumulativeLength[seg1];
                }

                if (seg2 != p2)
                {
                    totalLen += SegmentLength(seg2) * (p2 - seg2);
                }

                return totalLen;
            }
        }

        // Contour label
        private class RotatedLabel
        {
            internal double StartPosition = 0;
            internal double EndPosition = 0;
            internal double CenterX = 0;
            internal double CenterY = 0;
            internal double Angle = 0;
            private double[] corners;
            private double minX, maxX, minY, maxY; // bounding box

            internal RotatedLabel(double start, double end, double x, double y, int width, int height, double angle)
            {
                StartPosition = start;
                EndPosition = end;
                CenterX = x;
                CenterY = y;
                Angle = angle;
                double sinT = ArrayUtil.i(-angle);
                double cosT = ArrayUtil.h(-angle);
                double halfWidth = width / 2.0;
                double halfHeight = height / 2.0;
                double xcos = halfWidth * cosT;
                double xsin = halfHeight * sinT;
                double ycos = halfWidth * sinT;
                double ysin = halfHeight * cosT;

                // Depending on the rotation angle, the coordinates of the four corners of the text may be clockwise
                // or anti-clockwise.
                corners = new double[8];
                corners[0] = x + xcos + xsin;
                corners[1] = y - ycos + ysin;
                corners[2] = x - xcos + xsin;
                corners[3] = y + ycos + ysin;
                corners[4] = x - xcos - xsin;
                corners[5] = y + ycos - ysin;
                corners[6] = x + xcos - xsin;
                corners[7] = y - ycos - ysin;

                minX = maxX = corners[0];
                minY = maxY = corners[1];

                // The bounding box of the text
                for (int n = 2; n < corners.Length; n += 2)
                {
                    minX = Math.Min(minX, corners[n]);
                    maxX = Math.Max(maxX, corners[n]);
                    minY = Math.Min(minY, corners[n + 1]);
                    maxY = Math.Max(maxY, corners[n + 1]);
                }
            }

            // Check if this label lies within a rectangle
            internal bool IsInside(int left, int top, int right, int bottom)
            {
                return (minX >= left) && (minY >= top) && (maxX <= right) && ((maxY <= bottom));
            }

            // Check if the bounding box of other will intersect our bounding box, and if so, check for intersection
            internal bool Overlaps(RotatedLabel other)
            {
                if ((minX > other.maxX) || (maxX < other.minX) || (minY > other.maxY) || (maxY < other.minY))
                {
                    return false;
                }

                return Intersects(corners, other.corners, true);
            }

            // Separating axis theorem to test intersection of two convex polygons. The coordinates of the corners
            // are stored as x/y pairs with the last edge running from the last to the first corner.
            private bool Intersects(double[] first, double[] second, bool closeLastEdge)
            {
                double[][] v0 = new double[2][];
                v0[0] = first;
                v0[1] = second;
                foreach (double[] array in v0)
                {
                    // Projection over each edge
                    int numSide = array.Length / (closeLastEdge ? 2 : 1);
                    for (int j = 0; j < numSide; j += 2)
                    {
                        int next = (j + 2) % array.Length;

                        // The axis is the normal of the edge starting at j.
                        double x0 = array[j];
                        double y0 = array[j + 1];
                        double x1 = array[next];
                        double y1 = array[next + 1] - y0;
                        double x = x0 - x1;

                        // Find the extrema of our box's projection
                        double m0 = 1.7e+308; // represents Infinity (not using Infinity in case platform not support)
                        double m1 = -1.7e+308; // represents -Infinity
                        for (int k = 0; k < first.Length; k += 2)
                        {
                            // Projection is the dot-product
                            double proj = y1 * first[k] + x * first[k + 1];
                            if (proj < m0)
                            {
                                m0 = proj;
                            }

                            if (proj > m1)
                            {
                                m1 = proj;
                            }
                        }

                        // Find the extrema of other box's projection
                        double e0 = 1.7e+308;
                        double e1 = -1.7e+308;
                        for (int k = 0; k < second.Length; k += 2)
                        {
                            // Projection is the dot-product
                            double proj = y1 * second[k] + x * second[k + 1];
                            if (proj < e0)
                            {
                                e0 = proj;
                            }

                            if (proj > e1)
                            {
                                e1 = proj;
                            }
                        }

                        // The projections do not overlap
                        if ((m1 < e0) || e1 < m0)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }

            internal void Draw(DrawArea target, DrawArea labelImage)
            {
                // Move the position from the label center to the corner of the rotated image, with a small
                // adjustment depending on the rotation angle.
                double t = ArrayUtil.c(-Angle, 360);
                double sinT = ArrayUtil.i(t);
                double cosT = ArrayUtil.h(t);
                double halfWidth = (labelImage.getWidth() - 1) / 2.0;
                double halfHeight = (labelImage.getHeight() - 1) / 2.0;
                CenterX -= halfWidth * cosT + halfHeight * sinT;
                CenterY -= -halfWidth * sinT + halfHeight * cosT;
                if (t <= 90)
                {
                    CenterY += sinT;
                }
                else if (t <= 180)
                {
                    CenterX -= cosT;
                    ++CenterY;
                }
                else if (t <= 270)
                {
                    ++CenterX;
                    CenterY -= cosT;
                }
                else
                {
                    CenterX -= sinT;
                }

                // Paint the image
                target.MergeCanvas(labelImage, CenterX, CenterY, t);
            }
        }
    }
}
