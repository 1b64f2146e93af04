/*
 * Checks the chart library's data sources against fixed inputs: a seeded price simulator over a
 * date range, random tables and series built column by column, a data accelerator that reduces a
 * long series to the points a view port needs, and a database table read from an in-memory SQLite
 * query or from a filtered, sorted DataView. Each test builds its own inputs, and the only shared
 * state is the Epoch constant, which turns DateTime values into chart seconds. Seeds are passed
 * explicitly, so equal seeds give equal output and the checks on counts and ranges are repeatable.
 */
using System.Data;
using ChartDirector;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ChartDirector.Tests
{
    /// <summary>
    /// The data helpers: simulated prices, random tables and series, data reduction for a view
    /// port, and database columns.
    /// </summary>
    public class DataHelperTests
    {
        /// <summary>
        /// Chart time counts seconds from 1 January of year 1. Seconds measures from this origin to
        /// state the expected numbers of a date column read from a table.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1, 1, 1);

        /// <summary>
        /// Converts a date to fractional seconds since Epoch; for example, 00:01 on 1 January of
        /// year 1 gives 60.
        /// </summary>
        private static double Seconds(DateTime t)
        {
            return (t - Epoch).TotalSeconds;
        }

        [Fact]
        public void FinanceSimulatorGivesDailyBarsOnTradingDays()
        {
            // The first argument seeds the random bars, so the same value gives the same series,
            // as the checks at the end of this test show.
            FinanceSimulator sim = new FinanceSimulator(100, new DateTime(2024, 1, 1), new DateTime(2024, 1, 31), 86400);
            DateTime[] t = sim.getTimeStamps();
            double[] high = sim.getHighData();
            double[] low = sim.getLowData();
            double[] open = sim.getOpenData();
            double[] close = sim.getCloseData();
            double[] vol = sim.getVolData();

            // 1 January 2024 is a Monday; the bars are the 22 weekdays up to the 30th, at 9:30am.
            Assert.Equal(22, t.Length);
            Assert.Equal(new DateTime(2024, 1, 1, 9, 30, 0), t[0]);
            Assert.Equal(new DateTime(2024, 1, 5, 9, 30, 0), t[4]);
            Assert.Equal(new DateTime(2024, 1, 8, 9, 30, 0), t[5]);
            Assert.Equal(new DateTime(2024, 1, 30, 9, 30, 0), t[21]);
            Assert.All(t, d => Assert.True(d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday));

            // The series opens at 1000. Each bar's high and low must bracket its open and close,
            // and the volume and the open-to-close move stay inside the bounds asserted here.
            Assert.Equal(1000, open[0]);
            for (int i = 0; i < t.Length; ++i)
            {
                Assert.True(high[i] >= Math.Max(open[i], close[i]), "high " + i);
                Assert.True(low[i] <= Math.Min(open[i], close[i]), "low " + i);
                Assert.InRange(vol[i], 500000, 2500000);
                Assert.InRange(close[i] - open[i], -20, 20);
            }
            // Rules out a flat series in which every close equals the first open, which would pass
            // the bracket checks trivially.
            Assert.Contains(close, c => c != open[0]);

            // The same seed repeats the series; another seed does not.
            FinanceSimulator again = new FinanceSimulator(100, new DateTime(2024, 1, 1), new DateTime(2024, 1, 31), 86400);
            Assert.Equal(close, again.getCloseData());
            Assert.Equal(vol, again.getVolData());
            FinanceSimulator other = new FinanceSimulator(101, new DateTime(2024, 1, 1), new DateTime(2024, 1, 31), 86400);
            // The whole arrays are compared, so this passes if any single close differs between
            // seeds 100 and 101.
            Assert.NotEqual(close, other.getCloseData());
        }

        [Fact]
        public void FinanceSimulatorAlignsWeeklyBarsOnMondays()
        {
            // Wednesday 3 January: the first weekly bar is Monday 8 January at midnight.
            FinanceSimulator sim = new FinanceSimulator("MSFT", new DateTime(2024, 1, 3), new DateTime(2024, 2, 5), 604800);
            DateTime[] t = sim.getTimeStamps();
            // Weekly bars step 604800 seconds from the first Monday. The end date, 5 February, is
            // itself a Monday and appears as the last bar, so the end of the range is inclusive.
            Assert.Equal(new[] { new DateTime(2024, 1, 8), new DateTime(2024, 1, 15), new DateTime(2024, 1, 22), new DateTime(2024, 1, 29), new DateTime(2024, 2, 5) }, t);
        }

        [Fact]
        public void RanTableFillsDateAndValueColumnsAndSelectsADateRange()
        {
            // Seed 9, three columns and ten rows; the ten rows hold the dates listed in days.
            RanTable table = new RanTable(9, 3, 10);
            // Friday 5 January, one day apart, weekdays only.
            table.setDateCol(0, new DateTime(2024, 1, 5), 86400, true);
            // Column 1 gets random values; with the bounds 20 and 10, every value falls between 10
            // and 20, as asserted.
            table.setCol(1, 20, 10);
            // Column 2 is a random walk: it starts at 100, moves by -5 to 5 at each step, and
            // stays within 90 to 110.
            table.setCol(2, 100, -5, 5, 90, 110);

            // NTime turns the stored chart seconds back into DateTime values.
            DateTime[] dates = Chart.NTime(table.getCol(0));
            int[] days = { 5, 8, 9, 10, 11, 12, 15, 16, 17, 18 };
            Assert.Equal(days.Select(d => new DateTime(2024, 1, d)).ToArray(), dates);
            Assert.All(table.getCol(1), v => Assert.InRange(v, 10, 20));
            double[] walk = table.getCol(2);
            // The walk's first value is its start value itself.
            Assert.Equal(100, walk[0]);
            for (int i = 1; i < walk.Length; ++i)
            {
                Assert.InRange(walk[i], 90, 110);
                Assert.InRange(walk[i] - walk[i - 1], -5, 5);
            }

            double[] values = table.getCol(1);
            // selectDate keeps the rows whose column 0 date lies in the range, with both ends
            // included, returns their count, and narrows every column in place. The range 9 to 12
            // January keeps rows 2 to 5, so column 1 becomes values.Skip(2).Take(4).
            Assert.Equal(4, table.selectDate(0, new DateTime(2024, 1, 9), new DateTime(2024, 1, 12)));
            Assert.Equal(new[] { 9, 10, 11, 12 }.Select(d => new DateTime(2024, 1, d)).ToArray(), Chart.NTime(table.getCol(0)));
            Assert.Equal(values.Skip(2).Take(4).ToArray(), table.getCol(1));

            // A range before the first date keeps no row.
            RanTable early = new RanTable(9, 1, 10);
            early.setDateCol(0, new DateTime(2024, 1, 5), 86400, true);
            // The count is 0 because the first date, 5 January, lies after the range's end on 3
            // January.
            Assert.Equal(0, early.selectDate(0, new DateTime(2024, 1, 1), new DateTime(2024, 1, 3)));

            // The HLOC columns without limits are those with both limits open.
            RanTable open = new RanTable(5, 4, 50);
            open.setHLOCCols(0, 10, -20, 20);
            RanTable unlimited = new RanTable(5, 4, 50);
            // Limits of minus and plus 1e308 never bind. With the same seed, 5, both tables
            // therefore draw the same numbers, and every column matches.
            unlimited.setHLOCCols(0, 10, -20, 20, -1e308, 1e308);
            for (int col = 0; col < 4; ++col)
                Assert.Equal(unlimited.getCol(col), open.getCol(col));
        }

        [Fact]
        public void WeekDayOnlyStepsOfWholeWeeksFromAWeekendGoOnToMonday()
        {
            // From Saturday 6 January a week's step keeps the Saturday, so the next date is the
            // Monday after it.
            DateTime[] expected = { new DateTime(2024, 1, 6), new DateTime(2024, 1, 15), new DateTime(2024, 1, 22) };
            DateTime[] series = null;
            RanTable table = new RanTable(1, 1, 3);
            // The work runs on a task with a 10 second wait, so a date loop that never leaves the
            // weekend fails the test instead of hanging it.
            Assert.True(Task.Run(() =>
            {
                // RanSeries and RanTable step weekday-only dates in the same way, so both must
                // give the same three dates.
                series = new RanSeries(1).getDateSeries(3, new DateTime(2024, 1, 6), 604800, true);
                table.setDateCol(0, new DateTime(2024, 1, 6), 604800, true);
            }).Wait(10000), "the steps never leave the weekend");
            Assert.Equal(expected, series);
            Assert.Equal(expected, Chart.NTime(table.getCol(0)));

            // Shorter steps go on by whole steps: hourly from Friday 23:00 gives Monday midnight.
            Assert.Equal(new[] { new DateTime(2024, 1, 5, 23, 0, 0), new DateTime(2024, 1, 8), new DateTime(2024, 1, 8, 1, 0, 0) },
                new RanSeries(1).getDateSeries(3, new DateTime(2024, 1, 5, 23, 0, 0), 3600, true));
        }

        [Fact]
        public void RanSeriesGivesValuesInRangeAndCalendarMonths()
        {
            RanSeries series = new RanSeries(3);
            double[] v = series.getSeries(50, -1, 1);
            Assert.Equal(50, v.Length);
            Assert.All(v, x => Assert.InRange(x, -1, 1));
            // More than 40 distinct values out of 50 shows that the values really vary; the next
            // assertion shows that a fresh RanSeries with seed 3 repeats them exactly.
            Assert.True(v.Distinct().Count() > 40);
            Assert.Equal(v, new RanSeries(3).getSeries(50, -1, 1));

            // 2592000 seconds steps by calendar month: 31 January plus a month is 31 February,
            // which rolls on to 2 March in the leap year 2024.
            DateTime[] months = series.getDateSeries(3, new DateTime(2024, 1, 31), 2592000);
            Assert.Equal(new[] { new DateTime(2024, 1, 31), new DateTime(2024, 3, 2), new DateTime(2024, 4, 2) }, months);
        }

        [Fact]
        public void DataAcceleratorReducesASeriesForTheViewPort()
        {
            // 10000 points of a saw tooth: y = x mod 100.
            double[] x = new double[10000];
            double[] y = new double[10000];
            for (int i = 0; i < x.Length; ++i)
            {
                x[i] = i;
                y[i] = i % 100;
            }
            // The accelerator takes the x values once, and each series is added under a name.
            // setSubsetRange picks the x window 2000 to 3000, and the reduced output checked here
            // has between 100 and 500 points.
            DataAccelerator acc = new DataAccelerator(x);
            acc.setDataSeries("saw", y);
            acc.setSubsetRange(2000, 3000, 100);

            double[] rx = acc.GetSeriesData("saw", 0);
            double[] ry = acc.GetSeriesValues("saw", 0);
            // The x and y results for the series are returned separately and must pair up one to
            // one.
            Assert.Equal(rx.Length, ry.Length);
            Assert.InRange(rx.Length, 100, 500);
            // The asserted ranges let the first and last kept points lie up to 16 outside the
            // window on either side.
            Assert.InRange(rx[0], 1984, 2000);
            Assert.InRange(rx[rx.Length - 1], 3000, 3016);
            for (int i = 0; i < rx.Length; ++i)
            {
                // Every kept point is a real point of the series, in x order.
                Assert.Equal(rx[i] % 100, ry[i]);
                if (i > 0)
                {
                    Assert.True(rx[i] > rx[i - 1]);
                }
            }
            // The peak and the trough of every tooth in the window are kept.
            for (int tooth = 2000; tooth < 3000; tooth += 100)
            {
                // Each tooth climbs to y 99 at x tooth + 99 and drops to y 0 at x tooth + 100, so
                // both extremes must survive the reduction.
                Assert.Contains(tooth + 99.0, rx);
                Assert.Contains(tooth + 100.0, rx);
            }

            // A narrow window is below the first reduction level and comes back whole.
            acc.setSubsetRange(2000.5, 2010.5, 100);
            // The result runs from x 2000, just below the window's start, through x 2010: eleven
            // raw values.
            Assert.Equal(Enumerable.Range(2000, 11).Select(i => (double)(i % 100)).ToArray(), acc.GetSeriesValues("saw", 0));
            // An x inside the current window comes back unchanged, while 10, far below the window,
            // comes back as 2000.
            Assert.Equal(2005.5, acc.GetClampedIndex(2005.5));
            Assert.Equal(2000, acc.GetClampedIndex(10));
        }

        [Fact]
        public void DBTableReadsColumnsFromAQueryAndADataView()
        {
            // An in-memory SQLite database lives only while this connection is open, so every
            // query runs inside this using block.
            using (SqliteConnection db = new SqliteConnection("Data Source=:memory:"))
            {
                db.Open();
                using (SqliteCommand create = db.CreateCommand())
                {
                    create.CommandText = "CREATE TABLE prices (price REAL, qty INTEGER, day TEXT, name TEXT)";
                    create.ExecuteNonQuery();
                }
                // Each row leaves a different column NULL, so the NULL handling of each column is
                // checked separately.
                object[][] rows =
                {
                    new object[] { 1.5, 10L, "2024-01-02 03:04:05", "a" },
                    new object[] { DBNull.Value, 20L, DBNull.Value, "b" },
                    new object[] { -2.25, DBNull.Value, "2024-03-01 00:00:00", "c" },
                };
                foreach (object[] row in rows)
                {
                    using (SqliteCommand insert = db.CreateCommand())
                    {
                        insert.CommandText = "INSERT INTO prices VALUES ($p, $q, $d, $n)";
                        insert.Parameters.AddWithValue("$p", row[0]);
                        insert.Parameters.AddWithValue("$q", row[1]);
                        insert.Parameters.AddWithValue("$d", row[2]);
                        insert.Parameters.AddWithValue("$n", row[3]);
                        insert.ExecuteNonQuery();
                    }
                }

                // Through the data reader: numbers stay numbers and NULL is NoValue.
                DBTable fromReader;
                using (SqliteCommand query = db.CreateCommand())
                {
                    query.CommandText = "SELECT price, qty, name FROM prices ORDER BY name";
                    using (IDataReader reader = query.ExecuteReader())
                    {
                        // The columns are checked after the reader is disposed, so DBTable must
                        // hold on to the values it read.
                        fromReader = new DBTable(reader);
                    }
                }
                // ORDER BY name fixes the row order a, b, c, so the NULL price of row b shows up
                // second, as Chart.NoValue.
                Assert.Equal(new[] { 1.5, Chart.NoValue, -2.25 }, fromReader.getCol(0));
                // The integers 10 and 20 compare as doubles, and the NULL qty of row c becomes
                // NoValue.
                Assert.Equal(new[] { 10, 20, Chart.NoValue }, fromReader.getCol(1));
                Assert.Equal(new[] { "a", "b", "c" }, fromReader.getColAsString(2));

                // Through a DataView of a typed table: dates become chart time, and the view's
                // filter and order are what is read.
                DataTable table = new DataTable();
                // Typed columns make DataTable.Load parse the SQLite TEXT dates into DateTime
                // values, which DBTable then turns into chart seconds.
                table.Columns.Add("day", typeof(DateTime));
                table.Columns.Add("price", typeof(double));
                using (SqliteCommand query = db.CreateCommand())
                {
                    query.CommandText = "SELECT day, price FROM prices";
                    using (IDataReader reader = query.ExecuteReader())
                    {
                        table.Load(reader);
                    }
                }
                // The filter drops row b, whose day is NULL. Sorting by price puts -2.25 (1 March)
                // before 1.5 (2 January), which is the order the assertions expect.
                DataView view = new DataView(table, "day IS NOT NULL", "price ASC", DataViewRowState.CurrentRows);
                DBTable fromView = new DBTable(view);
                Assert.Equal(new[] { Seconds(new DateTime(2024, 3, 1)), Seconds(new DateTime(2024, 1, 2, 3, 4, 5)) }, fromView.getCol(0));
                Assert.Equal(new[] { new DateTime(2024, 3, 1), new DateTime(2024, 1, 2, 3, 4, 5) }, fromView.getColAsDateTime(0));
                Assert.Equal(new[] { -2.25, 1.5 }, fromView.getCol(1));
            }
        }
    }
}
