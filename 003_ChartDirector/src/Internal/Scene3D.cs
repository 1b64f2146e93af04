/*
 * Projects a 3D scene onto the 2D drawing surface and works out how brightly its faces are lit.
 * Callers register positions, direction vectors and centers, set the offset, transform and depth
 * limit, and then call ProcessPending. ProcessPending rewrites every registered vector in place:
 * positions are offset, transformed and given perspective, directions are only transformed, and
 * centers get the inverse transpose. AddPoint returns the very object it stores, so anything
 * holding that vector sees the projected coordinates, which ScaleToScreenX and ScaleToScreenY then
 * map to pixels. ComputeShade turns a normal into a light intensity for PolygonFace.Draw, and
 * MergeFaces traces the outline of a connected group of front-facing faces.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security;

namespace ChartDirector.Internal
{
    /// <summary>
    /// Represents a projection of 3D data to a 2D plane.
    /// </summary>
    class Scene3D
    {
        // threshold to avoid dividing by zero
        internal const double Epsilon = 0.001;

        // The offset applied to the points before projection
        private double offsetX;
        private double offsetY;
        private double offsetZ;

        // The transformation matrix and its inverse transpose
        private Matrix3 transform;
        /// <summary>
        /// The inverse transpose keeps vectors that are perpendicular to a surface perpendicular
        /// after that surface is transformed; it is built once in SetTransform rather than for
        /// every point.
        /// </summary>
        private Matrix3 inverseTransform;

        // Horizontal and vertical offsets on the screen
        private double screenOffsetX;
        private double screenOffsetY;

        // The points, directions and centers in this projection
        private List<Vector3> points = new List<Vector3>();
        private List<Vector3> directions = new List<Vector3>();
        private List<Vector3> centers = new List<Vector3>();

        // The lighting properties of this projection 
        private double ambientIntensity = 0.5;
        /// <summary>
        /// With ambient and diffuse coefficients of 1, a face whose cosAngle in ComputeShade is 1
        /// gets 0.5 + 0.5 = 1 from these defaults, and an unlit face gets 0.5.
        /// </summary>
        private double lightIntensity = 0.5;
        private Vector3 lightDirection = new Vector3(0, 0, 1).b();
        private Vector3 viewDirection = new Vector3(0, 0, 1).b();

        // The perspective depth
        private double depthLimit = 1e100;

        // The horizontal and vertical scaling factors
        private double scaleX = 1;
        private double scaleY = 1;

        internal Scene3D()
        {
        }

        /**
        * Sets the scaling and offsets to the screen.
        *
        * @param scaleX the horizontal scaling factor.
        * @param scaleY the vertical scaling factor.
        * @param offsetX the horizontal offset.
        * @param offsetY the vertical offset.
        */
        internal void SetScale(double scaleX, double scaleY, double offsetX, double offsetY)
        {
            this.scaleX = scaleX;
            this.scaleY = scaleY;
            this.screenOffsetX = offsetX;
            this.screenOffsetY = offsetY;
        }

        /**
        * Sets the light source vector.
        * @param x the x component of the vector.
        * @param y the y component of the vector.
        * @param z the z component of the vector.
        */
        internal void SetLightDirection(double x, double y, double z)
        {
            this.lightDirection = new Vector3(x, y, z).b();
        }

        /**
        * Sets the view direction vector.
        * @param x the x component of the vector.
        * @param y the y component of the vector.
        * @param z the z component of the vector.
        */
        internal void SetViewDirection(double x, double y, double z)
        {
            this.viewDirection = new Vector3(x, y, z).b();
        }

        /**
        * Add a point to the 3D data set.
        * 
        * @param x the x position of the point.
        * @param y the y position of the point.
        * @param z the z position of the point.
        * 
        * @return the newly added point. This point should be used to form
        * a polygon or polyline when add points to the polygon
        * or polyline.
        */
        internal Vector3 AddPoint(double x, double y, double z)
        {
            Vector3 point = new Vector3(x, y, z);
            this.points.Add(point);
            return point;
        }

        internal Vector3 AddDirection(double x, double y, double z)
        {
            Vector3 point = new Vector3(x, y, z);
            this.directions.Add(point);
            return point;
        }

        internal Vector3 AddCenter(double x, double y, double z)
        {
            Vector3 point = new Vector3(x, y, z);
            this.centers.Add(point);
            return point;
        }

        internal MeshEdge NewEdge(Vector3 start, Vector3 end, int color)
        {
            return new MeshEdge(start, end, color);
        }

        internal PolygonFace CreateFace(MeshEdge[ ] edges, Vector3[ ] normals, int color)
        {
            PolygonFace face = new PolygonFace(edges, normals, color);
            // Each edge is told about the new face, which is how PolygonFace.DrawEdges and
            // MergeFaces find the face on the other side of an edge.
            for (int i = 0; i < edges.Length; ++i) edges[i].AddFace(face);
            return face;
        }

        /**
        * Add a polygon or polyline to the 3D data set.
        *
        * @param edges an array of edges that forms the boundary of the polygon
        * or polyline. The points must be in the same plane.
        *
        * @param color the color of the polygon or polyline.
        */
        internal PolygonFace CreateFace(MeshEdge[ ] edges, int color)
        {
            return CreateFace(edges, null, color);
        }

        internal void SetOffset(double x, double y, double z)
        {
            this.offsetX = x;
            this.offsetY = y;
            this.offsetZ = z;
        }

        internal void SetTransform(Matrix3 matrix)
        {
            // The matrix and its inverse transpose are both built here; if SetTransform is never
            // called, both stay null and every projection step skips the matrix.
            this.transform = new Matrix3(matrix);
            this.inverseTransform = new Matrix3(matrix).Invert().Transpose();
        }

        internal Matrix3 GetTransform()
        {
            return this.transform;
        }

        internal void SetDepthLimit(double depth)
        {
            this.depthLimit = depth;
        }

        internal double GetDepthLimit()
        {
            return this.depthLimit;
        }

        internal void ProcessPending()
        {
            // Every registered vector is changed in place and the lists are never emptied, so this
            // must run once, after the offset, transform and depth limit are set; a second call
            // would apply them all again.
            for (int i = 0; i < this.points.Count; ++i) ProjectPoint(this.points[i]);
            for (int i = 0; i < this.directions.Count; ++i) TransformPoint(this.directions[i]);
            for (int i = 0; i < this.centers.Count; ++i) InverseTransformPoint(this.centers[i]);
        }

        internal Vector3 ProjectPoint(Vector3 point)
        {
            // The scene offset is applied through point.a before the transform, so changing the
            // offset after ProcessPending does not affect points that were already processed.
            point.a(this.offsetX, this.offsetY, this.offsetZ);
            if (this.transform != null) this.transform.Transform(point);

            // Perspective applies only for depth limits below 1e6, so the default of 1e100 gives a
            // parallel projection. The factor is depthLimit / (depthLimit - xf): with a limit of
            // 1000, a point at xf 200 is scaled by 1000/800 = 1.25 and one at xf -1000 by 0.5.
            // When xf equals the limit, the factor is set to 100 to avoid dividing by zero.
            if (this.depthLimit < 1e6)
            {
                double factor = (this.depthLimit == point.xf) ? 100 : (this.depthLimit / (this.depthLimit - point.xf));
                point.xd *= factor;
                point.xe *= factor;
            }
            return point;
        }

        internal Vector3 TransformPoint(Vector3 point)
        {
            // Directions get the transform but neither the offset nor perspective, because
            // shifting or foreshortening a direction would change where it points.
            if (this.transform != null) this.transform.Transform(point);
            return point;
        }

        internal Vector3 InverseTransformPoint(Vector3 point)
        {
            // Centers get only the inverse transpose, with no offset and no perspective.
            if (this.inverseTransform != null) this.inverseTransform.Transform(point).b();
            return point;
        }

        internal double ScaleToScreenX(double x)
        {
            // Example: with scaleX 2 and a screen offset of 50, a model coordinate of 10 maps to
            // 10 × 2 + 50 = 70.
            return x * this.scaleX + this.screenOffsetX;
        }

        internal double ScaleToScreenY(double y)
        {
            return y * this.scaleY + this.screenOffsetY;
        }

        internal void DrawLine(DrawArea d, Vector3 start, Vector3 end, int color, int lineWidth)
        {
            double x1 = ScaleToScreenX(start.xd);
            double y1 = ScaleToScreenY(start.xe);
            double x2 = ScaleToScreenX(end.xd);
            double y2 = ScaleToScreenY(end.xe);
            d.line(x1, y1, x2, y2, color, lineWidth);
        }

        internal double ComputeShade(Vector3 normal, double ambient, double diffuse, double specular, double shininess)
        {
            /*** compute the intensity of ambient light ***/
            double intensity = this.ambientIntensity * ambient;

            // The cosine of the angle between the light source and the normal vector
            double cosAngle = normal.b(this.lightDirection);

            // Diffuse and specular light only illuminates faces pointing towards the
            // light source

            if ((cosAngle < 0 && diffuse >= 0) || (cosAngle > 0 && diffuse < 0)) return intensity;

            /*** add the diffuse light, then the specular light reflected to the viewer ***/
            intensity += cosAngle * diffuse * this.lightIntensity;
            // Twice cosAngle times the normal, minus the light direction, is the light mirrored
            // about the normal. Its components go to viewDirection.c, and a positive result raised
            // to shininess adds the specular part. A negative diffuse coefficient lights faces
            // with a negative cosAngle instead, and the product of the two negatives still adds
            // light.
            double twice = 2 * cosAngle;
            double reflection = this.viewDirection.c(twice * normal.xd - this.lightDirection.xd,
                twice * normal.xe - this.lightDirection.xe, twice * normal.xf - this.lightDirection.xf);
            //If reflection = 0, then it may result in a NaN		
            if (reflection > 0) intensity += Math.Pow(reflection, shininess) * specular * this.lightIntensity;
            // Example with the default intensities of 0.5: ambient 1 gives 0.5, a cosAngle of 0.8
            // with diffuse 1 adds 0.4, and a reflection result of 0.5 with shininess 2 and
            // specular 1 adds 0.25 × 0.5 = 0.125, for 1.025 in all. The sum is not clamped, so it
            // can exceed 1.
            return intensity;
        }

        internal List<MeshEdge> MergeFaces(List<PolygonFace> faces)
        {
            // Returns the border edges of the region formed by front-facing faces that are joined
            // through shared edges. It returns null when no face is front facing or when fewer
            // than three edges are left.
            HashSet<PolygonFace> remaining = new HashSet<PolygonFace>();
            for (int i = 0; i < faces.Count; ++i)
            {
                PolygonFace face = faces[i];
                if (face.IsFrontFacing()) remaining.Add(face);
            }
            if (remaining.Count == 0) return null;

            // Growth starts from the first front-facing face in list order, and only faces
            // reachable from it across shared edges are merged, so a separate front-facing patch
            // is left out.
            List<MeshEdge> edges = null;
            for (int i = 0; i < faces.Count; ++i)
            {
                PolygonFace face = faces[i];
                if (remaining.Contains(face))
                {
                    edges = new List<MeshEdge>(face.Vertices);
                    remaining.Remove(face);
                    break;
                }
            }

            // The list is a ring of edges that is spliced as it grows. When edge i borders a face
            // that is still waiting, the edge is replaced by that neighbor's other edges, taken in
            // cycle from just after the shared edge, and i steps back so the first inserted edge
            // is examined next. Example: [e0, e1, e2, e3] with e1 at position 2 of neighbor [g0,
            // g1, e1, g3] becomes [e0, g3, g0, g1, e2, e3].
            for (int i = 0; i < edges.Count && remaining.Count > 0; ++i)
            {
                MeshEdge edge = edges[i];
                // An edge with a face on only one side is already on the outer border.
                if ((edge.FaceA != null) && (edge.FaceB != null))
                {
                    PolygonFace neighbor = null;
                    if (remaining.Contains(edge.FaceA))
                        neighbor = edge.FaceA;
                    else if (remaining.Contains(edge.FaceB))
                        neighbor = edge.FaceB;
                    if (neighbor != null)
                    {
                        remaining.Remove(neighbor);
                        MeshEdge[ ] neighborEdges = neighbor.Vertices;
                        int pos = Array.IndexOf(neighborEdges, edge);
                        // If the neighbor does not list this edge, nothing is spliced, but the
                        // neighbor still stays out of the set.
                        if (pos >= 0)
                        {
                            edges.RemoveAt(i);
                            --i;
                            for (int j = 1; j < neighborEdges.Length; ++j)
                                edges.Insert(i + j, neighborEdges[(pos + j) % neighborEdges.Length]);
                        }
                    }
                }
            }

            if (edges.Count < 3) return null;

            // An edge that appears twice in a row runs out and straight back, so it is not part of
            // the outline; this includes a pair that wraps from the end of the list to the start.
            // Both copies are set to null and count drops by 2. last tracks the nearest earlier
            // entry still present and starts at the final entry, so the first entry is compared
            // with it. Example: [a, b, b, c] clears both b entries, leaving count 2, so null is
            // returned.
            int last = edges.Count - 1;
            int count = edges.Count;
            for (int i = 0; i < edges.Count && edges[i] != null; ++i)
            {
                if (!ReferenceEquals(edges[i], edges[last]))
                    last = i;
                else
                {
                    edges[i] = null;
                    edges[last] = null;
                    if ((count -= 2) < 2) break;
                    while (edges[last] == null) last = (last <= 0)? edges.Count - 1: last - 1;
                }
            }

            if (count < 3) return null;

            // Compaction moves the surviving edges forward while keeping their ring order, then
            // drops the tail.
            if (count != edges.Count)
            {
                int k = 0;
                for (int i = 0; i < edges.Count; ++i)
                    if (edges[i] != null) edges[k++] = edges[i];
                edges.RemoveRange(count, edges.Count - count);
            }
            return edges;
        }
    }
}
