/*
 * Builds rectangles around a center point and paints a circle as concentric rings whose opacity
 * rises toward the center.
 */
using Eto.Drawing;
using Eto.Forms;

namespace UI
{
    /// <summary>
    /// Class containing helper functions for painting
    /// </summary>
    public class Painting
    {
        public static RectangleF CreateSquareFromCenter(PointF center, float radius)
        {
            return new RectangleF(center.X - radius, center.Y - radius, radius * 2, radius * 2);
        }
        public static RectangleF CreateRectangleFromCenter(PointF center, float width, float height)
        {
            return new RectangleF(center.X - width / 2, center.Y - height / 2, width, height);
        }

        public static void PaintRadialGradientWithFallOff(Color color, RectangleF circle, double falloff, PaintEventArgs e, int iteration = 200)
        {
            float radius = circle.Width / 2;
            float delta = radius / iteration;
            // Each pass shrinks the circle by delta on every side and draws one ring. The pen is
            // delta plus 0.8 wide, so neighbouring rings overlap.
            for (float i = 0; i < radius; i += delta)
            {
                // Opacity starts at 0 on the outer edge. For example, width 100, iteration 200 and
                // falloff 1 give delta 0.25, and 0.5 at i = 25.
                var percentage = i / radius / falloff;
                circle.Inflate(new SizeF(-delta, -delta));
                var pen = new Pen(color.SetOpacity(percentage), delta + 0.8f);
                e.Graphics.DrawEllipse(pen, circle);
            }
        }
    }
}
