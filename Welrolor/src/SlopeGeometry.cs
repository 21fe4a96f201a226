using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace Welrolor
{
  /// <summary>
  /// Plan geometry for ridges and polygons.
  /// </summary>
  public static class SlopeGeometry
  {
    /// <summary>
    /// Number of segments a ridge has: one fewer than its point count, or as many as its
    /// points when it is closed.
    /// </summary>
    public static int SegmentCount(SlopeRidge ridge)
    {
      int count = ridge.Points.Count;
      // For example, an open ridge with 2 points has 1 segment, and a closed ridge with 3 points
      // has 3 segments.
      return ridge.Closed ? count : count - 1;
    }

    /// <summary>
    /// The point on a ridge nearest to a location, the distance to it, which segment it is
    /// on and where along that segment (0..1).
    /// </summary>
    public static void ClosestPointOnRidge(
      SlopeRidge ridge,
      double x, double y,
      out double fx, out double fy, out double distance,
      out int segment, out double t)
    {
      var pts = ridge.Points;
      int count = pts.Count;
      int segments = ridge.Closed ? count : count - 1;

      double best = double.MaxValue;
      // The result starts at the first vertex, so it stays defined even when no segment improves
      // on it.
      fx = pts[0].X; fy = pts[0].Y;
      segment = 0; t = 0.0;

      for (int i = 0; i < segments; i++)
      {
        var a = pts[i];
        // The modulo wraps the last vertex back to the first, which gives a closed ridge its
        // closing edge.
        var b = pts[(i + 1) % count];

        double cx, cy, ct;
        ClosestOnSegment(a.X, a.Y, b.X, b.Y, x, y, out cx, out cy, out ct);

        double dx = x - cx, dy = y - cy;
        // Squared distances are compared, and the square root is taken only once at the end.
        double d = dx * dx + dy * dy;
        // A strict < means that on a tie the earlier segment is kept.
        if (d < best)
        {
          best = d; fx = cx; fy = cy; segment = i; t = ct;
        }
      }

      distance = Math.Sqrt(best);
    }

    /// <summary>Closest point on one line segment.</summary>
    public static void ClosestOnSegment(
      double ax, double ay, double bx, double by,
      double x, double y,
      out double qx, out double qy, out double t)
    {
      double dx = bx - ax, dy = by - ay;
      double len2 = dx * dx + dy * dy;

      // A zero-length segment projects onto its start. Example: a=(0,0), b=(10,0), point (4,3)
      // gives t=0.4 and q=(4,0). A point at (-2,1) is clamped to t=0, q=a.
      t = len2 > 0.0 ? ((x - ax) * dx + (y - ay) * dy) / len2 : 0.0;
      if (t < 0.0) t = 0.0;
      else if (t > 1.0) t = 1.0;

      qx = ax + t * dx;
      qy = ay + t * dy;
    }

    /// <summary>
    /// Which side of a ridge a location is on. For an open ridge: +1 to the LEFT as the ridge is
    /// walked from its first vertex to its last, -1 for the RIGHT and 0 exactly on the ridge.
    /// For a closed ridge: +1 outside it and 0 inside it.
    /// </summary>
    public static int SideOf(SlopeRidge ridge, double x, double y)
    {
      if (ridge.Closed)
        return !PointInPolygon(ridge.Points, x, y) ? 1 : 0;

      // Compare against the segment nearest the point, not just the nearest vertex -
      // a location out beside the middle of a segment must read the middle, not an end.
      double fx, fy, distance;
      int segment;
      double t;
      ClosestPointOnRidge(ridge, x, y, out fx, out fy, out distance, out segment, out t);

      // This also returns 0 for a NaN distance.
      if (!(distance > 0.0)) return 0;

      // When the nearest point is a vertex shared by two segments, both segments decide the side.
      int vertex = t >= 1.0 ? segment + 1 : t <= 0.0 ? segment : -1;
      if (vertex > 0 && vertex < ridge.Points.Count - 1)
      {
        var p = ridge.Points[vertex - 1];
        var v = ridge.Points[vertex];
        var n = ridge.Points[vertex + 1];
        double c1 = (v.X - p.X) * (y - v.Y) - (v.Y - p.Y) * (x - v.X);
        double c2 = (n.X - v.X) * (y - v.Y) - (n.Y - v.Y) * (x - v.X);
        double turn = (v.X - p.X) * (n.Y - v.Y) - (v.Y - p.Y) * (n.X - v.X);
        bool left = turn > 0.0 ? (c1 >= 0.0 && c2 >= 0.0) : (c1 >= 0.0 || c2 >= 0.0);
        return left ? 1 : -1;
      }

      var a = ridge.Points[segment];
      // The segment index is at most Count-2 for an open ridge, so segment+1 is always a real
      // vertex.
      var b = ridge.Points[segment + 1];

      // left of a->b is positive
      double cross = (b.X - a.X) * (y - fy) - (b.Y - a.Y) * (x - fx);

      // Exactly zero counts as left.
      return cross >= 0.0 ? 1 : -1;
    }

    /// <summary>Ray casting point in polygon, for a closed ridge.</summary>
    public static bool PointInPolygon(IList<SlopeVertex> polygon, double x, double y)
    {
      bool inside = false;
      int n = polygon.Count;

      // j trails i, so the first edge checked runs from the last vertex to the first.
      for (int i = 0, j = n - 1; i < n; j = i++)
      {
        double xi = polygon[i].X, yi = polygon[i].Y;
        double xj = polygon[j].X, yj = polygon[j].Y;

        // The half-open test (yi > y) != (yj > y) counts a vertex shared by two edges only once.
        // It also guarantees yj ≠ yi, so the division is defined.
        if ((yi > y) != (yj > y) &&
            x < (xj - xi) * (y - yi) / (yj - yi) + xi)
          inside = !inside;
      }

      return inside;
    }

    /// <summary>Ray casting point in polygon over parallel coordinate arrays.</summary>
    public static bool PointInPolygon(IList<double> xs, IList<double> ys, double x, double y)
    {
      bool inside = false;
      int n = xs.Count;

      for (int i = 0, j = n - 1; i < n; j = i++)
      {
        double xi = xs[i], yi = ys[i];
        double xj = xs[j], yj = ys[j];

        if ((yi > y) != (yj > y) &&
            x < (xj - xi) * (y - yi) / (yj - yi) + xi)
          inside = !inside;
      }

      return inside;
    }

    /// <summary>Distance from a location to the nearest edge of a closed polygon.</summary>
    public static double DistanceToPolygonEdge(IList<double> xs, IList<double> ys, double x, double y)
    {
      double best = double.MaxValue;
      int n = xs.Count;

      for (int i = 0; i < n; i++)
      {
        int j = (i + 1) % n;

        double qx, qy, t;
        ClosestOnSegment(xs[i], ys[i], xs[j], ys[j], x, y, out qx, out qy, out t);

        double d = Math.Sqrt((x - qx) * (x - qx) + (y - qy) * (y - qy));
        if (d < best) best = d;
      }

      return best;
    }

    /// <summary>
    /// Inside or on the boundary of a closed polygon, within a tolerance.
    /// </summary>
    public static bool InsideOrOn(IList<double> xs, IList<double> ys, double x, double y, double tolerance)
    {
      // Points on or just outside the edge count as inside, which the ray test alone may not give.
      return PointInPolygon(xs, ys, x, y) || DistanceToPolygonEdge(xs, ys, x, y) <= tolerance;
    }
  }
}
