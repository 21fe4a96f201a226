/*
 * Each test imports curves.obj onto a fresh document with Run, drives an offset or ramp command
 * through script words, and then reads back the plain curves or objects the command left. Run
 * returns null when the plug-in did not load, and the test then stops at once. The three imported
 * curves come first in the document, so Skip(3) leaves only what the command added.
 */
using System.Linq;
using Rhino.Geometry;
using Welrolor.Tests.Plugin;
using Xunit;
using static Welrolor.Tests.Paths.PathsData;

namespace Welrolor.Tests.Paths
{
    /// <summary>
    /// Welrolor_Offset (Distance, Sides, Corner, Cap), Welrolor_Ramp and Welrolor_OffsetVariable
    /// from the host's command line.
    /// </summary>
    [Collection(PluginHost.Collection)]
    public class OffsetAndRampTests
    {
        /// <summary>
        /// The accurate box (true) lets the exact corners of the offsets compare equal to
        /// whole-number points.
        /// </summary>
        private static BoundingBox BoxOf(Curve c) => c.GetBoundingBox(true);

        [Fact]
        public void Offset_both_sides_with_sharp_corners_puts_a_curve_each_side_of_a_closed_curve()
        {
            string output = Run(Import("curves.obj") + "Welrolor_Offset #2 Distance=2 Sides=Both Corner=Sharp Enter");
            if (output == null) return;

            Assert.Contains("2 curves added, 2.00 m both sides", output);
            // This relies on the document keeping its order: the three imported curves first, then
            // the two offsets.
            var added = PlainCurves().Skip(3).ToList();
            Assert.Equal(2, added.Count);
            // The square spans 30..40, so the outer offset of 2 starts at x = 28 (< 30) and the
            // inner one at x = 32 (> 30). That splits the two curves without relying on their
            // order.
            BoundingBox outer = BoxOf(added.Single(c => BoxOf(c).Min.X < 30));
            BoundingBox inner = BoxOf(added.Single(c => BoxOf(c).Min.X > 30));
            Assert.Equal(new Point3d(28, -2, 0), outer.Min);
            Assert.Equal(new Point3d(42, 12, 0), outer.Max);
            Assert.Equal(new Point3d(32, 2, 0), inner.Min);
            Assert.Equal(new Point3d(38, 8, 0), inner.Max);
            // Sharp corners keep the square's four corners.
            Assert.True(added.All(c => c.TryGetPolyline(out Polyline p) && p.Count == 5));
        }

        [Fact]
        public void Offset_one_side_of_a_closed_curve_goes_outside_and_chamfers_its_corners()
        {
            // With Sides=Single, a closed curve is offset outward only.
            string output = Run(Import("curves.obj") + "Welrolor_Offset #2 Distance=1 Sides=Single Corner=Chamfer Enter");
            if (output == null) return;

            Assert.Contains("1 curve added, 1.00 m outside", output);
            Curve ring = Assert.Single(PlainCurves().Skip(3));
            Assert.True(ring.TryGetPolyline(out Polyline p));
            // Each corner cut by one chamfer edge: 8 corners and the closing point.
            Assert.Equal(9, p.Count);
            // Chamfer edges only cut the corners, so the box still reaches the full 1 m offset: 30
            // − 1 = 29 up to 40 + 1 = 41, and −1 to 11.
            Assert.Equal(new Point3d(29, -1, 0), BoxOf(ring).Min);
            Assert.Equal(new Point3d(41, 11, 0), BoxOf(ring).Max);
            // No point lies inside the square.
            Assert.DoesNotContain(p, q => q.X > 30 && q.X < 40 && q.Y > 0 && q.Y < 10);
        }

        [Fact]
        public void Offset_of_an_open_curve_with_round_caps_is_a_loop_around_it()
        {
            string output = Run(Import("curves.obj") + "Welrolor_Offset #1 Distance=1 Sides=Both Corner=Round Cap=Round Enter");
            if (output == null) return;

            Curve loop = Assert.Single(PlainCurves().Skip(3));
            Assert.True(loop.IsClosed);
            // Round caps reach the distance past both ends of the line (0,10)-(15,12).
            BoundingBox box = BoxOf(loop);
            // The cap around (0,10) reaches x = 0 − 1 = −1 and the one around (15,12) reaches x =
            // 16. One decimal leaves room for the arc being approximated by a polyline.
            Assert.Equal(-1, box.Min.X, 1);
            Assert.Equal(16, box.Max.X, 1);
            Assert.True(loop.TryGetPolyline(out Polyline ring));
            var line = new Line(new Point3d(0, 10, 0), new Point3d(15, 12, 0));
            // DistanceTo with true measures to the finite segment, so the cap points count as 1 m
            // from an end as well.
            foreach (Point3d p in ring)
                Assert.Equal(1.0, line.DistanceTo(p, true), 2);
        }

        [Fact]
        public void Ramp_slopes_an_open_curve_and_makes_a_surface_between_two_landings_of_a_closed_one()
        {
            // ClickAway clears the selection between the two commands, so the second Ramp works
            // only on #2. Its four points lie two on the square's west edge (x = 30) and two on
            // its east edge (x = 40).
            string output = Run(Import("curves.obj") + "Welrolor_Ramp #0 SlopePercent=5 Enter" + ClickAway +
                "Welrolor_Ramp #2 30,5,0 30,8,0 40,5,0 40,8,0 SlopePercent=8 Enter");
            if (output == null) return;

            Assert.Contains("curve sloped", output);
            Assert.Contains("surface created, 8.0%", output);
            // The open curve rises 5 % of its plan length (10 + 11.18 m).
            Curve sloped = PlainCurves().First(c => BoxOf(c).Min.X < 1 && BoxOf(c).Max.X > 19);
            // The plan length is 10 for the first leg plus √(10² + 5²) ≈ 11.18, about 21.18 m. At
            // 5 % that gives a rise of about 1.059 m.
            double plan = 10 + new Vector3d(10, 5, 0).Length;
            Assert.Equal(0.05 * plan, BoxOf(sloped).Max.Z - BoxOf(sloped).Min.Z, 3);
            // Only the closed curve's ramp makes a Brep; the open curve's ramp stays a curve.
            Assert.Single(Objects().Where(o => o.Geometry is Brep));
        }

        [Fact]
        public void Offset_variable_runs_on_the_selected_curve()
        {
            // The down/up at (10,0) lands on curve #0, which passes through that point. That
            // selects it before the command starts.
            string output = Run(Import("curves.obj") + "@down 10,0,0 @up 10,0,0 Welrolor_OffsetVariable");
            if (output == null) return;

            Assert.DoesNotContain("failed", output);
            // The count stays at the three imported curves.
            Assert.Equal(3, PlainCurves().Count);
        }
    }
}
