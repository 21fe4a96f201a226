using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;
using Welrolor.Tests.Stairs;
using Xunit;
using static Welrolor.Tests.Terrains.TerrainData;

namespace Welrolor.Tests.Terrains
{
    /// <summary>
    /// T1 Welrolor_AddTerrain from the host's command line and from the outliner's button, and
    /// the terrain's property panel (T3) it opens.
    /// </summary>
    [Collection("Stair host")]
    public class AddTerrainTests
    {
        // The plug-in is loaded before a test's body is compiled: Mono runs the static
        // constructors of the plug-in's classes it names (Interface, Runtime) at that point.
        public AddTerrainTests() => StairHost.Run("");

        [Fact]
        public void A_curve_picked_by_mistake_is_refused_then_the_mesh_becomes_the_terrain()
        {
            string output = StairHost.Run(Import("line.obj") + Import("hill.obj") +
                "Welrolor_AddTerrain #0" + ClickAway + "Welrolor_AddTerrain #1");
            if (output == null) return;

            Assert.Single(output.Split('\n'), l => l.Contains("terrain accepted with 100 faces"));
            var terrain = Single();
            RhinoObject[] objects = Objects().ToArray();
            Assert.Equal(2, objects.Length);
            Assert.Equal(ObjectType.Curve, objects[0].ObjectType);
            // The mesh is replaced in place, under its own id, by the terrain's object.
            var custom = Assert.IsType<CustomTerrainObject>(objects[1]);
            Assert.Same(terrain, custom.Terrain);
            Assert.Equal(custom.Id, terrain.TerrainId);
            Assert.Equal(100, custom.MeshGeometry.Faces.Count);
            Assert.IsType<Mesh>(custom.OriginalGeometry);
            Assert.Equal(40, terrain.NakedEdgesBoundary.Single().BoundingBox.Max.X, 6);
        }

        [Fact]
        public void The_outliners_button_sets_the_terrain_and_opens_its_panel()
        {
            string output = StairHost.Run(Import("hill.obj") + OpenHud + "@click \"Click To Set A Terrain!\" #0");
            if (output == null) return;

            Assert.DoesNotContain("nothing shown", output);
            var terrain = Single();
            Assert.IsType<CustomTerrainObject>(Assert.Single(Objects()));
            Assert.Same(terrain, Interface.PropertiesPanel?.Tag);
            Assert.True(Interface.PropertiesPanel.Visible);
        }
    }
}
