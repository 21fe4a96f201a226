// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Render.TextureMapping, a holder of a box mapping.
using Rhino.Geometry;

namespace Rhino.Render
{
    public class TextureMapping
    {
        TextureMapping()
        {
        }

        internal Plane Plane { get; private set; }
        internal Interval DX { get; private set; }
        internal Interval DY { get; private set; }
        internal Interval DZ { get; private set; }
        internal bool Capped { get; private set; }

        public static TextureMapping CreateBoxMapping(Plane plane, Interval dx, Interval dy, Interval dz, bool capped)
        {
            return new TextureMapping { Plane = plane, DX = dx, DY = dy, DZ = dz, Capped = capped };
        }
    }
}
