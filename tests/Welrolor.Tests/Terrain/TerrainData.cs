using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino;
using Rhino.DocObjects;

namespace Welrolor.Tests.Terrains
{
    /// <summary>
    /// What the terrain tests share: their input files under Terrain/Data (hill.obj: a 10 x 10
    /// quad grid over 0..40 x 0..40, rising to the east and waving to the north; two.obj: two
    /// 5 x 5 grids over 0..20 x 0..20 and 15..35 x 5..25, one mesh of two pieces; line.obj: an
    /// open polyline (5,5)-(35,5)-(35,30)), the words that open the HUD on its Edit tab, and reads
    /// of the document. Scripts run in the plug-in's host (PluginHost: the plug-in loaded once
    /// through its OnLoad; each test starts on the fresh document, and after the beta asserts
    /// the plug-in's refusal instead).
    /// </summary>
    internal static class TerrainData
    {
        public static string File(string name, [CallerFilePath] string here = "")
        {
            return Path.Combine(Path.GetDirectoryName(here), "Data", name);
        }

        public static string Import(string name) => "-_Import \"" + File(name) + "\" ";

        /// <summary>Clicking empty space clears the selection.</summary>
        public const string ClickAway = " @down 500,500,0 @up 500,500,0 ";

        /// <summary>The HUD started and its Edit tab shown (the tab a previous script left is
        /// left first), so the outliner is built afresh.</summary>
        public const string OpenHud = " Welrolor_OpenWelrolorPanel @click Prepare @click Edit ";

        public static List<RhinoObject> Objects() => RhinoDoc.ActiveDoc.Objects.ToList();

        public static Terrain Single() => (Terrain)Xunit.Assert.Single(Runtime.ShapeData.Terrain);
    }
}
