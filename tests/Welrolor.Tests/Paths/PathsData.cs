using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Welrolor.Tests.Plugin;
using Xunit;

namespace Welrolor.Tests.Paths
{
    /// <summary>
    /// What the paths tests share: their input files under Paths/Data (curves.obj: #0 an open
    /// polyline (0,0)-(10,0)-(20,5), #1 an open line (0,10)-(15,12), #2 the closed square
    /// 30..40 x 0..10; terrain.obj: a grid over -20..60 x -20..40 rising 5 % to the east), and
    /// reads of the document after a script run by the plug-in host (PluginHost), each script on
    /// a freshly opened blank document (opening is what sets the plug-in's document unit).
    /// </summary>
    internal static class PathsData
    {
        /// <summary>
        /// The script's command-line output, on a fresh document; null after the beta's end, when
        /// the plug-in refused to load (that refusal is asserted instead).
        /// </summary>
        public static string Run(string script)
        {
            if (!Loaded())
                return null;
            return PluginHost.Run(PluginHost.FreshDocument + " " + script);
        }

        /// <summary>More script words on the document as it is.</summary>
        public static string Continue(string script)
        {
            Assert.True(Loaded());
            return PluginHost.Run(script);
        }

        private static bool Loaded()
        {
            return PluginHost.Loaded();
        }

        /// <summary>Clicking empty space clears the selection (a new feature selects itself).</summary>
        public const string ClickAway = " @down 500,500,0 @up 500,500,0 ";

        public static string File(string name, [CallerFilePath] string here = "")
        {
            return Path.Combine(Path.GetDirectoryName(here), "Data", name);
        }

        public static string Import(string name) => "-_Import \"" + File(name) + "\" ";

        /// <summary>The curves imported, then the terrain mesh (#3) made the terrain.</summary>
        public const string OnTerrain = "Welrolor_AddTerrain #3 ";

        public static List<WelrolorPath> AllPaths() =>
            Runtime.ShapeData.GetAllFeatureBases().OfType<WelrolorPath>().Where(p => p is not Stair).ToList();

        public static List<Wall> Walls() => Runtime.ShapeData.GetAllFeatureBases().OfType<Wall>().ToList();

        public static List<RhinoObject> Objects() => RhinoDoc.ActiveDoc.Objects.ToList();

        /// <summary>The plain curves of the document (not a feature's curve).</summary>
        public static List<Curve> PlainCurves() =>
            Objects().Where(o => o is CurveObject && o is not CustomCurve).Select(o => ((CurveObject)o).CurveGeometry).ToList();

        public static BoundingBox Box(Polyline polyline) => polyline.BoundingBox;

        /// <summary>The path whose curve starts at (x, y) in plan.</summary>
        public static WelrolorPath PathAt(double x, double y) =>
            Assert.Single(AllPaths(), p => new Point3d(p.CustomCurve.CurvePolyline[0].X, p.CustomCurve.CurvePolyline[0].Y, 0).DistanceTo(new Point3d(x, y, 0)) < 1e-6);
    }
}
