/*
 * Round-trips the plug-in's per-document ShapeData through a real save and open in the host, each
 * test on a fresh document inside PluginHost.Job. A test changes the live Runtime.ShapeData, calls
 * SaveAndReopen, then reads Runtime.ShapeData again, so its assertions see what the file brought
 * back.
 */
using System.Linq;
using Xunit;

namespace Welrolor.Tests.Plugin
{
    /// <summary>
    /// ShapeData's archive rules, through the host's _-Save and _-Open: the settings travel with
    /// the document, reading replaces the model's collections rather than adding to them, and
    /// what belongs to the session (sun direction, bake layers) is not stored.
    /// </summary>
    [Collection(PluginHost.Collection)]
    public class ShapeDataTests
    {
        /// <summary>
        /// Saves to a temp .3dm and switches to a fresh document before opening the file, so
        /// nothing of the saved document stays loaded. The open must report "Opened", or the checks
        /// after it would run against the fresh document.
        /// </summary>
        static void SaveAndReopen()
        {
            var file = PluginHost.TempFile("shape-data.3dm");
            PluginHost.Run($"_-Save \"{file}\"");
            PluginHost.Run(PluginHost.FreshDocument);
            Assert.Contains("Opened", PluginHost.Run($"_-Open \"{file}\""));
        }

        [Fact]
        public void SettingsAreStoredWithTheDocument() => PluginHost.Job(() =>
        {
            PluginHost.Run(PluginHost.FreshDocument);
            var data = Runtime.ShapeData;
            data.FontSize.CurrentValue = 1.5;
            data.DecimalPlaces.CurrentValue = 3;
            data.Fidelity.CurrentValue = 8;
            data.DefaultSlope.CurrentValue = 12;
            data.Latitude.CurrentValue = 47.5;
            data.Longitude.CurrentValue = -122.25;
            data.Location.Text = "Test site";

            SaveAndReopen();

            var read = Runtime.ShapeData;
            // A new instance shows that the values below came from the file and not from the
            // object set above.
            Assert.NotSame(data, read);
            Assert.Equal(1.5, read.FontSize.CurrentValue);
            Assert.Equal(3, read.DecimalPlaces.CurrentValue);
            Assert.Equal(8, read.Fidelity.CurrentValue);
            Assert.Equal(12, read.DefaultSlope.CurrentValue);
            Assert.Equal(47.5, read.Latitude.CurrentValue);
            Assert.Equal(-122.25, read.Longitude.CurrentValue);
            Assert.Equal("Test site", read.Location.Text);
            // The UTC offset is never set here; -8 is what the reopened data gives for the stored
            // site at longitude -122.25.
            Assert.Equal(-8, read.GetUtcOffset().CurrentValue);
        });

        [Fact]
        public void ReadingReplacesTheCollectionsOfTheNewModel() => PluginHost.Job(() =>
        {
            PluginHost.Run(PluginHost.FreshDocument);
            ((TerrainLayer)Runtime.ShapeData.LayersCollection.Single()).Name.Text = "Only layer";

            SaveAndReopen();

            // A new model starts with its own base layer; the stored layer takes its place.
            var layer = Assert.IsType<TerrainLayer>(Assert.Single(Runtime.ShapeData.LayersCollection));
            Assert.Equal("Only layer", layer.Name.Text);
            Assert.True(layer.Active.Active);
            // The restored layer is also the active one, at index 0.
            Assert.Same(layer, Runtime.ShapeData.GetActiveLayer(out int index));
            Assert.Equal(0, index);
            // Terrain and railing presets were empty when saved and stay empty after the read.
            Assert.Empty(Runtime.ShapeData.Terrain);
            Assert.Empty(Runtime.ShapeData.RailingPresetsCollection);
        });

        [Fact]
        public void SessionStateIsNotStored() => PluginHost.Job(() =>
        {
            PluginHost.Run(PluginHost.FreshDocument);
            Runtime.ShapeData.SunDirection[0] = new OpenGL.Vec4(0.5f, 0.5f, -0.5f, 1f);
            Runtime.ShapeData.SweepLayer = new Rhino.DocObjects.Layer { Name = "Sweep" };

            SaveAndReopen();

            var sun = Runtime.ShapeData.SunDirection.Single();
            // The sun comes back pointing straight down, not along the (0.5, 0.5, -0.5) set before
            // saving.
            Assert.Equal(new[] { 0f, 0f, -1f, 1f }, new[] { sun._x, sun._y, sun._z, sun._w });
            Assert.Null(Runtime.ShapeData.SweepLayer);
            Assert.Null(Runtime.ShapeData.ArrayLayer);
        });
    }
}
