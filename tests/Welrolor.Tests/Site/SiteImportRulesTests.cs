/*
 * Checks the site importer's numeric rules by calling its static methods through reflection:
 * slippy-map tiles from longitude and latitude and back, zoom clamping, tile addresses built from
 * an environment setting, terrain-RGB decoding into a height grid, bilinear elevation sampling,
 * the box around a centre, and the UTM frame. Call finds a method by name and rethrows what it
 * threw, so a test fails with the importer's own error. Field reads fields of the frame object.
 * The class runs in the "Site import" collection, which runs without parallelism and shares the
 * local server setup, so changing the tile address setting cannot race other tests.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using Xunit;

namespace Welrolor.Tests.Site
{
    /// <summary>
    /// The rules the site import rests on, through the importer's own code: slippy-map tile maths,
    /// terrain-RGB height decoding, the box from a centre and radius, and the UTM frame.
    /// </summary>
    [Collection("Site import")]
    public class SiteImportRulesTests
    {
        static readonly Type Importer = typeof(Welrolor_ImportSite);
        /// <summary>
        /// Looked up by name in the importer's assembly with throwOnError true, so a missing type
        /// makes the class's static setup throw and every test here fails rather than running with
        /// a null type.
        /// </summary>
        static readonly Type TerrainConfig = Importer.Assembly.GetType("Welrolor.TerrainConfig", true);

        static object Call(Type type, string name, params object[] args)
        {
            // Static methods of either visibility are searched by name only, so the name must
            // match exactly one method; an overloaded name makes GetMethod throw rather than
            // choose.
            var method = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            Assert.NotNull(method);
            // Reflection wraps anything the invoked method throws in TargetInvocationException;
            // rethrowing the inner exception makes the test report the importer's own error.
            try { return method.Invoke(null, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>
        /// Reads an instance field of either visibility by name and casts it to T; it is used on
        /// the frame object, whose type the tests never name.
        /// </summary>
        static T Field<T>(object obj, string name)
            => (T)obj.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);

        /// <summary>
        /// Each case gives lon, lat, zoom and the expected x and y; at zoom 1 the world is two
        /// tiles across, so 0.0001 falls in column 1 and row 0 while -0.0001 falls in column 0 and
        /// row 1.
        /// </summary>
        [Theory]
        [InlineData(9.1955, 45.0968, 14, 8610, 5887)]
        [InlineData(145.0085, -37.7968, 14, 14791, 10052)]
        [InlineData(0.0001, 0.0001, 1, 1, 0)]
        [InlineData(-0.0001, -0.0001, 1, 0, 1)]
        [InlineData(-179.9999, 85.0, 3, 0, 0)]
        public void Lon_lat_give_the_slippy_map_tile(double lon, double lat, int zoom, int x, int y)
        {
            Assert.Equal(x, (int)Call(Importer, "LonToTileX", lon, zoom));
            Assert.Equal(y, (int)Call(Importer, "LatToTileY", lat, zoom));
        }

        [Fact]
        public void Tile_edges_bound_the_points_in_the_tile()
        {
            // Tile 8610/5887 at z14 spans 360/16384 degrees of longitude from 8610/16384*360-180.
            Assert.Equal(9.184570312, (double)Call(Importer, "TileXToLon", 8610, 14), 8);
            // The next column's west edge is this tile's east edge: 8610 x 0.02197265625 - 180 =
            // 9.1845703125, plus one tile width gives 9.2065429688.
            Assert.Equal(9.206542969, (double)Call(Importer, "TileXToLon", 8611, 14), 8);
            // Rows count southward, so row 5887's top edge is the tile's north bound and row
            // 5888's top edge is its south bound.
            double north = (double)Call(Importer, "TileYToLat", 5887, 14);
            double south = (double)Call(Importer, "TileYToLat", 5888, 14);
            Assert.True(north > 45.0968 && 45.0968 > south);
            // At 45 degrees a z14 tile is about 0.0155 degrees tall, so the point lies within two
            // decimals of the tile's middle latitude.
            Assert.Equal(45.0968, (north + south) / 2, 2);
            // Tile 0's north edge is the Web Mercator limit; the equator is the middle row's edge.
            Assert.Equal(85.0511288, (double)Call(Importer, "TileYToLat", 0, 5), 6);
            // Zoom 5 has 32 rows, so row 16's top edge is the equator.
            Assert.Equal(0.0, (double)Call(Importer, "TileYToLat", 16, 5), 9);
        }

        /// <summary>
        /// Requested zooms below 1 rise to 1 and those above 14 fall to 14; values in range pass
        /// through.
        /// </summary>
        [Theory]
        [InlineData(0, 1)]
        [InlineData(1, 1)]
        [InlineData(12, 12)]
        [InlineData(14, 14)]
        [InlineData(20, 14)]
        public void Terrain_zoom_is_clamped_to_what_the_tileset_serves(int asked, int used)
        {
            Assert.Equal(used, (int)Call(TerrainConfig, "ClampZoom", asked));
        }

        [Fact]
        public void Tile_address_names_the_raw_dem_tile_and_its_base_is_a_setting()
        {
            // The collection's server setup has set this address; it is saved and restored in
            // finally so later tests still reach the local tile server.
            var saved = Environment.GetEnvironmentVariable("WELROLOR_TERRAIN_TILES_URL");
            try
            {
                // With the setting cleared the built-in base address is used; the path carries
                // zoom, x and y in that order.
                Environment.SetEnvironmentVariable("WELROLOR_TERRAIN_TILES_URL", null);
                Assert.Equal("https://api.mapbox.com/v4/mapbox.mapbox-terrain-dem-v1/14/8610/5887.pngraw?access_token=YOUR_MAPBOX_ACCESS_TOKEN",
                    (string)Call(TerrainConfig, "TileUrl", 14, 8610, 5887));
                // A set value replaces only the base; path and query stay the same, so here zoom
                // 3, x 4 and y 5 land in the same places.
                Environment.SetEnvironmentVariable("WELROLOR_TERRAIN_TILES_URL", "http://127.0.0.1:8123");
                Assert.Equal("http://127.0.0.1:8123/v4/mapbox.mapbox-terrain-dem-v1/3/4/5.pngraw?access_token=YOUR_MAPBOX_ACCESS_TOKEN",
                    (string)Call(TerrainConfig, "TileUrl", 3, 4, 5));
            }
            finally
            {
                Environment.SetEnvironmentVariable("WELROLOR_TERRAIN_TILES_URL", saved);
            }
        }

        // A tile whose pixels carry the heights by the terrain-RGB rule: value = (h + 10000) * 10
        // as R*65536 + G*256 + B.
        static byte[] TerrainTile(int size, Func<int, int, double> height)
        {
            // A 24-bit bitmap has no alpha, and saving it as PNG gives the importer real PNG bytes
            // to decode.
            using (var bmp = new Bitmap(size, size, PixelFormat.Format24bppRgb))
            {
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        // Worked case: h = -12.3 gives v = 99877, so R = 1, G = 134 and B = 37
                        // (65536 + 34304 + 37); rounding keeps heights to 0.1 m, which is why the
                        // tests use tenths.
                        int v = (int)Math.Round((height(x, y) + 10000.0) * 10.0);
                        bmp.SetPixel(x, y, Color.FromArgb((v >> 16) & 255, (v >> 8) & 255, v & 255));
                    }
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }

        [Fact]
        public void Terrain_rgb_pixels_decode_to_metres_at_their_place_in_the_grid()
        {
            // Heights step 10 m per column and 0.1 m per row, so swapping x and y or shifting by
            // one cell shows up in the asserts.
            Func<int, int, double> h = (x, y) => -12.3 + x * 10.0 + y * 0.1;
            var png = TerrainTile(256, h);
            var grid = new double[512, 256];
            // The tile is written at column offset 256 and row offset 0 of a 512 x 256 grid
            // indexed [x, y], so it fills the right half and the call returns true.
            Assert.True((bool)Call(Importer, "DecodeTerrainTileInto", png, grid, 256, 0, 512, 256));
            Assert.Equal(h(0, 0), grid[256, 0], 6);
            Assert.Equal(h(17, 200), grid[256 + 17, 200], 6);
            Assert.Equal(h(255, 255), grid[511, 255], 6);
            Assert.Equal(0.0, grid[0, 0]);                   // the left tile's cells are untouched
        }

        [Fact]
        public void Terrain_rgb_decoding_is_clipped_to_the_grid()
        {
            var png = TerrainTile(256, (x, y) => 1000.0);
            var grid = new double[300, 300];
            // Placed at 100, 200 in a 300 x 300 grid, only 200 columns and 100 rows of the tile
            // fit; they fill x 100..299 and y 200..299, and the rest of the tile is skipped.
            Assert.True((bool)Call(Importer, "DecodeTerrainTileInto", png, grid, 100, 200, 300, 300));
            Assert.Equal(1000.0, grid[299, 299], 6);
            Assert.Equal(1000.0, grid[100, 200], 6);
            // Column 99 lies left of the placed tile, so it keeps its default zero.
            Assert.Equal(0.0, grid[99, 299]);
            // An offset at the grid's width leaves nothing to write, and the call returns false.
            Assert.False((bool)Call(Importer, "DecodeTerrainTileInto", png, grid, 300, 0, 300, 300));
            // Empty bytes are no image, and the call reports false.
            Assert.False((bool)Call(Importer, "DecodeTerrainTileInto", new byte[0], grid, 0, 0, 300, 300));
        }

        [Fact]
        public void Elevation_samples_bilinearly_and_holds_the_edge_outside()
        {
            // Indexed [x, y], this gives grid[0,0] = 0, grid[0,1] = 10, grid[1,0] = 20 and
            // grid[1,1] = 30.
            var grid = new double[,] { { 0, 10 }, { 20, 30 } };   // [x, y]
            // Halfway on both axes averages the four corners: (0 + 10 + 20 + 30) / 4 = 15.
            Assert.Equal(15.0, (double)Call(Importer, "SampleElevation", grid, 2, 2, 0.5, 0.5), 9);
            // A quarter of the way along x at y = 0 lies between 0 and 20 and gives 5, which also
            // fixes that the first coordinate is x.
            Assert.Equal(5.0, (double)Call(Importer, "SampleElevation", grid, 2, 2, 0.25, 0.0), 9);
            // Points past the last cell hold the edge value, here the far corner 30; points below
            // zero hold the near corner 0.
            Assert.Equal(30.0, (double)Call(Importer, "SampleElevation", grid, 2, 2, 5.0, 9.0), 9);
            Assert.Equal(0.0, (double)Call(Importer, "SampleElevation", grid, 2, 2, -3.0, -1.0), 9);
        }

        [Theory]
        [InlineData(45.0, 9.0, 500.0)]
        [InlineData(-37.7968, 145.0085, 350.0)]
        [InlineData(0.0, 0.0, 10000.0)]
        public void Radius_gives_a_box_of_that_half_size_on_the_sphere(double lat, double lon, double radius)
        {
            // The box reads min latitude, min longitude, max latitude, max longitude.
            var box = (double[])Call(Importer, "BBoxFromCentreRadius", lat, lon, radius);
            Assert.Equal(4, box.Length);
            // Radius over the equatorial radius of 6378137 m is the angle in radians; longitude
            // widens by 1/cos(latitude), so 500 m at 45 N gives 0.004492 and 0.006353 degrees.
            double dLat = radius / 6378137.0 * 180.0 / Math.PI;
            double dLon = dLat / Math.Cos(lat * Math.PI / 180.0);
            Assert.Equal(lat - dLat, box[0], 9);
            Assert.Equal(lon - dLon, box[1], 9);
            Assert.Equal(lat + dLat, box[2], 9);
            Assert.Equal(lon + dLon, box[3], 9);
            // 500 m is about 0.0045 degrees of latitude.
            if (radius == 500.0) Assert.Equal(0.0045, box[2] - lat, 4);
        }

        /// <summary>
        /// Builds a box 0.001 degrees either side of the point, in the order BBoxFromCentreRadius
        /// returns, and passes the whole array as BuildUtmFrame's single argument; the frame's Lat0
        /// and Lon0 are the box's centre.
        /// </summary>
        static object Frame(double lat, double lon)
            => Call(Importer, "BuildUtmFrame", new object[] { new[] { lat - 0.001, lon - 0.001, lat + 0.001, lon + 0.001 } });

        [Fact]
        public void Utm_frame_on_a_central_meridian_has_the_known_coordinates()
        {
            // 45 N on zone 32's central meridian (9 E): easting 500000, northing 4982950.4,
            // scale 0.9996 and no convergence.
            var frame = Frame(45.0, 9.0);
            // Zone = floor((9 + 180) / 6) + 1 = 32, whose central meridian is 9 E.
            Assert.Equal(32, Field<int>(frame, "Zone"));
            Assert.True(Field<bool>(frame, "Northern"));
            var origin = Field<double[]>(frame, "OriginUtm");
            Assert.Equal(500000.0, origin[0], 2);
            // Zero decimals means within half a metre.
            Assert.Equal(4982950.4, origin[1], 0);
            Assert.Equal(0.9996, Field<double>(frame, "ScaleFactor"), 4);
            Assert.Equal(0.0, Field<double>(frame, "Convergence"), 6);
        }

        [Theory]
        [InlineData(45.0968, 9.1955, 32, true)]
        [InlineData(-37.7968, 145.0085, 55, false)]
        [InlineData(51.5, -0.1, 30, true)]
        public void Utm_frame_takes_the_zone_hemisphere_and_convergence_of_the_centre(double lat, double lon, int zone, bool north)
        {
            // Zones follow floor((lon + 180) / 6) + 1: 9.1955 gives 32, 145.0085 gives 55 and -0.1
            // gives 30; the hemisphere follows the latitude's sign.
            var frame = Frame(lat, lon);
            Assert.Equal(zone, Field<int>(frame, "Zone"));
            Assert.Equal(north, Field<bool>(frame, "Northern"));
            Assert.Equal(lat, Field<double>(frame, "Lat0"), 9);
            Assert.Equal(lon, Field<double>(frame, "Lon0"), 9);
            // The grid bearing of true north: minus (longitude from the central meridian) x sin(latitude).
            double dLon = (lon - (zone * 6 - 183)) * Math.PI / 180.0;
            double expected = -Math.Atan(Math.Tan(dLon) * Math.Sin(lat * Math.PI / 180.0));
            // The four-decimal tolerance is in radians, as is the expected value.
            Assert.Equal(expected, Field<double>(frame, "Convergence"), 4);
            var origin = Field<double[]>(frame, "OriginUtm");
            // These ranges are loose bounds: eastings within 160 to 840 km, northings within 0 to
            // 10,000 km, and a scale between 0.9995 and 1.001.
            Assert.InRange(origin[0], 160000.0, 840000.0);
            Assert.InRange(origin[1], 0.0, 10000000.0);
            Assert.InRange(Field<double>(frame, "ScaleFactor"), 0.9995, 1.001);
        }
    }
}
