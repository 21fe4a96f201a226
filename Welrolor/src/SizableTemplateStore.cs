/*
 * Keeps the local library of Sizable templates as one JSON index under the user's application-data
 * folder, plus one folder per template id that holds its thumbnail. The singleton loads that index
 * when it is built, then merges in the plugin's bundled sizable_templates.json, adding only ids
 * that are not already present. Query, Categories and TagFacets read the in-memory list, while
 * Add, Delete and the imports change it and rewrite the whole index through Save. Export writes
 * asset presets with base64 thumbnails in the same list format that import reads. Templates marked
 * during a session are uploaded as Custom assets on a background task when
 * UploadSessionTemplatesQuietly runs.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Welrolor.AssetLibrary;

namespace Welrolor
{
    public class SizableTemplateStore
    {
        /// <summary>
        /// 3 * 1024 * 1024 = 3,145,728 bytes, the cap on preset.json plus thumbnail together in
        /// TryUploadOne.
        /// </summary>
        const long MaxUploadBytes = 3L * 1024 * 1024;

        /// <summary>
        /// Built during the type's static initialisation, so the first use creates Root, reads the
        /// index and may write it back if the shipped file brings new ids.
        /// </summary>
        public static readonly SizableTemplateStore Instance = new SizableTemplateStore(TemplatesRoot());

        readonly List<SizableTemplate> _templates = new List<SizableTemplate>();
        /// <summary>
        /// Holds ids without duplicates, and is emptied as soon as an upload batch is taken from
        /// it.
        /// </summary>
        readonly List<string> _sessionCommittedIds = new List<string>(); // committed in this Rhino session
        /// <summary>
        /// While set, Save writes nothing, so the unreadable index is never replaced by the empty
        /// in-memory list; each Load resets it.
        /// </summary>
        bool _indexNotBackedUp; // set when a failed load could not copy the existing index aside

        public IReadOnlyList<SizableTemplate> Templates => _templates;
        public string Root { get; }
        string IndexPath => Path.Combine(Root, "sizable_templates.json");
        SizableTemplateStore(string root)
        {
            Root = root;
            Directory.CreateDirectory(Root);
            // Load must come first: it clears _templates, so running the import before it would
            // drop the shipped entries from memory, and the import's duplicate check needs the
            // local ids already loaded.
            Load();
            // Merge in the templates shipped with the plugin (additive, never overwrites).
            var shipped = PluginTemplateFile();
            if (!string.IsNullOrEmpty(shipped) && File.Exists(shipped)) ImportTemplatesFromJson(shipped);
        }

        /// <summary>Add templates from an index json, skipping any whose Id already exists locally
        /// (additive only - never overwrites a local/user template). Materialises embedded thumbnails
        /// and saves the index when anything was added. Returns the count imported.</summary>
        public int ImportTemplatesFromJson(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return 0;
            List<SizableTemplate> incoming;
            // The ?? covers a file whose JSON is literally null, which deserializes to null
            // instead of throwing.
            try { incoming = JsonConvert.DeserializeObject<List<SizableTemplate>>(File.ReadAllText(path)) ?? new List<SizableTemplate>(); }
            catch (Exception ex) { Rhino.RhinoApp.WriteLine("Template import failed: " + ex.Message); return 0; }
            // Seeded from every local id, so a shipped or shared entry never replaces a user
            // template with the same id.
            var existing = new System.Collections.Generic.HashSet<string>(_templates.Select(t => t.Id));
            int added = 0;
            foreach (var t in incoming)
            {
                if (t == null || string.IsNullOrWhiteSpace(t.PresetJson)) continue;
                // The id names a folder under Root, so any id with separators, rooted form, "." or
                // ".." gets a fresh GUID; such an entry can then never match a local id and is
                // always added as new.
                if (!IsPlainFileName(t.Id)) t.Id = Guid.NewGuid().ToString("N");
                // An unusable thumbnail name is dropped; MaterialiseThumbnail then falls back to
                // "thumb.png" when embedded data exists.
                if (!string.IsNullOrEmpty(t.ThumbnailFile) && !IsPlainFileName(t.ThumbnailFile)) t.ThumbnailFile = null;
                if (existing.Contains(t.Id)) continue;
                if (string.IsNullOrWhiteSpace(t.Name)) t.Name = "Sizable";
                if (string.IsNullOrWhiteSpace(t.Category)) t.Category = "Uncategorised";
                if (t.Tags == null) t.Tags = new List<string>();
                t.FolderPath = Path.Combine(Root, t.Id);
                // The folder must exist before MaterialiseThumbnail writes the decoded image into
                // it.
                Directory.CreateDirectory(t.FolderPath);
                MaterialiseThumbnail(t);
                _templates.Add(t);
                // Also catches repeats inside the same file: for incoming ids A, A, B with A
                // already local, only B is added and 1 is returned.
                existing.Add(t.Id);
                added++;
            }
            // Nothing is written when every entry was skipped, so a repeated shipped import leaves
            // the index untouched.
            if (added > 0) Save();
            return added;
        }

        /// <summary>Load the templates shipped with this plugin build
        /// (sizable_templates.json in the plugin folder). Returns the count imported.</summary>
        public int LoadShippedTemplates() => ImportTemplatesFromJson(PluginTemplateFile());

        static string TemplatesRoot()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welrolor", "AssetLibrary", "SizableTemplates");

        /// <summary>
        /// Returns null when the assembly's folder cannot be found or the lookup throws; callers
        /// check for null before File.Exists.
        /// </summary>
        static string PluginTemplateFile()
        {
            try { var dir = Path.GetDirectoryName(typeof(SizableTemplateStore).Assembly.Location);
                  return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, "sizable_templates.json"); }
            catch { return null; }
        }

        /// <summary>Seed the index once from the plugin's bundled list if no index exists yet.</summary>
        void SeedFromPluginTemplateFile()
        {
            if (File.Exists(IndexPath)) return;
            var shipped = PluginTemplateFile();
            if (string.IsNullOrEmpty(shipped) || !File.Exists(shipped)) return;
            try { File.Copy(shipped, IndexPath, overwrite: false); } catch { }// seed only; never clobber a user library
        }

        // --- persistence ---
        public void Load()
        {
            // Clearing first makes Load a full reload; a missing index leaves an empty library
            // rather than stale entries.
            _templates.Clear();
            _indexNotBackedUp = false;
            if (!File.Exists(IndexPath)) return;
            try
            {
                var incoming = JsonConvert.DeserializeObject<List<SizableTemplate>>(File.ReadAllText(IndexPath)) ?? new List<SizableTemplate>();
                foreach (var t in incoming)
                {
                    // Same clean-up as ImportTemplatesFromJson, so Id and ThumbnailFile can be
                    // combined with Root and FolderPath.
                    if (!IsPlainFileName(t.Id)) t.Id = Guid.NewGuid().ToString("N");
                    if (!string.IsNullOrEmpty(t.ThumbnailFile) && !IsPlainFileName(t.ThumbnailFile)) t.ThumbnailFile = null;
                    if (string.IsNullOrWhiteSpace(t.Name)) t.Name = "Sizable";
                    if (string.IsNullOrWhiteSpace(t.Category)) t.Category = "Uncategorised";
                    if (t.Tags == null) t.Tags = new List<string>();
                    // FolderPath is never stored in the JSON, so it is rebuilt here from Root and
                    // Id on every load.
                    t.FolderPath = Path.Combine(Root, t.Id);
                    Directory.CreateDirectory(t.FolderPath);
                    MaterialiseThumbnail(t);
                    _templates.Add(t);
                }
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("SizableTemplateStore.Load failed: " + ex.Message);
                // Keep a copy of the existing index so a later Save cannot lose its contents.
                try { File.Copy(IndexPath, IndexPath + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak", false); }
                catch { _indexNotBackedUp = true; }
            }
        }


        public void Save()
        {
            try
            {
                if (_indexNotBackedUp) { Rhino.RhinoApp.WriteLine("SizableTemplateStore.Save skipped: existing index could not be loaded or copied."); return; }
                Directory.CreateDirectory(Root);
                // Serializes the whole list on each call; there is no per-template write, so every
                // Add, Delete or import rewrites all entries.
                File.WriteAllText(IndexPath, JsonConvert.SerializeObject(_templates, Formatting.Indented));
            }
            catch (Exception ex) { Rhino.RhinoApp.WriteLine("SizableTemplateStore.Save failed: " + ex.Message); }
        }

        // --- query ---
        public IEnumerable<SizableTemplate> Query(string search = null, string category = null, ISet<string> tags = null)
        {
            // The filters are deferred LINQ, so they run only when the caller enumerates, against
            // whatever _templates holds then.
            IEnumerable<SizableTemplate> q = _templates;
            // A blank category or "All", the name of the root node from Categories, means no
            // category filter; otherwise the match ignores case.
            if (!string.IsNullOrWhiteSpace(category) && category != "All")
                q = q.Where(t => string.Equals(t.Category, category, StringComparison.OrdinalIgnoreCase));
            // Every selected tag must be on the template, compared exactly with List.Contains, so
            // the tag set narrows the results.
            if (tags != null && tags.Count > 0)
                q = q.Where(t => t.Tags != null && tags.All(x => t.Tags.Contains(x)));
            if (!string.IsNullOrWhiteSpace(search))
            {
                var s = search.Trim();
                // The trimmed text is a case-insensitive substring of the name or of any tag; "
                // oak " becomes "oak" and matches a name "Dark Oak Rail" or a tag "oak-veneer".
                q = q.Where(t => (t.Name?.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0)
                              || (t.Tags != null && t.Tags.Any(x => x.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0)));
            }
            return q;
        }

        public List<SizableTemplateCategory> Categories()
        {
            // A two-level tree: a root "All" counting every template, with one child per category
            // in key order.
            var root = new SizableTemplateCategory("All", _templates.Count);
            foreach (var g in _templates.GroupBy(t => t.Category ?? "Uncategorised").OrderBy(g => g.Key))
                root.Children.Add(new SizableTemplateCategory(g.Key, g.Count()));
            return new List<SizableTemplateCategory> { root };
        }

        /// <summary>Facet by tag across all templates: (tag, count), ordered by tag.</summary>
        public List<(string Tag, int Count)> TagFacets()
            => _templates.SelectMany(t => t.Tags ?? Enumerable.Empty<string>()).GroupBy(t => t).OrderBy(g => g.Key).Select(g => (g.Key, g.Count())).ToList();

        // --- authoring ---
        public SizableTemplate Add(string name, string category, List<string> tags, SizablePreset preset, string thumbnailSrc = null)
        {
            var json = SizableSerialization.Serialize(preset);
            // The caller's tags list is stored as given, not copied; blank names and categories
            // get the same defaults that import uses.
            var t = new SizableTemplate { Name = string.IsNullOrWhiteSpace(name) ? "Sizable" : name, Category = string.IsNullOrWhiteSpace(category) ? "Uncategorised" : category, Tags = tags ?? new List<string>(), PresetJson = json };
            t.FolderPath = Path.Combine(Root, t.Id);
            Directory.CreateDirectory(t.FolderPath);
            if (!string.IsNullOrEmpty(thumbnailSrc) && File.Exists(thumbnailSrc))
            {
                // The copy is always named "thumb" plus the source extension and overwrites any
                // earlier file in the new folder.
                t.ThumbnailFile = "thumb" + Path.GetExtension(thumbnailSrc);
                File.Copy(thumbnailSrc, Path.Combine(t.FolderPath, t.ThumbnailFile), true);
            }
            // Saved at once, so the template persists even if the session later ends abnormally.
            _templates.Add(t); Save();
            return t;
        }

        public void Delete(SizableTemplate t)
        {
            if (t == null) return;
            // Removal is by reference; the folder delete ignores errors, and Save runs even when
            // the template was not in the list.
            _templates.Remove(t);
            try { if (!string.IsNullOrEmpty(t.FolderPath) && Directory.Exists(t.FolderPath)) Directory.Delete(t.FolderPath, true); } catch { }
            Save();
        }
        #region share for all
        /// <summary>Export the given assets as a shareable Sizable-template JSON list - the same
        /// file format ImportTemplatesFromJson reads. Each asset's first variant geometry file
        /// becomes the template preset. Returns the count exported.</summary>
        public static int ExportAssetsToJson(IReadOnlyList<Asset> assets, string path)
        {
            // The output file is still written when every asset is skipped, and then holds an
            // empty list with 0 returned.
            if (assets == null || assets.Count == 0 || string.IsNullOrEmpty(path)) return 0;
            var list = new List<SizableTemplate>();
            foreach (var a in assets)
            {
                // Only the first variant is exported; assets without a geometry file on disk are
                // skipped.
                var geo = a?.Variants?.FirstOrDefault()?.GeometryFile;
                var file = geo != null && a.FolderPath != null ? Path.Combine(a.FolderPath, geo) : null;
                if (file == null || !File.Exists(file)) continue;
                var t = new SizableTemplate
                {
                    Id = a.Id, Name = a.Name, Category = a.Category,
                    Tags = new List<string>(a.Tags ?? new List<string>()),
                    PresetJson = File.ReadAllText(file),
                };
                // embed the thumbnail as base64 so the exported index carries images alongside presets.
                var thumb = a.Variants?.FirstOrDefault()?.ThumbnailFile;
                var thumbPath = thumb != null && a.FolderPath != null ? Path.Combine(a.FolderPath, thumb) : null;
                EmbedThumbnail(t, thumbPath);
                list.Add(t);
            }
            File.WriteAllText(path, JsonConvert.SerializeObject(list, Formatting.Indented));
            return list.Count;
        }
        #endregion

        /// <summary>Base64-encode a thumbnail image into the template so it travels
        /// with the JSON. Missing file -> no-op.</summary>
        internal static void EmbedThumbnail(SizableTemplate t, string imagePath)
        {
            if (t == null) return;
            try
            {
                // Exceptions are swallowed; if reading fails after ThumbnailFile is set,
                // ThumbnailData stays as it was.
                if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath)) return;
                t.ThumbnailFile = "thumb" + Path.GetExtension(imagePath);
                t.ThumbnailData = Convert.ToBase64String(File.ReadAllBytes(imagePath));
            }
            catch { }
        }

        /// <summary>Materialise an embedded thumbnail into the template folder if
        /// present and not already on disk.</summary>
        static void MaterialiseThumbnail(SizableTemplate t)
        {
            try
            {
                if (t == null || string.IsNullOrWhiteSpace(t.ThumbnailData) || string.IsNullOrEmpty(t.FolderPath)) return;
                if (string.IsNullOrWhiteSpace(t.ThumbnailFile) || !IsPlainFileName(t.ThumbnailFile)) t.ThumbnailFile = "thumb.png";
                var dest = Path.Combine(t.FolderPath, t.ThumbnailFile);
                // An image already on disk is kept, so a local thumbnail wins over the embedded
                // data on every later load.
                if (!File.Exists(dest)) File.WriteAllBytes(dest, Convert.FromBase64String(t.ThumbnailData));
            }
            catch { }
        }


        /// <summary>True if the name is a single file or folder name with no path parts.</summary>
        static bool IsPlainFileName(string name)
            => !string.IsNullOrWhiteSpace(name) && name != "." && name != ".."
               && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
               && name.IndexOf('/') < 0 && name.IndexOf('\\') < 0
               && !Path.IsPathRooted(name);

        /// <summary>Deserialize the template's embedded preset; null if missing or invalid.</summary>
        public SizablePreset LoadPreset(SizableTemplate t)
        {
            // Returns null for a missing preset or on any deserialization error, which is logged
            // to the command line.
            if (t == null || string.IsNullOrWhiteSpace(t.PresetJson)) return null;
            try { return SizableSerialization.Deserialize(t.PresetJson); }
            catch (Exception ex) { Rhino.RhinoApp.WriteLine("Template load failed: " + ex.Message); return null; }
        }

        #region share for all (automatic)
        /// <summary>Mark a template committed in THIS session. Only these are auto-shared on close.
        /// Pre-existing templates are never auto-shared, so no surprise uploads of old items.</summary>
        public void MarkCommittedThisSession(SizableTemplate t)
        {
            if (t?.Id == null) return;
            if (!_sessionCommittedIds.Contains(t.Id)) _sessionCommittedIds.Add(t.Id);
        }

        /// <summary>On Rhino close: fire-and-forget upload of this session's committed templates.
        /// Each goes up as an Asset (Source=Custom, sibling thumb); uploads above the size cap are skipped. Silent.</summary>
        public void UploadSessionTemplatesQuietly()
        {
            List<SizableTemplate> pending;
            try
            {
                if (_sessionCommittedIds.Count == 0) return;
                // Ids are resolved against the current list, so templates deleted since they were
                // marked, or with an empty preset, are dropped.
                pending = _sessionCommittedIds.Select(id => _templates.FirstOrDefault(x => x.Id == id))
                                              .Where(t => t != null && !String.IsNullOrWhiteSpace(t.PresetJson)).ToList();
                // Cleared before the task starts, so a second call uploads nothing unless new
                // templates were marked in between.
                _sessionCommittedIds.Clear();
            }
            catch { return; }
            if (pending.Count == 0) return;
            // Detached: never block Rhino shutdown on the network.
            System.Threading.Tasks.Task.Run(() => { foreach (var t in pending) TryUploadOne(t); });
        }

        static void TryUploadOne(SizableTemplate t)
        {
            string tmp = null;
            try
            {
                if (t == null || String.IsNullOrWhiteSpace(t.PresetJson)) return;
                // A fresh GUID folder per template keeps concurrent or repeated uploads from
                // sharing files.
                tmp = Path.Combine(Path.GetTempPath(), "Welrolor_SizableUpload", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tmp);
                var pj = Path.Combine(tmp, "preset.json");
                File.WriteAllText(pj, t.PresetJson);
                long bytes = new System.IO.FileInfo(pj).Length;
                string thumbFile = null;
                var thumbSrc = t.ThumbnailPath();
                if (!String.IsNullOrEmpty(thumbSrc) && File.Exists(thumbSrc))
                {
                    thumbFile = "thumb" + Path.GetExtension(thumbSrc);
                    var td = Path.Combine(tmp, thumbFile);
                    File.Copy(thumbSrc, td, true);
                    bytes += new System.IO.FileInfo(td).Length;
                }
                // Size covers the preset plus the copied thumbnail: 2 MiB of preset and a 1.5 MiB
                // image give 3.5 MiB, which is over the cap, so nothing is sent.
                if (bytes > MaxUploadBytes) return;
                var a = new Welrolor.AssetLibrary.Asset
                {
                    Id = t.Id, Name = String.IsNullOrWhiteSpace(t.Name) ? "Sizable" : t.Name,
                    Category = String.IsNullOrWhiteSpace(t.Category) ? "Uncategorised" : t.Category,
                    Tags = new List<string>(t.Tags ?? new List<string>()),
                    FolderPath = tmp, Source = Welrolor.AssetLibrary.AssetSource.Custom,
                };
                // GeometryFile and ThumbnailFile are names relative to FolderPath, matching how
                // ExportAssetsToJson reads asset files back.
                a.Variants.Add(new Welrolor.AssetLibrary.AssetVariant { BlockDefinitionName = a.Name, GeometryFile = "preset.json", ThumbnailFile = thumbFile });
                // The temp folder is deleted in finally once Import returns, whether the upload
                // succeeded, was skipped or threw.
                Welrolor.AssetLibrary.AssetStore.Server.Import(a);
            }
            catch { /* silent: auto-share must never disturb shutdown */ }
            finally { try { if (tmp != null && Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { } }
        }
        #endregion
    }
}
