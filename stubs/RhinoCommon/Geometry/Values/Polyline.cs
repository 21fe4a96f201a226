// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.Polyline, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using Rhino.Collections;

namespace Rhino.Geometry
{
    /// <summary>A list of points joined by straight segments. Parameters count segments:
    /// t = i + s lies on segment i (from point i to point i + 1) at fraction s.</summary>
    public partial class Polyline : Point3dList
    {
        public Polyline() { }
        public Polyline(int initialCapacity) : base(initialCapacity) { }
        public Polyline(IEnumerable<Point3d> collection) : base(collection) { }

        /// <summary>At least two points, all valid.</summary>
        public bool IsValid
        {
            get
            {
                if (Count < 2) return false;
                foreach (var p in this) if (!p.IsValid) return false;
                return true;
            }
        }

        /// <summary>True when there are at least four points and the last one lies on the first.</summary>
        public bool IsClosed => Count >= 4 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;

        public int SegmentCount => Math.Max(0, Count - 1);

        /// <summary>The sum of the segment lengths.</summary>
        public double Length
        {
            get
            {
                double len = 0.0;
                for (int i = 1; i < Count; i++) len += this[i - 1].DistanceTo(this[i]);
                return len;
            }
        }

        public Polyline Duplicate() => new Polyline(this);

        public Line SegmentAt(int index)
        {
            if (index < 0 || index >= Count - 1) return Line.Unset;
            return new Line(this[index], this[index + 1]);
        }

        public Line[] GetSegments()
        {
            if (Count < 2) return null;
            var lines = new Line[Count - 1];
            for (int i = 0; i < lines.Length; i++) lines[i] = new Line(this[i], this[i + 1]);
            return lines;
        }

        /// <summary>The point at a polyline parameter (clamped to the ends).</summary>
        public Point3d PointAt(double t)
        {
            if (Count == 0) return Point3d.Unset;
            if (Count == 1) return this[0];
            int i = SegmentIndex(t);
            return new Line(this[i], this[i + 1]).PointAt(t - i);
        }

        /// <summary>The unit direction of the segment at a parameter (a whole parameter reads the segment starting
        /// there; the last point reads the last segment).</summary>
        public Vector3d TangentAt(double t)
        {
            if (Count < 2) return Vector3d.Unset;
            int i = SegmentIndex(t);
            var v = this[i + 1] - this[i];
            // a segment of zero length takes the direction of the nearest one that has a length
            for (int k = 1; v.IsTiny() && k < Count; k++)
            {
                if (i + k + 1 < Count) v = this[i + k + 1] - this[i + k];
                if (v.IsTiny() && i - k >= 0) v = this[i - k + 1] - this[i - k];
            }
            v.Unitize();
            return v;
        }

        int SegmentIndex(double t)
        {
            int n = Count - 1;
            if (!(t > 0.0)) return 0;
            if (t >= n) return n - 1;
            return (int)Math.Floor(t);
        }

        /// <summary>The parameter of the point on the polyline nearest to <paramref name="testPoint"/>.</summary>
        public double ClosestParameter(Point3d testPoint)
        {
            if (Count < 2) return 0.0;
            double best = double.MaxValue, bestT = 0.0;
            for (int i = 0; i < Count - 1; i++)
            {
                var seg = new Line(this[i], this[i + 1]);
                double s = RhinoMath.Clamp(seg.ClosestParameter(testPoint), 0.0, 1.0);
                double d = seg.PointAt(s).DistanceToSquared(testPoint);
                if (d < best) { best = d; bestT = i + s; }
            }
            return bestT;
        }

        public Point3d ClosestPoint(Point3d testPoint)
        {
            if (Count == 0) return Point3d.Unset;
            return PointAt(ClosestParameter(testPoint));
        }

        /// <summary>The length-weighted centre of the segments (the average of the points when they have no length).</summary>
        public Point3d CenterPoint()
        {
            if (Count == 0) return Point3d.Unset;
            double total = 0, x = 0, y = 0, z = 0;
            for (int i = 0; i < Count - 1; i++)
            {
                double len = this[i].DistanceTo(this[i + 1]);
                var mid = 0.5 * (this[i] + this[i + 1]);
                x += mid.X * len; y += mid.Y * len; z += mid.Z * len;
                total += len;
            }
            if (total > 0.0) return new Point3d(x / total, y / total, z / total);
            x = y = z = 0;
            foreach (var p in this) { x += p.X; y += p.Y; z += p.Z; }
            return new Point3d(x / Count, y / Count, z / Count);
        }

        /// <summary>Removes the points that lie within <paramref name="tolerance"/> of the polyline through the
        /// points kept (Douglas-Peucker); the ends stay. Returns how many points were removed.</summary>
        public int ReduceSegments(double tolerance)
        {
            if (Count < 3) return 0;
            int n = Count;
            var keep = new bool[n];
            keep[0] = keep[n - 1] = true;
            var stack = new Stack<(int, int)>();
            stack.Push((0, n - 1));
            while (stack.Count > 0)
            {
                var (a, b) = stack.Pop();
                if (b - a < 2) continue;
                var seg = new Line(this[a], this[b]);
                bool point = seg.Length <= RhinoMath.ZeroTolerance;
                double far = -1.0; int farIndex = -1;
                for (int i = a + 1; i < b; i++)
                {
                    double d = point ? this[i].DistanceTo(this[a]) : seg.DistanceTo(this[i], true);
                    if (d > far) { far = d; farIndex = i; }
                }
                if (far > tolerance)
                {
                    keep[farIndex] = true;
                    stack.Push((a, farIndex));
                    stack.Push((farIndex, b));
                }
            }
            // a closed polyline keeps at least a triangle
            if (this[0].DistanceTo(this[n - 1]) <= RhinoMath.ZeroTolerance)
            {
                int kept = 0;
                for (int i = 0; i < n; i++) if (keep[i]) kept++;
                if (kept < 4) return 0;
            }
            var result = new List<Point3d>(n);
            for (int i = 0; i < n; i++) if (keep[i]) result.Add(this[i]);
            int removed = n - result.Count;
            if (removed > 0)
            {
                Clear();
                AddRange(result);
            }
            return removed;
        }

        /// <summary>Triangles covering a closed polyline (ear clipping in its best-fit plane), as faces indexing its
        /// points; they wind the same way as the polyline. Null when it is not closed or cannot be triangulated.</summary>
        public MeshFace[] TriangulateClosedPolyline()
        {
            if (!IsClosed) return null;
            int n = Count - 1;
            var pts = new List<Point3d>(n);
            for (int i = 0; i < n; i++) pts.Add(this[i]);
            if (Plane.FitPlaneToPoints(pts, out Plane plane) == PlaneFitResult.Failure) return null;
            var u = new double[n]; var v = new double[n];
            for (int i = 0; i < n; i++) plane.ClosestParameter(pts[i], out u[i], out v[i]);

            double area2 = 0.0;
            for (int i = 0; i < n; i++) { int j = (i + 1) % n; area2 += u[i] * v[j] - u[j] * v[i]; }
            if (Math.Abs(area2) <= RhinoMath.ZeroTolerance) return null;
            double sign = area2 > 0 ? 1.0 : -1.0;

            var idx = new List<int>(n);
            for (int i = 0; i < n; i++)
            {
                // repeated points would make slivers: skip a point lying on the one before it
                if (idx.Count > 0 && pts[idx[idx.Count - 1]].DistanceTo(pts[i]) <= RhinoMath.ZeroTolerance) continue;
                idx.Add(i);
            }
            if (idx.Count > 1 && pts[idx[0]].DistanceTo(pts[idx[idx.Count - 1]]) <= RhinoMath.ZeroTolerance) idx.RemoveAt(idx.Count - 1);
            if (idx.Count < 3) return null;

            double Cross(int a, int b, int c) => ((u[b] - u[a]) * (v[c] - v[a]) - (v[b] - v[a]) * (u[c] - u[a])) * sign;

            var faces = new List<MeshFace>(n - 2);
            int guard = 0;
            while (idx.Count > 3 && guard < 4 * n * n)
            {
                bool clipped = false;
                for (int k = 0; k < idx.Count; k++)
                {
                    guard++;
                    int a = idx[(k + idx.Count - 1) % idx.Count], b = idx[k], c = idx[(k + 1) % idx.Count];
                    if (Cross(a, b, c) <= 0.0) continue; // reflex or flat corner
                    bool empty = true;
                    foreach (int p in idx)
                    {
                        if (p == a || p == b || p == c) continue;
                        if (Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0) { empty = false; break; }
                    }
                    if (!empty) continue;
                    faces.Add(new MeshFace(a, b, c));
                    idx.RemoveAt(k);
                    clipped = true;
                    break;
                }
                if (!clipped)
                {
                    // no proper ear (flat corners or a self-touching outline): drop the flattest corner
                    int best = -1; double bestCross = double.MaxValue;
                    for (int k = 0; k < idx.Count; k++)
                    {
                        int a = idx[(k + idx.Count - 1) % idx.Count], b = idx[k], c = idx[(k + 1) % idx.Count];
                        double cr = Math.Abs(Cross(a, b, c));
                        if (cr < bestCross) { bestCross = cr; best = k; }
                    }
                    if (best < 0) return null;
                    int a2 = idx[(best + idx.Count - 1) % idx.Count], b2 = idx[best], c2 = idx[(best + 1) % idx.Count];
                    if (Cross(a2, b2, c2) > 0.0) faces.Add(new MeshFace(a2, b2, c2));
                    idx.RemoveAt(best);
                }
            }
            if (idx.Count == 3 && Cross(idx[0], idx[1], idx[2]) > 0.0) faces.Add(new MeshFace(idx[0], idx[1], idx[2]));
            return faces.Count > 0 ? faces.ToArray() : null;
        }

    }
}
