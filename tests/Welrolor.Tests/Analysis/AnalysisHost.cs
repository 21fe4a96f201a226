using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino.Geometry;
using Welrolor.Tests.Stairs;

namespace Welrolor.Tests.Analysis
{
    /// <summary>
    /// Host scripts for the analysis tests, run in the test process through the shared in-process
    /// host (StairHost: the plug-in loaded once through its OnLoad, each script on a freshly
    /// opened empty document; null when the plug-in refused to load after its beta).
    /// </summary>
    internal static class AnalysisHost
    {
        public static string Data(string name, [CallerFilePath] string here = "")
        {
            return Path.Combine(Path.GetDirectoryName(here), "Data", name);
        }

        public static string Import(string name) => "-_Import \"" + Data(name) + "\" ";

        public static string Run(string script) => StairHost.Run(script);

        /// <summary>Runs more words on the document as it is.</summary>
        public static string More(string script) => StairHost.Run(null, script);

        /// <summary>
        /// The terrain panel opened on raised.obj: the HUD started, the mesh made a terrain.
        /// </summary>
        public static Terrain RaisedTerrain()
        {
            string output = Run("Welrolor_OpenWelrolorPanel " + Import("raised.obj") + "Welrolor_AddTerrain #0");
            if (output == null) return null;
            return (Terrain)Runtime.ShapeData.Terrain.Single();
        }

        /// <summary>The controls of type T under a control, depth first.</summary>
        public static List<T> Find<T>(Eto.Forms.Control root) where T : Eto.Forms.Control
        {
            var found = new List<T>();
            Walk(root, found, new HashSet<Eto.Forms.Control>());
            return found;
        }

        private static void Walk<T>(Eto.Forms.Control control, List<T> found, HashSet<Eto.Forms.Control> seen) where T : Eto.Forms.Control
        {
            if (control == null || !seen.Add(control)) return;
            if (control is T t) found.Add(t);
            if (control is Eto.Forms.DynamicLayout dynamic && !dynamic.IsCreated) dynamic.Create();
            if (control is Eto.Forms.Panel panel) Walk(panel.Content, found, seen);
            if (control is Eto.Forms.Container container)
                foreach (var child in container.Controls) Walk(child, found, seen);
        }

        /// <summary>
        /// The volume a closed mesh holds (sum of the signed tetrahedra of its triangles).
        /// </summary>
        public static double Volume(Mesh mesh)
        {
            double v = 0;
            foreach (var f in mesh.Faces)
            {
                v += Tet(mesh, f.A, f.B, f.C);
                if (f.IsQuad) v += Tet(mesh, f.A, f.C, f.D);
            }
            return System.Math.Abs(v);
        }

        private static double Tet(Mesh m, int a, int b, int c)
        {
            Point3d p = m.Vertices.Point3dAt(a), q = m.Vertices.Point3dAt(b), r = m.Vertices.Point3dAt(c);
            return (p.X * (q.Y * r.Z - q.Z * r.Y) - p.Y * (q.X * r.Z - q.Z * r.X) + p.Z * (q.X * r.Y - q.Y * r.X)) / 6.0;
        }
    }
}
