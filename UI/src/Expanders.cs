/*
 * Builds a collapsible panel whose expanded state lives in a BooleanBinding, with a header row
 * above a content panel and a height that animates between collapsed and expanded sizes. The
 * constructors store the binding and content and subscribe to its change notifications.
 * OnLoadComplete builds the header button and layout once, reading the feature flags at that
 * point. Each later change of Active goes through InitializeAnimation, which swaps the arrow icon,
 * restyles the header, sets content visibility and padding, computes the target height and hands
 * it to the base animator, whose frames arrive in UpdateAnimatedValue. ExpanderBuilder sets those
 * flags before the control loads.
 */
using Eto;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.ComponentModel;
using System.Linq;

namespace UI
{
    public class Expander : AnimatedControlBase
    {
        /// <summary>
        /// Feature flags. The header-related ones are read only when CreateHeaderButton runs at
        /// load. HasBorder, HasSideBar, HasStrokeUnderHeader and HasGrip are also read on every
        /// paint.
        /// </summary>
        public bool HasArrow;
        public bool HasBorder;
        public bool HasToggleSwitch;
        public bool HasSideBar;
        public bool HasStrokeUnderHeader;
        public bool HasGrip;
        public bool BoldenHeaderWhenExpanded;
        public bool CanHeaderHoverBackgroundChange;
        public bool IsHeaderSelectable;

        public string Title;
        public int LeftPaddingForContent;

        public Color SidebarColor;
        public Color HeaderHoverColor;
        public Color HeaderHighlightColor;
        public Color HeaderPressedColor;

        public Control Header;

        /// <summary>
        /// Single source of the expanded state. The arrow button, the toggle switch and the header
        /// button all share this binding, so clicking any of them flips Active and triggers the
        /// height animation.
        /// </summary>
        public BooleanBinding DataBinding { get; private set; }

        public CustomButton HeaderButton;
        private CustomButton _expandButton;

        /// <summary>
        /// Used both as the content panel's top padding and as a term in both target heights, so
        /// changing it shifts the collapsed height too.
        /// </summary>
        public int TopPadding = Settings.Instance.General.VerticalPadding;
        public int LeftPaddingForHeader = Settings.Instance.General.ExpanderHeaderPadding;
        public LabelFont LabelFont = UI.LabelFont.Subheader1;
        /// <summary>
        /// Serves as the arrow icon's height and as the y position of the stroke drawn under the
        /// header.
        /// </summary>
        private int _headerHeight = Settings.Instance.General.GridRowHeight;

        private float _strokeWidth = Settings.Instance.General.StrokeWidth;
        private float _cornerRadius = Settings.Instance.General.ButtonCornerRadius;
        private float _sideBarWidth = 5;
        private int _expanderIconSize = 14;

        private ToggleSwitch _toggleSwitch;

        /// <summary>
        /// Hosts the caller's content. Its padding is zero while collapsed and
        /// (LeftPaddingForContent, TopPadding) while expanded.
        /// </summary>
        private Panel _expandedPanel = new Panel();

        /// <summary>
        /// Key under which the height animation is registered with the base class and compared in
        /// UpdateAnimatedValue.
        /// </summary>
        private const string _height = "Height";

        /// <summary>
        /// Content visibility starts out matching Active. Null content is allowed, but then
        /// InitializeAnimation always returns early and the height never animates.
        /// </summary>
        public Expander(string title, Control expanderContent, BooleanBinding dataBinding, int animationDuration = 150)
        {
            Title = title;
            DataBinding = dataBinding;
            AnimationDuration = animationDuration;

            if (expanderContent != null)
            {
                _expandedPanel.Content = expanderContent;
                expanderContent.Visible = DataBinding.Active;
            }

            DataBinding.PropertyChanged += DataBinding_PropertyChanged;
            EnableAnimationSmoothing = true;
        }

        /// <summary>
        /// Takes a ready-made header control instead of a title. Title stays unset unless
        /// UpdateHeader later copies it from the header's first Label.
        /// </summary>
        public Expander(Control headerControl, Control expanderContent, BooleanBinding dataBinding, int animationDuration = 150)
        {
            Header = headerControl;
            DataBinding = dataBinding;
            AnimationDuration = animationDuration;

            if (expanderContent != null)
            {
                _expandedPanel.Content = expanderContent;
                expanderContent.Visible = DataBinding.Active;
            }

            DataBinding.PropertyChanged += DataBinding_PropertyChanged;
            EnableAnimationSmoothing = true;
        }

        /// <summary>
        /// Reacts only to Active. The -1 end value is a placeholder, because InitializeAnimation
        /// replaces endValue with a computed height.
        /// </summary>
        private void DataBinding_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Active")
            {
                InitializeAnimation(_height, Height, -1);
            }
        }

        /// <summary>
        /// Creates the switch only if HasToggleSwitch is already true, which is why AddToggleSwitch
        /// sets the flag before calling this. The switch shares DataBinding with the expander.
        /// </summary>
        internal void CreateToggleSwitch()
        {
            if (HasToggleSwitch)
            {
                _toggleSwitch = new ToggleSwitch(DataBinding,
                                                 Settings.Instance.General.SwitchSize.Width,
                                                 Settings.Instance.General.SwitchSize.Height,
                                                 150);
            }
        }

        /// <summary>
        /// Captures the height before swapping content, so the animation starts from the old size.
        /// The 0 end value is replaced by the computed height. If the new content is disposed, the
        /// method returns without animating.
        /// </summary>
        public void UpdateExpanderContent(Control expanderPanelContent)
        {
            var currentHeight = Height;
            try
            {
                var visibility = expanderPanelContent.Visible;

                _expandedPanel.Content = expanderPanelContent;
                InitializeAnimation(_height, currentHeight, 0);
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            InitializeAnimation(_height, currentHeight, 0);
        }

        /// <summary>
        /// Layout is built here rather than in the constructor, so every builder flag is already
        /// set. The header button forms the first row and the content panel the second.
        /// </summary>
        protected override void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
            UseFlexibleValue = true;

            DynamicLayout mainLayout = new DynamicLayout();
            HeaderButton = CreateHeaderButton();
            mainLayout.AddRow(HeaderButton);
            mainLayout.AddRow(_expandedPanel);

            Content = mainLayout;
        }

        private Icon GetExpandCollapseIcon()
        {
            // Shows the Expand icon while Active is true and the Collapse icon otherwise.
            return DataBinding.Active ? Settings.Instance.Icons.Expand : Settings.Instance.Icons.Collapse;
        }

        private CustomButton CreateHeaderButton()
        {
            // Setting up the top layout with the header and the arrow
            var topLayout = new DynamicLayout()
            {
                Padding = new Padding(LeftPaddingForHeader, 0, 0, 0)
            };
            topLayout.BeginHorizontal();

            // Conditioning the latter expander padding on the open state, to avoid graphical glitches
            if (DataBinding.Active)
            {
                _expandedPanel.Padding = new Padding(LeftPaddingForContent, TopPadding, 0, 0);
            }

            // Arrow logic
            if (HasArrow)
            {
                // The arrow is only created for a DynamicLayout header. With the title
                // constructor, Header is still null at this point, so no arrow button is made.
                if (Header is DynamicLayout headerAsDynamicLayout)
                {
                    // Matching the collapse-icon colors with the label color
                    var headerLabel = headerAsDynamicLayout.Children.FirstOrDefault(x => x is Label) as Label;
                    // Tints the arrow with the color of the header's first Label, so the icon
                    // matches the text.
                    var headerLabelColor = headerLabel.TextColor;

                    var collapseImage = CustomButton.TintImage(GetExpandCollapseIcon().WithSize(_expanderIconSize, _headerHeight), headerLabelColor);

                    _expandButton = new CustomButtonBuilder(collapseImage, DataBinding)
                        .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                        .DisableHover()
                        .Build();
                    topLayout.Add(_expandButton);
                }
            }

            // Empty panel to create space
            Panel widthSpacer = new Panel() { Width = 3 };
            topLayout.Add(widthSpacer);

            // Default header if the user doesn't provide any
            if (Header == null)
            {
                // Fallback header built from Title. It is created after the arrow check above.
                Header = new LabelBuilder(Title)
                    .IsHoverable() // Always hoverable to "mask" the button hover
                    .AddStyle(LabelFont)
                    .Build();
            }

            UpdateHeader();
            topLayout.Add(Header);

            // Toggle the switch logic
            if (HasToggleSwitch)
            {
                topLayout.AddSpace();
                topLayout.Add(_toggleSwitch);
                _toggleSwitch.Height = _toggleSwitch.SwitchHeight;
                _toggleSwitch.Width = _toggleSwitch.SwitchWidth;
            }

            topLayout.EndHorizontal();

            // Setting up the button that contains the top layout
            var headerButton = new CustomButtonBuilder(topLayout, IsHeaderSelectable ? null: DataBinding)
                .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                .EnableToggleMode(IsHeaderSelectable ? true : false);

            // Hover on a Label header follows the whole top row, not just the label's own bounds.
            if (Header is Label label)
            {
                label.IsHoverable = true;
                topLayout.MouseEnter += (s, ev) => label.UpdateHoverState(true);
                topLayout.MouseLeave += (s, ev) => label.UpdateHoverState(false);
            }

            if (CanHeaderHoverBackgroundChange)
            {
                headerButton.SetHoverColor(HeaderHoverColor)
                            .SetHighlightColor(HeaderHighlightColor);

                // Applies the pressed color only if it is not fully zero, so an unset
                // HeaderPressedColor keeps the button's default.
                if (HeaderPressedColor != Color.FromArgb(0, 0, 0, 0)) headerButton.SetPressedColor(HeaderPressedColor);
            }
            else
            {
                headerButton.DisableHover();
            }

            if (HasSideBar)
            {
                // With _expanderIconSize at 14, the padding adjustment is 10 - 14 - 2 = -6.
                headerButton.AddSideBar(SidebarColor)
                            .AdjustPadding(10 - _expanderIconSize - 2);
            }

            if (HasGrip)
            {
                headerButton.AddGrip();
            }

            return headerButton.Build();
        }

        /// <summary>
        /// Acts only on DynamicLayout headers. It copies the first Label's text into Title and
        /// makes the label bold while expanded and normal while collapsed. A plain Label header is
        /// left unchanged.
        /// </summary>
        private void UpdateHeader()
        {
            if (Header != null && BoldenHeaderWhenExpanded)
            {
                if (Header is DynamicLayout headerAsDynamicLayout)
                {
                    var headerLabel = headerAsDynamicLayout.Children.FirstOrDefault(x => x is Label) as Label;
                    Title = headerLabel.Text;

                    if (DataBinding.Active)
                    {
                        headerLabel.MakeBold();
                    }
                    else
                    {
                        headerLabel.MakeNormal();
                    }
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Insets the rectangle by half the stroke, so the line stays inside the bounds. With a
            // stroke of 1, the rectangle starts at 0.5 and is Width-1 wide.
            if (HasBorder)
            {
                using (var path = GraphicsPath.GetRoundRect(
                    new RectangleF(_strokeWidth / 2, _strokeWidth / 2, Width - _strokeWidth, Height - _strokeWidth),
                    _cornerRadius))
                {
                    e.Graphics.DrawPath(Settings.Instance.Colors.StrokeColor, path);
                }
            }

            if (HasSideBar)
            {
                // Drawing a line on the left side
                var sidebarRect = new RectangleF(HasGrip ? Settings.Instance.General.DraggableLayoutOffset : 0,
                                                 0,
                                                 _sideBarWidth,
                                                 this.Height);

                e.Graphics.FillRectangle(SidebarColor, sidebarRect);
            }
            if (HasStrokeUnderHeader)
            {
                // The separator line is drawn only while expanded, at y = _headerHeight.
                if (DataBinding.Active)
                {
                    e.Graphics.DrawLine(Settings.Instance.Colors.StrokeColor,
                                        0,
                                        _headerHeight,
                                        Width,
                                        _headerHeight);
                }
            }
        }

        protected override void InitializeAnimation(string key, double startValue, double endValue)
        {
            // Changes made before the control loads are not animated. The layout built at load
            // uses the visibility set in the constructor instead.
            if (_expandedPanel.Content == null || !Loaded) return;

            // Changing the expander arrow
            // WARN: Only works for a header that is a DynamicLayout with a label.

            if (HasArrow && _expandButton != null && Header is DynamicLayout headerAsDynamicLayout)
            {
                // Matching the collapse-icon colors with the label color
                var headerLabel = headerAsDynamicLayout.Children.FirstOrDefault(x => x is Label) as Label;
                var headerLabelColor = headerLabel.TextColor;

                var collapseImage = CustomButton.TintImage(GetExpandCollapseIcon().WithSize(_expanderIconSize, _headerHeight), headerLabelColor);

                _expandButton.Content = collapseImage;
            }

            // Changing the header label style

            if (BoldenHeaderWhenExpanded)
            {
                UpdateHeader();
            }

            Height = Height;

            // Content visibility is switched before the height is measured, so GetPreferredSize
            // reflects the new state.
            _expandedPanel.Content.Visible = DataBinding.Active;
            if (DataBinding.Active)
            {
                _expandedPanel.Padding = new Padding(LeftPaddingForContent, TopPadding, 0, 0);
                // The caller's endValue is ignored. For example, content with a preferred height
                // of 120.4 rounds up to 121; with a header of 30, TopPadding 8 and no vertical
                // padding, the target is 159. Collapsed, the same numbers give 30 + 8 + 0 = 38.
                endValue = (int)Math.Ceiling((double)_expandedPanel.Content.GetPreferredSize().Height)
                                + Header.Height
                                + TopPadding
                                + Padding.Vertical;
            }
            else
            {
                _expandedPanel.Padding = new Padding(0);
                endValue = Header.Height + TopPadding + Padding.Vertical;
            }

            // Avoids restarting an animation that is already running from the same start toward
            // the same target.
            if (IsAnimationActive(_height) && endValue == _targetValues[key] && startValue == _startValues[key]) return;

            base.InitializeAnimation(key, startValue, endValue);
        }

        protected override void UpdateAnimatedValue(string propertyKey, double newValue)
        {
            if (propertyKey == _height)
            {
                // Frames are truncated to whole pixels. Other keys are ignored.
                Height = (int)newValue;
            }
        }
    }

    /// <summary>
    /// Each setter changes the single Expander instance created in the constructor, and Build
    /// returns that same instance. Flags must be set before the control loads, because the header
    /// is built only once. The animation duration is fixed at 150.
    /// </summary>
    public class ExpanderBuilder
    {
        private Expander _expander;

        public ExpanderBuilder(string title, Control controls, BooleanBinding expanded)
        {
            _expander = new Expander(title, controls, expanded, 150);
        }

        public ExpanderBuilder(Control headerControl, Control controls, BooleanBinding expanded)
        {
            _expander = new Expander(headerControl, controls, expanded, 150);
        }

        public ExpanderBuilder AddArrow()
        {
            _expander.HasArrow = true;
            return this;
        }

        public ExpanderBuilder AddBorder()
        {
            _expander.HasBorder = true;
            return this;
        }

        public ExpanderBuilder BoldenHeaderWhenExpanded()
        {
            _expander.BoldenHeaderWhenExpanded = true;
            return this;
        }

        public ExpanderBuilder AddStrokeUnderHeader()
        {
            _expander.HasStrokeUnderHeader = true;
            return this;
        }

        public ExpanderBuilder SetHeaderHoverBackground(Color hoverColor, Color highlightColor)
        {
            _expander.CanHeaderHoverBackgroundChange = true;
            _expander.HeaderHoverColor = hoverColor;
            _expander.HeaderHighlightColor = highlightColor;
            return this;
        }

        public ExpanderBuilder AddToggleSwitch()
        {
            // The flag must be set first, because CreateToggleSwitch checks it.
            _expander.HasToggleSwitch = true;
            _expander.CreateToggleSwitch();
            return this;
        }

        public ExpanderBuilder AddSideBar(Color color)
        {
            _expander.HasSideBar = true;
            _expander.SidebarColor = color;
            return this;
        }

        public ExpanderBuilder AddGrip()
        {
            _expander.HasGrip = true;
            return this;
        }

        public ExpanderBuilder SetHeaderFont(LabelFont labelFont)
        {
            _expander.LabelFont = labelFont;
            return this;
        }

        public ExpanderBuilder SetTopPaddingForContent(int topPadding)
        {
            _expander.TopPadding = topPadding;
            return this;
        }

        /// <summary>
        /// Sets the header row's left padding and the expanded content's left padding separately.
        /// </summary>
        public ExpanderBuilder SetLeftPadding(int leftHeaderPadding, int leftContentPadding)
        {
            _expander.LeftPaddingForHeader = leftHeaderPadding;
            _expander.LeftPaddingForContent = leftContentPadding;
            return this;
        }

        /// <summary>
        /// Turns the header into a toggle-mode button that is not tied to the binding, so only the
        /// arrow or the switch expands the panel.
        /// </summary>
        public ExpanderBuilder IsHeaderSelectable()
        {
            _expander.IsHeaderSelectable = true;
            return this;
        }

        public Expander Build()
        {
            return _expander;
        }
    }
}
