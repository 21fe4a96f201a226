// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.Hatch, written from the plug-in's calls.
// A hatch keeps its closed planar boundary; the pattern itself is not generated.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public class Hatch : GeometryBase
    {
        internal Curve Boundary;
        internal int PatternIndex;

        Hatch(Curve boundary, int patternIndex)
        {
            Boundary = boundary;
            PatternIndex = patternIndex;
        }

        /// <summary>One hatch for a closed planar curve, null otherwise.</summary>
        public static Hatch[] Create(Curve curve, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
        {
            if (curve == null || !curve.IsClosed || !curve.IsPlanar(System.Math.Max(tolerance, 1e-6))) return null;
            return new[] { new Hatch(curve.DuplicateCurve(), hatchPatternIndex) };
        }

        public override GeometryBase Duplicate() => new Hatch(Boundary.DuplicateCurve(), PatternIndex);

        internal override IEnumerable<Point3d> BoxPoints() => Boundary.BoxPoints();

        internal override void ApplyTransform(Transform xform)
        {
            Boundary.Transform(xform);
        }
    }
}
