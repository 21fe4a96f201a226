/*
 * Draws the ramp preview in the viewport: the shaded preview mesh with its wires, the center line,
 * both edges, both landings with their markers, and three text labels for slope, start elevation
 * and end elevation. It also holds the hover state that the ramp picker writes (landing, label,
 * point) and gives that picker a label hit test. Labels are rebuilt inside PostDrawObjects only
 * when the ramp version moves past the stored one or InvalidateLabels resets it, and never while a
 * label is being edited. SetVerticalCursor drives the overlay arrow and hides the system cursor,
 * and Teardown switches all of it off.
 */
namespace Welrolor;

using System.Drawing;

using Rhino.Display;
using Rhino.Geometry;

using static Welrolor.Runtime;

/// <summary>
/// Draws the WelrolorRamp handles and providing the grip hittests.
/// </summary>
public class WelrolorRampConduit : DisplayConduit
{
    /// <summary>
    /// Read on every draw pass; when null, the bounding box and both draw overrides return right
    /// after their base call.
    /// </summary>
    public WelrolorRamp Ramp;

    /// <summary>
    /// Nearest hovered point on a landing, or Unset when nothing is hovered; the picker clears and
    /// rewrites these three fields on each hover move.
    /// </summary>
    public Point3d HoveredPoint = Point3d.Unset;
    /// <summary>
    /// 0 for none, otherwise 1 or 2 for the landing to highlight.
    /// </summary>
    public int HoveredLanding;
    public WelrolorRampLabel HoveredLabel;

    public TextBox SlopeLabel { get; private set; }
    public TextBox StartElevationLabel { get; private set; }
    public TextBox EndElevationLabel { get; private set; }

    /// <summary>
    /// Changed only through SetVerticalCursor, which also keeps VerticalCursorPoint in step.
    /// </summary>
    public bool ShowVerticalCursor { get; private set; }

    /*
     * Vertical cursor
     */

    public Point3d VerticalCursorPoint { get; private set; } = Point3d.Unset;

    /// <summary>
    /// Whether this conduit has the system cursor hidden right now, so CursorShown and the
    /// animation are switched only when show actually changes.
    /// </summary>
    private bool _systemCursorHidden;

    /*
     * Labels
     */

    /// <summary>
    /// Ramp version the labels were built from, -1 forces a rebuild.
    /// </summary>
    private int _labelVersion = -1;

    /// <summary>
    /// Built lazily on the first draw and dropped by Teardown, so the next draw after that builds
    /// it again.
    /// </summary>
    private DisplayMaterial _material;

    public WelrolorRampConduit(WelrolorRamp ramp)
    {
        Ramp = ramp;
    }

    /// <summary>
    /// The next RebuildLabels pass then sees a version mismatch and rebuilds, unless a label is in
    /// edit.
    /// </summary>
    public void InvalidateLabels() => _labelVersion = -1;

    /// <summary>
    /// With show false the stored point becomes Unset whatever point is passed.
    /// </summary>
    public void SetVerticalCursor(bool show, Point3d point)
    {
        ShowVerticalCursor = show;
        VerticalCursorPoint = show ? point : Point3d.Unset;

        // Repeat calls with the same show value only move the point. For example, show true twice
        // returns here on the second call, leaving the animation running as it was.
        if (show == _systemCursorHidden)
            return;

        _systemCursorHidden = show;
        WelrolorEditMode.CursorShown = !show;

        // The animation is restarted only when it is not already running, so a running cycle is
        // not cut short.
        if (show)
        {
            if (!CursorAnimation.Started)
                CursorAnimation.RestartAnimation();
        }
        else
        {
            CursorAnimation.Stop();
        }
    }

    /// <summary>
    /// Labels are null until the first rebuild and after Teardown, so callers can get null for any
    /// value, not only None.
    /// </summary>
    public TextBox GetLabel(WelrolorRampLabel which) => which switch
    {
        WelrolorRampLabel.Slope => SlopeLabel,
        WelrolorRampLabel.StartElevation => StartElevationLabel,
        WelrolorRampLabel.EndElevation => EndElevationLabel,
        _ => null,
    };

    public bool AnyLabelInEdit
        => (SlopeLabel is not null && SlopeLabel.InEdit)
        || (StartElevationLabel is not null && StartElevationLabel.InEdit)
        || (EndElevationLabel is not null && EndElevationLabel.InEdit);

    /// <summary>
    /// Checked in the fixed order slope, start elevation, end elevation, so where boxes overlap the
    /// earlier label wins.
    /// </summary>
    public WelrolorRampLabel HitLabel(Line frustumLine)
    {
        if (SlopeLabel is not null && SlopeLabel.TestIfLineInTextBox(frustumLine))
            return WelrolorRampLabel.Slope;

        if (StartElevationLabel is not null && StartElevationLabel.TestIfLineInTextBox(frustumLine))
            return WelrolorRampLabel.StartElevation;

        if (EndElevationLabel is not null && EndElevationLabel.TestIfLineInTextBox(frustumLine))
            return WelrolorRampLabel.EndElevation;

        return WelrolorRampLabel.None;
    }

    /// <summary>
    /// Widens the conduit's box so that the view's clipping range covers the mesh, the outer ring
    /// and the center line.
    /// </summary>
    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        base.CalculateBoundingBox(e);

        if (Ramp is null) return;

        if (Ramp.PreviewMesh is not null)
            e.IncludeBoundingBox(Ramp.PreviewMesh.GetBoundingBox(false));

        if (Ramp.OuterRing is not null)
            e.IncludeBoundingBox(Ramp.OuterRing.BoundingBox);

        if (Ramp.CenterRibline is not null)
            e.IncludeBoundingBox(Ramp.CenterRibline.GetBoundingBox(false));
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        base.PostDrawObjects(e);

        if (Ramp is null) return;

        // Semi-transparent at 0.35 and two-sided, with the back diffuse set to the same color, so
        // both faces of the mesh shade alike.
        _material ??= new DisplayMaterial(Runtime.Presets.Colors.CurveColor, 0.35) { IsTwoSided = true, BackDiffuse = Runtime.Presets.Colors.CurveColor };

        // A mesh with no faces is skipped rather than drawn.
        if (Ramp.PreviewMesh is not null && Ramp.PreviewMesh.Faces.Count > 0)
        {
            e.Display.DrawMeshShaded(Ramp.PreviewMesh, _material);
            e.Display.DrawMeshWires(Ramp.PreviewMesh, Runtime.Presets.Colors.ControlPointColorInactive, 1);
        }

        // The center line is drawn wider (3 against 2) and in the plain curve color in curve mode.
        if (Ramp.CenterRibline is not null)
            e.Display.DrawCurve(Ramp.CenterRibline, Ramp.IsCurveMode ? Runtime.Presets.Colors.CurveColor : Runtime.Presets.Colors.CurveSegmentHighlightLighter, Ramp.IsCurveMode ? 3 : 2);

        // The two side edges are never highlighted; only the hovered landing is drawn wider in the
        // highlight color.
        DrawEdge(e, Ramp.Edge1Curve, false);
        DrawEdge(e, Ramp.Edge2Curve, false);
        DrawEdge(e, Ramp.Landing1Curve, HoveredLanding == 1);
        DrawEdge(e, Ramp.Landing2Curve, HoveredLanding == 2);

        DrawLandingMarker(e, Ramp.Landing1Mid, HoveredLanding == 1);
        DrawLandingMarker(e, Ramp.Landing2Mid, HoveredLanding == 2);

        DrawLabels(e);
    }

    protected override void DrawOverlay(DrawEventArgs e)
    {
        base.DrawOverlay(e);

        if (Ramp is null || !ShowVerticalCursor || AnyLabelInEdit) return;

        WelrolorRampCursor.Draw(e, VerticalCursorPoint);

        e.Display.DrawPoint(VerticalCursorPoint, PointStyle.RoundSimple, 7, Runtime.Presets.Colors.PointBorderColor);
        e.Display.DrawPoint(VerticalCursorPoint, PointStyle.RoundSimple, 5, Runtime.Presets.Colors.HighlightColor);
    }

    private void DrawEdge(DrawEventArgs e, Curve curve, bool highlighted)
    {
        if (curve is null) return;

        var color = highlighted ? Runtime.Presets.Colors.CurveSegmentHighlight : Runtime.Presets.Colors.CurveColor;

        e.Display.DrawCurve(curve, color, highlighted ? 5 : 3);
    }

    private void DrawLandingMarker(DrawEventArgs e, Point3d point, bool highlighted)
    {
        if (point == Point3d.Unset) return;

        e.Display.DrawPoint(point, PointStyle.RoundSimple, 7, Runtime.Presets.Colors.PointBorderColor);
        e.Display.DrawPoint(point, PointStyle.RoundSimple, 5, highlighted ? Runtime.Presets.Colors.CurveSegmentHighlight : Runtime.Presets.Colors.HighlightColor);
    }

    private void DrawLabels(DrawEventArgs e)
    {
        // All three labels are placed along the center line, so without it no labels are built or
        // drawn.
        if (Ramp.CenterRibline is null) return;

        RebuildLabels(e);

        DrawLabel(e, SlopeLabel, HoveredLabel == WelrolorRampLabel.Slope);
        DrawLabel(e, StartElevationLabel, HoveredLabel == WelrolorRampLabel.StartElevation);
        DrawLabel(e, EndElevationLabel, HoveredLabel == WelrolorRampLabel.EndElevation);
    }

    /// <summary>
    /// Called on every draw; it rebuilds at most once per ramp version, because the early returns
    /// below skip the work.
    /// </summary>
    private void RebuildLabels(DrawEventArgs e)
    {
        // never replace a label the user is editing
        if (AnyLabelInEdit) return;
        // The cached labels are kept when they exist and were built from the current ramp version.
        if (SlopeLabel is not null && StartElevationLabel is not null && _labelVersion == Ramp.Version) return;

        // The font size is converted from its own unit into document units; a zero, negative or
        // NaN result (the negated test below catches NaN too) falls back to 0.5 meters.
        UI.Units.ConvertUnit(Runtime.ShapeData.FontSize.CurrentValue, Runtime.ShapeData.FontSize.Unit, DocumentUnit.Unit, out var size);

        if (!(size > 0.0)) UI.Units.ConvertUnit(0.5, UI.Unit.Meter, DocumentUnit.Unit, out size);

        var color = Runtime.Presets.Colors.CurveColor;

        var slope = TextBox.CreateSlopeTextBox(size, Ramp.CenterRibline, color, e);
        slope.Text = Ramp.SlopeText;
        SlopeLabel = slope;

        // The elevation labels sit on the center line's start and end points.
        StartElevationLabel = CreateElevationLabel(Ramp.CenterRibline.PointAtStart, size, color, e);
        EndElevationLabel = CreateElevationLabel(Ramp.CenterRibline.PointAtEnd, size, color, e);

        _labelVersion = Ramp.Version;
    }

    private static TextBox CreateElevationLabel(Point3d point, double fontSize, Color color, DrawEventArgs e)
    {
        var inside = TextBox.GetTextBoxElevationBounds(point, fontSize, e, out var text);

        return new TextBox(point, inside, TextBoxTypes.Elevation_EP, text, fontSize, color);
    }

    private static void DrawLabel(DrawEventArgs e, TextBox label, bool hovered)
    {
        if (label is null) return;

        label.OnDraw(e);

        // The hover outline is drawn only for a hovered label that is not in edit and has a scaled
        // bound.
        if (!hovered || label.InEdit || label.ScaledTextBound is null) return;

        var highlight = label.ScaledTextBound.ToPolyline();
        // The center is the midpoint of corners 0 and 2, the diagonal of the bound. Scaling by
        // 1.25 about it draws an outline a quarter larger on each axis, so a 2 by 1 bound gives a
        // 2.5 by 1.25 outline.
        var center = highlight[0] + ((highlight[2] - highlight[0]) / 2.0);

        highlight.Transform(Transform.Scale(center, 1.25));

        e.Display.DrawPolyline(highlight, Runtime.Presets.Colors.CurveSegmentHighlight, 2);
    }

    /// <summary>
    /// Hides the vertical cursor first so the system cursor is shown again and the animation stops,
    /// then disables drawing. Clearing the labels forces a rebuild when drawing resumes, even
    /// though the stored version is left as it is.
    /// </summary>
    public void Teardown()
    {
        SetVerticalCursor(false, Point3d.Unset);

        Enabled = false;

        _material = null;
        SlopeLabel = null;
        StartElevationLabel = null;
        EndElevationLabel = null;
    }
}
