/*
 * Small HUD widgets whose text, colour and counts come from delegates that are called at draw or
 * click time, so they show live state without being rebuilt. A delegate that throws is caught, and
 * the widget then draws empty text or its default colour instead of breaking the frame. Input
 * arrives as down, move and up calls. Down claims the press, move updates the hover state, and up
 * runs the action if the release is inside. Each widget reports changes through the host's
 * RequestRedraw and NotifyEdited hooks. The live slider writes throttled values while dragging and
 * a final value on release.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using UI;

namespace Welrolor
{
    // Static divider between groups of controls (and between the panel body and its footer).
    internal sealed class HudSeparator : HudWidget
    {
        public override void Draw(HudGraphics g)
        {
            // The one-pixel line sits at the vertical centre; bounds at Y 100 with height 10 give
            // a line at 105.
            float y = Bounds.Y + Bounds.Height * 0.5f;
            g.FillRect(Bounds.X, y, Bounds.Width, 1f, HudTheme.PanelBorder);
        }
    }

    // A text label whose content is re-read every draw - for live status like "123 curves" or "170 sweeps; 2 failed".
    internal sealed class HudDynamicLabel : HudWidget
    {
        private readonly Func<string> _text;
        private readonly Func<Color> _color;
        private readonly HudAlign _align;
        private readonly int _font;

        public HudDynamicLabel(Func<string> text, HudAlign align, Func<Color> color, int fontPx = HudTheme.FontPx)
        {
            _text = text;
            _align = align;
            _color = color;
            _font = fontPx;
        }

        public override void Draw(HudGraphics g)
        {
            string s = null;
            // A throwing or empty text delegate means nothing is drawn at all.
            try { if (_text != null) s = _text(); } catch { s = null; }
            if (string.IsNullOrEmpty(s)) return;
            Color c = HudTheme.Label;
            try { if (_color != null) c = _color(); } catch { }
            g.DrawText(s, c, Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height, _align, _font, 5f);
        }
    }

    // A button whose caption is read fresh every frame - for "Show strips (123 curves)" style labels that carry a count.
    internal sealed class HudDynamicButton : HudWidget
    {
        private readonly Func<string> _text;
        private readonly Action _onClick;
        private bool _hover, _pressed;

        public HudDynamicButton(Func<string> text, Action onClick)
        {
            _text = text;
            _onClick = onClick;
        }

        public override void Draw(HudGraphics g)
        {
            // The pressed colour shows only while the cursor is still over the button; dragging
            // off during a press falls back to the normal colour.
            Color fill = (_pressed && _hover) ? HudTheme.ButtonPress : (_hover ? HudTheme.ButtonHover : HudTheme.Button);
            g.FillRoundRect(Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height, HudTheme.ButtonRadius, fill);
            string s = null;
            try { if (_text != null) s = _text(); } catch { s = null; }
            // Unlike the label, the button still draws its background when the caption is null or
            // throws.
            g.DrawText(s ?? string.Empty, HudTheme.ButtonText, Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height, HudAlign.Center, HudTheme.FontPx, 5f);
        }

        public override bool OnMouseDown(float x, float y) { _pressed = true; _hover = true; RequestRedraw?.Invoke(); return true; }

        public override void OnMouseMove(float x, float y, bool dragging)
        {
            bool h = Contains(x, y);
            if (h != _hover) { _hover = h; RequestRedraw?.Invoke(); }
        }

        public override void OnMouseUp(float x, float y, bool inside)
        {
            _pressed = false;
            // Hover is recomputed at the release point because moves during the press may not have
            // updated it.
            _hover = Contains(x, y);
            RequestRedraw?.Invoke();
            // The click runs only for a release inside, and an exception from it is swallowed.
            if (inside) { try { _onClick?.Invoke(); } catch { } }
        }
    }

    // An integer control offering four zones in a compact rail around a read-only index caption: "<" and ">"
    // arrows for stepping through the list, and "+" / "-" at the far end for growing and shrinking it.
    internal sealed class HudIndexStepper : HudWidget
    {
        private const float ZoneWidth = 20f;
        private const int ZoneNone = -1;
        private const int ZonePrevious = 0;
        private const int ZoneNext = 1;
        private const int ZoneAdd = 2;
        private const int ZoneRemove = 3;

        private readonly Func<string> _caption;
        private readonly Func<int> _count;
        private readonly Func<int> _index;
        private readonly Action<int> _setIndex;
        private readonly Action _add;
        private readonly Action _remove;

        private int _hoverZone = ZoneNone;

        public HudIndexStepper(Func<string> caption, Func<int> count, Func<int> index, Action<int> setIndex, Action add, Action remove)
        {
            _caption = caption;
            _count = count;
            _index = index;
            _setIndex = setIndex;
            _add = add;
            _remove = remove;
        }

        private int ZoneAt(float x)
        {
            // Zones are checked right to left: on bounds from X 0 to 200, x 190 is remove, 170 is
            // add, 150 is next, 10 is previous and 100 is the caption. The right-hand checks come
            // first, so they win if the widget is too narrow for the zones to stay apart.
            if (x > Bounds.Right - ZoneWidth) return ZoneRemove;
            if (x > Bounds.Right - 40f) return ZoneAdd;
            if (x > Bounds.Right - 60f) return ZoneNext;
            if (x < Bounds.X + ZoneWidth) return ZonePrevious;
            return ZoneNone;
        }

        public override void Draw(HudGraphics g)
        {
            // The pill is capped at 25 px tall and centred vertically in taller bounds.
            float ch = Math.Min(Bounds.Height, 25f);
            float cy = Bounds.Y + (Bounds.Height - ch) * 0.5f;
            g.FillRoundRect(Bounds.X, cy, Bounds.Width, ch, 5f, HudTheme.Button);

            DrawZone(g, Bounds.X, cy, ch, "<", ZonePrevious);
            DrawZone(g, Bounds.Right - 60f, cy, ch, ">", ZoneNext);
            DrawZone(g, Bounds.Right - 40f, cy, ch, "+", ZoneAdd);
            DrawZone(g, Bounds.Right - ZoneWidth, cy, ch, "-", ZoneRemove);

            // The caption starts after the "<" zone and is 80 px (four zones) narrower than the
            // widget; it is skipped when the widget is under 81 px wide.
            float mx = Bounds.X + ZoneWidth, mw = Bounds.Width - 80f;
            if (mw < 1f) return;
            string caption = null;
            try { if (_caption != null) caption = _caption(); } catch { caption = null; }
            g.DrawText(caption ?? string.Empty, HudTheme.ButtonText, mx, cy, mw, ch, HudAlign.Center, HudTheme.FontPx, 0f);
        }

        private void DrawZone(HudGraphics g, float x, float y, float height, string glyph, int zone)
        {
            Color fill = _hoverZone == zone ? HudTheme.ButtonHover : HudTheme.Button;
            // The zone highlight is inset 1 px at each side and 3 px top and bottom, so it reads
            // as a key inside the pill.
            g.FillRoundRect(x + 1f, y + 3f, ZoneWidth - 2f, height - 6f, 5f, fill);
            g.DrawText(glyph, HudTheme.Stepper, x, y, ZoneWidth, height, HudAlign.Center, HudTheme.FontPx, 0f);
        }

        /// <summary>
        /// Only x decides the zone, so the press highlights whatever column the cursor is in.
        /// </summary>
        public override bool OnMouseDown(float x, float y) { _hoverZone = ZoneAt(x); RequestRedraw?.Invoke(); return true; }

        public override void OnMouseMove(float x, float y, bool dragging)
        {
            int z = Contains(x, y) ? ZoneAt(x) : ZoneNone;
            if (z != _hoverZone) { _hoverZone = z; RequestRedraw?.Invoke(); }
        }

        public override void OnMouseUp(float x, float y, bool inside)
        {
            // A release outside only clears the highlight and runs no action.
            if (!inside) { _hoverZone = ZoneNone; RequestRedraw?.Invoke(); return; }
            int zone = ZoneAt(x);
            // Missing delegates count as 0, so previous and next do nothing on an empty or unbound
            // list.
            int n = _count?.Invoke() ?? 0;
            int i = _index?.Invoke() ?? 0;
            try
            {
                // Add and remove run whatever the count; with n = 3, previous from index 0 sets 2,
                // and next from index 2 sets 0.
                if (zone == ZoneAdd) { _add?.Invoke(); }
                else if (zone == ZoneRemove) { _remove?.Invoke(); }
                else if (zone == ZonePrevious && n > 0) { _setIndex?.Invoke(i - 1 < 0 ? n - 1 : i - 1); }   // wraps the list end to end
                else if (zone == ZoneNext && n > 0) { _setIndex?.Invoke(i + 1 >= n ? 0 : i + 1); }
            }
            catch { }
            // NotifyEdited fires after every inside release, including one on the caption where no
            // action ran.
            NotifyEdited?.Invoke();
            RequestRedraw?.Invoke();
        }
    }

    // A numeric slider that writes to a NumericalBinding continuously while dragging - the scene updates as the
    // value changes, not only on release.
    internal sealed class HudLiveSlider : HudWidget
    {
        // Cap the write rate so the slider tracks the cursor without re-baking on every pixel of travel.
        private const int LiveIntervalMs = 40;

        private readonly NumericalBinding _b;
        private readonly Func<double, string> _format;
        private bool _dragging, _hover;
        /// <summary>
        /// The drag value is the raw, unsnapped value under the cursor; snapping is applied when it
        /// is drawn or written.
        /// </summary>
        private double _dragValue;
        private int _lastTick;
        public Action<HudLiveSlider> RequestTextEdit;
        public Action<HudLiveSlider, bool> PreviewChanged;
        public bool Snap;                              // Round to the value's increment as it is dragged.
        /// <summary>
        /// NaN compares unequal to every value, so the first live write of a session is never
        /// skipped as a repeat.
        /// </summary>
        private double _lastWritten = double.NaN;
        /// <summary>
        /// These conversions are used only by DisplayValue and CommitTyped; the drawn text formats
        /// the binding's own value.
        /// </summary>
        public Func<double, double> ToDisplay = v => v;
        public Func<double, double> FromDisplay = v => v;

        public HudLiveSlider(NumericalBinding binding, Func<double, string> format)
        {
            _b = binding;
            // The default format shows at most two decimals.
            _format = format ?? (v => v.ToString("0.##"));
        }

        public NumericalBinding Binding { get { return _b; } }

        public double DisplayValue
        { get { return ToDisplay(_b.CurrentValue); } }

        public override HudCursor Cursor { get { return _hover ? HudCursor.ResizeWE : HudCursor.Default; } }

        private float TrackLeft { get { return Bounds.X + HudTheme.StepperW; } }
        private float TrackRight { get { return Bounds.Right - HudTheme.StepperW; } }
        /// <summary>
        /// The floor of 1 keeps ValueFromX from dividing by zero when the widget is narrower than
        /// its two steppers.
        /// </summary>
        private float TrackW { get { return Math.Max(1f, TrackRight - TrackLeft); } }

        private double Range
        { get { double r = _b.MaxValue - _b.MinValue; return r <= 0 ? 1.0 : r; } }

        // Fallback when no increment is known - 1/100 of the current range reads as a sensible click, not one pixel.
        private double Inc
        { get { double i = _b.Increment.GetValueOrDefault(); return i > 0 ? i : Range / 100.0; } }

        public override void Draw(HudGraphics g)
        {
            float track = HudTheme.SliderH;
            float ty = Bounds.Y + (Bounds.Height - track) * 0.5f - 1f;
            bool active = _hover || _dragging;
            Color trackColor = active ? HudTheme.SliderTrackHover : HudTheme.SliderTrack;
            Color fillColor = active ? HudTheme.SliderFillHover : HudTheme.SliderFill;

            g.FillRoundRect(Bounds.X, ty, Bounds.Width, track, track * 0.5f, trackColor);

            // While dragging, the fill follows the snapped cursor value rather than the last
            // throttled write, so it never lags the pointer.
            double show = _dragging ? Snapped(_dragValue) : _b.CurrentValue;
            double frac = (show - _b.MinValue) / Range;
            if (frac < 0) frac = 0; else if (frac > 1) frac = 1;
            // An empty fill is skipped; any other fill is at least one track height wide so its
            // rounded ends stay whole.
            if (frac > 0.0001)
            {
                float w = (float)(frac * Bounds.Width);
                if (w < track) w = track;
                g.FillRoundRect(Bounds.X, ty, w, track, track * 0.5f, fillColor);
            }

            string txt = _format(show);
            g.DrawText(txt, HudTheme.SliderValue, Bounds.X, ty, Bounds.Width, track, HudAlign.Center, 11, 5f);
        }

        // The leftmost and rightmost 15 pixels nudge the value one increment down or up.
        private bool InLeftStepper(float x) { return x >= Bounds.X && x < Bounds.X + HudTheme.StepperW; }
        private bool InRightStepper(float x) { return x <= Bounds.Right && x > Bounds.Right - HudTheme.StepperW; }

        private double ValueFromX(float x)
        {
            // With TrackLeft 15, TrackW 170 and a 0 to 10 range, x 100 gives f 0.5 and value 5; x
            // outside the track clamps to the ends.
            float f = (x - TrackLeft) / TrackW;
            if (f < 0) f = 0; else if (f > 1) f = 1;
            return _b.MinValue + f * Range;
        }

        private double Snapped(double value)
        {
            if (!Snap) return value;
            // Round to the nearest whole increment.
            double increment = Inc;
            if (increment <= 0) return value;
            // With increment 0.25, 1.37 becomes 5.48 steps, rounds to 5 and gives 1.25; an exact
            // half-step rounds to the even step.
            return Math.Round(value / increment) * increment;
        }

        private void Write(double value, bool final)
        {
            value = Snapped(value);
            // The binding's soft clamp is suspended just for this assignment and re-enabled right
            // after.
            _b.SoftClampSuspended = true;
            _b.CurrentValue = value;
            _b.SoftClampSuspended = false;
            // Only final writes (steppers, release and typed values) reconcile the binding's
            // range; live drag writes do not.
            if (final) _b.ReconcileRangeToValue();
            _lastWritten = value;
            NotifyEdited?.Invoke();
            RequestRedraw?.Invoke();
        }

        private void WriteLive()
        {
            int now = Environment.TickCount;
            // Writes closer than 40 ms to the last one are dropped, and so is an unchanged snapped
            // value, which also leaves the timer alone.
            if (now - _lastTick < LiveIntervalMs) return;
            double s = Snapped(_dragValue);
            if (s == _lastWritten) return;
            _lastTick = now;
            Write(s, false);
        }

        public override bool OnMouseDown(float x, float y)
        {
            // A stepper press writes one snapped step as a final value at once and does not start
            // a drag.
            if (InLeftStepper(x)) { Write(_b.CurrentValue - Inc, true); return true; }
            if (InRightStepper(x)) { Write(_b.CurrentValue + Inc, true); return true; }
            _dragging = true;
            _dragValue = ValueFromX(x);
            // Backdating the last write by one interval lets the press itself write immediately.
            _lastTick = Environment.TickCount - LiveIntervalMs;
            // PreviewChanged brackets the drag: true here, false after the final write on release.
            PreviewChanged?.Invoke(this, true);
            WriteLive();
            return true;
        }

        public override void OnMouseMove(float x, float y, bool dragging)
        {
            if (_dragging)
            {
                _dragValue = ValueFromX(x);
                WriteLive();
                RequestRedraw?.Invoke();
                return;
            }
            bool h = Contains(x, y);
            if (h != _hover) { _hover = h; RequestRedraw?.Invoke(); }
        }

        public override void OnMouseUp(float x, float y, bool inside)
        {
            // The release always writes the last drag value as final, even if a live write already
            // sent the same value.
            if (!_dragging) return;
            _dragging = false;
            Write(_dragValue, true);
            PreviewChanged?.Invoke(this, false);
        }

        public override bool WantsDoubleClick { get { return true; } }

        public override void OnDoubleClick(float x, float y)
        {
            // Double-clicking a stepper only steps; elsewhere it opens the text editor.
            if (InLeftStepper(x) || InRightStepper(x)) return;
            // The host receives the slider itself, so it can read DisplayValue and later pass the
            // typed number to CommitTyped.
            RequestTextEdit?.Invoke(this);
        }

        public void CommitTyped(double displayValue)
        { Write(FromDisplay(displayValue), true); }
    }
}
