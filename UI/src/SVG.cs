using System.IO;
using Eto.Drawing;

namespace UI
{
    /// <summary>
    /// Turns SVG text into Eto icons.
    /// </summary>
    public static class SVG
    {
        /// <summary>
        /// Renders the SVG at the given pixel size. With a color, every pixel takes that RGB and
        /// keeps its own alpha, so the shape is recoloured and its soft edges stay smooth.
        /// </summary>
        public static Icon CreateSVGIcon(string svg, int width, int height, Color? color)
        {
            var document = Svg.SvgDocument.FromSvg<Svg.SvgDocument>(svg);
            using (var rendered = document.Draw(width, height))
            {
                if (color.HasValue)
                {
                    var tint = color.Value;
                    for (int y = 0; y < rendered.Height; y++)
                    {
                        for (int x = 0; x < rendered.Width; x++)
                        {
                            var pixel = rendered.GetPixel(x, y);
                            rendered.SetPixel(x, y, System.Drawing.Color.FromArgb(pixel.A, tint.Rb, tint.Gb, tint.Bb));
                        }
                    }
                }

                // The System.Drawing bitmap reaches Eto as PNG bytes, so any Eto platform can read
                // it.
                using (var stream = new MemoryStream())
                {
                    rendered.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    stream.Position = 0;
                    return new Icon(1f, new Bitmap(stream));
                }
            }
        }
    }
}
