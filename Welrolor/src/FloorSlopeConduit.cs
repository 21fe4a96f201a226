using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Welrolor
{
    /// <summary>
    /// Draws the Floor Slope session: the boundary outline, the saved slope furniture, the
    /// in-progress gesture, and the floating HUD. Everything it draws is view furniture - nothing
    /// here is baked into the document.
    /// </summary>
    internal sealed class FloorSlopeConduit : DisplayConduit
    {
        private readonly FloorSlopeSession _session;
        public readonly SurfaceSlopeDisplay Display = new SurfaceSlopeDisplay();
        public readonly FloorSlopeHud Hud;
        public readonly SlopeHighlight Highlight = new SlopeHighlight();
        public Point3d Cursor = Point3d.Unset;

        public FloorSlopeConduit(FloorSlopeSession session)
        {
            _session = session;
            Hud = new FloorSlopeHud(session);
        }

        // Offer the boundary and the pending gesture as the conduit's extent, so the viewport
        // keeps this furniture in its drawable range.
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBox(e);
            var bb = _session.Feature.Boundary?.BoundaryPolyline?.BoundingBox;
            if (bb.HasValue && bb.Value.IsValid)
                e.IncludeBoundingBox(bb.Value);
            // The pending gesture is dynamic furniture that can reach past the boundary's edge.
            foreach (Point3d p in _session.Pending)
                e.IncludeBoundingBox(new BoundingBox(p, p));
        }
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            base.PostDrawObjects(e);

            // Drawn regardless of how the boundary sits down.
            Mesh tile = _session.Feature.Boundary?.BoundaryMesh;
            // An empty mesh is skipped rather than passed to the wire draw.
            if (tile != null && tile.Faces.Count > 0)
                e.Display.DrawMeshWires(tile, Runtime.Presets.Colors.ControlPointColorInactive);

            // Drawn as a part other than the primary one, so ridges show their handles.
            Display.Draw(e, _session.Work,
                color: Runtime.Presets.Colors.CurveColor,
                showLabels: true,
                highlight: Highlight,
                primary: false);

            DrawPending(e);
        }

        /// <summary>
        /// The line / ridge being drawn, and the arrow gesture - previewed before release.
        /// </summary>
        private void DrawPending(DrawEventArgs e)
        {
            List<Point3d> pending = _session.Pending;
            if (pending.Count == 0) return;

            // Everything pending is flattened onto the session plane plus the display lift, so the
            // preview sits just above the floor rather than at the picked heights.
            var z = _session.PlaneZ + SurfaceSlopeDisplay.Lift;
            System.Drawing.Color preview = Runtime.Presets.Colors.CurveSegmentHighlight;
            Point3d Up(Point3d p) => new Point3d(p.X, p.Y, z);

            if (_session.Tool == FloorSlopeTool.Arrow)
            {
                Point3d tail = Up(pending[0]);
                if (Cursor.IsValid)
                {
                    Point3d head = Up(Cursor);
                    // The tail is recomputed from the projected head, so the preview shows the
                    // arrow the session would actually record, not the raw first click.
                    tail = Up(_session.ArrowTailFor(tail, head));
                    // A zero-length arrow has no direction, so only the tail point is drawn until
                    // the cursor moves away from it.
                    if (tail.DistanceTo(head) > 0)
                    {
                        e.Display.DrawLine(new Line(tail, head), preview, 3);
                        e.Display.DrawArrow(new Line(tail, head), preview);
                    }
                }
                // The tail marker is drawn even without a valid cursor, so the first click always
                // shows up.
                e.Display.DrawPoint(tail, PointStyle.ActivePoint, 6, preview);
                return;
            }

            var points = new Polyline(pending.Select(Up));
            // The live cursor becomes the rubber-band end of the line or ridge; with one pending
            // point and a cursor this still makes two points.
            if (Cursor.IsValid) points.Add(Up(Cursor));
            if (points.Count >= 2)
                e.Display.DrawPolyline(points, preview, 4);
            e.Display.DrawPoints(pending.Select(Up), PointStyle.ActivePoint, 6, preview);
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            base.DrawForeground(e);
            // A non-positive DPI scale falls back to 1 so the HUD never collapses to zero size.
            float dpi = e.Display.DpiScale <= 0 ? 1f : e.Display.DpiScale;
            Hud.Draw(new HudGraphics(e.Display, dpi));
        }

        public void Teardown()
        {
            // Disabling first stops further draw calls from touching labels whose graphics are
            // released below.
            Enabled = false;
            foreach (SlopeLabel label in Display.Labels)
                label.Box?.ReleaseGraphics();
            // Redraw removes the furniture from every view straight away once the conduit is off.
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }
    }
}
