using System;
using System.Drawing;
using Rhino.Display;

namespace Welrolor
{
    // Picks HUD overlay colours that stay readable against the viewport background, light or dark.
    // The background is measured from the viewport's display attributes and cached briefly per viewport.
    public static class HudContrast
    {
        // Backgrounds at or above this luminance are treated as light.
        const double LightThreshold = 0.60;

        // Only tone once contrast actually drops below this; otherwise keep the designed colour.
        const double MinContrast = 0.35;

        // HSL lightness a low-contrast colour is pushed down to on a light background.
        const double DarkInk = 0.15;
        /// <summary>
        /// Fixed dark colour returned by Ink on light backgrounds.
        /// </summary>
        static readonly Color _darkInk = Color.FromArgb(255, 30, 30, 30);

        // Memo of the measured background, keyed on the viewport and its display attributes.
        static Guid _cachedViewportId = Guid.Empty;
        /// <summary>
        /// Guid.Empty marks an entry that can never match, because the lookup below requires a
        /// non-empty viewport id.
        /// </summary>
        static Guid _cachedAttributesId = Guid.Empty;
        /// <summary>
        /// Mid-grey starting value, returned only before anything has been measured.
        /// </summary>
        static double _cachedLuminance = 0.5;
        static int _cachedTick;
        const int CacheMs = 250;

        /// <summary>
        /// With the 0.60 threshold, a pure white background (1.0) counts as light and a mid-grey of
        /// 128 (about 0.50) counts as dark.
        /// </summary>
        public static bool IsLightBackground(DisplayPipeline display) => BackgroundLuminance(display) >= LightThreshold;

        public static Color Ink(DisplayPipeline display) => IsLightBackground(display) ? _darkInk : Color.White;

        /// <summary>
        /// Ink is evaluated three times, but the 250 ms memo keeps this cheap.
        /// </summary>
        public static Color Ink(DisplayPipeline display, int alpha) =>
            Color.FromArgb(alpha, Ink(display).R, Ink(display).G, Ink(display).B);

        // A halo in the background's own tone, with an alpha.
        public static Color Halo(DisplayPipeline display, int alpha) =>
            IsLightBackground(display)
                ? Color.FromArgb(alpha, 255, 255, 255)
                : Color.FromArgb(alpha, 0, 0, 0);

        // On a light background, a colour too close to it keeps its hue and saturation but is darkened.
        public static Color Adapt(DisplayPipeline display, Color color)
        {
            var luminance = BackgroundLuminance(display);
            // On dark backgrounds colours are always returned unchanged; only light backgrounds
            // are toned.
            if (luminance < LightThreshold)
                return color;
            // Only a colour darker than the background by at least MinContrast is kept as it is.
            // For example, on a background of 0.9 a colour of 0.6 gives 0.30, so it is darkened to
            // lightness 0.15.
            if (luminance - Luminance(color) >= MinContrast)
                return color;

            // Hue and saturation come from System.Drawing and alpha is kept; only the lightness is
            // replaced.
            return FromHsl(color.A, color.GetHue(), color.GetSaturation(), DarkInk);
        }

        // BT.601 perceived luminance in [0,1], ignoring alpha.
        public static double Luminance(Color c) =>
            (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;

        // Luminance of the viewport background, cached for CacheMs per viewport and display attributes.
        public static double BackgroundLuminance(DisplayPipeline display)
        {
            // These stay empty if the display or any step of the lookup is null or throws, and an
            // empty viewport id is never served from the cache.
            Guid viewportId = Guid.Empty, attributesId = Guid.Empty;
            try
            {
                viewportId = display?.Viewport?.Id ?? Guid.Empty;
                attributesId = display?.DisplayPipelineAttributes?.Id ?? Guid.Empty;
            }
            catch { }

            // TickCount wraps around, but subtracting in int keeps the difference correct across
            // the wrap for short intervals.
            int now = Environment.TickCount;
            // The cache is valid only for the same viewport and attributes within 250 ms; anything
            // else measures again.
            if (viewportId != Guid.Empty && viewportId == _cachedViewportId
                && attributesId == _cachedAttributesId && now - _cachedTick < CacheMs)
                return _cachedLuminance;

            double l = Measure(display);
            _cachedViewportId = viewportId;
            _cachedAttributesId = attributesId;
            _cachedTick = now;
            _cachedLuminance = l;
            return l;
        }

        static double Measure(DisplayPipeline display)
        {
            // Sample each fill corner: a gradient resolves differently per corner.
            try
            {
                DisplayPipelineAttributes attrs = display?.DisplayPipelineAttributes;
                // The default fill has no corner colours, so the application setting below is used
                // instead.
                if (attrs != null && attrs.FillMode != DisplayPipelineAttributes.FrameBufferFillMode.DefaultColor)
                {
                    attrs.GetFill(out Color lt, out Color rt, out Color lb, out Color rb);
                    double sum = 0;
                    int count = 0;
                    Accumulate(lt, ref sum, ref count);
                    Accumulate(rt, ref sum, ref count);
                    Accumulate(lb, ref sum, ref count);
                    Accumulate(rb, ref sum, ref count);
                    // If all four corners are transparent, count is 0, so this falls through to
                    // the setting.
                    if (count > 0)
                        return sum / count;
                }
            }
            catch { }     // render-pipeline state varies by build; fall through to the setting

            // Final fallback is mid-grey (0.5), which reads as a dark background.
            try { return Luminance(Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor); }
            catch { return 0.5; }
        }

        // A transparent corner says nothing about the background, so alpha-zero corners are skipped.
        static void Accumulate(Color c, ref double sum, ref int count)
        {
            if (c.A == 0) return;
            sum += Luminance(c);
            count++;
        }

        // HSL -> RGB, alpha preserved. Standard formula; hue in [0,360), s/l in [0,1].
        static Color FromHsl(int alpha, double hueDegrees, double saturation, double lightness)
        {
            // A grey colour has no hue, so its lightness is used directly as v.
            if (saturation <= 0)
            {
                int v = Clamp255(lightness * 255.0);
                return Color.FromArgb(alpha, v, v, v);
            }

            double c = (1 - Math.Abs(2 * lightness - 1)) * saturation;
            // The double modulo maps negative hues into [0,360). For example, -30 becomes 330,
            // giving hPrime 5.5.
            double hPrime = (hueDegrees % 360 + 360) % 360 / 60.0;
            double x = c * (1 - Math.Abs(hPrime % 2 - 1));
            double r1 = 0, g1 = 0, b1 = 0;
            if (hPrime < 1) { r1 = c; g1 = x; }
            else if (hPrime < 2) { r1 = x; g1 = c; }
            else if (hPrime < 3) { g1 = c; b1 = x; }
            else if (hPrime < 4) { g1 = x; b1 = c; }
            else if (hPrime < 5) { r1 = x; b1 = c; }
            else { r1 = c; b1 = x; }
            // m shifts the chroma channels to reach the requested lightness.
            double m = lightness - c / 2;
            return Color.FromArgb(alpha, Clamp255((r1 + m) * 255), Clamp255((g1 + m) * 255), Clamp255((b1 + m) * 255));
        }

        static int Clamp255(double v) => v < 0 ? 0 : (v > 255 ? 255 : (int)Math.Round(v));
    }
}
