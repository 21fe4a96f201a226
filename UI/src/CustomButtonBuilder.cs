using System;
using Eto.Forms;
using Eto.Drawing;

namespace UI
{
    /// <summary>
    /// Fluent builder that configures one CustomButton; each setter returns the builder, and Build
    /// fills in unset colours and sizes the button.
    /// </summary>
    public class CustomButtonBuilder
    {
        private readonly CustomButton _button;
        private readonly Control _content;

        // Constructor to initialize the builder with content
        public CustomButtonBuilder(Control content, BooleanBinding binding = null)
        {
            _button = new CustomButton(content, binding);
            _content = content;
        }

        // Constructor to initialize the builder with an image
        public CustomButtonBuilder(IconGetter image, BooleanBinding binding = null)
        {
            _button = new CustomButton(image, binding);
            _button.DefaultImageGetter = image;
            // The ImageView is kept as the default content, which AddToggleImage(Icon) later
            // restores as the untoggled image.
            _content = new ImageView { Image = image.GetIcon() as Image, Size = new Size(-1, -1) };
        }
        /// <summary>
        /// Adds the specified popup as the tooltip of the button.
        /// </summary>
        /// <param name="tooltip">The popup to display as the tooltip.</param>
        public CustomButtonBuilder AddTooltip(Popup tooltip)
        {
            // The owner is set before assigning the popup, so it is tied to this button.
            tooltip.Owner = _button;
            _button.Tooltip = tooltip;
            return this;
        }

        /// <summary>
        /// Adds a tooltip to the button with the specified text, shown above the button.
        /// </summary>
        /// <param name="tooltipText">The text to display in the tooltip.</param>
        public CustomButtonBuilder AddTooltip(string tooltipText)
        {
            _button.TooltipText = tooltipText;
            _button.TooltipPosition = PopupPosition.TopCenter;
            _button.TooltipOffset = new Point(0, -2);
            _button.TooltipDocked = false;
            return this;
        }

        /// <summary>
        /// Adds a docked tooltip to the button with the specified text.
        /// </summary>
        public CustomButtonBuilder AddDockedTooltip(string tooltipText)
        {
            _button.TooltipText = tooltipText;
            _button.TooltipPosition = PopupPosition.TopCenter;
            _button.TooltipOffset = new Point(0, -2);
            _button.TooltipDocked = true;
            return this;
        }

        /// <summary>
        /// Adds a grip to the button.
        /// </summary>
        public CustomButtonBuilder AddGrip()
        {
            _button.HasGrip = true;
            return this;
        }

        /// <summary>
        /// Sets the style of the button.
        /// </summary>
        /// <param name="buttonStyle">The style to be applied to the button.</param>
        public CustomButtonBuilder SetStyle(VisualStyle buttonStyle)
        {
            _button.ButtonStyle = buttonStyle;
            return this;
        }

        /// <summary>
        /// Sets the padding of the button.
        /// </summary>
        public CustomButtonBuilder SetPadding(Padding padding)
        {
            _button.Padding = padding;
            return this;
        }

        /// <summary>
        /// Sets the height of the button.
        /// </summary>
        public CustomButtonBuilder SetHeight(int height)
        {
            _button.CustomHeight = height;
            return this;
        }

        public CustomButtonBuilder SetBackgroundColor(Color backgroundColor)
        {
            _button.BackgroundColor = backgroundColor;
            return this;
        }

        public CustomButtonBuilder SetHoverColor(Color hoverColor)
        {
            _button.HoverColor = hoverColor;
            return this;
        }

        public CustomButtonBuilder SetPressedColor(Color pressedColor)
        {
            _button.PressedColor = pressedColor;
            return this;
        }

        public CustomButtonBuilder SetHighlightColor(Color highlightColor)
        {
            _button.HighlightColor = highlightColor;
            return this;
        }
        public CustomButtonBuilder SetBorderColor(Color borderColor)
        {
            _button.BorderColor = borderColor;
            return this;
        }

        /// <summary>
        /// Adds side bar with the specified color to the button.
        /// </summary>
        public CustomButtonBuilder AddSideBar(Color color)
        {
            _button.HasSideBar = true;
            _button.SidebarColor = color;
            // A side bar adds 10 to the padding to make room for the bar; calling this twice adds
            // 20.
            _button.AdjustPadding(10);

            return this;
        }

        /// <summary>
        /// Adjusts the padding of the button.
        /// </summary>
        /// <param name="offset">Number by which to enlarge/shrink the padding.</param>
        public CustomButtonBuilder AdjustPadding(int offset)
        {
            _button.AdjustPadding(offset);
            return this;
        }

        /// <summary>
        /// Enables toggling.
        /// </summary>
        /// <param name="changeBackgroundColor">Whether the background color should change while the button is toggled</param>
        public CustomButtonBuilder EnableToggleMode(bool changeBackgroundColor = true)
        {
            _button.IsToggle = true;
            _button.ToggleBackgroundColor = changeBackgroundColor;
            return this;
        }

        /// <summary>
        /// Sets the image to be displayed when the button is toggled.
        /// </summary>
        public CustomButtonBuilder AddToggleImage(Icon toggleImage)
        {
            _button.ActiveImage = toggleImage as Image;
            // The default image becomes the builder's original content, so the button can switch
            // back when untoggled.
            _button.DefaultImage = _content;
            return this;
        }

        public CustomButtonBuilder AddToggleImage(IconGetter toggleImage)
        {
            _button.ActiveImageGetter = toggleImage;
            // A null getter yields an ImageView with no image rather than an exception, because of
            // the null-conditional call.
            _button.ActiveImage = new ImageView { Image = toggleImage?.GetIcon() as Image, Size = new Size(-1, -1) };
            return this;
        }

        /// <summary>
        /// Disables hover effect.
        /// </summary>
        public CustomButtonBuilder DisableHover()
        {
            _button.DisableHover = true;
            return this;
        }

        /// <summary>
        /// Sets the click action of the button.
        /// </summary>
        public CustomButtonBuilder SetClickAction(Action<CustomButton> clickAction)
        {
            _button.Clicked = clickAction;
            return this;
        }

        /// <summary>
        /// Sets the right-click action of the button.
        /// </summary>
        public CustomButtonBuilder SetRightClickAction(Action<CustomButton> rightClickAction)
        {
            _button.RightClicked = rightClickAction;
            return this;
        }

        /// <summary>
        /// The value is stored in Tag, replacing any earlier Tag.
        /// </summary>
        public CustomButtonBuilder AttachBinding(object binding)
        {
            _button.Tag = binding;
            return this;
        }

        /// <summary>
        /// Builds the button.
        /// </summary>
        public CustomButton Build()
        {
            // Fully transparent black (0,0,0,0) means "not set" here, so a colour deliberately set
            // to that value is treated as unset and replaced.
            if (_button.BackgroundColor != Color.FromArgb(0, 0, 0, 0) && _button.HoverColor == Color.FromArgb(0, 0, 0, 0))
            {
                // With a background colour but no hover colour, hover is derived from the
                // background with a step of 8; any hover set explicitly is kept.
                _button.HoverColor = Colors.CalculateHoverColor(_button.BackgroundColor, 8);
            }

            else if (_button.HoverColor == Color.FromArgb(0, 0, 0, 0))
            {
                // Without either colour, hover falls back to the shared settings colour.
                _button.HoverColor = Settings.Instance.Colors.HighlightColorLighter;
            }

            // Highlight and pressed colours are derived from the hover colour, so they must be
            // resolved after hover above.
            if (_button.HighlightColor == Color.FromArgb(0, 0, 0, 0))
            {
                _button.HighlightColor = Colors.CalculateHoverColor(_button.HoverColor, 8);
            }

            if (_button.PressedColor == Color.FromArgb(0, 0, 0, 0))
            {
                // Pressed uses a step of 10 against 8 for highlight, so the two derived shades
                // differ.
                _button.PressedColor = Colors.CalculateHoverColor(_button.HoverColor, 10);

            }

            // Resize runs last so that padding, height and grip changes made earlier in the chain
            // all apply.
            _button.Resize();

            return _button;
        }
    }
}
