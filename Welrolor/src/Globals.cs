/*
 * Resets shared state when a command ends by clearing the hit point, redrawing, showing the Rhino
 * cursor and clearing Busy.
 */
namespace Welrolor
{
    public class Globals
    {
        #region Helpers
        public static void EndCommandCleanUp()
        {
            Display.HitPoint = null;
            Rhino.RhinoDoc.ActiveDoc.Views.Redraw();

            //Restore the actual Rhino cursor
            Runtime.CursorShown = true;
            Runtime.Busy = false;
        }


        #endregion
    }
}
