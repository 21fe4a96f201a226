/*
 * A custom-drawn horizontal slider that turns the pointer's x position into an integer between
 * MinValue and MaxValue, clamps it, repaints, and raises ValueChanged only for changes made with
 * the mouse. Painting and mouse mapping share the same track geometry, so a click lands exactly
 * where the thumb is drawn. The _dragging flag links press, move and release into one drag.
 */
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Linq;

namespace Welrolor
{
    /// <summary>
    /// Numeric slider with two tile icons
    /// flanking a horizontal track + thumb. Drag left = smaller sample spacing
    /// (denser tiles); drag right = larger.
    /// </summary>
    public class TileSizeSlider : Drawable
    {
        /// <summary>
        /// Value is clamped to this range each time it is set; changing these bounds afterwards
        /// does not reclamp or repaint the stored value.
        /// </summary>
        public int MinValue { get; set; } = 50;
        public int MaxValue { get; set; } = 150;

        private int _value = 120;
        public int Value
        {
            get => _value;
            // Setting Value in code clamps and repaints but never raises ValueChanged.
            set => SetValue(value, raise: false);
        }

        public event EventHandler<int> ValueChanged;

        private const int IconSize = 14;
        private const int IconGap = 6;
        private const float TrackThickness = 2f;
        private const float HandleRadius = 5f;

        private static readonly Color TrackColor = Color.FromGrayscale(0.45f);     // mid-gray track
        private static readonly Color HandleColor = Color.FromGrayscale(0.88f);    // near-white thumb
        private static readonly Color HandleBorder = Color.FromGrayscale(0.35f);

        private readonly Image _denseIcon;
        private readonly Image _sparseIcon;

        public TileSizeSlider(int width = 160, int height = 22)
        {
            Width = width;
            Height = height;
            _denseIcon = UI.CustomButton.TintImage(UI.Settings.Instance.Icons.DenseTile, UI.Settings.Instance.Colors.IconColor);
            _sparseIcon = UI.CustomButton.TintImage(UI.Settings.Instance.Icons.SparseTile, UI.Settings.Instance.Colors.IconColor);
        }

        // Left x of the track (after the dense-icon gap), right x (before the sparse icon).
        private float TrackLeft => 0 + IconSize + IconGap;
        /// <summary>
        /// With the default width of 160, the track runs from x=20 to x=140, leaving the 14-pixel
        /// icon and 6-pixel gap on each side.
        /// </summary>
        private float TrackRight => Width - IconSize - IconGap;
        private float TrackY => Height / 2f;

        private void SetValue(int v, bool raise)
        {
            // Clamp first, so 200 becomes 150 with the default range; changed compares the clamped
            // value, so dragging further past an end raises nothing.
            v = Math.Max(MinValue, Math.Min(MaxValue, v));
            bool changed = v != _value;
            _value = v;
            Invalidate();
            if (raise && changed) ValueChanged?.Invoke(this, _value);
        }

        private float ValueToX(int v)
        {
            // Maps the value to 0..1; Math.Max guards against division by zero when MinValue
            // equals MaxValue. For example, the default 120 gives t=0.7, so x=20+0.7*120=104.
            float t = (float)(v - MinValue) / Math.Max(1, MaxValue - MinValue);
            return TrackLeft + t * (TrackRight - TrackLeft);
        }

        private int XToValue(float x)
        {
            // Inverse of ValueToX: x=104 gives t=0.7, which rounds to 120. Clamping t pins clicks
            // over the icons to the range ends.
            float t = (x - TrackLeft) / Math.Max(1f, (TrackRight - TrackLeft));
            t = Math.Max(0f, Math.Min(1f, t));
            return (int)Math.Round(MinValue + t * (MaxValue - MinValue));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            float cy = TrackY;
            float iconY = (Height - IconSize) / 2f;

            // Dense (small grid) icon on the left.
            if (_denseIcon != null)
                g.DrawImage(_denseIcon, 0, iconY, IconSize, IconSize);
            // Sparse (large grid) icon on the right.
            if (_sparseIcon != null)
                g.DrawImage(_sparseIcon, Width - IconSize, iconY, IconSize, IconSize);

            // Track.
            using (var trackPen = new Pen(TrackColor, 1.2f))
                g.DrawLine(trackPen, TrackLeft, cy, TrackRight, cy);

            // Thumb.
            float hx = ValueToX(_value);
            var r = new RectangleF(hx - HandleRadius, cy - HandleRadius, HandleRadius * 2, HandleRadius * 2);
            g.FillEllipse(HandleColor, r);
            using (var borderPen = new Pen(HandleBorder, 1f))
                g.DrawEllipse(borderPen, r);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the primary button starts a drag, and the press sets the value at once, so a
            // click jumps the thumb.
            if (e.Buttons != MouseButtons.Primary) return;
            _dragging = true;
            e.Handled = true;
            SetValue(XToValue(e.Location.X), raise: true);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging) return;
            e.Handled = true;
            SetValue(XToValue(e.Location.X), raise: true);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Releasing any button ends the drag.
            _dragging = false;
        }

        private bool _dragging;
    }
}
