/*
 * Slope edit mode handlers that map the modifier keys to cursor arrows: no key gives SetSlopeGrab,
 * Shift gives Vertical and Ctrl gives AddSlopeSegment. Unlike the other modes, the constructor
 * subscribes to no key events itself. Only the release handler and the mouse move check Dragging,
 * so the Shift and Ctrl down handlers change the arrow even during a drag. Left-button moves
 * outside a drag pick the arrow again and refresh the hovered curve and boundary.
 */
using Rhino.Display;
using Rhino.UI;

namespace Welrolor {
    public class WelrolorMouseCallBack_SetSlopeMode : WelrolorMouseCallBack {

        // Constructor
        public WelrolorMouseCallBack_SetSlopeMode() {
        }

        protected override void OnModifierKeyReleased(object sender, int key) {
            if (Runtime.WelrolorEditMode.Dragging)
                return;

            // Outside a drag, releasing a modifier returns to the grab arrow and hover-notifies a
            // hovered FeatureBase curve again.
            Runtime.WelrolorEditMode.CursorArrow = CursorArrows.SetSlopeGrab;

            if (WelrolorCurveMouseInteractions.CurveHovered?.Binding is FeatureBase)
                WelrolorCurveMouseInteractions.CurveHovered?.OnMouseHover(Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
        }

        protected override void OnCtrlShiftDown(object sender, int key) {
        }

        protected override void OnShiftKeyDown(object sender, int key) {
            // Shift down sets the Vertical arrow without checking Dragging.
            Runtime.WelrolorEditMode.CursorArrow = CursorArrows.Vertical;

            if (WelrolorCurveMouseInteractions.CurveHovered?.Binding is FeatureBase)
                WelrolorCurveMouseInteractions.CurveHovered?.OnMouseHover(Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
        }

        protected override void OnCtrlKeyDown(object sender, int key) {
            // Ctrl down sets AddSlopeSegment, again without checking Dragging.
            Runtime.WelrolorEditMode.CursorArrow = CursorArrows.AddSlopeSegment;

            if (WelrolorCurveMouseInteractions.CurveHovered?.Binding is FeatureBase)
                WelrolorCurveMouseInteractions.CurveHovered?.OnMouseHover(Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
        }

        public void OnDrawOverlay(DrawEventArgs e) {
        }

        protected override void OnMouseDoubleClick(MouseCallbackEventArgs e) {
            base.OnMouseDoubleClick(e);
        }

        protected override void OnMouseDown(MouseCallbackEventArgs e) {
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseCallbackEventArgs e) {
            base.OnMouseUp(e);
        }

        protected override void OnMouseMove(MouseCallbackEventArgs e) {
            base.OnMouseMove(e);

            // Guard
            if (Runtime.WelrolorEditMode.Dragging)
                return;
            // A move already marked cancelled leaves the arrow and hover unchanged.
            if (e.Cancel)
                return;

            // Set tracking state 
            if (e.MouseButton == MouseButton.Left) {



                // Shift is tested before Ctrl, so with both keys held the arrow is Vertical.
                Runtime.WelrolorEditMode.CursorArrow = e.ShiftKeyDown ? CursorArrows.Vertical : e.CtrlKeyDown ? CursorArrows.AddSlopeSegment : CursorArrows.SetSlopeGrab;
                WelrolorCurveMouseInteractions.SetHoverToClosestCustomCurveAndBoundaries(ref customCurveBindableBase, Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
            }

        }
    }

}
