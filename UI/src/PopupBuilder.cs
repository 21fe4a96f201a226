/*
 * Configures an Eto Popup through chained calls, then finishes the window setup in Build. Each
 * setter either writes straight to the popup or records a flag, and returns the builder so calls
 * can chain. Build reads those values to decide the window style, transparency, focus and
 * activation, the docking target, a default offset and the shadow height, so every setter must
 * come before Build. A static flag shared by all builders makes a Build call made while another
 * Build is running return its popup with none of this applied.
 */
using Eto.Drawing;
using Eto.Forms;

namespace UI;

public class PopupBuilder
{
    #region Static fields

    /// <summary>
    /// True only while a Build call runs; any Build that starts during that time returns its popup
    /// unchanged.
    /// </summary>
    private static bool _isCreatingPopup;

    #endregion

    #region Instance fields

    private readonly Popup _popup;
    private bool _disableTransparency;
    private bool _hasOffset;
    private bool _allowActivate;
    private WindowStyle _windowStyle;
    /// <summary>
    /// Tells an explicitly chosen style apart from the enum's default value; while false, Build
    /// forces WindowStyle.None.
    /// </summary>
    public bool _windowStyleIsSet = false;

    #endregion
    #region Constructors

    public PopupBuilder(Control content)
    {
        _popup = new Popup(content);
    }

    #endregion

    #region Public Methods

    public PopupBuilder SetOwner(Control owner)
    {
        _popup.Owner = owner;
        return this;
    }

    public PopupBuilder SetOffset(Point offset)
    {
        _popup.Offset = offset;
        _hasOffset = true;
        return this;
    }

    public PopupBuilder DockToViewport()
    {
        _popup.IsDockedToApplicationWindow = false;
        _popup.IsDockedToViewport = true;
        return this;
    }

    public PopupBuilder DockToApplicationWindow()
    {
        _popup.IsDockedToViewport = false;
        _popup.IsDockedToApplicationWindow = true;
        return this;
    }

    public PopupBuilder SetStatic()
    {
        _popup.IsStatic = true;
        return this;
    }

    public PopupBuilder SetNoActivate()
    {
        _popup.NoActivate = true;
        return this;
    }

    public PopupBuilder AllowActivate()
    {
        _popup.NoActivate = false;
        _allowActivate = true;
        return this;
    }

    public PopupBuilder AddDropShadow()
    {
        // Build reads HasShadow later: it keeps this style instead of "transparent" and adds the
        // vertical padding to Height.
        _popup.Style = "transparent-dropshadow";
        _popup.HasShadow = true;
        _popup.Padding = Settings.Instance.General.ShadowPadding;
        return this;
    }

    public PopupBuilder SetBackgroundColor(Color backgroundColor)
    {
        _popup.Panel.Background = backgroundColor;
        return this;
    }

    public PopupBuilder SetBorderColor(Color borderColor)
    {
        _popup.Panel.Border = borderColor;
        return this;
    }

    public PopupBuilder HideCursor()
    {
        _popup.HideCursor = true;
        return this;
    }

    public PopupBuilder AddDelay(float delay)
    {
        _popup.Delay = delay;
        return this;
    }

    public PopupBuilder AddRoundCorners(float radius)
    {
        _popup.Panel.CornerRadius = radius;
        return this;
    }

    public PopupBuilder SetFocus()
    {
        _popup.IsFocused = true;
        return this;
    }

    public PopupBuilder SetBackgroundMovable()
    {
        _popup.MovableByWindowBackground = true;
        return this;
    }

    /// <summary>
    /// Matters only when no window style is set, where it stops Build from applying the
    /// "transparent" style.
    /// </summary>
    public PopupBuilder DisableTransparency()
    {
        _disableTransparency = true;
        return this;
    }

    public PopupBuilder SetHeader(float headerHeight)
    {
        _popup.HeaderHeight = headerHeight;
        return this;
    }

    public PopupBuilder SetFooter(float footerHeight)
    {
        _popup.FooterHeight = footerHeight;
        return this;
    }

    public PopupBuilder SetPosition(PopupPosition position)
    {
        _popup.Position = position;
        return this;
    }

    public PopupBuilder SetWindowStyle(WindowStyle windowStyle)
    {
        _windowStyle = windowStyle;
        _windowStyleIsSet = true;
        return this;
    }

    public Popup Build()
    {
        if (_isCreatingPopup)
            return _popup;

        _isCreatingPopup = true;

        // Set WindowsStyle to none first. It needs to be set before it was shown.
        if (!_windowStyleIsSet)
        {
            // A shadowed popup keeps the "transparent-dropshadow" style set by AddDropShadow.
            if (!_disableTransparency && !_popup.HasShadow)
                _popup.Style = "transparent";
            _popup.WindowStyle = WindowStyle.None;
        }
        else
        {
            _popup.WindowStyle = _windowStyle;
        }

        if (_popup.IsFocused)
        {
            _popup.CanFocus = true;
        }

        // A static popup is made non-activating unless it is focused or AllowActivate was called.
        // The separate flag is needed because NoActivate being false cannot show whether
        // AllowActivate was used.
        if (_popup.IsStatic && !_popup.IsFocused && !_allowActivate)
        {
            _popup.NoActivate = true;
        }

        if (_popup.IsDockedToViewport)
        {
            // Among viewport-docked popups, only cursor-positioned ones attach to the viewport
            // window; the others attach to the application window.
            if (_popup.Position == PopupPosition.Cursor)
            {
                _popup.AttachPopupToViewportWindow();
            }
            else
            {
                _popup.AttachPopupToApplicationWindow();
            }
        }
        else if (_popup.IsDockedToApplicationWindow)
        {
            _popup.AttachPopupToApplicationWindow();
        }

        // A small default nudge is applied only when there is an owner and SetOffset was not
        // called; for example, TopCenter gets (0, 2). Positions not listed keep their current
        // Offset.
        if (_popup.Owner is not null && !_hasOffset)
        {
            switch (_popup.Position)
            {
                case PopupPosition.TopCenter:
                    _popup.Offset = new Point(0, 2);
                    break;
                case PopupPosition.Left:
                    _popup.Offset = new Point(-2, 0);
                    break;
                case PopupPosition.Right:
                    _popup.Offset = new Point(2, 0);
                    break;
                case PopupPosition.BottomCenter:
                    _popup.Offset = new Point(0, -1);
                    break;
            }
        }

        if (_popup.HasShadow)
        {
            // Padding.Vertical is the top plus bottom padding, so 8 and 8 make Height grow by 16
            // to make room for the shadow.
            _popup.Height += _popup.Padding.Vertical;
        }
        // Cleared so that the next Build, from any builder, runs fully.
        _isCreatingPopup = false;
        return _popup;
    }
    #endregion
}
