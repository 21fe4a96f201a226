using System.Globalization;
using System.Text;

namespace Welrolor.Tests.Plugin
{
    /// <summary>Small input the host imports: a ground mesh and a path curve, as OBJ text.</summary>
    static class Site
    {
        /// <summary>A 100 x 100 grid of 10 x 10 quads with a 2 high bump in the middle.</summary>
        public static string GroundObj()
        {
            var obj = new StringBuilder();
            const int n = 11;
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                    obj.AppendLine(string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2}", i * 10, j * 10, i == 5 && j == 5 ? 2.0 : 0.0));
            for (int j = 0; j < n - 1; j++)
                for (int i = 0; i < n - 1; i++)
                {
                    int a = j * n + i + 1;
                    obj.AppendLine($"f {a} {a + 1} {a + n + 1} {a + n}");
                }
            return obj.ToString();
        }

        /// <summary>A three-point path across the ground.</summary>
        public static string PathObj() => "v 20 50 0\nv 50 50 0\nv 80 55 0\nl 1 2 3\n";

        /// <summary>
        /// Script words that start from a fresh document, import the ground (object #0) and the
        /// path (#1), open Welrolor and make the ground its terrain and the curve a path.
        /// </summary>
        public static string TerrainAndPathScript()
        {
            var ground = PluginHost.TempFile("ground.obj", GroundObj());
            var path = PluginHost.TempFile("path.obj", PathObj());
            return PluginHost.FreshDocument + $" -_Import \"{ground}\" -_Import \"{path}\" Welrolor_OpenWelrolorPanel Welrolor_AddTerrain #0 Welrolor_AddPath #1 Enter";
        }
    }
}
