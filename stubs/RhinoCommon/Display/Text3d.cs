// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Display.Text3d, a holder of a text to draw in
// 3D, and the text alignment enums it uses (Rhino.DocObjects).
using System;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class Text3d : IDisposable
    {
        public Text3d(string text)
            : this(text, Plane.WorldXY, 1.0)
        {
        }

        public Text3d(string text, Plane plane, double height)
        {
            Text = text;
            TextPlane = plane;
            Height = height;
        }

        internal string Text { get; }
        public Plane TextPlane { get; set; }
        public double Height { get; set; }
        public string FontFace { get; set; } = "Arial";
        public TextHorizontalAlignment HorizontalAlignment { get; set; } = TextHorizontalAlignment.Left;
        public TextVerticalAlignment VerticalAlignment { get; set; } = TextVerticalAlignment.Bottom;

        /// <summary>
        /// Dispose frees nothing in this stub, unlike RhinoCommon, where Text3d releases the native
        /// text object it holds.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Rhino.DocObjects
{
    public enum TextHorizontalAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2,
        Auto = 3,
    }

    public enum TextVerticalAlignment
    {
        Top = 0,
        MiddleOfTop = 1,
        BottomOfTop = 2,
        Middle = 3,
        MiddleOfBottom = 4,
        Bottom = 5,
        BottomOfBoundingBox = 6,
    }
}
