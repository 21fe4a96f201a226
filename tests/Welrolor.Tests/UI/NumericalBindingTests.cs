/*
 * Checks NumericalBinding's value and range rules by setting its properties and reading them back.
 * Binding assigns MinValue, then MaxValue, then CurrentValue, in initialiser order, so the current
 * value is set only after the range it is clamped to. Several tests set SoftClampSuspended so that
 * a value beyond MaxValue is kept until MaxAllowedValue or ReconcileRangeToValue acts on it.
 */
using UI;
using Xunit;

namespace Welrolor.Tests.UI
{
    /// <summary>
    /// The range rules of NumericalBinding, which every slider and parameter of the plug-in is
    /// bound to.
    /// </summary>
    public class NumericalBindingTests
    {
        private static NumericalBinding Binding(double min, double max, double current)
        {
            return new NumericalBinding { MinValue = min, MaxValue = max, CurrentValue = current };
        }

        [Theory]
        [InlineData(150.0, 100.0)]
        [InlineData(-20.0, 0.0)]
        [InlineData(42.0, 42.0)]
        public void CurrentValue_is_clamped_to_the_range(double assigned, double expected)
        {
            // On 0..100, 150 becomes 100, -20 becomes 0, and 42 is kept.
            var binding = Binding(0, 100, 50);
            binding.CurrentValue = assigned;
            Assert.Equal(expected, binding.CurrentValue);
        }

        [Fact]
        public void Suspended_soft_clamp_still_keeps_the_allowed_limits()
        {
            var binding = Binding(0, 100, 50);
            binding.MaxAllowedValue = 500;
            binding.SoftClampSuspended = true;

            // With soft clamping suspended, 300 is kept although it exceeds MaxValue 100, while
            // 900 is cut to the allowed 500.
            binding.CurrentValue = 300;
            Assert.Equal(300, binding.CurrentValue);

            binding.CurrentValue = 900;
            Assert.Equal(500, binding.CurrentValue);
        }

        [Fact]
        public void NonNegative_wins_over_a_negative_range()
        {
            var binding = Binding(-10, 10, 5);
            binding.NonNegative = true;
            binding.CurrentValue = -5;
            // The range -10..10 would allow -5, but NonNegative forces 0.
            Assert.Equal(0, binding.CurrentValue);
        }

        [Fact]
        public void Bounds_never_cross()
        {
            var binding = Binding(10, 20, 15);
            // A maximum below the minimum is held at the minimum, 10; in the same way, a minimum
            // of 30 above the maximum of 20 is held at 20.
            binding.MaxValue = 5;
            Assert.Equal(10, binding.MaxValue);

            binding.MaxValue = 20;
            binding.MinValue = 30;
            Assert.Equal(20, binding.MinValue);
        }

        /// <summary>
        /// A value outside the range widens it by a quarter of headroom, within the allowed
        /// limits.
        /// </summary>
        [Theory]
        [InlineData(60.0, double.MaxValue, 0.0, 80.0)]
        [InlineData(60.0, 70.0, 0.0, 70.0)]
        [InlineData(-60.0, double.MaxValue, -80.0, 100.0)]
        public void ReconcileRangeToValue_widens_the_range_to_the_value(double value, double maxAllowed, double expectedMin, double expectedMax)
        {
            var binding = Binding(0, 50, 10);
            // Negative values get the range 0..100, so only the minimum has to move; positive
            // values keep 0..50.
            binding.MaxValue = value < 0 ? 100 : 50;
            binding.MaxAllowedValue = maxAllowed;
            binding.SoftClampSuspended = true;
            binding.CurrentValue = value;

            // 60 above 0..50 gives 0..80; with MaxAllowedValue 70 the maximum stops at 70; -60
            // below 0..100 gives -80..100.
            binding.ReconcileRangeToValue();

            Assert.Equal(expectedMin, binding.MinValue, 9);
            Assert.Equal(expectedMax, binding.MaxValue, 9);
        }

        [Theory]
        [InlineData(60.0, true, 80.0)]
        [InlineData(59.0, false, 60.0)]
        public void ExpandMaxIfAtCeiling_moves_the_ceiling_only_when_reached(double value, bool expanded, double expectedMax)
        {
            // A value of 60 sits on the ceiling of 0..60, so the maximum moves to 80 and the call
            // returns true; 59 is below it, so nothing changes.
            var binding = Binding(0, 60, value);
            Assert.Equal(expanded, binding.ExpandMaxIfAtCeiling());
            Assert.Equal(expectedMax, binding.MaxValue, 9);
        }

        [Fact]
        public void Increment_defaults_to_a_hundredth_of_the_span()
        {
            var binding = Binding(0, 10, 5);
            // A span of 10 gives an increment of 0.1.
            Assert.Equal(0.1, binding.Increment.Value, 12);
        }

        [Fact]
        public void ReadAllValuesFromBinding_copies_range_limits_value_and_unit()
        {
            var source = Binding(0, 100, 80);
            source.Unit = Unit.Meter;
            source.MaxAllowedValue = 200;
            // The copy starts at MaxValue 1000 and CurrentValue 500, and all of this must be
            // overwritten.
            var copy = new NumericalBinding { MaxValue = 1000, CurrentValue = 500 };

            copy.ReadAllValuesFromBinding(source);

            Assert.Equal(0, copy.MinValue);
            Assert.Equal(100, copy.MaxValue);
            Assert.Equal(200, copy.MaxAllowedValue);
            Assert.Equal(80, copy.CurrentValue);
            Assert.Equal(Unit.Meter, copy.Unit);
        }

        /// <summary>
        /// The copied range replaces the old one even when it lies wholly below the old minimum,
        /// as when an undo brings back an earlier range.
        /// </summary>
        [Fact]
        public void ReadAllValuesFromBinding_copies_a_range_below_the_current_minimum()
        {
            var source = Binding(0, 10, 5);
            var copy = Binding(50, 100, 80);

            // The source's value 5 lies below the copy's old minimum 50, so it must not be clamped
            // against the old range.
            copy.ReadAllValuesFromBinding(source);

            Assert.Equal(0, copy.MinValue);
            Assert.Equal(10, copy.MaxValue);
            Assert.Equal(5, copy.CurrentValue);
        }

        [Fact]
        public void RestoreDefaultValues_brings_back_the_saved_range()
        {
            var binding = Binding(0, 100, 50);
            binding.SaveDefaultValues();
            // MaxValue is raised first, so a MinValue of 500 does not cross the maximum and get
            // held at 100.
            binding.MaxValue = 1000;
            binding.MinValue = 500;

            binding.RestoreDefaultValues();

            Assert.Equal(0, binding.MinValue);
            Assert.Equal(100, binding.MaxValue);
        }
    }
}
