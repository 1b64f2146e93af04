/*
 * Performs a Householder QR decomposition in place in the constructor, taking over and overwriting
 * the array it is given. On and below the diagonal it keeps the reflection vectors, above it R's
 * off-diagonal entries, and rDiagonal holds R's diagonal. Solve applies the stored reflections to
 * a right-hand side and back-substitutes, giving the least-squares solution. GetR and GetQ rebuild
 * the factors from the same storage.
 */
namespace ChartDirector.Internal
{
    using System;

    class QrDecomposition
    {
        private double[][] qr;
        private int rows, cols;
        private double[] rDiagonal;

        internal QrDecomposition(double[][] matrix)
        {
            qr = matrix;
            rows = matrix.Length;
            cols = matrix[0].Length;
            rDiagonal = new double[cols];
            for (int k = 0; k < cols; k++)
            {
                // Scaling the column by its largest magnitude before squaring keeps the norm from
                // overflowing or underflowing.
                double scale = 0;
                for (int i = k; i < rows; i++)
                {
                    scale = System.Math.Max(scale, System.Math.Abs(qr[i][k]));
                }
                double norm = 0;
                if (scale > 0)
                {
                    for (int i = k; i < rows; i++)
                    {
                        double scaled = qr[i][k] / scale;
                        norm += scaled * scaled;
                    }
                    norm = scale * System.Math.Sqrt(norm);
                }
                if (norm != 0)
                {
                    // Giving norm the sign of the pivot makes the +1 below add like-signed values
                    // instead of cancelling them.
                    if (qr[k][k] < 0)
                    {
                        norm = -norm;
                    }
                    for (int i = k; i < rows; i++)
                    {
                        qr[i][k] /= norm;
                    }
                    // After the division by norm, adding 1 at the pivot completes the reflection
                    // vector for column k.
                    qr[k][k]++;
                    // Applies the reflection to each later column by subtracting its projection on
                    // the vector, scaled by 1/qr[k][k].
                    for (int j = k + 1; j < cols; j++)
                    {
                        double sum = 0;
                        for (int i = k; i < rows; i++)
                        {
                            sum += qr[i][k] * qr[i][j];
                        }
                        sum = -sum / qr[k][k];
                        for (int i = k; i < rows; i++)
                        {
                            qr[i][j] += sum * qr[i][k];
                        }
                    }
                }
                // A column of zeros leaves norm at 0, so rDiagonal[k] becomes 0 and IsFullRank
                // reports false.
                rDiagonal[k] = -norm;
            }
        }

        internal bool IsFullRank()
        {
            for (int j = 0; j < cols; j++)
            {
                if (rDiagonal[j] == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Copies the entries on and below the diagonal, which are the stored reflection vectors,
        /// and zeros everything above.
        /// </summary>
        internal double[][] GetUpperTrapezoid()
        {
            double[][] result = new double[rows][];
            for (int i = 0; i < rows; i++)
            {
                double[] target = result[i] = new double[cols];
                double[] source = qr[i];
                for (int j = 0; j < cols; j++)
                {
                    if (i >= j)
                    {
                        target[j] = source[j];
                    }
                    else
                    {
                        target[j] = 0;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the square cols×cols R: stored values above the diagonal, rDiagonal on it and
        /// zeros below.
        /// </summary>
        internal double[][] GetR()
        {
            double[][] result = new double[cols][];
            for (int i = 0; i < cols; i++)
            {
                double[] target = result[i] = new double[cols];
                for (int j = 0; j < cols; j++)
                {
                    if (i < j)
                    {
                        target[j] = qr[i][j];
                    }
                    else if (i == j)
                    {
                        target[j] = rDiagonal[i];
                    }
                    else
                    {
                        target[j] = 0;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Starts each column from a unit vector and applies the reflections from last to first,
        /// building the thin rows×cols Q. A reflection whose pivot is zero is skipped.
        /// </summary>
        internal double[][] GetQ()
        {
            double[][] result = new double[rows][];
            for (int i = 0; i < rows; i++)
            {
                result[i] = new double[cols];
            }
            for (int k = cols - 1; k >= 0; k--)
            {
                for (int i = 0; i < rows; i++)
                {
                    result[i][k] = 0;
                }
                result[k][k] = 1;
                for (int j = k; j < cols; j++)
                {
                    if (qr[k][k] != 0)
                    {
                        double sum = 0;
                        for (int i = k; i < rows; i++)
                        {
                            sum += qr[i][k] * result[i][j];
                        }
                        sum = -sum / qr[k][k];
                        for (int i = k; i < rows; i++)
                        {
                            result[i][j] += sum * qr[i][k];
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Needs rows ≥ cols and a full-rank matrix, since it divides by qr[k][k] and rDiagonal[k].
        /// It overwrites values in place and returns only the first cols entries.
        /// </summary>
        internal double[] Solve(double[] values)
        {
            double[] result;
            // Applies each stored reflection in order, turning values into Qᵀ·values.
            for (int k = 0; k < cols; k++)
            {
                double sum = 0;
                for (int i = k; i < rows; i++)
                {
                    sum += qr[i][k] * values[i];
                }
                sum = -sum / qr[k][k];
                for (int i = k; i < rows; i++)
                {
                    values[i] += sum * qr[i][k];
                }
            }
            // Back-substitutes from the last row up to solve R·result = Qᵀ·values.
            for (int k = cols - 1; k >= 0; k--)
            {
                values[k] /= rDiagonal[k];
                for (int i = 0; i < k; i++)
                {
                    values[i] -= values[k] * qr[i][k];
                }
            }
            result = new double[cols];
            for (int i = 0; i < cols; i++)
            {
                result[i] = values[i];
            }
            return result;
        }
    }
}
