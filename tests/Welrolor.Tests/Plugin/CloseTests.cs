/*
 * Each test runs inside PluginHost.Job, which opens a fresh document afterwards even when an
 * assertion fails. A test sets up a terrain and a path with the shared site script, runs
 * Welrolor_Close, checks what remains in the document, and then undoes the close and checks that
 * everything is restored. Welrolor_Close runs once more at the end, so Welrolor is left closed.
 */
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.UI;
using Xunit;

namespace Welrolor.Tests.Plugin
{
    /// <summary>
    /// Welrolor_Close closes the HUD and turns features and terrain back into plain curves
    /// and meshes, as one undoable step whose undo reopens Welrolor.
    /// </summary>
    [Collection(PluginHost.Collection)]
    public class CloseTests
    {
        /// <summary>
        /// A new snapshot is taken on each call, so counts before and after a command can be
        /// compared.
        /// </summary>
        static RhinoObject[] Objects() => RhinoDoc.ActiveDoc.Objects.ToArray();

        [Fact]
        public void CloseTurnsFeaturesBackIntoCurvesAndUndoReopens() => PluginHost.Job(() =>
        {
            // The setup output doubles as the assertion message, so a failure shows what the
            // script printed.
            var setUp = PluginHost.Run(Site.TerrainAndPathScript());
            Assert.True(Runtime.EditModeOn.Active, setUp);
            Assert.True(Runtime.ShapeData.Terrain.Count == 1, setUp);
            Assert.Single(Runtime.ShapeData.GetAllFeatureBases().OfType<WelrolorPath>());
            Assert.Contains(Objects(), o => o is CustomCurve);
            // This is kept from before the close, so the next check tests the very window that was
            // shown.
            var topBar = Interface.TopBar;

            var output = PluginHost.Run("Welrolor_Close");

            Assert.DoesNotContain("could not", output);
            Assert.False(Runtime.EditModeOn.Active);
            Assert.DoesNotContain(topBar, HeadlessWindows.Shown);
            Assert.Empty(Runtime.ShapeData.Terrain);
            Assert.Empty(Runtime.ShapeData.GetAllFeatureBases());
            // The path and terrain come back as just one plain curve and one mesh.
            Assert.Equal(2, Objects().Length);
            Assert.DoesNotContain(Objects(), o => o is CustomCurve || o is CustomTerrainObject);
            Assert.Single(Objects(), o => o.ObjectType == ObjectType.Curve);
            Assert.Single(Objects(), o => o.ObjectType == ObjectType.Mesh);

            output = PluginHost.Run("Undo");

            Assert.Contains("Undoing Welrolor_Close", output);
            Assert.True(Runtime.EditModeOn.Active);
            // Interface.TopBar is read again here, because the undo reopens the HUD.
            Assert.Contains(Interface.TopBar, HeadlessWindows.Shown);
            Assert.Single(Runtime.ShapeData.Terrain);
            Assert.Single(Runtime.ShapeData.GetAllFeatureBases().OfType<WelrolorPath>());
            Assert.Equal(2, Objects().Length);
            Assert.Single(Objects(), o => o is CustomCurve);
            Assert.Single(Objects(), o => o is CustomTerrainObject);

            PluginHost.Run("Welrolor_Close");
        });

        [Fact]
        public void CloseKeepsTheBaseLayerAndUndoGivesEachLayerItsOwnPath() => PluginHost.Job(() =>
        {
            // The OBJ text holds three vertices joined into one polyline.
            var second = PluginHost.TempFile("second.obj", "v 20 20 0\nv 50 20 0\nv 80 25 0\nl 1 2 3\n");
            // Clicking Prepare and then Edit switches to the Edit tab from another tab before the
            // layer is added.
            var setUp = PluginHost.Run(Site.TerrainAndPathScript() +
                $" @click Prepare @click Edit @click \"Add Layer\" -_Import \"{second}\" Welrolor_AddPath #2 Enter");
            var layers = Runtime.ShapeData.LayersCollection.Cast<TerrainLayer>().ToList();
            Assert.True(layers.Count == 2, setUp);
            // The new layer is on top, the base layer last; each holds one path.
            var topPath = Assert.Single(layers[0].FeatureCollection);
            var basePath = Assert.Single(layers[1].FeatureCollection);

            PluginHost.Run("Welrolor_Close");

            Assert.Equal("Layer 0", Assert.IsType<TerrainLayer>(Assert.Single(Runtime.ShapeData.LayersCollection)).Name.Text);

            PluginHost.Run("Undo");

            // Equal compares element by element, so the same layers must come back in the same
            // order.
            Assert.Equal(layers, Runtime.ShapeData.LayersCollection.Cast<TerrainLayer>());
            // Same checks that the undo restores the very path objects, not copies of them.
            Assert.Same(topPath, Assert.Single(layers[0].FeatureCollection));
            Assert.Same(basePath, Assert.Single(layers[1].FeatureCollection));

            PluginHost.Run("Welrolor_Close");
        });
    }
}
