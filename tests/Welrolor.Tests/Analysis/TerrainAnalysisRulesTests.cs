/*
 * Checks the terrain's CPU-side analysis values on meshes of known shape from Surfaces, and checks
 * the legend's classification of values into gradient bands. Each terrain is built with only a
 * working mesh set. Slope and aspect are checked per face, elevation over the whole ground, the
 * slope gradient's maximum after fitting, and class ends and shares from BarChartLegend.Classify.
 */
using System.Linq;
using Rhino.Geometry;
using Xunit;

namespace Welrolor.Tests.Analysis
{
    /// <summary>
    /// What the terrain's analyses compute from its mesh on the CPU, on surfaces of known shape:
    /// slope and aspect per face, the slope range fitted to the ground and the legend's classes.
    /// </summary>
    public class TerrainAnalysisRulesTests
    {
        /// <summary>
        /// Only the working mesh is set, so the analyses read geometry alone.
        /// </summary>
        private static Terrain TerrainOf(Mesh mesh) => new Terrain { WorkingMesh = mesh };

        /// <summary>
        /// Each stop's red channel is its position times 255, so stops are distinct. The flag
        /// chooses stepped bands or a smooth gradient.
        /// </summary>
        private static global::UI.GradientBinding Gradient(bool stepped, params float[] stops) =>
            new global::UI.GradientBinding(stops.Select(p => new global::UI.GradientStop(p, Eto.Drawing.Color.FromArgb((int)(p * 255), 0, 0))), "test", stepped);

        [Theory]
        [InlineData(0.0)]
        [InlineData(10.0)]
        [InlineData(30.0)]
        [InlineData(45.0)]
        public void Slope_of_an_incline_is_its_angle_on_every_face(double degrees)
        {
            float[] values = TerrainOf(Surfaces.Incline(degrees)).GetLegendAnalysisValues(AnalysisType.Slope, global::UI.Unit.Degree);

            // The incline's 3 x 3 node grid makes 2 x 2 quads, so four per-face values are
            // expected.
            Assert.Equal(4, values.Length);
            Assert.All(values, v => Assert.Equal(degrees, v, 3));
        }

        [Fact]
        public void Slope_in_percent_is_rise_over_run()
        {
            float[] values = TerrainOf(Surfaces.Incline(45)).GetLegendAnalysisValues(AnalysisType.Slope, global::UI.Unit.Percent);

            // At 45 degrees the rise over run is tan 45 = 1, which is 100 percent.
            Assert.All(values, v => Assert.Equal(100, v, 2));
        }

        [Fact]
        public void Aspect_of_an_incline_rising_to_the_east_faces_west()
        {
            var terrain = TerrainOf(Surfaces.Incline(20));
            terrain.AspectNorth = new global::UI.NumericalBinding { MinValue = 0, MaxValue = 360, CurrentValue = 0 };

            float[] values = terrain.GetLegendAnalysisValues(AnalysisType.Aspect, global::UI.Unit.Degree);

            // The plane rises toward +X, so it faces downhill toward -X. That reads 270 degrees
            // with north at 0.
            Assert.All(values, v => Assert.Equal(270, v, 2));
        }

        [Fact]
        public void Aspect_is_measured_from_a_north_turned_past_half_a_turn()
        {
            var terrain = TerrainOf(Surfaces.Incline(20));
            terrain.AspectNorth = new global::UI.NumericalBinding { MinValue = 0, MaxValue = 360, CurrentValue = 300 };

            float[] values = terrain.GetLegendAnalysisValues(AnalysisType.Aspect, global::UI.Unit.Degree);

            // West (270) seen from a north at 300 is 330 degrees round.
            Assert.All(values, v => Assert.Equal(330, v, 2));
        }

        [Fact]
        public void Elevation_values_span_the_ground()
        {
            float[] values = TerrainOf(Surfaces.Block(2)).GetLegendAnalysisValues(AnalysisType.Elevation, global::UI.Unit.Meter);

            // Block heights are only 0 and 2, so the values span exactly that range.
            Assert.Equal(0, values.Min());
            Assert.Equal(2, values.Max());
        }

        [Fact]
        public void Slope_range_is_fitted_to_the_ground_with_headroom()
        {
            var terrain = TerrainOf(Surfaces.Incline(10));
            terrain.SlopeGradientControlBinding = Gradient(true, 0f, 0.5f, 1f);
            terrain.SlopeGradientControlBinding.Unit = global::UI.Unit.Degree;
            terrain.SlopeGradientControlBinding.MinValue.CurrentValue = 0;
            terrain.SlopeGradientControlBinding.MaxValue.CurrentValue = 2;

            // The maximum starts at 2 degrees, below the incline's 10, so the fit has to raise it.
            terrain.FitSlopeRangeToTerrain();

            // 10 degrees with 15 % headroom is 11.5, rounded up to the tidy 15.
            Assert.Equal(15, terrain.SlopeGradientControlBinding.MaxValue.CurrentValue, 6);
        }

        [Fact]
        public void Legend_classes_share_the_values_by_their_stop_locations()
        {
            // A stepped gradient of three colours has its bands at 0, 1/3 and 2/3 of the range.
            var gradient = Gradient(true, 0f, 0.5f, 1f);
            // Slopes in 0..30 degrees: classes 0..10, 10..20 and 20..30; 50 counts in the last.
            float[] values = { 1, 2, 5, 15, 25, 50 };

            // Six values over 0..30 fall into three classes: 1, 2 and 5 in the first, 15 in the
            // second, and 25 and 50 in the last. That gives shares of 3/6, 1/6 and 2/6.
            var classes = BarChartLegend.Classify(gradient, 0, 30, values, null);

            Assert.Equal(3, classes.Count);
            Assert.Equal(10, classes[0].End, 4);
            Assert.Equal(20, classes[1].End, 4);
            Assert.Equal(0.5, classes[0].Share, 6);
            Assert.Equal(1.0 / 6, classes[1].Share, 6);
            Assert.Equal(1.0 / 3, classes[2].Share, 6);
        }

        [Fact]
        public void Legend_classes_weigh_the_values_when_weights_are_given()
        {
            var gradient = Gradient(false, 0f, 1f);
            float[] values = { 0.5f, 9.5f };
            float[] weights = { 3, 1 };

            // With weights 3 and 1, the value 0.5 carries 3 of the total weight of 4 and 9.5
            // carries 1.
            var classes = BarChartLegend.Classify(gradient, 0, 10, values, weights);

            // The smooth gradient over 0..10 is expected to yield ten classes, so 0.5 lands in the
            // first and 9.5 in the last.
            Assert.Equal(10, classes.Count);
            Assert.Equal(0.75, classes[0].Share, 6);
            Assert.Equal(0.25, classes[9].Share, 6);
        }
    }
}
