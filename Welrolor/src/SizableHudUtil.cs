using Rhino.Geometry;

namespace Welrolor;

/// <summary>
/// Document-unit conversions for Sizable sliders.
/// </summary>
static class SizableHudUtil
{
    /// <summary>
    /// Converts a value given in fromUnit to the document unit; FromDoc does the reverse.
    /// </summary>
    public static double ToDoc(double value, UI.Unit fromUnit)
    {
        double converted;
        UI.Units.ConvertUnit(value, fromUnit, ShapeUIHelpers.GetDocumentUnit(), out converted);
        return converted;
    }

    public static double FromDoc(double value, UI.Unit toUnit)
    {
        double converted;
        UI.Units.ConvertUnit(value, ShapeUIHelpers.GetDocumentUnit(), toUnit, out converted);
        return converted;
    }
}
