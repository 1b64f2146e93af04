namespace ChartDirector.Internal
{
    /// <summary>
    /// A curve fitted to points by least squares: the points are added one by one, then the curve
    /// gives values, coefficients, goodness of fit and error bands. Undefined results are 1.7E+308.
    /// </summary>
    internal interface RegressionModel
    {
        void SetAnchor(double x, double y);

        void AddPoint(double x, double y);

        double Predict(double x);

        int DegreesOfFreedom();

        double GetCoefficient(int index);

        double Correlation();

        double StandardError();

        double ConfidenceInterval(double x);

        double PredictionInterval(double x);
    }
}
