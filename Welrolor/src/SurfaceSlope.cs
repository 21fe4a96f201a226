using Newtonsoft.Json;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welrolor
{
  /// <summary>
  /// One control point of a <see cref="SlopeRidge"/>.
  /// </summary>
  public class SlopeVertex
  {
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public SlopeVertex() { }
    public SlopeVertex(double x, double y, double z) { X = x; Y = y; Z = z; }

    public SlopeVertex Clone()
    { return new SlopeVertex(X, Y, Z); }
  }

  /// <summary>
  /// A ridge of the floor. Two flavours:
  ///  - <see cref="Closed"/> = false: an open line (a crease). The floor falls away on each side of it, at the slope of the arrow on that side.
  ///  - <see cref="Closed"/> = true: a closed polygon. The area inside stays level and the floor falls away outside it.
  /// </summary>
  public class SlopeRidge
  {
    public Guid Id { get; set; } = Guid.NewGuid();
    public List<SlopeVertex> Points { get; set; } = new List<SlopeVertex>();
    public bool Closed { get; set; }

    /// <summary>The elevation the ridge stands at.</summary>
    public double Elevation { get; set; }

    public SlopeRidge Clone()
    {
      return new SlopeRidge
      {
        Id = Id,
        Points = Points.Select(p => p.Clone()).ToList(),
        Closed = Closed,
        Elevation = Elevation
      };
    }

    [JsonIgnore]
    public bool IsValid => Points != null && Points.Count >= (Closed ? 3 : 2);
  }

  /// <summary>
  /// One slope arrow. Drawn from <see cref="Tail"/> to <see cref="Head"/>, so the surface
  /// descends along the way - at <see cref="Slope"/> per unit of plan distance.
  /// The tail sits on its ridge; the head is the downhill end.
  /// </summary>
  public class SlopeArrow
  {
    public Guid Id { get; set; } = Guid.NewGuid();
    public SlopeVertex Tail { get; set; } = new SlopeVertex();
    public SlopeVertex Head { get; set; } = new SlopeVertex();

    /// <summary>Positive means the surface goes down from the tail to the head.</summary>
    public double Slope { get; set; }

    /// <summary>The ridge this arrow runs from. The side of it the arrow drives is the one its head lies on.</summary>
    public Guid RidgeId { get; set; }

    public SlopeArrow Clone()
    {
      return new SlopeArrow
      {
        Id = Id,
        Tail = Tail?.Clone() ?? new SlopeVertex(),
        Head = Head?.Clone() ?? new SlopeVertex(),
        Slope = Slope,
        RidgeId = RidgeId
      };
    }

    [JsonIgnore]
    public double PlanLength
    {
      get
      {
        if (Tail == null || Head == null) return 0.0;
        double dx = Head.X - Tail.X;
        double dy = Head.Y - Tail.Y;
        return Math.Sqrt(dx * dx + dy * dy);
      }
    }
  }

  /// <summary>
  /// The slope layer of one <see cref="Surface"/>.
  ///
  ///  - An open ridge is a crease: on each side of it the floor falls away in proportion to the
  ///    distance from it, at the slope of the arrow on that side, or the default slope.
  ///  - A closed ridge keeps the area inside it level; outside it the floor falls away.
  ///  - Without any ridge a single arrow defines a plane over the whole surface.
  ///
  /// The floor is the highest of the ridges' floors and is defined everywhere.
  /// </summary>
  public class SurfaceSlope
  {
    public List<SlopeArrow> Arrows { get; set; } = new List<SlopeArrow>();
    public List<SlopeRidge> Ridges { get; set; } = new List<SlopeRidge>();

    /// <summary>
    /// The fall of the floor away from a ridge, per unit of distance, on a side no arrow drives.
    /// 0.02 is a 2% fall.
    /// </summary>
    public double DefaultSlope { get; set; } = 0.02;

    [JsonIgnore]
    public bool IsActive => (Arrows != null && Arrows.Count > 0) || (Ridges != null && Ridges.Count > 0);

    [JsonIgnore]
    public bool HasRidges => Ridges != null && Ridges.Count > 0;

    public SurfaceSlope Clone()
    {
      return new SurfaceSlope
      {
        Arrows = (Arrows ?? new List<SlopeArrow>()).Select(a => a.Clone()).ToList(),
        Ridges = (Ridges ?? new List<SlopeRidge>()).Select(r => r.Clone()).ToList(),
        DefaultSlope = DefaultSlope
      };
    }

    public SlopeRidge FindRidge(Guid id)
    {
      return Ridges?.FirstOrDefault(r => r.Id == id);
    }

    /// <summary>
    /// Brings the model to a state the field can be read from.
    /// Drops invalid ridges and arrows, ties each arrow to a ridge, snaps its tail to the point of
    /// that ridge nearest its head and keeps one arrow per side of a ridge.
    /// Returns notes about what had to be dropped or replaced.
    /// </summary>
    public List<string> Normalize()
    {
      var notes = new List<string>();

      if (Arrows == null) Arrows = new List<SlopeArrow>();
      if (Ridges == null) Ridges = new List<SlopeRidge>();

      // Ridges are cleaned first, so the arrow pass below only ever resolves arrows against valid
      // ridges.
      Ridges.RemoveAll(r => r == null || !r.IsValid);
      // Written as !(x > 1e-9) so that a NaN plan length is dropped as well as a zero one.
      Arrows.RemoveAll(a => a == null || a.Tail == null || a.Head == null ||
                              !(a.PlanLength > 1e-9) ||
                              double.IsNaN(a.Slope));

      // Without a ridge keep one arrow at the most, the legacy single-arrow slope.
      if (Ridges.Count == 0)
      {
        if (Arrows.Count > 1)
        {
          notes.Add("Without a ridge a floor takes one slope arrow - the previous arrow was replaced.");
          // Removes every arrow except the last, so the newest arrow in the list is the one kept.
          Arrows.RemoveRange(0, Arrows.Count - 1);
        }
        foreach (var a in Arrows) a.RidgeId = Guid.Empty;
        return notes;
      }

      var claimed = new Dictionary<string, int>();
      var keep = new bool[Arrows.Count];

      // Walking from the end lets the newest arrow claim a side first; older arrows on the same
      // side then find it taken.
      for (int i = Arrows.Count - 1; i >= 0; i--)
      {
        var arrow = Arrows[i];

        // Ridges is not empty here and holds only valid ridges, so the nearest-ridge fallback
        // always finds one.
        var ridge = FindRidge(arrow.RidgeId) ?? NearestRidge(arrow.Tail.X, arrow.Tail.Y);
        arrow.RidgeId = ridge.Id;

        double fx, fy, distance;
        int segment;
        double t;
        SlopeGeometry.ClosestPointOnRidge(ridge, arrow.Head.X, arrow.Head.Y, out fx, out fy, out distance, out segment, out t);
        // The side comes from the head, not the tail, because the tail is about to be moved onto
        // the ridge.
        int side = SlopeGeometry.SideOf(ridge, arrow.Head.X, arrow.Head.Y);

        // An arrow inside a closed ridge, or whose head lies on its ridge, sets no side of it.
        if (side == 0 || !(distance > 1e-9))
        {
          notes.Add(ridge.Closed
              ? "An arrow inside a closed ridge was removed - that area stays level."
              : "An arrow lying on its ridge was removed.");
          continue;
        }

        // Snaps the tail to the ridge point nearest the head and sets its Z to the ridge's
        // elevation. An older tail position is not kept.
        arrow.Tail = new SlopeVertex(fx, fy, ridge.Elevation);

        // One arrow per side of a ridge: the newest one in the list wins.
        string sideKey = ridge.Id.ToString("N") + (side > 0 ? "L" : "R");
        if (claimed.ContainsKey(sideKey))
        {
          notes.Add("Each side of a ridge takes one slope arrow - the older arrow on that side was replaced.");
          continue;
        }
        claimed[sideKey] = i;
        keep[i] = true;
      }

      // The kept arrows are copied in their original order, not the reverse order of the loop
      // above.
      var kept = new List<SlopeArrow>();
      for (int i = 0; i < Arrows.Count; i++)
        if (keep[i]) kept.Add(Arrows[i]);
      Arrows = kept;

      return notes;
    }

    /// <summary>The ridge nearest to a plan location. Arrows are assigned to one when they have no valid reference.</summary>
    public SlopeRidge NearestRidge(double x, double y)
    {
      SlopeRidge best = null;
      double bestDistance = double.MaxValue;

      foreach (var ridge in Ridges)
      {
        if (ridge == null || !ridge.IsValid) continue;

        double fx, fy, distance;
        int segment;
        double t;
        SlopeGeometry.ClosestPointOnRidge(ridge, x, y, out fx, out fy, out distance, out segment, out t);
        if (distance < bestDistance) { bestDistance = distance; best = ridge; }
      }

      return best;
    }

    /// <summary>
    /// The slope driving one side of a ridge: the slope of the arrow on that side, else of an
    /// arrow on the other side, else the default slope.
    /// </summary>
    public double SideSlope(SlopeRidge ridge, int side)
    {
      double? best = null;
      double? foreign = null;

      // When more than one arrow matches a side, the last one in the list sets its slope.
      foreach (var a in Arrows)
      {
        if (a.RidgeId != ridge.Id) continue;

        int sideOfHead = SlopeGeometry.SideOf(ridge, a.Head.X, a.Head.Y);

        if (sideOfHead == side) best = a.Slope;
        else if (sideOfHead == -side) foreign = a.Slope;
      }

      return best ?? foreign ?? DefaultSlope;
    }

    /// <summary>The compiled, queryable floor. See <see cref="SlopeField"/>.</summary>
    public SlopeField BuildField()
    {
      return new SlopeField(this);
    }

    /// <summary>
    /// Cheap change detector for the display cache, built from the counts, coordinates,
    /// elevations and slopes.
    /// </summary>
    public double Signature()
    {
      // Each count and item has its own weight, so many edits shift the sum. It serves only to
      // detect change and carries no meaning as a number.
      double s = DefaultSlope * 7.0
        + (Arrows != null ? Arrows.Count : 0) * 13.0
        + (Ridges != null ? Ridges.Count : 0) * 17.0;

      int n = 1;
      if (Arrows != null)
        foreach (var a in Arrows)
        {
          // Each item's term is multiplied by a position factor that cycles through 2..98.
          // Swapping the first two arrows (×2, ×3) therefore usually changes the sum.
          s += (a.Tail.X * 1.1 + a.Tail.Y * 1.3 + a.Tail.Z * 1.7 +
                a.Head.X * 1.9 + a.Head.Y * 2.3 + a.Slope * 1009.0) * ((n++ % 97) + 1);
        }

      if (Ridges != null)
        foreach (var r in Ridges)
        {
          // A closed ridge adds 5, so toggling Closed alone changes the signature.
          s += (r.Elevation * 3.1 + (r.Closed ? 5 : 0)) * ((n++ % 97) + 1);
          foreach (var p in r.Points)
            s += (p.X * 2.9 + p.Y * 3.7) * ((n++ % 97) + 1);
        }

      return s;
    }
  }
}
