/*
 * Each test runs Welrolor_AddStair through StairHost on a fresh document, with a curve either
 * imported and picked or sketched point by point, and sometimes with an imported slope made into a
 * terrain first. It then reads the built stair back through Schedule, which reaches the stair's
 * internal build by reflection. Every test returns early when StairHost.Run gives null, because
 * StairHost has then already asserted that the plug-in refused to load.
 */
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Welrolor.Tests.Stairs
{
    /// <summary>
    /// Welrolor_AddStair run from the host's command line: picked curves or a sketch become
    /// stairs, with and without a terrain.
    /// </summary>
    [Collection("Stair host")]
    public class AddStairTests
    {
        [Fact]
        public void A_picked_curve_becomes_a_stair_with_treads_up_its_climb()
        {
            string output = StairHost.Run("-_Import \"" + StairHost.Data("straight.obj") + "\" Welrolor_AddStair " + StairHost.Options + " #0 Enter");
            // A null output means the refusal was already asserted, so there is nothing left to
            // check.
            if (output == null) return;

            Stair stair = StairHost.Single();
            var schedule = new Schedule(stair);
            Assert.True(schedule.IsValid, schedule.Message);
            // The 1.5 m climb in risers of 0.15 gives 1.5 / 0.15 = 10 risers.
            Assert.Equal(10, schedule.RiserCount);

            // The curve now drives the stair, and the treads stand from the bottom to the top.
            var curve = Assert.Single(RhinoDoc.ActiveDoc.Objects.ToList());
            // The stair adds no object of its own: the imported curve is still the document's only
            // object, now as a CustomCurve.
            Assert.IsType<CustomCurve>(curve);
            BoundingBox box = stair.TreadMesh.GetBoundingBox(false);
            Assert.Equal(1.5, box.Max.Z, 6);
            // Max.Y is half of Width=1.8, which puts the treads symmetric about a centreline at y
            // = 0.
            Assert.Equal(0.9, box.Max.Y, 6);
            Assert.Equal(5.0, box.Max.X, 6);
        }

        [Fact]
        public void The_options_set_the_riser_and_the_width()
        {
            string output = StairHost.Run("-_Import \"" + StairHost.Data("straight.obj") + "\" Welrolor_AddStair " + StairHost.Options + " Riser=0.3 Width=1 #0 Enter");
            if (output == null) return;

            Stair stair = StairHost.Single();
            // With Riser=0.3 the same 1.5 m climb takes 1.5 / 0.3 = 5 risers, and Width=1 halves
            // to a Max.Y of 0.5.
            Assert.Equal(5, new Schedule(stair).RiserCount);
            Assert.Equal(0.5, stair.TreadMesh.GetBoundingBox(false).Max.Y, 6);
        }

        [Fact]
        public void On_a_terrain_a_flat_curve_takes_its_ends_from_the_ground()
        {
            string output = StairHost.Run(
                "-_Import \"" + StairHost.Data("slope.obj") + "\" -_Import \"" + StairHost.Data("flat.obj") + "\"" +
                " Welrolor_AddTerrain #0 Welrolor_AddStair " + StairHost.Options + " #1 Enter");
            if (output == null) return;

            // This message would mean the terrain added by Welrolor_AddTerrain was not found.
            Assert.False(output.Contains("no terrain in the document"), output);
            var schedule = new Schedule(StairHost.Single());
            Assert.False(schedule.FollowsCurve);
            // The ground rises 0.2 per metre; the curve runs from x = 1 to x = 9.
            Assert.Equal(0.2, schedule.StartZ, 5);
            Assert.Equal(1.8, schedule.EndZ, 5);
            // The ends differ by 1.8 - 0.2 = 1.6 m, and 1.6 / 0.15 is about 10.67, so the count
            // rounds up to 11.
            Assert.Equal(11, schedule.RiserCount);
        }

        [Fact]
        public void A_sketch_without_ground_climbs_at_its_fixed_rate()
        {
            string output = StairHost.Run("Welrolor_AddStair " + StairHost.Options + " Enter 0,0,0 4,0,0 Enter");
            if (output == null) return;

            // 4 m of stairs at 0.3 per metre is 1.2 m: eight risers of 0.15.
            var schedule = new Schedule(StairHost.Single());
            Assert.Equal(1.2, schedule.EndZ - schedule.StartZ, 6);
            Assert.Equal(8, schedule.RiserCount);
        }

        [Fact]
        public void A_sketched_landing_segment_stays_level()
        {
            string output = StairHost.Run("Welrolor_AddStair " + StairHost.Options + " Enter 0,0,0 4,0,0 Segment 6,0,0 Segment 6,3,0 Enter");
            if (output == null) return;

            var schedule = new Schedule(StairHost.Single());
            // 4 m and 3 m of stairs climb 2.1 m; the 2 m landing between them stays at 1.2 m.
            Assert.Equal(14, schedule.RiserCount);
            Assert.Equal(1, schedule.LandingCount);
            var landing = schedule.Elements.Single(e => e.IsLanding);
            Assert.Equal(1.2, landing.Z, 6);
            // The landing is checked with >= because it is at least as long as the 2 m segment
            // sketched for it, not exactly that long.
            Assert.True(landing.End - landing.Start >= 2.0);
        }

        [Fact]
        public void A_sketch_on_a_terrain_takes_the_ground_heights()
        {
            string output = StairHost.Run(
                "-_Import \"" + StairHost.Data("slope.obj") + "\" Welrolor_AddTerrain #0 Welrolor_AddStair " + StairHost.Options + " Enter 1,2,0 7,2,0 Enter");
            if (output == null) return;

            var schedule = new Schedule(StairHost.Single());
            // Picks land on the ground, which rises 0.2 per metre eastward.
            Assert.True(schedule.EndZ - schedule.StartZ > 1.0);
            Assert.True(schedule.RiserCount >= 7);
        }

        [Fact]
        public void A_closed_curve_is_warned_about_and_stays_level()
        {
            string output = StairHost.Run("-_Import \"" + StairHost.Data("closed.obj") + "\" Welrolor_AddStair " + StairHost.Options + " #0 Enter");
            if (output == null) return;

            Assert.Contains("that stair centreline is closed", output);
            var schedule = new Schedule(StairHost.Single());
            // A closed centreline ends where it starts, so there is no height between its ends and
            // no riser.
            Assert.Equal(0, schedule.RiserCount);
            Assert.Equal("Ends are level - nothing to climb.", schedule.Message);
        }

        [Fact]
        public void A_curve_already_a_stair_is_not_stacked_again()
        {
            // Both commands run in one script on one document, so the second run picks the curve
            // that is already a stair.
            string output = StairHost.Run("-_Import \"" + StairHost.Data("straight.obj") + "\" Welrolor_AddStair " + StairHost.Options + " #0 Enter Welrolor_AddStair " + StairHost.Options + " #0 Enter");
            if (output == null) return;

            Assert.Single(StairHost.Stairs());
        }

        [Fact]
        public void Cancelling_leaves_the_curve_as_it_was()
        {
            string output = StairHost.Run("-_Import \"" + StairHost.Data("straight.obj") + "\" Welrolor_AddStair " + StairHost.Options + " Esc");
            if (output == null) return;

            // Escape before picking leaves no stair, and the curve keeps its imported type.
            Assert.Empty(StairHost.Stairs());
            Assert.IsNotType<CustomCurve>(Assert.Single(RhinoDoc.ActiveDoc.Objects.ToList()));
        }
    }
}
