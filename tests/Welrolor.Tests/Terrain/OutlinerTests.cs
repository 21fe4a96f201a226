using System.Linq;
using Rhino.DocObjects;
using Welrolor.Tests.Plugin;
using Xunit;
using static Welrolor.Tests.Terrains.TerrainData;

namespace Welrolor.Tests.Terrains
{
    /// <summary>
    /// The outliner (the main panel of the HUD's Edit tab), clicked with @click: the terrain
    /// set from its header, layers added, the terrain hidden, a path added from a layer's button,
    /// the terrain deleted back to its mesh and the header offering to set one again.
    /// </summary>
    [Collection(PluginHost.Collection)]
    public class OutlinerTests
    {
        [Fact]
        public void Layers_visibility_add_path_and_delete_from_the_outliner() => PluginHost.Job(() =>
        {
            string output = PluginHost.Run(PluginHost.FreshDocument + " " + Import("hill.obj") + Import("line.obj") + OpenHud +
                "@click \"Click To Set A Terrain!\" #0 " +
                "@click \"Add Layer\" @click \"Add Layer\" @click Visibility @click Zoom @click \"Add Path\" #1 Enter");

            Assert.DoesNotContain("nothing shown", output);
            var terrain = Single();
            // New layers go on top; the base layer keeps its name.
            Assert.Equal(new[] { "Layer 2", "Layer 1", "Layer 0" },
                Runtime.ShapeData.LayersCollection.Cast<TerrainLayer>().Select(l => l.Name.Text));
            Assert.False(terrain.Visible.Active);
            Assert.Single(Runtime.ShapeData.GetAllFeatureBases().OfType<WelrolorPath>());

            output = PluginHost.Run("@click Delete");
            Assert.DoesNotContain("nothing shown", output);
            Assert.Empty(Runtime.ShapeData.Terrain);
            Assert.Null(Interface.CurrentSelectedObjectBase);
            RhinoObject mesh = Objects().Single(o => o.ObjectType == ObjectType.Mesh);
            Assert.False(mesh is CustomTerrainObject);
            Assert.Equal(100, ((Rhino.Geometry.Mesh)mesh.Geometry).Faces.Count);

            // The outliner offers to set a terrain again.
            output = PluginHost.Run("@click \"Click To Set A Terrain!\" #1");
            Assert.DoesNotContain("nothing shown", output);
            Assert.IsType<CustomTerrainObject>(Objects()[1]);
        });
    }
}
