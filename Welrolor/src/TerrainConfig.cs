namespace Welrolor
{
    /// <summary>
    /// Where the terrain DEM comes from.
    /// </summary>
    internal static class TerrainConfig
    {
        public const string TilesetId = "mapbox.mapbox-terrain-dem-v1";

        /// <summary>
        /// The highest zoom the tileset is requested at.
        /// </summary>
        public const int MaxZoom = 14;

        /// <summary>Clamp a requested terrain zoom into what the tileset actually serves.</summary>
        public static int ClampZoom(int z)
        {
            // Any zoom below 1 becomes 1 and any above 14 becomes 14, so tile addresses stay in
            // range.
            if (z < 1) return 1;
            if (z > MaxZoom) return MaxZoom;
            return z;
        }

        public static string TileUrl(int zoom, int tx, int ty)
            => $"{System.Environment.GetEnvironmentVariable("WELROLOR_TERRAIN_TILES_URL") ?? "https://api.mapbox.com"}/v4/{TilesetId}/{zoom}/{tx}/{ty}.pngraw" +
               "?access_token=YOUR_MAPBOX_ACCESS_TOKEN";
    }
}
