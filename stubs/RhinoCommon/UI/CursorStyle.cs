// Stand-in for Rhino's SDK (RhinoCommon): Rhino.UI.CursorStyle.
namespace Rhino.UI
{
    public enum CursorStyle
    {
        Default = 0,
    }
}
