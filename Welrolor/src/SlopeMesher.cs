using System;
using System.Collections.Generic;
using System.Linq;

namespace Welrolor;

/// <summary>
/// Adaptive triangulated mesher for slope facets. The area inside an outline is
/// triangulated constrained, on the outline's vertices and edges plus the clipped ridge
/// breaks, then refined with Steiner points until the surface lies within a tolerance of
/// the height function or a vertex budget runs out. Outline edges are recovered in the
/// triangulation, so the mesh boundary stays exactly on the outline.
/// </summary>
public sealed class SlopeMesher
{
    const double Eps = 1e-10;
    const int MaxPasses = 40;

    readonly System.Func<double, double, double> _height;
    double _cx, _cy, _scale;

    // Triangle store. Triangle t's vertices are _v[3t..3t+2] in CCW order; _n[3t+i] is
    // the neighbour across the edge (_v[3t+i], _v[3t+i+1]) or -1 (hull); _k[3t+i] is
    // that edge's kind; _alive[t] marks live triangles (indices stay stable across
    // removals and edge flips, so everything refers to triangles by index).
    readonly List<double> _x = new(), _y = new(), _z = new();
    readonly List<int> _v = new(), _n = new();
    readonly List<byte> _k = new();
    readonly List<bool> _alive = new();
    readonly List<int> _vt = new();      // a live triangle gripping each vertex

    const byte Free = 0, RidgeEdge = 1, OutlineEdge = 2;

    SlopeMesher(System.Func<double, double, double> height) { _height = height; }

    /// <summary>
    /// Triangulates the area inside the outline with the ridge breaks as constraints.
    /// Returns the vertices (world X/Y, Z = height), the triangles, and the outline ring
    /// as indices into those vertices in the input outline's order; null when the input
    /// cannot be triangulated safely.
    /// </summary>
    public static Result Build(IList<double> outlineX, IList<double> outlineY,
      IList<KeyValuePair<double[][], bool>> ridges, System.Func<double, double, double> height,
      double tolerance, double minEdge, int maxVertices)
    {
        try
        {
            var m = new SlopeMesher(height);
            return m.Run(outlineX, outlineY, ridges, tolerance, minEdge, maxVertices);
        }
        catch (Exception) { return null; } // any failure on degenerate input: fall back
    }

    // Scales the input into a unit frame, builds the constrained triangulation, removes
    // everything outside the outline and refines the rest against the height function.
    Result Run(IList<double> ox, IList<double> oy,
      IList<KeyValuePair<double[][], bool>> ridges, double tolerance, double minEdge, int maxVertices)
    {
        for (int i = 0; i < ox.Count; i++)
            if (double.IsNaN(ox[i]) || double.IsNaN(oy[i])) return null;

        // Bounding box in original space first; everything else is built centred and
        // unit-scaled — the point tolerances are absolute, and large world coordinates
        // would blur the collinearity detection otherwise.
        double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
        for (int i = 0; i < ox.Count; i++)
        {
            minx = Math.Min(minx, ox[i]); maxx = Math.Max(maxx, ox[i]);
            miny = Math.Min(miny, oy[i]); maxy = Math.Max(maxy, oy[i]);
        }
        _cx = (minx + maxx) * 0.5; _cy = (miny + maxy) * 0.5;
        // Half the larger extent, so the scaled outline lies within [-1, 1] on both axes. For
        // example, a box spanning 0..200 by 0..50 gives a centre of (100, 25) and a scale of 100.
        _scale = Math.Max(maxx - minx, maxy - miny) * 0.5;
        // A zero, negative or NaN extent fails this test, and that covers a single point or a NaN
        // coordinate.
        if (!(_scale > 0)) return null;

        // The boundary ring, scaled, with consecutive duplicates dropped and turned CCW.
        var bx = new List<double>(); var by = new List<double>();
        for (int i = 0; i < ox.Count; i++)
        {
            double x = (ox[i] - _cx) / _scale, y = (oy[i] - _cy) / _scale;
            // A squared distance of 1e-20 means points closer than 1e-10 in the scaled frame count
            // as repeats.
            if (bx.Count == 0 || Dist2(bx[^1], by[^1], x, y) >= 1e-20) { bx.Add(x); by.Add(y); }
        }
        // A closing point that repeats the first one is dropped, so the ring is implicitly closed.
        while (bx.Count > 1 && Dist2(bx[0], by[0], bx[^1], by[^1]) < 1e-20) { bx.RemoveAt(bx.Count - 1); by.RemoveAt(by.Count - 1); }
        if (bx.Count < 3) return null;
        double area = 0;
        for (int i = 0; i < bx.Count; i++)
        {
            int j = (i + 1) % bx.Count;
            area += bx[i] * by[j] - bx[j] * by[i];
        }
        // A negative shoelace sum means a clockwise ring; Output uses this flag to restore the
        // caller's order.
        bool reversed = area < 0;
        if (reversed)
        {
            // The first vertex stays in front while the rest are reversed, so index 0 still names
            // the same input point.
            var rx = new List<double> { bx[0] }; var ry = new List<double> { by[0] };
            for (int i = bx.Count - 1; i >= 1; i--) { rx.Add(bx[i]); ry.Add(by[i]); }
            bx = rx; by = ry;
            area = -area;
        }
        area *= 0.5; // the outline's area in the scaled frame
        // Eps is absolute; this works because the outline is unit-scaled.
        if (!(area > Eps)) return null; // a degenerate sliver of an outline: fall back

        _px = new(); _py = new();
        var edges = new List<int[]>(); // [a, b, kind]
        _grid = new();
        int outN = bx.Count;
        for (int i = 0; i < outN; i++) BoundaryAdd(bx[i], by[i]);
        // BoundaryAdd merged two ring vertices, so the ring indices 0..outN-1 would no longer
        // match one to one.
        if (_px.Count != outN) return null; // coincident vertices in the ring: fall back
        for (int i = 0; i < outN; i++) edges.Add(new[] { i, (i + 1) % outN, OutlineEdge });

        // Ridge breaks clipped to the outline in scaled coordinates; pieces whose ends
        // merge into one point are dropped.
        var clipped = new List<double[]>();
        if (ridges != null)
            foreach (var r in ridges)
            {
                double[][] pts = r.Key; if (pts == null || pts.Length < 2) continue;
                // A closed ridge (Value true) adds a segment from the last point back to the
                // first.
                int segs = r.Value ? pts.Length : pts.Length - 1;
                for (int i = 0; i < segs; i++)
                {
                    double[] p = pts[i], q = pts[(i + 1) % pts.Length];
                    ClipToOutline((p[0] - _cx) / _scale, (p[1] - _cy) / _scale,
                      (q[0] - _cx) / _scale, (q[1] - _cy) / _scale, bx, by, clipped);
                }
            }
        foreach (var s in clipped)
        {
            int a = BoundaryAdd(s[0], s[1]), b = BoundaryAdd(s[2], s[3]);
            // Both ends merged into one point, so there is no segment left to constrain.
            if (a != b) edges.Add(new[] { a, b, RidgeEdge });
        }

        // Crossing ridge edges: the crossing point becomes a shared vertex, and the
        // split below cuts both edges there.
        for (int i = outN; i < edges.Count; i++)
            for (int j = i + 1; j < edges.Count; j++)
            {
                var e1 = edges[i]; var e2 = edges[j];
                if (ProperIntersection(_px[e1[0]], _py[e1[0]], _px[e1[1]], _py[e1[1]],
                  _px[e2[0]], _py[e2[0]], _px[e2[1]], _py[e2[1]], out double ix, out double iy))
                    BoundaryAdd(ix, iy);
            }
        var used = new List<int[]>();
        foreach (var e in edges)
        {
            // Ring vertices are skipped for outline edges; only ridge ends and crossing points can
            // split an outline edge.
            int from = e[2] == OutlineEdge ? outN : 0;
            double ax = _px[e[0]], ay = _py[e[0]];
            double dx = _px[e[1]] - ax, dy = _py[e[1]] - ay, ln2 = dx * dx + dy * dy;
            var onEdge = new List<KeyValuePair<double, int>>
            {
                new(0.0, e[0]), new(1.0, e[1])
            };
            for (int i = from; i < _px.Count; i++)
            {
                if (i == e[0] || i == e[1]) continue;
                // This is the projection parameter along the edge; only strict interior positions
                // (0 < t < 1) split it.
                double t = ((_px[i] - ax) * dx + (_py[i] - ay) * dy) / ln2;
                if (t <= 0 || t >= 1) continue;
                double qx = ax + t * dx, qy = ay + t * dy;
                // A squared distance of 1e-18 means within 1e-9 of the edge, the same radius
                // BoundaryAdd merges at.
                if (Dist2(qx, qy, _px[i], _py[i]) < 1e-18) onEdge.Add(new(t, i)); // lies on the edge
            }
            // Nothing lies on the edge, so it is kept whole.
            if (onEdge.Count == 2) { used.Add(new[] { e[0], e[1], e[2] }); continue; }
            onEdge.Sort((p, q) => p.Key.CompareTo(q.Key));
            for (int i = 0; i + 1 < onEdge.Count; i++)
                if (onEdge[i].Value != onEdge[i + 1].Value)
                    used.Add(new[] { onEdge[i].Value, onEdge[i + 1].Value, e[2] });
        }
        // One constraint per undirected edge; the stronger kind wins.
        var unique = new Dictionary<long, int[]>();
        foreach (var e in used)
        {
            // The key puts the smaller index in the high 32 bits, so (5, 3) and (3, 5) both map to
            // (3 << 32) | 5.
            long ka = e[0] < e[1] ? ((long)e[0] << 32) | (uint)e[1] : ((long)e[1] << 32) | (uint)e[0];
            if (unique.TryGetValue(ka, out var prev))
            {
                // OutlineEdge (2) outranks RidgeEdge (1), so an edge that is both stays an outline
                // edge.
                if (e[2] > prev[2]) prev[2] = e[2];
            }
            else unique[ka] = e;
        }

        // The three super-triangle corners, far outside the scaled unit box.
        AddPoint(-100, -100); AddPoint(100, -100); AddPoint(0, 100);
        // This triangle encloses the whole [-1, 1] square, so every input point locates inside it.
        AddTriangle(0, 1, 2, -1, -1, -1, Free, Free, Free);

        // Insertion order: a seeded Fisher–Yates shuffle, then Morton order on a 16-bit
        // lattice within blocks of 64, 128, 256, …; the walk in Locate starts at the
        // last split triangle, so neighbouring points locate quickly.
        var order = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(0, _px.Count));
        // The fixed seed makes the insertion order, and so the mesh, the same for the same input.
        var rng = new System.Random(12345);
        for (int i = order.Length - 1; i > 0; i--) { int j = rng.Next(i + 1); (order[i], order[j]) = (order[j], order[i]); }
        // Each block is twice the size of the one before and is sorted on its own; this keeps some
        // randomness across blocks and spatial locality within them.
        for (int i = 0, bs = 64; i < order.Length; i += bs, bs *= 2)
            System.Array.Sort(order, i, Math.Min(bs, order.Length - i), Comparer<int>.Create((p, q) => Morton(_px[p], _py[p]).CompareTo(Morton(_px[q], _py[q]))));

        var vert = new int[_px.Count]; // input -> triangulation index
        foreach (int i in order)
        {
            // vert maps each input point to its triangulation vertex, which is offset by the three
            // super corners.
            vert[i] = Insert(_px[i], _py[i]);
            if (vert[i] < 0) return null;
        }

        // Outline constraints are recovered before ridges, so the boundary exists before
        // RemoveOutside floods up to it.
        var ordered = unique.Values.OrderByDescending(s => s[2]).ToArray();
        foreach (var s in ordered)
            if (!Recover(vert[s[0]], vert[s[1]], (byte)s[2])) return null;
        if (!RemoveOutside()) return null;

        // Heights at every vertex but the super-triangle corners.
        for (int i = 0; i < _x.Count; i++) _z.Add(0);
        // The first three vertices are the super-triangle corners, which are removed, so they need
        // no height.
        for (int i = 3; i < _x.Count; i++) _z[i] = HeightLocal(_x[i], _y[i]);

        // Validity gate: the triangulation must tile the outline exactly; a shortfall
        // means the fallback, never a mesh with a hole in it.
        double meshArea = 0;
        for (int t = 0; t < _alive.Count; t++) if (_alive[t]) meshArea += TriangleArea(t);
        // A relative gap of 1e-6 between the mesh area and the outline area means a lost or
        // doubled region.
        if (Math.Abs(meshArea - area) > 1e-6 * area) return null;

        // Adaptive refinement, worst deviation first; minEdge in the scaled frame.
        Refine(tolerance, minEdge / _scale, maxVertices);

        // vert[0] is the first ring vertex; the output ring starts there.
        return Output(vert[0], reversed);
    }

    // ----- lattice and metrics -----

    static ulong Morton(double x, double y)
    {
        // Maps [-1, 1] onto 0..65535: -1 becomes 0 and 1 becomes 65535. Points outside that range
        // clamp to the border cells.
        uint mx = (uint)Math.Max(0, Math.Min(65535, (x + 1) * 32767.5));
        uint my = (uint)Math.Max(0, Math.Min(65535, (y + 1) * 32767.5));
        ulong m = 0;
        // x bits go to even positions and y bits to odd ones, interleaving them into a Z-order
        // key.
        for (int i = 0; i < 16; i++) m |= ((ulong)(mx >> i & 1) << (2 * i)) | ((ulong)(my >> i & 1) << (2 * i + 1));
        return m;
    }

    static double Dist2(double ax, double ay, double bx, double by)
    {
        double dx = ax - bx, dy = ay - by;
        return dx * dx + dy * dy;
    }

    // Segment (a, b) clipped to the closed polygon (ox, oy); each inside piece is
    // appended to output as (x1, y1, x2, y2). Pieces shorter than 1e-9 are dropped, and
    // so are pieces whose midpoint lies outside or within 1e-9 of the ring.
    static void ClipToOutline(double ax, double ay, double bx, double by,
      List<double> ox, List<double> oy, List<double[]> output)
    {
        double tx = bx - ax, ty = by - ay, len = Math.Sqrt(tx * tx + ty * ty);
        if (!(len > Eps)) return;
        var ts = new List<double> { 0, 1 };
        int n = ox.Count;
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            double ex = ox[j] - ox[i], ey = oy[j] - oy[i];
            double den = tx * ey - ty * ex;
            double px = ox[i] - ax, py = oy[i] - ay;
            if (Math.Abs(den) > 1e-14)
            {
                // t is the position along the segment and u the position along the outline edge;
                // the small slack keeps hits at a vertex.
                double t = (px * ey - py * ex) / den, u = (px * ty - py * tx) / den;
                if (t > -1e-12 && t < 1 + 1e-12 && u > -1e-12 && u < 1 + 1e-12)
                    ts.Add(Math.Max(0, Math.Min(1, t)));
            }
            else // collinear overlap: record the overlap ends that lie on both
                foreach (int k in new[] { i, j })
                {
                    double t = ((ox[k] - ax) * tx + (oy[k] - ay) * ty) / (len * len);
                    if (t <= 0 || t >= 1) continue;
                    double qx = ax + t * tx, qy = ay + t * ty;
                    if (Dist2(qx, qy, ox[k], oy[k]) < 1e-18) ts.Add(t);
                }
        }
        ts.Sort();
        for (int i = 0; i + 1 < ts.Count; i++)
        {
            double t0 = ts[i], t1 = ts[i + 1];
            // Pieces shorter than 1e-9 would merge into a single point in BoundaryAdd anyway.
            if ((t1 - t0) * len < 1e-9) continue;
            // The midpoint test decides which side a piece is on; pieces running along the ring
            // are left to the outline edges.
            double mx = ax + (t0 + t1) * 0.5 * tx, my = ay + (t0 + t1) * 0.5 * ty;
            if (SlopeGeometry.PointInPolygon(ox, oy, mx, my)
              && !(SlopeGeometry.DistanceToPolygonEdge(ox, oy, mx, my) < 1e-9))
                output.Add(new[] { ax + t0 * tx, ay + t0 * ty, ax + t1 * tx, ay + t1 * ty });
        }
    }

    // Proper crossing of two segments (touching endpoints excluded) — the break split.
    static bool ProperIntersection(double ax, double ay, double bx, double by,
      double cx, double cy, double dx, double dy, out double ix, out double iy)
    {
        ix = iy = 0;
        double rx = bx - ax, ry = by - ay, sx = dx - cx, sy = dy - cy;
        double den = rx * sy - ry * sx;
        if (Math.Abs(den) < 1e-14) return false;
        double t = ((cx - ax) * sy - (cy - ay) * sx) / den;
        double u = ((cx - ax) * ry - (cy - ay) * rx) / den;
        // Hits within 1e-9 of an end are not crossings; shared or touching ends are already
        // vertices.
        if (t <= 1e-9 || t >= 1 - 1e-9 || u <= 1e-9 || u >= 1 - 1e-9) return false;
        ix = ax + t * rx; iy = ay + t * ry;
        return true;
    }

    // ----- triangle store -----

    int AddPoint(double x, double y)
    {
        _x.Add(x); _y.Add(y);
        _vt.Add(-1);
        // _z is filled only once heights exist; after that, points added during refinement get a
        // slot here so the lists stay aligned.
        if (_z.Count > 0) _z.Add(0);
        return _x.Count - 1;
    }

    int AddTriangle(int a, int b, int c, int na, int nb, int nc, byte ka, byte kb, byte kc)
    {
        _v.Add(a); _v.Add(b); _v.Add(c);
        _n.Add(na); _n.Add(nb); _n.Add(nc);
        _k.Add(ka); _k.Add(kb); _k.Add(kc);
        _alive.Add(true);
        int t = _alive.Count - 1;
        // Each corner now points at this triangle, which keeps FindEdge's starting grip on a live
        // triangle.
        _vt[a] = t; _vt[b] = t; _vt[c] = t;
        // _touched is non-null only during Refine, where it collects the triangles the next pass
        // re-examines.
        if (_touched != null) _touched.Add(t);
        return t;
    }

    void SetTriangle(int t, int a, int b, int c, int na, int nb, int nc, byte ka, byte kb, byte kc)
    {
        int o = t * 3;
        _v[o] = a; _v[o + 1] = b; _v[o + 2] = c;
        _n[o] = na; _n[o + 1] = nb; _n[o + 2] = nc;
        _k[o] = ka; _k[o + 1] = kb; _k[o + 2] = kc;
        _vt[a] = t; _vt[b] = t; _vt[c] = t;
        if (_touched != null) _touched.Add(t);
    }

    int V(int t, int i) => _v[t * 3 + PosMod(i, 3)];
    int N(int t, int i) => _n[t * 3 + PosMod(i, 3)];
    byte K(int t, int i) => _k[t * 3 + PosMod(i, 3)];

    void Relink(int t, int from, int to)
    {
        if (t < 0) return;
        int o = t * 3;
        // A triangle has at most one edge to a given neighbour, so only the first match is
        // replaced.
        for (int i = 0; i < 3; i++) if (_n[o + i] == from) { _n[o + i] = to; return; }
    }

    // Twice the signed area of (a, b, c); positive CCW.
    double Orient(int a, int b, int c) =>
      (_x[b] - _x[a]) * (_y[c] - _y[a]) - (_y[b] - _y[a]) * (_x[c] - _x[a]);

    double Orient(int a, int b, double x, double y) =>
      (_x[b] - _x[a]) * (y - _y[a]) - (_y[b] - _y[a]) * (x - _x[a]);

    // Positive when d lies strictly inside the circumcircle of the CCW triangle (a, b, c).
    double InCircle(int a, int b, int c, int d)
    {
        double ax = _x[a] - _x[d], ay = _y[a] - _y[d];
        double bx = _x[b] - _x[d], by = _y[b] - _y[d];
        double cx = _x[c] - _x[d], cy = _y[c] - _y[d];
        double ad = ax * ax + ay * ay, bd = bx * bx + by * by, cd = cx * cx + cy * cy;
        return ax * (by * cd - bd * cy) - ay * (bx * cd - bd * cx) + ad * (bx * cy - by * cx);
    }

    double TriangleArea(int t) => 0.5 * Orient(V(t, 0), V(t, 1), V(t, 2));

    // Tolerance for "on this edge" in Orient units, scaled with the edge's length.
    double EdgeTolerance(int a, int b)
    {
        double dx = _x[b] - _x[a], dy = _y[b] - _y[a];
        // Scaling by edge length keeps the test a distance-like threshold: an edge of length 2
        // gets 2e-12. The 1e-6 floor keeps very short edges from getting a near-zero tolerance.
        return 1e-12 * Math.Max(1e-6, Math.Sqrt(dx * dx + dy * dy));
    }

    // Walk from the last split triangle to the one containing (x, y): the edge the point
    // lies behind decides the step; a point on an edge (|orient| within tolerance)
    // reports that edge. Falls back to a linear scan after a safety bound; -1 when no
    // triangle contains the point.
    int Locate(double x, double y, out int edge)
    {
        edge = -1;
        // Walks start at the last split, which is cheap because insertion order keeps successive
        // points close together.
        int t = _last >= 0 && _last < _alive.Count && _alive[_last] ? _last : -1;
        if (t < 0) for (int i = 0; i < _alive.Count; i++) if (_alive[i]) { t = i; break; }
        // The guard bounds cycling; on numeric trouble the code falls through to the linear scan
        // below.
        for (int guard = 0; t >= 0 && guard++ < 4 * _alive.Count + 100;)
        {
            int next = -1, onEdge = -1;
            for (int i = 0; i < 3; i++)
            {
                int a = V(t, i), b = V(t, i + 1);
                double d = Orient(a, b, x, y);
                double e = EdgeTolerance(a, b);
                // Behind a hull edge there is no triangle to step to, so the other edges are
                // tried.
                if (d < -e) { next = N(t, i); if (next < 0) continue; break; }
                // A point within tolerance of an edge is reported as lying on it, so SplitEdge is
                // used instead of making a sliver.
                if (d <= e) onEdge = i;
            }
            if (next < 0) { edge = onEdge; return t; }
            t = next;
        }
        for (int i = 0; i < _alive.Count; i++)
            if (_alive[i])
            {
                bool inside = true;
                int onEdge = -1;
                for (int e = 0; e < 3 && inside; e++)
                {
                    int a = V(i, e), b = V(i, e + 1);
                    double d = Orient(a, b, x, y);
                    double tol = EdgeTolerance(a, b);
                    if (d < -tol) inside = false;
                    else if (d <= tol) onEdge = e;
                }
                if (inside) { edge = onEdge; return i; }
            }
        return -1;
    }

    // Inserts a point, splitting the containing triangle (or the one behind its edge);
    // a coincident point returns the existing vertex. -1 on an unlocatable point
    // (degenerate input — the caller falls back).
    int Insert(double x, double y)
    {
        int t = Locate(x, y, out int edge);
        if (t < 0) return -1;
        for (int i = 0; i < 3; i++)
        {
            int a = V(t, i);
            // A point within 1e-10 of a corner reuses that vertex and adds nothing.
            if (Dist2(_x[a], _y[a], x, y) < 1e-20) return a;
        }
        int p = AddPoint(x, y);
        if (edge >= 0) SplitEdge(t, edge, p); else SplitTriangle(t, p);
        return p;
    }

    // Splits triangle t into (a, b, p), (b, c, p), (c, a, p).
    void SplitTriangle(int t, int p)
    {
        int a = V(t, 0), b = V(t, 1), c = V(t, 2);
        int na = N(t, 0), nb = N(t, 1), nc = N(t, 2);
        byte ka = K(t, 0), kb = K(t, 1), kc = K(t, 2);
        // The neighbour slot of edge (c, p) is filled in just below, once tc exists.
        int tb = AddTriangle(b, c, p, nb, -1, t, kb, Free, Free);
        int tc = AddTriangle(c, a, p, nc, t, tb, kc, Free, Free);
        _n[tb * 3 + 1] = tc;
        SetTriangle(t, a, b, p, na, tb, tc, ka, Free, Free);
        // The outer neighbours of edges (b, c) and (c, a) now border the new triangles, so their
        // back links move.
        Relink(nb, t, tb);
        Relink(nc, t, tc);
        _last = t;
        // Each new triangle's outer edge is its edge 0; only those edges can have become
        // non-Delaunay.
        Legalize(t, 0); Legalize(tb, 0); Legalize(tc, 0);
    }

    // Splits triangle t across edge e through p; the neighbour (if any) is split too.
    void SplitEdge(int t, int e, int p)
    {
        int a = V(t, e), b = V(t, e + 1), c = V(t, e + 2);
        int nb = N(t, e + 1), nc = N(t, e + 2);
        byte kb = K(t, e + 1), kc = K(t, e + 2), kab = K(t, e);
        int nx = N(t, e);
        if (nx < 0)
        {
            // The edge is on the hull, so only t is split and the new piece's edge (p, b) stays a
            // hull edge.
            int tt = AddTriangle(p, b, c, -1, nb, t, kab, kb, Free);
            SetTriangle(t, a, p, c, -1, tt, nc, kab, Free, kc);
            Relink(nb, t, tt);
            _last = t;
            Legalize(t, 2); Legalize(tt, 1);
        }
        else
        {
            // The neighbour holds the shared edge reversed as (b, a).
            int k = EdgeIndex(nx, b, a);
            int d = V(nx, k + 2), na2 = N(nx, k + 1), nd = N(nx, k + 2);
            byte kax = K(nx, k + 1), kax2 = K(nx, k + 2);
            // Both halves of the split edge keep its kind (kab), so a constrained edge stays
            // constrained in both pieces.
            int tt = AddTriangle(p, b, c, -1, nb, t, kab, kb, Free);
            int tu = AddTriangle(p, a, d, t, na2, nx, kab, kax, Free);
            SetTriangle(t, a, p, c, tu, tt, nc, kab, Free, kc);
            SetTriangle(nx, b, p, d, tt, tu, nd, kab, Free, kax2);
            // Edge (p, b) of tt borders the reshaped neighbour, which did not exist when tt was
            // added.
            _n[tt * 3] = nx;
            Relink(nb, t, tt);
            Relink(na2, nx, tu);
            _last = t;
            Legalize(t, 2); Legalize(tt, 1); Legalize(nx, 2); Legalize(tu, 1);
        }
    }

    int EdgeIndex(int t, int a, int b)
    {
        for (int i = 0; i < 3; i++) if (V(t, i) == a && V(t, i + 1) == b) return i;
        return -1;
    }

    // Flips the edge (t, e) shared with its neighbour: the two triangles share the
    // other diagonal afterwards; both end up CCW, re-linked, and keep the kinds of
    // their outer edges.
    void Flip(int t, int e)
    {
        int a = V(t, e), b = V(t, e + 1), c = V(t, e + 2);
        int tu = N(t, e);
        int k = EdgeIndex(tu, b, a);
        int d = V(tu, k + 2);
        int nic = N(t, e + 1), nia = N(t, e + 2);
        byte kic = K(t, e + 1), kia = K(t, e + 2);
        int nud = N(tu, k + 1), nua = N(tu, k + 2);
        byte kud = K(tu, k + 1), kua = K(tu, k + 2);
        // The shared edge becomes (c, d) and is free; the four outer edges keep their kinds and
        // neighbours.
        SetTriangle(t, c, a, d, nia, nud, tu, kia, kud, Free);
        SetTriangle(tu, d, b, c, nua, nic, t, kua, kic, Free);
        Relink(nud, tu, t);
        Relink(nic, t, tu);
    }

    // Iterative Delaunay fix starting at edge (t, e); only free edges are flipped.
    void Legalize(int t, int e)
    {
        var stack = new Stack<KeyValuePair<int, int>>();
        stack.Push(new KeyValuePair<int, int>(t, e));
        int guard = 0;
        while (stack.Count > 0 && guard++ < 100000)
        {
            var top = stack.Pop();
            t = top.Key; e = top.Value;
            // Constrained edges never flip, so ridge and outline edges survive legalization.
            if (!_alive[t] || K(t, e) != Free) continue; // only free edges may flip
            int u = N(t, e);
            if (u < 0 || !_alive[u]) continue;
            int a = V(t, e), b = V(t, e + 1);
            int c = V(t, e + 2);
            int k = EdgeIndex(u, b, a);
            if (k < 0) continue;
            int d = V(u, k + 2);
            bool flip = !(InCircle(a, b, c, d) <= 0)
              && Orient(c, a, d) > 0 && Orient(d, b, c) > 0; // convex quad: flippable
            if (!flip) continue;
            Flip(t, e);
            // After the flip, edges 0 of t and 1 of u are the outer edges facing d, and those are
            // the only ones that can now be illegal.
            stack.Push(new KeyValuePair<int, int>(t, 1));
            stack.Push(new KeyValuePair<int, int>(u, 0));
        }
    }

    /// <summary>
    /// A stale, out-of-range or dead grip counts as not containing the vertex, which sends FindEdge
    /// to its full scan.
    /// </summary>
    bool Contains(int t, int v) => t >= 0 && t < _alive.Count && _alive[t] && _v[t * 3] == v || t >= 0 && t < _alive.Count && _alive[t] && _v[t * 3 + 1] == v || t >= 0 && t < _alive.Count && _alive[t] && _v[t * 3 + 2] == v;

    bool FindEdge(int a, int b, out int t, out int e)
    {
        int start = a < _vt.Count ? _vt[a] : -1;
        if (Contains(start, a))
        {
            for (int dir = 0; dir < 2; dir++)
            {
                t = start;
                // Sweep around a: forward across the edge ending at a, backward across
                // the edge starting at it.
                for (int guard = 0; ; guard++)
                {
                    int i = V(t, 0) == a ? 0 : V(t, 1) == a ? 1 : 2;
                    if (V(t, i + 1) == b) { e = i; return true; }
                    if (V(t, i + 2) == b) { e = (i + 2) % 3; return true; }
                    // Direction 0 steps across the edge ending at a, direction 1 across the edge
                    // starting at it; both are needed when the fan around a meets the hull.
                    t = dir == 0 ? N(t, i + 2) : N(t, i);
                    if (t < 0 || !_alive[t] || t == start || guard >= 10000) break;
                }
                // A full loop around a means both directions would cover the same triangles.
                if (t == start) break;
            }
            t = -1; e = -1;
            return false;
        }
        for (t = 0; t < _alive.Count; t++)
            if (_alive[t])
                for (e = 0; e < 3; e++)
                {
                    int x = V(t, e), y = V(t, e + 1);
                    if ((x == a && y == b) || (x == b && y == a)) return true;
                }
        t = -1; e = -1;
        return false;
    }

    // True when segments (a, b) and (c, d) cross in their interiors.
    bool Crosses(int a, int b, int c, int d)
    {
        if (a == c || a == d || b == c || b == d) return false;
        double o1 = Orient(a, b, c), o2 = Orient(a, b, d);
        double o3 = Orient(c, d, a), o4 = Orient(c, d, b);
        double tol1 = EdgeTolerance(a, b), tol2 = EdgeTolerance(c, d);
        return ((o1 > tol1 && o2 < -tol1) || (o1 < -tol1 && o2 > tol1))
          && ((o3 > tol2 && o4 < -tol2) || (o3 < -tol2 && o4 > tol2));
    }

    void MarkEdge(int a, int b, byte kind)
    {
        if (!FindEdge(a, b, out int t, out int e)) return;
        _k[t * 3 + e] = kind;
        int u = N(t, e);
        if (u >= 0)
        {
            int k = EdgeIndex(u, V(t, e + 1), V(t, e));
            if (k >= 0) _k[u * 3 + k] = kind;
        }
    }

    // Recovers a constraint edge by flipping every free edge that crosses it until the
    // constraint is an edge, then restores the Delaunay property among the flipped
    // edges. False when a constrained edge is in the way or the flips do not converge.
    bool Recover(int a, int b, byte kind)
    {
        if (a == b) return true;
        // The constraint is already an edge, so only its kind is set.
        if (FindEdge(a, b, out int _, out int _)) { MarkEdge(a, b, kind); return true; }
        // Collect edges the constraint crosses (snapshot first; flips mutate).
        var crossing = new Queue<KeyValuePair<int, int>>();
        for (int t = 0; t < _alive.Count; t++)
            if (_alive[t])
                for (int e = 0; e < 3; e++)
                {
                    int x = V(t, e), y = V(t, e + 1);
                    // A shared edge shows up in both of its triangles, once in each direction, so
                    // this keeps one of them. A hull edge stored as x > y is skipped.
                    if (x > y) continue;
                    if (!Crosses(a, b, x, y)) continue;
                    // Recovery cannot flip a constrained edge, so crossing one fails the whole
                    // build.
                    if (K(t, e) != Free) return false; // crossing a constrained edge
                    crossing.Enqueue(new KeyValuePair<int, int>(x, y));
                }
        var reintroduced = new List<KeyValuePair<int, int>>();
        // The budget grows with the square of the crossing count: 3 crossings give 50 * 13 * 13 =
        // 8450 steps.
        int guard0 = 0, budget = 50 * (crossing.Count + 10) * (crossing.Count + 10);
        while (crossing.Count > 0)
        {
            if (guard0++ > budget) return false;
            var cr = crossing.Dequeue();
            if (!FindEdge(cr.Key, cr.Value, out int t, out int e))
                continue; // already removed by a flip of an earlier crossing
            if (K(t, e) != Free) return false;
            int u = N(t, e);
            if (u < 0) return false;
            int a2 = V(t, e), b2 = V(t, e + 1), c = V(t, e + 2);
            int k = EdgeIndex(u, b2, a2);
            int d = V(u, k + 2);
            bool convex = Orient(c, a2, d) > 0 && Orient(d, b2, c) > 0;
            if (convex)
            {
                Flip(t, e);
                // The new diagonal may still cross the constraint; it is queued again until it no
                // longer does.
                if (Crosses(a, b, c, d)) crossing.Enqueue(new KeyValuePair<int, int>(c, d));
                else reintroduced.Add(new KeyValuePair<int, int>(c, d));
            }
            else crossing.Enqueue(cr); // concave quad: retry later
        }
        if (!FindEdge(a, b, out int _, out int _)) return false;
        MarkEdge(a, b, kind);
        // Locally Delaunay the reintroduced edges; the constraint itself stays.
        bool changed = true;
        int guard = 0;
        while (changed && guard++ < 100)
        {
            changed = false;
            for (int i = 0; i < reintroduced.Count; i++)
            {
                var re = reintroduced[i];
                // Skipping the constraint in either direction stops it from ever being flipped
                // away.
                if (re.Key == a && re.Value == b) continue;
                if (re.Key == b && re.Value == a) continue;
                if (!FindEdge(re.Key, re.Value, out int t, out int e)) continue;
                if (K(t, e) != Free) continue; // constrained edges stay
                int v = N(t, e);
                if (v < 0) continue;
                int x = V(t, e), y = V(t, e + 1);
                int z = V(t, e + 2);
                int k = EdgeIndex(v, y, x);
                int w = V(v, k + 2);
                // A margin of 1e-14 prevents endless flipping on near-cocircular quads.
                if (InCircle(x, y, z, w) > 1e-14 && Orient(z, x, w) > 0 && Orient(w, y, z) > 0)
                {
                    Flip(t, e);
                    reintroduced[i] = new KeyValuePair<int, int>(z, w);
                    changed = true;
                }
            }
        }
        return true;
    }

    // Floods from the triangles on the super-triangle corners, stopping only at outline
    // edges, and removes everything it reaches. Returns false when nothing is left.
    bool RemoveOutside()
    {
        var stack = new Stack<int>();
        // Every triangle touching a super corner lies outside the outline, because outline edges
        // close the ring.
        for (int t = 0; t < _alive.Count; t++)
            if (_alive[t]
              && (_v[t * 3] < 3 || _v[t * 3 + 1] < 3 || _v[t * 3 + 2] < 3))
                stack.Push(t);
        var outside = new bool[_alive.Count];
        while (stack.Count > 0)
        {
            int t = stack.Pop();
            if (outside[t] || !_alive[t]) continue;
            outside[t] = true;
            for (int e = 0; e < 3; e++)
            {
                // Only outline edges block the flood; ridge edges inside do not.
                if (K(t, e) == OutlineEdge) continue;
                int u = N(t, e);
                if (u >= 0 && !outside[u]) stack.Push(u);
            }
        }
        bool any = false;
        for (int t = 0; t < _alive.Count; t++)
        {
            if (outside[t])
            {
                _alive[t] = false;
                continue;
            }
            if (!_alive[t]) continue;
            any = true;
            int o = t * 3;
            for (int i = 0; i < 3; i++)
            {
                int u = _n[o + i];
                // Its neighbour was removed, so this edge now lies on the hull.
                if (u >= 0 && outside[u]) _n[o + i] = -1; // it was a hull edge
            }
        }
        // The stored walk start may point at a removed triangle.
        _last = -1;
        return any;
    }

    double HeightLocal(double x, double y) =>
      _height(x * _scale + _cx, y * _scale + _cy);

    void Refine(double tolerance, double minEdge, int maxVertices)
    {
        if (!(tolerance > 0)) return;
        // The split threshold is half the tolerance, which leaves room for the interpolation error
        // left after a split.
        double tol2 = tolerance * 0.5; // triangles deviating more than this are split
        double minEdge2 = minEdge * minEdge;
        // The first pass checks every triangle; later passes check only those changed by splits.
        var work = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Range(0, _alive.Count));
        _touched = new HashSet<int>();

        for (int pass = 0; pass < MaxPasses; pass++)
        {
            var cand = new List<Candidate>();
            foreach (int t in work)
            {
                if (!_alive[t]) continue;
                int a = V(t, 0), b = V(t, 1), c = V(t, 2);
                var cd = new Candidate { Triangle = t, A = a, B = b, C = c, Edge = -1 };
                double worst = 0;
                double bx = (_x[a] + _x[b] + _x[c]) / 3, by = (_y[a] + _y[b] + _y[c]) / 3;
                // A triangle whose longest edge is under minEdge is never split again, which
                // bounds refinement on steep spots.
                if (Math.Max(Dist2(_x[a], _y[a], _x[b], _y[b]), Math.Max(
                    Dist2(_x[b], _y[b], _x[c], _y[c]), Dist2(_x[c], _y[c], _x[a], _y[a]))) < minEdge2) continue;
                // The deviation at the centroid is the height there compared with the linear
                // interpolation of the corners.
                double d = Math.Abs(HeightLocal(bx, by) - (_z[a] + _z[b] + _z[c]) / 3);
                if (d > worst) { worst = d; cd.Edge = -1; cd.X = bx; cd.Y = by; }
                for (int e = 0; e < 3; e++)
                {
                    int x = V(t, e), y = V(t, e + 1);
                    if (Dist2(_x[x], _y[x], _x[y], _y[y]) < minEdge2) continue;
                    double mx = (_x[x] + _x[y]) * 0.5, my = (_y[x] + _y[y]) * 0.5;
                    double dev = Math.Abs(HeightLocal(mx, my) - (_z[x] + _z[y]) * 0.5);
                    if (dev > worst) { worst = dev; cd.Edge = e; cd.X = mx; cd.Y = my; }
                }
                if (worst > tol2) { cd.Error = worst; cand.Add(cd); }
            }
            if (cand.Count == 0) break;
            cand.Sort((p, q) => q.Error.CompareTo(p.Error));
            _touched.Clear();
            bool any = false;
            foreach (var cd in cand)
            {
                // _x still holds the three super corners, so they are left out of the vertex
                // budget.
                if (_x.Count - 3 >= maxVertices) break;
                int t = cd.Triangle;
                // Splits earlier in this pass may have reshaped the triangle; stale candidates are
                // skipped and looked at again next pass.
                if (!_alive[t] || _v[t * 3] != cd.A || _v[t * 3 + 1] != cd.B || _v[t * 3 + 2] != cd.C) continue; // changed by an earlier split
                int p = AddPoint(cd.X, cd.Y);
                _z[p] = HeightLocal(cd.X, cd.Y);
                if (cd.Edge >= 0) SplitEdge(t, cd.Edge, p); else SplitTriangle(t, p);
                any = true;
            }
            if (!any || _x.Count - 3 >= maxVertices) break;
            work = System.Linq.Enumerable.ToList(_touched);
        }
        _touched = null;
    }

    Result Output(int start, bool reversed)
    {
        var map = new int[_x.Count];
        for (int i = 0; i < map.Length; i++) map[i] = -1;
        var xs = new List<double>(); var ys = new List<double>(); var zs = new List<double>();
        var tris = new List<int>();
        var succ = new Dictionary<int, int>(); // boundary: outline edge a -> b
        for (int t = 0; t < _alive.Count; t++)
        {
            if (!_alive[t]) continue;
            for (int i = 0; i < 3; i++)
            {
                int v = V(t, i);
                if (map[v] < 0)
                {
                    map[v] = xs.Count;
                    xs.Add(_x[v] * _scale + _cx);
                    ys.Add(_y[v] * _scale + _cy);
                    zs.Add(_z[v]);
                }
                tris.Add(map[v]);
                if (K(t, i) == OutlineEdge)
                {
                    // Two outline edges starting at one vertex means the boundary is not a simple
                    // ring.
                    if (succ.ContainsKey(v)) return null;
                    succ[v] = V(t, i + 1);
                }
            }
        }
        if (!succ.ContainsKey(start)) return null;
        var ring = new List<int>();
        int cur = start;
        do
        {
            ring.Add(map[cur]);
            if (!succ.TryGetValue(cur, out cur)) return null;
            // The boundary walk should close within succ.Count steps; running longer means it is
            // caught in a sub-loop.
            if (ring.Count > succ.Count) return null;
        }
        while (cur != start);
        // A ring closing early leaves outline edges unvisited, so the boundary is split into
        // pieces.
        if (ring.Count != succ.Count) return null;
        if (reversed)
        {
            var rev = new List<int> { ring[0] };
            for (int i = ring.Count - 1; i >= 1; i--) rev.Add(ring[i]);
            ring = rev;
        }
        var resultTris = tris.ToArray();
        return new Result { X = xs.ToArray(), Y = ys.ToArray(), Z = zs.ToArray(), Triangles = resultTris, Outline = ring.ToArray() };
    }

    // Input points in the scaled frame and their hash grid, for BoundaryAdd.
    Dictionary<long, List<int>> _grid;
    List<double> _px, _py;

    // Adds an input point; a point within 1e-9 of an existing one (scaled frame) merges
    // into it. The grid cells are that size, so the 3x3 neighbourhood holds every
    // candidate.
    int BoundaryAdd(double x, double y)
    {
        // Grid cells are 1e-9 wide, the same as the merge radius, whose square is the 1e-18 used
        // below.
        long ix = (long)Math.Floor(x / 1e-9), iy = (long)Math.Floor(y / 1e-9);
        for (long gx = ix - 1; gx <= ix + 1; gx++)
            for (long gy = iy - 1; gy <= iy + 1; gy++)
                if (_grid.TryGetValue(Cell(gx, gy), out var bucket))
                    foreach (int i in bucket)
                        if (Dist2(_px[i], _py[i], x, y) < 1e-18) return i;
        _px.Add(x); _py.Add(y);
        if (!_grid.TryGetValue(Cell(ix, iy), out var home)) _grid[Cell(ix, iy)] = home = new();
        home.Add(_px.Count - 1);
        return _px.Count - 1;
    }
    /// <summary>
    /// Two cells hashing to the same key just share a bucket; the distance test still decides a
    /// merge.
    /// </summary>
    static long Cell(long gx, long gy) => gx * 73856093L ^ gy * 19349663L;

    /// <summary>
    /// Handles indices such as i + 2 or e + 2 that run past 2 or below 0.
    /// </summary>
    int PosMod(int i, int n) { return ((i % n) + n) % n; }

    public sealed class Result
    {
        public double[] X;
        public double[] Y;
        public double[] Z;
        public int[] Triangles;
        public int[] Outline; // outline ring as vertex indices, in the input outline's order
    }

    struct Candidate
    {
        public int Triangle;
        public int A, B, C;
        public int Edge;
        public double X, Y;
        public double Error;
    }

    HashSet<int> _touched;
    int _last;
}
