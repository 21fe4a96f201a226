using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welrolor
{
  /// <summary>
  /// The slope model compiled into a form whose height can be read at any plan location.
  ///
  ///  - Without ridges: the plane of the single arrow, carried over the whole surface.
  ///  - Otherwise: the highest of the ridges' floors. A CLOSED ridge is level inside and falls away
  ///    outside; an OPEN ridge falls away on each side at that side's slope, in proportion to the
  ///    distance from it.
  /// </summary>
  public sealed class SlopeField
  {
    private readonly bool _planar;
    private readonly double _a;
    private readonly double _b;
    private readonly double _c;
    private readonly Ridge[] _ridges;

    public bool IsValid { get; private set; }
    public bool IsPlanar => _planar;

    public SlopeField(SurfaceSlope slope)
    {
      // A null model leaves IsValid false and HeightAt returning 0.
      if (slope == null) return;

      var ridges = (slope.Ridges ?? new List<SlopeRidge>()).Where(r => r != null && r.IsValid).ToList();

      // The legacy floor: one arrow with no ridge at all. A plane carried over the whole surface.
      if (ridges.Count == 0)
      {
        // The last usable arrow is taken, matching the arrow Normalize keeps when there is no
        // ridge.
        var arrow = (slope.Arrows ?? new List<SlopeArrow>()).LastOrDefault(a => a != null && a.PlanLength > 1e-9);
        if (arrow == null) return;

        double length = arrow.PlanLength;
        double ux = (arrow.Head.X - arrow.Tail.X) / length;
        double uy = (arrow.Head.Y - arrow.Tail.Y) / length;

        // Plane z = a·x + b·y + c. It passes through the tail at Tail.Z and drops Slope for each
        // unit along the arrow. Example: tail (0,0,10), heading +X, slope 0.02 gives z = 10 −
        // 0.02x, which is 9.9 at x=5.
        _a = -arrow.Slope * ux;
        _b = -arrow.Slope * uy;
        _c = arrow.Tail.Z + arrow.Slope * (arrow.Tail.X * ux + arrow.Tail.Y * uy);
        _planar = true;
        IsValid = true;
        return;
      }

      _ridges = ridges.Select(r => new Ridge
      {
        X = r.Points.Select(p => p.X).ToArray(),
        Y = r.Points.Select(p => p.Y).ToArray(),
        Closed = r.Closed,
        Z = r.Elevation,

        Left = slope.SideSlope(r, 1),
        Right = r.Closed ? 0.0 : slope.SideSlope(r, -1)
      }).ToArray();

      IsValid = true;
    }

    /// <summary>Height of the floor at a plan location.</summary>
    public double HeightAt(double x, double y)
    {
      if (_planar) return _a * x + _b * y + _c;
      if (_ridges == null) return 0.0;

      // The field is the highest ridge floor at each point, so where floors overlap the higher one
      // wins.
      double height = double.NegativeInfinity;
      foreach (var r in _ridges)
      {
        var h = RidgeHeight(r, x, y);
        if (h > height) height = h;
      }

      return height;
    }

    private static double RidgeHeight(Ridge r, double x, double y)
    {
      int n = r.X.Length;
      int segments = r.Closed ? n : n - 1;

      double best = double.MaxValue;
      double segmentT = 0, fx = 0, fy = 0;
      int segment = 0;

      for (int i = 0; i < segments; i++)
      {
        int j = (i + 1) % n;

        double qx, qy, t;
        SlopeGeometry.ClosestOnSegment(r.X[i], r.Y[i], r.X[j], r.Y[j], x, y, out qx, out qy, out t);

        double dx = x - qx, dy = y - qy;
        double d = dx * dx + dy * dy;
        if (d < best)
        {
          best = d; segment = i; segmentT = t; fx = qx; fy = qy;
        }
      }

      double distance = Math.Sqrt(best);
      // Exactly on a ridge line the height is the ridge elevation, and no side has to be chosen.
      if (!(distance > 0.0))
        return r.Z;

      // A closed ridge: level inside it, falling away outside it.
      if (r.Closed)
      {
        if (SlopeGeometry.PointInPolygon(r.X, r.Y, x, y))
          return r.Z;

        // A closed ridge falls outward at its Left (side +1) slope.
        return r.Z - r.Left * distance;
      }

      // An open ridge falls away on each side at that side's slope: the left of the nearest
      // segment (see SideOf) takes the left slope, the right takes the right slope.
      int lo = segment, hi = segment + 1;
      double dx2 = r.X[hi] - r.X[lo], dy2 = r.Y[hi] - r.Y[lo];
      double trackLength = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
      // A zero-length segment has no sides, so the two slopes are averaged.
      if (!(trackLength > 0.0))
        return r.Z - 0.5 * (r.Left + r.Right) * distance;

      // Signed side of the query point about the segment NEAREST it.
      double side = (dx2 * (y - fy) - dy2 * (x - fx)) / (trackLength * distance);

      // Past either end of the ridge the two slopes are blended by how far the point lies to
      // one side, so the floor turns smoothly around the end.
      bool pastEnd = (segment == 0 && segmentT <= 0.0) || (segment == n - 2 && segmentT >= 1.0);
      if (pastEnd)
      {
        if (side > 1.0) side = 1.0; else if (side < -1.0) side = -1.0;

        // Example: straight off the end (side 0), Left 0.02, Right 0.04 and distance 10 gives a
        // drop of 0.03·10 = 0.3.
        return r.Z - (r.Left * (1.0 + side) * 0.5 + r.Right * (1.0 - side) * 0.5) * distance;
      }

      return r.Z - (side >= 0 ? r.Left : r.Right) * distance;
    }

    private sealed class Ridge
    {
      public double[] X, Y;
      public bool Closed;
      public double Z;
      public double Left, Right;
    }
  }
}
