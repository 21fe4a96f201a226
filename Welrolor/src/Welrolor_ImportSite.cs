/*
 * Imports a real-world site into the active Rhino document. The user picks an import mode and an
 * area, either on a map view or by typing a centre and radius. The command then follows one of
 * three paths: OpenStreetMap vectors with optional extruded buildings, road bands and Terrain-RGB
 * terrain; Google Photorealistic 3D Tiles aligned to UTM and shifted onto sampled terrain; or a
 * Google 2D satellite image on a flat or terrain-draped mesh. Each path projects WGS84 lat/lon
 * through a UTM frame built at the bbox centre, giving either true easting/northing or
 * centre-relative offsets, scaled to model units. Downloads and parsing run inside Task.Run within
 * a progress dialog, and the document is edited in the dialog callback after those tasks finish.
 * The bbox array is ordered {minLat, minLon, maxLat, maxLon} throughout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using OsmSharp;
using OsmSharp.Streams;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.UI;
using UI;

namespace Welrolor
{
    /// <summary>
    /// Rhino command whose static helpers share one HttpClient, a layer cache and the list of
    /// buildings created by the last OSM build; nothing here holds per-run state apart from those
    /// static fields and locals passed between the helpers.
    /// </summary>
    public class Welrolor_ImportSite : Rhino.Commands.Command
    {
        // HttpClient can be reused across every request of the plugin
        private static readonly HttpClient _http = CreateHttpClient();
        // Replace with your own token from mapbox.com
        private const string MapboxToken = "YOUR_MAPBOX_TOKEN_HERE";
        // Replace with your own Google Map Tiles API key
        private const string GoogleMapsApiKey = "YOUR_GOOGLE_MAPS_API_KEY_HERE";

        /// <summary>
        /// Extrusions (or fallback polylines) created by BuildSite, stored with their footprint and
        /// scaled height; PlaceBuildingsOnTerrain reads the ids back to move each object onto the
        /// terrain. BuildSite replaces the list with a new one at the start of each OSM import.
        /// </summary>
        private static List<(Guid id, Polyline pl, double height)> _buildingObjects =
            new List<(Guid id, Polyline pl, double height)>();

        /// <summary>
        /// Name under which Rhino registers and runs the command.
        /// </summary>
        public override string EnglishName => "Welrolor_ImportSite";

        private static HttpClient CreateHttpClient()
        {
            // The 120 s client timeout is an outer limit; Overpass requests use their own linked
            // 35 s token, which fires first, while terrain and OSM API calls rely on this timeout
            // and the dialog token.
            var h = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            // Every request made through the shared client sends this User-Agent, which public
            // tile and OSM endpoints expect.
            h.DefaultRequestHeaders.UserAgent.ParseAdd(
                "Welrolor-Rhino-Plugin/1.2 (support@plugin.example)");
            return h;
        }

        // Main entry point
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // License gate runs before any dialog is shown or any stored extent is read.
            if (!ShapePlugin.LicenseCheck) 
                return Result.Failure;

            // Restore the site extent stored with this document.
            SiteExtent.LoadFromDocument(doc);

            // Choose an import mode / data type first (OSM, Google 3D Tiles, or
            // Google 2D satellite), then pick the area on the matching map.
            var modeDlg = new ImportModeDialog();
            // The mode dialog is modal, so its Result is read only after the user closes it.
            modeDlg.ShowModal(RhinoEtoApp.MainWindow);
            // A null Result means the dialog was closed without choosing a mode, which ends the
            // command as a failure.
            if (modeDlg.Result == null) return Result.Failure;
            var siteMode = modeDlg.Result.Value;

            double[] bbox;
            double lat, lon;
            bool georef, export3D, importTerrain;
            int terrainZoom;

            // Try the map view first; fall back to manual if Mapbox token missing
            if (TryGetBBoxFromMap(siteMode, out bbox, out lat, out lon,
                out georef, out export3D, out importTerrain, out terrainZoom))
            {
                // Logs the chosen bbox with six decimals, about 0.1 m in latitude, together with
                // the mode.
                RhinoApp.WriteLine($"BBox: ({bbox[0]:F6},{bbox[1]:F6},{bbox[2]:F6},{bbox[3]:F6})  Mode={siteMode}");
            }
            else
            {
                // Manual centre + radius fallback
                double mLat = 0, mLon = 0, radiusM = 500;
                // The manual path starts from latitude 0, longitude 0 and 500 m; any cancelled
                // prompt ends the command.
                if (RhinoGet.GetNumber("Latitude", false, ref mLat) != Result.Success)
                    return Result.Failure;
                if (RhinoGet.GetNumber("Longitude", false, ref mLon) != Result.Success)
                    return Result.Failure;
                // The two extra arguments bound the radius between 50 and 10000 metres.
                if (RhinoGet.GetNumber("Radius (m)", false, ref radiusM, 50, 10000) != Result.Success)
                    return Result.Failure;
                // On this path terrainZoom still holds the default of 14 that TryGetBBoxFromMap
                // assigned before it returned false, and georef stays false.
                bbox = BBoxFromCentreRadius(mLat, mLon, radiusM);
            }
            // Clamped again so a zoom from either path is within TerrainConfig's range before it
            // is stored and used.
            terrainZoom = TerrainConfig.ClampZoom(terrainZoom);

            // Remember the extent so the GH component remembers it next time too.
            SiteExtent.Set(doc, bbox, georef, terrainZoom);

            // Google 3D Tiles have no coverage in mainland China, so don't
            // even attempt it there - just import OSM.
            if (siteMode == SiteImportMode.GoogleTiles3D
                && ChinaRegion.IsBBoxInMainlandChina(bbox))
            {
                // A 3D Tiles selection inside mainland China is rewritten to the OSM
                // buildings-plus-terrain mode before the option switch below, so that switch then
                // turns 3D and terrain on.
                RhinoApp.WriteLine(
                    "Google Photorealistic 3D Tiles are not served in mainland China; " +
                    "switching to 3D Buildings + Topography (OSM).");
                // Later steps read siteMode, so this reassignment switches the whole run to the
                // OSM path.
                siteMode = SiteImportMode.Osm2D3D;
            }

            // Resolve options for the OSM path from the chosen mode (the map view
            // may have ticked the matching boxes itself, but keep this consistent).
            switch (siteMode)
            {
                // GoogleTiles3D has no case, so export3D and importTerrain keep the map values;
                // the 3D Tiles path ignores both.
                case SiteImportMode.Osm2D:
                    export3D = false; importTerrain = false; break;
                case SiteImportMode.Osm2D3D:
                    export3D = true; importTerrain = true; break;
                case SiteImportMode.GoogleSatellite2D:
                    // satellite needs no OSM geometry
                    export3D = false; importTerrain = false; break;
            }

            // Owner window for the progress dialogs on every path.
            var parent = RhinoEtoApp.MainWindow;

            // Google Photorealistic 3D Tiles path
            if (siteMode == SiteImportMode.GoogleTiles3D)
                return RunPhotorealistic(doc, bbox, georef, parent);

            // Google 2D satellite path
            if (siteMode == SiteImportMode.GoogleSatellite2D)
                return RunSatellite2D(doc, bbox, georef, parent);

            // OSM path
            return RunOsmImport(doc, bbox, georef, export3D, importTerrain, terrainZoom, parent);
        }

        /// <summary>UTM zone transform + origin + this site's grid convergence and scale.</summary>
        private sealed class UtmFrame
        {
            /// <summary>
            /// WGS84 to UTM transform for the zone chosen from the bbox centre; it takes (lon, lat)
            /// and returns (easting, northing) in metres.
            /// </summary>
            public ICoordinateTransformation Transform;
            /// <summary>
            /// Easting and northing of the bbox centre in metres; subtracted from every projected
            /// point when the output is not georeferenced.
            /// </summary>
            public double[] OriginUtm;
            public int Zone;
            public bool Northern;
            /// <summary>
            /// Centre used both as the UTM origin and as the earth anchor latitude/longitude.
            /// </summary>
            public double Lat0;   // site centre (WGS84 degrees)
            public double Lon0;
            /// <summary>
            /// Positive when a step due north moves towards positive easting in the grid;
            /// SetEarthAnchor and the 3D Tiles transform both rotate by it.
            /// </summary>
            public double Convergence;   // UTM grid north rotation (rad), at origin
            /// <summary>
            /// Near the central meridian this is about 0.9996 and grows away from it; the 3D Tiles
            /// transform multiplies X and Y by it.
            /// </summary>
            public double ScaleFactor;   // UTM grid scale factor k at origin
        }

        /// <summary>Terrain-RGB tiles decoded into one grid, sampled by lat/lon.</summary>
        private sealed class TerrainSampler
        {
            /// <summary>
            /// Elevations in metres, indexed [x, y] with x growing east and y growing south from
            /// the northern edge of the tile block; cells of tiles that were never decoded stay 0.
            /// </summary>
            private double[,] _elev;
            private int _w;
            private int _h;
            private double _lonMin;
            private double _lonMax;
            private double _latMin;
            private double _latMax;

            /// <summary>
            /// Lays out every tile key on one pixel grid and decodes each PNG into its 256x256
            /// slot. Example: keys (10,20) and (11,20) give a 512x256 grid, with tile 11 written at
            /// x offset 256.
            /// </summary>
            public static TerrainSampler Build(Dictionary<(int tx, int ty), byte[]> tiles, int zoom)
            {
                // A null or empty tile set yields no sampler, so callers must handle null.
                if (tiles == null || tiles.Count == 0) return null;

                int txMin = int.MaxValue, txMax = int.MinValue;
                int tyMin = int.MaxValue, tyMax = int.MinValue;
                foreach (var key in tiles.Keys)
                {
                    if (key.tx < txMin) txMin = key.tx;
                    if (key.tx > txMax) txMax = key.tx;
                    if (key.ty < tyMin) tyMin = key.ty;
                    if (key.ty > tyMax) tyMax = key.ty;
                }
                if (txMin > txMax || tyMin > tyMax) return null;

                int w = (txMax - txMin + 1) * 256;
                int h = (tyMax - tyMin + 1) * 256;
                var elev = new double[w, h];
                bool decodedAny = false;
                // A tile that throws while decoding is skipped, leaving its cells at 0; one good
                // tile is enough to return a sampler.
                foreach (var kv in tiles)
                {
                    try
                    {
                        if (DecodeTerrainTileInto(kv.Value, elev,
                            (kv.Key.tx - txMin) * 256, (kv.Key.ty - tyMin) * 256, w, h))
                            decodedAny = true;
                    }
                    catch (Exception) { }
                }
                // If no tile decoded, the result is null rather than a grid of zeros.
                if (!decodedAny) return null;

                // Bounds come from tile edges: the west edge of txMin, the east edge of txMax+1,
                // the north edge from tyMin and the south edge from tyMax+1, since tile Y grows
                // southward.
                return new TerrainSampler
                {
                    _elev = elev,
                    _w = w,
                    _h = h,
                    _lonMin = TileXToLon(txMin, zoom),
                    _lonMax = TileXToLon(txMax + 1, zoom),
                    _latMax = TileYToLat(tyMin, zoom),
                    _latMin = TileYToLat(tyMax + 1, zoom)
                };
            }

            /// <summary>
            /// Maps lat/lon linearly onto the grid and bilinear-samples it. Example: with a 512-px
            /// grid spanning 0.02 deg of longitude, a point 0.005 deg east of _lonMin gives fx =
            /// 128.
            /// </summary>
            public double SampleMetres(double lat, double lon)
            {
                double fx = (lon - _lonMin) / (_lonMax - _lonMin) * _w;
                // Y is measured down from the north edge, matching the row order used by the
                // decoder.
                double fy = (_latMax - lat) / (_latMax - _latMin) * _h;
                return SampleElevation(_elev, _w, _h, fx, fy);
            }
        }

        /// <summary>OSM elements and terrain tiles fetched off the UI thread.</summary>
        private sealed class PreparedSiteData
        {
            /// <summary>
            /// Null when the online download failed and the caller must ask for a local file.
            /// </summary>
            public List<OsmGeo> Osm;
            /// <summary>
            /// Raw Terrain-RGB PNG bytes keyed by tile x/y; null when terrain was not requested.
            /// </summary>
            public Dictionary<(int tx, int ty), byte[]> TerrainTiles;
            /// <summary>
            /// Set by PrepareSiteData when every online source failed; the caller then shows a file
            /// dialog and re-runs preparation from a local extract.
            /// </summary>
            public bool NeedsLocalFile;
        }

        /// <summary>
        /// Picks the 6-degree UTM zone from the bbox centre and measures convergence and scale
        /// there. Example: centre longitude 13.4 gives floor(193.4 / 6) + 1 = 33, and a centre
        /// latitude of 0 or more selects the northern hemisphere.
        /// </summary>
        private static UtmFrame BuildUtmFrame(double[] bbox)
        {
            double cLat = (bbox[0] + bbox[2]) / 2;
            double cLon = (bbox[1] + bbox[3]) / 2;
            int zone = (int)Math.Floor((cLon + 180) / 6) + 1;
            bool northern = cLat >= 0;

            var ctf = new CoordinateTransformationFactory();
            var transform = ctf.CreateFromCoordinateSystems(
                GeographicCoordinateSystem.WGS84,
                ProjectedCoordinateSystem.WGS84_UTM(zone, northern));

            // ProjNet expects (lon, lat) order; the result is the centre's easting/northing used
            // as the origin.
            double[] o = transform.MathTransform.Transform(new double[] { cLon, cLat });

            // Convergence: angle between grid north and true north at the site,
            // from the UTM displacement of a small northward step.
            double[] a = transform.MathTransform.Transform(new double[] { cLon, cLat + 0.001 });
            double dE = a[0] - o[0];
            double dN = a[1] - o[1];
            // atan2(dE, dN) is the angle of true north measured from grid north. A displacement
            // entirely along northing gives 0, and any easting component makes the angle positive
            // or negative.
            double conv = Math.Atan2(dE, dN);

            // Scale factor k: UTM length of that step over its ellipsoidal (ECEF) length.
            Point3d ecef0 = GeodeticToEcef(cLat, cLon, 0);
            // The same 0.001 degree step is measured on the ellipsoid, so the scale factor
            // compares equal geodesic steps.
            Point3d ecef1 = GeodeticToEcef(cLat + 0.001, cLon, 0);
            double ecefLen = ecef0.DistanceTo(ecef1);        // ~111 m for 0.001 deg of latitude
            double utmLen = Math.Sqrt(dE * dE + dN * dN);
            // k = UTM length / ellipsoid length of that step; the guard falls back to 1 if the two
            // ECEF points coincide.
            double k = ecefLen > 0 ? utmLen / ecefLen : 1.0;

            return new UtmFrame
            {
                Transform = transform,
                OriginUtm = o,
                Zone = zone,
                Northern = northern,
                Lat0 = cLat,
                Lon0 = cLon,
                Convergence = conv,
                ScaleFactor = k
            };
        }

        /// <summary>WGS84 geodetic -> ECEF (metres).</summary>
        private static Point3d GeodeticToEcef(double latDeg, double lonDeg, double h)
        {
            // WGS84 semi-major axis (m) and flattening; e2 is the squared first eccentricity.
            const double a = 6378137.0;
            const double f = 1.0 / 298.257223563;
            const double e2 = f * (2.0 - f);
            double lat = latDeg * Math.PI / 180.0;
            double lon = lonDeg * Math.PI / 180.0;
            double s = Math.Sin(lat), co = Math.Cos(lat);
            double so = Math.Sin(lon), cn = Math.Cos(lon);
            // Prime-vertical radius of curvature at this latitude, which grows towards the poles.
            double n = a / Math.Sqrt(1.0 - e2 * s * s);
            // Standard geodetic-to-ECEF formula; the Z term uses n(1 - e2) because the ellipsoid
            // is flattened along the polar axis.
            return new Point3d((n + h) * co * cn,
                               (n + h) * co * so,
                               (n * (1.0 - e2) + h) * s);
        }

        /// <summary>Anchors the document to the site centre, rotated by the grid convergence.</summary>
        private static void SetEarthAnchor(RhinoDoc doc, UtmFrame frame, bool georef, double unitScale)
        {
            // Failures are only logged, so a bad anchor never aborts an import that already added
            // geometry.
            try
            {
                // Rotation from UTM grid to true north at this site (convergence)
                double conv = frame.Convergence;
                // Model point that matches the site centre: its scaled UTM coordinates when
                // georeferenced, otherwise the origin, because centre-relative output puts the
                // centre there.
                Point3d basePoint = georef
                    ? new Point3d(frame.OriginUtm[0] * unitScale, frame.OriginUtm[1] * unitScale, 0)
                    : Point3d.Origin;

                var anchor = new EarthAnchorPoint
                {
                    EarthBasepointLatitude  = frame.Lat0,
                    EarthBasepointLongitude = frame.Lon0,
                    EarthBasepointElevation = 0,
                    ModelBasePoint = basePoint,
                    ModelEast  = new Vector3d(Math.Cos(conv), -Math.Sin(conv), 0),
                    ModelNorth = new Vector3d(Math.Sin(conv),  Math.Cos(conv), 0)
                };
                doc.EarthAnchorPoint = anchor;
                RhinoApp.WriteLine(
                    $"Earth anchor set: {frame.Lat0:F6}, {frame.Lon0:F6}  " +
                    $"(UTM {frame.Zone}{(frame.Northern ? "N" : "S")}, " +
                    $"convergence {conv * 180 / Math.PI:F3} deg, k={frame.ScaleFactor:F6})");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Could not set earth anchor point: " + ex.Message);
            }
        }

        /// <summary>OSM 2D / 2D+3D path.</summary>
        private static Result RunOsmImport(
            RhinoDoc doc, double[] bbox, bool georef, bool export3D, bool importTerrain, int terrainZoom, Eto.Forms.Window parent)
        {
            // Assigned inside the dialog callback and read again there after each await.
            PreparedSiteData prepared = null;

            // Work runs under ImportProgressDialog, whose token ct is passed to every download
            // step; its boolean result decides Success or Failure.
            bool ok = ImportProgressDialog.Run(parent, "Importing site",
                async (progress, ct) =>
                {
                    // Download and parse on a thread-pool thread (no UI).
                    prepared = await Task.Run(() => PrepareSiteData(bbox, importTerrain, terrainZoom, progress, ct), ct);

                    // Overpass/OSM-API down: ask for a local extract
                    // and re-run preparation with it.
                    if (prepared != null && prepared.NeedsLocalFile)
                    {
                        // Shown only after online preparation reported NeedsLocalFile; both OSM
                        // XML and PBF extracts are offered.
                        var fileDlg = new Rhino.UI.OpenFileDialog
                        {
                            Title = "Online OSM unavailable - select a local extract",
                            Filter = "OSM data (*.pbf;*.osm)|*.pbf;*.osm"
                        };
                        // Dismissing the file dialog throws a cancellation so the dialog's work
                        // ends the same way as a user cancel.
                        if (!fileDlg.ShowOpenDialog())
                            throw new OperationCanceledException();

                        // The file name is copied to a local before the background task captures
                        // it.
                        var localPath = fileDlg.FileName;
                        prepared = await Task.Run(
                            () => PrepareSiteDataFromLocal(localPath, bbox, importTerrain, terrainZoom, progress, ct), ct);
                    }

                    // Covers three outcomes: the local read returned null, the parsed list is
                    // empty, or no source produced data. In each case nothing is added to the
                    // document.
                    if (prepared == null || prepared.Osm == null || prepared.Osm.Count == 0)
                    {
                        RhinoApp.WriteLine("No OSM data to import.");
                        return;
                    }

                    progress.Report(new ImportProgressInfo("Building site…", null));
                    // Yields once so the continuation resumes after the progress report has been
                    // posted, before the long synchronous build.
                    await Task.Delay(1);

                    // Runs on the UI thread.
                    BuildSite(doc, bbox, prepared, georef, export3D, importTerrain, terrainZoom);
                    // BuildSite adds objects without redrawing, so the views are refreshed once
                    // here.
                    doc.Views.Redraw();
                });

            return ok ? Result.Success : Result.Failure;
        }

        /// <summary>Google Photorealistic 3D Tiles path (live streaming).</summary>
        private static Result RunPhotorealistic(
            RhinoDoc doc, double[] bbox, bool georef, Eto.Forms.Window parent)
        {
            // Widen the lat/lon query window by a margin in metres.
            double[] ExpandBBoxMetres(double[] b, double metres)
            {
                // Accepts either corner order and returns {minLat, minLon, maxLat, maxLon} grown
                // by the margin on every side.
                double minLat = Math.Min(b[0], b[2]);
                double maxLat = Math.Max(b[0], b[2]);
                double minLon = Math.Min(b[1], b[3]);
                double maxLon = Math.Max(b[1], b[3]);
                double midLat = (minLat + maxLat) * 0.5;
                // Metres to degrees on a sphere of the WGS84 equatorial radius. Example: 250 m
                // gives about 0.002246 deg of latitude, and at 60 deg latitude the cosine doubles
                // the longitude margin to about 0.004492 deg.
                double dLat = metres / 6378137.0 * 180.0 / Math.PI;
                double dLon = metres / (6378137.0 * Math.Cos(midLat * Math.PI / 180.0)) * 180.0 / Math.PI;
                return new[] { minLat - dLat, minLon - dLon, maxLat + dLat, maxLon + dLon };
            }

            // Both Google paths refuse to run on an empty key or the default text and return
            // Nothing rather than Failure.
            string photoKey = GoogleMapsApiKey;
            if (string.IsNullOrWhiteSpace(photoKey) ||
                photoKey == "YOUR_GOOGLE_MAPS_API_KEY_HERE")
            {
                RhinoApp.WriteLine(
                    "Google Photorealistic 3D Tiles need a Map Tiles API key.");
                RhinoApp.WriteLine(
                    "Set Constants.GOOGLE_MAPS_API_KEY and enable \"Map Tiles API\" in Google Cloud.");
                return Result.Nothing;
            }

            // Factor from metres to model units. Example: it is 1000 in a millimetre document, so
            // every metre-based length below is multiplied by it.
            double unitScale = RhinoMath.UnitScale(
                UnitSystem.Meters, doc.ModelUnitSystem);
            // The same frame later drives tile rotation, the vertical datum samples and the earth
            // anchor.
            var frame = BuildUtmFrame(bbox);
            double lat0 = frame.Lat0, lon0 = frame.Lon0;

            // Download with a 250 m margin around the selection
            var downloadBbox = ExpandBBoxMetres(bbox, 250);
            // The importer receives the shared HttpClient and is given the site centre and unit
            // scale for building its meshes.
            var importer = new GooglePhotorealisticTilesImporter(photoKey, _http);
            List<GooglePhotorealisticTilesImporter.TileMesh> geom = null;
            // Set inside the dialog callback and read after the dialog returns to decide on the
            // satellite-on-terrain fallback.
            bool noCoverage = false;

            // Local east/north (model units) of a lat/lon relative to the site centre.
            Point3d ToLocalEnu(double lat, double lon)
            {
                // Projects the ECEF difference between a point and the centre onto the local east
                // and north unit vectors at the centre. The up component is dropped, so the result
                // is a flat (x, y) in model units.
                Point3d origin = GeodeticToEcef(lat0, lon0, 0);
                Point3d p = GeodeticToEcef(lat, lon, 0);
                double phi = lat0 * Math.PI / 180.0;
                double lambda = lon0 * Math.PI / 180.0;
                double sinPhi = Math.Sin(phi), cosPhi = Math.Cos(phi);
                double sinLam = Math.Sin(lambda), cosLam = Math.Cos(lambda);
                var east = new Vector3d(-sinLam, cosLam, 0);
                // Local north in ECEF is (-sin phi cos lambda, -sin phi sin lambda, cos phi); at
                // the equator and lon 0 it is (0, 0, 1).
                var north = new Vector3d(-sinPhi * cosLam, -sinPhi * sinLam, cosPhi);
                var delta = new Vector3d(p.X - origin.X, p.Y - origin.Y, p.Z - origin.Z);
                double x = Vector3d.Multiply(delta, east) * unitScale;
                double y = Vector3d.Multiply(delta, north) * unitScale;
                return new Point3d(x, y, 0);
            }

            // Keep only tile meshes whose bounding box overlaps the selected area (plus 5 m).
            List<GooglePhotorealisticTilesImporter.TileMesh> FilterGoogleTilesToSite(
                List<GooglePhotorealisticTilesImporter.TileMesh> tiles, double[] selectedBBox, CancellationToken token)
            {
                // Builds the cull box in the same centre-relative metric frame used for the
                // importer call, before any UTM rotation is applied.
                double minLat = Math.Min(selectedBBox[0], selectedBBox[2]);
                double maxLat = Math.Max(selectedBBox[0], selectedBBox[2]);
                double minLon = Math.Min(selectedBBox[1], selectedBBox[3]);
                double maxLon = Math.Max(selectedBBox[1], selectedBBox[3]);

                // All four corners are converted because a lat/lon rectangle is not axis-aligned
                // in the local frame; the min/max below enclose all of them.
                Point3d p0 = ToLocalEnu(minLat, minLon);
                Point3d p1 = ToLocalEnu(minLat, maxLon);
                Point3d p2 = ToLocalEnu(maxLat, maxLon);
                Point3d p3 = ToLocalEnu(maxLat, minLon);

                double xMin = Math.Min(Math.Min(p0.X, p1.X), Math.Min(p2.X, p3.X));
                double xMax = Math.Max(Math.Max(p0.X, p1.X), Math.Max(p2.X, p3.X));
                double yMin = Math.Min(Math.Min(p0.Y, p1.Y), Math.Min(p2.Y, p3.Y));
                double yMax = Math.Max(Math.Max(p0.Y, p1.Y), Math.Max(p2.Y, p3.Y));

                // A 5 m margin keeps tiles whose edges only graze the selection.
                double margin = unitScale * 5.0;
                xMin -= margin;
                xMax += margin;
                yMin -= margin;
                yMax += margin;

                var kept = new List<GooglePhotorealisticTilesImporter.TileMesh>();
                foreach (var tile in tiles)
                {
                    // Each tile checks the token so a long filter can be cancelled.
                    token.ThrowIfCancellationRequested();
                    // Null or empty meshes are dropped here, before any bounding-box work.
                    if (tile == null || tile.Mesh == null || tile.Mesh.Vertices.Count == 0 || tile.Mesh.Faces.Count == 0)
                        continue;
                    var tileBox = tile.Mesh.GetBoundingBox(true);
                    // Only X/Y overlap is tested; a tile overlapping even partly is kept whole,
                    // not trimmed.
                    bool outside = tileBox.Max.X < xMin || tileBox.Min.X > xMax ||
                                   tileBox.Max.Y < yMin || tileBox.Min.Y > yMax;
                    if (!outside) kept.Add(tile);
                }
                RhinoApp.WriteLine($"Google 3D tile bbox cull: {tiles.Count} input mesh(es), {kept.Count} kept.");
                return kept;
            }

            // Rotate by -convergence, scale by k and, if georeferenced, move to true easting/northing.
            Transform BuildGoogleTilesUtmTransform()
            {
                double conv = frame.Convergence;
                double k = frame.ScaleFactor;
                // The rotation by -conv turns the centre's true-north frame into UTM grid
                // orientation about the model origin.
                Transform rotation = Transform.Rotation(-conv, Vector3d.ZAxis, Point3d.Origin);
                Transform scale = Transform.Identity;
                // Only X and Y are scaled by k; heights keep their metric values.
                scale.M00 = k;
                scale.M11 = k;
                // Transform products apply right to left, so each mesh is rotated first and then
                // scaled; the georef translation below is applied last.
                Transform xf = scale * rotation;
                if (georef)
                    xf = Transform.Translation(frame.OriginUtm[0] * unitScale, frame.OriginUtm[1] * unitScale, 0) * xf;
                return xf;
            }

            // All download, filtering and transform work happens inside this callback; noCoverage
            // tells the caller afterwards whether to fall back.
            bool ok = ImportProgressDialog.Run(parent,
                "Importing Google 3D Tiles",
                async (progress, ct) =>
                {
                    try
                    {
                        // Downloads using the expanded box, so tiles just outside the selection
                        // arrive and are culled later.
                        geom = await Task.Run(() =>
                            importer.DownloadAndBuild(
                                downloadBbox, lat0, lon0, unitScale,
                                progress, ct), ct);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown first so it is never mistaken for a lack of
                        // coverage.
                        throw;
                    }
                    catch (Exception ex) when (MentionsNoCoverage(ex))
                    {
                        // No tiles intersect this area: flag for fallback
                        noCoverage = true;
                        // Exceptions whose chain mentions missing tile coverage end the callback
                        // quietly and trigger the fallback; other exceptions are not caught here.
                        return;
                    }

                    // An empty result is treated the same as an explicit no-coverage error.
                    if (geom == null || geom.Count == 0)
                    {
                        // Google serves no geometry here: flag for fallback
                        noCoverage = true;
                        return;
                    }

                    progress.Report(new ImportProgressInfo(
                        "Filtering Google 3D tiles…", null));
                    // Filtering runs in the background with the original bbox, not the 250 m
                    // expanded one.
                    geom = await Task.Run(() => FilterGoogleTilesToSite(geom, bbox, ct), ct);
                    // If the cull removed every mesh, the fallback path runs instead.
                    if (geom == null || geom.Count == 0)
                    {
                        noCoverage = true;
                        return;
                    }

                    progress.Report(new ImportProgressInfo("Georeferencing tiles…", null));

                    // Built once and applied to every remaining mesh.
                    Transform toUtm = BuildGoogleTilesUtmTransform();

                    await Task.Run(() =>
                    {
                        foreach (var tm in geom)
                        {
                            ct.ThrowIfCancellationRequested();
                            // Meshes are transformed in place, so later steps see UTM-aligned
                            // geometry.
                            tm?.Mesh?.Transform(toUtm);
                        }
                    }, ct);

                    RhinoApp.WriteLine(
                        $"Google 3D tiles aligned to UTM {frame.Zone}{(frame.Northern ? "N" : "S")} " +
                        $"(convergence {frame.Convergence * 180 / Math.PI:F3} deg, k={frame.ScaleFactor:F6}, " +
                        $"{(georef ? "true easting/northing" : "origin-relative")}).");

                    // Measure the tiles' height offset against the terrain at the same
                    // points and shift the tiles by that amount onto the terrain.
                    progress.Report(new ImportProgressInfo(
                        "Matching vertical datum…", null));
                    // Chooses the finest zoom up to 14 whose tiles over the bbox number six or
                    // fewer.
                    int vertZoom = PickTerrainZoom(bbox, 14, 6);
                    var terrainTiles = await Task.Run(
                        () => DownloadTerrainTiles(bbox, vertZoom, progress, ct), ct);
                    // Null if no terrain tile downloaded or decoded.
                    var sampler = TerrainSampler.Build(terrainTiles, vertZoom);

                    if (sampler == null)
                    {
                        RhinoApp.WriteLine("[G3DTiles] No terrain available for vertical matching - " +
                                           "tiles left on ellipsoidal heights.");
                    }
                    else
                    {
                        // Returns model units, because both the ray hits and the scaled terrain
                        // height are in model units; NaN when it cannot measure.
                        double vOffset = await Task.Run(() =>
                            EstimateVerticalOffset(geom, sampler, frame, bbox, georef, unitScale, ct), ct);

                        // NaN, infinity and near-zero offsets leave the tiles as they are.
                        if (RhinoMath.IsValidDouble(vOffset) && Math.Abs(vOffset) > 1e-9)
                        {
                            // A positive offset means the tiles sit above the terrain, so they
                            // move down by it. Example: an offset of 30 m in a metre model lowers
                            // every mesh by 30.
                            var verticalXf = Transform.Translation(0, 0, -vOffset);
                            foreach (var tm in geom)
                            {
                                ct.ThrowIfCancellationRequested();
                                tm?.Mesh?.Transform(verticalXf);
                            }
                            // Divides by unitScale so the log reports metres whatever the model
                            // unit.
                            RhinoApp.WriteLine(
                                $"Google 3D tiles shifted {-vOffset / unitScale:F2} m vertically onto the terrain " +
                                $"(measured ellipsoid-to-terrain offset {vOffset / unitScale:F2} m).");
                        }
                        else
                        {
                            RhinoApp.WriteLine("[G3DTiles] Vertical offset could not be measured - tiles left as downloaded.");
                        }
                    }

                    progress.Report(new ImportProgressInfo(
                        $"Adding {geom.Count} meshes…", null));
                    await Task.Delay(1);
                    // Adds the processed meshes in one call after the vertical shift.
                    importer.AddToDocument(doc, geom);

                    // Tiles are now world-aligned: anchor the model to the site.
                    SetEarthAnchor(doc, frame, georef, unitScale);

                    doc.Views.Redraw();
                });

            // Checked after the dialog has closed, so the fallback opens its own dialog; the first
            // dialog's result is ignored in this case.
            if (noCoverage)
            {
                RhinoApp.WriteLine(
                    "Google Photorealistic 3D Tiles: no coverage for this selection. " +
                    "Falling back to 2D satellite draped on terrain.");
                return RunSatelliteOnTerrain(doc, bbox, georef, parent);
            }

            return ok ? Result.Success : Result.Failure;
        }

        /// <summary>2D satellite-only path (Google Map Tiles API, no 3D geometry).</summary>
        private static Result RunSatellite2D(RhinoDoc doc, double[] bbox, bool georef, Eto.Forms.Window parent)
        {
            string key = GoogleMapsApiKey;
            if (string.IsNullOrWhiteSpace(key) || key == "YOUR_GOOGLE_MAPS_API_KEY_HERE")
            {
                // Same key check as the 3D Tiles path; returning Nothing shows that no work was
                // attempted.
                RhinoApp.WriteLine("Google 2D satellite needs a Map Tiles API key.");
                RhinoApp.WriteLine("Set Constants.GOOGLE_MAPS_API_KEY and enable \"Map Tiles API\" in Google Cloud.");
                return Result.Nothing;
            }

            var importer = new GoogleSatelliteImporter(key, _http);
            GoogleSatelliteImporter.SatelliteResult result = null;

            bool ok = ImportProgressDialog.Run(parent,
                "Importing Google 2D Satellite",
                async (progress, ct) =>
                {
                    // The importer returns a stitched PNG plus the tile range and zoom it covers.
                    result = await Task.Run(
                        () => importer.DownloadStitched(bbox, progress, ct), ct);

                    // Null imagery ends the callback without touching the document.
                    if (result == null || result.Png == null)
                    {
                        RhinoApp.WriteLine("No satellite imagery returned for this area.");
                        return;
                    }

                    progress.Report(new ImportProgressInfo("Placing image…", null));
                    await Task.Delay(1);

                    // Placed using the stitched tile range, not the requested bbox, so the image
                    // plane can extend past the selection to whole tile edges.
                    PlaceSatellite(doc, bbox, result, georef);
                    doc.Views.Redraw();
                });

            return ok ? Result.Success : Result.Failure;
        }

        /// <summary>Creates a UV-mapped image plane in the document.</summary>
        private static void PlaceSatellite(RhinoDoc doc, double[] bbox,
            GoogleSatelliteImporter.SatelliteResult r, bool georef)
        {
            // Rebuilt from the bbox, so the origin matches the OSM path for the same selection.
            var frame = BuildUtmFrame(bbox);
            var transform = frame.Transform;
            double[] origin = frame.OriginUtm;
            double unitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

            // Write PNG to a temp file — Rhino material needs a file path
            string folder = Path.Combine(Path.GetTempPath(), "Welrolor_G2DSat");
            Directory.CreateDirectory(folder);
            // A random name per import keeps earlier textures from being overwritten while
            // materials still point at them.
            string png = Path.Combine(folder, "sat_" + Guid.NewGuid().ToString("N") + ".png");
            // The material stores only the path, so this file has to remain in the temp folder for
            // the texture to keep showing.
            File.WriteAllBytes(png, r.Png);

            // UV-mapped grid over the stitched tiles in model space.
            var mesh = new Mesh();
            // One vertex per tile corner: (cols+1) x (rows+1). Example: a 3x2 tile image gives 12
            // vertices and 6 quads.
            int cols = r.TilesX, rows = r.TilesY;
            for (int ty = 0; ty <= rows; ty++)
            {
                for (int tx = 0; tx <= cols; tx++)
                {
                    // Corner longitude/latitude from Web Mercator tile indices; the corners are
                    // reprojected to UTM, so each tile maps to a slightly non-rectangular quad.
                    double lon = TileXToLon(r.TxMin + tx, r.Zoom);
                    double lat = TileYToLat(r.TyMin + ty, r.Zoom);
                    var u = transform.MathTransform.Transform(new double[] { lon, lat });
                    double x, y;
                    if (georef)
                    {
                        x = u[0] * unitScale;
                        y = u[1] * unitScale;
                    }
                    else
                    {
                        x = (u[0] - origin[0]) * unitScale;
                        y = (u[1] - origin[1]) * unitScale;
                    }
                    mesh.Vertices.Add(x, y, 0);
                    // U runs west to east and V is flipped so the northern row (ty = 0) gets v =
                    // 1, the top of the image.
                    mesh.TextureCoordinates.Add((float)((double)tx / cols),
                        (float)(1.0 - (double)ty / rows));
                }
            }
            for (int ty = 0; ty < rows; ty++)
            {
                for (int tx = 0; tx < cols; tx++)
                {
                    // Row-major index. Example with cols = 3: cell (tx=1, ty=1) has i = 5 and the
                    // quad (5, 6, 10, 9).
                    int i = ty * (cols + 1) + tx;
                    mesh.Faces.AddFace(i, i + 1, i + (cols + 1) + 1, i + (cols + 1));
                }
            }
            mesh.Normals.ComputeNormals();

            // Layer, material and object attributes are set so the mesh shows the texture from its
            // own material, not its layer's.
            int layer = GetOrCreateLayer(doc, "GoogleSatellite");
            var mat = new Material { Name = "GoogleSatellite" };
            mat.SetBitmapTexture(png);
            int matIdx = doc.Materials.Add(mat);
            var attr = new ObjectAttributes
            {
                LayerIndex = layer,
                MaterialIndex = matIdx,
                MaterialSource = ObjectMaterialSource.MaterialFromObject
            };
            doc.Objects.AddMesh(mesh, attr);

            // Keep Rhino’s Earth anchor on the site for this path too.
            SetEarthAnchor(doc, frame, georef, unitScale);
            // The log reports the zoom and tile counts so the image resolution is visible.
            RhinoApp.WriteLine($"Imported Google 2D satellite (zoom {r.Zoom}, {cols}x{rows} tiles). " +
                "Attribution required: imagery (c) Google.");
        }

        // True when the exception chain reports that no tiles intersected the area.
        private static bool MentionsNoCoverage(Exception ex)
        {
            // Walks the InnerException chain. An AggregateException is flattened and its inner
            // exceptions are searched recursively, and its own message is not tested.
            while (ex != null)
            {
                if (ex is AggregateException agg)
                {
                    foreach (var inner in agg.Flatten().InnerExceptions)
                        if (MentionsNoCoverage(inner)) return true;
                    return false;
                }
                // Case-insensitive substring match on the message text, so only a message
                // containing this phrase counts as no coverage.
                if (!string.IsNullOrEmpty(ex.Message) &&
                    ex.Message.IndexOf("No tiles intersected", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                ex = ex.InnerException;
            }
            return false;
        }

        /// <summary>
        /// Chooses the finest terrain zoom (at most <paramref name="maxZoom"/>) whose tile grid over
        /// <paramref name="bbox"/> fits within <paramref name="tileBudget"/> tiles, so dense city cores
        /// do not pull hundreds of small tiles. Used by the 2D-satellite-on-terrain fallback
        /// and the Google 3D Tile vertical-datum sample.
        /// </summary>
        private static int PickTerrainZoom(double[] bbox, int maxZoom = 14, int tileBudget = 6)
        {
            // Corner order is normalised so the tile range is correct whichever corners were
            // passed.
            double minLat = Math.Min(bbox[0], bbox[2]);
            double maxLat = Math.Max(bbox[0], bbox[2]);
            double minLon = Math.Min(bbox[1], bbox[3]);
            double maxLon = Math.Max(bbox[1], bbox[3]);

            maxZoom = TerrainConfig.ClampZoom(maxZoom);
            // Tries from the finest zoom down. Example: if z14 needs a 3x3 = 9 tile grid and z13
            // needs 2x2 = 4, a budget of 6 returns 13.
            for (int z = maxZoom; z >= 1; z--)
            {
                int xMin = LonToTileX(minLon, z);
                int xMax = LonToTileX(maxLon, z);
                int yMin = LatToTileY(maxLat, z); // Web Mercator Y inverted
                int yMax = LatToTileY(minLat, z);
                // Long prevents overflow of the product at high zoom on very large boxes.
                long w = xMax - xMin + 1;
                long h = yMax - yMin + 1;
                if (w * h <= tileBudget) return z;
            }
            // Reached only when even zoom 1 needs more tiles than the budget.
            return 1;
        }

        /// <summary>
        /// Decodes a Terrain-RGB PNG (256x256) straight into a double[,]
        /// at (offsetX, offsetY) within the destination grid.
        /// </summary>
        private static bool DecodeTerrainTileInto(byte[] pngBytes, double[,] elevations,
                                                  int offsetX, int offsetY, int gridResX, int gridResY)
        {
            // Returns false for empty input or a tile that lands entirely outside the grid; PNG
            // decode errors throw and are caught by the callers.
            if (pngBytes == null || pngBytes.Length == 0) return false;
            using (var ms = new MemoryStream(pngBytes))
            using (var bmp = new Bitmap(ms))
            {
                if (bmp.Width == 0 || bmp.Height == 0) return false;
                // Clamps the copy so a tile larger than its slot, or one at the grid edge, cannot
                // write outside the array.
                int tw = Math.Min(bmp.Width,  gridResX - offsetX);
                int th = Math.Min(bmp.Height, gridResY - offsetY);
                if (tw <= 0 || th <= 0) return false;

                var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
                // Format32bppArgb is stored B, G, R, A in memory, which fixes the byte offsets
                // read below.
                var bd = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                byte[] data;
                int stride;
                // The pixels are copied to managed memory and the bits unlocked in finally, even
                // if the copy throws.
                try { stride = bd.Stride; data = new byte[Math.Abs(stride) * bmp.Height]; Marshal.Copy(bd.Scan0, data, 0, data.Length); }
                finally { bmp.UnlockBits(bd); }

                // Terrain-RGB encoding:
                //   elevation (m) = −10000 + ((R * 65536 + G * 256 + B) × 0.1)
                // The R,G,B channels hold the encoded 24-bit value as raw bytes.
                for (int py = 0; py < th; py++)
                {
                    // The row offset uses the locked stride, which can include padding beyond
                    // width x 4.
                    int rowOffset = py * stride;
                    for (int px = 0; px < tw; px++)
                    {
                        int pi = rowOffset + px * 4;          // BGRA
                        byte b = data[pi + 0];
                        byte g = data[pi + 1];
                        byte r = data[pi + 2];
                        // Example: R = 1, G = 134, B = 160 gives 65536 + 34304 + 160 = 100000, and
                        // 100000 x 0.1 - 10000 = 0 m.
                        elevations[offsetX + px, offsetY + py] =
                            -10000.0 + (r * 65536.0 + g * 256.0 + b) * 0.1;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Estimates the height offset between the tiles and the terrain: casts a 5x5 grid of
        /// vertical rays over the site, takes the highest tile hit at each point, subtracts the
        /// terrain height there and returns the 20th percentile of these differences.
        /// Runs off the UI thread.
        /// </summary>
        private static double EstimateVerticalOffset(
            List<GooglePhotorealisticTilesImporter.TileMesh> tiles,
            TerrainSampler sampler,
            UtmFrame frame,
            double[] bbox,
            bool georef,
            double unitScale,
            CancellationToken ct)
        {
            // NaN tells the caller to leave the tiles unshifted.
            if (tiles == null || tiles.Count == 0 || sampler == null) return double.NaN;

            var meshes = new List<Mesh>(tiles.Count);
            var bboxes = new List<BoundingBox>(tiles.Count);
            var combined = BoundingBox.Empty;
            foreach (var tm in tiles)
            {
                // Meshes without faces or with an invalid box are left out of both the hit tests
                // and the combined box.
                if (tm?.Mesh == null || tm.Mesh.Vertices.Count == 0 || tm.Mesh.Faces.Count == 0) continue;
                var bb = tm.Mesh.GetBoundingBox(true);
                if (!bb.IsValid) continue;
                meshes.Add(tm.Mesh);
                bboxes.Add(bb);
                combined.Union(bb);
            }
            if (meshes.Count == 0 || !combined.IsValid) return double.NaN;

            // Rays start 1000 m above the highest tile so they pass every mesh from above.
            double rayStart = combined.Max.Z + 1000.0 * unitScale;

            double minLat = Math.Min(bbox[0], bbox[2]), maxLat = Math.Max(bbox[0], bbox[2]);
            double minLon = Math.Min(bbox[1], bbox[3]), maxLon = Math.Max(bbox[1], bbox[3]);

            const int n = 5;
            var offsets = new List<double>(n * n);
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    ct.ThrowIfCancellationRequested();

                    // Cell centres of a 5x5 grid: i = 0 lies 10 percent of the way across the
                    // latitude span, i = 4 at 90 percent.
                    double qLat = minLat + (maxLat - minLat) * (i + 0.5) / n;
                    double qLon = minLon + (maxLon - minLon) * (j + 0.5) / n;
                    double[] utm = frame.Transform.MathTransform.Transform(new[] { qLon, qLat });
                    // Same point-to-model rule as ProjectToRhino, so the ray lands where the
                    // georeferenced tiles now lie.
                    double cx = georef ? utm[0] * unitScale : (utm[0] - frame.OriginUtm[0]) * unitScale;
                    double cy = georef ? utm[1] * unitScale : (utm[1] - frame.OriginUtm[1]) * unitScale;

                    var ray = new Ray3d(new Point3d(cx, cy, rayStart), -Vector3d.ZAxis);
                    double topHitZ = double.NaN;
                    for (int t = 0; t < meshes.Count; t++)
                    {
                        var bb = bboxes[t];
                        // Skips the mesh intersection when the ray's X/Y is outside that tile's
                        // box.
                        if (cx < bb.Min.X || cx > bb.Max.X || cy < bb.Min.Y || cy > bb.Max.Y) continue;
                        // MeshRay returns the ray parameter of the first hit, or a negative value
                        // if there is none.
                        double tx = Intersection.MeshRay(meshes[t], ray);
                        if (tx < 0) continue;
                        double hz = ray.PointAt(tx).Z;
                        // Keeps the highest hit across all tiles, since overlapping tiles at
                        // several detail levels may all be struck.
                        if (double.IsNaN(topHitZ) || hz > topHitZ) topHitZ = hz;
                    }
                    if (double.IsNaN(topHitZ)) continue;

                    // Terrain is sampled at the same lat/lon and converted to model units so both
                    // heights share one unit.
                    double terrainZ = sampler.SampleMetres(qLat, qLon) * unitScale;
                    if (RhinoMath.IsValidDouble(terrainZ))
                        offsets.Add(topHitZ - terrainZ);
                }
            }

            // Fewer than three valid samples are treated as unmeasurable.
            if (offsets.Count < 3) return double.NaN;

            offsets.Sort();
            // A low percentile favours samples where the ray reached the ground over roofs and
            // trees, which give larger offsets. Example: 25 offsets give index floor(5) = 5, the
            // sixth smallest.
            int pIdx = (int)Math.Floor(offsets.Count * 0.2);
            if (pIdx >= offsets.Count) pIdx = offsets.Count - 1;
            return offsets[pIdx];
        }

        /// <summary>Fallback when Google 3D Tiles have no coverage: drapes 2D satellite
        /// imagery on the terrain.</summary>
        private static Result RunSatelliteOnTerrain(RhinoDoc doc, double[] bbox, bool georef, Eto.Forms.Window parent)
        {
            string key = GoogleMapsApiKey;
            if (string.IsNullOrWhiteSpace(key) || key == "YOUR_GOOGLE_MAPS_API_KEY_HERE")
            {
                // The fallback has no OSM alternative, so without a key it does nothing and
                // returns Nothing.
                RhinoApp.WriteLine("Satellite-on-terrain fallback needs a Map Tiles API key.");
                return Result.Nothing;
            }

            // Finest zoom up to 14 that covers the bbox in at most 6 tiles.
            int terrainZoom = PickTerrainZoom(bbox, 14, 6);
            // The chosen zoom is logged because it sets the vertex density of the draped mesh.
            RhinoApp.WriteLine($"Fallback terrain zoom auto-selected: z{terrainZoom}.");

            var sat = new GoogleSatelliteImporter(key, _http);
            GoogleSatelliteImporter.SatelliteResult satResult = null;
            Dictionary<(int tx, int ty), byte[]> terrainTiles = null;

            bool ok = ImportProgressDialog.Run(parent,
                "Satellite on terrain (3D Tiles fallback)",
                async (progress, ct) =>
                {
                    // Download and stitch the satellite tiles in the background
                    progress.Report(new ImportProgressInfo("Downloading Google satellite imagery…", null));
                    // Imagery is downloaded first; if none arrives the terrain is never fetched.
                    satResult = await Task.Run(
                        () => sat.DownloadStitched(bbox, progress, ct), ct);

                    if (satResult == null || satResult.Png == null)
                    {
                        RhinoApp.WriteLine("No satellite imagery returned for this area.");
                        return;
                    }

                    // Download the terrain tiles in the background
                    progress.Report(new ImportProgressInfo("Downloading terrain…", null));
                    // An empty or partial tile set is passed on; the mesh builder leaves missing
                    // tiles at height 0.
                    terrainTiles = await Task.Run(
                        () => DownloadTerrainTiles(bbox, terrainZoom, progress, ct), ct);

                    progress.Report(new ImportProgressInfo("Draping imagery on terrain…", null));
                    await Task.Delay(1);

                    // Placed in the callback after both background downloads have finished.
                    PlaceSatelliteOnTerrain(doc, bbox, satResult, terrainTiles, terrainZoom, georef);
                    doc.Views.Redraw();
                });

            return ok ? Result.Success : Result.Failure;
        }

        /// <summary>Drapes the stitched satellite image on a terrain mesh in the site's UTM frame.</summary>
        private static void PlaceSatelliteOnTerrain(
            RhinoDoc doc, double[] bbox,
            GoogleSatelliteImporter.SatelliteResult sat,
            Dictionary<(int tx, int ty), byte[]> terrainTiles,
            int terrainZoom,
            bool georef)
        {
            var frame = BuildUtmFrame(bbox);
            var transform = frame.Transform;
            double[] origin = frame.OriginUtm;
            double unitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

            // Only a warning; the mesh builder still produces a flat mesh at height 0 with the
            // same UVs.
            if (terrainTiles == null || terrainTiles.Count == 0)
                RhinoApp.WriteLine("Terrain tiles unavailable - draping satellite on a flat plane.");

            var mesh = BuildDrapedTerrainMesh(
                terrainTiles, bbox, transform, origin, georef, unitScale, terrainZoom, sat);
            // Also guards against an empty mesh, although the builder's grid is at least 2x2.
            if (mesh == null || mesh.Vertices.Count == 0)
            {
                RhinoApp.WriteLine("Failed to build draped terrain mesh.");
                return;
            }

            string folder = Path.Combine(Path.GetTempPath(), "Welrolor_G2DSatTerrain");
            Directory.CreateDirectory(folder);
            // A random file name per run, for the same reason as the flat satellite path.
            string png = Path.Combine(folder, "sat_" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(png, sat.Png);

            int layer = GetOrCreateLayer(doc, "GoogleSatelliteTerrain");
            var mat = new Material { Name = "GoogleSatelliteTerrain" };
            mat.SetBitmapTexture(png);
            int matIdx = doc.Materials.Add(mat);
            var attr = new ObjectAttributes
            {
                LayerIndex = layer,
                MaterialIndex = matIdx,
                MaterialSource = ObjectMaterialSource.MaterialFromObject
            };
            doc.Objects.AddMesh(mesh, attr);

            SetEarthAnchor(doc, frame, georef, unitScale);
            RhinoApp.WriteLine(
                $"Imported satellite-on-terrain (sat z{sat.Zoom}, terrain z{terrainZoom}, " +
                $"{mesh.Vertices.Count} verts). Attribution required: imagery (c) Google.");
        }

        /// <summary>
        /// Builds a UV-mapped terrain mesh for the satellite image in model units:
        /// georef => true UTM easting/northing; else origin-relative.
        /// The grid is capped at 300 per side and elevations are bilinear-sampled so the
        /// display mesh stays light.
        /// </summary>
        private static Mesh BuildDrapedTerrainMesh(
            Dictionary<(int tx, int ty), byte[]> tiles,
            double[] bbox,
            ICoordinateTransformation transform,
            double[] originUtm,
            bool georef,
            double unitScale,
            int zoom,
            GoogleSatelliteImporter.SatelliteResult sat)
        {
            double minLat = Math.Min(bbox[0], bbox[2]);
            double maxLat = Math.Max(bbox[0], bbox[2]);
            double minLon = Math.Min(bbox[1], bbox[3]);
            double maxLon = Math.Max(bbox[1], bbox[3]);

            // 1. Decode terrain tiles into a lon/lat elevation grid (metres)
            int xMin = LonToTileX(minLon, zoom);
            // Tile range computed the same way as DownloadTerrainTiles, so downloaded keys line up
            // with grid slots.
            int xMax = LonToTileX(maxLon, zoom);
            int yMin = LatToTileY(maxLat, zoom);   // Web Mercator Y inverted
            int yMax = LatToTileY(minLat, zoom);
            // Min/max reorder protects against swapped bbox corners.
            int txMin = Math.Min(xMin, xMax), txMax = Math.Max(xMin, xMax);
            int tyMin = Math.Min(yMin, yMax), tyMax = Math.Max(yMin, yMax);
            // Full-resolution grid: 256 pixels per tile in each direction.
            int gridResX = (txMax - txMin + 1) * 256;
            int gridResY = (tyMax - tyMin + 1) * 256;

            var elevations = new double[gridResX, gridResY];
            bool decodedAny = false;
            // With null tiles the grid stays all zeros and decodedAny stays false.
            if (tiles != null)
            for (int tx = txMin; tx <= txMax; tx++)
            {
                for (int ty = tyMin; ty <= tyMax; ty++)
                {
                    byte[] png;
                    if (!tiles.TryGetValue((tx, ty), out png) || png == null) continue;
                    try
                    {
                        if (DecodeTerrainTileInto(png, elevations,
                            (tx - txMin) * 256, (ty - tyMin) * 256, gridResX, gridResY))
                            decodedAny = true;
                    }
                    catch (Exception) { }
                }
            }

            // 2. Source (full-res) grid geometry for interpolation
            double srcMinLon = TileXToLon(txMin, zoom);
            // Source bounds are the outer tile edges, larger than the bbox, so bbox points always
            // map inside the grid.
            double srcMaxLon = TileXToLon(txMax + 1, zoom);
            double srcMaxLat = TileYToLat(tyMin, zoom);
            double srcMinLat = TileYToLat(tyMax + 1, zoom);

            // 3. Choose a display step (cap on each side) based on the
            // approximate site size in metres at mid-latitude
            double midLat = (minLat + maxLat) * 0.5;
            // Web Mercator ground size of one terrain pixel at this latitude. Example: at the
            // equator and zoom 13, 156543.03392 / 8192 is about 19.11 m.
            double metersPerPixel = 156543.03392 * Math.Cos(midLat * (Math.PI / 180)) / (1 << zoom);
            double spanLonM = (maxLon - minLon) * (Math.PI / 180) * 6378137.0 * Math.Cos(midLat * (Math.PI / 180));
            double spanLatM = (maxLat - minLat) * (Math.PI / 180) * 6378137.0;
            int maxSide = 300;
            // About one vertex per terrain pixel, between 2 and 300 per side. Example: a 1000 m
            // wide site at 19.11 m/px gives 52 columns.
            int cols = Math.Max(2, Math.Min(maxSide, (int)Math.Round(spanLonM / Math.Max(0.1, metersPerPixel))));
            int rows = Math.Max(2, Math.Min(maxSide, (int)Math.Round(spanLatM / Math.Max(0.1, metersPerPixel))));

            // Satellite tiles are counted at the satellite zoom, which can differ from the terrain
            // zoom.
            double tilesAtZoom = 1 << sat.Zoom; // world size in tiles at the satellite zoom

            var meshOut = new Mesh();

            for (int iy = 0; iy < rows; iy++)
            {
                // Rows run from north (iy = 0) to south and columns from west to east, both
                // inclusive of the bbox edges.
                double lat = maxLat - (maxLat - minLat) * iy / (rows - 1);
                for (int ix = 0; ix < cols; ix++)
                {
                    double lon = minLon + (maxLon - minLon) * ix / (cols - 1);

                    // Elevation (interpolate source grid)
                    double fx = (lon - srcMinLon) / (srcMaxLon - srcMinLon) * gridResX;
                    double fy = (srcMaxLat - lat) / (srcMaxLat - srcMinLat) * gridResY;
                    // Without any decoded terrain every vertex sits at 0.
                    double elev = decodedAny ? SampleElevation(elevations, gridResX, gridResY, fx, fy) : 0.0;
                    double elevModel = elev * unitScale;

                    // World position in the requested frame
                    double[] u = transform.MathTransform.Transform(new[] { lon, lat });
                    double wx, wy;
                    // Same georef or centre-relative rule as the other paths, so the draped mesh
                    // lines up with OSM and 3D Tiles output.
                    if (georef) { wx = u[0] * unitScale; wy = u[1] * unitScale; }           // easting/northing
                    else { wx = (u[0] - originUtm[0]) * unitScale;         // origin-relative
                         wy = (u[1] - originUtm[1]) * unitScale; }
                    meshOut.Vertices.Add(new Point3d(wx, wy, elevModel));

                    // Satellite UV in the stitched Google tile grid
                    double t = (lon + 180.0) / 360.0 * tilesAtZoom;
                    double latRad = lat * (Math.PI / 180.0);
                    // Web Mercator tile Y as a fraction at the satellite zoom, the same formula as
                    // LatToTileY without the floor.
                    double s = (1.0 - Math.Log(Math.Tan(latRad) + 1.0 / Math.Cos(latRad)) / Math.PI) / 2.0 * tilesAtZoom;
                    // U is the position inside the stitched tile range; Clamp01 pins vertices
                    // outside the image to its edge.
                    float uu = (float)Clamp01((t - sat.TxMin) / sat.TilesX);
                    // V is flipped because image rows grow southward while texture V grows upward.
                    float v = (float)Clamp01(1.0 - (s - sat.TyMin) / sat.TilesY);
                    meshOut.TextureCoordinates.Add(uu, v);
                }
            }

            // Faces (one quad per grid cell)
            for (int iy = 0; iy < rows - 1; iy++)
                for (int ix = 0; ix < cols - 1; ix++)
                {
                    // Row-major grid. Example with cols = 4: cell (ix=1, iy=1) has i = 5 and the
                    // quad (5, 6, 10, 9).
                    int i = iy * cols + ix;
                    meshOut.Faces.AddFace(i, i + 1, i + cols + 1, i + cols);
                }
            meshOut.Normals.ComputeNormals();
            // Compact removes unused or invalid mesh data before the mesh is added.
            meshOut.Compact();
            return meshOut;
        }

        /// <summary>
        /// Restricts a texture coordinate to the range 0 to 1.
        /// </summary>
        private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

        /// <summary>
        /// Bilinear sample at fractional grid coordinates, clamped to the grid. Example: fx = 10.25
        /// blends columns 10 and 11 with weights 0.75 and 0.25.
        /// </summary>
        private static double SampleElevation(double[,] elev, int w, int h, double fx, double fy)
        {
            // Clamping keeps x0/y0 inside the array. Example: with w = 512, fx = 600 becomes 511,
            // x1 is capped to 511 and the sample is the edge value.
            if (fx < 0) fx = 0; if (fx > w - 1) fx = w - 1;
            if (fy < 0) fy = 0; if (fy > h - 1) fy = h - 1;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            int x1 = Math.Min(x0 + 1, w - 1), y1 = Math.Min(y0 + 1, h - 1);
            double tx = fx - x0, ty = fy - y0;
            double top = elev[x0, y0] + (elev[x1, y0] - elev[x0, y0]) * tx;
            double bot = elev[x0, y1] + (elev[x1, y1] - elev[x0, y1]) * tx;
            return top + (bot - top) * ty;
        }
        /// <summary>
        /// Runs on a thread-pool thread; it reports progress and honours ct but never touches the
        /// document.
        /// </summary>
        private static PreparedSiteData PrepareSiteData(
            double[] bbox, bool importTerrain, int terrainZoom,
            IProgress<ImportProgressInfo> progress, CancellationToken ct)
        {
            var data = new PreparedSiteData();

            // Download OSM - early return if that fails
            progress.Report(new ImportProgressInfo("Downloading OSM data…", null));
            // Tries the Overpass mirrors and then the OSM API; null means every source failed or
            // the reply could not be parsed.
            var osm = TryGetOsmOnline(bbox, ct);
            // A cancel during the download is caught here before the result is used.
            ct.ThrowIfCancellationRequested();
            // Terrain is not downloaded in this case; it is fetched again with the local extract.
            if (osm == null)
            {
                // signal caller to show file dialog on UI thread
                data.NeedsLocalFile = true;
                return data;
            }
            data.Osm = osm;

            // Download terrain tiles when requested
            if (importTerrain)
            {
                // Terrain is fetched only after OSM succeeded.
                data.TerrainTiles = DownloadTerrainTiles(bbox, terrainZoom, progress, ct);
            }

            return data;
        }

        /// <summary>Same as <see cref="PrepareSiteData"/> but using a user-picked
        /// on-disk OSM extract when the Overpass/API mirrors are unreachable.</summary>
        private static PreparedSiteData PrepareSiteDataFromLocal(string path, double[] bbox,
            bool importTerrain, int terrainZoom,
            IProgress<ImportProgressInfo> progress, CancellationToken ct)
        {
            var data = new PreparedSiteData();
            progress.Report(new ImportProgressInfo("Reading local OSM extract…", null));
            // File errors are not caught here and propagate out of the background task.
            var osm = LoadFromLocalFile(path, bbox);
            ct.ThrowIfCancellationRequested();
            // Returns null instead of setting NeedsLocalFile, so the caller reports no data rather
            // than asking again.
            if (osm == null) return null;
            data.Osm = osm;

            if (importTerrain)
            {
                data.TerrainTiles = DownloadTerrainTiles(bbox, terrainZoom, progress, ct);
            }
            return data;
        }

        /// <summary>Downloads OSM data online and parses it. Null on any failure.</summary>
        private static List<OsmSharp.OsmGeo> TryGetOsmOnline(double[] bbox, CancellationToken ct)
        {
            // The stream is a fully buffered MemoryStream from a mirror or the OSM API, or null.
            var stream = DownloadOverpass(bbox, ct);
            if (stream != null)
            {
                try
                {
                    using (stream)
                    {
                        // ToList reads the whole XML stream into memory before the stream is
                        // disposed.
                        return new XmlOsmStreamSource(stream).ToList();
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { RhinoApp.WriteLine("Parse failed: " + ex.Message); }
            }
            // A failed parse gives null just as a failed download does, which leads to the
            // local-file prompt.
            return null;
        }

        /// <summary>False if user cancels or map fails - caller falls back to manual entry.</summary>
        private static bool TryGetBBoxFromMap(
            SiteImportMode siteMode,
            out double[] bbox, out double lat, out double lon,
            out bool georef, out bool export3D, out bool importTerrain,
            out int terrainZoom)
        {
            bbox = null; lat = 0; lon = 0;
            georef = false; export3D = false; importTerrain = false;
            // These defaults are what the caller sees when false is returned, including a terrain
            // zoom of 14.
            terrainZoom = 14;

            // Without a token no map is shown and the caller asks for a centre and radius instead.
            if (string.IsNullOrWhiteSpace(MapboxToken))
            {
                RhinoApp.WriteLine("No Mapbox token - falling back to manual entry.");
                return false;
            }

            try
            {
                // Opens on the last saved location; a stored extent, georef flag and terrain zoom
                // are passed so the previous selection can be shown again.
                var mapView = new MapView(
                    Runtime.ShapeData.Latitude.CurrentValue,
                    Runtime.ShapeData.Longitude.CurrentValue,
                    MapboxToken,
                    MapViewMode.Import,
                    siteMode,
                    SiteExtent.Has ? SiteExtent.BBox : null,
                    SiteExtent.Georef,
                    SiteExtent.TerrainZoom);
                // Modal, so the properties read below hold the user's final choices.
                mapView.ShowModal(RhinoEtoApp.MainWindow);

                // Closing without confirming, or confirming with no box, returns false and leads
                // to manual entry.
                if (!mapView.Confirmed || mapView.BBox == null)
                {
                    RhinoApp.WriteLine("No area selected.");
                    return false;
                }

                bbox = mapView.BBox;
                // Chained assignment writes the picked centre back into the shared shape data and
                // into the out parameters.
                lat = Runtime.ShapeData.Latitude.CurrentValue = mapView.Latitude;
                lon = Runtime.ShapeData.Longitude.CurrentValue = mapView.Longitude;
                Runtime.ShapeData.Location.Text = mapView.Name;
                georef = mapView.Georeferenced;
                export3D = mapView.Export3D;
                importTerrain = mapView.ImportTerrain;
                terrainZoom = TerrainConfig.ClampZoom(mapView.TerrainZoom);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the map view is logged and also sends the caller to manual
                // entry.
                RhinoApp.WriteLine("Map view failed: " + ex.Message);
                return false;
            }
        }

        // Manual entry fallback - returns bbox from centre + radius
        private static double[] BBoxFromCentreRadius(double lat, double lon, double radiusM)
        {
            // Spherical approximation using the WGS84 equatorial radius. Example: 500 m gives
            // about 0.004492 deg of latitude; at 60 deg latitude the longitude half-width doubles
            // to about 0.008983 deg.
            double dLat = (radiusM / 6378137.0) * (180.0 / Math.PI);
            double dLon = (radiusM / (6378137.0 * Math.Cos(lat * Math.PI / 180.0))) * (180.0 / Math.PI);
            // Returned in the {minLat, minLon, maxLat, maxLon} order used everywhere else.
            return new[] { lat - dLat, lon - dLon, lat + dLat, lon + dLon };
        }

        /// <summary>
        /// Tried in listed order until one returns a usable body, unless the WELROLOR_OVERPASS_URL
        /// variable replaces the whole list.
        /// </summary>
        private static readonly string[] _overpassMirrors = new[]
        {
            "https://overpass-api.de/api/interpreter",
            "https://overpass.kumi.systems/api/interpreter",
            "https://overpass.private.coffee/api/interpreter",
            "https://maps.mail.ru/osm/tools/overpass/api/interpreter"
        };

        private static Stream DownloadOverpass(double[] bbox, CancellationToken ct)
        {
            // Invariant culture keeps a decimal point in the numbers; the {south, west, north,
            // east} order Overpass expects matches the bbox array order.
            string b = string.Format(CultureInfo.InvariantCulture,
                "{0:F6},{1:F6},{2:F6},{3:F6}", bbox[0], bbox[1], bbox[2], bbox[3]);
            // Selects ways carrying any of the listed keys plus multipolygon relations, then
            // recurses down (._;>;) so member ways and all their nodes are included.
            string query =
                $"[out:xml][timeout:30];" +
                $"(way[\"highway\"]({b});way[\"building\"]({b});" +
                $"way[\"waterway\"]({b});way[\"water\"]({b});" +
                $"way[\"natural\"]({b});way[\"landuse\"]({b});" +
                $"way[\"leisure\"]({b});way[\"amenity\"]({b});" +
                $"way[\"railway\"]({b});way[\"barrier\"]({b});" +
                $"way[\"boundary\"]({b});way[\"place\"]({b});" +
                $"relation[\"type\"=\"multipolygon\"]({b}););(._;>;);out body;";

            // The environment variable may list several endpoints separated by ';', tried in
            // order.
            foreach (var url in Environment.GetEnvironmentVariable("WELROLOR_OVERPASS_URL")?.Split(';') ?? _overpassMirrors)
            {
                ct.ThrowIfCancellationRequested();
                var host = new Uri(url).Host;
                RhinoApp.WriteLine("Trying " + host + " ...");
                try
                {
                    // The linked source cancels on either the dialog token or the 35 s cap; the
                    // catch below tells which one fired.
                    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // generous cap: mirrors can be slow under load, but don't hang forever
                        cts.CancelAfter(TimeSpan.FromSeconds(35));
                        var content = new FormUrlEncodedContent(new[]
                        {
                            new KeyValuePair<string, string>("data", query)
                        });
                        // Blocking waits are used because this method runs inside Task.Run, not on
                        // the dialog's callback.
                        var resp = _http.PostAsync(url, content, cts.Token).GetAwaiter().GetResult();
                        if (resp.IsSuccessStatusCode)
                        {
                            var ms = new MemoryStream();
                            // The whole body is buffered so the caller can read it after the
                            // response is gone.
                            resp.Content.CopyToAsync(ms).GetAwaiter().GetResult();
                            ms.Position = 0;
                            // reject empty/runtime-error replies (some mirrors return 200 + error body)
                            if (ms.Length > 300)
                            {
                                // A successful reply of 300 bytes or less is skipped without a log
                                // line, and the next mirror is tried.
                                RhinoApp.WriteLine($"Downloaded {ms.Length / 1024} KB from {host}.");
                                return ms;
                            }
                        }
                        else
                        {
                            // Non-success status codes are logged and the loop continues with the
                            // next mirror.
                            RhinoApp.WriteLine($"{host}: HTTP {(int)resp.StatusCode} ({resp.StatusCode})");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // our own CancellationToken (dialog cancelled) → propagate; timeout → try next mirror
                    if (ct.IsCancellationRequested) throw;
                    // A timeout on one mirror moves on to the next.
                    RhinoApp.WriteLine(host + ": timed out (35s), moving on.");
                }
                catch (Exception ex)
                {
                    // Network and other errors are logged per host and do not stop the loop.
                    RhinoApp.WriteLine(host + ": " + ex.Message);
                }
            }

            // All Overpass mirrors failed — OSM main API fallback.
            RhinoApp.WriteLine("All Overpass mirrors busy - trying OSM API ...");
            // Reached only after every mirror failed; the OSM API call may also return null.
            return DownloadOsmApiMap(bbox, ct);
        }

        /// <summary>
        /// Reads a local .osm (XML) or .osm.pbf file and keeps only elements that
        /// intersect the site bounding box.  Used when online fails.
        /// </summary>
        private static List<OsmSharp.OsmGeo> LoadFromLocalFile(string path, double[] bbox)
        {
            // File.OpenRead throws if the path cannot be opened; that exception reaches the
            // caller.
            RhinoApp.WriteLine("Reading " + Path.GetFileName(path) +
                               " (this can take a moment for large extracts) ...");
            using (var fs = File.OpenRead(path))
            {
                OsmStreamSource source;
                // Anything not ending in .pbf, case-insensitive, is read as XML.
                if (path.EndsWith(".pbf", StringComparison.OrdinalIgnoreCase))
                    source = new PBFOsmStreamSource(fs);
                else
                    source = new XmlOsmStreamSource(fs);   // .osm plain XML

                // FilterBox takes (left, top, right, bottom), so the bbox is passed as (minLon,
                // maxLat, maxLon, minLat).
                var elements = source
                    .FilterBox((float)bbox[1], (float)bbox[2], (float)bbox[3], (float)bbox[0], true) // left, top, right, bottom
                    .ToList();

                RhinoApp.WriteLine($"Loaded {elements.Count} elements from local extract.");
                return elements;
            }
        }

        /// <summary>Last-resort source when the Overpass mirrors are all overloaded or
        /// being capped by runtime limits. Uses the main OpenStreetMap API.
        /// GET /api/0.6/map?bbox=minlon,minlat,maxlon,maxlat</summary>
        private static Stream DownloadOsmApiMap(double[] bbox, CancellationToken ct)
        {
            // Invariant culture keeps decimal points in the URL.
            var inv = CultureInfo.InvariantCulture;
            // OSM API area limit 0.25 sq degrees.
            double area = Math.Abs((bbox[2] - bbox[0]) * (bbox[3] - bbox[1]));
            // Example: a 0.5 x 0.5 deg box (0.25) is allowed, while 0.6 x 0.5 (0.30) is refused
            // before any request.
            if (area > 0.25)
            {
                RhinoApp.WriteLine(
                    "Selection too large for OSM API fallback (max 0.25 sq deg). " +
                    "Select a smaller area or retry Overpass in a few minutes.");
                return null;
            }

            // bbox is {minLat, minLon, maxLat, maxLon}
            var url = string.Format(inv,
                (Environment.GetEnvironmentVariable("WELROLOR_OSM_API_URL") ?? "https://api.openstreetmap.org") + "/api/0.6/map?bbox={0:F6},{1:F6},{2:F6},{3:F6}",
                bbox[1], bbox[0], bbox[3], bbox[2]);
            // Only cancellation escapes; other errors are logged and give null.
            try
            {
                // ResponseContentRead waits for the full body, so the copy below only reads
                // buffered data.
                var resp = _http.GetAsync(url, HttpCompletionOption.ResponseContentRead, ct).GetAwaiter().GetResult();
                if (!resp.IsSuccessStatusCode)
                {
                    // 400 = area/node limit exceeded (OSM allows ≤50,000 nodes)
                    var code = (int)resp.StatusCode;
                    // A 400 status gets an extra hint in the log; other codes are reported bare.
                    var hint = code == 400
                        ? " (likely >50,000 nodes in area - select a smaller region)"
                        : "";
                    RhinoApp.WriteLine($"OSM API error: HTTP {code}{hint}");
                    return null;
                }
                // Buffered and rewound so XmlOsmStreamSource reads from the start.
                var ms = new MemoryStream();
                resp.Content.CopyToAsync(ms).GetAwaiter().GetResult();
                ms.Position = 0;
                RhinoApp.WriteLine($"Downloaded {ms.Length / 1024} KB from api.openstreetmap.org.");
                return ms;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { RhinoApp.WriteLine("OSM API fallback failed: " + ex.Message); return null; }
        }

        /// <summary>
        /// Turns parsed OSM into document objects in a fixed order: ways, relation members, road
        /// bands, then terrain with water carving, road terraforming and building placement, and
        /// finally the earth anchor.
        /// </summary>
        private static void BuildSite(
            RhinoDoc doc, double[] bbox, PreparedSiteData prepared,
            bool georef, bool export3D, bool importTerrain, int terrainZoom)
        {
            // Cached layer indices are dropped so every path is looked up again in this document.
            _layerCache.Clear();
            // A new list, so building placement only sees objects from this import.
            _buildingObjects = new List<(Guid id, Polyline pl, double height)>();
            var elements = prepared.Osm;

            // Only nodes with an id and both coordinates are usable; ToDictionary throws if two
            // nodes share an id.
            var nodes = elements.OfType<Node>()
                                .Where(n => n.Id.HasValue && n.Latitude.HasValue && n.Longitude.HasValue)
                                .ToDictionary(n => n.Id.Value, n => n);

            // With no nodes nothing is built, and the earth anchor is not set either.
            if (nodes.Count == 0) { RhinoApp.WriteLine("No nodes."); return; }

            // --- Reproject into the site's UTM zone ---
            var frame = BuildUtmFrame(bbox);
            var transform = frame.Transform;
            double[] originUtm = frame.OriginUtm;
            double unitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            // The absolute tolerance is used for the point-in-curve tests in water carving and
            // road terraforming.
            double tol = doc.ModelAbsoluteTolerance;

            RhinoApp.WriteLine(
                $"UTM Zone {frame.Zone}{(frame.Northern ? "N" : "S")}  " +
                $"Origin: {originUtm[0]:F2}, {originUtm[1]:F2}  Nodes: {nodes.Count}");

            // --- Build clipping rectangle once (in model units) ---
            var clipRect = BuildClipRectangle(bbox, transform, originUtm, georef, unitScale);

            // --- Collect way IDs that belong to relations so we can suppress duplicates ---
            // A multipolygon relation and its member ways both get output otherwise.
            var relationWayIds = new HashSet<long>();
            // Way ids referenced by any relation; the loop below skips such ways when they have no
            // tags of their own.
            foreach (var rel in elements.OfType<OsmSharp.Relation>())
                if (rel.Members != null)
                    foreach (var m in rel.Members)
                        if (m.Type == OsmGeoType.Way) relationWayIds.Add(m.Id);

            // --- Ways ---
            var roadSegments = new List<(Polyline pl, double halfWidth, string layer)>();
            // Water outlines collected during the way pass are carved into the terrain later.
            var waterPolylines = new List<Rhino.Geometry.Polyline>();
            // ways counts ways that produced clipped output; skipped counts ways lost for too few
            // nodes or no clipped geometry.
            int ways = 0, skipped = 0;

            foreach (var way in elements.OfType<OsmSharp.Way>())
            {
                // A way with fewer than two node ids cannot form a line.
                if (way.Nodes == null || way.Nodes.Length < 2) { skipped++; continue; }

                // Skip ways that are relation members with no independent tags
                // (they will be output via the relation instead)
                if (way.Id.HasValue && relationWayIds.Contains(way.Id.Value)
                    && (way.Tags == null || way.Tags.Count == 0))
                    continue;

                // Layer paths are assigned before projection; one way may go to several layers.
                var layerPaths = ClassifyWay(way.Tags);

                // Node ids not present in the node dictionary are dropped silently, so a way can
                // lose points.
                var pts = way.Nodes
                    .Where(id => nodes.ContainsKey(id))
                    .Select(id => ProjectToRhino(nodes[id], transform, originUtm, georef, unitScale))
                    .ToList();

                // After missing nodes are dropped, at least two points must remain.
                if (pts.Count < 2) { skipped++; continue; }

                // Close the ring so IsClosed is correct for polygon detection
                bool ringClosed = way.Nodes.First() == way.Nodes.Last();
                // The ring test uses node ids, but closure is checked on positions. If the first
                // node was dropped, pts[0] differs from the last point and the ring is closed
                // explicitly.
                if (ringClosed)
                {
                    var first = pts[0];
                    if (first.DistanceTo(pts.Last()) > RhinoMath.ZeroTolerance)
                        pts.Add(pts[0]);
                }

                // Clip: use polygon clip for closed buildings, polyline clip otherwise
                var clipped = (way.Tags != null && way.Tags.ContainsKey("building")
                               && ringClosed)
                    ? ClipPolygonWithClipper(pts, clipRect)
                    : ClipPolyline(new Polyline(pts), clipRect);

                // Fully outside or degenerate results count as skipped.
                if (clipped == null || clipped.Count == 0) { skipped++; continue; }

                // collect water polylines
                if (way.Tags != null)
                    if (way.Tags.ContainsKey("water") || way.Tags.ContainsKey("waterway") ||
                        (way.Tags.TryGetValue("natural", out var nat) && nat == "water"))
                        foreach (var seg in clipped) waterPolylines.Add(seg);

                // Each clipped piece is added once for every layer path, so a multi-tagged way
                // appears on several layers.
                foreach (var pl in clipped)
                {
                    foreach (var lp in layerPaths)
                    {
                        // The cache makes repeated layer lookups cheap.
                        int layer = GetOrCreateLayer(doc, lp);
                        var attr = new ObjectAttributes { LayerIndex = layer };

                        // Extruded only when 3D is on, the way has a building tag and the current
                        // layer path is a building layer; on other layers the same piece stays a
                        // polyline.
                        if (export3D && way.Tags != null && way.Tags.ContainsKey("building")
                            && lp.StartsWith("Buildings::", StringComparison.Ordinal))
                        {
                            // The height is in metres from the tags, scaled to model units.
                            double height = GetBuildingHeight(way.Tags) * unitScale;
                            // An open piece left by clipping is closed so it can still be
                            // extruded.
                            if (!pl.IsClosed && pl.Count >= 3) pl.Add(pl.First);
                            // A closed polyline needs at least four points (a triangle plus the
                            // repeated start).
                            if (pl.IsClosed && pl.Count >= 4)
                            {
                                // Only ids that are not empty are recorded, so placement on
                                // terrain later works on real objects.
                                var guid = AddExtrudedBuilding(doc, pl, height, attr);
                                if (guid != Guid.Empty)
                                    _buildingObjects.Add((guid, pl, height));
                            }
                            else { doc.Objects.AddPolyline(pl, attr); }
                        }
                        else if (export3D && way.Tags != null && way.Tags.TryGetValue("highway", out var hv))
                        {
                            // An explicit width tag wins; otherwise the highway class default
                            // applies.
                            double roadWidthMeters = GetRoadWidth(way.Tags, hv);
                            
                            // Example: a 7 m primary road gives a 3.5 m half-width, multiplied by
                            // unitScale.
                            double halfWidthUnits = (roadWidthMeters / 2.0) * unitScale;
                            // Road bands and terraforming read these segments after all ways are
                            // processed.
                            roadSegments.Add((pl, halfWidthUnits, lp));
                            
                            // Keep the centreline as well
                            doc.Objects.AddPolyline(pl, attr);
                        }
                        else
                        {
                            // Everything that is not an extruded building or a 3D road is added as
                            // a plain polyline.
                            doc.Objects.AddPolyline(pl, attr);
                        }
                    }
                }
                // Counted once per way, not once per piece or layer.
                ways++;
            }

            // --- Relations ---
            int rels = 0;
            // Lookup for relation members; ToDictionary throws on duplicate way ids.
            var wayById = elements.OfType<OsmSharp.Way>()
                                  .Where(w => w.Id.HasValue)
                                  .ToDictionary(w => w.Id.Value, w => w);

            // Every member way is output again under the relation's layers, each with the member's
            // role appended.
            foreach (var rel in elements.OfType<OsmSharp.Relation>())
            {
                if (rel.Members == null) continue;
                // Classified from the relation's own tags, not the member way's.
                var layerPaths = ClassifyWay(rel.Tags);

                foreach (var member in rel.Members)
                {
                    // Node and relation members are ignored.
                    if (member.Type != OsmGeoType.Way) continue;
                    if (!wayById.TryGetValue(member.Id, out var memberWay)) continue;
                    // Same minimum node count as for plain ways.
                    if (memberWay.Nodes == null || memberWay.Nodes.Length < 2) continue;

                    var pts = memberWay.Nodes
                        .Where(id => nodes.ContainsKey(id))
                        .Select(id => ProjectToRhino(nodes[id], transform, originUtm, georef, unitScale))
                        .ToList();

                    if (pts.Count < 2) continue;

                    // Same id-based ring test and position-based closing as for plain ways.
                    bool ringClosed = memberWay.Nodes.First() == memberWay.Nodes.Last();
                    if (ringClosed)
                    {
                        if (pts[0].DistanceTo(pts.Last()) > RhinoMath.ZeroTolerance)
                            pts.Add(pts[0]);
                    }

                    // An empty role is treated as outer. Example: a building relation member with
                    // no role goes to "Buildings::generic::outer".
                    string role = string.IsNullOrEmpty(member.Role) ? "outer" : member.Role;

                    // Each member ring is clipped on its own; inner and outer rings are not
                    // combined into one polygon.
                    var clipped = (rel.Tags != null && rel.Tags.ContainsKey("building") && ringClosed)
                        ? ClipPolygonWithClipper(pts, clipRect)
                        : ClipPolyline(new Polyline(pts), clipRect);

                    if (clipped == null || clipped.Count == 0) continue;

                    foreach (var pl in clipped)
                    {
                        foreach (var lp in layerPaths)
                        {
                            // The role becomes an extra layer level under each classified path.
                            int layer = GetOrCreateLayer(doc, lp + "::" + role);
                            var attr = new ObjectAttributes { LayerIndex = layer };

                        // Same extrusion rule as for ways, using the relation's tags for the
                        // building test and the height.
                        if (export3D && rel.Tags != null && rel.Tags.ContainsKey("building")
                            && lp.StartsWith("Buildings::", StringComparison.Ordinal))
                        {
                            double height = GetBuildingHeight(rel.Tags) * unitScale;
                            if (!pl.IsClosed && pl.Count >= 3) pl.Add(pl.First);
                            
                            if (pl.IsClosed && pl.Count >= 4)
                            {
                                var guid = AddExtrudedBuilding(doc, pl, height, attr);
                                if (guid != Guid.Empty)
                                    _buildingObjects.Add((guid, pl, height));
                            }
                            else { doc.Objects.AddPolyline(pl, attr); }
                        }
                            else { doc.Objects.AddPolyline(pl, attr); }
                        }
                    }
                    // rels counts clipped member ways, not relations.
                    rels++;
                }
            }

            // --- Road surfaces ---
            if (export3D && roadSegments.Count > 0)
            {
                // Buffers each road centreline into a band and unions the bands.
                RhinoApp.WriteLine($"Processing {roadSegments.Count} road segments ...");
                try
                {
                    // Each road becomes a closed band of its own half-width, with round joins and
                    // butt ends.
                    var roadOffsets = new List<BoundaryPoint[]>();
                    foreach (var rs in roadSegments)
                    {
                        var pl = rs.pl;
                        double halfWidthUnits = rs.halfWidth;
                        
                        BoundaryPoint[] offsets;
                        if (ClipperHelpers.InflatePolyline(pl, halfWidthUnits, ClipperHelpers.JoinType.Round, ClipperHelpers.EndType.Butt, out offsets))
                        {
                            roadOffsets.Add(offsets);
                        }
                    }

                    if (roadOffsets.Count > 0)
                    {
                        // The positive fill rule merges overlapping bands into single outlines.
                        var unionPaths = ClipperHelpers.Union(roadOffsets, true, ClipperHelpers.FillRule.Positive);
                        var roadPolyLines = Geometry.GetPolylineFromBoundaryPointsArray(unionPaths);

                        // The road surface layer is created here as well as in the terraforming
                        // step.
                        int roadSurfaceLayer = GetOrCreateLayer(doc, "Roads::surface");
                        var attr = new ObjectAttributes { LayerIndex = roadSurfaceLayer };

                        var roadCurves = new List<Rhino.Geometry.Curve>();
                        foreach (var curve in roadPolyLines)
                        {
                            // Outlines with fewer than three points are dropped, and open ones are
                            // closed before conversion to curves.
                            if (curve != null && curve.Count >= 3)
                            {
                                if (!curve.IsClosed) curve.Add(curve.First);
                                roadCurves.Add(new Rhino.Geometry.PolylineCurve(curve));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A road geometry failure is logged and does not stop terrain or building
                    // placement.
                    RhinoApp.WriteLine("Road surface generation failed: " + ex.Message);
                }
            }

            // --- Terrain ---
            if (importTerrain && prepared.TerrainTiles != null && prepared.TerrainTiles.Count > 0)
            {
                RhinoApp.WriteLine("Building terrain ...");
                // The mesh covers the whole downloaded tile block, which is larger than the
                // selection.
                var terrainMesh = BuildTerrainMeshFromTiles(prepared.TerrainTiles, bbox, transform, originUtm, georef, unitScale, terrainZoom);
                if (terrainMesh != null && terrainMesh.Vertices.Count > 0)
                {
                    // An untrimmed copy is kept for road projection and building placement, so
                    // rays near the site edge still hit terrain.
                    var untrimmedTerrain = terrainMesh.DuplicateMesh();

                    // Trimmed to the clip rectangle before water carving and road work.
                    terrainMesh = Geometry.TrimMeshToBoundary(terrainMesh, clipRect);

                    if (terrainMesh != null)
                    {
                        // Water basins are lowered in the trimmed mesh only.
                        CarveWaterBasins(ref terrainMesh, waterPolylines, clipRect, unitScale, tol);

                        // Road terraforming runs only when 3D roads were collected.
                        if (roadSegments.Count > 0)
                            TerraformRoadsToTerrain(roadSegments, ref terrainMesh, untrimmedTerrain, unitScale, tol, doc);

                        // Move the buildings to the ground
                        PlaceBuildingsOnTerrain(doc, untrimmedTerrain, unitScale);

                        // The terrain is added after all edits, and a reference is cached for
                        // other commands.
                        var terrainGuid = doc.Objects.AddMesh(terrainMesh);
                        SelectionCache.TerrainMeshCached = new ObjRef(doc, terrainGuid);

                        RhinoApp.WriteLine($"Terrain mesh: {terrainMesh.Vertices.Count} vertices, {terrainMesh.Faces.Count} faces.");
                    }
                }
            }

            // Always anchor the model to the site so it is properly located on Earth.
            SetEarthAnchor(doc, frame, georef, unitScale);

            // Logged counts: ways with output, relation member ways processed, and skipped ways.
            RhinoApp.WriteLine($"Done: {ways} ways, {rels} relation members, {skipped} skipped.");
        }

        // --- Projection / clipping helpers ------------------------------

        private static Point3d ProjectToRhino(
            Node node, ICoordinateTransformation transform, double[] originUtm, bool georef, double unitScale)
        {
            // ProjNet takes (lon, lat); Latitude and Longitude were checked for values when nodes
            // were collected.
            double[] utm = transform.MathTransform.Transform(new[] { node.Longitude.Value, node.Latitude.Value });
            // Georeferenced output keeps true easting/northing; otherwise the bbox centre becomes
            // the model origin.
            if (georef) return new Point3d(utm[0] * unitScale, utm[1] * unitScale, 0);
            return new Point3d((utm[0] - originUtm[0]) * unitScale, (utm[1] - originUtm[1]) * unitScale, 0);
        }

        private static List<Polyline> ClipPolygonWithClipper(List<Rhino.Geometry.Point3d> pts, Rhino.Geometry.Rectangle3d clipRect)
        {
            var results = new List<Polyline>();
            
            // The building ring becomes the subject polygon for the clipper helper.
            var board = Geometry.GetBoundaryPointsArrayFromPolyline(new[] { new Polyline(pts) });

            // The four rectangle corners plus a repeated first corner form a closed clip boundary.
            var clipBoundaryList = new Polyline(new[] { clipRect.Corner(0), clipRect.Corner(1), clipRect.Corner(2), clipRect.Corner(3), clipRect.Corner(0) });
            var clipBoundary = Geometry.GetBoundaryPointsArrayFromPolyline(new[] { clipBoundaryList });

            // Unions the subject and intersects it with the clip boundary; 0.01 is passed through
            // to the helper unchanged.
            var unionCut = ClipperHelpers.UnionAndIntersection(board, clipBoundary, true, ClipperHelpers.FillRule.Positive, 0.01);

            if (unionCut != null && unionCut.Count > 0)
            {
                var polys = Geometry.GetPolylineFromBoundaryPointsArray(unionCut);
                foreach (var p in polys)
                {
                    // Only outlines with three or more points are kept, closed if needed.
                    if (p != null && p.Count >= 3)
                    {
                        if (!p.IsClosed) p.Add(p.First);
                        results.Add(p);
                    }
                }
            }
            return results;
        }

        private static Rectangle3d BuildClipRectangle(
            double[] bbox, ICoordinateTransformation transform, double[] originUtm,
            bool georef, double unitScale)
        {
            // The south-west corner (minLon, minLat) and north-east corner (maxLon, maxLat) are
            // projected; the rectangle is axis-aligned in UTM grid space.
            double[] c0 = transform.MathTransform.Transform(new[] { bbox[1], bbox[0] });
            double[] c1 = transform.MathTransform.Transform(new[] { bbox[3], bbox[2] });
            // Centre-relative mode subtracts the origin before scaling, matching ProjectToRhino.
            if (!georef)
            {
                c0[0] -= originUtm[0]; c0[1] -= originUtm[1];
                c1[0] -= originUtm[0]; c1[1] -= originUtm[1];
            }
            c0[0] *= unitScale; c0[1] *= unitScale;
            c1[0] *= unitScale; c1[1] *= unitScale;
            // Rectangle3d from two opposite corners on the world XY plane.
            return new Rectangle3d(Plane.WorldXY, new Point3d(c0[0], c0[1], 0), new Point3d(c1[0], c1[1], 0));
        }

        private static List<Rhino.Geometry.Polyline> ClipPolyline(Rhino.Geometry.Polyline polyline, Rhino.Geometry.Rectangle3d clipRect)
        {
            var results = new List<Rhino.Geometry.Polyline>();
            // Null or single-point input yields an empty list.
            if (polyline == null || polyline.Count < 2) return results;

            // Corners 0 and 2 are opposite, so their min/max give the axis-aligned bounds.
            double xMin = Math.Min(clipRect.Corner(0).X, clipRect.Corner(2).X);
            double xMax = Math.Max(clipRect.Corner(0).X, clipRect.Corner(2).X);
            double yMin = Math.Min(clipRect.Corner(0).Y, clipRect.Corner(2).Y);
            double yMax = Math.Max(clipRect.Corner(0).Y, clipRect.Corner(2).Y);

            var current = new List<Rhino.Geometry.Point3d>();

            for (int i = 0; i < polyline.Count; i++)
            {
                var pt = polyline[i];
                // Boundary points count as inside.
                bool inside = pt.X >= xMin && pt.X <= xMax && pt.Y >= yMin && pt.Y <= yMax;
                if (inside)
                {
                    // Entering the box: the crossing point on the segment from the previous
                    // outside vertex starts a new piece.
                    if (i > 0 && current.Count == 0)
                    {
                        var outside = polyline[i - 1];
                        bool wasOutside = !(outside.X >= xMin && outside.X <= xMax &&
                                          outside.Y >= yMin && outside.Y <= yMax);
                        if (wasOutside)
                        {
                            var entry = ClipSegmentEntry(outside, pt, xMin, yMin, xMax, yMax);
                            if (entry.HasValue) current.Add(entry.Value);
                        }
                    }
                    current.Add(pt);
                }
                else
                {
                    // Leaving the box: the crossing point ends the current piece, and pieces with
                    // two or more points are kept.
                    if (current.Count > 0)
                    {
                        var prev = polyline[i - 1];
                        // Arguments are (outside, inside), so the crossing nearest the outside
                        // vertex is found.
                        var exit = ClipSegmentEntry(pt, prev, xMin, yMin, xMax, yMax);
                        if (exit.HasValue) current.Add(exit.Value);
                        if (current.Count >= 2) results.Add(new Rhino.Geometry.Polyline(current));
                        current = new List<Rhino.Geometry.Point3d>();
                    }
                    else if (i > 0)
                    {
                        // Both ends outside: the segment may still pass through the box, giving a
                        // two-point piece.
                        var clipped = ClipFullSegment(polyline[i - 1], pt, xMin, yMin, xMax, yMax);
                        if (clipped.HasValue)
                            results.Add(new Rhino.Geometry.Polyline(new[] { clipped.Value.Item1, clipped.Value.Item2 }));
                    }
                }
            }

            // A piece still open at the last vertex is flushed.
            if (current.Count >= 2)
                results.Add(new Rhino.Geometry.Polyline(current));

            return results;
        }

        private static Rhino.Geometry.Point3d? ClipSegmentEntry(
            Rhino.Geometry.Point3d outside, Rhino.Geometry.Point3d inside,
            double xMin, double yMin, double xMax, double yMax)
        {
            // Measured from the outside end, so t = 0 is the outside vertex.
            var seg = new Rhino.Geometry.Line(outside, inside);

            // Starting at 1.0 keeps only crossings before the segment end, and each edge test can
            // lower it.
            double closest = 1.0;
            Rhino.Geometry.Point3d? best = null;
            TestEdge(seg, new Rhino.Geometry.Point3d(xMin, yMin, 0), new Rhino.Geometry.Point3d(xMax, yMin, 0), ref closest, ref best);
            TestEdge(seg, new Rhino.Geometry.Point3d(xMax, yMin, 0), new Rhino.Geometry.Point3d(xMax, yMax, 0), ref closest, ref best);
            TestEdge(seg, new Rhino.Geometry.Point3d(xMax, yMax, 0), new Rhino.Geometry.Point3d(xMin, yMax, 0), ref closest, ref best);
            TestEdge(seg, new Rhino.Geometry.Point3d(xMin, yMax, 0), new Rhino.Geometry.Point3d(xMin, yMin, 0), ref closest, ref best);
            // Null when no box edge is crossed between the two points.
            return best;
        }

        private static (Rhino.Geometry.Point3d, Rhino.Geometry.Point3d)? ClipFullSegment(
            Rhino.Geometry.Point3d a, Rhino.Geometry.Point3d b,
            double xMin, double yMin, double xMax, double yMax)
        {
            // Collects every crossing with the four box edges and keeps the first and last along
            // the segment.
            var seg = new Rhino.Geometry.Line(a, b);
            var hits = new List<(double t, Rhino.Geometry.Point3d pt)>();
            CollectHit(seg, new Rhino.Geometry.Point3d(xMin, yMin, 0), new Rhino.Geometry.Point3d(xMax, yMin, 0), hits);
            CollectHit(seg, new Rhino.Geometry.Point3d(xMax, yMin, 0), new Rhino.Geometry.Point3d(xMax, yMax, 0), hits);
            CollectHit(seg, new Rhino.Geometry.Point3d(xMax, yMax, 0), new Rhino.Geometry.Point3d(xMin, yMax, 0), hits);
            CollectHit(seg, new Rhino.Geometry.Point3d(xMin, yMax, 0), new Rhino.Geometry.Point3d(xMin, yMin, 0), hits);
            // A single touch, such as grazing a corner, gives fewer than two hits and no piece.
            if (hits.Count >= 2)
            {
                hits.Sort((x, y) => x.t.CompareTo(y.t));
                return (hits[0].pt, hits[hits.Count - 1].pt);
            }
            return null;
        }

        private static void TestEdge(Rhino.Geometry.Line seg,
            Rhino.Geometry.Point3d eA, Rhino.Geometry.Point3d eB,
            ref double closest, ref Rhino.Geometry.Point3d? best)
        {
            var edge = new Rhino.Geometry.Line(eA, eB);
            double ta, tb;
            // finiteSegments is false, so infinite lines are intersected and the parameter range
            // checks below restrict the result to both segments.
            if (Rhino.Geometry.Intersect.Intersection.LineLine(seg, edge, out ta, out tb,
                RhinoMath.ZeroTolerance, false))
                if (ta >= 0 && ta <= 1 && tb >= 0 && tb <= 1 && ta < closest)
                { closest = ta; best = seg.PointAt(ta); }
        }

        private static void CollectHit(Rhino.Geometry.Line seg,
            Rhino.Geometry.Point3d eA, Rhino.Geometry.Point3d eB,
            List<(double, Rhino.Geometry.Point3d)> hits)
        {
            var edge = new Rhino.Geometry.Line(eA, eB);
            double ta, tb;
            // Same infinite-line test as TestEdge; parallel lines return false and add no hit.
            if (Rhino.Geometry.Intersect.Intersection.LineLine(seg, edge, out ta, out tb,
                RhinoMath.ZeroTolerance, false))
                if (ta >= 0 && ta <= 1 && tb >= 0 && tb <= 1)
                    hits.Add((ta, seg.PointAt(ta)));
        }


        private static double GetBuildingHeight(OsmSharp.Tags.TagsCollectionBase tags)
        {
            if (tags != null)
            {
                // A numeric height tag wins. A value such as "12 m" fails to parse and falls
                // through to the levels tag.
                if (tags.TryGetValue("height", out string h) && double.TryParse(h, NumberStyles.Any, CultureInfo.InvariantCulture, out double height))
                    return height;
                // Example: building:levels = 4 gives 12 m.
                if (tags.TryGetValue("building:levels", out string lvls) && double.TryParse(lvls, NumberStyles.Any, CultureInfo.InvariantCulture, out double levels))
                    return levels * 3.0; // Assume ~3m per floor
            }
            // Used when neither tag is present or parseable.
            return 9.0; // Default height in metres
        }

        private static double GetRoadWidth(OsmSharp.Tags.TagsCollectionBase tags, string highway)
        {
            // A numeric width tag overrides the class table.
            if (tags != null && tags.TryGetValue("width", out string wStr) && 
                double.TryParse(wStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double w))
                return w; // explicit width overrides the class default

            // Default carriageway widths in metres per highway class; unknown classes get 4 m.
            switch (highway)
            {
                case "motorway":
                case "motorway_link":
                    return 14.0;
                case "trunk":
                case "trunk_link":
                    return 10.0;
                case "primary":
                case "primary_link":
                case "secondary":
                case "secondary_link":
                    return 7.0;
                case "tertiary":
                case "tertiary_link":
                case "living_street":
                case "residential":
                    return 6.0;
                case "unclassified":
                    return 5.0;
                case "service":
                    return 4.0;
                case "steps":
                case "pedestrian":
                case "footway":
                    return 2.0;
                case "bridleway":
                case "path":
                    return 1.5;
                case "cycleway":
                    return 2.5;
                default:
                    return 4.0;
            }
        }


        private static Dictionary<(int tx, int ty), byte[]> DownloadTerrainTiles(
            double[] bbox, int zoom, IProgress<ImportProgressInfo> progress, CancellationToken ct)
        {
            // Clamped here as well, so any caller gets a zoom TerrainConfig supports.
            zoom = TerrainConfig.ClampZoom(zoom);
            double minLat = Math.Min(bbox[0], bbox[2]);
            double maxLat = Math.Max(bbox[0], bbox[2]);
            double minLon = Math.Min(bbox[1], bbox[3]);
            double maxLon = Math.Max(bbox[1], bbox[3]);

            // Tile X grows east and tile Y grows south, so maxLat gives the smaller Y.
            int xMin = LonToTileX(minLon, zoom);
            int xMax = LonToTileX(maxLon, zoom);
            int yMin = LatToTileY(maxLat, zoom);
            int yMax = LatToTileY(minLat, zoom);

            int txMin = Math.Min(xMin, xMax);
            int txMax = Math.Max(xMin, xMax);
            int tyMin = Math.Min(yMin, yMax);
            int tyMax = Math.Max(yMin, yMax);
            var terrainTiles = new Dictionary<(int tx, int ty), byte[]>();
            // Example: tiles x 100–101 and y 200–202 give 6 requests.
            int total = (txMax - txMin + 1) * (tyMax - tyMin + 1);
            int done = 0;

            for (int tx = txMin; tx <= txMax; tx++)
            {
                for (int ty = tyMin; ty <= tyMax; ty++)
                {
                    ct.ThrowIfCancellationRequested();
                    done++;
                    // The progress fraction counts attempted tiles, including failed ones.
                    progress.Report(new ImportProgressInfo(
                        $"Downloading terrain tile {done}/{total}…", (double)done / total));

                    // The tile URL and any key come from TerrainConfig.
                    string url = TerrainConfig.TileUrl(zoom, tx, ty);
                    // Failed or non-success tiles are skipped and cancellation is rethrown only
                    // when the dialog token fired, so a timed-out tile is treated as missing.
                    try
                    {
                        using (var resp = _http.GetAsync(url, HttpCompletionOption.ResponseContentRead, ct).GetAwaiter().GetResult())
                        {
                            if (!resp.IsSuccessStatusCode) continue;
                            // Raw PNG bytes are stored; decoding happens later when a grid is
                            // built.
                            terrainTiles[(tx, ty)] = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception) { }
                }
            }

            // May be partial or empty; consumers treat missing keys as zero elevation.
            return terrainTiles;
        }

        private static Rhino.Geometry.Mesh BuildTerrainMeshFromTiles(
            Dictionary<(int tx, int ty), byte[]> tiles,
            double[] bbox,
            ICoordinateTransformation transform,
            double[] originUtm,
            bool georef,
            double unitScale,
            int zoom)
        {
            zoom = TerrainConfig.ClampZoom(zoom);
            double minLat = Math.Min(bbox[0], bbox[2]);
            double maxLat = Math.Max(bbox[0], bbox[2]);
            double minLon = Math.Min(bbox[1], bbox[3]);
            double maxLon = Math.Max(bbox[1], bbox[3]);

            int xMin = LonToTileX(minLon, zoom);
            int xMax = LonToTileX(maxLon, zoom);
            int yMin = LatToTileY(maxLat, zoom);
            int yMax = LatToTileY(minLat, zoom);

            int txMin = Math.Min(xMin, xMax);
            int txMax = Math.Max(xMin, xMax);
            int tyMin = Math.Min(yMin, yMax);
            int tyMax = Math.Max(yMin, yMax);

            int gridResX = (txMax - txMin + 1) * 256;
            int gridResY = (tyMax - tyMin + 1) * 256;
            var elevations = new double[gridResX, gridResY];

            for (int tx = txMin; tx <= txMax; tx++)
            {
                for (int ty = tyMin; ty <= tyMax; ty++)
                {
                    byte[] png;
                    // A missing tile leaves its 256x256 block at elevation 0.
                    if (!tiles.TryGetValue((tx, ty), out png) || png == null) continue;
                    try
                    {
                        // Decode failures are skipped in the same way as missing tiles.
                        DecodeTerrainTileInto(png, elevations, (tx - txMin) * 256, (ty - tyMin) * 256, gridResX, gridResY);
                    }
                    catch (Exception) { continue; }
                }
            }

            // Keeps the longer side near 512 vertices or fewer. Example: 3x2 tiles give 768x512
            // pixels, step = ceil(768/512) = 2, so the grid is 384x256.
            int step = Math.Max(1, (int)Math.Ceiling(Math.Max(gridResX, gridResY) / 512.0));
            int cols = (gridResX + step - 1) / step;
            int rows = (gridResY + step - 1) / step;
            // A grid with fewer than two columns or rows cannot form faces.
            if (cols < 2 || rows < 2) return null;

            var mesh = new Rhino.Geometry.Mesh();

            // tileMinLat holds the north edge (from tyMin) and tileMaxLat the south edge (from
            // tyMax+1), so the row loop below moves southward.
            double tileMinLon = TileXToLon(txMin, zoom);
            double tileMaxLon = TileXToLon(txMax + 1, zoom);
            double tileMinLat = TileYToLat(tyMin, zoom);
            double tileMaxLat = TileYToLat(tyMax + 1, zoom);

            for (int r = 0; r < rows; r++)
            {
                int py = Math.Min(r * step, gridResY - 1);
                // Latitude is interpolated linearly between the tile block's edges by pixel row.
                double lat = tileMinLat - (tileMinLat - tileMaxLat) * py / (double)gridResY;
                for (int c = 0; c < cols; c++)
                {
                    int px = Math.Min(c * step, gridResX - 1);
                    double lon = tileMinLon + (tileMaxLon - tileMinLon) * px / (double)gridResX;

                    // Heights are read from the sampled pixel without interpolation and scaled to
                    // model units.
                    double elev = elevations[px, py] * unitScale;

                    // Each vertex is projected with the same georef or centre-relative rule as the
                    // OSM geometry.
                    var utm = transform.MathTransform.Transform(new[] { lon, lat });
                    double x, y;
                    if (georef)
                    {
                        x = utm[0] * unitScale;
                        y = utm[1] * unitScale;
                    }
                    else
                    {
                        x = (utm[0] - originUtm[0]) * unitScale;
                        y = (utm[1] - originUtm[1]) * unitScale;
                    }
                    mesh.Vertices.Add(new Rhino.Geometry.Point3d(x, y, elev));
                }
            }

            for (int r = 0; r < rows - 1; r++)
                for (int c = 0; c < cols - 1; c++)
                {
                    int i = r * cols + c;
                    // Quads in row-major order, the same layout as the draped satellite mesh.
                    mesh.Faces.AddFace(i, i + 1, i + 1 + cols, i + cols);
                }

            mesh.Normals.ComputeNormals();
            // Compacting before return removes unused or invalid mesh data.
            mesh.Compact();
            RhinoApp.WriteLine($"Terrain sampled at z{zoom} on a {cols}x{rows} grid (step {step} px, {mesh.Vertices.Count} verts).");
            return mesh;
        }

        // TILE MATHS

        private static int LonToTileX(double lon, int zoom)
        {
            // Slippy-map tile X. Example: longitude 0 at zoom 1 gives floor(0.5 x 2) = 1.
            return (int)Math.Floor((lon + 180.0) / 360.0 * (1 << zoom));
        }

        private static int LatToTileY(double lat, int zoom)
        {
            double rad = lat * Math.PI / 180.0;
            // Slippy-map tile Y from the Web Mercator formula; latitude 0 gives half the tile
            // count, and Y grows southward.
            return (int)Math.Floor((1.0 - Math.Log(Math.Tan(rad) + 1.0 / Math.Cos(rad)) / Math.PI) / 2.0 * (1 << zoom));
        }

        /// <summary>
        /// Longitude of a tile's west edge; x = 2^zoom gives 180.
        /// </summary>
        private static double TileXToLon(int x, int zoom) => x / (double)(1 << zoom) * 360.0 - 180.0;

        private static double TileYToLat(int y, int zoom)
        {
            // Inverse Mercator: y = 0 gives the northern limit of about 85.0511 deg, and y =
            // 2^zoom / 2 gives the equator.
            double n = Math.PI - 2.0 * Math.PI * y / (1 << zoom);
            return 180.0 / Math.PI * Math.Atan(Math.Sinh(n));
        }

        private static void CarveWaterBasins(
            ref Mesh terrainMesh,
            List<Polyline> waterPolylines,
            Rectangle3d clipRect,
            double unitScale,
            double tol)
        {
            // Each water outline is handled separately, so a vertex inside two overlapping
            // outlines is lowered twice.
            foreach (var wPoly in waterPolylines)
            {
                if (wPoly == null || wPoly.Count < 3) continue;
                // Open waterways are closed by joining the end to the start and treated as
                // polygons; the list's polylines are changed in place.
                if (!wPoly.IsClosed) wPoly.Add(wPoly.First);

                var board = Geometry.GetBoundaryPointsArrayFromPolyline(new[] { wPoly });
                var clipBoundaryList = new Polyline(new[] { clipRect.Corner(0), clipRect.Corner(1), clipRect.Corner(2), clipRect.Corner(3), clipRect.Corner(0) });
                var clipBoundary = Geometry.GetBoundaryPointsArrayFromPolyline(new[] { clipBoundaryList });

                // Clips the water polygon to the site rectangle with the same helper as building
                // footprints.
                var unionCut = ClipperHelpers.UnionAndIntersection(board, clipBoundary, true, ClipperHelpers.FillRule.Positive, 0.01);

                if (unionCut != null && unionCut.Count > 0)
                {
                    var clippedPolys = Geometry.GetPolylineFromBoundaryPointsArray(unionCut);
                    foreach (var cPoly in clippedPolys)
                    {
                        if (cPoly == null || cPoly.Count < 3) continue;
                        if (!cPoly.IsClosed) cPoly.Add(cPoly.First);

                        BoundaryPoint[] offsets;
                        // Shrink the water polygon inwards by half a metre (-0.5)
                        if (ClipperHelpers.InflatePolyline(cPoly, -0.5 * unitScale, ClipperHelpers.JoinType.Round, ClipperHelpers.EndType.Polygon, out offsets))
                        {   
                            // A shrink can split one outline into several or remove it, so every
                            // result is handled.
                            var offsetPolys = Geometry.GetPolylineFromBoundaryPointsArray(new[] { offsets });
                            if (offsetPolys == null || offsetPolys.Count == 0) continue;

                            foreach (var offPoly in offsetPolys)
                            {
                                if (offPoly == null || offPoly.Count < 3) continue;
                                if (!offPoly.IsClosed) offPoly.Add(offPoly.First);

                                var curve = new Rhino.Geometry.PolylineCurve(offPoly);
                                // The drop is scaled so it stays 3 m in any model unit.
                                double dropZ = -3.0 * unitScale; // lower the basin by 3 metres

                                // Tests every terrain vertex against every shrunk outline, so the
                                // cost grows with vertices times outlines.
                                for (int i = 0; i < terrainMesh.Vertices.Count; i++)
                                {
                                    var pt = terrainMesh.Vertices[i];
                                    var ptFlat = new Rhino.Geometry.Point3d(pt.X, pt.Y, 0);
                                    // Containment is tested on the XY plane, ignoring terrain
                                    // height.
                                    var test = curve.Contains(ptFlat, Rhino.Geometry.Plane.WorldXY, tol);
                                    if (test == Rhino.Geometry.PointContainment.Inside)
                                        terrainMesh.Vertices[i] = new Rhino.Geometry.Point3f(pt.X, pt.Y, pt.Z + (float)dropZ);
                                }
                            }
                        }
                    }
                }
            }
            // Normals are recomputed once after all vertices have moved.
            terrainMesh.Normals.ComputeNormals();
        }

        private static void PlaceBuildingsOnTerrain(RhinoDoc doc, Mesh terrainMesh, double unitScale)
        {
            // The building cache is cleared first, so it lists only buildings placed on this
            // terrain.
            SelectionCache.BuildingsCached.Clear();
            // Ids are looked up again, and objects that no longer exist are skipped.
            var activeBuildings = _buildingObjects
            .Select(b => doc.Objects.FindId(b.id))
            .Where(o => o != null)
            .ToList();

            // Buildings are sunk 1 m into the ground and lengthened by the same amount, so sloped
            // ground does not leave a gap under them while the top stays at ground plus height.
            double footprintOffset = 1.0 * unitScale;

            foreach (var obj in activeBuildings)
            {
                var bbox = obj.Geometry.GetBoundingBox(true);
                var center = new Point3d((bbox.Min.X + bbox.Max.X) / 2, (bbox.Min.Y + bbox.Max.Y) / 2, 0);

                // A ray from high above at the footprint's bbox centre finds the terrain surface
                // below it.
                var ray = new Ray3d(new Point3d(center.X, center.Y, 100000), -Vector3d.ZAxis);
                double hitT = Intersection.MeshRay(terrainMesh, ray);

                if (hitT < 0)
                {
                    // If nothing is hit from above, an upward ray from below is tried; a building
                    // with no hit either way is left in place.
                    ray = new Ray3d(new Point3d(center.X, center.Y, -100000), Vector3d.ZAxis);
                    hitT = Intersection.MeshRay(terrainMesh, ray);
                    if (hitT < 0) continue;
                }

                double groundZ = ray.PointAt(hitT).Z;
                // Example: ground at 42, base at 0 and offset 1 give a shift of 41, so the base
                // ends at 41 and the top at 41 + h + 1 = 42 + h.
                double shift = groundZ - bbox.Min.Z - footprintOffset;
                var xform = Transform.Translation(0, 0, shift);

                if (obj.Geometry is Rhino.Geometry.Extrusion ext)
                {
                    // The extrusion is rebuilt with the extra 1 m of height instead of only being
                    // moved.
                    double extrusionHeight = (ext.PathEnd.Z - ext.PathStart.Z) + footprintOffset;
                    var profile = ext.Profile3d(0, 0.0);

                    // The profile is made counter-clockwise so the rebuilt extrusion grows upward,
                    // as in AddExtrudedBuilding.
                    if (profile.ClosedCurveOrientation(Rhino.Geometry.Plane.WorldXY) == Rhino.Geometry.CurveOrientation.Clockwise)
                        profile.Reverse();

                    var newExt = Rhino.Geometry.Extrusion.Create(profile, extrusionHeight, true);
                    if (newExt != null && newExt.IsValid)
                    {
                        newExt.Transform(xform);
                        var attr = obj.Attributes.Duplicate();
                        // The old object is deleted and the new one added with a copy of its
                        // attributes, so layer and other settings carry over.
                        doc.Objects.Delete(obj.Id, quiet: true);
                        var newGuid = doc.Objects.AddExtrusion(newExt, attr);
                        
                        var newObj = doc.Objects.FindId(newGuid);
                        if (newObj != null) SelectionCache.BuildingsCached.Add(newObj);
                    }
                }
                else
                {
                    // Non-extrusion objects, such as fallback polylines, are only translated.
                    doc.Objects.Transform(obj.Id, xform, deleteOriginal: true);
                    SelectionCache.BuildingsCached.Add(obj);
                }
            }
        }

        private static Guid AddExtrudedBuilding(RhinoDoc doc, Rhino.Geometry.Polyline pl, double height, ObjectAttributes attr)
        {
            try
            {
                var polyCurve = new Rhino.Geometry.PolylineCurve(pl);
                // An open footprint returns an empty id and the caller records nothing.
                if (!polyCurve.IsClosed) return Guid.Empty;
                // A counter-clockwise profile has an upward normal, so a positive height extrudes
                // upward.
                if (polyCurve.ClosedCurveOrientation(Rhino.Geometry.Plane.WorldXY) == Rhino.Geometry.CurveOrientation.Clockwise)
                    polyCurve.Reverse();

                // The final argument caps both ends, giving a closed solid.
                var ext = Rhino.Geometry.Extrusion.Create(polyCurve, height, true);
                if (ext != null && ext.IsValid)
                    return doc.Objects.AddExtrusion(ext, attr);
                
                // If the extrusion is invalid the footprint is added as a polyline and its id is
                // returned, so the caller still records it.
                return doc.Objects.AddPolyline(pl, attr); // Fallback
            }
            catch
            {
                // Exceptions also fall back to the plain footprint.
                return doc.Objects.AddPolyline(pl, attr);
            }
        }

        // OSM WAY TAGS

        private static List<string> ClassifyWay(OsmSharp.Tags.TagsCollectionBase tags)
        {
            var paths = new List<string>();
            // Untagged ways and relations go to a single catch-all layer.
            if (tags == null) { paths.Add("OSM::Untagged"); return paths; }

            bool isWater = false;
            // The water checks run first; any water tag returns only water layers, so a water
            // feature with other tags gets no road or landuse layers.
            if (tags.TryGetValue("natural", out string nat) && nat == "water") { paths.Add("Water::waterbody::natural"); isWater = true; }
            if (tags.TryGetValue("water", out string wat)) { paths.Add("Water::waterbody::" + wat); isWater = true; }
            if (tags.TryGetValue("waterway", out string waw)) { paths.Add("Water::waterway::" + waw); isWater = true; }

            // Returns early so water features skip every later category.
            if (isWater) return paths;

            // Roads
            if (tags.TryGetValue("highway", out string hw)) 
                paths.Add($"Roads::{ClassifyHighway(hw)}::{hw}");

            // Buildings
            if (tags.TryGetValue("building", out string bld)) 
                paths.Add($"Buildings::{(bld == "yes" ? "generic" : bld)}");

            // Water / Natural
            if (tags.ContainsKey("natural") && tags["natural"] == "water") paths.Add($"Water::waterbody::natural");
            // Landuse / Leisure
            if (tags.TryGetValue("landuse", out string lu)) paths.Add($"Landuse::{lu}");
            // Example: landuse=grass and leisure=park together add both "Landuse::grass" and
            // "Leisure::park".
            if (tags.TryGetValue("leisure", out string lei)) paths.Add($"Leisure::{lei}");

            // Amenities
            if (tags.TryGetValue("amenity", out string ame)) 
                paths.Add($"Amenity::{ClassifyAmenity(ame)}::{ame}");

            // Other
            if (tags.TryGetValue("railway", out string rw)) paths.Add($"Railways::{rw}");
            // Each of these keys adds one layer whose last level is the raw tag value.
            if (tags.TryGetValue("barrier", out string b)) paths.Add($"Barriers::{b}");
            if (tags.TryGetValue("boundary", out string bnd)) paths.Add($"Boundaries::{bnd}");
            if (tags.TryGetValue("place", out string pl)) paths.Add($"Places::{pl}");

            // Tags that match no category still give a layer, so every feature is placed
            // somewhere.
            if (paths.Count == 0) paths.Add("OSM::Untagged");
            return paths;
        }

        private static string ClassifyHighway(string v)
        {
            // Returns the second level of the road layer path; these names match the road shade
            // keys in GetOrCreateLayer.
            switch (v)
            {
                case "motorway": case "motorway_link":
                case "trunk": case "trunk_link":
                    return "major";
                case "primary": case "primary_link":
                case "secondary": case "secondary_link":
                    return "arterial";
                case "tertiary": case "tertiary_link":
                case "living_street": case "unclassified":
                case "residential":
                    return "local";
                case "service":
                    return "service";
                case "steps": case "pedestrian": case "footway":
                case "bridleway": case "path":
                    return "path";
                case "cycleway":
                    return "cycle";
                default:
                    return "other";
            }
        }

        private static string ClassifyAmenity(string v)
        {
            // Groups amenity values into a few second-level layer names; unlisted values go to
            // "other".
            switch (v)
            {
                case "school": case "university": case "college": case "library": case "kindergarten":
                    return "education";
                case "clinic": case "doctors": case "dentist": case "hospital": case "pharmacy":
                    return "health";
                case "restaurant": case "food_court": case "cafe": case "bar": case "pub": case "fast_food":
                    return "food_drink";
                case "parking": case "fuel": case "taxi": case "bicycle_parking": case "bus_station":
                    return "transport";
                case "social_facility": case "place_of_worship": case "community_centre":
                    return "community";
                default:
                    return "other";
            }
        }

        // ROADS ON TERRAIN

        private static void TerraformRoadsToTerrain(
            List<(Polyline pl, double halfWidth, string layer)> roadPolylines,
            ref Mesh terrainMesh,
            Mesh untrimmedTerrainMesh,
            double unitScale,
            double tol,
            RhinoDoc doc)
        {
            // Nothing happens without roads or a terrain mesh.
            if (roadPolylines == null || roadPolylines.Count == 0 || terrainMesh == null) return;

            var roadOffsets = new List<BoundaryPoint[]>();
            foreach (var rs in roadPolylines)
            {
                var pl = rs.pl;
                double halfWidthUnits = rs.halfWidth;
                if (pl == null || pl.Count < 2) continue;
                
                // Bands are built from flattened centrelines so heights do not affect the XY
                // outlines.
                var flatPl = new Polyline(pl.Select(p => new Point3d(p.X, p.Y, 0)));
                BoundaryPoint[] offsets;
                if (ClipperHelpers.InflatePolyline(flatPl, halfWidthUnits, ClipperHelpers.JoinType.Round, ClipperHelpers.EndType.Butt, out offsets))
                {
                    roadOffsets.Add(offsets);
                }
            }

            if (roadOffsets.Count == 0) return;
            
            // The union merges the bands into the outlines used for vertex classification below.
            var unionPaths = ClipperHelpers.Union(roadOffsets, true, ClipperHelpers.FillRule.Positive);
            var roadPolyLines = Geometry.GetPolylineFromBoundaryPointsArray(unionPaths);

            // Outlines with three or more points are closed so containment tests work.
            foreach (var p in roadPolyLines)
                if (p != null && p.Count >= 3 && !p.IsClosed) p.Add(p.First);

            // Groups outlines into outer boundaries with the inner boundaries they contain, such
            // as areas enclosed by a loop of road.
            var sites = Geometry.GroupPolylinesByContainment(roadPolyLines);

            if (sites.Count == 0) return;

            // combinedCurves[i] and holes[i] refer to the same group and are kept index-aligned.
            var combinedCurves = new List<PolylineCurve>();
            var holes = new List<List<PolylineCurve>>();

            foreach (var site in sites)
            {
                combinedCurves.Add(new PolylineCurve(site.OuterBoundary));
                var holePolylines = new List<PolylineCurve>();
                foreach (var hole in site.InnerBoundaries) holePolylines.Add(new PolylineCurve(hole));
                holes.Add(holePolylines);
            }

            int roadSurfaceLayer = GetOrCreateLayer(doc, "Roads::surface");
            var attr = new ObjectAttributes { LayerIndex = roadSurfaceLayer };

            var roadGuids = new List<Guid>();
            var projectedList = new List<Polyline>();
            var projectedOffsets = new List<BoundaryPoint[]>();
            
            foreach (var rs in roadPolylines)
            {
                var pl = rs.pl;
                double halfWidthUnits = rs.halfWidth;

                if (pl == null || pl.Count < 2) continue;
                // Each centreline is draped on the untrimmed terrain, so roads near the site edge
                // still find ground; the 5 m and 10.0 arguments are passed through to the helper.
                var projectedLine = Geometry.ProjectPolylineToMeshZ(pl, untrimmedTerrainMesh, ShapeUIHelpers.ConvertMeterToDocumentUnit(5.0), 10.0);
                projectedList.Add(projectedLine);

                BoundaryPoint[] outerOffsets;
                // A band is built around each draped line so a second outline set follows the
                // terrain.
                if (ClipperHelpers.InflatePolyline(projectedLine, halfWidthUnits, ClipperHelpers.JoinType.Round, ClipperHelpers.EndType.Butt, out outerOffsets))
                {
                    projectedOffsets.Add(outerOffsets);
                }

                // The draped centreline goes to the road surface layer.
                Guid id = doc.Objects.AddPolyline(projectedLine, attr);

                if (id != Guid.Empty)
                {
                    roadGuids.Add(id);
                }
            }

            if (projectedOffsets.Count > 0)
            {
                int projectedLayer = GetOrCreateLayer(doc, "Roads::projected");
                var projectedAttr = new ObjectAttributes { LayerIndex = projectedLayer };
                // The draped bands are merged into outlines on their own layer, all placed in one
                // group.
                var projUnionPaths = ClipperHelpers.Union(projectedOffsets, true, ClipperHelpers.FillRule.Positive);
                var projRoadPolyLines = Geometry.GetPolylineFromBoundaryPointsArray(projUnionPaths);

                // group
                int outerRoadGroup = doc.Groups.Add();
                // Each closed outline joins the group so the outlines can be selected together.
                foreach (var pPath in projRoadPolyLines)
                {
                    if (pPath != null && pPath.Count >= 3)
                    {
                        if (!pPath.IsClosed) pPath.Add(pPath.First);
                        Guid c = doc.Objects.AddPolyline(pPath, projectedAttr);
                        doc.Groups.AddToGroup(outerRoadGroup, c);
                    }
                }
            }
            
            // group the projected road lines
            if (roadGuids.Count > 1)
            {
                // Draped centrelines are grouped only when there are two or more.
                int roadGroup = doc.Groups.Add();
                foreach (var guid in roadGuids) doc.Groups.AddToGroup(roadGroup, guid);
            }
            
            // A vertex is kept when it lies outside every road outline, or inside a hole of the
            // outline that contains it.
            var verticesToKeep = new List<Point3d>();
            foreach (var v in terrainMesh.Vertices)
            {
                var ptFlat = new Point3d(v.X, v.Y, 0);
                bool isInsideAnySite = false;
                bool isInsideAnyHole = false;

                for (int i = 0; i < combinedCurves.Count; i++)
                {
                    // The first outer boundary containing the point decides; later groups are not
                    // checked.
                    if (combinedCurves[i].Contains(ptFlat, Plane.WorldXY, tol) == PointContainment.Inside)
                    {
                        isInsideAnySite = true;
                        foreach (var hole in holes[i])
                        {
                            if (hole.Contains(ptFlat, Plane.WorldXY, tol) == PointContainment.Inside)
                            {
                                isInsideAnyHole = true;
                                break;
                            }
                        }
                        break;
                    }
                }

                if (!isInsideAnySite || isInsideAnyHole)
                {
                    verticesToKeep.Add(new Point3d(v.X, v.Y, v.Z));
                }
            }
            
            // Only the count of kept vertices is reported.
            RhinoApp.WriteLine($"Road terraforming complete. Kept {verticesToKeep.Count} terrain vertices.");
        }

        // LAYERS 

        private static readonly Dictionary<string, int> _layerCache =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        private static int GetOrCreateLayer(RhinoDoc doc, string fullPath)
        {
            // The cache is keyed by full path and ignores case, so "Roads::Local" and
            // "roads::local" share one layer.
            if (_layerCache.TryGetValue(fullPath, out int cached)) return cached;

            // Top-level colours by first path part; other top-level names keep the default colour
            // of a new Layer.
            var topColors = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
            {
                { "Roads",      Color.DarkGray      },
                { "Buildings",  Color.LightCoral     },
                { "Water",      Color.SteelBlue      },
                { "Natural", Color.ForestGreen         },
                { "Landuse",    Color.Khaki          },
                { "Leisure",    Color.MediumSeaGreen },
                { "Railways",   Color.SlateGray      },
                { "Barriers",   Color.Sienna         },
                { "Amenity",    Color.Orchid         },
                { "Boundaries", Color.Gold           },
                { "Places",     Color.CornflowerBlue },
                { "OSM",        Color.LightGray      }
            };

            // Shades for the second level under Roads, keyed by the names ClassifyHighway returns.
            var greyShades = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
            {
                { "major",   Color.FromArgb(80,  80,  80)  },
                { "arterial",Color.FromArgb(130, 130, 130) },
                { "local",   Color.FromArgb(170, 170, 170) },
                { "service", Color.FromArgb(190, 190, 190) },
                { "path",    Color.FromArgb(180, 140, 100) },
                { "cycle",   Color.FromArgb(100, 160, 220) }
            };

            // Walks the path one level at a time. Example: "Roads::local::residential" handles
            // Roads, Roads::local and Roads::local::residential in turn, creating only those that
            // are missing.
            string[] parts = fullPath.Split(new[] { "::" }, StringSplitOptions.None);
            int parentIndex = -1;
            string currentPath = "";

            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                currentPath = i == 0 ? part : currentPath + "::" + part;

                // A cached level only updates the parent index and moves on.
                if (_layerCache.TryGetValue(currentPath, out int nested)) { parentIndex = nested; continue; }

                // A layer already in the document is reused and cached rather than duplicated.
                int existing = doc.Layers.FindByFullPath(currentPath, RhinoMath.UnsetIntIndex);
                if (existing != RhinoMath.UnsetIntIndex)
                {
                    parentIndex = existing;
                    _layerCache[currentPath] = parentIndex;
                    continue;
                }

                // New layers are parented to the previous level; the first level has no parent.
                var layer = new Layer
                {
                    Name          = part,
                    ParentLayerId = parentIndex >= 0 ? doc.Layers[parentIndex].Id : Guid.Empty
                };

                // Colours are set only on newly created layers; existing ones keep theirs.
                if (i == 0 && topColors.TryGetValue(part, out Color topColor))
                    layer.Color = topColor;

                if (i == 1 && parts[0].Equals("Roads", StringComparison.OrdinalIgnoreCase)
                    && greyShades.TryGetValue(part, out Color shade))
                    layer.Color = shade;

                // The new layer's index becomes the parent for the next level and is cached under
                // its full path.
                parentIndex = doc.Layers.Add(layer);
                _layerCache[currentPath] = parentIndex;
            }

            // Returns the index of the deepest level, the one objects are placed on.
            return parentIndex;
        }
    }
}
