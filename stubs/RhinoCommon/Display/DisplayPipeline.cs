// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Display.DisplayPipeline.
// Nothing is drawn here: the draw calls draw nothing. The queries answer from the viewport.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class DisplayPipeline
    {
        readonly Stack<Transform> _modelTransforms = new Stack<Transform>();
        bool _depthTesting = true;

        internal DisplayPipeline(RhinoViewport viewport)
        {
            Viewport = viewport;
        }

        // ---- the pipeline's channels, raised by ViewTable.Redraw() ----

        public static event EventHandler<CalculateBoundingBoxEventArgs> CalculateBoundingBox;
        public static event EventHandler<DrawEventArgs> PreDrawObjects;
        public static event EventHandler<DrawObjectEventArgs> PreDrawObject;
        public static event EventHandler<DrawEventArgs> PostDrawObjects;
        public static event EventHandler<DrawEventArgs> DrawForeground;
        public static event EventHandler<DrawEventArgs> DrawOverlay;

        internal static void RaiseCalculateBoundingBox(CalculateBoundingBoxEventArgs e) { CalculateBoundingBox?.Invoke(e.Display, e); }
        internal static void RaisePreDrawObjects(DrawEventArgs e) { PreDrawObjects?.Invoke(e.Display, e); }
        internal static void RaisePreDrawObject(DrawObjectEventArgs e) { PreDrawObject?.Invoke(e.Display, e); }
        internal static void RaisePostDrawObjects(DrawEventArgs e) { PostDrawObjects?.Invoke(e.Display, e); }
        internal static void RaiseDrawForeground(DrawEventArgs e) { DrawForeground?.Invoke(e.Display, e); }
        internal static void RaiseDrawOverlay(DrawEventArgs e) { DrawOverlay?.Invoke(e.Display, e); }

        // ---- queries ----

        public RhinoViewport Viewport { get; }

        public DisplayPipelineAttributes DisplayPipelineAttributes
        {
            get { return (Viewport.DisplayMode ?? DisplayModeDescription.Wireframe).DisplayAttributes; }
        }

        /// <summary>
        /// DpiScale is fixed at 1 in this stub, while Rhino gives the scale of the screen the view
        /// is on.
        /// </summary>
        public float DpiScale { get { return 1f; } }

        /// <summary>Column-major world-to-clip matrix of the viewport (parallel: screen pixels to -1..1).</summary>
        public float[] GetOpenGLWorldToClip(bool includeModelTransform)
        {
            var s = Viewport.GetTransform(Rhino.DocObjects.CoordinateSystem.World, Rhino.DocObjects.CoordinateSystem.Screen);
            if (includeModelTransform && _modelTransforms.Count > 0)
                s = s * _modelTransforms.Peek();
            var size = Viewport.Size;
            double w = size.Width, h = size.Height;
            // clip x = 2 sx / w - 1, clip y = 1 - 2 sy / h, clip z = 2 sz - 1
            var m = new double[4, 4];
            for (int c = 0; c < 4; c++)
            {
                m[0, c] = 2.0 * s[0, c] / w - (c == 3 ? 1.0 : 0.0);
                m[1, c] = -2.0 * s[1, c] / h + (c == 3 ? 1.0 : 0.0);
                m[2, c] = 2.0 * s[2, c] - (c == 3 ? 1.0 : 0.0);
                m[3, c] = c == 3 ? 1.0 : 0.0;
            }
            var result = new float[16];
            for (int c = 0; c < 4; c++)
                for (int r = 0; r < 4; r++)
                    result[c * 4 + r] = (float)m[r, c];
            return result;
        }

        /// <summary>Pixel rectangle of a text: each character 0.6 of the height wide.</summary>
        public Rectangle Measure2dText(string text, Point2d definitionPoint, bool middleJustified, double rotationRadians, int height, string fontFace)
        {
            // The font face and rotation are ignored here, unlike Rhino, which measures the glyphs
            // of the given font; "Hello" at height 10 gives a width of ceil(0.6 × 10 × 5) = 30
            // pixels.
            int w = (int)Math.Ceiling(0.6 * height * (text ?? "").Length);
            int x = (int)Math.Round(definitionPoint.X), y = (int)Math.Round(definitionPoint.Y);
            if (middleJustified)
                return new Rectangle(x - w / 2, y - height / 2, w, height);
            return new Rectangle(x, y - height, w, height);
        }

        public void PushModelTransform(Transform xform)
        {
            _modelTransforms.Push(_modelTransforms.Count > 0 ? _modelTransforms.Peek() * xform : xform);
        }

        public void PopModelTransform()
        {
            if (_modelTransforms.Count > 0) _modelTransforms.Pop();
        }

        public void EnableDepthTesting(bool enable)
        {
            // Only the flag is stored here, while Rhino switches depth testing for the draw calls
            // that follow.
            _depthTesting = enable;
        }

        // ---- draw calls: they draw nothing ----

        public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor) { }
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height) { }
        public void Draw3dText(Text3d text, Color color) { }
        public void DrawArrow(Line line, Color color) { }
        public void DrawBitmap(DisplayBitmap bitmap, int left, int top) { }
        public void DrawBox(BoundingBox box, Color color) { }
        public void DrawBox(Box box, Color color, int thickness) { }
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) { }
        public void DrawBrepWires(Brep brep, Color color) { }
        public void DrawBrepWires(Brep brep, Color color, int wireDensity) { }
        public void DrawCircle(Circle circle, Color color, int thickness) { }
        public void DrawCurve(Curve curve, Color color, int thickness) { }
        public void DrawDottedLine(Line line, Color color) { }
        public void DrawDottedLine(Point3d from, Point3d to, Color color) { }
        public void DrawDottedPolyline(IEnumerable<Point3d> points, Color color, bool close) { }
        public void DrawHatch(Hatch hatch, Color hatchColor, Color boundaryColor) { }
        public void DrawLine(Line line, Color color, int thickness) { }
        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) { }
        public void DrawLines(IEnumerable<Line> lines, Color color, int thickness) { }
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) { }
        public void DrawMeshWires(Mesh mesh, Color color) { }
        public void DrawMeshWires(Mesh mesh, Color color, int thickness) { }
        public void DrawPatternedLine(Point3d from, Point3d to, Color color, int pattern, int thickness) { }
        public void DrawPoint(Point3d point, PointStyle style, float radius, Color color) { }
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { }
        public void DrawPoints(IEnumerable<Point3d> points, PointStyle style, int radius, Color color) { }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) { }
    }
}
