/*
 * Fits log|y − anchorY| against x with the linear fit. Predictions are mapped back with the
 * exponential onto the side of anchorY set by direction, which comes from the first accepted
 * point.
 */
namespace ChartDirector.Internal
{
    using System;

    class LogYRegression : LinearRegression
    {
        private double anchorY;
        private int direction;

        private double Transform(double y)
        {
            return System.Math.Log(System.Math.Abs(y - anchorY));
        }

        private double Untransform(double value)
        {
            return (value == 1.7E+308) ? value : (anchorY + direction * System.Math.Exp(value));
        }

        public override void SetAnchor(double x, double y)
        {
            anchorY = y;
        }

        public override void AddPoint(double x, double y)
        {
            // Points at anchorY are dropped, because their log is undefined.
            if (y == anchorY)
            {
                return;
            }
            if (direction == 0)
            {
                direction = ChartMath.d(y - anchorY);
            }
            base.AddPoint(x, Transform(y));
        }

        public override double Predict(double x)
        {
            // When the slope is undefined, the base result is passed through unmapped.
            return (GetCoefficient(1) == 1.7E+308) ? base.Predict(x) : Untransform(base.Predict(x));
        }
    }
}
