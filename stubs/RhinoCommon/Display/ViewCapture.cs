// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Display.ViewCapture. Nothing is rendered: the
// capture is a blank image of the asked size (transparent or white).
using System.Drawing;

namespace Rhino.Display
{
    public class ViewCapture
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public bool ScaleScreenItems { get; set; }
        public bool DrawAxes { get; set; }
        public bool DrawGrid { get; set; }
        public bool DrawGridAxes { get; set; }
        public bool TransparentBackground { get; set; }

        public Bitmap CaptureToBitmap(RhinoView sourceView)
        {
            if (sourceView == null) return null;
            var size = sourceView.ActiveViewport.Size;
            int w = Width > 0 ? Width : size.Width, h = Height > 0 ? Height : size.Height;
            var bitmap = new Bitmap(w, h);
            using (var g = Graphics.FromImage(bitmap))
                g.Clear(TransparentBackground ? Color.Transparent : Color.White);
            return bitmap;
        }
    }
}
