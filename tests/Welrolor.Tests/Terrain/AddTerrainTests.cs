/*
 * Runs scripted command lines in the plug-in host, then checks the document's objects and the
 * single terrain they produced. Each test runs inside PluginHost.Job, builds its script from the
 * TerrainData helpers, runs it, and reads the state the commands left behind.
 */
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;
using Welrolor.Tests.Plugin;
using Xunit;
using static Welrolor.Tests.Terrains.TerrainData;

namespace Welrolor.Tests.Terrains
{
    /// <summary>
    /// Welrolor_AddTerrain from the host's command line and from the outliner's button, and
    /// the terrain's property panel it opens.
    /// </summary>
    [Collection(PluginHost.Collection)]
    public class AddTerrainTests
    {
        [Fact]
        public void A_curve_picked_by_mistake_is_refused_then_the_mesh_becomes_the_terrain() => PluginHost.Job(() =>
        {
            // The line is imported first and the hill second, so #0 picks the curve and #1 the
            // mesh, as the curve at objects[0] confirms; ClickAway clears the selection between
            // the two attempts.
            string output = PluginHost.Run(PluginHost.FreshDocument + " " + Import("line.obj") + Import("hill.obj") +
                "Welrolor_AddTerrain #0" + ClickAway + "Welrolor_AddTerrain #1");

            // Exactly one output line reports acceptance, so the refused curve printed no such
            // line; 100 faces is the hill's 10 x 10 grid.
            Assert.Single(output.Split('\n'), l => l.Contains("terrain accepted with 100 faces"));
            var terrain = Single();
            RhinoObject[] objects = Objects().ToArray();
            // Two objects remain, so the refused curve stays in the document and the mesh is not
            // duplicated.
            Assert.Equal(2, objects.Length);
            Assert.Equal(ObjectType.Curve, objects[0].ObjectType);
            // The mesh is replaced in place, under its own id, by the terrain's object.
            var custom = Assert.IsType<CustomTerrainObject>(objects[1]);
            Assert.Same(terrain, custom.Terrain);
            Assert.Equal(custom.Id, terrain.TerrainId);
            Assert.Equal(100, custom.MeshGeometry.Faces.Count);
            Assert.IsType<Mesh>(custom.OriginalGeometry);
            // 40 is the hill's east edge, so the single naked-edge boundary spans the whole grid.
            Assert.Equal(40, terrain.NakedEdgesBoundary.Single().BoundingBox.Max.X, 6);
        });

        [Fact]
        public void The_outliners_button_sets_the_terrain_and_opens_its_panel() => PluginHost.Job(() =>
        {
            // The hill is the only imported object, so #0 gives it to the outliner's button.
            string output = PluginHost.Run(PluginHost.FreshDocument + " " + Import("hill.obj") + OpenHud + "@click \"Click To Set A Terrain!\" #0");

            Assert.DoesNotContain("nothing shown", output);
            var terrain = Single();
            Assert.IsType<CustomTerrainObject>(Assert.Single(Objects()));
            // The panel's Tag holds this same terrain instance; the ?. makes the check fail rather
            // than throw if no panel exists.
            Assert.Same(terrain, Interface.PropertiesPanel?.Tag);
            Assert.True(Interface.PropertiesPanel.Visible);
        });
    }
}
