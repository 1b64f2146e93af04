/*
 * Holds one flat face of a 3D mesh as a ring of edges, computes and caches which way it faces, and
 * paints it in screen space. Scene3D.CreateFace builds a face and registers it on each of its
 * edges, so every edge knows the faces on both sides. Draw fills the face with either flat or
 * smooth shading and sets IsDrawn. DrawEdges reads IsDrawn and the facing of neighboring faces to
 * decide which edges belong to the visible outline. It marks each outlined edge IsBoundary so the
 * face across it does not add the same edge again. Faces drawn earlier must therefore be drawn
 * before the DrawEdges calls that depend on them.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security;

namespace ChartDirector.Internal
{
    /// <summary>
    /// Represents a polygon in a 3D scene.
    /// </summary>
    class PolygonFace
    {
        /// <summary>
        /// The list of edges, forming the boundary of the polygon.
        /// </summary>
        internal MeshEdge[ ] Vertices;

        /// <summary>
        /// The normal vector at each vertex.
        /// </summary>
        internal Vector3[ ] VertexNormals;

        /// <summary>
        /// The smooth shading group of the polygon.
        /// </summary>
        internal int SmoothGroup;

        /// <summary>
        /// The color of the polygon.
        /// </summary>
        internal int BaseColor;

        /// <summary>
        /// The intensity of ambient light on the polygon.
        /// </summary>
        internal double Ambient;

        /// <summary>
        /// The intensity of diffuse light on the polygon.
        /// </summary>
        internal double Diffuse;

        /// <summary>
        /// The specular coefficient of the polygon.
        /// </summary>
        internal double Specular;

        /// <summary>
        /// The specular power of the polygon.
        /// </summary>
        internal double Shininess;

        /// <summary>
        /// Optional custom shading callback.
        /// </summary>
        internal ColorShader Shader;

        /// <summary>
        /// The style of the polygon.
        /// </summary>
        internal int Style;

        /// <summary>
        /// The normal vector of the polygon.
        /// </summary>
        private Vector3 normal;

        /// <summary>
        /// True if the polygon has been drawn.
        /// </summary>
        internal bool IsDrawn;

        /// <summary>
        /// Edges must run in order around the polygon, each sharing a corner with the next and the
        /// last sharing one with the first, because ComputeNormal, Draw and DrawEdges all rely on
        /// that ring. Both arrays are cloned, so reordering the caller's arrays later has no
        /// effect, but the edge and vector objects themselves are shared. VertexNormals stays null
        /// when ChartMath.a gives zero for the normals argument.
        /// </summary>
        internal PolygonFace(MeshEdge[ ] edges, Vector3[ ] normals, int color)
        {
            this.Vertices = (MeshEdge[ ])edges.Clone();
            this.VertexNormals = ChartMath.a(normals) == 0 ? null : (Vector3[ ])normals.Clone();
            this.SmoothGroup = -1;
            this.BaseColor = color;
            this.Shader = null;
            this.Ambient = 1;
            this.Diffuse = 1;
            this.Specular = 0;
            this.Shininess = 0;
            this.Style = 0;
        }

        /// <summary>
        /// A negative argument leaves that coefficient unchanged, so a caller can pass -1 for any
        /// value it does not want to override.
        /// </summary>
        internal void SetLighting(double ambient, double diffuse, double specular, double shininess)
        {
            if (ambient >= 0) this.Ambient = ambient;
            if (diffuse >= 0) this.Diffuse = diffuse;
            if (specular >= 0) this.Specular = specular;
            if (shininess >= 0) this.Shininess = shininess;
        }

        internal void SetShader(ColorShader shader)
        {
            this.Shader = shader;
        }

        internal Vector3 ComputeNormal()
        {
            // The normal is computed on first use and then cached, so edges changed after that are
            // not reflected in later results.
            if (this.normal == null)
            {
                // Corners are visited in ring order: each corner is the point shared by an edge
                // and the next one, starting with the corner between the last and first edges. For
                // each pair of consecutive corners the loop adds products of component differences
                // and sums. Together these give a vector perpendicular to the plane, whose sign
                // follows the winding of the corners. The sum is passed through b() before it is
                // cached.
                Vector3 previous = this.Vertices[0].SharedVertex(this.Vertices[this.Vertices.Length - 1]);
                double nx = 0;
                double ny = 0;
                double nz = 0;
                for (int i = 0; i < this.Vertices.Length; ++i)
                {
                    Vector3 current = this.Vertices[i].SharedVertex(this.Vertices[(i + 1) % this.Vertices.Length]);
                    nx += (previous.xe - current.xe) * (previous.xf + current.xf);
                    ny += (previous.xf - current.xf) * (previous.xd + current.xd);
                    nz += (previous.xd - current.xd) * (previous.xe + current.xe);
                    previous = current;
                }
                this.normal = new Vector3(nx, ny, nz).b();
            }
            return this.normal;
        }

        internal bool IsFrontFacing()
        {
            // Facing is judged by the xf component of the cached normal against a margin of 0.001
            // rather than zero, so a face seen exactly edge on (xf of 0) counts as back facing and
            // not front facing.
            return ComputeNormal().xf > 0.001;
        }

        internal bool IsBackFacing()
        {
            return ComputeNormal().xf < 0.001;
        }

        internal void Draw(Scene3D scene, DrawArea d)
        {
            // This is set before anything is painted, because DrawEdges of neighboring faces uses
            // it to tell which shared edges now lie against a painted face.
            this.IsDrawn = true;

            // Translate the 3D points in user model space to output coordinates.
            double[ ] xCoords = new double[this.Vertices.Length];
            double[ ] yCoords = new double[xCoords.Length];
            for (int i = 0; i < this.Vertices.Length; ++i)
            {
                MeshEdge edge = this.Vertices[i];
                // Screen point i is the corner shared by edge i and the edge before it, so point 0
                // joins the last and first edges; the corner's xd and xe go through the scene's
                // screen scaling.
                MeshEdge prevEdge = this.Vertices[i == 0 ? this.Vertices.Length - 1 : i - 1];
                Vector3 vertex = edge.SharedVertex(prevEdge);
                xCoords[i] = scene.ScaleToScreenX(vertex.xd);
                yCoords[i] = scene.ScaleToScreenY(vertex.xe);
            }

            // Smooth shading needs exactly one normal per corner, so when VertexNormals is null or
            // its count differs the whole face gets a single color.
            if (ChartMath.a(this.VertexNormals) != this.Vertices.Length)
            {
                // The polygon has a constant color (or a custom shading callback)
                int fillColor;
                if (this.Shader != null)
                    fillColor = this.Shader.ComputeColor(scene, d, this);
                else
                {
                    // The intensity of the polygon is determined by the normal vector
                    double intensity = scene.ComputeShade(this.ComputeNormal(), this.Ambient, this.Diffuse, this.Specular, this.Shininess);
                    fillColor = d.adjustBrightness(this.BaseColor, intensity);
                }

                // Draw and fill the polygon
                d.DrawPolygonColored(xCoords, yCoords, fillColor);

                if (this.Shader != null) this.Shader.ReleaseColor(d, fillColor);
                return;
            }

            // Smooth Shading
            double firstIntensity = 0;
            // The face is split into a fan of triangles that share corner 0: for i of 2 and above
            // the triangle is corners 0, i-1 and i, each corner lit by its own normal. A
            // five-corner face gives triangles (0,1,2), (0,2,3) and (0,3,4), so n corners give n-2
            // triangles, and BaseColor is passed with every triangle.
            double prevIntensity = 0;
            for (int i = 0; i < this.Vertices.Length; ++i)
            {
                double intensity = scene.ComputeShade(this.VertexNormals[i], this.Ambient, this.Diffuse, this.Specular, this.Shininess);
                if (i >= 2)
                    d.DrawCurveRaw(xCoords[0], yCoords[0], firstIntensity, xCoords[i - 1], yCoords[i - 1], prevIntensity, xCoords[i], yCoords[i], intensity, this.BaseColor);
                prevIntensity = intensity;
                // Corner 0's intensity is kept because every triangle in the fan uses it.
                if (i == 0) firstIntensity = intensity;
            }
        }

        internal void DrawEdges(ContourBuilder builder, Scene3D scene)
        {
            // Seams between faces of the same smooth group are hidden only when this face has one
            // normal per corner and a positive group, so the default group of -1 never counts as
            // smooth.
            bool smooth = ChartMath.a(this.VertexNormals) == this.Vertices.Length && this.SmoothGroup > 0;
            bool front = IsFrontFacing();

            for (int i = 0; i < this.Vertices.Length; ++i)
            {
                MeshEdge edge = this.Vertices[i];
                // An edge whose Index equals 0xFF000000 is never outlined, and an edge already
                // marked as a boundary was outlined by the face on its other side, so it is
                // skipped.
                if (edge.Index != unchecked((int)0xFF000000) && !edge.IsBoundary)
                {
                    PolygonFace other = ReferenceEquals(edge.FaceA, this) ? edge.FaceB : edge.FaceA;
                    // An edge is outlined when there is no face across it, when that face was
                    // already drawn, or when this face is front facing and that one is not. Even
                    // then it is left out when both faces share a smooth group and face the same
                    // way, so a curved surface shows no inner seams.
                    if (other == null || other.IsDrawn || (front && !other.IsFrontFacing()))
                        if (!smooth || other == null || SmoothGroup != other.SmoothGroup || front != other.IsFrontFacing())
                        {
                            // The end point is the corner shared with the next edge in the ring
                            // and the start is the edge's other endpoint, so each segment follows
                            // the ring's direction.
                            Vector3 end = edge.SharedVertex(this.Vertices[(i + 1) % this.Vertices.Length]);
                            Vector3 start = ReferenceEquals(edge.VertexB, end) ? edge.VertexA : edge.VertexB;
                            builder.AddEdge(scene.ScaleToScreenX(start.xd), scene.ScaleToScreenY(start.xe), scene.ScaleToScreenX(end.xd), scene.ScaleToScreenY(end.xe));
                            // Marking the edge stops the face across it from adding the same
                            // segment when its own DrawEdges runs.
                            edge.IsBoundary = true;
                        }
                }
            }
        }

    }
}
