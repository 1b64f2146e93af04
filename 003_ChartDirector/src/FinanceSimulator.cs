/*
 * Builds simulated price bars. The constructor lists the bar times between a start and an end for
 * the given resolution, then fills a five-column RanTable with one row per time: columns 0 to 3
 * hold high, low, open and close, and column 4 holds volume. Monthly and weekly resolutions align
 * to month starts and Mondays. Shorter ones are kept inside the 9:30am to 4:00pm window on
 * weekdays by alignToTradingHours. The getters only read the prepared arrays, so all work happens
 * once, at construction.
 */
using System;
using System.Collections.Generic;
using ChartDirector.Internal;

namespace ChartDirector {
    /// <summary>
    /// A financial tick and bar data generator for simulation and testing purpose.
    /// </summary>
    public class FinanceSimulator {
        //
        // Constructs a FinanceSimulator
        //
        // @param ticker the ticker for the simulation. This is used as the random
        // number seed to ensure same data are generated whenever the same ticker is
        // used.
        // @param startTime the start time of the time series
        // @param endTime the end time of the time series
        // @param resolution the resolution in seconds. Typically 60 seconds for 1 minute, 300 seconds for
        // 5 minutes, 3600 seconds for 60 minutes, 86400 seconds for daily and 604800 seconds for weekly.
        // However, the it can be any number of seconds for tick data.
        //
        /// <summary>
        /// Constructs a FinanceSimulator.
        /// </summary>
        ///
        /// <param name="ticker">
        /// The ticker for the simulation. This is used as the random number seed to ensure same data are
        /// generated whenever the same ticker is used.
        /// </param>
        /// <param name="startTime">The start time of the time series.</param>
        /// <param name="endTime">The end time of the time series.</param>
        /// <param name="resolution">
        /// The resolution in seconds. Typically 60 seconds for 1 minute, 300 seconds for 5 minutes, 3600
        /// seconds for 60 minutes, 86400 seconds for daily and 604800 seconds for weekly. However, the it
        /// can be any number of seconds for tick data.
        /// </param>
        ///
        public FinanceSimulator(string ticker, DateTime startTime, DateTime endTime, int resolution) : this(
            getStringHashCode(ticker), startTime, endTime, resolution) { }

        /// <summary>
        /// Mixes the length and characters with shifts and XORs, so the seed depends only on the
        /// string's contents and is the same in every run, unlike string.GetHashCode, which .NET
        /// Core randomizes per process. Null and the empty string both give 0. The long is cut to
        /// its low 32 bits on return.
        /// </summary>
        private static int getStringHashCode(string str) {
            if (str == null) {
                return 0;
            }

            long ret = str.Length;
            for (int i = 0; i < str.Length; ++i) {
                ret = (ret << 5) ^ (ret >> 27) ^ str[i];
            }

            return (int)ret;
        }

        //
        // Constructs a FinanceSimulator
        //
        // @param seed a random seed to ensure same data are generated whenever the
        // same random seed is used.
        // @param startTime the start time of the time series
        // @param endTime the end time of the time series
        // @param resolution the resolution in seconds. Typically 60 seconds for 1 minute, 300 seconds for
        // 5 minutes, 3600 seconds for 60 minutes, 86400 seconds for daily and 604800 seconds for weekly.
        // However, the it can be any number of seconds for tick data.
        //
        /// <summary>
        /// Constructs a FinanceSimulator.
        /// </summary>
        ///
        /// <param name="seed">
        /// A random seed to ensure same data are generated whenever the same random seed is used.
        /// </param>
        /// <param name="startTime">The start time of the time series.</param>
        /// <param name="endTime">The end time of the time series.</param>
        /// <param name="resolution">
        /// The resolution in seconds. Typically 60 seconds for 1 minute, 300 seconds for 5 minutes, 3600
        /// seconds for 60 minutes, 86400 seconds for daily and 604800 seconds for weekly. However, the it
        /// can be any number of seconds for tick data.
        /// </param>
        ///
        public FinanceSimulator(int seed, DateTime startTime, DateTime endTime, int resolution) {
            // Convert endTime, and starttimes to Chart Director Time format
            long s = (long)Chart.CTime(startTime);
            long e = (long)Chart.CTime(endTime);

            // The possible times
            List<long> timeStamps = new List<long>();
            if (resolution >= 2592000) {
                // monthly or above resolution - align on first day of month
                CalendarTime cnv = new CalendarTime(s - s % 86400);
                // A start that is not already on the 1st moves to the 1st of the next month, so no
                // bar comes before startTime.
                if (cnv.Day() != 1) {
                    cnv = new CalendarTime(cnv.Year(), cnv.Month(), 1);
                    cnv.Add(0, 1, 0);
                }

                // Integer division: 7776000 gives 3 months per step, and 4000000 gives 1.
                int months = resolution / 2592000;
                while ((s = cnv.ToTotalSeconds()) <= e) {
                    timeStamps.Add(s);
                    cnv.Add(0, months, 0);
                }
            } else if (resolution >= 604800) {
                // weekly or above resolution - align on monday
                resolution -= resolution % 604800;
                // The resolution has just been rounded down to whole weeks, so 1000000 becomes
                // 604800. The start is cut to midnight, then advanced a day at a time to weekday
                // 1, the Monday named above.
                s -= s % 86400;
                while (Chart.getChartWeekDay(s) != 1) {
                    s += 86400;
                }

                while (s <= e) {
                    timeStamps.Add(s);
                    s += resolution;
                }
            } else {
                // below weekly resolution - daily resolution aligns on full days
                if (resolution >= 86400) {
                    // Steps of a day or longer drop any partial day, so 100000 becomes 86400. They
                    // start at midnight, so alignToTradingHours moves them to 9:30am that day.
                    resolution -= resolution % 86400;
                    s -= s % 86400;
                }

                // Align on first full interval
                s = alignToTradingHours(s);

                // Add valid times
                while (s <= e) {
                    timeStamps.Add(s);
                    // Each candidate is realigned, so a step past 4:00pm or onto a weekend jumps
                    // forward. Example: with 300 seconds, 3:58pm plus 300 is 4:03pm, past the
                    // close, so it moves to 9:30am on the next trading day.
                    s = alignToTradingHours(s + resolution);
                }
            }

            // Convert to array
            _timeStamps = new DateTime[timeStamps.Count];
            for (int i = 0; i < _timeStamps.Length; ++i) {
                _timeStamps[i] = Chart.NTime(timeStamps[i]);
            }

            // Create the random number generator table
            _rng = new RanTable(seed, 5, timeStamps.Count);

            // Creates the volume and price (HLOC) data
            _rng.setHLOCCols(0, 1000, -20, 20);
            // High, low, open and close are filled before volume from the same RanTable generator,
            // so swapping these calls would change both. Volume is uniform between 500000 and
            // 2500000.
            _rng.setCol(4, 500000, 2500000);
        }

        //
        // Returns the timestamps of the time series data
        //
        // @return the timestamps of the time series data
        //
        /// <summary>
        /// Returns the timestamps of the time series data.
        /// </summary>
        ///
        /// <returns>The timestamps of the time series data.</returns>
        ///
        public virtual DateTime[] getTimeStamps() {
            // The stored array itself is returned, so changes made by a caller show up in later
            // calls. The price and volume getters likewise return RanTable's own columns.
            return _timeStamps;
        }

        /// <summary>
        /// Represents the high price data of the simulated result.
        /// </summary>
        public virtual double[] getHighData() {
            return _rng.getCol(0);
        }

        /// <summary>
        /// Represents the low price data of the simulated result.
        /// </summary>
        public virtual double[] getLowData() {
            return _rng.getCol(1);
        }

        /// <summary>
        /// Represents the open price data of the simulated result.
        /// </summary>
        public virtual double[] getOpenData() {
            return _rng.getCol(2);
        }

        /// <summary>
        /// Represents the close price data of the simulated result.
        /// </summary>
        public virtual double[] getCloseData() {
            return _rng.getCol(3);
        }

        /// <summary>
        /// Represents the volume data of the simulated result.
        /// </summary>
        public virtual double[] getVolData() {
            return _rng.getCol(4);
        }

        //
        // Keep the timestamp within trading hours of 9:30am to 4:00pm and skip weekend
        //
        /// <summary>
        /// Move the timestamp within the available trading hours.
        /// </summary>
        ///
        /// <param name="ts">The timestamp in chart time.</param>
        ///
        /// <returns>The moved timestamp in chart time.</returns>
        ///
        private long alignToTradingHours(long ts) {
            // Works on seconds within the day. A time before 34200 (9:30am) moves forward to
            // 9:30am the same day. A time after 57600 (4:00pm) gains 120600 - sec, landing at
            // 9:30am the next day. 4:00pm exactly is kept.
            long sec = ts % 86400;
            if (sec < 34200)
                ts += 34200 - sec;
            else if (sec > 57600)
                ts += 120600 - sec;

            // Day 0 moves on one day and day 6 moves on two, both landing on day 1 with the time
            // of day kept. A Friday bar pushed past the close therefore goes to Saturday 9:30am,
            // then to Monday 9:30am.
            int wd = Chart.getChartWeekDay(ts);
            if (wd == 0)
                ts += 86400;
            else if (wd == 6)
                ts += 172800;

            return ts;
        }

        private DateTime[] _timeStamps;
        private RanTable _rng;
    }
}
