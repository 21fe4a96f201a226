/*
 * Keyboard and mouse handlers for the offset edit mode that choose the cursor arrow which
 * OffsetMode reads when a drag starts. Shift, or a plain left-button move, gives uniform Offset,
 * and Ctrl gives Offset_Variable. The key handlers that change the arrow return early while
 * dragging, so the offset type chosen at grab time holds for the whole drag. Right clicks are
 * passed on to the hovered boundary.
 */
using Rhino;
using Rhino.Display;
using Rhino.UI;

namespace Welrolor
{
    public class WelrolorMouseCallBack_OffsetMode : WelrolorMouseCallBack
    {
        // Constructor
        public WelrolorMouseCallBack_OffsetMode()
        {
            // Subscribe to the event of ctrl and shift
            UI.Events.CtrlShiftDown -= OnCtrlShiftDown; UI.Events.CtrlShiftDown += OnCtrlShiftDown;
            // Releasing either Shift or Ctrl goes to the same handler, which brings back the plain
            // offset arrow.
            UI.Events.ShiftKeyDown -= OnShiftKeyDown; UI.Events.ShiftKeyDown += OnShiftKeyDown;
            UI.Events.ShiftKeyUp -= OnModifierKeyReleased; UI.Events.ShiftKeyUp += OnModifierKeyReleased;
            UI.Events.CtrlKeyDown -= OnCtrlKeyDown; UI.Events.CtrlKeyDown += OnCtrlKeyDown;
            UI.Events.CtrlKeyUp -= OnModifierKeyReleased; UI.Events.CtrlKeyUp += OnModifierKeyReleased;

        }

        /// <summary>
        /// Outside a drag, the arrow goes back to Offset and the hovered curve is hover-notified
        /// again, so it reacts to the new arrow.
        /// </summary>
        protected override void OnModifierKeyReleased(object sender, int key)
        {
            if (Runtime.WelrolorEditMode.Dragging)
                return;

            // If a modifier had switched the arrow away from plain offset, the arrow is restored.
            if (Runtime.WelrolorEditMode.CursorArrow != CursorArrows.Offset)
            {
                Runtime.WelrolorEditMode.CursorArrow = CursorArrows.Offset;
            }

            WelrolorCurveMouseInteractions.CurveHovered?.OnMouseHover(Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
        }

        protected override void OnCtrlShiftDown(object sender, int key)
        {
        }

        // If shift down regardless of mode of Terraedit, set mode to offset
        protected override void OnShiftKeyDown(object sender, int key)
        {
            if (Runtime.WelrolorEditMode.Dragging)
                return;

            // Shift down forces the uniform arrow even if Ctrl had set the variable one.
            Runtime.WelrolorEditMode.CursorArrow = CursorArrows.Offset;
        }

        protected override void OnCtrlKeyDown(object sender, int key)
        {
            if (Runtime.WelrolorEditMode.Dragging)
                return;

            Runtime.WelrolorEditMode.CursorArrow = CursorArrows.Offset_Variable;

            // The hovered curve and boundary are picked again at the current mouse position, so a
            // variable grab starts from the closest item.
            WelrolorCurveMouseInteractions.SetHoverToClosestCustomCurveAndBoundaries(ref customCurveBindableBase, Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
        }

        protected override void OnMouseDoubleClick(MouseCallbackEventArgs e)
        {
            base.OnMouseDoubleClick(e);
        }

        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            base.OnMouseDown(e);

            if (e.MouseButton == MouseButton.Right)
            {
                // With Ctrl held and both a boundary and a curve hovered, the event is marked
                // cancelled after the boundary handles the right click.
                WelrolorCurveMouseInteractions.BoundaryHovered?.OnRightClicked(e);
                if (e.CtrlKeyDown && WelrolorCurveMouseInteractions.BoundaryHovered != null && WelrolorCurveMouseInteractions.CurveHovered != null)
                {
                    e.Cancel = true;
                }
            }


        }

        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            base.OnMouseUp(e);
        }

        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            base.OnMouseMove(e);
            // Right or no-button moves leave the arrow untouched; only left-button moves outside a
            // drag update it.
            if (e.MouseButton == MouseButton.Left && !Runtime.WelrolorEditMode.Dragging)
            {

                // Until a drag starts, the arrow follows Ctrl while the left button is held; once
                // dragging, the offset type stays as it was.
                Runtime.WelrolorEditMode.CursorArrow = e.CtrlKeyDown ? CursorArrows.Offset_Variable : CursorArrows.Offset;
            }
        }
    }

}
