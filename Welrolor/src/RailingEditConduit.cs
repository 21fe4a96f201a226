using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Welrolor
{
    // Display conduit for the Welrolor Railing Builder edit session.
    //
    // Draws the editing guide (a line along +X) plus a live preview of the brep
    // components being built, without writing any object to the document. Drawing a
    // conduit does not modify the document, so nothing here is undoable or dirty — the
    // preview really is ephemeral.
    //
    // Also overlays "Editing Railing" plus the orange border (Draw2d screen-space).
    internal class RailingEditConduit : DisplayConduit
    {
        private static readonly System.Drawing.Color OrangeBorder = Color.FromArgb(255, 125, 0);
        private static readonly System.Drawing.Color LabelText = Color.White;
        private static readonly System.Drawing.Color LabelBack = Color.FromArgb(190, 30, 30, 30);
        protected virtual System.Drawing.Color GuideLine => Color.FromArgb(220, 80, 80, 80);
        private static readonly System.Drawing.Color PreviewWire = Color.FromArgb(60, 60, 60);

        private const int BorderThickness = 6;
        private const int LabelHeight = 18;
        private const int LabelBottomMargin = 24;
        private const int GuideThickness = 2;

        protected virtual string LabelString => "Editing Railing";

        protected readonly DisplayMaterial _previewMaterial =
            new DisplayMaterial(Color.FromArgb(150, 150, 155));

        public RailingEditConduit() { }

        // Supplied by the edit session: the guide line, and the merged list of preview
        // breps (every enabled component's geometry).
        public Curve GuideCurve { get; set; }
        public IEnumerable<Brep> PreviewBreps { get; set; }

        /// <summary>
        /// The preview geometry is not in the document, so without this the view could clip it from
        /// the near/far planes and zoom extents would ignore it.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            if (GuideCurve != null)
                e.IncludeBoundingBox(GuideCurve.GetBoundingBox(false));

            if (PreviewBreps != null)
            {
                foreach (var brep in PreviewBreps)
                    if (brep != null) e.IncludeBoundingBox(brep.GetBoundingBox(false));
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (GuideCurve != null)
            {
                // The guide is drawn even when there is no preset, so the user still sees where
                // the railing will run.
                e.Display.DrawCurve(GuideCurve, GuideLine, GuideThickness);
            }

            if (PreviewBreps != null)
            {
                foreach (var brep in PreviewBreps)
                {
                    if (brep == null) continue;

                    // Cheap immediate-mode shaded body + thin wire outline.
                    e.Display.DrawBrepShaded(brep, _previewMaterial);
                    e.Display.DrawBrepWires(brep, PreviewWire, 1);
                }
            }
        }

        /// <summary>
        /// Foreground drawing is in screen pixels and runs after the scene, so the border and label
        /// sit above all geometry.
        /// </summary>
        protected override void DrawForeground(DrawEventArgs e)
        {
            var viewport = e.Viewport.Bounds;
            int width = viewport.Width;
            int height = viewport.Height;
            // A minimized or collapsed viewport reports zero size; drawing then would give
            // negative rectangles.
            if (width <= 0 || height <= 0) return;

            // Orange border (transparent fill).
            int ox = BorderThickness;
            // The stroke is centred on the rectangle edge, so insetting by half the thickness
            // keeps the whole 6 px border on screen: with a 6 px border the rect starts at 3 and
            // is width - 6 wide.
            var borderRect = new System.Drawing.Rectangle(
                ox / 2,
                ox / 2,
                width - ox,
                height - ox);
            e.Display.Draw2dRectangle(borderRect, OrangeBorder, ox, Color.Transparent);

            // Gray pill with white centered caption.
            int labelHalf = (int)(LabelString.Length * LabelHeight * 0.62);
            int padX = 14;
            int padY = 8;
            int pillWidth = labelHalf + padX * 2;
            int pillHeight = LabelHeight + padY * 2;
            int left = (width - pillWidth) / 2;
            // The pill sits 24 px above the bottom edge; its height is 18 + 16 = 34 px.
            int topY = height - pillHeight - LabelBottomMargin;

            var labelRect = new System.Drawing.Rectangle(left, topY, pillWidth, pillHeight);
            e.Display.Draw2dRectangle(labelRect, LabelBack, 0, LabelBack);

            var center = new Rhino.Geometry.Point2d(width / 2.0, topY + pillHeight / 2.0);
            // The centre point is passed with middle-justification so the caption is centred
            // inside the pill.
            e.Display.Draw2dText(LabelString, LabelText, center, true, LabelHeight);
        }
    }
}
