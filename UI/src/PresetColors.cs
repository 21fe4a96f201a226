/*
 * Holds a palette of named Eto colors as public static fields, read through the type as in
 * PresetColors.Teal, so the empty constructor is never needed to use them. The fields are not
 * readonly, so assigning one replaces that color for every later reader.
 */
using Eto.Drawing;

namespace UI
{
    /// <summary>
    /// Stash preset colors here.
    /// </summary>
    public class PresetColors
    {
        public PresetColors()
        {
            
        }
        
        /// <summary>
        /// The arguments are red, green, blue and alpha; every color here passes 255 for alpha, so
        /// all are fully opaque.
        /// </summary>
        public static Color Clay = Color.FromArgb(156, 125, 94, 255);
        public static Color DarkerClay = Color.FromArgb(122, 102, 76, 255);
        public static Color OrangeClay = Color.FromArgb(244, 202, 153, 255);
        public static Color Putty = Color.FromArgb(218, 211, 196, 255);
        public static Color SaturatedPutty = Color.FromArgb(221, 194, 155, 255);
        public static Color LightYellow = Color.FromArgb(254, 244, 69, 255);
        public static Color Yellow = Color.FromArgb(250, 199, 16, 255);
        public static Color Red = Color.FromArgb(242, 71, 38, 255);
        public static Color Grey = Color.FromArgb(230, 230, 230, 255);
        public static Color LightGreen = Color.FromArgb(206, 231, 65, 255);
        public static Color Green = Color.FromArgb(143, 209, 79, 255);
        public static Color Magenta = Color.FromArgb(218, 0, 99, 255);
        public static Color MediumGrey = Color.FromArgb(128, 128, 128, 255);
        public static Color Cyan = Color.FromArgb(18, 205, 212, 255);
        public static Color DarkGreen = Color.FromArgb(12, 167, 137, 255);
        public static Color Purple = Color.FromArgb(101, 44, 179, 255);
        public static Color LightBlue = Color.FromArgb(45, 155, 240, 255);
        public static Color Blue = Color.FromArgb(65, 79, 178, 255);
        public static Color Violet = Color.FromArgb(149, 16, 172, 255);
        public static Color Coral = Color.FromArgb(255, 127, 80, 255);
        public static Color Teal = Color.FromArgb(0, 128, 128, 255);
        public static Color Peach = Color.FromArgb(255, 218, 185, 255);
    }
}
