using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.UI;
using Xunit;

namespace Welrolor.Tests.Plugin
{
    /// <summary>
    /// L4: Welrolor_Close closes the HUD and turns features and terrain back into plain curves
    /// and meshes, as one undoable step whose undo reopens Welrolor.
    /// </summary>
    [Collection(PluginHost.Collection)]
    public class CloseTests
    {
        static RhinoObject[] Objects() => RhinoDoc.ActiveDoc.Objects.ToArray();

        [Fact]
        public void CloseTurnsFeaturesBackIntoCurvesAndUndoReopens() => PluginHost.Job(() =>
        {
            var setUp = PluginHost.Run(Site.TerrainAndPathScript());
            Assert.True(Runtime.EditModeOn.Active, setUp);
            Assert.True(Runtime.ShapeData.Terrain.Count == 1, setUp);
            Assert.Single(Runtime.ShapeData.GetAllFeatureBases().OfType<WelrolorPath>());
            Assert.Contains(Objects(), o => o is CustomCurve);
            var topBar = Interface.TopBar;

            var output = PluginHost.Run("Welrolor_Close");

            Assert.DoesNotContain("could not", output);
            Assert.False(Runtime.EditModeOn.Active);
            Assert.DoesNotContain(topBar, HeadlessWindows.Shown);
            Assert.Empty(Runtime.ShapeData.Terrain);
            Assert.Empty(Runtime.ShapeData.GetAllFeatureBases());
            Assert.Equal(2, Objects().Length);
            Assert.DoesNotContain(Objects(), o => o is CustomCurve || o is CustomTerrainObject);
            Assert.Single(Objects(), o => o.ObjectType == ObjectType.Curve);
            Assert.Single(Objects(), o => o.ObjectType == ObjectType.Mesh);

            output = PluginHost.Run("Undo");

            Assert.Contains("Undoing Welrolor_Close", output);
            Assert.True(Runtime.EditModeOn.Active);
            Assert.Contains(Interface.TopBar, HeadlessWindows.Shown);
            Assert.Single(Runtime.ShapeData.Terrain);
            Assert.Single(Runtime.ShapeData.GetAllFeatureBases().OfType<WelrolorPath>());
            Assert.Equal(2, Objects().Length);
            Assert.Single(Objects(), o => o is CustomCurve);
            Assert.Single(Objects(), o => o is CustomTerrainObject);

            PluginHost.Run("Welrolor_Close");
        });
    }
}
