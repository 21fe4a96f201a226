/*
 * Checks the unit rules of the UI library's Units class: conversion within one kind of quantity,
 * refusal across kinds, reading a value and unit from typed text, formatting with a unit symbol,
 * and choosing a step for a value. Every test that reads or writes text goes through
 * InInvariantCulture, which switches the thread's culture and restores it afterwards. The
 * conversion and increment tests run in whatever culture the thread already has.
 */
using System;
using System.Globalization;
using System.Threading;
using UI;
using Xunit;

namespace Welrolor.Tests.UI
{
    /// <summary>
    /// The unit rules of the UI library: every length, area and slope the plug-in shows or reads
    /// back goes through Units.
    /// </summary>
    public class UnitsTests
    {
        /// <summary>
        /// Slope units convert through the angle's tangent: 45 degrees has a rise over run of 1, so
        /// it is 100 percent. Permille, percent and ratio differ by powers of ten, so 25 permille
        /// is 2.5 percent. Unit.None converts to a length without change.
        /// </summary>
        [Theory]
        [InlineData(2.0, Unit.Kilometer, Unit.Meter, 2000.0)]
        [InlineData(250.0, Unit.Millimeter, Unit.Centimeter, 25.0)]
        [InlineData(10.0, Unit.Foot, Unit.Inch, 120.0)]
        [InlineData(2.0, Unit.KilometerSq, Unit.MeterSq, 2000000.0)]
        [InlineData(45.0, Unit.Degree, Unit.Percent, 100.0)]
        [InlineData(25.0, Unit.Permille, Unit.Percent, 2.5)]
        [InlineData(0.5, Unit.Ratio, Unit.Permille, 500.0)]
        [InlineData(5.0, Unit.None, Unit.Meter, 5.0)]
        [InlineData(7.0, Unit.MeterCube, Unit.MeterCube, 7.0)]
        public void ConvertUnit_converts_within_a_kind(double value, Unit from, Unit to, double expected)
        {
            Assert.True(Units.ConvertUnit(value, from, to, out double converted));
            Assert.Equal(expected, converted, 6);
        }

        [Theory]
        [InlineData(1.0, Unit.Meter, Unit.Degree)]
        [InlineData(1.0, Unit.MeterSq, Unit.Meter)]
        [InlineData(1.0, Unit.KilometerHr, Unit.Meter)]
        public void ConvertUnit_refuses_other_kinds_and_gives_zero(double value, Unit from, Unit to)
        {
            Assert.False(Units.ConvertUnit(value, from, to, out double converted));
            // A refused conversion still sets the out value, to zero.
            Assert.Equal(0.0, converted);
        }

        /// <summary>
        /// The plug-in writes the same unit in several spellings; each converts like the unit it
        /// names.
        /// </summary>
        [Theory]
        [InlineData(Unit.Meters, Unit.Millimeter, 1000.0)]
        [InlineData(Unit.International_Feet, Unit.Inch, 12.0)]
        [InlineData(Unit.Millimeters, Unit.Meter, 0.001)]
        [InlineData(Unit.Percentage, Unit.Ratio, 0.01)]
        public void ConvertUnit_treats_variant_spellings_as_their_unit(Unit from, Unit to, double expected)
        {
            Assert.True(Units.ConvertUnit(1.0, from, to, out double converted));
            // Variant spellings convert by the same factors as the unit they name, for example
            // Meters to Millimeter gives 1000.
            Assert.Equal(expected, converted, 9);
        }

        /// <summary>
        /// Percent and permille text is read as a fraction: "25%" gives 0.25. "1 in 12" gives the
        /// rise over run, 1/12. Text with no unit reads as Unit.None and keeps its number.
        /// </summary>
        [Theory]
        [InlineData("2.5 m", Unit.Meter, 2.5)]
        [InlineData("25%", Unit.Percent, 0.25)]
        [InlineData("25 permille", Unit.Permille, 0.025)]
        [InlineData("1 in 12", Unit.Ratio, 1.0 / 12.0)]
        [InlineData("5 in2", Unit.InchSq, 5.0)]
        [InlineData("width 40", Unit.None, 40.0)]
        public void GetValueFromTextString_reads_value_and_unit(string text, Unit expectedUnit, double expectedValue)
        {
            InInvariantCulture(() =>
            {
                Assert.True(Units.GetValueFromTextString(text, out Unit unit, out double value));
                Assert.Equal(expectedUnit, unit);
                Assert.Equal(expectedValue, value, 9);
            });
        }

        /// <summary>
        /// Neither a unit word on its own nor a ratio with a run of zero gives a usable number.
        /// </summary>
        [Theory]
        [InlineData("metres")]
        [InlineData("1:0")]
        public void GetValueFromTextString_rejects_text_without_a_usable_number(string text)
        {
            InInvariantCulture(() => Assert.False(Units.GetValueFromTextString(text, out _, out _)));
        }

        /// <summary>
        /// A ratio below one prints as 1 to its inverse, so 0.02 gives "1:50". Three prints as
        /// "3:1", and zero prints as "0:1" whatever the number of decimals.
        /// </summary>
        [Theory]
        [InlineData(2.5, Unit.Meter, 2, "2.50 m")]
        [InlineData(7.0, Unit.None, 1, "7.0")]
        [InlineData(0.02, Unit.Ratio, 0, "1:50")]
        [InlineData(3.0, Unit.Ratio, 0, "3:1")]
        [InlineData(0.0, Unit.Ratio, 2, "0:1")]
        public void GetStringWithUnitSymbol_formats_value_and_symbol(double value, Unit unit, int decimals, string expected)
        {
            InInvariantCulture(() => Assert.Equal(expected, Units.GetStringWithUnitSymbol(value, unit, decimals)));
        }

        /// <summary>
        /// For 345 the step is 1.0, a hundredth of its hundreds magnitude, with -1 decimals. Zero
        /// falls back to a step of 0.01 with 1 decimal.
        /// </summary>
        [Theory]
        [InlineData(345.0, 1.0, -1)]
        [InlineData(0.0, 0.01, 1)]
        public void CalculateRequiredIncrement_steps_a_hundredth_of_the_magnitude(double value, double expectedIncrement, int expectedDecimals)
        {
            double increment = Units.CalculateRequiredIncrement(value, out int decimals);
            Assert.Equal(expectedIncrement, increment, 12);
            Assert.Equal(expectedDecimals, decimals);
        }

        /// <summary>
        /// Parsing and formatting follow the current culture; the expected texts are written with a
        /// '.' decimal mark.
        /// </summary>
        private static void InInvariantCulture(Action test)
        {
            var previous = Thread.CurrentThread.CurrentCulture;
            // The culture is set on the thread that runs the test body, so that parsing and
            // formatting inside the body see a '.' decimal mark.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                test();
            }
            finally
            {
                // The culture is restored in finally, so a failing assert does not leave later
                // tests on this thread in the invariant culture.
                Thread.CurrentThread.CurrentCulture = previous;
            }
        }
    }
}
