/*
 * Draws an offset preview in Rhino viewports: each source polyline thin, each result polyline
 * thicker and highlighted when hovered or tied to the active source, and a dotted dimension
 * between two model points with a distance TextBox at its midpoint. The label is cached and
 * rebuilt only when the model version, its text or the camera changes, and once a label exists
 * only the interaction view may rebuild it. A separate overlay pass draws a pair of animated
 * arrows at the cursor through WelrolorOffsetCursor. SetCursor hands the edit-mode cursor off and
 * back, and Teardown hides the cursor, disables the conduit and clears label and hover state.
 */
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using System;
using static System.Math;

namespace Welrolor
{
    public class WelrolorOffsetConduit : DisplayConduit
    {
        public WelrolorOffset Model;
        public TextBox DistanceLabel { get; private set; }
        public bool LabelHovered;

        // World-space cursor arrow state
        public bool ShowCursor { get; private set; }
        public Point3d CursorPoint { get; private set; }
        public Vector3d CursorAcross { get; private set; }
        public Vector3d CursorAlong { get; private set; }

        /// <summary>
        /// Index into Model.Results of the hovered result, or -1 for none.
        /// </summary>
        public int HoveredResult = -1;
        /// <summary>
        /// Source index whose results are all highlighted, or -1 for none; the mouse watch only
        /// resets the model's side while this is negative.
        /// </summary>
        public int ActiveSource = -1;
        /// <summary>
        /// Side sign that the mouse watch puts back on the model when the pointer leaves a view in
        /// single-side mode.
        /// </summary>
        public int PickedSide = 1;
        /// <summary>
        /// Runtime serial of the view that owns the interaction; 0 means the active document's
        /// active view is used instead.
        /// </summary>
        public uint InteractionViewSerial;

        /// <summary>
        /// True while this conduit has hidden the edit-mode cursor, so hiding the arrows restores
        /// WelrolorEditMode.CursorShown and stops the animation only when this conduit took them
        /// over; repeated hide calls then do nothing.
        /// </summary>
        private bool _cursorOwned;
        /// <summary>
        /// Cache keys compared in RebuildLabel; they only matter once DistanceLabel exists, because
        /// the first build skips the check.
        /// </summary>
        private int _labelVersion = -1;
        private string _labelText;
        private Point3d _labelCameraLocation = Point3d.Unset;
        private Vector3d _labelCameraDirection = Vector3d.Unset;

        public WelrolorOffsetConduit(WelrolorOffset model)
        {
            Model = model;
            CursorPoint = Point3d.Unset;
        }

        /// <summary>
        /// Setting the cached version to -1 makes the next foreground draw rebuild the label,
        /// provided the model's version is not -1.
        /// </summary>
        public void InvalidateLabel()
        {
            _labelVersion = -1;
        }

        public bool LabelInEdit => DistanceLabel != null && DistanceLabel.InEdit;

        /// <summary>
        /// An invalid point hides the arrows even when show is true; the axes are stored either
        /// way. Showing hides the edit-mode cursor and restarts its animation only if it is not
        /// already running.
        /// </summary>
        public void SetCursor(bool show, Point3d point, Vector3d across, Vector3d along)
        {
            bool visible = show && point.IsValid;
            ShowCursor = visible;
            CursorPoint = visible ? point : Point3d.Unset;
            CursorAcross = across;
            CursorAlong = along;
            if (visible)
            {
                WelrolorEditMode.CursorShown = false;
                if (!CursorAnimation.Started) CursorAnimation.RestartAnimation();
                _cursorOwned = true;
                return;
            }
            if (_cursorOwned)
            {
                _cursorOwned = false;
                WelrolorEditMode.CursorShown = true;
                CursorAnimation.Stop();
            }
        }

        /// <summary>
        /// A label that is being edited never counts as a hit.
        /// </summary>
        public bool HitLabel(Line frustumLine)
        {
            return DistanceLabel != null && !DistanceLabel.InEdit && DistanceLabel.TestIfLineInTextBox(frustumLine);
        }

        /// <summary>
        /// Views without a parent view never match. A nonzero serial must match exactly; otherwise
        /// the view must be the active document's active view.
        /// </summary>
        public bool IsInteractionView(RhinoViewport viewport)
        {
            RhinoView view = viewport?.ParentView;
            if (view == null) return false;
            if (InteractionViewSerial != 0)
                return view.RuntimeSerialNumber == InteractionViewSerial;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            RhinoView active = doc?.Views.ActiveView;
            return active != null && active.RuntimeSerialNumber == view.RuntimeSerialNumber;
        }

        /// <summary>
        /// Adds the model's bounds so the conduit's box, which Rhino uses for view clipping, covers
        /// the preview; invalid bounds are skipped.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBox(e);
            if (Model != null && Model.Bounds.IsValid)
                e.IncludeBoundingBox(Model.Bounds);
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            base.DrawForeground(e);
            if (Model == null) return;
            DisplayPipeline d = e.Display;
            var colors = Runtime.Presets.Colors;
            var sourceColor = HudContrast.Adapt(d, colors.CurveSegmentHighlightLighter);
            var candidateColor = HudContrast.Adapt(d, colors.CurveColor);
            var hoverColor = HudContrast.Adapt(d, colors.CurveSegmentHighlight);
            foreach (WelrolorOffsetSource source in Model.Sources)
                d.DrawPolyline(source.World, sourceColor, 2);
            var results = Model.Results;
            for (int i = 0; i < results.Count; i++)
            {
                // A result is drawn at width 5 in the hover color when it is the hovered one or
                // belongs to the active source, and at width 3 otherwise.
                bool hot = i == HoveredResult || (ActiveSource >= 0 && results[i].SourceIndex == ActiveSource);
                d.DrawPolyline(results[i].World, hot ? hoverColor : candidateColor, hot ? 5 : 3);
            }
            // Without a dimension the method stops here, so an existing label is not drawn either.
            if (!Model.TryGetDimension(out Point3d a, out Point3d b, out _, out _)) return;
            d.DrawDottedLine(a, b, candidateColor);
            d.DrawPoint(a, PointStyle.RoundSimple, 5, HudContrast.Adapt(d, colors.PointBorderColor));
            // b gets a 7-pixel border dot under a 5-pixel highlight dot, which reads as a ring; a
            // is a single 5-pixel dot.
            d.DrawPoint(b, PointStyle.RoundSimple, 7, HudContrast.Adapt(d, colors.PointBorderColor));
            d.DrawPoint(b, PointStyle.RoundSimple, 5, HudContrast.Adapt(d, colors.HighlightColor));
            RebuildLabel(e, a + (b - a) * 0.5);
            DistanceLabel?.OnDraw(e);
        }

        protected override void DrawOverlay(DrawEventArgs e)
        {
            base.DrawOverlay(e);
            // The arrows are skipped while the label is being edited and in any view other than
            // the interaction view.
            if (Model == null || !ShowCursor || LabelInEdit) return;
            if (!IsInteractionView(e.Viewport)) return;
            WelrolorOffsetCursor.Draw(e, CursorPoint, CursorAcross, CursorAlong);
        }

        /// <summary>
        /// Leaves the label alone while it is edited. The first label is built in whichever view
        /// draws first; after that a rebuild happens only in the interaction view, and only when
        /// the model version, text, camera location or direction differs from the last build.
        /// </summary>
        private void RebuildLabel(DrawEventArgs e, Point3d anchor)
        {
            if (LabelInEdit) return;
            RhinoViewport viewport = e.Viewport;
            Point3d location = viewport.CameraLocation;
            Vector3d direction = viewport.CameraDirection;
            string text = Model.LabelText;
            if (DistanceLabel != null)
            {
                if (!IsInteractionView(viewport)) return;
                if (_labelVersion == Model.Version && text == _labelText && location == _labelCameraLocation && direction == _labelCameraDirection)
                    return;
            }
            UI.Units.ConvertUnit(Runtime.ShapeData.FontSize.CurrentValue, Runtime.ShapeData.FontSize.Unit, Runtime.DocumentUnit.Unit, out double fontSize);
            // The negated test also catches NaN, so an unusable font size falls back to 0.5 cm
            // converted to document units.
            if (!(fontSize > 0.0)) UI.Units.ConvertUnit(0.5, UI.Unit.Centimeter, Runtime.DocumentUnit.Unit, out fontSize);
            TextBox label = CreateLabel(anchor, text, fontSize, Runtime.Presets.Colors.CurveColor, e);
            // A failed build keeps the previous label and cache, so the next draw tries again.
            if (label == null) return;
            DistanceLabel = label;
            _labelVersion = Model.Version;
            _labelText = text;
            _labelCameraLocation = location;
            _labelCameraDirection = direction;
        }

        private static TextBox CreateLabel(Point3d anchor, string text, double fontSize, Color color, DrawEventArgs e)
        {
            PolylineCurve bounds = TextBox.GetTextBoxElevationBounds(anchor, fontSize, e, out string measured);
            if (bounds == null) return null;
            FitWidth(bounds, measured, text, e);
            return new TextBox(anchor, bounds, TextBoxTypes.None, text, fontSize, color);
        }

        /// <summary>
        /// Scales the bounds sideways by the ratio of the text's rendered width to that of the
        /// measured string returned with the bounds. Example: measured 100 px and text 80 px give a
        /// factor of 0.8, so the box shrinks to 80% of its width about its centre and keeps its
        /// height. Ratios within 0.001 of 1 are ignored.
        /// </summary>
        private static void FitWidth(PolylineCurve bounds, string measured, string text, DrawEventArgs e)
        {
            if (bounds.PointCount < 4 || string.IsNullOrEmpty(measured) || string.IsNullOrEmpty(text)) return;
            Rectangle widen = e.Display.Measure2dText(measured, Point2d.Origin, true, 0, 200, "Segoe UI");
            Rectangle actual = e.Display.Measure2dText(text, Point2d.Origin, true, 0, 200, "Segoe UI");
            if (widen.Width <= 0 || actual.Width <= 0) return;
            double factor = (double)actual.Width / widen.Width;
            if (Abs(factor - 1.0) < 0.001) return;
            // Corner 0 to 1 gives the width axis and 0 to 3 the height axis; the midpoint of the 0
            // to 2 diagonal is the centre.
            Vector3d lateral = bounds.Point(1) - bounds.Point(0);
            Vector3d vertical = bounds.Point(3) - bounds.Point(0);
            if (!lateral.Unitize() || !vertical.Unitize()) return;
            Point3d center = bounds.Point(0) + (bounds.Point(2) - bounds.Point(0)) / 2.0;
            Plane plane = new Plane(center, lateral, vertical);
            if (plane.IsValid) bounds.Transform(Transform.Scale(plane, factor, 1.0, 1.0));
        }

        public void Teardown()
        {
            SetCursor(false, Point3d.Unset, Vector3d.Zero, Vector3d.Zero);
            Enabled = false;
            DistanceLabel = null;
            HoveredResult = -1;
            ActiveSource = -1;
        }
    }

    internal static class WelrolorOffsetCursor
    {
        /// <summary>
        /// Closed arrow outline pointing along +Y, with its base at y 0.5 and tip at y 1.6, in
        /// units later multiplied by the arrow scale.
        /// </summary>
        private static readonly Point3d[] Profile =
        {
            new Point3d(-0.12, 0.5, 0.0), new Point3d(0.12, 0.5, 0.0), new Point3d(0.09, 1.1, 0.0),
            new Point3d(0.3, 1.05, 0.0), new Point3d(0.0, 1.6, 0.0), new Point3d(-0.3, 1.05, 0.0),
            new Point3d(-0.09, 1.1, 0.0), new Point3d(-0.12, 0.5, 0.0)
        };
        /// <summary>
        /// After a quarter turn and a 1.35 scale these become lines parallel to the along axis at
        /// ±0.675 scale units either side of the point, inside the arrow bases that start at 1.0.
        /// </summary>
        private static readonly Line[] Bars =
        {
            new Line(new Point3d(1, 0.5, 0), new Point3d(-1, 0.5, 0)),
            new Line(new Point3d(1, -0.5, 0), new Point3d(-1, -0.5, 0))
        };
        private const int Sides = 2;

        public static void Draw(DrawEventArgs e, Point3d point, Vector3d across, Vector3d along)
        {
            if (!point.IsValid) return;
            double scale = GetArrowScale(e.Viewport, point);
            if (!(scale > 0)) return;
            Vector3d x = across;
            if (!x.Unitize()) return;
            // Removes the part of along that lies on across, so a zero, parallel or invalid vector
            // aborts drawing.
            Vector3d y = along - x * (along * x);
            if (!y.Unitize()) return;
            Plane plane = new Plane(point, x, y);
            if (!plane.IsValid) return;
            Transform oTo = Transform.PlaneToPlane(Plane.WorldXY, plane);
            const double gap = 0.5;
            Transform offset = Transform.Translation(new Vector3d(0, gap, 0));
            Transform animation = Transform.Translation(new Vector3d(0, Runtime.WelrolorEditMode.AnimatedOffset, 0));
            Transform scl = Transform.Scale(Point3d.Origin, scale);
            var color = HudContrast.Adapt(e.Display, Runtime.Presets.Colors.CursorColor);
            for (int j = 0; j < Sides; j++)
            {
                // For j = 0 the turn is 3π/2, sending the profile's +Y to +X; for j = 1 it is
                // 5π/2, the same as π/2, sending +Y to −X, so the two arrows point away from the
                // point in opposite directions along across.
                Transform side = Transform.Rotation(PI * (j + 1) + PI / 2.0, Point3d.Origin);
                Point3d[] pts = new Point3d[Profile.Length];
                for (int i = 0; i < Profile.Length; i++)
                {
                    Point3d p = Profile[i];
                    // The gap and animated shift are applied in profile units before scaling, so
                    // they grow with the arrow; the plane mapping comes last.
                    p.Transform(offset);
                    p.Transform(animation);
                    p.Transform(scl);
                    p.Transform(side);
                    p.Transform(oTo);
                    pts[i] = p;
                }
                using (var curve = new PolylineCurve(pts))
                {
                    // Only the first hatch is drawn, but every one returned is disposed.
                    var hatches = Hatch.Create(curve, 0, 0, 0, 0.1);
                    if (hatches == null) continue;
                    if (hatches.Length > 0 && hatches[0] != null)
                        e.Display.DrawHatch(hatches[0], color, color);
                    foreach (var hatch in hatches) hatch?.Dispose();
                }
            }
            Transform rot = Transform.Rotation(PI / 2.0, Point3d.Origin);
            Transform barScale = Transform.Scale(Point3d.Origin, scale * 1.35);
            Line[] bars = new Line[Bars.Length];
            for (int i = 0; i < Bars.Length; i++)
            {
                Line l = Bars[i];
                l.Transform(rot);
                l.Transform(barScale);
                l.Transform(oTo);
                bars[i] = l;
            }
            e.Display.DrawLines(bars, HudContrast.Adapt(e.Display, Runtime.Presets.Colors.CurveHoverAdjacentColor), 1);
        }

        /// <summary>
        /// Gives the world length that spans 20 pixels at the point, times the UI screen scale,
        /// capped at 40 cm in document units. Example: at 4 pixels per unit with screen scale 1,
        /// 20/4 gives 5 units. Returns 0 when no positive pixel scale is available, which makes
        /// Draw skip.
        /// </summary>
        private static double GetArrowScale(RhinoViewport viewport, Point3d point)
        {
            if (!viewport.GetWorldToScreenScale(point, out double pixelScale) || pixelScale <= 0) return 0.0;
            double screenScale = UI.Settings.Instance.General.ScreenScale;
            double screenSpace = 20.0 / pixelScale * screenScale;
            UI.Units.ConvertUnit(40.0, UI.Unit.Centimeter, Runtime.DocumentUnit.Unit, out double limit);
            return Min(limit, screenSpace);
        }
    }
}
