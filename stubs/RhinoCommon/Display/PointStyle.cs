// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Display.PointStyle.
namespace Rhino.Display
{
    public enum PointStyle
    {
        Simple,
        ControlPoint,
        ActivePoint,
        X,
        RoundSimple,
        RoundControlPoint,
        RoundActivePoint,
    }
}
