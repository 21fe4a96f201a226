using System;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Welrolor.Tests.Plugin;
using Xunit;

namespace Welrolor.Tests.Site
{
    /// <summary>
    /// Welrolor_ImportSite run from the host's command line against the stand-in OSM and terrain
    /// servers: the mode card is clicked, the map view (no browser here) is closed, and the
    /// command's own prompt takes latitude, longitude and radius.
    /// </summary>
    [Collection("Site import")]
    public class ImportSiteTests
    {
        private static string Import(string card, double lat, double lon, double radius)
        {
            return PluginHost.Run(PluginHost.FreshDocument + string.Format(CultureInfo.InvariantCulture,
                " Welrolor_ImportSite @click \"{0}\" @close \"Welrolor - Select Area to Import\" {1} {2} {3}",
                card, lat, lon, radius));
        }

        private static RhinoObject[] OnLayer(string fullPath)
        {
            var doc = RhinoDoc.ActiveDoc;
            int index = doc.Layers.FindByFullPath(fullPath, -1);
            Assert.True(index >= 0, "no layer " + fullPath);
            return doc.Objects.Where(o => o.Attributes.LayerIndex == index).ToArray();
        }

        [Fact]
        public void Millbrook_comes_in_with_roads_extruded_buildings_water_and_terrain() => PluginHost.Job(() =>
        {
            string output = Import("3D Context (OSM)", 45.0968, 9.1955, 300);

            Assert.Contains("UTM Zone 32N", output);
            var doc = RhinoDoc.ActiveDoc;

            // Terrain from the elevation tiles, trimmed to the 300 m box: the grid's heights there
            // run from 168 m (south edge) to about 205 m (the hill).
            var terrain = Assert.Single(doc.Objects, o => o.Geometry is Mesh);
            BoundingBox ground = terrain.Geometry.GetBoundingBox(true);
            Assert.InRange(ground.Min.Z, 164.0, 170.0);
            Assert.InRange(ground.Max.Z, 200.0, 210.0);
            Assert.InRange(ground.Max.X - ground.Min.X, 590.0, 620.0);
            Assert.InRange(ground.Max.Y - ground.Min.Y, 590.0, 620.0);

            // Buildings stand on the ground, sunk 1 m: height (or levels x 3 m, or 9 m) + 1 m.
            void Building(string layer, double height, double width, double depth)
            {
                var b = Assert.Single(OnLayer(layer));
                Assert.IsType<Extrusion>(b.Geometry);
                BoundingBox box = b.Geometry.GetBoundingBox(true);
                Assert.Equal(height + 1.0, box.Max.Z - box.Min.Z, 3);
                Assert.Equal(width, box.Max.X - box.Min.X, 0);
                Assert.Equal(depth, box.Max.Y - box.Min.Y, 0);
                Assert.InRange(box.Min.Z, ground.Min.Z - 2.0, ground.Max.Z);
            }
            Building("Buildings::church", 22.0, 18.0, 30.0);
            Building("Buildings::garage", 3.0, 6.0, 5.0);
            Assert.Equal(2, OnLayer("Buildings::house").Length);
            Assert.Equal(2, OnLayer("Buildings::generic").Length);
            Assert.Contains(OnLayer("Buildings::generic"), o => Math.Abs(o.Geometry.GetBoundingBox(true).Diagonal.Z - 10.0) < 1e-3);
            Assert.Contains(OnLayer("Buildings::school"), o => Math.Abs(o.Geometry.GetBoundingBox(true).Diagonal.Z - 10.0) < 1e-3);

            // Roads: centrelines by class, and their outlines draped on the terrain.
            Assert.Single(OnLayer("Roads::local::residential"));
            Assert.Single(OnLayer("Roads::local::tertiary"));
            Assert.NotEmpty(OnLayer("Roads::projected"));
            Assert.All(OnLayer("Roads::surface"), o => Assert.True(o.Geometry.GetBoundingBox(true).Min.Z > 160.0));

            // Water: the pond as a closed outline, the brook clipped to the box.
            var pond = (Curve)Assert.Single(OnLayer("Water::waterbody::natural")).Geometry;
            Assert.True(pond.IsClosed);
            var brook = Assert.Single(OnLayer("Water::waterway::stream")).Geometry.GetBoundingBox(true);
            Assert.InRange(brook.Min.X, -301.0, -299.0);

            // The document is anchored at the site centre, turned by the grid convergence.
            EarthAnchorPoint anchor = doc.EarthAnchorPoint;
            Assert.Equal(45.0968, anchor.EarthBasepointLatitude, 9);
            Assert.Equal(9.1955, anchor.EarthBasepointLongitude, 9);
            Assert.Equal(-Math.Sin(0.1385 * Math.PI / 180), anchor.ModelNorth.X, 4);
            Assert.Equal(0.0, anchor.ModelBasePoint.DistanceTo(Point3d.Origin), 9);

            // The extent is kept with the document.
            var stored = doc.Strings.GetValue("Welrolor", "SiteExtent.BBox").Split(';')
                .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            double dLat = 300.0 / 6378137.0 * 180.0 / Math.PI;
            Assert.Equal(45.0968 - dLat, stored[0], 9);
            Assert.Equal(45.0968 + dLat, stored[2], 9);
        });

        [Fact]
        public void A_school_also_tagged_as_an_amenity_is_extruded_once() => PluginHost.Job(() =>
        {
            Import("3D Context (OSM)", 45.0968, 9.1955, 300);

            // building=school and amenity=school: the solid on the building's layer, the outline
            // alone on the amenity's.
            Assert.IsType<Extrusion>(Assert.Single(OnLayer("Buildings::school")).Geometry);
            Assert.IsAssignableFrom<Curve>(Assert.Single(OnLayer("Amenity::education::school")).Geometry);
        });

        [Fact]
        public void Riverside_south_of_the_equator_brings_its_multipolygon_hall() => PluginHost.Job(() =>
        {
            string output = Import("3D Context (OSM)", -37.7968, 145.0085, 350);

            Assert.Contains("UTM Zone 55S", output);
            // The hall is a multipolygon relation: outer and inner rings, both 12 m + 1 m.
            var outer = Assert.Single(OnLayer("Buildings::generic::outer")).Geometry.GetBoundingBox(true);
            var inner = Assert.Single(OnLayer("Buildings::generic::inner")).Geometry.GetBoundingBox(true);
            Assert.Equal(13.0, outer.Max.Z - outer.Min.Z, 3);
            Assert.True(outer.Contains(new Point3d(inner.Center.X, inner.Center.Y, outer.Center.Z)));
            Assert.Equal(-37.7968, RhinoDoc.ActiveDoc.EarthAnchorPoint.EarthBasepointLatitude, 9);
            // The river valley: the terrain lies between 3 m and 20 m.
            var terrain = Assert.Single(RhinoDoc.ActiveDoc.Objects, o => o.Geometry is Mesh).Geometry.GetBoundingBox(true);
            Assert.InRange(terrain.Min.Z, 0.0, 5.0);
            Assert.InRange(terrain.Max.Z, 10.0, 20.0);
        });

        [Fact]
        public void An_empty_place_and_the_keyless_google_route_add_nothing() => PluginHost.Job(() =>
        {
            string output = Import("3D Context (OSM)", 10.5, 20.5, 200);
            Assert.Contains("No OSM data to import.", output);
            Assert.Empty(RhinoDoc.ActiveDoc.Objects);

            output = Import("3D Photorealistic (Geolocation)", 45.0968, 9.1955, 300);
            Assert.Contains("need a Map Tiles API key", output);
            Assert.Empty(RhinoDoc.ActiveDoc.Objects);
        });
    }
}
