/*
 * A point or direction in 3-D space, changed in place by its methods. xd, xe and xf are the x, y
 * and z components.
 */
using System;

namespace ChartDirector.Internal
{
    internal class Vector3
    {
        internal double xd;
        internal double xe;
        internal double xf;

        internal Vector3(double x, double y, double z)
        {
            xd = x;
            xe = y;
            xf = z;
        }

        /// <summary>
        /// Moves the point by (dx, dy, dz).
        /// </summary>
        internal void a(double dx, double dy, double dz)
        {
            xd += dx;
            xe += dy;
            xf += dz;
        }

        /// <summary>
        /// Multiplies the vector by s in place and returns it.
        /// </summary>
        internal Vector3 a(double s)
        {
            xd *= s;
            xe *= s;
            xf *= s;
            return this;
        }

        /// <summary>
        /// Adds v times s in place and returns this vector.
        /// </summary>
        internal Vector3 a(Vector3 v, double s)
        {
            xd += v.xd * s;
            xe += v.xe * s;
            xf += v.xf * s;
            return this;
        }

        /// <summary>
        /// A copy, for the in-place methods to work on.
        /// </summary>
        internal Vector3 c()
        {
            return new Vector3(xd, xe, xf);
        }

        /// <summary>
        /// Adds v in place and returns this vector.
        /// </summary>
        internal Vector3 c(Vector3 v)
        {
            return a(v, 1.0);
        }

        /// <summary>
        /// Scales the vector to length 1 and returns it; a zero vector stays as it is.
        /// </summary>
        internal Vector3 b()
        {
            double length = Math.Sqrt(xd * xd + xe * xe + xf * xf);
            if (length > 0)
            {
                xd /= length;
                xe /= length;
                xf /= length;
            }
            return this;
        }

        /// <summary>
        /// Dot product.
        /// </summary>
        internal double b(Vector3 v)
        {
            return c(v.xd, v.xe, v.xf);
        }

        /// <summary>
        /// Dot product with (x, y, z).
        /// </summary>
        internal double c(double x, double y, double z)
        {
            return xd * x + xe * y + xf * z;
        }

        /// <summary>
        /// Cross product with (x, y, z), as a new vector.
        /// </summary>
        internal Vector3 d(double x, double y, double z)
        {
            return new Vector3(xe * z - xf * y, xf * x - xd * z, xd * y - xe * x);
        }
    }
}
