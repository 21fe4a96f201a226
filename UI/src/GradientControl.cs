using System;
using System.Collections.Generic;
using System.Linq;
using Color = Eto.Drawing.Color;
using Settings = UI.Settings;
using System.ComponentModel;
using Rhino.Commands;
using Rhino;
using Strings = UI;
using System.Collections.ObjectModel;

namespace UI
{
  public class GradientControl : AnimatedControlBase
  {
    /// <summary>
    /// Legend values in the binding's own unit, converted to the display unit only when painted.
    /// Controls built inactive leave this null, and OnPaint reads it only when DisplayLabels is
    /// true.
    /// </summary>
    private System.Collections.Generic.List<double> _labels = null;
    /// <summary>
    /// Cache filled by DrawGraphics, pairing each segment's brush with the rounded rectangle it
    /// fills. A new brush is created per segment, so keys never collide, and the whole map is
    /// cleared before each rebuild.
    /// </summary>
    private Dictionary<Eto.Drawing.Brush, Eto.Drawing.IGraphicsPath> _subGradients = new Dictionary<Eto.Drawing.Brush, Eto.Drawing.IGraphicsPath>();
    /// <summary>
    /// Colour of the stop hit by the last mouse press; the double-click handler seeds the colour
    /// dialog with it.
    /// </summary>
    private Color _activeColor;
    private bool _expanded = false;
    /// <summary>
    /// Switches between the plain slider height and the taller height at which stop grips are drawn
    /// and can be hit.
    /// </summary>
    public bool Expanded
    {
      get =>_expanded;
      set
      {
        // Returning on an unchanged value keeps a running height animation from being restarted.
        if (_expanded == value)
          return;

        _expanded = value;
        var targetHeight = _expanded? _expandedGradientHeight : Settings.Instance.General.SliderHeight;

        // Before load there is no animation to drive, so the height is applied at once and the
        // control resized to gradient plus label height.
        if (Loaded)
          InitializeAnimation(_gradientHeight, _currentGradientHeight, targetHeight);
        else
        {
          _currentGradientHeight = targetHeight;
          Height = _currentGradientHeight + _currentLabelHeight;
        }
        Invalidate();
      }
    }
    /// <summary>
    /// Set only when a press lands on a grip; while it is true OnMouseMove drags the selected stop
    /// instead of hover-testing.
    /// </summary>
    private bool _mouseDown = false;
    /// <summary>
    /// Recomputed on every mouse move as primary button held with a stop selected, and cleared
    /// again on mouse up.
    /// </summary>
    private bool _gradientStopDragging = false;
    private bool _mouseOver = false;
    /// <summary>
    /// Value shown in the stop popup, in the binding's range units. Every write to it, from hover,
    /// drag or label editing, runs HighlightedStopPosition_PropertyChanged.
    /// </summary>
    private NumericalBinding _highlightedStopPosition = null;
    private Label _highlightedStopPositionLabel = null;
    private Popup _highlightedStopPositionPopup = null;
    /// <summary>
    /// Set whenever numbers or units change, so the next hover recomputes the popup's width and
    /// offset; otherwise hovering reuses the last layout.
    /// </summary>
    private bool _popupPositionNeedsUpdate = false;
    /// <summary>
    /// Lets only the first size change force the control's height to gradient plus label height.
    /// </summary>
    private bool _firstTimeToResize = false;
    private Popup _dropDownMenu;

    private readonly float _borderRadius = Settings.Instance.General.SliderCornerRadius; // Radius of the rounded edges of the slider

    /// <summary>
    /// Grip radius while hovered. CheckGripHover uses the stop's current radius, so a hovered grip
    /// also has the larger hit area.
    /// </summary>
    private float _gradientStopRadiusActive = 5.6f;
    private float _gradientStopRadius = 4f; // Radius of the slider grip

    /// <summary>
    /// Heights in pixels; a label height of 0 means the legend strip is hidden.
    /// </summary>
    private int _currentLabelHeight = 0;
    private int _expandedLabelHeight = 13;
    private int _currentGradientHeight = 0;
    private int _expandedGradientHeight = 48;

    /// <summary>
    /// Keys handed to InitializeAnimation and matched again in UpdateAnimatedValue; they only need
    /// to differ from each other.
    /// </summary>
    private const string _gradientHeight = "Gradient";
    private const string _labelHeight = "Label";
    private const string _popupHeight = "Popup";

    public GradientBinding GradientBinding { get; set; }
    public UnitBinding DisplayUnit { get; set; }

    /// <summary>
    /// When false, mouse editing is off; it is also cleared while the dropdown or right-click menu
    /// is open.
    /// </summary>
    public bool Active;
    public bool DisplayLabels;  // Are legend labels (min + max only when not expanded, others when expanded) displayed
    /// <summary>
    /// The icon is painted at the right edge in OnPaint, and CheckIfMouseIsOverDeleteButton uses
    /// the same geometry for its hit test.
    /// </summary>
    internal bool HasDeleteButton;
    internal Eto.Drawing.Image DeleteIcon = Settings.Instance.Icons.Delete;

    /// <summary>
    /// Editable form of the control: active by default, with the popup label, unit binding and
    /// subscriptions set up in InitializeControl.
    /// </summary>
    public GradientControl(GradientBinding gradientBinding, bool active = true, bool displayLabels = false)
    {
      InitializeControl(gradientBinding, active, displayLabels);
    }

    /// <summary>
    /// Builds a gradient with no explicit range by chaining to the constructor below with null min
    /// and max.
    /// </summary>
    public GradientControl(List<GradientStop> stops, bool stepped = false, bool hasDeleteButton = false, string id = "")
        : this(stops, null, null, stepped, hasDeleteButton, id) { }
    /// <summary>
    /// Used for preset entries: wraps the stops in a new binding, overrides min and max only when
    /// given, and always starts inactive and without labels.
    /// </summary>
    public GradientControl(List<GradientStop> stops, double? minValue, double? maxValue, bool stepped = false, bool hasDeleteButton = false, string id = "")
    {
      var gradientBinding = new GradientBinding(stops, id, stepped);

      if (minValue.HasValue)
        gradientBinding.MinValue.CurrentValue = minValue.Value;

      if (maxValue.HasValue)
        gradientBinding.MaxValue.CurrentValue = maxValue.Value;

      InitializeControl(gradientBinding, false, false);
      HasDeleteButton = hasDeleteButton;
      // A stepped gradient's last stop only closes the last band and its colour is never filled
      // (DrawGraphics uses colorOffset 0), so the second-to-last stop gives the rightmost visible
      // colour; with 5 stops that is index 3, otherwise index 4.
      var lastElement = GradientBinding.Stops.Count - (stepped? 2 : 1);
      // The delete icon sits over the right end, so it is recoloured for contrast against that
      // end's colour.
      var color = Colors.CalculateColorBasedOnBrightness(GradientBinding.Stops[lastElement].Color);
      DeleteIcon = Colors.ChangeIconColor(DeleteIcon, color);
    }

    /// <summary>
    /// Shared set-up for both constructors. Inactive controls return after the height defaults, so
    /// they never get the sub-binding subscriptions, the KeyDown handler, DisplayUnit or the popup
    /// label; the code that uses those runs only when Active is true.
    /// </summary>
    void InitializeControl(GradientBinding gradientBinding, bool active, bool displayLabels)
    {
      GradientBinding = gradientBinding;
      Active = active;
      DisplayLabels = displayLabels;
      // Removing before adding keeps the handler from being attached twice if set-up runs again on
      // the same binding.
      GradientBinding.PropertyChanged -= GradientBinding_SubpropertiesChanged;
      GradientBinding.PropertyChanged += GradientBinding_SubpropertiesChanged;
      // Starts collapsed at slider height; the label strip starts open or hidden according to
      // DisplayLabels.
      _currentGradientHeight = Settings.Instance.General.SliderHeight;
      _currentLabelHeight = DisplayLabels? _expandedLabelHeight : 0;
      if (!Active)
        return;

      GradientBinding.MinValue.PropertyChanged -= GradientBinding_SubpropertiesChanged;
      GradientBinding.MinValue.PropertyChanged += GradientBinding_SubpropertiesChanged;
      GradientBinding.MaxValue.PropertyChanged -= GradientBinding_SubpropertiesChanged;
      GradientBinding.MaxValue.PropertyChanged += GradientBinding_SubpropertiesChanged;
      GradientBinding.Decimal.PropertyChanged -= GradientBinding_SubpropertiesChanged;
      GradientBinding.Decimal.PropertyChanged += GradientBinding_SubpropertiesChanged;
      _labels = GenerateLegendLabels(GradientBinding.MinValue.CurrentValue, GradientBinding.MaxValue.CurrentValue);

      EnableAnimationSmoothing = true;
      CanFocus = true;
      KeyDown -= GradientControl_KeyDown;
      KeyDown += GradientControl_KeyDown;
      DisplayUnit = new UnitBinding()
      {
        Unit = GradientBinding.DisplayUnit
      };

      // Limits are set to the double extremes so the binding itself does not clamp; the stop
      // handler clamps to the gradient range or reacts to out-of-range values itself.
      _highlightedStopPosition = new NumericalBinding()
      {
        MinValue = double.MinValue,
        MaxValue = double.MaxValue,
        Unit = GradientBinding.Unit
      };

      _highlightedStopPosition.PropertyChanged += HighlightedStopPosition_PropertyChanged;

      // The popup label takes its decimals from the binding and hides the unit suffix when the
      // binding has no unit.
      _highlightedStopPositionLabel = new LabelBuilder(_highlightedStopPosition)
        .SetDecimalPlaces((int)GradientBinding.Decimal.CurrentValue)
        .SetTextAlignment(Eto.Forms.TextAlignment.Center)
        .AddStyle(LabelFont.ToolTip)
        .SetDisplayUnit(DisplayUnit, GradientBinding.Unit == Unit.None)
        .AddPadding(new Eto.Drawing.Padding(4))
        .Build();

      // Matches _analytical, the only category flag that starts active, so UpdateButtonState
      // treats Analytical as already selected.
      _activeCategory = _analytical;
    }

    /// <summary>
    /// Re-raising CurrentValue makes the popup label render again in the new unit; it also runs the
    /// stop handler below for any selected stop.
    /// </summary>
    void DisplayUnit_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      _highlightedStopPosition.InvokePropertyChange(nameof(NumericalBinding.CurrentValue));
    }

    /// <summary>
    /// Acts on the first selected stop only. A value outside min to max while no drag is running
    /// either grows the range for an edge stop or deletes the stop; any other value is clamped and
    /// moves the stop.
    /// </summary>
    void HighlightedStopPosition_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
      {
        var stop = GradientBinding.Stops.Where(x => x.Selected).FirstOrDefault();
        if (stop != null)
        {
          var index = GradientBinding.Stops.IndexOf(stop);
          // During a drag this stays false and the value is clamped instead. For example, with
          // range 0 to 10, typing 12 for the last stop grows the maximum to 12, while typing it
          // for a middle stop removes that stop.
          var wasDraggedOutside = !_gradientStopDragging && (_highlightedStopPosition.CurrentValue < GradientBinding.MinValue.CurrentValue || _highlightedStopPosition.CurrentValue > GradientBinding.MaxValue.CurrentValue);

          if (wasDraggedOutside && TryGrowRangeForEdgeStop(index))
          {
            // Range was grown — skip the delete/position logic below.
          }
          else if (wasDraggedOutside)
          {
            GradientBinding.Stops.RemoveAt(index);
            _highlightedStopPositionPopup.Hide();
          }
          else
          {
            _highlightedStopPosition.Unit = GradientBinding.Unit;
            _highlightedStopPositionLabel.HideUnitSuffix = DisplayUnit.Unit == Unit.None;
            // Clamps the value into range, then converts it to a 0 to 1 position: with min 0, max
            // 10 and value 2.5 the position is 0.25.
            _highlightedStopPosition.CurrentValue = Math.Min(GradientBinding.MaxValue.CurrentValue, Math.Max(GradientBinding.MinValue.CurrentValue, _highlightedStopPosition.CurrentValue));
            stop.Position = (float)((_highlightedStopPosition.CurrentValue - GradientBinding.MinValue.CurrentValue) / (GradientBinding.MaxValue.CurrentValue - GradientBinding.MinValue.CurrentValue));
            stop.Position = Math.Min(Math.Max(stop.Position, 0), 1);
            // Pixel location is kept current here so the grip hit test and popup placement follow
            // the stop before the next paint.
            stop.PixelLocation = new Eto.Drawing.PointF(Width * stop.Position, _currentGradientHeight / 2);
            // Moving an edge stop inward would leave an empty end on the bar, so a stop of the
            // same colour is added at 0 or 1.
            FillEdgeGaps(index);

            _highlightedStopPositionLabel.UpdateText();
            // Width and offset are recomputed on each change because the text width changes with
            // the value.
            _highlightedStopPositionPopup.Width = (int)_highlightedStopPositionLabel.GetPreferredSize().Width;
            _highlightedStopPositionPopup.Offset = SetPopupPosition(stop);
            _highlightedStopPositionPopup.UpdateApplicationDockedPopUpPosition();
          }
          // Sort runs before the Stops notification so observers and the following redraw see the
          // list after the move, removal or range change.
          GradientBinding.Sort();
          GradientBinding.InvokePropertyChange(nameof(GradientBinding.Stops));
          DrawGraphics();
          Invalidate();
        }
      }
    }

    /// <summary>
    /// Delete and Backspace remove the first selected stop that is neither first nor last; the key
    /// is marked handled even when nothing is removed.
    /// </summary>
    void GradientControl_KeyDown(object sender, Eto.Forms.KeyEventArgs e)
    {
      if (e.Key != Eto.Forms.Keys.Delete && e.Key != Eto.Forms.Keys.Backspace)
        return;

      e.Handled = true;
      // Never allow removing the first or last stops
      for (int i = 1; i < GradientBinding.Stops.Count - 1; i++)
      {
        if (GradientBinding.Stops[i].Selected)
        {
          GradientBinding.Stops.RemoveAt(i);
          _highlightedStopPositionPopup.Hide();
          DrawGraphics();
          Invalidate();
          break;
        }
      }
    }

    /// <summary>
    /// Shared handler for the binding and for its min, max and decimal sub-bindings, so sender
    /// tells which one changed; the paths are rebuilt first for every change.
    /// </summary>
    void GradientBinding_SubpropertiesChanged(object sender, PropertyChangedEventArgs e)
    {
      DrawGraphics();
      // Syncs the local unit binding and the unit toggles only when they differ, so the
      // DisplayUnit notification raised by RefreshUnitDependentText does not loop back into it.
      if (e.PropertyName == nameof(GradientBinding.DisplayUnit)
          && DisplayUnit != null
          && DisplayUnit.Unit != GradientBinding.DisplayUnit)
      {
        DisplayUnit.Unit = GradientBinding.DisplayUnit;
        SyncDisplayUnitButtons();
        RefreshUnitDependentText();
      }

      if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
      {
        // Keeps max above min by at least 0.1: setting max to 4 with min 5 makes it 5.1. That
        // write raises this handler again for MaxValue, which then finds a valid range.
        if (GradientBinding.MaxValue.CurrentValue <= GradientBinding.MinValue.CurrentValue)
          GradientBinding.MaxValue.CurrentValue = GradientBinding.MinValue.CurrentValue + 0.1;
        // The sliders exist only after OnLoadComplete, so decimal places reach the three text
        // controls only once the control has loaded.
        if (_highlightedStopPositionLabel != null && _rightClickMenuMinSlider != null && _rightClickMenuMaxSlider != null)
        {
          _highlightedStopPositionLabel.DecimalPlaces = _rightClickMenuMinSlider.DecimalPlaces = _rightClickMenuMaxSlider.DecimalPlaces = (int)GradientBinding.Decimal.CurrentValue;
          _rightClickMenuMinSlider.UpdateText();
          _rightClickMenuMaxSlider.UpdateText();
          _highlightedStopPositionLabel.UpdateText();
        }
        _popupPositionNeedsUpdate = true;
        _labels = GenerateLegendLabels(GradientBinding.MinValue.CurrentValue, GradientBinding.MaxValue.CurrentValue);

        // A range change moves every stop's value, so listeners of Stops are told as well.
        if (object.Equals(sender, GradientBinding.MinValue) || object.Equals(sender, GradientBinding.MaxValue))
        {
          if (!object.Equals(sender, GradientBinding))
            GradientBinding.InvokePropertyChange(nameof(GradientBinding.Stops));
        }
      }
      Invalidate();
    }

    /// <summary>
    /// Only these theme colours affect what OnPaint draws, so only they trigger a repaint.
    /// </summary>
    public void OnColorChanged(string propertyName, Eto.Drawing.Color newColor)
    {
      if (propertyName == nameof(Settings.Colors.StrokeColor) || propertyName == nameof(Settings.Colors.IconColor)
        || propertyName == nameof(Settings.Colors.ButtonColorLight) || propertyName == nameof(Settings.Colors.ScrollablePanelBackgroundColor))
      {
        Invalidate();
      }
    }

    protected override void OnLoadComplete(EventArgs e)
    {
      // Builds the paths before the base load step so they exist for the first paint, for inactive
      // controls too.
      DrawGraphics();
      base.OnLoadComplete(e);
      if (!Active)
        return;

      // The label's unit binding is set only now; the unit is re-read from the binding in case it
      // changed after construction.
      _highlightedStopPositionLabel.DisplayUnit = DisplayUnit;
      // Delayed update
      if (DisplayUnit.Unit != GradientBinding.DisplayUnit)
        DisplayUnit.Unit = GradientBinding.DisplayUnit;
      DisplayUnit.PropertyChanged -= DisplayUnit_PropertyChanged;
      DisplayUnit.PropertyChanged += DisplayUnit_PropertyChanged;

      // Min, max and decimal sliders for the right-click menu are built here, after load, and
      // rebuilt on each load against the same bindings.
      _rightClickMenuMinSlider = new SliderStepperBuilder(GradientBinding.MinValue)
        .Simplify()
        .SetDisplayUnit(DisplayUnit, false)
        .SetDecimalPlaces((int)GradientBinding.Decimal.CurrentValue)
        .Build();

      _rightClickMenuMaxSlider = new SliderStepperBuilder(GradientBinding.MaxValue)
        .SetDisplayUnit(DisplayUnit, false)
        .Simplify()
        .SetDecimalPlaces((int)GradientBinding.Decimal.CurrentValue)
        .Build();

      // Decimal count is shown as a whole number.
      _rightClickMenuDecimalSlider = new SliderStepperBuilder(GradientBinding.Decimal)
        .Simplify()
        .SetPrecision(20)
        .SetDecimalPlaces(0)
        .Build();

      // Any popup from an earlier load is hidden; a popup is created only once and reused after
      // that.
      _highlightedStopPositionPopup?.Hide();

      if (_highlightedStopPositionPopup == null && Active)
      {
        _highlightedStopPositionPopup = new PopupBuilder(_highlightedStopPositionLabel)
            .DockToApplicationWindow()
            .SetBackgroundColor(Settings.Instance.Colors.StepperTextColor)
            .AddRoundCorners(3f)
            .SetPosition(PopupPosition.TopLeft)
            .SetOwner(this)
            .Build();
      }
    }

    /// <summary>
    /// The first size change forces the height to gradient plus label height; the flag stops this
    /// from repeating when setting Height raises another size change.
    /// </summary>
    protected override void OnSizeChanged(EventArgs e)
    {
      if (!_firstTimeToResize)
      {
        Height = _currentGradientHeight + _currentLabelHeight;
        _firstTimeToResize = true;
      }
      // Segment rectangles scale with Width, so the paths are rebuilt on each resize.
      DrawGraphics();
      Invalidate();
      base.OnSizeChanged(e);
    }

    /// <summary>
    /// One segment per adjacent pair of stops, spanning their pixel positions. Smooth mode blends
    /// stop i into stop i+1; stepped mode uses stop i's colour at both ends, giving a solid band.
    /// With Width 201 (maxX 200) and stops at 0, 0.5 and 1 the rectangles are 0 to 100 and 100 to
    /// 200.
    /// </summary>
    private void DrawGraphics()
    {
      _subGradients.Clear();
      var maxX = Width - 1;
      // One pixel less than the gradient height so the bottom edge stays inside the control.
      var height = _currentGradientHeight - 1;
      var colorOffset = GradientBinding.Stepped ? 0 : 1;
      for (var i = 0; i < GradientBinding.Stops.Count - 1; i++)
      {
        var brush = new Eto.Drawing.LinearGradientBrush(
          GradientBinding.Stops[i].Color, GradientBinding.Stops[i + colorOffset].Color,
          new Eto.Drawing.PointF(maxX * GradientBinding.Stops[i].Position, 0),
          new Eto.Drawing.PointF(maxX * GradientBinding.Stops[i + colorOffset].Position, 0));

        var rect = new Eto.Drawing.Rectangle(
            new Eto.Drawing.Point((int)(maxX * GradientBinding.Stops[i].Position), 0),
            new Eto.Drawing.Point((int)(maxX * GradientBinding.Stops[i + 1].Position), height));

        var (topLeft, topRight, bottomRight, bottomLeft) = DetermineCornerRadii(i);

        var roundRect = Eto.Drawing.GraphicsPath.GetRoundRect(rect, topLeft, topRight, bottomRight, bottomLeft);
        _subGradients.Add(brush, roundRect);
      }
    }

    /// <summary>
    /// Only the outer ends of the bar are rounded so neighbouring segments join flush. Two stops
    /// give one segment rounded on all corners; otherwise the first segment gets left corners only
    /// when stop 0 sits at 0, and the last segment gets right corners only when the last stop sits
    /// at 1.
    /// </summary>
    private (float topLeft, float topRight, float bottomRight, float bottomLeft) DetermineCornerRadii(int index)
    {
      // Calculate the corner radii
      var lastIndex = GradientBinding.Stops.Count - 1;
      float topLeft = 0, topRight = 0, bottomRight = 0, bottomLeft = 0;
      if (GradientBinding.Stops.Count == 2)
      {
        bottomLeft = bottomRight = topRight = topLeft = _borderRadius;
      }
      else
      {
        // The stops are never moved outside of the slider. Therefore, what looks like the leftmost (or rightmost) subgradient could actually sit somewhere in the middle.
        if (index == 0 && GradientBinding.Stops[0].Position == 0)
        {
          topLeft = bottomLeft = _borderRadius;
        }
        else if (index == lastIndex - 1 && GradientBinding.Stops[lastIndex].Position == 1)
        {
          topRight = bottomRight = _borderRadius;
        }
      }
      return (topLeft, topRight, bottomRight, bottomLeft);
    }

    /// <summary>
    /// _mouseOver feeds the arrow colour in OnPaint.
    /// </summary>
    protected override void OnMouseEnter(Eto.Forms.MouseEventArgs e)
    {
      base.OnMouseEnter(e);
      _mouseOver = true;
      if (!Active)
        return;
      Invalidate();
    }

    /// <summary>
    /// Clears Selected on each stop it visits until the first grip under the cursor, which becomes
    /// selected and starts a possible drag; the hit test uses pixel locations written during the
    /// last expanded paint.
    /// </summary>
    protected override void OnMouseDown(Eto.Forms.MouseEventArgs e)
    {
      base.OnMouseDown(e);
      if (!Active)
        return;

      foreach (var stop in GradientBinding.Stops)
      {
        stop.Selected = false;
        if (CheckGripHover(stop, e.Location))
        {
          stop.Selected = true;
          _activeColor = stop.Color;
          _mouseDown = true;
          break;
        }
      }
      e.Handled = true;
    }

    /// <summary>
    /// Three cases: a click with nothing selected (toggle or preset dropdown), the end of a drag
    /// (clean-up), or a click on a grip (start editing its value). A right click opens the menu
    /// instead.
    /// </summary>
    protected override void OnMouseUp(Eto.Forms.MouseEventArgs e)
    {
      base.OnMouseUp(e);
      if (!Active)
        return;

      if (e.Buttons == Eto.Forms.MouseButtons.Alternate)
      {
        OnRightClicked(e);
        return;
      }

      Cursor = Eto.Forms.Cursors.Default;

      if (!GradientBinding.Stops.Any(x => x.Selected) && !_gradientStopDragging)
      {
        // Area with category buttons
        if (e.Location.X < 15 && e.Location.Y < Settings.Instance.General.SliderHeight)
        {
          Height = Height;
          Expanded = !_expanded;
        }
        else
        {
          OnLeftClicked(e);
        }
      }
      else if (_gradientStopDragging)
      {
        _gradientStopDragging = false;
        // Re-selects the stop under the cursor and merges stops closer than 0.01 in position: at
        // the left end the left stop is dropped, elsewhere the right one, so stops at 0.300 and
        // 0.305 leave only 0.300.
        for (var i = 0; i < GradientBinding.Stops.Count; i++)
        {
          GradientBinding.Stops[i].Selected = CheckGripHover(GradientBinding.Stops[i], e.Location);

          if (GradientBinding.Stops[i].Selected)
            Cursor = Eto.Forms.Cursors.Pointer;
          // Check if there are two stops at the same location and delete the right one
          if (i + 1 <= GradientBinding.Stops.Count - 1 && Math.Abs(GradientBinding.Stops[i].Position - GradientBinding.Stops[i + 1].Position) < 0.01)
          {
            // Check if we are in the very first stop
            if (GradientBinding.Stops[i].Position < 0.01)
            {
              GradientBinding.Stops.RemoveAt(i);
            }
            else
            {
              GradientBinding.Stops.RemoveAt(i + 1);
            }
            DrawGraphics();
          }
        }
      }
      else
      {
        // A click on a grip opens the popup label for typing, so an entered value flows into
        // _highlightedStopPosition.
        for (var i = 0; i < GradientBinding.Stops.Count; i++)
        {
          GradientBinding.Stops[i].Selected = CheckGripHover(GradientBinding.Stops[i], e.Location);

          if (GradientBinding.Stops[i].Selected)
          {
            Cursor = Eto.Forms.Cursors.Pointer;
            _highlightedStopPositionLabel.StartLabelEditing();
          }
        }
      }

      // The cursor was set to Pointer only over a grip, so any other release hides the value
      // popup.
      if (Cursor != Eto.Forms.Cursors.Pointer)
        _highlightedStopPositionPopup?.Hide();

      // Both flags are cleared on every non-right release so the next move does not continue a
      // finished drag.
      _mouseDown = false;
      _gradientStopDragging = false;
    }

    /// <summary>
    /// Opens the preset dropdown. Active is cleared and the global popup flag set until the
    /// dropdown closes, so hover and drag cannot run underneath it.
    /// </summary>
    private void OnLeftClicked(Eto.Forms.MouseEventArgs e)
    {
      Active = false;
      Settings.Instance.General.IsPopupVisible = true;

      // The three preset lists are built once, when the analytical list is still null, and stored
      // in Settings so every gradient control shares them. Analytical presets are stepped with
      // fixed ranges; natural and chromatic ones are smooth, mostly without a range.
      if (Settings.Instance.Gradients.AnalyticalGradientPresets == null)
      {
        Settings.Instance.Gradients.AnalyticalGradientPresets = new System.Collections.ObjectModel.ObservableCollection<Eto.Forms.Control>
        {
          new GradientControl(Settings.Instance.Gradients.Sunlight, 0, 11, true, false, "Sunlight"),
          new GradientControl(Settings.Instance.Gradients.DaylightFactor, 0, 5, true, false, "Daylight Factor"),
          new GradientControl(Settings.Instance.Gradients.Lawson1978, 0, 10, true, false, "Wind Comfort Lawson 1978"),
          new GradientControl(Settings.Instance.Gradients.Lawson2001, 0, 25, true, false, "Wind Comfort Lawson 2001"),
          new GradientControl(Settings.Instance.Gradients.NEN8100, 0, 25, true, false, "Wind Comfort NEN8100"),
          new GradientControl(Settings.Instance.Gradients.SoundPressure, 50, 75, true, false, "Sound Pressure"),
          new GradientControl(Settings.Instance.Gradients.ViewStudy, 0, 100, true, false, "Quality Views"),
          new GradientControl(Settings.Instance.Gradients.ShadeBenefit, 0, 1.1, true, false, "Shade Benefit"),
          new GradientControl(Settings.Instance.Gradients.SolarIrradiationLow, 0, 1000, true, false, "Solar Irradiation Low"),
          new GradientControl(Settings.Instance.Gradients.SolarIrradiationHigh, 0, 1400, true, false, "Solar Irradiation High"),
          new GradientControl(Settings.Instance.Gradients.LadybugSaturated, 0, 1000, true, false, "Ladybug"),
          new GradientControl(Settings.Instance.Gradients.UTCI, -40, 55, true, false, "UTCI"),
          new GradientControl(Settings.Instance.Gradients.DaylightAutonomy, 0, 100, true, false, "Daylight Autonomy"),
          new GradientControl(Settings.Instance.Gradients.AnnualSunExposure, 0, 100, true, false, "Annual Sun Exposure")
        };
        Settings.Instance.Gradients.NaturalGradientPresets = new System.Collections.ObjectModel.ObservableCollection<Eto.Forms.Control>
        {
          new GradientControl(Settings.Instance.Gradients.SpringFlowers, false, false, "Spring Flowers"),
          new GradientControl(Settings.Instance.Gradients.Summer, false, false, "Summer"),
          new GradientControl(Settings.Instance.Gradients.Fresh, false, false, "Fresh"),
          new GradientControl(Settings.Instance.Gradients.Sea, false, false, "Sea"),
          new GradientControl(Settings.Instance.Gradients.CalmOcean, false, false, "Calm Ocean"),
          new GradientControl(Settings.Instance.Gradients.Autumn, false, false, "Autumn"),
          new GradientControl(Settings.Instance.Gradients.Sand, false, false, "Sand"),
          new GradientControl(Settings.Instance.Gradients.Magma, false, false, "Magma"),
        };
        Settings.Instance.Gradients.ChromaticGradientPresets = new System.Collections.ObjectModel.ObservableCollection<Eto.Forms.Control>()
        {
          new GradientControl(Settings.Instance.Gradients.WindVelocity, 0, 7, false, false, "Wind Velocity"),
          new GradientControl(Settings.Instance.Gradients.Rastafari, false, false, "Rastafari"),
          new GradientControl(Settings.Instance.Gradients.Aspect, false, false, "Aspect"),
          new GradientControl(Settings.Instance.Gradients.RedPoppy, false, false, "Red Poppy"),
          new GradientControl(Settings.Instance.Gradients.BlackWhite, false, false, "Black & White")
        };
      }

      var (gradientOptions, otherButtons) = CreateDropdownButtons();
      // Entries come from whichever category is active, through FindActiveCollection.
      _dropDownMenu = Popup.CreateDropDown(this, FindActiveCollection(), gradientOptions, otherButtons, ClickAction);
      _dropDownMenu.Padding = new Eto.Drawing.Padding(5, 0, 5, 5);
      _dropDownMenu.Offset = new Eto.Drawing.Point(0, 0);
      _dropDownMenu.Closed += (ds, de) =>
      {
        Active = true;
        // Hands the value popup back to this control once the dropdown is gone.
        _highlightedStopPositionPopup.Owner = this;
        Settings.Instance.General.IsPopupVisible = false;
      };

      _dropDownMenu.Show();
    }

    /// <summary>
    /// Each dropdown entry wraps a GradientControl as the last child of its layout. A click on that
    /// entry's delete area removes the preset; any other click copies it into this control's
    /// binding and closes the dropdown.
    /// </summary>
    private void ClickAction(CustomButton button)
    {

      var control = (GradientControl)((Eto.Forms.DynamicLayout)button.Content).Children.Last();

      if (control.CheckIfMouseIsOverDeleteButton(button.MouseEventArgs))
      {
        // Need these checks. Sometimes, when switching between categories, this button was deleting previous category items.
        var collection = FindActiveCollection();
        // Matches the clicked control by reference in the active list only, and returns right
        // after Remove so the loop never advances over the changed collection.
        foreach (var item in collection)
        {
          if (item == control)
          {
            collection.Remove(item);
            // Target height is the content's preferred height plus the shadow padding on top and
            // bottom.
            InitializeAnimation(_popupHeight, _dropDownMenu.Height, _dropDownMenu.Content.GetPreferredSize().Height + Settings.Instance.General.ShadowPadding * 2);
            return;
          }
        }
      }

      var gradient = control.GradientBinding;
      // BatchUpdate copies the preset into this control's own binding, so later edits here do not
      // change the preset.
      GradientBinding.BatchUpdate(gradient);
      _labels = GenerateLegendLabels(GradientBinding.MinValue.CurrentValue, GradientBinding.MaxValue.CurrentValue);
      DrawGraphics();
      Invalidate();
      _dropDownMenu?.Close();
    }

    /// <summary>
    /// Ignores a click on the category already shown; otherwise builds a new dropdown, moves its
    /// content into the open one and animates only when the height differs.
    /// </summary>
    private void SwitchCategoryAction(CustomButton button)
    {
      if (!UpdateButtonState(button.DataBinding))
        return;

      var (gradientOptions, otherButtons) = CreateDropdownButtons();
      var temp = Popup.CreateDropDown(this, FindActiveCollection(), gradientOptions, otherButtons, ClickAction);
      _dropDownMenu.Content = temp.Content;
      var targetHeight = _dropDownMenu.Content.GetPreferredSize().Height + Settings.Instance.General.ShadowPadding * 2;
      if (_dropDownMenu.Height != targetHeight)
        InitializeAnimation(_popupHeight, _dropDownMenu.Height, targetHeight);
    }

    /// <summary>
    /// The three category flags act as a radio group; _activeCategory remembers the chosen one so
    /// UpdateButtonState can spot repeated clicks.
    /// </summary>
    private BooleanBinding _analytical = new BooleanBinding { Active = true };
    private BooleanBinding _natural = new BooleanBinding();
    private BooleanBinding _chromatic = new BooleanBinding();
    /// <summary>
    /// Unit choices offered in the right-click menu; _displayUnitBindings holds one toggle state
    /// per choice at the same index.
    /// </summary>
    private readonly List<Unit> _displayUnitOptions = new List<Unit>();
    private readonly List<BooleanBinding> _displayUnitBindings = new List<BooleanBinding>();
    /// <summary>
    /// Set while TryGrowRangeForEdgeStop changes the range, so notifications raised by that change
    /// cannot start another growth.
    /// </summary>
    private bool _suppressStopSync;
    BooleanBinding _activeCategory;
    /// <summary>
    /// Marks the matching flag active and the other two inactive, then returns false if that
    /// category was already active, so callers skip rebuilding.
    /// </summary>
    private bool UpdateButtonState(BooleanBinding booleanBinding)
    {
      _analytical.Active = _analytical == booleanBinding;
      _natural.Active = _natural == booleanBinding;
      _chromatic.Active = _chromatic == booleanBinding;

      if (_activeCategory == booleanBinding)
        return false;

      _activeCategory = booleanBinding;
      return true;
    }


    private (Eto.Forms.DynamicLayout gradientOptions, Eto.Forms.DynamicLayout otherButtons) CreateDropdownButtons()
    {
      // Each category button takes a third of the control width less 4 pixels; a 300 pixel control
      // gives 96 pixel buttons.
      var dropDownWidth = Width / 3 - 4;
      var analBtn = CustomButton.CreateTextButton("Analytical", Eto.Forms.HorizontalAlignment.Center, SwitchCategoryAction, _analytical, true, Settings.Instance.Colors.ButtonColor, dropDownWidth);
      var naturalBtn = CustomButton.CreateTextButton("Natural", Eto.Forms.HorizontalAlignment.Center, SwitchCategoryAction, _natural, true, Settings.Instance.Colors.ButtonColor, dropDownWidth);
      var chromBtn = CustomButton.CreateTextButton("Chromatic", Eto.Forms.HorizontalAlignment.Center, SwitchCategoryAction, _chromatic, true, Settings.Instance.Colors.ButtonColor, dropDownWidth);

      var buttons = new Eto.Forms.DynamicLayout()
      {
        Padding = new Eto.Drawing.Padding(6, 6, 6, 2),
      };
      buttons.AddRow(analBtn, null, naturalBtn, null, chromBtn);


      // Saves the current gradient into the active category as a deletable entry, then animates
      // the dropdown to its new height.
      var saveButton = CustomButton.CreateTextButton("Save current", Eto.Forms.HorizontalAlignment.Center, (button) =>
      {
        var stops = new List<GradientStop>();
        foreach (var stop in GradientBinding.Stops.ToList()) // Create a copy here.
        {
          // New stop objects, so later edits to this control's stops do not reach the saved
          // preset; the entry uses the constructor without a range.
          var newStop = new GradientStop(stop.Position, new Color(stop.Color.R, stop.Color.G, stop.Color.B, stop.Color.A));
          stops.Add(newStop);
        }
        FindActiveCollection().Add(new GradientControl(stops, GradientBinding.Stepped, hasDeleteButton: true));
        InitializeAnimation(_popupHeight, _dropDownMenu.Height, _dropDownMenu.Content.GetPreferredSize().Height + Settings.Instance.General.ShadowPadding * 2);
      }, null, false, Settings.Instance.Colors.ButtonColor, -1);

      var otherButtons = new Eto.Forms.DynamicLayout()
      {
        Padding = new Eto.Drawing.Padding(6, 0, 6, 8)
      };
      otherButtons.Add(saveButton);

      return (buttons, otherButtons);
    }

    /// <summary>
    /// Checks Analytical, then Natural, and falls back to Chromatic when neither flag is set.
    /// </summary>
    private ObservableCollection<Eto.Forms.Control> FindActiveCollection()
    {
      if (_analytical.Active)
        return Settings.Instance.Gradients.AnalyticalGradientPresets;
      if (_natural.Active)
        return Settings.Instance.Gradients.NaturalGradientPresets;

      return Settings.Instance.Gradients.ChromaticGradientPresets;
    }

    /// <summary>
    /// Builds the menu afresh on each right click and clears Active until it closes; Escape and
    /// Enter both close it.
    /// </summary>
    private void OnRightClicked(Eto.Forms.MouseEventArgs e)
    {
      Active = false;

      var content = CreateRightClickMenuContent();

      var gap = 3;
      var rightClickMenu = new PopupBuilder(content)
        .AddRoundCorners(Settings.Instance.General.DropDownItemCornerRadius)
        .SetPosition(PopupPosition.Cursor)
        .SetHeader(35)
        .SetFooter((Settings.Instance.General.ButtonHeight + gap) * 4 + 6)
        .SetFocus()
        .SetBackgroundColor(Settings.Instance.Colors.PopupBackgroundColor)
        .AddDropShadow()
        .Build();
      rightClickMenu.Topmost = true;

      rightClickMenu.EscapeKeyPressed += (s, ev) => { rightClickMenu.Close(); };
      rightClickMenu.EnterKeyPressed += (s, ev) => { rightClickMenu.Close(); };
      rightClickMenu.Closed += (s, ev) =>
      {
        Active = true;
        Settings.Instance.General.IsPopupVisible = false;
      };
      rightClickMenu.Show();
      Settings.Instance.General.IsPopupVisible = true;
    }
    private SliderStepper _rightClickMenuMinSlider;
    private SliderStepper _rightClickMenuMaxSlider;

    private SliderStepper _rightClickMenuDecimalSlider;

    private Eto.Forms.DynamicLayout CreateRightClickMenuContent()
    {
      // Backup for reseting
      var backup = new GradientBinding(new List<GradientStop>(), "", false);
      backup.CopyFrom(GradientBinding);

      // A stepped gradient has one stop more than it has bands, so 6 stepped stops show as 5
      // colours.
      var currentCount = GradientBinding.Stepped ? GradientBinding.Stops.Count - 1 : GradientBinding.Stops.Count;
      var colorCountSelector = new NumericalBinding()
      {
        CurrentValue = currentCount,
        Increment = 1,
        MinValue = 2,
        MaxValue = 15
      };
      colorCountSelector.PropertyChanged += (s, e) =>
      {
        if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
        {
          GradientBinding.ReclassifyGradient((int)colorCountSelector.CurrentValue, backup.Stops.ToList());
        }
      };

      var colorsSlider = new SliderStepperBuilder(colorCountSelector)
        .Simplify()
        .SetPrecision(20)
        .SetDecimalPlaces(0)
        .Build();

      // Reset restores stops and settings from the snapshot and rebuilds the paths.
      var resetBtn = CustomButton.CreateButtonWithIconAndLabel(Settings.Instance.Icons.Revert, Strings.UIStrings.Reset, Eto.Forms.HorizontalAlignment.Left, (button) =>
      {
        GradientBinding.CopyFrom(backup);
        button.FadesAway();
        DrawGraphics();
      });

      var flipBtn = CustomButton.CreateButtonWithIconAndLabel(Settings.Instance.Icons.Reverse, Strings.UIStrings.FlipGradient, Eto.Forms.HorizontalAlignment.Left, (button) =>
      {
        GradientBinding.FlipDirection();
        button.FadesAway();
      });

      // Button icon and text show the state the click switches to.
      var img = GradientBinding.Stepped ? Settings.Instance.Icons.SmoothGradient : Settings.Instance.Icons.SteppedGradient;
      var txt = GradientBinding.Stepped ? Strings.UIStrings.GradientSmooth : Strings.UIStrings.GradientStepped;
      var flipSteppedBtn = CustomButton.CreateButtonWithIconAndLabel(img, txt, Eto.Forms.HorizontalAlignment.Left, (button) =>
      {
        GradientBinding.Stepped = !GradientBinding.Stepped;
        button.FadesAway();
      });

      img = DisplayLabels ? Settings.Instance.Icons.HideMenu : Settings.Instance.Icons.Menu;
      txt = DisplayLabels ? Strings.UIStrings.HideLabels : Strings.UIStrings.ShowLabels;
      var displayLabelsBtn = CustomButton.CreateButtonWithIconAndLabel(img, txt, Eto.Forms.HorizontalAlignment.Left, (button) =>
      {
        DisplayLabels = !DisplayLabels;
        // Animates the legend strip open or shut instead of resizing at once.
        InitializeAnimation(_labelHeight, _currentLabelHeight, DisplayLabels ? _expandedLabelHeight : 0);
        button.FadesAway();
      });

      // The unit row appears only when there is a real choice of units, and the menu is widened to
      // fit it.
      var hasUnitSelector = _displayUnitOptions.Count > 1;
      var rightClickMenu = new Eto.Forms.DynamicLayout()
      {
        Width = hasUnitSelector ? 232 : 200
      };

      rightClickMenu.BeginVertical(new Eto.Drawing.Padding(12, 12, 0, 0));
      rightClickMenu.AddRow(new LabelBuilder(new StringBinding() { Text = GradientBinding.Name }).AddStyle(LabelFont.Subheader2).Build());

      rightClickMenu.EndBeginVertical(new Eto.Drawing.Padding(34, 14, 16, 2), new Eto.Drawing.Size(12, 4));
      rightClickMenu.AddRow(new LabelBuilder(Strings.UIStrings.MinValue).SetTextColor(Settings.Instance.Colors.TextOnPopupMenuColor).Build(), _rightClickMenuMinSlider);
      rightClickMenu.AddRow(new LabelBuilder(Strings.UIStrings.MaxValue).SetTextColor(Settings.Instance.Colors.TextOnPopupMenuColor).Build(), _rightClickMenuMaxSlider);
      rightClickMenu.AddRow(new LabelBuilder(Strings.UIStrings.ColorCount).SetTextColor(Settings.Instance.Colors.TextOnPopupMenuColor).Build(), colorsSlider);
      rightClickMenu.AddRow(new LabelBuilder(Strings.UIStrings.Decimals).SetTextColor(Settings.Instance.Colors.TextOnPopupMenuColor).Build(), _rightClickMenuDecimalSlider);
      if (hasUnitSelector)
        rightClickMenu.AddRow(new LabelBuilder("Unit").SetTextColor(Settings.Instance.Colors.TextOnPopupMenuColor).Build(), CreateDisplayUnitSelector());

      // Separator (Spacer would not be seen)
      rightClickMenu.EndBeginVertical(new Eto.Drawing.Padding(4, 6, 4, 6), new Eto.Drawing.Size(0, 3));
      rightClickMenu.Add(displayLabelsBtn);
      rightClickMenu.Add(resetBtn);
      rightClickMenu.Add(flipBtn);
      rightClickMenu.Add(flipSteppedBtn);
      return rightClickMenu;

    }

    /// <summary>
    /// Removes duplicates while keeping first-seen order. Empty or null input clears the options
    /// and leaves the unit alone; otherwise the current display unit is kept if it is allowed, else
    /// the first option is chosen.
    /// </summary>
    public void SetDisplayUnitOptions(params Unit[] units)
    {
      _displayUnitOptions.Clear();
      if (units != null)
      {
        foreach (var unit in units)
        {
          if (!_displayUnitOptions.Contains(unit))
            _displayUnitOptions.Add(unit);
        }
      }

      if (_displayUnitOptions.Count == 0)
        return;

      var selectedUnit = GradientBinding.DisplayUnit;
      if (!_displayUnitOptions.Contains(selectedUnit))
        selectedUnit = _displayUnitOptions[0];

      if (DisplayUnit != null)
        DisplayUnit.Unit = selectedUnit;

      GradientBinding.DisplayUnit = selectedUnit;
    }

    /// <summary>
    /// One toggle button per unit option, splitting 156 pixels less 3 pixels spacing each with a 30
    /// pixel minimum: 3 options give 49 pixels, 6 options fall to the minimum of 30.
    /// </summary>
    private Eto.Forms.Control CreateDisplayUnitSelector()
    {
      // Rebuilt alongside the buttons so index i of the bindings matches index i of the options,
      // which ApplyDisplayUnit and SyncDisplayUnitButtons rely on.
      _displayUnitBindings.Clear();

      var selectedUnit = DisplayUnit != null ? DisplayUnit.Unit : GradientBinding.DisplayUnit;
      var height = Settings.Instance.General.SliderHeight;
      var buttonWidth = Math.Max(30, 156 / Math.Max(1, _displayUnitOptions.Count) - 3);
      var cells = new List<Eto.Forms.TableCell>();

      foreach (var unit in _displayUnitOptions)
      {
        // A fresh local per pass gives each button's lambda its own unit.
        var capturedUnit = unit;
        var binding = new BooleanBinding { Active = capturedUnit == selectedUnit };
        _displayUnitBindings.Add(binding);

        var button = CustomButton.CreateTextButton(GetDisplayUnitLabel(capturedUnit), Eto.Forms.HorizontalAlignment.Center, (b) => ApplyDisplayUnit(capturedUnit), binding, true, Settings.Instance.Colors.ButtonColor, buttonWidth);
        button.Height = height;
        cells.Add(new Eto.Forms.TableCell(button, true));
      }

      var buttonStrip = new Eto.Forms.TableLayout(new Eto.Forms.TableRow(cells.ToArray()))
      {
        Spacing = new Eto.Drawing.Size(3, 0),
        Height = height
      };
      return buttonStrip;
    }

    /// <summary>
    /// Short fixed labels for three units; others use the trimmed abbreviation, or the enum name
    /// when no abbreviation exists.
    /// </summary>
    private static string GetDisplayUnitLabel(Unit unit)
    {
      switch (unit)
      {
        case Unit.Percent:
          return "%";
        case Unit.Degree:
          return "Deg";
        case Unit.Ratio:
          return "Ratio";
        default:
          var abbreviation = Units.GetUnitAbbreviation(unit)?.Trim();
          if (!string.IsNullOrEmpty(abbreviation))
            return abbreviation;
          return unit.ToString();
      }
    }

    /// <summary>
    /// Marks the chosen toggle, writes the unit to both the local unit binding and the gradient
    /// binding, and only when one of them actually changed resets decimals to 1 for degrees and 0
    /// otherwise before refreshing text.
    /// </summary>
    private void ApplyDisplayUnit(Unit unit)
    {
      for (int i = 0; i < _displayUnitBindings.Count && i < _displayUnitOptions.Count; i++)
        _displayUnitBindings[i].Active = _displayUnitOptions[i] == unit;

      var changed = false;
      if (DisplayUnit != null && DisplayUnit.Unit != unit)
      {
        DisplayUnit.Unit = unit;
        changed = true;
      }

      if (GradientBinding.DisplayUnit != unit)
      {
        GradientBinding.DisplayUnit = unit;
        changed = true;
      }

      if (!changed)
        return;

      var defaultDecimals = unit == Unit.Degree ? 1 : 0;
      if ((int)GradientBinding.Decimal.CurrentValue != defaultDecimals)
        GradientBinding.Decimal.CurrentValue = defaultDecimals;

      RefreshUnitDependentText();
    }

    /// <summary>
    /// Mirrors a unit change that came from the binding side onto the toggle buttons.
    /// </summary>
    private void SyncDisplayUnitButtons()
    {
      var unit = DisplayUnit != null ? DisplayUnit.Unit : GradientBinding.DisplayUnit;
      for (int i = 0; i < _displayUnitBindings.Count && i < _displayUnitOptions.Count; i++)
        _displayUnitBindings[i].Active = _displayUnitOptions[i] == unit;
    }

    /// <summary>
    /// Pushes the current unit and decimal count into the popup label and range sliders, rebuilds
    /// legend values and paths, marks the popup for re-layout and announces DisplayUnit on the
    /// binding.
    /// </summary>
    private void RefreshUnitDependentText()
    {
      var decimals = (int)GradientBinding.Decimal.CurrentValue;
      if (_highlightedStopPositionLabel != null)
      {
        _highlightedStopPositionLabel.DisplayUnit = DisplayUnit;
        _highlightedStopPositionLabel.HideUnitSuffix = DisplayUnit == null || DisplayUnit.Unit == Unit.None;
        _highlightedStopPositionLabel.DecimalPlaces = decimals;
        _highlightedStopPositionLabel.UpdateText();
      }

      if (_rightClickMenuMinSlider != null)
      {
        _rightClickMenuMinSlider.DecimalPlaces = decimals;
        _rightClickMenuMinSlider.UpdateText();
      }

      if (_rightClickMenuMaxSlider != null)
      {
        _rightClickMenuMaxSlider.DecimalPlaces = decimals;
        _rightClickMenuMaxSlider.UpdateText();
      }

      _labels = GenerateLegendLabels(GradientBinding.MinValue.CurrentValue, GradientBinding.MaxValue.CurrentValue);
      _popupPositionNeedsUpdate = true;
      DrawGraphics();
      Invalidate();
      GradientBinding.InvokePropertyChange(nameof(GradientBinding.DisplayUnit));
    }

    /// <summary>
    /// Only the first or last stop can grow the range, and only outward: the first stop lowers min,
    /// the last raises max. Returns true when the range changed so the caller skips deleting the
    /// stop.
    /// </summary>
    private bool TryGrowRangeForEdgeStop(int index)
    {
      if (_suppressStopSync)
        return false;

      var lastIndex = GradientBinding.Stops.Count - 1;
      var isFirstEdge = index == 0;
      var isLastEdge = index == lastIndex;
      if (!isFirstEdge && !isLastEdge)
        return false;

      var desiredDisplay = _highlightedStopPosition.CurrentValue;
      var newMin = GradientBinding.MinValue.CurrentValue;
      var newMax = GradientBinding.MaxValue.CurrentValue;

      if (isLastEdge && desiredDisplay > newMax)
        newMax = desiredDisplay;
      else if (isFirstEdge && desiredDisplay < newMin)
        newMin = desiredDisplay;
      else
        return false;

      _suppressStopSync = true;
      try
      {
        // Changing the range while keeping stop values would move the dragged stop, so it is
        // pinned back to the matching end afterwards.
        GradientBinding.SetRange(newMin, newMax, preserveStopValues: true);
        if (GradientBinding.Stops.Count > 0)
        {
          if (isFirstEdge)
            GradientBinding.Stops[0].Position = 0;
          else
            GradientBinding.Stops[GradientBinding.Stops.Count - 1].Position = 1;
        }
      }
      finally
      {
        // Cleared in finally so a failing range update cannot leave range growth switched off.
        _suppressStopSync = false;
      }

      _labels = GenerateLegendLabels(GradientBinding.MinValue.CurrentValue, GradientBinding.MaxValue.CurrentValue);
      _highlightedStopPositionLabel?.UpdateText();
      return true;
    }

    /// <summary>
    /// Any point right of the icon's left edge counts, at any height: with Width 200 and a 16 pixel
    /// icon that is x of 181 or more.
    /// </summary>
    internal bool CheckIfMouseIsOverDeleteButton(Eto.Forms.MouseEventArgs e)
    {
      if (!HasDeleteButton)
        return false;
      const int margin = 3;
      var buttonSize = Settings.Instance.General.SmallIconButtonSize.Width;
      var x = Width - buttonSize - margin;

      return e.Location.X >= x;
    }

    /// <summary>
    /// Selects the stop and converts its position to a value, e.g. position 0.25 on range 0 to 10
    /// gives 2.5, which runs the stop handler. The popup is re-laid out only when numbers changed
    /// since the last hover.
    /// </summary>
    private void OnGradientStopHover(GradientStop stop)
    {
      stop.Selected = true;
      _highlightedStopPosition.CurrentValue = stop.Position * (GradientBinding.MaxValue.CurrentValue - GradientBinding.MinValue.CurrentValue) + GradientBinding.MinValue.CurrentValue;

      if (!_highlightedStopPositionPopup.Visible)
      {
        if (_popupPositionNeedsUpdate)
        {
          _popupPositionNeedsUpdate = false; // Only update this popup when necessary (i.e. when numbers have been updated, should avoid costly operation when mouse is hovering around)
          _highlightedStopPositionLabel.UpdateText();
          _highlightedStopPositionPopup.Width = (int)_highlightedStopPositionLabel.GetPreferredSize().Width;
          _highlightedStopPositionPopup.Offset = SetPopupPosition(stop);
          _highlightedStopPositionPopup.UpdateApplicationDockedPopUpPosition();
        }

        _highlightedStopPositionPopup.Show();

        // Focus on the slider so that arrow/delete key presses are captured.
        if (!Settings.Instance.General.IsPopupVisible)
          Focus();
      }
      UpdateGradientStopRadius(stop, true);
      Cursor = Eto.Forms.Cursors.Pointer;
    }

    /// <summary>
    /// Inactive controls (such as dropdown entries) only switch the cursor over their delete icon.
    /// Active ones update drag state and cursor, and when expanded either drag the selected stop or
    /// hover-test the grips.
    /// </summary>
    protected override void OnMouseMove(Eto.Forms.MouseEventArgs e)
    {
      base.OnMouseMove(e);
      if (!Active)
      {
        Cursor = CheckIfMouseIsOverDeleteButton(e) ? Eto.Forms.Cursors.Pointer : Eto.Forms.Cursors.Default;
        return;
      }

      if (!_mouseOver)
      {
        _mouseOver = true;
        Invalidate();
      }

      e.Handled = true;

      // Left mouse button is pressed and one of the stops is selected
      _gradientStopDragging = e.Buttons == Eto.Forms.MouseButtons.Primary && GradientBinding.Stops.Any(x => x.Selected);
      // Mouse_down
      if (!_gradientStopDragging)
      {
        if (e.Location.X < 15 && e.Location.Y < Settings.Instance.General.SliderHeight)
          Cursor = Eto.Forms.Cursors.Pointer;
        else
          Cursor = Eto.Forms.Cursors.Default;
      }

      // Grips are drawn and hit-tested only when expanded.
      if (!_expanded)
        return;

      for (var i = 0; i < GradientBinding.Stops.Count; i++)
      {
        var stop = GradientBinding.Stops[i];
        
        if (_mouseDown)
        {
          // Maps the cursor x into the range: Width 200, x 50, range 0 to 10 gives 2.5, which the
          // stop handler clamps and applies.
          if (stop.Selected)
            _highlightedStopPosition.CurrentValue = e.Location.X / Width * (GradientBinding.MaxValue.CurrentValue - GradientBinding.MinValue.CurrentValue) + GradientBinding.MinValue.CurrentValue;
        }
        else
        {
          // The first grip under the cursor gets hover and ends the loop; stops visited before it
          // are shrunk and deselected.
          if (CheckGripHover(stop, e.Location))
          {
            OnGradientStopHover(stop);
            break;
          }
          
          UpdateGradientStopRadius(stop, false);
          if (stop.Selected && _highlightedStopPositionPopup.Visible)
          {
            _highlightedStopPositionPopup?.Hide();
            _highlightedStopPositionPopup.Visible = false;

          }

          stop.Selected = false;
        }
      }

    }

    /// <summary>
    /// Centres the popup on the stop's pixel location, using the label's preferred size until the
    /// popup has a size of its own: location (100, 12) with a 40 by 20 popup gives (80, 2).
    /// </summary>
    private Eto.Drawing.Point SetPopupPosition(GradientStop stop)
    {
      var width = _highlightedStopPositionPopup.Width > 0 ? _highlightedStopPositionPopup.Width : _highlightedStopPositionLabel.GetPreferredSize().Width;
      var height = _highlightedStopPositionPopup.Height > 0 ? _highlightedStopPositionPopup.Height : _highlightedStopPositionLabel.GetPreferredSize().Height;
      var x = (int)Math.Round(stop.PixelLocation.X - width / 2);
      var y = (int)Math.Round(stop.PixelLocation.Y - height / 2);

      return new Eto.Drawing.Point(x, y);
    }

    /// <summary>
    /// Fills in the start or end stops in case there are none. This is needed for two reasons: to make sure every color is represented accurately, and for aesthetic reasons.
    /// For example, before the fix, the slider would show white by default when the model didn't contain any vertex with the lowest possible value. Also, if one were to move the minimum gradient stop to the right,
    /// they would see white to the right of it. This was a visual bug.  
    /// </summary>
    private void FillEdgeGaps(int index)
    {
      // After inserting at 0 the count grows, so the end check below uses the updated last index.
      if (index == 0 && GradientBinding.Stops[0].Position > 0)
      {
        GradientBinding.Stops.Insert(0, new GradientStop(0, GradientBinding.Stops[0].Color));
      }

      var maxIndex = GradientBinding.Stops.Count - 1;
      if (index == maxIndex && GradientBinding.Stops[maxIndex].Position < 1)
      {
        GradientBinding.Stops.Add(new GradientStop(1, GradientBinding.Stops[maxIndex].Color));
      }
    }

    /// <summary>
    /// Returns focus to the main window only if this control holds it and no popup is open, then
    /// clears hover, selection and drag state on every stop and hides the value popup.
    /// </summary>
    protected override void OnMouseLeave(Eto.Forms.MouseEventArgs e)
    {
      base.OnMouseLeave(e);
      if (Active)
      {
        if (!Settings.Instance.General.IsPopupVisible && HasFocus)
          Settings.Instance.Events.SetFocusToMainWindow();
      }
      this.Cursor = Eto.Forms.Cursors.Default;
      _mouseDown = false;
      _mouseOver = false;
      foreach (var stop in GradientBinding.Stops)
      {
        UpdateGradientStopRadius(stop, false);
        stop.Selected = false;
      }
      _highlightedStopPositionPopup?.Hide();
      Invalidate();
    }

    /// <summary>
    /// Repaints only when the radius actually changes, so plain mouse moves do not trigger a
    /// repaint.
    /// </summary>
    private void UpdateGradientStopRadius(GradientStop stop, bool isHover)
    {
      stop.Hover = isHover;
      var activeRadius = isHover ? _gradientStopRadiusActive : _gradientStopRadius;
      if (stop.Radius != activeRadius)
      {
        stop.Radius = activeRadius;
        Invalidate();
      }
    }

    /// <summary>
    /// Square box of side twice the radius around the stop's x, centred vertically on the
    /// gradient's middle; the x bounds include their edges, the y bounds do not.
    /// </summary>
    private bool CheckGripHover(GradientStop stop, Eto.Drawing.PointF location)
    {
      return location.X >= stop.PixelLocation.X - stop.Radius && location.X <= stop.PixelLocation.X + stop.Radius
        && location.Y < _currentGradientHeight / 2 + stop.Radius && location.Y > _currentGradientHeight / 2 - stop.Radius;
    }

    protected override void OnMouseDoubleClick(Eto.Forms.MouseEventArgs e)
    {
      base.OnMouseDoubleClick(e);
      e.Handled = true;

      // Only grips of an expanded bar respond; the dialog starts from the colour stored at mouse
      // down and the stop changes only when the dialog returns true.
      if (_expanded)
      {
        foreach (var stop in GradientBinding.Stops)
        {
          if (CheckGripHover(stop, e.Location))
          {
            var col = System.Drawing.Color.FromArgb(_activeColor.ToArgb());

            if (Settings.Instance.Delegates.ShowColorDialog != null && Settings.Instance.Delegates.ShowColorDialog(ref col))
            {
              stop.Color = Eto.Drawing.Color.FromArgb(col.ToArgb());
              DrawGraphics();
              Invalidate();
              GradientBinding.InvokePropertyChange("GradientStop");
            }
            break;
          }
        }
      }
    }


    /// <summary>
    /// Empty for NaN or zero range. Stepped gradients get one value per stop; smooth ones get
    /// evenly spaced round values with no more than 6 intervals. Values too close to either end are
    /// dropped by CheckIfValueShouldBeDisplayed.
    /// </summary>
    private System.Collections.Generic.List<double> GenerateLegendLabels(double minValue, double maxValue)
    {
      if (double.IsNaN(minValue) || double.IsNaN(maxValue))
        return new System.Collections.Generic.List<double>();

      var result = new System.Collections.Generic.List<double>();
      var range = Math.Round(maxValue - minValue, 6);
      if (range == 0)
        return new List<double>();

      if (GradientBinding.Stepped)
      {

        foreach (var stop in GradientBinding.Stops)
        {
          var value = stop.Position * range + minValue;
          if (CheckIfValueShouldBeDisplayed(value, minValue, range))
            result.Add(value);
        }

        return result;
      }

      // Candidate steps are scaled by the range's power of ten. For range 25 this gives 0.1 to 50,
      // and the first with at most 6 intervals is 5, giving 0, 5, ..., 25, of which 5, 10, 15 and
      // 20 are shown.
      var orderOfMagnitude = Math.Floor(Math.Log10(range));
      var step = new double[] { 0.01, 0.02, 0.05, 0.1, 0.2, 0.5, 1, 2, 3, 5 }
        .Select(s => s * Math.Pow(10, orderOfMagnitude))
        .First(s => (range / s) <= 6);
      // In case the step is larger than the range
      if (range <= 1 && step > range / 4)
        step = range / 5;
      // Starts at the multiple of step at or below min; the half-step tolerance on the end and the
      // rounding of each value absorb floating-point drift from repeated addition.
      var first = Math.Floor(minValue / step) * step;
      for (var value = first; value <= maxValue + step / 2; value += step)
      {
        var roundedValue = Math.Round(value / step) * step;
        if (CheckIfValueShouldBeDisplayed(roundedValue, minValue, range))
          result.Add(roundedValue);
      }

      // Too few labels? Try a smaller step size.
      if (result.Count < 3 && step > range / 10)
      {
        // Halving once: range 0.7 first gives step 0.2, which the small-range rule above turns
        // into 0.14, and fewer than three values would retry at 0.07.
        step /= 2;
        result.Clear();
        for (var value = first; value <= maxValue - step / 2; value += step)
        {
          var roundedValue = Math.Round(value / step) * step;
          if (CheckIfValueShouldBeDisplayed(roundedValue, minValue, range))
            result.Add(roundedValue);
        }
      }

      return result;
    }

    /// <summary>
    /// Keeps values between 3.5 and 98 percent of the range, so the ends of the bar get no label:
    /// with min 0 and range 25, 24.5 (98 percent) is kept and 24.6 is dropped.
    /// </summary>
    bool CheckIfValueShouldBeDisplayed(double value, double minValue, double range)
    {
      var percentValue = (value - minValue) / range * 100;
      const double lowerThreshold = 3.5;
      const double upperThreshold = 98; // In order to avoid overlap (i.e. max value getting too close to one preceding it)
      if (percentValue >= lowerThreshold && percentValue <= upperThreshold)
        return true;
      return false;
    }

    /// <summary>
    /// Fills the cached segments, then draws the delete icon, the legend ticks and values, and
    /// finally the arrow with either the name (collapsed) or the grips (expanded).
    /// </summary>
    protected override void OnPaint(Eto.Forms.PaintEventArgs e)
    {
      base.OnPaint(e);

      // Slider
      foreach (var subGradient in _subGradients)
      {
        e.Graphics.FillPath(subGradient.Key, subGradient.Value);
      }

      if (HasDeleteButton)
      {
        const int margin = 3;
        var buttonSize = Settings.Instance.General.SmallIconButtonSize.Width;
        var x = Width - buttonSize - margin;
        var y = margin;

        e.Graphics.DrawImage(DeleteIcon, new Eto.Drawing.RectangleF(x, y, buttonSize, buttonSize));
      }

      // Values
      if (DisplayLabels)
      {
        var maxX = Width - 1;
        for (var i = 0; i < _labels.Count; i++)
        {
          // Draw tick marks under the rectangle
          var x = (float)((_labels[i] - GradientBinding.MinValue.CurrentValue) / (GradientBinding.MaxValue.CurrentValue - GradientBinding.MinValue.CurrentValue) * maxX) - 1;
          var point = new Eto.Drawing.PointF(x, _currentGradientHeight + 3);
          e.Graphics.DrawLine(Settings.Instance.Colors.TextOnPanelColor, new Eto.Drawing.PointF(point.X, _currentGradientHeight), point);
          // Draw the legend labels below the rectangle
          Units.ConvertUnit(_labels[i], GradientBinding.Unit, DisplayUnit.Unit, out var labelValue);
          var labelText = DisplayUnit.Unit == Unit.Ratio
            ? Units.GetStringWithUnitSymbol(labelValue, Unit.Ratio, (int)GradientBinding.Decimal.CurrentValue)
            : labelValue.ToString("0.##");
          e.Graphics.DrawText(Settings.Instance.Fonts.Slider, new Eto.Drawing.SolidBrush(Settings.Instance.Colors.TextOnPanelColor), new Eto.Drawing.RectangleF(point - new Eto.Drawing.PointF(40, -1), point + new Eto.Drawing.PointF(40, 20)), labelText, Eto.Drawing.FormattedTextWrapMode.None, Eto.Drawing.FormattedTextAlignment.Center, Eto.Drawing.FormattedTextTrimming.CharacterEllipsis);
        }

        // The unit abbreviation is drawn once at the left under the bar, and omitted for ratios.
        var unitText = DisplayUnit.Unit == Unit.Ratio ? string.Empty : Units.GetUnitAbbreviation(DisplayUnit.Unit).Trim();
        if (!string.IsNullOrEmpty(unitText))
          e.Graphics.DrawText(Settings.Instance.Fonts.Slider, Settings.Instance.Colors.TextOnPanelColor, new Eto.Drawing.PointF(2, _currentGradientHeight + 4), unitText);
      }

      // The arrow is highlighted when an active control is hovered, the name text when an inactive
      // one (a dropdown entry) is hovered.
      var triangleColor = Colors.CalculateColorBasedOnBrightness(GradientBinding.Stops[0].Color, (Active && _mouseOver ? true : false));
      var textColor = Colors.CalculateColorBasedOnBrightness(GradientBinding.Stops[0].Color, (!Active && _mouseOver ? true : false));
      if (!_expanded)
      {
        e.Graphics.DrawText(Settings.Instance.Fonts.UIFont_14f, triangleColor, new Eto.Drawing.PointF(2, -7), "⤵");
        e.Graphics.DrawText(Settings.Instance.Fonts.Content, textColor, new Eto.Drawing.PointF(4, 2), GradientBinding.Name ?? "");
      }
      else
      {
        e.Graphics.DrawText(Settings.Instance.Fonts.UIFont_14f, triangleColor, new Eto.Drawing.PointF(2, -7), "⤴");
        var pen = new Eto.Drawing.Pen(Eto.Drawing.Colors.White, 1.5f);
        pen.DashStyle = new Eto.Drawing.DashStyle(0, new float[] { 1, 2 });
        // Grip row follows the height during the expand animation, capped at the expanded
        // gradient's middle.
        var height = Math.Min(Height, _expandedGradientHeight) / 2;
        e.Graphics.DrawLine(pen, new Eto.Drawing.PointF(0, height), new Eto.Drawing.PointF(Width, height));
        for (var i = 0; i < GradientBinding.Stops.Count; i++)
        {
          var stop = GradientBinding.Stops[i];
          var gripPen = Colors.CalculateColorBasedOnBrightness(stop.Color);
          var pen2 = GradientBinding.Stops[i].Selected ? new Eto.Drawing.Pen(gripPen, 2.5f) : new Eto.Drawing.Pen(gripPen, 1.5f);
          // Pixel locations are refreshed on every expanded paint, and the hit tests rely on them.
          GradientBinding.Stops[i].PixelLocation = new Eto.Drawing.PointF(Width * GradientBinding.Stops[i].Position, height);
          e.Graphics.DrawEllipse(pen2, stop.PixelLocation.X - stop.Radius, stop.PixelLocation.Y - stop.Radius, stop.Radius * 2, stop.Radius * 2);
        }
      }
    }

    /// <summary>
    /// Called once per animation step for each key: heights are truncated to whole pixels and
    /// applied to the control height, while the popup height is rounded up.
    /// </summary>
    protected override void UpdateAnimatedValue(string propertyKey, double newValue)
    {
      switch (propertyKey)
      {
        case _labelHeight:
          _currentLabelHeight = (int)newValue;
          Height = _currentGradientHeight + _currentLabelHeight;
          DrawGraphics();
          Invalidate();
          break;
        case _gradientHeight:
          _currentGradientHeight = (int)newValue;
          Height = _currentGradientHeight + _currentLabelHeight;
          DrawGraphics();
          Invalidate();
          break;
        case _popupHeight:
          _dropDownMenu.Height = (int)Math.Ceiling(newValue);
          break;
      }
    }

    protected override void OnUnLoad(EventArgs e)
    {
      base.OnUnLoad(e);
    }

  }
}
