/*
 * Fits y against log|x − anchorX| by feeding transformed x into the linear fit, giving a curve
 * undefined at the anchor. The direction is taken from the first accepted point. Queries where
 * direction·(x − anchorX) is not positive return 1.7E+308.
 */
namespace ChartDirector.Internal
{
    using System;

    class LogXRegression : LinearRegression
    {
        private double anchorX;
        private int direction;

        private double Transform(double x)
        {
            return System.Math.Log(System.Math.Abs(x - anchorX));
        }

        private double Untransform(double value)
        {
            return (value == 1.7E+308) ? value : (anchorX + direction * System.Math.Exp(value));
        }

        public override void SetAnchor(double x, double y)
        {
            anchorX = x;
        }

        public override void AddPoint(double x, double y)
        {
            // A point at the anchor would need the log of zero, so it is dropped. Later points on
            // either side are folded in through the absolute value.
            if (x == anchorX)
            {
                return;
            }
            if (direction == 0)
            {
                direction = ChartMath.d(x - anchorX);
            }
            base.AddPoint(Transform(x), y);
        }

        public override double Predict(double x)
        {
            return (direction * (x - anchorX) > 0) ? base.Predict(Transform(x)) : 1.7E+308;
        }

        public override double GetCoefficient(int index)
        {
            // When the slope is undefined, the base intercept holds the common transformed x, so
            // it is mapped back to an x value.
            return (index == 0 && base.GetCoefficient(1) == 1.7E+308) ? Untransform(base.GetCoefficient(0)) : base.GetCoefficient(index);
        }

        public override double ConfidenceInterval(double x)
        {
            return (direction * (x - anchorX) > 0) ? base.ConfidenceInterval(Transform(x)) : 1.7E+308;
        }

        public override double PredictionInterval(double x)
        {
            return (direction * (x - anchorX) > 0) ? base.PredictionInterval(Transform(x)) : 1.7E+308;
        }
    }
}
