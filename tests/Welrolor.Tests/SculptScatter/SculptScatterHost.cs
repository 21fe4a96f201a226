using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Welrolor.Tests.Stairs;

namespace Welrolor.Tests.SculptScatter
{
    /// <summary>
    /// Script pieces for the sculpt and scatter tests, run in process through the stair tests'
    /// host (StairHost): the ground (Data/flat.obj or Data/slope.obj, 40 x 40 m on a 2 m grid)
    /// made a terrain (#0), and two block definitions made from imported boxes with Rhino's
    /// -_Block: Post (1 x 1 x 3 m, instance #1) and Stone (2 x 2 x 1 m, instance #2), each with its
    /// base point at the bottom centre.
    /// </summary>
    internal static class SculptScatterHost
    {
        public static string Import(string name, [System.Runtime.CompilerServices.CallerFilePath] string here = "")
        {
            return "-_Import \"" + System.IO.Path.Combine(System.IO.Path.GetDirectoryName(here), "Data", name) + "\" ";
        }

        public static string Ground(string name)
        {
            return Import(name) + "Welrolor_AddTerrain #0 ";
        }

        public const string BlockNames = "Post Stone";

        public static string Blocks()
        {
            return Import("post.obj") + "-_Block #1 60,0,0 Post " + Import("stone.obj") + "-_Block #2 70,0,0 Stone ";
        }

        /// <summary>A brush stroke: a hover, a press, moves along the points and a release at the last.</summary>
        public static string Stroke(params string[] points)
        {
            string s = "@move " + points[0] + " @down " + points[0] + " ";
            foreach (string p in points.Skip(1))
                s += "@move " + p + " ";
            return s + "@up " + points.Last() + " ";
        }

        /// <summary>The stroke along y = 20 from x = 20 to 38, one move a metre apart.</summary>
        public static string LongStroke()
        {
            return Stroke(Enumerable.Range(20, 19).Select(x => x + ",20,0").ToArray());
        }

        public static RhinoDoc Doc => RhinoDoc.ActiveDoc;

        /// <summary>The document's block instances other than the two made by -_Block.</summary>
        public static List<InstanceObject> Scattered()
        {
            var all = Doc.Objects.OfType<InstanceObject>().ToList();
            return all.Skip(2).ToList();
        }

        public static List<InstanceObject> Sources()
        {
            return Doc.Objects.OfType<InstanceObject>().Take(2).ToList();
        }

        /// <summary>Where an instance's base point (the definition's origin) stands.</summary>
        public static Point3d Base(InstanceObject o)
        {
            return o.InstanceXform * Point3d.Origin;
        }

        public static Vector3d Up(InstanceObject o)
        {
            Vector3d up = o.InstanceXform * Vector3d.ZAxis;
            up.Unitize();
            return up;
        }

        /// <summary>The terrain mesh as the document holds it.</summary>
        public static Mesh GroundMesh()
        {
            return Doc.Objects.Select(o => o.Geometry).OfType<Mesh>().First();
        }

        /// <summary>The height of the ground's vertex at x,y.</summary>
        public static double HeightAt(Mesh mesh, double x, double y)
        {
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                Point3d p = mesh.Vertices.Point3dAt(i);
                if (Math.Abs(p.X - x) < 1e-6 && Math.Abs(p.Y - y) < 1e-6)
                    return p.Z;
            }
            throw new ArgumentException("no vertex at " + x + "," + y);
        }

        public static string P(Point3d p)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", p.X, p.Y, p.Z);
        }

        /// <summary>The brush values as the commands start them.</summary>
        public static void SculptBrush()
        {
            Sculpting.BrushSize.CurrentValue = 5.0;
            Sculpting.BrushStrength.CurrentValue = 0.75;
            Sculpting.BrushFalloff.CurrentValue = 0.35;
            Sculpting.Settings.Mode = SculptBrushMode.Normal;
            Sculpting.ShouldBoundaryKeepAnchored.Active = true;
        }

        public static void ScatterBrush()
        {
            Scattering.BrushSize.CurrentValue = 10.0;
            Scattering.BrushStrength.CurrentValue = 1.0;
            Scattering.BrushFalloff.CurrentValue = 0.35;
            Scattering.RotationJitter.CurrentValue = 10;
            Scattering.ScalingJitter.CurrentValue = 0;
        }
    }
}
