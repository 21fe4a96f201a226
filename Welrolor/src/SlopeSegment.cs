/*
 * Holds one portion of a master curve, given as a parameter interval on the master's domain reset
 * to 0..1, together with that portion's slope and hover and affected flags.
 * UpdateSegmentWithNewCurve re-cuts the portion from a new curve and recomputes the slope, and
 * GetSegmentRun measures its horizontal length.
 */
using Rhino;
using System;
using Rhino.Geometry;

namespace Welrolor;

public class SlopeSegment
{
    public Curve Segment;
    public Curve MasterCurve;

    public double Slope;
    public Interval DomainAtParentCurve;
    public bool Affected;
    public bool Hovered;

    public SlopeSegment() {}

    public SlopeSegment(SlopeSegment slopeSegment)
    {
        // The copy constructor duplicates both curves, while the other constructors keep the
        // passed curve and reset that curve's own domain to 0..1.
        MasterCurve = slopeSegment.MasterCurve.DuplicateCurve();
        MasterCurve.Domain = new Interval(0, 1);
        DomainAtParentCurve = slopeSegment.DomainAtParentCurve;
        if (slopeSegment.Segment != null) Segment = slopeSegment.Segment.DuplicateCurve();
        Hovered = slopeSegment.Hovered;
        Affected = slopeSegment.Affected;
        Slope = slopeSegment.Slope;
    }
    public SlopeSegment(Curve parentCurve, Interval domainInterval, double slope)
    {
        MasterCurve = parentCurve;
        MasterCurve.Domain = new Interval(0, 1);
        DomainAtParentCurve = domainInterval;
        Slope = slope;
    }
    public SlopeSegment(Curve parentCurve, Curve segment, Interval domainInterval)
    {
        MasterCurve = parentCurve;
        MasterCurve.Domain = new Interval(0, 1);
        DomainAtParentCurve = domainInterval;
        Segment = segment;
        Slope = Sketching.CalculateSlope(Segment);
    }

    public void UpdateSegmentWithNewCurve(Curve crv)
    {
        var t0 = MasterCurve.PointAt(DomainAtParentCurve.T0);
        var t1 = MasterCurve.PointAt(DomainAtParentCurve.T1);

        Sketching.FindDisplayPointOnCurve(crv, new[] { t0, t1 }, out _, out var domains, 0.01);

        // An end parameter below 1e-06 is set to 1; a reversed interval or one shorter than 0.001
        // then clears Segment and leaves Slope unchanged.
        if (domains[1] < 1e-06) domains[1] = 1;

        if (domains[1] < domains[0] || Math.Abs(domains[0] - domains[1]) < 0.001)
        {
            Segment = null;
            return;
        }

        Segment = Sketching.SubCurve(crv, new Interval(domains[0], domains[1]));
        Slope = Sketching.CalculateSlope(Segment);
    }

    public double GetSegmentRun()
    {
        // Projects onto the world XY plane, so only horizontal length counts: a straight segment
        // from (0,0,0) to (3,4,5) returns 5.
        var verticalTransform = Transform.PlanarProjection(Plane.WorldXY);

        MasterCurve.Domain = new Interval(0, 1);
        var leftAnchoredSegment = Sketching.SubCurve(MasterCurve, DomainAtParentCurve);
        leftAnchoredSegment.Transform(verticalTransform);
        return leftAnchoredSegment.GetLength();
    }
}
