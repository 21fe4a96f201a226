/*
 * Point edit mode handlers that set the cursor arrow from the modifier keys: no key gives
 * AddPoint, Shift gives AddKink and Ctrl gives RemovePoint. The same choice is made again on
 * left-button mouse moves, which also refresh which curve and boundary are hovered. Every handler
 * that changes the arrow returns early while dragging. After an arrow change, a hovered curve
 * bound to a FeatureBase is hover-notified again.
 */
using Rhino;
using Rhino.Display;
using Rhino.UI;

namespace Welrolor
{
    public class WelrolorMouseCallBack_PointMode : WelrolorMouseCallBack
    {
        // Constructor
        public WelrolorMouseCallBack_PointMode()
        {
            // Subscribe to the event of ctrl and shift
            UI.Events.CtrlShiftDown -= OnCtrlShiftDown; UI.Events.CtrlShiftDown += OnCtrlShiftDown;
            UI.Events.ShiftKeyDown -= OnShiftKeyDown; UI.Events.ShiftKeyDown += OnShiftKeyDown;
            UI.Events.ShiftKeyUp -= OnModifierKeyReleased; UI.Events.ShiftKeyUp += OnModifierKeyReleased;
            UI.Events.CtrlKeyDown -= OnCtrlKeyDown; UI.Events.CtrlKeyDown += OnCtrlKeyDown;
            UI.Events.CtrlKeyUp -= OnModifierKeyReleased; UI.Events.CtrlKeyUp += OnModifierKeyReleased;
        }

        protected override void OnModifierKeyReleased(object sender, int key)
        {
            if (Runtime.WelrolorEditMode.Dragging)
                return;

            // When the hovered feature has a ModifiedCurve, releasing a modifier leaves the arrow
            // as it is.
            if (WelrolorCurveMouseInteractions.CurveHovered?.Binding is FeatureBase { ModifiedCurve: not null })
                return;

            Runtime.WelrolorEditMode.CursorArrow = CursorArrows.AddPoint;

            if (WelrolorCurveMouseInteractions.CurveHovered?.Binding is FeatureBase)
                WelrolorCurveMouseInteractions.CurveHovered?.OnMouseHover(Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
        }

        protected override void OnCtrlShiftDown(object sender, int key)
        {
        }

        protected override void OnShiftKeyDown(object sender, int key)
        {
            if (Runtime.WelrolorEditMode.Dragging)
                return;

            // Shift down switches to AddKink and Ctrl down to RemovePoint; releasing either brings
            // back AddPoint.
            Runtime.WelrolorEditMode.CursorArrow = CursorArrows.AddKink;

            if (WelrolorCurveMouseInteractions.CurveHovered?.Binding is FeatureBase)
                WelrolorCurveMouseInteractions.CurveHovered?.OnMouseHover(Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
        }

        protected override void OnCtrlKeyDown(object sender, int key)
        {
            if (Runtime.WelrolorEditMode.Dragging)
                return;

            Runtime.WelrolorEditMode.CursorArrow = CursorArrows.RemovePoint;

            if (WelrolorCurveMouseInteractions.CurveHovered?.Binding is FeatureBase)
                WelrolorCurveMouseInteractions.CurveHovered?.OnMouseHover(Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
        }

        protected override void OnMouseDoubleClick(MouseCallbackEventArgs e)
        {
            base.OnMouseDoubleClick(e);
        }

        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            base.OnMouseUp(e);
        }

        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            base.OnMouseMove(e);
            
            // Guard
            if (Runtime.WelrolorEditMode.Dragging)
                return;
            // A move already marked cancelled leaves the arrow and hover unchanged.
            if (e.Cancel)
                return;

            // Set tracking state 
            if (e.MouseButton == MouseButton.Left)
            {
                // Shift is tested before Ctrl, so with both keys held the arrow is AddKink.
                Runtime.WelrolorEditMode.CursorArrow = e.ShiftKeyDown ? CursorArrows.AddKink : e.CtrlKeyDown ? CursorArrows.RemovePoint : CursorArrows.AddPoint;
                WelrolorCurveMouseInteractions.SetHoverToClosestCustomCurveAndBoundaries(ref customCurveBindableBase, Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
            }

        }
    }

}
