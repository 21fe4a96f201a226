/*
 * Holds the current colors for path, stair and wall features. It also tests whether a given color
 * matches an older stair or wall color, comparing red, green and blue only.
 */
using Eto.Drawing;

namespace Welrolor
{
    // Fixed layer colors for the feature types.
    internal static class FeaturePalette
    {
        public static readonly Color Path = Color.FromArgb(0xF4, 0xCA, 0x99, 0xFF);
        public static readonly Color Stair = Color.FromArgb(0xE2, 0xB2, 0x80, 0xFF);
        public static readonly Color Wall = Color.FromArgb(0xC6, 0x8E, 0x62, 0xFF);

        private static readonly Color LegacyStair = Color.FromArgb(0xC6, 0xBE, 0xB2, 0xFF);
        private static readonly Color LegacyWall = Color.FromArgb(0xB4, 0xA0, 0x8C, 0xFF);

        internal static bool IsLegacyStair(Color color) => SameRgb(color, LegacyStair);

        internal static bool IsLegacyWall(Color color) => SameRgb(color, LegacyWall);

        /// <summary>
        /// Masking with 0x00FFFFFF removes the alpha byte, so a color that differs only in
        /// transparency still counts as a match.
        /// </summary>
        private static bool SameRgb(Color a, Color b) => (a.ToArgb() & 0x00FFFFFF) == (b.ToArgb() & 0x00FFFFFF);
    }
}
