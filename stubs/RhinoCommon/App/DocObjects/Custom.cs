// Stand-in for Rhino's SDK: custom document objects, the plug-in's own kinds of curve, brep and
// mesh objects with their draw, pick, transform and document overrides.
using Rhino.Geometry;

namespace Rhino.DocObjects.Custom
{
  public class CustomCurveObject : CurveObject
  {
    public CustomCurveObject() { }

    public CustomCurveObject(Curve curve) : base(curve) { }
  }

  public class CustomBrepObject : BrepObject
  {
    public CustomBrepObject() { }

    public CustomBrepObject(Brep brep) : base(brep) { }
  }

  public class CustomMeshObject : MeshObject
  {
    public CustomMeshObject() { }

    public CustomMeshObject(Mesh mesh) : base(mesh) { }
  }
}
