using System;
using System.Globalization;
using Rhino;

namespace Welrolor
{
    /// <summary>
    /// The chosen site, held statically and persisted into the document's strings when it is set.
    /// </summary>
    internal static class SiteExtent
    {
        private const string Section = "Welrolor";
        private const string KeyBBox = "SiteExtent.BBox";
        private const string KeyGeoref = "SiteExtent.Georef";
        private const string KeyZoom = "SiteExtent.TerrainZoom";

        private static double[] _bbox;
        private static bool _georef;
        private static int _terrainZoom = TerrainConfig.MaxZoom;

        /// <summary>
        /// Only a four-value array counts as a site; Set and LoadFromDocument never store any other
        /// length.
        /// </summary>
        public static bool Has => _bbox != null && _bbox.Length == 4;

        public static double[] BBox     // clone: callers must never mutate the agreed extent
            => _bbox == null ? null : (double[])_bbox.Clone();

        public static bool Georef => _georef;
        /// <summary>The user's DEM resolution preference, applied when the site is chosen/reloaded.</summary>
        public static int TerrainZoom => _terrainZoom;

        public static void Set(RhinoDoc doc, double[] bbox, bool georef, int terrainZoom)
        {
            if (bbox == null || bbox.Length != 4) return;
            // The input is copied so the caller cannot change the stored extent afterwards.
            _bbox = (double[])bbox.Clone();
            _georef = georef;
            _terrainZoom = TerrainConfig.ClampZoom(terrainZoom);

            // With no document the extent is still held in memory, but only for this session.
            if (doc == null) return;
            var ci = CultureInfo.InvariantCulture;
            try
            {
                doc.Strings.SetString(Section, KeyBBox,
                    string.Format(ci, "{0:R};{1:R};{2:R};{3:R}", _bbox[0], _bbox[1], _bbox[2], _bbox[3]));
                doc.Strings.SetString(Section, KeyGeoref, _georef ? "1" : "0");
                doc.Strings.SetString(Section, KeyZoom, _terrainZoom.ToString(ci));
            }
            catch (Exception) { /* no document to record against */ }
        }

        /// <summary>Restore the cached extent for the current document, once per session.</summary>
        public static void LoadFromDocument(RhinoDoc doc)
        {
            // An extent already held is kept, so loading never overwrites a site chosen in this
            // session.
            if (doc == null || Has) return;
            var ci = CultureInfo.InvariantCulture;
            try
            {
                string raw = doc.Strings.GetValue(Section, KeyBBox);
                if (string.IsNullOrWhiteSpace(raw)) return;
                var parts = raw.Split(';');
                if (parts.Length != 4) return;
                var bbox = new double[4];
                for (int i = 0; i < 4; i++)
                    if (!double.TryParse(parts[i], NumberStyles.Float, ci, out bbox[i])) return;
                _bbox = bbox;
                _georef = doc.Strings.GetValue(Section, KeyGeoref) == "1";
                // A missing or unreadable zoom keeps the current preference, and a stored one is
                // clamped into range.
                if (int.TryParse(doc.Strings.GetValue(Section, KeyZoom), NumberStyles.Integer, ci, out int z))
                    _terrainZoom = TerrainConfig.ClampZoom(z);
            }
            catch (Exception) { /* no document to record against */ }
        }

        public static void Clear(RhinoDoc doc)
        {
            // Only the bbox is reset; the georef flag and zoom keep their values for the next Set.
            _bbox = null;
            if (doc == null) return;
            try
            {
                doc.Strings.Delete(Section, KeyBBox);
                doc.Strings.Delete(Section, KeyGeoref);
                doc.Strings.Delete(Section, KeyZoom);
            }
            catch (Exception) { /* no document to record against */ }
        }

        /// <summary>One line for logs and the preflight error.</summary>
        public static string Describe()
        {
            if (!Has) return "(none)";
            // The layout is taken as [lat0, lon0, lat1, lon1]; the centre is the mean of each
            // pair.
            double cLat = (_bbox[0] + _bbox[2]) * 0.5;
            double cLon = (_bbox[1] + _bbox[3]) * 0.5;
            // Approximate metres, enough for "is this the same area I started in".
            double w = Math.Abs(_bbox[3] - _bbox[1]) * (Math.PI / 180.0) * 6378137.0 * Math.Cos(cLat * Math.PI / 180.0);
            double h = Math.Abs(_bbox[2] - _bbox[0]) * (Math.PI / 180.0) * 6378137.0;
            return $"{w:F0} x {h:F0} m centred on {cLat:F5}, {cLon:F5}";
        }
    }
}
