using Rhino.Display;

namespace Welrolor
{
    /// <summary>
    /// Overlay conduit that forces each feature's overlay draw
    /// into the foreground so it always appears above any level/design surface.
    /// </summary>
    internal sealed class FeatureOverlayConduit : DisplayConduit
    {
        /// <summary>
        /// Single shared conduit; Ensure creates it lazily and re-enables it, so calling Ensure
        /// repeatedly never adds a second conduit.
        /// </summary>
        private static FeatureOverlayConduit _instance;

        internal static bool IsOn => _instance != null && _instance.Enabled;

        internal static void Ensure()
        {
            if (_instance == null)
                _instance = new FeatureOverlayConduit();

            if (!_instance.Enabled)
                _instance.Enabled = true;
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            base.DrawForeground(e);
            try
            {
                // The hovered feature is drawn first and skipped in the loop below, so it is drawn
                // exactly once per frame.
                var hoveredFb = WelrolorCurveMouseInteractions.CurveHovered?.Binding as FeatureBase;
                if (hoveredFb != null && hoveredFb.DrawsInOverlay())
                    hoveredFb.DrawOverlay(e);

                foreach (var fb in Runtime.ShapeData.GetAllFeatureBases())
                {
                    if (fb == null || fb == hoveredFb) continue;
                    // Features without a modified curve have nothing to overlay and are skipped.
                    if (fb.ModifiedCurve == null) continue;
                    if (fb.DrawsInOverlay()) fb.DrawOverlay(e);
                }
            }
            catch
            {
                // never crash the display pipeline
            }
        }
    }
}
// End of File
