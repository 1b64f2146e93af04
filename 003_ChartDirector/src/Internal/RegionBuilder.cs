using System;

namespace ChartDirector.Internal
{
    internal class RegionBuilder
    {
        protected System.Collections.Generic.List<PointChain> Chains = new System.Collections.Generic.List<PointChain>();
        private System.Collections.Generic.Dictionary<long, PointChain> chainByEnd = new System.Collections.Generic.Dictionary<long, PointChain>();

        internal RegionBuilder() { }

        internal void Clear()
        {
            Chains.Clear();
            chainByEnd.Clear();
        }

        internal void AddSegment(double x1, double y1, double x2, double y2)
        {
            // Two positions that are too close are treated as the same point for line geometry generation
            // purposes, as it is not meaningful to draw lines with length less than 0.0625 pixels.
            // So we use 1/16 as the unit for integer calculation.
            long startKey = (((long)ArrayUtil.g(x1 * 16)) << 32) + ArrayUtil.g(y1 * 16);
            long endKey = (((long)ArrayUtil.g(x2 * 16)) << 32) + ArrayUtil.g(y2 * 16);
            PointChain startChain = ArrayUtil.a<long, PointChain>(chainByEnd, startKey, null);
            PointChain endChain = ArrayUtil.a<long, PointChain>(chainByEnd, endKey, null);
            if (startChain != null) { chainByEnd.Remove(startKey); }
            if (endChain != null)
            {
                chainByEnd.Remove(endKey);
                if ((startChain == null) || (startChain.Count() < endChain.Count())) { ArrayUtil.a(ref startKey, ref endKey); ArrayUtil.a(ref startChain, ref endChain); }
            }
            if (startKey == endKey)
            {
                // Start point and end point round to same integer location
                // Just remember first such point
                if (startChain == null)
                {
                    // Create new chain
                    startChain = new PointChain();
                    startChain.AppendPoint(startKey);
                    Chains.Add(startChain);
                }
                chainByEnd.Add(startKey, startChain);
            }
            else if (startChain == null)
            {
                // Is a new chain
                startChain = new PointChain();
                startChain.AppendPoint(startKey);
                startChain.AppendPoint(endKey);
                Chains.Add(startChain);
                chainByEnd.Add(startKey, startChain);
                chainByEnd.Add(endKey, startChain);
            }
            else if (endChain == null)
            {
                // End point is new - extend start or end of startChain to include it
                chainByEnd.Add(endKey, startChain);
                if (startChain.Head() == startKey) { startChain.PrependPoint(endKey); }
                else { startChain.AppendPoint(endKey); }
                if (startChain.Count() == 2) { chainByEnd.Add(startKey, startChain); }
            }
            else if (startChain == endChain)
            {
                // Start and end points connect to opposite ends of the same chain - ring is completed
                if (startChain.Head() == startKey) { startChain.PrependPoint(endKey); }
                else { startChain.AppendPoint(endKey); }
            }
            else
            {
                // Both ends of the segment are connected, and those ends are two separate chains - need to combine them.
                if (startChain.Count() == 1) { chainByEnd.Add(startKey, startChain); }
                if (startChain.Head() == startKey)
                {
                    if (endChain.Head() == endKey)
                    { // Link endChain points to start of startChain
                        for (int i = endChain.Start; i < endChain.End; i++) { startChain.PrependPoint(endChain.Points[i]); }
                    }
                    else
                    { // Link endChain points in reverse order to start of startChain
                        for (int i = endChain.End - 1; i >= endChain.Start; --i) { startChain.PrependPoint(endChain.Points[i]); }
                    }
                    chainByEnd[startChain.Head()] = startChain;
                }
                else
                {
                    if (endChain.Head() == endKey)
                    { // Link endChain points to end of startChain
                        for (int i = endChain.Start; i < endChain.End; i++) { startChain.AppendPoint(endChain.Points[i]); }
                    }
                    else
                    { // Link endChain points in reverse order to end of startChain
                        for (int i = endChain.End - 1; i >= endChain.Start; --i) { startChain.AppendPoint(endChain.Points[i]); }
                    }
                    chainByEnd[startChain.Tail()] = startChain;
                }
                Chains.Remove(endChain);
            }
        }

        internal void Draw(DrawArea area, double offsetX, double offsetY, int lineColor, int lineStyle, double tolerance, bool swapXY, bool reverse)
        {
            for (int i = 0; i < Chains.Count; ++i)
            {
                PointChain chain = Chains[i];
                if (chain.Count() >= 2)
                {
                    double[] xs = new double[chain.Count()];
                    double[] ys = new double[xs.Length];
                    for (int j = chain.Count() - 1; j >= 0; --j)
                    {
                        long key = chain.Points[j + chain.Start];
                        xs[j] = offsetX + ((int)((key >> 32) & 0xffffffffL)) / 16.0;
                        ys[j] = offsetY + ((int)(key & 0xffffffffL)) / 16.0;
                    }
                    if (swapXY)
                    {
                        double[] temp = xs; xs = ys; ys = temp;
                    }
                    if (reverse)
                    {
                        Array.Reverse(xs); Array.Reverse(ys);
                    }
                    int count = ys.Length;
                    if (tolerance > 0) { count = GeometryUtil.b(xs, ys, 0, xs.Length - 1, tolerance); }
                    if ((count > 2) && (xs[0] == xs[count - 1]) && (ys[0] == ys[count - 1]))
                    {
                        area.DrawRawLine(xs[count - 2], ys[count - 2], xs[0], ys[0], lineStyle);
                    }
                    else
                    {
                        area.FinishDrawing();
                    }
                    for (int k = 1; k < count; ++k)
                    {
                        area.DrawLineColored(xs[k - 1], ys[k - 1], xs[k], ys[k], lineColor, lineStyle);
                    }
                }
            }
        }

        protected class PointChain
        {
            internal long[] Points = new long[100];
            internal int Start = 50;
            internal int End = 50;

            private void Grow()
            {
                long[] newPoints = new long[Points.Length * 2];
                int newStart = (newPoints.Length - this.Count()) / 2;
                Array.Copy(Points, Start, newPoints, newStart, this.Count());
                End = newStart + this.Count();
                Start = newStart;
                Points = newPoints;
            }

            internal void PrependPoint(long point)
            {
                if (Start <= 0) { Grow(); }
                Points[--Start] = point;
            }

            internal void AppendPoint(long point)
            {
                if (End >= Points.Length) { Grow(); }
                Points[End++] = point;
            }

            internal long Head() { return Points[Start]; }

            internal long Tail() { return Points[End - 1]; }

            internal int Count() { return End - Start; }
        }
    }
}
