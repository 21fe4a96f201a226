// Stand-in for Rhino's SDK (RhinoCommon): the argument types of the display pipeline's events.
using System;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(DisplayPipeline display, RhinoDoc doc)
        {
            Display = display;
            RhinoDoc = doc;
        }

        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get { return Display.Viewport; } }
        public RhinoDoc RhinoDoc { get; }
    }

    public class DrawObjectEventArgs : DrawEventArgs
    {
        internal DrawObjectEventArgs(DisplayPipeline display, RhinoDoc doc, Rhino.DocObjects.RhinoObject obj)
            : base(display, doc)
        {
            RhinoObject = obj;
        }

        public Rhino.DocObjects.RhinoObject RhinoObject { get; }

        /// <summary>Set false to skip drawing the object.</summary>
        public bool DrawObject { get; set; } = true;
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        BoundingBox _box = BoundingBox.Empty;

        internal CalculateBoundingBoxEventArgs(DisplayPipeline display, RhinoDoc doc)
            : base(display, doc)
        {
        }

        /// <summary>The union of the boxes included so far.</summary>
        internal BoundingBox BoundingBox { get { return _box; } }

        public void IncludeBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return;
            if (_box.IsValid) _box.Union(box);
            else _box = box;
        }
    }
}
