// Stand-in for Grasshopper's Delaunay routine: one triangle of the result, as three
// indices into the Node2List that was solved.
namespace Grasshopper.Kernel.Geometry.Delaunay
{
  public struct Face
  {
    public Face(int a, int b, int c)
    {
      A = a;
      B = b;
      C = c;
    }

    public int A { get; }

    public int B { get; }

    public int C { get; }
  }
}
