using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino;
using Rhino.Geometry;
using Welrolor.Tests.Plugin;
using Xunit;

namespace Welrolor.Tests.Sizables
{
    /// <summary>
    /// The hidden pick helpers the builders run, and the sweep diagnostics command, through the
    /// host's command line.
    /// </summary>
    [Collection(PluginHost.Collection)]
    public class SizableDebugTests
    {
        static string Data(string name, [CallerFilePath] string source = "") =>
            "-_Import \"" + Path.Combine(Path.GetDirectoryName(source), "Data", name) + "\"";

        // A curve and a base point, then a brep (the import gives meshes only, so the brep is
        // added in code: a 2 m ball) and a base point: each lands in the selection cache.
        [Fact]
        public void PickHelpersCacheTheCurveTheBrepsAndTheBasePoint() => PluginHost.Job(() =>
        {
            PluginHost.Run(PluginHost.FreshDocument + " " + Data("guides.obj"));
            RhinoDoc.ActiveDoc.Objects.AddBrep(new Sphere(new Point3d(0, 0, 1), 1).ToBrep());

            var output = PluginHost.Run("Welrolor_GetSingleCurveWithBasePoint #1 3,4,0");

            Assert.Contains("Profile Curve added", output);
            Assert.Equal(15, SelectionCache.CurveCached.GetLength(), 6);
            Assert.Equal(new Point3d(3, 4, 0), SelectionCache.PointCached);

            output = PluginHost.Run("Welrolor_GetMultipleBrepsWithBasePoint #2 1,2,0");

            Assert.Contains("1 no. of Breps added", output);
            Assert.Equal(2, SelectionCache.BrepsCached.Single().GetBoundingBox(false).Max.Z, 6);
            Assert.Equal(new Point3d(1, 2, 0), SelectionCache.PointCached);
        });

        // The active preset's one sweep along the straight guide: reversing the guide gives the
        // same geometry, and only the original bake stays (with the frame lines the report draws).
        [Fact]
        public void SweepDebugReportsTheActivePresetAlongThePickedGuide() => PluginHost.Job(() =>
        {
            PluginHost.Run(PluginHost.FreshDocument + " " + Data("guides.obj") + " " + Data("profile.obj"));
            var profile = RhinoDoc.ActiveDoc.Objects.ElementAt(2).Geometry as Curve;
            var before = Runtime.ActiveSizablePreset;
            var preset = new SizablePreset { Name = new global::UI.StringBinding("Sizable") };
            preset.Sweeps.Add(new SizableSweep(profile, new Point3d(-5, 0, 0)));
            Runtime.ActiveSizablePreset = preset;
            try
            {
                var output = PluginHost.Run("Welrolor_SweepDebug #1 0 No");

                Assert.Contains("sweeps: 1 ", output);
                Assert.Contains("PASS", output);
                Assert.DoesNotContain("threw", output);
                Assert.DoesNotContain("FAIL", output);
                // The original bake stays on its debug layer and runs the guide's length; the
                // reversed and straight controls are removed.
                var names = RhinoDoc.ActiveDoc.Objects.Select(o => o.Attributes.Name ?? "").ToList();
                var original = RhinoDoc.ActiveDoc.Objects.Single(o => o.Attributes.Name == "ORIGINAL sweep");
                Assert.Equal("Original", RhinoDoc.ActiveDoc.Layers[original.Attributes.LayerIndex].Name);
                var box = original.Geometry.GetBoundingBox(false);
                Assert.True(box.Max.X - box.Min.X > 14.9 && box.Max.Z > 0.45, "sweep box " + box.Min + ".." + box.Max);
                Assert.DoesNotContain(names, n => n.StartsWith("FLIPPED") || n.StartsWith("STRAIGHT"));
            }
            finally
            {
                Runtime.ActiveSizablePreset = before;
            }
        });
    }
}
