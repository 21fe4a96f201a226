// Stand-in for Rhino's SDK (RhinoCommon): Rhino.RhinoMath, Rhino.UnitSystem and Rhino.IndexPair,
// written from the plug-in's calls.
using System;

namespace Rhino
{
    /// <summary>Units of length a document can be measured in.</summary>
    public enum UnitSystem
    {
        None = 0,
        Microns = 1,
        Millimeters = 2,
        Centimeters = 3,
        Meters = 4,
        Kilometers = 5,
        Microinches = 6,
        Mils = 7,
        Inches = 8,
        Feet = 9,
        Miles = 10,
        Yards = 19,
    }

    /// <summary>A pair of indices.</summary>
    public struct IndexPair
    {
        public IndexPair(int i, int j) { I = i; J = j; }

        public int I { get; set; }
        public int J { get; set; }

        public override string ToString() => I + "," + J;
    }

    /// <summary>Constants and small helpers of numbers.</summary>
    public static class RhinoMath
    {
        /// <summary>The value meaning "not set".</summary>
        public const double UnsetValue = -1.23432101234321e+308;
        public const float UnsetSingle = -1.234321e+38f;
        public const int UnsetIntIndex = int.MinValue + 1;
        /// <summary>2^-32: below this a number counts as zero.</summary>
        public const double ZeroTolerance = 2.3283064365386963e-10;
        /// <summary>The square root of the double precision epsilon.</summary>
        public const double SqrtEpsilon = 1.490116119384766e-8;
        public const double DefaultAngleTolerance = Math.PI / 180.0;

        /// <summary>True when x is a number, finite and not the unset value.</summary>
        public static bool IsValidDouble(double x)
        {
            return x > -1.23432101234321e+308 && x < 1.23432101234321e+308;
        }

        public static bool IsValidSingle(float x)
        {
            return x > -1.234321e+38f && x < 1.234321e+38f;
        }

        public static double ToRadians(double degrees) => degrees * (Math.PI / 180.0);

        public static double ToDegrees(double radians) => radians * (180.0 / Math.PI);

        /// <summary>The factor that turns a length in <paramref name="from"/> units into <paramref name="to"/> units.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            double a = MetersPerUnit(from), b = MetersPerUnit(to);
            if (a <= 0.0 || b <= 0.0) return 1.0;
            return a / b;
        }

        static double MetersPerUnit(UnitSystem u)
        {
            switch (u)
            {
                case UnitSystem.Microns: return 1.0e-6;
                case UnitSystem.Millimeters: return 1.0e-3;
                case UnitSystem.Centimeters: return 1.0e-2;
                case UnitSystem.Meters: return 1.0;
                case UnitSystem.Kilometers: return 1.0e3;
                case UnitSystem.Microinches: return 2.54e-8;
                case UnitSystem.Mils: return 2.54e-5;
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                case UnitSystem.Yards: return 0.9144;
                case UnitSystem.Miles: return 1609.344;
                default: return 0.0;
            }
        }

        internal static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);
    }
}
