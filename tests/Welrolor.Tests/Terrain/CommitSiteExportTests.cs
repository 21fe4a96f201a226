using System.IO;
using Rhino.Geometry;
using Rhino;
using Welrolor.Tests.Stairs;
using Xunit;
using static Welrolor.Tests.Terrains.TerrainData;

namespace Welrolor.Tests.Terrains
{
    /// <summary>
    /// T5 Welrolor_CommitActiveLayer and Welrolor_ClearSiteExtent, X1 Welrolor_ExportDWG.
    /// </summary>
    [Collection("Stair host")]
    public class CommitSiteExportTests
    {
        // The plug-in is loaded before a test's body is compiled: Mono runs the static
        // constructors of the plug-in's classes it names (Interface, Runtime) at that point.
        public CommitSiteExportTests() => StairHost.Run("");

        [Fact]
        public void Commit_builds_the_layer_above_the_active_one()
        {
            // Committing before there is a terrain does nothing and fails nothing.
            string output = StairHost.Run("Welrolor_CommitActiveLayer " + Import("hill.obj") + "Welrolor_AddTerrain #0 Welrolor_CommitActiveLayer");
            if (output == null) return;

            Assert.DoesNotContain("failed", output);
            var terrain = Single();
            Mesh solid = terrain.TopographyMeshesSolid[1];
            Assert.NotNull(solid);
            var box = solid.GetBoundingBox(false);
            Assert.Equal(0, box.Min.X, 3);
            Assert.Equal(40, box.Max.X, 3);
            Assert.True(box.Min.Z < -0.498);
        }

        [Fact]
        public void Clearing_the_site_extent_forgets_it_in_memory_and_in_the_document()
        {
            if (StairHost.Run("") == null) return;
            SiteExtent.Set(RhinoDoc.ActiveDoc, new double[] { 11.0, 45.0, 11.1, 45.1 }, true, 14);
            Assert.True(SiteExtent.Has);

            string output = StairHost.Run(null, "Welrolor_ClearSiteExtent");

            Assert.Contains("site extent cleared", output);
            Assert.False(SiteExtent.Has);
            SiteExtent.LoadFromDocument(RhinoDoc.ActiveDoc);
            Assert.False(SiteExtent.Has);
        }

        [Fact]
        public void Export_opens_each_chosen_file_apart_from_the_document()
        {
            string saved = Path.Combine(Path.GetTempPath(), "welrolor-terrain-export.3dm");
            if (StairHost.Run(Import("hill.obj") + Import("line.obj") + "_-Save \"" + saved + "\"") == null) return;

            string output = StairHost.Run("Welrolor_ExportDWG \"" + saved + ";" + saved + "\" Welrolor_ExportDWG Esc");

            Assert.DoesNotContain("failed", output);
            Assert.DoesNotContain("Unknown command", output);
            Assert.Empty(Objects());
        }
    }
}
