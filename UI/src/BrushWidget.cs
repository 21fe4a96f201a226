/*
 * Draws and edits three brush settings held in numeric bindings: size, falloff and strength. The
 * outer ring's diameter comes from the size value, scaled by document units and Scale. Falloff is
 * drawn as a filled ellipse inset from that ring, and strength as a dashed arc with a dot at its
 * end. A left-button drag first picks an axis: horizontal movement changes size and vertical
 * movement changes falloff. A right-button drag or the mouse wheel changes strength. Binding
 * changes recompute the ring geometry, and each time the popup shows, the widget re-centres on the
 * cursor and may raise the size maximum.
 */
using System;
using System.Linq;
using System.ComponentModel;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace UI;

public class BrushWidget : Drawable
{
    public double Scale = 1.0; // For retina devices.
    public NumericalBinding BrushSize;
    public NumericalBinding BrushFallOff;
    public NumericalBinding BrushStrength;
    /// <summary>
    /// Set on any button press and cleared on release; OnPaint uses it to choose between the drag
    /// label and the hints box.
    /// </summary>
    private bool _mouseDown;
    /// <summary>
    /// Recomputed in UpdateBrush and clamped there to the range 1 to 3.5; the falloff outline uses
    /// half of it.
    /// </summary>
    private float _outerRingThickness = 3.5f;
    /// <summary>
    /// Stays PointF.Empty until DrawGraphics runs, and OnPaint draws nothing while it is empty.
    /// </summary>
    private PointF _widgetCenter;
    private RectangleF _outerCircle;
    /// <summary>
    /// During a left drag, at most one of this flag and _changingSize is true once the axis is
    /// locked.
    /// </summary>
    private bool _changingFalloff;
    private bool _changingSize;
    /// <summary>
    /// PointF.Empty means no position has been recorded yet, so the next mouse move seeds it
    /// instead of producing a jump.
    /// </summary>
    private PointF _previousMousePosition;
    private PointF _currentMousePosition;
    private double _brushStrengthOriginalFactor;
    private double _initialRadian;
    private int _negativeModifier_previous;
    private int _negativeModifier_current;
    private bool _oneFullRevolutionCompleted;
    /// <summary>
    /// Becomes true once a left drag has moved far enough to pick size or falloff, and stays true
    /// until the next left press or any release.
    /// </summary>
    private bool _axisLocked;
    private bool _mouseRightButtonDown;
    private int _minimumOffsetYToStopSize = 4;
    private int _minimumOffsetXToStopFalloff = 2;

    /// <summary>
    /// Subscribes to the view and binding events here; OnLoad removes each handler and adds it
    /// again, so each handler stays subscribed only once.
    /// </summary>
    public BrushWidget(NumericalBinding brushSize, NumericalBinding brushFalloff, NumericalBinding brushStrength)
    {
        BrushSize = brushSize;
        BrushFallOff = brushFalloff;
        BrushStrength = brushStrength;
        SetPopupSize();

        Settings.Instance.Events.ViewModified += Events_ViewModified;
        BrushSize.PropertyChanged += UpdateValues;
        BrushFallOff.PropertyChanged += UpdateValues;
        BrushStrength.PropertyChanged += UpdateValues;
    }

    /// <summary>
    /// Later draws cover earlier ones: outer ring, then the strength arc, then the falloff ellipse,
    /// then the centre dot, then the label or hints.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        /// Outer most circle.
        if (_widgetCenter == PointF.Empty) return;
        var brush = new RadialGradientBrush(Settings.Instance.Colors.ButtonColorDark, Colors.SetOpacity(Settings.Instance.Colors.ButtonColorDark, 0.0), _widgetCenter, _widgetCenter, new SizeF(Width, Height));

        e.Graphics.DrawEllipse(new Pen(Settings.Instance.Colors.CursorColor, _outerRingThickness), _outerCircle);


        /// Brush strength components.
        DrawStrengthComponents(e);



        /// Draw falloff outlines
        var falloffSize = (_outerCircle.Width / 2) * BrushFallOff.CurrentValue;
        // The inset on each side is the outer radius times the falloff value. For example, a 200
        // px ring with falloff 0.25 is inset 25 px per side, which gives a 150 px ellipse; a
        // falloff of 1 shrinks it to nothing.
        var falloffRect = _outerCircle;
        falloffRect.Inflate((float)falloffSize * -1, (float)falloffSize * -1);  // Here we ensure that the falloff radius is less than the _outerCircle then, get the difference in that.

        var falloffColor = Colors.SetOpacity(Settings.Instance.Colors.CursorColor, 0.3);
        e.Graphics.DrawEllipse(new Pen(Settings.Instance.Colors.CursorColor, _outerRingThickness / 2), falloffRect);
        e.Graphics.FillEllipse(falloffColor, falloffRect);
        // The 4 by 4 dot marks the brush centre.
        e.Graphics.FillEllipse(Settings.Instance.Colors.CursorColor, Painting.CreateRectangleFromCenter(_widgetCenter, 4, 4));

        if (_mouseDown)
        {
            DrawDragLabel(e);
        }
        else
        {
            DrawHints(e);
        }
    }

    /// <summary>
    /// Chooses the label by precedence: size, then falloff, then right-button strength. If none of
    /// these applies, nothing is drawn.
    /// </summary>
    private void DrawDragLabel(PaintEventArgs e)
    {
        string label;
        string valueText;

        if (_changingSize)
        {
            label = "Size";
            valueText = FormatBindingValue(BrushSize);
        }
        else if (_changingFalloff)
        {
            label = "Falloff";
            valueText = FormatBindingValue(BrushFallOff);
        }
        else if (_mouseRightButtonDown)
        {
            label = "Strength";
            valueText = FormatBindingValue(BrushStrength);
        }
        else
        {
            return;
        }

        string dragLabelText = $"{label}  {valueText}";

        var font = Fonts.Sans(10, FontStyle.None, FontDecoration.None);
        Color textColor = Settings.Instance.Colors.WhiteColorOpaque;
        Color labelBg = new Color(0, 0, 0, 0.6f);

        var measure = font.MeasureString(dragLabelText);
        float padding = 8;
        // Sets the pill 12 px below the bottom of the outer ring and centres it horizontally. Its
        // width is the text width plus 8 px of padding on each side.
        float labelY = _widgetCenter.Y + (_outerCircle.Width / 2) + 12;
        float labelX = _widgetCenter.X - (measure.Width + padding * 2) / 2;
        var dragPath = GraphicsPath.GetRoundRect(new RectangleF(labelX, labelY, measure.Width + padding * 2, measure.Height + padding), 4);

        e.Graphics.FillPath(labelBg, dragPath);
        e.Graphics.DrawText(font, textColor, new PointF(labelX + padding, labelY + padding / 2), dragLabelText);
    }

    private void DrawHints(PaintEventArgs e)
    {
        var hints = new[]
        {
            "LMB + Drag ↔   Size",
            "LMB + Drag ↕   Falloff",
            "RMB + Drag ↕   Strength"
        };

        var font = Fonts.Sans(9, FontStyle.None, FontDecoration.None);
        Color textColor = Settings.Instance.Colors.WhiteColorOpaque;
        Color labelBg = new Color(0, 0, 0, 0.6f);
        float lineHeight = 18;
        float padding = 6;

        float labelWidth = 170;
        // With three hint lines this gives 3 × 18 + 2 × 6 = 66 px of height.
        float labelHeight = hints.Length * lineHeight + padding * 2;

        // Inside bottom-right of outerCircle
        float labelX = _widgetCenter.X + (_outerCircle.Width / 2) - 7;
        float labelY = _widgetCenter.Y + (_outerCircle.Width / 2) - 7;

        var rect = GraphicsPath.GetRoundRect(new RectangleF(labelX, labelY, labelWidth, labelHeight), 4);
        e.Graphics.FillPath(labelBg, rect);

        for (int i = 0; i < hints.Length; i++)
        {
            var textPoint = new PointF(labelX + padding, labelY + padding + i * lineHeight);
            e.Graphics.DrawText(font, textColor, textPoint, hints[i]);
        }
    }


    /// <summary>
    /// Each unit of wheel delta moves strength by one Increment. For example, a delta of +1 with an
    /// increment of 0.05 adds 0.05.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        BrushStrength.CurrentValue += (e.Delta.Height) * BrushStrength.Increment.Value;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        _currentMousePosition = e.Location;
        // After OnShown clears the previous position, the first move copies the current position
        // into it, so the first difference is zero.
        if (_previousMousePosition == PointF.Empty)
        {
            _previousMousePosition = _currentMousePosition;
        }

        // Changing Size and Falloff.
        if (e.Buttons == MouseButtons.Primary)
        {
            // The previous position advances on every event, so these differences cover only the
            // last event. Small moves below the lock threshold are therefore dropped rather than
            // added up.
            float diffX = _currentMousePosition.X - _previousMousePosition.X;
            float diffY = _currentMousePosition.Y - _previousMousePosition.Y;

            _previousMousePosition = _currentMousePosition;

            // Handling 2 axes.
            if (!_axisLocked)
            {
                // Locks the axis once a single event moves more than 2 px on either axis, and ties
                // go to size. For example, a move of (3, 3) chooses size, and a move of (1, 4)
                // chooses falloff.
                if (Math.Abs(diffX) > 2 || Math.Abs(diffY) > 2)
                {
                    _changingSize = Math.Abs(diffX) >= Math.Abs(diffY) ? true : false;
                    _changingFalloff = !_changingSize;
                    _axisLocked = true;
                }
                else
                {
                    return;
                }
            }

            // Sometimes with RetinaScreen there is inconsistency.
            float logicalPixelSize = Screen.PrimaryScreen.LogicalPixelSize;

            // Dragging a third of the widget width, scaled by the logical pixel size, covers the
            // whole size range. For example, with Width 400, a pixel size of 1 and a range of 0 to
            // 10, a 10 px drag adds 10 / 133.3 × 10 = 0.75.
            if (_changingSize)
            {
                // Mouse movement relative to widget size.
                double mouseMovementRelativeToWidgetSize = (Width / 3.0) * logicalPixelSize;
                // Multiplying to the full brush range.
                BrushSize.CurrentValue += diffX / mouseMovementRelativeToWidgetSize * (BrushSize.MaxValue - BrushSize.MinValue);
            }

            if (_changingFalloff)
            {
                double mouseMovementRelativeToWidgetSize = (Height / 3.0) * logicalPixelSize;
                // Screen Y grows downward, so dragging down raises the falloff.
                BrushFallOff.CurrentValue += diffY / mouseMovementRelativeToWidgetSize * (BrushFallOff.MaxValue - BrushFallOff.MinValue);
            }

            Invalidate();
            return;
        }

        // Changing Strength
        if (e.Buttons == MouseButtons.Alternate)
        {
            // Clears the left-drag flags so the drag label shows Strength.
            _changingFalloff = false;
            _changingSize = false;
            _mouseRightButtonDown = true;

            // Strength uses the same one-third-height scaling, but the value is subtracted, so
            // dragging up raises it.
            float diffY = _currentMousePosition.Y - _previousMousePosition.Y;
            _previousMousePosition = _currentMousePosition;

            // Mouse movement relative to widget height.
            double mouseMovementRelativeToWidgetHeight = (Height / 3.0) * Screen.PrimaryScreen.LogicalPixelSize;
            // Multiplying to the full brush range.
            BrushStrength.CurrentValue -= diffY / mouseMovementRelativeToWidgetHeight * (BrushStrength.MaxValue - BrushStrength.MinValue);

            Invalidate();
            return;
        }

        // While no button is held, this keeps tracking the cursor so the next drag starts from
        // where it is now.
        _previousMousePosition = _currentMousePosition;
    }

    /// <summary>
    /// Only a primary press resets the axis lock and the drag flags; a right press leaves them as
    /// they are.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        _mouseDown = true;
        _previousMousePosition = e.Location;
        if (e.Buttons == MouseButtons.Primary)
        {
            _axisLocked = false;
            _changingSize = false;
            _changingFalloff = false;
        }
    }

    /// <summary>
    /// Releasing any button ends every kind of drag.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _mouseDown = false;
        _mouseRightButtonDown = false;
        _axisLocked = false;
        _changingSize = false;
        _changingFalloff = false;
        _previousMousePosition = e.Location;
    }

    /// <summary>
    /// Finds the nearest Popup among the parent controls. If there is none, the popup handlers are
    /// not attached and DrawGraphics centres the brush in the control.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);

        var popup = Parents.Where(x => x is Popup).FirstOrDefault() as Popup;
        if (popup != null)
        {
            popup.PreShow -= Popup_PreShow;
            popup.PreShow += Popup_PreShow;
            popup.Hiding -= Popup_Hiding;
            popup.Hiding += Popup_Hiding;
        }
        Settings.Instance.Events.ViewModified -= Events_ViewModified;
        Settings.Instance.Events.ViewModified += Events_ViewModified;
        BrushSize.PropertyChanged -= UpdateValues;
        BrushSize.PropertyChanged += UpdateValues;
        BrushFallOff.PropertyChanged -= UpdateValues;
        BrushFallOff.PropertyChanged += UpdateValues;
        BrushStrength.PropertyChanged -= UpdateValues;
        BrushStrength.PropertyChanged += UpdateValues;
        // Raises the size maximum before the first layout, so a value already at its maximum still
        // has room to grow by dragging.
        EnsureBrushSizeHeadroom();
        DrawGraphics();
    }

    /// <summary>
    /// Removes the view and binding handlers; OnLoad attaches them again. The popup handlers stay
    /// attached.
    /// </summary>
    protected override void OnUnLoad(EventArgs e)
    {
        base.OnUnLoad(e);
        Settings.Instance.Events.ViewModified -= Events_ViewModified;
        BrushSize.PropertyChanged -= UpdateValues;
        BrushFallOff.PropertyChanged -= UpdateValues;
        BrushStrength.PropertyChanged -= UpdateValues;
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Settings.Instance.Events.ViewModified -= Events_ViewModified;
            BrushSize.PropertyChanged -= UpdateValues;
            BrushFallOff.PropertyChanged -= UpdateValues;
            BrushStrength.PropertyChanged -= UpdateValues;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Clearing the previous position makes the first move after showing seed the position and
    /// cause no jump. Both change flags stay set until the next primary press or any release clears
    /// them.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _changingFalloff = true;
        _changingSize = true;
        _previousMousePosition = PointF.Empty;
    }

    private double RemapRadian(double currentRadian, double radianToBeSetAsZero)
    {
        double diffInRadian = currentRadian - radianToBeSetAsZero;
        return (diffInRadian + 4 * Math.PI) % (2 * Math.PI);
    }

    private bool CalculateAngleFactor(double mouseRadiansToCenter, out double angleParam)
    {
        angleParam = double.Epsilon;  // Some small number. Because 0 means cursor is at widget center and can't warp that.
        // If mouse is back to initial point.
        if (Math.Abs(mouseRadiansToCenter - _initialRadian) < 0.1)
        {
            // If mouse was outside of widget when it was pressed down.
            bool isNegative = (mouseRadiansToCenter - _initialRadian) < 0;
            bool mouseIsShiftedRightFromSouth = isNegative && /* To correct some value jump errors.*/ !(_negativeModifier_previous < 0);
            bool mouseIsShiftedLeftFromSouth = !isNegative && /* To correct some value jump errors.*/ !(_negativeModifier_previous > 0);
            if (mouseIsShiftedRightFromSouth)
            {
                if (_negativeModifier_current >= 0)
                {
                    if (!_oneFullRevolutionCompleted)
                    {
                        _negativeModifier_current = -1;
                    }
                    else
                    {
                        _oneFullRevolutionCompleted = false;
                    }
                }
                else
                {
                    _oneFullRevolutionCompleted = true;
                    angleParam = 0;
                    return true;
                }
            }
            else if (mouseIsShiftedLeftFromSouth)
            {
                if (_negativeModifier_current <= 0)
                {
                    if (!_oneFullRevolutionCompleted)
                    {
                        _negativeModifier_current = +1;
                    }
                    else
                    {
                        _oneFullRevolutionCompleted = false;
                    }
                }
                else
                {
                    _oneFullRevolutionCompleted = true;
                    angleParam = 1;
                    return true;
                }
            }
        }
        _negativeModifier_previous = ((mouseRadiansToCenter - _initialRadian) < 0) ? -1 : +1;
        if (!_oneFullRevolutionCompleted)
        {
            mouseRadiansToCenter = RemapRadian(mouseRadiansToCenter, _initialRadian);
            // If _negativeModifier_current is negative then, the movement was shifting to left.
            // For keeping the total range 0 to 1, we are shifting the movement to negative axis.
            mouseRadiansToCenter += 2 * Math.PI; // To avoid any calculation issues for remap.
            if (_negativeModifier_current == -1)
            {
                mouseRadiansToCenter -= 2 * Math.PI;
            }

            angleParam = mouseRadiansToCenter / (4 * Math.PI);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only resize notifications reapply the fixed size.
    /// </summary>
    private void Events_ViewModified(object sender, ViewModifiedEventArgs e)
    {
        if (e.Resized)
        {
            SetPopupSize();
        }
    }

    /// <summary>
    /// Returns the factor that converts meters to the active document's model units, for meter
    /// bindings only. For example, a model in millimeters gives 1000. Null or non-meter bindings,
    /// no open document, or a non-finite or non-positive factor all give 1.
    /// </summary>
    private static double UnitScaleFor(NumericalBinding binding)
    {
        if (binding == null || binding.Unit != Unit.Meter)
        {
            return 1;
        }

        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return 1;
        }

        double scale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
        if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale))
        {
            return 1;
        }

        return scale;
    }

    /// <summary>
    /// Non-meter values are shown with two decimals and no unit. Meter values are converted to
    /// model units and followed by the document's unit name. Magnitudes of 100 or more are shown
    /// without decimals, so 0.25 m in a millimeter model shows as 250.
    /// </summary>
    private static string FormatBindingValue(NumericalBinding binding)
    {
        if (binding == null)
        {
            return string.Empty;
        }

        var value = binding.CurrentValue;
        if (binding.Unit != Unit.Meter)
        {
            return value.ToString("F2");
        }

        value *= UnitScaleFor(binding);

        var doc = RhinoDoc.ActiveDoc;
        var unitName = doc is null ? string.Empty : " " + doc.GetUnitSystemName(true, false, true, true);

        return Math.Abs(value) >= 100 ? value.ToString("F0") + unitName : value.ToString("F2") + unitName;
    }

    /// <summary>
    /// The pixel diameter is value × unit factor × Scale, and the square is built from half of it.
    /// For example, 0.2 m in a millimeter model with Scale 1 gives 200 px, and the ring thickness
    /// 1000 is clamped to 3.5. This method does not call Invalidate.
    /// </summary>
    private void UpdateBrush()
    {
        double unitScale = UnitScaleFor(BrushSize) * Scale;
        double pixelDiameter = BrushSize.CurrentValue * unitScale;
        float ringThickness = Math.Min(3.5f, Math.Max(1f, (float)unitScale));
        _outerCircle = Painting.CreateSquareFromCenter(_widgetCenter, (float)(pixelDiameter / 2));
        _outerRingThickness = ringThickness;
    }

    /// <summary>
    /// Only CurrentValue changes rebuild the geometry; other property changes are ignored here.
    /// </summary>
    private void UpdateValues(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(NumericalBinding.CurrentValue))
        {
            UpdateBrush();
        }
    }

    /// <summary>
    /// Normalises strength to the range 0 to 1. For example, 0.25 in the range 0 to 1 sweeps a 90
    /// degree arc. The arc starts at 90 degrees, which is the bottom of the ring because Y points
    /// down, on a rectangle 25 px larger per side than the outer ring.
    /// </summary>
    private void DrawStrengthComponents(PaintEventArgs e)
    {
        double value = (BrushStrength.CurrentValue - BrushStrength.MinValue) / (BrushStrength.MaxValue - BrushStrength.MinValue);

        var pen = new Pen(Settings.Instance.Colors.CursorColor, _outerRingThickness) { DashStyle = DashStyles.Dash };
        var innerPen = new Pen(Settings.Instance.Colors.CursorColor, _outerRingThickness) { LineCap = PenLineCap.Round };

        // Arrow.
        var arrowPath = new GraphicsPath();
        var widgetCenter = _widgetCenter;

        widgetCenter += new Point(20, 0);
        arrowPath.AddLine(_widgetCenter, widgetCenter);

        // The dot uses the same rotation, so it lands at the end of the arc.
        var rotMatrix = Matrix.FromRotationAt((float)(90 + value * 360), _widgetCenter);
        arrowPath.Transform(rotMatrix);


        // StrengthRing Radius.
        var rect = _outerCircle;
        rect.Inflate(25, 25);

        var halfWidth = rect.Width / 2;
        var arrowRect = Painting.CreateRectangleFromCenter(_widgetCenter + new PointF(halfWidth, 0), 10, 10);
        arrowRect = Matrix.TransformRectangle(rotMatrix, arrowRect);

        e.Graphics.DrawArc(pen, rect, 90, (float)(360 * value));
        e.Graphics.FillEllipse(Settings.Instance.Colors.CursorColor, arrowRect);
    }

    /// <summary>
    /// If the current size is within a small tolerance of its maximum, the maximum doubles, capped
    /// at MaxAllowedValue. For example, a maximum of 10 at value 10 becomes 20, or 15 if 15 is the
    /// cap. Nothing changes if the maximum is infinite or not positive, or if the cap allows no
    /// growth.
    /// </summary>
    private void EnsureBrushSizeHeadroom()
    {
        if (BrushSize == null)
        {
            return;
        }

        double maxValue = BrushSize.MaxValue;
        if (double.IsInfinity(maxValue) || maxValue <= 0)
        {
            return;
        }

        const double epsilon = 1e-12;
        // The tolerance is one billionth of the maximum, but never less than 1e-12.
        double fuzz = Math.Max(Math.Abs(maxValue) * 1e-9, epsilon);
        if (BrushSize.CurrentValue < maxValue - fuzz)
        {
            return;
        }

        double expanded = Math.Min(maxValue * 2.0, BrushSize.MaxAllowedValue);
        if (expanded <= maxValue)
        {
            return;
        }

        BrushSize.MaxValue = expanded;
    }

    /// <summary>
    /// Centres the brush under the cursor. The screen position is divided by the primary screen's
    /// logical pixel size, then the popup location is subtracted. For example, a cursor at (1000,
    /// 600) with a pixel size of 2 and a popup at (300, 200) gives (200, 100). Without a popup
    /// handle, it uses the control's centre.
    /// </summary>
    private void DrawGraphics()
    {
        var systemMousePosition = System.Windows.Forms.Cursor.Position;
        float logicalPixelSize = Screen.PrimaryScreen.LogicalPixelSize;

        var popup = Parents.FirstOrDefault(x => x is Popup) as Popup;

        if (popup != null && popup.NativeHandle != IntPtr.Zero)
        {
            Point location = popup.Location;
            _widgetCenter = new PointF(systemMousePosition.X / logicalPixelSize - location.X, systemMousePosition.Y / logicalPixelSize - location.Y);
        }
        else
        {
            _widgetCenter = new PointF(Width / 2f, Height / 2f);
        }
        UpdateBrush();
        Invalidate();
    }
    /// <summary>
    /// Returns focus to the main window when the popup hides.
    /// </summary>
    private void Popup_Hiding(object? sender, EventArgs e)
    {
        Settings.Instance.Events.FocusToMainWindow.Invoke();
    }

    /// <summary>
    /// Runs on every show, so the size headroom and the cursor-centred position are refreshed each
    /// time.
    /// </summary>
    private void Popup_PreShow(object? sender, EventArgs e)
    {
        EnsureBrushSizeHeadroom();
        DrawGraphics();
    }
    /// <summary>
    /// Fixed at 400 by 400; Events_ViewModified reapplies it on resize.
    /// </summary>
    private void SetPopupSize()
    {
        Size = new Size(400, 400);
    }

}
