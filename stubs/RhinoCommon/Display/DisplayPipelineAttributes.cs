// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Display.DisplayPipelineAttributes, a holder of
// the display mode settings the plug-in reads and sets.
using System;
using System.Drawing;

namespace Rhino.Display
{
    public class DisplayPipelineAttributes
    {
        Color _fillTopLeft = Color.White, _fillTopRight = Color.White;
        Color _fillBottomLeft = Color.White, _fillBottomRight = Color.White;

        internal DisplayPipelineAttributes(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }
        public FrameBufferFillMode FillMode { get; set; } = FrameBufferFillMode.DefaultColor;
        public bool ShowSurfaceEdges { get; set; }
        public bool ShowTangentEdges { get; set; }
        public bool ShowTangentSeams { get; set; }
        public bool UseCustomObjectColor { get; set; }
        public ViewDisplayAttributes ViewSpecificAttributes { get; } = new ViewDisplayAttributes();

        /// <summary>A two-colour fill: the first colour on top, the second at the bottom.</summary>
        public void SetFill(Color gradientTop, Color gradientBottom)
        {
            _fillTopLeft = _fillTopRight = gradientTop;
            _fillBottomLeft = _fillBottomRight = gradientBottom;
        }

        public void GetFill(out Color topLeft, out Color topRight, out Color bottomLeft, out Color bottomRight)
        {
            topLeft = _fillTopLeft;
            topRight = _fillTopRight;
            bottomLeft = _fillBottomLeft;
            bottomRight = _fillBottomRight;
        }

        /// <summary>
        /// Rhino's enum has further modes, such as Bitmap, that this stub leaves out.
        /// </summary>
        public enum FrameBufferFillMode
        {
            DefaultColor = 1,
            SolidColor = 2,
            Gradient2Color = 3,
            Gradient4Color = 4,
        }

        public class ViewDisplayAttributes
        {
            public bool DrawGrid { get; set; } = true;
            public bool DrawTransparentGridPlane { get; set; }
        }
    }
}
