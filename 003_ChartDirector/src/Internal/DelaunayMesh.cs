/*
 * Triangulates scattered integer points into a Delaunay mesh and uses it to fill a regular grid
 * with interpolated surface values. The constructor sorts the points, drops duplicates and runs a
 * recursive divide-and-conquer merge that links QuadEdge rings around each Vertex, while the edges
 * set holds every live edge. Refine can then peel large triangles off the boundary. Interpolate
 * loads each vertex's value by its original index, optionally estimates slopes, and hands the
 * edges to SurfaceInterpolator, which visits every triangle once and writes the grid cells inside
 * it. DrawEdges and ToCoordinates read the same mesh for drawing and for the boundary outline.
 */
using ChartDirector;
using ChartDirector.Internal;
using System;
using System.Collections.Generic;
using System.Threading;

namespace ChartDirector.Internal
{
	//
	// Delaunay triangulation of scattered points, used to interpolate a surface onto a regular grid.
	//
	internal class DelaunayMesh
	{
		//
		// Triangle mesh
		//

		// A vertex in the triangle mesh, together with its value and estimated slopes.
		private sealed class Vertex : IComparable<Vertex>
		{
			/// <summary>
			/// X and Y define identity for sorting and duplicate removal; Index is the position in
			/// the constructor's input arrays, used to find the vertex's value after sorting has
			/// reordered the vertices.
			/// </summary>
			internal readonly int X, Y, Index;

			/// <summary>
			/// Z is the value at the vertex and Dx, Dy its slope estimates, filled by Interpolate
			/// and refined by EstimateGradients.
			/// </summary>
			internal double Z, Dx, Dy;
			/// <summary>
			/// Any one edge in the ring around this vertex; every walk over a vertex's neighbours
			/// starts here.
			/// </summary>
			internal QuadEdge Edge;
			/// <summary>
			/// Marks vertices already on the outer boundary while Refine peels triangles.
			/// </summary>
			internal bool Visited;

			internal Vertex(int x, int y, int index) { X = x; Y = y; Index = index; Edge = null; }
			/// <summary>
			/// Resetting the slopes with the value makes every Interpolate call start slope
			/// estimation from zero slopes.
			/// </summary>
			public void SetHeight(double z) { Z = z; Dx = 0; Dy = 0; }

			/// <summary>
			/// Orders by X, then Y; the constructor's Array.Sort relies on this to put the leftmost
			/// point first and to make equal points adjacent. Example: (3,7) sorts before (3,9),
			/// which sorts before (4,0).
			/// </summary>
			public int CompareTo(Vertex rhs)
			{
				if (X > rhs.X) return 1;
				if (X < rhs.X) return -1;
				if (Y > rhs.Y) return 1;
				if (Y < rhs.Y) return -1;
				return 0;
			}

			public override bool Equals(object o)
			{
				Vertex oo = (Vertex)o;
				return X == oo.X && Y == oo.Y;
			}

			public override int GetHashCode() { return (X << 16) ^ Y; }
			public override string ToString() { return "(" + X + "," + Y + ")"; }
		}

		// An edge in the triangle mesh, linked to the neighbouring edges around both end points
		private sealed class QuadEdge : IComparable<QuadEdge>
		{
			internal readonly Vertex Origin, Destination;

			/// <summary>
			/// Each edge sits in two circular doubly linked rings, one around each end point:
			/// OriginNext and OriginPrev are its neighbours in the ring around Origin, DestNext and
			/// DestPrev those around Destination.
			/// </summary>
			internal QuadEdge OriginNext, DestNext, OriginPrev, DestPrev;
			internal bool Visited;

			/// <summary>
			/// Links the new edge into both rings: around origin it goes directly after originPrev,
			/// around destination directly before destNext. A null neighbour means that end point
			/// has no edges yet, so the edge forms a one-element ring and becomes the vertex's
			/// Edge; otherwise the vertex's Edge is left unchanged.
			/// </summary>
			internal QuadEdge(Vertex origin, Vertex destination, QuadEdge originPrev, QuadEdge destNext)
			{
				Origin = origin;
				Destination = destination;
				if (originPrev == null)
					OriginNext = OriginPrev = origin.Edge = this;
				else
				{
					OriginPrev = originPrev;
					OriginNext = originPrev.NextAround(origin);
					OriginNext.SetPrev(origin, this);
					OriginPrev.SetNext(origin, this);
				}

				if (destNext == null)
					DestNext = DestPrev = destination.Edge = this;
				else
				{
					DestNext = destNext;
					DestPrev = destNext.PrevAround(destination);
					DestNext.SetPrev(destination, this);
					DestPrev.SetNext(destination, this);
				}
			}

			/// <summary>
			/// pt must be one of the two end points; any vertex other than Origin is treated as
			/// Destination, and the same holds for every member below that takes a vertex.
			/// </summary>
			private void SetNext(Vertex pt, QuadEdge edge)
			{
				if (pt == Origin)
					OriginNext = edge;
				else
					DestNext = edge;
			}

			private void SetPrev(Vertex pt, QuadEdge edge)
			{
				if (pt == Origin)
					OriginPrev = edge;
				else
					DestPrev = edge;
			}

			internal QuadEdge NextAround(Vertex pt)
			{
				return pt != Origin ? DestNext : OriginNext;
			}

			internal QuadEdge PrevAround(Vertex pt)
			{
				return pt != Origin ? DestPrev : OriginPrev;
			}

			internal Vertex OtherEnd(Vertex pt)
			{
				return pt != Origin ? Origin : Destination;
			}

			/// <summary>
			/// Joins the neighbours on each side to each other so both rings skip this edge, and
			/// moves a vertex's Edge to the next edge in its ring when it pointed here.
			/// </summary>
			internal void Detach()
			{
				if (Origin.Edge == this) Origin.Edge = OriginNext;
				if (Destination.Edge == this) Destination.Edge = DestNext;
				OriginNext.SetPrev(Origin, OriginPrev);
				OriginPrev.SetNext(Origin, OriginNext);
				DestNext.SetPrev(Destination, DestPrev);
				DestPrev.SetNext(Destination, DestNext);
			}

			/// <summary>
			/// Compares by the smaller end point first and then by the other end, so direction does
			/// not matter: A---B and B---A compare equal.
			/// </summary>
			public int CompareTo(QuadEdge rhs)
			{
				// need an ordering for segments to get deterministic behavior when inserting segments
				// into the list - otherwise the same data can produce different results
				Vertex smin = Origin.CompareTo(Destination) <= 0 ? Origin : Destination;
				Vertex rhsMin = rhs.Origin.CompareTo(rhs.Destination) <= 0 ? rhs.Origin : rhs.Destination;
				int i = smin.CompareTo(rhsMin);
				if (i != 0) return i;
				smin = smin == Origin ? Destination : Origin;
				rhsMin = rhsMin == rhs.Origin ? rhs.Destination : rhs.Origin;
				return smin.CompareTo(rhsMin);
			}

			public override string ToString() { return Origin + "---" + Destination; }
		}

		/// <summary>
		/// Returned by SurfaceInterpolator.Evaluate for points outside the current triangle and
		/// tested with ==, so an interpolated value equal to it would be treated as outside.
		/// </summary>
		internal const double NoValue = -1e100;
		/// <summary>
		/// The distinct points sorted by X then Y; null when fewer than two distinct points were
		/// given.
		/// </summary>
		private Vertex[] vertices;

		/// <summary>
		/// Every edge is created here and recorded in edges, which Refine, SurfaceInterpolator and
		/// DrawEdges later iterate.
		/// </summary>
		private QuadEdge AddEdge(Vertex origin, Vertex destination, QuadEdge originPrev, QuadEdge destNext)
		{
			QuadEdge edge = new QuadEdge(origin, destination, originPrev, destNext);
			edges.Add(edge);
			return edge;
		}

		private void RemoveEdge(QuadEdge edge)
		{
			edges.Remove(edge);
			edge.Detach();
		}

		// Tests if p3 lies inside the circle through p0, p1 and p2
		private bool InCircle(Vertex p0, Vertex p1, Vertex p2, Vertex p3)
		{
			// The determinant is built in decimal from the integer differences, so its products
			// are exact within decimal's range rather than rounded as in double. It is positive
			// when p3 is strictly inside the circle and p0, p1, p2 run counterclockwise (positive
			// Orientation); clockwise order flips the sign.
			decimal ax = p0.X - p3.X;
			decimal ay = p0.Y - p3.Y;
			decimal bx = p1.X - p3.X;
			decimal by = p1.Y - p3.Y;
			decimal cx = p2.X - p3.X;
			decimal cy = p2.Y - p3.Y;

			// Distance squared
			decimal aLenSq = ax * ax + ay * ay;
			decimal bLenSq = bx * bx + by * by;
			decimal cLenSq = cx * cx + cy * cy;

			return aLenSq * (bx * cy - cx * by) - bLenSq * (ax * cy - cx * ay) + cLenSq * (ax * by - bx * ay) > 0;
		}

		/// <summary>
		/// The expression is the cross product (p1 - p0) x (p2 - p0): positive for a
		/// counterclockwise turn, negative for clockwise, zero when collinear, with Y widened to
		/// long so the products are 64-bit. Example: (0,0), (1,0), (0,1) gives 0 + 1·(1 - 0) + 0 =
		/// 1.
		/// </summary>
		private static int Orientation(Vertex p0, Vertex p1, Vertex p2)
		{
			long y0 = p0.Y;
			long y1 = p1.Y;
			long y2 = p2.Y;

			// Sign of twice the signed area of the triangle
			return ChartMath.d(p0.X * (y1 - y2) + p1.X * (y2 - y0) + p2.X * (y0 - y1));
		}

		private void Triangulate(int lo, int hi)
		{
			// Divide and conquer Delaunay triangulation of the sorted vertices in [lo, hi]

			// Special case - two consecutive points: a line, not a triangle
			if (lo == hi - 1)
			{
				// Two points give a single edge whose ends each get a one-edge ring.
				AddEdge(vertices[lo], vertices[hi], null, null);
				return;
			}

			// Special case - three points: a triangle
			if (lo == hi - 2)
			{
				Vertex oQ1 = vertices[lo];
				Vertex oQ2 = vertices[lo + 1];
				Vertex oQ3 = vertices[hi];
				// eLeft is inserted before eRight around oQ2, and the closing edge oQ3-oQ1 is
				// linked after eRight around oQ3 and before eLeft around oQ1, closing one
				// triangle; collinear points keep just the two-edge chain.
				QuadEdge eRight = AddEdge(oQ2, oQ3, null, null);
				QuadEdge eLeft = AddEdge(oQ1, oQ2, null, eRight);

				// The three points may be collinear
				if (Orientation(oQ1, oQ2, oQ3) != 0) AddEdge(oQ3, oQ1, eRight, eLeft);
				return;
			}

			// To get here, the range has at least four points
			int i = ((lo + hi) / 2);
			// The range holds at least four points, so each half holds at least two and the
			// recursion always ends in a base case. Example: [0, 4] splits into [0, 2] and [3, 4].
			int j = i + 1;

			// Recursively triangulate each half
			Triangulate(lo, i);
			Triangulate(j, hi);

			// Find the hull edges at the rightmost point of the left half
			Vertex ptLeft = vertices[i];
			// vertices[i] has the largest X in the left half, so it lies on that half's hull; the
			// loop rotates forward around it until eLeftVertex and the following eLeftEdge are its
			// two hull edges, with Y breaking ties for collinear neighbours.
			QuadEdge eLeftVertex = ptLeft.Edge;
			QuadEdge eLeftEdge;
			while (true)
			{
				eLeftEdge = eLeftVertex.NextAround(ptLeft);
				long maxAABair = Orientation(eLeftEdge.OtherEnd(ptLeft), ptLeft, eLeftVertex.OtherEnd(ptLeft));
				if ((maxAABair > 0) || (maxAABair == 0 && eLeftVertex.OtherEnd(ptLeft).Y >= eLeftEdge.OtherEnd(ptLeft).Y))
					break;
				eLeftVertex = eLeftEdge;
			}

			// Find the hull edges at the leftmost point of the right half
			Vertex ptRight = vertices[j];
			// vertices[j] has the smallest X in the right half; here the loop rotates backward
			// until eRightEdge and the preceding eRightVertex are its hull edges.
			QuadEdge eRightEdge = ptRight.Edge;
			QuadEdge eRightVertex;
			while (true)
			{
				eRightVertex = eRightEdge.PrevAround(ptRight);
				long abs = Orientation(eRightEdge.OtherEnd(ptRight), ptRight, eRightVertex.OtherEnd(ptRight));
				if ((abs > 0) || (abs == 0 && eRightEdge.OtherEnd(ptRight).Y >= eRightVertex.OtherEnd(ptRight).Y))
					break;
				eRightEdge = eRightVertex;
			}

			// Move down both hulls until reaching the lower common tangent
			bool again = true;
			// Each inner loop moves its point along its own hull while the next hull vertex lies
			// on the wrong side of the joining line; a move on one side can force the other side
			// to move again, so the outer loop repeats until neither moves, leaving ptLeft and
			// ptRight on the common tangent.
			while (again)
			{
				again = false;

				while (Orientation(eLeftEdge.OtherEnd(ptLeft), ptLeft, ptRight) < 0)
				{
					again = true;
					ptLeft = eLeftEdge.OtherEnd(ptLeft);
					eLeftVertex = eLeftEdge;
					eLeftEdge = eLeftVertex.NextAround(ptLeft);
				}

				while (Orientation(ptLeft, ptRight, eRightVertex.OtherEnd(ptRight)) < 0)
				{
					again = true;
					ptRight = eRightVertex.OtherEnd(ptRight);
					eRightEdge = eRightVertex;
					eRightVertex = eRightEdge.PrevAround(ptRight);
				}
			}

			// connect the base edge
			AddEdge(ptLeft, ptRight, eLeftVertex, eRightEdge);

			// merge the two halves - this takes linear time
			while (true)
			{
				// candidate in the left half
				Vertex potLeft = eLeftVertex.OtherEnd(ptLeft);
				// A candidate must lie strictly on the positive side of the base edge from ptRight
				// to ptLeft; otherwise it cannot form a triangle with the base and is dropped.
				if (Orientation(ptRight, ptLeft, potLeft) >= 0) potLeft = null;
				else
				{
					// remove left edges that fail the circle test
					while (true)
					{
						// While the next neighbour around ptLeft is still on the valid side and
						// inside the circle through the base and the current candidate, the
						// candidate's edge would break the empty-circle property, so it is removed
						// and that neighbour becomes the candidate.
						QuadEdge eInside = eLeftVertex.PrevAround(ptLeft);
						Vertex ptInside = eInside.OtherEnd(ptLeft);
						if (Orientation(ptRight, ptLeft, ptInside) >= 0) break;
						if (!InCircle(ptLeft, ptRight, potLeft, ptInside)) break;
						RemoveEdge(eLeftVertex);
						eLeftVertex = eInside;
						potLeft = ptInside;
					}
				}

				// candidate in the right half
				Vertex potRight = eRightEdge.OtherEnd(ptRight);
				if (Orientation(potRight, ptRight, ptLeft) >= 0) potRight = null;
				else
				{
					// remove right edges that fail the circle test
					while (true)
					{
						// Mirror of the left loop, turning around ptRight in the opposite
						// direction.
						QuadEdge eInside = eRightEdge.NextAround(ptRight);
						Vertex ptInside = eInside.OtherEnd(ptRight);
						if (Orientation(ptInside, ptRight, ptLeft) >= 0) break;
						if (!InCircle(ptLeft, ptRight, potRight, ptInside)) break;
						RemoveEdge(eRightEdge);
						eRightEdge = eInside;
						potRight = ptInside;
					}
				}

				// No valid candidate on either side means the base edge has reached the upper
				// common tangent and the merge is complete.
				if (potLeft == null && potRight == null) break;

				// With two candidates, the right one wins when it lies inside the circle through
				// ptRight, potLeft and ptLeft, because the left triangle would then not be
				// Delaunay; the winner replaces its side's end of the base, and a new base edge is
				// added.
				if (potLeft == null || (potRight != null && InCircle(ptRight, potLeft, ptLeft, potRight)))
				{
					// connect base to right
					eRightEdge = eRightEdge.NextAround(potRight);
					ptRight = potRight;
				}
				else
				{
					// connect base to left
					eLeftVertex = eLeftVertex.PrevAround(potLeft);
					ptLeft = potLeft;
				}

				AddEdge(ptLeft, ptRight, eLeftVertex, eRightEdge);
			}
		}

		// Estimate the slopes at each vertex from its neighbours. The estimates are refined for at most
		// the given number of iterations, as long as the largest change is above the given maximum.
		private double EstimateGradients(Vertex[] points, double maxShift, int iterations)
		{
			// Starting above maxShift guarantees a first pass when iterations is positive. Each
			// pass updates vertices in array order and in place, so later vertices in the same
			// pass already see their neighbours' new slopes.
			double shift = maxShift + 1;
			while (shift > maxShift && iterations-- > 0)
			{
				shift = 0;
				for (int i = 0; i < points.Length; ++i)
				{
					Vertex pt = points[i];
					double x = pt.X;
					double y = pt.Y;
					double z = pt.Z;
					double dx = pt.Dx;
					double dy = pt.Dy;
					double sxx = 0, sxy = 0, syy = 0, sxz = 0, syz = 0;

					// Weighted least squares over all neighbouring vertices
					QuadEdge edge = pt.Edge;
					do
					{
						Vertex other = edge.OtherEnd(pt);
						double ex = other.X - x;
						double ey = other.Y - y;
						double ex2 = ex * ex;
						double ey2 = ey * ey;
						// The weight is the cube of the edge length, so far neighbours count much
						// less. Example: a neighbour offset by (3,4) is 5 away and gets w = 125.
						double w = (ex2 + ey2) * Math.Sqrt(ex2 + ey2);
						sxx += ex2 / w;
						sxy += ex * ey / w;
						syy += ey2 / w;
						// The residual compares 1.5 times the value change along the edge with the
						// slope terms, using this vertex's slope in full and half of the
						// neighbour's.
						double r = (1.5 * (other.Z - z) - ((other.Dx / 2 + dx) * ex + (other.Dy / 2 + dy) * ey)) / w;
						sxz += r * ex;
						syz += r * ey;
						edge = edge.NextAround(pt);
					} while (edge != pt.Edge);

					// Solves the normal equations sxx·gx + sxy·gy = sxz and sxy·gx + syy·gy = syz
					// by elimination for the slope correction; shift keeps the largest correction
					// seen in the pass.
					double gy = (sxx * syz - sxy * sxz) / (sxx * syy - sxy * sxy);
					double gx = (sxz - sxy * gy) / sxx;
					shift = Math.Max(shift, Math.Max(Math.Abs(gx), Math.Abs(gy)));
					pt.Dx = dx + gx;
					pt.Dy = dy + gy;
				}
			}

			return shift;
		}

		// Circumradius of the triangle
		private double Circumradius(Vertex p0, Vertex p1, Vertex p2)
		{
			// For a triangle with sides a, b, c, the circumradius is abc / sqrt((a+b+c)(-a+b+c)(a-b+c)(a+b-c)).
			double a = ChartMath.f(p0.X - p1.X, p0.Y - p1.Y);
			double b = ChartMath.f(p1.X - p2.X, p1.Y - p2.Y);
			double c = ChartMath.f(p2.X - p0.X, p2.Y - p0.Y);
			double m = Math.Sqrt((a + b + c) * (-a + b + c) * (a - b + c) * (a + b - c));
			return a * b * c / m;
		}

		/// <summary>
		/// Describes the triangle formed by anchor, the far end of edge and the far end of the next
		/// edge around anchor. Returns null when either end of edge has no more than two incident
		/// edges, when that third vertex is already on the boundary, or when the circumradius is
		/// below maxRadius.
		/// </summary>
		private FlipCandidate MakeCandidate(QuadEdge edge, Vertex anchor, double maxRadius)
		{
			if (edge.OriginPrev == edge.OriginNext || edge.DestPrev == edge.DestNext)
			{
				// Triangle is degenerated to a line
				return null;
			}

			Vertex pg1 = edge.OtherEnd(anchor);
			Vertex pg2 = edge.NextAround(anchor).OtherEnd(anchor);

			if (pg2.Visited) return null;
			double num = Circumradius(anchor, pg1, pg2);
			if (num < maxRadius) return null;

			FlipCandidate c1 = new FlipCandidate();
			c1.Edge = edge;
			c1.Anchor = anchor;
			c1.Radius = num;
			return c1;
		}

		///
		/// Removes the triangles on the boundary whose circumradius is at least the given limit,
		/// working inwards from the convex hull. A non-negative limit is first converted to a length
		/// using the mean and standard deviation of the edge lengths.
		///
		public void Refine(double maxRadius)
		{
			// Example: edge lengths with mean 10 and standard deviation 4 and a factor of 1.5 give
			// (10 + 4·1.5) / 2 = 8. A negative value is used unchanged, and since no circumradius
			// falls below it, every boundary triangle qualifies.
			if (maxRadius >= 0)
			{
				double[] vals = new double[edges.Count];
				int pos = 0;
				foreach (QuadEdge edge in edges)
				{
					vals[pos++] = ChartMath.f(edge.Origin.X - edge.Destination.X, edge.Origin.Y - edge.Destination.Y);
				}

				ArrayMath am = new ArrayMath(vals);
				maxRadius = (am.avg() + am.stdDev() * maxRadius) / 2;
			}

			// Find bottom left
			Vertex gVar = this.vertices[0];
			// vertices[0] has the smallest X, then Y, so it lies on the convex hull; the loop
			// rotates backward around it until jpVar is the hull edge to follow.
			QuadEdge jpVar = gVar.Edge;
			while (true)
			{
				QuadEdge jpVar2 = jpVar.PrevAround(gVar);
				long delta = Orientation(jpVar.OtherEnd(gVar), gVar, jpVar2.OtherEnd(gVar));
				if (delta > 0 || (delta == 0 && jpVar.OtherEnd(gVar).Y >= jpVar2.OtherEnd(gVar).Y))
					break;
				jpVar = jpVar2;
			}

			// Candidate triangles sorted by circumradius
			SortedSet<FlipCandidate> selTriangleV = new SortedSet<FlipCandidate>();

			// Go through each edge of the convex hull.
			Vertex nextPt = gVar;
			// Walks the hull once, going from each vertex along its hull edge to the next, marking
			// boundary vertices and edges and queuing a candidate for the triangle inside each
			// hull edge.
			do
			{
				nextPt.Visited = true;
				jpVar.Visited = true;
				FlipCandidate selTriangle = MakeCandidate(jpVar, nextPt, maxRadius);
				if (selTriangle != null)
					selTriangleV.Add(selTriangle);

				nextPt = jpVar.OtherEnd(nextPt);
				jpVar = jpVar.NextAround(nextPt);
			} while (nextPt != gVar);

			// Remove the largest triangles first
			while (selTriangleV.Count > 0)
			{
				// Max is the largest circumradius; among equal radii it is the latest-created
				// candidate.
				FlipCandidate selTriangle = selTriangleV.Max;
				selTriangleV.Remove(selTriangle);

				// Some triangles may be degenerated or bypassed in previous step
				if (selTriangle.Edge.OriginPrev == selTriangle.Edge.OriginNext || selTriangle.Edge.DestPrev == selTriangle.Edge.DestNext) continue;

				// eg1 follows the boundary edge around the anchor, pg1 is the triangle's third
				// vertex and eg2 the next edge around pg1; the entry is skipped when pg1 is
				// already marked as boundary.
				QuadEdge eg1 = selTriangle.Edge.NextAround(selTriangle.Anchor);
				Vertex pg1 = eg1.OtherEnd(selTriangle.Anchor);

				if (pg1.Visited) continue;
				QuadEdge eg2 = eg1.NextAround(pg1);

				// The third vertex and the two other edges become part of the boundary
				pg1.Visited = true;
				eg1.Visited = true;
				eg2.Visited = true;

				// The two inner sides are queued while the old boundary edge is still linked;
				// removing that edge afterwards opens the triangle, so eg1 and eg2 become outer
				// boundary.
				FlipCandidate c1 = MakeCandidate(eg1, selTriangle.Anchor, maxRadius);
				if (c1 != null)
					selTriangleV.Add(c1);

				FlipCandidate c2 = MakeCandidate(eg2, pg1, maxRadius);
				if (c2 != null)
					selTriangleV.Add(c2);

				// Delete the boundary edge
				RemoveEdge(selTriangle.Edge);
			}
		}

		/// <summary>
		/// Every live edge of the mesh; AddEdge and RemoveEdge keep it in step with the rings.
		/// </summary>
		private HashSet<QuadEdge> edges = new HashSet<QuadEdge>();

		/// <summary>
		/// Only the first count entries of xCoor and yCoor are read; with fewer than two points, or
		/// fewer than two distinct ones, vertices stays null and no edges exist.
		/// </summary>
		internal DelaunayMesh(int[] xCoor, int[] yCoor, int count)
		{
			// We need at least two vertices
			if (count < 2) return;

			// Store the vertices and sort them by x first and then y
			this.vertices = new Vertex[count];
			for (int i = 0; i < count; i++)
				this.vertices[i] = new Vertex(xCoor[i], yCoor[i], i);
			Array.Sort(this.vertices);

			// Remove duplicate points (points are equal if they have the same x and y values)
			for (int i = 1; i < this.vertices.Length; ++i)
			{
				// From the first duplicate on, the rest is compacted in place: j is the next free
				// slot and a point is kept only when it differs from its predecessor, which is
				// still unchanged because all writes go below i - 1. Example:
				// (0,0),(1,1),(1,1),(2,5) keeps (0,0),(1,1),(2,5) with j = 3.
				if (this.vertices[i - 1].Equals(this.vertices[i]))
				{
					int j = i;
					while (++i < this.vertices.Length)
					{
						if (!this.vertices[i - 1].Equals(this.vertices[i]))
							this.vertices[j++] = this.vertices[i];
					}

					// If we get below two points, we cannot really do anything.
					if (j < 2)
					{
						this.vertices = null;
						return;
					}

					// Only the first j entries are the distinct points.
					this.vertices = ChartMath.a(this.vertices, j, false);
					break;
				}
			}

			// Triangulate the points
			Triangulate(0, vertices.Length - 1);
		}

		/// values		the values at each vertex, by original index
		/// grid		the array to store the interpolated result
		/// gridWidth	the number of grid cells per row
		/// gridStep	the distance between grid cells in vertex coordinates
		/// smooth		use the estimated slopes instead of linear interpolation
		/// lengthFactor	if non-negative, skip triangles with a circumradius above a limit derived from
		/// the mean and standard deviation of the edge lengths
		internal double[] Interpolate(double[] values, double[] grid, int gridWidth, int gridStep, bool smooth,
			double lengthFactor = -1)
		{
			// Nothing to do without vertices
			if (ChartMath.a(this.vertices) <= 0) return grid;

			// initialize the values and slopes of the vertices
			for (int i = 0; i < this.vertices.Length; ++i)
			{
				// values is indexed by the vertex's input position, so it needs an entry for every
				// position up to the constructor's count.
				Vertex G_v = this.vertices[i];
				G_v.SetHeight(values[G_v.Index]);
			}

			// With maxShift 0 all four passes run unless a pass changes no slope at all.
			if (smooth) this.EstimateGradients(this.vertices, 0, 4);

			// Fill the grid triangle by triangle
			new SurfaceInterpolator(edges, grid, gridWidth, gridStep, smooth, lengthFactor);
			// The interpolator fills grid while it is constructed, so the same array is returned;
			// cells outside every filled triangle keep their previous contents.
			return grid;
		}

		internal void DrawEdges(DrawArea d, int offsetX, int offsetY, bool swapXY)
		{
			foreach (QuadEdge item in edges)
			{
				// Adding 8 before shifting right by 4 divides by 16 rounding to nearest, e.g. 24
				// becomes 2 and 23 becomes 1.
				int x = ((item.Origin.X + 8) >> 4) + offsetX;
				int y = ((item.Origin.Y + 8) >> 4) + offsetY;
				int x2 = ((item.Destination.X + 8) >> 4) + offsetX;
				int y2 = ((item.Destination.Y + 8) >> 4) + offsetY;
				if (swapXY)
				{
					ChartMath.a(ref x, ref y); // swap x,y
					ChartMath.a(ref x2, ref y2); // swap x,y
				}
				d.line(x, y, x2, y2, 0xFF);
			}
		}

		internal int[] ToCoordinates()
		{
			// Get the convex hull
			List<Vertex> list = new List<Vertex>();
			// Starts from the smallest vertex, which lies on the hull, and rotates to its hull
			// edge exactly as Refine does.
			Vertex basePoint = this.vertices[0];
			QuadEdge baseEdge = basePoint.Edge;
			while (true)
			{
				QuadEdge edge = baseEdge.PrevAround(basePoint);
				long delta = Orientation(baseEdge.OtherEnd(basePoint), basePoint, edge.OtherEnd(basePoint));
				if ((delta > 0) || (delta == 0 && baseEdge.OtherEnd(basePoint).Y >= edge.OtherEnd(basePoint).Y))
					break;
				baseEdge = edge;
			}

			Vertex currPoint = basePoint;
			// Moves vertex to vertex along boundary edges until back at the start; the result
			// alternates X and Y in walk order, so a triangle yields six integers.
			do
			{
				list.Add(currPoint);
				currPoint = baseEdge.OtherEnd(currPoint);
				baseEdge = baseEdge.NextAround(currPoint);
			} while (currPoint != basePoint);

			// Return as int array
			int[] retArray = new int[list.Count * 2];
			for (int curr = 0; curr < list.Count; ++curr)
			{
				Vertex ptPtr = list[curr];
				retArray[curr * 2] = ptPtr.X;
				retArray[curr * 2 + 1] = ptPtr.Y;
			}

			return retArray;
		}

		// A boundary triangle that may be removed
		private class FlipCandidate : IComparable<FlipCandidate>
		{
			/// <summary>
			/// Edge is a boundary side of the triangle and Anchor the end from which its third
			/// vertex is found; Radius is the circumradius and the sort key.
			/// </summary>
			internal QuadEdge Edge;
			internal Vertex Anchor;
			internal double Radius;
			private static int counter;
			private int sequence = Interlocked.Increment(ref counter); // to ensure deterministic behavior, make sure no two candidates are the same

			public int CompareTo(FlipCandidate rhs)
			{
				// SortedSet treats a zero comparison as a duplicate and drops it, so equal radii
				// are ordered by creation sequence instead.
				int cmp = Math.Sign(this.Radius - rhs.Radius);
				return cmp != 0 ? cmp : Math.Sign(this.sequence - rhs.sequence);
			}
		}

		// Fills the grid cells covered by the triangles of the mesh
		private class SurfaceInterpolator
		{
			/// <summary>
			/// While maxRadius stays at this value, circumradii are never computed and no triangle
			/// is skipped for size.
			/// </summary>
			private const double NoLimit = 1e100;

			private double[] grid;
			/// <summary>
			/// Coordinate-sum tags of triangles already filled, so a triangle reached from several
			/// of its edges is filled once.
			/// </summary>
			private HashSet<long> drawn;
			private int width;
			private int height;
			private int step;

			// If true, use linear interpolation. Otherwise use the estimated slopes at the vertices.
			private bool linear;

			// Vertices in current triangle
			private Vertex vA, vB, vC;

			// Precomputed barycentric terms
			private double betaY, gammaY, betaX, gammaX;
			private double maxRadius = NoLimit; // triangles with larger circumradius are skipped
			private double[] edgeX = new double[3];
			private double[] edgeY = new double[3];
			private double[] edgeFactor = new double[3];

			internal SurfaceInterpolator(ISet<QuadEdge> edges, double[] grid, int width, int step, bool smooth, double
				lengthFactor)
			{
				drawn = new HashSet<long>();
				this.grid = grid;
				this.width = width;
				// Integer division, so a trailing partial row of grid is never written.
				height = this.grid.Length / this.width;
				this.step = step;
				this.linear = !smooth;

				// Limit derived from the edge length statistics
				if (lengthFactor >= 0)
				{
					// Same conversion as Refine: half of the mean edge length plus lengthFactor
					// standard deviations.
					double[] vals = new double[edges.Count];
					int pos = 0;
					foreach (QuadEdge edge in edges)
					{
						vals[pos++] = ChartMath.f(edge.Origin.X - edge.Destination.X, edge.Origin.Y - edge.Destination.Y);
					}

					ArrayMath am = new ArrayMath(vals);
					maxRadius = (am.avg() + am.stdDev() * lengthFactor) / 2;
				}

				// A mesh with three edges is a single triangle
				if (edges.Count == 3)
				{
					// With exactly three edges, the first edge and the opposite vertex around its
					// origin give the whole triangle, which is filled without ProcessEdge's
					// orientation and circumradius checks.
					foreach (QuadEdge item in edges)
					{
						vA = item.Origin;
						vB = item.Destination;

						// Opposite vertex
						vC = item.NextAround(vA).OtherEnd(vA);
						FillTriangle();
						return;
					}
				}

				// Go through the triangles on both sides of each edge
				foreach (QuadEdge item in edges)
				{
					ProcessEdge(item);
				}
			}

			private double Circumradius(Vertex p0, Vertex p1, Vertex p2)
			{
				double a = ChartMath.f(p0.X - p1.X, p0.Y - p1.Y);
				double b = ChartMath.f(p1.X - p2.X, p1.Y - p2.Y);
				double c = ChartMath.f(p2.X - p0.X, p2.Y - p0.Y);
				return a * b * c / Math.Sqrt((a + b + c) * (-a + b + c) * (a - b + c) * (a + b - c));
			}

			/// <summary>
			/// Examines the face on each side of the edge, the forward one by turning forward
			/// around vA and the backward one by turning backward; each counts as a triangle only
			/// when the next edge around vC leads back to vB.
			/// </summary>
			private void ProcessEdge(QuadEdge edge)
			{
				vA = edge.Origin;
				vB = edge.Destination;
				QuadEdge e1 = edge.NextAround(vA);
				vC = e1.OtherEnd(vA);

				// Check if forward triangle valid - avoid repeat
				if (vC != vA && vC != vB && e1.NextAround(vC).OtherEnd(vC) == vB)
				{
					// Packs the sum of the three X values in the high 32 bits and the sum of the Y
					// values below, identical whichever edge reaches the triangle. Example: (0,0),
					// (4,0), (0,2) gives sums 4 and 2, tag 4·2^32 + 2.
					long tag = ((long)(vA.X + vB.X + vC.X) << 32) + (vA.Y + vB.Y + vC.Y);
					if (!drawn.Contains(tag))
					{
						double len = (maxRadius >= NoLimit) ? 0 : Circumradius(vA, vB, vC);
						// Only faces with negative orientation are filled from the forward side
						// and positive from the backward side; with no limit len is 0, so the
						// radius test passes.
						if (len <= maxRadius && DelaunayMesh.Orientation(vA, vB, vC) < 0)
						{
							drawn.Add(tag);
							FillTriangle();
						}
					}
				}

				// Check if backward triangle valid - avoid repeat
				e1 = edge.PrevAround(vA);
				vC = e1.OtherEnd(vA);
				if (vC != vA && vC != vB && e1.PrevAround(vC).OtherEnd(vC) == vB)
				{
					long tag = ((long)(vA.X + vB.X + vC.X) << 32) + (vA.Y + vB.Y + vC.Y);
					if (!drawn.Contains(tag))
					{
						double len = (maxRadius >= NoLimit) ? 0 : Circumradius(vA, vB, vC);
						if (len <= maxRadius && DelaunayMesh.Orientation(vA, vB, vC) > 0)
						{
							drawn.Add(tag);
							FillTriangle();
						}
					}
				}
			}

			private void FillTriangle()
			{
				if (!PrepareTriangle()) return;

				// range of grid cells covered by the triangle
				int maxX = Math.Min(this.width - 1, Math.Max(Math.Max(this.vA.X, this.vB.X), this.vC.X) / this.step);
				int minX = Math.Max(0, (Math.Min(Math.Min(this.vA.X, this.vB.X), this.vC.X) + this.step - 1) / this.step);

				int maxY = Math.Min(this.height - 1, Math.Max(Math.Max(this.vA.Y, this.vB.Y), this.vC.Y) / this.step);
				int minY = Math.Max(0, (Math.Min(Math.Min(this.vA.Y, this.vB.Y), this.vC.Y) + this.step - 1) / this.step);

				for (int y = minY; y <= maxY; ++y)
				{
					int idx = y * this.width;
					int y0 = y * this.step;

					// A triangle is convex, so the inside cells of a row are contiguous: the scan
					// finds the first one from the left, fills rightwards until Evaluate reports
					// outside, then ends the row.
					for (int j1 = minX; j1 <= maxX; ++j1)
					{
						double val = Evaluate(j1 * this.step, y0);

						// Skip to the first cell inside the triangle
						if (val == NoValue) continue;
						grid[idx + j1] = val;

						// Fill to the right until leaving the triangle
						for (int j2 = j1 + 1; j2 <= maxX; j2++)
						{
							val = Evaluate(j2 * this.step, y0);
							if (val == NoValue) break;
							grid[idx + j2] = val;
						}

						break;
					}
				}
			}

			// Calculate the constant terms for the current triangle
			private bool PrepareTriangle()
			{
				// Coordinate differences along the edge opposite to each vertex
				this.edgeX[0] = vC.X - vB.X;
				this.edgeX[1] = vA.X - vC.X;
				this.edgeX[2] = vB.X - vA.X;
				this.edgeY[0] = vC.Y - vB.Y;
				this.edgeY[1] = vA.Y - vC.Y;
				this.edgeY[2] = vB.Y - vA.Y;

				// Determinant for the barycentric coordinates
				double det = edgeX[0] * edgeY[1] - edgeX[1] * edgeY[0];
				if (det == 0) return false;
				this.betaY = edgeX[1] / det;
				this.gammaY = edgeX[2] / det;
				this.betaX = edgeY[1] / det;
				this.gammaX = edgeY[2] / det;

				// Squared lengths of the edges
				double sqr012 = edgeX[0] * edgeX[0] + edgeY[0] * edgeY[0];
				double sqr120 = edgeX[1] * edgeX[1] + edgeY[1] * edgeY[1];
				double sqr201 = edgeX[2] * edgeX[2] + edgeY[2] * edgeY[2];

				// Shape factors of the triangle
				this.edgeFactor[0] = 3 * (sqr120 - sqr201) / sqr012;
				this.edgeFactor[1] = 3 * (sqr201 - sqr012) / sqr120;
				this.edgeFactor[2] = 3 * (sqr012 - sqr120) / sqr201;

				return true;
			}

			private double Snap(double value)
			{
				// Workaround for tiny floating rounding error
				return Math.Round(value * 1125899906842624.0) / 1125899906842624.0;
			}

			// Interpolated value at the given point, or NoValue if the point is outside the triangle
			private double Evaluate(int x, int y)
			{
				// realN is the weight of vB, realO that of vC and realP the remainder for vA; at
				// vB itself realN is 1 and realO 0. The -1e-6 tolerance lets points on a shared
				// side count as inside both triangles.
				double a2 = x - vA.X;
				double b2 = y - vA.Y;

				// Barycentric coordinates, failing fast for points that are not in the triangle.
				double realN = Snap(betaY * b2 - betaX * a2);
				if (realN < -1e-6) return NoValue;

				double realO = Snap(gammaY * b2 - gammaX * a2);
				if (realO < -1e-6) return NoValue;

				double realP = 1 - realN - realO;
				if (realP < -1e-6) return NoValue;

				// Linear interpolation
				if (linear)
				{
					// Equal values return that value directly, avoiding rounding in the weighted
					// sum.
					if (vA.Z == vB.Z && vB.Z == vC.Z) return vA.Z;
					return realP * vA.Z + realN * vB.Z + realO * vC.Z;
				}

				// Products of the barycentric coordinates
				double n_o = realN * realO;
				double o_p = realO * realP;
				double p_n = realP * realN;
				double n_p;
				if (realP <= realN) n_p = realP <= realO ? realP : realO;
				else n_p = realN <= realO ? realN : realO;
				double ratioSubArea = n_p * n_p / 2;
				double ratioU_x = n_p / 3;

				double sumSiblingU_x, sumSiblingU_y, sumSiblingU_z;

				if (n_p == realP)
				{
					sumSiblingU_x = (n_o + 5 * ratioSubArea / 3) * realP - ratioSubArea;
					sumSiblingU_y = ratioSubArea * (realO - ratioU_x);
					sumSiblingU_z = ratioSubArea * (realN - ratioU_x);
				}
				else if (n_p == realN)
				{
					sumSiblingU_y = (o_p + 5 * ratioSubArea / 3) * realN - ratioSubArea;
					sumSiblingU_z = ratioSubArea * (realP - ratioU_x);
					sumSiblingU_x = ratioSubArea * (realO - ratioU_x);
				}
				else
				{
					sumSiblingU_z = (p_n + 5 * ratioSubArea / 3) * realO - ratioSubArea;
					sumSiblingU_x = ratioSubArea * (realN - ratioU_x);
					sumSiblingU_y = ratioSubArea * (realP - ratioU_x);
				}

				double levelU_x = Snap((realN - realO) * n_o + edgeFactor[0] * sumSiblingU_x - sumSiblingU_y + sumSiblingU_z);
				double levelU_ = Snap((realO - realP) * o_p + edgeFactor[1] * sumSiblingU_y - sumSiblingU_z + sumSiblingU_x);
				double levelY = Snap((realP - realN) * p_n + edgeFactor[2] * sumSiblingU_z - sumSiblingU_x + sumSiblingU_y);

				double ratioC = levelU_x + n_o;
				double ratioA = levelU_x - n_o;
				double ratioB = levelU_ + o_p;
				double ratioD = levelU_ - o_p;
				double ratioE = levelY + p_n;
				double ratioF = levelY - p_n;

				// Weights of the vertex values
				double weightA = realP + levelY - levelU_;
				double weightB = realN + levelU_x - levelY;
				double weightC = realO + levelU_ - levelU_x;

				// Weights of the vertex slopes
				double slopeXA = this.edgeX[2] * ratioE + this.edgeX[1] * ratioD;
				double slopeXB = this.edgeX[0] * ratioC + this.edgeX[2] * ratioF;
				double slopeXC = this.edgeX[1] * ratioB + this.edgeX[0] * ratioA;

				double slopeYA = this.edgeY[2] * ratioE + this.edgeY[1] * ratioD;
				double slopeYB = this.edgeY[0] * ratioC + this.edgeY[2] * ratioF;
				double slopeYC = this.edgeY[1] * ratioB + this.edgeY[0] * ratioA;

				// Pairs each vertex's Dx and Dy with side vectors scaled by the ratio terms and
				// adds half the total to the weighted values.
				double asym = (slopeXA * vA.Dx + slopeXB * vB.Dx + slopeXC * vC.Dx + slopeYA * vA.Dy + slopeYB * vB.Dy + slopeYC * vC.Dy) / 2;

				if (asym == 0 && vA.Z == vB.Z && vB.Z == vC.Z) return vA.Z;
				return weightA * vA.Z + weightB * vB.Z + weightC * vC.Z + asym;
			}
		}
	}
}
