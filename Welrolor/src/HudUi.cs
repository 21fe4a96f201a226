/*
 * Supplies the pieces for drawing interactive panels in a viewport's 2D screen space, with every
 * size and position given in logical pixels. HudLayout.Arrange must run first, since it is what
 * sets each widget's Bounds. Drawing then goes through HudGraphics, which scales to device pixels
 * and records its scale per viewport in HudDpi. HudDpi.ToLogical later uses that record to map
 * mouse positions from the same viewport back into the logical space that Bounds and Contains use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;

namespace Welrolor
{
    /// <summary>
    /// Every length here is in logical pixels and is multiplied by HudGraphics.Dpi when drawn.
    /// Colours given without an alpha are fully opaque.
    /// </summary>
    internal static class HudTheme
    {
        public const float PanelPad = 12f;
        public const float RowSpacing = 2f;
        public const float PanelWidth = 234f; //Width of the HUD panel.
        public const float TitleH = 22f;
        public const float SliderRowH = 11f;
        public const float SliderH = 11f;
        public const float ButtonH = 25f;
        public const float ToggleRowH = 12f;
        public const float LabelColW = 78f;
        public const float ColGap = 8f;
        public const float PanelRadius = 7f; //Corner radius of the HUD panel
        public const float SliderRadius = 5f;
        public const float ButtonRadius = 5f;
        public const int FontPx = 12;  // HUD font size, logical px
        public const int TitleFontPx = 13;
        public const float StepperW = 15f;
        // icon buttons
        public const float IconButtonD = 26f;
        public const float IconTopPad = 8f;
        public const float IconRowH = 20f;
        public const float IconGap = 10f;
        public const float IconHoverPad = 2f;
        // colours
        public static readonly Color PanelBg      = Color.FromArgb(235,  81,  81,  81); //Background of the HUD panel
        public static readonly Color PanelBorder  = Color.FromArgb(235,  53,  53,  53); //Border of the HUD panel
        public static readonly Color Title        = Color.FromArgb(225, 225, 225); //Color of the HUD panel title text
        public static readonly Color Label        = Color.FromArgb(212, 212, 212);
        public static readonly Color SliderTrack  = Color.FromArgb( 69,  69,  69);
        public static readonly Color SliderTrackHover = Color.FromArgb( 78,  78,  78); //Color of the slider track when hovering over it
        public static readonly Color SliderFill   = Color.FromArgb(196, 176, 146); //Color of the filled portion of the slider track
        public static readonly Color SliderFillHover = Color.FromArgb(212, 194, 166); //Color of the filled portion of the slider track when hovering over it
        public static readonly Color SliderValue  = Color.FromArgb(235, 235, 235);
        public static readonly Color Stepper      = Color.FromArgb(210, 210, 210);
        public static readonly Color Button       = Color.FromArgb(65, 65, 65);
        public static readonly Color ButtonHover  = Color.FromArgb(77, 77, 77);
        public static readonly Color ButtonPress  = Color.FromArgb(54, 54, 54);
        public static readonly Color ButtonText   = Color.FromArgb(226, 226, 226);
        public static readonly Color ToggleOff    = Color.FromArgb( 69,  69,  69);
        public static readonly Color ToggleOn     = Color.FromArgb(196, 176, 146);
        public static readonly Color ToggleKnob   = Color.FromArgb(238, 238, 238);
        public static readonly Color IconHover    = Color.FromArgb(120, 235, 235, 235); //Hover highlight behind an icon button
        public static readonly Color TooltipBg    = Color.FromArgb(255,  40,  40,  40);
        public static readonly Color TooltipText  = Color.FromArgb(240, 240, 240);
        public static readonly Color LabelHover   = Color.FromArgb( 70, 255, 255, 255);
    }
    /// <summary>
    /// Each logical coordinate is converted by P on its own, so a rectangle's right edge P(x)+P(w)
    /// can sit one pixel off P(x+w).
    /// </summary>
    internal sealed class HudGraphics
    {
        readonly DisplayPipeline _dp;
        public readonly float Dpi;
        public HudGraphics(DisplayPipeline dp, float dpi)
        {
            _dp = dp;
            // A non-positive scale falls back to 1, so sizes never collapse to zero and the
            // Capture call below, which ignores non-positive values, always records the scale.
            Dpi = dpi <= 0 ? 1f : dpi;
            HudDpi.Capture(dp?.Viewport, Dpi);
        }
        /// <summary>
        /// Rounds after scaling: 7 logical at 1.25 gives 8.75, drawn as 9 device pixels.
        /// </summary>
        int P(float logical) => (int)Math.Round(logical * Dpi);
        public void FillRect(float x, float y, float w, float h, Color col)
        {
            if (w <= 0 || h <= 0) return;
            var r = new Rectangle(P(x), P(y), P(w), P(h));
            _dp.Draw2dRectangle(r, Color.Transparent, 0, col); //2-D screen space, dpi-aware
        }
        /// <summary>
        /// Draws the shape as horizontal strips: rad one-pixel rows at the top and at the bottom,
        /// each inset by how far a circle of radius rad curves in at that row, plus one full-width
        /// block for the straight middle.
        /// </summary>
        public void FillRoundRect(float x, float y, float w, float h, float radius, Color col)
        {
            int ix = P(x), iy = P(y), iw = P(w), ih = P(h);
            if (iw <= 0 || ih <= 0) return;
            // The radius is limited to half the shorter logical side before scaling. It is then
            // limited again to half the device width and height, because rounding can push it past
            // either.
            int rad = (int)Math.Round(Math.Min(radius, Math.Min(w, h) * 0.5f) * Dpi);
            if (rad < 0) rad = 0;
            if (rad > iw / 2) rad = iw / 2;
            if (rad > ih / 2) rad = ih / 2;
            if (rad <= 0) { _dp.Draw2dRectangle(new Rectangle(ix, iy, iw, ih), Color.Transparent, 0, col); return; }
            for (int j = 0; j < rad; j++)                       // top rows, tapered to the corners
            {
                int dy = rad - 1 - j;
                // For rad 5, row 0 has dy 4, d = round(sqrt(25-16)) = 3 and an inset of 2. By row
                // 4, dy is 0 and the row spans the full width.
                int d = (int)Math.Round(Math.Sqrt(Math.Max(0.0, (double)rad * rad - (double)dy * dy)));
                int inset = rad - d, rw = iw - 2 * inset;
                if (rw > 0) _dp.Draw2dRectangle(new Rectangle(ix + inset, iy + j, rw, 1), Color.Transparent, 0, col);
            }
            // When the height is exactly twice the radius, mid is 0 and the top and bottom strips
            // alone cover the shape.
            int mid = ih - 2 * rad;
            if (mid > 0) _dp.Draw2dRectangle(new Rectangle(ix, iy + rad, iw, mid), Color.Transparent, 0, col);
            for (int j = 0; j < rad; j++)                       // bottom rows (mirror of the top)
            {
                int dy = rad - 1 - j;
                int d = (int)Math.Round(Math.Sqrt(Math.Max(0.0, (double)rad * rad - (double)dy * dy)));
                int inset = rad - d, rw = iw - 2 * inset;
                if (rw > 0) _dp.Draw2dRectangle(new Rectangle(ix + inset, iy + ih - 1 - j, rw, 1), Color.Transparent, 0, col);
            }
        }
        /// <summary>
        /// Text is not measured. Its width is estimated as 0.55 of the scaled font size per
        /// character, and Draw2dText is given a centre point, so left and right alignment place
        /// that centre half the estimate plus pad inside the edge. For "Width" at 12 px and scale
        /// 1, left-aligned at x 0, est is 33 and the centre is 5 + 16.5 = 21.5. Height only sets
        /// the vertical centre.
        /// </summary>
        public void DrawText(string text, Color col, float x, float y, float w, float h, HudAlign align, int fontLogicalPx, float padLogical = 5f)
        {
            if (string.IsNullOrEmpty(text)) return;
            int hp = P(fontLogicalPx);
            float est = text.Length * hp * 0.55f;                // rough text width, device px
            float pad = padLogical * Dpi;
            float cx;
            if (align == HudAlign.Left)        cx = P(x) + pad + est / 2f;
            else if (align == HudAlign.Right)  cx = P(x) + P(w) - pad - est / 2f;
            else                               cx = P(x) + P(w) / 2f;
            float cy = P(y) + P(h) / 2f;
            _dp.Draw2dText(text, col, new Rhino.Geometry.Point2d(cx, cy), true, hp);   // true = middle-justified
        }
        /// <summary>
        /// The corner radius equals half the side, so the tapered rows cover nearly the whole
        /// square and form a circle.
        /// </summary>
        public void FillCircle(float cx, float cy, float radius, Color col)
            => FillRoundRect(cx - radius, cy - radius, radius * 2f, radius * 2f, radius, col);
        public float MeasureText(string text, int fontLogicalPx)
            => string.IsNullOrEmpty(text) ? 0f : text.Length * fontLogicalPx * 0.55f;   // matches DrawText's estimate
        /// <summary>
        /// cx and cy are the icon's logical centre. The bitmap is fetched at its device-pixel size
        /// and drawn with its top-left corner half that size up and to the left of the scaled
        /// centre.
        /// </summary>
        public void DrawIcon(Eto.Drawing.Icon icon, float cx, float cy, float sizeLogical)
        {
            var bmp = HudIconCache.Get(icon, (int)Math.Round(sizeLogical * Dpi));
            if (bmp == null) return;
            int hp = (int)Math.Round(sizeLogical * Dpi / 2);
            _dp.DrawBitmap(bmp, (int)Math.Round(cx * Dpi) - hp, (int)Math.Round(cy * Dpi) - hp);
        }
    }
    /// <summary>
    /// Entries are never removed, so each icon and size pair is converted once and then reused.
    /// </summary>
    internal static class HudIconCache
    {
        static readonly System.Collections.Generic.Dictionary<string, DisplayBitmap> _cache =
            new System.Collections.Generic.Dictionary<string, DisplayBitmap>();

        // Keyed on the icon and the requested size, so distinct sizes do not collide.
        public static DisplayBitmap Get(Eto.Drawing.Icon icon, int px)
        {
            if (icon == null || px <= 0) return null;
            // An icon at 26 logical px gives a key ending @26 at scale 1 and @39 at scale 1.5, so
            // each scale gets its own bitmap.
            string key = icon.GetHashCode() + "@" + px;
            DisplayBitmap cached;
            if (_cache.TryGetValue(key, out cached)) return cached;
            DisplayBitmap bmp = null;
            try
            {
                // The frame for scale 1.0 is saved as PNG into memory and reloaded as a
                // System.Drawing bitmap, so it can be resized to px by px and wrapped in a
                // DisplayBitmap.
                var frameImage = icon.GetFrame(1.0f)?.Bitmap;
                if (frameImage != null)
                {
                    using (var ms = new System.IO.MemoryStream())
                    {
                        frameImage.Save(ms, Eto.Drawing.ImageFormat.Png);
                        ms.Position = 0;
                        using (var raw = new System.Drawing.Bitmap(ms))
                        using (var resized = new System.Drawing.Bitmap(raw, new System.Drawing.Size(px, px)))
                        {
                            bmp = new DisplayBitmap(resized);
                        }
                    }
                }
            }
            catch { bmp = null; }
            // A failed conversion is stored as null too, so that icon and size are not tried
            // again.
            _cache[key] = bmp;
            return bmp;
        }
    }
    internal static class HudDpi
    {
        static readonly System.Collections.Generic.Dictionary<Guid, float> _byViewport = new System.Collections.Generic.Dictionary<Guid, float>();
        static float _last = 1f;
        public static void Capture(RhinoViewport vp, float dpi) { if (dpi <= 0) return; _last = dpi; if (vp != null) _byViewport[vp.Id] = dpi; }
        /// <summary>
        /// A viewport that has not drawn yet gets the last scale captured in any viewport, which
        /// starts at 1.
        /// </summary>
        public static float For(RhinoViewport vp) => (vp != null && _byViewport.TryGetValue(vp.Id, out float d)) ? d : _last;
        // Converts device pixels to logical HUD units with the viewport's captured scale.
        public static System.Drawing.PointF ToLogical(RhinoViewport vp, System.Drawing.Point devicePx)
        {
            float dpi = For(vp);
            return dpi > 0f ? new System.Drawing.PointF(devicePx.X / dpi, devicePx.Y / dpi) : new System.Drawing.PointF(devicePx.X, devicePx.Y);
        }
    }
    /// <summary>
    /// Rows are stacked top to bottom. Each cell is either a fixed width or a weighted share of the
    /// width the fixed cells leave, and cells without a widget act as gaps or fillers.
    /// </summary>
    internal sealed class HudLayout
    {
        /// <summary>
        /// Every cell in the shown adders keeps Weight 1, so the weighted cells in a row split the
        /// free width equally.
        /// </summary>
        sealed class Cell { public HudWidget Widget; public float Fixed = -1f, Weight = 1f; } // Fixed < 0 => weighted
        sealed class Row { public float Height; public readonly List<Cell> Cells = new List<Cell>(); }
        readonly float _pad, _spacing, _width;
        readonly List<Row> _rows = new List<Row>();
        public readonly List<HudWidget> Widgets = new List<HudWidget>();
        public HudLayout(float width, float pad, float spacing)
        { _width = width; _pad = pad; _spacing = spacing; }
        public float ContentWidth => _width - 2 * _pad;
        public void AddFull(HudWidget w, float height)
        {
            var r = new Row { Height = height }; r.Cells.Add(new Cell { Widget = w, Fixed = -1f });
            AddRow(r, w);
        }
        /// <summary>
        /// With content width 210, labelW 78 and gap 8, the field gets the remaining 124.
        /// </summary>
        public void AddLabeled(HudWidget label, HudWidget field, float height, float labelW, float gap)
        {
            var r = new Row { Height = height };
            r.Cells.Add(new Cell { Widget = label, Fixed = labelW });
            r.Cells.Add(new Cell { Widget = null, Fixed = gap });
            r.Cells.Add(new Cell { Widget = field, Fixed = -1f });
            AddRow(r, label, field);
        }
        /// <summary>
        /// At width 210 with fieldW 60 and gap 8, the fixed cells take 146 and the two fillers get
        /// 32 each, so the label starts 32 in from the content edge.
        /// </summary>
        public void AddTrailing(HudWidget label, HudWidget field, float fieldW, float height, float gap)
        { // Fixed label and field, centered by weighted filler cells on either side.
            var r = new Row { Height = height };
            r.Cells.Add(new Cell { Widget = null, Fixed = -1f });
            r.Cells.Add(new Cell { Widget = label, Fixed = HudTheme.LabelColW });
            r.Cells.Add(new Cell { Widget = null, Fixed = gap });
            r.Cells.Add(new Cell { Widget = field, Fixed = fieldW });
            r.Cells.Add(new Cell { Widget = null, Fixed = -1f });
            AddRow(r, label, field);
        }
        /// <summary>
        /// A gap cell goes only between widgets, so two widgets with gap 8 at width 210 get 101
        /// each.
        /// </summary>
        public void AddSplit(float height, float gap, params HudWidget[] widgets)
        {
            var r = new Row { Height = height };
            for (int j = 0; j < widgets.Length; j++)
            {
                if (j > 0) r.Cells.Add(new Cell { Widget = null, Fixed = gap });
                r.Cells.Add(new Cell { Widget = widgets[j], Fixed = -1f });
            }
            AddRow(r, widgets);
        }
        void AddRow(Row r, params HudWidget[] ws) { _rows.Add(r); foreach (var x in ws) if (x != null) Widgets.Add(x); }
        /// <summary>
        /// Padding top and bottom plus each row height, with spacing only between rows: rows of 22
        /// and 25 with pad 12 and spacing 2 give 24 + 47 + 2 = 73.
        /// </summary>
        public float TotalHeight
        {
            get
            {
                float h = 2 * _pad;
                for (int i = 0; i < _rows.Count; i++) { h += _rows[i].Height; if (i < _rows.Count - 1) h += _spacing; }
                return h;
            }
        }
        public void Arrange(float originX, float originY)
        {
            float y = originY + _pad, x0 = originX + _pad, cw = ContentWidth;
            foreach (var r in _rows)
            {
                float fixedSum = 0f, weightSum = 0f;
                foreach (var c in r.Cells) { if (c.Fixed >= 0) fixedSum += c.Fixed; else weightSum += c.Weight; }
                // If the fixed cells exceed the content width, weighted cells get zero width
                // rather than a negative one, and the fixed cells run past the right edge.
                float free = cw - fixedSum; if (free < 0) free = 0;
                float x = x0;
                foreach (var c in r.Cells)
                {
                    float w = c.Fixed >= 0 ? c.Fixed : (weightSum > 0 ? free * c.Weight / weightSum : 0f);
                    if (c.Widget != null) c.Widget.Bounds = new RectangleF(x, y, w, r.Height);
                    x += w;
                }
                y += r.Height + _spacing;
            }
        }
    }
    /// <summary>
    /// Bounds shares the logical units of HudDpi.ToLogical, so Contains can test a converted mouse
    /// point directly. The base handlers do nothing.
    /// </summary>
    internal abstract class HudWidget
    {
        public RectangleF Bounds;
        public bool Enabled = true;
        public System.Action RequestRedraw;
        public System.Action NotifyEdited;
        public System.Action RequestAnimation;
        public abstract void Draw(HudGraphics g);
        public bool Contains(float x, float y) => Bounds.Contains(x, y);
        public virtual HudCursor Cursor => HudCursor.Default;
        public virtual bool OnMouseDown(float x, float y) => false; // return true to capture the drag
        public virtual void OnMouseMove(float x, float y, bool dragging) { }
        public virtual void OnMouseUp(float x, float y, bool inside) { }
        public virtual void OnMouseWheel(float x, float y, int delta) { }
        public virtual bool WantsDoubleClick => false;
        public virtual void OnDoubleClick(float x, float y) { }
    }
}
