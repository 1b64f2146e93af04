/*
 * Static, stateless helpers for chart code. They merge URL placeholders and append query text, and
 * build arc, sector and thick-line polygons as flat x,y integer arrays centered on the origin.
 * They turn such arrays into image-map area markup, simplify polylines in place, do angle and 3x3
 * alignment-code arithmetic, and regroup scattered x/y/z series into a regular grid. The value
 * 1.7E308 is the shared missing-value marker: SimplifyPath writes it to flag dropped points before
 * packing, and SortGroupedData drops points holding it and fills unused slots with it.
 * IsValidShape gates every area-tag builder, so invalid point arrays never produce partial markup.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ChartDirector.Internal
{
    internal class ChartHelpers
    {
        // Add a value to a must-be-unencoded-text URL string
        internal static string AppendQuery(string encodedUrl, string textParam)
        {
            if (ChartMath.yq(encodedUrl))
                return "";

            // If encodedUrl already contains "{queryParam}", just merge textParam to replace "{queryParam}". This means
            // the text string does not need to be URL encoded.
            if (encodedUrl.IndexOf("{queryParam}") != -1)
            {
                // Only the placeholder path swaps '&' for the 0x1E control character; the
                // appending path below leaves textParam exactly as given.
                if (textParam != null)
                    textParam = textParam.Replace('&', '\x001e');
                // Every occurrence of the placeholder is replaced, and a null textParam simply
                // removes it.
                return ChartHelpers.ReplaceNullSafe(encodedUrl, "{queryParam}", textParam);
            }

            // Append textParam to encodedUrl
            if (ChartMath.yq(textParam) || textParam.Equals(" "))
                return encodedUrl;
            // A separator is added only when textParam has none of its own: '&' if the URL already
            // holds a '?', otherwise '?'. So "chart.aspx?a=1" with "b=2" gives
            // "chart.aspx?a=1&b=2", while "&b=2" is appended unchanged. A single space was treated
            // above as no parameter at all.
            StringBuilder url = new StringBuilder(encodedUrl);
            if ((textParam[0] != '?') && (textParam[0] != '&'))
                url.Append((encodedUrl.IndexOf('?') != -1) ? '&' : '?');
            url.Append(textParam);
            return url.ToString();
        }

        // Merge just encodedUrl and value to form a must-be-encoded URL.
        internal static string ReplaceDefaultPlaceholder(string encodedUrl, string value)
        {
            if (ChartMath.yq(encodedUrl))
                return value;
            // Every occurrence of the literal token {default} is replaced.
            return ChartHelpers.ReplaceNullSafe(encodedUrl, "{default}", value);
        }

        // Merge encodedUrl and encodedValue to form a must-be-encoded URL.
        internal static string ReplaceNullSafe(string encodedUrl, string token, string encodedValue)
        {
            // A null URL passes through as null, and a null value becomes empty, so the token is
            // removed rather than left in the output.
            if (encodedUrl == null)
                return encodedUrl;
            if (encodedValue == null)
                encodedValue = "";
            return encodedUrl.Replace(token, encodedValue);
        }

        //
        // Create the polygon of an arc or a ring sector. The angles are in radians,
        // measured clockwise from the top.
        //
        internal static int[] BuildArcCoords(double outerRadiusX, double outerRadiusY, double innerRadiusX, double innerRadiusY,
            double startAngle, double endAngle)
        {
            // Each polygon segment spans at most step radians, and all four radii are enlarged by
            // the same factor before any point is taken.
            double step = 0.5235987755982988;
            double scale = 1.035;
            outerRadiusX *= scale;
            outerRadiusY *= scale;
            innerRadiusX *= scale;
            innerRadiusY *= scale;

            // An end before the start is moved forward one full turn, so the arc always runs
            // clockwise from start to end. Equal angles give null, so a full circle cannot be
            // requested with start == end.
            if (endAngle < startAngle)
                endAngle += 6.283185307179586;
            if (startAngle == endAngle)
                return null;

            // The 0.05 tolerance stops a span barely over a whole number of steps from adding a
            // segment. For a span of π, 6.0 - 0.05 rounds up to 6 segments and 7 points. When the
            // span exceeds a multiple of step by under 5% of a step, no extra segment is added.
            int segmentCount = (int)Math.Max(1, Math.Ceiling((endAngle - startAngle) / step - 0.05));

            //
            // With an inner radius, the polygon goes along the outer arc and back along the inner
            // arc. Otherwise, it ends at the center.
            //
            int[] coords;
            // A ring stores count+1 outer pairs in the front half and count+1 inner pairs in the
            // back half; both inner radii must be positive, otherwise a sector is built.
            if ((innerRadiusX > 0) && (innerRadiusY > 0))
                coords = new int[(segmentCount + 1) * 4];
            else
            {
                coords = new int[(segmentCount + 1) * 2 + 2];
                coords[coords.Length - 2] = 0;
                coords[coords.Length - 1] = 0;
            }

            // Points are relative to the center: x uses the sine and y the negated cosine, so
            // angle 0 points straight up on screen and angles grow clockwise.
            for (int i = 0; i <= segmentCount; ++i)
            {
                double angle = startAngle + step * i;
                // Only the last point can overshoot, and it is pulled back to endAngle so the
                // outline ends exactly there.
                if (angle > endAngle)
                    angle = endAngle;
                int ofs = i * 2;
                double sin = Math.Sin(angle);
                double cos = Math.Cos(angle);
                coords[ofs] = (int)ChartMath.g(outerRadiusX * sin);
                coords[ofs + 1] = -(int)ChartMath.g(outerRadiusY * cos);
                if ((innerRadiusX > 0) && (innerRadiusY > 0))
                {
                    // The inner point for step i goes into the slot mirrored from the array's end.
                    // The second half therefore lists the inner arc from end angle back to start
                    // angle, and the outline closes without crossing itself.
                    coords[coords.Length - 2 - ofs] = (int)ChartMath.g(innerRadiusX * sin);
                    coords[coords.Length - 1 - ofs] = -(int)ChartMath.g(innerRadiusY * cos);
                }
            }
            return coords;
        }

        //
        // Create the polygon of a thick line
        //
        internal static int[] BuildLineCoords(int x1, int y1, int x2, int y2, int thickness)
        {
            // A thickness of zero or less gives no polygon.
            if (thickness <= 0)
                return null;

            //
            // Only horizontal or vertical lines
            //
            if ((x1 == x2) || (y1 == y2))
            {
                // The thickness is split between the two sides, with the odd pixel on the far
                // side. With thickness 5, extend1 is 2 and extend2 is 3.
                int extend1 = (int)(thickness / 2);
                int extend2 = (int)(thickness) - extend1;
                if (x1 == x2)
                {
                    x1 -= extend1;
                    x2 += extend2;
                }
                if (y1 == y2)
                {
                    y1 -= extend1;
                    y2 += extend2;
                }
                // Two opposite corners are returned, which AppendAreaShape reads as a rectangle. A
                // zero-length line widens along both axes into a thickness-by-thickness square.
                return new int[] { x1, y1, x2, y2 };
            }

            //
            // find out the 4 corners of the line
            //
            double deltax = x2 - x1, deltay = y2 - y1;
            // (-deltay, deltax) is perpendicular to the line, and scale stretches it to the
            // thickness. For (0,0) to (3,4) with thickness 10, the length is 5, scale is 2, dx is
            // -8 and dy is 6.
            double scale = thickness / Math.Sqrt((deltax * deltax) + (deltay * deltay));
            int dx = (int)ChartMath.g(-deltay * scale);
            int dy = (int)ChartMath.g(deltax * scale);
            // Integer division truncates toward zero, so for an odd offset such as -7 the halves
            // are -3 and -4, and they still sum to the full offset.
            int dx1 = (dx) / 2, dy1 = (dy) / 2;
            int dx2 = (dx) - dx1, dy2 = (dy) - dy1;
            // The corners go around the quadrilateral in order. The example above gives (-4,3),
            // (4,-3), (7,1) and (-1,7).
            return new int[] { x1 + dx1, y1 + dy1, x1 - dx2, y1 - dy2, x2 - dx2, y2 - dy2, x2 + dx1, y2 + dy1 };
        }

        //
        // Swap the x and y coordinates of each point
        //
        internal static int[] SwapCoordPairs(int[] polygon)
        {
            // A null array returns null; otherwise the same array reference that was passed in is
            // returned.
            if (polygon != null)
                for (int i = 0; i < polygon.Length; i += 2)
                    ChartMath.a<int>(ref polygon[i], ref polygon[i + 1]);
            return polygon;
        }

        //
        // Simplifies a polyline by removing the points that deviate from it by no more
        // than the threshold. Returns the number of points left.
        //
        internal static int SimplifyPath(double[] xData, double[] yData, int start, int end, double threshold)
        {
            //
            // Mark the points for removal recursively.
            //
            ChartHelpers.MarkRemovablePoints(xData, yData, start, end, threshold);

            //
            // Pack the points left after removal. 1.7E308 is used as a special marker.
            //
            return ChartHelpers.PackPoints(xData, yData, start, end);
        }

        //
        // Find the extreme point that deviates the most from a polyline
        //
        private static void MarkRemovablePoints(double[] x, double[] y, int start, int end, double threshold)
        {
            //
            // Already minimum points - no further action.
            //
            if ((end < start + 2) || (threshold <= 0))
                return;

            //
            // Find the projection distance of the points onto the line from point
            // (startx, starty) to (endx, endy).
            //
            double startx = x[start], starty = y[start];
            // deltaSqr is the squared chord length from start to end. Every comparison below is
            // scaled by it, so no square root is ever taken.
            double deltax = x[end] - startx, deltay = y[end] - starty;
            double deltaSqr = deltax * deltax + deltay * deltay;

            int splitIndex = 0;		// where to split the group
            double maxXDist = 0;		// the extreme deviation from the line so far
            int extremeIndex = 0;		// where the extreme deviation do occur
            double extremeDelta = 0;	// the extreme point square distance
            // Points already holding the marker, either missing data or flagged by an earlier
            // call, take no part in the measurement.
            for (int i = start + 1; i < end; ++i)
                if (y[i] != 1.7E308)
                {
                    double deltax2 = x[i] - startx, deltay2 = y[i] - starty;
                    // The dot product places the point's projection on the chord. It lies at or
                    // before the start when the product is not positive, past the end when it
                    // exceeds deltaSqr, and between them otherwise.
                    double dotProduct = deltax * deltax2 + deltay * deltay2;

                    if (dotProduct <= 0)
                    {
                        // projection is outside the line, on the start point side
                        double pointDelta = deltax2 * deltax2 + deltay2 * deltay2;
                        if (pointDelta > extremeDelta)
                        {
                            extremeIndex = i;
                            extremeDelta = pointDelta;
                        }
                    }
                    else if (dotProduct > deltaSqr)
                    {
                        // projection is outside the line, on the end point side
                        double deltax1 = deltax2 - deltax, deltay1 = deltay2 - deltay;
                        double pointDelta = deltax1 * deltax1 + deltay1 * deltay1;
                        if (pointDelta > extremeDelta)
                        {
                            extremeIndex = i;
                            extremeDelta = pointDelta;
                        }
                    }
                    else
                    {
                        // projection is within the line
                        double xDist = Math.Abs(deltax * deltay2 - deltax2 * deltay);
                        // The cross product equals the perpendicular distance times the chord
                        // length. For start (0,0), end (10,0) and point (5,3) it is 30, which is 3
                        // times 10.
                        if (xDist > maxXDist)
                        {
                            splitIndex = i;
                            maxXDist = xDist;
                        }
                    }
                }

            //
            // The squares the distances, except extremeDelta, which is already square.
            //
            maxXDist *= maxXDist;

            bool doSplit = true;
            // After squaring, maxXDist is distance squared times deltaSqr, so extremeDelta is
            // multiplied by deltaSqr to compare like with like. In the example 900 exceeds
            // 2*2*100, so a threshold of 2 splits at (5,3), while a threshold of 4 (1600) flags
            // every interior point. When start and end coincide, deltaSqr is 0 and only the
            // distance from the start decides.
            if (extremeDelta * deltaSqr >= maxXDist)
            {
                doSplit = extremeDelta > threshold * threshold;
                splitIndex = extremeIndex;
            }
            else
                doSplit = maxXDist > threshold * threshold * deltaSqr;

            //
            // Recursive call to split the points, to remove unwanted the unwanted
            // points, and to double check for extreme points after split.
            //
            if (doSplit)
            {
                // A split needs a positive deviation found at an interior index, so splitIndex
                // lies strictly between start and end. Each call works on a shorter range, and the
                // split point itself is kept.
                ChartHelpers.MarkRemovablePoints(x, y, start, splitIndex, threshold);
                ChartHelpers.MarkRemovablePoints(x, y, splitIndex, end, threshold);
            }
                //
                // Flag for removal if deviation is inside the threshold.
                //
            else
            {
                // Only interior points are flagged, so start and end always survive this call.
                for (int i = start + 1; i < end; ++i)
                    y[i] = 1.7E308;
            }
        }

        //
        // Packs the xData and yData, removes all points with group value 1.7E308.
        // returns The count of the number of points left.
        //
        private static int PackPoints(double[] xData, double[] yData, int start, int end)
        {
            // Kept points move left in their original order, with both arrays kept in step.
            // Entries after start plus the returned count keep stale values.
            int writeIndex = start;
            for (int readIndex = start; readIndex <= end; ++readIndex)
            {
                if (yData[readIndex] != 1.7E308)
                {
                    xData[writeIndex] = xData[readIndex];
                    yData[writeIndex] = yData[readIndex];
                    ++writeIndex;
                }
            }
            // For start 2 and end 6 with two flagged points, writeIndex stops at 5, so 3 is
            // returned.
            return writeIndex - start;
        }


        //
        // Checks if a point array is valid
        //
        private static bool IsValidShape(int[] points)
        {
            // A valid shape needs at least three entries, and an array of only zeros counts as no
            // shape.
            if ((points == null) || (points.Length < 3))
                return false;
            int i = 0;
            for (; (i < points.Length) && (points[i] == 0); ++i) ;
            return i != points.Length;
        }

        //
        // Create the AREA tag for an image map
        //
        internal static bool AppendAreaShape(StringBuilder buffer, int[] points, int x, int y)
        {
            // An invalid shape appends nothing and returns false. On success only the shape and
            // coords attributes are written, and the surrounding tag is left to the caller.
            if (!ChartHelpers.IsValidShape(points))
                return false;
            else if (points.Length == 3)
            {
                //
                // Circle shape
                //
                buffer.Append("shape=\"circle\" coords=\"");
                // For a circle, x and y shift only the center; the third entry is the radius and
                // is written as given.
                buffer.Append(points[0] + x);
                buffer.Append(',');
                buffer.Append(points[1] + y);
                buffer.Append(',');
                buffer.Append(points[2]);
                buffer.Append('\"');
                return true;
            }
            else if (points.Length == 4)
            {
                //
                // rectangular shape
                //
                buffer.Append("shape=\"rect\" coords=\"");
                // Min and max put the two corners in order. For example, {10,20,5,8} with x=100
                // and y=0 becomes coords="105,8,110,20".
                buffer.Append(Math.Min(points[0], points[2]) + x);
                buffer.Append(',');
                buffer.Append(Math.Min(points[1], points[3]) + y);
                buffer.Append(',');
                buffer.Append(Math.Max(points[0], points[2]) + x);
                buffer.Append(',');
                buffer.Append(Math.Max(points[1], points[3]) + y);
                buffer.Append('\"');
                return true;
            }
            else
            {
                //
                // polygon shape
                //
                buffer.Append("shape=\"poly\" coords=\"");
                // Each offset pair is followed by a comma, and the last comma is removed once the
                // loop ends.
                for (int i = 0; i < points.Length; i += 2)
                {
                    buffer.Append(points[i] + x);
                    buffer.Append(',');
                    buffer.Append(points[i + 1] + y);
                    buffer.Append(',');
                }
                buffer.Remove(buffer.Length - 1, 1);
                buffer.Append('\"');
                return true;
            }
        }

        //
        // Create the AREA tag for an image map
        //
        internal static string BuildAreaShape(int[] points, int x, int y)
        {
            // Invalid shapes give null rather than an empty string. The result of AppendAreaShape
            // can be ignored here because the same check has already passed.
            if (!ChartHelpers.IsValidShape(points))
                return null;
            StringBuilder buffer = new StringBuilder();
            ChartHelpers.AppendAreaShape(buffer, points, x, y);
            return buffer.ToString();
        }


        //
        // Create the AREA tag for an image map
        //
        private static void AppendAreaAttributes(StringBuilder tag, string href, string extraAttrs)
        {
            // Append extra parameters
            if ((extraAttrs != null) && (extraAttrs.Length > 0))
                tag.Append(' ').Append(extraAttrs);

            // Append the URL
            if ((href != null) && (href.Length > 0))
                tag.Append(" href=\"").Append(href).Append('\"');

            // close the tag
            tag.Append(" />\n");
        }

        /// <summary>
        /// Wraps a shape string prepared earlier, such as one from BuildAreaShape, in a complete
        /// area element. The shape text is inserted as given.
        /// </summary>
        internal static void AppendAreaTag(StringBuilder tag, string shape, string href, string extraAttrs)
        {
            tag.Append("<area ").Append(shape);
            ChartHelpers.AppendAreaAttributes(tag, href, extraAttrs);
        }

        internal static void AppendAreaElement(StringBuilder tag, int[] points, int x, int y, string href, string extraAttrs)
        {
            // Nothing at all is written for an invalid point array, so no half-built tag is left
            // in the buffer.
            if (!ChartHelpers.IsValidShape(points))
                return;

            tag.Append("<area ");
            ChartHelpers.AppendAreaShape(tag, points, x, y);
            ChartHelpers.AppendAreaAttributes(tag, href, extraAttrs);
        }

        //
        // Helper function for processing custom attributes.
        // If the string starts with the prefix, the rest of the string (if any) is an integer index.
        //
        // Returns the index if there is one, -1 if it is the prefix only or the rest is not
        // numeric, and -2 if the string does not start with the prefix.
        //
        internal static int ParseSuffixNumber(string s, string prefix)
        {
            //
            // if starts with prefix, it is a prefix[number] string
            //
            if (s.StartsWith(prefix))
            {
                if (s.Length <= prefix.Length)
                    return -1;	//pure prefix only

                int i = 0;
                // The digits after the prefix are read in base 10. With prefix "x", "x12" gives
                // 12, "x" and "x1a" give -1, and "y1" gives -2.
                for (int etr = prefix.Length; etr < s.Length; ++etr)
                {
                    char ch = s[etr];
                    if ((ch < '0') || (ch > '9'))
                        return -1;
                    i = i * 10 + ch - '0';
                }
                return i;
            }

            //
            // not starting with the prefix is not this type of cutom attribute
            //
            return -2;
        }


        //
        // Finds the average and range between 2 angles (in radian)
        //
        internal static double NormalizeAngle(double d)
        {
            return ChartMath.c(d, 6.283185307179586 /* TWO_PI */);
        }

        internal static double NormalizeSignedAngle(double d)
        {
            double tmp = ChartHelpers.NormalizeAngle(d);
            // Values above π move down one full turn, so a normalized 3π/2 comes out as -π/2.
            return (tmp > Math.PI) ? (tmp - 6.283185307179586 /* TWO_PI */) : tmp;
        }

        internal static double MidAngle(double d1, double d2)
        {
            // When d2 is not above d1 the arc wraps through zero, so the plain average points the
            // opposite way and is turned half a circle. For d1 = 5.5 and d2 = 0.5 the plain
            // average is 3.0, while 3.0 + π ≈ 6.14 lies between them through zero.
            return (d2 > d1) ? ((d1 + d2) / 2) : ChartHelpers.NormalizeAngle((d1 + d2) / 2 + Math.PI);
        }

        internal static bool IsAngleBefore(double d1, double d2, double range)
        {
            // Both d2 and range are measured as forward offsets from d1, so the test asks whether
            // a forward sweep from d1 reaches d2 before it reaches range, even across zero.
            return ChartHelpers.NormalizeAngle(d2 - d1) < ChartHelpers.NormalizeAngle(range - d1);
        }

        //
        // Justification
        //
        internal static bool IsTopRow(int just)
        {
            // Alignment codes form a 3x3 grid laid out like a numeric keypad: 7 8 9 on top, 4 5 6
            // in the middle and 1 2 3 at the bottom. Values outside 1 to 9 belong to no row or
            // column.
            return (just == 8) || (just == 7) || (just == 9);
        }
        internal static bool IsMiddleRow(int just)
        {
            return (just == 4) || (just == 6) || (just == 5);
        }
        internal static bool IsBottomRow(int just)
        {
            return (just == 2) || (just == 1) || (just == 3);
        }
        internal static bool IsLeftColumn(int just)
        {
            return (just == 4) || (just == 7) || (just == 1);
        }
        internal static bool IsMiddleColumn(int just)
        {
            return (just == 8) || (just == 5) || (just == 2);
        }
        internal static bool IsRightColumn(int just)
        {
            return (just == 6) || (just == 9) || (just == 3);
        }

        //
        // Reverse the text direction in the justification type
        //
        internal static int MirrorHorizontal(int just)
        {
            // Swaps the left and right columns. The center column, 8, 5 and 2, and any other value
            // come back unchanged.
            switch (just)
            {
                case 7:
                    return 9;
                case 1:
                    return 3;
                case 4:
                    return 6;
                case 6:
                    return 4;
                case 9:
                    return 7;
                case 3:
                    return 1;
            }
            return just;
        }

        //
        // Reverse the orientation in the justification type
        //
        internal static int FlipVertical(int just)
        {
            // Swaps the top and bottom rows. The middle row, 4, 5 and 6, and any other value come
            // back unchanged.
            switch (just)
            {
                case 7:
                    return 1;
                case 1:
                    return 7;
                case 8:
                    return 2;
                case 2:
                    return 8;
                case 9:
                    return 3;
                case 3:
                    return 9;
            }
            return just;
        }

        //
        // Reverse both the text direction and the orientation
        //
        internal static int RotateAlignment(int just)
        {
            // For example, 7 becomes 3, 8 becomes 2, 4 becomes 6 and 5 stays 5.
            return ChartHelpers.MirrorHorizontal(ChartHelpers.FlipVertical(just));
        }


        //
        // Determine if a value is within the supported date range
        //
        internal static bool IsInDateRange(double v)
        {
            return ChartMath.yq(minDate, v, maxDate);
        }


        //
        // Rearranges the series into a regular grid if the points form one, so that the x and y
        // arrays hold the sorted distinct values and the z (and v) arrays hold the grid values.
        //
        internal static void SortGroupedData(ref double[] x, ref double[] y, ref double[] z)
        {
            double[] v = null;
            // v is a local null here, so only x, y and z can be replaced for the caller.
            ChartHelpers.SortGroupedData(ref x, ref y, ref z, ref v);
        }

        internal static void SortGroupedData(ref double[] xData, ref double[] yData, ref double[] zData, ref double[] vData)
        {
            if ((ChartMath.a((Array)xData) != ChartMath.a((Array)zData)) || (ChartMath.a((Array)yData) != ChartMath.a((Array)zData))
                || (ChartMath.a((Array)zData) < 4))
                return;

            // vData is moved and regrouped alongside the others only when hasV is true, and it is
            // never tested for the missing marker.
            bool hasV = ChartMath.a((Array)vData) > 0;

            //
            // Pack out all missing values.
            //
            int p = 0;
            // A point is dropped when any of x, y or z holds 1.7E308, and the survivors keep their
            // order. These in-place changes remain even when a later check returns without
            // building a grid.
            for (int i = 0; i < xData.Length; ++i)
                if ((xData[i] != 1.7E308) && (yData[i] != 1.7E308) && (zData[i] != 1.7E308))
                {
                    if (i != p)
                    {
                        xData[p] = xData[i];
                        yData[p] = yData[i];
                        zData[p] = zData[i];
                        if (hasV)
                            vData[p] = vData[i];
                    }
                    p++;
                }
            // Slots after the p survivors are set to the marker so no stale duplicates remain.
            for (int j = p; j < xData.Length; ++j)
            {
                zData[j] = xData[j] = yData[j] = 1.7E308;
                if (hasV)
                    vData[j] = 1.7E308;
            }
            // Fewer than four usable points cannot form the smallest possible grid of 2 by 2.
            if (p < 4)
                return;

            //
            // Count the number of distinct x values. If too many, return now.
            //
            Dictionary<double, int> xValues = new Dictionary<double, int>();
            // Allowing at most p/2 distinct x values means every column has at least two rows.
            // Counting stops as soon as that limit would be passed.
            int maxXValues = p / 2;
            for (int q = 0; q < p; ++q)
            {
                double x = xData[q];
                if (xValues.ContainsKey(x))
                    xValues[x]++;
                else
                {
                    if (xValues.Count >= maxXValues)
                        return;
                    xValues[x] = 1;
                }
            }

            //
            // Compute the number of distinct x values and the number of records in each x value.
            //
            int xCount = xValues.Count;
            // Every x value must occur equally often, p/xCount times, and that count becomes the
            // number of rows the grid must have.
            if ((xCount < 2) || ((p % xCount) != 0))
                return;
            int repeatThreshold = p / xCount;
            foreach (int testVal in xValues.Values)
                if (testVal != repeatThreshold)
                    return;

            //
            // Count the number of distinct y values. If too many, return now.
            //
            Dictionary<double, int> yValues = new Dictionary<double, int>();
            for (int r = 0; r < p; ++r)
            {
                double obj2 = yData[r];
                if (yValues.ContainsKey(obj2))
                    yValues[obj2]++;
                else
                {
                    // There may be no more distinct y values than rows, and each must then appear
                    // exactly xCount times.
                    if (yValues.Count >= repeatThreshold) return;
                    yValues[obj2] = 1;
                }
            }

            //
            // Check if the series forms a rectangular grid. This is only possible if number of
            // distinct x values multiply by the number of distinct y values equals to the number
            // of points.
            //
            if (yValues.Count != repeatThreshold)
                return;
            foreach (int testVal in yValues.Values)
                if (testVal != xCount)
                    return;

            //
            // Now we know it forms a regular rectangular grid.
            //
            double[] newX = new double[xCount];
            // The dictionary keys are sorted, then each dictionary value is overwritten with its
            // key's sorted position, which turns the counts into index lookups.
            int j1 = 0;
            foreach (double key in xValues.Keys)
                newX[j1++] = key;
            Array.Sort(newX);
            for (int k = 0; k < xCount; ++k)
                xValues[newX[k]] = k;
            double[] newY = new double[repeatThreshold];
            j1 = 0;
            foreach (double key in yValues.Keys)
                newY[j1++] = key;
            Array.Sort(newY);
            for (int l = 0; l < repeatThreshold; ++l)
                yValues[newY[l]] = l;
            // For points (1,10),(2,10),(1,20),(2,20),(1,30),(2,30), newX is [1,2], newY is
            // [10,20,30] and newC has 6 cells.
            double[] newC = new double[p];
            double[] newV = hasV ? new double[p] : null;
            ChartMath.a<double>(newC, 1.7E308);						// Make it a grid by fill with missing value
            for (int zOfs = 0; zOfs < p; ++zOfs)
            {
                //
                // Compute index within the grid for the point
                //
                int x = xValues[xData[zOfs]];
                // Cells are row-major by y, so index = yIndex * xCount + xIndex. In the example,
                // (2,20) goes to 1*2+1 = 3.
                int y = yValues[yData[zOfs]] * xCount + x;
                // A repeated (x, y) pair overwrites the same cell and leaves another cell holding
                // the marker, which makes the following check return.
                newC[y] = zData[zOfs];
                if (hasV)
                    newV[y] = vData[zOfs];
            }
            //
            // Check if any grid points are empty.
            //
            for (int m = 0; m < newC.Length; ++m)
                if (newC[m] == 1.7E308)
                    return;
            //
            // Success - overwrite original series with regular grid series.
            //
            xData = newX;
            // On success x and y shrink to their sorted distinct values, while z keeps length p in
            // the row-major layout.
            yData = newY;
            zData = newC;
            if (hasV)
                vData = newV;
        }

        internal static double CoalesceNoData(double x, double y)
        {
            // Returns x unless it is the missing-value marker, in which case y is returned.
            return (x != 1.7E308) ? x : y;
        }


        //
        // Convert to int and limit to integer range
        //
        internal static int ClampToInt(double value)
        {
            return (int)ChartMath.g(ChartMath.c(-1.073741823E+09, value, 1.073741823E+09));
        }

        /// <summary>
        /// Both bounds are computed once, when the type is initialized, on the seconds scale of
        /// CalendarTime.ToTotalSeconds.
        /// </summary>
        private static readonly double minDate = new CalendarTime(1800, 1, 1).ToTotalSeconds();
        private static readonly double maxDate = new CalendarTime(2200, 1, 1).ToTotalSeconds();
    }
}
