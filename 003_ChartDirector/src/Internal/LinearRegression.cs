/*
 * Fits an ordinary least-squares line y = intercept + slope·x from running sums, so no points are
 * stored. Slope and intercept are computed on first use and cached. AddPoint clears the cache by
 * resetting both to 1.7E+308, which is also the marker for an undefined result.
 */
namespace ChartDirector.Internal
{
    class LinearRegression : RegressionModel
    {
        private double cachedSlope = 1.7E+308, cachedIntercept = 1.7E+308;
        private double sumX, sumY, sumXX, sumYY, sumXY;
        private int count;

        /// <summary>
        /// No anchor is used here; the log-axis subclasses override this to capture one.
        /// </summary>
        public virtual void SetAnchor(double x, double y)
        {
        }

        public virtual void AddPoint(double x, double y)
        {
            // NaN and infinite points are skipped, so a single bad value cannot spoil every sum.
            if (double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y))
            {
                return;
            }
            sumX += x;
            this.sumY += y;
            this.sumXX += x * x;
            this.sumYY += y * y;
            sumXY += x * y;
            count++;
            cachedSlope = cachedIntercept = 1.7E+308;
        }

        /// <summary>
        /// When every x is equal, the slope is undefined and Intercept holds that common x, so only
        /// that x gets an answer.
        /// </summary>
        public virtual double Predict(double x)
        {
            double slope = Slope(), intercept = Intercept();
            return (slope == 1.7E+308) ? ((x == intercept) ? intercept : 1.7E+308) : (slope * x + intercept);
        }

        public virtual int DegreesOfFreedom()
        {
            return count - 2;
        }

        public virtual double GetCoefficient(int index)
        {
            return index == 0 ? Intercept() : index == 1 ? Slope() : 1.7E+308;
        }

        /// <summary>
        /// Example: points (1,2), (2,4), (3,6) give n=3, sumX=6, sumXX=14 and sumXY=28. The
        /// denominator is 3·14−36 = 6, the slope is (84−72)/6 = 2, and Intercept gives
        /// (12·14−6·28)/6 = 0.
        /// </summary>
        private double Slope()
        {
            if (cachedSlope != 1.7E+308)
            {
                return cachedSlope;
            }
            double denominator = count * this.sumXX - sumX * sumX;
            return (denominator == 0) ? 1.7E+308 : (cachedSlope = (count * sumXY - sumX * sumY) / denominator);
        }

        private double Intercept()
        {
            if (cachedIntercept != 1.7E+308)
            {
                return cachedIntercept;
            }
            double denominator = count * this.sumXX - sumX * sumX;
            return (denominator == 0) ? ((count == 0) ? 1.7E+308 : (cachedIntercept = sumX / count)) : (cachedIntercept = (sumY * this.sumXX - sumX * sumXY) / denominator);
        }

        public virtual double Correlation()
        {
            double denominator = ChartMath.e((count * this.sumXX - sumX * sumX) * (count * this.sumYY - sumY * sumY));
            return (denominator == 0) ? 1 : (count * sumXY - sumX * sumY) / denominator;
        }

        /// <summary>
        /// Returns 0 when x or y has no spread. With two or fewer points it divides by n instead of
        /// n−2, so the divisor stays positive.
        /// </summary>
        public virtual double StandardError()
        {
            double denominator = (count * this.sumXX - sumX * sumX) * (count * this.sumYY - sumY * sumY);
            if (denominator == 0)
            {
                return 0;
            }
            double residual = count * sumXY - sumX * sumY;
            residual = denominator - residual * residual;
            if (count <= 2)
            {
                residual *= (this.sumYY - sumY * sumY / count) / count;
            }
            else
            {
                residual *= (this.sumYY - sumY * sumY / count) / (count - 2);
            }
            return ChartMath.e(residual / denominator);
        }

        /// <summary>
        /// The band widens with the distance of x from the mean of x. With no points or no spread
        /// in x, it is 1.7E+308.
        /// </summary>
        public virtual double ConfidenceInterval(double x)
        {
            double spread;
            return (count <= 0 || (spread = this.sumXX - sumX * sumX / count) == 0) ? 1.7E+308 : (StandardError() * ChartMath.e(1.0 / count + (x - sumX / count) * (x - sumX / count) / spread));
        }

        public virtual double PredictionInterval(double x)
        {
            double spread;
            return (count <= 0 || (spread = this.sumXX - sumX * sumX / count) == 0) ? 1.7E+308 : (StandardError() * ChartMath.e(1 + 1.0 / count + (x - sumX / count) * (x - sumX / count) / spread));
        }
    }
}
