using Rhino.Commands;

namespace Welrolor
{
    public class Welrolor_OpenWelrolorPanel : Command
    {
        public override string EnglishName => "Welrolor_OpenWelrolorPanel";

        public static Welrolor_OpenWelrolorPanel Instance { get; private set; }

        /// <summary>
        /// Starts the plug-in's interactive state: turning edit mode on lets
        /// ShapePlugin.EditMode_PropertyChanged build the HUD and enable the edit mode.
        /// </summary>
        protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            Instance = this;
            Runtime.EditModeOn.Active = true;
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
