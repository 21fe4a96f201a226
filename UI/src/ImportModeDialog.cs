using Eto.Drawing;
using Eto.Forms;
using System;
using System.IO;
using System.Reflection;
using ShapeUI.Properties;

namespace UI
{
    /// <summary>
    /// Picker shown when a user imports a site. Shows image cards, one per
    /// import mode. Each card shows its embedded thumbnail and falls back to a
    /// flat colour block with the caption if the thumbnail cannot be loaded.
    /// </summary>
    public sealed class ImportModeDialog : Dialog<SiteImportMode?>
    {
        // Tile size for the picker. Each card has a fixed-size clickable
        // panel containing a square thumbnail, with a label underneath.
        private const int CardW = 184;   // button width  (thumb + padding)
        private const int CardH = 170;   // button height (thumb + padding + nothing else)
        private const int ThumbW = 148;
        private const int ThumbH = 148;

        public ImportModeDialog()
        {
            Title = "Select import mode";
            Resizable = false;
            Padding = new Padding(20);
            // Settings may be unavailable when the dialog opens, so any exception while reading
            // the colour falls back to white.
            BackgroundColor = TryGetColor(() => Settings.Instance.Colors.PopupBackgroundColor, Eto.Drawing.Colors.White);
            // Null means no mode was chosen; only a card click sets a value.
            Result = null;

            var row = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 14,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // The last argument is the card's fallback colour, used only when the thumbnail bitmap
            // cannot be converted.
            row.Items.Add(BuildCard(SiteImportMode.OSM, Resources.ImportPNG_2DOSM, "2D Site (Google Maps)", Eto.Drawing.Color.FromArgb(96, 110, 130, 255)));
            row.Items.Add(BuildCard(SiteImportMode.OSM3D, Resources.ImportPNG_3DOSM, "3D Context (OSM)", Eto.Drawing.Color.FromArgb(70, 130, 90, 255)));
            row.Items.Add(BuildCard(SiteImportMode.Google3D, Resources.ImportPNG_Satelite, "3D Photorealistic (Geolocation)", Eto.Drawing.Color.FromArgb(60, 95, 150, 255)));

            var layout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 12,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            layout.Items.Add(new Eto.Forms.Label
            {
                Text = "How do you want to import this site?",
                Font = SystemFonts.Bold(13),
                TextColor = TryGetColor(() => Settings.Instance.Colors.TextOnPopupMenuColor, Eto.Drawing.Colors.Black),
            });
            layout.Items.Add(row);
            Content = layout;

            // Hidden abort button; selection happens on card mouse-up.
            AbortButton = new Button { Visible = false };
            // Assigning AbortButton lets Escape close the dialog with a null result even though
            // the button is never shown.
            AbortButton.Click += (s, e) => { Result = null; Close(); };
        }

        /// <summary>
        /// Builds a single picker tile (clickable panel with hover state +
        /// thumbnail + label).
        /// </summary>
        private Control BuildCard(SiteImportMode mode, System.Drawing.Bitmap resourceBitmap, string caption, Eto.Drawing.Color fallback)
        {
            // Outer button container (accent layer + click target). Adds
            // padding around the thumbnail.
            const int outerPad = 10;          // breathing room inside the button
            // With ThumbW 148 and outerPad 10 this gives a 168 px square, so the thumbnail sits
            // inside a 10 px hover border.
            const int buttonSize = ThumbW + outerPad * 2;   // outer square

            // Square thumbnail at a fixed size.
            var image = new ImageView
            {
                Image = LoadThumb(resourceBitmap, fallback, caption),
                Size = new Size(ThumbW, ThumbH),
            };

            // Card button container — Panel with MouseUp completes the
            // press-and-release gesture for clicking the card. Hover state
            // tints the accent background.
            var imageButton = new Panel
            {
                Content = image,
                Size = new Size(buttonSize, buttonSize),
                Padding = new Padding(outerPad),
                Cursor = Cursors.Pointer,
                BackgroundColor = Eto.Drawing.Colors.Transparent,
                ToolTip = caption,
            };

            // Caption below the image button.
            var label = new Eto.Forms.Label
            {
                Text = caption,
                TextAlignment = TextAlignment.Center,
                Wrap = WrapMode.Word,
                Width = buttonSize,
                TextColor = TryGetColor(() => Settings.Instance.Colors.TextOnPopupMenuColor, Eto.Drawing.Colors.Black),
            };

            // Hover tint; transparent otherwise.
            var hover = Eto.Drawing.Color.FromArgb(217, 205, 186, 255);
            var normal = Eto.Drawing.Colors.Transparent;

            void SetHover(bool on)
            {
                // Only the outer panel is tinted; its padding is the visible hover ring around the
                // image.
                imageButton.BackgroundColor = on ? hover : normal;
            }

            // Mouse feedback fires on either the panel (most of the card)
            // or the thumbnail itself. Register handlers on both so the
            // hover state stays in sync in either case.
            imageButton.MouseEnter += (s, e) => SetHover(true);
            imageButton.MouseLeave += (s, e) => SetHover(false);
            // Closing on MouseUp rather than MouseDown means a press dragged off the card does not
            // pick a mode.
            imageButton.MouseUp += (s, e) => { Result = mode; Close(); };

            image.MouseEnter += (s, e) => SetHover(true);
            image.MouseLeave += (s, e) => SetHover(false);
            // The thumbnail gets its own handlers because a click over the image reaches the
            // ImageView, not the panel.
            image.MouseUp += (s, e) => { Result = mode; Close(); };

            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 8,
                Padding = new Padding(8),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items = { imageButton, label },
            };
        }

        private static string ThumbDir()
        {
            string dir;
            try
            {
                // Location can throw or be empty for assemblies loaded from memory, so the app
                // base directory is the fallback.
                dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
            catch
            {
                dir = AppDomain.CurrentDomain.BaseDirectory;
            }
            // A null directory becomes an empty string so Path.Combine returns a relative path
            // instead of throwing.
            return Path.Combine(dir ?? "", "Resources", "ModeThumbnails");
        }

        /// <summary>
        /// Converts the resource bitmap to a thumbnail, scaled to the thumbnail
        /// size if needed, or generates a flat colored block with a centered
        /// label as a fallback.
        /// </summary>
        private static Image LoadThumb(System.Drawing.Bitmap resourceBitmap, Eto.Drawing.Color fallback, string caption)
        {
            // Convert GDI+ → Eto via an in-memory PNG round-trip.
            try
            {
                if (resourceBitmap != null)
                {
                    using (var ms = new System.IO.MemoryStream())
                    {
                        resourceBitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        // The stream must be rewound after Save, or Eto reads from its end and
                        // finds no image.
                        ms.Position = 0;
                        var direct = new Eto.Drawing.Bitmap(ms);
                        if (direct.Width != ThumbW || direct.Height != ThumbH)
                        {
                            // Any size other than 148 by 148 is rescaled so every card thumbnail
                            // has the same dimensions.
                            return new Eto.Drawing.Bitmap(direct, ThumbW, ThumbH, Eto.Drawing.ImageInterpolation.High);
                        }
                        return direct;
                    }
                }
            }
            catch
            {
                // fall through to fallback
            }

            // Fallback: flat color block with centered caption.
            // Inner inset gives the fallback some breathing room before the
            // colour block touches the card border.
            var bitmap = new Bitmap(ThumbW, ThumbH, PixelFormat.Format32bppRgba);
            using (var g = new Eto.Drawing.Graphics(bitmap))
            {
                g.Clear(fallback);
                // The inner block is 85 percent of each fallback channel, for example 96,110,130
                // becomes 81,93,110, a slightly darker inset.
                var inner = Eto.Drawing.Color.FromArgb(
                    (int)(fallback.Rb * 0.85f),
                    (int)(fallback.Gb * 0.85f),
                    (int)(fallback.Bb * 0.85f),
                    255);
                // The 6 px inset on each side of the 148 px thumbnail leaves a 136 px square.
                g.FillRectangle(inner, 6, 6, 136, 136);
                var font = SystemFonts.Bold(11);
                var size = g.MeasureString(font, caption);
                // The caption is centred by halving the leftover space; a caption wider than 148
                // px gives a negative x and is clipped.
                g.DrawText(font, Eto.Drawing.Colors.White, (ThumbW - size.Width) / 2f, (ThumbH - size.Height) / 2f, caption);
            }
            return bitmap;
        }

        private static Eto.Drawing.Color TryGetColor(Func<Eto.Drawing.Color> getter, Eto.Drawing.Color fallback)
        {
            // Any exception from the getter, including Settings not being ready, returns the
            // fallback colour.
            try { return getter(); } catch { return fallback; }
        }

        private void CancelSelection(object s, EventArgs e)
        {
            Result = null;
            Close();
        }

    }
}
