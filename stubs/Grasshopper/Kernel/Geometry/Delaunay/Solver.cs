// Stand-in for Grasshopper's Delaunay routine: the triangulation is done by NetTopologySuite's
// DelaunayTriangulationBuilder and its triangles are mapped back to the nodes' indices.
using System.Collections.Generic;
using NetTopologySuite.Geometries;
using NetTopologySuite.Triangulate;

namespace Grasshopper.Kernel.Geometry.Delaunay
{
  public static class Solver
  {
    // Faces are counter-clockwise in the XY plane. The second argument (a jitter amount)
    // is not needed by NetTopologySuite and is not used.
    public static List<Face> Solve_Faces(Node2List nodes, double jitter)
    {
      var faces = new List<Face>();
      var index = new Dictionary<Coordinate, int>();
      var sites = new List<Coordinate>();
      for (int i = 0; i < nodes.Count; i++)
      {
        var c = new Coordinate(nodes[i].X, nodes[i].Y);
        if (index.ContainsKey(c))
          continue;
        index.Add(c, i);
        sites.Add(c);
      }
      if (sites.Count < 3)
        return faces;

      var builder = new DelaunayTriangulationBuilder();
      builder.SetSites(sites);
      var triangles = builder.GetTriangles(new GeometryFactory());
      for (int t = 0; t < triangles.NumGeometries; t++)
      {
        var ring = ((Polygon)triangles.GetGeometryN(t)).ExteriorRing.Coordinates;
        int a = index[ring[0]], b = index[ring[1]], c = index[ring[2]];
        var cross = (ring[1].X - ring[0].X) * (ring[2].Y - ring[0].Y) - (ring[1].Y - ring[0].Y) * (ring[2].X - ring[0].X);
        faces.Add(cross >= 0 ? new Face(a, b, c) : new Face(a, c, b));
      }
      return faces;
    }
  }
}
