using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rhino;
using Rhino.Display;

namespace Welrolor
{
    /// <summary>Floating dashboard panel drawn with the HUD primitives. One owner-draw conduit
    /// renders the whole panel into the target viewport; slider values can be typed into a small
    /// popup edit box.</summary>
    internal sealed class SizableMenuPanel
    {
        //==============================================================================================
        #region FIELDS
        #region Public
        /// <summary>Display scale that converts HUD-space bounds to screen pixels for the popup edit box.</summary>
        public float Dpi { get; set; } = 1f;
        public bool Visible { get; private set; }
        #endregion Public

        #region Private
        private readonly HudLayout _layout;              // shared HUD geometry (widgets)
        private readonly SizableMenuConduit _conduit;
        private float _topInset;                          // vertical space taken by the icon row at panel top
        private readonly List<HudIconButton> _icons = new List<HudIconButton>();   // icons in the row at the panel top
        private PointF _origin;                       // top-left of the panel
        private float _height;                        // current total height
        private HudWidget _hoverFlat;                 // label-as-button currently under the cursor (for hover fill)
        private readonly List<FlatLabel> _flatLabels = new List<FlatLabel>(); // labels wired to click actions
        private int _hoverIcon = -1;                      // index into _icons under the cursor (-1 = none)
        public Guid TargetViewportId;                     // viewport the conduit draws into
        #endregion Private
        #endregion FIELDS
        //==============================================================================================

        //==============================================================================================
        #region CONSTRUCTOR
        public SizableMenuPanel(HudLayout layout, RhinoView view, PointF origin)
        {
            _layout = layout;
            _view = view;
            _origin = origin;
            // With no view or active viewport, the target id is Guid.Empty.
            TargetViewportId = view?.ActiveViewport?.Id ?? Guid.Empty;
            // Wire every HUD widget to this panel.
            foreach (HudWidget w in _layout.Widgets)
            {
                w.RequestRedraw = RequestRedraw;
                w.RequestAnimation = StartAnimation;     // animated widgets keep the viewport refreshing while they animate
                // Edit notifications go to the manager, and its exceptions are swallowed so an
                // input handler never throws.
                w.NotifyEdited = () => { try { SizableHudManager.Instance.NotifyBindingEdited(); } catch { } };
                if (w is HudSlider hs) hs.RequestTextEdit = BeginSliderEdit;
            }
            // The layout must be arranged before the conduit is enabled, so the first drawn frame
            // has valid widget bounds.
            Relayout();
            _conduit = new SizableMenuConduit(this) { Enabled = true };
        }
        #endregion CONSTRUCTOR
        //==============================================================================================

        //==============================================================================================
        #region PANEL HELPER METHODS
        #region Public
        private RectangleF PanelBounds => new RectangleF(_origin.X, _origin.Y, HudTheme.PanelWidth, _height);
    /// <summary>Replaces the top icon row with the given icons and re-lays the panel out
    /// below the icon row.</summary>
    public void SetIconRow(IEnumerable<HudIconButton> icons)
    {
        _icons.Clear();
        if (icons != null) _icons.AddRange(icons.Where(i => i != null));
        // A 20 px inset is reserved only when at least one icon survives the null filter.
        _topInset = _icons.Count > 0 ? HudTheme.IconRowH : 0f;
        Relayout();
    }

    /// <summary>Adds a clickable label-as-button: already laid out by _layout, drawn by the widget
    /// itself, plus a hover fill and a click dispatch here.</summary>
    public void MakeLabelClickable(HudWidget label, Action action)
    {
        if (label == null || action == null) return;
        _flatLabels.Add(new FlatLabel { Widget = label, Action = action });
    }

        private void Relayout()
        {
            // Widgets are arranged below the icon inset. The total height adds the inset back so
            // the background covers both.
            _layout.Arrange(_origin.X, _origin.Y+_topInset);
            _height = _layout.TotalHeight + _topInset;
            ArrangeIcons();
        }

        private void ArrangeIcons()
        {
            if (_icons.Count == 0) return;
            const float size = HudTheme.IconButtonD, gap = HudTheme.IconGap;
            float total = _icons.Count*size + (_icons.Count-1)*gap;
            // The icon row is centred on the panel width. For example, 3 icons take 3*26 + 2*10 =
            // 98 px, which starts 68 px in from the left.
            float x = _origin.X + (HudTheme.PanelWidth-total)/2f, y = _origin.Y + HudTheme.IconTopPad;
            foreach (var ic in _icons) { ic.Bounds = new RectangleF(x, y, size, size); x += size + gap; }
        }
        private int IconAt(float x, float y)
        { for (int i=0;i<_icons.Count;i++) if (_icons[i].Bounds.Contains(x,y)) return i; return -1; }


        public void Show() { Visible = true; RequestRedraw(); }
        public void Close()
        {
            // An open edit box is discarded, not committed, when the panel closes.
            EndSliderEdit(false);
            try { _animTimer?.Stop(); } catch { }
            _animTimer = null;
            Visible = false;
            if (_conduit != null) _conduit.Enabled = false;
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }
        public PointF Origin => _origin;
        #endregion Public

        #region Private
        private void RequestRedraw() { RhinoDoc.ActiveDoc?.Views.Redraw(); }

        // Redraw pacing while the panel's own widgets animate, so those keep running and the final
        // frame lands. Cheap: a ~60 Hz Eto UITimer that stops itself once no animation request has
        // come for ~80 ms (each request stamps the tick).
        private Eto.Forms.UITimer _animTimer; private int _lastAnimReqMs;
        /// <summary>
        /// Each request re-stamps the time. The timer stops itself once more than 80 ms pass
        /// without a request, which gives a toggle's 140 ms slide a few frames after its last
        /// request.
        /// </summary>
        private void StartAnimation()
        {
            _lastAnimReqMs = Environment.TickCount;
            if (_animTimer != null) return;           // already running — it just re-stamps
            _animTimer = new Eto.Forms.UITimer { Interval = 1.0 / 60.0 };
            _animTimer.Elapsed += (s, e) =>
            {
                RhinoDoc.ActiveDoc?.Views.Redraw();
                // The stop check runs after the redraw, so the final frame of an animation is
                // still drawn.
                if (Environment.TickCount - _lastAnimReqMs > 80) { try { _animTimer?.Stop(); } catch { } _animTimer = null; }
            };
            _animTimer.Start();
        }

        #endregion Private
        #endregion PANEL HELPER METHODS
        //==============================================================================================

        //==============================================================================================
        #region DRAW & INPUT METHODS
        #region DRAW
        /// <summary>Draws the panel onto the target viewport.</summary>
        public void Draw(HudGraphics g)
        {
            if (!Visible) return;

            // Panel background: 1px darker border + fill.
            g.FillRoundRect(_origin.X, _origin.Y, HudTheme.PanelWidth, _height, HudTheme.PanelRadius, HudTheme.PanelBorder);
            // The fill is inset 1 px inside the border fill, leaving a 1 px outline of
            // PanelBorder.
            g.FillRoundRect(_origin.X+1, _origin.Y+1, 232f, _height-2f, 6f, HudTheme.PanelBg);

            // Label-as-button hover highlight, behind the widgets.
            if (_hoverFlat != null) { var b = _hoverFlat.Bounds; g.FillRoundRect(b.X,b.Y,b.Width,b.Height,5f, HudTheme.LabelHover); }

            // Disabled widgets are neither drawn nor hit-tested (see WidgetAt).
            foreach (HudWidget w in _layout.Widgets)
                if (w.Enabled) w.Draw(g);

            DrawIcons(g);
        }

        private void DrawIcons(HudGraphics g)
        {
            if (_icons.Count == 0) return;
            for (int i=0;i<_icons.Count;i++)
            {
                var ic = _icons[i]; var r = ic.Bounds;
                float cx = r.X + r.Width/2f, cy = r.Y + r.Height/2f, rad = r.Width/2f;
                // The halo is drawn before the plate, so only a 2 px ring shows.
                if (i == _hoverIcon) g.FillCircle(cx, cy, rad + HudTheme.IconHoverPad, HudTheme.IconHover);   // hover halo
                g.FillCircle(cx, cy, rad, HudTheme.Button);                                 // plate
                g.DrawIcon(ic.Icon, cx, cy, r.Width - 8f);                                  // glyph
            }
            // ICON TOOLTIP
            if (_hoverIcon >= 0 && _hoverIcon < _icons.Count)
            {
                var ic = _icons[_hoverIcon];
                string tip = ic.Tooltip;
                if (!string.IsNullOrEmpty(tip))
                {
                    float tw = g.MeasureText(tip,HudTheme.FontPx) + 14f, th = 21f;
                    float tx = ic.Bounds.X + ic.Bounds.Width/2f - tw/2f;
                    // The tooltip sits above the icon and may extend past the panel's top edge.
                    // Only its horizontal position is clamped to the panel.
                    float ty = ic.Bounds.Y - th - 4f;
                    float minX = _origin.X + 2f, maxX = _origin.X + HudTheme.PanelWidth - tw - 2f;
                    if (tx < minX) tx = minX; if (tx > maxX) tx = maxX;
                    g.FillRect(tx, ty, tw, th, HudTheme.TooltipBg);
                    g.DrawText(tip, HudTheme.TooltipText, tx, ty, tw, th, HudAlign.Center, HudTheme.FontPx);
                }
            }
        }


        #endregion Draw

        #region INPUT
        /// <summary>Panel-local (canvas) mouse down. True when the panel consumed/owns the click.</summary>
        public bool HandleMouseDown(float x, float y)
        {
            if (!Visible) return false;
            _lastPos = new PointF(x, y);
            // A capture left over from a lost mouse-up is released as "outside", so that widget
            // does not act on it.
            if (_captured != null) { _captured.OnMouseUp(x, y, false); _captured = null; }   // defensive reset
            _movingPanel = false;
            int ici = IconAt(x, y);                                          // icon row
            // Icons act on mouse-down and take precedence over widgets beneath them.
            if (ici >= 0) { var a = _icons[ici].Action; if (a != null) { try { a(); } catch { } } return true; }
            HudWidget w = WidgetAt(x, y);
            if (w != null)
            {
                FlatLabel fl = _flatLabels.FirstOrDefault(f => f.Widget == w);   // flat label-as-button
                // A clickable label fires on mouse-down and is not captured, so no mouse-up
                // reaches it.
                if (fl != null) { try { fl.Action(); } catch { } return true; }  // don't mark _captured: instant click
                // A widget that accepts the press receives all moves and the release until
                // mouse-up, even off the panel.
                if (w.OnMouseDown(x, y)) _captured = w;                          // own it until mouse-up (drag sliders)
                return true;                                                     // click landed on a widget
            }

            if (PanelBounds.Contains(x, y))
            {
                _movingPanel = true;
                // The grab offset keeps the same point of the panel under the cursor while
                // dragging.
                _grabOffset = new PointF(x - _origin.X, y - _origin.Y);
                return true;                                                     // drag the panel by its body
            }
            return false;
        }

                /// <summary>Panel-local (canvas) mouse move. True when the panel handled/owns it.</summary>
        public bool HandleMouseMove(float x, float y, bool dragging)
        {
            if (!Visible) return false;
            _lastPos = new PointF(x, y);
            bool lmb = (Control.MouseButtons & MouseButtons.Left) != 0;
            // If the left button is already up while a capture or panel drag is active, the
            // release was missed. It is completed here at the current position.
            if (!lmb) { if (_captured != null || _movingPanel) { HandleMouseUp(x, y); return true; } }  // missed-mouse-up guard
            // Moving the panel re-lays out every widget and icon at the new origin.
            if (_movingPanel) { _origin = new PointF(x - _grabOffset.X, y - _grabOffset.Y); Relayout(); RequestRedraw(); return true; }
            if (_captured != null) { _captured.OnMouseMove(x, y, true); return true; }    // drag a captured slider anywhere on screen
            if (dragging && !lmb) return false;
            bool inside = PanelBounds.Contains(x, y);

            int prevIcon = _hoverIcon; HudWidget prevFlat = _hoverFlat;
            _hoverIcon = inside ? IconAt(x, y) : -1;
            HudWidget h = null;   // label-as-button the cursor sits on, if any (ignored for normal widgets)
            if (inside) { HudWidget w = WidgetAt(x, y); if (w != null && _flatLabels.Any(f => f.Widget == w)) h = w; }
            _hoverFlat = h;

            // Hover is delivered to every widget, not only the one under the cursor, so widgets
            // that were left can clear their own hover state.
            if (inside)
                foreach (HudWidget w in _layout.Widgets)
                    w.OnMouseMove(x, y, false);  // drives widget hover state
            if (prevIcon != _hoverIcon || !ReferenceEquals(prevFlat, _hoverFlat)) RequestRedraw();
            // Moves outside the panel are not consumed unless something is captured or being
            // dragged.
            return inside;
        }

        /// <summary>Canvas mouse up at the last known cursor position.</summary>
        public bool HandleMouseUp() => HandleMouseUp(_lastPos.X, _lastPos.Y);

        /// <summary>Panel-local (canvas) mouse up. True when the panel handled/owns it.</summary>
        public bool HandleMouseUp(float x, float y)
        {
            if (!Visible) return false;
            // The location is remembered only when a panel drag ends, not on every move.
            if (_movingPanel) { _movingPanel = false; SizableElementUI.RememberLocation(_origin); return true; }
            if (_captured != null)
            {
                // Whether the release counts as inside is decided by the captured widget's own
                // bounds, which is what lets a button ignore a release after the cursor left it.
                bool inside = _captured.Contains(x, y);
                _captured.OnMouseUp(x, y, inside);   // slider lets go of its drag
                _captured = null;
                return true;
            }
            return false;
        }

        /// <summary>Panel-local (canvas) mouse wheel over the panel.</summary>
        public bool HandleMouseWheel(float x, float y, int delta)
        {
            if (!Visible) return false;
            HudWidget w = WidgetAt(x, y);
            // Wheel input over empty panel areas is not consumed.
            if (w == null) return false;
            w.OnMouseWheel(x, y, delta);
            return true;
        }

        /// <summary>Panel-local (canvas) double-click: opens the slider's shared edit box.</summary>
        public bool HandleDoubleClick(float x, float y)
        {
            if (!Visible) return false;
            _lastPos = new PointF(x, y);
            if (_captured != null) { _captured.OnMouseUp(x, y, false); _captured = null; }
            _movingPanel = false;
            HudWidget w = WidgetAt(x, y);
            if (w != null && w.WantsDoubleClick) { w.OnDoubleClick(x, y); return true; }   // sliders only — not stray panel clicks
            return false;
        }

        private HudWidget WidgetAt(float x, float y)
        {
            // The search runs back to front, so a widget later in the list wins where bounds
            // overlap.
            for (int i = _layout.Widgets.Count - 1; i >= 0; i--)
            {
                HudWidget w = _layout.Widgets[i];
                if (w.Enabled && w.Contains(x, y)) return w;
            }
            return null;
        }
        #endregion Input
        #endregion DRAW & INPUT METHODS
        //==============================================================================================

        //==============================================================================================
        #region WIDGET HELPER METHODS
        #region Public
        #endregion Public

        #region Private

        /// <summary>Opens a small popup edit box over the slider; Enter or losing focus commits, Esc discards.</summary>
        private void BeginSliderEdit(HudSlider slider)
        {
            // Only one edit box exists at a time. Any previous one is discarded first.
            EndSliderEdit(false);
            if (_view == null || slider == null) return;
            float scale = Dpi <= 0f ? 1f : Dpi;
            var scr = _view.ScreenRectangle;                                 // screen rectangle of the view
            // Bounds are in HUD space and scaled by Dpi to screen pixels. A Dpi of zero or less is
            // treated as 1.
            int sx = scr.Left + (int)Math.Round(slider.Bounds.X * scale) + 6, sy = scr.Top + (int)Math.Round(slider.Bounds.Y * scale) - 2;
            _editSlider = slider;
            // The seed text is formatted in the invariant culture so it parses back with the same
            // rules in EndSliderEdit.
            _editBox = new Eto.Forms.TextBox { Text = slider.DisplayValue.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), Width = 72, Height = 26 };
            _editBox.Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Default, 12f, Eto.Drawing.FontDecoration.None);
            _editBox.BackgroundColor = Eto.Drawing.Color.FromArgb(250, 250, 250, 255);
            _editBox.TextColor = Eto.Drawing.Colors.Black;
            _editBox.SelectAll();
            _editBox.KeyDown += EditBox_KeyDown;
            // Losing focus commits, so clicking elsewhere keeps the typed value.
            _editBox.LostFocus += (s, e) => EndSliderEdit(commit: true);
            _editForm = new Eto.Forms.Form
            {
                WindowStyle = Eto.Forms.WindowStyle.None, Resizable = false, Topmost = true, ShowActivated = true,
                Content = _editBox, Location = new Eto.Drawing.Point(sx, sy), ClientSize = new Eto.Drawing.Size(72, 26),
            };
            _editForm.Show(); _editBox.Focus();
        }

        private void EditBox_KeyDown(object sender, Eto.Forms.KeyEventArgs e)
        {
            if (e.Key == Eto.Forms.Keys.Enter)  { e.Handled = true; EndSliderEdit(commit: true);  return; }
            if (e.Key == Eto.Forms.Keys.Escape) { e.Handled = true; EndSliderEdit(commit: false); return; }
        }

        private void EndSliderEdit(bool commit)
        {
            var box = _editBox; var form = _editForm; var slider = _editSlider;
            // The fields are cleared before the form closes. Closing fires LostFocus, and that
            // re-entrant EndSliderEdit then finds no box and returns, so the value is committed
            // only once.
            _editBox = null; _editForm = null; _editSlider = null;
            if (box == null) return;
            box.KeyDown -= EditBox_KeyDown;
            string text = box.Text;
            try { form?.Close(); } catch { }
            // Text that does not parse is dropped silently and the slider keeps its value.
            if (commit && slider != null && double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dv))
                slider.CommitTyped(dv);
        }
        #endregion Private
        #endregion WIDGET HELPER METHODS
        //==============================================================================================

        //==============================================================================================
        #region FIELDS
        #region Private

        private RhinoView _view;       // view the popup edit box is placed over
        private bool _movingPanel;
        private PointF _grabOffset;
        private HudWidget _captured;
        private PointF _lastPos;
        #region WIDGET VARIABLES
        private Eto.Forms.Form _editForm; private Eto.Forms.TextBox _editBox; private HudSlider _editSlider;
        #endregion WIDGET VARIABLES

        internal sealed class HudIconButton
        {
            public Eto.Drawing.Icon Icon;      // icon drawn on the button
            public string Tooltip;             // tooltip shown on hover
            public Action Action;
            public RectangleF Bounds;
        }

        private sealed class FlatLabel { public HudWidget Widget; public Action Action; }    // flat label wired to a click action

        #endregion
        #endregion FIELDS
        //==============================================================================================
    }
}
