using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welrolor.AssetLibrary;
using Xunit;

namespace Welrolor.Tests.Assets
{
    /// <summary>
    /// The asset stores' rules: the cloud store's cache (small files with the listing, heavy ones
    /// on first use, a cached file never fetched again), favourites, and an asset's metadata
    /// through the cloud and the local library and back. The stores find their folders through
    /// the XDG folders and the cloud through WELROLOR_CLOUD_URL, which each test points at
    /// folders and a stand-in server of its own while it builds its stores.
    /// </summary>
    [Collection("Asset library")]
    public class AssetStoreRulesTests : IDisposable
    {
        private const string Bench = "3f6c0a1e9b2d4c7e8a5f1b0d2e4c6a81";
        private const string Oak = "7d2e9c4b1a6f4e3d9c8b7a6f5e4d3c22";
        private const string Brick = "c41a7be05d2f4b8e9a3c6d1f0e2b4a93";

        private readonly CloudStoreServer _cloud = new CloudStoreServer();
        private readonly string _home = CloudStoreServer.TempFolder("welrolor-home-");

        public AssetStoreRulesTests()
        {
            // The plug-in's own stores are made first, on the real folders, so that only the
            // stores made by the tests use the test's folders.
            GC.KeepAlive(AssetStore.Custom);
            GC.KeepAlive(FavoritesStore.Instance);
        }

        public void Dispose()
        {
            _cloud.Dispose();
            try { Directory.Delete(_home, true); } catch { }
        }

        private T InTestFolders<T>(Func<T> make)
        {
            string[] keys = { "WELROLOR_CLOUD_URL", "XDG_CONFIG_HOME", "XDG_DATA_HOME" };
            var before = keys.ToDictionary(k => k, Environment.GetEnvironmentVariable);
            Environment.SetEnvironmentVariable("WELROLOR_CLOUD_URL", _cloud.Url);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_home, ".config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_home, ".local", "share"));
            try { return make(); }
            finally { foreach (var kv in before) Environment.SetEnvironmentVariable(kv.Key, kv.Value); }
        }

        /// <summary>Every step that talks to the cloud runs while the address points at the stand-in.</summary>
        private void Cloud(Action act) => InTestFolders(() => { act(); return 0; });

        private sealed class LocalStore : AssetStore
        {
            public LocalStore(string root) : base(AssetSource.Custom, root) { }
        }

        [Fact]
        public void The_cloud_cache_takes_small_files_with_the_listing_heavy_ones_on_use_and_never_fetches_a_file_twice()
        {
            var store = InTestFolders(() => new CloudAssetStore());
            Cloud(store.Load);

            Assert.Equal(new[] { "Oak Tree", "Park Bench", "Red Brick" }, store.Assets.Select(a => a.Name).OrderBy(n => n));
            Assert.All(store.Assets, a => Assert.Equal(AssetSource.Server, a.Source));
            var oak = store.Assets.Single(a => a.Id == Oak);
            Assert.StartsWith(Path.Combine(_home, ".local", "share", "Welrolor", "AssetLibrary", "ServerCache"), oak.FolderPath);
            // Manifests, thumbnails and the small OBJ come with the listing; the block and the
            // material package wait.
            Assert.True(File.Exists(Path.Combine(oak.FolderPath, "thumb_0.png")));
            Assert.True(File.Exists(Path.Combine(store.Assets.Single(a => a.Id == Bench).FolderPath, "geom_0.obj")));
            Assert.False(File.Exists(Path.Combine(oak.FolderPath, "geom_0.3dm")));
            Assert.False(File.Exists(Path.Combine(store.Assets.Single(a => a.Id == Brick).FolderPath, "geom_0.terramat")));

            Cloud(() => store.EnsureAssetFilesCached(oak));
            Assert.Equal(File.ReadAllBytes(_cloud.File("library/assets/" + Oak + "/geom_0.3dm")),
                File.ReadAllBytes(Path.Combine(oak.FolderPath, "geom_0.3dm")));

            // A changed manifest in the cloud does not replace the cached one.
            File.WriteAllText(_cloud.File("library/assets/" + Bench + "/asset.json"), "{ \"Name\": \"Renamed Bench\" }");
            Cloud(store.Load);
            Assert.Equal("Park Bench", store.Assets.Single(a => a.Id == Bench).Name);

            // Unreachable, the cloud library shows empty.
            _cloud.Dispose();
            Cloud(store.Load);
            Assert.Empty(store.Assets);
        }

        [Fact]
        public void Favourites_persist_and_filter_only_the_assets_they_name()
        {
            var store = InTestFolders(() => new CloudAssetStore());
            Cloud(store.Load);
            var favourites = InTestFolders(() => new FavoritesStore());
            Assert.Equal(0, favourites.Count);

            favourites.Toggle(Oak, true);
            favourites.Toggle("an-asset-of-another-library", true);
            var reread = InTestFolders(() => new FavoritesStore());
            Assert.True(reread.Contains(Oak));
            Assert.Equal(2, reread.Count);

            Assert.Equal(new[] { "Oak Tree" }, store.Query(favoritesOnly: true, favorites: reread).Select(a => a.Name));
            Assert.Equal(3, store.Query(favoritesOnly: true).Count());
            Assert.Equal(1, store.Categories(reread).Single(c => c.Name == "Favorites").Count);

            reread.Toggle(Oak, false);
            Assert.False(InTestFolders(() => new FavoritesStore()).Contains(Oak));
        }

        [Fact]
        public void An_assets_metadata_goes_to_the_cloud_and_the_local_library_and_comes_back()
        {
            string source = CloudStoreServer.TempFolder("welrolor-asset-");
            try
            {
                File.WriteAllText(Path.Combine(source, "bollard.obj"), "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n");
                File.WriteAllBytes(Path.Combine(source, "bollard.png"), new byte[] { 1, 2, 3 });
                var local = InTestFolders(() => new LocalStore(Path.Combine(_home, "custom")));
                var created = local.CreateAsset("Bollard", "Site && Street Furniture", new List<string> { "steel", "street" },
                    new[] { ("Bollard", Path.Combine(source, "bollard.png"), Path.Combine(source, "bollard.obj")) });
                Welrolor_AssetMetadata.WriteAssetOriginFlag(created, true);

                // The local library's index brings it back, files renamed per variant.
                var again = new LocalStore(Path.Combine(_home, "custom"));
                again.Load();
                var back = Assert.Single(again.Assets);
                Assert.Equal(created.Id, back.Id);
                Assert.Equal("Bollard", back.Name);
                Assert.Equal("Site && Street Furniture", back.Category);
                Assert.Equal(new[] { "steel", "street" }, back.Tags);
                Assert.Equal("geom_0.obj", back.Variants.Single().GeometryFile);
                Assert.Equal("thumb_0.png", back.Variants.Single().ThumbnailFile);
                Assert.True(Welrolor_AssetMetadata.IsTemplateAsset(back));

                // Through the cloud: submitted, listed, the same metadata and file contents.
                var cloud = InTestFolders(() => new CloudAssetStore());
                Cloud(() => cloud.Import(back));
                Cloud(cloud.Load);
                var listed = Assert.Single(cloud.Assets, a => a.Name == "Bollard");
                Assert.Equal("Site && Street Furniture", listed.Category);
                Assert.Equal(new[] { "steel", "street" }, listed.Tags);
                Assert.NotNull(listed.CreatedUtc);
                Assert.Equal("Bollard", listed.Variants.Single().BlockDefinitionName);
                Assert.Equal(File.ReadAllBytes(Path.Combine(source, "bollard.obj")),
                    File.ReadAllBytes(Path.Combine(listed.FolderPath, listed.Variants.Single().GeometryFile)));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(listed.ThumbnailPath(0)));
            }
            finally
            {
                try { Directory.Delete(source, true); } catch { }
            }
        }
    }
}
