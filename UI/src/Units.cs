/*
 * Parses numbers with optional unit text and converts values between lengths, areas, and angle or
 * slope forms. GetValueFromTextString first tries a ratio pattern, then a number followed by a
 * unit name from a case-insensitive table, and returns the value together with a Unit; percent and
 * permille come back already divided into fractions. ConvertUnit maps a value between two units of
 * the same kind using fixed factors routed through metres, and reports false for any pair it has
 * no case for. The formatting helpers turn a value back into text with the unit's symbol, and pick
 * a step size and decimal count from a value's magnitude.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace UI
{
	/// <summary>
	/// Provides useful methods for converting and parsing units of various types.
	/// </summary>
	public class Units
	{
		/// <summary>
		/// Converts a value from one unit to another, if they're the same type.
		/// </summary>
		/// <param name="inputValue">The value to convert</param>
		/// <param name="fromUnit">The unit the input value represents</param>
		/// <param name="toUnit">The units to convert to</param>
		/// <param name="convertedValue">The output value</param>
		/// <returns>Returns a bool representing success (true, if conversion successful) or failure (false) of the method</returns>
		public static bool ConvertUnit(double inputValue, Unit fromUnit, Unit toUnit, out double convertedValue)
		{
			// The out value is set before any branch, so every false return leaves it at 0; metres
			// to square metres, or degrees to None, both fall to a default case and return false
			// with 0.
			convertedValue = 0;

			// Runs before the switch, so every unit converts to itself with success, including
			// MeterCube and KilometerHr, which have no row below and would otherwise fail.
			if (fromUnit == toUnit)
			{
				convertedValue = inputValue;
				return true;
			}

			switch (fromUnit)
			{
				// A None source copies the value to any target and reports success, so unitless
				// input never fails; converting into None from another unit succeeds only from
				// Percent or Permille.
				case Unit.None:
					convertedValue = inputValue;
					break;
				// Kilometres are first turned into metres by dividing by 0.001, then scaled by the
				// same factors as the Meter row; 2 km to feet is 2 / 0.001 = 2000, times 3.28084 =
				// 6561.68.
				case Unit.Kilometer:
					switch (toUnit)
					{
						case Unit.Meter: convertedValue = inputValue / 0.001; break;
						case Unit.Centimeter: convertedValue = inputValue / 0.001 * 100.0; break;
						case Unit.Millimeter: convertedValue = inputValue / 0.001 * 1000.0; break;
						case Unit.Mile: convertedValue = inputValue / 0.001 * 0.000621371; break;
						case Unit.Foot: convertedValue = inputValue / 0.001 * 3.28084; break;
						case Unit.Inch: convertedValue = inputValue / 0.001 * 3.28084 * 12.0; break;
						default: return false;
					}
					break;
				// The metre factors are the shared base: the other length rows convert into metres
				// first and then multiply by one of these, so changing a factor here means
				// changing it in each row.
				case Unit.Meter:
					switch (toUnit)
					{
						case Unit.Kilometer: convertedValue = inputValue * 0.001; break;
						case Unit.Centimeter: convertedValue = inputValue * 100.0; break;
						case Unit.Millimeter: convertedValue = inputValue * 1000.0; break;
						case Unit.Mile: convertedValue = inputValue * 0.000621371; break;
						case Unit.Foot: convertedValue = inputValue * 3.28084; break;
						// Inches come from feet times 12, so 1 m gives 3.28084 × 12 ≈ 39.37 in.
						case Unit.Inch: convertedValue = inputValue * 3.28084 * 12.0; break;
						default: return false;
					}
					break;
				case Unit.Centimeter:
					switch (toUnit)
					{
						case Unit.Kilometer: convertedValue = inputValue / 100.0 * 0.001; break;
						case Unit.Meter: convertedValue = inputValue / 100.0; break;
						case Unit.Millimeter: convertedValue = inputValue / 100.0 * 1000.0; break;
						case Unit.Mile: convertedValue = inputValue / 100.0 * 0.000621371; break;
						case Unit.Foot: convertedValue = inputValue / 100.0 * 3.28084; break;
						case Unit.Inch: convertedValue = inputValue / 100.0 * 3.28084 * 12.0; break;
						default: return false;
					}
					break;
				case Unit.Millimeter:
					switch (toUnit)
					{
						case Unit.Meter: convertedValue = inputValue / 1000.0; break;
						case Unit.Kilometer: convertedValue = inputValue / 1000.0 * 0.001; break;
						case Unit.Centimeter: convertedValue = inputValue / 1000.0 * 100.0; break;
						case Unit.Mile: convertedValue = inputValue / 1000.0 * 0.000621371; break;
						case Unit.Foot: convertedValue = inputValue / 1000.0 * 3.28084; break;
						case Unit.Inch: convertedValue = inputValue / 1000.0 * 3.28084 * 12.0; break;
						default: return false;
					}
					break;
				// Feet use 0.30479999 m per foot for every metric or mile target; only Foot to
				// Inch skips metres and multiplies by 12.
				case Unit.Foot:
					switch (toUnit)
					{
						case Unit.Kilometer: convertedValue = inputValue * 0.30479999 * 0.001; break;
						case Unit.Meter: convertedValue = inputValue * 0.30479999; break;
						case Unit.Centimeter: convertedValue = inputValue * 0.30479999 * 100.0; break;
						case Unit.Millimeter: convertedValue = inputValue * 0.30479999 * 1000.0; break;
						case Unit.Mile: convertedValue = inputValue * 0.30479999 * 0.000621371; break;
						case Unit.Inch: convertedValue = inputValue * 12.0; break;
						default: return false;
					}
					break;
				// Miles use 1609.34 m; 1 mi to feet is 1609.34 × 3.28084 ≈ 5279.99, because the
				// two rounded factors are applied one after the other.
				case Unit.Mile:
					switch (toUnit)
					{
						case Unit.Kilometer: convertedValue = inputValue * 1609.34 * 0.001; break;
						case Unit.Meter: convertedValue = inputValue * 1609.34; break;
						case Unit.Centimeter: convertedValue = inputValue * 1609.34 * 100.0; break;
						case Unit.Millimeter: convertedValue = inputValue * 1609.34 * 1000.0; break;
						case Unit.Foot: convertedValue = inputValue * 1609.34 * 3.28084; break;
						case Unit.Inch: convertedValue = inputValue * 1609.34 * 3.28084 * 12.0; break;
						default: return false;
					}
					break;
				case Unit.Inch:
					switch (toUnit)
					{
						// Inches divide by 12 to reach feet and then follow the Foot factors, so
						// 12 in to metres gives 0.30479999.
						case Unit.Kilometer: convertedValue = inputValue * (1.0 / 12.0) * 0.30479999 * 0.001; break;
						case Unit.Meter: convertedValue = inputValue * (1.0 / 12.0) * 0.30479999; break;
						case Unit.Centimeter: convertedValue = inputValue * (1.0 / 12.0) * 0.30479999 * 100.0; break;
						case Unit.Millimeter: convertedValue = inputValue * (1.0 / 12.0) * 0.30479999 * 1000.0; break;
						case Unit.Mile: convertedValue = inputValue * (1.0 / 12.0) * 0.30479999 * 0.000621371; break;
						case Unit.Foot: convertedValue = inputValue * (1.0 / 12.0); break;
						default: return false;
					}
					break;

				// Area
				case Unit.KilometerSq:
					// Area rows square the linear factors and go through square metres; 1 km² is
					// 1000 × 1000 = 1,000,000 m², and for ft² that result is then multiplied by 1
					// / 0.30479999².
					switch (toUnit)
					{
						case Unit.MeterSq: convertedValue = inputValue * (1000.0 * 1000.0); break;
						case Unit.CentimeterSq: convertedValue = inputValue * (1000.0 * 1000.0) * (100.0 * 100.0); break;
						case Unit.MillimeterSq: convertedValue = inputValue * (1000.0 * 1000.0) * (1000.0 * 1000.0); break;
						case Unit.MileSq: convertedValue = inputValue * (1000.0 * 1000.0) * ((1.0 / 1609.34) * (1.0 / 1609.34)); break;
						case Unit.FootSq: convertedValue = inputValue * (1000.0 * 1000.0) * ((1.0 / 0.30479999) * (1.0 / 0.30479999)); break;
						case Unit.InchSq: convertedValue = inputValue * (1000.0 * 1000.0) * ((1.0 / 0.0254) * (1.0 / 0.0254)); break;
						default: return false;
					}
					break;
				case Unit.MeterSq:
					switch (toUnit)
					{
						// C# evaluates 1 / 1000.0 * 1 / 1000.0 left to right as ((1 / 1000.0) * 1)
						// / 1000.0, which gives the required 0.000001; the same shape appears in
						// the rows below.
						case Unit.KilometerSq: convertedValue = inputValue * (1 / 1000.0 * 1 / 1000.0); break;
						case Unit.CentimeterSq: convertedValue = inputValue * (100.0 * 100.0); break;
						case Unit.MillimeterSq: convertedValue = inputValue * (1000.0 * 1000.0); break;
						case Unit.MileSq: convertedValue = inputValue * ((1.0 / 1609.34) * (1.0 / 1609.34)); break;
						// 1 m² is 1 / 0.30479999² ≈ 10.764 ft².
						case Unit.FootSq: convertedValue = inputValue * ((1.0 / 0.30479999) * (1.0 / 0.30479999)); break;
						case Unit.InchSq: convertedValue = inputValue * ((1.0 / 0.0254) * (1.0 / 0.0254)); break;
						default: return false;
					}
					break;
				case Unit.CentimeterSq:
					switch (toUnit)
					{
						case Unit.KilometerSq: convertedValue = inputValue * (1 / 100.0 * 1 / 100.0) * (1 / 1000.0 * 1 / 1000.0); break;
						case Unit.MeterSq: convertedValue = inputValue * (1 / 100.0) * (1 / 100.0); break;
						case Unit.MillimeterSq: convertedValue = inputValue * (1 / 100.0) * (1 / 100.0) * (1000.0 * 1000.0); break;
						case Unit.MileSq: convertedValue = inputValue * (1 / 100.0) * (1 / 100.0) * ((1.0 / 1609.34) * (1.0 / 1609.34)); break;
						case Unit.FootSq: convertedValue = inputValue * (1 / 100.0) * (1 / 100.0) * ((1.0 / 0.30479999) * (1.0 / 0.30479999)); break;
						case Unit.InchSq: convertedValue = inputValue * (1 / 100.0) * (1 / 100.0) * ((1.0 / 0.0254) * (1.0 / 0.0254)); break;
						default: return false;
					}
					break;
				case Unit.MillimeterSq:
					switch (toUnit)
					{
						case Unit.KilometerSq: convertedValue = inputValue * (1 / 1000.0 * 1 / 1000.0) * (1 / 1000.0 * 1 / 1000.0); break;
						case Unit.MeterSq: convertedValue = inputValue * (1 / 1000.0) * (1 / 1000.0); break;
						case Unit.CentimeterSq: convertedValue = inputValue * (1 / 1000.0) * (1 / 1000.0) * (100.0 * 100.0); break;
						case Unit.MileSq: convertedValue = inputValue * (1 / 1000.0) * (1 / 1000.0) * ((1.0 / 1609.34) * (1.0 / 1609.34)); break;
						case Unit.FootSq: convertedValue = inputValue * (1 / 1000.0) * (1 / 1000.0) * ((1.0 / 0.30479999) * (1.0 / 0.30479999)); break;
						case Unit.InchSq: convertedValue = inputValue * (1 / 1000.0) * (1 / 1000.0) * ((1.0 / 0.0254) * (1.0 / 0.0254)); break;
						default: return false;
					}
					break;
				case Unit.MileSq:
					switch (toUnit)
					{
						case Unit.KilometerSq: convertedValue = inputValue * (1609.34 * 1609.34) * (1 / 1000.0 * 1 / 1000.0); break;
						case Unit.MeterSq: convertedValue = inputValue * (1609.34 * 1609.34); break;
						case Unit.CentimeterSq: convertedValue = inputValue * (1609.34 * 1609.34) * (100.0 * 100.0); break;
						case Unit.MillimeterSq: convertedValue = inputValue * (1609.34 * 1609.34) * (1000.0 * 1000.0); break;
						case Unit.FootSq: convertedValue = inputValue * (1609.34 * 1609.34) * ((1.0 / 0.30479999) * (1.0 / 0.30479999)); break;
						case Unit.InchSq: convertedValue = inputValue * (1609.34 * 1609.34) * ((1.0 / 0.0254) * (1.0 / 0.0254)); break;
						default: return false;
					}
					break;
				case Unit.FootSq:
					switch (toUnit)
					{
						case Unit.KilometerSq: convertedValue = inputValue * (0.30479999 * 0.30479999) * (1 / 1000.0 * 1 / 1000.0); break;
						case Unit.MeterSq: convertedValue = inputValue * (0.30479999 * 0.30479999); break;
						case Unit.CentimeterSq: convertedValue = inputValue * (0.30479999 * 0.30479999) * (100.0 * 100.0); break;
						case Unit.MillimeterSq: convertedValue = inputValue * (0.30479999 * 0.30479999) * (1000.0 * 1000.0); break;
						case Unit.MileSq: convertedValue = inputValue * (0.30479999 * 0.30479999) * ((1.0 / 1609.34) * (1.0 / 1609.34)); break;
						case Unit.InchSq: convertedValue = inputValue * (0.30479999 * 0.30479999) * ((1.0 / 0.0254) * (1.0 / 0.0254)); break;
						default: return false;
					}
					break;
				case Unit.InchSq:
					switch (toUnit)
					{
						// Square inches use 0.00064516 m², which is 0.0254², while the other rows
						// reach square inches through 1 / 0.0254²; 1 in² gives 6.4516 cm².
						case Unit.KilometerSq: convertedValue = inputValue * 0.00064516 * (1 / 1000.0 * 1 / 1000.0); break;
						case Unit.MeterSq: convertedValue = inputValue * 0.00064516; break;
						case Unit.CentimeterSq: convertedValue = inputValue * 0.00064516 * (100.0 * 100.0); break;
						case Unit.MillimeterSq: convertedValue = inputValue * 0.00064516 * (1000.0 * 1000.0); break;
						case Unit.MileSq: convertedValue = inputValue * 0.00064516 * ((1.0 / 1609.34) * (1.0 / 1609.34)); break;
						case Unit.FootSq: convertedValue = inputValue * 0.00064516 * ((1.0 / 0.30479999) * (1.0 / 0.30479999)); break;
						default: return false;
					}
					break;

				// Angle
				case Unit.Degree:
					switch (toUnit)
					{
						case Unit.Radian: convertedValue = inputValue * (Math.PI / 180); break;
						// Degrees become a slope through the tangent: 45° gives tan(π/4) = 1,
						// which is 100 %, 1000 ‰ or a ratio of 1. Angles near 90° give very large
						// results, because the tangent grows without bound there.
						case Unit.Percent: convertedValue = Math.Tan(inputValue * (Math.PI / 180)) * 100; break;
						case Unit.Permille: convertedValue = Math.Tan(inputValue * (Math.PI / 180)) * 1000; break;
						case Unit.Ratio: convertedValue = Math.Tan(inputValue * (Math.PI / 180)); break;
						default: return false;
					}
					break;
				// Radians convert only to degrees; radians to any slope unit return false.
				case Unit.Radian:
					switch (toUnit)
					{
						case Unit.Degree: convertedValue = inputValue * (180 / Math.PI); break;
						default: return false;
					}
					break;
				case Unit.Percent:
				case Unit.Permille:
					// Percent and Permille share this row, and divisor turns the input into a
					// plain slope fraction; 100 % gives 100 / 100 = 1, which becomes 45° through
					// atan.
					double divisor = fromUnit == Unit.Percent ? 100 : 1000;
					switch (toUnit)
					{
						case Unit.Degree: convertedValue = Math.Atan(inputValue / divisor) * (180 / Math.PI); break;
						case Unit.Radian: convertedValue = Math.Atan(inputValue / divisor); break;
						case Unit.Ratio: convertedValue = inputValue / divisor; break;
						// Permille to percent divides by 10, so 50 ‰ gives 5 %.
						case Unit.Percent: convertedValue = fromUnit == Unit.Permille ? inputValue / 10 : inputValue; break;
						// Percent to permille multiplies by 10, so 5 % gives 50 ‰.
						case Unit.Permille: convertedValue = fromUnit == Unit.Percent ? inputValue * 10 : inputValue; break;
						// The value is copied unchanged, not divided, so 25 % to None stays 25.
						case Unit.None: convertedValue = inputValue; break;
						default: return false;
					}
					break;
				case Unit.Ratio:
					switch (toUnit)
					{
						// A ratio is treated as a slope fraction: 0.5 gives atan(0.5) ≈ 26.57°, 50
						// % or 500 ‰.
						case Unit.Degree: convertedValue = Math.Atan(inputValue) * (180 / Math.PI); break;
						case Unit.Radian: convertedValue = Math.Atan(inputValue); break;
						case Unit.Percent: convertedValue = inputValue * 100; break;
						case Unit.Permille: convertedValue = inputValue * 1000; break;
						default: return false;
					}
					break;

				// Any source with no row, such as MeterCube or KilometerHr paired with a different
				// unit, returns false with the value left at 0.
				default: return false;
			}

			// Reached only after an inner case has assigned convertedValue, since every inner
			// default has already returned false.
			return true;
		}

		/// <summary>
		/// Parses a string for a value and an optional unit
		/// </summary>
		/// <param name="inputString">The input string</param>
		/// <param name="inputUnit">The unit found in the input string</param>
		/// <param name="result">The value found in the input string</param>
		/// <returns>Returns a bool representing success (true, if string successfully parsed) or failure (false) of method</returns>
		public static bool GetValueFromTextString(string inputString, out Unit inputUnit, out double result)
		{
			// set to defaults
			inputUnit = Unit.None;
			result = 0;

			// clean up input
			inputString = inputString.Trim();

			// first explicitly check for ratio strings (xxx:xxx)
			string rg_string_ratio = @"([-+]?[0-9]*[.,]?[0-9]+)\s*(:|/|in(?=\s)|over|to)\s*([-+]?[0-9]*[.,]?[0-9]+)";
			// Ratios are tested before the unit table. In "1 in 12" the end-anchored unit pattern
			// would otherwise match only "12" and return 12. This pattern is not anchored, so it
			// finds a ratio anywhere in the text. "in" is a ratio only when a space follows it, so
			// "5 in2" is read as square inches.
			var match_ratio = Regex.Match(inputString, rg_string_ratio, RegexOptions.IgnoreCase);
			if (match_ratio.Success)
			{
				inputUnit = Unit.Ratio;
				// Group 1 is the first number, group 2 the separator and group 3 the second
				// number; "1:12" gives 1 / 12 ≈ 0.0833 with unit Ratio, and "3 over 4" gives 0.75.
				// Numbers are parsed with NumberStyles.Any and the current culture, so whether ","
				// is read as a decimal point or a group separator depends on that culture, even
				// though the regex accepts either.
				if (!double.TryParse(match_ratio.Groups[1].Value, NumberStyles.Any, CultureInfo.CurrentCulture, out result))
				{
					return false;
				}
				// A zero second number returns false instead of producing infinity, so "1:0" is
				// rejected; text after the ratio is ignored, as in "1:12 slope".
				if (!double.TryParse(match_ratio.Groups[3].Value, NumberStyles.Any, CultureInfo.CurrentCulture, out double divisor) || divisor == 0)
				{
					return false;
				}
				result /= divisor;
				return true;
			}

			// define the dictionary with unit abbreviations/names and their corresponding Units types
			var units = new Dictionary<string, Unit>(StringComparer.OrdinalIgnoreCase)
			{
				{ "cm", Unit.Centimeter},
				{ "cms", Unit.Centimeter},
				{ "centimeter", Unit.Centimeter},
				{ "centimeters", Unit.Centimeter},
				{ "cm2", Unit.CentimeterSq},
				{ "cms2", Unit.CentimeterSq},
				{ "centimeter2", Unit.CentimeterSq},
				{ "centimeters2", Unit.CentimeterSq},
				{ "cm 2", Unit.CentimeterSq},
				{ "cms 2", Unit.CentimeterSq},
				{ "centimeter 2", Unit.CentimeterSq},
				{ "centimeters 2", Unit.CentimeterSq},
				{ "cm sq", Unit.CentimeterSq},
				{ "cms sq", Unit.CentimeterSq},
				{ "centimeter sq", Unit.CentimeterSq},
				{ "centimeters sq", Unit.CentimeterSq},
				{ "°", Unit.Degree},
				{ "deg", Unit.Degree},
				{ "degs", Unit.Degree},
				{ "degree", Unit.Degree},
				{ "degrees", Unit.Degree},
				{ "feet", Unit.Foot},
				{ "ft", Unit.Foot},
				{ "'", Unit.Foot},
				{ "feet2", Unit.FootSq},
				{ "ft2", Unit.FootSq},
				{ "'2", Unit.FootSq},
				{ "feet 2", Unit.FootSq},
				{ "ft 2", Unit.FootSq},
				{ "' 2", Unit.FootSq},
				{ "feet sq", Unit.FootSq},
				{ "ft sq", Unit.FootSq},
				{ "' sq", Unit.FootSq},
				{ "inches", Unit.Inch},
				{ "in", Unit.Inch},
				{ "\"", Unit.Inch},
				{ "inches2", Unit.InchSq},
				{ "in2", Unit.InchSq},
				{ "\"2", Unit.InchSq},
				{ "inches 2", Unit.InchSq},
				{ "in 2", Unit.InchSq},
				{ "\" 2", Unit.InchSq},
				{ "inches sq", Unit.InchSq},
				{ "in sq", Unit.InchSq},
				{ "\" sq", Unit.InchSq},
				{ "km", Unit.Kilometer},
				{ "kms", Unit.Kilometer},
				{ "kilometer", Unit.Kilometer},
				{ "kilometers", Unit.Kilometer},
				{ "km2", Unit.KilometerSq},
				{ "kms2", Unit.KilometerSq},
				{ "kilometer2", Unit.KilometerSq},
				{ "kilometers2", Unit.KilometerSq},
				{ "km 2", Unit.KilometerSq},
				{ "kms 2", Unit.KilometerSq},
				{ "kilometer 2", Unit.KilometerSq},
				{ "kilometers 2", Unit.KilometerSq},
				{ "km sq", Unit.KilometerSq},
				{ "kms sq", Unit.KilometerSq},
				{ "kilometer sq", Unit.KilometerSq},
				{ "kilometers sq", Unit.KilometerSq},
				{ "km/h", Unit.KilometerHr},
				{ "m", Unit.Meter},
				{ "ms", Unit.Meter},
				{ "meter", Unit.Meter},
				{ "meters", Unit.Meter},
				{ "m2", Unit.MeterSq},
				{ "ms2", Unit.MeterSq},
				{ "meter2", Unit.MeterSq},
				{ "meters2", Unit.MeterSq},
				{ "m 2", Unit.MeterSq},
				{ "ms 2", Unit.MeterSq},
				{ "meter 2", Unit.MeterSq},
				{ "meters 2", Unit.MeterSq},
				{ "m sq", Unit.MeterSq},
				{ "ms sq", Unit.MeterSq},
				{ "meter sq", Unit.MeterSq},
				{ "meters sq", Unit.MeterSq},
				{ "m3", Unit.MeterCube},
				{ "ms3", Unit.MeterCube},
				{ "meter3", Unit.MeterCube},
				{ "meters3", Unit.MeterCube},
				{ "m 3", Unit.MeterCube},
				{ "ms 3", Unit.MeterCube},
				{ "meter 3", Unit.MeterCube},
				{ "meters 3", Unit.MeterCube},
				{ "cum", Unit.MeterCube},
				{ "cbm", Unit.MeterCube},
				{ "miles", Unit.Mile},
				{ "mi", Unit.Mile},
				{ "miles2", Unit.MileSq},
				{ "mi2", Unit.MileSq},
				{ "miles 2", Unit.MileSq},
				{ "mi 2", Unit.MileSq},
				{ "miles sq", Unit.MileSq},
				{ "mi sq", Unit.MileSq},
				{ "mm", Unit.Millimeter},
				{ "mms", Unit.Millimeter},
				{ "millimeter", Unit.Millimeter},
				{ "millimeters", Unit.Millimeter},
				{ "mm2", Unit.MillimeterSq},
				{ "mms2", Unit.MillimeterSq},
				{ "millimeter2", Unit.MillimeterSq},
				{ "millimeters2", Unit.MillimeterSq},
				{ "mm 2", Unit.MillimeterSq},
				{ "mms 2", Unit.MillimeterSq},
				{ "millimeter 2", Unit.MillimeterSq},
				{ "millimeters 2", Unit.MillimeterSq}, 
				{ "mm sq", Unit.MillimeterSq},
				{ "mms sq", Unit.MillimeterSq},
				{ "millimeter sq", Unit.MillimeterSq},
				{ "millimeters sq", Unit.MillimeterSq},
				{ "%", Unit.Percent},
				{ "per cent", Unit.Percent},
				{ "percent", Unit.Percent},
				{ "‰", Unit.Permille},
				{ "per mille", Unit.Permille},
				{ "permille", Unit.Permille},
				{ "pro mille", Unit.Permille},
				{ "promille", Unit.Permille},
				{ "rad", Unit.Radian},
				{ "rads", Unit.Radian},
				{ "radian", Unit.Radian},
				{ "radians", Unit.Radian}
			};

			// create the regex string
			string unitsPattern = string.Join("|", units.Keys.Select(Regex.Escape));
			// Each table key is escaped and joined into one alternation, and the optional unit
			// group must reach the end of the string. The start is not anchored, so "width 5 m"
			// reads as 5 m. For "5 cm2" the engine tries "cm", fails at the end, and backtracks to
			// "cm2". Trailing text that is not a key, as in "5 kg", makes the whole match fail.
			string rg_string = @"([-+]?[0-9]*[.,]?[0-9]+)\s*(" + unitsPattern + @")?$";

			// find regex matches in string
			var match = Regex.Match(inputString, rg_string, RegexOptions.IgnoreCase);

			// get a value from string, and optional unit, pass to input value, exit here
			if (match.Success)
			{
				// gather the value (capture group 1)
				if (!double.TryParse(match.Groups[1].Value, NumberStyles.Any, CultureInfo.CurrentCulture, out result))
				{
					// If the matched number does not parse under the current culture, the method
					// returns false even though the pattern matched.
					return false;
				}

				// gather the unit (capture group 2)
				if (match.Groups[2].Success && units.TryGetValue(match.Groups[2].Value.Trim(), out Unit unit))
				{
					// The captured unit is trimmed and looked up in the case-insensitive table, so
					// "5 M" and "5 m" both give Meter; a key with an inner space, such as "cm sq",
					// needs exactly one space.
					inputUnit = unit;

					// scale percent and permille to 0 to 1 scale
					if (unit == Unit.Percent)
					{
						// Percent values are returned as fractions while inputUnit stays Percent:
						// "12 %" gives 0.12, and "5 ‰" gives 0.005 with Permille.
						result /= 100.0;
					}
					else if (unit == Unit.Permille)
					{
						result /= 1000.0;
					}
				}

				// A bare number such as "42" returns true with 42 and Unit.None.
				return true;
			}

			// Reached when no number ends the string, including empty input and text such as
			// "abc".
			return false;
		}


		#region Input parsing and formatting methods

		/// <summary>
		/// Gets the abbreviated unit string associated with the unit type.
		/// </summary>
		/// <param name="unit">The unit type to convert to an abbreviated unit string.</param>
		public static string GetUnitAbbreviation(Unit unit)
		{
			// string to return
			string unitString;
			// Word units carry a leading space, so a value reads "5.00 m", while °, % and ‰ attach
			// directly; Ratio maps to ":", which GetStringWithUnitSymbol places between its two
			// numbers.
			switch (unit)
			{
				case Unit.Centimeter: unitString = " cm"; break;
				case Unit.CentimeterSq: unitString = " cm²"; break;
				case Unit.Degree: unitString = "°"; break;
				case Unit.Foot: unitString = " ft"; break;
				case Unit.FootSq: unitString = " ft²"; break;
				case Unit.Inch: unitString = " in"; break;
				case Unit.InchSq: unitString = " in²"; break;
				case Unit.Kilometer: unitString = " km"; break;
				case Unit.KilometerSq: unitString = " km²"; break;
				case Unit.KilometerHr: unitString = " km/h"; break;
				case Unit.Meter: unitString = " m"; break;
				case Unit.MeterSq: unitString = " m²"; break;
				case Unit.MeterCube: unitString = " m³"; break;
				case Unit.Mile: unitString = " mi"; break;
				case Unit.MileSq: unitString = " mi²"; break;
				case Unit.Millimeter: unitString = " mm"; break;
				case Unit.MillimeterSq: unitString = " mm²"; break;
				case Unit.None: unitString = ""; break;
				case Unit.Percent: unitString = "%"; break;
				case Unit.Permille: unitString = "‰"; break;
				case Unit.Radian: unitString = " rad"; break;
				case Unit.Ratio: unitString = ":"; break;
				// Any enum value without a case gets an empty string, the same as None.
				default: unitString = ""; break;
			}

			return unitString;
		}
		
		/// <summary>
		/// Returns a formatted string for the values, in terms of the decimal places and unit specified.
		/// </summary>
		public static string GetStringWithUnitSymbol(double value, Unit unit, int decimalPlaces = 2)
		{
			// create the string format
			string format = "0." + new string('0', decimalPlaces);
			// The format has decimalPlaces zeros after the point, so 2 gives "0.00" and 3.14159
			// prints "3.14" with the current culture's decimal separator; a negative count makes
			// the string constructor throw ArgumentOutOfRangeException.
			string valueAsString = value.ToString(format);

			string unitString = GetUnitAbbreviation(unit);
			if (unit == Unit.Ratio)
			{
				// in case it's a line with 0 length, or if value is NaN or infinity
				if (double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) < 1e-9)
				{
					// Zero, NaN and infinity all print "0:1", so the reciprocal below never
					// divides by zero or formats a non-number.
					return "0" + unitString + "1";
				}
				// Values smaller than 1 in size are shown as one to their reciprocal, and all
				// others as the value to one: 0.25 gives "1:4.00", 3 gives "3.00:1", and -0.5
				// gives "1:-2.00".
				return Math.Abs(value) < 1.0 ? "1" + unitString + (1.0 / value).ToString(format) : valueAsString + unitString + "1";
			}
			else
			{
				// None prints the bare number; other units append their symbol, so 12.5 m gives
				// "12.50 m".
				return unit == Unit.None ? valueAsString : valueAsString + unitString;
			}
		}

		/// <summary>
		/// Calculates the value's decimal place (precision), and returns the required increment.
		/// </summary>
		public static double CalculateRequiredIncrement(double value, out int decimalPlaces)
		{
			// calculate the increment size based on the magnitude of the value
			double increment = value == 0 ? 0.1 : Math.Pow(10, (Math.Floor(Math.Log10(Math.Abs(value))) - 1));

			// calculate required decimal places
			decimalPlaces = -1 * (int)Math.Floor(Math.Log10(increment));

			// The increment is the power of ten one step below the value's leading digit, and the
			// returned step is a tenth of it. For 123.4, Log10 is 2.09 and its floor is 2, so the
			// increment is 10, decimalPlaces is -1 and the return is 1. For 0 the increment is
			// 0.1, giving 1 decimal place and a return of 0.01. Negative values use their absolute
			// size, and values of 100 or more give a negative decimalPlaces.
			return increment / 10.0;
		}
		#endregion
	}
}
