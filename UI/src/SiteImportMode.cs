namespace UI
{
    /// <summary>
    /// The kind of site data to import. The picker, the map view and the import command name the
    /// same modes differently; those names are aliases with the same value.
    /// </summary>
    public enum SiteImportMode
    {
        /// <summary>2D site plan from OpenStreetMap.</summary>
        Osm2D,
        /// <summary>3D buildings and topography from OpenStreetMap.</summary>
        Osm2D3D,
        /// <summary>Google photorealistic 3D tiles.</summary>
        GoogleTiles3D,
        /// <summary>Google 2D satellite imagery.</summary>
        GoogleSatellite2D,
        Terrain,

        OSM = Osm2D,
        Topography = Osm2D,
        OSM3D = Osm2D3D,
        Buildings3D = Osm2D3D,
        Google3D = GoogleTiles3D,
        Photorealistic3D = GoogleTiles3D,
        Satellite2D = GoogleSatellite2D,
    }
}
