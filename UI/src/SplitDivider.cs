using System;
using Eto.Drawing;
using Eto.Forms;

namespace UI
{
    /// <summary>
    /// A vertical bar between two columns. A click raises Toggled; the owner decides what
    /// expanding means and sets Expanded, which flips the arrow drawn on the bar.
    /// </summary>
    public class SplitDivider : Drawable
    {
        private bool _expanded = true;
        private int _barWidth = 16;

        public event EventHandler<EventArgs> Toggled;

        public bool Expanded
        {
            get => _expanded;
            set
            {
                _expanded = value;
                Invalidate();
            }
        }

        public int BarWidth
        {
            get => _barWidth;
            set
            {
                _barWidth = value;
                Width = value;
            }
        }

        public SplitDivider()
        {
            Width = _barWidth;
            Cursor = Cursors.Pointer;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Toggled?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var colors = Settings.Instance.Colors;
            // A thin line down the middle, with an arrow pointing the way a click will fold.
            float middle = Width / 2f;
            e.Graphics.DrawLine(colors.LightStrokeColor, middle, 0, middle, Height);

            float arrow = 4f;
            float centerY = Height / 2f;
            float direction = Expanded ? -1f : 1f;
            e.Graphics.FillPolygon(colors.StrokeColor,
                new PointF(middle - direction * arrow / 2, centerY - arrow),
                new PointF(middle + direction * arrow / 2, centerY),
                new PointF(middle - direction * arrow / 2, centerY + arrow));
            base.OnPaint(e);
        }
    }
}
