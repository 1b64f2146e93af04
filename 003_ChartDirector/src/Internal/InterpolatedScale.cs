/*
 * Maps data values to ARGB colors through a sorted edge array and a color array that is one longer
 * than edges. colors[0] is for values below the first edge, colors[i] for values in [edges[i-1],
 * edges[i]), and the last entry for values at or above the top edge. The first constructor takes
 * edges interleaved with explicit or palette colors; the second takes edges plus a palette. Either
 * may split each interval into about 1024 sub-bins to give a smooth gradient. Lookup
 * binary-searches edges, MapValues applies it to whole series, and breakpoints keeps the coarse
 * edges for GetBreakpoints.
 */
using System;

namespace ChartDirector.Internal
{
    // Color axis
    internal class InterpolatedScale {
        //
        // Constructs a ColorAxis from a list of edges and colors
        //
        internal InterpolatedScale(double[] data, int[] palette, int underflowColor, int overflowColor, bool exponential) {

            //
            // Step 1: Separate the edges from the colors
            //
            int len = (data.Length + 1) / 2;
            // data holds edge, color, edge, color, and so on, and len is the number of edges. For
            // example, 5 entries give 3 edges with 2 colors between them, and 6 entries give 3
            // edges, each with its own color. A descending list is reversed on a copy, so the
            // caller's array is untouched.
            if (data[0] > data[len * 2 - 2]) {
                // The edge list is in reverse order - need to reverse it into ascending order.
                data = (double[])data.Clone();
                Array.Reverse(data);

                // With an even length each edge is followed by its color, so restore the order of the pairs
                if ((data.Length % 2) == 0) {
                    // After reversal an even-length list reads color, edge, and so on; the call on
                    // each pair puts every edge back at an even index.
                    for (int i = 0; i < data.Length; i += 2) {
                        ChartMath.a<double>(ref data[i], ref data[i + 1]);
                    }
                }
            }

            // Extract the N+1 edges
            breakpoints = new double[len];
            for (int i = 0; i < len; i++)
                breakpoints[i] = data[i * 2];

            // With an odd length, the colors lie between the edges and are used as they are.
            // Otherwise each edge has its own color, and the colors are interpolated between edges.
            if (1 == (data.Length % 2)) {
                // Odd length: colors[i] is the value listed between edges i-1 and i. A value that
                // GetColor does not take as a color is sampled from the palette at (i-1)/(len-2),
                // so 4 edges give positions 0, 0.5 and 1.
                edges = breakpoints;
                colors = new int[len + 1];
                double step = (len > 2) ? (1.0 / (len - 2)) : 0;
                for (int i = 1; i < len; ++i)
                    colors[i] = GetColor(data[i * 2 - 1], palette, i - 1, step);
            } else {
                // Even length: each interval is cut into perSegment sub-bins whose colors blend
                // from its left edge's color to its right edge's color. For example, 3 segments
                // give (1024+2)/3 = 342 sub-bins each, and a single segment gives 1024.
                int segments = len - 1;

                // We reserve about 1024 colors points in the edge array
                int perSegment = Math.Max(2, (1024 + segments - 1) / segments);

                // The two extra slots hold the outer edges, breakpoints[0] and
                // breakpoints[segments], which are set after the loop.
                edges = new double[segments * perSegment + 2];
                colors = new int[edges.Length + 1];
                double step = 1.0 / segments;
                for (int i = 0; i < segments; ++i) {
                    // Fill in the first element of the segment
                    double segLeft = breakpoints[i];
                    int start = i * perSegment + 1;
                    // When segLeft is 0 the ratio is 0, and every sub-edge of that segment becomes
                    // 0.
                    if (exponential) {
                        // Exponential interpolation - the shape is a exponential curve like f(x)=ke^(rx)
                        double segRatio = (segLeft == 0) ? 0 : Math.Pow(Math.Abs(breakpoints[i + 1] / segLeft), 1.0 / perSegment);
                        segLeft *= Math.Sqrt(segRatio);
                        for (int j = 0; j < perSegment; ++j)
                            edges[start + j] = segLeft * Math.Pow(segRatio, j);

                    }
                    else {
                        // Linear interpolation - the shape is a linear function f(x)=kx+b
                        double width = (breakpoints[i + 1] - segLeft) / perSegment;
                        // Sub-edges sit at the half steps left + width*(j+0.5), so bin j is
                        // centred on the j-th sample point. For example, left 0, right 8 and
                        // perSegment 4 give edges 1, 3, 5 and 7.
                        segLeft += width / 2.0;
                        for (int j = 0; j < perSegment; ++j)
                            edges[start + j] = segLeft + width * j;
                    }

                    // Set the interpolated data to real color array
                    long c0 = ToAccumulated(GetColor(data[i * 2 + 1], palette, i, step));
                    long c1 = ToAccumulated(GetColor(data[i * 2 + 3], palette, i + 1, step));
                    // Weights round j/perSegment onto 0..256. For example, perSegment 4 gives 0,
                    // 64, 128 and 192, and the first bin of the next segment starts again at
                    // weight 0, which is this segment's right color.
                    for (int j = 0; j < perSegment; ++j)
                        colors[start + j] = BlendAccumulated(c0, c1, (j * 256 + (perSegment >> 1)) / perSegment);
                }
                edges[0] = breakpoints[0];
                edges[edges.Length - 1] = breakpoints[segments];
                // The bin just below the top edge takes the color of the last edge. A palette
                // position of index*step = 1 selects the last palette color when that value is not
                // an explicit color.
                colors[edges.Length - 1] = GetColor(data[data.Length - 1], palette, 1, 1);
            }

            //
            // Step 2: Augment the relative ranks to ensure strict increasing order
            //
            edges[edges.Length - 1] += Math.Abs(edges[edges.Length - 1]) / 1e12;
            // The top edge was raised by a relative 1e-12, so a value exactly equal to it still
            // falls in the last bin rather than the overflow slot. A top edge of 0 cannot be
            // raised that way, so it is set to 1e-300.
            if (edges[edges.Length - 1] == 0) {
                // The axis upper limit is 0 - set it to a very tiny value
                edges[edges.Length - 1] = 1e-300;
            }

            // The outer slots take the caller's underflow and overflow colors; -1 means reuse the
            // color of the neighbouring bin.
            colors[0] = underflowColor;
            colors[colors.Length - 1] = overflowColor;

            // Handling for x values smaller than lower limit
            if (colors[0] == -1)
                colors[0] = colors[1];

            // Handling for x values larger than upper limit
            if (colors[colors.Length - 1] == -1)
                colors[colors.Length - 1] = colors[colors.Length - 2];
        }

        //
        // Get the color of a specific point
        //
        private int GetColor(double value, int[] palette, int index, double step) {
            // Is it an explicit color?
            int rgb = ChartMath.f(value);
            // A value that f turns into something other than -1 is used as the color directly.
            // Otherwise the palette is sampled at index*step, or at its middle when step is 0.
            if (rgb != -1)
                return rgb;

            // Interpolate the colors
            return InterpolateColor(palette, (step == 0) ? 0.5 : (index * step));
        }

        //
        // Spreads the channels of a color into 16-bit slots
        //
        private static long ToAccumulated(int color) {
            // Green and alpha move up 24 bits while blue and red stay put, and the mask keeps one
            // byte per 16-bit slot: blue at bit 0, red at 16, green at 32 and alpha at 48. The
            // empty upper byte of each slot absorbs the multiplication in BlendAccumulated without
            // carrying into the next channel.
            return (((long)color << 24) | (uint)color) & 0x00FF00FF00FF00FFL;
        }

        //
        // Blends two spread colors with the given weight (0 - 256) and packs the result
        //
        private static int BlendAccumulated(long c0, long c1, int weight) {
            // Each slot gets c0*(256-w) + c1*w + 128, at most 255*256+128, which fits in its 16
            // bits; the shift by 8 rounds to the nearest byte. For example, blending 0 and 255 at
            // weight 128 gives 128. The return line packs green and alpha back down beside blue
            // and red.
            long mixed = ((c0 * (256 - weight)) + (c1 * weight) + 0x0080008000800080L) >> 8 & 0x00FF00FF00FF00FFL;
            return (int)((mixed >> 24) | (mixed & 0xFF00FF));
        }

        //
        // Interpolates a value at the given relative position (0 - 1) of the array
        //
        private static double InterpolateValue(double[] values, double pos, bool exponential) {
            // Null or empty input gives 0.
            if ((values?.Length ?? 0) == 0)
                return 0;

            // Return the first and last element if the index beyond the boundary
            if (pos < 0)
                return values[0];
            else if (pos >= 1)
                return values[values.Length - 1];

            // Interpolate the values
            pos *= (values.Length - 1);

            // pos is scaled to an index. For example, values {0, 10, 100} at 0.75 give index 1 and
            // frac 0.5, hence 55 linearly, or 10*10^0.5 (about 31.6) exponentially. A zero left
            // value gives 0 in the exponential case.
            int index = (int)(Math.Floor(pos));
            double frac = pos - index;
            if (exponential)
                // Exponential interpolation
                return (values[index] != 0) ? (values[index] * Math.Pow(Math.Abs(values[index + 1] / values[index]), frac)) : 0;
            else
                // Linear interpolation
                return values[index] * (1 - frac) + values[index + 1] * frac;
        }

        //
        // Constructs a ColorAxis from a list of edges and a palette
        //
        internal InterpolatedScale(double[] data, int[] palette, bool interpolate, int underflowColor, int overflowColor, bool exponential) {
            // When this check on data gives 0, a single zero edge is used, so the arrays below are
            // never empty.
            if (ChartMath.a((Array)data) == 0)
                data = new double[1];

            //
            // Prepare data (clone to avoid side effects)
            //
            breakpoints = (double[])data.Clone();

            //
            // Step 1: Interpolate the edges so that interpolation is linear in subsequent steps.
            //
            int len = data.Length - 1;
            // Sub-edges are built only for at least one and fewer than 1024 intervals; otherwise
            // the given edges are used directly.
            if (interpolate && (len < 1024) && (len > 0))
            {
                // we reserve about 1024 interpolation points.
                int perSegment = (1024 + len - 1) / len;
                // perSegment is 1024/len rounded up. For example, 3 intervals give 342 each and
                // 3*342+1 = 1027 edges, with the last slot holding the top edge.
                edges = new double[len * perSegment + 1];

                for (int i = 0; i < len; ++i) {
                    double left = data[i];
                    int start = i * perSegment;

                    if (exponential) {
                        // Exponential interpolation for f(x)=ke^(rx)
                        double ratio = (left == 0) ? 0 : Math.Pow(Math.Abs(data[i + 1] / left), 1.0 / perSegment);
                        for (int j = 0; j < perSegment; ++j)
                            edges[start + j] = left * Math.Pow(ratio, j);
                    } else {
                        // Linear interpolation for f(x)=kx+b
                        double width = (data[i + 1] - left) / perSegment;
                        // Linear sub-edges start at the left edge itself; for example, edges {0,
                        // 100} with perSegment 1024 step by 100/1024.
                        for (int j = 0; j < perSegment; ++j)
                            edges[start + j] = left + width * j;
                    }
                }
                edges[edges.Length - 1] = data[len];

                // Sample the values at each palette color
                if (palette != null && palette.Length != 0) {
                    // breakpoints is resampled at one point per palette color, spaced evenly along
                    // the given edges. For example, edges {0, 100} with 3 colors give {0, 50,
                    // 100}.
                    breakpoints = new double[palette.Length];
                    for (int i = 0; i < palette.Length; ++i)
                        breakpoints[i] = InterpolateValue(data, (palette.Length > 1) ? ((double)i / (palette.Length - 1)) : 0.5, exponential);
                }
            } else
                edges = breakpoints;

            //
            // Step 2: Augment the relative ranks to ensure strict increasing order
            //
            edges[edges.Length - 1] += Math.Abs(edges[edges.Length - 1]) / 1e12;
            // This is the same top-edge adjustment as in the first constructor. Without sub-edges,
            // edges and breakpoints are one array, so the adjustment also changes what
            // GetBreakpoints returns.
            if (edges[edges.Length - 1] == 0) {
                // The axis upper limit is 0 - set it to a very tiny value
                edges[edges.Length - 1] = 1e-300;
            }

            //
            // Step 3: Map the palette onto the edges
            //
            SetColors(palette, edges.Length - 1, underflowColor, overflowColor);
        }

        //
        // Initialize the color array given the palette and boundary colors
        //
        private void SetColors(int[] palette, int count, int underflowColor, int overflowColor) {
            // count is the number of bins between edges; colors adds the underflow slot before
            // them and the overflow slot after.
            count = Math.Max(0, count);
            colors = new int[count + 2];
            colors[0] = underflowColor;
            colors[count + 1] = overflowColor;

            // With no palette, only the two outer slots are set.
            if (palette != null && palette.Length != 0) {
                // Handling for x values smaller than lower limit
                if (colors[0] == -1)
                    colors[0] = palette[0];

                // Handling for x values larger than upper limit
                if (colors[count + 1] == -1)
                    colors[count + 1] = palette[palette.Length - 1];

                if (count == 1) {
                    // Only put the median color if there is only one point
                    colors[1] = InterpolateColor(palette, 0.5);
                    return;
                }

                // Sample the palette at each edge
                double step = 1.0 / (count - 1.0);
                // Bins take evenly spaced palette positions from 0 to 1; for example, 5 bins
                // sample 0, 0.25, 0.5, 0.75 and 1.
                for (int i = 0; i < count; ++i)
                    colors[i + 1] = InterpolateColor(palette, i * step);
            }
        }

        //
        // Interpolates a color at the given relative position (0 - 1) of the palette
        //
        private int InterpolateColor(int[] palette, double pos) {
            // Interpolate the two nearest values
            pos *= (palette.Length - 1);
            // An exact palette position returns that entry, and positions past either end are
            // clamped.
            int index = (int)(Math.Floor(pos));
            if (index == pos)
                return palette[index];
            else if (index < 0)
                return palette[0];
            else if (index >= palette.Length - 1)
                return palette[palette.Length - 1];

            int left = palette[index];
            int right = palette[index + 1];
            // An entry equal to ~0xFFFFFF takes the RGB bits of its neighbour, so only the alpha
            // byte changes across that pair.
            if (left == ~0xFFFFFF)
                left = ~0xFFFFFF | (right & 0xFFFFFF);
            if (right == ~0xFFFFFF)
                right = ~0xFFFFFF | (left & 0xFFFFFF);

            // Each channel is blended separately and rounded; for example, blue 0 and 255 at frac
            // 0.5 give 128.
            double frac = pos - index;
            double t = 1.0 - frac;
            int alpha = (int)(((left >> 24) & 0xFF) * t + ((right >> 24) & 0xFF) * frac + 0.5);
            int red = (int)(((left >> 16) & 0xFF) * t + ((right >> 16) & 0xFF) * frac + 0.5);
            int green = (int)(((left >> 8) & 0xFF) * t + ((right >> 8) & 0xFF) * frac + 0.5);
            int blue = (int)(((left >> 0) & 0xFF) * t + ((right >> 0) & 0xFF) * frac + 0.5);
            return ((alpha << 24) | (red << 16) | (green << 8) | blue);
        }

        //
        // Maps the data values to colors
        //
        internal void MapValues(int[] result, double[] values, int seriesCount, bool interleaved) {
            // Values equal to NoValue are skipped and leave their result slot unchanged.
            if (!interleaved) {

                //
                // Data values are stored in continous storage
                //
                for (int i = 0; i < values.Length; ++i) {
                    double value = values[i];
                    if (value != NoValue)
                        result[i] = Lookup(value);
                }

            } else {

                //
                // Data array is in B * S format where B = number of blocks, S = number of series. That
                // is, the points in each series are not continously stored.
                //
                int pointCount = values.Length / seriesCount;
                // Interleaved input stores point j of series s at j*seriesCount + s, while the
                // output is written series by series at s*pointCount + j. For example, 2 series
                // {a0, b0, a1, b1} give {a0, a1, b0, b1}.
                for (int series = 0; series < seriesCount; ++series) {
                    int index = series;
                    int start = series * pointCount;
                    for (int j = 0; j < pointCount; ++j) {
                        double value = values[index];
                        index += seriesCount;
                        if (value != NoValue)
                            result[start + j] = Lookup(value);
                    }
                }
            }
        }

        //
        // Maps a value to a color
        //
        internal int Lookup(double value) {
            // Look up the lower bound of the value
            int low = 0;
            // The search counts how many edges are at or below value, and that count is the color
            // index. A value below edges[0] gives 0 (underflow); edges {0, 10, 20} with value 10
            // give 2.
            int high = edges.Length;
            while (low != high) {
                int mid = (low + high) / 2;
                if (value < edges[mid])
                    high = mid;
                else
                    low = mid + 1;
            }

            // Perform mapping
            return colors[low];
        }

        //
        // Gets the original edges
        //
        internal double[] GetBreakpoints() {
            return breakpoints;
        }

        //
        // Check if the edges have been expanded by interpolation
        //
        internal bool HasExpandedKeys() {
            // True when edges and breakpoints differ in length, as happens after sub-edges were
            // built.
            return (edges.Length != breakpoints.Length);
        }

        private const int ReservedPoints = 1024;

        /// <summary>
        /// Sentinel marking a missing data point in MapValues.
        /// </summary>
        private const double NoValue = 1.7e308;

        /// <summary>
        /// One entry per bin plus the underflow and overflow slots, so it is always one longer than
        /// edges.
        /// </summary>
        private int[] colors;

        private double[] edges;

        /// <summary>
        /// The edges as given or, in the second constructor with a palette, resampled at the
        /// palette colors.
        /// </summary>
        private double[] breakpoints;
    }
}
