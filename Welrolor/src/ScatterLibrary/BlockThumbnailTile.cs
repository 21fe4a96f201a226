/*
 * Paints one fixed-size tile showing a block thumbnail loaded from disk, or a grey "?" placeholder
 * when no image can be loaded, with the block name centred in a label strip beneath it and a round
 * delete button in the image's top-right corner. The bitmap is loaded in the constructor and
 * replaced by ReloadImage, and it is released before each reload, on unload and on dispose.
 * OnPaint stores the delete button's rectangle each time it draws, and the mouse handlers test
 * against that stored rectangle. A primary click inside it raises DeleteRequested, and the tile
 * leaves removing itself to whoever handles that event.
 */
using Eto.Drawing;
using Eto.Forms;
using System;
using System.IO;

namespace Welrolor.ScatterLibrary
{
    //A block thumbnail with its name label beneath and a hover delete button in the top-right corner
    public class BlockThumbnailTile : Drawable
    {
        private const int DefaultTileSize = 100;
        private const int LabelHeight = 22;
        private const int DeleteSize = 18;
        private const int DeletePadding = 4;
        private const float DeletePenThickness = 1.5f;

        private Bitmap _bitmap;
        private readonly string _name;
        private readonly int _imageSize;
        private RectangleF _deleteHotRect;
        private bool _hoveringDelete;

        public event EventHandler DeleteRequested;

        public BlockThumbnailTile(string thumbnailPath, string blockDefinitionName, int tileSize = DefaultTileSize)
        {
            _name = blockDefinitionName ?? string.Empty;
            _imageSize = tileSize;

            Width = tileSize;
            // The label strip is added below a square image, so the default tile is 100 wide by
            // 122 high.
            Height = tileSize + LabelHeight;

            LoadBitmap(thumbnailPath);
        }

        //Swaps the displayed thumbnail without rebuilding the tile
        public void ReloadImage(string thumbnailPath)
        {
            // The old bitmap is freed first, so a new path that fails to load leaves the
            // placeholder showing, not the previous image.
            DisposeBitmap();
            LoadBitmap(thumbnailPath);
            Invalidate();
        }

        private void LoadBitmap(string path)
        {
            // A null, empty or missing path leaves _bitmap null, which OnPaint draws as the
            // placeholder.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                _bitmap = null;
                return;
            }

            // An unreadable or non-image file also falls back to the placeholder instead of
            // throwing out of the constructor.
            try
            {
                _bitmap = new Bitmap(path);
            }
            catch
            {
                _bitmap = null;
            }
        }

        private void DisposeBitmap()
        {
            try { _bitmap?.Dispose(); } catch { /*ignore on Mono teardown*/ }
            _bitmap = null;
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);

            var gfx = pe.Graphics;
            var imageRect = new RectangleF(0, 0, _imageSize, _imageSize);

            if (_bitmap != null)
            {
                gfx.DrawImage(_bitmap, imageRect);
            }
            else
            {
                //Placeholder for a block with no thumbnail
                gfx.FillRectangle(Color.FromArgb(60, 60, 60), imageRect);

                var glyphFont = SystemFonts.Default(16);
                const string glyph = "?";
                var glyphSize = gfx.MeasureString(glyphFont, glyph);
                gfx.DrawText(glyphFont, Color.FromArgb(180, 180, 180),
                    imageRect.X + (imageRect.Width - glyphSize.Width) / 2,
                    imageRect.Y + (imageRect.Height - glyphSize.Height) / 2,
                    glyph);
            }

            var nameFont = SystemFonts.Default(9);
            // Four pixels narrower than the tile, so a truncated name keeps a small margin on each
            // side.
            var displayName = TruncateToFit(gfx, nameFont, _name, _imageSize - 4);
            var nameSize = gfx.MeasureString(nameFont, displayName);
            var labelRect = new RectangleF(0, _imageSize, _imageSize, LabelHeight);

            gfx.DrawText(nameFont, Color.FromArgb(40, 40, 40),
                labelRect.X + (labelRect.Width - nameSize.Width) / 2,
                labelRect.Y + (labelRect.Height - nameSize.Height) / 2,
                displayName);

            //Drawn last so it sits on top of the thumbnail, in the top-right corner
            _deleteHotRect = new RectangleF(_imageSize - DeleteSize - DeletePadding, DeletePadding, DeleteSize, DeleteSize);

            // For a 100 px tile the rectangle set above spans x 78 to 96 and y 4 to 22; it fills
            // red while hovered and translucent black otherwise.
            var deleteFill = _hoveringDelete ? Color.FromArgb(220, 60, 60) : Color.FromArgb(0, 0, 0, 160);
            gfx.FillEllipse(deleteFill, _deleteHotRect);

            // A 5 px inset on the 18 px circle draws the cross 8 px wide.
            var inset = 5f;
            using (var pen = new Pen(Eto.Drawing.Colors.White, DeletePenThickness))
            {
                gfx.DrawLine(pen,
                    _deleteHotRect.X + inset, _deleteHotRect.Y + inset,
                    _deleteHotRect.Right - inset, _deleteHotRect.Bottom - inset);
                gfx.DrawLine(pen,
                    _deleteHotRect.Right - inset, _deleteHotRect.Y + inset,
                    _deleteHotRect.X + inset, _deleteHotRect.Bottom - inset);
            }
        }

        //Eto has no built-in text ellipsis, so width is measured one trailing character at a time
        private static string TruncateToFit(Graphics g, Font font, string text, float maxWidth)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            if (g.MeasureString(font, text).Width <= maxWidth) return text;

            var candidate = text;
            // Trailing characters are dropped one at a time until the text plus "..." fits; if
            // even "..." alone is too wide, the loop empties the text and just "..." is returned.
            while (candidate.Length > 0 && g.MeasureString(font, candidate + "...").Width > maxWidth)
            {
                candidate = candidate.Substring(0, candidate.Length - 1);
            }
            return candidate.Length == 0 ? "..." : candidate + "...";
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            var wasHovering = _hoveringDelete;
            _hoveringDelete = _deleteHotRect.Contains(e.Location);
            // Repaints only when the hover state flips, not on every move.
            if (wasHovering != _hoveringDelete) Invalidate();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            if (_hoveringDelete)
            {
                _hoveringDelete = false;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // Other buttons and clicks outside the delete circle are left unhandled for the base
            // control.
            if (e.Buttons != MouseButtons.Primary) return;
            if (!_deleteHotRect.Contains(e.Location)) return;

            e.Handled = true;
            DeleteRequested?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);
            // After unloading, the tile paints the placeholder until ReloadImage is called again.
            DisposeBitmap();
        }

        protected override void Dispose(bool disposing)
        {
            // The bitmap is freed only on an explicit dispose, not from a finalizer.
            if (disposing) DisposeBitmap();
            base.Dispose(disposing);
        }
    }
}
