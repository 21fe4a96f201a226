/*
 * Draws a clickable button that can toggle, hosts an image or any control, and paints its own
 * background in one of several shapes. Its on/off state lives in a BooleanBinding. A
 * primary-button release flips that state, and the PropertyChanged handler then swaps the active
 * or default image and recomputes the colour. OnPaint fills the shape with _backgroundColor,
 * scaled by _buttonOpacity. The mouse handlers keep _mouseDown, _dragging and IsHovered in step
 * and pick the hover, pressed or base colour, while FadesAway animates the "opacity" key to zero
 * and then closes the parent popup; during that animation every mouse handler returns at once.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using PointF = Eto.Drawing.PointF;
using Size = Eto.Drawing.Size;

namespace UI
{
    /// <summary>
    /// AnimatedControlBase runs named animations and reports each step to UpdateAnimatedValue; only
    /// the "opacity" key is acted on here.
    /// </summary>
    public class CustomButton : AnimatedControlBase
    {
        public bool HasSideBar;
        public bool IsHovered;
        /// <summary>
        /// Clicked runs after a primary release that toggled the binding, and RightClicked after an
        /// alternate release; neither runs unless the press also started on this button.
        /// </summary>
        public Action<CustomButton> Clicked;
        public Action<CustomButton> RightClicked;
        public Color BackgroundColor;
        public Color HoverColor;
        public Color PressedColor;
        public Color HighlightColor;
        public Color BorderColor;
        public Color SidebarColor;
        /// <summary>
        /// Holds the most recent move event, stored by OnMouseMove.
        /// </summary>
        public MouseEventArgs MouseEventArgs;

        /// <summary>
        /// Set by OnMouseDown and cleared by enter, leave and up, so a release only counts as a
        /// click when the press began here.
        /// </summary>
        private bool _mouseDown;
        /// <summary>
        /// True only while the primary button is held after a press on this button; OnMouseLeave
        /// then keeps the current colour and OnPaint keeps the grip visible.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// The colour OnPaint actually fills; SetBackgroundColor computes it, while Hover and
        /// OnMouseDown overwrite it directly.
        /// </summary>
        private Color _backgroundColor;
        /// <summary>
        /// The content that DrawGraphics centres in the layout; toggling can replace it with the
        /// active or default image.
        /// </summary>
        private Control _control;
        private float _sideBarWidth = 5f;
        /// <summary>
        /// Read from settings once, when the instance is created.
        /// </summary>
        private float _borderRadius = Settings.Instance.General.ButtonCornerRadius;
        private int _leftPadding;
        /// <summary>
        /// Multiplies the alpha of the fill and border in OnPaint; it stays at 1 until the fade
        /// animation lowers it.
        /// </summary>
        private double _buttonOpacity = 1.0d;
        /// <summary>
        /// Animation key shared by FadesAway, UpdateAnimatedValue, the finish handler and the mouse
        /// guards.
        /// </summary>
        private const string _fadeout = "opacity";
        /// <summary>
        /// Captured by FadesAway so the finish handler knows which popup to close.
        /// </summary>
        private Popup _parentPopup;

        public VisualStyle ButtonStyle { get; set; }
        public BooleanBinding DataBinding { get; set; }
        public Popup Tooltip { get; set; }

        internal Control ActiveImage { get; set; }
        internal Control DefaultImage { get; set; }
        internal IconGetter ActiveImageGetter { get; set; }
        internal IconGetter DefaultImageGetter { get; set; }

        public bool IsToggle { get; set; }
        public bool HasGrip { get; set; }
        public bool ToggleBackgroundColor { get; set; }
        public bool DisableHover { get; set; }
        public int CustomHeight { get; set; }

        public string TooltipText { get; set; }

        public PopupPosition TooltipPosition { get; set; } = PopupPosition.TopCenter;

        public Point TooltipOffset { get; set; } = new Point(0, -2);
        public bool TooltipDocked { get; set; } = true;
        /// <summary>
        /// Static, so it is shared by every button; it is also the lowest delay ShowTooltip lets a
        /// custom Tooltip popup have.
        /// </summary>
        public static float TooltipDelay = 0.35f;

        /// <summary>
        /// Wraps the icon in an ImageView; with a null getter the view starts with no image.
        /// </summary>
        public CustomButton(IconGetter iconGetter, BooleanBinding binding = null) : base()
        {
            DefaultImageGetter = iconGetter;
            _control = new ImageView
            {
                Image = (Image)DefaultImageGetter?.GetIcon(),
                Size = new Size(-1, -1),
            };
            InitializeControl(binding);
        }

        public CustomButton(Control control, BooleanBinding binding = null) : base()
        {
            _control = control;
            InitializeControl(binding);
        }

        /// <summary>
        /// ButtonStyle is set to RoundedRectangle just before BackgroundColor is picked, so
        /// BackgroundColor starts as the configured button colour. Changing ButtonStyle later does
        /// not recompute it.
        /// </summary>
        public void InitializeControl(BooleanBinding binding = null)
        {
            DataBinding = binding ?? new BooleanBinding();
            ButtonStyle = VisualStyle.RoundedRectangle;
            BackgroundColor = (ButtonStyle == VisualStyle.Rectangle) ? Eto.Drawing.Colors.Transparent : Settings.Instance.Colors.ButtonColor;
            InitializeEvents();
        }

        public void InitializeEvents()
        {
            // Removing before adding keeps exactly one subscription, even though OnLoad calls this
            // again after OnUnLoad has detached it.
            DataBinding.PropertyChanged -= DataBinding_PropertyChanged;
            DataBinding.PropertyChanged += DataBinding_PropertyChanged;
        }

        /// <summary>
        /// Only changes to Active react. Setting Content to null is what lets DrawGraphics rebuild
        /// the layout with the swapped image, since it returns early while Content is set.
        /// </summary>
        private void DataBinding_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DataBinding.Active))
            {
                if (ActiveImageGetter != null)
                {
                    _control = (Image)((DataBinding.Active) ? ActiveImageGetter.GetIcon() : DefaultImageGetter.GetIcon());
                    Content = null;
                    DrawGraphics();
                }
                else if (ActiveImage != null)
                {
                    _control = (DataBinding.Active) ? ActiveImage : DefaultImage;
                    Content = null;
                    DrawGraphics();
                }

                // The colour is recomputed even when no image pair is configured, so a pure toggle
                // still shows its highlight.
                SetBackgroundColor();
                base.Invalidate();
            }
        }

        /// <summary>
        /// Worked case: with DisableHover false, Active true, ToggleBackgroundColor true and
        /// IsHovered true, the result is CalculateHoverColor(HighlightColor). With
        /// ToggleBackgroundColor false, the same state gives HoverColor whether or not Active is
        /// set.
        /// </summary>
        public void SetBackgroundColor()
        {
            // With hover disabled, IsHovered is ignored and only the base or highlight colour is
            // chosen.
            if (DisableHover)
            {
                _backgroundColor = (DataBinding.Active && ToggleBackgroundColor) ? HighlightColor : BackgroundColor;
                return;
            }

            // When toggled and ToggleBackgroundColor is set, the highlight colour is used, and
            // hover derives a variant of it. Otherwise the plain background and hover colours
            // apply. DisableHover keeps the base colour and skips the hover variant.
            _backgroundColor = (DataBinding.Active && ToggleBackgroundColor) ? HighlightColor : BackgroundColor;

            if (IsHovered)
            {
                _backgroundColor = (DataBinding.Active && ToggleBackgroundColor) ? Colors.CalculateHoverColor(HighlightColor) : HoverColor;
            }
        }

        /// <summary>
        /// Adds to the current padding rather than replacing it, e.g. 4 then +6 gives 10.
        /// DrawGraphics reads it only when it builds a new layout.
        /// </summary>
        public void AdjustPadding(int offset)
        {
            _leftPadding += offset;
        }


        /// <summary>
        /// Clears any drag left from before and re-subscribes to the binding, which OnUnLoad
        /// detached.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            _dragging = false;
            InitializeEvents();
            base.OnLoad(e);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Resize();
        }

        /// <summary>
        /// Rectangle styles fix only the height and leave the width to the layout, while circle
        /// styles become square. A CustomHeight of 0 means the height comes from settings. A
        /// control with no positive size gets the style's default icon size.
        /// </summary>
        public void Resize()
        {
            switch (ButtonStyle)
            {
                case VisualStyle.Rectangle:
                case VisualStyle.RoundedRectangle:
                    Height = CustomHeight == 0 ? Settings.Instance.General.ButtonHeight : CustomHeight;
                    break;
                case VisualStyle.LargeCircle:
                    if (CustomHeight == 0) Width = Height = Settings.Instance.General.LargeButtonHeight;
                    else Width = Height = CustomHeight;
                    if (_control.Height <= 0 || _control.Width <= 0)
                        _control.Width = _control.Height = Settings.Instance.General.NormalIconHeight;
                    break;
                case VisualStyle.Circle:
                    if (CustomHeight == 0) Width = Height = Settings.Instance.General.ButtonHeight;
                    else Width = Height = CustomHeight;
                    if (_control.Height <= 0 || _control.Width <= 0)
                        _control.Width = _control.Height = Settings.Instance.General.SmallIconHeight;
                    break;
            }

            DrawGraphics();
        }

        /// <summary>
        /// Skipped while fading so the content stays where FadesAway placed it. Once Content exists
        /// it also returns, so any rebuild needs Content set to null first.
        /// </summary>
        private void DrawGraphics()
        {
            if (IsAnimationActive(_fadeout)) return;

            if (Content != null)
            {
                return;
            }

            // An icon getter pair takes precedence over a control pair when both are set.
            if (ActiveImageGetter != null)
            {
                _control = (Image)((DataBinding.Active) ? ActiveImageGetter.GetIcon() : DefaultImageGetter.GetIcon());
            }
            else if (ActiveImage != null)
            {
                _control = (DataBinding.Active) ? ActiveImage : DefaultImage;
            }

            // With HasGrip the left padding also clears the grip area, e.g. _leftPadding 4 and a
            // DraggableLayoutOffset of 10 give 14.
            var layout = new DynamicLayout
            {
                Padding = new Padding(
                    HasGrip ? _leftPadding + Settings.Instance.General.DraggableLayoutOffset : _leftPadding,
                    0, 0, 0)
            };

            switch (ButtonStyle)
            {
                // The styles that name a role (None, Button, Primary ...) hold their content as a
                // rectangle does; without this their label or icon was never laid out.
                case VisualStyle.Rectangle:
                case VisualStyle.RoundedRectangle:
                default:
                    layout.BeginVertical();
                    layout.AddSpace();
                    layout.BeginHorizontal();
                    layout.AddSpace();
                    layout.Add(_control);
                    layout.AddSpace();
                    layout.EndHorizontal();
                    layout.AddSpace();
                    break;
                // Circles add the control directly, with no spacer rows or columns around it.
                case VisualStyle.LargeCircle:
                case VisualStyle.Circle:
                    layout.Add(_control, null, false);
                    break;
            }

            Content = layout;
            // The new layout is followed by a colour refresh so the toggle state is shown at once.
            SetBackgroundColor();
            base.Invalidate();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Restores full opacity for the fill and border when the button is shown again after a
            // fade.
            _buttonOpacity = 1.0d;
        }

        /// <summary>
        /// Does nothing unless some ancestor is a Popup. The button is moved into a PixelLayout at
        /// the same on-screen spot, and the popup's content is replaced so only the fading button
        /// remains.
        /// </summary>
        public void FadesAway()
        {
            var popup = Parents.Where(x => x is Popup).FirstOrDefault() as Popup;
            if (popup != null)
            {
                _parentPopup = popup;

                if (_parentPopup.HasShadow)
                {
                    _parentPopup.Style = "RemoveShadow";

                }

                var layout = new PixelLayout();
                Size = Size;
                layout.Size = popup.Size;

                // The position is found before the popup's content is replaced, because the
                // calculation walks the current Parent layout and screen coordinates.
                layout.Add(this, new Point(FindTrueTopLeftPointInControl(popup)));

                // A fade already running is not restarted by a repeated call.
                if (!IsAnimationActive(_fadeout))
                {
                    InitializeAnimation(_fadeout, 1.0d, 0.00d);
                }

                popup.Content = layout;
                AnimationDuration = 250;
                // Removing before adding keeps a single finish handler across repeated calls.
                AnimationFinished -= Fadeout_AnimationFinished;
                AnimationFinished += Fadeout_AnimationFinished;
            }
        }

        /// <summary>
        /// Detaches on the first finished animation of any key, but closes the popup only when that
        /// key is the fade.
        /// </summary>
        void Fadeout_AnimationFinished(object sender, string key)
        {
            AnimationFinished -= Fadeout_AnimationFinished;

            if (key == _fadeout)
            {
                _parentPopup?.Close();
            }
        }

        /// <summary>
        /// Uses HoverColor even for a highlighted toggle and does not set IsHovered, so the next
        /// SetBackgroundColor call can replace it.
        /// </summary>
        public void Hover()
        {
            if (!DisableHover)
            {
                _backgroundColor = HoverColor;
                Invalidate();
            }
        }

        /// <summary>
        /// Clears press and drag state and restores the computed colour, e.g. after a press that
        /// never got its release.
        /// </summary>
        public void ResetState()
        {
            _dragging = false;
            _mouseDown = false;
            SetBackgroundColor();
            base.Invalidate();
        }

        /// <summary>
        /// Each fade step sets the alpha of the control's children: label text colour, image view
        /// images and SolidColor opacity. It also stores the value that OnPaint uses for the fill.
        /// </summary>
        protected override void UpdateAnimatedValue(string propertyKey, double newValue)
        {
            if (propertyKey == _fadeout)
            {
                _buttonOpacity = newValue;

                foreach (var child in Children)
                {
                    if (child is Label label)
                    {
                        label.TextColor = label.TextColor.SetOpacity(_buttonOpacity);
                    }
                    else if (child is ImageView imageView)
                    {
                        var image = imageView.Image;
                        // ChangeIconOpacity takes the image by ref and may replace it, so the
                        // result is assigned back to the view.
                        Colors.ChangeIconOpacity(ref image, _buttonOpacity);
                        imageView.Image = image;
                    }
                    else if (child is SolidColor sc)
                    {
                        sc.Opacity = _buttonOpacity;
                    }
                }

                base.Invalidate();
            }
        }


        /// <summary>
        /// Entering clears any stale press or drag, so a press that began elsewhere cannot complete
        /// as a click here.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            if (IsAnimationActive(_fadeout))
            {
                return;
            }
            IsHovered = true;
            _mouseDown = false;
            _dragging = false;
            SetBackgroundColor();
            base.Invalidate();
            ShowTooltip();
            base.OnMouseEnter(e);
        }

        /// <summary>
        /// Text in TooltipText uses the shared tooltip and takes precedence over a custom Tooltip
        /// popup. A closed or disposed popup is ignored.
        /// </summary>
        private void ShowTooltip()
        {
            if (!string.IsNullOrEmpty(TooltipText))
            {
                Popup.ShowSharedToolTip(this, TooltipText, TooltipPosition, TooltipOffset, TooltipDelay, TooltipDocked);
                return;
            }

            var popup = Tooltip;
            if (popup == null || popup.IsDisposed || popup.WasClosed) return;
            // Only raises the delay, e.g. a popup delay of 0.1 becomes 0.35, while 0.5 is left
            // alone.
            if (popup.Delay < TooltipDelay) popup.Delay = TooltipDelay;
            popup.Show(true);
        }

        private void HideTooltip()
        {
            if (!string.IsNullOrEmpty(TooltipText))
            {
                Popup.HideSharedToolTip(this);
                return;
            }

            var popup = Tooltip;
            if (popup == null || popup.IsDisposed || popup.WasClosed) return;
            popup.Hide(false);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            if (IsAnimationActive(_fadeout))
            {
                return;
            }
            _mouseDown = false;
            IsHovered = false;
            // While dragging, the pressed colour is kept after leaving.
            if (!_dragging)
            {
                SetBackgroundColor();
                base.Invalidate();
            }

            HideTooltip();
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// A release with no press on this button only restores the colour. Otherwise, a primary
        /// release flips Active (false to true, for example), recomputes the colour and runs
        /// Clicked. An alternate release runs RightClicked instead and returns before
        /// base.OnMouseUp.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (IsAnimationActive(_fadeout))
            {
                return;
            }
            if (!_mouseDown)
            {
                SetBackgroundColor();
                base.Invalidate();

                return;
            }

            _mouseDown = false;
            _dragging = false;
            IsHovered = true;

            if (e.Buttons == MouseButtons.Alternate && IsHovered)
            {
                RightClicked?.Invoke(this);
                return;
            }

            if (e.Buttons == MouseButtons.Primary && IsHovered)
            {
                // A frozen binding ignores the click and also skips base.OnMouseUp.
                if (DataBinding.Frozen) return;

                DataBinding.Active = !(DataBinding.Active);

                SetBackgroundColor();
                base.Invalidate();
                Clicked?.Invoke(this);
                e.Handled = true;
            }

            base.OnMouseUp(e);
        }

        /// <summary>
        /// Marks the event handled, hides the tooltip and shows PressedColor unless hover is
        /// disabled; the toggle itself waits for the release.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (IsAnimationActive(_fadeout))
            {
                return;
            }
            _mouseDown = true;
            e.Handled = true;
            HideTooltip();
            if (!DisableHover)
            {
                _backgroundColor = PressedColor;
                base.Invalidate();
            }

            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            MouseEventArgs = e;
            base.OnMouseMove(e);
            // Computed after the base handler, from this move's button state and the press flag.
            _dragging = e.Buttons == MouseButtons.Primary && _mouseDown;
        }

        /// <summary>
        /// The shape fill and border both use _buttonOpacity. The sidebar and grip are drawn
        /// afterwards at full opacity, on top of the shape.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var borderThickness = 1f;

            switch (ButtonStyle)
            {
                case VisualStyle.LargeCircle:
                case VisualStyle.Circle:
                    // Example: a 40×32 button centres at (20.2, 16) with a diameter of 31, the
                    // smaller side minus 1, so the ellipse fits the shorter dimension.
                    var centerPoint = new PointF((Width / 2.0f) + 0.2f, Height / 2.0f);
                    var offset = Width < Height ? Width - 1 : Height - 1;
                    var rect = Painting.CreateRectangleFromCenter(centerPoint, offset, offset);
                    e.Graphics.FillEllipse(_backgroundColor.SetOpacity(_buttonOpacity), rect);

                    // The border is drawn only when BorderColor differs from transparent black,
                    // the value an unassigned Color field holds.
                    if (BorderColor != Color.FromArgb(0, 0, 0, 0))
                    {
                        e.Graphics.DrawEllipse(BorderColor.SetOpacity(_buttonOpacity), rect);
                    }
                    break;
                case VisualStyle.Rectangle:
                    e.Graphics.FillRectangle(
                        _backgroundColor.SetOpacity(_buttonOpacity),
                        0, 0, Width, Height);

                    if (BorderColor != Color.FromArgb(0, 0, 0, 0))
                    {
                        e.Graphics.DrawRectangle(
                            BorderColor.SetOpacity(_buttonOpacity),
                            0, 0, Width - borderThickness, Height - borderThickness);
                    }
                    break;
                case VisualStyle.RoundedRectangle:
                    var path = GraphicsPath.GetRoundRect(new RectangleF(0, 0, Width, Height), _borderRadius);
                    // The border path is one unit smaller so the right and bottom strokes stay
                    // inside the control.
                    var borderPath = GraphicsPath.GetRoundRect(new RectangleF(0, 0, Width - borderThickness, Height - borderThickness), _borderRadius);

                    e.Graphics.FillPath(_backgroundColor.SetOpacity(_buttonOpacity), path);

                    if (BorderColor != Color.FromArgb(0, 0, 0, 0))
                    {
                        e.Graphics.DrawPath(BorderColor.SetOpacity(_buttonOpacity), borderPath);
                    }

                    break;
            }

            if (HasSideBar)
            {
                // With a grip, the sidebar starts after the grip offset so the two do not overlap.
                var rect = new RectangleF(HasGrip ? Settings.Instance.General.DraggableLayoutOffset : 0, 0, _sideBarWidth, Height);
                e.Graphics.FillRectangle(SidebarColor, rect);
            }

            if (HasGrip)
            {
                if (IsHovered || _dragging)
                {
                    // The grip shows only while hovered or dragging, sized to the grid row height
                    // minus 4.
                    var iconHeight = Settings.Instance.General.GridRowHeight - 4;
                    e.Graphics.DrawImage(Settings.Instance.Icons.Grip, 1, 1, iconHeight, iconHeight);
                }
            }
        }

        /// <summary>
        /// Mirrors the Dispose cleanup; OnLoad re-subscribes if the control is loaded again.
        /// </summary>
        protected override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);
            Popup.HideSharedToolTip(this);
            Tooltip?.Close();
            Tooltip = null;
            DataBinding.PropertyChanged -= DataBinding_PropertyChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Popup.HideSharedToolTip(this);
                Tooltip?.Close();
                Tooltip = null;
                DataBinding.PropertyChanged -= DataBinding_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Finds the button's row in the tables of its DynamicLayout parent and uses half that
        /// table's vertical spacing as an upward shift. A shadowed popup adds ShadowPadding on both
        /// axes, e.g. spacing 6 and padding 8 give (-8, -11). That point is then mapped from this
        /// control through the screen into parentControl's coordinates.
        /// </summary>
        private PointF FindTrueTopLeftPointInControl(Eto.Forms.Control parentControl)
        {
            float spacingHalf = 0f;
            float paddingHalf = 0f;

            if (Parent is DynamicLayout layout)
            {
                foreach (var row in layout.Rows)
                {
                    for (int i = 0; i < row.Count; i++)
                    {
                        if (row[i] is DynamicTable table)
                        {
                            for (int j = 1; j < table.Rows.Count; j++)
                            {
                                if (table.Rows[j].Count() > 0)
                                {
                                    if (table.Rows[j][0] is DynamicControl control)
                                    {
                                        if (control.Control is CustomButton c)
                                        {
                                            if (c == this)
                                            {
                                                if (table.Spacing == null) break;

                                                spacingHalf = table.Spacing.Value.Height / 2.0f;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The shadow correction applies only when the parent is a DynamicLayout, since it
                // sits inside that check.
                if (parentControl is Popup popup)
                {
                    if (popup.HasShadow)
                    {
                        spacingHalf += Settings.Instance.General.ShadowPadding;
                        paddingHalf = Settings.Instance.General.ShadowPadding;
                    }
                }
            }

            return parentControl.PointFromScreen(PointToScreen(new PointF(-paddingHalf, -spacingHalf)));
        }

        /// <summary>
        /// Keeps each source pixel's alpha but replaces its colour with the tint, giving a
        /// one-colour silhouette. The returned bitmap belongs to the caller; the temporary copy of
        /// the source is disposed here.
        /// </summary>
        public static Image TintImage(Image source, Color tint)
        {
            var tintedImage = new Bitmap(source.Size, PixelFormat.Format32bppRgba);

            using (var sourceBitmap = new Bitmap(source))
            using (var sourceData = sourceBitmap.Lock())
            using (var destData = tintedImage.Lock())
            {
                for (var y = 0; y < tintedImage.Height; y++)
                {
                    for (var x = 0; x < tintedImage.Width; x++)
                    {
                        var pixel = sourceData.GetPixel(x, y);
                        destData.SetPixel(x, y, new Color(tint, pixel.A));
                    }
                }
            }

            return tintedImage;
        }

        /// <summary>
        /// Center adds a spacer on both sides of the icon and label, Right only before them and
        /// Left only after them. iconColor tints the icon. A buttonColor sets the background;
        /// without one, the background is transparent and the hover colour is the lightest
        /// highlight.
        /// </summary>
        public static CustomButton CreateButtonWithIconAndLabel(Image icon, string text, HorizontalAlignment horizontalAlignment, Action<CustomButton> clickAction, int width = -1, Color? iconColor = null, Color? buttonColor = null)
        {
            var layout = new DynamicLayout()
            {
                Padding = new Padding(5, 0),
                Spacing = new Size(5, 0)
            };

            layout.BeginHorizontal();
            var color = buttonColor.HasValue ? buttonColor : Eto.Drawing.Colors.Transparent;
            if (horizontalAlignment == HorizontalAlignment.Center || horizontalAlignment == HorizontalAlignment.Right) layout.AddSpace();
            var image = iconColor.HasValue ? CustomButton.TintImage(icon, iconColor.Value) : icon;
            layout.Add(new ImageView
            {
                Image = image,
                Size = new Size(Settings.Instance.General.NormalIconHeight, Settings.Instance.General.NormalIconHeight)
            }, false);
            layout.Add(new LabelBuilder(text)
                   .SetAutomaticWidth()
                   .SetTextColor(Settings.Instance.Colors.TextOnPopupMenuColor)
                   .SetTextAlignment(TextAlignment.Left)
                   .Build(), false);
            if (horizontalAlignment == HorizontalAlignment.Center || horizontalAlignment == HorizontalAlignment.Left) layout.AddSpace();

            var button = new CustomButtonBuilder(layout);
            if (buttonColor.HasValue)
            {
                button = button.SetBackgroundColor(color.Value);
            }
            else
            {
                button = button
                .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                .SetHoverColor(Settings.Instance.Colors.HighlightColorLightest);
            }

            var buttonControl = button.SetClickAction(clickAction).Build();
            buttonControl.Width = width;
            return buttonControl;
        }

        /// <summary>
        /// Same layout as the other overload, with no tint, but bound to the given binding and
        /// built in toggle mode, so clicks flip its Active state.
        /// </summary>
        public static CustomButton CreateButtonWithIconAndLabel(Image icon, string text, HorizontalAlignment horizontalAlignment, Action<CustomButton> clickAction, BooleanBinding booleanBinding, int width = -1)
        {
            var layout = new DynamicLayout()
            {
                Padding = new Padding(5, 0),
                Spacing = new Size(5, 0)
            };

            layout.BeginHorizontal();
            if (horizontalAlignment == HorizontalAlignment.Center || horizontalAlignment == HorizontalAlignment.Right) layout.AddSpace();
            layout.Add(new ImageView
            {
                Image = icon,
                Size = new Size(Settings.Instance.General.NormalIconHeight, Settings.Instance.General.NormalIconHeight)
            }, false);
            layout.Add(new LabelBuilder(text)
                   .SetAutomaticWidth()
                   .SetTextColor(Settings.Instance.Colors.TextOnPopupMenuColor)
                   .SetTextAlignment(TextAlignment.Left)
                   .Build(), false);
            if (horizontalAlignment == HorizontalAlignment.Center || horizontalAlignment == HorizontalAlignment.Left) layout.AddSpace();

            var button = new CustomButtonBuilder(layout, booleanBinding)
            .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
            .SetHoverColor(Settings.Instance.Colors.HighlightColorLightest)
            .SetClickAction(clickAction).EnableToggleMode(true)
            .Build();
            button.Width = width;

            return button;
        }

        /// <summary>
        /// A default Color argument is treated as transparent. toggleBackgroundColor is passed to
        /// the builder's toggle mode, so a true value lets the button take the highlight background
        /// while active.
        /// </summary>
        public static CustomButton CreateTextButton(string text, HorizontalAlignment horizontalAlignment, Action<CustomButton> clickAction,
            BooleanBinding booleanBinding, bool toggleBackgroundColor = true, Color color = default(Color), int width = -1)
        {
            if (color == default(Color)) color = Eto.Drawing.Colors.Transparent;
            var layout = new DynamicLayout();

            layout.BeginHorizontal();
            if (horizontalAlignment == HorizontalAlignment.Center || horizontalAlignment == HorizontalAlignment.Right) layout.AddSpace();
            layout.Add(new LabelBuilder(text)
                   .SetAutomaticWidth()
                   .SetTextAlignment(TextAlignment.Left)
                   .SetTextColor(Settings.Instance.Colors.TextOnPopupMenuColor)
                   .Build(), false);
            if (horizontalAlignment == HorizontalAlignment.Center || horizontalAlignment == HorizontalAlignment.Left) layout.AddSpace();

            var button = new CustomButtonBuilder(layout, booleanBinding)
            .SetBackgroundColor(color)
            .SetHoverColor(Settings.Instance.Colors.HighlightColorLightest);

            if (toggleBackgroundColor)
            {
                button.EnableToggleMode(toggleBackgroundColor);
            }

            var buttonControl = button
            .EnableToggleMode(toggleBackgroundColor)
            .SetClickAction(clickAction)
            .Build();

            // The default -1 is assigned as the width as is, as in the other factories.
            buttonControl.Width = width;

            return buttonControl;
        }
    }
}
