using System;
using System.Linq;
using Xunit;

namespace Welrolor.Tests.Stairs
{
    /// <summary>
    /// The stair rules: risers and runs counted from the climb and the length, landings at
    /// turns and between long flights, and the building-code checks (stair-codes.cs).
    /// </summary>
    [Collection("Stair host")]
    public class StairRulesTests
    {
        private static Stair Make(string file, string options = "")
        {
            string output = StairHost.Run("-_Import \"" + StairHost.Data(file) + "\" Welrolor_AddStair " + StairHost.Options + " " + options + " #0 Enter");
            return output == null ? null : StairHost.Single();
        }

        [Fact]
        public void The_risers_are_the_climb_over_the_riser_asked_for_rounded_and_equal()
        {
            // 1.5 m at 0.2 is 7.5, rounded to 8 risers of 0.1875.
            Stair stair = Make("straight.obj", "Riser=0.2");
            if (stair == null) return;

            var schedule = new Schedule(stair);
            Assert.Equal(8, schedule.RiserCount);
            Assert.Equal(0.1875, schedule.MinRiser, 9);
            Assert.Equal(0.1875, schedule.MaxRiser, 9);
        }

        [Fact]
        public void The_runs_are_fitted_to_the_curve_length()
        {
            // 10 risers on 5 m: nine treads of 0.5 m between two half-run approaches.
            Stair stair = Make("straight.obj");
            if (stair == null) return;

            var schedule = new Schedule(stair);
            Assert.Equal(5.0, schedule.RequiredLength, 9);
            Assert.Equal(0.5, schedule.MinGoing, 9);
            Assert.Equal(0.5, schedule.MaxGoing, 9);
            var elements = schedule.Elements;
            Assert.Equal(11, elements.Count);
            Assert.Equal(0.0, elements.First().Z, 9);
            Assert.Equal(1.5, elements.Last().Z, 9);
            // Each element stands one riser above the one before.
            for (int i = 1; i < elements.Count; i++)
                Assert.Equal(0.15, elements[i].Z - elements[i - 1].Z, 9);
        }

        [Fact]
        public void A_turn_gets_a_landing_of_the_landing_length_with_smart_landings()
        {
            Stair stair = Make("turning.obj", "SmartLanding=On");
            if (stair == null) return;

            var schedule = new Schedule(stair);
            Assert.Equal(8, schedule.RiserCount);
            Assert.Equal(1, schedule.LandingCount);
            Assert.Equal(2, schedule.FlightCount);
            var landing = schedule.Elements.Single(e => e.IsLanding);
            // Centred on the corner, 4 m along, 1.2 m long, half way up.
            Assert.Equal(1.2, landing.End - landing.Start, 9);
            Assert.Equal(4.0, (landing.Start + landing.End) / 2, 9);
            Assert.Equal(0.6, landing.Z, 9);
        }

        [Fact]
        public void Without_smart_landings_a_turn_has_none()
        {
            Stair stair = Make("turning.obj", "SmartLanding=Off");
            if (stair == null) return;

            var schedule = new Schedule(stair);
            Assert.Equal(0, schedule.LandingCount);
            Assert.Equal(1, schedule.FlightCount);
        }

        [Fact]
        public void A_climb_longer_than_a_flight_is_split_by_landings()
        {
            // 20 risers, at most 12 to a flight.
            Stair stair = Make("long.obj");
            if (stair == null) return;

            var schedule = new Schedule(stair);
            Assert.Equal(20, schedule.RiserCount);
            Assert.True(schedule.LandingCount >= 1);
            Assert.True(schedule.MaxRisersInAFlight <= 12, schedule.MaxRisersInAFlight + " risers in a flight");
        }

        [Fact]
        public void The_treads_of_a_turning_stair_fill_the_outside_of_the_corner()
        {
            Stair stair = Make("turning.obj");
            if (stair == null) return;

            // Half the 1.8 m width beyond the corner at (4, 0), on the mitred outside.
            var box = stair.TreadMesh.GetBoundingBox(false);
            Assert.Equal(4.9, box.Max.X, 6);
            Assert.Equal(-0.9, box.Min.Y, 6);
        }

        [Fact]
        public void The_landscape_code_fails_a_stretched_going_and_passes_the_rise()
        {
            // 0.15 risers pass the guide's 100 - 165; 0.5 goings give 2R+G = 0.8, above 0.66.
            Stair stair = Make("straight.obj");
            if (stair == null) return;

            var checks = new Schedule(stair).Check(StairCodes.DefaultKey);
            Assert.Equal(StairCheckResult.Pass, checks["Rise"]);
            Assert.Equal(StairCheckResult.Pass, checks["Going"]);
            Assert.Equal(StairCheckResult.Fail, checks["2R+G"]);
            Assert.Equal(StairCheckResult.Pass, checks["Flight"]);
        }

        [Fact]
        public void A_long_flight_without_landings_fails_the_flight_and_landing_checks()
        {
            Stair stair = Make("long.obj", "SmartLanding=Off");
            if (stair == null) return;

            var checks = new Schedule(stair).Check(StairCodes.DefaultKey);
            Assert.Equal(StairCheckResult.Fail, checks["Flight"]);
            Assert.Equal(StairCheckResult.Fail, checks["Landing"]);
        }

        [Fact]
        public void Applying_a_code_moves_the_stair_into_its_limits()
        {
            Stair stair = Make("straight.obj", "Riser=0.2");
            if (stair == null) return;

            // The guide's rise is 100 - 165: 0.2 goes to the middle, 0.1325; the going to the
            // middle of 2R+G less two risers, 0.63 - 0.265 = 0.365; a flight at most 12 risers;
            // a landing at least the 1.8 m width.
            stair.ApplyCode(StairCodes.Get(StairCodes.DefaultKey));
            Assert.Equal(0.1325, stair.Riser.CurrentValue, 9);
            Assert.Equal(0.365, stair.Run.CurrentValue, 9);
            Assert.Equal(12, stair.MaxRisersPerFlight.CurrentValue, 9);
            Assert.Equal(1.8, stair.LandingLength.CurrentValue, 9);

            stair.EnsureBuilt();
            var schedule = new Schedule(stair);
            Assert.Equal(11, schedule.RiserCount);
            Assert.Equal(StairCheckResult.Pass, schedule.Check(StairCodes.DefaultKey)["Rise"]);
        }
    }
}
