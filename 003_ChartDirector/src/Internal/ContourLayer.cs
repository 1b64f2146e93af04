/*
 * Builds a per-block minimum and maximum index over a row-major grid once, so that TraceLevel
 * visits only blocks whose range can contain the level. For each cell in those blocks, TraceLevel
 * emits segments through AddEdge into the inherited builder. DrawContourLabels then reads the
 * inherited chains and turns each into pixel coordinates. It splits each chain at sharp corners,
 * searches each piece with CurvePath for label spots, and draws the line only between the LabelBox
 * entries. The labelBoxes list persists across chains and calls, so labels already placed block
 * later ones. Calls must run in the order constructor, TraceLevel, DrawContourLabels.
 */
namespace ChartDirector.Internal {

    /// <summary>
    /// <p>Traces the contour lines of a grid of values at a given level, and draws
    /// the traced lines together with labels placed along them.</p>
    ///
    /// <p>The grid is divided into blocks of LEVEL0_SIZE x LEVEL0_SIZE cells. The
    /// minimum and maximum value of each block are computed in advance, so that
    /// blocks that cannot contain the level are skipped during tracing.</p>
    /// </summary>
    internal class ContourLayer : ContourBuilder
    {
        //
        // Parameters
        //

        // Number of cells per block in each direction.
        private const int LEVEL0_SIZE = 16;

        // Value that marks a missing data point.
        private const double NOVALUE = 1.7e308;

        //
        // The data to trace.
        //
        private double[] data;
        /// <summary>
        /// Number of values in one grid row; data holds rows one after another, so the value at
        /// column x of row y is data[y * dataRowLen + x].
        /// </summary>
        private int dataRowLen;

        // Maximum and minimum value of each block.
        private double[] gridMax;
        /// <summary>
        /// Both arrays hold one entry per block, at index ysub * subSetWidth + xsub, the same
        /// layout TraceLevel uses to read them.
        /// </summary>
        private double[] gridMin;

        // The label boxes already positioned on the chart.
        private System.Collections.Generic.List<LabelBox> labelBoxes = new System.Collections.Generic.List<LabelBox>();

        /// <summary>
        /// dataRowLenIn must be positive, or the division below throws DivideByZeroException.
        /// Values after the last full row are never read, because the row count is found by integer
        /// division.
        /// </summary>
        internal ContourLayer(double[] dataIn, int dataRowLenIn)
        {
            //
            // Saves the data to trace
            //
            data = dataIn;
            dataRowLen = dataRowLenIn;
            int dataLen = dataIn.Length / dataRowLenIn;

            //
            // Computes how many blocks there are in each direction
            //
            int subSetWidth = (dataRowLenIn + LEVEL0_SIZE - 1) / LEVEL0_SIZE;
            // Rounds up, so a partial block at the right or bottom still gets an entry. For
            // example, 40 values per row gives (40 + 15) / 16 = 3 blocks across, and the last one
            // covers columns 32 to 39.
            int subSetHeight = (dataLen + LEVEL0_SIZE - 1) / LEVEL0_SIZE;

            //
            // Compute gridMax and gridMin for each block.
            //

            gridMax = new double[subSetWidth * subSetHeight];
            gridMin = new double[subSetWidth * subSetHeight];

            for (int ysub = 0; ysub < subSetHeight; ++ysub)
            {
                int subIndex = ysub * subSetWidth;
                int level0DataYStart = ysub * LEVEL0_SIZE;

                //
                // Each block also includes the first row and column of the next
                // block, as the cells on the block border need both.
                //
                int level0DataYEnd = System.Math.Min(dataLen, level0DataYStart + LEVEL0_SIZE + 1);

                for (int xsub = 0; xsub < subSetWidth; ++xsub)
                {
                    int currentGridMaxMinIndex = subIndex + xsub;
                    int level0DataXStart = xsub * LEVEL0_SIZE;

                    int level0DataXEnd = System.Math.Min(dataRowLenIn, level0DataXStart + LEVEL0_SIZE + 1);

                    // initializes the min/max to extreme points
                    double localGridMin = 1.7e300;
                    // A block whose values are all missing keeps its minimum above its maximum.
                    // The range test in TraceLevel can then never pass, and that block is never
                    // traced.
                    double localGridMax = -1.7e300;

                    for (int yd = level0DataYStart; yd < level0DataYEnd; ++yd)
                    {
                        int dataRowStartIndex = yd * dataRowLenIn;
                        int dataElementStartIndex = dataRowStartIndex + level0DataXStart;
                        int dataRowEndIndex = dataRowStartIndex + level0DataXEnd;

                        for (int dataElementIndex = dataElementStartIndex; dataElementIndex < dataRowEndIndex; ++dataElementIndex)
                        {
                            double dataElement = dataIn[dataElementIndex];

                            // Missing points are left out of the range. A block that holds both
                            // real and missing values is judged by its real values only.
                            if (dataElement != NOVALUE)
                            {
                                if (dataElement < localGridMin)
                                    localGridMin = dataElement;
                                if (dataElement > localGridMax)
                                    localGridMax = dataElement;
                            }
                        }
                    }

                    gridMin[currentGridMaxMinIndex] = localGridMin;
                    gridMax[currentGridMaxMinIndex] = localGridMax;
                }
            }
        }

        /// <summary>
        /// Traces the contour at the given level, processing only the blocks whose
        /// value range contains the level.
        /// </summary>
        internal void TraceLevel(double level, double unused, int edgeMode)
        {
            Clear();
            // The block counts are recomputed with the constructor's formula. They must match it,
            // because gridMin and gridMax are indexed with them.
            int dataLen = data.Length / dataRowLen;

            //
            // Computes how many blocks there are in each direction
            //
            int subSetWidth = (dataRowLen + LEVEL0_SIZE - 1) / LEVEL0_SIZE;
            int subSetHeight = (dataLen + LEVEL0_SIZE - 1) / LEVEL0_SIZE;

            for (int ysub = 0; ysub < subSetHeight; ++ysub)
            {
                int subIndex = ysub * subSetWidth;
                int yStart = ysub * LEVEL0_SIZE;
                int yEnd = System.Math.Min(dataLen, yStart + LEVEL0_SIZE + 1);

                for (int xsub = 0; xsub < subSetWidth; ++xsub)
                {
                    //
                    // Skip the block if all its points are higher or lower than
                    // the given value.
                    //
                    if ((gridMin[subIndex + xsub] <= level) &&
                        (gridMax[subIndex + xsub] >= level))
                    {
                        // The ranges overlap by one row and one column, but TraceBlock starts its
                        // cells at xStart + 1 and yStart + 1, so each cell is traced by exactly
                        // one block. For example, block 0 spans columns 0 to 16 and traces the
                        // cells ending at columns 1 to 16, while block 1 starts with the cell from
                        // 16 to 17.
                        int xStart = xsub * LEVEL0_SIZE;
                        int xEnd = System.Math.Min(dataRowLen, xStart + LEVEL0_SIZE + 1);
                        TraceBlock(xStart, yStart, xEnd, yEnd, level, edgeMode);
                    }
                }
            }
        }

        /// <summary>
        /// Traces the contour segments of all cells within the given range of
        /// data points.
        /// </summary>
        private void TraceBlock(int xStart, int yStart, int xEnd, int yEnd, double level, int edgeMode)
        {
            // A cell is named by its lower right corner (x, y), and its corners sit at x - 1 and
            // x, y - 1 and y. Every AddEdge call therefore passes grid coordinates between those
            // bounds.
            int prevRow = yStart * dataRowLen;
            for (int y = yStart + 1; y < yEnd; y++)
            {
                int row = y * dataRowLen;
                // The left corners of the first cell are loaded before the loop. After that, each
                // step reads only the right column and moves it to the left at the end of the
                // step.
                double upperLeft = data[prevRow + xStart];
                double lowerLeft = data[row + xStart];

                for (int x = xStart + 1; x < xEnd; x++)
                {
                    double upperRight = data[prevRow + x];
                    double lowerRight = data[row + x];

                    // A cell with any missing corner adds nothing. Its borders can still be drawn
                    // by a neighbour, through the checks for missing data after each cell and
                    // through IsEdgeVisible.
                    if (upperLeft != NOVALUE && lowerLeft != NOVALUE && upperRight != NOVALUE && lowerRight != NOVALUE)
                    {
                        // The number of corners exactly on the level, together with the number
                        // above it, picks which of the cases below applies.
                        int equalCount = 0;
                        if (upperRight == level)
                            equalCount++;
                        if (lowerRight == level)
                            equalCount++;
                        if (upperLeft == level)
                            equalCount++;
                        if (lowerLeft == level)
                            equalCount++;

                        int aboveCount = 0;
                        if (upperRight > level)
                            aboveCount++;
                        if (lowerRight > level)
                            aboveCount++;
                        if (upperLeft > level)
                            aboveCount++;
                        if (lowerLeft > level)
                            aboveCount++;

                        if (equalCount == 0)
                        {
                            // When all four corners are above the level, or all four are below it,
                            // the contour does not enter the cell.
                            if (aboveCount != 0 && aboveCount != 4)
                            {
                                // Each endpoint lies on a cell edge. A coordinate written as x -
                                // Fraction(right, level, left) is measured from the right corner
                                // towards the left one. For example, lowerRight 2, lowerLeft 8 and
                                // level 5 give x - 0.5.
                                if (ChartMath.yq(upperLeft, level, upperRight))
                                {
                                    if (ChartMath.yq(upperRight, level, lowerRight))
                                    {
                                        if (ChartMath.yq(lowerRight, level, lowerLeft))
                                        {
                                            // This case adds two separate segments for the same
                                            // cell, each joining a pair of adjacent edges.
                                            double center = (upperLeft + upperRight + lowerLeft + lowerRight) / 4;
                                            if ((center > level) == (upperLeft > level))
                                            {
                                                AddEdge(x, y - Fraction(lowerRight, level, upperRight), x - Fraction(upperRight, level, upperLeft), y - 1);
                                                AddEdge(x - 1, y - Fraction(lowerLeft, level, upperLeft), x - Fraction(lowerRight, level, lowerLeft), y);
                                            }
                                            else
                                            {
                                                AddEdge(x - 1, y - Fraction(lowerLeft, level, upperLeft), x - Fraction(upperRight, level, upperLeft), y - 1);
                                                AddEdge(x, y - Fraction(lowerRight, level, upperRight), x - Fraction(lowerRight, level, lowerLeft), y);
                                            }
                                        }
                                        else
                                        {
                                            AddEdge(x, y - Fraction(lowerRight, level, upperRight), x - Fraction(upperRight, level, upperLeft), y - 1);
                                        }
                                    }
                                    else if (ChartMath.yq(lowerRight, level, lowerLeft))
                                    {
                                        AddEdge(x - Fraction(lowerRight, level, lowerLeft), y, x - Fraction(upperRight, level, upperLeft), y - 1);
                                    }
                                    else
                                    {
                                        AddEdge(x - 1, y - Fraction(lowerLeft, level, upperLeft), x - Fraction(upperRight, level, upperLeft), y - 1);
                                    }
                                }
                                else if (ChartMath.yq(upperRight, level, lowerRight))
                                {
                                    if (ChartMath.yq(lowerRight, level, lowerLeft))
                                    {
                                        AddEdge(x, y - Fraction(lowerRight, level, upperRight), x - Fraction(lowerRight, level, lowerLeft), y);
                                    }
                                    else
                                    {
                                        AddEdge(x - 1, y - Fraction(lowerLeft, level, upperLeft), x, y - Fraction(lowerRight, level, upperRight));
                                    }
                                }
                                else if (ChartMath.yq(lowerRight, level, lowerLeft))
                                {
                                    AddEdge(x - 1, y - Fraction(lowerLeft, level, upperLeft), x - Fraction(lowerRight, level, lowerLeft), y);
                                }
                            }
                        }
                        else if (equalCount == 1)
                        {
                            // With one corner on the level, aboveCount 0 or 3 means the other
                            // three corners all lie on the same side. The contour then only
                            // touches that corner, and nothing is added.
                            if (aboveCount != 0 && aboveCount != 3)
                            {
                                int upperLeftSign = ChartMath.d(upperLeft - level);
                                int lowerLeftSign = ChartMath.d(lowerLeft - level);
                                int upperRightSign = ChartMath.d(upperRight - level);
                                int lowerRightSign = ChartMath.d(lowerRight - level);

                                // A Fraction measured from a corner that lies on the level is 0,
                                // so the chosen segment runs through that corner. Comparing the
                                // Sign values of the two top corners, the two bottom corners and
                                // the two sides picks the pair of edges the segment joins.
                                if (upperLeftSign == upperRightSign || lowerLeftSign == lowerRightSign)
                                {
                                    AddEdge(x - 1, y - Fraction(lowerLeft, level, upperLeft), x, y - Fraction(lowerRight, level, upperRight));
                                }
                                else if (upperLeftSign == lowerLeftSign || upperRightSign == lowerRightSign)
                                {
                                    AddEdge(x - Fraction(lowerRight, level, lowerLeft), y, x - Fraction(upperRight, level, upperLeft), y - 1);
                                }
                                else if (upperLeft == level)
                                {
                                    AddEdge(x, y - Fraction(lowerRight, level, upperRight), x - Fraction(lowerRight, level, lowerLeft), y);
                                }
                                else if (upperRight == level)
                                {
                                    AddEdge(x - 1, y - Fraction(lowerLeft, level, upperLeft), x - Fraction(lowerRight, level, lowerLeft), y);
                                }
                                else if (lowerLeft == level)
                                {
                                    AddEdge(x, y - Fraction(lowerRight, level, upperRight), x - Fraction(upperRight, level, upperLeft), y - 1);
                                }
                                else
                                {
                                    AddEdge(x - 1, y - Fraction(lowerLeft, level, upperLeft), x - Fraction(upperRight, level, upperLeft), y - 1);
                                }
                            }
                        }
                        else if (equalCount == 2)
                        {
                            // Only the top edge and the left edge of a cell are added here. The
                            // bottom and right edges belong to the next cell, or are closed by the
                            // missing-data check further down.
                            if (upperLeft == level)
                            {
                                // With edgeMode -1 and both other corners below the level, or
                                // edgeMode 1 and both above, the border edge is drawn only if the
                                // neighbouring cell passes IsEdgeVisible. Any other edgeMode
                                // value, such as 0, always draws it.
                                bool drawAlways = (edgeMode != -1 || aboveCount != 0) && (edgeMode != 1 || aboveCount != 2);
                                if (upperRight == level)
                                {
                                    if (drawAlways || NeedsTopEdge(level, prevRow, x, edgeMode))
                                        AddEdge(x - 1, y - 1, x, y - 1);
                                }
                                else if (lowerLeft == level)
                                {
                                    if (drawAlways || NeedsLeftEdge(level, prevRow, x, edgeMode))
                                        AddEdge(x - 1, y - 1, x - 1, y);
                                }
                            }

                            // One of the two corners off the level is above it and the other is
                            // below, so the contour crosses the cell between them.
                            if (aboveCount == 1)
                            {
                                if (upperLeft == level)
                                {
                                    if (upperRight == level)
                                        AddEdge(x - Fraction(lowerRight, level, lowerLeft), y, x - 0.5, y - 1);
                                    else if (lowerLeft == level)
                                        AddEdge(x - 1, y - 0.5, x, y - Fraction(lowerRight, level, upperRight));
                                    else
                                        AddEdge(x - 1, y - 1, x, y);
                                }
                                else if (upperRight == level)
                                {
                                    if (lowerRight == level)
                                        AddEdge(x - 1, y - Fraction(lowerLeft, level, upperLeft), x, y - 0.5);
                                    else
                                        AddEdge(x - 1, y, x, y - 1);
                                }
                                else
                                {
                                    AddEdge(x - 0.5, y, x - Fraction(upperRight, level, upperLeft), y - 1);
                                }
                            }
                        }
                        else if (equalCount == 3)
                        {
                            // Same rule as the two-corner case, except that with edgeMode 1 the
                            // edge is drawn at once only when the remaining corner is not above
                            // the level.
                            bool drawAlways = (edgeMode != -1 || aboveCount != 0) && (edgeMode != 1 || aboveCount == 0);
                            // With three corners on the level, two equal neighbouring corners must
                            // both lie on it, so the border between them is a level edge.
                            if (upperLeft == upperRight)
                            {
                                if (drawAlways || NeedsTopEdge(level, prevRow, x, edgeMode))
                                    AddEdge(x - 1, y - 1, x, y - 1);
                            }
                            if (lowerLeft == upperLeft && (drawAlways || NeedsLeftEdge(level, prevRow, x, edgeMode)))
                                AddEdge(x - 1, y - 1, x - 1, y);
                        }
                        else
                        {
                            // All four corners lie on the level, so the cell is flat. Its top and
                            // left borders are drawn only where the neighbouring cell asks for
                            // them.
                            if (NeedsTopEdge(level, prevRow, x, edgeMode))
                                AddEdge(x - 1, y - 1, x, y - 1);
                            if (NeedsLeftEdge(level, prevRow, x, edgeMode))
                                AddEdge(x - 1, y - 1, x - 1, y);
                        }

                        //
                        // Close the bottom and right edges of a cell lying on the
                        // level if the neighbouring cell has no data.
                        //
                        if (equalCount >= 2)
                        {
                            // On the last row nextRow runs past the data, and on the last column x
                            // + 1 runs past the row. Both cases count as missing data, so the flat
                            // area is closed at the grid border.
                            int nextRow = row + dataRowLen;
                            if (nextRow >= data.Length || data[nextRow + x - 1] == NOVALUE || data[nextRow + x] == NOVALUE)
                                AddEdge(x - 1, y, x, y);
                            if (x >= dataRowLen - 1 || data[prevRow + x + 1] == NOVALUE || data[row + x + 1] == NOVALUE)
                                AddEdge(x, y - 1, x, y);
                        }
                    }

                    // The right corners of this cell become the left corners of the next one, so
                    // each value is read once per row pair.
                    upperLeft = upperRight;
                    lowerLeft = lowerRight;
                }

                prevRow = row;
            }
        }

        /// <summary>
        /// Position of the level between two values, as a fraction of the distance
        /// from the first value to the second.
        /// </summary>
        private double Fraction(double from, double level, double to)
        {
            // Gives the share of the way from the first value to the second at which the level
            // lies. For example, from 2 to 8 at level 5 gives (5 - 2) / (8 - 2) = 0.5, and a first
            // value equal to the level gives 0.
            return (level - from) / (to - from);
        }

        /// <summary>
        /// Checks the row above the top edge of the cell to decide whether the edge
        /// must be drawn.
        /// </summary>
        private bool NeedsTopEdge(double level, int prevRow, int x, int edgeMode)
        {
            // index points at the upper right value of the cell above. On the top grid row it is
            // zero or negative, so the edge is always drawn there.
            int index = prevRow - dataRowLen + x;
            if (index <= 0)
                return true;
            return IsEdgeVisible(level, data[index - 1], data[index], edgeMode);
        }

        /// <summary>
        /// Checks the column left of the left edge of the cell to decide whether the
        /// edge must be drawn.
        /// </summary>
        private bool NeedsLeftEdge(double level, int prevRow, int x, int edgeMode)
        {
            // Only x of 1 or less, which is the leftmost column of cells, has no cell to its left,
            // so the edge is always drawn there.
            if (x <= 1)
                return true;
            // The two values compared are the left corners of the cell to the left, which are the
            // upper and lower points one column left of this cell's left edge.
            int index = prevRow + x - 2;
            return IsEdgeVisible(level, data[index], data[index + dataRowLen], edgeMode);
        }

        private bool IsEdgeVisible(double level, double value1, double value2, int edgeMode)
        {
            // With edgeMode 0, the border is drawn unless the neighbour also lies flat on the
            // level. With a positive edgeMode, the neighbour must be missing, or lie below the
            // level with at least one corner strictly below. A negative edgeMode applies the same
            // test above the level.
            if (edgeMode == 0)
                return value1 != level || value2 != level;

            if (edgeMode > 0)
            {
                if (value1 == NOVALUE || value2 == NOVALUE || (value1 < level && value2 <= level))
                    return true;
                return value1 <= level && value2 < level;
            }

            if (value1 == NOVALUE || value2 == NOVALUE || (value1 > level && value2 >= level))
                return true;
            return value1 >= level && value2 > level;
        }

        /// <summary>
        /// Signed squared cosine of the angle at point B formed by the points A, B
        /// and C. Returns -1 if one of the vectors has zero length.
        /// </summary>
        private double AngleCosine(double ax, double ay, double bx, double by, double cx, double cy)
        {
            // The two vectors run from B to A and from B to C. Multiplying the dot product by its
            // own absolute value keeps its sign, so the result is negative whenever the angle at B
            // is obtuse.
            double bax = ax - bx;
            double bay = ay - by;
            double bcx = cx - bx;
            double bcy = cy - by;
            double dot = bax * bcx + bay * bcy;
            double normalize = ChartMath.e(bax, bay) * ChartMath.e(bcx, bcy);
            if (0 != normalize)
                return System.Math.Abs(dot) * dot / normalize;
            return -1;
        }

        /// <summary>
        /// Draws the traced contour lines and places the labels along them. The
        /// lines are left out under the labels.
        /// </summary>
        internal void DrawContourLabels(DrawArea d, int x, int y, int w, int h, bool swapXY, int lineColor, int lineStyle,
            double simplifyTolerance, TextBox label, double labelGap, int minSegmentLength)
        {
            // The label box is the plot rectangle from (x, y) to (xEnd, yEnd). Labels must fit
            // inside it, and traced points are shifted by its top left corner.
            int xEnd = x + w;
            int yEnd = y + h;
            int labelWidth = label.getWidth();
            int labelHeight = label.getHeight();
            // A negative minSegmentLength means three label widths. For example, a label 40 wide
            // needs pieces at least 120 long.
            if (minSegmentLength < 0)
                minSegmentLength = labelWidth * 3;
            // step is the largest distance the path may stray from a label's straight chord. For
            // example, a font height of 12 gives 3, and it is never below 1.
            double step = System.Math.Max(1.0, label.getFontHeight() / 4.0);

            for (int chainIndex = 0; chainIndex < chains.Count; chainIndex++)
            {
                PointChain chain = chains[chainIndex];
                // Chains with fewer than two points have no length and are skipped, so they get
                // neither line nor label.
                if (chain.PointCount() >= 2)
                {
                    double[] inX = new double[chain.PointCount()];
                    double[] inY = new double[inX.Length];

                    //
                    // Decode the points, stored in 1/16 pixel units.
                    //
                    for (int l = chain.PointCount() - 1; l >= 0; l--)
                    {
                        long pos = chain.points[l + chain.headIndex];
                        // Each point packs x into its high 32 bits and y into its low 32 bits,
                        // both in sixteenths of a pixel. For example, a high word of 160 becomes x
                        // + 10.
                        inX[l] = x + ((int)((pos >> 32) & 0xffffffffL)) / 16.0;
                        inY[l] = y + ((int)(pos & 0xffffffffL)) / 16.0;
                    }

                    // Optionally, we may flip x and y
                    if (swapXY)
                    {
                        // The arrays themselves are swapped, so the rest of the method works in
                        // the swapped frame without further checks.
                        double[] tmp = inX;
                        inX = inY;
                        inY = tmp;
                    }

                    int last = inY.Length;
                    // After simplifying, only the first last entries of inX and inY are used, and
                    // every later index is bounded by last.
                    if (simplifyTolerance > 0)
                        last = ChartHelpers.SimplifyPath(inX, inY, 0, inX.Length - 1, simplifyTolerance);

                    int first = labelBoxes.Count;
                    // A path counts as closed only when it has at least four points and its first
                    // and last points match exactly.
                    bool alreadyClosed = (last >= 4) && (inX[0] == inX[last - 1]) && (inY[0] == inY[last - 1]);
                    // A closed path may be rotated only if its joining point is not a sharp
                    // corner, judged with the same -0.067 threshold used when splitting.
                    bool canRotate = alreadyClosed && (AngleCosine(inX[last - 2], inY[last - 2], inX[0],
                        inY[0], inX[1], inY[1]) <= -0.067);

                    //
                    // Split the path at sharp corners. A closed path is first
                    // rotated to start at its first sharp corner.
                    //
                    System.Collections.Generic.List<int> polylines = new System.Collections.Generic.List<int>();
                    polylines.Add(0);

                    // Each interior point whose AngleCosine is above -0.067 is a sharp corner.
                    // polylines collects the indices where pieces begin and end. A label width of
                    // zero skips both the splitting and the labelling.
                    for (int i = 1; (i < last - 1) && (labelWidth > 0); ++i)
                    {
                        if (AngleCosine(inX[i - 1], inY[i - 1], inX[i], inY[i], inX[i + 1], inY[i + 1]) > -0.067)
                        {
                            if (canRotate)
                            {
                                // The rotated path starts at corner i and leaves out the old first
                                // point, which duplicates the last one. For example, with last 6
                                // and i 2, the order becomes points 2, 3, 4, 5, 1, 2, so it stays
                                // closed with the same count.
                                double[] newX = new double[last];
                                double[] newY = new double[last];
                                int n = 0;

                                for (int j = i; j < last; ++j)
                                {
                                    newX[n] = inX[j];
                                    newY[n++] = inY[j];
                                }

                                for (int j = 1; j <= i; ++j)
                                {
                                    newX[n] = inX[j];
                                    newY[n++] = inY[j];
                                }

                                inX = newX;
                                inY = newY;
                                // Setting i to 0 makes the scan start again from point 1 of the
                                // rotated path. canRotate is cleared so a closed path rotates at
                                // most once.
                                i = 0;
                                canRotate = false;
                            }
                            else
                            {
                                polylines.Add(i);
                            }
                        }
                    }

                    // The final entry closes the last piece at the last point. Each consecutive
                    // pair in polylines then bounds one piece.
                    polylines.Add(last - 1);

                    // One CurvePath serves every piece. SetRange narrows its start and end to the
                    // current piece, and the parameters stay indices into the whole path.
                    CurvePath path = new CurvePath(inX, inY, last);

                    // For each polyline
                    for (int curSeg = 0; (curSeg < polylines.Count - 1) && (labelWidth > 0); ++curSeg)
                    {
                        path.SetRange(polylines[curSeg], polylines[curSeg + 1]);
                        int segmentFirst = labelBoxes.Count;
                        double length = path.ArcLengthBetween(path.GetStartIndex(), path.GetEndIndex());

                        // A piece shorter than the label, or shorter than minSegmentLength, gets
                        // no label and is drawn whole.
                        if (!(length < labelWidth) && !(length < minSegmentLength))
                        {
                            double gap = labelGap;
                            // By default the first label starts half a label width in, or half of
                            // the gap beyond one label width if that is larger.
                            double offset = System.Math.Max(labelWidth / 2.0, (gap - labelWidth) / 2.0);
                            double labelPos;

                            if (canRotate)
                            {
                                // On a closed loop that could not be rotated, the gap is stretched
                                // so that whole labels and gaps fill the loop evenly. For example,
                                // length 300, labelGap 50 and width 40 give s = 3, a gap of 60 and
                                // an offset of 30.
                                int s = (int)System.Math.Floor(length / (gap + labelWidth));
                                if (s > 0)
                                {
                                    gap = length / s - labelWidth;
                                    offset = gap / 2.0;
                                }
                            }
                            else
                            {
                                int s = ChartMath.f(length / (gap + labelWidth));
                                if (s > 0)
                                {
                                    // For example, length 300, labelGap 50, width 40 and an s of 3
                                    // give an offset of (300 - 100 - 120) / 2 = 40 from the piece
                                    // start.
                                    offset = (length - gap * (s - 1) - labelWidth * s) / 2.0;
                                }
                            }

                            labelPos = path.ParameterAtDistance(path.GetStartIndex(), offset);

                            while (labelPos >= 0.0)
                            {
                                // Labels are placed one after another, each searched from a point
                                // gap beyond the end of the last one. The loop stops when
                                // ParameterAtDistance runs off the piece and returns a negative
                                // value, or when no spot fits.
                                LabelBox box = FindLabelPosition(path, labelPos, path.GetEndIndex(),
                                    labelWidth, labelHeight, step, x, y, xEnd, yEnd);
                                if (box == null)
                                    break;

                                labelBoxes.Add(box);
                                labelPos = path.ParameterAtDistance(box.EndParam, gap);
                            }

                            //
                            // If no label fits, try the center of the segment, and
                            // then the part before it.
                            //
                            if (labelBoxes.Count == segmentFirst)
                            {
                                // This fallback runs only when the regular spacing placed nothing
                                // on this piece. It first tries a label centred on the piece, then
                                // searches from near the start up to that centre.
                                double center = path.ParameterAtDistance(path.GetStartIndex(), (length - labelWidth) / 2.0);
                                LabelBox box = FindLabelPosition(path, center, path.GetEndIndex(),
                                    labelWidth, labelHeight, step, x, y, xEnd, yEnd);

                                if (box == null)
                                {
                                    // Unless the path is a rotatable closed loop, the early search
                                    // begins a distance of getFontHeight() * 96 / 72 into the
                                    // piece rather than at its very start.
                                    box = FindLabelPosition(path, canRotate ? path.GetStartIndex() : path.ParameterAtDistance(path.GetStartIndex(),
                                        label.getFontHeight() * 96.0 / 72.0), center,
                                        labelWidth, labelHeight, step, x, y, xEnd, yEnd);
                                }

                                if (box != null)
                                    labelBoxes.Add(box);
                            }

                            //
                            // On a closed path, the last label must not come too
                            // close to the first one.
                            //
                            if (canRotate && labelBoxes.Count > segmentFirst + 1)
                            {
                                // head is the length of path before the first label of this chain,
                                // and tail the length after the last label. If they add up to less
                                // than labelGap, the last label is dropped so the spacing holds
                                // across the join.
                                double head = path.ArcLengthBetween(0, labelBoxes[first].StartParam);
                                double tail = path.ArcLengthBetween(labelBoxes[labelBoxes.Count - 1].EndParam, path.GetEndIndex());
                                if (head + tail < labelGap)
                                    labelBoxes.RemoveAt(labelBoxes.Count - 1);
                            }
                        }
                    }

                    //
                    // End marker so that the line is drawn to the end of the path.
                    //
                    labelBoxes.Add(new LabelBox(last - 1, last - 1, 0, 0, 0, 0, 0));
                    // This zero-size box starts and ends at the final point, so the drawing loop
                    // below also draws the part after the last real label. The range is widened
                    // back to the whole path before drawing.
                    path.SetRange(0, last - 1);

                    if (alreadyClosed)
                        d.DrawRawLine(inX[last - 2], inY[last - 2], inX[0], inY[0], lineStyle);
                    else
                        d.FinishDrawing();

                    //
                    // Draw the line between the labels.
                    //
                    double proc = 0.0;

                    // proc holds the parameter where the previous label ended, starting at 0. Each
                    // pass draws from proc to the start of the next box, leaving a gap under every
                    // label.
                    for (int boxIndex = first; boxIndex < labelBoxes.Count; boxIndex++)
                    {
                        LabelBox box = labelBoxes[boxIndex];
                        double gapStart = box.StartParam;
                        int ceil2 = (int)System.Math.Ceiling(proc);
                        int floor2 = (int)System.Math.Floor(gapStart);

                        // If proc and gapStart lie in the same segment, a single straight piece is
                        // drawn. Otherwise the line runs to the next point, then along whole
                        // segments, then to gapStart. For example, proc 1.4 and gapStart 3.5 draw
                        // 1.4 to point 2, point 2 to point 3, and point 3 to 3.5.
                        if (ceil2 > floor2)
                        {
                            d.DrawLineColored(path.XAt(proc), path.YAt(proc), path.XAt(gapStart), path.YAt(gapStart), lineColor, lineStyle);
                        }
                        else
                        {
                            if (ceil2 != proc)
                                d.DrawLineColored(path.XAt(proc), path.YAt(proc), inX[ceil2], inY[ceil2], lineColor, lineStyle);

                            for (int l = ceil2; l < floor2; ++l)
                                d.DrawLineColored(inX[l], inY[l], inX[l + 1], inY[l + 1], lineColor, lineStyle);

                            if (floor2 != gapStart)
                                d.DrawLineColored(inX[floor2], inY[floor2], path.XAt(gapStart), path.YAt(gapStart), lineColor, lineStyle);
                        }

                        proc = box.EndParam;
                    }

                    // The end marker is removed so that it never takes part in overlap tests or
                    // painting.
                    labelBoxes.RemoveAt(labelBoxes.Count - 1);

                    //
                    // Render the label once and paste it at each label position.
                    //
                    int border = 5;
                    // The label is drawn once into an image with a 5 pixel border on every side,
                    // and that image is pasted at each label position of this chain.
                    DrawArea labelImage = d.CreateDynamicLayer(label.getWidth() + border * 2,
                        label.getHeight() + border * 2);

                    label.setOrigin(border, border, Chart.TopLeft);
                    label.paint(labelImage);

                    // Only the boxes added for this chain are painted, starting at first. Boxes
                    // from earlier chains were painted when those chains were drawn.
                    for (int boxIndex = first; boxIndex < labelBoxes.Count; boxIndex++)
                        labelBoxes[boxIndex].Paint(d, labelImage);
                }
            }
        }

        /// <summary>
        /// Moves along the path from the given position and returns the first label
        /// box that lies inside the plot area and does not overlap other labels, or
        /// null if there is none.
        /// </summary>
        private LabelBox FindLabelPosition(CurvePath path, double start, double end, int width, int height, double step,
            int left, int top, int right, int bottom)
        {
            // Searches positions from start up to end. The search fails when start becomes
            // negative, which is how ParameterAtDistance reports running off the piece.
            while (start >= 0 && start < end)
            {
                // next is where the path first leaves a circle of radius width + 1 around start.
                // The chord from start to next is where the label would sit.
                double next = path.FindCircleIntersection(start, width + 1);
                if (next < 0)
                    break;

                // If the path between start and next bends further than step from the chord, the
                // search moves on to the next whole point.
                if (!path.IsVisibleFrom(start, next, step))
                {
                    start = (int)start + 1;
                    continue;
                }

                double x0 = path.XAt(start);
                double y0 = path.YAt(start);
                double x1 = path.XAt(next);
                double y1 = path.YAt(next);
                double dx = x1 - x0;
                // A chord that is exactly vertical on the left or right border, or exactly
                // horizontal on the top or bottom border, is skipped by moving on to the next
                // point.
                double dy = y1 - y0;

                // Skip lines running along the border of the plot area.
                if ((dx == 0 && (x0 <= left || x0 >= right)) || (dy == 0 && (y0 <= top || y0 >= bottom)))
                {
                    start = (int)start + 1;
                    continue;
                }

                // An angle strictly between 90 and 270 is turned by 180, modulo 360. For example,
                // 135 becomes 315, so every label angle ends up in the remaining range.
                double slopeAngle = ChartMath.g(dy, dx);
                if (slopeAngle > 90 && slopeAngle < 270)
                    slopeAngle = (slopeAngle + 180) % 360;

                // The box is centred on the middle of the chord and keeps the chord's path range
                // as its start and end parameters.
                LabelBox region = new LabelBox(start, next, x0 + dx / 2.0, y0 + dy / 2.0, width, height, slopeAngle);
                bool filled = !region.FitsWithin(left, top, right, bottom);

                for (int i = 0; (i < labelBoxes.Count) && !filled; ++i)
                    filled = labelBoxes[i].Overlaps(region);

                if (!filled)
                    return region;

                // After a collision, the search moves at least one unit along the path, or a whole
                // label width when that is larger.
                start = path.ParameterAtDistance(start, System.Math.Max(1, width));
            }

            return null;
        }

        /// <summary>
        /// A polyline addressed by a parameter, where the integer part is the index
        /// of a point and the fraction the position towards the next point.
        /// </summary>
        private class CurvePath
        {
            /// <summary>
            /// The arrays are the caller's own, not copies. They must hold at least as many points
            /// as the count given to the constructor.
            /// </summary>
            private double[] x;
            private double[] y;

            // Length of the path from the first point to each point.
            private double[] cumulativeLength;

            private int startIndex;
            private int endIndex;

            internal CurvePath(double[] xArr, double[] yArr, int dataLen)
            {
                x = xArr;
                y = yArr;
                SetRange(0, dataLen - 1);
                // cumulativeLength[i] is the path length up to point i, so the length of segment i
                // is the difference of two neighbouring entries.
                cumulativeLength = new double[dataLen];
                cumulativeLength[0] = 0;
                for (int i = 1; i < dataLen; i++)
                    cumulativeLength[i] = cumulativeLength[i - 1] + ChartMath.f(xArr[i] - xArr[i - 1], yArr[i] - yArr[i - 1]);
            }

            internal void SetRange(int start, int end)
            {
                startIndex = start;
                endIndex = end;
            }

            internal int GetStartIndex()
            {
                return startIndex;
            }

            internal int GetEndIndex()
            {
                return endIndex;
            }

            /// <summary>
            /// The position reached by going the given distance along the path from
            /// the given position. Returns a negative value if the distance cannot be
            /// reached.
            /// </summary>
            internal double ParameterAtDistance(double pos, double distance)
            {
                // A zero distance returns pos even when it lies outside the current range.
                if (distance == 0)
                    return pos;

                int index = (int)pos;
                // A position before the range start, or on or after the range end, returns -1.
                if (index >= GetEndIndex() || index < GetStartIndex())
                    return -1;

                // Move backwards for a negative distance
                if (distance < 0)
                {
                    // Going backwards starts by adding the part of the current segment already
                    // covered. Whole segments are then added until the distance is used up or the
                    // range start is reached.
                    distance += SegmentLength(index) * (pos - index);
                    while (distance < 0 && index > GetStartIndex())
                        distance += SegmentLength(--index);

                    if (distance < 0)
                        return -1;

                    pos = index;
                }

                double segLength = SegmentLength(index);
                double remaining = segLength * (index + 1 - pos);
                // For example, with segments 10 long, pos 0.5 and distance 12: 5 remains in
                // segment 0, leaving 7, and segment 1 gives 1 + 7 / 10 = 1.7.
                if (remaining >= distance)
                    return index + 1 - (remaining - distance) / segLength;

                distance -= remaining;
                while (distance > 0 && ++index < GetEndIndex())
                {
                    segLength = SegmentLength(index);
                    if (segLength >= distance)
                        return index + distance / segLength;
                    distance -= segLength;
                }

                // Running past the end returns the unused distance as a negative number, which
                // callers read as failure.
                return -distance;
            }

            /// <summary>
            /// The first position after the given one at which the path leaves the
            /// circle of the given radius around it, or -1 if it does not.
            /// </summary>
            internal double FindCircleIntersection(double pos, double radius)
            {
                // The test walks the points after pos up to the range end, checking each against
                // radiusSq from the centre at pos.
                double cx = XAt(pos);
                double cy = YAt(pos);
                double radiusSq = radius * radius;

                for (int i = (int)pos + 1; i <= GetEndIndex(); i++)
                {
                    if (ChartMath.e(cx - x[i], cy - y[i]) >= radiusSq)
                    {
                        // When the very next point is already outside, the exit is estimated as
                        // radius over the segment length in parameter units, capped at that point.
                        // For example, pos 2.3, a segment 50 long and radius 21 give 2.72.
                        if (i == (int)pos + 1)
                            return System.Math.Min((double)i, pos + radius / SegmentLength(i - 1));

                        double ax = x[i - 1] - cx;
                        double ay = y[i - 1] - cy;
                        double bx = x[i] - cx;
                        double by = y[i] - cy;
                        // qa, qb and qc are the coefficients of the quadratic in t for the point
                        // x[i - 1] + t * (x[i] - x[i - 1]), and the same for y.
                        double qa = ChartMath.e(bx - ax, by - ay);
                        double qb = 2.0 * (ax * (bx - ax) + ay * (by - ay));
                        double qc = ChartMath.e(ax, ay) - radiusSq;
                        double disc = qb * qb - 4.0 * qa * qc;
                        disc = System.Math.Sqrt(System.Math.Max(0.0, disc));
                        double root1 = (-qb + disc) / (2.0 * qa);
                        double root2 = (-qb - disc) / (2.0 * qa);
                        // If one root is negative, the segment starts inside the circle, so the
                        // larger root is its exit. Otherwise the smaller root is taken. The root
                        // is added to i - 1 to give a path parameter.
                        return i - 1 + ((root1 < 0 || root2 < 0) ? System.Math.Max(root1, root2) : System.Math.Min(root1, root2));
                    }
                }

                return -1;
            }

            /// <summary>
            /// Checks that all points between the two positions stay close to the
            /// straight line joining them.
            /// </summary>
            internal bool IsVisibleFrom(double currentX, double nextX, double h)
            {
                double x0 = XAt(currentX);
                double y0 = YAt(currentX);
                double dx = XAt(nextX) - x0;
                double dy = YAt(nextX) - y0;
                double vecNorm = dx * dx + dy * dy;

                // h is squared and scaled by the squared chord length, so comparing the squared
                // cross product with it tests each point's distance from the chord against h
                // without any square root.
                h = h * h * vecNorm;

                int firstIndex = (int)currentX + 1;
                int lastIndex = (int)System.Math.Ceiling(nextX);
                for (int i = firstIndex; i < lastIndex; i++)
                {
                    double px = x[i] - x0;
                    double py = y[i] - y0;
                    double crossProd = System.Math.Abs(dx * py - dy * px);
                    if (crossProd * crossProd > h)
                        return false;

                    double dotProd = dx * (x[i] - x0) + dy * (y[i] - y0);
                    // Each point must also project strictly after the chord start and no further
                    // than its end. A point that doubles back or overshoots rejects the chord.
                    if (dotProd <= 0 || dotProd > vecNorm)
                        return false;
                }

                return true;
            }

            internal double XAt(double pos)
            {
                int index = (int)pos;
                // Moves linearly between point index and the next one. For example, 2.25 gives
                // x[2] plus a quarter of the way to x[3].
                return (x[index + 1] - x[index]) * (pos - index) + x[index];
            }

            internal double YAt(double pos)
            {
                int index = (int)pos;
                return (y[index + 1] - y[index]) * (pos - index) + y[index];
            }

            private double SegmentLength(int index)
            {
                return cumulativeLength[index + 1] - cumulativeLength[index];
            }

            /// <summary>
            /// Length of the path between two positions.
            /// </summary>
            internal double ArcLengthBetween(double from, double to)
            {
                // For example, with segments 10 long, from 0.5 to 2.25 adds 5 for the rest of
                // segment 0, 10 for segment 1 and 2.5 for part of segment 2, giving 17.5.
                int ceilFrom = (int)System.Math.Ceiling(from);
                int floorTo = (int)System.Math.Floor(to);

                // When both positions lie inside one segment, the length is simply that segment's
                // length times their difference.
                if (ceilFrom > floorTo)
                    return SegmentLength(floorTo) * (to - from);

                double sum = 0;
                if (ceilFrom != from)
                    sum += SegmentLength(ceilFrom - 1) * (ceilFrom - from);
                if (floorTo != ceilFrom)
                    sum += cumulativeLength[floorTo] - cumulativeLength[ceilFrom];
                if (floorTo != to)
                    sum += SegmentLength(floorTo) * (to - floorTo);

                return sum;
            }
        }

        /// <summary>
        /// A rotated rectangle occupied by a label, together with the part of the
        /// path it covers.
        /// </summary>
        private class LabelBox
        {
            /// <summary>
            /// StartParam and EndParam mark the part of the path the label covers.
            /// DrawContourLabels leaves that part undrawn.
            /// </summary>
            internal double StartParam;
            internal double EndParam;
            internal double CenterX;
            internal double CenterY;
            internal double Angle;

            // Corner coordinates as x, y pairs.
            private double[] corners;

            private double minX;
            private double maxX;
            private double minY;
            private double maxY;

            internal LabelBox(double startParam, double endParam, double centerX, double centerY, int width, int height, double angle)
            {
                StartParam = startParam;
                EndParam = endParam;
                CenterX = centerX;
                CenterY = centerY;
                Angle = angle;

                // Each corner is the centre plus or minus halfWidth along one rotated axis and
                // halfHeight along the other, using sinAngle and cosAngle of the negated angle.
                // The corners are stored in order around the rectangle.
                double sinAngle = ChartMath.i(-angle);
                double cosAngle = ChartMath.h(-angle);
                double halfWidth = width / 2.0;
                double halfHeight = height / 2.0;
                double wc = halfWidth * cosAngle;
                double hs = halfHeight * sinAngle;
                double ws = halfWidth * sinAngle;
                double hc = halfHeight * cosAngle;

                corners = new double[8];
                corners[0] = centerX + wc + hs;
                corners[1] = centerY - ws + hc;
                corners[2] = centerX - wc + hs;
                corners[3] = centerY + ws + hc;
                corners[4] = centerX - wc - hs;
                corners[5] = centerY + ws - hc;
                corners[6] = centerX + wc - hs;
                corners[7] = centerY - ws - hc;

                // The axis-aligned bounds of the corners allow FitsWithin and a quick reject in
                // Overlaps without the full polygon test.
                minX = maxX = corners[0];
                minY = maxY = corners[1];
                for (int i = 2; i < corners.Length; i += 2)
                {
                    minX = System.Math.Min(minX, corners[i]);
                    maxX = System.Math.Max(maxX, corners[i]);
                    minY = System.Math.Min(minY, corners[i + 1]);
                    maxY = System.Math.Max(maxY, corners[i + 1]);
                }
            }

            // Check if it is in range of the specified coordinates.
            internal bool FitsWithin(int left, int top, int right, int bottom)
            {
                // The bounds may touch the plot edges. Any corner beyond them rejects the box.
                return !(minX < left) && !(minY < top) && !(maxX > right) && !(maxY > bottom);
            }

            // Check if it overlaps with another label box
            internal bool Overlaps(LabelBox other)
            {
                // Boxes whose bounds do not meet are rejected at once. Only boxes whose bounds
                // meet go on to the separating axis test.
                if (minX > other.maxX || maxX < other.minX || minY > other.maxY || maxY < other.minY)
                    return false;
                return ProjectionsOverlap(corners, other.corners, true);
            }

            /// <summary>
            /// Separating axis test of two convex polygons. For rectangles, only two
            /// edges of each need to be tested.
            /// </summary>
            private bool ProjectionsOverlap(double[] polygon1, double[] polygon2, bool isRectangle)
            {
                foreach (double[] polygon in new double[][] { polygon1, polygon2 })
                {
                    // For a rectangle, edgeLimit is half the array, so i takes the values 0 and 2.
                    // That tests two edges per polygon, because the other two edges are parallel
                    // to these.
                    int edgeLimit = polygon.Length / (isRectangle ? 2 : 1);
                    for (int i = 0; i < edgeLimit; i += 2)
                    {
                        int next = (i + 2) % polygon.Length;
                        double px = polygon[i];
                        double py = polygon[i + 1];
                        double qx = polygon[next];
                        // The axis is the edge vector turned by a right angle, which is the edge
                        // normal.
                        double axisX = polygon[next + 1] - py;
                        double axisY = px - qx;

                        double min1 = 1.7e308;
                        double max1 = -1.7e308;
                        for (int j = 0; j < polygon1.Length; j += 2)
                        {
                            double projection = axisX * polygon1[j] + axisY * polygon1[j + 1];
                            if (projection < min1)
                                min1 = projection;
                            if (projection > max1)
                                max1 = projection;
                        }

                        double min2 = 1.7e308;
                        double max2 = -1.7e308;
                        for (int j = 0; j < polygon2.Length; j += 2)
                        {
                            double projection = axisX * polygon2[j] + axisY * polygon2[j + 1];
                            if (projection < min2)
                                min2 = projection;
                            if (projection > max2)
                                max2 = projection;
                        }

                        // If the two projection ranges do not meet on any axis, the boxes are
                        // apart. They overlap only when every tested axis shows overlap.
                        if (max1 < min2 || max2 < min1)
                            return false;
                    }
                }

                return true;
            }

            // Draws the label image rotated at the label position
            internal void Paint(DrawArea d, DrawArea labelImage)
            {
                double angle = ChartMath.c(-Angle, 360.0);
                double sinAngle = ChartMath.i(angle);
                double cosAngle = ChartMath.h(angle);
                // Uses the label image size, border included. Subtracting one gives the distance
                // from the first pixel to the last.
                double halfWidth = (labelImage.getWidth() - 1) / 2.0;
                double halfHeight = (labelImage.getHeight() - 1) / 2.0;

                // Paint changes CenterX and CenterY in place, moving them from the box centre by
                // the rotated half size, so each box must be painted only once.
                CenterX -= halfWidth * cosAngle + halfHeight * sinAngle;
                CenterY -= -halfWidth * sinAngle + halfHeight * cosAngle;

                // Each quarter of the angle range gets its own shift of about one pixel in x or y,
                // set by sinAngle or cosAngle.
                if (angle <= 90)
                {
                    CenterY += sinAngle;
                }
                else if (angle <= 180)
                {
                    CenterX -= cosAngle;
                    CenterY++;
                }
                else if (angle <= 270)
                {
                    CenterX++;
                    CenterY -= cosAngle;
                }
                else
                {
                    CenterX -= sinAngle;
                }

                d.MergeCanvas(labelImage, CenterX, CenterY, angle);
            }
        }
    }
}
