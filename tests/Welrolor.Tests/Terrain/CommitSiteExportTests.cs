/*
 * Runs the commit, site-extent and DWG-export commands through the plug-in host. The commit test
 * checks the solid mesh of the layer at index 1. The site-extent test checks both the in-memory
 * state and the state reloaded from the document. The export tests check that the document being
 * worked in keeps its objects and its terrain.
 */
using Rhino.Geometry;
using Rhino;
using Welrolor.Tests.Plugin;
using Xunit;
using static Welrolor.Tests.Terrains.TerrainData;

namespace Welrolor.Tests.Terrains
{
    /// <summary>
    /// Welrolor_CommitActiveLayer and Welrolor_ClearSiteExtent, and Welrolor_ExportDWG.
    /// </summary>
    [Collection(PluginHost.Collection)]
    public class CommitSiteExportTests
    {
        [Fact]
        public void Commit_builds_the_layer_above_the_active_one() => PluginHost.Job(() =>
        {
            // Committing before there is a terrain does nothing and fails nothing.
            string output = PluginHost.Run(PluginHost.FreshDocument + " Welrolor_CommitActiveLayer " + Import("hill.obj") + "Welrolor_AddTerrain #0 Welrolor_CommitActiveLayer");

            // Neither the commit before the terrain exists nor the one after it may print a
            // failure.
            Assert.DoesNotContain("failed", output);
            var terrain = Single();
            // The solid at index 1 is the one the commit is expected to build.
            Mesh solid = terrain.TopographyMeshesSolid[1];
            Assert.NotNull(solid);
            var box = solid.GetBoundingBox(false);
            Assert.Equal(0, box.Min.X, 3);
            Assert.Equal(40, box.Max.X, 3);
            // The solid reaches below z = -0.498, so it has depth under the hill's 0..40
            // footprint.
            Assert.True(box.Min.Z < -0.498);
        });

        [Fact]
        public void Clearing_the_site_extent_forgets_it_in_memory_and_in_the_document() => PluginHost.Job(() =>
        {
            SiteExtent.Set(RhinoDoc.ActiveDoc, new double[] { 11.0, 45.0, 11.1, 45.1 }, true, 14);
            // The extent must exist first, so the clear has something to remove.
            Assert.True(SiteExtent.Has);

            string output = PluginHost.Run("Welrolor_ClearSiteExtent");

            Assert.Contains("site extent cleared", output);
            Assert.False(SiteExtent.Has);
            // Reloading from the document shows that the clear also removed the stored copy, not
            // only the in-memory one.
            SiteExtent.LoadFromDocument(RhinoDoc.ActiveDoc);
            Assert.False(SiteExtent.Has);
        });

        [Fact]
        public void Export_opens_each_chosen_file_apart_from_the_document() => PluginHost.Job(() =>
        {
            string saved = PluginHost.TempFile("export.3dm");
            PluginHost.Run(PluginHost.FreshDocument + " " + Import("hill.obj") + Import("line.obj") + "_-Save \"" + saved + "\"");

            // The first export gets the saved file twice, joined by ';', and the second export is
            // cancelled with Esc; the fresh document must stay empty afterwards.
            string output = PluginHost.Run(PluginHost.FreshDocument + " Welrolor_ExportDWG \"" + saved + ";" + saved + "\" Welrolor_ExportDWG Esc");

            Assert.DoesNotContain("failed", output);
            Assert.DoesNotContain("Unknown command", output);
            Assert.Empty(Objects());
        });

        [Fact]
        public void Export_leaves_the_model_worked_in_as_it_is() => PluginHost.Job(() =>
        {
            string empty = PluginHost.TempFile("empty.3dm");
            // The empty file is saved before anything is imported, so it holds no objects.
            PluginHost.Run(PluginHost.FreshDocument + " _-Save \"" + empty + "\" " + Import("hill.obj") + "Welrolor_AddTerrain #0 " + Import("line.obj") + "Welrolor_AddPath #1 Enter");
            var terrain = Single();

            PluginHost.Run("Welrolor_ExportDWG \"" + empty + "\"");

            // Assert.Same requires the very same terrain instance to survive the export, not a
            // rebuilt one.
            Assert.Same(terrain, Single());
        });
    }
}
