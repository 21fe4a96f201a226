/*
 * Clears the offset preview's hover state when the mouse leaves a view: it drops the hovered
 * result and label hover and hides the cursor arrows. In single-side mode with no active source,
 * it puts the model back on the conduit's picked side. A redraw happens only if something changed,
 * on the view that was left or else on all views of the active document.
 */
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;

namespace Welrolor
{
    internal class WelrolorOffsetMouseWatch : MouseCallback
    {
        private readonly WelrolorOffsetConduit _conduit;

        public WelrolorOffsetMouseWatch(WelrolorOffsetConduit conduit)
        {
            _conduit = conduit;
        }

        protected override void OnMouseLeave(MouseCallbackEventArgs e)
        {
            base.OnMouseLeave(e);
            if(_conduit == null) return;
            bool redraw = false;
            if (_conduit.ShowCursor || _conduit.HoveredResult >= 0 || _conduit.LabelHovered)
            {
                _conduit.HoveredResult = -1;
                _conduit.LabelHovered = false;
                _conduit.SetCursor(false, Point3d.Unset, Vector3d.Zero, Vector3d.Zero);
                redraw = true;
            }
            WelrolorOffset model = _conduit.Model;
            if (model != null && !model.BothSides && _conduit.ActiveSource < 0 && model.SideSign != _conduit.PickedSide)
            {
                model.SetSideSign(_conduit.PickedSide);
                redraw = true;
            }
            if (!redraw) return;
            RhinoView view = e?.View;
            if (view != null) view.Redraw();
            else if (RhinoDoc.ActiveDoc != null) RhinoDoc.ActiveDoc.Views.Redraw();
        }
    }
}
