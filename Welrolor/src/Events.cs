/*
 * Static handlers for Rhino and panel events. Releasing Alt hides the brush and sketch widgets
 * when they exist, and hiding the shape panel closes the HUD controls. The idle handler removes
 * itself on its first call.
 */
using Rhino;
using Rhino.Display;
using System;

namespace Welrolor
{
    public class Events
    {
        #region Key Events
        public static void Events_AltKeyUp(object sender, int key)
        {
            Interface.BrushWidget?.Hide();
            Interface.SketchWidget?.Hide();
        }
        public static void Events_AltKeyDown(object sender, int key)
        {
            // do nothing
        }
        #endregion Key Events
        public static void OnPanelShow_Idle(object sender, EventArgs e)
        {
            // Unsubscribing on the first idle call means each subscription fires only once.
            RhinoApp.Idle -= OnPanelShow_Idle;
        }
        public static void ShapePanel_OnHide(object sender, EventArgs e)
        {
            Interface.CloseHUDControls();
        }

        public static void ShapePanel_OnShow(object sender, EventArgs e)
        {
        }
    }
}
