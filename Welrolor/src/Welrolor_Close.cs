/*
 * Shuts down the Welrolor session. It closes HUDs, resets panels, disables the sculpt and scatter
 * callbacks when they exist, and runs the closing undo step. It also shows the cursor again, drops
 * any pending stair live edit and refreshes the stair tread conduit before redrawing.
 */
using Rhino.Commands;

namespace Welrolor
{
    public class Welrolor_Close : Command
    {
        public override string EnglishName => "Welrolor_Close";

        public static Welrolor_OpenWelrolorPanel Instance { get; private set; }

        private static bool _initiated;

        protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            HudRegistry.CloseAll();
            Interface.ResetPanels();
            if (Welrolor_Sculpt.callback != null)
                Welrolor_Sculpt.callback.Enabled = false;
            if (Welrolor_Scatter.callback != null)
                Welrolor_Scatter.callback.Enabled = false;
            UndoRedoHelpers.ClosingWelrolor();
            WelrolorEditMode.CursorShown = true;

            HudRegistry.CloseAll();
            Stair.CancelPendingLiveEdit();
            Stair.RefreshTreadConduit();
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
