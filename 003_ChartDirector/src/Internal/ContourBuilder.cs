/*
 * Collects short line segments, such as those from a contour pass, and joins them into polylines
 * by matching end points. AddEdge snaps each end to a 1/16 grid and packs it into one long key.
 * chainEnds maps every open end of a chain to that chain, so a new segment can extend one chain,
 * join two, or close one into a loop. DrawChains unpacks the keys, applies the offset, swapping,
 * reversal and optional simplification, and passes each chain to a DrawArea. Clear resets both
 * collections, which must stay in step.
 */
using System;
using System.Collections.Generic;

namespace ChartDirector.Internal
{
    // Joins line segments into chains of points
    internal class ContourBuilder {
        //
        // An array of lines (polyline or polygon)
        //
        protected List<PointChain> chains = new List<PointChain>();

        //
        // The chains indexed by their end points
        //
        private Dictionary<long, PointChain> chainEnds = new Dictionary<long, PointChain>();

        //
        // Creates an empty builder
        //
        internal ContourBuilder() {
        }

        //
        // Removes all lines
        //
        internal void Clear() {
            chains.Clear();
            chainEnds.Clear();
        }

        //
        // Add a line from (x0, y0) to (x1, y1) to the layer
        //
        internal void AddEdge(double x0, double y0, double x1, double y1) {
            // Coordinates are scaled by 16 and passed to g, with x in the high 32 bits and y in
            // the low 32 bits, so ends that agree on that grid get the same key.
            long start = ((long)ChartMath.g(x0 * 16) << 32) + ChartMath.g(y0 * 16);
            long end = ((long)ChartMath.g(x1 * 16) << 32) + ChartMath.g(y1 * 16);
            // Each end is looked up, and a chain found there is taken off the map, because that
            // end will no longer be open after this edge.
            PointChain line_left = ChartMath.a<long, PointChain>(chainEnds, start, null);
            PointChain line_right = ChartMath.a<long, PointChain>(chainEnds, end, null);
            if (line_left != null)
                chainEnds.Remove(start);
            if (line_right != null) {
                chainEnds.Remove(end);
                // When only the end point matched, or the chain found there is longer, the roles
                // are exchanged. line_left is then always a found chain and, when both ends
                // matched, the longer one, which keeps the copying in the join step short.
                if ((line_left == null) || (line_left.PointCount() < line_right.PointCount())) {
                    // swap so the left line is longer or same length
                    ChartMath.a<long>(ref start, ref end);
                    ChartMath.a<PointChain>(ref line_left, ref line_right);
                }
            }

            // A zero-length edge leaves a one-point chain registered under that point.
            if (start == end) {
                // Zero length line (x0 = x1 and y0 = y1).
                // Create a new line if not already exists
                if (line_left == null) {
                    line_left = new PointChain();
                    line_left.AppendPoint(start);
                    chains.Add(line_left);
                }
                chainEnds.Add(start, line_left);
            } else if (line_left == null) {
                // No lines to join - create a new line
                line_left = new PointChain();
                line_left.AppendPoint(start);
                line_left.AppendPoint(end);
                chains.Add(line_left);
                chainEnds.Add(start, line_left);
                chainEnds.Add(end, line_left);
            } else if (line_right == null) {
                // line_left is connected on the right
                chainEnds.Add(end, line_left);
                // The new point goes on the side where start was, so the chain keeps its order and
                // end becomes the open end.
                if (line_left.FirstPoint() == start)
                    line_left.PrependPoint(end);
                else
                    line_left.AppendPoint(end);

                // A one-point chain had start as both of its ends; after growing to two points
                // start is still open, so it is put back.
                if (line_left.PointCount() == 2)
                    chainEnds.Add(start, line_left);
            } else if (line_left == line_right) {
                // Close the line (by joining both ends together.)
                if (line_left.FirstPoint() == start)
                    line_left.PrependPoint(end);
                else
                    line_left.AppendPoint(end);
            } else {
                // Join two lines

                // line_left (usually) is longer or same length
                if (line_left.PointCount() == 1)
                    chainEnds.Add(start, line_left);

                // join line_right to line_left
                if (line_left.FirstPoint() == start) {
                    // line_right is copied in the order that puts its end point next to start. For
                    // example, left [S, ...] and right [E, F] give [F, E, S, ...].
                    if (line_right.FirstPoint() == end) {
                        for (int i = line_right.headIndex; i < line_right.tailIndex; ++i)
                            line_left.PrependPoint(line_right.points[i]);
                    } else {
                        for (int i = line_right.tailIndex - 1; i >= line_right.headIndex; --i)
                            line_left.PrependPoint(line_right.points[i]);
                    }
                    // The far end of line_right is now an end of line_left, so its map entry is
                    // redirected away from line_right.
                    chainEnds[line_left.FirstPoint()] = line_left;
                } else {
                    if (line_right.FirstPoint() == end) {
                        for (int i = line_right.headIndex; i < line_right.tailIndex; ++i)
                            line_left.AppendPoint(line_right.points[i]);
                    } else {
                        for (int i = line_right.tailIndex - 1; i >= line_right.headIndex; --i)
                            line_left.AppendPoint(line_right.points[i]);
                    }
                    chainEnds[line_left.LastPoint()] = line_left;
                }
                // delete line_right as line_left supersede it
                chains.Remove(line_right);
            }
        }

        //
        // Draw the lines
        //
        internal void DrawChains(DrawArea d, double offsetX, double offsetY, int lineColor, int lineStyle, double tolerance, bool swapXY, bool reverse) {
            // Chains with fewer than two points, left by zero-length edges that were never
            // extended, are skipped.
            int index = 0;
            while (index < chains.Count) {
                PointChain chain = chains[index];
                ++index;
                if (chain.PointCount() < 2)
                    continue;

                // Convert x, y from long storage to actual floating point array
                double[] xCoor = new double[chain.PointCount()];
                double[] yCoor = new double[xCoor.Length];
                for (int j = xCoor.Length - 1; j >= 0; --j) {
                    long point = chain.points[j + chain.headIndex];
                    // Each key is unpacked by sign-extending its halves and dividing by 16, then
                    // shifted by the offset.
                    xCoor[j] = offsetX + ((int)((point >> 32) & 0xFFFFFFFFL) / 16.0);
                    yCoor[j] = offsetY + ((int)(point & 0xFFFFFFFFL) / 16.0);
                }

                // Rotation
                if (swapXY) {
                    // Rotate by 90 - swap x and y
                    double[] t = xCoor;
                    xCoor = yCoor;
                    yCoor = t;
                }

                if (reverse) {
                    // Reverse the order of the points
                    Array.Reverse(xCoor);
                    Array.Reverse(yCoor);
                }

                // Simplify the path
                int count = yCoor.Length;
                // With a positive tolerance, SimplifyPath returns how many leading points remain
                // to be drawn.
                if (tolerance > 0)
                    count = ChartHelpers.SimplifyPath(xCoor, yCoor, 0, xCoor.Length - 1, tolerance);

                // Draw the line
                if ((count > 2) && xCoor[0] == xCoor[count - 1] && yCoor[0] == yCoor[count - 1]) {
                    // Closed line - join the two ends
                    d.DrawRawLine(xCoor[count - 2], yCoor[count - 2], xCoor[0], yCoor[0], lineStyle);
                } else {
                    // Open line
                    d.FinishDrawing();
                }
                // A closed chain, one with more than two points whose first and last points are
                // equal after simplification, gets an extra d.DrawRawLine call with the point before
                // the last and the first point; an open one calls d.FinishDrawing() instead. Each
                // consecutive pair is then passed to d.DrawLineColored with the line color and style.
                for (int i = 1; i < count; ++i)
                    d.DrawLineColored(xCoor[i - 1], yCoor[i - 1], xCoor[i], yCoor[i], lineColor, lineStyle);
            }
        }

        // A chain of points that can grow at both ends
        protected class PointChain {
            internal PointChain() {
            }

            /// <summary>
            /// Points live in points[headIndex..tailIndex); prepending moves headIndex down and
            /// grows the array when headIndex reaches 0.
            /// </summary>
            internal void PrependPoint(long point) {
                if (headIndex <= 0)
                    Grow();
                points[--headIndex] = point;
            }

            internal void AppendPoint(long point) {
                if (tailIndex >= points.Length)
                    Grow();
                points[tailIndex++] = point;
            }

            internal long FirstPoint() {
                return points[headIndex];
            }

            internal long LastPoint() {
                return points[tailIndex - 1];
            }

            internal int PointCount() {
                return tailIndex - headIndex;
            }

            private void Grow() {
                // Doubles the array and recentres the points; for example, 100 points in 100 slots
                // move to slots 50..149 of 200, leaving room at both ends.
                long[] newPoints = new long[points.Length * 2];
                int newHead = (newPoints.Length - PointCount()) / 2;
                Array.Copy(points, headIndex, newPoints, newHead, PointCount());
                tailIndex = newHead + PointCount();
                headIndex = newHead;
                points = newPoints;
            }

            /// <summary>
            /// Starts with 100 slots and both indices at 50, so an empty chain can grow 50 points
            /// in either direction before Grow runs.
            /// </summary>
            internal long[] points = new long[100];
            internal int headIndex = 50;
            internal int tailIndex = 50;
        }
    }
}
