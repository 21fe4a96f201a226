/*
 * Draws the floor-slope panel and maps pointer positions to the panel's button actions. The
 * constructor lays everything out once, at a fixed screen origin, from HudTheme sizes: rows of
 * buttons, then a hint row, then the panel's outer rectangle around them. Each button holds a text
 * delegate, so Draw re-reads labels such as the session's default slope every frame. The caller
 * uses Contains and HitTest to route clicks and sets Hovered. Draw reads the session's Tool to
 * highlight the active tool button and to choose the hint line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Welrolor
{
    // The panel drawn on screen while Welrolor_FloorSlope runs: tool buttons, the default slope and a hint for
    // the current tool.
    internal sealed class FloorSlopeHud
    {
        /// <summary>
        /// Read only when drawing, for the current tool and the default slope, so the panel always
        /// shows the session's live state.
        /// </summary>
        private readonly FloorSlopeSession _session;

        private RectangleF _panel;
        private RectangleF _hintRow;
        /// <summary>
        /// Set from outside; Draw compares it to each button's action, and the active-tool colour
        /// takes precedence over the hover colour.
        /// </summary>
        public FloorSlopeHudAction Hovered;

        private sealed class Button
        {
            public FloorSlopeHudAction Action;
            public RectangleF Bounds;
            /// <summary>
            /// Evaluated on every Draw rather than stored as a string, so the default-slope button
            /// follows changes without a new layout.
            /// </summary>
            public Func<string> Text;
        }
        private readonly List<Button> _buttons = new List<Button>();

        public FloorSlopeHud(FloorSlopeSession session)
        {
            _session = session;
            // Layout runs only here, so the panel never moves or resizes after construction.
            Layout(16, 36);
        }

        private void Layout(float x0, float y0)
        {
            float width = HudTheme.PanelWidth;
            float pad = HudTheme.PanelPad, gap = 6, h = HudTheme.ButtonH;
            float inner = width - 2 * pad;
            float y = y0 + pad + HudTheme.TitleH;

            void Row(params (FloorSlopeHudAction, Func<string>)[] items)
            {
                // Splits the inner width evenly after subtracting the gaps between buttons; for
                // example, an inner width of 200 with two items and a gap of 6 gives (200 - 6) / 2
                // = 97 per button.
                float w = (inner - gap * (items.Length - 1)) / items.Length;
                for (int i = 0; i < items.Length; i++)
                    _buttons.Add(new Button { Action = items[i].Item1, Text = items[i].Item2, Bounds = new RectangleF(x0 + pad + i * (w + gap), y, w, h) });
                // Each row leaves a trailing gap, which the panel height calculation below takes
                // back off for the last row.
                y += h + gap;
            }

            // The tools first, then the default slope on a row of its own, then Delete/Clear and Cancel/Done.
            Row((FloorSlopeHudAction.Arrow, () => "Slope Arrow"), (FloorSlopeHudAction.Ridge, () => "Ridge"));
            Row((FloorSlopeHudAction.RidgeFromCurve, () => "Ridge from existing curve"));
            Row((FloorSlopeHudAction.Slope, () => $"Default slope  {SurfaceSlopeDisplay.FormatSlope(_session.DefaultSlope)}"));
            Row((FloorSlopeHudAction.Delete, () => "Delete"), (FloorSlopeHudAction.Clear, () => "Clear"));
            Row((FloorSlopeHudAction.Cancel, () => "Cancel"), (FloorSlopeHudAction.Done, () => "Done"));

            // A fixed-height row for the hint text under the buttons.
            _hintRow = new RectangleF(x0 + pad, y - 2, inner, 16);
            y += 16;

            // Height runs from y0 to the bottom of the hint row plus the bottom padding, minus the
            // trailing gap that the last button row added.
            _panel = new RectangleF(x0, y0, width, y + pad - gap - y0);
        }

        public bool Contains(PointF p) => _panel.Contains(p);

        /// <summary>
        /// Returns the first button whose bounds hold the point, so a point inside the panel but
        /// between buttons yields None.
        /// </summary>
        public FloorSlopeHudAction HitTest(PointF p)
        {
            foreach (var b in _buttons)
                if (b.Bounds.Contains(p)) return b.Action;
            return FloorSlopeHudAction.None;
        }

        /// <summary>
        /// Only the three drawing tools get the toggled look; the other buttons are one-shot
        /// actions and are never shown as on.
        /// </summary>
        private bool IsActiveTool(FloorSlopeHudAction action)
        {
            switch (action)
            {
                case FloorSlopeHudAction.Arrow: return _session.Tool == FloorSlopeTool.Arrow;
                case FloorSlopeHudAction.Ridge: return _session.Tool == FloorSlopeTool.Ridge;
                case FloorSlopeHudAction.Delete: return _session.Tool == FloorSlopeTool.Delete;
                default: return false;
            }
        }

        public void Draw(HudGraphics g)
        {
            g.FillRoundRect(_panel.X, _panel.Y, _panel.Width, _panel.Height, HudTheme.PanelRadius, HudTheme.PanelBorder);
            // Filling the panel again, inset by one pixel, over the border colour leaves a
            // one-pixel border around the edge.
            g.FillRoundRect(_panel.X + 1, _panel.Y + 1, _panel.Width - 2, _panel.Height - 2, 6, HudTheme.PanelBg);
            g.DrawText("Floor Slope", HudTheme.Title, _panel.X + 12, _panel.Y + 12 - 4, _panel.Width - 24, HudTheme.TitleH, HudAlign.Left, HudTheme.TitleFontPx, 0);

            foreach (var b in _buttons)
            {
                bool active = IsActiveTool(b.Action);
                var fill = active ? HudTheme.ToggleOn : (Hovered == b.Action ? HudTheme.ButtonHover : HudTheme.Button);
                g.FillRoundRect(b.Bounds.X, b.Bounds.Y, b.Bounds.Width, b.Bounds.Height, HudTheme.ButtonRadius, fill);
                // Dark text is used on the toggled fill, and the theme's button text colour
                // otherwise.
                g.DrawText(b.Text(), active ? System.Drawing.Color.FromArgb(40, 40, 40) : HudTheme.ButtonText,
                    b.Bounds.X, b.Bounds.Y, b.Bounds.Width, b.Bounds.Height, HudAlign.Center, HudTheme.FontPx, 5);
            }

            string hint;
            // Select, and any tool not listed, falls back to the label-editing hint.
            switch (_session.Tool)
            {
                case FloorSlopeTool.Arrow: hint = "Click tail, then head (downhill)"; break;
                case FloorSlopeTool.Ridge: hint = "Click points, Enter to finish"; break;
                case FloorSlopeTool.Delete: hint = "Click an arrow or ridge"; break;
                default: hint = "Double-click a label to edit"; break;
            }
            g.DrawText(hint, HudTheme.Label, _hintRow.X, _hintRow.Y, _hintRow.Width, _hintRow.Height, HudAlign.Left, 11, 0);
        }
    }
}
