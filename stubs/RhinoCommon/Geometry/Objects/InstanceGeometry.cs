// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.InstanceReferenceGeometry, written from
// the plug-in's calls.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>A block insert: the definition's id and where it is placed.</summary>
    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
        {
            ParentIdefId = instanceDefinitionId;
            Xform = transform;
        }

        internal Guid ParentIdefId { get; }

        internal Transform Xform { get; private set; }

        public override GeometryBase Duplicate() => new InstanceReferenceGeometry(ParentIdefId, Xform);

        /// <summary>The insertion point only; the document knows the definition's geometry.</summary>
        internal override IEnumerable<Point3d> BoxPoints()
        {
            yield return Geo.Xform(Xform, new Point3d(0, 0, 0));
        }

        internal override void ApplyTransform(Transform xform)
        {
            Xform = xform * Xform;
        }
    }
}
