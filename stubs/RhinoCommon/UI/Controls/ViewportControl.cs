// Stand-in for Rhino's SDK (RhinoCommon): Rhino.UI.Controls.ViewportControl, an Eto control
// showing a viewport of the document. Invalidate() runs the display pipeline for its viewport.
using Rhino.Display;

namespace Rhino.UI.Controls
{
    public class ViewportControl : Eto.Forms.Drawable
    {
        public ViewportControl()
        {
            Viewport = new RhinoViewport(null, "ViewportControl");
        }

        public RhinoViewport Viewport { get; }

        public new void Invalidate()
        {
            RhinoDoc.ActiveDoc?.Views.DrawViewport(Viewport);
        }
    }
}
