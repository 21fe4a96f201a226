using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Welrolor.AssetLibrary
{
    /// <summary>A source of assets — the server library or the local custom library.
    /// The design layer only ever talks to the base; Server/Custom are its sources.</summary>
    public class AssetStore
    {
        public const string MaterialsCategory = "Materials";
        public const string MaterialFileExtension = ".terramat";

        /// <summary>
        /// Set once at construction: Custom for the local library, Server for the cloud store;
        /// copied onto every asset this store loads or creates.
        /// </summary>
        public AssetSource Source { get; }
        public string Root { get; }
        protected readonly List<Asset> _assets = new List<Asset>();

        /// <summary>Local custom library — per-user, writable. Assets the user authors/imports.</summary>
        public static readonly AssetStore Custom = new AssetStore(AssetSource.Custom, CustomRoot());

        /// <summary>
        /// Creates the root folder eagerly, so Load, Save and CreateAsset can assume it exists
        /// without checking.
        /// </summary>
        protected AssetStore(AssetSource source, string root)
        {
            Source = source;
            Root = root;
            Directory.CreateDirectory(Root);
        }

        static string CustomRoot()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "Welrolor", "AssetLibrary", "Custom");
        }

        static string ServerRoot()
        {
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(common, "Welrolor", "AssetLibrary", "Server");
        }

        string IndexPath => Path.Combine(Root, "index.json");

        public IReadOnlyList<Asset> Assets => _assets;

        /// <summary>Loads the index from disk. Thumbnails/geometry files are NOT loaded —
        /// only paths, so no Rhino types are touched and counts are cheap.</summary>
        public virtual void Load()
        {
            // Cleared before the existence check, so a missing index leaves the store empty
            // instead of keeping a stale list.
            _assets.Clear();
            if (!File.Exists(IndexPath))
                return;

            try
            {
                var list = JsonConvert.DeserializeObject<List<Asset>>(File.ReadAllText(IndexPath)) ?? new List<Asset>();
                foreach (var a in list)
                {
                    if (a == null)
                        continue;
                    // Source and FolderPath are reassigned on every load, so values stored in the
                    // index never decide where files are read from.
                    a.Source = Source;
                    a.FolderPath = a.Id == null ? null : Path.Combine(Root, a.Id);
                    // Assets indexed without a created time fall back to their folder's creation
                    // time; assets with no folder keep null.
                    if (!a.CreatedUtc.HasValue && Directory.Exists(a.FolderPath))
                        a.CreatedUtc = Directory.GetCreationTimeUtc(a.FolderPath);
                    _assets.Add(a);
                }
            }
            catch (Exception)
            {
                // A corrupt index is copied aside so the next Save does not replace its only copy.
                try { File.Copy(IndexPath, IndexPath + ".bak", true); }
                catch { /* best effort */ }
            }
        }

        /// <summary>Persists the index.</summary>
        public virtual void Save()
        {
            try
            {
                // Serialises the whole list, so the index on disk is fully replaced each time;
                // write failures are ignored and the in-memory list stays ahead of disk.
                File.WriteAllText(IndexPath, JsonConvert.SerializeObject(_assets, Formatting.Indented));
            }
            catch (Exception) { /* ignore */ }
        }

        /// <summary>Filtered view of the library. Tags must all match (AND semantics).</summary>
        public IEnumerable<Asset> Query(string search = null, string category = null,
            ISet<string> tags = null, bool favoritesOnly = false, FavoritesStore favorites = null)
        {
            // Filters are chained lazily; nothing runs until the caller enumerates, and later
            // changes to the list show up in a result enumerated afterwards.
            IEnumerable<Asset> q = _assets;

            // favoritesOnly does nothing when no FavoritesStore is passed; the full set passes
            // through.
            if (favoritesOnly && favorites != null)
                q = q.Where(a => favorites.Contains(a.Id));

            // "All" and "Favorites" are the pseudo-categories from Categories(), so they must not
            // filter by category name.
            if (!string.IsNullOrWhiteSpace(category) && category != "All" && category != "Favorites")
                q = q.Where(a => string.Equals(a.Category, category, StringComparison.OrdinalIgnoreCase));

            // Tag match is exact and case-sensitive, unlike category and search; an asset with
            // null Tags never matches a non-empty tag set.
            if (tags != null && tags.Count > 0)
                q = q.Where(a => a.Tags != null && tags.All(t => a.Tags.Contains(t)));

            if (!string.IsNullOrWhiteSpace(search))
            {
                // Search matches a substring of the name or of any tag, ignoring case; e.g. "oak"
                // matches the name "Red Oak" or the tag "Oaks".
                var s = search.Trim();
                q = q.Where(a =>
                    (a.Name?.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (a.Tags != null && a.Tags.Any(t => t.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0)));
            }

            return q;
        }

        /// <summary>Built-in category taxonomy.</summary>
        public static readonly string[] DefaultCategories = new[]
        {
            "Vegetation",
            "People", "Animals", "Vehicles",
            "Furniture (Interior)",
            "Site && Street Furniture", "Building Components", "Architectural Details", "MEP && Services",
            "Hardscape && Materials", "Materials", "Terrain && Topography", "Structures && Shade",
            "Sculpture && Art", "Signage && Wayfinding", "Play && Sports Equipment",
            "Uncategorised",
        };

        /// <summary>Built-in group + counts, driven by the index. Favorites group
        /// has its own count derived from the ids that appear in the index.</summary>
        public List<AssetCategory> Categories(FavoritesStore favorites = null)
        {
            var all = new List<AssetCategory>();

            // Counts only favourite ids that are in this store, so ids favourited from the other
            // library or from deleted assets are left out.
            int favCount = favorites == null ? 0 : _assets.Count(a => favorites.Contains(a.Id));
            all.Add(new AssetCategory("Favorites", favCount));

            var allCategories = new AssetCategory("All", _assets.Count);
            // Null categories are grouped under "Uncategorised" so they show up as a filter that
            // Query can match against stored names.
            foreach (var group in _assets.GroupBy(a => a.Category ?? "Uncategorised"))
                allCategories.Children.Add(new AssetCategory(group.Key, group.Count()));
            // Materials always present as a filter.
            if (!allCategories.Children.Any(c => string.Equals(c.Name, MaterialsCategory, StringComparison.OrdinalIgnoreCase)))
                allCategories.Children.Add(new AssetCategory(MaterialsCategory, 0));
            // Children are sorted after the Materials entry is added, so it lands in alphabetical
            // order rather than at the end.
            allCategories.Children = allCategories.Children.OrderBy(c => c.Name).ToList();

            all.Add(allCategories);
            return all;
        }

        /// <summary>All tags with counts, sorted by tag.</summary>
        public List<(string Tag, int Count)> TagFacets() =>
            _assets.SelectMany(a => a.Tags ?? Enumerable.Empty<string>())
                   .GroupBy(t => t)
                   .OrderBy(g => g.Key)
                   .Select(g => (g.Key, g.Count()))
                   .ToList();

        /// <summary>Creates a local (custom) asset, copying its files into its own
        /// folder and persisting the index. The server store overrides this to submit to the cloud.</summary>
        public virtual Asset CreateAsset(string name, string category, List<string> tags,
            IEnumerable<(string Block, string ThumbnailSource, string GeometrySource)> variants)
        {
            // A new Asset is assumed to generate its own Id, since the folder name on the next
            // line is built from it before anything is saved.
            var a = new Asset { Name = name, Category = category ?? "Uncategorised", Tags = tags ?? new List<string>(), CreatedUtc = DateTime.UtcNow, Source = Source };
            a.FolderPath = Path.Combine(Root, a.Id);
            Directory.CreateDirectory(a.FolderPath);

            // The index gives each variant's copied files unique names, e.g. the second variant's
            // "tree.png" becomes "thumb_1.png".
            int i = 0;
            foreach (var v in variants)
            {
                var av = new AssetVariant { BlockDefinitionName = v.Block };
                // Missing or empty source paths are skipped quietly; the variant is still added,
                // with no thumbnail or geometry file.
                if (!string.IsNullOrEmpty(v.ThumbnailSource) && File.Exists(v.ThumbnailSource))
                {
                    av.ThumbnailFile = $"thumb_{i}{Path.GetExtension(v.ThumbnailSource)}";
                    File.Copy(v.ThumbnailSource, Path.Combine(a.FolderPath, av.ThumbnailFile), true);
                }
                if (!string.IsNullOrEmpty(v.GeometrySource) && File.Exists(v.GeometrySource))
                {
                    av.GeometryFile = $"geom_{i}{Path.GetExtension(v.GeometrySource)}";
                    File.Copy(v.GeometrySource, Path.Combine(a.FolderPath, av.GeometryFile), true);
                }
                a.Variants.Add(av);
                i++;
            }

            // Added and saved only after all files are copied; a copy failure throws before the
            // index changes but leaves a partial folder behind.
            _assets.Add(a);
            Save();
            return a;
        }

        /// <summary>Copies an asset (from any source) into this store. Used to
        /// import a Server asset into the Custom library before editing it.</summary>
        public virtual Asset Import(Asset source)
        {
            var a = new Asset
            {
                Name = source.Name,
                Category = source.Category,
                Tags = new List<string>(source.Tags ?? new List<string>()),
                CreatedUtc = DateTime.UtcNow,
                Source = Source
            };
            a.FolderPath = Path.Combine(Root, a.Id);
            Directory.CreateDirectory(a.FolderPath);

            foreach (var v in source.Variants ?? new List<AssetVariant>())
            {
                var av = new AssetVariant { BlockDefinitionName = v.BlockDefinitionName };
                if (!string.IsNullOrEmpty(v.ThumbnailFile))
                {
                    var src = Path.Combine(source.FolderPath, v.ThumbnailFile);
                    // The source's file names are kept, and a variant whose source file is missing
                    // gets no file reference instead of a dangling one.
                    if (File.Exists(src)) { av.ThumbnailFile = v.ThumbnailFile; File.Copy(src, Path.Combine(a.FolderPath, v.ThumbnailFile), true); }
                }
                if (!string.IsNullOrEmpty(v.GeometryFile))
                {
                    var src = Path.Combine(source.FolderPath, v.GeometryFile);
                    if (File.Exists(src)) { av.GeometryFile = v.GeometryFile; File.Copy(src, Path.Combine(a.FolderPath, v.GeometryFile), true); }
                }
                a.Variants.Add(av);
            }

            _assets.Add(a);
            Save();
            return a;
        }

        /// <summary>Removes an asset and its files. No-op for assets not in this store.</summary>
        public virtual void Delete(Asset asset)
        {
            // Remove compares by reference, so only the same Asset instance held by this store is
            // deleted.
            if (!_assets.Remove(asset))
                return;
            try { if (Directory.Exists(asset.FolderPath)) Directory.Delete(asset.FolderPath, true); }
            catch { /* best effort */ }
            // Saved even if folder deletion fails, so the index never lists an asset that was
            // removed from the list.
            Save();
        }

        /// <summary>Shared server library backed by the cloud bucket.</summary>
        public static readonly AssetStore Server = new CloudAssetStore();
    }

    /// <summary>Favorites are local-only (not part of any asset's data).</summary>
    public class FavoritesStore
    {
        readonly HashSet<string> _ids = new HashSet<string>();
        readonly string _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Welrolor", "AssetLibrary", "favorites.json");

        public static readonly FavoritesStore Instance = new FavoritesStore();

        public FavoritesStore() { Load(); }

        public bool Contains(string id) => _ids.Contains(id);
        public int Count => _ids.Count;

        public void Toggle(string id, bool on)
        {
            // Every toggle writes the file at once; adding an id that is already there or removing
            // one that is absent still rewrites it.
            if (on) _ids.Add(id); else _ids.Remove(id);
            Save();
        }

        public void Load()
        {
            _ids.Clear();
            if (!File.Exists(_path)) return;
            try
            {
                var list = JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(_path)) ?? new List<string>();
                foreach (var id in list) _ids.Add(id);
            }
            catch { /* ignore */ }
        }

        public void Save()
        {
            try
            {
                // The folder is created here because favourites can be saved before any AssetStore
                // constructor has created the Welrolor folder.
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, JsonConvert.SerializeObject(_ids.ToList()));
            }
            catch { /* ignore */ }
        }
    }
}
