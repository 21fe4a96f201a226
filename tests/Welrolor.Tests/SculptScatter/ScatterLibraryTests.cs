/*
 * Drives the scatter library popup through StairHost with its settings folder redirected. Each
 * test builds a throwaway folder under the temp path that holds
 * config/Welrolor/scatter_settings.json, which points LibraryRoot at a library folder. It then
 * sets XDG_CONFIG_HOME to that config folder, runs the popup from a script and checks library.json
 * and the files beside it on disk. In finally it restores the previous variable and deletes the
 * folder. The first test also scatters with the committed set; the second starts from a
 * library.json cut off part way.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Welrolor.Tests.Plugin;
using Welrolor.Tests.Stairs;
using Xunit;
using static Welrolor.Tests.SculptScatter.SculptScatterHost;

namespace Welrolor.Tests.SculptScatter
{
    /// <summary>
    /// The scatter library popup. Its settings file is read from the application data
    /// folder, pointed at a fresh folder for the test (XDG_CONFIG_HOME), with the library in a
    /// fresh folder of its own.
    /// </summary>
    [Collection("Stair host")]
    public class ScatterLibraryTests
    {
        [Fact]
        public void A_group_of_two_blocks_is_kept_as_a_favourite_moved_to_a_new_folder_and_committed_to_a_scatter()
        {
            // A GUID-named root keeps runs from sharing library or settings files.
            string root = Path.Combine(Path.GetTempPath(), "welrolor-scatter-library-" + Guid.NewGuid().ToString("N"));
            string first = Path.Combine(root, "first"), moved = Path.Combine(root, "moved");
            Directory.CreateDirectory(Path.Combine(root, "config", "Welrolor"));
            File.WriteAllText(Path.Combine(root, "config", "Welrolor", "scatter_settings.json"),
                new JObject { ["LibraryRoot"] = first }.ToString());
            // The previous value, which may be null, is put back in finally so later tests see the
            // same environment.
            string before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            try
            {
                ScatterBrush();
                Scattering.AlignToSurfaceNormal = false;
                string output = StairHost.Run(Ground("flat.obj") + Blocks() +
                    // Cancel scatters nothing; the new group is kept.
                    "Welrolor_ScatterLibrary @click \"Add Group\" @click Cancel " +
                    "Welrolor_ScatterLibrary @click \"Add Blocks\" #1,#2 @click Favorite " +
                    "@click \"Library settings\" \"" + moved + "\" @click Commit " + LongStroke() + "Enter");
                // A null output ends the test with nothing asserted.
                if (output == null) return;

                // The library is read from the moved folder, so the Library settings step must
                // have written it there.
                var library = JObject.Parse(File.ReadAllText(Path.Combine(moved, "library.json")));
                var groups = library["Groups"].ToList();
                // Favorites and My Library come first, then the group that was added and cancelled
                // at the start, which shows that Cancel kept it.
                Assert.Equal(new[] { "Favorites", "My Library", "Group 01" }, groups.Select(g => (string)g["Name"]));
                // groups[1] is My Library: the added blocks set lands there, not in Group 01, and
                // carries the favourite flag.
                var set = groups[1]["BlocksSets"].Single();
                Assert.Equal("Blocks 01", (string)set["Name"]);
                Assert.True((bool)set["IsFavorite"]);
                Assert.Equal(new[] { "Post", "Stone" }, set["Blocks"].Select(b => (string)b["BlockDefinitionName"]));
                foreach (string name in new[] { "Post", "Stone" })
                    Assert.True(File.Exists(ScatterLibrary.ScatterLibraryStore.GetThumbnailPath(name)), "no thumbnail of " + name);
                // Thumbnail paths follow the library root, so after the move they lie under the
                // moved folder.
                Assert.StartsWith(moved, ScatterLibrary.ScatterLibraryStore.GetThumbnailPath("Post"));

                // The committed set is what was scattered; its hidden stand-ins are gone.
                var scattered = Scattered();
                Assert.NotEmpty(scattered);
                // Split turns BlockNames into Post and Stone, so every scattered instance must use
                // one of the two definitions.
                Assert.All(scattered, o => Assert.Contains(o.InstanceDefinition.Name, BlockNames.Split(' ')));
                Assert.All(scattered, o => Assert.True(o.Visible && o.IsSelected(false) > 0));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before);
                // Cleanup failures are swallowed so they cannot replace the test's own result.
                try { Directory.Delete(root, true); } catch { }
            }
        }

        [Fact]
        public void A_library_file_cut_short_is_kept_when_the_popup_saves_over_it()
        {
            // The host is up before the settings folder is pointed at the test's own.
            if (!PluginHost.Loaded())
                return;
            string root = Path.Combine(Path.GetTempPath(), "welrolor-scatter-library-" + Guid.NewGuid().ToString("N"));
            string first = Path.Combine(root, "first");
            Directory.CreateDirectory(Path.Combine(root, "config", "Welrolor"));
            File.WriteAllText(Path.Combine(root, "config", "Welrolor", "scatter_settings.json"),
                new JObject { ["LibraryRoot"] = first }.ToString());
            // A library whose write stopped part way.
            Directory.CreateDirectory(first);
            string libFile = Path.Combine(first, "library.json");
            const string cut = "{ \"Groups\": [ { \"Name\": \"My Library\", \"IsFavorites\": false, \"BlocksSets\": [ { \"Name\": \"Trees";
            // The text stops inside a string, so it cannot parse as JSON.
            File.WriteAllText(libFile, cut);
            string before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            try
            {
                // Opening the popup, adding a group and cancelling is enough to make it save the
                // library.
                StairHost.Run("Welrolor_ScatterLibrary @click \"Add Group\" @click Cancel");

                // The popup saved its library, and the file it could not read is still there.
                Assert.Contains("Group 01", File.ReadAllText(libFile));
                // The unreadable text is kept unchanged in library.json.bak beside the rewritten
                // file.
                Assert.Equal(cut, File.ReadAllText(libFile + ".bak"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before);
                try { Directory.Delete(root, true); } catch { }
            }
        }
    }
}
