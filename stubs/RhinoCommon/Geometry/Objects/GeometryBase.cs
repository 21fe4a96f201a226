// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.GeometryBase, written from the plug-in's calls.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>Base of every geometry object: duplicate, bounding box and transforms.</summary>
    public abstract class GeometryBase : Rhino.Runtime.CommonObject
    {
        /// <summary>A copy of this object.</summary>
        public abstract GeometryBase Duplicate();

        /// <summary>Points whose box is the object's box (sampled for curved objects).</summary>
        internal abstract IEnumerable<Point3d> BoxPoints();

        /// <summary>Applies a transform to the object's own data.</summary>
        internal abstract void ApplyTransform(Transform xform);

        public BoundingBox GetBoundingBox(bool accurate)
        {
            return Geo.Box(BoxPoints());
        }

        /// <summary>The box in plane coordinates, returned as world-aligned numbers of that frame.</summary>
        public BoundingBox GetBoundingBox(Plane plane)
        {
            var local = new List<Point3d>();
            foreach (var p in BoxPoints())
                local.Add(Geo.ToPlane(plane, p));
            return Geo.Box(local);
        }

        public bool Transform(Transform xform)
        {
            ApplyTransform(xform);
            return true;
        }

        public bool Translate(Vector3d translationVector)
        {
            return Transform(Rhino.Geometry.Transform.Translation(translationVector));
        }

        public bool Translate(double x, double y, double z)
        {
            return Translate(new Vector3d(x, y, z));
        }

        /// <summary>Every stand-in object can be changed in place.</summary>
        public bool MakeDeformable()
        {
            return true;
        }
    }
}
