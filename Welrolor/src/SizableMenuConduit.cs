/*
 * Draws the panel over each viewport's foreground while it is visible, and only in its target
 * viewport when one is set.
 */
using Rhino.Display;

namespace Welrolor;


internal sealed class SizableMenuConduit : DisplayConduit
{
    private readonly SizableMenuPanel _panel;

    public SizableMenuConduit(SizableMenuPanel panel)
    {
        _panel = panel;
    }

    protected override void DrawForeground(DrawEventArgs e)
    {
        if (_panel == null || !_panel.Visible)
        {
            return;
        }

        if (_panel.TargetViewportId != System.Guid.Empty && e.Viewport.Id != _panel.TargetViewportId)
        {
            return;
        }

        // A scale of zero or less falls back to 1, so sizes stay unscaled.
        var dpi = e.Display.DpiScale <= 0 ? 1f : e.Display.DpiScale;
        _panel.Dpi = dpi;
        _panel.Draw(new HudGraphics(e.Display, dpi));
    }
}
