// Stand-in for Rhino's SDK: mouse callbacks. The host script's @down/@move/@up words reach every
// enabled callback with the point in the active view's screen coordinates.
using System;
using System.Collections.Generic;

namespace Rhino.UI
{
  public enum MouseButton
  {
    None = 0,
    Left = 1,
    Right = 2,
    Middle = 4,
  }

  public class MouseCallbackEventArgs : EventArgs
  {
    internal MouseCallbackEventArgs(Display.RhinoView view, System.Drawing.Point viewportPoint, MouseButton button)
    {
      View = view;
      ViewportPoint = viewportPoint;
      MouseButton = button;
    }

    public Display.RhinoView View { get; }

    public System.Drawing.Point ViewportPoint { get; }

    public MouseButton MouseButton { get; }

    public bool CtrlKeyDown => RhinoApp.KeyHeld(17);

    public bool ShiftKeyDown => RhinoApp.KeyHeld(16);

    /// <summary>Set by a callback to keep the event from the running command.</summary>
    public bool Cancel { get; set; }
  }

  public abstract class MouseCallback
  {
    static readonly List<MouseCallback> enabled = new List<MouseCallback>();

    protected MouseCallback() { }

    public bool Enabled
    {
      get => enabled.Contains(this);
      set
      {
        if (value && !enabled.Contains(this)) enabled.Add(this);
        else if (!value) enabled.Remove(this);
      }
    }

    protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }

    protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }

    protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }

    /// <summary>Never raised by the host script (it has no double-click word).</summary>
    protected virtual void OnMouseDoubleClick(MouseCallbackEventArgs e) { }

    /// <summary>Never raised: the host's mouse does not leave the view.</summary>
    protected virtual void OnMouseLeave(MouseCallbackEventArgs e) { }

    /// <summary>
    /// A mouse word ("down", "move", "up") to every enabled callback. An exception thrown by one
    /// is reported, as Rhino reports it, and the next callback goes on.
    /// </summary>
    internal static void Raise(string what, MouseCallbackEventArgs e)
    {
      foreach (var c in enabled.ToArray())
      {
        if (!c.Enabled) continue;
        try
        {
          switch (what)
          {
            case "down": c.OnMouseDown(e); break;
            case "move": c.OnMouseMove(e); break;
            case "up": c.OnMouseUp(e); break;
          }
        }
        catch (Exception ex) { RhinoApp.ReportException("Mouse callback " + c.GetType().Name + " (mouse " + what + ")", ex); }
      }
    }
  }
}
