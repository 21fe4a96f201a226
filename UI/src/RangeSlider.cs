/*
 * Draws a two-handle range slider on an Eto Drawable, with editable labels for the start and end
 * values, and defines a rounded panel used as the popup background. OnLoad builds the labels and
 * subscribes to the four NumericalBindings. Any value or bound change goes through the
 * property-changed handlers into FindHandlePositions, which turns values into pixel positions and
 * rebuilds the paths that OnPaint fills. Hovering records whether the pointer is over a handle or
 * the bar. A primary-button drag then shifts the chosen values by the pixel offset scaled to the
 * bound range, wrapping and snapping to Increment. A right click opens a popup that edits the
 * bounds, step and precision live, and cancelling restores the values captured when the popup
 * opened.
 */
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace UI
{
    /// <summary>
    /// Like the normal slider, but with a range and two handles.
    /// </summary>
    public class RangeSlider : Eto.Forms.Drawable
    {
        // Name
        public string Name;
        #region Properties
        /// <summary>
        /// Read from settings once, when the control is constructed. It is also the control's
        /// height, and the track is centred vertically using _topOffset.
        /// </summary>
        public int SliderHeight = Settings.Instance.General.SliderHeight;
        private readonly float _borderRadius = Settings.Instance.General.SliderCornerRadius;
        /// <summary>
        /// Pixel distance within which the pointer counts as being on a handle. The same margin is
        /// kept clear at each handle when deciding whether the pointer is over the bar.
        /// </summary>
        private readonly int _hoverTolerance = 10;
        public double Increment { get; set; } = 1;
        /// <summary>
        /// Unit used only for display by the labels and popup steppers. The bindings keep their own
        /// Unit, and the popup converts between the two.
        /// </summary>
        public UnitBinding DisplayUnit = new UnitBinding() { Unit = Unit.None };
        public NumericalBinding StartValue { get; set; }
        public NumericalBinding EndValue { get; set; }
        public NumericalBinding MinRangeBounds { get; set; }
        public NumericalBinding MaxRangeBounds { get; set; }
        public int DecimalPlaces { get; set; }
        #endregion

        #region Fields
        /// <summary>
        /// Single highlight between the handles, painted when start is not greater than end.
        /// </summary>
        private IGraphicsPath _sliderBar;
        /// <summary>
        /// Outer segment from the left edge to the leftmost handle, painted with _endSliderBar when
        /// start is greater than end (a wrapped range).
        /// </summary>
        private IGraphicsPath _startSliderBar;
        /// <summary>
        /// Outer segment from the rightmost handle to the right edge, used in the wrapped case
        /// only.
        /// </summary>
        private IGraphicsPath _endSliderBar;
        /// <summary>
        /// Full-width track, built by DrawGraphics on a size change; OnPaint draws nothing until it
        /// exists.
        /// </summary>
        private IGraphicsPath _background;
        /// <summary>
        /// Vertical gap above the track that centres it within Height.
        /// </summary>
        private int _topOffset;

        private bool _rightMouseDown;
        private bool _leftMouseDown;
        private bool _inEdit;

        /// <summary>
        /// Snapshot taken at mouse down. Drag offsets are added to these values, not to the current
        /// ones, so repeated move events do not accumulate rounding.
        /// </summary>
        private float _clickPosition;
        private double _mouseDownStartValue;
        private double _mouseDownEndValue;

        /// <summary>
        /// Hover flags are set only while no primary button is held. During a drag they stay fixed,
        /// so the part grabbed at mouse down is the part that moves.
        /// </summary>
        private bool _nearLeftHandle;
        private bool _nearRightHandle;
        private bool _withinBar;

        /// <summary>
        /// Pixel x positions of the handles, derived from the values in FindHandlePositions.
        /// </summary>
        private double _startHandlePosition;
        private double _endHandlePosition;

        private Label _startLabel;
        private Label _endLabel;
        #endregion

        /// <summary>
        /// Only stores the bindings and sizes the control; subscriptions and labels are created in
        /// OnLoad. A width of -1 leaves the width to the layout.
        /// </summary>
        public RangeSlider(NumericalBinding startValue, NumericalBinding endValue, NumericalBinding minRangeBounds, NumericalBinding maxRangeBounds)
        {
            StartValue = startValue;
            EndValue = endValue;
            MinRangeBounds = minRangeBounds;
            MaxRangeBounds = maxRangeBounds;
            Size = new Size(-1, SliderHeight);
            CanFocus = true;
        }

        /// <summary>
        /// The labels are created in OnLoad, so this relies on OnLoad having run. The other two
        /// colours only need a repaint, because OnPaint reads them from Settings on every paint.
        /// </summary>
        public void OnColorChanged(string propertyName, Color newColor)
        {
            switch(propertyName)
            {
                case nameof(Settings.Instance.Colors.TextOnPanelColor):
                    _startLabel.TextColor = newColor;
                    _endLabel.TextColor = newColor;
                    Invalidate();
                    break;
                case nameof(Settings.Instance.Colors.ButtonColor):
                case nameof(Settings.Instance.Colors.HighlightColor):
                    Invalidate();
                    break;
            }
            return;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            DynamicLayout layout = new DynamicLayout();

            // The labels bind directly to StartValue and EndValue and are editable, so typing in
            // them changes the values and comes back through Value_PropertyChanged.
            _startLabel = new LabelBuilder(StartValue)
                .SetAutomaticWidth()
                .SetDecimalPlaces(DecimalPlaces)
                .SetDisplayUnit(DisplayUnit, false)
                .IsEditable()
                .AddStyle(LabelFont.Slider)
                .Build();

            _endLabel = new LabelBuilder(EndValue)
                .SetAutomaticWidth()
                .SetDecimalPlaces(DecimalPlaces)
                .SetDisplayUnit(DisplayUnit, false)
                .IsEditable()
                .AddStyle(LabelFont.Slider)
                .Build();

            Label toLabel = new LabelBuilder("to")
                .AddStyle(LabelFont.Slider)
                .Build();

            _startLabel.TextBoxBlankSpace = _endLabel.TextBoxBlankSpace = 20;

            // Expanding empty cells on both sides centre the three labels horizontally over the
            // drawn track.
            layout.BeginHorizontal();
            layout.Add(null, true);
            layout.Add(_startLabel);
            layout.Add(toLabel);
            layout.Add(_endLabel);
            layout.Add(null, true);

            Content = layout;

            // Removing each handler before adding it keeps a reloaded control from attaching it
            // twice; OnUnLoad removes them again.
            StartValue.PropertyChanged -= Value_PropertyChanged;
            StartValue.PropertyChanged += Value_PropertyChanged;

            EndValue.PropertyChanged -= Value_PropertyChanged;
            EndValue.PropertyChanged += Value_PropertyChanged;

            MaxRangeBounds.PropertyChanged -= RangeBoundsValue_PropertyChanged;
            MaxRangeBounds.PropertyChanged += RangeBoundsValue_PropertyChanged;

            MinRangeBounds.PropertyChanged -= RangeBoundsValue_PropertyChanged;
            MinRangeBounds.PropertyChanged += RangeBoundsValue_PropertyChanged;

            // The value bindings' own limits are copied from the current bounds here and again
            // whenever a bound changes.
            EndValue.MaxValue = StartValue.MaxValue = MaxRangeBounds.CurrentValue;
            EndValue.MinValue = StartValue.MinValue = MinRangeBounds.CurrentValue;

        }
        /// <summary>
        /// Reacts only to CurrentValue changes of either bound. A maximum at or below the minimum
        /// is pushed one Increment above it. For example, min 10, max 5 and Increment 1 make max
        /// 11. The limits are then copied and the handles recomputed.
        /// </summary>
        private void RangeBoundsValue_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
            {                
                if (MaxRangeBounds.CurrentValue <= MinRangeBounds.CurrentValue)
                {
                    MaxRangeBounds.CurrentValue = MinRangeBounds.CurrentValue + Increment;
                }

                EndValue.MaxValue = StartValue.MaxValue = MaxRangeBounds.CurrentValue;
                EndValue.MinValue = StartValue.MinValue = MinRangeBounds.CurrentValue;
                FindHandlePositions();
                Invalidate();
            }
        }

        /// <summary>
        /// Keeps the start and end at least one Increment apart in either direction, since the gap
        /// is taken with Math.Abs. Whichever binding changed is moved back. For example, with
        /// Increment 1, end 5 and start set to 4.5, start becomes 4. Epsilon lets a gap of exactly
        /// Increment survive floating error. With Increment 0 the condition can never be true.
        /// </summary>
        private void Value_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
            {
                double epsilon = 0.000001;
                if (Math.Abs(StartValue.CurrentValue - EndValue.CurrentValue)< Increment - epsilon)
                {
                    // Skipped while the whole bar is dragged. OnMouseMove assigns StartValue
                    // before EndValue, so the gap is briefly checked against the old end.
                    if (!_withinBar || !_leftMouseDown)
                    {
                        // The reference comparison tells which of the two bindings raised the
                        // event.
                        if ((object)(NumericalBinding)sender == (object)StartValue)
                        {
                            StartValue.CurrentValue = EndValue.CurrentValue - Increment;
                        }
                        else if ((object)(NumericalBinding)sender == (object)EndValue)
                        {
                            EndValue.CurrentValue = StartValue.CurrentValue + Increment;
                        }
                    }
                }

                // Runs on every value change, not only on corrections, so the handles and label
                // text always follow the bindings.
                FindHandlePositions();
                _startLabel.UpdateText();
                _endLabel.UpdateText();
                Invalidate();
            }
            
        }
        /// <summary>
        /// The track and handle paths depend on Width and Height, so they are rebuilt here before
        /// the repaint.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            DrawGraphics();
            Invalidate();
        }
        /// <summary>
        /// Detaches from the bindings so they stop calling into an unloaded control.
        /// </summary>
        protected override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);
            StartValue.PropertyChanged -= Value_PropertyChanged;
            EndValue.PropertyChanged -= Value_PropertyChanged;
            MaxRangeBounds.PropertyChanged -= RangeBoundsValue_PropertyChanged;
            MinRangeBounds.PropertyChanged -= RangeBoundsValue_PropertyChanged;
        }
        private void DrawGraphics()
        {
            // Integer division; for example, Height 30 and SliderHeight 20 give an offset of 5.
            _topOffset = (Height - SliderHeight) / 2;
            
            // The track is one pixel narrower than the control.
            RectangleF backgroundRectangle = new RectangleF(new Point(0, _topOffset),
                new Size(Width - 1, SliderHeight));

            // Handle paths depend on _topOffset, so they are recomputed after it changes.
            _background = GraphicsPath.GetRoundRect(backgroundRectangle, _borderRadius);
            FindHandlePositions();
        }
        #region UI Control
        /// <summary>
        /// Clears hover state so no handle outline or hover colour stays painted after the pointer
        /// leaves.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _nearLeftHandle = false;
            _nearRightHandle = false;
            _withinBar = false;
            Invalidate();
        }
        
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // An inverted range is ignored; equal bounds still pass this check.
            if (MaxRangeBounds.CurrentValue < MinRangeBounds.CurrentValue)
            {
                return;
            }
            // A secondary button, or edit mode, disables dragging and hover tracking for this
            // move.
            if (e.Buttons == MouseButtons.Alternate || _inEdit)
            {
                Cursor = Cursors.Default;
                return;
            }
            // Move according to mouse drag
            if (_leftMouseDown)
            {
                // The pixel offset since mouse down, as a fraction of Width, is scaled to the
                // bound range. For example, Width 200, range 0 to 100 and a 50-pixel drag give a
                // move of 25.
                double absRange = MaxRangeBounds.CurrentValue - MinRangeBounds.CurrentValue;
                double movePercentage = (e.Location.X - _clickPosition) / Width;
                double moveAmount = absRange * movePercentage;

                // When the bar spans the whole range and is dragged, the snapshot is shortened by
                // one Increment at the end matching the drag direction. This opens a gap, so the
                // bar can then wrap.
                if (_withinBar && StartValue.CurrentValue == MinRangeBounds.CurrentValue && EndValue.CurrentValue == MaxRangeBounds.CurrentValue)
                {
                    if(movePercentage < 0)
                    {
                        _mouseDownEndValue -= Increment;
                    }
                    else if(movePercentage > 0)
                    {
                        _mouseDownStartValue += Increment;

                    }

                }

                // Both candidates are always computed, but only the parts chosen below are
                // assigned.
                double startValue = _mouseDownStartValue + moveAmount;
                double endValue = _mouseDownEndValue + moveAmount;

                // Values past a bound wrap by one full range, so a dragged end reappears at the
                // opposite side. For example, with bounds 0 to 100, a start of 90 moved by 20
                // becomes 110, then 10, and ends up above the end value (the wrapped state).
                while (startValue < MinRangeBounds.CurrentValue)
                {
                    startValue += absRange;
                }
                while (endValue < MinRangeBounds.CurrentValue)
                {
                    endValue += absRange;
                }
                while (startValue > MaxRangeBounds.CurrentValue)
                {
                    startValue -= absRange;
                }
                while (endValue > MaxRangeBounds.CurrentValue)
                {
                    endValue -= absRange;
                }

                // Snaps to multiples of Increment counted from zero, not from the minimum bound.
                // Rounding to 6 places removes floating noise; for example, 0.30000000004 becomes
                // 0.3.
                if (Increment > 0)
                {
                    startValue = Math.Round(Math.Round(startValue / Increment) * Increment, 6);
                    endValue = Math.Round(Math.Round(endValue / Increment) * Increment, 6);
                }

                // The left handle wins when both handles are within tolerance. The bar moves both
                // values only when neither handle is hovered.
                if (_nearLeftHandle)
                {
                    StartValue.CurrentValue = startValue;
                }
                else if (_nearRightHandle)
                {
                    EndValue.CurrentValue = endValue;
                }
                else if (_withinBar)
                {
                    StartValue.CurrentValue = startValue;
                    EndValue.CurrentValue = endValue;
                }
            }
            // Just hovering around
            else
            {
                // Hover flags are recomputed, and the control is repainted only when one of them
                // changes, not on every move.
                bool initialNearLeft = _nearLeftHandle;
                bool initialNearRight = _nearRightHandle;
                bool initialWithinBar = _withinBar;


                _nearLeftHandle = Math.Abs(e.Location.X - _startHandlePosition) < _hoverTolerance;
                _nearRightHandle = Math.Abs(e.Location.X - _endHandlePosition) < _hoverTolerance;

                // The handles are ordered by pixel position, because start may lie to the right of
                // end.
                double left = _startHandlePosition < _endHandlePosition ? _startHandlePosition : _endHandlePosition;
                double right = _startHandlePosition < _endHandlePosition ? _endHandlePosition : _startHandlePosition;
                // In the wrapped state the highlight is the two outer segments, so "within bar"
                // means beyond the handle span. Otherwise it means strictly between the handles,
                // each side shrunk by the tolerance.
                if (StartValue.CurrentValue > EndValue.CurrentValue)
                {
                    _withinBar = e.Location.X > right + _hoverTolerance || e.Location.X < left - _hoverTolerance;
                }
                else
                {
                    _withinBar = e.Location.X < right - _hoverTolerance && e.Location.X > left + _hoverTolerance;
                }
                
                if(initialNearLeft != _nearLeftHandle || initialNearRight != _nearRightHandle || initialWithinBar != _withinBar)
                {
                    Invalidate();
                }
            }
            // The cursor is set on every handled move, including during a drag, from the flags
            // kept since hover.
            if (_nearLeftHandle || _nearRightHandle)
            {
                Cursor = Cursors.VerticalSplit;
            }
            else if(_withinBar)
            {
                Cursor = Cursors.Pointer;
            }
            else
            {
                Cursor = Cursors.Default;
            }
            // Marking the event handled applies to both the drag and the hover paths.
            e.Handled = true;
        }
        protected override void OnPaint(PaintEventArgs pe)
        {
            // Can sometimes fire before onLoad
            if (_background == null)
            {
                return;
            }
            pe.Graphics.FillPath(Settings.Instance.Colors.ButtonColor, _background);
            // The highlight is lightened while the pointer is over the bar.
            Color colour = _withinBar ? Colors.CalculateHoverColor(Settings.Instance.Colors.HighlightColor, 8) : Settings.Instance.Colors.HighlightColor;
            
            // In the wrapped case the start handle is the left edge of the right segment and the
            // end handle is the right edge of the left segment. The outlines below follow that.
            if (StartValue.CurrentValue > EndValue.CurrentValue)
            {
                pe.Graphics.FillPath(colour, _startSliderBar);
                pe.Graphics.FillPath(colour, _endSliderBar);
                if (_nearLeftHandle)
                {
                    DrawHandle(pe, _endSliderBar, _borderRadius, true);
                }
                else if (_nearRightHandle)
                {
                    DrawHandle(pe, _startSliderBar, _borderRadius, false);
                }
            }
            else
            {
                pe.Graphics.FillPath(colour, _sliderBar);

                // A bar no wider than the radius plus two pixels gets a square outline.
                float cornerCurve = _sliderBar.Bounds.Width > _borderRadius + 2 ? _borderRadius : 0;

                if (_nearLeftHandle)
                {
                    DrawHandle(pe, _sliderBar, cornerCurve, true);
                }
                else if (_nearRightHandle)
                {
                    DrawHandle(pe, _sliderBar, cornerCurve, false);
                }
            }
            // Dividers are drawn over the fills, followed by the base paint.
            DrawDividers(pe);
            base.OnPaint(pe);
        }

        /// <summary>
        /// Draws a vertical tick at each Increment step inside the range. For example, range 10 and
        /// Increment 1 give 10 steps and 9 lines, at 10% to 90% of Width. Nothing is drawn for
        /// fewer than 2 or more than 100 steps. Each line runs from the top of the control to the
        /// bottom of the track.
        /// </summary>
        private void DrawDividers(PaintEventArgs pe)
        {
            double range = MaxRangeBounds.CurrentValue - MinRangeBounds.CurrentValue;

            // Check if we have a valid range and increment
            if (range <= 0 || Increment <= 0)
            {
                return;
            }

            var color = Color.FromArgb(200, 200, 200, 255);
            // Adjust the width of dividers as needed
            var dividerPen = new Pen(color, 1);

            // Calculate the number of dividers
            int numberOfDividers = (int)(range / Increment);

            // Limit the number of dividers to a reasonable range
            if (numberOfDividers > 100 || numberOfDividers < 2)
            {
                return;
            }

            // Draw dividers
            for (int i = 1; i < numberOfDividers; i++)
            {
                float position = (float)(i * Increment / range * Width);
                pe.Graphics.DrawLine(dividerPen, position, 0, position, _topOffset + SliderHeight - 1);
            }
        }

        /// <summary>
        /// Outlines one end of a highlight path with two quarter arcs in the darker highlight
        /// colour and a 2-pixel pen. The left end joins the bottom-left arc (90 to 180 degrees) to
        /// the top-left arc (180 to 270). The right end uses top-right then bottom-right.
        /// </summary>
        private void DrawHandle(PaintEventArgs pe, IGraphicsPath highlightRect, float cornerRadius, bool left)
        {
            // Draw border
            var penWidth = 2f;
            var darkerColor = Settings.Instance.Colors.HighlightColorDarker;
            Pen borderPen = new Pen(darkerColor, penWidth);

            // Create a path for the border
            GraphicsPath borderPath = new GraphicsPath();
            // Arc rectangles are diameters, twice the corner radius.
            int curve = (int)(cornerRadius * 2);
            if (left)
            {
                var leftTop = new Rectangle((int)highlightRect.Bounds.Left + 1, 1, curve, curve);
                var leftBottom = new Rectangle((int)highlightRect.Bounds.Left + 1, (int)highlightRect.Bounds.Bottom  - curve - 2, curve, curve);
                borderPath.AddArc(leftBottom, 90, 90);
                borderPath.AddArc(leftTop, 180, 90);
            }
            else
            {
                var rightTop = new Rectangle((int)highlightRect.Bounds.Right - curve - 2, 1, curve, curve);
                var rightBottom = new Rectangle((int)highlightRect.Bounds.Right - curve - 2, (int)highlightRect.Bounds.Bottom - curve - 2, curve, curve);

                borderPath.AddArc(rightTop, 270, 90);
                borderPath.AddArc(rightBottom, 0, 90);
            }

            // Draw the border on the graphics
            pe.Graphics.DrawPath(borderPen, borderPath);
        }
        /// <summary>
        /// Converts the values to pixels. For example, bounds 0 to 100, Width 200, start 25 and end
        /// 75 give positions 50 and 150. It also rebuilds both the wrapped segments and the single
        /// highlight, so OnPaint can pick either.
        /// </summary>
        private void FindHandlePositions()
        {
            // Bar itself
            double absRange = MaxRangeBounds.CurrentValue - MinRangeBounds.CurrentValue;
            // Equal bounds make this divide by zero.
            double startPercentage = (StartValue.CurrentValue - MinRangeBounds.CurrentValue) / absRange;
            double endPercentage = (EndValue.CurrentValue - MinRangeBounds.CurrentValue) / absRange;
            _startHandlePosition = startPercentage * Width;
            _endHandlePosition = endPercentage * Width;
            bool startIsLeft = _startHandlePosition < _endHandlePosition;

            double leftPosition = startIsLeft ? _startHandlePosition : _endHandlePosition;
            double rightPosition = startIsLeft ? _endHandlePosition : _startHandlePosition;
            // A handle exactly at an edge still leaves a 4-pixel outer segment, so the wrapped
            // segments keep some width.
            leftPosition = leftPosition == 0 ? 4 : leftPosition;
            rightPosition = rightPosition == this.Width ? this.Width - 4 : rightPosition;


            // Left segment from x 0 to the leftmost handle, and right segment from the rightmost
            // handle to Width.
            RectangleF startHandleRectangle = new RectangleF(new Point(0, _topOffset),
                new Size((int)leftPosition, SliderHeight));
            RectangleF endHandleRectangle = new RectangleF(new Point((int)rightPosition, _topOffset),
                new Size((int)(Width - rightPosition), SliderHeight));
            _startSliderBar = GraphicsPath.GetRoundRect(startHandleRectangle, _borderRadius);
            _endSliderBar = GraphicsPath.GetRoundRect(endHandleRectangle, _borderRadius);

            // The highlight goes from the start handle to one pixel before the end handle, using
            // raw positions, so it is only meaningful when start is not past end.
            Rectangle highlightRectangle = new Rectangle(new Point((int)_startHandlePosition, _topOffset),
                new Point((int)_endHandlePosition - 1, _topOffset + SliderHeight - 1));

            float cornerCurve = highlightRectangle.Width > _borderRadius + 2 ? _borderRadius : 0;
            _sliderBar = GraphicsPath.GetRoundRect(highlightRectangle, cornerCurve);
        }

        /// <summary>
        /// Both button flags are recorded, so OnMouseUp can tell a full right click. Only a primary
        /// press snapshots the click position and the values used for dragging.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            _rightMouseDown = e.Buttons == MouseButtons.Alternate;
            _leftMouseDown = e.Buttons == MouseButtons.Primary;
            if (_leftMouseDown)
            {
                _clickPosition = e.Location.X;
                _mouseDownStartValue = StartValue.CurrentValue;
                _mouseDownEndValue = EndValue.CurrentValue;
                Invalidate();
            }
            e.Handled = true;
        }
        
        /// <summary>
        /// A right click needs the secondary button at both down and up. That path opens the popup
        /// and returns early, without calling the base handler or clearing _leftMouseDown.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Check for right click
            if (e.Buttons == MouseButtons.Alternate && _rightMouseDown)
            {
                OnRightClicked(e);
                return;
            }
            base.OnMouseUp(e);
            _leftMouseDown = false;
            e.Handled = true;
            Invalidate();
        }

        private void OnRightClicked(MouseEventArgs e)
        {
            // The popup visibility flag is cleared when the popup closes.
            EventHandler<EventArgs> onPopupClosed = (s, ev) => Settings.Instance.General.IsPopupVisible = false;
            var rightClickMenu = new Popup(new RoundedPanel(CreateRightClickMenuContent(out var commitButton, out var cancelButton))
                {
                    Width = 200
                })
            {
                ShowArrow = false,
            };
            rightClickMenu.Closed += onPopupClosed;
            // Escape and Enter trigger the cancel and commit buttons' click handlers, as if the
            // buttons were clicked.
            rightClickMenu.KeyUp += (s, ev) =>
            {
                if (ev.Key == Keys.Escape)
                {
                    cancelButton.Hover(); cancelButton.Clicked?.Invoke(cancelButton);
                }
                if (ev.Key == Keys.Enter)
                {
                    commitButton.Hover(); commitButton.Clicked?.Invoke(commitButton);
                }
            };
            // Losing focus counts as cancel, which restores the opening values, and closes the
            // popup. It is ignored until the popup's animation has finished.
            rightClickMenu.LostFocus += (s, ev) =>
            {
                if (!rightClickMenu.IsAnimationFinished)
                {
                    return;
                }
                cancelButton.Clicked?.Invoke(cancelButton);
                rightClickMenu.Close();
            };
            rightClickMenu.Show();
        }
        /// <summary>
        /// Builds the popup contents. Each editor works on its own binding, and handlers push
        /// changes back into the slider's bindings at once, so the edits are live. The two buttons
        /// are returned so the popup's key and focus handlers can trigger them.
        /// </summary>
        private DynamicLayout CreateRightClickMenuContent(out CustomButton commitButton, out CustomButton cancelButton)
        {
            DynamicLayout layout = new DynamicLayout() { Width = 200 };

            

            // Snapshot taken when the menu opens. Restore and cancel reset to it, and the bound
            // editors use it to return start and end once a clamp no longer applies.
            var initialValues = new Dictionary<string, double>
            {
                { "InitialStartValue", StartValue.CurrentValue },
                { "InitialEndValue", EndValue.CurrentValue },
                { "Increment", Increment },
                { "MinValue", MinRangeBounds.CurrentValue },
                { "MaxValue", MaxRangeBounds.CurrentValue },
                { "DecimalPlaces", DecimalPlaces }
                
            };


            double increment;
            // The bounds and Increment are converted into the display unit. Each gives a step and
            // a decimal-place count.
            Units.ConvertUnit(MinRangeBounds.CurrentValue, StartValue.Unit, DisplayUnit.Unit, out increment);
            double increment2;
            Units.ConvertUnit(MaxRangeBounds.CurrentValue, EndValue.Unit, DisplayUnit.Unit, out increment2);
            double increment3;
            Units.ConvertUnit(Increment, StartValue.Unit, DisplayUnit.Unit, out increment3);

            int minPlaces = 0;
            int maxPlaces = 0;
            int incrementPlaces = 0;
            var inc1 = Units.CalculateRequiredIncrement(increment, out minPlaces);
            var inc2 = Units.CalculateRequiredIncrement(increment2, out maxPlaces);
            var inc3 = Units.CalculateRequiredIncrement(increment3, out incrementPlaces);

            // Get the fewest decimal places among the three
            var decimalPlace = Math.Min(Math.Min(incrementPlaces, minPlaces), maxPlaces);
            decimalPlace = decimalPlace < 0 ? 0 : decimalPlace;

            // Get the largest increment among the three
            // Convert it to the binding's unit and use it as the slider increment
            var largestIncrement = Math.Max(inc1, Math.Max(inc2, inc3));
            // The largest of the three steps, converted back into the binding's unit, becomes the
            // step of the increment editor.
            Units.ConvertUnit(largestIncrement, DisplayUnit.Unit, StartValue.Unit, out var sliderInc);
            
            // The bound editors have no limits of their own; the ordering of the bounds is
            // enforced by RangeBoundsValue_PropertyChanged once the value is pushed back.
            var minValueBinding = new NumericalBinding()
            {
                MinValue = double.MinValue,
                MaxValue = double.MaxValue,
                Increment = Increment,
                CurrentValue = MinRangeBounds.CurrentValue,
                Unit = StartValue.Unit,
            };

            var maxValueBinding = new NumericalBinding()
            {
                MinValue = double.MinValue,
                MaxValue = double.MaxValue,
                Increment = Increment,
                CurrentValue = MaxRangeBounds.CurrentValue,
                Unit = EndValue.Unit,
            };


            var incrementValueBinding = new NumericalBinding()
            {
                MinValue = 0,
                MaxValue = double.MaxValue,
                Increment = sliderInc,
                CurrentValue = Increment,
                Unit = StartValue.Unit,
            };


            // Precision is limited to 0 to 6 places, matching the 6-place rounding used for
            // values.
            var decimalPlaceValueBinding = new NumericalBinding()
            {
                MinValue = 0,
                MaxValue = 6,
                Increment = 1,
                CurrentValue = DecimalPlaces,
            };


            // Create the sliders
            var minSlider = new SliderStepperBuilder(minValueBinding)
                .Simplify()
                .SetDecimalPlaces(DecimalPlaces)
                .SetDisplayUnit(DisplayUnit, true)
                .Build();

            var maxSlider = new SliderStepperBuilder(maxValueBinding)
                .Simplify()
                .SetDecimalPlaces(DecimalPlaces)
                .SetDisplayUnit(DisplayUnit, true)
                .Build();

            var incrementSlider = new SliderStepperBuilder(incrementValueBinding)
                .Simplify()
                .SetDecimalPlaces(DecimalPlaces)
                .SetDisplayUnit(DisplayUnit, true)
                .Build();

            var decimalPlacesSlider = new SliderStepperBuilder(decimalPlaceValueBinding)
                .Simplify()
                .SetPrecision(80)
                .SetDecimalPlaces(0)
                .Build();

            // Setting MinRangeBounds triggers RangeBoundsValue_PropertyChanged. Start and end are
            // then lifted to the new minimum, or else set back to their opening values. For
            // example, an opening start of 20 becomes 30 when the min is raised to 30, and returns
            // to 20 if the min is lowered to 10.
            minValueBinding.PropertyChanged += (s, e) =>
            {
                MinRangeBounds.CurrentValue = Math.Round(minValueBinding.CurrentValue, 6);
                StartValue.CurrentValue = StartValue.CurrentValue < MinRangeBounds.CurrentValue ? MinRangeBounds.CurrentValue : initialValues["InitialStartValue"];
                EndValue.CurrentValue = EndValue.CurrentValue < MinRangeBounds.CurrentValue ? MinRangeBounds.CurrentValue : initialValues["InitialEndValue"];
            };

            // Same as the minimum, mirrored: start and end are lowered to a smaller maximum, or
            // else set back to their opening values.
            maxValueBinding.PropertyChanged += (s, e) =>
            {
                MaxRangeBounds.CurrentValue = Math.Round(maxValueBinding.CurrentValue, 6);
                StartValue.CurrentValue = StartValue.CurrentValue > MaxRangeBounds.CurrentValue ? MaxRangeBounds.CurrentValue : initialValues["InitialStartValue"];
                EndValue.CurrentValue = EndValue.CurrentValue > MaxRangeBounds.CurrentValue ? MaxRangeBounds.CurrentValue : initialValues["InitialEndValue"];
            };

            // The new Increment takes effect at once for drag snapping, the gap rule and the
            // dividers.
            incrementValueBinding.PropertyChanged += (s, e) => Increment = incrementValueBinding.CurrentValue;
            // The new precision goes to both value labels and the three numeric editors, and their
            // text is refreshed.
            decimalPlaceValueBinding.PropertyChanged += (s, e) =>
            {
                DecimalPlaces = (int)decimalPlaceValueBinding.CurrentValue;
                _startLabel.DecimalPlaces = DecimalPlaces;
                _endLabel.DecimalPlaces = DecimalPlaces;

                _startLabel.UpdateText();
                _endLabel.UpdateText();

                incrementSlider.DecimalPlaces = minSlider.DecimalPlaces = maxSlider.DecimalPlaces = DecimalPlaces;
                minSlider.UpdateText();
                maxSlider.UpdateText();
                incrementSlider.UpdateText();


                Invalidate();

            };

            // Add the sliders to the layout
            layout.BeginVertical(new Padding(12, 12, 0, 0));
            // The popup header shows the slider's Name.
            layout.AddRow(new LabelBuilder(new StringBinding() { Text = Name }).AddStyle(LabelFont.Subheader2).Build());
            layout.EndBeginVertical(new Padding(34, 14, 16, 2), new Size(12, 4));
            
            layout.AddRow(new LabelBuilder(UIStrings.MinValue).Build(), minSlider);
            layout.AddRow(new LabelBuilder(UIStrings.MaxValue).Build(), maxSlider);
            layout.AddRow(new LabelBuilder(UIStrings.Increment).Build(), incrementSlider);
            layout.AddRow(new LabelBuilder(UIStrings.Precision).Build(), decimalPlacesSlider);
            layout.EndBeginVertical(new Padding(4,6,4,6), new Size(0, 3));
            
            
            // Resets through the editor bindings, so their handlers push the bounds, step and
            // precision back. The popup stays open.
            var restoreDefault = CustomButton.CreateButtonWithIconAndLabel(Settings.Instance.Icons.Revert, UIStrings.RestoreDefault, HorizontalAlignment.Center, button =>
            {
                StartValue.CurrentValue = initialValues["InitialStartValue"];
                EndValue.CurrentValue = initialValues["InitialEndValue"];
                incrementValueBinding.CurrentValue = initialValues["Increment"];
                minValueBinding.CurrentValue = initialValues["MinValue"];
                maxValueBinding.CurrentValue = initialValues["MaxValue"];
                decimalPlaceValueBinding.CurrentValue = initialValues["DecimalPlaces"];
            });
            // Commit only dismisses, because every edit has already been applied.
            commitButton = CustomButton.CreateButtonWithIconAndLabel(Settings.Instance.Icons.Tick, UIStrings.CommitChanges, HorizontalAlignment.Center, button =>
            {
                button.FadesAway();
            });
            // Same reset as restore, then dismisses.
            cancelButton = CustomButton.CreateButtonWithIconAndLabel(Settings.Instance.Icons.Delete, UIStrings.Cancel, HorizontalAlignment.Center, button =>
            {
                StartValue.CurrentValue = initialValues["InitialStartValue"];
                EndValue.CurrentValue = initialValues["InitialEndValue"];
                incrementValueBinding.CurrentValue = initialValues["Increment"];
                minValueBinding.CurrentValue = initialValues["MinValue"];
                maxValueBinding.CurrentValue = initialValues["MaxValue"];
                decimalPlaceValueBinding.CurrentValue = initialValues["DecimalPlaces"];
                button.FadesAway();
            });

            layout.Add(restoreDefault);
            layout.Add(commitButton);
            layout.Add(cancelButton);

            return layout;
        }
        #endregion
    }

    /// <summary>
    /// Paints a filled rounded rectangle behind its content, with optional header and footer bands
    /// in the light button colour that are rounded only on their outer corners, then the border.
    /// With CornerRadius 0, the constructor's default, the inset is 0 and the fill covers the
    /// control. With radius 8 on a 200 by 100 panel, it is 196 by 96 at (2,2).
    /// </summary>
    public class RoundedPanel : Drawable
    {
        public float HeaderHeight { get; set; }
        public float FooterHeight { get; set; }
        public Color Background { get; set; }
        public Color Border { get; set; }
        public float CornerRadius { get; set; }
        public RoundedPanel(Control content)
        {
            this.Background = Settings.Instance.Colors.PopupBackgroundColor;
            // The border is transparent by default, so the outline drawn last stays invisible
            // until Border is set.
            this.Border = Eto.Drawing.Colors.Transparent;
            this.Content = content;
            this.CornerRadius = 0;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The 2-pixel inset applies only when corners are rounded.
            var borderWidth = this.CornerRadius == 0 ? 0 : 2;
            var mainRect = new RectangleF(borderWidth, borderWidth, this.Width - 2 * borderWidth, this.Height - 2 * borderWidth);
            var mainRoundRect = GraphicsPath.GetRoundRect(mainRect, this.CornerRadius);

            e.Graphics.FillPath(this.Background, mainRoundRect);
            if(this.HeaderHeight > 0)
            {
                var headerRect = new RectangleF(borderWidth, borderWidth, mainRect.Width, this.HeaderHeight);
                var headerRoundRect = GraphicsPath.GetRoundRect(headerRect, this.CornerRadius, this.CornerRadius, 0, 0);
                e.Graphics.FillPath(Settings.Instance.Colors.ButtonColorLight, headerRoundRect);
            }
            if (this.FooterHeight > 0)
            {
                // The footer band is placed against the bottom inset and spans the same width as
                // the main rectangle.
                var footerRect = new RectangleF(borderWidth, this.Height - borderWidth - this.FooterHeight, mainRect.Width, this.FooterHeight);
                var footerRoundRect = GraphicsPath.GetRoundRect(footerRect, 0, 0, this.CornerRadius, this.CornerRadius);
                e.Graphics.FillPath(Settings.Instance.Colors.ButtonColorLight, footerRoundRect);
            }
            e.Graphics.DrawPath(this.Border, mainRoundRect);
        }

    }
}
