// Stand-in for Rhino's SDK (RhinoCommon): plain planar-polygon helpers (containment, area, ear
// clipping) used by the stand-in's curves, meshes and breps. Points are read in x, y only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    internal static class Polygon2
    {
        public static double SignedArea(IList<Point3d> p)
        {
            double a = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var q = p[i]; var r = p[(i + 1) % p.Count];
                a += q.X * r.Y - r.X * q.Y;
            }
            return a / 2;
        }

        public static bool Inside(IList<Point3d> p, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
            {
                if ((p[i].Y > y) != (p[j].Y > y) &&
                    x < (p[j].X - p[i].X) * (y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X)
                    inside = !inside;
            }
            return inside;
        }

        public static bool OnBoundary(IList<Point3d> p, double x, double y, double tol)
        {
            var q = new Point3d(x, y, 0);
            for (int i = 0; i < p.Count; i++)
            {
                var a = new Point3d(p[i].X, p[i].Y, 0);
                var b = new Point3d(p[(i + 1) % p.Count].X, p[(i + 1) % p.Count].Y, 0);
                if (Geo.Dist(Geo.Lerp(a, b, Geo.SegParam(a, b, q)), q) <= tol) return true;
            }
            return false;
        }

        static double Cross(Point3d o, Point3d a, Point3d b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

        /// <summary>Triangles (indices into the joined point list) of a polygon with holes.
        /// Holes are bridged to the outer loop, then ears are clipped.</summary>
        public static List<int[]> Triangulate(List<Point3d> outer, List<List<Point3d>> holes, out List<Point3d> points)
        {
            points = new List<Point3d>();
            var ring = new List<int>();
            var o = Clean(outer);
            if (SignedArea(o) < 0) o.Reverse();
            foreach (var p in o) { ring.Add(points.Count); points.Add(p); }
            if (holes != null)
            {
                // Bridge holes, rightmost first.
                var hs = holes.Select(Clean).Where(h => h.Count >= 3).ToList();
                foreach (var h in hs) if (SignedArea(h) > 0) h.Reverse();
                foreach (var h in hs.OrderByDescending(h => h.Max(p => p.X)))
                {
                    int hi = 0;
                    for (int i = 1; i < h.Count; i++) if (h[i].X > h[hi].X) hi = i;
                    var hp = h[hi];
                    // Closest ring vertex visible from the hole's rightmost point.
                    int best = -1; double bestD = double.MaxValue;
                    for (int r = 0; r < ring.Count; r++)
                    {
                        var rp = points[ring[r]];
                        double d = Geo.Dist2(rp, hp);
                        if (d >= bestD) continue;
                        if (!Visible(points, ring, hp, rp, ring[r], h)) continue;
                        best = r; bestD = d;
                    }
                    if (best < 0)
                        for (int r = 0; r < ring.Count; r++)
                        {
                            double d = Geo.Dist2(points[ring[r]], hp);
                            if (d < bestD) { best = r; bestD = d; }
                        }
                    var insert = new List<int>();
                    int start = points.Count;
                    for (int k = 0; k < h.Count; k++) points.Add(h[(hi + k) % h.Count]);
                    for (int k = 0; k < h.Count; k++) insert.Add(start + k);
                    insert.Add(start);
                    insert.Add(ring[best]);
                    ring.InsertRange(best + 1, insert);
                }
            }
            return Clip(points, ring);
        }

        /// <summary>A bridge a-b that touches no edge (away from its own ends) and runs inside the
        /// ring and outside the hole.</summary>
        static bool Visible(List<Point3d> pts, List<int> ring, Point3d a, Point3d b, int bIndex, List<Point3d> hole)
        {
            bool Blocks(Point3d p, Point3d q)
            {
                bool pa = Geo.Dist2(p, a) < 1e-24 || Geo.Dist2(p, b) < 1e-24;
                bool qa = Geo.Dist2(q, a) < 1e-24 || Geo.Dist2(q, b) < 1e-24;
                if (pa && qa) return false;
                if (SegmentsCross(a, b, p, q)) return true;
                // A vertex lying on the bridge blocks it too.
                if (!pa && OnSegment(a, b, p)) return true;
                if (!qa && OnSegment(a, b, q)) return true;
                return false;
            }
            for (int i = 0; i < ring.Count; i++)
                if (Blocks(pts[ring[i]], pts[ring[(i + 1) % ring.Count]])) return false;
            for (int i = 0; i < hole.Count; i++)
                if (Blocks(hole[i], hole[(i + 1) % hole.Count])) return false;
            double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
            if (Inside(hole, mx, my)) return false;
            return Inside(ring.Select(i => pts[i]).ToList(), mx, my);
        }

        static bool SegmentsCross(Point3d a, Point3d b, Point3d c, Point3d d)
        {
            double d1 = Cross(a, b, c), d2 = Cross(a, b, d), d3 = Cross(c, d, a), d4 = Cross(c, d, b);
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        static bool OnSegment(Point3d a, Point3d b, Point3d p)
        {
            double len2 = Geo.Dist2(a, b);
            if (len2 <= 0) return false;
            double cr = Cross(a, b, p);
            if (cr * cr > 1e-18 * len2) return false;
            double s = ((p.X - a.X) * (b.X - a.X) + (p.Y - a.Y) * (b.Y - a.Y)) / len2;
            return s > 1e-12 && s < 1 - 1e-12;
        }

        static List<Point3d> Clean(List<Point3d> pts)
        {
            var r = new List<Point3d>();
            foreach (var p in pts)
                if (r.Count == 0 || Geo.Dist2(r[r.Count - 1], p) > 1e-20) r.Add(p);
            while (r.Count > 1 && Geo.Dist2(r[0], r[r.Count - 1]) <= 1e-20) r.RemoveAt(r.Count - 1);
            return r;
        }

        /// <summary>Ear clipping of a counter-clockwise ring of point indices, walking round the
        /// ring so each ear costs one pass over the remaining points.</summary>
        static List<int[]> Clip(List<Point3d> pts, List<int> ring)
        {
            var tris = new List<int[]>();
            var r = new List<int>(ring);
            int i = 0, misses = 0;
            while (r.Count > 3)
            {
                if (misses > r.Count)
                {
                    // No ear found (self-touching input): fan out the rest.
                    for (int k = 1; k + 1 < r.Count; k++) tris.Add(new[] { r[0], r[k], r[k + 1] });
                    return tris;
                }
                i %= r.Count;
                int ia = r[(i + r.Count - 1) % r.Count], ib = r[i], ic = r[(i + 1) % r.Count];
                var a = pts[ia]; var b = pts[ib]; var c = pts[ic];
                double cr = Cross(a, b, c);
                double scale = Math.Max(Geo.Dist2(a, b), Geo.Dist2(b, c));
                if (Math.Abs(cr) <= 1e-14 * scale)
                {
                    // A collinear or repeated point adds nothing: drop it.
                    if (Geo.Dist2(a, b) < 1e-24 || Geo.Dist2(b, c) < 1e-24 || Geo.SegParam(a, c, b) > 0 && Geo.SegParam(a, c, b) < 1)
                    {
                        r.RemoveAt(i);
                        misses = 0;
                        continue;
                    }
                }
                bool ear = cr > 1e-14 * scale;
                for (int k = 0; k < r.Count && ear; k++)
                {
                    int ik = r[k];
                    if (ik == ia || ik == ib || ik == ic) continue;
                    var p = pts[ik];
                    if (Geo.Dist2(p, a) < 1e-24 || Geo.Dist2(p, b) < 1e-24 || Geo.Dist2(p, c) < 1e-24) continue;
                    if (Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0) ear = false;
                }
                if (!ear)
                {
                    i++;
                    misses++;
                    continue;
                }
                tris.Add(new[] { ia, ib, ic });
                r.RemoveAt(i);
                misses = 0;
            }
            if (r.Count == 3 && Math.Abs(Cross(pts[r[0]], pts[r[1]], pts[r[2]])) > 0) tris.Add(r.ToArray());
            return tris;
        }
    }
}
