// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Collections (RhinoList<T>, Point3dList),
// written from the plug-in's calls.
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino.Collections
{
    /// <summary>A list of values (the stand-in keeps them in a System.Collections.Generic.List).</summary>
    public class RhinoList<T> : List<T>
    {
        public RhinoList() { }
        public RhinoList(int initialCapacity) : base(initialCapacity) { }
        public RhinoList(IEnumerable<T> collection) : base(collection) { }

        /// <summary>The first item (default when the list is empty).</summary>
        public T First
        {
            get => Count > 0 ? this[0] : default(T);
            set { if (Count > 0) this[0] = value; }
        }

        public RhinoList<T> Duplicate() => new RhinoList<T>(this);
    }

    /// <summary>A list of points.</summary>
    public class Point3dList : RhinoList<Point3d>
    {
        public Point3dList() { }
        public Point3dList(int initialCapacity) : base(initialCapacity) { }
        public Point3dList(IEnumerable<Point3d> collection) : base(collection) { }
        public Point3dList(params Point3d[] initialPoints) : base(initialPoints) { }

        /// <summary>The world-aligned box around all the points (not valid when there are none).</summary>
        public BoundingBox BoundingBox => new BoundingBox(this);

        /// <summary>Moves every point.</summary>
        public void Transform(Transform xform)
        {
            for (int i = 0; i < Count; i++) this[i] = xform * this[i];
        }

        public void Add(double x, double y, double z) => Add(new Point3d(x, y, z));
    }
}
