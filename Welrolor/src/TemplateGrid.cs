using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using UI;

namespace Welrolor;

/// <summary>
/// Tile grid for templates. Double-click opens the Preview tab; selection is
/// a color/outline frame (multi-select via ctrl/shift + marquee). Right-click
/// raises a context request for the tile under the cursor. The consumer owns
/// the data.
///
/// Optional add card: when <see cref="ShowAddCard"/> is true, cell 0 is a
/// fixed Add tile that fires <see cref="AddRequested"/> on single-click
/// rather than going through the hit-test.
/// </summary>
public class TemplateGrid : Drawable
{
    #region Public API

    /// <summary>Selection changed (any of single/multi/marquee).</summary>
    public event System.EventHandler? SelectionChanged;

    /// <summary>A template is ACTIVATED (plain left-click on a tile while
    /// <see cref="ActivateOnSingleClick"/> is on). The owner loads it.</summary>
    public event System.EventHandler<SizableTemplate>? TemplateActivated;

    /// <summary>Double-click on a tile: open the preview tab on the right side.</summary>
    public event System.EventHandler<SizableTemplate>? TemplatePreviewRequested;

    /// <summary>Edit request for a template.</summary>
    public event System.EventHandler<SizableTemplate>? TemplateEditRequested;

    /// <summary>Request for the tile context menu. Right-click also selects
    /// the item under the cursor (single) if it wasn't already selected.</summary>
    public event System.EventHandler<SizableTemplate>? TemplateContextRequested;

    /// <summary>Add-card click event. Only fires when <see cref="ShowAddCard"/>
    /// is true.</summary>
    public event System.EventHandler? AddRequested;

    /// <summary>When true, releasing the mouse on a tile that was pressed
    /// (and not dragged off) activates it.</summary>
    public bool ActivateOnSingleClick { get; set; }

    /// <summary>Current multi-selection snapshot.</summary>
    public IReadOnlyList<SizableTemplate> SelectedTemplates =>
        _selected.Where(i => i >= 0 && i < _templates.Count).Select(i => _templates[i]).ToList();

    #endregion

    #region Add card

    /// <summary>
    /// When true, cell 0 is a fixed Add tile. Items shift right by one cell
    /// and the layout accounts for the extra cell.
    /// </summary>
    public bool ShowAddCard
    {
        get => _showAddCard;
        set
        {
            if (_showAddCard == value) return;
            _showAddCard = value;
            RecomputeLayout();
            Invalidate();
        }
    }
    private bool _showAddCard = true;
    private bool _addHover;

    // Cells 0..LeadCells-1 are reserved: 1 when the add card is shown, else 0.
    private int LeadCells => _showAddCard ? 1 : 0;
    private int TotalCells => _templates.Count + LeadCells;

    // Square tiles get their size from SetTileSize. Layout and hit-test must
    // use the same tile+gap stride. 12 px gap; 12 px outer margin.
    private int _tileSize = 120;
    private const int Gap = 12;
    private const int Pad = 12;
    private int ColStride => _tileSize + Gap;
    private int RowStride => _tileSize + Gap;

    #endregion

    #region State

    private int _cols = 4;
    private List<SizableTemplate> _templates = new();

    // Multi-select state. _anchor is the Shift anchor (most recent normal click);
    // _pressIndex is which tile the mouse-down happened on, decided in OnMouseDown
    // and resolved in OnMouseUp (drag vs. click).
    private readonly HashSet<int> _selected = new();
    private int _anchor = -1;
    private int _pressIndex = -1;
    private bool _marquee;
    private PointF _marqueeStart;
    private RectangleF _marqueeRect;
    private HashSet<int>? _marqueeBase;
    private PointF _pressPoint;
    private bool _pendingCollapse;
    private const int DragThreshold = 5;

    // Tile selection highlight — host's HighlightColorStrong for both the
    // wash under the thumbnail and the outline.
    private static readonly Color SelectionFill   = UI.Settings.Instance.Colors.HighlightColorStrong;
    private static readonly Color SelectionBorder = UI.Settings.Instance.Colors.HighlightColorStrong;

    // Add-card "+" colors. Light grey at rest, darker on hover.
    private static readonly Color AddPlusColor      = Color.FromGrayscale(0.55f);
    private static readonly Color AddPlusHoverColor = Color.FromGrayscale(0.40f);

    // Thumbnail cache keyed by .png path. Bounded — evict on overflow.
    private readonly Dictionary<string, Bitmap> _cache = new();
    // Paths with a decode/scale in flight (dedupes the async jobs).
    private readonly HashSet<string> _loading = new();
    // Paths referenced by the last paint — never evicted while visible.
    private readonly HashSet<string> _visiblePaths = new();
    private const int CacheCap = 600;

    // Tile whose name pill is drawn; -1 = none.
    private int _tooltipIndex = -1;

    #endregion

    public TemplateGrid()
    {
        CanFocus = true;
        BackgroundColor = Color.FromGrayscale(0.92f);
    }

    #region Public methods

    public void SetTemplates(IEnumerable<SizableTemplate>? templates)
    {
        _templates = templates?.ToList() ?? new List<SizableTemplate>();
        _selected.Clear();
        _anchor = -1;
        _pressIndex = -1;
        _tooltipIndex = -1;
        RecomputeLayout();
        Invalidate();
        SelectionChanged?.Invoke(this, System.EventArgs.Empty);
    }

    public void SetActiveTemplate(SizableTemplate? t)
    {
        _selected.Clear();
        if (t != null)
        {
            // Match by reference first, then by Id (reference can differ after a
            // grid rebuild). Falls through to no selection if nothing matches.
            int idx = _templates.FindIndex(x =>
                ReferenceEquals(x, t) || (x?.Id != null && x.Id == t.Id));
            if (idx >= 0)
            {
                _selected.Add(idx);
                _anchor = idx;
            }
        }
        Invalidate();
    }

    /// <summary>Recompute cols + total height for a new width.</summary>
    protected override void OnSizeChanged(System.EventArgs e)
    {
        base.OnSizeChanged(e);
        RecomputeLayout();
    }

    private bool _isRecomputingLayout;

    private void RecomputeLayout()
    {
        // Re-entry guard: setting Height might re-fire OnSizeChanged
        // via the engine — guard against the loop rather than rely on it not
        // happening on every Eto back-end.
        if (_isRecomputingLayout) return;
        _isRecomputingLayout = true;
        try
        {
            // The content width is floored at one tile so a narrow or zero-width control still
            // lays out one column; adding Gap back counts the last column, which needs no trailing
            // gap. At 520 px wide and 120 px tiles: (496 + 12) / 132 = 3 columns.
            int contentW = System.Math.Max(_tileSize, Width - 2 * Pad);
            int cols    = System.Math.Max(1, (contentW + Gap) / ColStride);
            int rows    = (TotalCells + cols - 1) / cols;
            // Height is top margin plus rows times stride, minus the gap after the last row, plus
            // bottom margin; two rows of 120 px tiles give 12 + 264 - 12 + 12 = 276. No cells
            // collapses the height to zero.
            int totalH  = rows > 0 ? Pad + rows * RowStride - Gap + Pad : 0;
            _cols = cols;
            if (Height != totalH) Height = totalH;
            Invalidate();
            return;
        }
        catch
        {
            // If the control is mid-dispose (OnSizeChanged racing Close), skip
            // the recompute — the dialog is on its way out.
            return;
        }
        finally
        {
            // Cleared in finally so an exception or early return never leaves the guard stuck on,
            // which would freeze the layout.
            _isRecomputingLayout = false;
        }
    }

    // Cell rect by layout index (0 = add-card when shown, 1..N = templates).
    // Cells are square.
    private RectangleF CellRect(int cell) => new(
        x: Pad + ((cell % _cols) * ColStride),
        y: Pad + ((cell / _cols) * RowStride),
        width:  _tileSize,
        height: _tileSize);

    // Template rect by index into _templates.
    private RectangleF ItemRect(int itemIndex) => CellRect(itemIndex + LeadCells);

    /// <summary>Force-resize tiles to <paramref name="px"/> across (square),
    /// at least 24 px.</summary>
    public void SetTileSize(int px)
    {
        _tileSize = System.Math.Max(24, px);
        RecomputeLayout();
        Invalidate();
    }

    // Pure grid-cell hit test (includes the add-card cell at index 0 when
    // shown). Callers that want template indices subtract LeadCells.
    private int HitTestCell(PointF p)
    {
        // Integer truncation maps a point in the gap after a tile into that tile's cell, so the
        // final Contains check is what rejects clicks in the gaps. Points left of or above the
        // margin give negative fractions that truncate toward zero, and that Contains check
        // rejects those too.
        int col = (int)((p.X - Pad) / ColStride);
        int row = (int)((p.Y - Pad) / RowStride);
        if (col < 0 || col >= _cols || row < 0) return -1;
        int cell = (row * _cols) + col;
        if (cell < 0 || cell >= TotalCells) return -1;
        return CellRect(cell).Contains(p) ? cell : -1;
    }

    // Template index (into _templates), or -1 if the point is the add-card
    // or outside any tile.
    private int HitTest(PointF p)
    {
        int cell = HitTestCell(p);
        if (cell < 0) return -1;
        int itemIdx = cell - LeadCells;
        return (itemIdx < 0 || itemIdx >= _templates.Count) ? -1 : itemIdx;
    }

    private bool IsAddCardHit(PointF p) => _showAddCard && HitTestCell(p) == 0;

    /// <summary>AABB overlap — a tile counts if the marquee overlaps any part of it.</summary>
    private static bool Intersects(RectangleF a, RectangleF b)
        => a.Left < b.Right && a.Right > b.Left && a.Top < b.Bottom && a.Bottom > b.Top;

    #endregion

    #region Painting

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var clip = e.ClipRectangle;   // viewport rect, absolute control coords

        if (TotalCells == 0)
        {
            DrawCentered(g, "No templates");
            return;
        }

        // Cull to the viewport: paint only rows that overlap the clip rect, and
        // request (async) thumbnails only for those.
        //
        // NOTE: clip is already in ABSOLUTE control coordinates.
        int firstRow = System.Math.Max(0, (int)((clip.Top - Pad) / RowStride));
        int lastRow  = (int)((clip.Bottom - Pad) / RowStride);

        // Rebuilt on every paint so EvictCache only protects paths drawn in this pass.
        _visiblePaths.Clear();

        for (int row = firstRow; row <= lastRow; row++)
        {
            int rowStart = row * _cols;
            if (rowStart >= TotalCells) break;
            for (int col = 0; col < _cols; col++)
            {
                int cell = rowStart + col;
                if (cell >= TotalCells) break;
                if (_showAddCard && cell == 0)
                    DrawAddCard(g, CellRect(0));
                else
                    DrawTile(g, cell - LeadCells);
            }
        }

        // Eviction runs after the tiles are drawn so this pass's thumbnails are already in
        // _visiblePaths and are skipped.
        EvictCache();

        // Marquee sits above tiles.
        if (_marquee)
        {
            g.FillRectangle(Color.FromArgb(232, 224, 208, 90), _marqueeRect.X, _marqueeRect.Y, _marqueeRect.Width, _marqueeRect.Height);
            g.DrawRectangle(SelectionBorder, _marqueeRect.X, _marqueeRect.Y, _marqueeRect.Width, _marqueeRect.Height);
        }

        // Tile name: drawn ON TOP of the thumbnails (after them, so it
        // paints over the neighbour) as a solid centered pill that reads
        // on any tile.
        if (_tooltipIndex >= 0) DrawTooltip(g, _tooltipIndex);
    }

    /// <summary>Add-card affordance — white square with a light-grey "+" glyph
    /// that darkens on hover. Eto Graphics has no vector plus path so the
    /// glyph is two axis-aligned rectangles overlapped at the center: one
    /// vertical bar, one horizontal.</summary>
    private void DrawAddCard(Graphics g, RectangleF rect)
    {
        // White tile background matches the template tiles.
        g.FillRectangle(Eto.Drawing.Colors.White, rect.X, rect.Y, rect.Width, rect.Height);

        Color plusColor = _addHover ? AddPlusHoverColor : AddPlusColor;

        // Plus glyph geometry: bars (1/24 of the cell, at least 2 px) spanning ~26 % of the cell.
        // Center pivot so the plus reads as "+", not "T" or "L".
        float half   = rect.Width * 0.13f;            // bar half-length
        float thick  = System.Math.Max(2f, rect.Width / 24f);
        float cx     = rect.X + rect.Width * 0.5f;
        float cy     = rect.Y + rect.Height * 0.5f;

        // Vertical bar.
        g.FillRectangle(plusColor, cx - (thick / 2f), cy - half, thick, half * 2f);
        // Horizontal bar.
        g.FillRectangle(plusColor, cx - half, cy - (thick / 2f), half * 2f, thick);
    }

    private void DrawTile(Graphics g, int i)
    {
        if (i < 0 || i >= _templates.Count) return;
        var t = _templates[i];
        var rect = ItemRect(i);

        bool sel = _selected.Contains(i);

        if (sel)
        {
            // Expand outward by 3px so the border doesn't overlap the thumbnail.
            var expanded = new RectangleF(rect.X - 3, rect.Y - 3, rect.Width + 6, rect.Height + 6);
            g.FillRectangle(SelectionFill, expanded.X, expanded.Y, expanded.Width, expanded.Height);
            g.DrawRectangle(SelectionBorder, expanded.X, expanded.Y, expanded.Width, expanded.Height);
        }

        // Whole cell is the white sheet — paper, with the thumbnail centered on it.
        g.FillRectangle(Eto.Drawing.Colors.White, rect.X, rect.Y, rect.Width, rect.Height);

        var thumb = GetThumbnail(t.ThumbnailPath());
        if (thumb != null)
        {
            // A zero-sized bitmap is stretched to the whole cell instead of going through
            // FitRect's division.
            var iw = (thumb.Size.Width <= 0 || thumb.Size.Height <= 0);
            var inner = rect;
            var fit = iw ? inner : FitRect(thumb.Size, inner);
            g.DrawImage(thumb, fit.X, fit.Y, fit.Width, fit.Height);
            // Text lives in the thumbnail shot, not in the grid.
            return;
        }

        // No thumbnail — just the name, centered, no icons below it.
        DrawNameInTile(g, rect, t.Name ?? "");
    }

    /// <summary>Truncated name centered INSIDE the white tile (the fallback
    /// when there's no thumbnail). Trims with "..." to fit the tile width.</summary>
    private void DrawNameInTile(Graphics g, RectangleF rect, string name)
    {
        var font = SystemFonts.Default(9f);
        var text = name ?? "";
        float availW = rect.Width - 10f;
        var measure = g.MeasureString(font, text);
        if (measure.Width > availW)
        {
            // Stops at one character, so even a very narrow tile shows a letter plus "..." rather
            // than an empty string.
            while (text.Length > 1 && g.MeasureString(font, text + "...").Width > availW)
                text = text[..^1];
            text += "...";
            measure = g.MeasureString(font, text);
        }
        float x = rect.X + (rect.Width  - measure.Width)  / 2f;
        float y = rect.Y + (rect.Height - measure.Height) / 2f;
        g.DrawText(font, Color.FromGrayscale(0.35f), x, y, text);
    }

    private void DrawCentered(Graphics g, string text)
    {
        var font = SystemFonts.Default(11f);
        var measure = g.MeasureString(font, text);
        g.DrawText(font, Color.FromGrayscale(0.6f),
            (Width - measure.Width) / 2f,
            System.Math.Max(Pad, (Height - measure.Height) / 2f),
            text);
    }

    /// <summary>Draws the template's name above its tile, or below it when
    /// there is no room above the top margin; clamped horizontally inside
    /// the control.</summary>
    private void DrawTooltip(Graphics g, int index)
    {
        if (index < 0 || index >= _templates.Count) return;
        var rect = ItemRect(index);
        string name = _templates[index].Name ?? "";

        var font = SystemFonts.Default(9f);
        var size = g.MeasureString(font, name);
        float pad = 8f;
        float textH = 4f;
        float w = size.Width + pad * 2f;
        float h = size.Height + textH * 2f;

        float x = rect.X + (rect.Width - w) / 2f;
        float y = rect.Y - h - 6f;
        // Flipping below uses Pad as the floor so the pill never starts inside the top margin of
        // the first row.
        if (y < Pad) y = rect.Bottom + 6f;  // flip below if no room
        // Clamps to a 2 px inset from both edges; if the pill is wider than the control, the left
        // clamp wins.
        x = System.Math.Max(2, System.Math.Min(x, Width - w - 2));

        // Dark pill + white name. Drawn on top of the tiles so it never gets
        // hidden by the thumbnail under it.
        g.FillRectangle(Color.FromArgb(20, 20, 20, 255), x, y, w, h);
        g.DrawText(font, Eto.Drawing.Colors.White, x + pad, y + textH, name);
    }

    private static RectangleF FitRect(SizeF img, RectangleF cell)
    {
        if (img.Width <= 0 || img.Height <= 0) return cell;
        // The smaller of the two ratios keeps the aspect ratio and letterboxes: a 240x120 image in
        // a 120 px cell scales by 0.5 to 120x60, centered with 30 px above and below.
        float scale = System.Math.Min(cell.Width / img.Width, cell.Height / img.Height);
        float w = img.Width * scale, h = img.Height * scale;
        return new RectangleF(
            cell.X + (cell.Width - w) / 2f,
            cell.Y + (cell.Height - h) / 2f,
            w, h);
    }

    public void SetViewportWidth(int width)
    {
        // Pin the control to the given viewport width so the rightmost column
        // can't land past the viewport. Floor stays at 1px.
        _viewportWidth = System.Math.Max(1, width);
        Width = _viewportWidth;
        MinimumSize = new Size(_viewportWidth, 1);
        Size = new Size(_viewportWidth, System.Math.Max(1, Height));
        RecomputeLayout();
        Invalidate();
    }

    private int _viewportWidth = -1;

    private Bitmap? GetThumbnail(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // Recorded before the cache lookup so a path still loading is also protected this paint.
        _visiblePaths.Add(path);   // keep whatever we show alive past EvictCache

        // Fully async: no file read happens on the UI thread. A cache hit returns
        // instantly; a miss returns null now (placeholder) and kicks off a background read,
        // then repaints once the bitmap is ready.
        if (_cache.TryGetValue(path, out var cached)) return cached;
        // _loading dedupes reads: every paint during a pending read returns null instead of
        // starting another task.
        if (_loading.Contains(path)) return null;
        _loading.Add(path);
        System.Threading.Tasks.Task.Run(() =>
        {
            byte[]? data = null;
            try { if (System.IO.File.Exists(path)) data = System.IO.File.ReadAllBytes(path); }
            catch { }

            // The result is marshalled back to the UI thread because _loading, _cache and
            // Invalidate are used only from there. A failed or missing read still clears _loading,
            // so a later paint retries.
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                _loading.Remove(path);
                if (data == null) return;
                try { _cache[path] = new Bitmap(data); Invalidate(); }
                catch { /* unreadable thumb → placeholder */ }
            });
        });
        return null;
    }

    private void EvictCache()
    {
        // The loop snapshots keys with ToList because entries are removed while iterating. If
        // visible paths alone exceed CacheCap, the cache stays over the cap.
        if (_cache.Count <= CacheCap) return;
        // Drop entries in key order until we're back under the cap. SKIP everything that
        // just painted (_visiblePaths) — evicting one of those mid-paint disposes the
        // bitmap under the grid and paints a white hole.
        foreach (var p in _cache.Keys.Where(k => !_visiblePaths.Contains(k)).ToList())
        {
            if (_cache.Count <= CacheCap) break;
            try { _cache[p].Dispose(); } catch { }
            _cache.Remove(p);
        }
    }

    /// <summary>Invalidate a single cached thumbnail — host calls after save.</summary>
    public void InvalidateThumbnail(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        if (_cache.TryGetValue(path, out var old))
        {
            try { old.Dispose(); } catch { }
            _cache.Remove(path);
        }
        // Clearing _loading lets the next paint start a new read; a read already running may still
        // land and overwrite the entry.
        _loading.Remove(path);   // allow a fresh async read
        Invalidate();
    }

    #endregion

    #region Input

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);

        // Right-click → context menu target. Right-click on a tile that wasn't
        // part of the current selection re-selects it alone; right-click inside
        // a multi-selection leaves it intact so the user can act on the whole
        // set.
        if (e.Buttons == MouseButtons.Alternate)
        {
            // Right-click on empty space or the add card does nothing and leaves e unhandled.
            int clicked = HitTest(e.Location);
            if (clicked >= 0)
            {
                e.Handled = true;
                if (!_selected.Contains(clicked))
                {
                    _selected.Clear();
                    _selected.Add(clicked);
                    _anchor = clicked;
                    Invalidate();
                    SelectionChanged?.Invoke(this, System.EventArgs.Empty);
                }
                TemplateContextRequested?.Invoke(this, _templates[clicked]);
            }
            return;
        }

        if (e.Buttons != MouseButtons.Primary) return;
        Focus(); // take keyboard focus on click
        e.Handled = true;

        // Add-card is its own click surface — fires AddRequested on mouse
        // down, bypassing the tile selection machinery.
        if (IsAddCardHit(e.Location))
        {
            AddRequested?.Invoke(this, System.EventArgs.Empty);
            return;
        }

        bool ctrl  = (e.Modifiers & Keys.Control) != 0;
        bool shift = (e.Modifiers & Keys.Shift) != 0;
        int hit    = HitTest(e.Location);

        if (hit >= 0)
        {
            // Record for click-vs-drag classification in OnMouseUp. Apply the
            // modifier effect right away so the modifier feels responsive.
            _pressIndex = hit;
            _pressPoint = e.Location;
            _pendingCollapse = false;
            if (ctrl)
            {
                // Remove returns false when the index was absent, so this one line toggles the
                // tile in or out.
                if (!_selected.Remove(hit)) _selected.Add(hit);
                _anchor = hit;
                _pressIndex = -1;
            }
            else if (shift && _anchor >= 0)
            {
                // Shift replaces the selection with the contiguous index range from anchor to hit;
                // the anchor stays put so repeated shift-clicks pivot on it.
                _selected.Clear();
                int start = System.Math.Min(_anchor, hit), end = System.Math.Max(_anchor, hit);
                for (int i = start; i <= end; i++) _selected.Add(i);
                _pressIndex = -1;
            }
            else
            {
                // Plain click on tile. If it's part of an existing multi
                // selection, defer the collapse to mouse-up — only collapses
                // on click (not drag), so multi-drag still works.
                if (_selected.Contains(hit) && _selected.Count > 1)
                    _pendingCollapse = true;
                else
                {
                    _selected.Clear();
                    _selected.Add(hit);
                }
                _anchor = hit;
            }
            // SelectionChanged fires on every tile press, even when the deferred collapse left the
            // set unchanged.
            _tooltipIndex = hit;
            Invalidate();
            SelectionChanged?.Invoke(this, System.EventArgs.Empty);
        }
        else
        {
            // Empty space drag → marquee select.
            _marquee = true;
            _tooltipIndex = -1;
            _marqueeStart = e.Location;
            _marqueeRect = new RectangleF(e.Location, new SizeF(0, 0));
            // With ctrl or shift the marquee adds to a copy of the existing selection; otherwise
            // it starts from empty.
            _marqueeBase = (ctrl || shift) ? new HashSet<int>(_selected) : new HashSet<int>();
            if (!ctrl && !shift && _selected.Count > 0)
            {
                _selected.Clear();
                SelectionChanged?.Invoke(this, System.EventArgs.Empty);
            }
            Invalidate();
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        // Add-card hover-color swap.
        if (e.Buttons == MouseButtons.None)
        {
            bool wasHover = _addHover;
            _addHover = IsAddCardHit(e.Location);
            if (_addHover != wasHover) Invalidate();
        }

        if (!_marquee)
        {
            // Once the pointer moves past the drag threshold from a press on a
            // selected tile, this is no longer a click: drop the deferred
            // collapse and the press so Mouse-Up does nothing.
            if (e.Buttons == MouseButtons.Primary && _pressIndex >= 0 && _selected.Contains(_pressIndex))
            {
                if (System.Math.Abs(e.Location.X - _pressPoint.X) > DragThreshold
                    || System.Math.Abs(e.Location.Y - _pressPoint.Y) > DragThreshold)
                {
                    // Real drag (not a click) — drop the deferred collapse.
                    _pendingCollapse = false;
                    _pressIndex = -1;
                }
            }
            return;
        }
        e.Handled = true;
        _marqueeRect = RectFromPoints(_marqueeStart, e.Location);
        // Only the cells the marquee could overlap.
        int r0 = System.Math.Max(0,            (int)((_marqueeRect.Top    - Pad) / RowStride));
        // r1 and c1 may pass the last cell; the index bounds check below filters those, and
        // Intersects drops cells only touched through a gap.
        int r1 = (int)((_marqueeRect.Bottom - Pad) / RowStride);
        int c0 = System.Math.Max(0,            (int)((_marqueeRect.Left   - Pad) / ColStride));
        int c1 = System.Math.Min(_cols - 1,    (int)((_marqueeRect.Right  - Pad) / ColStride));
        var next = new HashSet<int>(_marqueeBase!);
        for (int r = r0; r <= r1; r++)
            for (int c = c0; c <= c1; c++)
            {
                // Layout cells are converted to template indices, so the add card cell becomes -1
                // and is skipped.
                int idx = (r * _cols + c) - LeadCells;
                if (idx >= 0 && idx < _templates.Count && Intersects(ItemRect(idx), _marqueeRect))
                    next.Add(idx);
            }
        // SelectionChanged fires only when the marquee actually changes the set, not on every
        // move.
        if (!next.SetEquals(_selected))
        {
            _selected.Clear();
            foreach (var i in next) _selected.Add(i);
            SelectionChanged?.Invoke(this, System.EventArgs.Empty);
        }
        Invalidate();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        // Only the add-card hover color needs clearing.
        if (_addHover) { _addHover = false; Invalidate(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_marquee)
        {
            _marquee = false;
            _marqueeBase = null;
            Invalidate();
            return;
        }
        // _pressIndex may be stale and _pendingCollapse may be true here —
        // handle both before resetting state.
        int released = _pressIndex;
        // A deferred collapse happens only when the press was not turned into a drag in
        // OnMouseMove.
        if (_pendingCollapse && _pressIndex >= 0)
        {
            _selected.Clear();
            _selected.Add(_pressIndex);
            _anchor = _pressIndex;
            _tooltipIndex = _pressIndex;
            Invalidate();
            SelectionChanged?.Invoke(this, System.EventArgs.Empty);
        }
        // Releasing on the pressed tile activates it when single-click
        // activation is on.
        if (ActivateOnSingleClick && released >= 0 && released < _templates.Count)
            TemplateActivated?.Invoke(this, _templates[released]);
        _pressIndex = -1;
        _pendingCollapse = false;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Buttons != MouseButtons.Primary) return;
        int hit = HitTest(e.Location);
        if (hit < 0) return;
        e.Handled = true;
        // Preview tab on the right side.
        TemplatePreviewRequested?.Invoke(this, _templates[hit]);
    }

    private static RectangleF RectFromPoints(PointF a, PointF b) => new(
        System.Math.Min(a.X, b.X), System.Math.Min(a.Y, b.Y),
        System.Math.Abs(a.X - b.X), System.Math.Abs(a.Y - b.Y));

    #endregion

    #region Cleanup

    private void DisposeCache()
    {
        foreach (var bmp in _cache.Values)
        {
            try { bmp.Dispose(); } catch { }
        }
        _cache.Clear();
    }

    /// <summary>
    /// Bitmaps are released on unload as well as on Dispose; after an unload the cache refills from
    /// disk on the next paint.
    /// </summary>
    protected override void OnUnLoad(System.EventArgs e)
    {
        base.OnUnLoad(e);
        DisposeCache();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) DisposeCache();
        base.Dispose(disposing);
    }

    #endregion
}
