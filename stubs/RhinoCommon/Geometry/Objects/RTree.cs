// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.RTree, written from the plug-in's calls.
// A flat list of boxes searched one by one: the answers are a tree's, the speed is not.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public class RTree : IDisposable
    {
        readonly List<(BoundingBox box, int id)> _items = new List<(BoundingBox, int)>();

        public RTree()
        {
        }

        public static RTree CreateMeshFaceTree(Mesh mesh)
        {
            if (mesh == null) return null;
            var t = new RTree();
            for (int i = 0; i < mesh.F.Count; i++)
            {
                var f = mesh.F[i];
                if (!mesh.Valid(f)) continue;
                t.Insert(Geo.Box(new[] { mesh.V[f[0]], mesh.V[f[1]], mesh.V[f[2]], mesh.V[f[3]] }), i);
            }
            return t;
        }

        public void Dispose()
        {
            _items.Clear();
        }

        public bool Insert(BoundingBox box, int elementId)
        {
            _items.Add((box, elementId));
            return true;
        }

        public bool Insert(Point3d point, int elementId)
        {
            return Insert(new BoundingBox(point, point), elementId);
        }

        public bool Remove(Point3d point, int elementId)
        {
            for (int i = 0; i < _items.Count; i++)
            {
                var it = _items[i];
                if (it.id == elementId && it.box.Min.X <= point.X && point.X <= it.box.Max.X
                    && it.box.Min.Y <= point.Y && point.Y <= it.box.Max.Y && it.box.Min.Z <= point.Z && point.Z <= it.box.Max.Z)
                {
                    _items.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Calls back for every element whose box meets the box.</summary>
        public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback)
        {
            bool any = false;
            var args = new RTreeEventArgs();
            foreach (var it in _items.ToArray())
            {
                if (!Geo.BoxesOverlap(it.box, box)) continue;
                any = true;
                args.Id = it.id;
                callback?.Invoke(this, args);
            }
            return any;
        }

        /// <summary>Calls back for every element whose box meets the sphere.</summary>
        public bool Search(Sphere sphere, EventHandler<RTreeEventArgs> callback)
        {
            bool any = false;
            var args = new RTreeEventArgs();
            var c = sphere.Center;
            double r2 = sphere.Radius * sphere.Radius;
            foreach (var it in _items.ToArray())
            {
                double dx = Math.Max(it.box.Min.X - c.X, Math.Max(0, c.X - it.box.Max.X));
                double dy = Math.Max(it.box.Min.Y - c.Y, Math.Max(0, c.Y - it.box.Max.Y));
                double dz = Math.Max(it.box.Min.Z - c.Z, Math.Max(0, c.Z - it.box.Max.Z));
                if (dx * dx + dy * dy + dz * dz > r2) continue;
                any = true;
                args.Id = it.id;
                callback?.Invoke(this, args);
            }
            return any;
        }
    }

    public class RTreeEventArgs : EventArgs
    {
        internal RTreeEventArgs()
        {
        }

        public int Id { get; internal set; }
    }
}
