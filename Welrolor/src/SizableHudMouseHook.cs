/*
 * Routes left-button mouse events in Rhino viewports to the SizableHudManager singleton, giving
 * SizableElementUI the first chance at double-clicks and releases. A press may start a drag. A
 * move either advances the drag, or updates hover and sets the cursor. A release ends the drag.
 * Any event that gets handled is marked cancelled. Most handlers return early when there is no
 * manager or it is editing. EnsureCreated turns on the single shared hook and saves the edit-mode
 * flag, and Disable restores that flag.
 */
using System.Reflection;
using Rhino;
using Rhino.Display;
using Rhino.UI;
using Cursor = System.Windows.Forms.Cursor;
using Cursors = System.Windows.Forms.Cursors;

namespace Welrolor;

/// <summary>
/// Rhino mouse callback for the Sizable HUD: drag, hover cursor and
/// double-click activation. Overrides no-op unless a sizable manager is live
/// and not editing.
/// </summary>
sealed class SizableHudMouseHook : MouseCallback
{
    static SizableHudMouseHook _instance;
    static bool _ifEditModeIsOn;

    public static void EnsureCreated()
    {
        // One instance is kept for the process, so repeated calls reuse it and only re-enable it.
        if (_instance == null) _instance = new SizableHudMouseHook();
        _instance.Enabled = true;
        // Records Runtime.EditModeOn.Active before forcing it off, so Disable can put back the
        // value seen at the last EnsureCreated call.
        _ifEditModeIsOn = Runtime.EditModeOn.Active;
        Runtime.EditModeOn.Active = false;
    }

    public static void Disable()
    {
        _instance.Enabled = false;
        Runtime.EditModeOn.Active = _ifEditModeIsOn;
    }

    static void ApplyCursorFromManager(SizableHudManager mgr)
    {
        HudWidget widget = null;
        var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // first HUD widget exposed by the manager, property before field
        foreach (var prop in mgr.GetType().GetProperties(flags))
        {
            // Skips properties that are not HudWidget or a subtype, and skips indexers, which
            // would need arguments for GetValue. Getter exceptions are swallowed and the search
            // moves on to the next member.
            if (!typeof(HudWidget).IsAssignableFrom(prop.PropertyType) || prop.GetIndexParameters().Length != 0)
                continue;
            try { widget = prop.GetValue(mgr, null) as HudWidget; }
            catch { }
            if (widget != null) break;
        }

        // Fields are searched only when no property gave a non-null widget.
        if (widget == null)
        {
            foreach (var field in mgr.GetType().GetFields(flags))
            {
                if (!typeof(HudWidget).IsAssignableFrom(field.FieldType))
                    continue;
                try { widget = field.GetValue(mgr) as HudWidget; }
                catch { }
                if (widget != null) break;
            }
        }

        // Shows the horizontal-resize cursor only when the found widget reports
        // HudCursor.ResizeWE. No widget, or any other value, gives the default cursor.
        Cursor.Current = widget != null && widget.Cursor == HudCursor.ResizeWE
            ? Cursors.SizeWE
            : Cursors.Default;
    }

    protected override void OnMouseDown(MouseCallbackEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.MouseButton != MouseButton.Left) return;
        var mgr = SizableHudManager.Instance;
        if (mgr == null || mgr.IsEditing) return;
        var vp = e.View?.ActiveViewport;
        if (vp == null) return;

        // A true result from TryBeginDrag marks the event cancelled, so Rhino does not also act on
        // the press.
        if (mgr.TryBeginDrag(vp, e.ViewportPoint))
            e.Cancel = true;
    }

    protected override void OnMouseDoubleClick(MouseCallbackEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.MouseButton != MouseButton.Left) return;
        var mgr = SizableHudManager.Instance;
        if (mgr == null || mgr.IsEditing) return;

        // The element UI gets the double-click before the manager and before the viewport check.
        // If it handles the click, the manager is not asked.
        if (SizableElementUI.RouteMouseDoubleClick(e.ViewportPoint, e.View))
        {
            e.Cancel = true;
            return;
        }

        var vp = e.View?.ActiveViewport;
        if (vp == null) return;

        if (mgr.TryActivateAtDoubleClick(vp, e.ViewportPoint))
            e.Cancel = true;
    }

    protected override void OnMouseMove(MouseCallbackEventArgs e)
    {
        base.OnMouseMove(e);
        var mgr = SizableHudManager.Instance;
        var vp = e.View?.ActiveViewport;
        if (mgr == null || vp == null || mgr.IsEditing)
        {
            Cursor.Current = Cursors.Default;
            return;
        }

        // While dragging, every move passes the new point to UpdateDrag and is cancelled, and
        // hover is not updated.
        if (mgr.IsDragging)
        {
            Cursor.Current = Cursors.Default;
            mgr.UpdateDrag(vp, e.ViewportPoint);
            e.Cancel = true;
            return;
        }

        // Hover is updated before the cursor lookup, so the cursor follows the widget state after
        // this point is applied.
        mgr.UpdateHover(vp, e.ViewportPoint);
        ApplyCursorFromManager(mgr);
    }

    protected override void OnMouseUp(MouseCallbackEventArgs e)
    {
        base.OnMouseUp(e);
        var mgr = SizableHudManager.Instance;
        // Release checks neither the button nor IsEditing; only a missing manager stops it.
        if (mgr == null) return;

        if (SizableElementUI.RouteMouseUp(e.ViewportPoint))
        {
            e.Cancel = true;
            return;
        }

        // Reached only when the element UI did not handle the release.
        if (mgr.IsDragging)
        {
            mgr.EndDrag(e.View);
            e.Cancel = true;
        }
    }
}
