/*
 * Bakes a terrain through the Bake panel or through Terrain.Bake, and checks which kinds of object
 * each bake type adds. HillTerrain builds a fresh document with the hill as #0 and the line as #1,
 * makes the hill the terrain, runs any extra commands, and clicks away. Each test then sets flags
 * on Runtime.Presets and records the document's object count. It then bakes and treats the objects
 * past that count as the bake's output. This relies on Objects() listing new objects after the
 * existing ones.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Welrolor.Tests.Plugin;
using Xunit;
using static Welrolor.Tests.Terrains.TerrainData;

namespace Welrolor.Tests.Terrains
{
    /// <summary>
    /// The Bake panel and Welrolor_BakeSurfacePlus, and the rule per bake type Terrain.Bake
    /// follows (Surface patches, Mesh the trimmed topography).
    /// </summary>
    [Collection(PluginHost.Collection)]
    public class BakeTests
    {
        /// <summary>
        /// The extra commands run after AddTerrain and before the click away, so they can refer to
        /// the line as #1; the result is the one terrain, and the test fails if there is none or
        /// more than one.
        /// </summary>
        private static Terrain HillTerrain(string more = "")
        {
            PluginHost.Run(PluginHost.FreshDocument + " " + Import("hill.obj") + Import("line.obj") + "Welrolor_AddTerrain #0 " + more + ClickAway);
            return Single();
        }

        [Fact]
        public void Surface_plus_from_the_bake_panel_bakes_the_subdivided_path() => PluginHost.Job(() =>
        {
            HillTerrain("Welrolor_AddPath #1 Enter");
            Runtime.Presets.BakeWithCurves.Active = false;
            // The count taken here lets Skip(before) keep only the objects added by the bake.
            int before = Objects().Count;

            // The first click opens the Bake tab, the second chooses the Surface Plus type, which
            // the next assertion confirms was set by the click, and the third bakes.
            string output = PluginHost.Run(OpenHud + "@click Bake " +
                "@click \"Subdivide Surface, Works only in the current Layer\" @click \"Bake Terrain/Features\" Enter");

            Assert.DoesNotContain("nothing shown", output);
            Assert.Equal(BakeType.SurfacePlus, Runtime.Presets.BakeType);
            // Patches of the path cut up by its subdivision lines, the path's own boundary surface
            // (grouped), and the layer's union outline; no mesh.
            var added = Objects().Skip(before).ToList();
            Assert.True(added.Count(o => o.ObjectType == ObjectType.Brep) > 2);
            Assert.DoesNotContain(added, o => o.ObjectType == ObjectType.Mesh);
            var group = RhinoDoc.ActiveDoc.Groups.FindName("Boundary Surfaces");
            Assert.NotNull(group);
            // Exactly one added object belongs to the "Boundary Surfaces" group, and it is a brep;
            // the ?. and == true treat an object with no group list as ungrouped.
            Assert.Equal(ObjectType.Brep, Assert.Single(added, o => o.GetGroupList()?.Contains(group.Index) == true).ObjectType);
        });

        [Fact]
        public void Surface_plus_patches_each_path_of_the_layer() => PluginHost.Job(() =>
        {
            // Beside the hill's line, the paths tests' curves: the open polyline (0,0)-(10,0)-(20,5)
            // and the square 30..40 x 0..10 made two paths apart from each other.
            HillTerrain(Import("../../Paths/Data/curves.obj") + "Welrolor_AddPath #2 Enter" + ClickAway + "Welrolor_AddPath #3 Enter");
            Runtime.Presets.BakeWithCurves.Active = false;
            int before = Objects().Count;

            PluginHost.Run(OpenHud + "@click Bake " +
                "@click \"Subdivide Surface, Works only in the current Layer\" @click \"Bake Terrain/Features\" Enter");

            // Only objects in the "Draping Meshes" group count as patches here; any other baked
            // objects are ignored.
            var group = RhinoDoc.ActiveDoc.Groups.FindName("Draping Meshes");
            Assert.NotNull(group);
            var patches = Objects().Skip(before).Where(o => o.GetGroupList()?.Contains(group.Index) == true)
                .Select(o => o.Geometry.GetBoundingBox(true)).ToList();
            // The polyline lies within x 0..20 and the square within x 30..40, so x = 25 separates
            // them; a patch on each side shows that each path was patched.
            Assert.Contains(patches, box => box.Max.X < 25);
            Assert.Contains(patches, box => box.Min.X > 25);
        });

        [Fact]
        public void Surface_plus_on_a_layer_without_paths_still_bakes_the_topography() => PluginHost.Job(() =>
        {
            HillTerrain();
            // No path is added, so the original topography is switched on, and at least one brep
            // is expected from it alone.
            Runtime.Presets.BakeWithOriginalTopography.Active = true;
            Runtime.Presets.BakeWithCurves.Active = false;
            int before = Objects().Count;

            string output = PluginHost.Run(OpenHud + "@click Bake " +
                "@click \"Subdivide Surface, Works only in the current Layer\" @click \"Bake Terrain/Features\" Enter");

            // The test passes if no output line mentions failure and at least one brep is added.
            Assert.DoesNotContain("failed", output);
            Assert.Contains(Objects().Skip(before), o => o.ObjectType == ObjectType.Brep);
        });

        [Fact]
        public void Surface_bake_patches_the_topography_as_one_surface() => PluginHost.Job(() =>
        {
            var terrain = HillTerrain();
            // The bake type is set directly and Bake is called on the terrain, without using the
            // panel.
            Runtime.Presets.BakeType = BakeType.Surface;
            Runtime.Presets.BakeWithOriginalTopography.Active = true;
            Runtime.Presets.BakeWithCurves.Active = false;
            int before = Objects().Count;

            terrain.Bake();

            var added = Objects().Skip(before).ToList();
            var brep = Assert.Single(added, o => o.ObjectType == ObjectType.Brep);
            BoundingBox box = brep.Geometry.GetBoundingBox(true);
            // The brep starts at x 0 and reaches y 40, the hill's full extent, so one surface
            // covers the whole topography.
            Assert.Equal(0, box.Min.X, 3);
            Assert.Equal(40, box.Max.Y, 3);
            Assert.DoesNotContain(added, o => o.ObjectType == ObjectType.Mesh);
        });

        [Fact]
        public void Mesh_bake_adds_the_topography_mesh_and_its_border() => PluginHost.Job(() =>
        {
            var terrain = HillTerrain();
            Runtime.Presets.BakeType = BakeType.Mesh;
            Runtime.Presets.BakeWithOriginalTopography.Active = true;
            Runtime.Presets.BakeWithCurves.Active = false;
            int before = Objects().Count;

            terrain.Bake();

            var added = Objects().Skip(before).ToList();
            // The baked mesh keeps the hill's 100 faces.
            var mesh = (Mesh)Assert.Single(added, o => o.ObjectType == ObjectType.Mesh).Geometry;
            Assert.Equal(100, mesh.Faces.Count);
            var border = Assert.Single(added, o => o.ObjectType == ObjectType.Curve);
            // The border curve reaches x 40, the hill's east edge.
            Assert.Equal(40, border.Geometry.GetBoundingBox(true).Max.X, 3);
            Assert.DoesNotContain(added, o => o.ObjectType == ObjectType.Brep);
        });

        [Fact]
        public void Surface_plus_patch_bakes_back_every_island_of_a_cut() => PluginHost.Job(() =>
        {
            // No terrain is made here: the imported hill mesh goes straight to
            // Geometry.CreatePatchFromMesh.
            PluginHost.Run(PluginHost.FreshDocument + " " + Import("hill.obj"));
            var hill = (Mesh)Assert.Single(Objects()).Geometry;
            // Closed five-point square on z = 0 from (min, min) to (max, max); the last point
            // repeats the first.
            Polyline Square(double min, double max) => new Polyline(new[]
            {
                new Point3d(min, min, 0), new Point3d(max, min, 0), new Point3d(max, max, 0),
                new Point3d(min, max, 0), new Point3d(min, min, 0)
            });

            // One cut with two islands inside it, as Welrolor_BakeSurfacePlus patches the
            // original topography.
            var patches = Geometry.CreatePatchFromMesh(Square(0, 40), hill,
                new List<Polyline> { Square(5, 35), Square(10, 15), Square(25, 30) });

            // Null entries in the result are skipped before the centroids are taken.
            var centroids = patches.Where(b => b != null).Select(b => AreaMassProperties.Compute(b).Centroid).ToList();
            // One centroid inside 10..15 and one inside 25..30 show that each island square was
            // baked back as its own patch.
            Assert.Contains(centroids, c => c.X > 10 && c.X < 15 && c.Y > 10 && c.Y < 15);
            Assert.Contains(centroids, c => c.X > 25 && c.X < 30 && c.Y > 25 && c.Y < 30);
        });
    }
}
