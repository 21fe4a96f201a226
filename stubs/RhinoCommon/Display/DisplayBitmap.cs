// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Display.DisplayBitmap. Nothing is drawn, so
// only the size of the image is kept.
using System.Drawing;

namespace Rhino.Display
{
    public class DisplayBitmap
    {
        public DisplayBitmap(Bitmap bitmap)
        {
            if (bitmap != null)
                Size = bitmap.Size;
        }

        internal Size Size { get; }
    }
}
