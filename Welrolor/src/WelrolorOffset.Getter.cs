using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using UI;

namespace Welrolor
{
    /// <summary>
    /// The Welrolor_Offset picking stage.
    ///
    /// Single side: while nothing is hovered, the side of the nearest curve under the mouse decides
    /// the side to offset to. Hovering an offset and dragging it sets the distance, either from an
    /// object snap or from the mouse projected onto the height the offset was grabbed at.
    ///
    /// Both sides: there is no side to point out, so dragging measures the distance to the mouse.
    /// </summary>
    public class WelrolorOffsetGetPoint : GetPoint
    {
        // ---- the picking thresholds --------------------------------------------------

        private const double DoubleClickMilliseconds = 400;

        // Roughly the size of a double-click target.
        private const int DoubleClickPixelSlack = 5;

        /// <summary>
        /// The limit is in screen pixels and is scaled up on high-density screens in
        /// HitTestResults.
        /// </summary>
        private const double HoverPixelTolerance = 12.0;

        // A mouse ray that runs this close to the ground plane hits it too far away to be useful.
        private const double GrazingLimit = 0.1;

        // Dead band for the side choice: the mouse has to be this far from the nearest curve
        // before the side follows it.
        private const double SideDeadBandPixels = 6.0;

        private readonly WelrolorOffset _model;
        private readonly WelrolorOffsetConduit _conduit;

        // Set by a double-click on the distance label.
        public bool EditLabelRequested;

        /// <summary>
        /// True from a mouse-down on an offset until the drag is reset, reverted or ends with the
        /// button up.
        /// </summary>
        public bool Dragging { get; private set; }
        private int _dragSource = -1;
        private int _dragSign = 1;

        // Where on the curve the drag grabbed it, in the source's local frame.
        private Point3d _grabLocal = Point3d.Unset;

        // The state and the distance at the drag start.
        private WelrolorOffsetState _preDrag;
        /// <summary>
        /// Signed distance at the drag start. In the screen-driven drag it is the base that the
        /// motion is added to.
        /// </summary>
        private double _startSigned;
        /// <summary>
        /// The gap between the start distance and the distance of the grabbed ray point, added on
        /// each move so the first move does not jump.
        /// </summary>
        private double _slack;
        private bool _moved;
        private int _downX;
        private int _downY;

        // A drag whose mouse ray grazes the grabbed height, so it is driven by the screen motion.
        private bool _useScreenFallback;
        /// <summary>
        /// A unit screen direction plus a scale; motion along that direction is turned into world
        /// distance.
        /// </summary>
        private double _screenDirX;
        private double _screenDirY;
        private double _screenPixelsPerUnit;

        // What the mouse is hovering over.
        private Point3d _hoverPoint = Point3d.Unset;
        /// <summary>
        /// The direction of the hovered segment; it sets the direction of the cursor dimension.
        /// </summary>
        private Vector3d _hoverAlong = Vector3d.Unset;

        // The snap line drawn during a drag.
        private Point3d _snapFrom = Point3d.Unset;
        private Point3d _snapTo = Point3d.Unset;

        // The last press, to tell a double-click from two single clicks.
        private DateTime _lastDown = DateTime.MinValue;
        private int _lastDownX = int.MinValue;
        private int _lastDownY = int.MinValue;

        // ---- construction -----------------------------------------------------------

        public WelrolorOffsetGetPoint(WelrolorOffset model, WelrolorOffsetConduit conduit)
        {
            _model = model;
            _conduit = conduit;

            PermitObjectSnap(true);
            // Elevator mode is turned off, so the mouse stays on the drag plane worked out here.
            PermitElevatorMode(0);
            // Lets Enter finish the command, and lets undo and typed numbers come back as results.
            AcceptNothing(true);
            AcceptUndo(true);
            // The second argument turns off typed zero, so a typed distance is always non-zero.
            AcceptNumber(true, false);
        }

        /// <summary>
        /// Back to the resting state, with no drag going on.
        /// </summary>
        public void ResetDragState()
        {
            Dragging = false;
            _dragSource = -1;
            _moved = false;
            _snapFrom = Point3d.Unset;
            _snapTo = Point3d.Unset;

            _conduit.ActiveSource = -1;
        }

        /// <summary>
        /// Drops the distance that the drag had set and puts the curve back where it began.
        /// </summary>
        public void RevertDrag()
        {
            // Only a drag that started has a saved state; otherwise there is nothing to restore.
            if (Dragging)
                _model.Restore(_preDrag);
            ResetDragState();
        }

        // -----------------------------------------------------------------------------
        // Mouse
        // -----------------------------------------------------------------------------

        protected override void OnMouseDown(GetPointMouseEventArgs e)
        {
            base.OnMouseDown(e);
            TrackView(e.Viewport);

            // The hover is brought up to date at the press, so the press acts on what is under it.
            if (!Dragging) UpdateHover(e);

            // The press counts as a double-click when it comes within 400 ms of the last one and
            // within 5 pixels of it on both axes.
            bool doubleClick = (DateTime.UtcNow - _lastDown).TotalMilliseconds <= DoubleClickMilliseconds
                && Math.Abs(e.WindowPoint.X - _lastDownX) <= DoubleClickPixelSlack
                && Math.Abs(e.WindowPoint.Y - _lastDownY) <= DoubleClickPixelSlack;
            _lastDown = DateTime.UtcNow;
            _lastDownX = e.WindowPoint.X;
            _lastDownY = e.WindowPoint.Y;

            // Double-clicking the distance label asks for the distance to be typed on the screen.
            if (doubleClick && _conduit.LabelHovered)
            {
                // Resetting the time stops a third click from counting as another double-click.
                _lastDown = DateTime.MinValue;
                EditLabelRequested = true;
                ResetDragState();
                _conduit.SetCursor(false, Point3d.Unset, Vector3d.Zero, Vector3d.Zero);
                return;
            }

            int hit = _conduit.HoveredResult;
            // A press that misses every offset ends any drag and starts none.
            if (hit < 0 || hit >= _model.Results.Count || !_hoverPoint.IsValid)
            {
                ResetDragState();
                return;
            }

            BeginDrag(e, _model.Results[hit]);
        }

        protected override void OnMouseMove(GetPointMouseEventArgs e)
        {
            base.OnMouseMove(e);
            TrackView(e.Viewport);

            if (Dragging) UpdateDrag(e);
            else UpdateHover(e);
        }

        /// <summary>
        /// The line from the curve being measured to the snap that was picked.
        /// </summary>
        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            base.OnDynamicDraw(e);

            if (!Dragging || !_snapFrom.IsValid || !_snapTo.IsValid)
                return;

            e.Display.DrawDottedLine(_snapFrom, _snapTo, System.Drawing.Color.Black);
            e.Display.DrawPoint(_snapTo, PointStyle.RoundActivePoint, 3, Runtime.Presets.Colors.CurveSegmentHighlight);
        }

        // -----------------------------------------------------------------------------
        // Dragging an offset
        // -----------------------------------------------------------------------------

        private void BeginDrag(GetPointMouseEventArgs e, WelrolorOffsetResult result)
        {
            // BeginDrag only saves where the drag started. The model is not changed until the
            // first real move.
            WelrolorOffsetSource source = _model.Sources[result.SourceIndex];
            _dragSource = result.SourceIndex;

            _preDrag = _model.State;
            _startSigned = _model.SignedDistance;
            _moved = false;
            _downX = e.WindowPoint.X;
            _downY = e.WindowPoint.Y;

            Point3d local = _hoverPoint;
            local.Transform(source.ToLocal);
            _grabLocal = local;

            // The result's own sign wins; where it has none, the side of the grabbed point decides.
            double grabbedSigned = WelrolorOffset.SignedPlanDistance(source, local.X, local.Y);
            // For example, a grabbed point at signed distance -2.0 on a result with no sign drags
            // the negative side.
            _dragSign = result.Sign != 0
                ? result.Sign
                : (grabbedSigned < 0.0 ? -1 : 1);

            _useScreenFallback = !ProjectToDragPlane(e, source, out Point3d grab);
            _slack = 0;

            // Projecting the ray onto the grabbed point's own height is an exact inverse of the
            // mapping; the slack keeps the curve from jumping at the first move. Where the ray
            // grazes that height, the drag is driven by the screen motion instead.
            if (_useScreenFallback)
                SetupScreenFallback(e, source);
            else
                _slack = Math.Abs(_startSigned) - Math.Abs(WelrolorOffset.SignedPlanDistance(source, grab.X, grab.Y));

            // Hover is cleared because the drag owns the curve; ActiveSource tells the conduit
            // which source is in the drag.
            _conduit.HoveredResult = -1; // the hover cannot move while the drag owns the curve
            _conduit.ActiveSource = _dragSource;
            Dragging = true;
        }

        private void UpdateDrag(GetPointMouseEventArgs e)
        {
            if (_dragSource < 0 || _dragSource >= _model.Sources.Count)
                return;

            // The button came up without a mouse-up reaching this getter: go back to hovering.
            // The curve is left where the last move put it.
            if (!e.LeftButtonDown)
            {
                ResetDragState();
                UpdateHover(e);
                return;
            }

            WelrolorOffsetSource source = _model.Sources[_dragSource];
            bool bothSides = _model.BothSides;
            bool snapping = e.Source.OsnapEventType != Rhino.ApplicationSettings.OsnapModes.None;

            // The first move must clear the mouse-down position before the offset follows it,
            // so that a little jitter on a click does not move the curve.
            if (!_moved)
            {
                // The 5 pixel dead zone only applies before the first real move; after that every
                // move counts.
                if (Math.Abs(e.WindowPoint.X - _downX) <= 5 && Math.Abs(e.WindowPoint.Y - _downY) <= 5)
                    return;

                _moved = true;
                // The grab point becomes the model's reference only once the mouse really moves,
                // so a plain click changes nothing.
                _model.SetReference(_dragSource, _grabLocal, _dragSign);
            }

            _snapFrom = Point3d.Unset;
            _snapTo = Point3d.Unset;

            double distance;

            // An object snap wins over both ray modes and gives the exact plan distance to the
            // snapped point, with no slack and no rounding.
            if (snapping)
            {
                Point3d local = e.Point;
                local.Transform(source.ToLocal);

                distance = WelrolorOffset.SignedPlanDistance(source, local.X, local.Y);

                _snapTo = e.Point;
                _snapFrom = _model.NearestOnSource(_dragSource, local);
            }
            else if (_useScreenFallback)
            {
                if (!(_screenPixelsPerUnit > 0))
                    return;

                double projected = ((e.WindowPoint.X - _downX) * _screenDirX
                                  + (e.WindowPoint.Y - _downY) * _screenDirY) / _screenPixelsPerUnit;
                // With both sides only the size matters, and motion along the drag side's
                // direction makes it grow.
                distance = bothSides ? Math.Abs(_startSigned) + projected * _dragSign : _startSigned + projected;
                distance = _model.RoundToStep(distance);
            }
            else
            {
                if (!ProjectToDragPlane(e, source, out Point3d grab))
                    return;

                double reach = WelrolorOffset.SignedPlanDistance(source, grab.X, grab.Y);
                // The size never falls below the minimum, and the original sign of reach is kept.
                double magnitude = Math.Max(_model.MinimumDistance,
                    _model.RoundToStep(Math.Abs(reach) + _slack));
                distance = reach < 0 ? -magnitude : magnitude;
            }

            if (!RhinoMath.IsValidDouble(distance))
                return;

            // With both sides the distance is always positive; one side keeps the sign that picks
            // the side.
            _model.SetSigned(bothSides ? Math.Abs(distance) : distance);
            FollowDimension();
            Redraw(e.Viewport);
        }

        /// <summary>
        /// Moves the cursor dimension along with the offset.
        /// </summary>
        private void FollowDimension()
        {
            if (_model.TryGetDimension(out Point3d pointA, out Point3d pointB, out Vector3d perpendicular, out Vector3d placement))
                _conduit.SetCursor(true, pointB, perpendicular, placement);
        }

        // -----------------------------------------------------------------------------
        // Getting the drag under the cursor
        // -----------------------------------------------------------------------------

        /// <summary>
        /// Projects the view ray onto the plane the grab was made at.
        /// </summary>
        private bool ProjectToDragPlane(GetPointMouseEventArgs e, WelrolorOffsetSource source, out Point3d local)
        {
            local = Point3d.Unset;

            if (!e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out Line frustum))
                return false;

            frustum.Transform(source.ToLocal);

            Vector3d direction = frustum.To - frustum.From;
            double directionLength = direction.Length;
            // A ray with length zero, or one that is less than 10% vertical in the local frame, is
            // rejected, so t never divides by a tiny Z.
            if (!(directionLength > 0) || Math.Abs(direction.Z) / directionLength < GrazingLimit)
                return false;

            // Crosses the horizontal plane at the grabbed height in local coordinates.
            double t = (_grabLocal.Z - frustum.From.Z) / direction.Z;
            local = frustum.From + direction * t;
            return local.IsValid;
        }

        /// <summary>
        /// Screen direction and pixels per world unit for the offset direction, worked out at the
        /// point that was grabbed.
        /// </summary>
        private void SetupScreenFallback(GetPointMouseEventArgs e, WelrolorOffsetSource source)
        {
            _screenPixelsPerUnit = 0;

            Vector3d direction = WelrolorOffset.PositiveDirection(source, _grabLocal, _model.Tolerance,
                out int side, out _, out _);
            // A negative side means no usable direction, so the scale stays 0 and UpdateDrag
            // ignores moves.
            if (side < 0) return;

            direction.Transform(source.ToWorld);
            if (!direction.Unitize())
                return;

            if (!e.Viewport.GetWorldToScreenScale(_hoverPoint, out double pixelsPerUnit) || !(pixelsPerUnit > 0))
                return;

            // Measured over a 50 pixel world step. For example, at 10 px per unit that is 5 units,
            // and if they span 40 screen pixels the scale is 8 px per unit.
            const double span = 50.0;
            double worldUnits = span / pixelsPerUnit;

            Transform windowXform = e.Viewport.GetTransform(CoordinateSystem.World, CoordinateSystem.Screen);
            Point3d screenFrom = _hoverPoint;
            screenFrom.Transform(windowXform);
            Point3d screenTo = _hoverPoint + direction * worldUnits;
            screenTo.Transform(windowXform);

            double dx = screenTo.X - screenFrom.X;
            double dy = screenTo.Y - screenFrom.Y;
            double screenLength = Math.Sqrt(dx * dx + dy * dy);
            // Less than one pixel of motion means the offset runs nearly along the view direction;
            // the scale stays 0.
            if (screenLength < 1.0)
                return;

            _screenDirX = dx / screenLength;
            _screenDirY = dy / screenLength;
            _screenPixelsPerUnit = screenLength / worldUnits;
        }

        // -----------------------------------------------------------------------------
        // Hovering
        // -----------------------------------------------------------------------------

        private void UpdateHover(GetPointMouseEventArgs e)
        {
            int before = _conduit.HoveredResult;
            bool labelBefore = _conduit.LabelHovered;

            bool sideChanged = false;

            // The hover is worked out fresh on every move and only redraws when something changed.
            _conduit.HoveredResult = -1;
            _conduit.LabelHovered = false;
            _hoverPoint = Point3d.Unset;
            _hoverAlong = Vector3d.Unset;

            if (e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out Line frustum))
            {
                _conduit.LabelHovered = _conduit.HitLabel(frustum);
                HitTestResults(e, frustum);
                // The side only follows the mouse when it is over nothing. If the side flips, the
                // results move, so the hit test runs again.
                if (!_conduit.LabelHovered && _conduit.HoveredResult < 0)
                {
                    sideChanged = FollowMouseSide(e.Viewport, frustum);
                    if (sideChanged)
                        HitTestResults(e, frustum);
                }
            }

            if (_conduit.HoveredResult >= 0 && !_conduit.LabelHovered)
            {
                Vector3d height = _model.Sources[_model.Results[_conduit.HoveredResult].SourceIndex].Frame.ZAxis;
                Vector3d perpendicular = Vector3d.CrossProduct(height, _hoverAlong);
                _conduit.SetCursor(true, _hoverPoint, perpendicular, _hoverAlong);
            }
            else
            {
                _conduit.SetCursor(false, Point3d.Unset, Vector3d.Zero, Vector3d.Zero);
            }

            if (sideChanged || before != _conduit.HoveredResult || labelBefore != _conduit.LabelHovered)
                Redraw(e.Viewport);
        }

        private void HitTestResults(GetPointMouseEventArgs e, Line frustum)
        {
            _conduit.HoveredResult = -1;
            _hoverPoint = Point3d.Unset;
            _hoverAlong = Vector3d.Unset;

            // Never below 12 pixels; larger on screens with a scale above 1.
            double limit = Math.Max(HoverPixelTolerance, HoverPixelTolerance * UI.Settings.Instance.General.ScreenScale);

            Transform windowXform = e.Viewport.GetTransform(CoordinateSystem.World, CoordinateSystem.Screen);
            // The sign of W at the middle of the view ray marks which side of the camera is in
            // front.
            double frontW = HomogeneousW(windowXform, frustum.PointAt(0.5));

            List<WelrolorOffsetResult> results = _model.Results;
            double best = limit;
            int bestSegment = -1;

            for (int i = 0; i < results.Count; i++)
            {
                // Passing the best so far as the limit means a result is only picked when it beats
                // every earlier one.
                double d = PixelDistance(windowXform, frontW, results[i],
                    e.WindowPoint.X, e.WindowPoint.Y, best, out int segment);
                if (segment < 0)
                    continue;

                best = d;
                bestSegment = segment;
                _conduit.HoveredResult = i;
            }

            if (_conduit.HoveredResult < 0)
                return;

            Polyline world = results[_conduit.HoveredResult].World;
            Point3d a = world[bestSegment];
            Point3d b = world[bestSegment + 1];

            _hoverPoint = ClosestOnSegment(a, b, frustum);
            _hoverAlong = b - a;
        }

        /// <summary>
        /// Turns the offset to the side of the nearest curve that the mouse is on. Returns whether
        /// the side changed.
        /// </summary>
        private bool FollowMouseSide(RhinoViewport viewport, Line frustum)
        {
            // Both sides has no chosen direction.
            if (_model.BothSides)
                return false;

            // Among the sources, the one nearest the mouse in screen pixels decides the side.
            double nearestPixels = double.MaxValue;
            double sideValue = 0.0;

            foreach (WelrolorOffsetSource source in _model.Sources)
            {
                if (!ProjectOntoSource(frustum, source, out Point3d local))
                    continue;

                double signed = WelrolorOffset.SignedPlanDistance(source, local.X, local.Y);

                Point3d world = local;
                world.Transform(source.ToWorld);
                if (!viewport.GetWorldToScreenScale(world, out double pixelsPerUnit) || !(pixelsPerUnit > 0))
                    continue;

                double measured = Math.Abs(signed) * pixelsPerUnit;
                if (measured < nearestPixels)
                {
                    nearestPixels = measured;
                    sideValue = signed;
                }
            }

            double deadBand = Math.Max(SideDeadBandPixels, SideDeadBandPixels * UI.Settings.Instance.General.ScreenScale);
            // Inside the dead band the side stays as it is, so it does not flicker along the curve
            // itself.
            if (nearestPixels == double.MaxValue || nearestPixels < deadBand)
                return false;

            int sign = sideValue < 0.0 ? -1 : 1;
            if (sign == _model.SideSign)
                return false;

            _model.SetSideSign(sign);
            return true;
        }

        /// <summary>
        /// The point the mouse ray cuts the curve's own plane at, in the curve's local frame.
        /// </summary>
        private static bool ProjectOntoSource(Line frustum, WelrolorOffsetSource source, out Point3d local)
        {
            local = Point3d.Unset;

            Line line = frustum;
            line.Transform(source.ToLocal);

            Vector3d direction = line.To - line.From;
            double directionLength = direction.Length;
            if (!(directionLength > 0) || Math.Abs(direction.Z) / directionLength < GrazingLimit)
                return false;

            // Up to three passes, each landing on the height found at the previous point.
            // A source without a height stops after the first pass.
            double height = 0.0;
            // Each pass uses the height the previous point gave, which moves the point closer to a
            // sloped source's surface.
            for (int pass = 0; pass < 3; pass++)
            {
                double t = (height - line.From.Z) / direction.Z;
                local = line.From + direction * t;
                if (source.Height == WelrolorOffsetHeight.InPlane)
                    break;
                height = WelrolorOffset.HeightAt(source, local.X, local.Y);
            }
            return local.IsValid;
        }

        private void TrackView(RhinoViewport viewport)
        {
            if (viewport?.ParentView != null)
                _conduit.InteractionViewSerial = viewport.ParentView.RuntimeSerialNumber;
        }

        private static void Redraw(RhinoViewport viewport)
        {
            if (viewport?.ParentView != null) viewport.ParentView.Redraw();
            else if (RhinoDoc.ActiveDoc != null) RhinoDoc.ActiveDoc.Views.Redraw();
        }

        private static double HomogeneousW(Transform xform, Point3d p)
        {
            // The fourth row of the projective transform; its sign tells whether a point lies in
            // front of the camera or behind it.
            return xform.M30 * p.X + xform.M31 * p.Y + xform.M32 * p.Z + xform.M33;
        }

        /// <summary>
        /// Projects a world point to screen pixels. Points behind the camera project to the wrong
        /// side, so they are skipped instead.
        /// </summary>
        private static bool Project(Transform xform, double frontW, Point3d p, out double x, out double y)
        {
            x = 0;
            y = 0;

            double w = HomogeneousW(xform, p);
            // A W near zero, or one whose sign differs from the front reference, lies on or behind
            // the camera plane.
            if (!(Math.Abs(w) > 1e-12) || (w > 0) != (frontW > 0))
                return false;

            x = (xform.M00 * p.X + xform.M01 * p.Y + xform.M02 * p.Z + xform.M03) / w;
            y = (xform.M10 * p.X + xform.M11 * p.Y + xform.M12 * p.Z + xform.M13) / w;
            return true;
        }

        private double PixelDistance(Transform xform, double frontW, WelrolorOffsetResult result,
            int mouseX, int mouseY, double limit, out int segment)
        {
            segment = -1;
            double best = limit;

            Polyline world = result?.World;
            if (world == null || world.Count < 2)
                return best;

            double ax, ay;
            bool aValid = Project(xform, frontW, world[0], out ax, out ay);

            for (int i = 1; i < world.Count; i++)
            {
                double bx, by;
                bool bValid = Project(xform, frontW, world[i], out bx, out by);

                if (aValid && bValid)
                {
                    double ex = bx - ax;
                    double ey = by - ay;
                    double len2 = ex * ex + ey * ey;
                    // A segment shorter than about 1e-6 pixels is measured from its first end.
                    double u = len2 > 1e-12 ? ((mouseX - ax) * ex + (mouseY - ay) * ey) / len2 : 0.0;
                    u = Math.Max(0.0, Math.Min(1.0, u));

                    double dx = ax + ex * u - mouseX;
                    double dy = ay + ey * u - mouseY;
                    double pixels = Math.Sqrt(dx * dx + dy * dy);

                    // Segments the result reports as not grabbable are skipped even when they are
                    // nearest.
                    if (pixels < best && result.IsGrabbable(i - 1))
                    {
                        best = pixels;
                        segment = i - 1;
                    }
                }

                ax = bx;
                ay = by;
                aValid = bValid;
            }

            return best;
        }

        private static Point3d ClosestOnSegment(Point3d a, Point3d b, Line line)
        {
            Vector3d seg = b - a;
            Vector3d cam = line.To - line.From;
            Vector3d a2c = a - line.From;

            double aa = seg * seg;
            double ab = seg * cam;
            double bb = cam * cam;
            double wc = seg * a2c;
            double wd = cam * a2c;

            double den = aa * bb - ab * ab;
            // A segment nearly parallel to the view ray falls back to its start point instead of
            // dividing by almost zero.
            double u = den > 1e-12 * aa * bb ? (ab * wd - bb * wc) / den : 0.0;
            u = Math.Max(0.0, Math.Min(1.0, u));

            return a + seg * u;
        }
    }
}
