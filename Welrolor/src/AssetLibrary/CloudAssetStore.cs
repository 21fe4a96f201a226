/*
 * Mirrors a cloud bucket into a local cache and exposes it through the base store's query methods.
 * Load blocks on an async pass that fetches the config, pages through the object listing and
 * groups object names by asset id. It then downloads each manifest plus the light files, and
 * records every id's file list in _filesById. EnsureAssetFilesCached reads that dictionary later
 * to pull the deferred files, so it only works for assets from the latest Load. Writes go the
 * other way: CloudSubmissionClient uploads an asset's files under a fresh key and writes the
 * manifest last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Welrolor.AssetLibrary
{
    /// <summary>
    /// Server asset library backed by a public cloud object storage bucket.
    /// Load() lists objects under the library prefix (the listing carries the manifests' creation dates),
    /// then fetches each manifest and the small files into a per-asset cache; heavy .3dm and .terramat
    /// files stay remote until first use. Create/import submit the asset to the cloud; delete and save do nothing.
    /// </summary>
    public sealed class CloudAssetStore : AssetStore
    {
        static readonly HttpClient Http = new HttpClient();
        readonly string _cacheRoot;
        /// <summary>
        /// Maps each asset id to the file names, relative to its folder, seen in the last listing.
        /// The ordinal comparer keeps ids that differ only in case apart.
        /// </summary>
        readonly Dictionary<string, List<string>> _filesById =
            new Dictionary<string, List<string>>(StringComparer.Ordinal);

        /// <summary>
        /// The base constructor creates the cache folder, so it exists before any download;
        /// _cacheRoot is just that Root.
        /// </summary>
        public CloudAssetStore() : base(AssetSource.Server, CacheRoot())
        {
            _cacheRoot = Root;
        }

        static string CacheRoot() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Welrolor", "AssetLibrary", "ServerCache");

        /// <summary>Heavy blobs (.3dm and .terramat) stay remote until first use.</summary>
        static bool IsDeferred(string file) =>
            file.EndsWith(".3dm", StringComparison.OrdinalIgnoreCase) ||
            file.EndsWith(MaterialFileExtension, StringComparison.OrdinalIgnoreCase);

        public override void Load()
        {
            // Both collections are cleared first so a reload never appends to the previous set; if
            // LoadAsync throws partway, the assets it had already added stay.
            _assets.Clear();
            _filesById.Clear();
            try
            {
                // Blocks the caller until listing and every light download finish; config, listing
                // or network failures all land in the catch below.
                LoadAsync().GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                // If the bucket isn't reachable the server library simply shows empty.
            }
        }

        async Task LoadAsync()
        {
            var cfg = await CloudConfig.LoadAsync().ConfigureAwait(false);
            var objects = await ListAllAsync(cfg).ConfigureAwait(false);

            // The listing's creation dates are the fallback created time for manifests without one.
            var byAsset = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var manifestTimeById = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            foreach (var obj in objects)
            {
                var name = obj.Name;
                if (!name.StartsWith(cfg.LibraryPrefix, StringComparison.Ordinal)) continue;
                // Example with a prefix of "lib/": "lib/abc/thumb_0.png" gives rel
                // "abc/thumb_0.png", id "abc" and file "thumb_0.png"; only the first slash splits,
                // so "lib/abc/sub/x.3dm" gives file "sub/x.3dm".
                var rel = name.Substring(cfg.LibraryPrefix.Length);        // <id>/<file>
                int slash = rel.IndexOf('/');
                // slash is -1 when there is no slash and 0 for an empty id such as "lib//x"; both
                // are skipped.
                if (slash < 1) continue;                                   // bare prefix entry / stray, skip
                var id = rel.Substring(0, slash);
                var file = rel.Substring(slash + 1);
                // Skips folder-marker names like "lib/abc/" that have an id but no file.
                if (string.IsNullOrEmpty(file)) continue;
                List<string> files;
                if (!byAsset.TryGetValue(id, out files)) { files = new List<string>(); byAsset[id] = files; }
                files.Add(file);
                // Only the manifest's creation time is kept, converted to UTC.
                if (file == "asset.json" && obj.TimeCreated.HasValue)
                    manifestTimeById[id] = obj.TimeCreated.Value.ToUniversalTime();
            }

            foreach (var kv in byAsset)
            {
                var id = kv.Key;
                var files = kv.Value;
                // Ids without a manifest are dropped here and never reach _filesById, so
                // EnsureAssetFilesCached ignores them too.
                if (!files.Contains("asset.json")) continue;               // no manifest -> not a real asset
                _filesById[id] = files;

                var cacheDir = Path.Combine(_cacheRoot, id);
                // IsUnder is false when the id resolves to the cache root itself or above it, e.g.
                // "." or "..", so such an id gets no folder or download.
                if (!IsUnder(_cacheRoot, cacheDir)) continue;              // id does not name a folder inside the cache
                Directory.CreateDirectory(cacheDir);
                string manifestPath;
                // EnsureFileAsync returns an already cached file without fetching, so a manifest
                // cached in an earlier session is reused rather than refreshed.
                try { manifestPath = await EnsureFileAsync(cfg, id, "asset.json", cacheDir).ConfigureAwait(false); }
                catch (Exception) { continue; }                            // manifest vanished between list and fetch
                Asset a;
                try { a = JsonConvert.DeserializeObject<Asset>(File.ReadAllText(manifestPath)); }
                catch { continue; }
                if (a == null) continue;

                // The id comes from the object path and overrides whatever the manifest held, so
                // it always matches the cache folder.
                a.Id = id;
                a.Source = AssetSource.Server;
                a.FolderPath = cacheDir;
                // The manifest's own date wins; the listing date is only a fallback, and with
                // neither the value stays null.
                if (!a.CreatedUtc.HasValue && manifestTimeById.TryGetValue(id, out var created))
                    a.CreatedUtc = created;

                // Small files travel with Load so browsing renders immediately.
                // Heavy blobs (.3dm geometry, .terramat materials) stay remote until use.
                foreach (var f in files)
                {
                    if (f == "asset.json") continue;
                    // Deferred files are fetched later by EnsureAssetFilesCached.
                    if (IsDeferred(f)) continue;
                    try { await EnsureFileAsync(cfg, id, f, cacheDir).ConfigureAwait(false); }
                    catch (Exception) { /* browsing works without every file */ }
                }
                // The asset is listed even when some of its light files failed to download.
                _assets.Add(a);
            }
        }

        /// <summary>Downloads every file of this server asset that isn't cached yet, including
        /// the deferred heavy ones. Synchronous and idempotent.</summary>
        public void EnsureAssetFilesCached(Asset asset)
        {
            // Needs an asset this store loaded, since its Id keys _filesById and its FolderPath is
            // the cache folder.
            if (asset?.Id == null || string.IsNullOrEmpty(asset.FolderPath))
                return;
            if (!_filesById.TryGetValue(asset.Id, out var files))
                return;                       // not a cloud asset this session knows
            CloudConfig cfg;
            // The config is fetched again on each call; if that fails, nothing is downloaded.
            try { cfg = CloudConfig.LoadAsync().GetAwaiter().GetResult(); }
            catch (Exception) { return; }
            Directory.CreateDirectory(asset.FolderPath);
            foreach (var f in files)
            {
                if (File.Exists(Path.Combine(asset.FolderPath, f))) continue;
                // Files download one at a time and synchronously, so the call can take as long as
                // the largest geometry blob.
                try { EnsureFileAsync(cfg, asset.Id, f, asset.FolderPath).GetAwaiter().GetResult(); }
                catch (Exception) { /* a missing file surfaces when it is used */ }
            }
        }

        // Importing into the server store submits the asset to the cloud.
        public override Asset Import(Asset source)
        {
            if (source == null) return null;
            SubmitToCloud(source);
            // Returns the same instance it was given; nothing is added to this store's list.
            return source;
        }

        public override Asset CreateAsset(string name, string category, List<string> tags,
            IEnumerable<(string Block, string ThumbnailSource, string GeometrySource)> variants)
        {
            // Materialised once because the sequence is both counted and indexed; an empty or null
            // sequence returns null and submits nothing.
            var vx = variants != null ? variants.ToList() : new List<(string Block, string ThumbnailSource, string GeometrySource)>();
            if (vx.Count == 0) return null;
            // Every variant's files are later looked up in this one folder. Example: geometry
            // "C:\scene\tree.3dm" gives folder "C:\scene" and GeometryFile "tree.3dm"; a variant
            // whose file sits elsewhere fails File.Exists in SubmitAsync and goes up without that
            // file.
            var folder = Path.GetDirectoryName(vx[0].GeometrySource ?? vx[0].ThumbnailSource);   // scene folder
            var st = new Asset
            {
                Name = name,
                Category = string.IsNullOrWhiteSpace(category) ? "Uncategorised" : category,
                Tags = tags ?? new List<string>(),
                CreatedUtc = DateTime.UtcNow,
                FolderPath = folder,
                Source = AssetSource.Custom
            };
            foreach (var v in vx)
                st.Variants.Add(new AssetVariant
                {
                    BlockDefinitionName = v.Block,
                    ThumbnailFile = v.ThumbnailSource != null ? Path.GetFileName(v.ThumbnailSource) : null,
                    GeometryFile  = v.GeometrySource  != null ? Path.GetFileName(v.GeometrySource)  : null,
                });
            // Blocks until the upload finishes; any HTTP or file error propagates to the caller.
            SubmitToCloud(st);
            return st;
        }

        // Deleting a shared/online asset isn't supported client-side.
        public override void Delete(Asset asset) { }
        /// <summary>
        /// The server library has no local index file; Load rebuilds the list from the listing
        /// every time.
        /// </summary>
        public override void Save() { }

        /// <summary>
        /// Fetches the config fresh for each submission and blocks on both the config and the
        /// upload.
        /// </summary>
        void SubmitToCloud(Asset asset) =>
            new CloudSubmissionClient(CloudConfig.LoadAsync().GetAwaiter().GetResult()).SubmitAsync(asset).GetAwaiter().GetResult();

        // --- OCI Object Storage listing + file download --------------------
        async Task<List<ObjectSummary>> ListAllAsync(CloudConfig cfg)
        {
            var result = new List<ObjectSummary>();
            string start = null;
            do
            {
                // Each page asks for at most 1000 objects and only the name and creation-time
                // fields; 2500 objects take three requests.
                var url = cfg.ObjectBase + "?prefix=" + Uri.EscapeDataString(cfg.LibraryPrefix)
                          + "&fields=name,timeCreated&limit=1000";
                if (!string.IsNullOrEmpty(start)) url += "&start=" + Uri.EscapeDataString(start);
                var text = await Http.GetStringAsync(url).ConfigureAwait(false);
                var page = JsonConvert.DeserializeObject<ListResponse>(text);
                if (page?.Objects != null)
                    foreach (var o in page.Objects)
                        if (!string.IsNullOrEmpty(o?.Name)) result.Add(o);
                // nextStartWith is absent on the last page, which ends the loop.
                start = page?.NextStartWith;
            } while (!string.IsNullOrEmpty(start));
            return result;
        }

        async Task<string> EnsureFileAsync(CloudConfig cfg, string id, string file, string cacheDir)
        {
            var local = Path.Combine(cacheDir, file);
            // A file name from the listing like "../x" would land outside the asset folder, so it
            // throws instead of writing there.
            if (!IsUnder(cacheDir, local))
                throw new InvalidOperationException("Object name resolves outside the asset cache folder.");
            if (File.Exists(local)) return local;
            // Only the file part is percent-escaped, so a slash inside it is sent as %2F; prefix
            // and id are appended as the listing gave them.
            var url = cfg.ObjectBase + cfg.LibraryPrefix + id + "/" + Uri.EscapeDataString(file);
            var bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
            // Writing to a temporary name first means a download cut off midway never leaves a
            // file at the final path, which the File.Exists checks would treat as complete.
            var tmp = local + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            // File.Move throws when the target exists, so a copy that appeared meanwhile is
            // deleted first.
            if (File.Exists(local)) File.Delete(local);
            File.Move(tmp, local);
            return local;
        }

        /// <summary>
        /// Example: base "C:\cache\abc" becomes "C:\cache\abc\", so "C:\cache\abcd\x" is rejected,
        /// which a bare prefix test would accept. The base folder itself is also rejected. The
        /// comparison is case-sensitive.
        /// </summary>
        static bool IsUnder(string baseDir, string path)
        {
            var root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
        }

        class ListResponse
        {
            [JsonProperty("objects")] public List<ObjectSummary> Objects { get; set; }
            [JsonProperty("nextStartWith")] public string NextStartWith { get; set; }
        }
        class ObjectSummary
        {
            [JsonProperty("name")] public string Name { get; set; }
            /// <summary>
            /// Nullable so objects listed without a creation time still parse.
            /// </summary>
            [JsonProperty("timeCreated")] public DateTime? TimeCreated { get; set; }
        }
    }

    /// <summary>Public runtime config for the cloud asset library, fetched from a fixed path under the
    /// store's base address (the WELROLOR_CLOUD_URL setting, e.g. the stand-in in stubs/CloudStore).</summary>
    public class CloudConfig
    {
        /// <summary>
        /// The environment variable is read on every access, and the default base is used when it
        /// is unset.
        /// </summary>
        static string ConfigUrl => (Environment.GetEnvironmentVariable("WELROLOR_CLOUD_URL") ?? "https://objectstorage.example")
            + "/n/NAMESPACE_PLACEHOLDER/b/asset-bucket/o/library/config.json";
        static readonly HttpClient Http = new HttpClient();

        public string ObjectBase { get; set; }
        public string LibraryPrefix { get; set; }
        public string SubmitParBase { get; set; }
        public string SubmitPrefix { get; set; }

        /// <summary>
        /// No caching: every call makes a fresh HTTP request.
        /// </summary>
        public static async Task<CloudConfig> LoadAsync()
        {
            var json = await Http.GetStringAsync(ConfigUrl).ConfigureAwait(false);
            var cfg = JsonConvert.DeserializeObject<CloudConfig>(json);
            // Only SubmitParBase is required; a missing SubmitPrefix is defaulted just below.
            if (cfg == null || string.IsNullOrEmpty(cfg.SubmitParBase))
                throw new InvalidOperationException("Welrolor cloud config missing or malformed.");
            if (string.IsNullOrEmpty(cfg.SubmitPrefix)) cfg.SubmitPrefix = "submissions/";
            return cfg;
        }
    }

    /// <summary>Local copy of the staged manifest shape.</summary>
    public class SubmissionManifest
    {
        /// <summary>
        /// The JsonProperty names fix the camelCase keys in the uploaded asset.json whatever the C#
        /// names are.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("category")]
        public string Category { get; set; }
        [JsonProperty("tags")]
        public List<string> Tags { get; set; } = new List<string>();
        [JsonProperty("submittedUtc")]
        public DateTime SubmittedUtc { get; set; }
        [JsonProperty("variants")]
        public List<SubmissionVariant> Variants { get; set; } = new List<SubmissionVariant>();
    }

    /// <summary>
    /// File names here are relative to the submission's own key folder.
    /// </summary>
    public class SubmissionVariant
    {
        [JsonProperty("blockDefinitionName")]
        public string BlockDefinitionName { get; set; }
        [JsonProperty("thumbnailFile")]
        public string ThumbnailFile { get; set; }
        [JsonProperty("geometryFile")]
        public string GeometryFile { get; set; }
    }

    public class CloudSubmissionClient
    {
        readonly CloudConfig _cfg;
        static readonly HttpClient Http = new HttpClient();

        public CloudSubmissionClient(CloudConfig cfg) => _cfg = cfg;

        public async Task<string> SubmitAsync(Asset asset)
        {
            if (asset == null) throw new ArgumentNullException(nameof(asset));
            // Format "N" gives 32 hex digits without hyphens; each call gets a new key folder, so
            // submitting the same asset twice makes two separate entries.
            string subId = Guid.NewGuid().ToString("N");
            string baseKey = _cfg.LibraryPrefix + subId + "/";

            var manifest = new SubmissionManifest
            {
                Name = asset.Name,
                Category = asset.Category,
                Tags = new List<string>(asset.Tags ?? new List<string>()),
                SubmittedUtc = DateTime.UtcNow
            };

            // index counts every variant, even those whose files are missing. Example: the third
            // variant uploads as thumb_2.png even if the first two had no thumbnail.
            int index = 0;
            foreach (var v in asset.Variants ?? new List<AssetVariant>())
            {
                var sv = new SubmissionVariant { BlockDefinitionName = v.BlockDefinitionName };
                if (!string.IsNullOrEmpty(v.ThumbnailFile))
                {
                    var src = Path.Combine(asset.FolderPath, v.ThumbnailFile);
                    if (File.Exists(src))
                    {
                        sv.ThumbnailFile = "thumb_" + index + Path.GetExtension(v.ThumbnailFile);
                        // The content type is always image/png, whatever the thumbnail's
                        // extension.
                        await PutFileAsync(baseKey + sv.ThumbnailFile, src, "image/png").ConfigureAwait(false);
                    }
                }
                if (!string.IsNullOrEmpty(v.GeometryFile))
                {
                    var src = Path.Combine(asset.FolderPath, v.GeometryFile);
                    if (File.Exists(src))
                    {
                        sv.GeometryFile = "geom_" + index + Path.GetExtension(v.GeometryFile);
                        await PutFileAsync(baseKey + sv.GeometryFile, src, "application/octet-stream").ConfigureAwait(false);
                    }
                }
                manifest.Variants.Add(sv);
                index++;
            }

            var json = JsonConvert.SerializeObject(manifest, Formatting.Indented);
            // The manifest goes up last, so it is only written once every file upload has
            // succeeded. A failed upload throws before this point and leaves files without
            // asset.json, which LoadAsync skips.
            await PutBytesAsync(baseKey + "asset.json", Encoding.UTF8.GetBytes(json), "application/json").ConfigureAwait(false);

            return subId;
        }

        Task PutFileAsync(string objectKey, string filePath, string contentType)
        {
            // Reads the whole file into memory before sending.
            return PutBytesAsync(objectKey, File.ReadAllBytes(filePath), contentType);
        }

        async Task PutBytesAsync(string objectKey, byte[] bytes, string contentType)
        {
            var url = _cfg.SubmitParBase + objectKey;
            using (var req = new HttpRequestMessage(HttpMethod.Put, url))
            {
                req.Content = new ByteArrayContent(bytes);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                // If-None-Match: * asks the store to refuse the PUT when an object already exists
                // at that key, so nothing is overwritten.
                req.Headers.Add("If-None-Match", "*");
                using (var resp = await Http.SendAsync(req).ConfigureAwait(false))
                {
                    // A non-success status throws HttpRequestException, which aborts the rest of
                    // SubmitAsync.
                    resp.EnsureSuccessStatusCode();
                }
            }
        }
    }
}
