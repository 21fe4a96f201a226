// Stand-in for Rhino's SDK (RhinoCommon): the lists of a mesh (Rhino.Geometry.Collections),
// written from the plug-in's calls. Each list is a view on the mesh's own storage.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList : IEnumerable<Point3f>
    {
        readonly Mesh _m;

        internal MeshVertexList(Mesh mesh)
        {
            _m = mesh;
        }

        public int Count => _m.V.Count;

        public bool UseDoublePrecisionVertices
        {
            get => _m.DoublePrecision;
            set => _m.DoublePrecision = value;
        }

        public Point3f this[int index]
        {
            get => Mesh.ToF(_m.V[index]);
            set { _m.V[index] = new Point3d(value.X, value.Y, value.Z); _m.Touch(); }
        }

        public int Add(Point3d vertex)
        {
            _m.V.Add(vertex);
            _m.Touch();
            return _m.V.Count - 1;
        }

        public int Add(double x, double y, double z) => Add(new Point3d(x, y, z));

        public int Add(float x, float y, float z) => Add(new Point3d(x, y, z));

        public void AddVertices(IEnumerable<Point3d> vertices)
        {
            if (vertices == null) return;
            _m.V.AddRange(vertices);
            _m.Touch();
        }

        /// <summary>
        /// ignoreAdditional is never passed on, so it has no effect in this stub; in RhinoCommon it
        /// decides whether vertices that differ only in their other per-vertex data, such as
        /// texture coordinates or colours, may still be combined.
        /// </summary>
        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
        {
            return _m.CombineIdentical(ignoreNormals);
        }

        public int CullUnused() => _m.CullUnused();

        public Point3d Point3dAt(int index) => _m.V[index];

        public bool SetVertex(int index, Point3d vertex)
        {
            if (index < 0 || index >= _m.V.Count) return false;
            _m.V[index] = vertex;
            _m.Touch();
            return true;
        }

        public bool SetVertex(int index, double x, double y, double z) => SetVertex(index, new Point3d(x, y, z));

        public float[] ToFloatArray()
        {
            var a = new float[_m.V.Count * 3];
            for (int i = 0; i < _m.V.Count; i++)
            {
                a[3 * i] = (float)_m.V[i].X;
                a[3 * i + 1] = (float)_m.V[i].Y;
                a[3 * i + 2] = (float)_m.V[i].Z;
            }
            return a;
        }

        public Point3d[] ToPoint3dArray() => _m.V.ToArray();

        public IEnumerator<Point3f> GetEnumerator()
        {
            for (int i = 0; i < _m.V.Count; i++) yield return Mesh.ToF(_m.V[i]);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        readonly Mesh _m;

        internal MeshFaceList(Mesh mesh)
        {
            _m = mesh;
        }

        public int Count => _m.F.Count;

        public int QuadCount => _m.F.Count(Mesh.IsQuad);

        public int TriangleCount => _m.F.Count(f => !Mesh.IsQuad(f));

        static MeshFace ToFace(int[] f) => Mesh.IsQuad(f) ? new MeshFace(f[0], f[1], f[2], f[3]) : new MeshFace(f[0], f[1], f[2]);

        static int[] FromFace(MeshFace f) => new[] { f.A, f.B, f.C, f.D };

        public MeshFace this[int index]
        {
            get => ToFace(_m.F[index]);
            set { _m.F[index] = FromFace(value); _m.Touch(); }
        }

        public int AddFace(MeshFace face)
        {
            _m.F.Add(FromFace(face));
            _m.Touch();
            return _m.F.Count - 1;
        }

        public int AddFace(int vertex1, int vertex2, int vertex3)
        {
            _m.F.Add(new[] { vertex1, vertex2, vertex3, vertex3 });
            _m.Touch();
            return _m.F.Count - 1;
        }

        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4)
        {
            _m.F.Add(new[] { vertex1, vertex2, vertex3, vertex4 });
            _m.Touch();
            return _m.F.Count - 1;
        }

        public int[] AddFaces(IEnumerable<MeshFace> faces)
        {
            if (faces == null) return new int[0];
            return faces.Select(AddFace).ToArray();
        }

        public bool SetFace(int index, int vertex1, int vertex2, int vertex3)
        {
            return SetFace(index, vertex1, vertex2, vertex3, vertex3);
        }

        public bool SetFace(int index, int vertex1, int vertex2, int vertex3, int vertex4)
        {
            if (index < 0 || index > _m.F.Count) return false;
            var f = new[] { vertex1, vertex2, vertex3, vertex4 };
            if (index == _m.F.Count) _m.F.Add(f); else _m.F[index] = f;
            _m.Touch();
            return true;
        }

        public bool ConvertQuadsToTriangles() => _m.ConvertQuadsToTriangles();

        /// <summary>Removes faces with repeated corners or no area; returns how many.</summary>
        public int CullDegenerateFaces()
        {
            int before = _m.F.Count;
            var keep = new List<int[]>();
            foreach (var f in _m.F)
            {
                if (f.Any(i => i < 0 || i >= _m.V.Count)) continue;
                var c = Mesh.Corners(f);
                if (c.Distinct().Count() < 3) continue;
                if (c.Length == 4 && (f[0] == f[1] || f[1] == f[2] || f[2] == f[3] || f[3] == f[0] || f[0] == f[2] || f[1] == f[3]))
                {
                    // A quad with a repeated corner becomes a triangle.
                    var d = c.Distinct().ToArray();
                    if (d.Length == 3) { keep.Add(new[] { d[0], d[1], d[2], d[2] }); continue; }
                    continue;
                }
                if (Geo.Len(_m.FaceNormal(f)) <= 1e-20) continue;
                keep.Add(f);
            }
            _m.F = keep;
            if (_m.FN.Count != _m.F.Count) _m.FN.Clear();
            _m.Touch();
            return before - keep.Count;
        }

        public int DeleteFaces(IEnumerable<int> faceIndexes)
        {
            var del = new HashSet<int>(faceIndexes ?? Enumerable.Empty<int>());
            int before = _m.F.Count;
            var keep = new List<int[]>();
            var keepN = new List<Vector3f>();
            bool fn = _m.FN.Count == _m.F.Count;
            for (int i = 0; i < _m.F.Count; i++)
            {
                if (del.Contains(i)) continue;
                keep.Add(_m.F[i]);
                if (fn) keepN.Add(_m.FN[i]);
            }
            _m.F = keep;
            _m.FN = fn ? keepN : new List<Vector3f>();
            _m.Touch();
            _m.CullUnused();
            return before - keep.Count;
        }

        public IEnumerator<MeshFace> GetEnumerator()
        {
            for (int i = 0; i < _m.F.Count; i++) yield return ToFace(_m.F[i]);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexNormalList
    {
        readonly Mesh _m;

        internal MeshVertexNormalList(Mesh mesh)
        {
            _m = mesh;
        }

        public int Count => _m.N.Count;

        public Vector3f this[int index]
        {
            get => _m.N[index];
            // Setting an index past the end pads the list with zero vectors up to that index;
            // RhinoCommon does not grow the list here and rejects an index outside its count.
            set
            {
                while (_m.N.Count <= index) _m.N.Add(new Vector3f(0, 0, 0));
                _m.N[index] = value;
            }
        }

        public bool ComputeNormals() => _m.ComputeVertexNormals();
    }

    public class MeshFaceNormalList
    {
        readonly Mesh _m;

        internal MeshFaceNormalList(Mesh mesh)
        {
            _m = mesh;
        }

        public int Count => _m.FN.Count;

        public Vector3f this[int index]
        {
            // When the stored face normals do not match the face count, this getter first
            // recomputes all of them, which replaces any set by hand; RhinoCommon computes nothing
            // on read and rejects an index outside its count.
            get
            {
                if (_m.FN.Count != _m.F.Count) _m.ComputeFaceNormals();
                return _m.FN[index];
            }
            set
            {
                while (_m.FN.Count <= index) _m.FN.Add(new Vector3f(0, 0, 0));
                _m.FN[index] = value;
            }
        }

        public bool ComputeFaceNormals() => _m.ComputeFaceNormals();
    }

    public class MeshVertexColorList
    {
        readonly Mesh _m;

        internal MeshVertexColorList(Mesh mesh)
        {
            _m = mesh;
        }

        public Color this[int index]
        {
            get => _m.VC[index];
            // Setting an index past the end pads the list with black up to that index; RhinoCommon
            // does not grow the list here and rejects an index outside its count.
            set
            {
                while (_m.VC.Count <= index) _m.VC.Add(Color.Black);
                _m.VC[index] = value;
            }
        }

        /// <summary>Gives every vertex the one colour.</summary>
        public bool CreateMonotoneMesh(Color baseColor)
        {
            _m.VC = Enumerable.Repeat(baseColor, _m.V.Count).ToList();
            return true;
        }
    }

    public class MeshTextureCoordinateList
    {
        readonly Mesh _m;

        internal MeshTextureCoordinateList(Mesh mesh)
        {
            _m = mesh;
        }

        public int Count => _m.TC.Count;

        public int Add(float s, float t)
        {
            _m.TC.Add(new[] { s, t });
            return _m.TC.Count - 1;
        }

        public int Add(double s, double t) => Add((float)s, (float)t);
    }

    /// <summary>Vertices merged by position (the mesh's topology).</summary>
    public class MeshTopologyVertexList
    {
        readonly Mesh _m;

        internal MeshTopologyVertexList(Mesh mesh)
        {
            _m = mesh;
        }

        public int TopologyVertexIndex(int vertexIndex) => _m.GetTopology().VertexToTopo[vertexIndex];

        public int[] MeshVertexIndices(int topologyVertexIndex) => (int[])_m.GetTopology().TopoVertices[topologyVertexIndex].Clone();

        public int[] ConnectedTopologyVertices(int topologyVertexIndex) =>
            _m.GetTopology().Neighbours[topologyVertexIndex].ToArray();
    }

    /// <summary>Edges between topology vertices.</summary>
    public class MeshTopologyEdgeList
    {
        readonly Mesh _m;

        internal MeshTopologyEdgeList(Mesh mesh)
        {
            _m = mesh;
        }

        public int Count => _m.GetTopology().Edges.Count;

        public IndexPair GetTopologyVertices(int topologyEdgeIndex) => _m.GetTopology().Edges[topologyEdgeIndex];

        public int[] GetConnectedFaces(int topologyEdgeIndex) => _m.GetTopology().EdgeFaces[topologyEdgeIndex].ToArray();
    }
}
