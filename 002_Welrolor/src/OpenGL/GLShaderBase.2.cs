using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace OpenGL
{
    public static partial class GLShaderBase
    {
        // ==================================================================
        // Sunlight on the CPU — used when no GL context is current
        // ==================================================================

        /// <summary>
        /// The CPU counterpart of ComputeSunlightAnalysis, with the same rules: per vertex and
        /// sun, a face turned away from the sun (N·L up to 0.01) gets nothing; otherwise a ray
        /// from the vertex toward the sun that hits the terrain, a context mesh or an additional
        /// mesh shadows it. A lit vertex adds 1 (direct) or N·L (radiation), and the sum is
        /// divided by the same total as on the GPU. The ratios are kept for the terrain's mesh and
        /// read back through ReadSunlightExposureRatios and GetAdditionalExposureRatios.
        /// </summary>
        private static void ComputeSunlightAnalysisOnCpu(Vector3d[] sunVectors, Welrolor.Terrain terrain)
        {
            var mesh = terrain.WorkingMesh;
            if (mesh == null) return;
            int sunMode = (int)terrain.SunlightMode;

            if (sunMode == 0)
            {
                _sunTotalVectors = sunVectors.Length;
            }
            else
            {
                float rad = 0f;
                foreach (var sv in sunVectors) { var sv2 = sv; sv2.Unitize(); rad += (float)Math.Max(sv2.Z, 0.0); }
                _sunTotalVectors = rad;
            }

            var occluders = new List<Mesh> { mesh };
            if (_contextMeshes != null)
                foreach (var ctxData in _contextMeshes)
                    if (ctxData.Mesh != null) occluders.Add(ctxData.Mesh);
            foreach (var addMesh in _additionalMeshes)
                if (addMesh != null) occluders.Add(addMesh);

            var targets = new List<Mesh> { mesh };
            targets.AddRange(_additionalMeshes);
            var sums = new List<float[]>();
            foreach (var target in targets)
            {
                if (target != null && target.Normals.Count != target.Vertices.Count)
                    target.Normals.ComputeNormals();
                sums.Add(new float[target?.Vertices.Count ?? 0]);
            }

            var triangles = SunShadowGrid.Triangles(occluders, out double epsilon);
            foreach (var sunInitVec in sunVectors)
            {
                var sunDir = sunInitVec;
                if (!sunDir.Unitize()) continue;
                var shadow = new SunShadowGrid(triangles, epsilon, sunDir);
                for (int mi = 0; mi < targets.Count; mi++)
                {
                    var target = targets[mi];
                    if (target == null) continue;
                    for (int vi = 0; vi < target.Vertices.Count; vi++)
                    {
                        var n = target.Normals[vi];
                        float nDotL = (float)(n.X * sunDir.X + n.Y * sunDir.Y + n.Z * sunDir.Z);
                        if (nDotL <= 0.01f) continue; // back-facing — no exposure
                        if (shadow.Blocked(target.Vertices.Point3dAt(vi))) continue;
                        sums[mi][vi] += sunMode == 0 ? 1f : nDotL;
                    }
                }
            }

            for (int mi = 0; mi < sums.Count; mi++)
                for (int vi = 0; vi < sums[mi].Length; vi++)
                    sums[mi][vi] = _sunTotalVectors > 0 ? Math.Max(0f, Math.Min(1f, sums[mi][vi] / _sunTotalVectors)) : 0f;

            _terrainExposureRatios = sums[0];
            _terrainExposureMesh = mesh;
            _additionalExposureRatios.Clear();
            for (int mi = 1; mi < sums.Count; mi++)
                _additionalExposureRatios.Add(sums[mi]);
            _sunlightComputed = true;
        }

        /// <summary>
        /// The triangles of the occluders seen from the sun: projected onto the plane across the
        /// sun direction and sorted into a square grid there, so a ray toward the sun only tests
        /// the triangles whose shadow covers its start.
        /// </summary>
        private sealed class SunShadowGrid
        {
            private readonly Vector3d _dir;
            private readonly Vector3d _right;
            private readonly Vector3d _up;
            private readonly List<Point3d[]> _triangles;
            private readonly List<int>[] _cells;
            private readonly int _size;
            private readonly double _u0, _w0, _cell;
            private readonly double _epsilon;

            /// <summary>
            /// The triangles of the meshes (quads split in two), and the distance under which a
            /// hit counts as the start point's own face.
            /// </summary>
            public static List<Point3d[]> Triangles(List<Mesh> meshes, out double epsilon)
            {
                var triangles = new List<Point3d[]>();
                BoundingBox bbox = BoundingBox.Empty;
                foreach (var m in meshes)
                {
                    bbox.Union(m.GetBoundingBox(false));
                    foreach (var f in m.Faces)
                    {
                        triangles.Add(new[] { m.Vertices.Point3dAt(f.A), m.Vertices.Point3dAt(f.B), m.Vertices.Point3dAt(f.C) });
                        if (f.IsQuad)
                            triangles.Add(new[] { m.Vertices.Point3dAt(f.C), m.Vertices.Point3dAt(f.D), m.Vertices.Point3dAt(f.A) });
                    }
                }
                epsilon = Math.Max(bbox.IsValid ? bbox.Diagonal.Length * 1e-6 : 0, 1e-9);
                return triangles;
            }

            public SunShadowGrid(List<Point3d[]> triangles, double epsilon, Vector3d sunDir)
            {
                _triangles = triangles;
                _epsilon = epsilon;
                _dir = sunDir;
                Vector3d up = Math.Abs(sunDir.Z) > 0.9 ? (Math.Abs(sunDir.X) > 0.9 ? Vector3d.YAxis : Vector3d.XAxis) : Vector3d.ZAxis;
                _right = Vector3d.CrossProduct(sunDir, up); _right.Unitize();
                _up = Vector3d.CrossProduct(_right, sunDir); _up.Unitize();

                double uMin = double.MaxValue, uMax = double.MinValue, wMin = double.MaxValue, wMax = double.MinValue;
                foreach (var t in _triangles)
                    foreach (var p in t)
                    {
                        double u = U(p), w = W(p);
                        uMin = Math.Min(uMin, u); uMax = Math.Max(uMax, u);
                        wMin = Math.Min(wMin, w); wMax = Math.Max(wMax, w);
                    }
                _size = Math.Max(1, Math.Min(512, (int)Math.Sqrt(_triangles.Count)));
                _u0 = uMin;
                _w0 = wMin;
                _cell = Math.Max(Math.Max(uMax - uMin, wMax - wMin) / _size, 1e-9);
                _cells = new List<int>[_size * _size];
                for (int i = 0; i < _triangles.Count; i++)
                {
                    var t = _triangles[i];
                    int c0 = CellOf(Math.Min(U(t[0]), Math.Min(U(t[1]), U(t[2]))) - _u0), c1 = CellOf(Math.Max(U(t[0]), Math.Max(U(t[1]), U(t[2]))) - _u0);
                    int r0 = CellOf(Math.Min(W(t[0]), Math.Min(W(t[1]), W(t[2]))) - _w0), r1 = CellOf(Math.Max(W(t[0]), Math.Max(W(t[1]), W(t[2]))) - _w0);
                    for (int r = r0; r <= r1; r++)
                        for (int c = c0; c <= c1; c++)
                            (_cells[r * _size + c] ??= new List<int>()).Add(i);
                }
            }

            private double U(Point3d p) => p.X * _right.X + p.Y * _right.Y + p.Z * _right.Z;
            private double W(Point3d p) => p.X * _up.X + p.Y * _up.Y + p.Z * _up.Z;

            /// <summary>
            /// True when a triangle lies between the point and the sun.
            /// </summary>
            public bool Blocked(Point3d p)
            {
                int c = CellOf(U(p) - _u0), r = CellOf(W(p) - _w0);
                var list = _cells[r * _size + c];
                if (list == null) return false;
                foreach (int i in list)
                    if (Hit(p, _triangles[i])) return true;
                return false;
            }

            private int CellOf(double offset) => Math.Max(0, Math.Min(_size - 1, (int)Math.Floor(offset / _cell)));

            // Möller–Trumbore ray/triangle test along the sun direction.
            private bool Hit(Point3d origin, Point3d[] t)
            {
                Vector3d e1 = t[1] - t[0], e2 = t[2] - t[0];
                Vector3d pv = Vector3d.CrossProduct(_dir, e2);
                double det = e1 * pv;
                if (Math.Abs(det) < 1e-15) return false;
                double inv = 1.0 / det;
                Vector3d tv = origin - t[0];
                double u = (tv * pv) * inv;
                if (u < 0 || u > 1) return false;
                Vector3d qv = Vector3d.CrossProduct(tv, e1);
                double v = (_dir * qv) * inv;
                if (v < 0 || u + v > 1) return false;
                return (e2 * qv) * inv > _epsilon;
            }
        }
    }
}
