using Eto.Drawing;
using Eto.Forms;

namespace UI
{
    /// <summary>
    /// A horizontal line that fills the width it is given, fading from StartColor at the left to
    /// transparent at the right.
    /// </summary>
    public class FitDivider : Drawable
    {
        public Color StartColor { get; set; } = Settings.Instance.Colors.StrokeColor;

        public FitDivider()
        {
            Height = Settings.Instance.General.DividerHeight;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            float y = Height / 2f;
            var brush = new LinearGradientBrush(StartColor, Colors.SetOpacity(StartColor, 0), new PointF(0, y), new PointF(Width, y));
            e.Graphics.FillRectangle(brush, 0, y - 0.5f, Width, 1);
            base.OnPaint(e);
        }
    }
}
