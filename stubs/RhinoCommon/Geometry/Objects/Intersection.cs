// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.Intersect (Intersection,
// CurveIntersections, IntersectionEvent), written from the plug-in's calls. All computed:
// curves on their samples (refined for smooth curves), meshes triangle by triangle with a
// plan-view grid to skip far faces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        internal IntersectionEvent(Point3d pointA, double parameterA, Point3d pointB, double parameterB)
        {
            PointA = pointA;
            ParameterA = parameterA;
            PointB = pointB;
            ParameterB = parameterB;
        }

        public Point3d PointA { get; }

        public double ParameterA { get; }

        /// <summary>
        /// PointB and ParameterB are internal in this stub, unlike RhinoCommon, where both are
        /// public properties of IntersectionEvent.
        /// </summary>
        internal Point3d PointB { get; }

        internal double ParameterB { get; }
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        readonly List<IntersectionEvent> _events;

        internal CurveIntersections(List<IntersectionEvent> events)
        {
            _events = events;
        }

        public int Count => _events.Count;

        public IntersectionEvent this[int index] => _events[index];

        public IEnumerator<IntersectionEvent> GetEnumerator() => _events.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Intersection
    {
        // ---- lines and planes ----

        /// <summary>Parameter on the (infinite) line where it meets the plane; false when parallel.</summary>
        public static bool LinePlane(Line line, Plane plane, out double lineParameter)
        {
            lineParameter = 0;
            var n = plane.ZAxis;
            var d = Geo.Sub(line.To, line.From);
            double den = Geo.Dot(n, d);
            if (Math.Abs(den) < 1e-14 * Math.Max(1.0, Geo.Len(d))) return false;
            lineParameter = Geo.Dot(n, Geo.Sub(plane.Origin, line.From)) / den;
            return true;
        }

        /// <summary>Closest parameters of two lines; with a tolerance &gt; 0 they must come that close.</summary>
        public static bool LineLine(Line lineA, Line lineB, out double a, out double b, double tolerance, bool finiteSegments)
        {
            a = 0; b = 0;
            var u = Geo.Sub(lineA.To, lineA.From);
            var v = Geo.Sub(lineB.To, lineB.From);
            var w = Geo.Sub(lineA.From, lineB.From);
            double uu = Geo.Dot(u, u), uv = Geo.Dot(u, v), vv = Geo.Dot(v, v), uw = Geo.Dot(u, w), vw = Geo.Dot(v, w);
            double den = uu * vv - uv * uv;
            if (uu <= 0 || vv <= 0) return false;
            if (Math.Abs(den) <= 1e-14 * uu * vv)
            {
                // Parallel: no single answer unless segments overlap; report none.
                return false;
            }
            a = (uv * vw - vv * uw) / den;
            b = (uu * vw - uv * uw) / den;
            if (finiteSegments)
            {
                a = Math.Max(0, Math.Min(1, a));
                b = Math.Max(0, Math.Min(1, (Geo.Dot(v, Geo.Sub(lineA.PointAt(a), lineB.From))) / vv));
                b = Math.Max(0, Math.Min(1, b));
                a = Math.Max(0, Math.Min(1, Geo.Dot(u, Geo.Sub(lineB.PointAt(b), lineA.From)) / uu));
            }
            if (tolerance > 0 && Geo.Dist(lineA.PointAt(a), lineB.PointAt(b)) > tolerance) return false;
            return true;
        }

        // ---- curve and line ----

        /// <summary>Where the curve comes within the tolerance of the (infinite) line.</summary>
        public static CurveIntersections CurveLine(Curve curve, Line line, double tolerance, double overlapTolerance)
        {
            // The overlapTolerance argument is never read. Where the curve runs along the line,
            // this stub reports separate points at most one per sample segment, unlike
            // RhinoCommon, which reports the stretch as an overlap event.
            var events = new List<IntersectionEvent>();
            if (curve == null) return new CurveIntersections(events);
            var o = line.From;
            var dir = Geo.Unit(Geo.Sub(line.To, line.From));
            double lineLen = Geo.Dist(line.From, line.To);
            double tol = Math.Max(tolerance, 1e-10);
            var s = curve.Samples();

            double DistToLine(Point3d p)
            {
                var d = Geo.Sub(p, o);
                double along = Geo.Dot(d, dir);
                return Geo.Len(new Vector3d(d.X - dir.X * along, d.Y - dir.Y * along, d.Z - dir.Z * along));
            }

            var found = new List<double>();
            for (int i = 0; i + 1 < s.P.Length; i++)
            {
                // Closest approach between the sample segment and the line.
                var seg = new Line(s.P[i], s.P[i + 1]);
                var inf = new Line(o, Geo.Add(o, dir));
                double fa, fb;
                double t;
                // Samples far from the line (beyond the tolerance plus the piece's own length,
                // which bounds how far the curve strays from its chord) cannot meet it.
                double chord = Geo.Dist(s.P[i], s.P[i + 1]);
                if (Math.Min(DistToLine(s.P[i]), DistToLine(s.P[i + 1])) > tol + chord) continue;
                if (LineLine(seg, inf, out fa, out fb, 0, false))
                {
                    fa = Math.Max(0, Math.Min(1, fa));
                    t = s.T[i] + (s.T[i + 1] - s.T[i]) * fa;
                }
                else
                {
                    t = DistToLine(s.P[i]) <= DistToLine(s.P[i + 1]) ? s.T[i] : s.T[i + 1];
                }
                if (curve.Degree > 1)
                {
                    double a = s.T[i], b = s.T[i + 1];
                    const double g = 0.6180339887498949;
                    double x1 = b - g * (b - a), x2 = a + g * (b - a);
                    double f1 = DistToLine(curve.PointAt(x1)), f2 = DistToLine(curve.PointAt(x2));
                    for (int k = 0; k < 40; k++)
                    {
                        if (f1 < f2) { b = x2; x2 = x1; f2 = f1; x1 = b - g * (b - a); f1 = DistToLine(curve.PointAt(x1)); }
                        else { a = x1; x1 = x2; f1 = f2; x2 = a + g * (b - a); f2 = DistToLine(curve.PointAt(x2)); }
                    }
                    double tm = (a + b) / 2;
                    if (DistToLine(curve.PointAt(tm)) < DistToLine(curve.PointAt(t))) t = tm;
                }
                if (DistToLine(curve.PointAt(t)) > tol) continue;
                if (found.Any(x => Geo.Dist(curve.PointAt(x), curve.PointAt(t)) <= tol)) continue;
                found.Add(t);
            }
            found.Sort();
            foreach (var t in found)
            {
                var p = curve.PointAt(t);
                double along = Geo.Dot(Geo.Sub(p, o), dir);
                events.Add(new IntersectionEvent(p, t, Geo.Add(o, dir, along), lineLen > 0 ? along / lineLen : 0));
            }
            return new CurveIntersections(events);
        }

        // ---- meshes ----

        /// <summary>Ray parameter of a triangle hit (Moller-Trumbore), or -1.</summary>
        static double HitTriangle(Point3d o, Vector3d d, Point3d a, Point3d b, Point3d c)
        {
            var e1 = Geo.Sub(b, a); var e2 = Geo.Sub(c, a);
            var p = Geo.Cross(d, e2);
            double det = Geo.Dot(e1, p);
            if (Math.Abs(det) < 1e-20) return -1;
            double inv = 1.0 / det;
            var s = Geo.Sub(o, a);
            double u = Geo.Dot(s, p) * inv;
            if (u < -1e-12 || u > 1 + 1e-12) return -1;
            var q = Geo.Cross(s, e1);
            double v = Geo.Dot(d, q) * inv;
            if (v < -1e-12 || u + v > 1 + 1e-12) return -1;
            return Geo.Dot(e2, q) * inv;
        }

        /// <summary>Faces of the mesh that may meet the segment o + t d, t in [t0, t1].</summary>
        static IEnumerable<int> Candidates(Mesh mesh, Point3d o, Vector3d d, double t0, double t1)
        {
            var grid = FaceGrid.For(mesh);
            return grid.Along(o, d, t0, t1);
        }

        static List<(double t, int face)> Hits(Mesh mesh, Point3d o, Vector3d d, double t0, double t1)
        {
            var hits = new List<(double, int)>();
            foreach (var fi in Candidates(mesh, o, d, t0, t1))
            {
                var f = mesh.F[fi];
                if (!mesh.Valid(f)) continue;
                var c = Mesh.Corners(f);
                for (int k = 1; k + 1 < c.Length; k++)
                {
                    double t = HitTriangle(o, d, mesh.V[c[0]], mesh.V[c[k]], mesh.V[c[k + 1]]);
                    if (t >= t0 - 1e-12 && t <= t1 + 1e-12) { hits.Add((t, fi)); break; }
                }
            }
            hits.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            return hits;
        }

        /// <summary>Parameter of the first hit along the ray (units of its direction), or -1.</summary>
        public static double MeshRay(Mesh mesh, Ray3d ray)
        {
            return MeshRay(mesh, ray, out _);
        }

        public static double MeshRay(Mesh mesh, Ray3d ray, out int[] meshFaceIndices)
        {
            meshFaceIndices = new int[0];
            if (mesh == null || mesh.F.Count == 0) return -1;
            var o = ray.PointAt(0);
            var hits = Hits(mesh, o, Geo.Sub(ray.PointAt(1), o), 0, double.PositiveInfinity);
            if (hits.Count == 0) return -1;
            double t = hits[0].t;
            meshFaceIndices = hits.Where(h => Math.Abs(h.t - t) < 1e-12 * Math.Max(1, t)).Select(h => h.face).ToArray();
            return t;
        }

        /// <summary>Points where the segment crosses the mesh, in order along it.</summary>
        public static Point3d[] MeshLine(Mesh mesh, Line line)
        {
            return MeshLine(mesh, line, out _);
        }

        public static Point3d[] MeshLine(Mesh mesh, Line line, out int[] faceIds)
        {
            faceIds = new int[0];
            if (mesh == null || mesh.F.Count == 0) return new Point3d[0];
            var d = Geo.Sub(line.To, line.From);
            var hits = Hits(mesh, line.From, d, 0, 1);
            faceIds = hits.Select(h => h.face).ToArray();
            return hits.Select(h => Geo.Add(line.From, d, h.t)).ToArray();
        }

        /// <summary>The mesh's section by the plane as polylines (closed ones end on their start); null when none.</summary>
        public static Polyline[] MeshPlane(Mesh mesh, Plane plane)
        {
            if (mesh == null || mesh.F.Count == 0) return null;
            var n = plane.ZAxis;
            var o = plane.Origin;
            var dist = mesh.V.Select(p => Geo.Dot(Geo.Sub(p, o), n)).ToArray();
            var topo = mesh.GetTopology();
            var segs = new List<(long a, long b, Point3d pa, Point3d pb)>();
            for (int fi = 0; fi < mesh.F.Count; fi++)
            {
                if (!mesh.Valid(mesh.F[fi])) continue;
                var c = Mesh.Corners(mesh.F[fi]);
                var cross = new List<(long key, Point3d p)>();
                for (int k = 0; k < c.Length; k++)
                {
                    int i = c[k], j = c[(k + 1) % c.Length];
                    double di = dist[i], dj = dist[j];
                    if ((di > 0 && dj > 0) || (di < 0 && dj < 0) || (di == 0 && dj == 0)) continue;
                    if (di == 0) { cross.Add((-1 - topo.VertexToTopo[i], mesh.V[i])); continue; }
                    if (dj == 0) continue;
                    double f = di / (di - dj);
                    cross.Add((Mesh.Key(topo.VertexToTopo[i], topo.VertexToTopo[j]), Geo.Lerp(mesh.V[i], mesh.V[j], f)));
                }
                var distinct = cross.GroupBy(x => x.key).Select(g => g.First()).ToList();
                if (distinct.Count >= 2) segs.Add((distinct[0].key, distinct[1].key, distinct[0].p, distinct[1].p));
            }
            if (segs.Count == 0) return null;
            // Chain the segments through their shared crossing keys.
            var byKey = new Dictionary<long, List<int>>(PairKeyComparer.Instance);
            for (int i = 0; i < segs.Count; i++)
            {
                foreach (var k in new[] { segs[i].a, segs[i].b })
                {
                    if (!byKey.TryGetValue(k, out var l)) byKey[k] = l = new List<int>();
                    l.Add(i);
                }
            }
            var used = new bool[segs.Count];
            var result = new List<Polyline>();
            for (int s0 = 0; s0 < segs.Count; s0++)
            {
                if (used[s0]) continue;
                used[s0] = true;
                var keys = new List<long> { segs[s0].a, segs[s0].b };
                var pts = new List<Point3d> { segs[s0].pa, segs[s0].pb };
                for (int dirPass = 0; dirPass < 2; dirPass++)
                {
                    while (true)
                    {
                        long end = keys[keys.Count - 1];
                        int next = byKey[end].FirstOrDefault(i => !used[i]);
                        if (!byKey[end].Any(i => !used[i])) break;
                        used[next] = true;
                        var sg = segs[next];
                        if (sg.a == end) { keys.Add(sg.b); pts.Add(sg.pb); }
                        else { keys.Add(sg.a); pts.Add(sg.pa); }
                        if (keys[keys.Count - 1] == keys[0]) break;
                    }
                    if (keys[keys.Count - 1] == keys[0]) break;
                    keys.Reverse();
                    pts.Reverse();
                }
                result.Add(new Polyline(pts));
            }
            return result.ToArray();
        }
    }

    /// <summary>Faces of a mesh bucketed on a plan-view grid, kept per mesh version.</summary>
    internal sealed class FaceGrid
    {
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, FaceGrid> Cache =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, FaceGrid>();

        int _version;
        int _faceCount;
        double _x0, _y0, _cell;
        int _nx, _ny;
        List<int>[] _cells;
        BoundingBox _box;

        public static FaceGrid For(Mesh mesh)
        {
            lock (Cache)
            {
                if (Cache.TryGetValue(mesh, out var g) && g._version == mesh.Version && g._faceCount == mesh.F.Count) return g;
                g = new FaceGrid(mesh);
                Cache.Remove(mesh);
                Cache.Add(mesh, g);
                return g;
            }
        }

        FaceGrid(Mesh mesh)
        {
            _version = mesh.Version;
            _faceCount = mesh.F.Count;
            _box = Geo.Box(mesh.V);
            double dx = Math.Max(_box.Max.X - _box.Min.X, 1e-9), dy = Math.Max(_box.Max.Y - _box.Min.Y, 1e-9);
            int target = Math.Max(1, (int)Math.Sqrt(mesh.F.Count));
            _cell = Math.Max(dx, dy) / target;
            _nx = Math.Max(1, (int)Math.Ceiling(dx / _cell));
            _ny = Math.Max(1, (int)Math.Ceiling(dy / _cell));
            _x0 = _box.Min.X; _y0 = _box.Min.Y;
            _cells = new List<int>[_nx * _ny];
            for (int fi = 0; fi < mesh.F.Count; fi++)
            {
                var f = mesh.F[fi];
                double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
                bool ok = true;
                foreach (var i in f)
                {
                    if (i < 0 || i >= mesh.V.Count) { ok = false; break; }
                    var p = mesh.V[i];
                    minx = Math.Min(minx, p.X); miny = Math.Min(miny, p.Y); maxx = Math.Max(maxx, p.X); maxy = Math.Max(maxy, p.Y);
                }
                if (!ok) continue;
                int i0 = Cx(minx), i1 = Cx(maxx), j0 = Cy(miny), j1 = Cy(maxy);
                for (int i = i0; i <= i1; i++)
                    for (int j = j0; j <= j1; j++)
                        (_cells[j * _nx + i] ?? (_cells[j * _nx + i] = new List<int>())).Add(fi);
            }
        }

        int Cx(double x) => Math.Max(0, Math.Min(_nx - 1, (int)Math.Floor((x - _x0) / _cell)));
        int Cy(double y) => Math.Max(0, Math.Min(_ny - 1, (int)Math.Floor((y - _y0) / _cell)));

        /// <summary>Faces in the cells the segment's plan view passes (all faces for long slanted runs).</summary>
        public IEnumerable<int> Along(Point3d o, Vector3d d, double t0, double t1)
        {
            // Clip the parameter range to the mesh box in plan.
            double a = t0, b = t1;
            if (!Clip(o.X, d.X, _box.Min.X, _box.Max.X, ref a, ref b) || !Clip(o.Y, d.Y, _box.Min.Y, _box.Max.Y, ref a, ref b)
                || !Clip(o.Z, d.Z, _box.Min.Z, _box.Max.Z, ref a, ref b))
                return Enumerable.Empty<int>();
            var p = Geo.Add(o, d, a);
            var q = Geo.Add(o, d, b);
            var set = new HashSet<int>();
            double len = Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y));
            int steps = Math.Max(1, (int)Math.Ceiling(len / (_cell * 0.5)));
            for (int s = 0; s <= steps; s++)
            {
                double f = (double)s / steps;
                int ci = Cx(p.X + (q.X - p.X) * f), cj = Cy(p.Y + (q.Y - p.Y) * f);
                for (int i = Math.Max(0, ci - 1); i <= Math.Min(_nx - 1, ci + 1); i++)
                    for (int j = Math.Max(0, cj - 1); j <= Math.Min(_ny - 1, cj + 1); j++)
                    {
                        var cell = _cells[j * _nx + i];
                        if (cell != null) foreach (var fi in cell) set.Add(fi);
                    }
            }
            return set;
        }

        static bool Clip(double o, double d, double min, double max, ref double a, ref double b)
        {
            double pad = Math.Max(1e-9, (max - min) * 1e-9);
            min -= pad; max += pad;
            if (Math.Abs(d) < 1e-300) return o >= min && o <= max;
            double t0 = (min - o) / d, t1 = (max - o) / d;
            if (t0 > t1) { var t = t0; t0 = t1; t1 = t; }
            a = Math.Max(a, t0);
            b = Math.Min(b, t1);
            return a <= b;
        }
    }
}
