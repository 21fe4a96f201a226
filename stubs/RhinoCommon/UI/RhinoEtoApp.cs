// Stand-in for Rhino's SDK (RhinoCommon): Rhino.UI.RhinoEtoApp. The main window is an Eto form
// of the headless platform that is never shown; dialogs use it as their owner.
namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        static Eto.Forms.Form _mainWindow;

        public static Eto.Forms.Window MainWindow
        {
            get
            {
                if (_mainWindow == null)
                    _mainWindow = new Eto.Forms.Form
                    {
                        Title = "Rhino",
                        Bounds = new Eto.Drawing.Rectangle(0, 0, 1280, 900),
                    };
                return _mainWindow;
            }
        }
    }
}
