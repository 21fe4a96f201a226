/*
 * Commits the active terrain layer. GetActiveLayer supplies the active layer index through its out
 * parameter, and that index is passed to CommitTerrain on the first terrain.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Welrolor
{
    [CommandStyle(Style.Hidden | Style.Transparent | Style.DoNotRepeat)]
    public class Welrolor_CommitActiveLayer : Command
    {
        public override string EnglishName => "Welrolor_CommitActiveLayer";
        public static Welrolor_CommitActiveLayer Instance { get; private set; }
        System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "LoadLibrary", SetLastError = true)]
        static extern System.IntPtr LoadLibrary(System.String lpFileName);

        protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            Runtime.ShapeData.GetActiveLayer(out int actUve);

            // With no terrain the command still reports success and simply skips the commit.
            if (Runtime.ShapeData.Terrain.Count > 0)
                (Runtime.ShapeData.Terrain[0] as Terrain).CommitTerrain(actUve);

            return Result.Success;
        }
    }
}
