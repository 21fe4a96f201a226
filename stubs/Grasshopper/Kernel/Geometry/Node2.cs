// Stand-in for Grasshopper's Delaunay routine: a 2D point handed to the solver.
namespace Grasshopper.Kernel.Geometry
{
  public class Node2
  {
    public Node2(double x, double y)
    {
      X = x;
      Y = y;
    }

    public double X { get; set; }

    public double Y { get; set; }
  }
}
