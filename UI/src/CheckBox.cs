/*
 * Draws a check box bound to a BooleanBinding: a square outline, a check mark when Active is true,
 * and text beside it. A press followed by a release inside the bounds, or Space or Enter, flips
 * the binding. CheckedChanged is raised only when the value actually changed. Changes made to the
 * binding elsewhere trigger a repaint. A hidden Label holds the same text and font, and is used
 * only to measure the text height for vertical centring.
 */
using System;
using ComponentModel = System.ComponentModel;
using Eto.Drawing;
using Eto.Forms;

namespace UI;

public class CheckBox : Drawable
{
    private readonly BooleanBinding _booleanBinding;
    /// <summary>
    /// Kept in step with Text and Font, so its preferred size matches the painted text.
    /// </summary>
    private readonly Eto.Forms.Label _measureLabel;
    private bool _isHovered;
    private bool _isPressed;
    private Font _font;
    private string _text;
    private Color _textColor;
    private int _controlHeight = 20;
    /// <summary>
    /// Values below 1 are raised to 1, and the control's Height follows.
    /// </summary>
    public int ControlHeight
    {
        get => _controlHeight;
        set
        {
            _controlHeight = Math.Max(1, value);
            Height = _controlHeight;
            Invalidate();
        }
    }
    public int BoxSize { get; set; } = 14;
    public int Gap { get; set; } = 8;
    /// <summary>
    /// The left offset of the box. The text starts at padding + BoxSize + Gap, which is 0 + 14 + 8
    /// = 22 px with the defaults.
    /// </summary>
    public int HorizontalPadding { get; set; }
    public string Text
    {
        get => _text;
        set
        {
            _text = value ?? string.Empty;
            _measureLabel.Text = _text;
            Invalidate();
        }
    }

    public Font Font
    {
        get => _font;
        set
        {
            _font = value;
            _measureLabel.Font = value;
            Invalidate();
        }
    }

    public Color TextColor
    {
        get => _textColor;
        set
        {
            _textColor = value;
            Invalidate();
        }
    }
    /// <summary>
    /// A transparent fill is not painted, and readability checks then use BackgroundColor instead.
    /// </summary>
    public Color FillColor { get; set; } = Eto.Drawing.Colors.Transparent;
    public Color BoxColor { get; set; }
    public Color CheckColor { get; set; }
    public Color HoverColor { get; set; }
    public Color PressedColor { get; set; }
    public Color DisabledColor { get; set; } = Eto.Drawing.Colors.Gray;
    public bool AutoReadableTextColor { get; set; } = true;

    public event EventHandler CheckedChanged;

    public CheckBox(string text, BooleanBinding booleanBinding, Color textColor)
    {
        // _measureLabel must exist before the Font and Text setters run below, because both
        // setters write to it.
        _booleanBinding = booleanBinding ?? throw new ArgumentNullException(nameof(booleanBinding));

        CanFocus = true;
        Cursor = Cursors.Pointer;
        FillColor = Eto.Drawing.Colors.Transparent;
        Height = ControlHeight;

        _measureLabel = new Eto.Forms.Label() { Style = "TransparentBackground" };
        Font = Settings.Instance.Fonts.Content;
        Text = text;
        TextColor = textColor;
        BoxColor = Settings.Instance.Colors.StrokeColor;
        CheckColor = textColor;
        HoverColor = Colors.CalculateHoverColor(textColor, 70);
        PressedColor = Colors.CalculateHoverColor(textColor, 45);

        // Removing the handler before adding it keeps a single subscription.
        _booleanBinding.PropertyChanged -= BooleanBinding_PropertyChanged;
        _booleanBinding.PropertyChanged += BooleanBinding_PropertyChanged;
    }

    private void BooleanBinding_PropertyChanged(object sender, ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so it also triggers a
        // repaint.
        if (e.PropertyName == nameof(BooleanBinding.Active) || string.IsNullOrEmpty(e.PropertyName))
        {
            Invalidate();
        }
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        _isHovered = true;
        Invalidate();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _isHovered = false;
        // Leaving the control cancels the press, so a later release does not toggle.
        _isPressed = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (!Enabled)
        {
            return;
        }

        Focus();
        _isPressed = true;
        e.Handled = true;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!Enabled || !_isPressed)
        {
            return;
        }

        _isPressed = false;
        // The release must land inside the control's bounds to toggle; releasing outside cancels
        // the press.
        if (new RectangleF(0, 0, Width, Height).Contains(e.Location))
        {
            Toggle();
        }
        e.Handled = true;
        Invalidate();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!Enabled)
        {
            return;
        }

        if (e.Key == Keys.Space || e.Key == Keys.Enter)
        {
            Toggle();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Compares the value before and after the assignment. If the binding keeps its old value,
    /// CheckedChanged is not raised.
    /// </summary>
    private void Toggle()
    {
        var previousValue = _booleanBinding.Active;
        _booleanBinding.Active = !_booleanBinding.Active;

        if (previousValue != _booleanBinding.Active)
        {
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        // Falls back to ControlHeight while Height is not yet positive.
        var drawableHeight = Height > 0 ? Height : ControlHeight;

        if (FillColor.A > 0)
        {
            graphics.FillRectangle(FillColor, new RectangleF(0, 0, Width, drawableHeight));
        }

        var labelSize = _measureLabel.GetPreferredSize();
        // Centres the box vertically. For example, a height of 20 and a box of 14 give boxY = 3.
        var boxY = (drawableHeight - BoxSize) / 2f;
        var textY = (drawableHeight - labelSize.Height) / 2f;
        var rect = new RectangleF(HorizontalPadding, boxY, BoxSize, BoxSize);
        var readableTextColor = ResolveReadableTextColor(TextColor);
        var readableCheckColor = ResolveReadableTextColor(CheckColor);
        // Chooses the outline colour by precedence: disabled, then pressed, then hovered, then the
        // normal box colour.
        var strokeColor = !Enabled
            ? DisabledColor
            : _isPressed
                ? PressedColor
                : _isHovered
                    ? HoverColor
                    : BoxColor;

        using (var pen = new Pen(strokeColor, 1.5f))
        {
            graphics.DrawRectangle(pen, rect);
        }

        if (_booleanBinding.Active)
        {
            DrawCheck(graphics, rect, Enabled ? readableCheckColor : DisabledColor);
        }

        graphics.DrawText(
            Font,
            Enabled ? readableTextColor : DisabledColor,
            HorizontalPadding + BoxSize + Gap,
            textY,
            Text);
    }

    /// <summary>
    /// A very light colour is replaced with dark gray only when the effective background is
    /// transparent or also very light. Otherwise the colour is kept as given.
    /// </summary>
    private Color ResolveReadableTextColor(Color color)
    {
        if (!AutoReadableTextColor)
        {
            return color;
        }

        if (!IsVeryLight(color))
        {
            return color;
        }

        var background = FillColor.A > 0 ? FillColor : BackgroundColor;
        if (background.A == 0 || IsVeryLight(background))
        {
            return Color.FromGrayscale(0.2f);
        }

        return color;
    }

    /// <summary>
    /// Uses weighted luma on components in the range 0 to 1 with a threshold of 0.82, and fully
    /// transparent colours never count as light. For example, (0.9, 0.8, 0.7) gives 0.8185, which
    /// is not light.
    /// </summary>
    private static bool IsVeryLight(Color color)
    {
        if (color.A == 0)
        {
            return false;
        }

        var luminance = (0.299f * color.R) + (0.587f * color.G) + (0.114f * color.B);
        return luminance > 0.82f;
    }

    /// <summary>
    /// Draws two strokes through three points placed by fraction of the box. For a 14 px box at (0,
    /// 3), the points are (3.5, 10.7), (6.02, 13.08) and (10.92, 7.2).
    /// </summary>
    private void DrawCheck(Graphics g, RectangleF rect, Color color)
    {
        var check1 = new PointF(
            rect.Left + (rect.Width * 0.25f),
            rect.Top + (rect.Height * 0.55f));
        var check2 = new PointF(
            rect.Left + (rect.Width * 0.43f),
            rect.Top + (rect.Height * 0.72f));
        var check3 = new PointF(
            rect.Left + (rect.Width * 0.78f),
            rect.Top + (rect.Height * 0.3f));

        using (var pen = new Pen(color, 2f))
        {
            g.DrawLine(pen, check1, check2);
            g.DrawLine(pen, check2, check3);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaching from the binding stops it from calling back into a disposed control.
            _booleanBinding.PropertyChanged -= BooleanBinding_PropertyChanged;
        }

        base.Dispose(disposing);
    }
}
