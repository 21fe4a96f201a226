namespace Welrolor;

using System.Drawing;

using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input.Custom;

using static Welrolor.Runtime;

/// <summary>
/// Picks a span along a boundary curve, from an anchor point in the direction travelled.
/// </summary>
public class WelrolorRampArcGetPoint : GetPoint
{
    private const double FlipDeadBand = 0.002;

    private readonly Curve _boundary;
    private readonly double _tolerance;

    /// <summary>
    /// Part of the boundary already claimed, drawn over the rest.
    /// </summary>
    public Curve FixedArc;

    /// <summary>
    /// Travel along the boundary since the anchor, measured from the previous mouse point.
    /// </summary>
    private double _lastParameter;
    private double _travel;

    /// <summary>
    /// The arc the pick resolved to, written here, captured by the caller once the pick ends.
    /// </summary>
    public double ResolvedStart { get; private set; }
    public double ResolvedEnd { get; private set; }

    /// <summary>
    /// Negative means no anchor yet: mouse moves are ignored and only the cursor point is drawn.
    /// </summary>
    public double AnchorParameter = -1.0;

    private int _direction = 1;

    public WelrolorRampArcGetPoint(Curve boundary, double tolerance)
    {
        _boundary = boundary;
        _tolerance = tolerance;

        Constrain(boundary, false);

        PermitObjectSnap(true);
        PermitElevatorMode(0);
    }

    /// <summary>
    /// Starts the arc at the picked point, the pick after this resolves the direction.
    /// </summary>
    public void SetAnchor(double anchor)
    {
        AnchorParameter = anchor;
        _lastParameter = anchor;
        _travel = 0.0;
        // Direction starts forward until travel passes the dead band.
        _direction = 1;
    }

    /// <summary>
    /// Boundary parameter of a picked, or snapped, point.
    /// </summary>
    public double ParameterAt(Point3d point)
    {
        // A failed closest-point lookup reads as parameter 0, the start of the boundary.
        if (!_boundary.ClosestPoint(point, out var t)) return 0.0;

        return _boundary.Domain.NormalizedParameterAt(t);
    }

    /// <summary>
    /// Resolves the arc ends from the direction travelled so far and the picked point.
    /// </summary>
    public void ResolveFrom(Point3d picked)
    {
        var other = ParameterAt(picked);

        if (_direction >= 0)
        {
            ResolvedStart = AnchorParameter;
            ResolvedEnd = other;
        }
        else
        {
            ResolvedStart = other;
            ResolvedEnd = AnchorParameter;
        }
    }

    protected override void OnMouseMove(GetPointMouseEventArgs e)
    {
        base.OnMouseMove(e);

        if (AnchorParameter < 0.0) return;

        var t = ParameterAt(e.Point);

        // the boundary parameter domain is [0, 1], the step is folded to the short way round
        _travel += SignedStep(_lastParameter, t);
        _lastParameter = t;

        // Clamped to one full turn, so after a long run either way a short move back can still
        // flip the direction.
        if (_travel > 1.0) _travel = 1.0;
        else if (_travel < -1.0) _travel = -1.0;

        // Needs 0.002 of the boundary domain beyond zero before the direction changes, so jitter
        // near the anchor does not flip it.
        if (_travel > FlipDeadBand)
        {
            _direction = +1;
        }
        else if (_travel < -FlipDeadBand)
        {
            _direction = -1;
        }
        // otherwise the last direction sticks until travel comes back round
    }

    /// <summary>
    /// Shortest signed difference, in (-0.5, 0.5].
    /// </summary>
    private static double SignedStep(double from, double to)
    {
        // The C# % keeps the sign of the dividend, so negative steps need the second fold below:
        // 0.9 to 0.1 gives 0.2, not -0.8.
        var d = (to - from) % 1.0;

        if (d > 0.5) d -= 1.0;
        else if (d < -0.5) d += 1.0;

        return d;
    }

    protected override void OnDynamicDraw(GetPointDrawEventArgs e)
    {
        base.OnDynamicDraw(e);

        e.Display.DrawCurve(_boundary, Runtime.Presets.Colors.CurveColor, 2);

        if (FixedArc is not null)
            e.Display.DrawCurve(FixedArc, Runtime.Presets.Colors.CurveSegmentHighlightLighter, 5);

        if (AnchorParameter < 0.0)
        {
            e.Display.DrawPoint(e.CurrentPoint, PointStyle.RoundSimple, 5, Runtime.Presets.Colors.HighlightColor);
            return;
        }

        var anchor = _boundary.PointAt(_boundary.Domain.ParameterAt(AnchorParameter));

        e.Display.DrawPoint(anchor, PointStyle.RoundSimple, 5, Runtime.Presets.Colors.HighlightColor);
        e.Display.DrawPoint(e.CurrentPoint, PointStyle.RoundSimple, 5, Runtime.Presets.Colors.HighlightColor);

        var picked = ParameterAt(e.CurrentPoint);

        // Going backward swaps the ends, so the preview always runs forward from first to second,
        // the same order ResolveFrom uses.
        var first = _direction >= 0 ? AnchorParameter : picked;
        var second = _direction >= 0 ? picked : AnchorParameter;

        var preview = WelrolorRamp.ForwardArc(_boundary, first, second, _tolerance);

        if (preview is not null)
            e.Display.DrawCurve(preview, Runtime.Presets.Colors.CurveSegmentHighlight, 5);
    }
}
