/*
 * Draws a grid of asset thumbnail tiles, optionally led by an add card, and turns mouse input into
 * selection changes and events. RecomputeLayout derives the column count from the control's width
 * and sets Height to fit every row, so an enclosing scroll container does the scrolling. TileRect
 * and the hit tests share the same stride arithmetic, and asset indices are shifted by LeadCells
 * whenever the add card occupies cell 0. OnPaint draws only the rows inside the clip rectangle,
 * while GetThumbnail reads images on a background task and caches them; EvictCache then drops
 * off-screen bitmaps once the cache passes its cap. Mouse down, move and up cooperate through the
 * press and marquee fields to give click, ctrl and shift selection, rubber-band selection and
 * drag-out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace Welrolor
{
    public class AssetGrid : Drawable
    {
        /// <summary>
        /// Plus-sign colours for the add card; the hover shade is the darker of the two.
        /// </summary>
        readonly Color AddPlusColor      = Color.FromGrayscale(0.55f);
        readonly Color AddPlusHoverColor = Color.FromGrayscale(0.40f);
        /// <summary>
        /// These static colours are read from the shared UI settings once, when the type is first
        /// used, so later changes to those settings do not reach them.
        /// </summary>
        static readonly Color ShareHoverColor = UI.Settings.Instance.Colors.HighlightColorLighter;
        static readonly Color SelectionFill   = UI.Settings.Instance.Colors.HighlightColorStrong;
        static readonly Color SelectionBorder = UI.Settings.Instance.Colors.HighlightColorStrong;

        /// <summary>
        /// _addHover is reset whenever the card is toggled or the assets are replaced, so a stale
        /// hover shade is never drawn.
        /// </summary>
        bool _showAddCard, _addHover;

        public event EventHandler SelectionChanged;
        public bool DrawBackground { get; set; } = true;

        /// <summary>
        /// When true, releasing a single click on a tile emits
        /// <see cref="AssetPreviewRequested"/>. When false (default),
        /// single-click only updates the selection.
        /// </summary>
        public bool ActivateOnSingleClick { get; set; }
        public event EventHandler<AssetLibrary.Asset> AssetActivated;
        public event EventHandler<AssetLibrary.Asset> AssetContextRequested;
        public event EventHandler<AssetLibrary.Asset> AssetPreviewRequested;
        /// <summary>
        /// Raised after DoDragDrop returns, carrying the assets that were selected when the drag
        /// began.
        /// </summary>
        public event EventHandler<IReadOnlyList<AssetLibrary.Asset>> TileDragReleased;
        public event EventHandler<AssetLibrary.Asset> AssetShareRequested;

        bool _showShareButtons = true;

        public event EventHandler AddRequested;

        /// <summary>
        /// Toggling the card adds or removes a lead cell, which moves every asset one cell along,
        /// so the layout must be recomputed.
        /// </summary>
        public bool ShowAddCard
        {
            get => _showAddCard;
            set
            {
                if (_showAddCard == value) return;
                _showAddCard = value;
                _addHover = false;
                RecomputeLayout();
                Invalidate();
            }
        }

        /// <summary>
        /// Cell index = asset index + LeadCells; with the add card shown, asset 0 sits in cell 1.
        /// </summary>
        int LeadCells => _showAddCard ? 1 : 0;
        int TotalCells => _assets.Count + LeadCells;

        /// <summary>
        /// Maps an asset index, not a cell index, to its tile rectangle.
        /// </summary>
        RectangleF ItemTileRect(int itemIndex) => TileRect(itemIndex + LeadCells);

        /// <summary>
        /// When true (default), the share glyph is shown on the top-right of
        /// every eligible tile. Set false to suppress the affordance entirely
        /// (e.g. for windows where sharing isn't available).
        /// </summary>
        public bool ShowShareButtons
        {
            get => _showShareButtons;
            set
            {
                if (_showShareButtons == value) return;
                _showShareButtons = value;
                _hoverShareIndex = -1;
                Invalidate();
            }
        }

        /// <summary>
        /// The same test gates drawing, hover, click and double-click on the share glyph, so all
        /// four stay consistent for assets whose source is Server.
        /// </summary>
        bool ShouldShowShareButton(AssetLibrary.Asset asset) =>
            ShowShareButtons && asset != null && asset.Source != AssetLibrary.AssetSource.Server;

        int _tileSize = 120;
        /// <summary>
        /// Indices outside the current list are skipped, and a new list is built on every call; its
        /// order follows HashSet enumeration, which is not guaranteed to be ascending.
        /// </summary>
        public IReadOnlyList<AssetLibrary.Asset> SelectedAssets =>
            _selected.Where(i => i >= 0 && i < _assets.Count).Select(i => _assets[i]).ToList();
        /// <summary>
        /// Holds 4 until the first RecomputeLayout replaces it.
        /// </summary>
        int _cols = 4;
        List<AssetLibrary.Asset> _assets = new List<AssetLibrary.Asset>();
        /// <summary>
        /// Holds asset indices, not cell indices, so the add card can never be selected.
        /// </summary>
        readonly HashSet<int> _selected = new HashSet<int>();
        /// <summary>
        /// Range origin for shift-click, set by plain, ctrl and right clicks; while it is -1 a
        /// shift-click behaves like a plain click.
        /// </summary>
        int _anchor = -1;

        /// <summary>
        /// _marqueeRect is the normalized rectangle between _marqueeStart and the pointer;
        /// _marqueeBase is the selection kept for ctrl or shift marquees, and hits are added to it.
        /// </summary>
        bool _marquee;
        PointF _marqueeStart;
        RectangleF _marqueeRect;
        HashSet<int> _marqueeBase;
        /// <summary>
        /// Asset index whose share glyph is under the pointer, or -1.
        /// </summary>
        int _hoverShareIndex = -1;

        /// <summary>
        /// _pendingCollapse defers collapsing a multi-selection to one tile until mouse-up, so
        /// pressing a selected tile can still drag the whole selection.
        /// </summary>
        PointF _pressPoint;
        bool _pendingCollapse;
        /// <summary>
        /// Movement must exceed this many pixels on either axis: a 5 px move stays a click, 6 px
        /// starts a drag.
        /// </summary>
        const int DragThreshold = 5;

        /// <summary>
        /// Asset index pressed with the primary button; -1 when the press missed every tile or once
        /// a drag has started.
        /// </summary>
        int _pressIndex = -1;

        /// <summary>
        /// A soft cap: eviction removes only bitmaps not drawn in the latest paint, so the cache
        /// can stay above 600.
        /// </summary>
        const int CacheCap = 600;
        readonly Dictionary<string, Bitmap> _cache = new Dictionary<string, Bitmap>();
        /// <summary>
        /// Paths with a read in flight, so repeated paints do not queue duplicate loads.
        /// </summary>
        readonly HashSet<string> _loading = new HashSet<string>();
        /// <summary>
        /// Rebuilt on each paint by GetThumbnail; EvictCache spares these paths.
        /// </summary>
        readonly HashSet<string> _visiblePaths = new HashSet<string>();
        /// <summary>
        /// Asset index whose name tooltip is drawn; set by tile presses and cleared by a marquee
        /// start or SetAssets.
        /// </summary>
        int _tooltipIndex = -1;
        int _layoutDebugSeq;

        /// <summary>
        /// Last values written by DebugLayout, which logs only when one of them differs.
        /// </summary>
        int _lastDbgWidth = int.MinValue, _lastDbgHeight = int.MinValue,
            _lastDbgCols = int.MinValue, _lastDbgRows = int.MinValue,
            _lastDbgAssets = int.MinValue, _lastDbgComputedHeight = int.MinValue;

        /// <summary>
        /// Re-entrancy guard, since assigning Height inside RecomputeLayout may raise
        /// OnSizeChanged, which calls it again.
        /// </summary>
        bool _isRecomputingLayout;
        /// <summary>
        /// Gap separates tiles; Pad surrounds the whole grid.
        /// </summary>
        const int Gap = 12, Pad = 12;
        const int ShareSize = 14, ShareMargin = 4;

        /// <summary>
        /// Distance between the starts of neighbouring tiles, 132 px at the default 120 px tile.
        /// </summary>
        int ColStride => _tileSize + Gap;
        int RowStride => _tileSize + Gap;

        /// <summary>
        /// A 14 px square inset 4 px from the top-right corner of the tile for asset index.
        /// </summary>
        RectangleF ShareIconRect(int index)
        {
            var r = ItemTileRect(index);
            return new RectangleF(r.Right - ShareSize - ShareMargin, r.Top + ShareMargin, ShareSize, ShareSize);
        }

        /// <summary>
        /// Mirror of the share rectangle at the top-left corner, used for the sizable or Python
        /// badge.
        /// </summary>
        RectangleF TypeIconRect(int index)
        {
            var r = ItemTileRect(index);
            return new RectangleF(r.Left + ShareMargin, r.Top + ShareMargin, ShareSize, ShareSize);
        }

        // Assets whose first variant's geometry source is a `.py` file are
        // flagged with a Python badge.
        static bool IsCodeTile(AssetLibrary.Asset a)
        {
            var file = a?.Variants?.FirstOrDefault()?.GeometryFile;
            return !string.IsNullOrEmpty(file)
                && file.EndsWith(".py", StringComparison.OrdinalIgnoreCase);
        }

        int _viewportWidth = -1;

        /// <summary>
        /// CanFocus lets the Focus call in OnMouseDown take keyboard focus.
        /// </summary>
        public AssetGrid()
        {
            CanFocus = true;
            BackgroundColor = Color.FromGrayscale(0.92f);
        }

        public void SetAssets(IEnumerable<AssetLibrary.Asset> assets)
        {
            // A null sequence becomes an empty list; ToList copies the input, so later changes to
            // the caller's collection do not reach the grid.
            _assets = assets?.ToList() ?? new List<AssetLibrary.Asset>();
            // Old indices would point at different assets in the new list, so every piece of
            // per-index state is reset.
            _selected.Clear();
            _anchor = -1;
            _pressIndex = -1;
            _tooltipIndex = -1;
            _hoverShareIndex = -1;
            _addHover = false;
            RecomputeLayout();
            Invalidate();
            // Raised even when nothing was selected before.
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // A width change can change the column count and therefore the height.
            RecomputeLayout();
        }

        /// <summary>
        /// Writes one layout line to the Rhino command history, skipping the write when no logged
        /// value has changed since the last one.
        /// </summary>
        void DebugLayout(string reason, int avail, int cols, int rows, int computedHeight)
        {
            if (Width == _lastDbgWidth && Height == _lastDbgHeight &&
                cols == _lastDbgCols && rows == _lastDbgRows &&
                _assets.Count == _lastDbgAssets && computedHeight == _lastDbgComputedHeight)
                return;

            _lastDbgWidth = Width;
            _lastDbgHeight = Height;
            _lastDbgCols = cols;
            _lastDbgRows = rows;
            _lastDbgAssets = _assets.Count;
            _lastDbgComputedHeight = computedHeight;
            RhinoApp.WriteLine(
                $"[AssetGrid:{++_layoutDebugSeq}] {reason} | " +
                $"Size={Width}x{Height}, Assets={_assets.Count}, Tile={_tileSize}, Pad={Pad}, Gap={Gap}, " +
                $"ColStride={ColStride}, RowStride={RowStride}, Avail={avail}, Cols={cols}, Rows={rows}, ComputedH={computedHeight}");
        }

        void RecomputeLayout(string reason = null)
        {
            if (_isRecomputingLayout) return;
            _isRecomputingLayout = true;
            try
            {
                // Cards stay at least _tileSize wide; if the viewport is narrower
                // than one card the grid keeps the desired tile size and lets the
                // caller's scroll container pan horizontally.
                var avail = Math.Max(_tileSize, Width - 2 * Pad);
                // n tiles need n*tile + (n-1)*Gap, hence (avail + Gap) / ColStride; width 560
                // gives avail 536 and 548/132 = 4 columns (516 px used, while 5 would need 648).
                var cols = Math.Max(1, (avail + Gap) / ColStride);
                // Ceiling division over all cells, add card included: 9 cells in 4 columns give 3
                // rows.
                var rows = (TotalCells + cols - 1) / cols;
                // Both pads plus every row stride, minus the trailing gap: 3 rows give 24 + 396 -
                // 12 = 408; no cells give 0.
                var computedHeight = rows > 0 ? 2 * Pad + rows * RowStride - Gap : 0;

                _cols = cols;
                // Height is assigned only when it differs, which avoids an unneeded size change.
                if (Height != computedHeight)
                    Height = computedHeight;
                Invalidate();
                return;
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                _isRecomputingLayout = false;
            }
        }

        /// <summary>
        /// Takes a cell index (the add card counts as cell 0) and lays cells out row-major.
        /// </summary>
        RectangleF TileRect(int index)
        {
            int row = index / _cols, col = index % _cols;
            return new RectangleF(Pad + col * ColStride, Pad + row * RowStride, _tileSize, _tileSize);
        }

        /// <summary>
        /// Tile size is clamped to at least 24 px; the column count and height then follow from it.
        /// </summary>
        public void SetTileSize(int px)
        {
            _tileSize = Math.Max(24, px);
            RecomputeLayout();
            Invalidate();
        }

        // Raw hit on the stride grid (add card or asset). -1 if in a gap / past end.
        int HitTestCell(PointF p)
        {
            int col = (int)((p.X - Pad) / ColStride);
            int row = (int)((p.Y - Pad) / RowStride);
            if (col < 0 || col >= _cols || row < 0) return -1;
            int cell = row * _cols + col;
            if (cell < 0 || cell >= TotalCells) return -1;
            if (!TileRect(cell).Contains(p)) return -1;
            return cell;
        }

        // Returns an asset index; -1 for both a gap and the add card.
        int HitTest(PointF p)
        {
            int cell = HitTestCell(p);
            if (cell < 0) return -1;
            int idx = cell - LeadCells;
            return (idx >= 0 && idx < _assets.Count) ? idx : -1;
        }

        /// <summary>
        /// The add card always occupies cell 0.
        /// </summary>
        bool IsAddCardHit(PointF p)
        {
            if (!_showAddCard) return false;
            int cell = HitTestCell(p);
            return cell == 0;
        }

        /// <summary>
        /// Strict comparisons, so rectangles that only touch at an edge do not intersect.
        /// </summary>
        static bool Intersects(RectangleF a, RectangleF b) =>
            a.Left < b.Right && a.Right > b.Left && a.Top < b.Bottom && a.Bottom > b.Top;

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var clip = e.ClipRectangle;

            // With the add card shown TotalCells is at least 1, so the empty text is drawn only
            // when the card is hidden.
            if (TotalCells == 0)
            {
                DrawCentered(g, "No assets");
                return;
            }

            // firstRow is clamped at 0; lastRow may lie past the last row, and the rowStart check
            // below stops there.
            int firstRow = Math.Max(0, (int)((clip.Top - Pad) / RowStride));
            int lastRow = (int)((clip.Bottom - Pad) / RowStride);

            // Cleared before drawing because each drawn tile re-adds its path through
            // GetThumbnail; the set covers only tiles inside this paint's clip.
            _visiblePaths.Clear();
            for (int row = firstRow; row <= lastRow; row++)
            {
                int rowStart = row * _cols;
                if (rowStart >= TotalCells) break;
                for (int col = 0; col < _cols; col++)
                {
                    int i = rowStart + col;
                    if (i >= TotalCells) break;
                    if (_showAddCard && i == 0)
                        DrawAddCard(g, TileRect(0));
                    else
                        DrawTile(g, i - LeadCells);
                }
            }

            // Runs after drawing so thumbnails just drawn count as visible.
            EvictCache();

            // Drawn after the tiles so the rubber band lies over them.
            if (_marquee)
            {
                g.FillRectangle(Color.FromArgb(232, 224, 208, 90), _marqueeRect.X, _marqueeRect.Y, _marqueeRect.Width, _marqueeRect.Height);
                g.DrawRectangle(SelectionBorder, _marqueeRect.X, _marqueeRect.Y, _marqueeRect.Width, _marqueeRect.Height);
            }

            // Tooltip drawn last so it floats above neighbouring tiles.
            if (_tooltipIndex >= 0) DrawTooltip(g, _tooltipIndex);
        }

        /// <summary>
        /// Each arm reaches 13% of the width from the centre, and the bars are width/24 thick with
        /// a 2 px floor: a 120 px card gets a 31.2 px plus with 5 px bars.
        /// </summary>
        void DrawAddCard(Graphics g, RectangleF rect)
        {
            g.FillRectangle(Eto.Drawing.Colors.White, rect.X, rect.Y, rect.Width, rect.Height);

            var color = _addHover ? AddPlusHoverColor : AddPlusColor;
            float arm = rect.Width * 0.13f;
            float t = Math.Max(2f, rect.Width / 24f);
            float cx = rect.X + rect.Width / 2f;
            float cy = rect.Y + rect.Height / 2f;

            g.FillRectangle(color, cx - t / 2f, cy - arm, t, arm * 2f);
            g.FillRectangle(color, cx - arm, cy - t / 2f, arm * 2f, t);
        }
        /// <summary>
        /// Takes an asset index. The selection fill extends 3 px past the tile, and the white tile
        /// painted over its middle leaves a frame.
        /// </summary>
        void DrawTile(Graphics g, int i)
        {
            var asset = _assets[i];
            var r = ItemTileRect(i);

            if (_selected.Contains(i))
            {
                const float pad = 3;
                var outer = new RectangleF(r.X - pad, r.Y - pad, r.Width + 2 * pad, r.Height + 2 * pad);
                g.FillRectangle(SelectionFill, outer.X, outer.Y, outer.Width, outer.Height);
                g.DrawRectangle(SelectionBorder, outer.X, outer.Y, outer.Width, outer.Height);
            }

            g.FillRectangle(Eto.Drawing.Colors.White, r.X, r.Y, r.Width, r.Height);

            var thumb = asset.ThumbnailPath(0);
            // Returns null until the background load finishes; the tile stays white until the
            // Invalidate after loading repaints it.
            var bmp = GetThumbnail(thumb);
            if (bmp != null)
            {
                var draw = FitRect(bmp.Size, r);
                g.DrawImage(bmp, draw.X, draw.Y, draw.Width, draw.Height);
            }

            if (ShouldShowShareButton(_assets[i]))
            {
                var shareRect = ShareIconRect(i);
                if (_hoverShareIndex == i)
                    g.FillEllipse(ShareHoverColor, shareRect.X - 2, shareRect.Y - 2, shareRect.Width + 4, shareRect.Height + 4);
                var shareIcon = UI.Settings.Instance.Icons.Share_Lightened;
                if (shareIcon != null)
                    g.DrawImage(shareIcon, shareRect.X, shareRect.Y, shareRect.Width, shareRect.Height);
            }

            // The sizable badge wins over the Python badge; at most one badge is drawn.
            Image typeIcon = null;
            if (Welrolor_AssetInsertBridge.IsSizable(asset))
                typeIcon = UI.Settings.Instance.Icons.Sizable;
            else if (IsCodeTile(asset))
                typeIcon = UI.Settings.Instance.Icons.Python;
            if (typeIcon != null)
            {
                var typeRect = TypeIconRect(i);
                g.DrawImage(typeIcon, typeRect.X, typeRect.Y, typeRect.Width, typeRect.Height);
            }
        }

        /// <summary>
        /// Width is pinned to at least 1 px and also set as the minimum width; height stays at
        /// least 1 until RecomputeLayout sets the fitted value.
        /// </summary>
        public void SetViewportWidth(int width)
        {
            _viewportWidth = Math.Max(1, width);
            Width = _viewportWidth;
            MinimumSize = new Size(_viewportWidth, 1);
            Size = new Size(_viewportWidth, Math.Max(1, Height));
            RecomputeLayout();
            Invalidate();
        }

        /// <summary>
        /// The vertical position is clamped to Pad so the text does not ride above the padding when
        /// the control is short.
        /// </summary>
        void DrawCentered(Graphics g, string text)
        {
            var font = SystemFonts.Default(11);
            var size = g.MeasureString(font, text);
            g.DrawText(font, Color.FromGrayscale(0.6f),
                (Width - size.Width) / 2, Math.Max(Pad, (Height - size.Height) / 2), text);
        }

        // Shows the asset name above the tile (below it when there is no room).
        void DrawTooltip(Graphics g, int index)
        {
            // Guards against an index left over from an earlier asset list.
            if (index < 0 || index >= _assets.Count) return;
            var r = ItemTileRect(index);
            string line1 = _assets[index].Name ?? "";

            var nameFont = SystemFonts.Default(9);
            var size1 = g.MeasureString(nameFont, line1);
            const float padX = 8, padY = 4;
            float w = size1.Width + 2 * padX;
            float h = size1.Height + 2 * padY;

            // Centred over the tile, 6 px above it; if that crosses the top Pad it moves 6 px
            // below the tile, and x is clamped to stay 2 px inside the control.
            float x = r.X + (r.Width - w) / 2;
            float y = r.Y - h - 6;
            if (y < Pad) y = r.Bottom + 6;
            x = Math.Max(2, Math.Min(x, Width - w - 2));

            g.FillRectangle(Color.FromArgb(20, 20, 20, 255), x, y, w, h);
            g.DrawText(nameFont, Eto.Drawing.Colors.White, x + padX, y + padY, line1);
        }

        /// <summary>
        /// Uniform scale to fit, then centred: 200x100 in a 120 px cell scales by 0.6 to 120x60 at
        /// y offset 30; an image with no size gets the whole cell.
        /// </summary>
        static RectangleF FitRect(SizeF img, RectangleF cell)
        {
            if (img.Width <= 0 || img.Height <= 0) return cell;
            float s = Math.Min(cell.Width / img.Width, cell.Height / img.Height);
            float w = img.Width * s, h = img.Height * s;
            return new RectangleF(cell.X + (cell.Width - w) / 2, cell.Y + (cell.Height - h) / 2, w, h);
        }

        /// <summary>
        /// Returns a cached bitmap or null. On a miss it reads the file bytes on the thread pool,
        /// then builds the Bitmap on the UI thread via AsyncInvoke and invalidates. A missing,
        /// unreadable or undecodable file leaves no cache entry, so the next paint retries.
        /// </summary>
        Bitmap GetThumbnail(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // The path is recorded as visible even before it loads, so its pending bitmap is not
            // evicted on arrival.
            _visiblePaths.Add(path);
            if (_cache.TryGetValue(path, out var bmp)) return bmp;
            if (_loading.Contains(path)) return null;

            _loading.Add(path);
            System.Threading.Tasks.Task.Run(() =>
            {
                byte[] data = null;
                try { if (File.Exists(path)) data = File.ReadAllBytes(path); }
                catch { }

                Application.Instance.AsyncInvoke(() =>
                {
                    _loading.Remove(path);
                    if (data == null) return;
                    try
                    {
                        _cache[path] = new Bitmap(data);
                        Invalidate();
                    }
                    catch { }
                });
            });
            return null;
        }

        /// <summary>
        /// Disposes and removes off-screen bitmaps until the count returns to the cap; if visible
        /// bitmaps alone exceed the cap, the cache stays above it.
        /// </summary>
        void EvictCache()
        {
            if (_cache.Count <= CacheCap) return;
            var evictable = _cache.Keys.Where(k => !_visiblePaths.Contains(k)).ToList();
            foreach (var k in evictable)
            {
                if (_cache.Count <= CacheCap) break;
                try { _cache[k].Dispose(); } catch { }
                _cache.Remove(k);
            }
        }

        /// <summary>
        /// Removing the path from _loading lets the next paint queue a fresh read even while an
        /// earlier one is still running.
        /// </summary>
        public void InvalidateThumbnail(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            if (_cache.TryGetValue(path, out var bmp))
            {
                try { bmp.Dispose(); } catch { }
                _cache.Remove(path);
            }
            _loading.Remove(path);
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
// Right-click on an unselected tile makes it the only selection; on an already selected tile the
// selection is kept. A right-click in a gap does nothing.
if (e.Buttons == MouseButtons.Alternate)
    {
        int hit = HitTest(e.Location);
        if (hit >= 0)
        {
            e.Handled = true;
            if (!_selected.Contains(hit))
            {
                _selected.Clear();
                _selected.Add(hit);
                _anchor = hit;
                Invalidate();
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
            AssetContextRequested?.Invoke(this, _assets[hit]);
        }
        return;
    }

            // Any button other than primary is ignored from here on.
            if (e.Buttons != MouseButtons.Primary) return;

            Focus();
            e.Handled = true;

            // Add card: handled before share/asset hit-tests.
            if (IsAddCardHit(e.Location))
            {
                AddRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            bool ctrl = (e.Modifiers & Keys.Control) != 0;
            bool shift = (e.Modifiers & Keys.Shift) != 0;
            int hitIdx = HitTest(e.Location);

            // Share icon: top-right corner shortcut for sharing the asset.
            if (hitIdx >= 0 && ShouldShowShareButton(_assets[hitIdx]))
            {
                var shareRect = ShareIconRect(hitIdx);
                if (shareRect.Contains(e.Location))
                {
                    AssetShareRequested?.Invoke(this, _assets[hitIdx]);
                    return;
                }
            }

            if (hitIdx >= 0)
            {
                // Press state recorded for drag detection in OnMouseMove and for the deferred work
                // in OnMouseUp.
                _pressIndex = hitIdx;
                _pressPoint = e.Location;
                _pendingCollapse = false;

                if (ctrl)
                {
                    // Ctrl toggles membership and moves the anchor.
                    if (!_selected.Remove(hitIdx)) _selected.Add(hitIdx);
                    _anchor = hitIdx;
                }
                else if (shift && _anchor >= 0)
                {
                    _selected.Clear();
                    int lo = Math.Min(_anchor, hitIdx);
                    int hi = Math.Max(_anchor, hitIdx);
                    for (int i = lo; i <= hi; i++) _selected.Add(i);
                }
                else
                {
                    // A plain press on a member of a multi-selection keeps it intact, so a drag
                    // can carry every selected asset; otherwise the tile becomes the sole
                    // selection.
                    if (_selected.Contains(hitIdx) && _selected.Count > 1)
                    {
                        _pendingCollapse = true;
                    }
                    else
                    {
                        _selected.Clear();
                        _selected.Add(hitIdx);
                    }
                    _anchor = hitIdx;
                }

                // SelectionChanged fires on every tile press, even when the set is unchanged.
                _tooltipIndex = hitIdx;
                Invalidate();
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // Gap (empty grid area) arms the marquee; without modifiers the
                // current selection is cleared right away.
                _marquee = true;
                _tooltipIndex = -1;
                _marqueeStart = e.Location;
                _marqueeRect = new RectangleF(e.Location, new SizeF(0, 0));
                // Ctrl and shift marquees add to the existing selection; a plain marquee starts
                // from empty.
                _marqueeBase = (ctrl || shift) ? new HashSet<int>(_selected) : new HashSet<int>();
                if (!ctrl && !shift && _selected.Count > 0)
                {
                    _selected.Clear();
                    SelectionChanged?.Invoke(this, EventArgs.Empty);
                }
                Invalidate();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // Hover is tracked only with no button held, and the control repaints only when a
            // hover state changes.
            if (e.Buttons == MouseButtons.None)
            {
                int oldHoverShare = _hoverShareIndex;
                bool oldAdd = _addHover;

                _addHover = IsAddCardHit(e.Location);

                int hit = HitTest(e.Location);
                _hoverShareIndex = (hit >= 0 && ShouldShowShareButton(_assets[hit]) &&
                                    ShareIconRect(hit).Contains(e.Location))
                    ? hit : -1;

                if (_hoverShareIndex != oldHoverShare || _addHover != oldAdd)
                    Invalidate();
            }

            if (!_marquee)
            {
                // A drag starts only if the pressed tile is still selected, so ctrl-unselecting a
                // tile cannot drag it. Clearing _pressIndex stops OnMouseUp from collapsing the
                // selection or raising a preview.
                if (e.Buttons == MouseButtons.Primary && _pressIndex >= 0 && _selected.Contains(_pressIndex))
                {
                    float dx = e.Location.X - _pressPoint.X;
                    float dy = e.Location.Y - _pressPoint.Y;
                    if (Math.Abs(dx) > DragThreshold || Math.Abs(dy) > DragThreshold)
                    {
                        _pendingCollapse = false;
                        _pressIndex = -1;
                        StartTileDrag();
                    }
                }
                return;
            }

            e.Handled = true;
            _marqueeRect = RectFromPoints(_marqueeStart, e.Location);

            // Candidate cells come from the stride grid; firstCol and lastCol are clamped, and
            // rows past the end fail the range check below.
            int firstRow = Math.Max(0, (int)((_marqueeRect.Top    - Pad) / RowStride));
            int lastRow  =            (int)((_marqueeRect.Bottom - Pad) / RowStride);
            int firstCol = Math.Max(0, (int)((_marqueeRect.Left   - Pad) / ColStride));
            int lastCol  = Math.Min(_cols - 1, (int)((_marqueeRect.Right - Pad) / ColStride));

            // Rebuilt from the base on every move, so shrinking the marquee deselects tiles it no
            // longer covers.
            var next = new HashSet<int>(_marqueeBase);
            for (int row = firstRow; row <= lastRow; row++)
            for (int col = firstCol; col <= lastCol; col++)
            {
                // Converts a cell to an asset index; the add card cell becomes negative and is
                // skipped.
                int i = row * _cols + col - LeadCells;
                if (i < 0 || i >= _assets.Count) continue;
                // Intersects against the real tile, so a marquee lying only in gaps selects
                // nothing.
                if (Intersects(ItemTileRect(i), _marqueeRect)) next.Add(i);
            }

            // SelectionChanged fires only when the set actually changes.
            if (!next.SetEquals(_selected))
            {
                _selected.Clear();
                foreach (var i in next) _selected.Add(i);
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }

            Invalidate();
        }

        /// <summary>
        /// Clears both hover states when the pointer leaves, repainting only if one was set.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            bool dirty = false;
            if (_hoverShareIndex != -1)
            {
                _hoverShareIndex = -1;
                dirty = true;
            }
            if (_addHover)
            {
                _addHover = false;
                dirty = true;
            }
            if (dirty) Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // The marquee selection was already applied during moves, so release only clears the
            // marquee state.
            if (_marquee)
            {
                _marquee = false;
                _marqueeBase = null;
                Invalidate();
                return;
            }
            int releasedOn = _pressIndex;
            // Completes the collapse deferred by a plain press on a multi-selection.
            if (_pendingCollapse && _pressIndex >= 0)
            {
                _selected.Clear();
                _selected.Add(_pressIndex);
                _anchor = _pressIndex;
                _tooltipIndex = _pressIndex;
                Invalidate();
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
            // Uses the pressed index, so releasing anywhere after pressing a tile counts,
            // including ctrl and shift presses, unless a drag cleared it.
            if (ActivateOnSingleClick && releasedOn >= 0 && releasedOn < _assets.Count)
            {
                AssetPreviewRequested?.Invoke(this, _assets[releasedOn]);
            }
            _pressIndex = -1;
            _pendingCollapse = false;
        }

        /// <summary>
        /// The asset list is captured before DoDragDrop. The data object carries only a marker
        /// string, so receivers get the assets through TileDragReleased.
        /// </summary>
        void StartTileDrag()
        {
            if (_selected.Count == 0) return;
            var assets = SelectedAssets.ToList();
            var dataObject = new DataObject();
            dataObject.SetString("welrolor-asset-drag", "welrolor-asset-drag");
            DoDragDrop(dataObject, DragEffects.Copy);
            TileDragReleased?.Invoke(this, assets);
        }

        /// <summary>
        /// Primary double-click on a tile raises a preview, except over the share glyph.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Buttons != MouseButtons.Primary) return;
            int hit = HitTest(e.Location);
            if (hit < 0) return;
            // Suppress double-click preview over the share glyph
            if (ShouldShowShareButton(_assets[hit]) && ShareIconRect(hit).Contains(e.Location)) return;
            e.Handled = true;
            AssetPreviewRequested?.Invoke(this, _assets[hit]);
        }

        /// <summary>
        /// Normalizes two corners so width and height are non-negative whatever the drag direction.
        /// </summary>
        static RectangleF RectFromPoints(PointF a, PointF b)
        {
            float x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
            return new RectangleF(x, y, Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
        }

        /// <summary>
        /// Exceptions thrown by Dispose are swallowed so every remaining bitmap is still reached.
        /// </summary>
        void DisposeCache()
        {
            foreach (var bmp in _cache.Values) try { bmp.Dispose(); } catch { }
            _cache.Clear();
        }

        /// <summary>
        /// Cached bitmaps are freed on unload; a later paint reloads them from disk.
        /// </summary>
        protected override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);
            DisposeCache();
        }

        protected override void Dispose(bool disposing)
        {
            // The cache is released only on explicit disposal, not from a finalizer.
            if (disposing) DisposeCache();
            base.Dispose(disposing);
        }
    }
}
