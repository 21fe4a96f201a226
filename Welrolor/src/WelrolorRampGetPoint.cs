/*
 * Runs the ramp edit pick. While not dragging, each mouse move hit-tests the labels and both
 * landings in screen pixels and writes the hover state into the conduit. A press on a hovered
 * landing starts a vertical drag, and each following move sets that landing's Z. A second press
 * within the double-click window on a hovered label sets EditLabelRequested and RequestedLabel
 * instead. During a drag, the height comes from the snapped point's Z, from screen Y when the
 * camera looks nearly straight up or down, or else from the mouse ray meeting a vertical plane
 * that faces the camera. RevertDrag puts the landing back at its pre-drag height.
 */
namespace Welrolor;

using System;
using System.Drawing;

using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

using static Welrolor.Runtime;

using UI;

/// <summary>
/// Hovers handles, labels, and middle-drags over the ramp.
/// </summary>
public class WelrolorRampGetPoint : GetPoint
{
    /// <summary>
    /// Two presses count as a double click when they are at most 400 ms apart and within 5 pixels
    /// on each axis.
    /// </summary>
    private const double DoubleClickMilliseconds = 400.0;
    private const int DoubleClickPixelSlack = 5;
    /// <summary>
    /// Hover radius in pixels. It grows with the screen scale but never drops below 12.
    /// </summary>
    private const double HoverPixelTolerance = 12.0;

    private readonly WelrolorRamp _ramp;
    private readonly WelrolorRampConduit _conduit;

    /// <summary>
    /// Set by the second click, caught by the edit conduit.
    /// </summary>
    public bool EditLabelRequested;
    public WelrolorRampLabel RequestedLabel;

    /*
     * Vertical drag
     */

    public bool Elevating { get; private set; }

    /// <summary>
    /// 0 when no landing is being dragged, otherwise 1 or 2.
    /// </summary>
    private int _dragLanding;

    /// <summary>
    /// Z before the drag, the dotted line reference.
    /// </summary>
    private double _preDragZ;

    /// <summary>
    /// Start Z the drag deltas are added to.
    /// </summary>
    private double _dragStartZ;

    /// <summary>
    /// The handle point, the drag delta is measured from.
    /// </summary>
    private Point3d _dragBase;

    /// <summary>
    /// The following four fields are set on the press that starts a drag and read on every drag
    /// move, one group for each height method.
    /// </summary>
    private Plane _elevatorPlane;
    private bool _useScreenFallback;
    private int _dragStartScreenY;
    private double _dragStartScale;

    /*
     * Double click detection
     */

    private DateTime _lastDown = DateTime.MinValue;
    /// <summary>
    /// MinValue sentinels, so the very first press can never match a previous one.
    /// </summary>
    private int _lastDownX = int.MinValue;
    private int _lastDownY = int.MinValue;

    public WelrolorRampGetPoint(WelrolorRamp ramp, WelrolorRampConduit conduit)
    {
        _ramp = ramp;
        _conduit = conduit;

        PermitObjectSnap(true);
        PermitElevatorMode(0);
        // Lets the pick end with no point and lets undo end it too, so the caller has to handle
        // those results.
        AcceptNothing(true);
        AcceptUndo(true);
    }

    /// <summary>
    /// Called on picker cancel, the next pick must not resume the old drag.
    /// </summary>
    public void ResetDragState()
    {
        Elevating = false;
        _dragLanding = 0;
    }

    /// <summary>
    /// Called on picker cancel, restores the dragged landing.
    /// </summary>
    public void RevertDrag()
    {
        // Only a drag that actually took a landing is restored; after that the drag state is
        // cleared either way.
        if (_dragLanding == 1 || _dragLanding == 2)
            _ramp.SetLandingZ(_dragLanding, _preDragZ);

        ResetDragState();
    }

    protected override void OnMouseDown(GetPointMouseEventArgs e)
    {
        base.OnMouseDown(e);

        // second press of a double click on a label
        var now = DateTime.UtcNow;
        // Time and position are both compared against the previous press.
        var sameSpot = (now - _lastDown).TotalMilliseconds <= DoubleClickMilliseconds
            && Math.Abs(e.WindowPoint.X - _lastDownX) <= DoubleClickPixelSlack
            && Math.Abs(e.WindowPoint.Y - _lastDownY) <= DoubleClickPixelSlack;

        // Every press is stored, whether or not it turns out to be a double click.
        _lastDown = now;
        _lastDownX = e.WindowPoint.X;
        _lastDownY = e.WindowPoint.Y;

        if (sameSpot && _conduit.HoveredLabel != WelrolorRampLabel.None)
        {
            // Clearing the time makes a third quick press start a new pair instead of matching the
            // second press.
            _lastDown = DateTime.MinValue;

            RequestedLabel = _conduit.HoveredLabel;
            EditLabelRequested = true;

            ResetDragState();
            _conduit.SetVerticalCursor(false, Point3d.Unset);
            return;
        }

        // A press that is not on a landing ends any drag in progress.
        if (_conduit.HoveredLanding != 1 && _conduit.HoveredLanding != 2)
        {
            ResetDragState();
            return;
        }

        _dragLanding = _conduit.HoveredLanding;
        _dragStartZ = _dragLanding == 1 ? _ramp.Landing1Z : _ramp.Landing2Z;
        // Both heights start equal: _dragStartZ is the base for the deltas, and _preDragZ is kept
        // for the dotted line and for RevertDrag.
        _preDragZ = _dragStartZ;

        // The nearest hovered point is preferred, with the landing midpoint as the fallback.
        _dragBase = _conduit.HoveredPoint != Point3d.Unset
            ? _conduit.HoveredPoint
            : _dragLanding == 1 ? _ramp.Landing1Mid : _ramp.Landing2Mid;

        // at the landing height, so the dotted line starts on it
        _dragBase = new Point3d(_dragBase.X, _dragBase.Y, _dragStartZ);

        var direction = e.Viewport.CameraDirection;
        direction.Unitize();

        // Above 0.995, the camera is within about 5.7 degrees of vertical. There the vertical
        // plane is seen nearly edge-on, so the drag switches to screen Y.
        _useScreenFallback = Math.Abs(direction.Z) > 0.995;

        // a plane facing the camera, Z-up
        var right = e.Viewport.CameraX;
        // CameraX is flattened to horizontal; if it has no horizontal part, world X is used
        // instead.
        right.Z = 0.0;
        if (!right.Unitize()) right = Vector3d.XAxis;

        _elevatorPlane = new Plane(_dragBase, right, Vector3d.ZAxis);

        _dragStartScreenY = e.WindowPoint.Y;
        // When no scale is available, 1.0 is used, so the screen fallback counts one pixel as one
        // unit.
        _dragStartScale = e.Viewport.GetWorldToScreenScale(_dragBase, out var units_per_pixel) && units_per_pixel > 0.0 ? units_per_pixel : 1.0;

        Elevating = true;

        _conduit.SetVerticalCursor(true, _dragBase);
    }

    protected override void OnMouseMove(GetPointMouseEventArgs e)
    {
        base.OnMouseMove(e);

        if (Elevating) UpdateElevation(e);
        else UpdateHover(e);
    }

    private void UpdateElevation(GetPointMouseEventArgs e)
    {
        double raise;

        // An active snap overrides both other methods.
        if (e.Source.OsnapEventType != Rhino.ApplicationSettings.OsnapModes.None)
        {
            // Z follows the snapped point
            raise = e.Point.Z - _dragBase.Z;
        }
        else if (_useScreenFallback)
        {
            // up the screen is up, scaled back to world units
            raise = (_dragStartScreenY - e.WindowPoint.Y) / _dragStartScale;
        }
        else
        {
            // If the ray cannot be built or misses the plane, this move is ignored and the landing
            // keeps its last height.
            if (!e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out var frustum))
                return;

            if (!Intersection.LinePlane(frustum, _elevatorPlane, out var parameter))
                return;

            raise = frustum.PointAt(parameter).Z - _dragBase.Z;
        }

        // A NaN or infinite raise is dropped before it reaches the ramp.
        if (!RhinoMath.IsValidDouble(raise)) return;

        // The height is always the start Z plus the total raise, never an increment, so moves do
        // not accumulate rounding.
        _ramp.SetLandingZ(_dragLanding, _dragStartZ + raise);

        // The Z is read back from the ramp, so the cursor sits wherever SetLandingZ actually put
        // the landing.
        _conduit.SetVerticalCursor(true, new Point3d(_dragBase.X, _dragBase.Y, _dragLanding == 1 ? _ramp.Landing1Z : _ramp.Landing2Z));

        Redraw(e.Viewport);
    }

    /// <summary>
    /// The redraw commit, the GetPoint idiom after the conduit state changes.
    /// </summary>
    private static void Redraw(RhinoViewport viewport)
    {
        if (viewport is not null && viewport.ParentView is not null)
            viewport.ParentView.Redraw();
        else if (RhinoDoc.ActiveDoc is not null)
            RhinoDoc.ActiveDoc.Views.Redraw();
    }

    private void UpdateHover(GetPointMouseEventArgs e)
    {
        // The previous hover values are kept so the view is redrawn only when they change.
        var hoveredLanding = _conduit.HoveredLanding;
        var hoveredLabel = _conduit.HoveredLabel;

        // All hover state is cleared first, so moving off every handle leaves nothing hovered.
        _conduit.HoveredLanding = 0;
        _conduit.HoveredLabel = WelrolorRampLabel.None;
        _conduit.HoveredPoint = Point3d.Unset;

        if (e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out var frustum))
        {
            // Label hits are recorded independently of landings, so both can be set at once.
            _conduit.HoveredLabel = _conduit.HitLabel(frustum);

            var tolerance = Math.Max(HoverPixelTolerance, HoverPixelTolerance * Settings.Instance.General.ScreenScale);

            // closer landing wins, the full edge curve or the marker dot
            var distance1 = NearestOnLanding(e.Viewport, _ramp.Landing1Curve, _ramp.Landing1Mid, frustum, out var point1);
            var distance2 = NearestOnLanding(e.Viewport, _ramp.Landing2Curve, _ramp.Landing2Mid, frustum, out var point2);

            // The nearer landing wins within tolerance, and a tie goes to landing 1. For example,
            // distances 8 and 5 with a tolerance of 12 select landing 2.
            if (distance1 <= tolerance || distance2 <= tolerance)
            {
                var first = distance1 <= distance2;

                _conduit.HoveredLanding = first ? 1 : 2;
                _conduit.HoveredPoint = first ? point1 : point2;

                // In curve mode the drag base becomes the landing midpoint instead of the nearest
                // point.
                if (_ramp.IsCurveMode)
                    _conduit.HoveredPoint = first ? _ramp.Landing1Mid : _ramp.Landing2Mid;
            }
        }

        // The vertical cursor shows only over a landing with no label under the mouse.
        var show = _conduit.HoveredLanding != 0 && _conduit.HoveredLabel == WelrolorRampLabel.None;

        _conduit.SetVerticalCursor(show, _conduit.HoveredPoint);

        if (hoveredLanding != _conduit.HoveredLanding || hoveredLabel != _conduit.HoveredLabel)
            Redraw(e.Viewport);
    }

    /// <summary>
    /// The edge curve or the marker dot test, whichever is nearer.
    /// </summary>
    private static double NearestOnLanding(RhinoViewport viewport, Curve curve, Point3d marker, Line frustum, out Point3d hit)
    {
        // A tie goes to the curve; a missing curve or an Unset marker reports MaxValue and so
        // never wins.
        var distance_curve = PixelDistanceToCurve(viewport, curve, frustum, out var point_curve);
        var distance_point = PixelDistanceToPoint(viewport, marker, frustum, out var point_point);

        if (distance_curve <= distance_point)
        {
            hit = point_curve;
            return distance_curve;
        }

        hit = point_point;
        return distance_point;
    }

    private static double PixelDistanceToCurve(RhinoViewport viewport, Curve curve, Line frustum, out Point3d hit)
    {
        hit = Point3d.Unset;

        if (curve is null) return double.MaxValue;

        // Takes the closest pair between the curve and the mouse ray, then converts the world gap
        // into pixels with the viewport scale at that point.
        if (!curve.ClosestPoints(new LineCurve(frustum), out var point, out var frustum_point))
            return double.MaxValue;

        if (!viewport.GetWorldToScreenScale(point, out var units_per_pixel) || units_per_pixel <= 0.0)
            return double.MaxValue;

        hit = point;

        return point.DistanceTo(frustum_point) * units_per_pixel;
    }

    private static double PixelDistanceToPoint(RhinoViewport viewport, Point3d point, Line frustum, out Point3d hit)
    {
        hit = Point3d.Unset;

        if (point == Point3d.Unset) return double.MaxValue;

        var frustum_point = frustum.PointAt(frustum.ClosestParameter(point));

        if (!viewport.GetWorldToScreenScale(point, out var units_per_pixel) || units_per_pixel <= 0.0)
            return double.MaxValue;

        hit = point;

        return point.DistanceTo(frustum_point) * units_per_pixel;
    }

    protected override void OnDynamicDraw(GetPointDrawEventArgs e)
    {
        base.OnDynamicDraw(e);

        // Drag guides are drawn only while a landing is being elevated.
        if (!Elevating) return;

        var height = _dragLanding == 1 ? _ramp.Landing1Z : _ramp.Landing2Z;
        var target = new Point3d(_dragBase.X, _dragBase.Y, height);

        // the remembered start height to the new one
        e.Display.DrawDottedLine(new Line(new Point3d(_dragBase.X, _dragBase.Y, _preDragZ), target), Color.Black);

        // the dotted line to the snapped point
        if (e.Source.OsnapEventType != Rhino.ApplicationSettings.OsnapModes.None)
        {
            // While snapping, this extra line ties the new landing height to the snapped point
            // that set it.
            e.Display.DrawDottedLine(new Line(target, e.CurrentPoint), Color.Black);
            e.Display.DrawPoint(e.CurrentPoint, PointStyle.RoundSimple, 3, Runtime.Presets.Colors.CurveSegmentHighlight);
        }
    }
}
