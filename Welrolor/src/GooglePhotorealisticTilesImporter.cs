using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using UI;

namespace Welrolor
{
    /// <summary>
    /// Imports Google Photorealistic 3D Tiles (Map Tiles API) at the currently selected
    /// region/LOD. Walks the hierarchical tileset, expanding subtrees until each leaf's geometric
    /// error is <= the LOD target, then downloads + decodes the .glb leaves into meshes placed
    /// in local ENU coordinates (glTF Y-up -> Z-up -> ECEF -> ENU -> document units).
    ///
    /// API notes:
    ///   - Root endpoint: GET /v1/3dtiles/root.json?key=KEY
    ///   - The session token found in content uris is reused on every later .glb/.json request.
    ///   - Draco-compressed meshes are decoded with Rhino.FileIO.DracoCompression.
    /// </summary>
    public sealed class GooglePhotorealisticTilesImporter
    {
        /// <summary>
        /// Relative content uris are resolved against this host by BuildUrl.
        /// </summary>
        private const string Host = "https://tile.googleapis.com";
        private const string RootPath = "/v1/3dtiles/root.json";

        private readonly string _apiKey;
        private readonly HttpClient _http;
        private string _session;     // session token reused across all requests
        private bool _warnedNoUv;   // log a Draco texture coordinate warning at most once

        /// <summary>Stop splitting once a node's geometric error is <= this many metres.</summary>
        public double TargetGeometricError { get; set; } = 2.0;
        /// <summary>Hard cap on how many leaves we download (guards very wide + tight LOD).</summary>
        public int MaxTiles { get; set; } = 1500;
        /// <summary>Rotation applied to the glTF content: 90° about X, turning glTF Y-up into Z-up.</summary>
        public Rhino.Geometry.Transform GltfAxisFix { get; set; } = Rhino.Geometry.Transform.Rotation(System.Math.PI / 2.0, Rhino.Geometry.Vector3d.XAxis, Point3d.Origin);

        /// <summary>
        /// Attribution fragments gathered from every downloaded GLB; being a set, a provider named
        /// by many tiles is kept once.
        /// </summary>
        private readonly HashSet<string> _copyrights = new HashSet<string>();

        /// <summary>
        /// The HttpClient is supplied by the caller and is never disposed here, so one client can
        /// serve many imports.
        /// </summary>
        public GooglePhotorealisticTilesImporter(string apiKey, HttpClient http)
        {
            _apiKey = apiKey;
            _http = http;
        }

        /// <summary>
        /// Async twin of GetJson with the same 30 second limit layered over the caller's token,
        /// used only for the parallel subtree fetches.
        /// </summary>
        private async Task<JObject> GetJsonAsync(string url, CancellationToken ct)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                linked.CancelAfter(TimeSpan.FromSeconds(30));
                using (var resp = await _http.GetAsync(url, linked.Token).ConfigureAwait(false))
                {
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                        throw new InvalidOperationException($"Google tiles JSON failed {(int)resp.StatusCode} {resp.ReasonPhrase}: {body}");
                    return JObject.Parse(body);
                }
            }
        }

        /// <summary>
        /// Waits for a slot on the shared gate before fetching, so no more requests run at once
        /// than the gate allows. It returns the world matrix it was given beside the parsed
        /// document, so the caller can match each result to its parent transform without any shared
        /// state.
        /// </summary>
        private async Task<(JObject Doc, double[] World)> FetchSubtreeAsync(SemaphoreSlim gate, string uri, double[] world, CancellationToken ct)
        {
            // Waiting honours ct, so a cancelled import stops queued fetches before they start.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // BuildUrl adds the key and any captured session token to the subtree uri.
                var doc = await GetJsonAsync(BuildUrl(uri), ct).ConfigureAwait(false);
                return (doc, world);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception sx)
            {
                // A failed subtree gives a null document, which the caller drops; that branch of
                // the tree is lost but the scan goes on. Cancellation of the caller's own token is
                // rethrown by the filter above instead of reaching this handler.
                RhinoApp.WriteLine("[G3DTiles] subtree skipped (" + sx.Message + ").");
                return (null, world);
            }
            finally
            {
                // Release runs on success, failure and cancellation alike, so a failed fetch never
                // takes a slot away from the others.
                gate.Release();
            }
        }

        /// <summary>Decimation-first scan: walks the tileset collecting .glb leaves whose
        /// geometricError is <= TargetGeometricError. We never descend past that budget, so we never
        /// download the unnecessary fine child tiles. Subtrees (.json) are expanded recursively.</summary>
        public List<TileMesh> DownloadAndBuild(double[] bbox, double lat0, double lon0, double unitScale, IProgress<ImportProgressInfo> progress, CancellationToken ct)
        {
            // Concurrent subtree fetches need more than .NET's 2-connection-per-host default.
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 32);

            // Progress values in this method run from 0 to 0.35 for the scan and from 0.35 to 1
            // for download and decode.
            ReportProgress(progress, "Requesting Google tileset…", 0.01);

            // ECEF position of the selection centre at height 0; it is both the ENU origin and the
            // centre of the culling sphere.
            var o = GeodeticToEcef(lat0, lon0, 0);
            var enu = BuildEnuTransform(lat0, lon0, o);
            // Rhino multiplies right to left, so points go into ENU metres first and are scaled
            // into document units after that.
            var enuToRhino = Transform.Scale(Point3d.Origin, unitScale) * enu;

            // Region radius (plus margin) around the selection centre, in metres, for early culling.
            double regionRadius = RegionRadiusMetres(bbox) + 50.0;

            // Fetch + parse the root manifest once (session token lives on leaf uris too).
            var rootJson = GetJson(Host + RootPath + "?key=" + _apiKey, ct);
            // A response with a missing "root" gives null here, and that case gets the error
            // message below.
            var rootNode = rootJson?["root"];
            if (rootNode == null) throw new InvalidOperationException("root.json had no root tile. Check API key and Map Tiles API.");

            // Each kept leaf holds its content uri and the accumulated column-major world matrix
            // of its tile.
            var leaves = new List<(string Uri, double[] World)>();       // .glb/.gltf leaves to download

            // Start from the root. Nodes whose geometric error already fits the budget are leaves directly.
            var queue = new List<(JToken Node, double[] World)> { (rootNode, Identity()) };
            // Counters used only for the progress messages.
            int nodesScanned = 0, subtreesExpanded = 0;

            // Each pass handles one level of the tree: it checks every node in the queue and
            // gathers children and subtree links for the next level. The scan ends when nothing is
            // left to visit or MaxTiles leaves have been chosen.
            while (queue.Count > 0 && leaves.Count < MaxTiles)
            {
                // Cancellation is checked once per level; the parallel subtree fetches below check
                // it as well.
                ct.ThrowIfCancellationRequested();
                // Children found on this level; this list becomes the next queue.
                var next = new List<(JToken, double[])>();
                // Subtree manifests found on this level; they are fetched together after the node
                // loop.
                var subtreeUris = new List<(string Uri, double[] World)>();
                foreach (var (node, world) in queue)
                {
                    nodesScanned++;
                    // w starts as the parent's accumulated matrix and gets this node's own
                    // transform multiplied on the right, so it maps tile-local coordinates to
                    // ECEF.
                    var w = world;
                    var transform = node["transform"] as JArray;
                    // A transform array of any length other than 16 is ignored, and the parent
                    // matrix is used as it is.
                    if (transform != null && transform.Count == 16)
                        w = MatMul(w, ParseMatrix(transform));

                    // Region cull using the node bounding box.
                    var boxA = node["boundingVolume"]?["box"] as JArray;
                    // A node whose box misses the region sphere is dropped together with its whole
                    // subtree. Nodes with no box, or with a box of another length, are never
                    // culled.
                    if (boxA != null && boxA.Count == 12 && !BoxIntersectsSphere(boxA, w, o, regionRadius))
                        continue;

                    // A node with no geometricError counts as 0, so it meets any non-negative
                    // budget.
                    double ge = (double?)node["geometricError"] ?? 0.0;
                    var children = node["children"] as JArray;
                    bool hasChildren = children != null && children.Count > 0;

                    var content = node["content"];
                    // The uri is read from "uri" first and from "url" when "uri" is absent.
                    var cUri = (string)content?["uri"] ?? (string)content?["url"];
                    if (!string.IsNullOrEmpty(cUri))
                    {
                        // Only the first session token seen is kept; later calls return at once.
                        ExtractSession(cUri);
                        // Both checks are plain substring searches anywhere in the uri, query
                        // string included; a uri that matches both is treated as a subtree,
                        // because that check comes first.
                        bool isJson = cUri.IndexOf(".json", StringComparison.OrdinalIgnoreCase) >= 0;
                        bool isGlb = cUri.IndexOf(".glb", StringComparison.OrdinalIgnoreCase) >= 0
                                  || cUri.IndexOf(".gltf", StringComparison.OrdinalIgnoreCase) >= 0;

                        // Subtree (.json) -> always expand.
                        if (isJson)
                        {
                            // The subtree is queued with w, so its root node will inherit this
                            // node's transform. The node's own children are skipped on this path.
                            subtreeUris.Add((cUri, w));
                            continue;
                        }

                        // Leaf tile (.glb): take it once it fits the error budget or has no children.
                        if (isGlb && (ge <= TargetGeometricError || !hasChildren))
                        {
                            // A .glb is taken when its error is within budget or when it has no
                            // finer children. For example, with the default 2.0 budget a node at
                            // 4.0 with children is refined, while the same node with no children
                            // is taken as it is.
                            leaves.Add((cUri, w));
                            // This break only leaves the node loop; the check after the progress
                            // report ends the level loop.
                            if (leaves.Count >= MaxTiles) break;
                            continue;
                        }
                    }

                    // Refine: only descend into children if this node is too coarse.
                    if (hasChildren)
                    {
                        // Reached when the node was not taken as a leaf: it has no content, its
                        // content is neither .json nor .glb, or its .glb is too coarse. Children
                        // inherit w as their parent matrix.
                        foreach (JToken c in children) next.Add((c, w));
                    }
                }

                // queue now refers to the same list object as next, so subtree roots added to next
                // further down still end up in the next pass.
                queue = next;

                // Scan progress follows how full the leaf quota is. For example, 300 of 1500
                // leaves gives coverage 0.2 and a reported value of 0.05 + 0.30 × 0.2 = 0.11. With
                // MaxTiles at 0 or below it falls back to scanned nodes per 1000.
                double coverage = MaxTiles > 0 ? Math.Min(1.0, (double)leaves.Count / MaxTiles) : Math.Min(1.0, nodesScanned / 1000.0);
                ReportProgress(progress,
                    $"Scanning Google tiles… scanned {nodesScanned}, selected {leaves.Count}/{MaxTiles}",
                    0.05 + 0.30 * coverage);

                // Pending subtrees are not fetched once the quota is full.
                if (leaves.Count >= MaxTiles) break;

                // Expand every pending subtree in parallel. Each call returns its own {doc, world}
                // tuple, so this is lock-free. Concurrency bounded to 24.
                if (subtreeUris.Count > 0)
                {
                    // Running total over all levels, used only in the message.
                    subtreesExpanded += subtreeUris.Count;
                    ReportProgress(progress, $"Loading {subtreeUris.Count} Google subtree(s) in parallel (total {subtreesExpanded})…", 0.05 + 0.30 * coverage);

                    // The gate is created per level and bounds that level's fetches to 24 at a
                    // time.
                    using (var gate = new SemaphoreSlim(24))
                    {
                        var tasks = new List<Task<(JObject, double[])>>(subtreeUris.Count);
                        foreach (var s in subtreeUris) tasks.Add(FetchSubtreeAsync(gate, s.Uri, s.World, ct));
                        // Blocks this thread until every fetch of the level has finished;
                        // Task.WhenAll keeps results in the same order as subtreeUris.
                        var loaded = Task.WhenAll(tasks).ConfigureAwait(false).GetAwaiter().GetResult();
                        foreach (var (doc, w) in loaded)
                        {
                            // A skipped subtree (null doc) or a manifest with no root adds
                            // nothing.
                            var root = doc?["root"];
                            if (root != null) next.Add((root, w));
                        }
                    }
                }
            }

            // Reached when every node was culled or no .glb content was found.
            if (leaves.Count == 0)
                throw new InvalidOperationException("No tiles intersected the selection.");

            ReportProgress(progress, $"Selected {leaves.Count} Google tile(s). Starting download…", 0.35);

            // Sized for one mesh per leaf; a GLB with several primitives adds more.
            var results = new List<TileMesh>(leaves.Count);
            int tIdx = 0;
            bool firstMeshLogged = false;
            foreach (var (uri, world) in leaves)
            {
                ct.ThrowIfCancellationRequested(); tIdx++;
                // Progress for tile k of n starts at 0.35 + 0.65 × (k − 1)/n. With 4 tiles, tile 1
                // starts at 0.35, its decode step reports 0.43125 and its finish reports 0.5125.
                double downloadProgress = 0.35 + 0.65 * ((tIdx - 1) / (double)leaves.Count);
                ReportProgress(progress, $"Downloading Google tile {tIdx}/{leaves.Count}…", downloadProgress);

                byte[] gltf;
                // A download error skips that tile; only cancellation of the caller's own token
                // ends the import.
                try { gltf = GetBytes(BuildUrl(uri), ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception dx) { RhinoApp.WriteLine("Tile download skipped (" + dx.Message + ")."); continue; }
                // Attribution is collected from every downloaded tile, even one that later fails
                // to decode.
                CollectCopyright(gltf);

                // Build transform: tile world * glTF Y->Z-up * ECEF->ENU * scale to metres/Rhino.
                var tileWorld = ToRhino(world);

                // Halfway point of this tile's share of the progress range.
                ReportProgress(progress, $"Decoding Google tile {tIdx}/{leaves.Count}…", 0.35 + 0.65 * ((tIdx - 0.5) / leaves.Count));
                try
                {
                    foreach (var tm in DecodeGlb(gltf, tileWorld, enuToRhino))
                    {
                        // Logs where the first non-empty mesh landed in document coordinates, once
                        // per import.
                        if (!firstMeshLogged && tm.Mesh != null && tm.Mesh.Vertices.Count > 0)
                        {
                            var c0 = tm.Mesh.GetBoundingBox(true).Center;
                            RhinoApp.WriteLine($"[G3DTiles] first tile centre in doc coords: {c0.X:F2}, {c0.Y:F2}, {c0.Z:F2}.");
                            firstMeshLogged = true;
                        }
                        results.Add(tm);
                    }
                }
                catch (Exception ex) { RhinoApp.WriteLine("Tile decode skipped (" + ex.Message + ")."); }
                // Reported even when decoding failed, so progress keeps moving forward.
                ReportProgress(progress, $"Downloaded + decoded Google tiles {tIdx}/{leaves.Count}…", 0.35 + 0.65 * (tIdx / (double)leaves.Count));
            }

            // results can be empty here when every download or decode was skipped.
            ReportProgress(progress, $"Google 3D tiles import ready. Built {results.Count} mesh(es).", 1.0);
            return results;
        }

        /// <summary>
        /// Does nothing when there is no progress sink, and clamps the value to the 0..1 range.
        /// </summary>
        private static void ReportProgress(IProgress<ImportProgressInfo> progress, string message, double value)
        {
            if (progress == null) return;
            value = Math.Max(0, Math.Min(1, value));
            progress.Report(new ImportProgressInfo(message, value));
        }

        /// <summary>
        /// The second step after DownloadAndBuild; it adds the meshes to doc and prints the
        /// attributions collected while downloading.
        /// </summary>
        public void AddToDocument(RhinoDoc doc, List<TileMesh> tiles)
        {
            if (tiles == null || tiles.Count == 0) { RhinoApp.WriteLine("No Google 3D tiles to add."); return; }
            // Reuses the top-level layer of this name when it exists, so repeat imports share one
            // layer.
            int layer = GetOrCreateLayer(doc, "Google3DTiles");
            // Texture images are written to this temp folder because Rhino bitmap textures refer
            // to image files on disk.
            var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Welrolor_G3DTiles_Tex");
            System.IO.Directory.CreateDirectory(tmp);
            // Maps an image hash to its material index, so tiles sharing a texture share one
            // material within this call.
            var matByTex = new Dictionary<string, int>();
            int added = 0;
                foreach (var tm in tiles)
                {
                // Meshes with no vertices or no faces are skipped and not counted.
                if (tm.Mesh == null || tm.Mesh.Vertices.Count == 0 || tm.Mesh.Faces.Count == 0) continue;
                var attrs = new ObjectAttributes();
                attrs.LayerIndex = layer;
                // A texture is applied only when every vertex has a texture coordinate; otherwise
                // the mesh keeps its layer material.
                if (tm.TextureImage != null && tm.Mesh.TextureCoordinates.Count == tm.Mesh.Vertices.Count)
                {
                    int matIndex = MaterialFor(doc, tm.TextureImage, tmp, matByTex);
                    if (matIndex >= 0) { attrs.MaterialIndex = matIndex; attrs.MaterialSource = ObjectMaterialSource.MaterialFromObject; }
                }
                // added counts only meshes the document accepted, which AddMesh signals with a
                // non-empty Guid.
                if (doc.Objects.AddMesh(tm.Mesh, attrs) != Guid.Empty) added++;
            }
            doc.Views.Redraw();
            RhinoApp.WriteLine($"Imported {added} Google 3D tile mesh(es).");
            // Attributions are sorted so the printed line does not depend on download order.
            if (_copyrights.Count > 0)
                RhinoApp.WriteLine("Data attribution: " + string.Join(", ", _copyrights.OrderBy(c => c)));
            RhinoApp.WriteLine("Reminder: Google requires the Google logo + attributions on screen.");
        }

        // ============================== GLB / glTF 2.0 ==============================

        private static int MaterialFor(RhinoDoc doc, byte[] image, string tmpDir, Dictionary<string, int> cache)
        {
            // The hash key names both the cache entry and the texture file, so identical images
            // map to one file and one material.
            string key = HashBytes(image);
            // A cached index is returned whether or not it came from this document call; the cache
            // lives for a single AddToDocument call.
            if (cache.TryGetValue(key, out int existing)) return existing;
            try
            {
                // The extension comes from the image's leading bytes, as .png, .jpg or .img.
                var path = System.IO.Path.Combine(tmpDir, key + ImageExt(image));
                // An existing file with the same key is reused rather than written again.
                if (!System.IO.File.Exists(path)) System.IO.File.WriteAllBytes(path, image);
                var mat = new Rhino.DocObjects.Material { Name = "G3DTile_" + key };
                mat.SetBitmapTexture(path);
                int idx = doc.Materials.Add(mat);
                // Only successful materials are cached; after a failure the same image is tried
                // again on its next use.
                cache[key] = idx;
                return idx;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[G3DTiles] texture material failed: " + ex.Message);
                // -1 tells the caller to leave the material settings alone.
                return -1;
            }
        }

        /// <summary>GLB-direct glTF decoder: manual GLB parse (no SharpGLTF) + Draco decode (RhinoCommon).</summary>
        private List<TileMesh> DecodeGlb(byte[] glb, Transform tileWorld, Transform postEcef)
        {
            // Receives one TileMesh per usable primitive reached from the scene's root nodes.
            var result = new List<TileMesh>();
            // 20 bytes is the 12-byte GLB header plus the 8-byte header of the first chunk.
            if (glb == null || glb.Length < 20) throw new InvalidOperationException("not a GLB container");
            // The magic number is read little-endian from byte 0 and compared with GlbMagic.
            uint magic = BitConverter.ToUInt32(glb, 0);
            if (magic != GlbMagic) throw new InvalidOperationException("not a GLB container");
            // Bytes 12 to 15 hold the length of the first chunk, which is taken to be the JSON
            // chunk; its data starts at byte 20.
            int jsonLen = BitConverter.ToInt32(glb, 12);
            // For example, a 100-byte JSON chunk needs at least 120 bytes in the file.
            if (20 + jsonLen > glb.Length) throw new InvalidOperationException("GLB JSON chunk overruns file");
            var gltf = JObject.Parse(System.Text.Encoding.UTF8.GetString(glb, 20, jsonLen));
            byte[] bin = null;
            // The binary chunk header follows the JSON data directly: a 4-byte length, a 4-byte
            // type, then the data at binOff + 8.
            int binOff = 20 + jsonLen;
            // The chunk type field is not read; the second chunk is used as the binary buffer
            // whatever its type.
            if (binOff + 8 <= glb.Length)
            {
                int bl = BitConverter.ToInt32(glb, binOff);
                int bo = binOff + 8;
                // The binary data is copied only when the stated length fits inside the file;
                // otherwise bin stays null and the error below is thrown.
                if (bo + bl <= glb.Length) { bin = new byte[bl]; System.Array.Copy(glb, bo, bin, 0, bl); }
            }
            if (bin == null) throw new InvalidOperationException("GLB had no binary chunk");

            // Missing top-level arrays become empty arrays, so the lookups below need no null
            // checks.
            var accessors = gltf["accessors"] as JArray ?? new JArray();
            var bufferViews = gltf["bufferViews"] as JArray ?? new JArray();
            var meshes = gltf["meshes"] as JArray ?? new JArray();
            var nodes = gltf["nodes"] as JArray ?? new JArray();
            var materials = gltf["materials"] as JArray ?? new JArray();
            var textures = gltf["textures"] as JArray ?? new JArray();
            var images = gltf["images"] as JArray ?? new JArray();
            var scenes = gltf["scenes"] as JArray;

            // Root nodes.
            var roots = new List<int>();
            // Roots come from the scene named by "scene", or from scene 0 when "scene" is absent.
            // An out-of-range index gives no roots.
            if (scenes != null && scenes.Count > 0)
            {
                int si = (int?)gltf["scene"] ?? 0;
                var rnodes = (si >= 0 && si < scenes.Count) ? scenes[si]?["nodes"] as JArray : null;
                if (rnodes != null) foreach (var n in rnodes) roots.Add((int)n);
            }
            // With no usable scene, every node becomes a root, children included; the visited set
            // below keeps each one from being decoded twice.
            if (roots.Count == 0) for (int i = 0; i < nodes.Count; i++) roots.Add(i);

            // Depth-first walk that carries each node's parent-to-root transform.
            var stack = new Stack<(int Node, Transform LocalToRoot)>();
            foreach (var r in roots) stack.Push((r, Transform.Identity));
            // A node index is handled at most once, so a node reached from two parents is decoded
            // only under the first one popped, and a cycle cannot loop forever.
            var visited = new HashSet<int>();
            while (stack.Count > 0)
            {
                var (ni, parent) = stack.Pop();
                // Indices outside the nodes array are skipped.
                if (ni < 0 || ni >= nodes.Count || !visited.Add(ni)) continue;
                var node = nodes[ni];
                // Parent on the left, so the node's own matrix applies to its geometry first.
                var local = parent * NodeMatrix(node);
                var meshIdxTok = node["mesh"];
                if (meshIdxTok != null)
                {
                    int mi = (int)meshIdxTok;
                    if (mi >= 0 && mi < meshes.Count)
                    {
                        // Transform chain: node hierarchy -> glTF Y-up->Z-up -> tile world (ECEF)
                        // -> ECEF->ENU -> Rhino doc scale.
                        var full = postEcef * tileWorld * GltfAxisFix * local;
                        // Primitives are transformed by full and appended to result.
                        DecodePrimitives(meshes[mi], full, accessors, bufferViews, materials, textures, images, bin, result);
                    }
                }
                var children = node["children"] as JArray;
                // Children are pushed with this node's local transform as their parent.
                if (children != null) foreach (var c in children) stack.Push(((int)c, local));
            }
            return result;
        }

        /// <summary>
        /// Turns each primitive of one glTF mesh into a cleaned Rhino mesh in document coordinates
        /// and appends it with its base color image when it has one.
        /// </summary>
        private void DecodePrimitives(JToken mesh, Transform full, JArray accessors, JArray bufferViews, JArray materials, JArray textures, JArray images, byte[] bin, List<TileMesh> outList)
        {
            var prims = mesh["primitives"] as JArray;
            if (prims == null) return;
            foreach (var p in prims)
            {
                bool draco = false;
                Mesh m = null;
                // A primitive with the Draco extension is decoded from its compressed bufferView;
                // its glTF accessors are not read.
                var dracoExt = p["extensions"]?["KHR_draco_mesh_compression"];
                if (dracoExt != null)
                {
                    draco = true;
                    int bv = (int)dracoExt["bufferView"];
                    var dracoBytes = BufferViewBytes(bufferViews[bv], bin);
                    m = DecodeDraco(dracoBytes);
                }
                else
                {
                    m = BuildFromAccessors(p, accessors, bufferViews, bin);
                }
                // Failed decodes and empty meshes are skipped without an error.
                if (m == null || m.Vertices.Count == 0 || m.Faces.Count == 0) continue;

                // Geometry is moved into document space before cleaning, so the cleanup works on
                // the final coordinates.
                m.Transform(full);
                // Draco meshes are never treated as textured here, so their vertices may be
                // merged.
                bool preserveTextureVertices = !draco && m.TextureCoordinates.Count == m.Vertices.Count;
                CleanGoogleTileMesh(m, preserveTextureVertices);
                if (m.Vertices.Count == 0 || m.Faces.Count == 0) continue;
                // The result is discarded; only the call itself is kept.
                _ = m.GetBoundingBox(true);

                byte[] img = null;
                // The UV count is checked again after cleaning, because culling can change the
                // vertex count; an image is attached only when counts still match.
                if (!draco && m.TextureCoordinates.Count == m.Vertices.Count)
                    img = GetBaseColorImage(p, materials, textures, images, bufferViews, bin);

                outList.Add(new TileMesh { Mesh = m, TextureImage = img });
            }
        }

        /// <summary>Cheap, safe hygiene for Google LOD meshes.
        /// Deliberately NOT Mesh.Weld/Mesh.Repair, which can stall for long periods on big clusters.</summary>
        private static void CleanGoogleTileMesh(Mesh m, bool preserveTextureCoordinates)
        {
            // Cleans in place, removing degenerate faces and unused vertices, then rebuilding
            // normals and compacting.
            if (m == null) return;
            // Degenerate faces are removed first, so vertices used only by them are dropped by
            // CullUnused below.
            m.Faces.CullDegenerateFaces();

            // Do not merge vertices of a textured mesh, or the per-vertex texture coordinates are lost.
            if (!preserveTextureCoordinates)
                m.Vertices.CombineIdentical(true, true);

            // Drops vertices no face refers to, including those left over from removed faces.
            m.Vertices.CullUnused();

            // Face normals are computed before UnifyNormals, which works on face orientation.
            m.FaceNormals.ComputeFaceNormals();
            m.Normals.ComputeNormals();
            m.UnifyNormals();
            // Compact frees unused storage after the removals above.
            m.Compact();
        }

        /// <summary>
        /// Returns null when the decoder fails or its output is not a Mesh; the caller then skips
        /// the primitive.
        /// </summary>
        private Mesh DecodeDraco(byte[] dracoBytes)
        {
            try
            {
                // The bytes are exactly the extension's bufferView, copied out by BufferViewBytes.
                var d = DracoCompression.DecompressByteArray(dracoBytes);
                var m = d as Mesh;
                // The warning fires once per importer instance, on the first Draco mesh that comes
                // back without texture coordinates.
                if (m != null && m.TextureCoordinates.Count == 0 && !_warnedNoUv)
                {
                    _warnedNoUv = true;
                    RhinoApp.WriteLine("[G3DTiles] Draco decode returned no texture coordinates. Draco textures disabled.");
                }
                return m;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[G3DTiles] Draco decode failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a mesh from glTF accessors: POSITION gives vertices, TEXCOORD_0 gives UVs and
        /// indices give triangles. A primitive without POSITION returns null.
        /// </summary>
        private static Mesh BuildFromAccessors(JToken prim, JArray accessors, JArray bufferViews, byte[] bin)
        {
            var attrs = prim["attributes"];
            // Without POSITION the primitive has no geometry, and the caller skips it.
            if (attrs == null || attrs["POSITION"] == null) return null;
            var posAcc = (int)attrs["POSITION"];
            var pos = ReadVec3(accessors, bufferViews, bin, posAcc);
            var m = new Mesh();
            // Vertices are added in accessor order, so index values map straight to vertex
            // indices.
            foreach (var p in pos) m.Vertices.Add(p.X, p.Y, p.Z);
            // When the UV accessor is shorter than POSITION, only the first UVs are added; the UV
            // count then differs from the vertex count and the mesh is not textured.
            if (attrs["TEXCOORD_0"] != null)
            {
                var uvs = ReadVec2(accessors, bufferViews, bin, (int)attrs["TEXCOORD_0"]);
                // One UV per vertex.
                int count = Math.Min(uvs.Count, pos.Count);
                for (int i = 0; i < count; i++) m.TextureCoordinates.Add(uvs[i].X, uvs[i].Y);
            }
            // Indexed primitives are read in groups of three as triangles; a trailing one or two
            // indices are ignored. Without indices, every three vertices in order form one
            // triangle.
            var idx = prim["indices"];
            if (idx != null)
            {
                var ia = ReadIndices(accessors, bufferViews, bin, (int)idx);
                // For example, 7 indices give two triangles, from entries 0 to 5.
                for (int i = 0; i + 2 < ia.Count; i += 3) m.Faces.AddFace(ia[i], ia[i + 1], ia[i + 2]);
            }
            else for (int i = 0; i + 2 < pos.Count; i += 3) m.Faces.AddFace(i, i + 1, i + 2);
            return m;
        }

        /// <summary>
        /// Reads the accessor fields the readers need: bufferView index, byte offset, element
        /// count, componentType and number of components.
        /// </summary>
        private static (int View, int Offset, int Count, int Comp, int Comps) AccInfo(JArray acc, int ai)
        {
            var a = acc[ai];
            int bv = (int)a["bufferView"];
            int off = (int?)a["byteOffset"] ?? 0;
            int count = (int)a["count"];
            int compType = (int)a["componentType"];
            string type = (string)a["type"];
            // Any type other than SCALAR, VEC2, VEC3 or VEC4 counts as one component.
            int comps = type == "SCALAR" ? 1 : type == "VEC2" ? 2 : type == "VEC3" ? 3 : type == "VEC4" ? 4 : 1;
            return (bv, off, count, compType, comps);
        }

        /// <summary>
        /// Reads three 32-bit floats per element, starting at bufferView offset plus accessor
        /// offset.
        /// </summary>
        private static List<Point3d> ReadVec3(JArray acc, JArray bv, byte[] bin, int ai)
        {
            var (viewIdx, byteOff, count, _, comps) = AccInfo(acc, ai);
            // A byteStride of 0 or none means the elements are tightly packed.
            int stride = (int?)bv[viewIdx]?["byteStride"] ?? 0;
            int viewOff = (int?)bv[viewIdx]["byteOffset"] ?? 0;
            // For VEC3 the packed step is 4 × 3 = 12 bytes, so element i starts 12·i bytes after
            // the base.
            int step = stride > 0 ? stride : 4 * comps;
            int baseIdx = viewOff + byteOff;
            var pts = new List<Point3d>(count);
            for (int i = 0; i < count; i++)
            {
                // Each element's three floats are read at b, b + 4 and b + 8.
                int b = baseIdx + i * step;
                pts.Add(new Point3d(BitConverter.ToSingle(bin, b), BitConverter.ToSingle(bin, b + 4), BitConverter.ToSingle(bin, b + 8)));
            }
            return pts;
        }

        /// <summary>glTF UVs have V=0 at the top of the image. Rhino's mesh/material sampler
        /// expects the opposite V orientation, so flip V once here.</summary>
        private static List<Point2d> ReadVec2(JArray acc, JArray bv, byte[] bin, int ai)
        {
            var (viewIdx, byteOff, count, _, comps) = AccInfo(acc, ai);
            int stride = (int?)bv[viewIdx]?["byteStride"] ?? 0;
            int viewOff = (int?)bv[viewIdx]["byteOffset"] ?? 0;
            // For VEC2 the packed step is 4 × 2 = 8 bytes.
            int step = stride > 0 ? stride : 4 * comps;
            int baseIdx = viewOff + byteOff;
            var pts = new List<Point2d>(count);
            for (int i = 0; i < count; i++)
            {
                int b = baseIdx + i * step;
                double u = BitConverter.ToSingle(bin, b);
                double v = BitConverter.ToSingle(bin, b + 4);
                // The V flip maps v = 0.25 to 0.75, and 0 and 1 swap ends.
                pts.Add(new Point2d(u, 1.0 - v));
            }
            return pts;
        }

        /// <summary>
        /// Reads an index accessor of one, two or four bytes per index and widens each value to
        /// int.
        /// </summary>
        private static List<int> ReadIndices(JArray acc, JArray bv, byte[] bin, int ai)
        {
            var (viewIdx, byteOff, count, compType, _) = AccInfo(acc, ai);
            int stride = (int?)bv[viewIdx]?["byteStride"] ?? 0;
            int viewOff = (int?)bv[viewIdx]["byteOffset"] ?? 0;
            // componentType 5121 is read as one byte and 5123 as two; any other value is read as
            // four bytes.
            int comp = compType == 5121 ? 1 : compType == 5123 ? 2 : 4;
            // Without a byteStride, indices are packed at their own size.
            int step = stride > 0 ? stride : comp;
            int baseIdx = viewOff + byteOff;
            var ids = new List<int>(count);
            for (int i = 0; i < count; i++)
            {
                int p = baseIdx + i * step;
                // A four-byte value above int.MaxValue would turn negative when cast below.
                uint v = comp == 2 ? BitConverter.ToUInt16(bin, p)
                       : comp == 1 ? bin[p]
                       : BitConverter.ToUInt32(bin, p);
                ids.Add((int)v);
            }
            return ids;
        }

        /// <summary>
        /// Copies byteLength bytes starting at the view's byteOffset into a new array, leaving bin
        /// as it is.
        /// </summary>
        private static byte[] BufferViewBytes(JToken bv, byte[] bin)
        {
            int off = (int?)bv["byteOffset"] ?? 0;
            int len = (int)bv["byteLength"];
            var d = new byte[len];
            System.Array.Copy(bin, off, d, 0, len);
            return d;
        }

        /// <summary>
        /// Returns a node's local matrix: a 16-value "matrix" when present, otherwise translation ×
        /// rotation × scale, with each missing part left as identity.
        /// </summary>
        private static Transform NodeMatrix(JToken node)
        {
            var ma = node["matrix"] as JArray;
            // glTF matrices are column-major, and ToRhino moves them into Rhino's row/column
            // layout.
            if (ma != null && ma.Count == 16) return ToRhino(ParseMatrix(ma));
            var s = Transform.Identity;
            var r = Transform.Identity;
            var t = Transform.Identity;
            var scl = node["scale"] as JArray;
            if (scl != null) { s.M00 = (double)scl[0]; s.M11 = (double)scl[1]; s.M22 = (double)scl[2]; }
            var rot = node["rotation"] as JArray;
            if (rot != null)
            {
                // glTF stores the quaternion as x, y, z, w, while this Quaternion constructor
                // takes the scalar part first, so rot[3] goes first.
                var q = new Quaternion((double)rot[3], (double)rot[0], (double)rot[1], (double)rot[2]);
                q.GetRotation(out r);
            }
            var tra = node["translation"] as JArray;
            if (tra != null) { t.M03 = (double)tra[0]; t.M13 = (double)tra[1]; t.M23 = (double)tra[2]; }
            // Applied right to left: scale, then rotation, then translation.
            return t * r * s;
        }

        /// <summary>
        /// Follows material → pbrMetallicRoughness.baseColorTexture.index → textures[].source →
        /// images[] to the image bytes. It returns null for anything missing, any error, and images
        /// that are neither embedded in a bufferView nor held in a data uri.
        /// </summary>
        private byte[] GetBaseColorImage(JToken prim, JArray materials, JArray textures, JArray images, JArray bufferViews, byte[] bin)
        {
            try
            {
                // A primitive with no material has no texture.
                var matTok = prim["material"];
                if (matTok == null) return null;
                int mi = (int)matTok;
                var mat = materials[mi];
                var texInfo = mat?["pbrMetallicRoughness"]?["baseColorTexture"];
                if (texInfo == null) return null;
                int ti = (int)texInfo["index"];
                var tex = textures[ti];
                int imgIdx = (int)tex["source"];
                var img = images[imgIdx];
                // An image embedded in the GLB is copied out of the binary chunk.
                var bvTok = img["bufferView"];
                if (bvTok != null)
                    return BufferViewBytes(bufferViews[(int)bvTok], bin);
                var uri = (string)img["uri"];
                // For a data uri, everything after the first comma is decoded as base64; an uri of
                // any other form gives null.
                if (!string.IsNullOrEmpty(uri) && uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    int comma = uri.IndexOf(',');
                    if (comma > 0) return Convert.FromBase64String(uri.Substring(comma + 1));
                }
            }
            catch { /* texture pipeline is best-effort */ }
            return null;
        }

        // ============================== Google 3D Tiles HTTP ==============================

        private string BuildUrl(string uri)
        {
            // An uri that begins with "http" is used as it is; anything else is appended to Host.
            var url = uri.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? uri : (Host + uri);
            // q tracks whether the next parameter needs '?' or '&'.
            char q = url.IndexOf('?') >= 0 ? '&' : '?';
            // The key is added only when the url has no "key=" yet, and after that any further
            // parameter must use '&'. For example, a relative "/t.glb" with session "s" becomes
            // Host + "/t.glb?key=K&session=s".
            if (url.IndexOf("key=", StringComparison.OrdinalIgnoreCase) < 0) { url = $"{url}{q}key={_apiKey}"; q = '&'; }
            // Reuse the session token embedded in the manifest/content uris.
            if (!string.IsNullOrEmpty(_session) && url.IndexOf("session=", StringComparison.OrdinalIgnoreCase) < 0)
                url = $"{url}{q}session={_session}";
            return url;
        }

        /// <summary>
        /// Records the session token from the first uri that has a "session=" parameter, so
        /// BuildUrl can add it to later requests.
        /// </summary>
        private void ExtractSession(string uri)
        {
            // Once set, the token is never replaced by later uris.
            if (!string.IsNullOrEmpty(_session)) return;
            int si = uri.IndexOf("session=", StringComparison.OrdinalIgnoreCase);
            if (si < 0) return;
            si += "session=".Length;
            // The value runs to the next '&' or to the end, so "x.json?session=abc&v=1" gives
            // "abc".
            int ei = uri.IndexOf('&', si);
            _session = ei < 0 ? uri.Substring(si) : uri.Substring(si, ei - si);
        }

        /// <summary>
        /// Blocking JSON GET with a 30 second limit layered over the caller's token. A non-success
        /// status throws with the response body in the message, and a success is parsed as a JSON
        /// object.
        /// </summary>
        private JObject GetJson(string url, CancellationToken ct)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                linked.CancelAfter(TimeSpan.FromSeconds(30));
                using (var resp = _http.GetAsync(url, linked.Token).ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    // The body is read before the status check so it can go into the error
                    // message.
                    var body = resp.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    if (!resp.IsSuccessStatusCode)
                        throw new InvalidOperationException($"Google tiles JSON failed {(int)resp.StatusCode} {resp.ReasonPhrase}: {body}");
                    return JObject.Parse(body);
                }
            }
        }

        /// <summary>
        /// Blocking binary GET with a 60 second limit layered over the caller's token; a
        /// non-success status throws.
        /// </summary>
        private byte[] GetBytes(string url, CancellationToken ct)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                linked.CancelAfter(TimeSpan.FromSeconds(60));
                using (var resp = _http.GetAsync(url, linked.Token).ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    // The body is read as text only on failure, to go into the error message.
                    if (!resp.IsSuccessStatusCode)
                    {
                        var body = resp.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                        throw new InvalidOperationException($"Google tile download failed {(int)resp.StatusCode} {resp.ReasonPhrase}: {body}");
                    }
                    return resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// Replaces the key value in url with REDACTED, keeping any parameters after it.
        /// </summary>
        private static string RedactKey(string url)
        {
            int i = url.IndexOf("key=", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return url;
            // e marks the '&' that ends the key value, if there is one.
            int e = url.IndexOf('&', i);
            // If the key is mid-string, keep the parameters after it; otherwise just redact to end.
            return e < 0 ? (url.Substring(0, i) + "key=REDACTED") : (url.Substring(0, i) + "key=REDACTED" + url.Substring(e));
        }

        /// <summary>Extracts asset.copyright string fragments from a GLB for attribution logging.</summary>
        private void CollectCopyright(byte[] glb)
        {
            try
            {
                // Runs the same header checks as DecodeGlb but returns quietly, because
                // attribution must never stop an import.
                if (glb == null || glb.Length < 20) return;
                if (BitConverter.ToUInt32(glb, 0) != GlbMagic) return;
                int jsonLen = BitConverter.ToInt32(glb, 12);
                // A zero or negative JSON length is rejected here as well.
                if (jsonLen <= 0 || 20 + jsonLen > glb.Length) return;
                var gltf = JObject.Parse(System.Text.Encoding.UTF8.GetString(glb, 20, jsonLen));
                string cr = (string)gltf["asset"]?["copyright"];
                if (string.IsNullOrEmpty(cr)) return;
                // For example, "A; B;;C " adds "A", "B" and "C"; empty pieces are dropped.
                foreach (var part in cr.Split(';'))
                {
                    var s = part.Trim();
                    if (s.Length > 0) _copyrights.Add(s);
                }
            }
            catch { }
        }

        // ============================== geometry helpers ==============================

        private static readonly double WgsE2 = 2 * (1.0 / 298.257223563) - (1.0 / 298.257223563) * (1.0 / 298.257223563);
        /// <summary>
        /// Semi-major axis in metres, used by GeodeticToEcef and as the sphere radius in
        /// RegionRadiusMetres.
        /// </summary>
        private const double WgsA = 6378137.0;
        private const double WgsF = 1.0 / 298.257223563;

        /// <summary>
        /// Small mutable triple used for ECEF points and ENU basis vectors.
        /// </summary>
        private struct Vec3 { public double X, Y, Z; public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; } }

        /// <summary>
        /// Converts degrees and ellipsoid height to ECEF metres. For example, latitude 0, longitude
        /// 0 and height 0 give (6378137, 0, 0).
        /// </summary>
        private static Vec3 GeodeticToEcef(double latDeg, double lonDeg, double h)
        {
            double lat = latDeg * Math.PI / 180.0, lon = lonDeg * Math.PI / 180.0;
            double sLat = Math.Sin(lat), cLat = Math.Cos(lat), sLon = Math.Sin(lon), cLon = Math.Cos(lon);
            // N is the ellipsoid radius of curvature at this latitude; it equals WgsA at the
            // equator and grows toward the poles.
            double N = WgsA / Math.Sqrt(1 - WgsE2 * sLat * sLat);
            return new Vec3((N + h) * cLat * cLon, (N + h) * cLat * sLon, (N * (1 - WgsE2) + h) * sLat);
        }

        /// <summary>ECEF -> local ENU transform: rows are the east, north and up unit vectors at the
        /// given latitude/longitude, and the translation moves the ECEF origin point o to zero.</summary>
        private static Transform BuildEnuTransform(double latDeg, double lonDeg, Vec3 o)
        {
            double lat = latDeg * Math.PI / 180.0, lon = lonDeg * Math.PI / 180.0;
            double sLat = Math.Sin(lat), cLat = Math.Cos(lat), sLon = Math.Sin(lon), cLon = Math.Cos(lon);
            // At latitude 0 and longitude 0 the basis is east (0,1,0), north (0,0,1) and up
            // (1,0,0). So with origin (6378137,0,0), the ECEF point (6378147,0,0) maps to up = 10.
            var e = new Vec3(-sLon, cLon, 0);
            var n = new Vec3(-sLat * cLon, -sLat * sLon, cLat);
            var u = new Vec3(cLat * cLon, cLat * sLon, sLat);
            // Each translation entry is minus the dot product of a basis row with o, which sends o
            // itself to (0,0,0).
            return new Transform(1.0)
            {
                M00 = e.X, M01 = e.Y, M02 = e.Z, M03 = -(e.X * o.X + e.Y * o.Y + e.Z * o.Z),
                M10 = n.X, M11 = n.Y, M12 = n.Z, M13 = -(n.X * o.X + n.Y * o.Y + n.Z * o.Z),
                M20 = u.X, M21 = u.Y, M22 = u.Z, M23 = -(u.X * o.X + u.Y * o.Y + u.Z * o.Z),
                M30 = 0, M31 = 0, M32 = 0, M33 = 1,
            };
        }

        /// <summary>
        /// Column-major 4×4 identity stored as 16 doubles.
        /// </summary>
        private static double[] Identity() => new double[] { 1, 0, 0, 0,  0, 1, 0, 0,  0, 0, 1, 0,  0, 0, 0, 1 };
        /// <summary>
        /// Values are copied in file order, so the array keeps the column-major layout of the tile
        /// JSON.
        /// </summary>
        private static double[] ParseMatrix(JArray a) { var m = new double[16]; for (int i = 0; i < 16; i++) m[i] = a[i].Value<double>(); return m; }
        /// <summary>
        /// Column-major product l × r: the element at (row, c) is stored at c·4 + row. Accumulating
        /// parent × child keeps the child's transform applied first.
        /// </summary>
        private static double[] MatMul(double[] l, double[] r)
        {
            var o = new double[16];
            // The sum walks row `row` of l against column c of r.
            for (int c = 0; c < 4; c++) for (int row = 0; row < 4; row++) { double s = 0; for (int k = 0; k < 4; k++) s += l[k * 4 + row] * r[c * 4 + k]; o[c * 4 + row] = s; }
            return o;
        }

        /// <summary>
        /// Turns a column-major array into a Transform; entries 12 to 14 become the translation
        /// column M03, M13 and M23.
        /// </summary>
        private static Transform ToRhino(double[] m) => new Transform(1.0)
        {
            M00 = m[0], M10 = m[1], M20 = m[2], M30 = m[3],
            M01 = m[4], M11 = m[5], M21 = m[6], M31 = m[7],
            M02 = m[8], M12 = m[9], M22 = m[10], M32 = m[11],
            M03 = m[12], M13 = m[13], M23 = m[14], M33 = m[15],
        };

        /// <summary>
        /// Half the diagonal of the selection rectangle, in metres, using a spherical approximation
        /// with radius WgsA.
        /// </summary>
        private static double RegionRadiusMetres(double[] bbox)
        {
            // bbox is read as two lat/lon corner pairs, [lat, lon, lat, lon], in either order.
            var (minLat, minLon, maxLat, maxLon) = (Math.Min(bbox[0], bbox[2]), Math.Min(bbox[1], bbox[3]), Math.Max(bbox[0], bbox[2]), Math.Max(bbox[1], bbox[3]));
            // For example, a 0.01° by 0.01° box at the equator gives dy ≈ dx ≈ 1113.2 m, a
            // diagonal of ≈ 1574.3 m and a radius of ≈ 787.2 m.
            double dy = (maxLat - minLat) * Math.PI / 180 * WgsA;
            // Longitude span shrinks by the cosine of the mid latitude.
            double dx = (maxLon - minLon) * Math.PI / 180 * WgsA * Math.Cos((minLat + maxLat) / 2.0 * Math.PI / 180);
            return 0.5 * Math.Sqrt(dy * dy + dx * dx);
        }

        /// <summary>Loose culling against the tile's OBB radius to the region sphere. Tile boxes are in
        /// tile-local coords; transform the centre by the (column-major) cumulative tile matrix.</summary>
        private static bool BoxIntersectsSphere(JArray box, double[] world, Vec3 centre, double radius)
        {
            // A 3D Tiles box holds the centre in entries 0 to 2 and three half-axis vectors in
            // entries 3 to 11.
            double cx = box[0].Value<double>(), cy = box[1].Value<double>(), cz = box[2].Value<double>();
            // The half-axis lengths are used as given in tile space; only the centre goes through
            // the world matrix below.
            double hx = Len(box[3], box[4], box[5]), hy = Len(box[6], box[7], box[8]), hz = Len(box[9], box[10], box[11]);
            // A bounding-sphere radius for the box; half-axes of lengths 3, 4 and 12 give 13.
            double radiusBox = Math.Sqrt(hx * hx + hy * hy + hz * hz);
            // Column-major multiply of the centre point with an implicit w of 1, so entries 12 to
            // 14 add the translation.
            double wx = world[0] * cx + world[4] * cy + world[8] * cz + world[12];
            double wy = world[1] * cx + world[5] * cy + world[9] * cz + world[13];
            double wz = world[2] * cx + world[6] * cy + world[10] * cz + world[14];
            double dx = wx - centre.X, dy = wy - centre.Y, dz = wz - centre.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz) <= radius + radiusBox;
        }

        /// <summary>
        /// Euclidean length of a vector given as three JSON numbers.
        /// </summary>
        private static double Len(JToken a, JToken b, JToken c)
        {
            double x = a.Value<double>(), y = b.Value<double>(), z = c.Value<double>();
            return Math.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>
        /// Looks for a layer by full path and adds a top-level one when none matches, returning the
        /// index either way.
        /// </summary>
        private static int GetOrCreateLayer(RhinoDoc doc, string name)
        {
            // UnsetIntIndex doubles as the not-found default and the value checked below.
            int idx = doc.Layers.FindByFullPath(name, RhinoMath.UnsetIntIndex);
            if (idx != RhinoMath.UnsetIntIndex) return idx;
            return doc.Layers.Add(new Rhino.DocObjects.Layer { Name = name, Color = System.Drawing.Color.SandyBrown });
        }

        /// <summary>
        /// Returns a hex hash of a sample of the bytes plus the length, used as a texture key and
        /// file name.
        /// </summary>
        private static string HashBytes(byte[] data)
        {
            // At most about 4096 bytes are sampled: a 10000-byte image gives stride 2 and 5000
            // sampled bytes.
            ulong h = 14695981039346656037; int stride = Math.Max(1, data.Length / 4096);
            // Each sampled byte is XORed in and then multiplied, wrapping silently in unchecked
            // ulong arithmetic.
            for (int i = 0; i < data.Length; i += stride) { h ^= data[i]; h *= 1099511628211; }
            // Mixing in the length keeps images that share every sampled byte but differ in size
            // apart.
            h ^= (ulong)data.Length;
            return h.ToString("x", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Picks a file extension from the image's leading bytes; anything unrecognised gets
        /// ".img".
        /// </summary>
        private static string ImageExt(byte[] b)
        {
            // Both checks test the length first, so short arrays never index out of range.
            if (b.Length >= 4 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return ".png";
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xD8) return ".jpg";
            return ".img";
        }

        /// <summary>
        /// Compared against the first four bytes of a download, read little-endian.
        /// </summary>
        private const uint GlbMagic = 0x46546C67; // 'glTF'

        /// <summary>
        /// One decoded primitive in document coordinates, with its base color image bytes or null
        /// when it has no usable texture.
        /// </summary>
        public sealed class TileMesh
        {
            public Rhino.Geometry.Mesh Mesh;
            public byte[] TextureImage;
        }
    }
}
