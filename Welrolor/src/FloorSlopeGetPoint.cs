/*
 * A GetPoint that handles the Floor Slope session's mouse input, sharing the HUD, highlight and
 * cursor state held by the conduit. OnMouseDown checks the HUD panel first. A click inside the
 * panel becomes a HUD action and returns early. Any other click stores its time and window
 * position so that the next click can be tested as a double-click, which asks to edit the hovered
 * label. OnMouseMove works out the hovered HUD button, label and nearest saved item, then redraws
 * only when something changed or a gesture is pending. Results are left in public fields for the
 * caller, and ResetRequests clears them between picks.
 */
using System;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Point = System.Drawing.Point;

namespace Welrolor
{
    /// <summary>
    /// The Floor Slope session's pick.
    /// HUD buttons are hit-tested in LOGICAL panel coordinates before the 3D pick sees the click.
    /// Double-click detection is done here (OnMouseDown), never via OnSpecialKey(DoubleClick).
    /// </summary>
    internal sealed class FloorSlopeGetPoint : GetPoint
    {
        /// <summary>
        /// A second press counts as a double-click only if it comes within 400 ms of the previous
        /// press and within 5 window pixels of it on each axis.
        /// </summary>
        private const double DoubleClickMilliseconds = 400;
        private const int DoubleClickPixelSlack = 5;
        /// <summary>
        /// This pick radius is in client pixels and is scaled by the screen scale, floored at 1, so
        /// a scale of 1.5 gives 15 pixels.
        /// </summary>
        private const double HoverPixels = 10;

        private readonly FloorSlopeSession _session;
        private readonly FloorSlopeConduit _conduit;

        /// <summary>The HUD button the last interaction resolved to - drained by the controller.</summary>
        public FloorSlopeHudAction HudAction;
        /// <summary>Set when a double-click landed on an existing tag.</summary>
        public SlopeLabel EditLabelRequested;
        public bool ClickedOnLabel;

        public Guid HoveredId = Guid.Empty;

        /// <summary>
        /// Starting at MinValue makes the elapsed time huge, so the first press can never count as
        /// a double-click.
        /// </summary>
        private DateTime _lastDown = DateTime.MinValue;
        private int _lastDownX = int.MinValue, _lastDownY = int.MinValue;

        public FloorSlopeGetPoint(FloorSlopeSession session, FloorSlopeConduit conduit)
        {
            _session = session;
            _conduit = conduit;
            PermitObjectSnap(true);
            PermitElevatorMode(0);
            AcceptNothing(true);
            AcceptUndo(true);
        }

        /// <summary>
        /// Call this before each pick so that a HUD action or edit request from an earlier
        /// interaction is not read again.
        /// </summary>
        public void ResetRequests()
        {
            HudAction = FloorSlopeHudAction.None;
            EditLabelRequested = null;
            ClickedOnLabel = false;
        }

        protected override void OnMouseDown(GetPointMouseEventArgs e)
        {
            base.OnMouseDown(e);
            // The HUD is laid out in logical units, so the window pixel is converted through the
            // viewport's DPI before hit-testing.
            PointF logical = HudDpi.ToLogical(e.Viewport, e.WindowPoint);

            // A click on the HUD returns before the double-click timestamps are updated, so it
            // never counts toward a double-click.
            if (_conduit.Hud.Contains(logical))
            {
                HudAction = _conduit.Hud.HitTest(logical);
                if (HudAction == FloorSlopeHudAction.None)
                    HudAction = FloorSlopeHudAction.Panel;   // swallow dead panel space
                return;                                      // the HUD owns this click
            }

            // Double-click detection: time + pixel distance (OnSpecialKey(DoubleClick) is unreliable).
            DateTime now = DateTime.UtcNow;
            bool isDouble = (now - _lastDown).TotalMilliseconds <= DoubleClickMilliseconds
                            && Math.Abs(e.WindowPoint.X - _lastDownX) <= DoubleClickPixelSlack
                            && Math.Abs(e.WindowPoint.Y - _lastDownY) <= DoubleClickPixelSlack;
            _lastDown = now;
            _lastDownX = e.WindowPoint.X;
            _lastDownY = e.WindowPoint.Y;

            // The hovered label comes from the last OnMouseMove, which only sets it when no
            // gesture is pending and the cursor is outside the HUD.
            ClickedOnLabel = _conduit.Highlight.HoveredLabel != null;
            // An edit is requested only when no gesture is pending. Clearing the timestamp then
            // stops a third quick click from counting as another double-click.
            if (isDouble && _conduit.Highlight.HoveredLabel != null && _session.Pending.Count == 0)
            {
                // Second click of a double-click on an existing tag = EDIT IT, even with the line
                // tool active.
                _lastDown = DateTime.MinValue;
                EditLabelRequested = _conduit.Highlight.HoveredLabel;
            }
        }

        protected override void OnMouseMove(GetPointMouseEventArgs e)
        {
            base.OnMouseMove(e);
            PointF cursor = HudDpi.ToLogical(e.Viewport, e.WindowPoint);

            FloorSlopeHudAction hover = _conduit.Hud.Contains(cursor) ? _conduit.Hud.HitTest(cursor) : FloorSlopeHudAction.None;

            // Remember what we redraw over BEFORE overwriting it, to tell whether anything changed.
            SlopeLabel oldLabel = _conduit.Highlight.HoveredLabel;
            Guid oldId = _conduit.Highlight.HoveredId;
            FloorSlopeHudAction oldHover = _conduit.Hud.Hovered;

            _conduit.Hud.Hovered = hover;
            _conduit.Cursor = e.Point;
            // Hover state is cleared on every move and rebuilt below, so a cursor over the HUD
            // leaves both the label and the id empty.
            _conduit.Highlight.HoveredLabel = null;
            HoveredId = Guid.Empty;

            if (!_conduit.Hud.Contains(cursor))
            {
                if (_session.Pending.Count == 0)
                {
                    // Labels are hit-tested with the view ray through the cursor pixel rather than
                    // with the picked 3D point.
                    if (e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out Line ray))
                        _conduit.Highlight.HoveredLabel = _conduit.Display.HitLabel(ray);
                }
                // Distance-to-segment hit for delete.
                if (_session.Tool == FloorSlopeTool.Delete || _session.Tool == FloorSlopeTool.None)
                    HoveredId = NearestItem(e.Viewport, e.WindowPoint);
            }
            // The nearest id is also worked out when no tool is selected, but it is only
            // highlighted while the Delete tool is active.
            _conduit.Highlight.HoveredId = _session.Tool == FloorSlopeTool.Delete ? HoveredId : Guid.Empty;

            // Redraw while a gesture is pending, or when the label/id/hover changed.
            RhinoView view = e.Viewport.ParentView;
            if (_session.Pending.Count > 0
                || oldLabel != _conduit.Highlight.HoveredLabel
                || oldId != _conduit.Highlight.HoveredId
                || oldHover != _conduit.Hud.Hovered)
                view?.Redraw();
        }

        /// <summary>Nearest saved arrow / ridge segment to the cursor, in client pixels.</summary>
        private Guid NearestItem(RhinoViewport viewport, Point cursor)
        {
            SurfaceSlope work = _session.Work;
            // With no active work, or a field that fails to build, nothing can be hovered.
            if (work == null || !work.IsActive)
                return Guid.Empty;
            SlopeField field = work.BuildField();
            if (!field.IsValid)
                return Guid.Empty;

            // The threshold shrinks to each better hit, so the closest item within range wins. On
            // a tie the earlier item is kept, and arrows are checked before ridges.
            double threshold = HoverPixels * Math.Max(1.0, UI.Settings.Instance.General.ScreenScale);
            var best = Guid.Empty;
            double z = SurfaceSlopeDisplay.Lift;

            foreach (SlopeArrow a in work.Arrows)
            {
                Line line = SurfaceSlopeDisplay.ArrowLine(field, a, z);
                double d = ScreenDistance(viewport, line.From, line.To, cursor);
                if (d < threshold) { threshold = d; best = a.Id; }
            }
            foreach (SlopeRidge r in work.Ridges)
            {
                var polyline = SurfaceSlopeDisplay.RidgePolyline(r, z);
                // Each pair of consecutive vertices is tested as its own segment, so a polyline
                // with fewer than two points adds nothing.
                for (int i = 0; i + 1 < polyline.Count; i++)
                {
                    double d = ScreenDistance(viewport, polyline[i], polyline[i + 1], cursor);
                    if (d < threshold) { threshold = d; best = r.Id; }
                }
            }
            return best;
        }

        private static double ScreenDistance(RhinoViewport viewport, Point3d a, Point3d b, Point cursor)
        {
            Point2d pa = viewport.WorldToClient(a), pb = viewport.WorldToClient(b);
            // Both ends are projected to client pixels first. For the segment (0,0)-(10,0), a
            // cursor at (5,3) is 3 pixels away, and a cursor at (13,4) measures to the end (10,0),
            // which is 5 pixels away.
            SlopeGeometry.ClosestOnSegment(pa.X, pa.Y, pb.X, pb.Y, cursor.X, cursor.Y, out double sx, out double sy, out _);
            double dx = cursor.X - sx, dy = cursor.Y - sy;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
