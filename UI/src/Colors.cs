/*
 * Holds the UI palette as Eto colors, along with static helpers that derive new colors and icons
 * from it. The helpers make hover shades that depend on brightness, set opacity, recolor or fade
 * icon bitmaps, and produce pseudo-random light colors seeded from an index, a string hash or the
 * clock. The instance fields are fixed palette entries. The one property with logic,
 * PanelIconColor, forwards each new value to the icon set in Settings.Instance. The bitmap helpers
 * copy the image, lock it, edit its raw 4-byte pixels in a managed array and write them back
 * before unlocking.
 */
using System.Drawing;
using Rhino.UI;

namespace UI
{
    public class Colors
    {
        /// <summary>
        /// Static, so every Colors instance reads and writes the same preset palette.
        /// </summary>
        public static PresetColors PresetColors;
        public Eto.Drawing.Color PanelIconColor
        {
            get => _panelIconColor;
            // Stores the color before handing it to the icon set's UpdateColors, so that call runs
            // with the new value already in place. The initial value of _panelIconColor is never
            // passed this way.
            set
            {
                _panelIconColor = value;
                Settings.Instance.Icons.UpdateColors(_panelIconColor);
            }
        }

        public Eto.Drawing.Color NearTransparent = Eto.Drawing.Color.FromGrayscale(0.0f, 0.01f);
        public Eto.Drawing.Color WhiteColorOpaque = Eto.Drawing.Color.FromArgb(250, 250, 250, 180);
        public Eto.Drawing.Color CursorColor = Eto.Drawing.Color.FromGrayscale(1f);
        public Eto.Drawing.Color ButtonColor = Eto.Drawing.Color.FromGrayscale(0.93f);
        public Eto.Drawing.Color LightButtonColor = Eto.Drawing.Color.FromGrayscale(0.85f);
        public Eto.Drawing.Color ButtonColorLight = Eto.Drawing.Color.FromGrayscale(0.95f);
        public Eto.Drawing.Color ButtonColorLighter = Eto.Drawing.Color.FromGrayscale(0.97f);
        public Eto.Drawing.Color ButtonColorMedium = Eto.Drawing.Color.FromArgb(085, 085, 085, 120);
        public Eto.Drawing.Color ButtonColorDark = Eto.Drawing.Color.FromArgb(060, 060, 060, 150);
        public Eto.Drawing.Color ButtonColorDarker = Eto.Drawing.Color.FromArgb(040, 040, 040, 180);
        public Eto.Drawing.Color IconColor = Eto.Drawing.Color.FromGrayscale(0.0f);
        public Eto.Drawing.Color StrokeColor = Eto.Drawing.Color.FromGrayscale(0.65f);
        public Eto.Drawing.Color DarkStrokeColor = Eto.Drawing.Color.FromGrayscale(0.58f);
        public Eto.Drawing.Color LightStrokeColor = Eto.Drawing.Color.FromGrayscale(0.8f);
        public Eto.Drawing.Color TextOnPanelColor = Eto.Drawing.Color.FromGrayscale(0.1f);
        public Eto.Drawing.Color TextOnPopupMenuColor = Eto.Drawing.Color.FromGrayscale(0.1f);
        public Eto.Drawing.Color TextOnHUDColor = Eto.Drawing.Color.FromGrayscale(0.98f);
        public Eto.Drawing.Color HighlightColorStrongestDarkOpaque = Eto.Drawing.Color.FromArgb(217, 160, 74, 200);
        public Eto.Drawing.Color HighlightColorStrongest = Eto.Drawing.Color.FromArgb(217, 155, 63, 255);
        public Eto.Drawing.Color HighlightColorStrong = Eto.Drawing.Color.FromArgb(197, 161, 108, 255);
        public Eto.Drawing.Color HighlightColor = Eto.Drawing.Color.FromArgb(217, 205, 186, 255);
        public Eto.Drawing.Color HighlightColorLighter = Eto.Drawing.Color.FromArgb(227, 215, 201, 255);
        public Eto.Drawing.Color HighlightColorLightest = Eto.Drawing.Color.FromArgb(237, 225, 216, 255);
        public Eto.Drawing.Color HighlightColorDarker = Eto.Drawing.Color.FromArgb(186, 147, 85, 255);
        public Eto.Drawing.Color DragDropColor = Eto.Drawing.Color.FromArgb(84, 134, 197, 255);
        public Eto.Drawing.Color StepperTextColor = Eto.Drawing.Color.FromGrayscale(0.1f);
        public Eto.Drawing.Color StepperIconColor = Eto.Drawing.Color.FromArgb(140, 133, 121);
        public Eto.Drawing.Color MainPanelBackgroundColor = Eto.Drawing.Color.FromArgb(226, 221, 217);
        public Eto.Drawing.Color PopupBackgroundColor = Eto.Drawing.Color.FromGrayscale(0.97f);
        public Eto.Drawing.Color ScrollablePanelBackgroundColor = Eto.Drawing.Color.FromGrayscale(0.99f);

        private Eto.Drawing.Color _panelIconColor = Eto.Drawing.Color.FromGrayscale(0.0f);

        /// <summary>
        /// Returns an opaque shade that moves each channel by intensity units on the 0 to 255
        /// scale: bright input gets darker and dark input gets lighter. Brightness uses weighted
        /// channel values in the 0 to 1 range, so 0.5 splits at mid gray. Example: gray 0.2 has
        /// brightness 0.2, so intensity becomes -8 and each channel goes from 51 to 59. White with
        /// the default intensity drops to 247. Results are clamped to 0 to 255, and the input alpha
        /// is replaced by 255.
        /// </summary>
        public static Eto.Drawing.Color CalculateHoverColor(Eto.Drawing.Color color, int intensity = 8)
        {
            var colorBrightness = (0.299 * color.R) + (0.587 * color.G) + (0.114 * color.B);

            if (colorBrightness < 0.5)
            {
                intensity *= -1; // Lighten the color
            }
                
            return Eto.Drawing.Color.FromArgb(
                (int)System.Math.Max(System.Math.Min(color.R * 255 - intensity, 255), 0),
                (int)System.Math.Max(System.Math.Min(color.G * 255 - intensity, 255), 0),
                (int)System.Math.Max(System.Math.Min(color.B * 255 - intensity, 255), 0),
                255);
        }

        /// <summary>
        /// Rebuilds the color with a new alpha and keeps its RGB. Opacity is clamped to 0 to 1 and
        /// truncated after scaling, so 0.5 gives alpha 127. A color equal to Transparent comes back
        /// unchanged.
        /// </summary>
        public static Eto.Drawing.Color SetOpacity(Eto.Drawing.Color color, double opacity)
        {
            if (color == Eto.Drawing.Colors.Transparent)
                return color;
            opacity = System.Math.Max(0, System.Math.Min(1, opacity));
            return Eto.Drawing.Color.FromArgb((int)(color.R * 255), (int)(color.G * 255), (int)(color.B * 255), (int)(opacity * 255));
        }
        
        /// <summary>
        /// Returns a new bitmap in which every pixel with nonzero alpha takes toColor's RGB but
        /// keeps its own alpha, so soft edges keep their fade. The input image is left as is. The
        /// byte array covers width*height pixels of 4 bytes each, in blue, green, red, alpha order,
        /// and the index arithmetic below depends on that layout.
        /// </summary>
        public static Eto.Drawing.Bitmap ChangeIconColor(Eto.Drawing.Image originalImage, Eto.Drawing.Color toColor)
        {
            Eto.Drawing.Bitmap modifiedImage = new Eto.Drawing.Bitmap(originalImage);
            using (var bitmapData = modifiedImage.Lock())
            {
                int width = modifiedImage.Width;
                int height = modifiedImage.Height;

                byte[] pixels = new byte[width * height * 4];
                System.Runtime.InteropServices.Marshal.Copy(bitmapData.Data, pixels, 0, pixels.Length);

                // Steps one whole pixel at a time; pixels with alpha 0 keep their color bytes.
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    // Check if the pixel is not transparent
                    if (pixels[i + 3] > 0)
                    {
                        pixels[i] = (byte)toColor.Bb;     // Blue
                        pixels[i + 1] = (byte)toColor.Gb; // Green
                        pixels[i + 2] = (byte)toColor.Rb; // Red
                    }
                }

                // Writes the edited bytes back while the lock is still held; leaving the using
                // block then unlocks the bitmap.
                System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmapData.Data, pixels.Length);
            }

            return modifiedImage;
        }

        /// <summary>
        /// Scales every pixel's alpha by opacity on a copy, then replaces the caller's variable
        /// with that copy through ref. Example: alpha 200 with opacity 0.5 becomes 100. The product
        /// is truncated, so 255 with 0.3 gives 76.
        /// </summary>
        public static void ChangeIconOpacity(ref Eto.Drawing.Image originalImage, double opacity)
        {
            Eto.Drawing.Bitmap modifiedImage = new Eto.Drawing.Bitmap(originalImage);
            using (var bitmapData = modifiedImage.Lock())
            {
                int width = modifiedImage.Width;
                int height = modifiedImage.Height;

                byte[] pixels = new byte[width * height * 4];
                System.Runtime.InteropServices.Marshal.Copy(bitmapData.Data, pixels, 0, pixels.Length);

                // Starts at index 3 so only the alpha byte of each 4-byte pixel is touched.
                for (int i = 3; i < pixels.Length; i += 4)
                {
                    pixels[i] = (byte)((float)pixels[i] * opacity);
                }

                System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmapData.Data, pixels.Length);
            }

            originalImage = modifiedImage;
        }

        private static readonly object _lockObject = new object();

        /// <summary>
        /// The same index always gives the same color, because the generator is seeded from it.
        /// Random.Next excludes its upper bound, so red falls in 150 to 239, green in 140 to 239
        /// and blue in 120 to 219. Every result is therefore light and fully opaque.
        /// </summary>
        public static Eto.Drawing.Color GetRandomColor(int uniqueIndex)
        {
            var random = new System.Random(uniqueIndex + 3);

            int red = random.Next(150, 240), green = random.Next(140, 240), blue = random.Next(120, 220);

            return Eto.Drawing.Color.FromArgb(red, green, blue, 255);
        }

        /// <summary>
        /// Gives the same color for equal strings within a run: the SHA-256 hash of the string's
        /// UTF-8 bytes seeds the generator. The channel ranges match the index overload.
        /// </summary>
        public static Eto.Drawing.Color GetRandomColor(string uniqueString)
        {
            var seed = GetSeedFromString(uniqueString);
            var random = new System.Random(seed + 92);

            int red = random.Next(150, 240), green = random.Next(140, 240), blue = random.Next(120, 220);

            return Eto.Drawing.Color.FromArgb(red, green, blue, 255);
        }

        /// <summary>
        /// Reads the first four hash bytes as an Int32 and makes the value non-negative with
        /// Math.Abs.
        /// </summary>
        private static int GetSeedFromString(string input)
        {
            using (var hashAlgorithm = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hashBytes = hashAlgorithm.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
                return System.Math.Abs(System.BitConverter.ToInt32(hashBytes, 0));
            }
        }

        /// <summary>
        /// Seeds from the low 28 bits of the current clock ticks, so calls made within the same
        /// tick return the same color.
        /// </summary>
        public static Eto.Drawing.Color GetRandomColor()
        {
            var random = new System.Random((int)(System.DateTime.Now.Ticks & 0x0FFFFFFF));

            int red = random.Next(150, 240), green = random.Next(140, 240), blue = random.Next(120, 220);

            return Eto.Drawing.Color.FromArgb(red, green, blue, 255);
        }

        /// <summary>
        /// Picks an underlay to draw behind color rather than changing color itself. A luminance
        /// above 0.65 (Rec. 709 weights) gives dark gray. Example: white scores 1.0 and gets gray,
        /// while pure blue scores 0.0722 and gets white. With affectOpacity, the alpha becomes 1
        /// (opaque) when mouseOver is true and 0 otherwise, so callers can pass the hover state
        /// straight through.
        /// </summary>
        public static Eto.Drawing.Color CalculateColorBasedOnBrightness(Eto.Drawing.Color color, bool mouseOver = true, bool affectOpacity = true)
        {
            // Calculate the luminance of the color
            double luminance = ((0.2126 * color.R) + (0.7152 * color.G) + (0.0722 * color.B));

            // If the color is dark, use Eto.Drawing.Colors.White underlay, otherwise use Eto.Drawing.Color.FromArgb(80, 80, 80, 255)
            var underlayColor = luminance > 0.65f ? Eto.Drawing.Color.FromArgb(80, 80, 80, 255) : Eto.Drawing.Colors.White;

            if (affectOpacity)
            {
                underlayColor.A = mouseOver ? 1 : 0;
            }

            return underlayColor;
        }


    }
}
