/*
 * Keeps every added point along with running sums of y and y². Whenever a result is needed after a
 * change, it builds a matrix of powers of x for each point and hands that matrix and the y values
 * to a MatrixSolver to get the coefficients. Evaluate, the coefficient getter, the fit statistics
 * and the band widths all call Fit lazily, so points can be added at any time and the curve is
 * refit on next use. The residual sum of squares and the inverted triangular matrix behind the
 * bands are cached, and each new fit clears them. The explicit IFitCurve members only forward to
 * the public methods.
 */
using System;
using System.Collections.Generic;
namespace ChartDirector.Internal
{
    internal class PolynomialFit : IFitCurve
    {
        /// <summary>
        /// Running totals over all y values, so the total sum of squares for goodness of fit needs
        /// no pass over the points.
        /// </summary>
        private double sumY;
        private double sumYSquared;
        /// <summary>
        /// This is the requested degree. Fit may use fewer powers when points are scarce, but
        /// DegreesOfFreedom and the coefficient array length always use this value.
        /// </summary>
        private int degree = 1;
        private List<double> xValues = new List<double>();
        private List<double> yValues = new List<double>();
        private double[] coefficients;
        private MatrixSolver solver;
        /// <summary>
        /// Cache for the band widths, built from the solver's triangular matrix on first use and
        /// cleared by every refit.
        /// </summary>
        private double[][] inverseR;
        /// <summary>
        /// After each refit this holds 1.7e+308 as a marker meaning not yet computed.
        /// </summary>
        private double residualSumOfSquares;
        internal PolynomialFit(int A_0)
        {
            degree = A_0;
        }
        public virtual void OnPointAdded(double A_0, double A_1)
        {
        }
        public virtual void AddPoint(double A_0, double A_1)
        {
            sumY += A_1;
            sumYSquared += A_1 * A_1;
            xValues.Add(A_0);
            yValues.Add(A_1);
            // Clearing the coefficients marks the fit as stale, so the next query refits including
            // this point.
            coefficients = null;
        }
        public virtual double Evaluate(double A_0)
        {
            Fit();
            if (coefficients == null)
            {
                // Returned whenever no fit exists, which happens with fewer than two points or a
                // degree below one.
                return 1.7e+308;
            }
            double result = 0;
            // Horner's rule, with the coefficient index equal to the power: coefficients 1, 2, 3
            // at x = 2 give 3, then 8, then 17.
            for (int power = coefficients.Length - 1; power >= 0; power--)
            {
                result = result * A_0 + coefficients[power];
            }
            return result;
        }
        double IFitCurve.a(double A_0)
        {
            return Evaluate(A_0);
        }
        public virtual int DegreesOfFreedom()
        {
            // Uses the requested degree rather than the reduced one: 10 points at degree 2 give 7,
            // and too few points give zero or less.
            return xValues.Count - degree - 1;
        }
        int IFitCurve.a()
        {
            return DegreesOfFreedom();
        }
        public virtual double GetCoefficient(int A_0)
        {
            Fit();
            if (coefficients == null || A_0 < 0 || A_0 >= coefficients.Length)
            {
                return 1.7e+308;
            }
            return coefficients[A_0];
        }
        public virtual double CoefficientOfDetermination()
        {
            if (xValues.Count == 0)
            {
                return 1;
            }
            // Total sum of squares from the running sums: y values 1, 2, 3 give 14 − 36/3 = 2. If
            // all y values are equal this is zero, which is reported as a perfect fit.
            double totalSumOfSquares = sumYSquared - sumY * sumY / xValues.Count;
            if (totalSumOfSquares == 0)
            {
                return 1;
            }
            double residual = SumOfSquaredResiduals();
            return ArrayUtil.e((totalSumOfSquares - residual) / totalSumOfSquares);
        }
        double IFitCurve.b()
        {
            return CoefficientOfDetermination();
        }
        public virtual double StandardError()
        {
            // With no spare points there is no spread to estimate, so zero is returned instead of
            // dividing by zero or a negative count.
            if (DegreesOfFreedom() <= 0)
            {
                return 0;
            }
            return ArrayUtil.e(SumOfSquaredResiduals() / DegreesOfFreedom());
        }
        private double SumOfSquaredResiduals()
        {
            // The cached sum is reused only when a fit exists and the refit marker has been
            // overwritten.
            if (coefficients != null && residualSumOfSquares != 1.7e+308)
            {
                return residualSumOfSquares;
            }
            Fit();
            if (coefficients == null)
            {
                return 0;
            }
            residualSumOfSquares = 0;
            for (int index = 0; index < xValues.Count; index++)
            {
                double residual = Evaluate(xValues[index]) - yValues[index];
                residualSumOfSquares += residual * residual;
            }
            return residualSumOfSquares;
        }
        public virtual double ConfidenceBandWidth(double A_0)
        {
            return Math.Sqrt(VarianceFactor(A_0)) * StandardError();
        }
        double IFitCurve.b(double A_0)
        {
            return ConfidenceBandWidth(A_0);
        }
        public virtual double PredictionBandWidth(double A_0)
        {
            // Adding one to the factor makes this band at least as wide as the confidence band at
            // the same x.
            return Math.Sqrt(VarianceFactor(A_0) + 1) * StandardError();
        }
        double IFitCurve.c(double A_0)
        {
            return PredictionBandWidth(A_0);
        }
        private void Fit()
        {
            if (coefficients != null)
            {
                return;
            }
            // A degree d curve needs d + 1 distinct x values, so the degree is capped: 3 distinct
            // x values at degree 3 fit a quadratic.
            int fitDegree = Math.Min(degree, new HashSet<double>(xValues).Count - 1);
            if (fitDegree <= 0)
            {
                return;
            }
            double[][] rows = new double[xValues.Count][];
            for (int rowIndex = 0; rowIndex < xValues.Count; rowIndex++)
            {
                // Each row holds 1, x, x², … built by repeated multiplication.
                double[] row = (rows[rowIndex] = new double[fitDegree + 1]);
                double x = xValues[rowIndex];
                row[0] = 1;
                for (int power = 1; power <= fitDegree; power++)
                {
                    row[power] = row[power - 1] * x;
                }
            }
            double[] ys;
            ys = new double[yValues.Count];
            for (int index = 0; index < yValues.Count; index++)
            {
                ys[index] = yValues[index];
            }
            solver = new MatrixSolver(rows);
            double[] solution = solver.a(ys);
            // Sized by the requested degree. Powers beyond the reduced fit are set to zero, so
            // Evaluate and GetCoefficient always see degree + 1 entries.
            coefficients = new double[degree + 1];
            for (int index = 0; index < coefficients.Length; index++)
            {
                coefficients[index] = index < solution.Length ? solution[index] : 0;
            }
            residualSumOfSquares = 1.7e+308;
            inverseR = null;
        }
        private double VarianceFactor(double A_0)
        {
            if (coefficients == null || inverseR == null)
            {
                Fit();
                if (coefficients == null)
                {
                    return 0;
                }
                // Built only once a fit exists, because it reads the solver that Fit created.
                inverseR = InvertUpperTriangular(solver.a());
            }
            double total = 0;
            // For each column, Horner's rule down that column's upper triangle gives the dot
            // product of 1, x, x², … with the column. The squares are summed, so the result is
            // never negative.
            for (int column = 0; column < inverseR.Length; column++)
            {
                double term = 0;
                for (int row = column; row >= 0; row--)
                {
                    term = term * A_0 + inverseR[row][column];
                }
                total += term * term;
            }
            return total;
        }
        private double[][] InvertUpperTriangular(double[][] A_0)
        {
            int size = A_0.Length;
            double[][] result = new double[size][];
            // Rows are filled from the bottom up because each row's entries use the rows below it.
            // For example, rows (2, 4) and (0, 1) invert to (0.5, −2) and (0, 1).
            for (int rowIndex = size - 1; rowIndex >= 0; rowIndex--)
            {
                double[] sourceRow = A_0[rowIndex];
                double[] resultRow = (result[rowIndex] = new double[size]);
                for (int column = 0; column < rowIndex; column++)
                {
                    resultRow[column] = 0;
                }
                double diagonal;
                diagonal = resultRow[rowIndex] = 1 / sourceRow[rowIndex];
                for (int column = rowIndex + 1; column < size; column++)
                {
                    double sum = 0;
                    for (int k = rowIndex + 1; k <= column; ++k)
                    {
                        sum += sourceRow[k] * result[k][column];
                    }
                    resultRow[column] = -diagonal * sum;
                }
            }
            return result;
        }
    }
}
