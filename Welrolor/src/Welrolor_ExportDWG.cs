/*
 * Shows an open dialog for one or more .3dm or JSON files and opens each chosen path as a headless
 * document, which the using block disposes right away. The command reports success whether or not
 * any files were chosen.
 */
using System.Reflection.Emit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace Welrolor
{
    [CommandStyle(Style.Hidden | Style.Transparent | Style.DoNotRepeat)]
    public class Welrolor_ExportDWG : Command
    {
        public Welrolor_ExportDWG()
        {
            Instance = this;
        }

        public static Welrolor_ExportDWG Instance { get; private set; }
        public override string EnglishName => "Welrolor_ExportDWG";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {

            OpenFileDialog dialog = new OpenFileDialog();
            dialog.MultiSelect = true;
            // Each filter is a description|pattern pair, so the dialog offers two file types.
            dialog.Filter = "Rhino Documents (*.3dm)|*.3dm|JSON Files (*.json)|*.json";

            dialog.ShowOpenDialog();

            foreach (string filePath in dialog.FileNames)
            {
                using (var newDoc = RhinoDoc.CreateHeadless(filePath))
                {
                }
            }
            return Result.Success;
        }
    }
}
