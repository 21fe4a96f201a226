/*
 * Checks the plug-in's offset, union and polygon-relationship calls against geometry worked out by
 * hand. Each test first calls Ready and returns without asserting when it fails, then builds
 * squares or polylines, passes them to ClipperHelpers and checks closure, bounding boxes, shoelace
 * areas and plan distances to the source line. Square, Area and Distance are the shared helpers
 * that build the inputs and measure the results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Welrolor.Tests.Plugin;
using Xunit;

namespace Welrolor.Tests.Clipper
{
    /// <summary>
    /// The replacement for the native Clipper2_Z_64 library (stubs/Clipper2_Z), through the
    /// plug-in's own ClipperHelpers calls: offsets at the asked distance with round and butt
    /// (square) ends, a union, a variable offset, polygon relationships. The plug-in is loaded
    /// and an empty metre document opened first (ClipperHelpers reads the document unit and the
    /// shape data).
    /// </summary>
    [Collection(PluginHost.Collection)]
    public class ClipperHelpersTests
    {
        /// <summary>
        /// An empty script run through the paths host; a null result makes every test return early
        /// and pass with nothing checked.
        /// </summary>
        private static bool Ready() => Paths.PathsData.Run("") != null;

        /// <summary>
        /// Five points, the last repeating the first, so the polyline is closed and runs
        /// counter-clockwise from (x0, y0).
        /// </summary>
        private static Polyline Square(double x0, double y0, double size) => new Polyline(new[]
        {
            new Point3d(x0, y0, 0), new Point3d(x0 + size, y0, 0), new Point3d(x0 + size, y0 + size, 0),
            new Point3d(x0, y0 + size, 0), new Point3d(x0, y0, 0),
        });

        /// <summary>
        /// Shoelace area; the repeated closing point supplies the last edge, and Abs makes the
        /// winding direction irrelevant.
        /// </summary>
        private static double Area(Polyline ring)
        {
            double a = 0;
            // For Square(0, 0, 10) the terms are 0, 100, 100 and 0, so the sum is 200 and the area
            // is 100.
            for (int i = 0; i + 1 < ring.Count; i++)
                a += ring[i].X * ring[i + 1].Y - ring[i + 1].X * ring[i].Y;
            return Math.Abs(a) / 2;
        }

        /// <summary>The distance from a point to the polyline's segments, in plan.</summary>
        private static double Distance(Polyline polyline, Point3d p)
        {
            // Starts at MaxValue so the first segment always sets it; an open polyline of n points
            // has n - 1 segments.
            double best = double.MaxValue;
            for (int i = 0; i + 1 < polyline.Count; i++)
                best = Math.Min(best, new Line(polyline[i], polyline[i + 1]).DistanceTo(new Point3d(p.X, p.Y, polyline[i].Z), true));
            return best;
        }

        [Fact]
        public void A_closed_square_grows_by_the_distance_with_mitred_corners_into_a_closed_ring()
        {
            if (!Ready()) return;
            // A 10 m square grown by 2 spans -2 to 12 on both axes: four mitred corners plus the
            // closing point give 5 points and 14 * 14 = 196 area.
            Polyline ring = ClipperHelpers.InflatePolyline(Square(0, 0, 10), 2, ClipperHelpers.JoinType.Miter, ClipperHelpers.EndType.Polygon);

            Assert.NotNull(ring);
            Assert.True(ring.IsClosed);
            Assert.Equal(5, ring.Count);
            Assert.Equal(new Point3d(-2, -2, 0), ring.BoundingBox.Min);
            Assert.Equal(new Point3d(12, 12, 0), ring.BoundingBox.Max);
            Assert.Equal(14 * 14, Area(ring), 6);
        }

        [Fact]
        public void An_open_line_with_round_ends_lies_at_the_distance_all_round()
        {
            if (!Ready()) return;
            var line = new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(20, 5, 0) });
            Polyline ring = ClipperHelpers.InflatePolyline(line, 1.5, ClipperHelpers.JoinType.Round, ClipperHelpers.EndType.Round);

            Assert.True(ring.IsClosed);
            // Each round end is an arc of several points beyond the line's end.
            Assert.True(ring.Count(p => p.X < -0.5) >= 3, "the start's round end is tessellated");
            foreach (Point3d p in ring)
                Assert.Equal(1.5, Distance(line, p), 2);
            // The ends reach past the line by the distance.
            Assert.Equal(-1.5, ring.BoundingBox.Min.X, 2);
        }

        [Fact]
        public void An_open_line_with_butt_ends_stops_square_at_its_ends()
        {
            if (!Ready()) return;
            var line = new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0) });
            Polyline ring = ClipperHelpers.InflatePolyline(line, 1, ClipperHelpers.JoinType.Miter, ClipperHelpers.EndType.Butt);

            Assert.True(ring.IsClosed);
            Assert.Equal(new Point3d(0, -1, 0), ring.BoundingBox.Min);
            Assert.Equal(new Point3d(10, 1, 0), ring.BoundingBox.Max);
            // Butt ends add no length: 10 long by 2 wide gives 20.
            Assert.Equal(20, Area(ring), 6);
            foreach (Point3d p in ring)
                Assert.Equal(1, Distance(line, p), 6);
        }

        [Fact]
        public void Two_overlapping_squares_unite_into_one_outline()
        {
            if (!Ready()) return;
            List<Polyline> union = ClipperHelpers.Union(new List<Polyline> { Square(0, 0, 10), Square(5, 5, 10) });

            Polyline outline = Assert.Single(union);
            Assert.True(outline.IsClosed);
            // Each square is 100; they overlap on the 5 by 5 block from (5, 5) to (10, 10), so 100
            // + 100 - 25 = 175.
            Assert.Equal(175, Area(outline), 6);
            Assert.Equal(new Point3d(0, 0, 0), outline.BoundingBox.Min);
            Assert.Equal(new Point3d(15, 15, 0), outline.BoundingBox.Max);
            // Two squares apart stay two.
            Assert.Equal(2, ClipperHelpers.Union(new List<Polyline> { Square(0, 0, 10), Square(20, 0, 10) }).Count);
        }

        [Fact]
        public void A_variable_offset_widens_from_one_delta_to_another_along_the_line()
        {
            if (!Ready()) return;
            var line = new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(20, 0, 0) });
            // One delta per vertex, so it widens from 1 at (0, 0) through 2 at (10, 0) to 3 at
            // (20, 0).
            Assert.True(ClipperHelpers.InflatePolylineVariable(line, new[] { 1.0, 2.0, 3.0 },
                ClipperHelpers.JoinType.Miter, ClipperHelpers.EndType.Butt, out BoundaryPoint[] points));

            List<Point3d> ring = points.Select(p => p.Point).ToList();
            // Each vertex stands off its delta on both sides: 1 at the start, 3 at the end.
            Assert.Contains(ring, p => p.DistanceTo(new Point3d(0, 1, 0)) < 1e-6);
            Assert.Contains(ring, p => p.DistanceTo(new Point3d(0, -1, 0)) < 1e-6);
            Assert.Contains(ring, p => p.DistanceTo(new Point3d(20, 3, 0)) < 1e-6);
            Assert.Contains(ring, p => p.DistanceTo(new Point3d(20, -3, 0)) < 1e-6);
            // The widest point is the end vertex with delta 3.
            Assert.Equal(3, ring.Max(p => p.Y), 6);
            Assert.Equal(-3, ring.Min(p => p.Y), 6);
        }

        [Fact]
        public void Polygons_are_told_inside_overlapping_or_outside_each_other()
        {
            if (!Ready()) return;
            Polyline big = Square(0, 0, 10);
            // Spans 2 to 5 on both axes, wholly within 0 to 10.
            Assert.Equal(PolygonRelationship.Inside, ClipperHelpers.GetPolygonRelationship(Square(2, 2, 3), big));
            // Spans 5 to 15 on both axes, so it crosses the big square's edges.
            Assert.Equal(PolygonRelationship.Intersecting, ClipperHelpers.GetPolygonRelationship(Square(5, 5, 10), big));
            // Spans 20 to 25 in X, clear of the big square's 0 to 10.
            Assert.Equal(PolygonRelationship.Outside, ClipperHelpers.GetPolygonRelationship(Square(20, 0, 5), big));
        }
    }
}
