using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Welrolor
{
    // Display conduit for the sizable edit session.
    //
    // Draws the guide ghost and the live preview of the active preset without writing any
    // object to the document, plus the "Editing Sizable" border and caption unless the
    // session hides its HUD chrome.
    internal class SizableEditConduit : DisplayConduit
    {
        private static readonly Color OrangeBorder = Color.FromArgb(255, 125, 0);
        private static readonly Color LabelText = Color.White;
        private static readonly Color LabelBack = Color.FromArgb(190, 30, 30, 30);
        private static readonly Color GuideGhost = Color.FromArgb(140, 80, 80, 80);
        private static readonly Color PreviewWire = Color.FromArgb(60, 60, 60);

        private const int BorderThickness = 6;
        private const int LabelHeight = 18;
        private const int LabelBottomMargin = 24;
        private const int GuideThickness = 2;

        private const string LabelString = "Editing Sizable";

        private readonly DisplayMaterial _previewMaterial =
            new DisplayMaterial(Color.FromArgb(150, 150, 155)) { IsTwoSided = true };

        public Curve GuideCurve { get; set; }
        public IEnumerable<Brep> PreviewBreps { get; set; }

        // Draws the preview through other geometry.
        public bool XRay { get; set; }

        /// <summary>
        /// The preview is not in the document, so without this the view could clip it.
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
            if (XRay) e.Display.EnableDepthTesting(false);

            if (GuideCurve != null)
                e.Display.DrawCurve(GuideCurve, GuideGhost, GuideThickness);

            if (PreviewBreps != null)
            {
                foreach (var brep in PreviewBreps)
                {
                    if (brep == null) continue;
                    e.Display.DrawBrepShaded(brep, _previewMaterial);
                    e.Display.DrawBrepWires(brep, PreviewWire, 1);
                }
            }

            if (XRay) e.Display.EnableDepthTesting(true);
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            if (SizableEditSession.HideHudChrome) return;
            var viewport = e.Viewport.Bounds;
            int width = viewport.Width;
            int height = viewport.Height;
            // A minimized viewport reports zero size.
            if (width <= 0 || height <= 0) return;

            // The stroke is centred on the rectangle edge, so it is inset by half its thickness.
            var borderRect = new Rectangle(BorderThickness / 2, BorderThickness / 2,
                width - BorderThickness, height - BorderThickness);
            e.Display.Draw2dRectangle(borderRect, OrangeBorder, BorderThickness, Color.Transparent);

            int padX = 14;
            int padY = 8;
            int pillWidth = (int)(LabelString.Length * LabelHeight * 0.62) + padX * 2;
            int pillHeight = LabelHeight + padY * 2;
            int left = (width - pillWidth) / 2;
            int topY = height - pillHeight - LabelBottomMargin;

            e.Display.Draw2dRectangle(new Rectangle(left, topY, pillWidth, pillHeight), LabelBack, 0, LabelBack);
            e.Display.Draw2dText(LabelString, LabelText, new Point2d(width / 2.0, topY + pillHeight / 2.0), true, LabelHeight);
        }
    }
}
