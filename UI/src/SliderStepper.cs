/*
 * Edits a number held in a NumericalBinding: dragging across the body shifts it by the drag
 * distance, the end arrow zones and the mouse wheel step it by the increment, a double-click opens
 * the embedded label for typing, and a right-click opens a popup for bounds, increment and decimal
 * places. Mouse handlers share state flags that OnPaint reads to pick colors, the progress bar and
 * the arrow icons. The label, icons and paths exist only after OnLoadComplete, so code using them
 * checks for null. After a click released inside without sliding, a timer returns focus to the
 * main window unless MaintainFocus is set.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using System.Reflection;
using System.ComponentModel;
using System.Collections.Generic;
using ShapeUI.Properties;

namespace UI
{
    public class SliderStepper : Drawable
    {
        /// <summary>
        /// Source and sink of the value; set once in the constructor, and every change to its
        /// CurrentValue repaints the control.
        /// </summary>
        public NumericalBinding DataBinding { get; private set; }

        /// <summary>
        /// Digits shown by the label; pushed to it in OnLoadComplete and again by UpdateText, so a
        /// later change needs UpdateText to appear.
        /// </summary>
        public int DecimalPlaces = 2;
        /// <summary>
        /// Unit the value is shown and stepped in; slide deltas and the increment are worked out in
        /// this unit and converted to DataBinding.Unit before being applied.
        /// </summary>
        public UnitBinding DisplayUnit = new UnitBinding { Unit = Unit.None };

        /// <summary>
        /// HideUnitSuffix and CommitWhenLostFocus are read only in OnLoadComplete, so setting them
        /// after the control loads has no effect; the other flags are read on each paint or mouse
        /// event.
        /// </summary>
        public bool NoBackground = false, NoProgressBar = false, DisableRightClickMenu = false, SlideByIncrements = false, HideUnitSuffix = false, CommitWhenLostFocus = false, MaintainFocus = false;

        // sliding precision - how many pixel needed to move to count as "one increment"
        public int Precision = 1;
        /// <summary>
        /// Height of the drawn bar, which may be less than the control height; paint and paths
        /// center it vertically. The arrow font uses the settings height, not this field.
        /// </summary>
        public int SliderHeight = Settings.Instance.General.SliderHeight;

        /// <summary>
        /// Width in pixels of each arrow zone at the left and right ends, used both for hit-testing
        /// and for placing the right icon.
        /// </summary>
        readonly int _stepperWidth = 15;
        readonly float _borderRadius = Settings.Instance.General.SliderCornerRadius;
        /// <summary>
        /// Arrow font size as a fraction of the settings slider height; a height of 24 gives a size
        /// of 10.08.
        /// </summary>
        readonly float _textScalingFactor = 0.42f;
        /// <summary>
        /// Only Left is used, as the x position of the left arrow icon.
        /// </summary>
        readonly Padding _padding = new Padding(3, 3);

        // timing before Rhino regains focus after interacting with this slider
        private const double FocusReturnDelaySeconds = 0.3;
        
        /// <summary>
        /// _sliding is true while a left drag that began outside the arrow zones is changing the
        /// value; _inEdit is true from a double-click until the label commits or cancels, and
        /// blocks sliding, stepping and the wheel.
        /// </summary>
        private bool _hover = false, _rightMouseDown = false, _leftMouseDown = false, _sliding = false, _inEdit = false;
        /// <summary>
        /// X of the left press; slide distance is measured from here.
        /// </summary>
        private float _clickPosition = 0;
        /// <summary>
        /// Value at the left press: the baseline a slide adds its delta to, the value restored by
        /// the Divide key, and the reference for deciding whether a release commits.
        /// </summary>
        private double _mouseDownValue;
        /// <summary>
        /// Control bounds at the origin, rebuilt with the paths on resize; used for arrow hit-tests
        /// and to detect a release outside the control.
        /// </summary>
        private Rectangle _controlRectangle;
        /// <summary>
        /// Both rebuilt by DrawGraphics; _background stays null until the first call, which OnPaint
        /// uses as its signal to skip drawing.
        /// </summary>
        private IGraphicsPath _background, _border;
        private FormattedText _stepLeft, _stepRight;
        /// <summary>
        /// Created on first use, and disposed and cleared in OnUnLoad.
        /// </summary>
        private UITimer _focusReturnTimer;

        // whether click event is used to trigger editing
        public event EventHandler StartEditing;

        // whether edit is committed
        public event EventHandler FinishedEdit;

        // embeded label control
        private Label _label;

        #region Functionalities

        /// <summary>
        /// Subscribes to the binding and, when a bound is infinite and the value is non-negative,
        /// gives it a finite one so the progress bar proportion can be computed.
        /// </summary>
        public SliderStepper(NumericalBinding dataBinding)
        {
            DataBinding = dataBinding;
            // Removing before adding keeps a single handler even if this binding is already
            // subscribed.
            DataBinding.PropertyChanged -= DataBinding_PropertyChanged;
            DataBinding.PropertyChanged += DataBinding_PropertyChanged;
            // bound control value automatically if source has its own min max values
            if (dataBinding.MinValue == double.NegativeInfinity && dataBinding.CurrentValue >= 0)
                dataBinding.MinValue = 0;

            // The new maximum is the next power of ten above the value: 37 gives log10 1.57, floor
            // 1, so 10^2 = 100; 0.5 gives floor -1, so 10^0 = 1; exactly 0 uses 1 directly, since
            // Log10(0) is negative infinity.
            if (dataBinding.MaxValue == double.PositiveInfinity && dataBinding.CurrentValue >= 0)
                dataBinding.MaxValue = dataBinding.CurrentValue > 0 ? Math.Pow(10, Math.Floor(Math.Log10(dataBinding.CurrentValue)) + 1) : 1;

            // Width -1 leaves the width to the layout; the height is the bar height.
            this.Size = new Size(-1, SliderHeight);
            _inEdit = false;

            CanFocus = true;
        }

        /// <summary>
        /// Reformats the label when the display unit changes; subscribed in OnLoadComplete.
        /// </summary>
        private void DisplayUnit_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateText();
        }

        /// <summary>
        /// Reacts to a theme color change by name. Colors that OnPaint reads from settings only
        /// need a repaint, while the arrow icons and label text hold their own color and must be
        /// updated directly. Unknown names are ignored.
        /// </summary>
        public void OnColorChanged(string propertyName, Color newColor)
        {
            switch (propertyName)
            {
                case "ButtonColorLight":
                case "ButtonColor":
                case "ScrollablePanelBackgroundColor":
                case "HighlightColor":
                case "StrokeColor":
                    {
                        Invalidate();
                        break;
                    }

                case "StepperIconColor":
                    {
                        // These brushes exist only after OnLoadComplete, which reads the
                        // current color when it creates them.
                        if (_stepLeft is null || _stepRight is null)
                            break;

                        _stepLeft.ForegroundBrush = new SolidBrush(newColor);
                        _stepRight.ForegroundBrush = new SolidBrush(newColor);

                        Invalidate();

                        break;
                    }

                case "StepperTextColor":
                    {
                        if (_label is null)
                            break;

                        _label.TextColor = newColor;

                        Invalidate();

                        break;
                    }
            }
        }

        /// <summary>
        /// Pushes the current DecimalPlaces to the label and reformats it; does nothing before
        /// OnLoadComplete creates the label.
        /// </summary>
        public void UpdateText()
        {
            if (_label is null)
                return;

            _label.DecimalPlaces = DecimalPlaces;
            _label.UpdateText();
        }

        #endregion

        // reset from sliding
        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);

            // The Divide key abandons a slide by putting back the value captured at the press;
            // there is no check for an active slide, so it restores the last press value in any
            // case.
            if (e.Key == Keys.Divide)
            {
                DataBinding.CurrentValue = _mouseDownValue;
                _sliding = false;

                Invalidate();
            }
        }

        // only UI elements are created here, otherwise it will create duplicates
        protected override void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
            // Runs before SaveDefaultValues so an increment derived from the value is already on
            // the binding when defaults are saved.
            UpdateIncrementIfUnset();

            // These saved defaults are what the restore button in the right-click popup brings
            // back.
            DataBinding.SaveDefaultValues();

            // The label displays and edits the same binding; it is built with the decimal places,
            // unit and suffix setting in effect at load time.
            _label = new LabelBuilder(DataBinding)
                .AddStyle(LabelFont.Slider)
                .SetDecimalPlaces(DecimalPlaces)
                .SetTextColor(Settings.Instance.Colors.StepperTextColor)
                .SetDisplayUnit(DisplayUnit, HideUnitSuffix)
                .Build();

            if (CommitWhenLostFocus)
                _label.CommitWhenLostFocus = true;

            _label.EditingCommitted -= LabelEditingCommitted;
            _label.EditingCommitted += LabelEditingCommitted;

            _label.EditingCancelled -= LabelEditingCanceled;
            _label.EditingCancelled += LabelEditingCanceled;

            // DisplayUnit is kept across loads, so removing first keeps a single handler if
            // OnLoadComplete runs again.
            DisplayUnit.PropertyChanged -= DisplayUnit_PropertyChanged;
            DisplayUnit.PropertyChanged += DisplayUnit_PropertyChanged;

            this.Content = _label;
            // Builds the paths now that the control has a size, so OnPaint can draw.
            DrawGraphics();

            // step icons
            _stepLeft = new FormattedText
            {
                Text = "⯇",
                Font = new Font(Settings.Instance.Fonts.Content.Typeface, Settings.Instance.General.SliderHeight * _textScalingFactor, FontDecoration.None),
                ForegroundBrush = new SolidBrush(Settings.Instance.Colors.StepperIconColor)
            };
            // Both glyphs share font and brush settings; OnColorChanged replaces their brushes
            // later.
            _stepRight = new FormattedText
            {
                Text = "⯈",
                Font = new Font(Settings.Instance.Fonts.Content.Typeface, Settings.Instance.General.SliderHeight * _textScalingFactor, FontDecoration.None),
                ForegroundBrush = new SolidBrush(Settings.Instance.Colors.StepperIconColor)
            };
        }

        // binding CurrentValue to control width
        private void DataBinding_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only CurrentValue changes repaint, since the progress bar width depends on it.
            if (e.PropertyName == nameof(DataBinding.CurrentValue))
                Invalidate();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // The paths and hit rectangle depend on the size, so they are rebuilt before
            // repainting.
            DrawGraphics();
            Invalidate();
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            // Hovering changes the fill color and shows the arrow icons.
            _hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            Invalidate();
        }

        // slide alongside the control
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // Right-button drags and text editing neither slide nor show the split cursor.
            if (e.Buttons == MouseButtons.Alternate || _inEdit)
            {
                Cursor = Cursors.Default;
                return;
            }

            // A slide ends as soon as the buttons held are anything other than the primary button
            // alone.
            if (_sliding && e.Buttons != MouseButtons.Primary)
            {
                _sliding = false;
                _leftMouseDown = false;
            }

            // checks if the mouse is on any of the step buttons and changes cursor shapes accordingly
            if (IsWithinStepperBounds(e.Location.X))
            {
                // During a slide the cursor stays the split cursor even over the arrow zones, and
                // the value does not change while the pointer is inside them.
                if (_sliding)
                    Cursor = Cursors.VerticalSplit;
                else
                    Cursor = Cursors.Pointer;
            }
            else
            {
                Cursor = Cursors.VerticalSplit;
                // set value
                if (_sliding)
                {
                    // Increment in display units; the slide delta is rounded to a multiple of it.
                    double baseIncrement = DataBinding.Increment.Value;

                    if (SlideByIncrements)
                    {
                        // Each Precision pixels of drag adds one increment: with Precision 80 and
                        // increment 1, a 170 px drag rounds 2.125 to 2 steps. The delta is
                        // converted from the display to the data unit and added to the press
                        // value.
                        _ = Units.ConvertUnit(Math.Round((e.Location.X - _clickPosition) / Precision * baseIncrement / baseIncrement) * baseIncrement, DisplayUnit.Unit, DataBinding.Unit, out var displayValue);
                        DataBinding.CurrentValue = _mouseDownValue + displayValue;
                    }
                    else
                    {
                        // The range is converted into display units so the delta can be rounded to
                        // the display-unit increment.
                        _ = Units.ConvertUnit(DataBinding.MaxValue - DataBinding.MinValue, DataBinding.Unit, DisplayUnit.Unit, out var convertedTotalRange);
                        // Dragging across the full width moves half the range.
                        int controlWidth = Width * 2;

                        // Example: width 200, range 10, increment 0.1, Precision 1, drag 40 px
                        // gives 40 / 400 * 10 = 1, which is 10 steps of 0.1, so the value rises by
                        // 1.0 from the press value.
                        _ = Units.ConvertUnit(Math.Round(((e.Location.X - _clickPosition) / Precision) / controlWidth * convertedTotalRange / baseIncrement) * baseIncrement, DisplayUnit.Unit, DataBinding.Unit, out var displayValue);
                        DataBinding.CurrentValue = _mouseDownValue + displayValue;
                    }

                    Invalidate();
                }
            }

            e.Handled = true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // While the label is editing, presses are swallowed so they neither slide nor step.
            if (_inEdit)
            {
                e.Handled = true;
                return;
            }

            // Derives an increment before any step in case the binding still has none.
            UpdateIncrementIfUnset();

            // Exact comparisons, so a press with both buttons held sets neither flag.
            _rightMouseDown = e.Buttons == MouseButtons.Alternate;
            _leftMouseDown = e.Buttons == MouseButtons.Primary;

            if (_leftMouseDown)
            {
                _clickPosition = e.Location.X;
                _mouseDownValue = DataBinding.CurrentValue;

                // Presses in an arrow zone do not slide; the step happens on mouse-up instead.
                _sliding = !IsWithinStepperBounds(e.Location.X);
                Invalidate();

                // Raised on every left press, arrow zones included, before any value change.
                StartEditing?.Invoke(this, e);
            }

            e.Handled = true;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            // right-click menu
            if (e.Buttons == MouseButtons.Alternate && _rightMouseDown)
            {
                // Opens only when the press also began as a right press.
                OnRightClicked(e);
                return;
            }

            // While editing, a release only clears the press state.
            if (_inEdit)
            {
                _leftMouseDown = false;
                _sliding = false;
                return;
            }

            // mouse-up outside of the control
            if (_sliding || !_controlRectangle.Contains(new Point(e.Location)))
            {
                // A release after a slide or outside the control ends the interaction without
                // stepping; FinishedEdit is raised only if the value differs from the press value,
                // and no focus return is scheduled on this path.
                _inEdit = _leftMouseDown = _sliding = false;
                
                Invalidate();

                // commit
                if (DataBinding.CurrentValue != _mouseDownValue)
                    FinishedEdit?.Invoke(this, EventArgs.Empty);

                return;
            }

            // decrement left arrow
            if (e.Location.X < _controlRectangle.Left + _stepperWidth)
            {
                // A click in the left zone steps down and one in the right zone steps up, each
                // followed by FinishedEdit; a click in the body changes nothing here.
                DataBinding.CurrentValue -= BaseIncrement();
                FinishedEdit?.Invoke(this, new EventArgs());
            }
            // increment right arrow
            else if (e.Location.X > _controlRectangle.Right - _stepperWidth)
            {
                DataBinding.CurrentValue += BaseIncrement();
                FinishedEdit?.Invoke(this, new EventArgs());
            }

            _leftMouseDown = false;
            e.Handled = true;

            Invalidate();

            // Hands focus back after the delay, unless MaintainFocus is set.
            ScheduleFocusReturn();
        }

        /// <summary>
        /// Restarts a one-shot countdown after which focus goes to the main window. Stop then Start
        /// resets the countdown on repeated clicks, and removing the handler before adding it keeps
        /// exactly one subscription on the reused timer.
        /// </summary>
        private void ScheduleFocusReturn()
        {
            if (MaintainFocus)
                return;

            // Interval is in seconds.
            _focusReturnTimer ??= new UITimer { Interval = FocusReturnDelaySeconds };
            _focusReturnTimer.Elapsed -= FocusReturnTimer_Elapsed;
            _focusReturnTimer.Elapsed += FocusReturnTimer_Elapsed;
            _focusReturnTimer.Stop();
            _focusReturnTimer.Start();
        }

        /// <summary>
        /// Called when a double-click begins editing, so focus is not moved to the main window
        /// mid-edit.
        /// </summary>
        private void CancelFocusReturn()
        {
            _focusReturnTimer?.Stop();
        }

        private void FocusReturnTimer_Elapsed(object sender, EventArgs e)
        {
            // Stopped at once so each scheduling fires a single time.
            _focusReturnTimer.Stop();

            // Focus is left alone if editing started during the delay.
            if (_inEdit)
                return;

            Settings.Instance.Events.SetFocusToMainWindow();
        }

        /// <summary>
        /// Shows the popup at the cursor. Enter triggers confirm and Escape triggers cancel; a hide
        /// that happens once the opening animation has finished also invokes cancel and closes the
        /// popup.
        /// </summary>
        private void OnRightClicked(MouseEventArgs e)
        {
            if (DisableRightClickMenu)
                return;

            DynamicLayout content = CreateRightClickMenuContent(out var confirmButton, out var cancelButton);
            // Footer height fits three button rows of ButtonHeight plus this spacing, plus 6 px.
            int spacing = 3;

            Popup rightClickMenu = new PopupBuilder(content)
                .AddRoundCorners(Settings.Instance.General.DropDownItemCornerRadius)
                .SetPosition(PopupPosition.Cursor)
                .SetHeader(35)
                .SetFooter((Settings.Instance.General.ButtonHeight + spacing) * 3 + 6)
                .SetBackgroundColor(Settings.Instance.Colors.PopupBackgroundColor)
                .SetFocus()
                .AddDropShadow()
                .Build();

            rightClickMenu.Topmost = true;

            rightClickMenu.EscapeKeyPressed += (s, ev) =>
            {
                cancelButton.Hover();
                cancelButton.Clicked?.Invoke(cancelButton);
            };

            rightClickMenu.EnterKeyPressed += (s, ev) =>
            {
                confirmButton.Hover();
                confirmButton.Clicked?.Invoke(confirmButton);
            };

            rightClickMenu.Hiding += (s, ev) =>
            {
                if (!rightClickMenu.IsAnimationFinished)
                    return;

                cancelButton.Clicked?.Invoke(cancelButton);
                rightClickMenu.Close();    
            };

            rightClickMenu.Closed += (s, ev) =>
            {
                Settings.Instance.General.IsPopupVisible = false;
            };

            rightClickMenu.Show(true);
            // The global flag stays true until the Closed handler above clears it.
            Settings.Instance.General.IsPopupVisible = true;
        }

        /// <summary>
        /// Builds the popup body: a title, four compact sliders bound to temporary bindings, and
        /// restore, confirm and cancel buttons. Edits to the temporary bindings are written
        /// straight into DataBinding, so the popup edits live values; the snapshot taken first lets
        /// cancel put everything back.
        /// </summary>
        private DynamicLayout CreateRightClickMenuContent(out CustomButton confirmButton, out CustomButton cancelButton)
        {
            DynamicLayout content = new DynamicLayout { Width = 200 };
            // Snapshot of the binding when the popup opens, used by cancel and to reset the value
            // after a bound changes.
            Dictionary<string, double> initialValues = new Dictionary<string, double>
            {
                { "InitialValue", DataBinding.CurrentValue },
                { "Increment", DataBinding.Increment.Value },
                { "MaxValue", DataBinding.MaxValue },
                { "MinValue", DataBinding.MinValue }
            };

            double step;
            _ = Units.ConvertUnit(DataBinding.MinValue, DataBinding.Unit, DisplayUnit.Unit, out var originalMin);
            _ = Units.ConvertUnit(DataBinding.MaxValue, DataBinding.Unit, DisplayUnit.Unit, out var originalMax);
            _ = Units.ConvertUnit(DataBinding.CurrentValue, DataBinding.Unit, DisplayUnit.Unit, out var originalValue);
            // The step for the bound fields is the largest increment required by the minimum,
            // maximum or value, each measured in display units, then converted back to the data
            // unit.
            double tmpMin = Units.CalculateRequiredIncrement(originalMin, out _);
            double tmpMax = Units.CalculateRequiredIncrement(originalMax, out _);
            double tmpVal = Units.CalculateRequiredIncrement(originalValue, out _);
            _ = Units.ConvertUnit(Math.Max(tmpMin, Math.Max(tmpMax, tmpVal)), DisplayUnit.Unit, DataBinding.Unit, out step);

            // Bound fields are limited by the binding's allowed range and use the data unit.
            NumericalBinding minValueBind = new NumericalBinding
            {
                MaxValue = DataBinding.MaxAllowedValue,
                MinValue = DataBinding.MinAllowedValue,
                Increment = step,
                CurrentValue = DataBinding.MinValue,
                Unit = DataBinding.Unit
            };

            NumericalBinding maxValueBind = new NumericalBinding
            {
                MaxValue = DataBinding.MaxAllowedValue,
                MinValue = DataBinding.MinAllowedValue,
                Increment = step,
                CurrentValue = DataBinding.MaxValue,
                Unit = DataBinding.Unit
            };

            // The increment field has no unit and cannot go below zero.
            NumericalBinding incrementValueBind = new NumericalBinding
            {
                MaxValue = DataBinding.MaxAllowedValue,
                MinValue = 0,
                Increment = step,
                CurrentValue = DataBinding.Increment.Value,
                Unit = Unit.None
            };

            // Decimal places range from 0 to 6 in whole steps.
            NumericalBinding decimalPlaceValueBind = new NumericalBinding
            {
                MaxValue = 6,
                MinValue = 0,
                Increment = 1,
                CurrentValue = DecimalPlaces
            };

            // Simplify gives compact sliders that slide by increments and keep focus; the bound
            // sliders show the display unit without its suffix.
            SliderStepper minSlider = new SliderStepperBuilder(minValueBind)
                .Simplify()
                .SetDecimalPlaces(DecimalPlaces)
                .SetDisplayUnit(DisplayUnit, true)
                .Build();

            SliderStepper maxSlider = new SliderStepperBuilder(maxValueBind)
                .Simplify()
                .SetDecimalPlaces(DecimalPlaces)
                .SetDisplayUnit(DisplayUnit, true)
                .Build();

            SliderStepper incrementSlider = new SliderStepperBuilder(incrementValueBind)
                .Simplify()
                .SetDecimalPlaces(DecimalPlaces)
                .Build();

            // Precision 80 means 80 pixels of drag per decimal place.
            SliderStepper decimalSlider = new SliderStepperBuilder(decimalPlaceValueBind)
                .Simplify()
                .SetPrecision(80)
                .SetDecimalPlaces(0)
                .Build();

            // After writing the new minimum, the field is reset to whatever DataBinding now holds,
            // so the field shows the bound the binding actually has.
            minValueBind.PropertyChanged += (s, e) =>
            {
                DataBinding.MinValue = minValueBind.CurrentValue;
                minValueBind.CurrentValue = DataBinding.MinValue;

                // change current value to min if current value < new min or use initial value
                DataBinding.CurrentValue = DataBinding.CurrentValue < DataBinding.MinValue ? DataBinding.MinValue : initialValues["InitialValue"];
                Invalidate();
            };

            maxValueBind.PropertyChanged += (s, e) =>
            {
                DataBinding.MaxValue = maxValueBind.CurrentValue;
                maxValueBind.CurrentValue = DataBinding.MaxValue;

                // change current value to max if current value > new max or use initial value
                DataBinding.CurrentValue = DataBinding.CurrentValue > DataBinding.MaxValue ? DataBinding.MaxValue : initialValues["InitialValue"];
                Invalidate();
            };

            incrementValueBind.PropertyChanged += (s, e) =>
            {
                // Only CurrentValue changes are forwarded to the increment.
                if (e.PropertyName != nameof(incrementValueBind.CurrentValue))
                    return;

                DataBinding.Increment = incrementValueBind.CurrentValue;
                Invalidate();
            };

            decimalPlaceValueBind.PropertyChanged += (s, e) =>
            {
                DecimalPlaces = (int)decimalPlaceValueBind.CurrentValue;

                UpdateText();

                // The three other sliders follow the new decimal places; the decimal slider itself
                // keeps 0.
                incrementSlider.DecimalPlaces = minSlider.DecimalPlaces = maxSlider.DecimalPlaces = DecimalPlaces;
                minSlider.UpdateText();
                maxSlider.UpdateText();
                incrementSlider.UpdateText();

                Invalidate();
            };

            content.BeginVertical(new Padding(12, 12, 0, 0));

            content.AddRow(
                new LabelBuilder(new StringBinding { Text = DataBinding.Name })
                .AddStyle(LabelFont.Subheader2)
                .SetTextColor(Settings.Instance.Colors.TextOnPopupMenuColor)
                .Build());

            content.EndBeginVertical(new Padding(34, 14, 16, 2), new Size(12, 4));

            content.AddRow(
                new LabelBuilder(UIStrings.MinValue)
                .SetTextColor(Settings.Instance.Colors.TextOnPopupMenuColor)
                .Build(),
                minSlider);

            content.AddRow(
                new LabelBuilder(UIStrings.MaxValue)
                .SetTextColor(Settings.Instance.Colors.TextOnPopupMenuColor)
                .Build(),
                maxSlider);

            content.AddRow(
                new LabelBuilder(UIStrings.Increment)
                .SetTextColor(Settings.Instance.Colors.TextOnPopupMenuColor)
                .Build(),
                incrementSlider);

            content.AddRow(
                new LabelBuilder(UIStrings.Precision)
                .SetTextColor(Settings.Instance.Colors.TextOnPopupMenuColor)
                .Build(),
                decimalSlider);

            content.EndBeginVertical(new Padding(4, 6, 4, 6), new Size(0, 3));

            var revertImg = SVG.CreateSVGIcon(Resources.Icons_Revert, 36, 36, Settings.Instance.Colors.PanelIconColor);
            var confirmImg = SVG.CreateSVGIcon(Resources.Icons_Tick, 36, 36, Settings.Instance.Colors.PanelIconColor);
            var cancelImg = SVG.CreateSVGIcon(Resources.Icons_Delete, 36, 36, Settings.Instance.Colors.PanelIconColor);

            // restore, confirm, cancel buttons
            CustomButton restoreButton = CustomButton.CreateButtonWithIconAndLabel
                (
                    revertImg,
                    UIStrings.RestoreDefault,
                    HorizontalAlignment.Center,
                    (button) =>
                    {
                        // Brings back the defaults saved in OnLoadComplete.
                        DataBinding.RestoreDefaultValues();
                        button.FadesAway();
                        Invalidate();
                    }
                );

            confirmButton = CustomButton.CreateButtonWithIconAndLabel
                (
                    confirmImg,
                    UIStrings.CommitChanges,
                    HorizontalAlignment.Center,
                    (button) =>
                    {
                        // Edits are already on DataBinding, so confirming only fades the button
                        // and raises FinishedEdit.
                        button.FadesAway();
                        FinishedEdit?.Invoke(this, new EventArgs());
                    }
                );

            cancelButton = CustomButton.CreateButtonWithIconAndLabel
                (
                    cancelImg,
                    UIStrings.Cancel,
                    HorizontalAlignment.Center,
                    (button) =>
                    {
                        // The increment is restored before the bounds, and the bounds before the
                        // value, so the value is set against the original range. The minimum is
                        // set on both sides of the maximum, so no edited bound clamps the other.
                        DataBinding.Increment = initialValues["Increment"];
                        DataBinding.MinValue = initialValues["MinValue"];
                        DataBinding.MaxValue = initialValues["MaxValue"];
                        DataBinding.MinValue = initialValues["MinValue"];
                        DataBinding.CurrentValue = initialValues["InitialValue"];
                        button.FadesAway();
                        Invalidate();
                    }
                );

            content.Add(restoreButton);
            content.Add(confirmButton);
            content.Add(cancelButton);

            return content;
        }

        /// <summary>
        /// Converts the increment, kept in display units, into the data unit so it can be added to
        /// CurrentValue.
        /// </summary>
        private double BaseIncrement()
        {
            _ = Units.ConvertUnit(DataBinding.Increment.Value, DisplayUnit.Unit, DataBinding.Unit, out var baseIncrement);
            return baseIncrement;
        }

        /// <summary>
        /// A primary double-click in the body switches to text editing; double-clicks in the arrow
        /// zones or with other buttons are ignored.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (e.Buttons != MouseButtons.Primary)
                return;

            base.OnMouseDoubleClick(e);

            if (IsWithinStepperBounds(e.Location.X))
                return;

            CancelFocusReturn();

            _inEdit = true;
            _sliding = false;
            _leftMouseDown = false;

            Invalidate();

            e.Handled = true;

            // Editing starts on a later UI pass; the check skips it if editing was cancelled or
            // the label is gone by then.
            Application.Instance.AsyncInvoke(() =>
            {
                if (!_inEdit || _label == null)
                    return;

                _label.StartLabelEditing();
            });
        }

        /// <summary>
        /// A typed commit raises StartEditing then FinishedEdit, the same pair the wheel sends.
        /// </summary>
        private void LabelEditingCommitted(object sender, EventArgs e)
        {
            ResetFlags();

            StartEditing?.Invoke(this, e);
            FinishedEdit?.Invoke(this, e);
        }

        private void LabelEditingCanceled(object sender, EventArgs e)
        {
            ResetFlags();
        }

        private void ResetFlags()
        {
            _sliding = _inEdit = false;
            Invalidate();
        }

        /// <summary>
        /// Each wheel event steps by the increment times the vertical delta, bracketed by
        /// StartEditing and FinishedEdit; ignored while editing.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);

            if (_inEdit)
                return;

            StartEditing?.Invoke(this, e);
            DataBinding.CurrentValue += BaseIncrement() * e.Delta.Height;
            FinishedEdit?.Invoke(this, new EventArgs());
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            // Nothing is drawn until DrawGraphics has built the paths.
            if (_background == null)
                return;

            // Without a background only the outline is stroked.
            if (NoBackground)
                pe.Graphics.DrawPath(Settings.Instance.Colors.StrokeColor, _border);
            else
            {
                // Pressed or not hovered uses the plain button color; hovered and not pressed uses
                // the hover variant.
                Color color = _leftMouseDown || !_hover ? Settings.Instance.Colors.ButtonColor
                    : Colors.CalculateHoverColor(Settings.Instance.Colors.ButtonColor, 8);

                pe.Graphics.FillPath(color, _background);
            }

            // Top of the bar, centering it when the control is taller than SliderHeight.
            int position = (Height - SliderHeight) / 2;

            // Fraction of the range the value covers: min 0, max 100, value 25 gives 0.25, a bar
            // 50 px wide on a 201 px control.
            double proportion = (DataBinding.CurrentValue - DataBinding.MinValue) / (DataBinding.MaxValue - DataBinding.MinValue);

            // A value at or below the minimum draws no bar, and the bar is hidden during text
            // editing.
            if (proportion > 0 && !_inEdit && !NoProgressBar)
            {
                IGraphicsPath path = GraphicsPath.GetRoundRect(new RectangleF(new Point(0, position), new Size((int)(proportion * (Width - 1)), SliderHeight)), _borderRadius);
                pe.Graphics.FillPath(Settings.Instance.Colors.HighlightColor, path);
            }

            if (_hover || _leftMouseDown)
            {
                if (!_inEdit)
                {
                    float iconSize = Settings.Instance.General.SliderHeight * _textScalingFactor;
                    // elementsOffsetX is used as the vertical offset that centers the icon:
                    // SliderHeight 24 and icon size 10.08 give (int)6.96 - 2 = 4.
                    int elementsOffsetX = (int)((SliderHeight - iconSize) / 2) - 2;

                    // left
                    pe.Graphics.DrawText(_stepLeft, new PointF(_padding.Left, elementsOffsetX + position));

                    // right
                    pe.Graphics.DrawText(_stepRight, new PointF(Width - _stepperWidth, elementsOffsetX + position));
                }
            }

            base.OnPaint(pe);
        }

        protected override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);

            // Stops and drops the timer so a pending focus return is not delivered after unload; a
            // later ScheduleFocusReturn creates a new one.
            if (_focusReturnTimer != null)
            {
                _focusReturnTimer.Stop();
                _focusReturnTimer.Elapsed -= FocusReturnTimer_Elapsed;
                _focusReturnTimer.Dispose();
                _focusReturnTimer = null;
            }
        }

        /// <summary>
        /// True within _stepperWidth pixels of either edge, ends inclusive: for a 200 px control, X
        /// from 0 to 15 or from 185 to 200.
        /// </summary>
        private bool IsWithinStepperBounds(float positionX)
        {
            bool isLeftStepper = positionX >= _controlRectangle.Left && positionX <= _controlRectangle.Left + _stepperWidth;
            bool isRightStepper = positionX <= _controlRectangle.Right && positionX >= _controlRectangle.Right - _stepperWidth;
            return isLeftStepper || isRightStepper;
        }

        private void UpdateIncrementIfUnset()
        {
            // An increment of zero is treated as unset and replaced by one derived from the value
            // in display units, the unit BaseIncrement expects.
            if (DataBinding.Increment == 0)
            {
                _ = Units.ConvertUnit(DataBinding.CurrentValue, DataBinding.Unit, DisplayUnit.Unit, out var inc);
                DataBinding.Increment = Units.CalculateRequiredIncrement(inc, out _);
            }
        }

        private void DrawGraphics()
        {
            // Origin-based, so it compares directly with mouse positions.
            _controlRectangle = new Rectangle(Size);

            int position = (Height - SliderHeight) / 2;

            // One pixel narrower than the control; the border below is inset one stroke on the
            // left and is two strokes narrower and two strokes shorter.
            Rectangle rectangle = new Rectangle(new Point(0, position), new Size(Width - 1, SliderHeight));

            int strokeWeight = 1;
            Rectangle borderRect = new Rectangle(new Point(strokeWeight, position), new Size(Width - strokeWeight * 2 - 1, SliderHeight - strokeWeight * 2));

            _background = GraphicsPath.GetRoundRect(rectangle, _borderRadius);
            _border = GraphicsPath.GetRoundRect(borderRect, Settings.Instance.General.SliderCornerRadius);
        }
    }
}
