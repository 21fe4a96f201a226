/*
 * Feeds the active feature's sizable preset and custom curve to the HUD, yielding nothing while
 * handles are hidden or an edit-mode command runs, and rebuilds that feature's geometry on
 * request.
 */
using Eto.Drawing;
using Grasshopper;
using Rhino.Geometry;

namespace Welrolor;

internal sealed class FeatureHudSource : ISizableHudSource
{
    public bool TryGet(out SizablePreset? preset, out Curve? curve)
    {
        preset = null;
        curve = null;
        if (!SizableHudManager.ShowHandles) return false;
        if (Runtime.WelrolorEditMode?.CheckIfInCommand() ?? false) return false;
        var feature = FeatureBase.ActiveFeature;
        preset = feature?.SizablePreset;
        curve = feature?.CustomCurve?.CurveGeometry;
        // On false, one output may still be non-null.
        return preset != null && curve != null;
    }

    public void Rebuild() => FeatureBase.ActiveFeature?.BuildSizableGeometry();
}
