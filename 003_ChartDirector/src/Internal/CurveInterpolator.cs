/*
 * Resamples values given on an irregular grid of integer x and y coordinates onto a regular output
 * grid. It uses straight segments or piecewise cubics. The grid is first reordered in place so
 * that x rises and y falls. Each data row is then resampled along x, one value per output column,
 * and successive rows are interpolated along y into the output columns. Output cell (r, c) stands
 * for the point (c * step, r * step), and cells outside the data's range are left untouched.
 */
using System;

namespace ChartDirector.Internal
{
    class CurveInterpolator
    {
        /// <summary>
        /// Direction is judged only from the first and last entries, and the caller's arrays are
        /// changed.
        /// </summary>
        private void NormalizeOrder(int[] xCoords, int[] yCoords, double[] values)
        {
            bool reverseX = xCoords[xCoords.Length - 1] < xCoords[0];
            bool reverseY = yCoords[yCoords.Length - 1] > yCoords[0];
            // Reversing the flattened grid reverses the row order and the order within rows at
            // once: a b c / d e f becomes f e d / c b a.
            if (reverseX & reverseY)
            {
                System.Array.Reverse((System.Array)xCoords);
                System.Array.Reverse((System.Array)yCoords);
                System.Array.Reverse((System.Array)values);
                return;
            }

            // Each row is mirrored, pairing cell left++ with cell right-- over half the row.
            if (reverseX)
            {
                System.Array.Reverse((System.Array)xCoords);
                int half = xCoords.Length / 2;
                for (int row = 0; row < yCoords.Length; row++)
                {
                    int left = row * xCoords.Length;
                    int right = left + xCoords.Length - 1;
                    for (int n = 0; n < half; n++)
                    {
                        ref double cell = ref values[left++];
                        ChartDirector.Internal.ChartMath.a<double>(ref cell, ref values[right--]);
                    }
                }

                return;
            }

            // Row r is paired cell by cell with row count-1-r over the upper half.
            if (reverseY)
            {
                System.Array.Reverse((System.Array)yCoords);
                for (int half = yCoords.Length / 2, row = 0; row < half; row++)
                {
                    int top = row * xCoords.Length;
                    int bottom = (yCoords.Length - 1 - row) * xCoords.Length;

                    for (int col = 0; col < xCoords.Length; col++)
                    {
                        ref double cell = ref values[top++];
                        ChartDirector.Internal.ChartMath.a<double>(ref cell, ref values[bottom++]);
                    }
                }
            }
        }

        internal double[] Interpolate(int[] xCoords, int[] yCoords, double[] values, double[] output, int width, int step, bool smooth)
        {
            this.NormalizeOrder(xCoords, yCoords, values);
            if (smooth)
            {
                this.InterpolateSmooth(xCoords, yCoords, values, output, width, step);
            }
            else
            {
                this.InterpolateLinear(xCoords, yCoords, values, output, width, step);
            }

            return output;
        }

        private void InterpolateLinear(int[] xCoords, int[] yCoords, double[] values, double[] output, int width, int step)
        {
            // maxY and maxX are the coordinates of the last output row and column. firstCol and
            // lastCol round inward: with step 10, x from 15 to 95 and width 8 they are 2 and 7.
            int maxY = (output.Length / width - 1) * step;
            int maxX = (width - 1) * step;
            int firstCol = System.Math.Max(0, (xCoords[0] + step - 1) / step);
            int lastCol = System.Math.Min(width - 1, xCoords[xCoords.Length - 1] / step);

            // A single x column has no range, so it maps to the nearest output column.
            if (xCoords.Length < 2)
            {
                firstCol = lastCol = (xCoords[0] + step / 2) / step;
            }

            // yCoords[0] is the largest y and the last is the smallest, so these tests find data
            // lying wholly outside the output.
            if (yCoords[0] < 0 || yCoords[yCoords.Length - 1] > maxY || xCoords[0] > maxX || xCoords[xCoords.Length - 1] < 0)
            {
                return;
            }

            double[] previousRow = new double[width];
            double[] currentRow = new double[width];
            int row = 0;
            // Skips data rows above maxY, which the early return guarantees will end. It then
            // steps back one so the segment crossing maxY is kept, unless that row is exactly maxY
            // or the first.
            for (; yCoords[row] > maxY; row++)
            {
            }

            if (row > 0 && yCoords[row] != maxY)
            {
                row--;
            }

            // previousRow holds the upper row of each segment and currentRow the lower one. Each
            // segment fills output rows from the lower y up to the upper y, and the loop stops
            // once the upper row is below 0.
            this.InterpolateRowLinear(xCoords, values, row * xCoords.Length, previousRow, step);
            for (int next = row + 1; yCoords[row] >= 0 && next < yCoords.Length; next++)
            {
                this.InterpolateRowLinear(xCoords, values, next * xCoords.Length, currentRow, step);
                this.FillLinearColumns(yCoords[next], yCoords[row], currentRow, previousRow, output, firstCol, lastCol, width, step);
                row = next;
                ChartDirector.Internal.ChartMath.a<double[]>(ref previousRow, ref currentRow);
            }

            // The last row visited is written directly when it lies on an output row, which also
            // covers a single y row where no segment runs.
            if (yCoords.Length < 2 || yCoords[row] >= 0 && yCoords[row] % step == 0)
            {
                System.Array.Copy((System.Array)previousRow, firstCol, (System.Array)output, (yCoords[row] + step / 2) / step * width + firstCol, lastCol - firstCol + 1);
            }
        }

        /// <summary>
        /// Each segment fills its columns from start up to but not including end; the final point
        /// is written alone when it lands exactly on a column.
        /// </summary>
        private void InterpolateRowLinear(int[] xCoords, double[] values, int offset, double[] row, int step)
        {
            int maxX = (row.Length - 1) * step;
            int i = 0;
            for (; xCoords[i] <= maxX && i < xCoords.Length - 1; i++)
            {
                this.FillLinearSegment(xCoords[i], xCoords[i + 1], values[offset + i], values[offset + i + 1], row, 0, 1, row.Length, step);
            }

            if (xCoords.Length < 2 || xCoords[i] <= maxX && xCoords[i] % step == 0)
            {
                row[(xCoords[i] + step / 2) / step] = values[offset + i];
            }
        }

        /// <summary>
        /// Writes the line from (start, startValue) to (end, endValue) at positions n * step within
        /// [start, end), with n clamped to 0..count-1. The target is output[offset + n * stride]:
        /// stride 1 fills a row and stride width a column. Example: start 5, end 25, values 10 to
        /// 30, step 10 give slope 1, n 1 and 2, and values 15 and 25.
        /// </summary>
        private void FillLinearSegment(int start, int end, double startValue, double endValue, double[] output, int offset, int stride, int count, int step)
        {
            if (start == end || end <= 0)
            {
                return;
            }

            double slope = (endValue - startValue) / (end - start);
            int first = System.Math.Max(0, (start + step - 1) / step);
            int last = System.Math.Min(count, (end + step - 1) / step);
            offset += first * stride;
            // Shifting the start value back to coordinate 0 and scaling the slope to one step
            // makes each cell a single multiply-add.
            startValue -= start * slope;
            slope *= step;
            for (int n = first; n < last; n++)
            {
                output[offset] = startValue + slope * n;
                offset += stride;
            }
        }

        /// <summary>
        /// The end row is written exactly when it lies on an output row inside the grid, since
        /// segments stop short of their end.
        /// </summary>
        private void FillLinearColumns(int start, int end, double[] startValues, double[] endValues, double[] output, int firstCol, int lastCol, int width, int step)
        {
            int rows = output.Length / width;
            for (int col = firstCol; col <= lastCol; col++)
            {
                this.FillLinearSegment(start, end, startValues[col], endValues[col], output, col, width, rows, step);
                if (end % step == 0 && end / step < rows)
                {
                    output[end / step * width + col] = endValues[col];
                }
            }
        }

        /// <summary>
        /// Works like the linear path, but the cubic slopes need neighbours. Each column segment
        /// therefore uses four rows: previousValues above, currentValues and nextValues at its
        /// ends, and afterValues below. -2147483647 marks a missing neighbour and 1.7e+308 a
        /// missing value.
        /// </summary>
        private void InterpolateSmooth(int[] xCoords, int[] yCoords, double[] values, double[] output, int width, int step)
        {
            int maxY = (output.Length / width - 1) * step;
            int maxX = (width - 1) * step;
            int firstCol = System.Math.Max(0, (xCoords[0] + step - 1) / step);
            int lastCol = System.Math.Min(width - 1, xCoords[xCoords.Length - 1] / step);

            if (xCoords.Length < 2)
            {
                firstCol = lastCol = (xCoords[0] + step / 2) / step;
            }

            if (yCoords[0] < 0 || yCoords[yCoords.Length - 1] > maxY || xCoords[0] > maxX || xCoords[xCoords.Length - 1] < 0)
            {
                return;
            }

            double[] previousValues = new double[width];
            double[] currentValues = new double[width];
            double[] nextValues = new double[width];
            double[] afterValues = new double[width];
            int previousIndex = -1;
            int row = 0;
            for (; yCoords[row] > maxY; row++)
            {
            }

            if (row > 0 && yCoords[row] != maxY)
            {
                row--;
            }

            this.InterpolateRowSmooth(xCoords, values, row * xCoords.Length, currentValues, step);
            int nextIndex = row + 1;
            if (nextIndex < yCoords.Length)
            {
                this.InterpolateRowSmooth(xCoords, values, nextIndex * xCoords.Length, nextValues, step);
            }

            // afterIndex runs one past the last row, so the final segment is still filled with no
            // row below it. Arguments go by rising y: the row below, the segment's lower and upper
            // rows, then the row above.
            for (int afterIndex = nextIndex + 1; yCoords[row] >= 0 && afterIndex <= yCoords.Length; afterIndex++)
            {
                if (afterIndex < yCoords.Length)
                {
                    this.InterpolateRowSmooth(xCoords, values, afterIndex * xCoords.Length, afterValues, step);
                }

                this.FillCubicColumns(afterIndex < yCoords.Length ? yCoords[afterIndex] : -2147483647, yCoords[nextIndex], yCoords[row], previousIndex >= 0 ? yCoords[previousIndex] : -2147483647, afterValues, nextValues, currentValues, previousValues, output, firstCol, lastCol, width, step);
                previousIndex = row;
                row = nextIndex;
                nextIndex = afterIndex;
                double[] recycled = previousValues;
                previousValues = currentValues;
                currentValues = nextValues;
                nextValues = afterValues;
                afterValues = recycled;
            }

            if (yCoords.Length < 2 || yCoords[row] >= 0 && yCoords[row] % step == 0)
            {
                System.Array.Copy((System.Array)currentValues, firstCol, (System.Array)output, (yCoords[row] + step / 2) / step * width + firstCol, lastCol - firstCol + 1);
            }
        }

        /// <summary>
        /// 1.7e+308, passed here, is the value treated as missing later, so columns that no segment
        /// reaches are skipped by FillCubicColumns. Segments starting or ending in a missing value are
        /// not drawn.
        /// </summary>
        private void InterpolateRowSmooth(int[] xCoords, double[] values, int offset, double[] row, int step)
        {
            int maxX = (row.Length - 1) * step;
            ChartDirector.Internal.ChartMath.a<double>(row, 1.7e+308);
            int i = 0;
            for (; xCoords[i] <= maxX && i < xCoords.Length - 1; i++)
            {
                int before = i > 0 ? xCoords[i - 1] : -2147483647;
                int start = xCoords[i];
                int end = xCoords[i + 1];
                int after = i + 2 < xCoords.Length ? xCoords[i + 2] : -2147483647;
                double beforeValue = before == -2147483647 ? 1.7e+308 : values[offset + i - 1];
                double startValue = values[offset + i];
                double endValue = values[offset + i + 1];
                double afterValue = after == -2147483647 ? 1.7e+308 : values[offset + i + 2];
                if (startValue != 1.7e+308 && endValue != 1.7e+308)
                {
                    this.FillCubicSegment(before, start, end, after, beforeValue, startValue, endValue, afterValue, row, 0, 1, row.Length, step);
                }
            }

            if (xCoords.Length < 2 || xCoords[i] <= maxX && xCoords[i] % step == 0)
            {
                row[(xCoords[i] + step / 2) / step] = values[offset + i];
            }
        }

        /// <summary>
        /// Fills [start, end) with p(t) = startValue + linear*t + quadratic*t^2 + cubic*t^3, where
        /// t = (x - start) / span, so p(1) = endValue. Each end slope, taken per whole segment,
        /// blends the neighbouring secant scaled to this span with the segment's delta. The
        /// neighbour's weight is |span| / (|span| + its gap).
        /// </summary>
        private void FillCubicSegment(int before, int start, int end, int after, double beforeValue, double startValue, double endValue, double afterValue, double[] output, int offset, int stride, int count, int step)
        {
            if (start == end || end <= 0)
            {
                return;
            }

            double span = end - start;
            double delta = endValue - startValue;
            double startSlope = 1.7e+308;
            double endSlope, cubic, quadratic, linear;
            if (beforeValue != 1.7e+308 && start != before)
            {
                double weight = System.Math.Abs(span) / (System.Math.Abs(span) + System.Math.Abs(start - before));
                startSlope = weight * (startValue - beforeValue) / (start - before) * span + (1d - weight) * delta;
            }

            endSlope = 1.7e+308;
            if (afterValue != 1.7e+308 && after != end)
            {
                double weight = System.Math.Abs(span) / (System.Math.Abs(after - end) + System.Math.Abs(span));
                endSlope = (1d - weight) * delta + weight * (afterValue - endValue) / (after - end) * span;
            }

            // Known slopes are matched, a missing one gives zero curvature at that end, and with
            // neither the segment is straight. Example: start 0, end 10, values 0 to 10, before
            // -10 with value 0 and no after. This gives weight 0.5, startSlope 5, cubic -2.5,
            // quadratic 7.5 and linear 5, so t = 0.5 yields 4.0625.
            if (startSlope == 1.7e+308)
            {
                if (endSlope == 1.7e+308)
                {
                    cubic = 0d;
                    quadratic = 0d;
                    linear = delta;
                }
                else
                {
                    cubic = (endSlope - delta) / 2d;
                    quadratic = 0d;
                    linear = endSlope - 3d * cubic;
                }
            }
            else if (endSlope == 1.7e+308)
            {
                cubic = (startSlope - delta) / 2d;
                quadratic = -3d * cubic;
                linear = startSlope;
            }
            else
            {
                cubic = endSlope + startSlope - 2d * delta;
                quadratic = 3d * delta - 2d * startSlope - endSlope;
                linear = startSlope;
            }

            int first = System.Math.Max(0, (start + step - 1) / step);
            int last = System.Math.Min(count, (end + step - 1) / step);
            offset += first * stride;
            double startT = -start / span;
            double stepT = step / span;
            for (int n = first; n < last; n++)
            {
                double t = startT + n * stepT;
                output[offset] = startValue + ((cubic * t + quadratic) * t + linear) * t;
                offset += stride;
            }
        }

        /// <summary>
        /// Columns where either end is missing are skipped, and a missing neighbour coordinate
        /// turns that neighbour's value into the missing marker too.
        /// </summary>
        private void FillCubicColumns(int before, int start, int end, int after, double[] beforeValues, double[] startValues, double[] endValues, double[] afterValues, double[] output, int firstCol, int lastCol, int width, int step)
        {
            int rows = output.Length / width;
            for (int col = firstCol; col <= lastCol; col++)
            {
                double beforeValue = before == -2147483647 ? 1.7e+308 : beforeValues[col];
                double startValue = startValues[col];
                double endValue = endValues[col];
                double afterValue = after == -2147483647 ? 1.7e+308 : afterValues[col];
                if (startValue != 1.7e+308 && endValue != 1.7e+308)
                {
                    this.FillCubicSegment(before, start, end, after, beforeValue, startValue, endValue, afterValue, output, col, width, rows, step);
                    if (end % step == 0 && end / step < rows)
                    {
                        output[end / step * width + col] = endValues[col];
                    }
                }
            }
        }
    }
}
