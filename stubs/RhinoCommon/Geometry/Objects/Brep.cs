// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.Brep and its faces, edges, loops and
// vertices (with their lists in Rhino.Geometry.Collections), written from the plug-in's calls.
// A brep here is a set of faces; a face is a surface with loops of 3d points. Planar faces
// (polygons, holes allowed) are exact and meshed by ear clipping; faces on other surfaces are
// meshed on a grid of their surface. Edges, vertices and naked edges come from the loops.
// Kernel operations (sweeps, patches, splitting, trimming by surfaces) are approximations, as
// each member says.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    // Serializable as Rhino's geometry is (a plug-in's JSON keeps it): each face's loops, flags
    // and surface; a planar face is built again from its loops.
    [Serializable]
    public class Brep : GeometryBase, System.Runtime.Serialization.ISerializable
    {
        /// <summary>
        /// Holds a brep as a list of faces, each a surface with loops of 3d points. Edges,
        /// vertices, solidity, closest points and masses are rebuilt from those loops or from face
        /// meshes on every call, unlike Rhino's stored topology and exact geometry. Points are
        /// matched across faces by coordinates rounded to a 1e-6 grid, so faces count as joined
        /// only where their loop points coincide to that precision.
        /// </summary>
        internal List<BrepFace> _faces = new List<BrepFace>();
        bool _flippedSolid;

        public Brep()
        {
        }

        protected Brep(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            _flippedSolid = info.GetBoolean("FlippedSolid");
            var surfaces = (Surface[])info.GetValue("Surfaces", typeof(Surface[]));
            var loops = (double[][][])info.GetValue("Loops", typeof(double[][][]));
            var flags = (int[])info.GetValue("Flags", typeof(int[]));
            for (int i = 0; i < surfaces.Length; i++)
            {
                var l = loops[i].Select(xyz => Enumerable.Range(0, xyz.Length / 3).Select(k => new Point3d(xyz[3 * k], xyz[3 * k + 1], xyz[3 * k + 2])).ToList()).ToList();
                var f = surfaces[i] == null ? AddPolygonFace(l[0], l.Skip(1).ToList()) : AddSurfaceFace(surfaces[i], l);
                f._flipped = flags[4 * i] != 0; f._trimmed = flags[4 * i + 1] != 0; f._gridU = flags[4 * i + 2]; f._gridV = flags[4 * i + 3];
            }
        }

        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("FlippedSolid", _flippedSolid);
            info.AddValue("Surfaces", _faces.Select(f => f.Surface is PlaneSurface ? null : f.Surface).ToArray());
            info.AddValue("Loops", _faces.Select(f => f._loops.Select(l => l.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray()).ToArray()).ToArray());
            info.AddValue("Flags", _faces.SelectMany(f => new[] { f._flipped ? 1 : 0, f._trimmed ? 1 : 0, f._gridU, f._gridV }).ToArray());
        }

        // ---- building ----

        /// <summary>Adds a planar face bounded by the outer loop (closed point list) with holes.</summary>
        internal BrepFace AddPolygonFace(List<Point3d> outer, List<List<Point3d>> holes)
        {
            var o = CloseLoop(outer);
            if (o.Count < 4) return null;
            var n = Geo.Newell(o);
            if (Geo.Len(n) < 1e-20) return null;
            var frame = Geo.PlaneFrom(o[0], n);
            var local = o.Select(p => Geo.ToPlane(frame, p)).ToList();
            var srf = new PlaneSurface(frame,
                new Interval(local.Min(p => p.X), local.Max(p => p.X)),
                new Interval(local.Min(p => p.Y), local.Max(p => p.Y)));
            var loops = new List<List<Point3d>> { o };
            if (holes != null) loops.AddRange(holes.Select(CloseLoop).Where(h => h.Count >= 4));
            var f = new BrepFace(this, srf, loops);
            _faces.Add(f);
            return f;
        }

        /// <summary>Adds a face on a surface; with no loops it is bounded by its domain.</summary>
        internal BrepFace AddSurfaceFace(Surface surface, List<List<Point3d>> loops)
        {
            var l = loops ?? new List<List<Point3d>> { surface.BoundaryLoop() };
            var f = new BrepFace(this, surface, l.Select(CloseLoop).ToList()) { _trimmed = loops != null };
            _faces.Add(f);
            return f;
        }

        internal static List<Point3d> CloseLoop(List<Point3d> pts)
        {
            var r = new List<Point3d>();
            foreach (var p in pts)
                if (r.Count == 0 || Geo.Dist2(r[r.Count - 1], p) > 1e-20) r.Add(p);
            if (r.Count > 0 && Geo.Dist2(r[0], r[r.Count - 1]) > 1e-20) r.Add(r[0]);
            return r;
        }

        // ---- lists ----

        public BrepFaceList Faces => new BrepFaceList(this);

        public BrepEdgeList Edges => new BrepEdgeList(BuildEdges());

        public BrepVertexList Vertices => new BrepVertexList(BuildVertices());

        /// <summary>One 2d trim curve per loop segment.</summary>
        public BrepCurveList Curves2D
        {
            get
            {
                var list = new List<Curve>();
                foreach (var f in _faces)
                    foreach (var loop in f._loops)
                        list.AddRange(f.Loop2d(loop).DuplicateSegments());
                return new BrepCurveList(list);
            }
        }

        /// <summary>
        /// Edges here are the straight segments between consecutive loop points, keyed by both
        /// rounded endpoints in sorted order so that either direction finds the same edge. A curved
        /// loop therefore gives one edge per segment where Rhino has one edge curve, and a segment
        /// that ends at a T-junction matches nothing.
        /// </summary>
        internal List<BrepEdge> BuildEdges()
        {
            var edges = new List<BrepEdge>();
            var index = new Dictionary<(long, long, long, long, long, long), BrepEdge>();
            foreach (var f in _faces)
                foreach (var loop in f._loops)
                    for (int i = 0; i + 1 < loop.Count; i++)
                    {
                        var a = loop[i]; var b = loop[i + 1];
                        var ka = Round(a); var kb = Round(b);
                        var key = Compare(ka, kb) <= 0 ? (ka.Item1, ka.Item2, ka.Item3, kb.Item1, kb.Item2, kb.Item3) : (kb.Item1, kb.Item2, kb.Item3, ka.Item1, ka.Item2, ka.Item3);
                        if (!index.TryGetValue(key, out var e))
                        {
                            e = new BrepEdge(a, b);
                            index[key] = e;
                            edges.Add(e);
                        }
                        e._faces++;
                    }
            return edges;
        }

        static (long, long, long) Round(Point3d p)
        {
            const double q = 1e6;
            return ((long)Math.Round(p.X * q), (long)Math.Round(p.Y * q), (long)Math.Round(p.Z * q));
        }

        static int Compare((long, long, long) a, (long, long, long) b) => a.CompareTo(b);

        /// <summary>
        /// Every distinct loop point, including points along a curved loop, is a vertex here, while
        /// Rhino's vertices are only the ends of edges.
        /// </summary>
        internal List<Point3d> BuildVertices()
        {
            var seen = new HashSet<(long, long, long)>();
            var list = new List<Point3d>();
            foreach (var f in _faces)
                foreach (var loop in f._loops)
                    foreach (var p in loop)
                        if (seen.Add(Round(p))) list.Add(p);
            return list;
        }

        // ---- properties ----

        public override bool IsValid => base.IsValid && _faces.Count > 0 && _faces.All(f => f._loops.Count > 0 && f._loops[0].Count >= 4);

        /// <summary>
        /// True only when each segment is used by exactly two loops; a brep whose faces meet along
        /// differently spaced loop points is not solid here, though Rhino may join it into a solid.
        /// </summary>
        public bool IsSolid => _faces.Count > 0 && BuildEdges().All(e => e._faces == 2);

        public BrepSolidOrientation SolidOrientation
        {
            get
            {
                if (!IsSolid) return BrepSolidOrientation.None;
                var m = new Mesh();
                foreach (var x in Mesh.CreateFromBrep(this, MeshingParameters.Default)) m.Append(x);
                double v = SignedVolume(m);
                return v >= 0 ? BrepSolidOrientation.Outward : BrepSolidOrientation.Inward;
            }
        }

        static double SignedVolume(Mesh m)
        {
            double v = 0;
            foreach (var f in m.F)
            {
                var c = Mesh.Corners(f);
                for (int k = 1; k + 1 < c.Length; k++)
                {
                    var a = m.V[c[0]]; var b = m.V[c[k]]; var d = m.V[c[k + 1]];
                    v += a.X * (b.Y * d.Z - b.Z * d.Y) - a.Y * (b.X * d.Z - b.Z * d.X) + a.Z * (b.X * d.Y - b.Y * d.X);
                }
            }
            return v / 6.0;
        }

        // ---- geometry base ----

        public override GeometryBase Duplicate() => DuplicateBrep();

        public Brep DuplicateBrep()
        {
            var b = new Brep { _flippedSolid = _flippedSolid };
            foreach (var f in _faces) b._faces.Add(f.CopyTo(b));
            return b;
        }

        internal override IEnumerable<Point3d> BoxPoints()
        {
            foreach (var f in _faces)
            {
                if (f.Surface is PlaneSurface)
                {
                    foreach (var p in f._loops[0]) yield return p;
                }
                else
                    foreach (var p in f.Surface.BoxPoints()) yield return p;
            }
        }

        internal override void ApplyTransform(Transform xform)
        {
            foreach (var f in _faces) f.ApplyTransform(xform);
        }

        public void Flip()
        {
            foreach (var f in _faces) f.FlipCore();
            _flippedSolid = !_flippedSolid;
        }

        public Point3d ClosestPoint(Point3d testPoint)
        {
            var best = Point3d.Unset;
            double bestD = double.MaxValue;
            foreach (var f in _faces)
            {
                // The closest point is found on each face's mesh, so on curved faces it is
                // approximate, unlike Rhino's exact closest point; faces that give no mesh are
                // skipped, and a brep with none returns Point3d.Unset.
                var m = f.ToMesh(MeshingParameters.Default);
                var mp = m?.ClosestMeshPoint(testPoint, 0);
                if (mp == null) continue;
                double d = Geo.Dist2(mp.Point, testPoint);
                if (d < bestD) { bestD = d; best = mp.Point; }
            }
            return best;
        }

        /// <summary>Naked (and, when asked, interior) edges joined into curves.</summary>
        public Curve[] DuplicateNakedEdgeCurves(bool nakedOuter, bool nakedInner)
        {
            // nakedOuter and nakedInner are ignored: every segment used by a single face is
            // returned, joined at 1e-6, whereas Rhino uses the flags to choose the naked edges of
            // outer and inner loops.
            var segs = new List<Curve>();
            foreach (var e in BuildEdges())
                if (e._faces == 1) segs.Add(new LineCurve(e.From, e.To));
            return Curve.JoinCurves(segs, 1e-6);
        }

        // ---- creation ----

        /// <summary>One planar face per mesh face (trimmedTriangles is not used).</summary>
        public static Brep CreateFromMesh(Mesh mesh, bool trimmedTriangles)
        {
            if (mesh == null || mesh.F.Count == 0) return null;
            var b = new Brep();
            foreach (var f in mesh.F)
            {
                var pts = Mesh.Corners(f).Select(i => mesh.V[i]).ToList();
                pts.Add(pts[0]);
                b.AddPolygonFace(pts, null);
            }
            return b._faces.Count > 0 ? b : null;
        }

        public static Brep CreateFromSurface(Surface surface)
        {
            return surface?.ToBrep();
        }

        /// <summary>Planar faces from closed planar curves; curves inside others become holes.</summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var loops = inputLoops?.Where(c => c != null && c.IsClosed && c.IsPlanar(Math.Max(tolerance, 1e-6)))
                .Select(c => c.PolygonPoints()).Where(l => l.Count >= 3).ToList();
            if (loops == null || loops.Count == 0) return null;
            var result = new List<Brep>();
            var areas = loops.Select(l => Geo.Len(Geo.Newell(l))).ToList();
            var order = Enumerable.Range(0, loops.Count).OrderByDescending(i => areas[i]).ToList();
            var used = new bool[loops.Count];
            foreach (var i in order)
            {
                if (used[i]) continue;
                used[i] = true;
                var outer = loops[i];
                var frame = Geo.PlaneFrom(outer[0], Geo.Newell(outer));
                var o2 = outer.Select(p => Geo.ToPlane(frame, p)).ToList();
                var holes = new List<List<Point3d>>();
                foreach (var j in order)
                {
                    if (used[j]) continue;
                    var q = Geo.ToPlane(frame, loops[j][0]);
                    if (Math.Abs(q.Z) > Math.Max(tolerance, 1e-6)) continue;
                    if (!Polygon2.Inside(o2, q.X, q.Y)) continue;
                    // Only holes directly inside this loop, not islands inside its holes.
                    if (holes.Any(h => Polygon2.Inside(h.Select(p => Geo.ToPlane(frame, p)).ToList(), q.X, q.Y))) continue;
                    holes.Add(loops[j]);
                    used[j] = true;
                }
                var b = new Brep();
                if (b.AddPolygonFace(new List<Point3d>(outer), holes) != null) result.Add(b);
            }
            return result.Count > 0 ? result.ToArray() : null;
        }

        /// <summary>Joins breps that share edges into one (faces are kept as they are).</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var list = brepsToJoin?.Where(b => b != null).ToList();
            if (list == null || list.Count == 0) return null;
            var groups = new List<Brep>();
            foreach (var b in list)
            {
                var copy = b.DuplicateBrep();
                var keys = new HashSet<(long, long, long)>(copy.BuildVertices().Select(Round));
                // Breps are grouped when any of their vertices coincide (rounded to 1e-6), not
                // along shared naked edges as in Rhino, and tolerance is not used; each group
                // keeps all faces of its members unchanged.
                var hit = groups.Where(g => g.BuildVertices().Any(p => keys.Contains(Round(p)))).ToList();
                if (hit.Count == 0) { groups.Add(copy); continue; }
                var target = hit[0];
                foreach (var f in copy._faces) target._faces.Add(f.CopyTo(target));
                for (int i = 1; i < hit.Count; i++)
                {
                    foreach (var f in hit[i]._faces) target._faces.Add(f.CopyTo(target));
                    groups.Remove(hit[i]);
                }
            }
            return groups.ToArray();
        }

        /// <summary>Closes each planar naked loop with a planar face.</summary>
        public Brep CapPlanarHoles(double tolerance)
        {
            var naked = DuplicateNakedEdgeCurves(true, true);
            var b = DuplicateBrep();
            // Directed edges of the faces: a cap runs each shared edge the other way, so the
            // solid's faces agree.
            var directed = new HashSet<((long, long, long), (long, long, long))>();
            foreach (var f in _faces)
                foreach (var loop in f._loops)
                    for (int i = 0; i + 1 < loop.Count; i++) directed.Add((Round(loop[i]), Round(loop[i + 1])));
            int added = 0;
            foreach (var c in naked)
            {
                if (!c.IsClosed || !c.IsPlanar(Math.Max(tolerance, 1e-6))) continue;
                var pts = c.PolygonPoints();
                if (pts.Count < 3) continue;
                if (directed.Contains((Round(pts[0]), Round(pts[1])))) pts.Reverse();
                if (b.AddPolygonFace(pts, null) != null) added++;
            }
            return added > 0 ? b : null;
        }

        /// <summary>Approximation: faces are not merged; succeeds without change.</summary>
        public bool MergeCoplanarFaces(double tolerance)
        {
            return true;
        }

        public bool MergeCoplanarFaces(double tolerance, double angleTolerance)
        {
            // Like the other overload, no faces are merged and true is returned, whereas Rhino
            // returns false when nothing was merged.
            return true;
        }

        /// <summary>Not done here (needs a CAD kernel): null, as for a failed split.</summary>
        public Brep[] Split(Brep cutter, double intersectionTolerance)
        {
            return null;
        }

        /// <summary>A face on a new surface with the loops of the given face, taken onto the new
        /// surface by closest points of its grid (approximation).</summary>
        public static Brep CreateTrimmedSurface(BrepFace trimSource, Surface surfaceSource, double tolerance)
        {
            if (trimSource == null || surfaceSource == null) return null;
            var b = new Brep();
            b.AddSurfaceFace((Surface)surfaceSource.Duplicate(), trimSource._loops.Select(l => new List<Point3d>(l)).ToList());
            return b;
        }

        /// <summary>Approximation of a patch: an untrimmed grid surface over the inputs' box in
        /// plan, whose heights come from the input points and curve samples by inverse-distance
        /// weighting. A CAD kernel would fit a smooth surface.</summary>
        public static Brep CreatePatch(IEnumerable<GeometryBase> geometry, Surface startingSurface, int uSpans, int vSpans,
            bool trim, bool tangency, double pointSpacing, double flexibility, double surfacePull, bool[] fixEdges, double tolerance)
        {
            // startingSurface, tangency, pointSpacing, flexibility, surfacePull, fixEdges and
            // tolerance are not used here, and spans are clamped to 2 to 40 per direction (uSpans
            // 100 gives 40); inputs that are not curves, points or meshes add nothing.
            var pts = new List<Point3d>();
            foreach (var g in geometry ?? Enumerable.Empty<GeometryBase>())
            {
                if (g is Curve c) pts.AddRange(c.Samples().P);
                else if (g is Point p) pts.Add(p.Location);
                else if (g is Mesh m) pts.AddRange(m.V);
            }
            if (pts.Count < 3) return null;
            var box = Geo.Box(pts);
            double dx = box.Max.X - box.Min.X, dy = box.Max.Y - box.Min.Y;
            if (dx <= 0 || dy <= 0) return null;
            int nu = Math.Max(2, Math.Min(uSpans, 40)), nv = Math.Max(2, Math.Min(vSpans, 40));
            var ns = new NurbsSurface(1, 1, nu + 1, nv + 1);
            // Thin the inputs so the weighting stays cheap.
            int stride = Math.Max(1, pts.Count / 2000);
            var sample = pts.Where((p, i) => i % stride == 0).ToList();
            for (int i = 0; i <= nu; i++)
                for (int j = 0; j <= nv; j++)
                {
                    double x = box.Min.X + dx * i / nu, y = box.Min.Y + dy * j / nv;
                    double wsum = 0, zsum = 0;
                    foreach (var p in sample)
                    {
                        double d2 = (p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y);
                        if (d2 < 1e-18) { wsum = 1; zsum = p.Z; break; }
                        double w = 1.0 / (d2 * d2);
                        wsum += w; zsum += w * p.Z;
                    }
                    ns.P[i, j, 0] = x; ns.P[i, j, 1] = y; ns.P[i, j, 2] = zsum / wsum; ns.P[i, j, 3] = 1;
                }
            ns.PlanGrid = true;
            ns.PlanX0 = box.Min.X; ns.PlanY0 = box.Min.Y; ns.PlanDX = dx; ns.PlanDY = dy;
            // With trim set, the largest closed curve bounds the patch and closed curves inside it
            // are holes.
            List<List<Point3d>> loops = null;
            if (trim)
            {
                var closed = (geometry ?? Enumerable.Empty<GeometryBase>()).OfType<Curve>().Where(c => c.IsClosed)
                    .Select(c => c.PolygonPoints()).Where(l => l.Count >= 3)
                    .OrderByDescending(l => Math.Abs(Polygon2.SignedArea(l))).ToList();
                if (closed.Count > 0)
                {
                    loops = new List<List<Point3d>> { closed[0] };
                    foreach (var h in closed.Skip(1))
                        if (Polygon2.Inside(closed[0], h[0].X, h[0].Y)) loops.Add(h);
                }
            }
            var b = new Brep();
            var f = b.AddSurfaceFace(ns, loops);
            f._gridU = nu; f._gridV = nv;
            return b;
        }

        /// <summary>Approximation of a segmented sweep: consecutive shapes are joined by ruled
        /// faces through in-between sections, each a blend of the two shapes turned in plan with
        /// the rail's direction and moved along it (a lone shape is carried to the rail's end).
        /// Caps are not made (CapPlanarHoles adds them).</summary>
        public static Brep[] CreateFromSweepSegmented(Curve rail, IEnumerable<Curve> shapes, Point3d startPoint, Point3d endPoint,
            SweepFrame frameType, Vector3d roadlikeNormal, bool closed, SweepBlend blendType, SweepMiter miterType,
            double tolerance, SweepRebuild rebuildType, int rebuildPointCount, double refitTolerance)
        {
            // startPoint, endPoint, frameType, roadlikeNormal, closed, blendType, miterType and
            // the rebuild arguments are not used; each shape is placed at the rail parameter
            // closest to the average of its points.
            var sh = shapes?.Where(s => s != null).ToList();
            if (rail == null || sh == null || sh.Count == 0) return null;
            var placed = new List<(double t, List<Point3d> pts)>();
            foreach (var s in sh)
            {
                var pts = s.PolygonPoints();
                if (s.IsClosed) pts.Add(pts[0]);
                var c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
                rail.ClosestPoint(c, out double t);
                placed.Add((t, pts));
            }
            placed = placed.OrderBy(p => p.t).ToList();
            var dom = rail.Domain;
            if (placed.Count == 1)
            {
                double t1 = Math.Abs(placed[0].t - dom.T0) < Math.Abs(placed[0].t - dom.T1) ? dom.T1 : dom.T0;
                placed.Add((t1, Carry(rail, placed[0].pts, placed[0].t, t1)));
                placed = placed.OrderBy(p => p.t).ToList();
            }
            var b = new Brep();
            var railT = rail.Samples().T;
            for (int k = 0; k + 1 < placed.Count; k++)
            {
                double ta = placed[k].t, tb = placed[k + 1].t;
                var ts = new List<double> { ta };
                ts.AddRange(railT.Where(t => t > ta && t < tb));
                ts.Add(tb);
                int n = Math.Min(placed[k].pts.Count, placed[k + 1].pts.Count);
                var sections = new List<List<Point3d>>();
                for (int s = 0; s < ts.Count; s++)
                {
                    double f = tb > ta ? (ts[s] - ta) / (tb - ta) : 0;
                    var fromA = Carry(rail, placed[k].pts, ta, ts[s]);
                    var fromB = Carry(rail, placed[k + 1].pts, tb, ts[s]);
                    sections.Add(Enumerable.Range(0, n).Select(i => Geo.Lerp(fromA[i], fromB[i], f)).ToList());
                }
                for (int s = 0; s + 1 < sections.Count; s++)
                    for (int i = 0; i + 1 < n; i++)
                    {
                        var p0 = sections[s][i]; var p1 = sections[s][i + 1]; var p2 = sections[s + 1][i + 1]; var p3 = sections[s + 1][i];
                        // Ruled quads that are not flat become two triangles.
                        var quad = new List<Point3d> { p0, p1, p2, p3 };
                        var nrm = Geo.Newell(quad);
                        var frame = Geo.Len(nrm) > 0 ? Geo.PlaneFrom(p0, nrm) : Plane.WorldXY;
                        double warp = quad.Max(p => Math.Abs(Geo.ToPlane(frame, p).Z));
                        if (warp <= Math.Max(tolerance, 1e-9) && b.AddPolygonFace(new List<Point3d> { p0, p1, p2, p3, p0 }, null) != null) continue;
                        b.AddPolygonFace(new List<Point3d> { p0, p1, p2, p0 }, null);
                        b.AddPolygonFace(new List<Point3d> { p0, p2, p3, p0 }, null);
                    }
            }
            return b._faces.Count > 0 ? new[] { b } : null;
        }

        /// <summary>A shape sitting at rail parameter t0 moved to t1, turned in plan as the rail turns.</summary>
        static List<Point3d> Carry(Curve rail, List<Point3d> pts, double t0, double t1)
        {
            var o0 = rail.PointAt(t0); var o1 = rail.PointAt(t1);
            var d0 = rail.TangentAt(t0); var d1 = rail.TangentAt(t1);
            double a = Math.Atan2(d1.Y, d1.X) - Math.Atan2(d0.Y, d0.X);
            if (Math.Abs(d0.X) + Math.Abs(d0.Y) < 1e-12 || Math.Abs(d1.X) + Math.Abs(d1.Y) < 1e-12) a = 0;
            double c = Math.Cos(a), s = Math.Sin(a);
            return pts.Select(p =>
            {
                double x = p.X - o0.X, y = p.Y - o0.Y, z = p.Z - o0.Z;
                return new Point3d(o1.X + c * x - s * y, o1.Y + s * x + c * y, o1.Z + z);
            }).ToList();
        }
    }

    public class BrepFace : Surface
    {
        internal Brep _brep;
        internal Surface Surface;
        internal List<List<Point3d>> _loops;
        internal bool _flipped;
        internal int _gridU, _gridV;
        // Loops given for a non-planar surface (otherwise its domain bounds it).
        internal bool _trimmed;
        List<List<Point3d>> _uv;

        internal BrepFace(Brep brep, Surface surface, List<List<Point3d>> loops)
        {
            _brep = brep;
            Surface = surface;
            _loops = loops;
        }

        internal BrepFace CopyTo(Brep owner)
        {
            return new BrepFace(owner, (Surface)Surface.Duplicate(), _loops.Select(l => new List<Point3d>(l)).ToList())
            { _flipped = _flipped, _gridU = _gridU, _gridV = _gridV, _trimmed = _trimmed };
        }

        public int FaceIndex => _brep._faces.IndexOf(this);

        public BrepLoopList Loops => new BrepLoopList(Enumerable.Range(0, _loops.Count).Select(i => new BrepLoop(this, i)).ToList());

        public BrepLoop OuterLoop => _loops.Count > 0 ? new BrepLoop(this, 0) : null;

        public Surface UnderlyingSurface() => Surface;

        public override Interval Domain(int direction) => Surface.Domain(direction);

        public override Point3d PointAt(double u, double v) => Surface.PointAt(u, v);

        internal override void SetDomainCore(int direction, Interval domain) => Surface.SetDomain(direction, domain);

        internal override int GridCount(int direction) =>
            direction == 0 ? (_gridU > 0 ? _gridU : Surface.GridCount(0)) : (_gridV > 0 ? _gridV : Surface.GridCount(1));

        public override GeometryBase Duplicate() => DuplicateFace(false);

        internal override IEnumerable<Point3d> BoxPoints() => Surface is PlaneSurface ? _loops[0] : Surface.BoxPoints();

        internal override void ApplyTransform(Transform xform)
        {
            Surface.Transform(xform);
            foreach (var l in _loops)
                for (int i = 0; i < l.Count; i++) l[i] = Geo.Xform(xform, l[i]);
        }

        internal void FlipCore()
        {
            _flipped = !_flipped;
            foreach (var l in _loops) l.Reverse();
        }

        public Brep DuplicateFace(bool duplicateMeshes)
        {
            // duplicateMeshes is not used, as faces here keep no meshes.
            var b = new Brep();
            b._faces.Add(CopyTo(b));
            return b;
        }

        /// <summary>A loop in the face's parameter space: exact for planar faces, the domain's
        /// outline for untrimmed faces, closest grid parameters for others (approximation).</summary>
        internal Curve Loop2d(List<Point3d> loop)
        {
            if (Surface is PlaneSurface)
                return new PolylineCurve(loop.Select(UVOf).ToList());
            var du = Domain(0); var dv = Domain(1);
            if (!_trimmed)
            {
                return new PolylineCurve(new[]
                {
                    new Point3d(du.T0, dv.T0, 0), new Point3d(du.T1, dv.T0, 0),
                    new Point3d(du.T1, dv.T1, 0), new Point3d(du.T0, dv.T1, 0), new Point3d(du.T0, dv.T0, 0)
                });
            }
            if (_uv == null) _uv = _loops.Select(l => l.Select(ClosestUV).ToList()).ToList();
            int i = _loops.IndexOf(loop);
            return new PolylineCurve(i >= 0 ? _uv[i] : loop.Select(ClosestUV).ToList());
        }

        /// <summary>Parameters of the grid sample nearest to a point (approximation).</summary>
        internal Point3d ClosestUV(Point3d p)
        {
            if (Surface is NurbsSurface ns && ns.PlanGrid)
            {
                var du0 = Domain(0); var dv0 = Domain(1);
                return new Point3d(du0.ParameterAt((p.X - ns.PlanX0) / ns.PlanDX), dv0.ParameterAt((p.Y - ns.PlanY0) / ns.PlanDY), 0);
            }
            int nu = Math.Max(8, GridCount(0) * 2), nv = Math.Max(8, GridCount(1) * 2);
            var du = Domain(0); var dv = Domain(1);
            double best = double.MaxValue, bu = du.T0, bv = dv.T0;
            for (int i = 0; i <= nu; i++)
                for (int j = 0; j <= nv; j++)
                {
                    double u = du.ParameterAt((double)i / nu), v = dv.ParameterAt((double)j / nv);
                    double d = Geo.Dist2(PointAt(u, v), p);
                    if (d < best) { best = d; bu = u; bv = v; }
                }
            return new Point3d(bu, bv, 0);
        }

        /// <summary>Inside the outer loop and outside the holes, in parameter space.</summary>
        public PointFaceRelation IsPointOnFace(double u, double v)
        {
            var du = Domain(0); var dv = Domain(1);
            if (u < du.Min - 1e-9 || u > du.Max + 1e-9 || v < dv.Min - 1e-9 || v > dv.Max + 1e-9) return PointFaceRelation.Exterior;
            if (!(Surface is PlaneSurface) && !_trimmed) return PointFaceRelation.Interior;
            for (int i = 0; i < _loops.Count; i++)
            {
                var poly = Loop2d(_loops[i]).PolygonPoints();
                double tol = Math.Max(du.Length, dv.Length) * 1e-9;
                if (Polygon2.OnBoundary(poly, u, v, tol)) return PointFaceRelation.Boundary;
                bool inside = Polygon2.Inside(poly, u, v);
                if (i == 0 && !inside) return PointFaceRelation.Exterior;
                if (i > 0 && inside) return PointFaceRelation.Exterior;
            }
            return PointFaceRelation.Interior;
        }

        /// <summary>The brep with this face cut by closed curves lying inside it: each such curve
        /// gives an inner piece bounded by the curve and leaves a hole in the rest. Curves that
        /// cross the face's edges need a CAD kernel and are not used, so such a split returns the
        /// brep uncut (no extra faces).</summary>
        public Brep Split(IEnumerable<Curve> curves, double tolerance)
        {
            var pieces = new List<BrepFace> { CopyTo(null) };
            foreach (var c in curves ?? Enumerable.Empty<Curve>())
            {
                if (c == null || !c.IsClosed) continue;
                var pts = c.PolygonPoints();
                if (pts.Count < 3) continue;
                for (int k = 0; k < pieces.Count; k++)
                {
                    var cut = pieces[k].CutInside(pts);
                    if (cut == null) continue;
                    pieces[k] = cut.Value.outside;
                    pieces.Add(cut.Value.inside);
                    break;
                }
            }
            var b = new Brep();
            foreach (var f in _brep._faces)
            {
                if (!ReferenceEquals(f, this)) { b._faces.Add(f.CopyTo(b)); continue; }
                foreach (var piece in pieces) b._faces.Add(piece.CopyTo(b));
            }
            return b;
        }

        /// <summary>Splits this face by a closed loop lying inside it (in parameter space):
        /// the inside piece and the rest with a new hole; null when the loop is not inside.</summary>
        (BrepFace inside, BrepFace outside)? CutInside(List<Point3d> loop3d)
        {
            var uv = loop3d.Select(p => UVOf(p)).ToList();
            var polys = _loops.Select(l => Loop2d(l).PolygonPoints()).ToList();
            foreach (var q in uv)
            {
                if (!Polygon2.Inside(polys[0], q.X, q.Y)) return null;
                for (int h = 1; h < polys.Count; h++) if (Polygon2.Inside(polys[h], q.X, q.Y)) return null;
            }
            // Holes inside the loop go with the inner piece; a hole crossing it stops the cut.
            var innerHoles = new List<List<Point3d>>();
            var outerLoops = new List<List<Point3d>> { _loops[0] };
            for (int h = 1; h < polys.Count; h++)
            {
                int inside = polys[h].Count(p => Polygon2.Inside(uv, p.X, p.Y));
                if (inside == polys[h].Count) innerHoles.Add(_loops[h]);
                else if (inside == 0) outerLoops.Add(_loops[h]);
                else return null;
            }
            // The loop's points are put on the surface.
            var onSurface = uv.Select(q => PointAt(q.X, q.Y)).ToList();
            var closedLoop = Brep.CloseLoop(onSurface);
            var insideLoops = new List<List<Point3d>> { closedLoop };
            insideLoops.AddRange(innerHoles);
            outerLoops.Add(new List<Point3d>(closedLoop));
            var a = new BrepFace(null, (Surface)Surface.Duplicate(), insideLoops) { _flipped = _flipped, _gridU = _gridU, _gridV = _gridV, _trimmed = true };
            var b = new BrepFace(null, (Surface)Surface.Duplicate(), outerLoops) { _flipped = _flipped, _gridU = _gridU, _gridV = _gridV, _trimmed = true };
            return (a, b);
        }

        /// <summary>Face parameters of a point (exact for planes and plan grids).</summary>
        internal Point3d UVOf(Point3d p)
        {
            if (Surface is PlaneSurface ps)
            {
                var q = Geo.ToPlane(ps.Plane, p);
                ps.FromPlaneXY(q.X, q.Y, out double u, out double v);
                return new Point3d(u, v, 0);
            }
            return ClosestUV(p);
        }

        /// <summary>Grid faces whose centre lies inside the loops (a trimmed face's mesh follows its
        /// trims to within one grid cell).</summary>
        Mesh KeepInside(Mesh grid)
        {
            var polys = _loops.Select(l => Loop2d(l).PolygonPoints()).ToList();
            var outside = new List<int>();
            for (int fi = 0; fi < grid.F.Count; fi++)
            {
                var c = Mesh.Corners(grid.F[fi]);
                double u = 0, v = 0;
                foreach (var i in c) { var uv = grid.TC[i]; u += uv[0]; v += uv[1]; }
                u /= c.Length; v /= c.Length;
                double pu = Domain(0).ParameterAt(u), pv = Domain(1).ParameterAt(v);
                bool inside = Polygon2.Inside(polys[0], pu, pv);
                for (int h = 1; h < polys.Count && inside; h++)
                    if (Polygon2.Inside(polys[h], pu, pv)) inside = false;
                if (!inside) outside.Add(fi);
            }
            grid.Faces.DeleteFaces(outside);
            return grid.F.Count > 0 ? grid : null;
        }

        /// <summary>The face's mesh: ear clipping for planar faces, a grid for others.</summary>
        internal Mesh ToMesh(MeshingParameters mp)
        {
            Mesh m;
            if (Surface is PlaneSurface)
                m = Mesh.FromPlanarLoops(_loops[0], _loops.Skip(1).ToList());
            else
            {
                // A trimmed face is meshed on a finer grid, so its cut edge follows the trims closely.
                m = GridMesh(mp, _trimmed ? 4 : 1);
                if (_trimmed && m != null) m = KeepInside(m);
            }
            if (m == null) return null;
            // Keep the face's orientation: a planar face's loop decides, a flipped face turns over.
            if (Surface is PlaneSurface)
            {
                var n = Geo.Newell(_loops[0]);
                if (m.F.Count > 0 && Geo.Dot(m.FaceNormal(m.F[0]), n) < 0) m.Flip(true, true, true);
            }
            else if (_flipped) m.Flip(true, true, true);
            return m;
        }
    }

    public class BrepEdge : LineCurve
    {
        internal int _faces;

        internal BrepEdge(Point3d from, Point3d to) : base(from, to)
        {
            From = from;
            To = to;
        }

        internal Point3d From { get; }
        internal Point3d To { get; }

        public EdgeAdjacency Valence =>
            _faces <= 1 ? EdgeAdjacency.Naked : (_faces == 2 ? EdgeAdjacency.Interior : EdgeAdjacency.NonManifold);
    }

    public class BrepLoop
    {
        readonly BrepFace _face;
        readonly int _index;

        internal BrepLoop(BrepFace face, int index)
        {
            _face = face;
            _index = index;
        }

        public int LoopIndex => _index;

        public BrepLoopType LoopType => _index == 0 ? BrepLoopType.Outer : BrepLoopType.Inner;

        public Curve To3dCurve() => new PolylineCurve(_face._loops[_index]);

        public Curve To2dCurve() => _face.Loop2d(_face._loops[_index]);
    }

    /// <summary>Kind of a face's loop.</summary>
    public enum BrepLoopType
    {
        Unknown = 0,
        Outer = 1,
        Inner = 2,
        Slit = 3,
        CurveOnSurface = 4,
        PointOnSurface = 5
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        readonly Brep _brep;

        internal BrepFaceList(Brep brep)
        {
            _brep = brep;
        }

        public int Count => _brep._faces.Count;

        public BrepFace this[int index] => _brep._faces[index];

        public IEnumerator<BrepFace> GetEnumerator() => _brep._faces.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        readonly List<BrepEdge> _edges;

        internal BrepEdgeList(List<BrepEdge> edges)
        {
            _edges = edges;
        }

        public int Count => _edges.Count;

        public IEnumerator<BrepEdge> GetEnumerator() => _edges.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepLoopList : IEnumerable<BrepLoop>
    {
        readonly List<BrepLoop> _loops;

        internal BrepLoopList(List<BrepLoop> loops)
        {
            _loops = loops;
        }

        public IEnumerator<BrepLoop> GetEnumerator() => _loops.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepVertexList : IEnumerable<BrepVertex>
    {
        readonly List<Point3d> _points;

        internal BrepVertexList(List<Point3d> points)
        {
            _points = points;
        }

        public int Count => _points.Count;

        public IEnumerator<BrepVertex> GetEnumerator()
        {
            foreach (var p in _points)
                yield return new BrepVertex(p);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepVertex
    {
        internal BrepVertex(Point3d location)
        {
            Location = location;
        }

        public Point3d Location { get; }
    }

    public class BrepCurveList : IEnumerable<Curve>
    {
        readonly List<Curve> _curves;

        internal BrepCurveList(List<Curve> curves)
        {
            _curves = curves;
        }

        public int Count => _curves.Count;

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
