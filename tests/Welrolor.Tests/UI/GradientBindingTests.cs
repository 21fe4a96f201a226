using System.Linq;
using UI;
using Xunit;

namespace Welrolor.Tests.UI
{
    /// <summary>
    /// The rules of GradientBinding, which the legends and the gradient control of the analyses
    /// are bound to.
    /// </summary>
    public class GradientBindingTests
    {
        private static GradientBinding Gradient(bool stepped, params float[] stops)
        {
            return new GradientBinding(stops.Select(p => new GradientStop(p, Eto.Drawing.Color.FromArgb((int)(p * 255), 0, 0))), "test", stepped);
        }

        /// <summary>
        /// The gradient control's right-click menu keeps a copy to reset to, then flips the
        /// gradient: the copy keeps its stops where they were.
        /// </summary>
        [Fact]
        public void CopyFrom_keeps_the_copy_when_the_source_is_flipped()
        {
            var gradient = Gradient(false, 0f, 0.25f, 1f);
            var backup = Gradient(false);
            backup.CopyFrom(gradient);

            gradient.FlipDirection();

            Assert.Equal(new[] { 0f, 0.25f, 1f }, backup.Stops.Select(s => s.Position));
        }

        [Fact]
        public void CopyFrom_copies_the_unit_to_the_gradient_and_both_range_ends()
        {
            var gradient = Gradient(false, 0f, 1f);
            gradient.Unit = Unit.Degree;
            var copy = Gradient(false);

            copy.CopyFrom(gradient);

            Assert.Equal(Unit.Degree, copy.Unit);
            Assert.Equal(Unit.Degree, copy.MinValue.Unit);
            Assert.Equal(Unit.Degree, copy.MaxValue.Unit);
        }

        [Fact]
        public void A_stepped_gradient_without_stops_stays_empty()
        {
            Assert.Empty(Gradient(true).Stops);
        }

        /// <summary>
        /// A new stop before the first source stop, or with a single source stop, takes the color
        /// of the nearest end.
        /// </summary>
        [Theory]
        [InlineData(new[] { 0.5f, 1f })]
        [InlineData(new[] { 0.5f })]
        public void ReclassifyGradient_gives_a_position_outside_the_stops_the_end_color(float[] positions)
        {
            var gradient = Gradient(false, positions);
            var source = gradient.Stops.ToList();

            gradient.ReclassifyGradient(3, source);

            Assert.Equal(3, gradient.Stops.Count);
            Assert.Equal(source[0].Color, gradient.Stops[0].Color);
        }

        /// <summary>
        /// Two source stops at one position, as a range change leaves them when it clamps a stop
        /// to the start, give the new stop there the left color.
        /// </summary>
        [Fact]
        public void ReclassifyGradient_gives_two_stops_at_one_position_the_left_color()
        {
            var gradient = Gradient(false, 0f, 0.2f, 1f);
            gradient.SetRange(0.5, 1, true);
            var source = gradient.Stops.ToList();

            gradient.ReclassifyGradient(3, source);

            Assert.Equal(source[0].Color, gradient.Stops[0].Color);
        }
    }
}
