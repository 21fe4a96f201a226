/*
 * Defines the named fonts the UI uses. Field initializers first create Segoe UI fonts. The
 * constructor then replaces all of them except UIFont_14f with faces loaded from resources
 * embedded in this assembly, so UIFont_14f stays Segoe UI at 14 points.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Eto.Drawing;

namespace UI
{
    public class Fonts
    {
        public Font Header1 = new("Segoe UI", 11f, FontStyle.Bold);
        public Font Header2 = new("Segoe UI", 11f);
        public Font Subheader1 = new("Segoe UI", 10f, FontStyle.Bold);
        public Font Subheader2 = new("Segoe UI", 10f);
        public Font Content = new("Segoe UI", 9f);
        public Font TableContent = new("Segoe UI", 8f);
        public Font Slider = new("Segoe UI", 8f);
        public Font ToolTip = new("Segoe UI", 8f);
        public Font LegendFont = new("Segoe UI", 8f);

        // Metropolis
        public Font UIFont_10f_Light = new("Segoe UI", 12f);
        public Font UIFont_12f = new("Segoe UI", 12f);
        public Font UIFont_14f = new("Segoe UI", 14f);
        public Font UIFont_12f_Medium = new("Segoe UI", 12f);

        public Fonts()
        {
            Header1 = ReadFont("Inter-SemiBold", 10);
            Header2 = ReadFont("Inter-Medium", 10);
            Subheader1 = ReadFont("Inter-SemiBold", 9);
            Subheader2 = ReadFont("Inter-Regular", 9);
            Content = ReadFont("Inter-Regular", 8.5f);
            TableContent = ReadFont("Inter-Regular", 8);
            Slider = ReadFont("Inter-Light", 8);
            ToolTip = ReadFont("Inter-Regular", 8);
            LegendFont = ReadFont("Inter-Light", 7);

            UIFont_10f_Light = ReadFont("Metropolis-Light", 10);
            UIFont_12f = ReadFont("Metropolis-Regular", 12);
            UIFont_12f_Medium = ReadFont("Metropolis-Medium", 12);
        }

        /// <summary>
        /// The platform's sans-serif family at the given size, style and decoration.
        /// </summary>
        public static Font Sans(float size, FontStyle style, FontDecoration decoration) => new(FontFamilies.Sans, size, style, decoration);

        /// <summary>
        /// Loads the first embedded resource whose name contains font, so the string must not also
        /// match another resource listed earlier. If nothing matches, the null name reaches
        /// GetManifestResourceStream, which throws ArgumentNullException. The face is always
        /// created with FontStyle.None, so the weight comes only from the file that was chosen.
        /// </summary>
        private Font ReadFont(string font, float fontSize)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = assembly.GetManifestResourceNames()
                .Where(x => x.Contains(font))
                .FirstOrDefault();
            var stream = assembly.GetManifestResourceStream(resourceName);

            return new Font(FontFamily.FromStreams(new Stream[] { stream }), fontSize, FontStyle.None);
        }
    }
}
