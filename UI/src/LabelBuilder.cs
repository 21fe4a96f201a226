/*
 * Builds a configured Label through a fluent chain. Each setter changes the one Label created in
 * the constructor and returns the builder, and Build finishes that same Label and returns it.
 * Style fonts and colours come from the shared Settings instance, and Build supplies the content
 * font for labels left without a style or font. Build must come last, because it measures the text
 * for automatic width and records the starting font.
 */
using Eto.Forms;
using System;
using Eto.Drawing;

namespace UI
{
    public class LabelBuilder
    {
        /// <summary>
        /// Created once per builder and handed out by Build, so calling Build twice returns the
        /// same Label and subscribes the resize handler again.
        /// </summary>
        private Label _label;
        /// <summary>
        /// Set only by SetAutomaticWidth; Build then sizes the label from its text and keeps
        /// resizing it as the text changes.
        /// </summary>
        private bool _automaticWidth;
        /// <summary>
        /// Kept outside the Label so Build and the resize handler can add a wider margin for
        /// editable labels.
        /// </summary>
        private bool _isEditable;

        public LabelBuilder(StringBinding dataBinding)
        {
            _label = new Label(dataBinding);
        }

        public LabelBuilder(string text)
        {
            // Plain text is wrapped in a StringBinding, so the Label receives a binding whichever
            // constructor is used.
            _label = new Label(new StringBinding() { Text = text });
        }

        public LabelBuilder(NumericalBinding dataBinding)
        {
            _label = new Label(dataBinding);
        }

        public LabelBuilder IsEditable()
        {
            _label.SetEditable();
            _isEditable = true;
            return this;
        }

        public LabelBuilder HasStroke()
        {
            _label.HasStroke = true;
            return this;
        }

        public LabelBuilder SetTextAlignment(TextAlignment textAlignment)
        {
            _label.TextAlignment = textAlignment;
            return this;
        }

        /// <summary>
        /// Records the style on the Label, then takes its font and colour from Settings. Slider,
        /// ToolTip, LegendFont and UIText also force centre alignment, replacing an earlier
        /// SetTextAlignment, and every listed style replaces an earlier SetTextColor colour, so
        /// call those after AddStyle to keep them. A style with no case here, such as Default, sets
        /// nothing more, and Build supplies the content font.
        /// </summary>
        public LabelBuilder AddStyle(LabelFont labelFont)
        {
            _label.LabelFont = labelFont;
            switch (labelFont)
            {
                case LabelFont.Header1:
                    _label.Font = Settings.Instance.Fonts.Header1;
                    _label.TextColor = Settings.Instance.Colors.TextOnPanelColor;
                    break;

                case LabelFont.Header2:
                    _label.Font = Settings.Instance.Fonts.Header2;
                    _label.TextColor = Settings.Instance.Colors.TextOnPanelColor;
                    break;

                case LabelFont.Subheader1:
                    _label.Font = Settings.Instance.Fonts.Subheader1;
                    _label.TextColor = Settings.Instance.Colors.TextOnPanelColor;
                    break;

                case LabelFont.Subheader2:
                    _label.Font = Settings.Instance.Fonts.Subheader2;
                    _label.TextColor = Settings.Instance.Colors.TextOnPanelColor;
                    break;

                case LabelFont.Subheader3:
                    _label.Font = Settings.Instance.Fonts.Content;
                    _label.TextColor = Settings.Instance.Colors.StrokeColor;
                    break;

                case LabelFont.ContentOnHUD:
                    _label.Font = Settings.Instance.Fonts.Content;
                    _label.TextColor = Settings.Instance.Colors.TextOnPanelColor;
                    break;

                case LabelFont.ContentOnMenu:
                    _label.Font = Settings.Instance.Fonts.Content;
                    _label.TextColor = Settings.Instance.Colors.TextOnPopupMenuColor;
                    break;

                case LabelFont.TableContent:
                    _label.Font = Settings.Instance.Fonts.TableContent;
                    _label.TextColor = Settings.Instance.Colors.TextOnPanelColor;
                    break;

                case LabelFont.Slider:
                    _label.Font = Settings.Instance.Fonts.Slider;
                    _label.TextAlignment = TextAlignment.Center;
                    _label.TextColor = Settings.Instance.Colors.StepperTextColor;
                    break;

                case LabelFont.ToolTip:
                    _label.Font = Settings.Instance.Fonts.ToolTip;
                    _label.TextAlignment = TextAlignment.Center;
                    _label.TextColor = Settings.Instance.Colors.TextOnPanelColor;
                    break;

                case LabelFont.LegendFont:
                    _label.Font = Settings.Instance.Fonts.LegendFont;
                    _label.TextAlignment = TextAlignment.Center;
                    _label.TextColor = Settings.Instance.Colors.TextOnPanelColor;
                    break;

                case LabelFont.UIText:
                    _label.Font = Settings.Instance.Fonts.Content;
                    _label.TextAlignment = TextAlignment.Center;
                    _label.TextColor = Settings.Instance.Colors.TextOnHUDColor;
                    break;

            }
            return this;
        }

        public LabelBuilder IsHoverable()
        {
            _label.IsHoverable = true;
            return this;
        }

        public LabelBuilder SetDisplayUnit(UnitBinding displayUnit, bool hideUnitSuffix = false)
        {
            _label.DisplayUnit = displayUnit;
            _label.HideUnitSuffix = hideUnitSuffix;
            return this;
        }

        /// <summary>
        /// The flag stops Build from replacing this colour with the panel text colour; a later
        /// AddStyle still overwrites it.
        /// </summary>
        public LabelBuilder SetTextColor(Color color)
        {
            _label.TextColor = color;
            _label.TextColorOverridden = true;
            return this;
        }

        public LabelBuilder SetWidth(int width)
        {
            _label.Width = width;
            return this;
        }

        /// <summary>
        /// Width is only measured in Build, and the measured value replaces any width given to
        /// SetWidth.
        /// </summary>
        public LabelBuilder SetAutomaticWidth()
        {
            _automaticWidth = true;
            return this;
        }

        public LabelBuilder SetDecimalPlaces(int decimalPlaces)
        {
            _label.DecimalPlaces = decimalPlaces;
            return this;
        }

        public LabelBuilder FormatText(Func<string, string> formatText)
        {
            _label.FormatText = formatText;
            return this;
        }

        public LabelBuilder AddPadding(Padding padding)
        {
            _label.Padding = padding;
            return this;
        }

        /// <summary>
        /// Default style, and a style AddStyle gives no font of its own, gets the content font
        /// here; its colour is applied only when SetTextColor was not called.
        /// </summary>
        public Label Build()
        {
            if (_label.LabelFont == LabelFont.Default || _label.Font == null)
            {
                _label.Font = Settings.Instance.Fonts.Content;
                if (!_label.TextColorOverridden)
                {
                    _label.TextColor = Settings.Instance.Colors.TextOnPanelColor;
                }
            }
            // Text is refreshed first so the preferred size below is measured from the current
            // text.
            _label.UpdateText();

            if (_automaticWidth)
            {
                // Adds a margin of 6 for editable labels and 2 otherwise, then truncates: a
                // preferred width of 40.6 becomes 42, or 46 when editable.
                _label.Width = (int)(_label.GetPreferredSize().Width + (_isEditable ? 6 : 2));
                // Later text changes resize the label through the handler below.
                _label.TextUpdated += _label_TextUpdated;
            }

            // Taken after the defaults above, so it holds the font the label actually starts with.
            _label.InitialFont = _label.Font;
            return _label;
        }

        private void _label_TextUpdated(object sender, EventArgs e)
        {
            // Re-measures with GetLabelPreferredSize on each text change and uses a margin of 12
            // for editable labels, wider than the 6 used in Build: a width of 40.6 becomes 52 when
            // editable, 42 otherwise.
            _label.Width = (int)(_label.GetLabelPreferredSize().Width + (_isEditable ? 12 : 2));
        }
    }
}
