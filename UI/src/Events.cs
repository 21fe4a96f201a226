/*
 * Tracks modifier keys by polling the keyboard and raises static key events when their state
 * changes. It also relays host notifications (escape, idle, viewport changes, window focus) to
 * instance events. The Handle*Key methods must be called repeatedly, for example on each idle
 * pass. Each compares the live key state with static flags kept from its previous call, so those
 * flags are shared across instances and persist between calls. HandleShiftKey reads IsCtrlKeyDown
 * and HandleCtrlKey reads IsShiftKeyDown, so each sees the value the other set on its latest call.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace UI
{
    public class ViewModifiedEventArgs : EventArgs
    {
        public bool Resized;
    }

    public class EscapeKeyPressedEventArgs : EventArgs
    {
        public bool Handled;
    }

    public class Events
    {
        public Action FocusToMainWindow;
        private Win32WindowEvents.WinEventDelegate _procDelegate_onFocus;
        private System.Drawing.Rectangle _originalViewportLocation;
        internal static bool _panelFocused;
        private uint _timelogged;
        public static bool IsShiftKeyDown;
        public static bool IsCtrlKeyDown;

        /// <summary>
        /// While true, focus callbacks are dropped; InitiateEvents clears it.
        /// </summary>
        public bool Paused = false;
        public bool HandleAlt = true;
        public static bool IsShiftKeyUp = true;
        public static bool IsCtrlKeyUp = true;
        public static bool IsAltKeyUp = true;
        public static bool IsTabKeyDown = true;

        private Win32WindowEvents _viewportFocusEvent;

        public event Win32WindowEvents.WinEvent OnFocus;
        public event EscapeKeyHandler EscapeKeyPressed;
        public event EventHandler Idle;
        public event ViewModifiedHandler ViewModified;

        public static event KeyHandler AltKeyDown;
        public static event KeyHandler AltKeyUp;
        public static event KeyHandler CtrlKeyDown;
        public static event KeyHandler CtrlKeyUp;
        public static event KeyHandler ShiftKeyDown;
        public static event KeyHandler ShiftKeyUp;
        public static event KeyHandler CtrlShiftDown;
        public static event KeyHandler TabDown;

        public delegate void EscapeKeyHandler(object sender, EscapeKeyPressedEventArgs escapeKeyPressedEventArgs);
        public delegate void KeyHandler(object sender, int key);
        public delegate void ViewModifiedHandler(object sender, ViewModifiedEventArgs viewModifiedEventArgs);

        /// <summary>
        /// Only resets Paused, which re-enables focus events; it subscribes to nothing.
        /// </summary>
        public void InitiateEvents()
        {

            Paused = false;
        }

        public void SetFocusToMainWindow()
        {
            FocusToMainWindow?.Invoke();
        }

        /// <summary>
        /// Raises EscapeKeyPressed with fresh args whose Handled starts false; whatever subscribers
        /// set there is not read afterwards.
        /// </summary>
        public void OnEscapeKeyPressed(object sender, EventArgs e)
        {
            EscapeKeyPressedEventArgs escapeKeyPressedEventArgs = new EscapeKeyPressedEventArgs();
            EscapeKeyPressed?.Invoke(sender, escapeKeyPressedEventArgs);
        }

        public void OnIdle(object sender, EventArgs e)
        {
            Idle?.Invoke(sender, e);
        }

        /// <summary>
        /// Raises ViewModified only when the viewport rectangle differs from the one stored at the
        /// previous raise, so Resized is always true whenever subscribers see it. The stored
        /// rectangle starts out empty, so the first call with a real window raises the event.
        /// </summary>
        public void OnViewportModified(object sender, EventArgs e)
        {

            // Get viewport location
            System.Drawing.Rectangle viewportLocation = Win32Helpers.GetWindowLocation(Settings.Instance.General.ViewportWindowHandle);

            // Check if resized
            bool resized = _originalViewportLocation != viewportLocation;

            ViewModifiedEventArgs viewModifiedEventArgs = new ViewModifiedEventArgs
            {
                Resized = resized
            };

            // Store original location
            if (!viewModifiedEventArgs.Resized)
                return;
            // The new rectangle is stored before subscribers run, so a call made from inside a
            // handler compares against it.
            _originalViewportLocation = viewportLocation;
            ViewModified?.Invoke(sender, viewModifiedEventArgs);
        }


        /// <summary>
        /// Called on an instance but also clears the static key events, so it detaches key
        /// subscribers added through any Events instance.
        /// </summary>
        public void CleanUpEvents()
        {

            CleanUpKeyEvent(ref AltKeyDown);
            CleanUpKeyEvent(ref AltKeyUp);
            CleanUpKeyEvent(ref CtrlShiftDown);
            CleanUpKeyEvent(ref CtrlKeyDown);
            CleanUpKeyEvent(ref CtrlKeyUp);
            CleanUpKeyEvent(ref ShiftKeyDown);
            CleanUpKeyEvent(ref ShiftKeyUp);
            CleanUpKeyEvent(ref TabDown);
            CleanUpEvents(ref Idle);
            CleanUpEvents(ref ViewModified);
            CleanUpEvents(ref EscapeKeyPressed);
        }

        /// <summary>
        /// Removes each delegate in the invocation list from the referenced field one at a time,
        /// leaving the field null; a null field is left untouched. An event can be passed by ref
        /// like this only inside its declaring class, where it acts as its backing field.
        /// </summary>
        internal static void CleanUpEvents(ref EventHandler eventHandler)
        {
            var actionArray = eventHandler?.GetInvocationList();
            if (actionArray is { Length: >= 1 } && eventHandler != null)
            {
                foreach (var action in actionArray)
                {
                    eventHandler = (EventHandler)Delegate.Remove(eventHandler, (EventHandler)action);
                }
            }
        }

        /// <summary>
        /// Same removal loop, for ViewModifiedHandler.
        /// </summary>
        internal static void CleanUpEvents(ref ViewModifiedHandler eventHandler)
        {
            var actionArray = eventHandler?.GetInvocationList();
            if (actionArray is { Length: >= 1 } && eventHandler != null)
            {
                foreach (var action in actionArray)
                {
                    eventHandler = (ViewModifiedHandler)Delegate.Remove(eventHandler, (ViewModifiedHandler)action);
                }
            }
        }

        /// <summary>
        /// Same removal loop, for EscapeKeyHandler.
        /// </summary>
        internal static void CleanUpEvents(ref EscapeKeyHandler eventHandler)
        {
            var actionArray = eventHandler?.GetInvocationList();
            if (actionArray is { Length: >= 1 } && eventHandler != null)
            {
                foreach (var action in actionArray)
                {
                    eventHandler = (EscapeKeyHandler)Delegate.Remove(eventHandler, (EscapeKeyHandler)action);
                }
            }
        }

        /// <summary>
        /// Fires on every call while Tab is held, passing 9, not only on the call where it is first
        /// pressed.
        /// </summary>
        public void HandleTabKey()
        {
            IsTabKeyDown = Keyboard.IsKeyDown(Key.Tab);

            if (IsTabKeyDown)
            {
                TabDown?.Invoke(this, 9);
            }

        }
        /// <summary>
        /// Edge-triggered: AltKeyDown fires on the call where Alt goes from up to down, and
        /// AltKeyUp on the call where it comes back up. Trace: on the first call with Alt pressed,
        /// IsAltKeyUp is still true, so AltKeyDown fires and the last line stores false. While Alt
        /// is held nothing fires. After release, the else branch sees the stored false, recomputes
        /// true and raises AltKeyUp. With Ctrl or Shift held the method returns before updating
        /// IsAltKeyUp, so the Alt state is frozen until they are released.
        /// </summary>
        public void HandleAltKey()
        {
            // If ctrl or shift is held down, don't activate alt events
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                return;

            bool isKeyDown = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);

            if (isKeyDown)
            {
                if (IsAltKeyUp)
                {
                    AltKeyDown?.Invoke(this, 18);
                }
            }
            else
            {
                if (!IsAltKeyUp)
                {
                    IsAltKeyUp = Keyboard.IsKeyUp(Key.LeftAlt) && Keyboard.IsKeyUp(Key.RightAlt);
                    if (IsAltKeyUp)
                        AltKeyUp?.Invoke(this, 18);
                }
            }
            IsAltKeyUp = Keyboard.IsKeyUp(Key.LeftAlt) && Keyboard.IsKeyUp(Key.RightAlt);
        }

        /// <summary>
        /// On the press it raises ShiftKeyDown, or CtrlShiftDown if Ctrl was down at the last
        /// HandleCtrlKey call. If Alt is held at the press, it raises AltKeyUp instead, marks Alt
        /// up and returns without recording the press, so the next call tries again. On release it
        /// raises ShiftKeyUp, or CtrlKeyDown when Ctrl is still down, which hands control back to
        /// the Ctrl-only state.
        /// </summary>
        public void HandleShiftKey()
        {
            IsShiftKeyDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

            // If shift being held down and shift not yet pressed and released previously
            if (IsShiftKeyDown && IsShiftKeyUp)
            {
                if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                {
                    AltKeyUp?.Invoke(this, 16);
                    IsAltKeyUp = true;
                    return;
                }

                if (!IsCtrlKeyDown)
                {
                    ShiftKeyDown?.Invoke(this, 16);
                }
                else
                {
                    CtrlShiftDown?.Invoke(this, 16);
                }

                // Records that Shift is down, so later calls while it is held fall through both
                // branches without raising anything.
                IsShiftKeyUp = Keyboard.IsKeyUp(Key.LeftShift) && Keyboard.IsKeyUp(Key.RightShift);
            }
            // Shift is no longer being held down but shift is not released as an event yet
            else if (IsShiftKeyUp != (Keyboard.IsKeyUp(Key.LeftShift) && Keyboard.IsKeyUp(Key.RightShift)))
            {
                IsShiftKeyUp = Keyboard.IsKeyUp(Key.LeftShift) && Keyboard.IsKeyUp(Key.RightShift);
                if (IsShiftKeyUp && !IsShiftKeyDown && !IsCtrlKeyDown)
                {
                    ShiftKeyUp?.Invoke(this, 16);
                }
                else if (IsShiftKeyUp && !IsShiftKeyDown && IsCtrlKeyDown)
                {
                    CtrlKeyDown?.Invoke(this, 16);
                }
            }
        }


        /// <summary>
        /// Mirrors HandleShiftKey with Ctrl and Shift swapped. A press raises CtrlKeyDown or
        /// CtrlShiftDown; a release raises CtrlKeyUp or, if Shift is still down, ShiftKeyDown.
        /// </summary>
        public void HandleCtrlKey()
        {
            IsCtrlKeyDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

            // If ctrl being held down and ctrl not yet pressed and released previously
            if (IsCtrlKeyDown && IsCtrlKeyUp)
            {
                if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                {
                    AltKeyUp?.Invoke(this, 16);
                    IsAltKeyUp = true;
                    return;
                }

                if (!IsShiftKeyDown)
                {
                    CtrlKeyDown?.Invoke(this, 17);
                }
                else
                {
                    CtrlShiftDown?.Invoke(this, 17);
                }
                IsCtrlKeyUp = Keyboard.IsKeyUp(Key.LeftCtrl) && Keyboard.IsKeyUp(Key.RightCtrl);
            }
            // Ctrl is no longer being held down but ctrl is not released as an event yet
            else if (IsCtrlKeyUp != (Keyboard.IsKeyUp(Key.LeftCtrl) && Keyboard.IsKeyUp(Key.RightCtrl)))
            {
                IsCtrlKeyUp = Keyboard.IsKeyUp(Key.LeftCtrl) && Keyboard.IsKeyUp(Key.RightCtrl);
                if (IsCtrlKeyUp && !IsCtrlKeyDown && !IsShiftKeyDown)
                {
                    CtrlKeyUp?.Invoke(this, 17);
                }
                else if (IsCtrlKeyUp && !IsCtrlKeyDown && IsShiftKeyDown)
                {
                    ShiftKeyDown?.Invoke(this, 17);
                }
            }
        }

        /// <summary>
        /// Has the signature of a Win32 WinEvent hook callback. It drops the event when nothing is
        /// subscribed, when Paused is set, or when the timestamp is within 1000 ms of the last
        /// accepted one. Otherwise it records the time and raises OnFocus with the window's process
        /// as sender. Example: after an event is accepted at 5000, one at 5600 is dropped and one
        /// at 6100 passes, since dropped events don't move the stored time.
        /// </summary>
        private void WinEventProc_OnFocus(IntPtr hWinEventHook, UInt32 eventType, IntPtr hwnd, Int32 idObject, Int32 idChild, UInt32 dwEventThread, UInt32 dwmsEventTime)
        {
            if (OnFocus is null)
                return;

            // See if duplicate event with time
            if (Math.Abs((long)_timelogged - dwmsEventTime) < 1000 || Paused)
                return;

            // Cancel next one
            _timelogged = dwmsEventTime;

            Win32Window win32Window = new Win32Window(hwnd);
            OnFocus.Invoke(win32Window.Process, win32Window, (Win32WindowEvents.EventTypes)eventType);
        }

        /// <summary>
        /// Same removal loop as CleanUpEvents, for the static key events.
        /// </summary>
        private void CleanUpKeyEvent(ref KeyHandler keyHandler)
        {
            var actionArray = keyHandler?.GetInvocationList();
            if (actionArray is { Length: >= 1 } && keyHandler != null)
            {
                foreach (var action in actionArray)
                {
                    keyHandler = (KeyHandler)Delegate.Remove(keyHandler, (KeyHandler)action);
                }
            }
        }

    }
}
