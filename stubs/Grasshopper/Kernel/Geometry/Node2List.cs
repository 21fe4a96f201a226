// Stand-in for Grasshopper's Delaunay routine: the list of 2D points handed to the solver;
// a node's index in the list is its index in the faces the solver returns.
using System.Collections.Generic;

namespace Grasshopper.Kernel.Geometry
{
  public class Node2List : List<Node2>
  {
    public void Append(Node2 node)
    {
      Add(node);
    }
  }
}
