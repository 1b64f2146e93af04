/*
 * Reduces one y series to coarser and coarser index lists, so a large series can be drawn from few
 * points. Each level groups points into x cells of width CellSize and keeps, for each cell, its
 * first, highest, lowest and last points in index order; level 0 is null and stands for the raw
 * data. Update rebuilds each level from the one below it, then adds levels, doubling the cell size
 * each time, until the top level holds no more than MinAcceleratedLength indexes. Query picks a
 * level by the requested cell size and reads the chosen values at that level's indexes.
 */
using System;
using System.Collections.Generic;
using ChartDirector.Internal;

namespace ChartDirector
{
    public partial class DataAccelerator
    {
        private class SeriesAccelerator
        {
            private double[] yValues;
            private int length;
            /// <summary>
            /// Cell number given to points whose x or y equals 1.7e+308, which Build treats as
            /// missing; consecutive missing points share this cell and collapse to one entry.
            /// </summary>
            private const int NoCell = -2147483647;
            private List<AcceleratorLevel> levels = new List<AcceleratorLevel>();

            internal SeriesAccelerator()
            {
                // Slot 0 is a null level meaning the unreduced data; when FindLevel returns it,
                // Query slices the raw values.
                levels.Add(null);
            }

            /// <summary>
            /// A null yData keeps the stored y array, which is how extendLength grows every series
            /// without passing new data. Existing levels are rebuilt bottom up because each level
            /// reads its parent's indexes.
            /// </summary>
            internal void Update(double[] xData, double[] yData, int count)
            {
                if (yData != null)
                {
                    yValues = yData;
                }
                length = (count = Math.Min(count, ArrayUtil.a(yValues)));
                int i;
                for (i = 1; i < levels.Count; i++)
                {
                    levels[i].Build(levels[i - 1], count, xData, yValues);
                }
                AcceleratorLevel level = levels[levels.Count - 1];
                // New levels are added while the top level (or, when there is none, the raw count)
                // has more than MinAcceleratedLength entries. The first cell is four average x
                // gaps wide: 10001 points spanning x 0 to 10000 give 4.0, then 8.0, 16.0 and so
                // on.
                while (((level == null) ? count : level.GetIndexCount()) > MinAcceleratedLength)
                {
                    AcceleratorLevel next = new AcceleratorLevel
                    {
                        CellSize = (level == null) ? (Math.Abs(xData[count - 1] - xData[0]) / (double)(count - 1) * 4.0) : (level.CellSize * 2.0)
                    };
                    next.Build(level, count, xData, yValues);
                    levels.Add(level = next);
                }
            }

            /// <summary>
            /// Returns the coarsest level whose CellSize does not exceed cellSize, relying on sizes
            /// rising with the level number. With sizes 4, 8 and 16, a request of 10 returns the 8
            /// level; a request below 4 returns the null raw level.
            /// </summary>
            private AcceleratorLevel FindLevel(double cellSize)
            {
                for (int i = 1; i < levels.Count; i++)
                {
                    if (levels[i].CellSize > cellSize)
                    {
                        return levels[i - 1];
                    }
                }
                return levels[levels.Count - 1];
            }

            internal double[] Query(int start, int end, double cellSize, double[] values)
            {
                if (values == null)
                {
                    values = yValues;
                }
                AcceleratorLevel level = FindLevel(cellSize);
                if (level == null)
                {
                    // Raw path: it takes end - start values from start, so end is exclusive here,
                    // while Extract includes both ends.
                    return Chart.arraySlice(values, start, end - start);
                }
                return level.Extract(start, end, values);
            }

            internal double GetValue(int index)
            {
                if (!ArrayUtil.a(length, index))
                {
                    // 1.7e+308 is the missing-value marker used throughout this code; it is
                    // returned when the index check against length fails.
                    return 1.7e+308;
                }
                return yValues[index];
            }

            private class AcceleratorLevel
            {
                internal double CellSize;
                private List<int> indexes = new List<int>();
                /// <summary>
                /// resumeIndex is the position, in the parent's list, of the first point of the
                /// last cell still open; committedCount is how many indexes belong to closed cells.
                /// Together they let Build rescan only from the open cell after data is appended.
                /// </summary>
                private int resumeIndex;
                private int committedCount;

                internal int GetIndexCount()
                {
                    return indexes.Count;
                }

                internal void Build(AcceleratorLevel parent, int length, double[] xData, double[] yData)
                {
                    // Without a parent the walk covers the raw indexes 0..length-1; with one it
                    // walks the parent's kept indexes, so each level thins the level below it.
                    List<int> parentIndexes = (parent == null) ? null : parent.indexes;
                    int count = (parentIndexes == null) ? length : parentIndexes.Count;
                    if (count <= 0)
                    {
                        return;
                    }
                    double scale = 1.0 / CellSize;
                    double xOrigin = xData[0];
                    int none = -1;
                    int firstIndex = none;
                    int lastIndex = none;
                    int peakIndex = none;
                    int troughIndex = none;
                    int prevCell = NoCell;
                    // Drops the entries the previous Build wrote for its trailing open cell; they
                    // are recomputed starting from resumeIndex.
                    if (committedCount < indexes.Count)
                    {
                        indexes.RemoveRange(committedCount, indexes.Count - committedCount);
                    }
                    // prevCell is restored from the point before resumeIndex, so the open cell's
                    // first point is seen as a cell change and the adjacency test gives the same
                    // result as on the first pass.
                    if (ArrayUtil.b(1, resumeIndex, count))
                    {
                        int prevPoint = (parentIndexes != null) ? parentIndexes[resumeIndex - 1] : (resumeIndex - 1);
                        double prevX = xData[prevPoint];
                        double prevY = yData[prevPoint];
                        prevCell = ((prevX == 1.7e+308) || (prevY == 1.7e+308)) ? NoCell : ((int)((prevX - xOrigin) * scale));
                    }
                    for (int i = resumeIndex; i < count; i++)
                    {
                        int point = (parentIndexes != null) ? parentIndexes[i] : i;
                        double x = xData[point];
                        double y = yData[point];
                        // Truncating (x - x of point 0) / CellSize gives the cell number; with
                        // CellSize 4, x 0..3 map to cell 0 and x 4..7 to cell 1.
                        int cell = (x == 1.7e+308 || y == 1.7e+308) ? NoCell : ((int)((x - xOrigin) * scale));
                        // Inside a cell only the extremes and the last point are tracked; a run of
                        // missing points keeps only its first point.
                        if (cell == prevCell)
                        {
                            if (cell != NoCell)
                            {
                                if (y > yData[peakIndex])
                                {
                                    peakIndex = point;
                                }
                                if (y < yData[troughIndex])
                                {
                                    troughIndex = point;
                                }
                                lastIndex = point;
                            }
                            continue;
                        }
                        // When cells are adjacent, the old cell's last point and the new cell's
                        // first point are dropped. Across a gap of cells, or next to a missing
                        // point, both are kept.
                        bool adjacent = cell != NoCell && prevCell != NoCell && Math.Abs(cell - prevCell) <= 1;
                        if (firstIndex >= 0)
                        {
                            indexes.Add(firstIndex);
                        }
                        if (prevCell != NoCell && lastIndex >= 0)
                        {
                            // Peak and trough are ordered by index so the kept indexes stay
                            // ascending, which the binary search in FindPosition needs; afterwards
                            // peakIndex is the earlier one and troughIndex the later.
                            int later = troughIndex;
                            int earlier = peakIndex;
                            if (later < earlier)
                            {
                                troughIndex = earlier;
                                earlier = (peakIndex = later);
                            }
                            if (firstIndex != earlier)
                            {
                                indexes.Add(earlier);
                            }
                            if (earlier != troughIndex)
                            {
                                indexes.Add(troughIndex);
                            }
                            if (!adjacent && troughIndex != lastIndex)
                            {
                                indexes.Add(lastIndex);
                            }
                        }
                        int current = point;
                        troughIndex = (peakIndex = (lastIndex = (firstIndex = current)));
                        // The open cell begins at i; a later Build resumes from here.
                        resumeIndex = i;
                        if (adjacent)
                        {
                            firstIndex = -1;
                        }
                        prevCell = cell;
                    }
                    // Everything before this point belongs to closed cells; the open cell's
                    // entries are added next and are removed again by the next Build.
                    committedCount = indexes.Count;
                    // Worked example, CellSize 4, x 0..5, y 3,9,1,5,7,2: the loop emits 0, then 1
                    // (peak), then 2 (trough), and skips 3 because cell 1 is adjacent; this flush
                    // adds 4 and 5, giving 0,1,2,4,5. The final cell always keeps its last point,
                    // and a trailing missing run adds nothing.
                    if (prevCell != NoCell && lastIndex >= 0)
                    {
                        int later = troughIndex;
                        int earlier = peakIndex;
                        if (later < earlier)
                        {
                            troughIndex = earlier;
                            earlier = (peakIndex = later);
                        }
                        if (firstIndex >= 0)
                        {
                            indexes.Add(firstIndex);
                        }
                        if (firstIndex != earlier)
                        {
                            indexes.Add(earlier);
                        }
                        if (earlier != troughIndex)
                        {
                            indexes.Add(troughIndex);
                        }
                        if (troughIndex != lastIndex)
                        {
                            indexes.Add(lastIndex);
                        }
                    }
                }

                /// <summary>
                /// Maps the raw start and end to positions in indexes, widening them with floor and
                /// ceiling, and returns the values at every kept index in between, both ends
                /// included. With indexes 0,1,2,4,5, start 3 gives 2.5 and floors to 2, and end 5
                /// gives 4, so values 2, 4 and 5 are returned. An empty level yields null.
                /// </summary>
                internal double[] Extract(int start, int end, double[] values)
                {
                    start = (int)Math.Floor(DataAccelerator.FindPosition(indexes, start));
                    end = (int)Math.Ceiling(DataAccelerator.FindPosition(indexes, end));
                    if (start < 0 || end < 0)
                    {
                        return null;
                    }
                    double[] array = new double[end - start + 1];
                    for (int i = 0; i < array.Length; i++)
                    {
                        array[i] = values[indexes[start++]];
                    }
                    return array;
                }
            }
        }
    }
}
