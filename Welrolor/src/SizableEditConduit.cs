using System.Drawing;
using Rhino.Display;

namespace Welrolor
{
    // Display conduit for the sizable edit session: the railing edit conduit's guide, live
    // preview, border and caption, with the guide as a fainter ghost, a two-sided preview that
    // can draw through other geometry, and no border or caption while the session hides its
    // HUD chrome.
    internal class SizableEditConduit : RailingEditConduit
    {
        public SizableEditConduit() { _previewMaterial.IsTwoSided = true; }

        protected override Color GuideLine => Color.FromArgb(140, 80, 80, 80);
        protected override string LabelString => "Editing Sizable";

        // Draws the preview through other geometry.
        public bool XRay { get; set; }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (XRay) e.Display.EnableDepthTesting(false);
            base.PostDrawObjects(e);
            if (XRay) e.Display.EnableDepthTesting(true);
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            if (!SizableEditSession.HideHudChrome) base.DrawForeground(e);
        }
    }
}
