/*
 * Wraps either a viewport mouse event or a point-pick mouse event in one cancellable argument type
 * that carries button state, window point and view. Only the field matching the source is set, and
 * the other stays null.
 */
using System.Drawing;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;
using Rhino.UI;

using Point3d = Rhino.Geometry.Point3d;
using Point = System.Drawing.Point;
using Rhino.Display;
using Rhino.Input.Custom;

namespace Welrolor
{
  public class WelrolorMouseCallbackEventArgs : System.ComponentModel.CancelEventArgs
  {
    public MouseCallbackEventArgs Mouse;
    public GetPointMouseEventArgs GetPointMouse;
    public Point ViewportPoint;
    public RhinoView View;
    public Point3d CameraPoint
    {
      get
      {
        _ = ViewportPoint;
        var screenPoint = ViewportPoint;
        // ClientToWorld gives the world line through the window point; its start, at parameter 0,
        // is returned.
        return View.ActiveViewport.ClientToWorld(screenPoint).PointAt(0);
      }
    }
    public bool LeftButtonDown;
    public bool RightButtonDown;

    internal WelrolorMouseCallbackEventArgs(MouseCallbackEventArgs e)
    {
      Mouse = e;
      LeftButtonDown = e.MouseButton == MouseButton.Left;
      RightButtonDown = e.MouseButton == MouseButton.Right;
      ViewportPoint = e.ViewportPoint;
      View = e.View;
    }

    internal WelrolorMouseCallbackEventArgs(GetPointMouseEventArgs e)
    {
      GetPointMouse = e;
      LeftButtonDown = e.LeftButtonDown;
      RightButtonDown = e.RightButtonDown;
      ViewportPoint = e.WindowPoint;
      View = e.Viewport.ParentView;
    }

    /// <summary>
    /// Compares the active viewport IDs of this event's view and of the view being drawn.
    /// </summary>
    public bool CheckIfMouseInViewport(DrawEventArgs e)
    {
      return View.ActiveViewportID == e.Viewport.ParentView.ActiveViewportID;
    }

  }
}
