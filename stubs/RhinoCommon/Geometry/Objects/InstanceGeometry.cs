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

        /// <summary>The active document's definition geometry, placed; the insertion point when the
        /// document has no such definition.</summary>
        internal override IEnumerable<Point3d> BoxPoints()
        {
            var definition = RhinoDoc.ActiveDoc?.InstanceDefinitions.FindId(ParentIdefId);
            if (definition == null)
            {
                yield return Geo.Xform(Xform, new Point3d(0, 0, 0));
                yield break;
            }
            foreach (var o in definition.GetObjects())
                foreach (var p in o.Geometry?.BoxPoints() ?? new Point3d[0])
                    yield return Geo.Xform(Xform, p);
        }

        internal override void ApplyTransform(Transform xform)
        {
            Xform = xform * Xform;
        }
    }
}
