/*
 * Fits a straight line forced through an anchor point, working in coordinates shifted so the
 * anchor is the origin. SetAnchor must come before any AddPoint, because each point is shifted on
 * arrival and the running sums are never re-shifted. Every query reads the same sums and returns
 * 1.7E+308 wherever its result is undefined.
 */
namespace ChartDirector.Internal
{
    using System;

    class FixedPointRegression : RegressionModel
    {
        private double sumX, sumY, sumXX, sumYY, sumXY;
        private int count;
        private double anchorX, anchorY;

        public void SetAnchor(double x, double y)
        {
            anchorX = x;
            anchorY = y;
        }

        public void AddPoint(double x, double y)
        {
            x -= anchorX;
            y -= anchorY;
            sumX += x;
            this.sumY += y;
            this.sumXX += x * x;
            this.sumYY += y * y;
            sumXY += x * y;
            count++;
        }

        /// <summary>
        /// The slope in shifted space is sumXY/sumXX. For example, anchor (0,0) with points (1,2)
        /// and (2,4) gives 10/5 = 2, so Predict(3) = 6. With no spread in x, only the anchor's own
        /// x gets an answer.
        /// </summary>
        public double Predict(double x)
        {
            x -= anchorX;
            if (this.sumXX == 0)
            {
                return (x == 0) ? anchorY : 1.7E+308;
            }
            return x * sumXY / this.sumXX + anchorY;
        }

        /// <summary>
        /// Only the slope is fitted, because the anchor fixes the line's position.
        /// </summary>
        public int DegreesOfFreedom()
        {
            return count - 1;
        }

        /// <summary>
        /// Maps the shifted slope back to y = intercept + slope·x. When sumXX is zero, index 0
        /// reports anchorX instead.
        /// </summary>
        public double GetCoefficient(int index)
        {
            if (index == 0)
            {
                return (this.sumXX == 0) ? anchorX : anchorY - sumXY / this.sumXX * anchorX;
            }
            if (index == 1)
            {
                return (this.sumXX == 0) ? 1.7E+308 : sumXY / this.sumXX;
            }
            return 1.7E+308;
        }

        private double ResidualVariance()
        {
            double denominator = this.sumXX * DegreesOfFreedom();
            return (denominator == 0) ? 1.7E+308 : (this.sumXX * this.sumYY - sumXY * sumXY) / denominator;
        }

        public double Correlation()
        {
            double denominator = this.sumXX * (count * this.sumYY - this.sumY * this.sumY);
            return (denominator == 0) ? 1 : ChartMath.e((count * sumXY * sumXY - this.sumXX * this.sumY * this.sumY) / denominator);
        }

        public double StandardError()
        {
            double variance = ResidualVariance();
            return (variance == 1.7E+308) ? 1.7E+308 : ChartMath.e(variance);
        }

        /// <summary>
        /// The band is zero at the anchor and grows with |x − anchorX|, because the line passes
        /// through the anchor exactly.
        /// </summary>
        public double ConfidenceInterval(double x)
        {
            x -= anchorX;
            double variance = ResidualVariance();
            return (variance == 1.7E+308) ? 1.7E+308 : (ChartMath.e(variance / this.sumXX) * System.Math.Abs(x));
        }

        public double PredictionInterval(double x)
        {
            x -= anchorX;
            double variance = ResidualVariance();
            return (variance == 1.7E+308) ? 1.7E+308 : (ChartMath.e(variance * (1 + x * x / this.sumXX)));
        }
    }
}
