/*
 * Ties the shared Settings event system to a drawable panel's life cycle: setup on pre-load,
 * cleanup on unload, and pause or resume as visibility changes. Visibility goes through
 * SetVisibility, which raises OnShow or OnHide only on a real change. HandleModifierKeys routes
 * key codes to the Shift, Ctrl, Alt and Tab handlers while the host main window is in front and
 * events are running.
 */
using Eto.Forms;
using Rhino;
using System;
using System.Runtime.InteropServices;

namespace UI
{
    public abstract class MainPanel : Drawable
    {
        public Guid GUID;

        public event EventHandler OnShow;

        public event EventHandler OnHide;

        private bool _isVisible;

        public bool IsVisible
        {
            get
            {
                return _isVisible;
            }
            private set
            {
                // Setting the same value again returns early, so OnShow and OnHide fire once per
                // actual change.
                if (_isVisible == value)
                    return;

                _isVisible = value;
                OnVisibilityChanged(_isVisible);
            }
        }

        public MainPanel()
        {
            // The static Instance points at the most recently constructed panel.
            Instance = this;
            CanFocus = true;
        }

        protected virtual void OnVisibilityChanged(bool isVisible)
        {
            if (isVisible)
            {
                // On show, OnShow handlers run before the events are initiated and unpaused; on
                // hide, the events are paused before OnHide handlers run.
                OnShow?.Invoke(this, EventArgs.Empty);
                Settings.Instance.Events.InitiateEvents();
                Settings.Instance.Events.Paused = false;
            }
            else
            {
                Settings.Instance.Events.Paused = true;
                OnHide?.Invoke(this, EventArgs.Empty);
            }
        }

        public void SetVisibility(bool visible)
        {
            IsVisible = visible;
        }

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        public abstract void BindApplicationEvents();

        public static MainPanel Instance { get; protected set; }

        // This is used to fix the TextBox not being able to focus inside HUD Panel
        public void HandleModifierKeys(int key)
        {
            if (GetForegroundWindow() != RhinoApp.MainWindowHandle())
                return;

            if (Settings.Instance.Events.Paused)
                return;

            switch (key)
            {
                case 16:
                    Settings.Instance.Events.HandleShiftKey();
                    break;
                case 17:
                    Settings.Instance.Events.HandleCtrlKey();
                    break;
                case 18:
                    // Alt is acted on only when HandleAlt is set; the panel is focused before the
                    // handler runs and focused again unless it still has focus with Alt released.
                    if (!Settings.Instance.Events.HandleAlt) break;
                    this.Focus();
                    Settings.Instance.Events.HandleAltKey();
                    if (!(this.HasFocus && Events.IsAltKeyUp))
                        this.Focus();
                    break;
                case 9:
                    Settings.Instance.Events.HandleTabKey();
                    break;
                default:
                    break;
            }
        }

		protected override void OnKeyDown(KeyEventArgs e)
		{
            // Alt presses are marked handled; base OnKeyDown is not called for any key.
            if (e.Key == Keys.Alt || e.Key == Keys.LeftAlt || e.Key == Keys.RightAlt)
                e.Handled = true;
        }


		protected override void OnPreLoad(EventArgs e)
        {
            // Setup runs before the base pre-load, with the subclass's BindApplicationEvents
            // passed as the callback.
            Settings.Instance.General.InitiateShapeUI(BindApplicationEvents);
            base.OnPreLoad(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            General.MainPanel = this;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);
            Settings.Instance.Events.CleanUpEvents();
        }
    }
}
