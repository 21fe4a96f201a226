using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Welrolor.Tests.Assets
{
    [CollectionDefinition("Asset library", DisableParallelization = true)]
    public class AssetLibraryCollection { }

    /// <summary>
    /// The asset library from the host's command line, against the stand-in cloud store seeded with
    /// Park Bench (an OBJ mesh), Oak Tree (a block, 4 x 4 x 6 with its base centred on the
    /// origin) and Red Brick (a material). A grid tile is clicked at its centre: with one column,
    /// tile n sits at 72,72+132n; on the Custom tab the add card takes the first place.
    /// </summary>
    [Collection("Asset library")]
    public class AssetLibraryTests : IDisposable
    {
        private readonly CloudStoreServer _cloud = new CloudStoreServer();
        private readonly string _home = CloudStoreServer.TempFolder("welrolor-home-");

        public void Dispose()
        {
            _cloud.Dispose();
            try { Directory.Delete(_home, true); } catch { }
        }

        private const string InsertOak = "@type Search oak @clickat AssetGrid 72,72 @click Insert 10,0,0 ";

        [Fact]
        public void A_block_asset_made_from_the_selection_is_shared_to_the_cloud_and_listed_there()
        {
            string output = AssetHost.Run("Welrolor_AssetLibrary " + InsertOak +
                // A new custom asset from the selected block, renamed, shared to the cloud.
                "@click \"Custom Assets\" @clickat AssetGrid 72,72 #0 Enter " +
                "@rclickat AssetGrid 72,204 @click Rename… @type \"Oak Tree\" \"Garden Oak\" @click OK " +
                "@rclickat AssetGrid 72,204 @click \"Share to Cloud\" " +
                // Listed in the cloud library: found by search and inserted from there.
                "@click \"Open Assets\" @type Search garden @clickat AssetGrid 72,72 @click Insert 0,20,0",
                _cloud, _home);
            if (output == null) return;

            Assert.Contains("Uploaded 1 asset(s) to the network server.", output);
            var manifests = Directory.GetFiles(_cloud.File("library/assets"), "asset.json", SearchOption.AllDirectories)
                .Where(f => File.ReadAllText(f).Contains("\"Garden Oak\"")).ToList();
            string shared = Path.GetDirectoryName(Assert.Single(manifests));
            Assert.True(File.Exists(Path.Combine(shared, "geom_0.3dm")));

            Assert.Contains("Objects: 2", output);
            Assert.Contains("#0 InstanceReference layer=\"Default\" name=\"\" box=(8,-2,0)..(12,2,6) 2 objects in block", output);
            Assert.Contains("#1 InstanceReference layer=\"Default\" name=\"\" box=(-2,18,0)..(2,22,6) 2 objects in block", output);
        }

        [Fact]
        public void A_model_material_is_picked_into_the_library_and_tagged()
        {
            string wall = Path.Combine(_home, "wall.obj");
            File.WriteAllText(wall, "v 0 0 0\nv 4 0 0\nv 4 0 3\nv 0 0 3\nf 1 2 3 4\n");
            string output = AssetHost.Run("-_Import \"" + wall + "\" Welrolor_AssetLibrary " +
                // Red Brick from the cloud onto the wall puts it in the model's materials.
                "@type Search brick @clickat AssetGrid 72,72 @click Apply #0 Enter " +
                "@click \"Custom Assets\" @clickat AssetGrid 72,72 AddMaterials " +
                "@click \"Red Brick    (Basic Material)\" @click \"Add to Library\" " +
                "@rclickat AssetGrid 72,204 @click \"Add Tags…\" @type \"\" \"red, clay\" @click OK",
                _cloud, _home);
            if (output == null) return;

            Assert.Contains("Added 1 material(s) to the library.", output);
            string custom = Path.Combine(_home, ".config", "Welrolor", "AssetLibrary", "Custom");
            var asset = Assert.Single(Newtonsoft.Json.JsonConvert.DeserializeObject<List<AssetLibrary.Asset>>(
                File.ReadAllText(Path.Combine(custom, "index.json"))));
            Assert.Equal("Red Brick", asset.Name);
            Assert.Equal("Materials", asset.Category);
            Assert.Equal(new[] { "red", "clay" }, asset.Tags);
            // The package is a zip (MaterialPackage's .terramat).
            byte[] package = File.ReadAllBytes(Path.Combine(custom, asset.Id, asset.Variants.Single().GeometryFile));
            Assert.Equal(new byte[] { (byte)'P', (byte)'K' }, package.Take(2));
        }

        [Fact]
        public void A_material_dragged_from_the_library_onto_a_mesh_in_the_viewport_is_applied_to_it()
        {
            string ground = Path.Combine(_home, "ground.obj");
            File.WriteAllText(ground, "v 0 0 0\nv 4 0 0\nv 4 4 0\nv 0 4 0\nf 1 2 3 4\n");
            // Dropped over empty space first: only added to the model's materials; then onto the
            // mesh, which takes it with no further pick.
            string output = AssetHost.Run("-_Import \"" + ground + "\" Welrolor_AssetLibrary @type Search brick " +
                "@dragto AssetGrid 72,72 20,10,0 @dragto AssetGrid 72,72 2,2,0", _cloud, _home);
            if (output == null) return;

            Assert.Contains("Added to the model's materials: Red Brick.", output);
            Assert.Contains("Applied 'Red Brick' to 1 object(s).", output);
        }

        [Fact]
        public void A_code_asset_is_made_from_pasted_python_and_run()
        {
            string output = AssetHost.Run("Welrolor_AssetLibrary @click \"Custom Assets\" @clickat AssetGrid 72,72 CreateFromPythonCode " +
                "@type \"Asset name (required)\" \"Hello Code\" @type \"\" \"print('hello')\" @click Create Esc Esc " +
                "@clickat AssetGrid 72,204 @click Run",
                _cloud, _home);
            if (output == null) return;

            string custom = Path.Combine(_home, ".config", "Welrolor", "AssetLibrary", "Custom");
            var asset = Assert.Single(Newtonsoft.Json.JsonConvert.DeserializeObject<List<AssetLibrary.Asset>>(
                File.ReadAllText(Path.Combine(custom, "index.json"))));
            Assert.Equal("Hello Code", asset.Name);
            string script = Path.Combine(custom, asset.Id, asset.Variants.Single().GeometryFile);
            Assert.Equal("print('hello')", File.ReadAllText(script));
            // The host answers _-RunPythonScript plainly, naming the script it was given.
            Assert.Contains("RunPythonScript: this host runs no Python; skipped " + script, output);
        }

        [Fact]
        public void A_preview_shows_the_cloud_block_and_takes_it_away_when_closed()
        {
            // Open: the preview holds the block, fetched from the cloud on use.
            string open = AssetHost.Run("Welrolor_AssetLibrary @type Search oak @dclickat AssetGrid 72,72", _cloud, _home);
            if (open == null) return;
            Assert.True(File.Exists(Path.Combine(_home, ".local", "share", "Welrolor", "AssetLibrary", "ServerCache",
                "7d2e9c4b1a6f4e3d9c8b7a6f5e4d3c22", "geom_0.3dm")));
            Assert.Contains("Objects: 1", open);
            Assert.Contains("#0 InstanceReference layer=\"Default\" name=\"\" box=(-2,-2,0)..(2,2,6) 2 objects in block", open);

            // Closed: the document is as it was.
            string closed = AssetHost.Run("Welrolor_AssetLibrary @type Search oak @dclickat AssetGrid 72,72 @close \"Oak Tree\"", _cloud, _home);
            Assert.DoesNotContain("Preview failed", closed);
            Assert.Contains("Objects: 0", closed);
        }

        [Fact]
        public void The_filter_dropdown_choosing_materials_shows_the_materials_alone()
        {
            // Unfiltered, Park Bench is the second tile; with Materials chosen, Red Brick is alone.
            string output = AssetHost.Run("Welrolor_AssetLibrary @click Filter @click Materials " +
                "@rclickat AssetGrid 72,72 @click \"Add to Model Materials\" @clickat AssetGrid 72,204 @click Insert 0,0,0",
                _cloud, _home);
            if (output == null) return;

            Assert.Contains("Added to the model's materials: Red Brick.", output);
            Assert.Contains("@click: nothing shown is called Insert", output);
            Assert.Contains("Objects: 0", output);
        }

        private static string NewCodeAsset(string name) =>
            "@clickat AssetGrid 72,72 CreateFromPythonCode @type \"Asset name (required)\" \"" + name + "\" " +
            "@type \"\" \"print('" + name + "')\" @click Create Esc Esc ";

        [Fact]
        public void The_context_menu_favours_sets_the_category_and_deletes_within_the_favourites()
        {
            // Two custom assets, the newer first: Second in the first tile after the add card, First next.
            string made = AssetHost.Run("Welrolor_AssetLibrary @click \"Custom Assets\" " + NewCodeAsset("First") + NewCodeAsset("Second") +
                "@rclickat AssetGrid 72,336 @click \"Add to Favorites\" " +
                "@rclickat AssetGrid 72,336 @click \"Furniture (Interior)\"", _cloud, _home);
            if (made == null) return;
            string library = Path.Combine(_home, ".config", "Welrolor", "AssetLibrary");
            List<AssetLibrary.Asset> Index() => Newtonsoft.Json.JsonConvert.DeserializeObject<List<AssetLibrary.Asset>>(
                File.ReadAllText(Path.Combine(library, "Custom", "index.json")));
            var first = Index().Single(a => a.Name == "First");
            Assert.Equal("Furniture (Interior)", first.Category);
            Assert.Equal("Uncategorised", Index().Single(a => a.Name == "Second").Category);
            Assert.Contains(first.Id, File.ReadAllText(Path.Combine(library, "favorites.json")));

            // Next session: the favourites show First alone, and Delete takes it with its folder.
            AssetHost.Run("Welrolor_AssetLibrary @click \"Custom Assets\" @click \"Favorites (1)\" @rclickat AssetGrid 72,204 @click Delete", _cloud, _home);
            Assert.Equal(new[] { "Second" }, Index().Select(a => a.Name));
            Assert.False(Directory.Exists(Path.Combine(library, "Custom", first.Id)));
        }

        [Fact]
        public void Two_assets_are_inserted_at_two_points_and_a_material_is_applied()
        {
            string output = AssetHost.Run("Welrolor_AssetLibrary " + InsertOak +
                "@type Search bench @clickat AssetGrid 72,72 @click Insert -10,5,0 " +
                "@type Search brick @rclickat AssetGrid 72,72 @click \"Add to Model Materials\" @click Apply #1 Enter",
                _cloud, _home);
            if (output == null) return;

            Assert.Contains("Objects: 2", output);
            Assert.Contains("#0 InstanceReference layer=\"Default\" name=\"\" box=(8,-2,0)..(12,2,6) 2 objects in block", output);
            Assert.Contains("#1 Mesh layer=\"Default\" name=\"\" box=(-11,4.75,0)..(-9,5.25,0.45) 8 vertices 6 faces", output);
            Assert.Contains("Added to the model's materials: Red Brick.", output);
            Assert.Contains("Applied 'Red Brick' to 1 object(s).", output);
        }
    }
}
