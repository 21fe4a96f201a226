/*
 * Hosts content in a borderless Eto form placed next to an owner control, at the cursor, centered
 * on a screen, or inside a native viewport or main window it was attached to. Show can hide first,
 * then either places and reveals the form at once or after a UITimer delay; ShowAfterDelay picks
 * the placement path from the docking flags, Position and Owner. Hide and Close can wait for an
 * animated child to finish, and losing focus closes the form unless it is static or frozen.
 * Closing runs a one-time Cleanup. Static members keep one reusable tooltip per docking mode.
 */
using System;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Win32Window = System.Windows.Win32Window;
using RECT = System.Windows.RECT;

namespace UI
{
    public partial class Popup : Form
    {
        // used to assign the Window to the current Viewport/Application Window
        private Win32Window _formWindow;

        /// <summary>
        /// Runs ShowAfterDelay once after Delay seconds; Show starts it, Hide and Close stop it,
        /// and Cleanup disposes it and sets it to null.
        /// </summary>
        private UITimer _timer;
        /// <summary>
        /// Fires once after 0.01 s to call Focus, so focusing happens after the current event has
        /// been handled; DelayAndFocus restarts it.
        /// </summary>
        private UITimer _delayTimerForSetFocus;

        private int _height;

        /// <summary>
        /// While set, OnLostFocus does not close the form; Freeze and Unfreeze toggle it, and a
        /// completed Hide clears it.
        /// </summary>
        private bool _frozen;
        /// <summary>
        /// Makes Cleanup run only once even if the Closed event is raised again.
        /// </summary>
        private bool _cleanedUp;

        /// <summary>
        /// The rounded wrapper around the current content; UpdateContent replaces it, OnLoad copies
        /// HeaderHeight and FooterHeight into it, and Cleanup disposes it.
        /// </summary>
        public RoundedPanel Panel { get; set; }

        public PopupPosition Position { get; set; }

        /// <summary>
        /// Seconds to wait before showing; zero or less shows before Show returns.
        /// ShowSharedToolTip sets it to zero while its tooltip is already visible.
        /// </summary>
        public float Delay { get; set; }

        public bool IsFocused { get; set; }

        public bool IsDockedToViewport { get; set; }

        public bool IsDockedToApplicationWindow { get; set; }

        /// <summary>
        /// When set, Enter and Escape do nothing and losing focus does not close the form.
        /// </summary>
        public bool IsStatic { get; set; }

        public bool HideCursor { get; set; }

        /// <summary>
        /// Hides Form.Owner; this is the control the popup is placed against, and it can be any
        /// control rather than a window.
        /// </summary>
        public new Control Owner { get; set; }

        /// <summary>
        /// Extra displacement in logical pixels; docked placements multiply it by the primary
        /// screen's LogicalPixelSize before using it.
        /// </summary>
        public Point Offset { get; set; }

        public float HeaderHeight { get; set; }

        public float FooterHeight { get; set; }
        public bool HasShadow { get; set; }

        public bool ShowArrow { get; set; }

        /// <summary>
        /// When set, OnLoad adds the no-activate extended window style to the native window through
        /// ApplyNoActivate.
        /// </summary>
        public bool NoActivate { get; set; }

        /// <summary>
        /// Index and flag passed to the user32 window-long functions in ApplyNoActivate.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        /// <summary>
        /// Gets a bool if the control is currently animating
        /// </summary>
        public bool IsAnimationFinished
        {
            get
            {
                // Returns false as soon as any control in Children is an animated control with an
                // animation running; with no animated children the result is true.
                foreach (Control child in Children)
                {
                    if (child is AnimatedControlBase animation)
                    {
                        if (animation.IsAnimationInProgress)
                            return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Set by the Closed handler, and by ShowAfterDelay when making the form visible throws
        /// InvalidOperationException; IsPopupReusable treats a closed popup as not reusable.
        /// </summary>
        public bool WasClosed { get; private set; }
        public event EventHandler EnterKeyPressed;
        public event EventHandler EscapeKeyPressed;
        public event EventHandler Hiding;
        /// <summary>
        /// Raised at the start of every Show call, before any hiding or delay.
        /// </summary>
        public event EventHandler PreShow;
        public Popup(Control content)
        {
            // Copies the form's current owner into the new Owner property; callers such as
            // ShowSharedToolTip and CreateToolTip set it again afterwards.
            Owner = base.Owner;
            _delayTimerForSetFocus = new UITimer { Interval = .01 };
            _delayTimerForSetFocus.Elapsed += (s, e) =>
            {
                _delayTimerForSetFocus.Stop();
                Focus();
            };
            Position = PopupPosition.BottomCenter;
            Delay = 0;

            // UpdateContent must run before anything reads Panel; it also sizes the form to the
            // content.
            UpdateContent(content);
            BackgroundColor = Eto.Drawing.Colors.Transparent;

            _timer = new UITimer();

            _timer.Elapsed += _timer_Elapsed;
            // Closing by any path marks the popup closed and releases its resources, so a closed
            // popup cannot be shown again.
            Closed += (s, e) =>
            {
                WasClosed = true;
                Cleanup();
            };
        }

        public void OnColorChanged(string propertyName, Color newColor)
        {
            // Only a change of the light button color causes a repaint; other color properties are
            // ignored here.
            if (propertyName == nameof(Settings.Instance.Colors.ButtonColorLight))
            {
                Invalidate();
            }
        }
        /// <summary>
        /// Attaches a the popup to the current viewport window
        /// </summary>
        public void AttachPopupToViewportWindow()
        {
            if (NativeHandle == IntPtr.Zero)
            {
                // It is too early to attach. Either the window was not yet 
                // shown or the window was already closed..
                return;
            }
            // Without a viewport window there is nothing to attach to; _formWindow then stays null
            // and UpdateViewportDockedPopUpPosition does nothing.
            if (Settings.Instance.General.ViewportWindow == null) 
                return;
            // Wraps the native handle so the viewport window can host and move it;
            // UpdateViewportDockedPopUpPosition, ShowAfterDelay and Cleanup all use this field.
            _formWindow = new System.Windows.Win32Window(NativeHandle);
            Settings.Instance.General.ViewportWindow.AddControl(_formWindow);
        }

        /// <summary>
        /// Attaches the popup to the application window.
        /// </summary>
        public void AttachPopupToApplicationWindow()
        {
            if (NativeHandle == IntPtr.Zero)
            {
                // It is too early to attach. Either the window was not yet 
                // shown or the window was already closed..
                return;
            }
            if (Settings.Instance.General.MainWindow == null)
                return;
            // Attaching to the main window reuses _formWindow, so whichever attach method ran last
            // owns the field.
            _formWindow = new Win32Window(NativeHandle);
            Settings.Instance.General.MainWindow.AddControl(_formWindow);
        }
        public void Show(bool hideFirst = true)
        {
            PreShow?.Invoke(this, EventArgs.Empty);
            // Hiding first resets a visible popup and stops a pending delayed show;
            // ShowSharedToolTip passes false so a visible tooltip just moves.
            if (hideFirst)
                Hide(false);
            
            // Example: Delay 0.5 starts _timer with a 0.5 s interval and _timer_Elapsed later
            // calls ShowAfterDelay; Delay 0 shows before Show returns.
            if (Delay <= 0)
            {
                ShowAfterDelay();
                return;
            }
            _timer.Interval = Delay;
            _timer.Start();
        }

        public void Hide(bool hideAfterAnimationIsFinished = false)
        {
            // Stopping the timer first cancels a delayed show even when the form is not yet
            // visible.
            _timer.Stop();
       
            if (!Visible)
                return;

            Hiding?.Invoke(this, EventArgs.Empty);

            // When waiting is requested, the first animated child still running gets
            // AnimationFinished_Hide and the method returns with the form still visible; removing
            // the handler before adding it keeps repeated calls from attaching it twice.
            if (hideAfterAnimationIsFinished)
            {
                foreach (Control child in Children)
                {
                    if (child is AnimatedControlBase animation)
                    {
                        if (animation.IsAnimationInProgress)
                        {
                            //Open up the event handler to Hide the Popup after Animation is Finished
                            animation.AnimationFinished -= AnimationFinished_Hide;
                            animation.AnimationFinished += AnimationFinished_Hide;
                            return;
                        }
                    }
                }
            }
            // Focus goes back to the main window only when this popup can take focus, so
            // non-focusable tooltips leave focus alone.
            Visible = false;
            _frozen = false;
            if (CanFocus)
                Settings.Instance.Events.SetFocusToMainWindow();
        }

        public void Close(bool hideAfterAnimationIsFinished)
        {
            // Like Hide, hands off to AnimationFinished_Close on the first running animation
            // instead of closing now.
            if (hideAfterAnimationIsFinished)
            {
                foreach (Control child in Children)
                {
                    if (child is AnimatedControlBase animation)
                    {
                        if (animation.IsAnimationInProgress)
                        {
                            //Open up the event handler to Close this Popup after Animation is Finished
                            animation.AnimationFinished += AnimationFinished_Close;
                            return;
                        }
                    }
                }
            }
            // base.Close raises Closed, whose handler sets WasClosed and runs Cleanup.
            _timer.Stop();
            base.Close();
        }
        /// <summary>
        /// Releases timers, the viewport subscription, the tracked native handle and the panel;
        /// called from the Closed handler. After it, Panel, _formWindow and both timers are null,
        /// and the position updaters return early on a null _formWindow.
        /// </summary>
        private void Cleanup()
        {
            if (_cleanedUp)
                return;
            _cleanedUp = true;
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Elapsed -= _timer_Elapsed;
                _timer.Dispose();
                _timer = null;
            }

            if (_delayTimerForSetFocus != null)
            {
                _delayTimerForSetFocus.Stop();
                _delayTimerForSetFocus.Dispose();
                _delayTimerForSetFocus = null;
            }
            // Removing a handler that was never added has no effect, so this runs whether or not
            // the popup was docked to the viewport.
            Settings.Instance.Events.ViewModified -= ViewModifiedWhenDocked;
            if (_formWindow != null)
            {
                // Windows app takes care of disposing the Win32Window..
                // Let's stop tracking since it is disposed
                Win32Helpers.TrackedWindowHandles.Remove(_formWindow.hWnd);
                _formWindow = null;
            }
            // Panel becomes null even when its Dispose throws, and that exception is discarded.
            try
            {
                Panel?.Dispose();
            }
            catch { }
            finally
            {
                Panel = null;
            }
        }

        /// <summary>
        /// Keeps the popup open while it loses focus; Unfreeze or a completed Hide allows closing
        /// on focus loss again.
        /// </summary>
        public void Freeze()
        {
            _frozen = true;
        }

        public void Unfreeze()
        {
            _frozen = false;
        }
        /// <summary>
        /// Static popups skip both the Enter event and the base handler.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (IsStatic)
                return;

            if (Visible && e.Key == Keys.Enter)
                EnterKeyPressed?.Invoke(this, e);
            base.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (IsStatic)
                return;

            // Escape raises the event before hiding, and Hide(true) waits for a running animation
            // before the form disappears.
            if (Visible && e.Key == Keys.Escape)
            {
                EscapeKeyPressed?.Invoke(this, e);
                Hide(true);
            }
            base.OnKeyUp(e);
        }

        /// <summary>
        /// Stop then Start restarts the 0.01 s countdown, so several calls in a row lead to one
        /// Focus call; the null checks cover calls after Cleanup.
        /// </summary>
        public void DelayAndFocus()
        {
            _delayTimerForSetFocus?.Stop();
            _delayTimerForSetFocus?.Start();
        }
        /// <summary>
        /// Focus loss closes the form through the base Close, which leads to Cleanup; static or
        /// frozen popups stay open, and the base OnLostFocus is not called.
        /// </summary>
        protected override void OnLostFocus(EventArgs e)
        {
            if (IsStatic)
                return;

            if (_frozen)
                return;

            Close();
        }

        protected override void OnLoad(EventArgs e)
        {
            // The native handle is available after base.OnLoad, and ApplyNoActivate needs it.
            base.OnLoad(e);

            if (NoActivate)
                ApplyNoActivate();

            Panel.HeaderHeight = HeaderHeight;
            Panel.FooterHeight = FooterHeight;

            // Removing before adding keeps a single subscription if OnLoad runs more than once.
            if (IsDockedToViewport)
            {
                Settings.Instance.Events.ViewModified -= ViewModifiedWhenDocked;
                Settings.Instance.Events.ViewModified += ViewModifiedWhenDocked;
            }
        }

        protected override void OnUnLoad(EventArgs e)
        {
            // Stops reacting to viewport changes while unloaded; OnLoad subscribes again on the
            // next load.
            base.OnUnLoad(e);
            Settings.Instance.Events.ViewModified -= ViewModifiedWhenDocked;
        }
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            // With HideCursor set, the configured UI cursor is used while the mouse is over the
            // popup; OnMouseLeave always restores the default cursor.
            if (HideCursor)
                Cursor = Settings.Instance.General.UICursor;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            Cursor = Cursors.Default;
        }




        /// <summary>
        /// Wraps the content in a new RoundedPanel that copies Background, CornerRadius and Border
        /// from the previous panel, makes it the form's content and resizes the form to the
        /// content's preferred size. content must not be null, because GetPreferredSize is called
        /// on it.
        /// </summary>
        public void UpdateContent(Control content)
        {
            // A control whose parent is disposed is detached through the non-public Parent setter
            // found by reflection, so the new panel can take it as a child; when no setter is
            // found it is left as it is.
            if (content?.Parent != null && content.Parent.IsDisposed)
            {
                var method = typeof(Control).GetProperty("Parent")?.GetSetMethod(true);
                if (method != null)
                {
                    method.Invoke(content, new object[] { null });
                }
            }

            var oldPanel = Panel;

            // new panel だけ作って Background/CornerRadius/Border をコピー
            var newPanel = new RoundedPanel(content);
            if (oldPanel != null)
            {
                newPanel.Background = oldPanel.Background;
                newPanel.CornerRadius = oldPanel.CornerRadius;
                newPanel.Border = oldPanel.Border;
            }

            Panel = newPanel;
            Content = Panel;

            // Example: a preferred size of 120.6 by 40.2 gives a form size of 120 by 40, since the
            // cast truncates.
            var preferredSize = content.GetPreferredSize();
            Size = new Size((int)preferredSize.Width, (int)preferredSize.Height);

            // 旧パネルは参照を切った後に Dispose
            if (oldPanel != null && !ReferenceEquals(oldPanel, newPanel))
            {
                oldPanel.Dispose();
            }
        }

        /// <summary>
        /// Adds the no-activate flag to the window's extended style, using the pointer-sized
        /// functions in a 64-bit process and the 32-bit ones otherwise. It does nothing when the
        /// handle is zero or the flag is already set, and any exception is discarded.
        /// </summary>
        private void ApplyNoActivate()
        {
            try
            {
                IntPtr hwnd = NativeHandle;
                if (hwnd == IntPtr.Zero) return;

                if (IntPtr.Size == 8)
                {
                    long styles = GetWindowLongPtr64(hwnd, GWL_EXSTYLE).ToInt64();
                    if ((styles & WS_EX_NOACTIVATE) != 0) return;
                    SetWindowLongPtr64(hwnd, GWL_EXSTYLE, new IntPtr(styles | WS_EX_NOACTIVATE));
                }
                else
                {
                    int styles = GetWindowLong32(hwnd, GWL_EXSTYLE);
                    if ((styles & WS_EX_NOACTIVATE) != 0) return;
                    SetWindowLong32(hwnd, GWL_EXSTYLE, styles | WS_EX_NOACTIVATE);
                }
            }
            catch { }
        }

        /// <summary>
        /// The 32-bit pair is called when IntPtr.Size is 4 and the Ptr pair when it is 8.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        /// <summary>
        /// Shared tooltip for performance optimization: single instance reused across all buttons
        /// Eliminates per-button timer creation, Popup instantiation, and DynamicLayout building
        /// </summary>
        private static Popup _sharedToolTipDocked;
        /// <summary>
        /// One reusable tooltip per docking mode, each with the StringBinding that drives its label
        /// and the layout that is measured to size it.
        /// </summary>
        private static Popup _sharedToolTipFree;
        private static StringBinding _sharedToolTipDockedBinding;
        private static StringBinding _sharedToolTipFreeBinding;
        private static Control _sharedToolTipDockedContent;
        private static Control _sharedToolTipFreeContent;
        /// <summary>
        /// Last control passed to ShowSharedToolTip; HideSharedToolTip called with any other
        /// control leaves the tooltips alone.
        /// </summary>
        private static Control _sharedToolTipOwner;

        /// <summary>
        /// Returns the cached tooltip for the mode while IsPopupReusable accepts it, otherwise
        /// builds a new one and replaces the cached popup, binding and content together. The
        /// binding starts empty, so the first ShowSharedToolTip call always sets the text and
        /// resizes. The tooltip cannot take focus, stays on top and has NoActivate set.
        /// </summary>
        private static Popup EnsureSharedToolTip(bool docked)
        {
            var existingTooltip = docked ? _sharedToolTipDocked : _sharedToolTipFree;
            if (IsPopupReusable(existingTooltip))
                return existingTooltip;

            var binding = new StringBinding { Text = string.Empty };
            var content = new DynamicLayout { Padding = new Padding(6) };
            content.Add(new LabelBuilder(binding)
                .SetTextAlignment(TextAlignment.Center)
                .AddStyle(LabelFont.ContentOnHUD)
                .SetTextColor(Settings.Instance.Colors.TextOnPopupMenuColor)
                .Build());

            var builder = new PopupBuilder(content)
                .SetPosition(PopupPosition.TopCenter)
                .AddRoundCorners(5f)
                .SetBackgroundColor(Settings.Instance.Colors.ButtonColor)
                .SetBorderColor(Eto.Drawing.Colors.Transparent)
                .SetOffset(new Point(0, -2));

            if (docked)
                builder.DockToApplicationWindow();

            var tooltip = builder.Build();
            tooltip.CanFocus = false;
            tooltip.Topmost = true;
            tooltip.NoActivate = true;

            if (docked)
            {
                _sharedToolTipDocked = tooltip;
                _sharedToolTipDockedBinding = binding;
                _sharedToolTipDockedContent = content;
            }
            else
            {
                _sharedToolTipFree = tooltip;
                _sharedToolTipFreeBinding = binding;
                _sharedToolTipFreeContent = content;
            }

            return tooltip;
        }

        /// <summary>
        /// Performance-optimized static method for showing tooltips: reuses a single timer and popup instance
        /// Usage: Popup.ShowSharedToolTip(button, "Tooltip Text", PopupPosition.TopCenter, offset, delay, isDocked)
        /// </summary>
        public static void ShowSharedToolTip(Control owner, string text, PopupPosition position, Point offset, float delay, bool docked)
        {
            // A null owner or empty text shows nothing and leaves any visible tooltip as it is.
            if (owner == null || string.IsNullOrEmpty(text))
                return;

            var tooltip = EnsureSharedToolTip(docked);
            if (tooltip == null)
                return;

            var textBinding = docked ? _sharedToolTipDockedBinding : _sharedToolTipFreeBinding;
            var tooltipContent = docked ? _sharedToolTipDockedContent : _sharedToolTipFreeContent;

            _sharedToolTipOwner = owner;

            // The layout is measured and the tooltip resized only when the text actually changes.
            if (textBinding != null && textBinding.Text != text)
            {
                textBinding.Text = text;
                if (tooltipContent != null)
                {
                    var prefSize = tooltipContent.GetPreferredSize();
                    tooltip.Size = new Size((int)prefSize.Width, (int)prefSize.Height);
                }
            }

            tooltip.Owner = owner;
            tooltip.Position = position;
            tooltip.Offset = offset;
            // While the tooltip is visible the delay is skipped so it moves to the new owner at
            // once; otherwise the caller's delay applies. Show(false) skips hiding first, so no
            // Hiding event is raised in between.
            tooltip.Delay = tooltip.Visible ? 0 : delay;
            tooltip.Show(false);
        }

        /// <summary>
        /// Hides the shared tooltip
        /// </summary>
        public static void HideSharedToolTip(Control owner = null)
        {
            // Passing the owner lets a control hide only a tooltip it showed last; a call naming
            // any other control is ignored, and passing null hides both tooltips.
            if (owner != null && !ReferenceEquals(owner, _sharedToolTipOwner))
                return;

            _sharedToolTipOwner = null;
            if (IsPopupReusable(_sharedToolTipDocked))
                _sharedToolTipDocked.Hide(false);
            if (IsPopupReusable(_sharedToolTipFree))
                _sharedToolTipFree.Hide(false);
        }
        /// <summary>
        /// Converts a point relative to the main window's client area into an Offset relative to
        /// the viewport's client area, lifted by a 6-logical-pixel margin. Example: viewport origin
        /// (100, 50), main origin (0, 0), point (300, 200) and LogicalPixelSize 1.5 give margin 9
        /// and Offset (200, 141).
        /// </summary>
        public void UpdateOffsetByPopupLocation(Point point)
        {
            int viewToMainX = Settings.Instance.General.ViewportWindow.ClientRectangle.X - Settings.Instance.General.MainWindow.ClientRectangle.X;
            int viewToMainY = Settings.Instance.General.ViewportWindow.ClientRectangle.Y - Settings.Instance.General.MainWindow.ClientRectangle.Y;
            // top of the viewport, + a margin
            Offset = new Point(point.X - viewToMainX, point.Y - viewToMainY - (int)(6f * Screen.PrimaryScreen.LogicalPixelSize));
        }

        /// <summary>
        /// Places the popup inside the viewport window in physical pixels: Width and Height are
        /// scaled by the primary screen's LogicalPixelSize, a base position is chosen from
        /// Position, and the scaled Offset is added. Does nothing until AttachPopupToViewportWindow
        /// has set _formWindow.
        /// </summary>
        public void UpdateViewportDockedPopUpPosition()
        {
            if (_formWindow == null)
            {
                return;
            }

            float pixelSize = Screen.PrimaryScreen.LogicalPixelSize;

            // margin of the popup window
            int margin = (int)(6f * pixelSize);
            // Extra downward shift used only by the Left position.
            int menuHeight = 10;
            int xpos = 0, ypos = 0;
            int windowWidth = (int)(Width * pixelSize);
            int windowHeight = (int)(Height * pixelSize);

            int viewToMainX = Settings.Instance.General.ViewportWindow.ClientRectangle.X - Settings.Instance.General.MainWindow.ClientRectangle.X;
            int viewToMainY = Settings.Instance.General.ViewportWindow.ClientRectangle.Y - Settings.Instance.General.MainWindow.ClientRectangle.Y;
            
            // Example for TopCenter: Width 200 at pixel size 1.5 gives windowWidth 300; with
            // viewToMainX 100 and a viewport 1000 wide, xpos is 100 + 500 - 150 = 450. Positions
            // not listed keep xpos and ypos at 0.
            switch (Position)
            {
                case PopupPosition.TopLeft:
                    xpos = viewToMainX + margin;
                    ypos = viewToMainY + margin;
                    break;
                case PopupPosition.Left:
                    xpos = viewToMainX + margin;
                    ypos = viewToMainY + margin + menuHeight;
                    break;
                case PopupPosition.TopCenter:
                    xpos = viewToMainX + Settings.Instance.General.ViewportWindow.Width / 2 - (windowWidth / 2);
                    ypos = viewToMainY + margin;
                    break;
                case PopupPosition.Right:
                    xpos = viewToMainX + Settings.Instance.General.ViewportWindow.Width - windowWidth - margin;
                    ypos = viewToMainY + margin;
                    break;
                case PopupPosition.Center:
                    xpos = viewToMainX + Settings.Instance.General.ViewportWindow.Width / 2 - windowWidth / 2;
                    ypos = viewToMainY + Settings.Instance.General.ViewportWindow.Height / 2 - windowHeight / 2;
                    break;
                case PopupPosition.BottomCenter:
                    xpos = viewToMainX + Settings.Instance.General.ViewportWindow.Width / 2 - windowWidth / 2;
                    ypos = viewToMainY + Settings.Instance.General.ViewportWindow.Height - windowHeight - margin;
                    break;
                case PopupPosition.Cursor:
                    // Get popup Coordinates
                    RECT viewport = Settings.Instance.General.ViewportWindow.Position;
                    System.Drawing.Point currentCursorPos = System.Windows.Forms.Cursor.Position;
                    xpos = currentCursorPos.X - viewport.Left - (windowWidth / 2);
                    ypos = currentCursorPos.Y - viewport.Top - (windowHeight / 2);
                    break;
            }
            // Set popup position
            int offsetX = (int)(Offset.X * pixelSize);
            int offsetY = (int)(Offset.Y * pixelSize);

            // RECT takes left, top, right and bottom, so right and bottom are left and top plus
            // the scaled size.
            _formWindow.Position = new RECT(xpos + offsetX, ypos + offsetY, windowWidth + xpos + offsetX, windowHeight + ypos + offsetY);
            _formWindow.TopMost = true;
        }


        /// <summary>
        /// Places a popup attached to the main window: owner-relative positions become screen
        /// points and then main-window client coordinates through ScreenPointToWin32WindowPoint,
        /// while Center uses the client rectangle alone. Owner-relative cases leave x and y at 0
        /// when Owner is null, and nothing happens before AttachPopupToApplicationWindow.
        /// </summary>
        public void UpdateApplicationDockedPopUpPosition()
        {
            if (_formWindow == null)
            {
                return;
            }

            float pixelSize = Screen.PrimaryScreen.LogicalPixelSize;
            int windowWidth = (int)(Width * pixelSize);
            int windowHeight = (int)(Height * pixelSize);

            // Get Application Window coordinates
            RECT window = Settings.Instance.General.MainWindow.ClientRectangle;

            float x = 0;
            float y = 0;
            switch (Position)
            {
                case PopupPosition.Left:
                    if (Owner != null)
                    {
                        // In owner coordinates, x of minus Width puts the popup's right edge at
                        // the owner's left edge, and the y centers it vertically on the owner.
                        PointF newPosition = Owner.PointToScreen(new PointF(0 - Width, Owner.Height / 2 - Height / 2));
                        ScreenPointToWin32WindowPoint(newPosition, out x, out y);
                    }
                    break;
                case PopupPosition.TopLeft:
                    if (Owner != null)
                    {
                        PointF newPosition = Owner.PointToScreen(new PointF(0, 0 - Height));
                        ScreenPointToWin32WindowPoint(newPosition, out x, out y);
                    }
                    break;
                case PopupPosition.Right:
                    if (Owner != null)
                    {
                        PointF newPosition = Owner.PointToScreen(new PointF(Owner.Width, Owner.Height / 2 - Height / 2));
                        ScreenPointToWin32WindowPoint(newPosition, out x, out y);

                    }
                    break;
                case PopupPosition.TopCenter:
                    if (Owner != null)
                    {
                        PointF newPosition = Owner.PointToScreen(new PointF(Owner.Width / 2 - Width / 2, 0 - Height));
                        ScreenPointToWin32WindowPoint(newPosition, out x, out y);
                    }
                    break;
                case PopupPosition.BottomCenter:
                    if (Owner != null)
                    {
                        PointF newPosition = Owner.PointToScreen(new PointF(Owner.Width / 2 - Width / 2, Owner.Height));
                        ScreenPointToWin32WindowPoint(newPosition, out x, out y);
                    }
                    break;
                case PopupPosition.Center:
                    x = (window.Width - windowWidth) / 2;
                    y = (window.Height - windowHeight) / 2;
                    break;
            }

            float offsetX = Offset.X * pixelSize;
            float offsetY = Offset.Y * pixelSize;

            // The horizontal offset is folded into x before clamping and then zeroed so it is not
            // added twice; y keeps its offset and is not clamped. Example: client width 1000,
            // windowWidth 300 and x plus offset 800 give 700; a result below 0 becomes 0.
            var settingsWindow = Settings.Instance.General.MainWindow.ClientRectangle;
            var saveX = x + offsetX;
            if (saveX + windowWidth > settingsWindow.Width)
                saveX = settingsWindow.Width - windowWidth;
            if (saveX < 0)
                saveX = 0;
            x = saveX;
            offsetX = 0;

            _formWindow.Position = new RECT((int)(x + offsetX), (int)(y + offsetY), windowWidth + (int)(x + offsetX), windowHeight + (int)(y + offsetY));
        }

        /// <summary>
        /// Turns a logical screen point into physical main-window client coordinates. It multiplies
        /// by the LogicalPixelSize of the screen holding Owner's origin, so Owner must not be null.
        /// On a non-primary screen it adds Bounds.Location times Lpadjust on axes chosen by where
        /// that screen lies against the primary screen, then subtracts the client rectangle's Left
        /// and Top.
        /// </summary>
        public void ScreenPointToWin32WindowPoint(PointF PointToScreen, out float xPosition, out float yPosition)
        {
            // Find the original screen
            bool OtherScreenIsNotIsAboveMainScreen = false;
            bool OtherScreenIsNotIsUnderMainScreen = false;
            bool OtherScreenIsNotIsRightFromMainScreen = false;  
            bool OtherScreenIsNotIsLeftFromMainScreen = false;
            float Lpadjust = 0;

            Screen screen1 = Screen.FromPoint(Owner.PointToScreen(new PointF(0, 0)));
            var newScreenLP = screen1.LogicalPixelSize;

            // On the primary screen all four flags stay false and Lpadjust stays 0, so only
            // scaling and the client offset apply. Example: primary size 1 and this screen 1.5
            // give Lpadjust -0.5.
            if (!screen1.IsPrimary)
            {
                OtherScreenIsNotIsAboveMainScreen = (screen1.Bounds.Bottom <= 0);
                OtherScreenIsNotIsUnderMainScreen = (screen1.Bounds.Top >= Screen.PrimaryScreen.Bounds.Bottom);
                OtherScreenIsNotIsRightFromMainScreen = (screen1.Bounds.Right <= 0);
                OtherScreenIsNotIsLeftFromMainScreen = (screen1.Bounds.Left >= Screen.PrimaryScreen.Bounds.Right);


                // if it is false the Point is in the Screen and false is not in the Screen the adjust.
                Lpadjust = Screen.PrimaryScreen.LogicalPixelSize - screen1.LogicalPixelSize;
            }

            // Get Application Window coordinates
            RECT window = Settings.Instance.General.MainWindow.ClientRectangle;

            xPosition = PointToScreen.X * newScreenLP;
            yPosition = PointToScreen.Y * newScreenLP;

            // Only the first true flag in this order is used; the above and right cases adjust
            // only when this screen's pixel size is not larger than the primary's.
            if (OtherScreenIsNotIsAboveMainScreen)
            {
                if (newScreenLP <= Screen.PrimaryScreen.LogicalPixelSize)
                xPosition += (screen1.Bounds.Location.X) * Lpadjust;
            }
            else if (OtherScreenIsNotIsRightFromMainScreen)
            {
                if(newScreenLP <= Screen.PrimaryScreen.LogicalPixelSize)
                yPosition += (screen1.Bounds.Location.Y) * Lpadjust;
            }
            else if (OtherScreenIsNotIsLeftFromMainScreen)
            {
                if (newScreenLP > Screen.PrimaryScreen.LogicalPixelSize)
                {
                    xPosition += (screen1.Bounds.Location.X) * Lpadjust;
                }
                else
                {
                    xPosition += (screen1.Bounds.Location.X) * Lpadjust;
                    yPosition += (screen1.Bounds.Location.Y) * Lpadjust;
                }
            }
            else if (OtherScreenIsNotIsUnderMainScreen)
            {
                if (newScreenLP > Screen.PrimaryScreen.LogicalPixelSize)
                {
                    yPosition += (screen1.Bounds.Location.Y) * Lpadjust;
                }
                else
                {
                    xPosition += (screen1.Bounds.Location.X) * Lpadjust;
                    yPosition += (screen1.Bounds.Location.Y) * Lpadjust;
                }

            }

            // Makes the result relative to the main window's client area.
            xPosition -= window.Left;
            yPosition -= window.Top;

        }

        /// <summary>
        /// Converts a point from Owner.PointToScreen into the logical point used for Location. On a
        /// screen with a larger pixel size than the primary's, the distance from that screen's
        /// origin is stretched and the method returns without dividing. Otherwise, on a non-primary
        /// screen, it subtracts Bounds.Location times Lpadjust on axes chosen by the screen's side,
        /// then divides by coordinateMultiplyer.
        /// </summary>
        private void ScreenPointToScreenLogicalPoint(PointF pointToScreen, out float xPosition, out float yPosition)
        {
            // Find the original screen
            bool OtherScreenIsNotIsAboveMainScreen = false;
            bool OtherScreenIsNotIsUnderMainScreen = false;
            bool OtherScreenIsNotIsRightFromMainScreen = false;
            bool OtherScreenIsNotIsLeftFromMainScreen = false; 

            Screen screen1 = Screen.FromPoint(pointToScreen);
            float coordinateMultiplyer = 1;
            xPosition = pointToScreen.X;
            yPosition = pointToScreen.Y;
            float Lpadjust = 0;

            // Example: primary size 1.5 and this screen 1 give coordinateMultiplyer 1.5 and
            // Lpadjust 0.25; on the primary screen they stay 1 and 0, so the point comes back
            // unchanged.
            if (!screen1.IsPrimary)
            {
                OtherScreenIsNotIsAboveMainScreen = (screen1.Bounds.Bottom <= 0);
                OtherScreenIsNotIsUnderMainScreen = (screen1.Bounds.Top >= Screen.PrimaryScreen.Bounds.Bottom);
                OtherScreenIsNotIsRightFromMainScreen = (screen1.Bounds.Right <= 0);
                OtherScreenIsNotIsLeftFromMainScreen = (screen1.Bounds.Left >= Screen.PrimaryScreen.Bounds.Right);


                // Calculate coordinate adjustment of secondary screen point to primary screen point
                coordinateMultiplyer = Screen.PrimaryScreen.LogicalPixelSize / screen1.LogicalPixelSize;
                // if it is false the Point is in the Screen and false is not in the Screen the adjust.
                Lpadjust = (float) Math.Pow((coordinateMultiplyer - 1) , 2);
            }

            // Example: primary size 1, screen size 2, screen origin x 1920 and point x 2000 give
            // adjustment 1 and x = 2000 - (1920 - 2000) = 2080.
            if (screen1.LogicalPixelSize > Screen.PrimaryScreen.LogicalPixelSize)
            {
                var adjustment = screen1.LogicalPixelSize / Screen.PrimaryScreen.LogicalPixelSize - 1;
                xPosition -= (screen1.Bounds.Location.X - xPosition) * adjustment;
                yPosition -= (screen1.Bounds.Location.Y - yPosition) * adjustment;

                return;
            }

            if (OtherScreenIsNotIsRightFromMainScreen)
            {
                    yPosition -= (screen1.Bounds.Location.Y) * Lpadjust;
            }
            else if (OtherScreenIsNotIsAboveMainScreen)
            {
                xPosition -= (screen1.Bounds.Location.X) * Lpadjust;
            }
            // Coordinates inside Secondary Screen for X and Y.
            else if (OtherScreenIsNotIsLeftFromMainScreen)
            {
                xPosition -= (screen1.Bounds.Location.X) * Lpadjust;
                yPosition -= (screen1.Bounds.Location.Y) * Lpadjust;
            }
            // Coordinates inside Secondary Screen for Y.
            else if (OtherScreenIsNotIsUnderMainScreen)
            {
                xPosition -= (screen1.Bounds.Location.X) * Lpadjust;
                yPosition -= (screen1.Bounds.Location.Y) * Lpadjust;
            }

            // Transform into logical points.
            xPosition /= coordinateMultiplyer;
            yPosition /= coordinateMultiplyer;
        }

        /// <summary>
        /// A cached popup is reusable only while it exists, is not disposed and has not been
        /// closed; otherwise EnsureSharedToolTip builds a new one and HideSharedToolTip skips it.
        /// </summary>
        private static bool IsPopupReusable(Popup popup)
        {
            return popup != null && !popup.IsDisposed && !popup.WasClosed;
        }
        /// <summary>
        /// Converts a physical cursor position from System.Windows.Forms into an Eto screen point
        /// by dividing by the primary screen's LogicalPixelSize, then on a non-primary screen
        /// subtracts Bounds.Location times Lpadjust on axes chosen by the screen's side and by
        /// whether its pixel size exceeds the primary's.
        /// </summary>
        private void WindowScreenPointToEtoScreenPoint(System.Drawing.Point windowScreenPoitn, out float xPosition, out float yPosition)
        {
            // Find the original screen
            bool OtherScreenIsNotIsAboveMainScreen = false;
            bool OtherScreenIsNotIsUnderMainScreen = false;
            bool OtherScreenIsNotIsRightFromMainScreen = false;
            bool OtherScreenIsNotIsLeftFromMainScreen = false;
            Screen screen1 = Screen.FromPoint(new PointF(windowScreenPoitn.X, windowScreenPoitn.Y));
            var windowsLogicalPixelSize = screen1.LogicalPixelSize;
            float Lpadjust = 0;

            // Lpadjust is the larger pixel size divided by the smaller, minus 1, so it is never
            // negative; example: primary 1.25 and this screen 1 give 0.25. On the primary screen
            // it stays 0 and only the division applies.
            if (!screen1.IsPrimary)
            {
                OtherScreenIsNotIsAboveMainScreen = (screen1.Bounds.Bottom <= 0);
                OtherScreenIsNotIsUnderMainScreen = (screen1.Bounds.Top >= Screen.PrimaryScreen.Bounds.Bottom);
                OtherScreenIsNotIsRightFromMainScreen = (screen1.Bounds.Right <= 0);
                OtherScreenIsNotIsLeftFromMainScreen = (screen1.Bounds.Left >= Screen.PrimaryScreen.Bounds.Right);

                // Calculate coordinate adjustment of secondary screen point to primary screen point
                // if it is false the Point is in the Screen and false is not in the Screen the adjust. <= 0.
                Lpadjust = windowsLogicalPixelSize > Screen.PrimaryScreen.LogicalPixelSize ? windowsLogicalPixelSize / Screen.PrimaryScreen.LogicalPixelSize - 1 : Screen.PrimaryScreen.LogicalPixelSize / windowsLogicalPixelSize - 1;
            }

            xPosition = windowScreenPoitn.X / Screen.PrimaryScreen.LogicalPixelSize;
            yPosition = windowScreenPoitn.Y / Screen.PrimaryScreen.LogicalPixelSize;

            if (OtherScreenIsNotIsAboveMainScreen)
            {
                if (windowsLogicalPixelSize > Screen.PrimaryScreen.LogicalPixelSize)
                {
                    yPosition -= (screen1.Bounds.Location.Y) * Lpadjust;
                    xPosition -= (screen1.Bounds.Location.X) * Lpadjust;
                    return;
                }
                else
                {
                    xPosition -= (screen1.Bounds.Location.X) * Lpadjust;
                }
            }
            else if (OtherScreenIsNotIsRightFromMainScreen)
            {
                if (windowsLogicalPixelSize > Screen.PrimaryScreen.LogicalPixelSize)
                {
                    yPosition -= (screen1.Bounds.Location.Y) * Lpadjust;
                    xPosition -= (screen1.Bounds.Location.X) * Lpadjust;
                    return;
                }
                else
                {
                    yPosition -= (screen1.Bounds.Location.Y) * Lpadjust;
                }
            }
            // Coordinates inside Secondary Screen for X and Y.
            else if (OtherScreenIsNotIsLeftFromMainScreen)
            {
                if (windowsLogicalPixelSize > Screen.PrimaryScreen.LogicalPixelSize)
                {
                    yPosition -= (screen1.Bounds.Location.Y) * Lpadjust;
                    return;
                }
                else
                {
                    xPosition -= (screen1.Bounds.Location.X) * Lpadjust;
                    yPosition -= (screen1.Bounds.Location.Y) * Lpadjust;
                }
            }
            // Coordinates inside Secondary Screen for Y.
            else if (OtherScreenIsNotIsUnderMainScreen)
            {
                if (windowsLogicalPixelSize > Screen.PrimaryScreen.LogicalPixelSize)
                {
                    xPosition -= (screen1.Bounds.Location.X) * Lpadjust;
                    return;
                }
                else
                {
                    xPosition -= (screen1.Bounds.Location.X) * Lpadjust;
                    yPosition -= (screen1.Bounds.Location.Y) * Lpadjust;
                }
            }
        }

        /// <summary>
        /// Moves a viewport-docked popup again when the view is resized; hidden popups and other
        /// view changes are ignored.
        /// </summary>
        void ViewModifiedWhenDocked(object sender, ViewModifiedEventArgs e)
        {
            if (!Visible)
            {
                return;
            }

            if (e.Resized)
            {
                UpdateViewportDockedPopUpPosition();
            }

        }

        /// <summary>
        /// Stopping the timer here makes the delayed show happen once per Show call.
        /// </summary>
        void _timer_Elapsed(object sender, EventArgs e)
        {
            _timer.Stop();
            ShowAfterDelay();
        }

        //Called when the Animation is Finished
        void AnimationFinished_Hide(object sender, string key)
        {
            // Only animated senders are handled; the handler removes itself so a later Hide(true)
            // attaches it fresh, then hides the form and hands focus to the main window.
            if (sender is AnimatedControlBase animation)
            {
                //Close the event after Hide the Visibility
                animation.AnimationFinished -= AnimationFinished_Hide;
                Visible = false;
                Settings.Instance.Events.SetFocusToMainWindow();
            }
        }
        /// <summary>
        /// Closes through the base Close once the awaited animation ends, which leads to the Closed
        /// handler and Cleanup.
        /// </summary>
        void AnimationFinished_Close(object sender, string key)
        {
            Close();
        }

        /// <summary>
        /// Places the form by the first matching case: viewport docking, main-window docking, free
        /// cursor placement, placement around Owner, or screen centering; then makes it visible
        /// and, with IsFocused, requests focus. A disposed form returns at once.
        /// </summary>
        void ShowAfterDelay()
        {
            // Pausing will stop the updates generated from MouseEnter events
            // as the mouse navigates away from buttons to interact with the popup menu
            // Updates resume after the button event HandleMouseLeave
            // even if the popup menu is not visible
            if (IsDisposed)
                return;

            Settings.Instance.Events.Paused = true;
            
            // Viewport-docked popups, Cursor included, are placed by
            // UpdateViewportDockedPopUpPosition.
            if (IsDockedToViewport)
            {
                if (Position == PopupPosition.Cursor)
                {
                    UpdateViewportDockedPopUpPosition();
                }
                else
                {
                    UpdateViewportDockedPopUpPosition();
                }
            }
            else if (IsDockedToApplicationWindow)
            { 
                UpdateApplicationDockedPopUpPosition();
            }
            else if (Position == PopupPosition.Cursor)
            {
                // The WinForms cursor position is physical, so it is converted before the logical
                // Offset is added; only overflow past the screen's right and bottom is corrected.
                // Example: screen right 1920, Width 200 and x 1800 give x 1720.
                System.Drawing.Point currentCursorPos = System.Windows.Forms.Cursor.Position;
                var screen = Screen.FromPoint(new PointF(currentCursorPos.X, currentCursorPos.Y));
                WindowScreenPointToEtoScreenPoint(currentCursorPos, out float x, out float y);
                x += Offset.X;
                y += Offset.Y;
                //force tooltip into screen bounds
                bool isRight = x + Width > screen.Bounds.Right;
                bool isBottom = y + Height > screen.Bounds.Bottom;

                x = isRight ? (int)screen.Bounds.Right - Width : x;
                y = isBottom ? (int)screen.Bounds.Bottom - Height : y;
                Location = new Point((int)x, (int)y);
            }
            else if (Owner != null)
            {
                int xPos = 0;
                int yPos = 0;
                // Offsets are in the owner's logical coordinates before PointToScreen; for
                // TopCenter, Owner width 100 and Width 60 give xPos 20, centering the popup over
                // the owner. Positions not listed keep the owner's origin.
                switch (Position)
                {
                    case PopupPosition.TopLeft:
                        xPos = 0 - Width;
                        yPos = Owner.Bounds.Top - Height;
                        break;
                    case PopupPosition.Left:
                        xPos = 0 - Width;
                        yPos = (Owner.Height - Height) / 2;
                        break;
                    case PopupPosition.TopCenter:
                        xPos = Owner.Width / 2 - Width / 2;
                        yPos = Owner.Bounds.Top - Height;
                        break;
                    case PopupPosition.Right:
                        xPos = Owner.Width;
                        yPos = (Owner.Height - Height) / 2;
                        break;
                    case PopupPosition.BottomCenter:
                        xPos += Owner.Width / 2 - Width / 2;
                        yPos += Owner.Height;
                        break;
                }

                // Transform owner zero point into a screen point.
                PointF newOwnerPoint = Owner.PointToScreen(new Point(xPos, yPos));

                Screen screen = Screen.FromPoint(new PointF(newOwnerPoint.X, newOwnerPoint.Y));

                //Returns a PointF zero point for a
                //Second left or top sceen it sets the corrective coefficient for the PointF and 
                //Returns a PointF corrected screen - point 
                ScreenPointToScreenLogicalPoint(newOwnerPoint, out float x, out float y);

                x += Offset.X;
                y += Offset.Y;
                //force tooltip into screen bounds
                bool isRight = x + Width > screen.Bounds.Right;
                bool isBottom = y + Height > screen.Bounds.Bottom;

                x = isRight ? (int)screen.Bounds.Right - Width : x;
                y = isBottom ? (int)screen.Bounds.Bottom - Height : y;
                Location = new Point((int)x, (int)y);
            }
            else if (Position == PopupPosition.Center)
            {
                // Centers the popup in the chosen screen's bounds plus Offset; example: bounds
                // 1920 by 1080 at the origin and a 200 by 100 popup give (860, 490).
                Screen screen = Owner != null ? Screen.FromPoint(Owner.PointToScreen(new PointF(Owner.Width / 2f, Owner.Height / 2f))) : Screen.PrimaryScreen;
                RectangleF userSpaceBounds = screen.Bounds;
                float x = userSpaceBounds.X + (userSpaceBounds.Width - Width) / 2 + Offset.X;
                float y = userSpaceBounds.Y + (userSpaceBounds.Height - Height) / 2 + Offset.Y;
                Location = new Point((int)x, (int)y);
            }

            // The form may have closed while it was being placed, so this is checked again before
            // Visible is set; TopMost is set again on the native wrapper for docked popups.
            try
            {
                if (IsDisposed || WasClosed)
                    return;
                if (!Visible)
                    Visible = true;
                if (_formWindow != null)
                {
                    _formWindow.TopMost = true;
                }
            }
            catch (ArgumentException)
            { }
            catch (System.InvalidOperationException)
            {
                // Also track that the popup window was closed, since apparently `IsDisposed` is lying to us
                WasClosed = true;
                return;
            }

            // Focus is requested through the short timer instead of directly.
            if (IsFocused)
                DelayAndFocus();
            
            // Clears the pause set at the start, so updates from mouse-enter events resume.
            Settings.Instance.Events.Paused = false;
        }

        void Events_Idle(object sender, EventArgs e)
        {
            Settings.Instance.Events.Idle -= Events_Idle;
            Settings.Instance.Events.Paused = false;
        }
    }
}
