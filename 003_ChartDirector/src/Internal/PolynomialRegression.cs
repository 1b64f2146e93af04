/*
 * Fits a polynomial of a given degree by least squares, storing every point and solving lazily.
 * Fit builds a Vandermonde matrix, decomposes it with QrDecomposition and solves for the
 * coefficients. AddPoint discards the coefficients, so the next query refits. The residual sum and
 * the inverse of R are cached per fit and feed the correlation, the standard error and the bands.
 */
namespace ChartDirector.Internal
{
    using System;
    using System.Collections.Generic;

    class PolynomialRegression : RegressionModel
    {
        private int degree = 1;
        /// <summary>
        /// cachedResidualSum is valid only while it is not 1.7E+308, and Fit resets it.
        /// </summary>
        private double sumY, sumYY, cachedResidualSum;
        private List<double> xValues = new List<double>();
        /// <summary>
        /// Stored from the lowest power up. Null means either not yet fitted or too few points to
        /// fit.
        /// </summary>
        private double[] coefficients;
        private List<double> yValues = new List<double>();
        private QrDecomposition qr;
        /// <summary>
        /// Built on demand by VarianceFactor and cleared by every Fit.
        /// </summary>
        private double[][] inverseR;

        internal PolynomialRegression(int degree)
        {
            this.degree = degree;
        }

        public virtual void SetAnchor(double x, double y)
        {
        }

        public virtual void AddPoint(double x, double y)
        {
            sumY += y;
            sumYY += y * y;
            xValues.Add(x);
            this.yValues.Add(y);
            coefficients = null;
        }

        public virtual double Predict(double x)
        {
            Fit();
            if (coefficients == null)
            {
                return 1.7E+308;
            }
            double value = 0;
            // Uses Horner's rule from the highest power. For coefficients [1,2,3] and x=2 it gives
            // (3·2+2)·2+1 = 17.
            for (int i = coefficients.Length - 1; i >= 0; i--)
            {
                value = value * x + coefficients[i];
            }
            return value;
        }

        public virtual int DegreesOfFreedom()
        {
            return xValues.Count - degree - 1;
        }

        public virtual double GetCoefficient(int index)
        {
            Fit();
            return (coefficients == null || index < 0 || index >= coefficients.Length) ? 1.7E+308 : coefficients[index];
        }

        public virtual double Correlation()
        {
            if (xValues.Count == 0)
            {
                return 1;
            }
            // This is the total sum of squares about the mean. When y has no spread, the fit is
            // reported as perfect (1).
            double totalSum = sumYY - sumY * sumY / xValues.Count;
            if (totalSum == 0)
            {
                return 1;
            }
            double residualSum = ResidualSumOfSquares();
            return ChartMath.e((totalSum - residualSum) / totalSum);
        }

        public virtual double StandardError()
        {
            // With no spare degrees of freedom there is nothing to estimate the error from, so 0
            // is returned.
            return (DegreesOfFreedom() <= 0) ? 0 : ChartMath.e(ResidualSumOfSquares() / DegreesOfFreedom());
        }

        private double ResidualSumOfSquares()
        {
            // Both checks are needed: after AddPoint the coefficients are null while the cached
            // sum is stale.
            if (coefficients != null && cachedResidualSum != 1.7E+308)
            {
                return cachedResidualSum;
            }
            Fit();
            if (coefficients == null)
            {
                return 0;
            }
            cachedResidualSum = 0;
            for (int i = 0; i < xValues.Count; i++)
            {
                double residual = Predict(xValues[i]) - this.yValues[i];
                cachedResidualSum += residual * residual;
            }
            return cachedResidualSum;
        }

        public virtual double ConfidenceInterval(double x)
        {
            return System.Math.Sqrt(VarianceFactor(x)) * StandardError();
        }


        public virtual double PredictionInterval(double x)
        {
            return System.Math.Sqrt(VarianceFactor(x) + 1) * StandardError();
        }

        private void Fit()
        {
            if (coefficients != null)
            {
                return;
            }
            // Caps the order at one less than the count of distinct x values, so the matrix never
            // has more columns than independent rows. For example, degree 3 with 3 distinct x
            // values fits a quadratic, and coefficient 3 is padded with 0. With fewer than two
            // distinct x values, nothing is fitted.
            int order = System.Math.Min(degree, new HashSet<double>(xValues).Count - 1);
            if (order <= 0)
            {
                return;
            }
            double[][] matrix = new double[xValues.Count][];
            for (int row = 0; row < xValues.Count; row++)
            {
                double[] powers = matrix[row] = new double[order + 1];
                double x = xValues[row];
                powers[0] = 1;
                for (int power = 1; power <= order; power++)
                {
                    powers[power] = powers[power - 1] * x;
                }
            }
            double[] y = new double[this.yValues.Count];
            for (int i = 0; i < this.yValues.Count; i++)
            {
                y[i] = this.yValues[i];
            }
            // QrDecomposition overwrites matrix and Solve overwrites y, which is why both are
            // built fresh on every fit.
            this.qr = new QrDecomposition(matrix);
            double[] solution = this.qr.Solve(y);
            this.coefficients = new double[degree + 1];
            for (int i = 0; i < this.coefficients.Length; i++)
            {
                this.coefficients[i] = i < solution.Length ? solution[i] : 0;
            }
            this.cachedResidualSum = 1.7E+308;
            this.inverseR = null;
        }

        /// <summary>
        /// Returns vᵀ(RᵀR)⁻¹v for v = (1, x, …, xᵖ), which equals vᵀ(XᵀX)⁻¹v for the design matrix
        /// X. Each column of inverseR is combined with powers of x by Horner's rule to give one
        /// entry of vᵀR⁻¹, and those entries are squared and summed.
        /// </summary>
        private double VarianceFactor(double x)
        {
            if (coefficients == null || this.inverseR == null)
            {
                Fit();
                if (coefficients == null)
                {
                    return 0;
                }
                this.inverseR = InvertUpperTriangular(this.qr.GetR());
            }
            double sum = 0;
            for (int col = 0; col < this.inverseR.Length; col++)
            {
                double value = 0;
                for (int row = col; row >= 0; row--)
                {
                    value = value * x + this.inverseR[row][col];
                }
                sum += value * value;
            }
            return sum;
        }

        /// <summary>
        /// Inverts by back substitution from the bottom row, using rows already inverted below; it
        /// needs a nonzero diagonal. For example, R = [[2,4],[0,1]] gives row 1 = [0,1] and row 0 =
        /// [0.5, −0.5·4·1] = [0.5, −2].
        /// </summary>
        private double[][] InvertUpperTriangular(double[][] matrix)
        {
            int size = matrix.Length;
            double[][] inverse = new double[size][];
            for (int row = size - 1; row >= 0; row--)
            {
                double[] source = matrix[row];
                double[] target = inverse[row] = new double[size];
                double diagonal;
                for (int col = 0; col < row; col++)
                {
                    target[col] = 0;
                }
                diagonal = target[row] = 1.0 / source[row];
                for (int col = row + 1; col < size; col++)
                {
                    double sum = 0;
                    for (int k = row + 1; k <= col; k++)
                    {
                        sum += source[k] * inverse[k][col];
                    }
                    target[col] = -diagonal * sum;
                }
            }
            return inverse;
        }
    }
}
