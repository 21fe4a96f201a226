// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.Point, a point object, written from the plug-in's calls.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public class Point : GeometryBase
    {
        public Point(Point3d location)
        {
            Location = location;
        }

        public Point3d Location { get; set; }

        public override GeometryBase Duplicate() => new Point(Location);

        internal override IEnumerable<Point3d> BoxPoints()
        {
            yield return Location;
        }

        internal override void ApplyTransform(Transform xform)
        {
            Location = Geo.Xform(xform, Location);
        }
    }
}
