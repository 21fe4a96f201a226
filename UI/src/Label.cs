using System;
using System.ComponentModel;
using System.Linq;

namespace UI
{
    public class Label : Eto.Forms.Drawable
    {
        public bool IsHoverable = false;
        public bool HideUnitSuffix = false;
        public bool CommitWhenLostFocus = false;
        /// <summary>
        /// When true and a StringBinding is set, OnPaint draws stroke lines beside the text.
        /// </summary>
        public bool HasStroke = false;
        public LabelFont LabelFont;
        /// <summary>
        /// When true, color changes via OnColorChanged will not override this label's
        /// TextColor. Set this in the constructor or after construction if the label
        /// belongs to a panel with a fixed background.
        /// </summary>
        internal bool TextColorOverridden = false;
        public StringBinding StringBinding;
        public NumericalBinding NumericalBinding;
        /// <summary>
        /// Unit.None by default, so numeric values are shown without conversion or a unit symbol
        /// unless a unit is set.
        /// </summary>
        public UnitBinding DisplayUnit = new UnitBinding() { Unit = Unit.None };
        public int DecimalPlaces = 2;
        public Eto.Drawing.Font InitialFont;
        /// <summary>
        /// Extra pixels added to the text width when sizing the edit box, capped at the control
        /// width.
        /// </summary>
        public int TextBoxBlankSpace = 125;
        /// <summary>
        /// Optional display-only post-processor applied to the label text after UpdateText
        /// sets the label string.
        /// </summary>
        public Func<string, string> FormatText;

        private BindableBase _dataBinding;
        private Eto.Forms.UITimer _focusGuardTimer;
        private bool _editing;
        private Eto.Forms.Label _label;
        private Eto.Drawing.Font _font;
        private Eto.Drawing.Color _textColor;
        private Eto.Drawing.Color _hoverTextColor;
        private Eto.Forms.TextAlignment _textAlignment;
        private bool _isEditable;
        /// <summary>
        /// Until this time, a lost-focus event does not end editing; it is set 300 ms after editing
        /// starts.
        /// </summary>
        private DateTime _focusGuardUntil = DateTime.MinValue;

        /// <summary>
        /// Alignment of the label
        /// </summary>
        public Eto.Forms.TextAlignment TextAlignment
        {
            get { return _textAlignment; }
            set
            {
                _textAlignment = value;
                _label.TextAlignment = value;
            }
        }

        /// <summary>
        /// Font of the label text.
        /// </summary>
        public Eto.Drawing.Font Font
        {
            get { return _font; }
            set
            {
                _font = value;
                _label.Font = value;
            }
        }

        /// <summary>
        /// Color of the label text.
        /// </summary>
        public Eto.Drawing.Color TextColor
        {
            get { return _textColor; }
            set
            {
                _textColor = value;
                _label.TextColor = value;
                // The hover colour is recomputed from every new text colour so hover always
                // matches the current colour.
                _hoverTextColor = Colors.CalculateHoverColor(value, 70);
            }
        }

        /// <summary>
        /// Raised when editing of the label is committed.
        /// </summary>
        public event EventHandler EditingCommitted;

        /// <summary>
        /// Raised when editing of the label is cancelled.
        /// </summary>
        public event EventHandler EditingCancelled;

        /// <summary>
        /// Called when UpdateText() is called after the text is updated.
        /// </summary>
        public event EventHandler TextUpdated;

        /// <summary>
        /// Text of label
        /// </summary>
        public string Text
        {
            get { return _label.Text; }
        }

        /// <summary>
        /// Initial constructor of the label
        /// </summary>
        /// <param name="dataBinding"></param>
        public Label(BindableBase dataBinding)
        {
            CanFocus = true;
            // Only one of the two bindings is non-null for a given input; with any other
            // BindableBase both stay null and the text never updates from it.
            NumericalBinding = dataBinding as NumericalBinding;
            StringBinding = dataBinding as StringBinding;
            InitiateControls();
            _dataBinding = dataBinding;
            // Removing first prevents a double subscription if the same handler was already
            // attached.
            dataBinding.PropertyChanged -= Binding_PropertyChanged;
            dataBinding.PropertyChanged += Binding_PropertyChanged;
        }

        public void OnColorChanged(string propertyName, Eto.Drawing.Color newColor)
        {
            // A label with a fixed background keeps its own colour whatever theme change arrives.
            if (TextColorOverridden)
                return;

            switch (propertyName)
            {
                case "TextOnPanelColor":
                    if (LabelFont == LabelFont.ContentOnHUD ||
                        LabelFont == LabelFont.LegendFont ||
                        LabelFont == LabelFont.Subheader1 ||
                        LabelFont == LabelFont.Subheader2) TextColor = newColor;
                    break;
                case "TextOnHUDColor":
                    if (LabelFont == LabelFont.UIText) TextColor = newColor;

                    break;
                case "StrokeColor":
                    break;
                default:
                    // Unknown property names return without a repaint; StrokeColor only repaints,
                    // since the stroke colour is read at paint time.
                    return;
            }

            Invalidate();
        }

        /// <summary>
        /// Call this method to update the label text i.e. read most recent value from the
        /// binding and set it to this label's text.
        /// </summary>
        public void UpdateText()
        {
            if (NumericalBinding != null)
            {
                bool converted = Units.ConvertUnit(NumericalBinding.CurrentValue, NumericalBinding.Unit, DisplayUnit.Unit, out double newValue);
                // If the unit conversion fails the previous text is kept unchanged.
                if (converted)
                    _label.Text = Units.GetStringWithUnitSymbol(newValue, HideUnitSuffix ? Unit.None : DisplayUnit.Unit, DecimalPlaces);
            }
            else if (StringBinding != null)
            {
                // DecimalPlaces 2 gives the format "0.00", so "3.14159" shows as "3.14";
                // non-numeric text is shown as is.
                string format = "0." + new string('0', DecimalPlaces);
                if (double.TryParse(StringBinding.Text, out double stringNum))
                    _label.Text = stringNum.ToString(format);
                else
                    _label.Text = StringBinding.Text;
            }

            if (FormatText != null)
                _label.Text = FormatText(_label.Text);
            TextUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Gets the preferred size of the underlying child label.
        /// </summary>
        public Eto.Drawing.SizeF GetLabelPreferredSize()
        {
            return _label.GetPreferredSize();
        }

        /// <summary>
        /// Call this method when the bound value has changed to update this label text.
        /// </summary>
        /// <param name="propertyName"></param>
        private void Binding_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateText();
            Invalidate();
        }

        /// <summary>
        /// Method to make label editable.
        /// </summary>
        public void SetEditable() 
        { 
            _isEditable = true; 
        }

        /// <summary>
        /// When you hover over a label and if IsHoverable = true, it makes the text bright. To make the text back to normal, call this method by passing a false to the method.
        /// </summary>
        /// <param name="isHovered"></param>
        public void UpdateHoverState(bool isHovered)
        {
            if (IsHoverable) 
            {
                // TextColor holds the normal colour, so leaving hover restores it while the field
                // stays untouched.
                _label.TextColor = isHovered ? _hoverTextColor : TextColor;
            }
        }

        /// <summary>
        /// This method is called when you want to start editing this label; converts the label to a text box.
        /// </summary>
        public void StartLabelEditing()
        {            
            var textbox = InitiateTextBox();
            // Make it focusable and request focus
            CanFocus = true;
            // True when the text already fills the width minus the left padding and a 10 px
            // margin; the box is then nudged left and up.
            bool isLargerThanText = _label.GetPreferredSize().Width >= (Width - Padding.Left - 10);

            // Pixel offsets of -5 for left, 5 for right, -4 for centred text that fills the width,
            // 0 otherwise, keep the box text where the label text was.
            var labelAlignment = TextAlignment == Eto.Forms.TextAlignment.Left ? -5 : TextAlignment == Eto.Forms.TextAlignment.Right ? 5 : isLargerThanText ? -4 : 0;

            var innerPanel = new Eto.Forms.PixelLayout();
            var panel = new Eto.Forms.PixelLayout() { Height = Height };

            // Centres the text box vertically on the label text, 3 px higher to line up the
            // baselines.
            int verticalSpace = isLargerThanText ? -3 : (int)((Height - _label.GetPreferredSize().Height) / 2) - 3;

            if (Height == _label.GetPreferredSize().Height)
            {
                // When the label fills the full height there is no space to centre in, so the box
                // sits 3 px up in a slightly taller panel.
                innerPanel.Height = Height + 3;
                innerPanel.Add(textbox, labelAlignment, -3);
            }
            else
            {
                innerPanel.Height = Height;
                innerPanel.Add(textbox, labelAlignment, verticalSpace);
            }


            panel.Add(innerPanel, 0, 0);            

            // Initialize the TextBox with the current text of the Label
            textbox.Text = _label.Text;

            // _editing must be true before the focus guard starts, or its first tick would stop
            // the timer.
            _editing = true;
            DrawLayout(panel);
            textbox.Focus();
            // Focus can be lost while the new layout settles, so it is reasserted for a short
            // period afterwards.
            StartFocusGuard(textbox);
        }

        /// <summary>
        /// Reasserts focus on the textbox every 30ms for 300ms after StartLabelEditing,
        /// then stops. The timer also stops as soon as editing ends or the textbox
        /// is disposed.
        /// </summary>
        private void StartFocusGuard(Eto.Forms.TextBox textbox)
        {
            // Both the timer and the lost-focus handler read this deadline, so focus lost within
            // 300 ms does not end editing.
            _focusGuardUntil = DateTime.UtcNow.AddMilliseconds(300);
            // Stopping any earlier timer avoids two guards running after editing starts again.
            _focusGuardTimer?.Stop();
            _focusGuardTimer = new Eto.Forms.UITimer { Interval = 0.030 };
            _focusGuardTimer.Elapsed += (s, e) =>
            {
                // The timer stops itself once editing has ended or the box is gone, so it never
                // refocuses a stale control.
                if (!_editing || textbox.IsDisposed) { _focusGuardTimer.Stop(); return; }
                if (!textbox.HasFocus) textbox.Focus();
                if (DateTime.UtcNow >= _focusGuardUntil) _focusGuardTimer.Stop();
            };
            _focusGuardTimer.Start();
        }

        protected override void OnLoadComplete(EventArgs e)
        {
            StyleSetter.SetControlStyles(Styles);

            // Child labels get this control's TextColor when styled, so the style does not
            // override the chosen colour.
            Styles.StyleWidget += obj =>
            {
                switch (obj)
                {
                    case Eto.Forms.Label label:
                        label.TextColor = TextColor;
                        break;
                }
            };

            DisplayUnit.PropertyChanged -= DisplayUnit_PropertyChanged;
            DisplayUnit.PropertyChanged += DisplayUnit_PropertyChanged;

            UpdateText();
            // While editing, the text box layout stays; redrawing here would discard it.
            if (!_editing) DrawLayout(_label);
        }

        private void DisplayUnit_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateText();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
        }

        /// <summary>
        /// Initiating the label
        /// </summary>
        private void InitiateControls()
        {
            _label = new Eto.Forms.Label()
            {
                TextColor = TextColor,
                Style = "TransparentBackground",
            };

            // Setting the property rather than the field also updates the child label and the
            // hover colour.
            TextColor = Settings.Instance.Colors.TextOnPanelColor;

            DrawLayout(_label);
        }

        /// <summary>
        /// Initiate the text box that appears when the user double-clicks on the label.
        /// </summary>
        /// <returns></returns>
        public Eto.Forms.TextBox InitiateTextBox()
        {
            var textbox = new Eto.Forms.TextBox
            {
                Height = (int)GetPreferredSize().Height + 200,
                Text = _label.Text,
                AutoSelectMode = Eto.Forms.AutoSelectMode.OnFocus,
                TextColor = TextColor,
                Font = Font,
                TextAlignment = TextAlignment,
                Style = "TransparentBackground",
                ShowBorder = false
            };

            textbox.KeyDown += (s, e) =>
            {
                if (e.Key == Eto.Forms.Keys.Enter || e.Key == Eto.Forms.Keys.Tab)
                {
                    e.Handled = true;
                    // Enter or Tab commits; the key is marked handled so it does not move focus or
                    // reach other controls.
                    CommitChanges(s, EventArgs.Empty);
                }
            };

            var size = _label.GetPreferredSize();
            textbox.Width = Math.Min((int)size.Width + TextBoxBlankSpace, Width);


            textbox.LostFocus += (s, e) =>
            {
                // Deferred to the UI thread so focus can settle before the
                // textbox is committed or cancelled.
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    // Runs later on the UI thread, so the box may already be disposed or focused
                    // again by then.
                    if (textbox.IsDisposed) return;
                    if (!_editing) return;
                    if (textbox.HasFocus) return;                          // re-focused, skip
                    // Focus lost during the startup guard is ignored, since the guard timer puts
                    // it back.
                    if (DateTime.UtcNow < _focusGuardUntil) return;        // startup guard armed

                    if (CommitWhenLostFocus) CommitChanges(textbox, EventArgs.Empty);
                    else CancelEditing(textbox, EventArgs.Empty);
                });
            };

            // Removing first keeps a single subscription when editing is started more than once.
            Settings.Instance.Events.EscapeKeyPressed -= CancelEditing;
            Settings.Instance.Events.EscapeKeyPressed += CancelEditing;

            return textbox;
        }

        /// <summary>
        /// Commit the changes made in the control to both user data (the binding) and to UI,
        /// when the user hits enter while editing the label.
        /// </summary>
        private void CommitChanges(object sender, EventArgs eventArgs)
        {
            if (!(sender is Eto.Forms.TextBox textBox))
                return;

            if (NumericalBinding == null)
            {
                // With no numeric binding this expects a StringBinding and writes the raw text
                // without parsing.
                StringBinding.Text = textBox.Text;
                RedrawAndSetFocus();
                EditingCommitted?.Invoke(this, EventArgs.Empty);
                return;
            }

            if (Units.GetValueFromTextString(textBox.Text, out Unit getUnit, out double value))
            {
                double newValue;
                bool converted;
                // Text without a unit is read in the displayed unit, for example "5" shown in the
                // display unit is converted to the binding's unit.
                var sourceUnit = getUnit == Unit.None ? DisplayUnit.Unit : getUnit;
                // A typed percent or permille is parsed as a fraction, so it converts as a ratio:
                // "50%" is 0.5.
                if (getUnit == Unit.Percent || getUnit == Unit.Permille)
                    sourceUnit = Unit.Ratio;
                converted = Units.ConvertUnit(value, sourceUnit, NumericalBinding.Unit, out newValue);

                // If the units cannot be converted the parsed number is stored as typed.
                if (converted)
                    NumericalBinding.CurrentValue = newValue;
                else
                    NumericalBinding.CurrentValue = value;
            }

            // Text that fails to parse still ends editing, and the binding keeps its previous
            // value.
            RedrawAndSetFocus();
            EditingCommitted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Cancel editing if clicked and pressed keyboard
        /// </summary>
        private void CancelEditing(object sender, EventArgs eventArgs)
        {
            // Unsubscribe from key down event
            Settings.Instance.Events.EscapeKeyPressed -= CancelEditing;
            RedrawAndSetFocus();
            EditingCancelled?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Redraw Label and set focus to form
        /// </summary>
        private void RedrawAndSetFocus()
        {
            // Clearing _editing first lets the guard timer and lost-focus handler see that editing
            // has ended.
            _editing = false;
            _focusGuardTimer?.Stop();
            Settings.Instance.Events.EscapeKeyPressed -= CancelEditing;
            DrawLayout(_label);

            // Inside a popup this control keeps focus so the popup stays open; otherwise focus
            // goes back to the main window.
            var parentPopup = Parents.Where(x => x is Popup).FirstOrDefault() as Popup;

            if (parentPopup is null)
                Settings.Instance.Events.SetFocusToMainWindow();
            else
                Focus();
        }

        /// <summary>
        /// Set stack layout with the control you want to put in to use to align it properly.
        /// </summary>
        /// <param name="control"></param>
        private void DrawLayout(Eto.Forms.Control control)
        {
            var stack = new Eto.Forms.DynamicLayout();
            stack.BeginHorizontal();            
            // The flexible empty cells on either side align the control: filler after it for left,
            // before it for right, on both sides for centre.
            if (TextAlignment != Eto.Forms.TextAlignment.Left)
                stack.Add(null,xscale: true);
            stack.Add(control);            
            if (TextAlignment != Eto.Forms.TextAlignment.Right)
                stack.Add(null,xscale: true);            
            stack.EndHorizontal();
            Content = stack;
        }

        public void UpdateLayout()
        {
            DrawLayout(_label);
        }

        protected override void OnMouseEnter(Eto.Forms.MouseEventArgs e)
        {
            UpdateHoverState(true);
            base.OnMouseEnter(e);
        }

        protected override void OnMouseDoubleClick(Eto.Forms.MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (_isEditable)
            {
                StartLabelEditing();
                e.Handled = true;
            }
        }

        protected override void OnMouseLeave(Eto.Forms.MouseEventArgs e)
        {
            UpdateHoverState(false);
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Ends editing and returns focus to the parent popup on Enter, Tab or Escape.
        /// </summary>
        protected override void OnKeyUp(Eto.Forms.KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (Visible)
            {
                if (e.Key == Eto.Forms.Keys.Enter
                 || e.Key == Eto.Forms.Keys.Tab
                 || e.Key == Eto.Forms.Keys.Escape)
                {
                    var popup = Parents.Where(x => x is Popup).FirstOrDefault() as Popup;
                    if (popup is not null)
                    {
                        // Focus moves to the popup so key handling continues there after editing
                        // ends.
                        CanFocus = false;
                        e.Handled = true;
                        popup.Focus();
                        RedrawAndSetFocus();
                    }
                }
            }
        }
        public void MakeBold()
        {
            // Requires InitialFont to be set; the extra 0.3 pt is added to the bold size.
            Font = new Eto.Drawing.Font(InitialFont.FamilyName, InitialFont.Size + 0.3f, Eto.Drawing.FontStyle.Bold, Eto.Drawing.FontDecoration.None);
        }
        public void MakeNormal()
        {
            Font = InitialFont;
        }

        protected override void OnPaint(Eto.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);
            if (HasStroke == true && StringBinding != null)
            {
                // Measured from StringBinding.Text, not from the displayed text, so FormatText or
                // number formatting can make the gap differ.
                var size = e.Graphics.MeasureString(Font, StringBinding.Text);
                var offset = 5;
                switch (TextAlignment)
                {
                    case Eto.Forms.TextAlignment.Left:
                            // With left alignment the line starts 5 px after the text and runs to
                            // the right edge at mid-height.
                            e.Graphics.DrawLine(Settings.Instance.Colors.StrokeColor, size.Width + offset, Height / 2f, Width, Height / 2f);                        
                        break;

                    case Eto.Forms.TextAlignment.Center:
                        // For centred text the lines stop 5 px short of each side of the text.
                        var leftPoint = (Width - size.Width) / 2 - offset;
                        var rightPoint = (Width + size.Width) / 2 + offset;
                        e.Graphics.DrawLine(Settings.Instance.Colors.StrokeColor, 0, Height / 2f, leftPoint, Height / 2f);
                        e.Graphics.DrawLine(Settings.Instance.Colors.StrokeColor, rightPoint, Height / 2f, Width, Height / 2f);                       
                        break;

                    case Eto.Forms.TextAlignment.Right:
                        var stopPoint = Width - size.Width - offset;
                        e.Graphics.DrawLine(Settings.Instance.Colors.StrokeColor, 0, Height / 2f, stopPoint, Height / 2f);                        
                        break;
                }
            }
        }

        protected override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Release DisplayUnit.PropertyChanged subscription.
                DisplayUnit.PropertyChanged -= DisplayUnit_PropertyChanged;
                _dataBinding.PropertyChanged -= Binding_PropertyChanged;
            }
            base.Dispose(disposing);
        }
    }
}
