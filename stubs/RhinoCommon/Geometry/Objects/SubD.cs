// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.SubD and its options, written from the
// plug-in's calls. Approximation: no subdivision surfaces here; a SubD keeps its control mesh
// and turns into a brep of that mesh's flat faces.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public class SubD : GeometryBase
    {
        readonly Mesh _control;

        SubD(Mesh control)
        {
            _control = control;
        }

        public static SubD CreateFromMesh(Mesh mesh, SubDCreationOptions options)
        {
            if (mesh == null || mesh.F.Count == 0) return null;
            return new SubD(mesh.DuplicateMesh());
        }

        public Brep ToBrep(SubDToBrepOptions options)
        {
            return Brep.CreateFromMesh(_control, false);
        }

        public override GeometryBase Duplicate() => new SubD(_control.DuplicateMesh());

        internal override IEnumerable<Point3d> BoxPoints() => _control.V;

        internal override void ApplyTransform(Transform xform)
        {
            _control.Transform(xform);
        }
    }

    public class SubDCreationOptions
    {
        public enum ConvexCornerOption
        {
            Unset = 0,
            None = 1,
            AtMeshCorner = 2
        }

        public SubDCreationOptions()
        {
        }

        public ConvexCornerOption ConvexCornerTest { get; set; }
        public bool InterpolateMeshVertices { get; set; }
        public double MaximumConvexCornerAngleRadians { get; set; }
        public uint MaximumConvexCornerEdgeCount { get; set; }
    }

    public class SubDToBrepOptions
    {
        SubDToBrepOptions()
        {
        }

        public static SubDToBrepOptions Default => new SubDToBrepOptions();
    }
}
