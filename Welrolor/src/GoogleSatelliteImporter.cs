/*
 * Downloads Google satellite tiles covering a latitude/longitude box and stitches them into one
 * PNG. DownloadStitched first opens a session, then orders the box corners and asks PickZoom for
 * the finest zoom whose tile span fits MaxTiles. It then fetches each Web-Mercator tile in
 * row-major order and draws it at its offset in a 256-pixel grid. Tiles that fail to download or
 * decode are skipped and leave grey gaps. The result records the zoom and the top-left tile index,
 * so callers can map mosaic pixels back to tile coordinates.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Welrolor;
using UI;

namespace Welrolor
{
    /// <summary>
    /// Google Map Tiles "Satellite Imagery" API.
    ///
    /// Flat satellite tiles are standard Web-Mercator z/x/y tiles. Each is
    /// fetched and stitched at its absolute tile offset so the image can be
    /// placed pixel-accurately.
    ///
    /// Google requires a session token (POST createSession), created once per
    /// stitched area and reused for every tile.
    /// </summary>
    public sealed class GoogleSatelliteImporter
    {
        private const string Host = "https://tile.googleapis.com";

        private readonly string _apiKey;
        private readonly HttpClient _http;
        /// <summary>
        /// Overwritten at the start of each DownloadStitched call and read by every tile URL in
        /// that call.
        /// </summary>
        private string _session;

        /// <summary>
        /// Caps the tile count, and so the mosaic size. For example, 64 tiles in an 8×8 grid give a
        /// 2048×2048 bitmap.
        /// </summary>
        public int MaxTiles { get; set; } = 64;
        /// <summary>
        /// Starting point of PickZoom's downward search.
        /// </summary>
        public int MaxZoom { get; set; } = 20;

        /// <summary>
        /// The HttpClient is only used here, never disposed by this class.
        /// </summary>
        public GoogleSatelliteImporter(string apiKey, HttpClient http)
        {
            _apiKey = apiKey;
            _http = http;
        }

        // bbox = [lat, lon, lat, lon] of two opposite corners (WGS84).
        public SatelliteResult DownloadStitched(double[] bbox, IProgress<ImportProgressInfo> progress, CancellationToken ct)
        {
            progress.Report(new ImportProgressInfo("Creating Google satellite session…", null));
            _session = CreateSession(ct);

            // Taking min and max lets the corners arrive in any order. For example, [10, 20, 5,
            // 25] gives lat 5..10 and lon 20..25.
            double latMin = Math.Min(bbox[0], bbox[2]);
            double latMax = Math.Max(bbox[0], bbox[2]);
            double lonMin = Math.Min(bbox[1], bbox[3]);
            double lonMax = Math.Max(bbox[1], bbox[3]);

            int zoom = PickZoom(lonMin, lonMax, latMin, latMax);

            int txMin = LonToTileX(lonMin, zoom);
            int txMax = LonToTileX(lonMax, zoom);
            // Tile rows grow southward, so the northern edge (latMax) gives the smaller row index.
            int tyMin = LatToTileY(latMax, zoom);
            int tyMax = LatToTileY(latMin, zoom);

            // The tile ranges are inclusive at both ends, hence the +1.
            int tilesX = txMax - txMin + 1;
            int tilesY = tyMax - tyMin + 1;

            // Mosaic pixel (c·256, r·256) is the top-left of tile (txMin+c, tyMin+r).
            var mosaic = new Bitmap(tilesX * 256, tilesY * 256, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                using (var g = Graphics.FromImage(mosaic))
                {
                    // This grey shows through wherever a tile is missing or undecodable.
                    g.Clear(Color.DimGray);
                    int total = tilesX * tilesY;
                    int done = 0;

                    for (int r = 0; r < tilesY; r++)
                        for (int c = 0; c < tilesX; c++)
                        {
                            ct.ThrowIfCancellationRequested();
                            // The count includes tiles that later fail. For example, the 3rd of 12
                            // tiles reports 0.25.
                            done++;
                            progress.Report(new ImportProgressInfo($"Downloading satellite tiles {done}/{total}…", (double)done / total));

                            int tx = txMin + c;
                            int ty = tyMin + r;

                            byte[] bytes;
                            // Cancellation is rethrown only when this token asked for it. Any
                            // other failure, including a non-success status from GetBytes, skips
                            // the tile.
                            try
                            {
                                bytes = GetBytes($"{Host}/v1/2dtiles/{zoom}/{tx}/{ty}?session={_session}&key={_apiKey}", ct);
                            }
                            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                            catch { continue; } // missing tile — leave the gap

                            // Bytes that are not a decodable image are ignored, leaving the grey
                            // background.
                            try
                            {
                                using (var ms = new System.IO.MemoryStream(bytes))
                                using (var img = Image.FromStream(ms))
                                    g.DrawImage(img, c * 256, r * 256, 256, 256);
                            }
                            catch { }
                        }
                }

                // The finally block disposes the bitmap after encoding, whether the method returns
                // or throws.
                using (var ms = new System.IO.MemoryStream())
                {
                    mosaic.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    // TxMin, TyMin and Zoom let a caller place the PNG in tile space.
                    return new SatelliteResult
                    {
                        Png = ms.ToArray(),
                        Zoom = zoom,
                        TxMin = txMin, TyMin = tyMin, TilesX = tilesX, TilesY = tilesY,
                    };
                }
            }
            finally { mosaic.Dispose(); }
        }

        // -------------------------------------------------
        // Session
        // -------------------------------------------------
        private string CreateSession(CancellationToken ct)
        {
            const string body = "{\"mapType\":\"satellite\",\"language\":\"en-US\",\"region\":\"us\"}";
            using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            // Blocks synchronously on the async call. A non-success status throws
            // HttpRequestException on the next line.
            using var res = _http.PostAsync($"{Host}/v1/createSession?key={_apiKey}", content, ct).GetAwaiter().GetResult();
            res.EnsureSuccessStatusCode();

            string json = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // A missing or empty "session" value is turned into an explicit error, so no tile
            // request is sent without a token.
            var token = (string)JObject.Parse(json)["session"];
            if (string.IsNullOrEmpty(token))
                throw new InvalidOperationException("Google returned no satellite session token.");
            return token;
        }

        // Pick the finest zoom whose tile count still fits MaxTiles.
        private int PickZoom(double lonMin, double lonMax, double latMin, double latMax)
        {
            // Each lower zoom roughly halves the span on both axes. The first zoom that fits wins.
            for (int z = MaxZoom; z >= 1; z--)
            {
                int spanX = LonToTileX(lonMax, z) - LonToTileX(lonMin, z) + 1;
                int spanY = LatToTileY(latMin, z) - LatToTileY(latMax, z) + 1;
                // The product is taken as long because spans at high zoom can be large enough to
                // overflow int.
                if ((long)spanX * spanY <= MaxTiles) return z;
            }
            // Reached only when even zoom 1, at most 2×2 tiles, exceeds MaxTiles, for example when
            // MaxTiles < 4.
            return 1;
        }

        private byte[] GetBytes(string url, CancellationToken ct)
        {
            using var response = _http.GetAsync(url, ct).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Linear in longitude. For example, lon 0 at zoom 1 gives (180/360)·2 = 1, so column 1.
        /// </summary>
        private static int LonToTileX(double lon, int zoom) =>
            (int)Math.Floor((lon + 180.0) / 360.0 * (1 << zoom));

        private static int LatToTileY(double lat, int zoom)
        {
            double rad = lat * Math.PI / 180.0;
            // Web-Mercator row from ln(tan + sec). At lat 0, ln(0 + 1) = 0, giving 0.5·2^zoom, so
            // row 1 at zoom 1.
            return (int)Math.Floor((1.0 - Math.Log(Math.Tan(rad) + 1.0 / Math.Cos(rad)) / Math.PI) / 2.0 * (1 << zoom));
        }

        // -------------------------------------------------
        // Result
        // -------------------------------------------------
        public sealed class SatelliteResult
        {
            /// <summary>
            /// The stitched mosaic encoded as PNG, TilesX·256 by TilesY·256 pixels.
            /// </summary>
            public byte[] Png;
            public int Zoom;
            /// <summary>
            /// The tile indices of the mosaic's top-left tile at Zoom.
            /// </summary>
            public int TxMin, TyMin;
            public int TilesX, TilesY;
        }
    }
}
