// Stand-in for Rhino's SDK (RhinoCommon): Rhino.UI.EtoExtensions.
namespace Rhino.UI
{
    public static class EtoExtensions
    {
        public static System.Drawing.Color ToSystemDrawing(this Eto.Drawing.Color color)
        {
            return System.Drawing.Color.FromArgb(color.Ab, color.Rb, color.Gb, color.Bb);
        }
    }
}
