// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.Mesh, written from the plug-in's calls.
// Vertex, face, normal, colour and texture lists; normals, welding, naked edges, topology,
// triangulation of planar outlines and volume are computed. Mesh booleans, patches and quad
// remeshing are approximated (see each member).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public class Mesh : GeometryBase
    {
        internal List<Point3d> V = new List<Point3d>();
        internal List<int[]> F = new List<int[]>();
        internal List<Vector3f> N = new List<Vector3f>();
        internal List<Vector3f> FN = new List<Vector3f>();
        internal List<Color> VC = new List<Color>();
        internal List<float[]> TC = new List<float[]>();
        internal bool DoublePrecision;

        // Bumped by every change; the topology is rebuilt when it is stale.
        internal int Version;
        Topology _topology;

        public Mesh()
        {
        }

        internal void Touch()
        {
            Version++;
            _topology = null;
        }

        public MeshVertexList Vertices => new MeshVertexList(this);
        public MeshFaceList Faces => new MeshFaceList(this);
        public MeshVertexNormalList Normals => new MeshVertexNormalList(this);
        public MeshFaceNormalList FaceNormals => new MeshFaceNormalList(this);
        public MeshVertexColorList VertexColors => new MeshVertexColorList(this);
        public MeshTextureCoordinateList TextureCoordinates => new MeshTextureCoordinateList(this);
        public MeshTopologyVertexList TopologyVertices => new MeshTopologyVertexList(this);
        public MeshTopologyEdgeList TopologyEdges => new MeshTopologyEdgeList(this);

        public override bool IsValid
        {
            get
            {
                if (!base.IsValid || V.Count == 0 || F.Count == 0) return false;
                foreach (var f in F)
                    foreach (var i in f)
                        if (i < 0 || i >= V.Count) return false;
                return V.All(p => p.IsValid);
            }
        }

        public override GeometryBase Duplicate() => DuplicateMesh();

        public Mesh DuplicateMesh()
        {
            var m = new Mesh();
            m.CopyFrom(this);
            return m;
        }

        public void CopyFrom(Mesh other)
        {
            if (other == null || ReferenceEquals(other, this)) return;
            V = new List<Point3d>(other.V);
            F = other.F.Select(f => (int[])f.Clone()).ToList();
            N = new List<Vector3f>(other.N);
            FN = new List<Vector3f>(other.FN);
            VC = new List<Color>(other.VC);
            TC = other.TC.Select(t => (float[])t.Clone()).ToList();
            DoublePrecision = other.DoublePrecision;
            Touch();
        }

        internal override IEnumerable<Point3d> BoxPoints() => V;

        internal override void ApplyTransform(Transform xform)
        {
            for (int i = 0; i < V.Count; i++) V[i] = Geo.Xform(xform, V[i]);
            for (int i = 0; i < N.Count; i++) N[i] = ToF(Geo.Unit(Geo.XformVec(xform, ToD(N[i]))));
            if (FN.Count > 0) ComputeFaceNormals();
            Touch();
        }

        internal static Vector3f ToF(Vector3d v) => new Vector3f((float)v.X, (float)v.Y, (float)v.Z);
        internal static Vector3d ToD(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);
        internal static Point3f ToF(Point3d p) => new Point3f((float)p.X, (float)p.Y, (float)p.Z);

        internal static bool IsQuad(int[] f) => f[2] != f[3];

        /// <summary>All corners index existing vertices.</summary>
        internal bool Valid(int[] f) => f[0] >= 0 && f[1] >= 0 && f[2] >= 0 && f[3] >= 0
            && f[0] < V.Count && f[1] < V.Count && f[2] < V.Count && f[3] < V.Count;

        /// <summary>The face's corners as 3 or 4 vertex indices.</summary>
        internal static int[] Corners(int[] f) => IsQuad(f) ? f : new[] { f[0], f[1], f[2] };

        // ---- normals ----

        internal Vector3d FaceNormal(int[] f)
        {
            var a = V[f[0]]; var b = V[f[1]]; var c = V[f[2]]; var d = V[f[3]];
            // Cross of the diagonals covers triangles (c == d) and quads.
            return Geo.Cross(Geo.Sub(c, a), Geo.Sub(d, b)) is var n && Geo.Len(n) > 0 ? n : Geo.Cross(Geo.Sub(b, a), Geo.Sub(c, a));
        }

        internal bool ComputeFaceNormals()
        {
            FN = F.Select(f => Valid(f) ? ToF(Geo.Unit(FaceNormal(f))) : new Vector3f(0, 0, 0)).ToList();
            return true;
        }

        internal bool ComputeVertexNormals()
        {
            var acc = new Vector3d[V.Count];
            for (int i = 0; i < acc.Length; i++) acc[i] = new Vector3d(0, 0, 0);
            // Vertices at the same place share their normal, as welded vertices would: each sums
            // into the first vertex at its place (the places alone, not the whole topology).
            var first = new int[V.Count];
            var places = new Dictionary<PointKey, int>();
            for (int i = 0; i < V.Count; i++)
                if (!places.TryGetValue(new PointKey(V[i]), out first[i])) places[new PointKey(V[i])] = first[i] = i;
            foreach (var f in F)
            {
                if (!Valid(f)) continue;
                var n = FaceNormal(f);
                foreach (var i in Corners(f))
                {
                    var a = acc[first[i]];
                    acc[first[i]] = new Vector3d(a.X + n.X, a.Y + n.Y, a.Z + n.Z);
                }
            }
            N = new List<Vector3f>(V.Count);
            for (int i = 0; i < V.Count; i++)
            {
                var n = Geo.Unit(acc[first[i]]);
                N.Add(ToF(Geo.Len(n) > 0 ? n : new Vector3d(0, 0, 1)));
            }
            return true;
        }

        public void RebuildNormals()
        {
            N.Clear();
            FN.Clear();
            ComputeFaceNormals();
            ComputeVertexNormals();
        }

        public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
        {
            if (vertexNormals) N = N.Select(n => new Vector3f(-n.X, -n.Y, -n.Z)).ToList();
            if (faceNormals) FN = FN.Select(n => new Vector3f(-n.X, -n.Y, -n.Z)).ToList();
            if (faceOrientation)
            {
                foreach (var f in F)
                {
                    if (!Valid(f)) continue;
                    if (IsQuad(f)) { var t = f[1]; f[1] = f[3]; f[3] = t; }
                    else { var t = f[1]; f[1] = f[2]; f[2] = t; f[3] = f[2]; }
                }
                Touch();
            }
        }

        /// <summary>Turns faces to agree with their neighbours across shared edges; returns how many turned.</summary>
        public int UnifyNormals()
        {
            var topo = GetTopology();
            var done = new bool[F.Count];
            int flipped = 0;
            for (int seed = 0; seed < F.Count; seed++)
            {
                if (done[seed]) continue;
                done[seed] = true;
                var queue = new Queue<int>();
                queue.Enqueue(seed);
                while (queue.Count > 0)
                {
                    int fi = queue.Dequeue();
                    foreach (var (a, b) in TopoEdgesOf(fi, topo))
                    {
                        int e = topo.EdgeIndex[Key(a, b)];
                        foreach (var fj in topo.EdgeFaces[e])
                        {
                            if (done[fj]) continue;
                            done[fj] = true;
                            // Neighbours that agree run the shared edge the other way.
                            if (TopoEdgesOf(fj, topo).Any(x => x.Item1 == a && x.Item2 == b))
                            {
                                var f = F[fj];
                                if (IsQuad(f)) { var t = f[1]; f[1] = f[3]; f[3] = t; }
                                else { var t = f[1]; f[1] = f[2]; f[2] = t; f[3] = f[2]; }
                                flipped++;
                            }
                            queue.Enqueue(fj);
                        }
                    }
                }
            }
            if (flipped > 0)
            {
                Touch();
                if (FN.Count > 0) ComputeFaceNormals();
                if (N.Count > 0) ComputeVertexNormals();
            }
            return flipped;
        }

        IEnumerable<(int, int)> TopoEdgesOf(int fi, Topology topo)
        {
            if (!Valid(F[fi])) yield break;
            var c = Corners(F[fi]);
            for (int k = 0; k < c.Length; k++)
            {
                int a = topo.VertexToTopo[c[k]], b = topo.VertexToTopo[c[(k + 1) % c.Length]];
                if (a != b) yield return (a, b);
            }
        }

        // ---- topology ----

        internal static long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        internal sealed class Topology
        {
            public int[] VertexToTopo;
            public List<int[]> TopoVertices = new List<int[]>();
            public List<IndexPair> Edges = new List<IndexPair>();
            public List<List<int>> EdgeFaces = new List<List<int>>();
            public Dictionary<long, int> EdgeIndex = new Dictionary<long, int>(PairKeyComparer.Instance);
            public List<HashSet<int>> Neighbours = new List<HashSet<int>>();
        }

        internal Topology GetTopology()
        {
            if (_topology != null) return _topology;
            var t = new Topology { VertexToTopo = new int[V.Count] };
            var groups = new Dictionary<PointKey, int>();
            var members = new List<List<int>>();
            for (int i = 0; i < V.Count; i++)
            {
                var p = V[i];
                var k = new PointKey(p);
                if (!groups.TryGetValue(k, out int g))
                {
                    g = members.Count;
                    groups[k] = g;
                    members.Add(new List<int>());
                    t.Neighbours.Add(new HashSet<int>());
                }
                members[g].Add(i);
                t.VertexToTopo[i] = g;
            }
            t.TopoVertices = members.Select(m => m.ToArray()).ToList();
            for (int fi = 0; fi < F.Count; fi++)
            {
                var c = Corners(F[fi]);
                for (int k = 0; k < c.Length; k++)
                {
                    if (c[k] < 0 || c[k] >= V.Count || c[(k + 1) % c.Length] < 0 || c[(k + 1) % c.Length] >= V.Count) continue;
                    int a = t.VertexToTopo[c[k]], b = t.VertexToTopo[c[(k + 1) % c.Length]];
                    if (a == b) continue;
                    long key = Key(a, b);
                    if (!t.EdgeIndex.TryGetValue(key, out int e))
                    {
                        e = t.Edges.Count;
                        t.EdgeIndex[key] = e;
                        t.Edges.Add(new IndexPair(Math.Min(a, b), Math.Max(a, b)));
                        t.EdgeFaces.Add(new List<int>());
                        t.Neighbours[a].Add(b);
                        t.Neighbours[b].Add(a);
                    }
                    if (!t.EdgeFaces[e].Contains(fi)) t.EdgeFaces[e].Add(fi);
                }
            }
            _topology = t;
            return t;
        }

        public bool IsClosed
        {
            get
            {
                if (F.Count == 0) return false;
                return GetTopology().EdgeFaces.All(f => f.Count >= 2);
            }
        }

        /// <summary>Loops of edges used by one face only, each closed (last point = first).</summary>
        public Polyline[] GetNakedEdges()
        {
            var topo = GetTopology();
            // Directed naked edges in face order, so loops run consistently.
            var next = new Dictionary<int, List<int>>();
            int count = 0;
            for (int fi = 0; fi < F.Count; fi++)
                foreach (var (a, b) in TopoEdgesOf(fi, topo))
                {
                    if (topo.EdgeFaces[topo.EdgeIndex[Key(a, b)]].Count != 1) continue;
                    if (!next.TryGetValue(a, out var l)) next[a] = l = new List<int>();
                    l.Add(b);
                    count++;
                }
            var result = new List<Polyline>();
            while (count > 0)
            {
                int start = next.First(kv => kv.Value.Count > 0).Key;
                var loop = new List<int> { start };
                int cur = start;
                while (next.TryGetValue(cur, out var l) && l.Count > 0)
                {
                    int n = l[l.Count - 1];
                    l.RemoveAt(l.Count - 1);
                    count--;
                    loop.Add(n);
                    cur = n;
                    if (n == start) break;
                }
                result.Add(new Polyline(loop.Select(i => V[topo.TopoVertices[i][0]])));
            }
            return result.ToArray();
        }

        public int DisjointMeshCount
        {
            get
            {
                var topo = GetTopology();
                var parent = Enumerable.Range(0, topo.TopoVertices.Count).ToArray();
                int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
                foreach (var e in topo.Edges) parent[Find(e.I)] = Find(e.J);
                var roots = new HashSet<int>();
                foreach (var f in F)
                    if (f[0] >= 0 && f[0] < V.Count) roots.Add(Find(topo.VertexToTopo[f[0]]));
                return roots.Count;
            }
        }

        // ---- editing ----

        public void Append(Mesh other)
        {
            if (other == null) return;
            int off = V.Count;
            bool normals = N.Count == V.Count && other.N.Count == other.V.Count;
            bool colours = VC.Count == V.Count && other.VC.Count == other.V.Count && (V.Count > 0 || other.VC.Count > 0);
            bool tex = TC.Count == V.Count && other.TC.Count == other.V.Count;
            bool fnormals = FN.Count == F.Count && other.FN.Count == other.F.Count;
            V.AddRange(other.V);
            foreach (var f in other.F) F.Add(new[] { f[0] + off, f[1] + off, f[2] + off, f[3] + off });
            if (normals) N.AddRange(other.N); else N.Clear();
            if (colours) VC.AddRange(other.VC); else VC.Clear();
            if (tex) TC.AddRange(other.TC.Select(t => (float[])t.Clone())); else TC.Clear();
            if (fnormals) FN.AddRange(other.FN); else FN.Clear();
            Touch();
        }

        /// <summary>Drops faces with bad indices and vertices no face uses.</summary>
        public bool Compact()
        {
            F.RemoveAll(f => f.Any(i => i < 0 || i >= V.Count));
            if (FN.Count != F.Count) FN.Clear();
            CullUnused();
            return true;
        }

        internal int CullUnused()
        {
            var used = new bool[V.Count];
            foreach (var f in F) foreach (var i in f) if (i >= 0 && i < V.Count) used[i] = true;
            int removed = used.Count(u => !u);
            if (removed == 0) return 0;
            var map = new int[V.Count];
            int n = 0;
            for (int i = 0; i < V.Count; i++) map[i] = used[i] ? n++ : -1;
            V = Keep(V, used);
            if (N.Count == used.Length) N = Keep(N, used); else N.Clear();
            if (VC.Count == used.Length) VC = Keep(VC, used); else VC.Clear();
            if (TC.Count == used.Length) TC = Keep(TC, used); else TC.Clear();
            foreach (var f in F) for (int k = 0; k < 4; k++) f[k] = f[k] >= 0 && f[k] < map.Length ? map[f[k]] : -1;
            Touch();
            return removed;
        }

        static List<T> Keep<T>(List<T> list, bool[] keep)
        {
            var r = new List<T>();
            for (int i = 0; i < list.Count; i++) if (keep[i]) r.Add(list[i]);
            return r;
        }

        /// <summary>Merges vertices at the same place (and, when asked, the same normal).</summary>
        internal bool CombineIdentical(bool ignoreNormals)
        {
            var first = new Dictionary<(PointKey, PointKey), int>();
            var map = new int[V.Count];
            var keep = new bool[V.Count];
            bool normals = !ignoreNormals && N.Count == V.Count;
            for (int i = 0; i < V.Count; i++)
            {
                var p = V[i];
                var n = normals ? N[i] : default(Vector3f);
                var k = (new PointKey(p), normals ? new PointKey(new Point3d(n.X, n.Y, n.Z)) : default(PointKey));
                if (first.TryGetValue(k, out int j)) map[i] = j;
                else { first[k] = i; map[i] = i; keep[i] = true; }
            }
            if (keep.All(x => x)) return false;
            foreach (var f in F) for (int k = 0; k < 4; k++) f[k] = f[k] >= 0 && f[k] < map.Length ? map[f[k]] : -1;
            Touch();
            CullUnused();
            return true;
        }

        /// <summary>Merges coincident vertices, then parts them again where faces meet at more
        /// than the angle; normals are recomputed.</summary>
        public void Weld(double angleToleranceRadians)
        {
            CombineIdentical(true);
            if (angleToleranceRadians < Math.PI) Unweld(angleToleranceRadians, false);
            // Normals here pool by place, so vertices that Unweld has just parted still get one
            // averaged normal in this stub; in Rhino each parted vertex keeps the normal of its
            // own faces, so creases beyond the angle shade sharp there but smooth here.
            ComputeVertexNormals();
        }

        /// <summary>Gives faces meeting at more than the angle their own copies of shared vertices.</summary>
        public void Unweld(double angleToleranceRadians, bool modifyNormals)
        {
            var fn = F.Select(f => Valid(f) ? Geo.Unit(FaceNormal(f)) : new Vector3d(0, 0, 0)).ToList();
            double cosTol = Math.Cos(angleToleranceRadians);
            var byVertex = new Dictionary<int, List<int>>();
            for (int fi = 0; fi < F.Count; fi++)
                foreach (var v in Corners(F[fi]).Distinct())
                {
                    if (!byVertex.TryGetValue(v, out var l)) byVertex[v] = l = new List<int>();
                    l.Add(fi);
                }
            bool hasN = N.Count == V.Count, hasC = VC.Count == V.Count, hasT = TC.Count == V.Count;
            foreach (var kv in byVertex)
            {
                var clusters = new List<(Vector3d n, List<int> faces)>();
                foreach (var fi in kv.Value)
                {
                    var c = clusters.FirstOrDefault(x => Geo.Dot(x.n, fn[fi]) >= cosTol && angleToleranceRadians > 0);
                    if (c.faces == null) clusters.Add((fn[fi], new List<int> { fi }));
                    else c.faces.Add(fi);
                }
                for (int ci = 1; ci < clusters.Count; ci++)
                {
                    int nv = V.Count;
                    V.Add(V[kv.Key]);
                    if (hasN) N.Add(N[kv.Key]);
                    if (hasC) VC.Add(VC[kv.Key]);
                    if (hasT) TC.Add((float[])TC[kv.Key].Clone());
                    foreach (var fi in clusters[ci].faces)
                        for (int k = 0; k < 4; k++) if (F[fi][k] == kv.Key) F[fi][k] = nv;
                }
            }
            Touch();
            if (modifyNormals) ComputeVertexNormals();
        }

        /// <summary>Each triangle becomes four (quads are split into triangles first).</summary>
        public bool Subdivide()
        {
            ConvertQuadsToTriangles();
            var mid = new Dictionary<long, int>(PairKeyComparer.Instance);
            int Mid(int a, int b)
            {
                long k = Key(a, b);
                if (mid.TryGetValue(k, out int m)) return m;
                m = V.Count;
                V.Add(Geo.Lerp(V[a], V[b], 0.5));
                mid[k] = m;
                return m;
            }
            var faces = new List<int[]>();
            foreach (var f in F)
            {
                if (!Valid(f)) continue;
                int a = f[0], b = f[1], c = f[2];
                int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                faces.Add(new[] { a, ab, ca, ca });
                faces.Add(new[] { ab, b, bc, bc });
                faces.Add(new[] { ca, bc, c, c });
                faces.Add(new[] { ab, bc, ca, ca });
            }
            F = faces;
            N.Clear(); FN.Clear(); VC.Clear(); TC.Clear();
            Touch();
            return true;
        }

        internal bool ConvertQuadsToTriangles()
        {
            var faces = new List<int[]>();
            bool any = false;
            foreach (var f in F)
            {
                if (!Valid(f)) continue;
                if (!IsQuad(f)) { faces.Add(f); continue; }
                any = true;
                // Split along the shorter diagonal.
                if (Geo.Dist2(V[f[0]], V[f[2]]) <= Geo.Dist2(V[f[1]], V[f[3]]))
                {
                    faces.Add(new[] { f[0], f[1], f[2], f[2] });
                    faces.Add(new[] { f[0], f[2], f[3], f[3] });
                }
                else
                {
                    faces.Add(new[] { f[0], f[1], f[3], f[3] });
                    faces.Add(new[] { f[1], f[2], f[3], f[3] });
                }
            }
            if (any) { F = faces; FN.Clear(); Touch(); }
            return true;
        }

        /// <summary>Closes each hole with triangles clipped in its best-fit plane. A hole is a naked
        /// loop inside another loop of the mesh (seen from above); the outer border of an open
        /// mesh stays open (a terrain keeps its border through the plug-in's mesh clean-up).</summary>
        public bool FillHoles()
        {
            var loops = GetNakedEdges();
            if (loops.Length == 0) return true;
            foreach (var loop in loops)
            {
                var box = loop.BoundingBox;
                if (!loops.Any(other => !ReferenceEquals(other, loop) && Encloses(other.BoundingBox, box))) continue;
                var patch = CreateFromClosedPolyline(loop);
                if (patch == null) continue;
                // The hole's edges run the other way round from the patch's.
                patch.Flip(true, true, true);
                Append(patch);
            }
            CombineIdentical(true);
            return true;
        }

        static bool Encloses(BoundingBox outer, BoundingBox inner)
        {
            return outer.Min.X <= inner.Min.X && outer.Min.Y <= inner.Min.Y && outer.Max.X >= inner.Max.X && outer.Max.Y >= inner.Max.Y
                && (outer.Max.X - outer.Min.X) * (outer.Max.Y - outer.Min.Y) > (inner.Max.X - inner.Min.X) * (inner.Max.Y - inner.Min.Y);
        }

        /// <summary>Enclosed volume (divergence theorem); meaningful for closed meshes.</summary>
        public double Volume()
        {
            double v = 0;
            foreach (var f in F)
            {
                if (!Valid(f)) continue;
                var c = Corners(f);
                for (int k = 1; k + 1 < c.Length; k++)
                {
                    var a = V[c[0]]; var b = V[c[k]]; var d = V[c[k + 1]];
                    v += a.X * (b.Y * d.Z - b.Z * d.Y) - a.Y * (b.X * d.Z - b.Z * d.X) + a.Z * (b.X * d.Y - b.Y * d.X);
                }
            }
            return Math.Abs(v / 6.0);
        }

        public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance)
        {
            double best = double.MaxValue;
            int bestFace = -1;
            Point3d bestPoint = Point3d.Unset;
            for (int fi = 0; fi < F.Count; fi++)
            {
                if (!Valid(F[fi])) continue;
                var c = Corners(F[fi]);
                for (int k = 1; k + 1 < c.Length; k++)
                {
                    var q = ClosestOnTriangle(testPoint, V[c[0]], V[c[k]], V[c[k + 1]]);
                    double d = Geo.Dist2(q, testPoint);
                    if (d < best) { best = d; bestFace = fi; bestPoint = q; }
                }
            }
            if (bestFace < 0) return null;
            if (maximumDistance > 0 && Math.Sqrt(best) > maximumDistance) return null;
            return new MeshPoint(this, bestFace, bestPoint);
        }

        internal static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            var ab = Geo.Sub(b, a); var ac = Geo.Sub(c, a); var ap = Geo.Sub(p, a);
            double d1 = Geo.Dot(ab, ap), d2 = Geo.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            var bp = Geo.Sub(p, b);
            double d3 = Geo.Dot(ab, bp), d4 = Geo.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return Geo.Add(a, ab, d1 / (d1 - d3));
            var cp = Geo.Sub(p, c);
            double d5 = Geo.Dot(ab, cp), d6 = Geo.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return Geo.Add(a, ac, d2 / (d2 - d6));
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
                return Geo.Add(b, Geo.Sub(c, b), (d4 - d3) / ((d4 - d3) + (d5 - d6)));
            double denom = 1.0 / (va + vb + vc);
            double v = vb * denom, w = vc * denom;
            return new Point3d(a.X + ab.X * v + ac.X * w, a.Y + ab.Y * v + ac.Y * w, a.Z + ab.Z * v + ac.Z * w);
        }

        /// <summary>Approximation: returns a copy of the mesh (no quad remeshing here).</summary>
        public Mesh QuadRemesh(QuadRemeshParameters parameters)
        {
            return DuplicateMesh();
        }

        // ---- creation ----

        /// <summary>Triangles of a planar polygon (with holes) in its own plane.</summary>
        internal static Mesh FromPlanarLoops(List<Point3d> outer, List<List<Point3d>> holes)
        {
            if (outer == null || outer.Count < 3) return null;
            var normal = Geo.Newell(outer);
            if (Geo.Len(normal) < 1e-20) return null;
            var plane = Geo.PlaneFrom(outer[0], normal);
            // Each local point remembers its own 3d point, so the mesh's vertices are the input's
            // exactly (and weld with neighbouring faces).
            var back = new Dictionary<PointKey, Point3d>();
            Point3d Local(Point3d p)
            {
                var q = Geo.ToPlane(plane, p);
                back[new PointKey(q)] = p;
                return q;
            }
            var o2 = outer.Select(Local).ToList();
            var h2 = holes?.Select(h => h.Select(Local).ToList()).ToList();
            var tris = Polygon2.Triangulate(o2, h2, out var pts);
            if (tris.Count == 0) return null;
            var m = new Mesh();
            foreach (var p in pts) m.V.Add(back.TryGetValue(new PointKey(p), out var orig) ? orig : Geo.FromPlane(plane, p.X, p.Y, p.Z));
            foreach (var t in tris) m.F.Add(new[] { t[0], t[1], t[2], t[2] });
            m.CombineIdentical(true);
            m.ComputeFaceNormals();
            m.ComputeVertexNormals();
            return m;
        }

        public static Mesh CreateFromClosedPolyline(Polyline polyline)
        {
            if (polyline == null || polyline.Count < 4 || !polyline.IsClosed) return null;
            return FromPlanarLoops(polyline.ToList(), null);
        }

        public static Mesh CreateFromPlanarBoundary(Curve boundary, MeshingParameters parameters, double tolerance)
        {
            if (boundary == null || !boundary.IsClosed) return null;
            // The meshing parameters and tolerance are ignored in this stub, and the mesh gets
            // only the triangles of the boundary's points; RhinoCommon uses both to set how finely
            // the boundary and its interior are meshed.
            return FromPlanarLoops(boundary.PolygonPoints(), null);
        }

        /// <summary>One mesh per face: planar faces are triangulated, others sampled on a grid.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            if (brep == null) return null;
            var result = new List<Mesh>();
            foreach (var face in brep._faces)
            {
                var m = face.ToMesh(meshingParameters);
                if (m != null) result.Add(m);
            }
            return result.ToArray();
        }

        public static Mesh CreateFromSurface(Surface surface, MeshingParameters meshingParameters)
        {
            return surface?.GridMesh(meshingParameters);
        }

        /// <summary>Approximation of a patch: the outer polyline is triangulated in its best-fit
        /// plane and its points keep their heights; the surface, curves and points that would
        /// shape a real patch are not used.</summary>
        public static Mesh CreatePatch(Polyline outerBoundary, double angleToleranceRadians, Surface pullbackSurface,
            IEnumerable<Curve> innerBoundaryCurves, IEnumerable<Curve> innerBothSideCurves, IEnumerable<Point3d> innerPoints,
            bool trimback, int divisions)
        {
            if (outerBoundary == null || outerBoundary.Count < 3) return null;
            var holes = innerBoundaryCurves?.Where(c => c != null && c.IsClosed).Select(c => c.PolygonPoints()).ToList();
            return FromPlanarLoops(outerBoundary.ToList(), holes);
        }

        /// <summary>Not done here (mesh booleans need a CAD kernel): null, as for a failed boolean.</summary>
        public static Mesh[] CreateBooleanDifference(IEnumerable<Mesh> firstSet, IEnumerable<Mesh> secondSet)
        {
            return null;
        }
    }

    /// <summary>A point on a mesh face.</summary>
    public class MeshPoint
    {
        internal MeshPoint(Mesh mesh, int faceIndex, Point3d point)
        {
            Mesh = mesh;
            FaceIndex = faceIndex;
            Point = point;
        }

        internal Mesh Mesh { get; }
        public int FaceIndex { get; }
        public Point3d Point { get; }
    }
}
