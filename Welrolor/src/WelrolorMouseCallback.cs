/*
 * Routes viewport mouse and modifier-key events to the Welrolor edit mode, hovered curves and
 * boundaries, floor slope labels and retaining-wall faces. The abstract base wires the key events
 * in its constructor and wraps each mouse move and release in WelrolorMouseCallbackEventArgs,
 * stored in EventArgs. It handles double-clicks in a fixed order: text box, slope label, then wall
 * direction. Two subclasses supply the modifier handling: the drag mode switches the cursor arrow
 * and the hover scope between segment and whole curve, while the glue mode switches offset arrows
 * and forwards presses to a selected rib line.
 */
using System;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Input.Custom;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Welrolor
{
  public abstract class WelrolorMouseCallBack : MouseCallback
  {
    public static WelrolorMouseCallBack Instance;
    /// <summary>
    /// Latest wrapped move or release event; the wall double-click reads it instead of the
    /// double-click's own arguments.
    /// </summary>
    public WelrolorMouseCallbackEventArgs EventArgs;
    public System.Drawing.Point CursorLocation;
    public CustomCurveBindableBase customCurveBindableBase;
    private bool _busy = false;

    private CustomCurveBindableBase _activeCurveTag;
    static bool _cursorShown = true;

    protected abstract void OnModifierKeyReleased(object sender, int key);
    protected abstract void OnShiftKeyDown(object sender, int key);
    protected abstract void OnCtrlKeyDown(object sender, int key);
    protected abstract void OnCtrlShiftDown(object sender, int key);

    public event EventHandler ViewPortClicked;
    public event EventHandler MouseDoubleClick;
    /// <summary>
    /// Each handler is removed before it is added, so it stays attached once even when a subclass
    /// constructor subscribes the same handlers again. CleanUpEvents must run when an instance is
    /// dropped, or these events keep reaching it.
    /// </summary>
    public WelrolorMouseCallBack()
    {

      UI.Events.ShiftKeyUp -= OnModifierKeyReleased;
      UI.Events.ShiftKeyUp += OnModifierKeyReleased;
      UI.Events.ShiftKeyDown -= OnShiftKeyDown;
      UI.Events.ShiftKeyDown += OnShiftKeyDown;
      UI.Events.CtrlKeyDown -= OnCtrlKeyDown;
      UI.Events.CtrlKeyDown += OnCtrlKeyDown;
      UI.Events.CtrlKeyUp -= OnModifierKeyReleased;
      UI.Events.CtrlKeyUp += OnModifierKeyReleased;
      UI.Events.CtrlShiftDown -= OnCtrlShiftDown;
      UI.Events.CtrlShiftDown += OnCtrlShiftDown;
      UI.Events.AltKeyDown -= Sketch_AltKeyDown;
      UI.Events.AltKeyDown += Sketch_AltKeyDown;
      UI.Events.AltKeyUp -= Sketch_AltKeyUp;
      UI.Events.AltKeyUp += Sketch_AltKeyUp;
    }

    /// <summary>
    /// A double-click goes to the first taker: a text box under the cursor is focused, otherwise a
    /// floor slope label opens for editing, and only then is a wall's direction toggled. The first
    /// two cases cancel the Rhino event.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseCallbackEventArgs e)
    {
      base.OnMouseDoubleClick(e);
      if (_busy) return;

      var focused = WelrolorCurveMouseInteractions.FindTextBox(e);
      if (focused != null)
      {
        focused.Focus();
        e.Cancel = true;
        return;
      }
      else if (TryEditFloorSlopeLabel(e))
      {
        e.Cancel = true;
        return;
      }
      OnWallDoubleClick(EventArgs);
    }

    /// <summary>
    /// Opens the in-place editor of the surface slope label hit by the double-click.
    /// Returns true if a label was hit.
    /// </summary>
    private static bool TryEditFloorSlopeLabel(MouseCallbackEventArgs e)
    {
      var vp = e.View?.ActiveViewport;
      if (vp == null || !vp.GetFrustumLine(e.ViewportPoint.X, e.ViewportPoint.Y, out var ray))
        return false;

      // Features that are null, hidden, locked or without an active surface slope are skipped; the
      // first label the ray hits, in GetAllFeatureBases order, wins.
      foreach (var fb in Runtime.ShapeData.GetAllFeatureBases())
      {
        if (fb == null || !fb.Visible.Active || fb.Locked.Active || !fb.HasActiveSurfaceSlope)
          continue;
        var lbl = fb.SurfaceSlopeDisplay.HitLabel(ray);
        if (lbl != null)
        {
          Welrolor_FloorSlope.EditLabelInPlace(fb, lbl);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Double-clicking a retaining wall reverses its direction between cut and fill
    /// when the wall-face display is on.
    /// </summary>
    private void OnWallDoubleClick(WelrolorMouseCallbackEventArgs e)
    {
      // Nothing happens while the wall-face display is off or has no meshes, or while the edit
      // mode is dragging.
      var faces = Wall.FaceConduit;
      if (faces == null || !faces.Enabled || faces.Meshes == null || faces.Meshes.Count == 0)
        return;
      if (Runtime.WelrolorEditMode.Dragging) return;

      // The picked index comes from the face meshes and is checked against Walls before use, so
      // the two lists are read by the same index.
      int idx = PickWallIndex(e);
      if (idx < 0 || idx >= faces.Walls.Count)
        return;

      var wall = faces.Walls[idx];
      if (wall == null)
        return;
      wall.Direction = (wall.Direction == RetainingDirection.Fill)
        ? RetainingDirection.Cut
        : RetainingDirection.Fill;
      faces.SetInfluenceWall(wall);
      e.Cancel = true;
    }

    /// <summary>
    /// Intersects the mouse ray with the visible wall-face meshes and returns the index
    /// of the nearest wall face hit, or -1 when no wall face is hit.
    /// </summary>
    private static int PickWallIndex(WelrolorMouseCallbackEventArgs e)
    {
      var vp = e.View?.ActiveViewport;
      if (vp == null)
        return -1;
      if (!vp.GetFrustumLine(e.ViewportPoint.X, e.ViewportPoint.Y, out var ray))
        return -1;

      // The direction is unitized so the MeshRay parameter is a distance from the near end of the
      // frustum line; a zero-length direction gives -1.
      var dir = ray.To - ray.From;
      if (!dir.Unitize())
        return -1;
      var line = new Ray3d(ray.From, dir);

      var meshes = Wall.FaceConduit.Meshes;
      int best = -1;
      double bestT = double.MaxValue;
      for (int i = 0; i < meshes.Count; i++)
      {
        if (meshes[i] == null || meshes[i].Faces.Count == 0)
          continue;
        // MeshRay gives a negative value on a miss, and the strict comparison keeps the lower
        // index on a tie. Example: mesh 0 hit at 12 and mesh 2 hit at 7 returns 2.
        double t = Intersection.MeshRay(meshes[i], line);
        if (t >= 0 && t < bestT)
        {
          bestT = t;
          best = i;
        }
      }
      return best;
    }
    /// <summary>
    /// Shows the sketch widget only outside any Rhino command, while the edit mode is off and the
    /// Alt widget preset is on; the widget is created on first use.
    /// </summary>
    void Sketch_AltKeyDown(object sender, int key)
    {
      if (Rhino.Commands.Command.InCommand()) return;
      if (Runtime.WelrolorEditMode.Enabled) return;
      if (!Runtime.Presets.IsAltWidgetEnabled.Active) return;

      Runtime.WelrolorEditMode.Disable();
      if (Interface.SketchWidget == null)
      {
        Interface.CreateDonutPopUp();
      }
      Interface.SketchWidget?.Show();
    }
    void Sketch_AltKeyUp(object sender, int key)
    {
      Interface.SketchWidget?.Hide();
      Runtime.WelrolorEditMode.Disable();
    }
    protected override void OnMouseDown(MouseCallbackEventArgs e)
    {
      base.OnMouseDown(e);
      var args = new WelrolorMouseCallbackEventArgs(e);
      // Early-out while a Welrolor command is active so we don't fight with the command's own mouse handler.
      if (Runtime.WelrolorEditMode.CheckIfInCommand()) return;
      if (_busy) return;

      // Any exception while checking the hovered curve ends the click, and a deleted hovered curve
      // is cleared with the click dropped.
      try
      {
        if (WelrolorCurveMouseInteractions.CurveHovered?.IsDeleted ?? false)
        {
          WelrolorCurveMouseInteractions.CurveHovered = null;
          return;
        }
      }
      catch
      {
        return;
      }

      // A right-click on a hovered curve goes to its binding without cancelling Rhino's handling.
      // Any other button on a hovered curve, or otherwise on a hovered boundary, is handled here
      // and cancelled. A right-click over only a boundary does nothing.
      if (WelrolorCurveMouseInteractions.CurveHovered != null && e.MouseButton == MouseButton.Right)
        WelrolorCurveMouseInteractions.CurveHovered.Binding.OnRightClicked(args);
      else if (WelrolorCurveMouseInteractions.CurveHovered != null && e.MouseButton != MouseButton.Right)
      {
        WelrolorCurveMouseInteractions.CurveHovered.Binding.OnMouseDown(args);
        e.Cancel = true;
      }
      else if (WelrolorCurveMouseInteractions.BoundaryHovered != null && e.MouseButton != MouseButton.Right)
      {
        WelrolorCurveMouseInteractions.BoundaryHovered.OnMouseDown(args);
        e.Cancel = true;
      }
    }

    protected override void OnMouseUp(MouseCallbackEventArgs e)
    {
      base.OnMouseUp(e);
      if (_busy) return;

      EventArgs = new WelrolorMouseCallbackEventArgs(e);
    }


    protected override void OnMouseMove(MouseCallbackEventArgs e)
    {
      base.OnMouseMove(e);
      // EventArgs is refreshed before the busy check, so it holds the latest position.
      EventArgs = new WelrolorMouseCallbackEventArgs(e);
      if (_busy) return;

      // Skip the hover work while a sizable edit session is active.
      if (Welrolor_SizableBuilder.Instance.EditSession.IsActive) return;

      // While the sketch widget is visible, the edit mode is kept disabled and no hover work is
      // done.
      if (Interface.SketchWidget?.Visible ?? false)
      {
        Runtime.WelrolorEditMode.Disable();
        return;
      }

      Runtime.WelrolorEditMode.OnMouseMove(EventArgs);

      UpdateWallHover(EventArgs);
    }

    /// <summary>
    /// Leaving the viewport disables the edit mode, unless a mouse button is held
    /// or a drag is in progress.
    /// </summary>
    protected override void OnMouseLeave(MouseCallbackEventArgs e)
    {
      base.OnMouseLeave(e);

      if (System.Windows.Forms.Control.MouseButtons != System.Windows.Forms.MouseButtons.None) return;

      if (Runtime.WelrolorEditMode.Dragging) return;

      if (Runtime.WelrolorEditMode.Enabled)
        Runtime.WelrolorEditMode.Disable();
    }

    /// <summary>
    /// Highlights the retaining wall under the mouse as the wall of influence while the
    /// wall-face display is on.
    /// </summary>
    private void UpdateWallHover(WelrolorMouseCallbackEventArgs e)
    {
      // Skip while the right or middle mouse button is held.
      if ((System.Windows.Forms.Control.MouseButtons & (System.Windows.Forms.MouseButtons.Right | System.Windows.Forms.MouseButtons.Middle)) != System.Windows.Forms.MouseButtons.None)
        return;

      // With the display off or empty, or during an edit drag, any highlighted wall is cleared.
      var faces = Wall.FaceConduit;
      if (faces == null || !faces.Enabled || faces.Meshes == null || faces.Meshes.Count == 0 || Runtime.WelrolorEditMode.Dragging)
      {
        if (faces != null && faces.InfluenceWall != null)
          faces.SetInfluenceWall(null);
        return;
      }

      int idx = PickWallIndex(e);
      var wall = (idx >= 0 && idx < faces.Walls.Count) ? faces.Walls[idx] : null;
      // SetInfluenceWall is called only when the wall under the cursor changes; a miss gives null,
      // which clears the highlight.
      if (!ReferenceEquals(wall, faces.InfluenceWall))
        faces.SetInfluenceWall(wall);
    }

    /// <summary>
    /// Each handler is attached once (see the constructor), so one removal each detaches it.
    /// </summary>
    public void CleanUpEvents()
    {
      UI.Events.ShiftKeyUp -= OnModifierKeyReleased;
      UI.Events.ShiftKeyDown -= OnShiftKeyDown;
      UI.Events.CtrlKeyDown -= OnCtrlKeyDown;
      UI.Events.CtrlKeyUp -= OnModifierKeyReleased;
      UI.Events.CtrlShiftDown -= OnCtrlShiftDown;

      UI.Events.AltKeyDown -= Sketch_AltKeyDown;
      UI.Events.AltKeyUp -= Sketch_AltKeyUp;
    }
  }

  /// <summary>
  /// In drag mode, Shift turns the cursor arrow to Vertical, Ctrl widens the hover from a curve
  /// segment to the whole curve, and releasing a modifier returns to FourSides on a segment. Each
  /// key handler does nothing during a drag, and it re-hovers the current curve when its binding is
  /// a FeatureBase so the new scope shows at once.
  /// </summary>
  public class WelrolorMouseCallback_DragMode : WelrolorMouseCallBack
  {
    public WelrolorMouseCallback_DragMode()
    {
      Runtime.WelrolorEditMode.CursorArrow = CursorArrows.FourSides;
    }

    protected override void OnModifierKeyReleased(object sender, int key)
    {
      if (Runtime.WelrolorEditMode.Dragging) return;

      Runtime.WelrolorEditMode.CursorArrow = CursorArrows.FourSides;
      Runtime.WelrolorEditMode.HoverLocation = HoverLocations.CurveSegment;
      if (WelrolorCurveMouseInteractions.CurveHovered?.Binding is FeatureBase)
        WelrolorCurveMouseInteractions.CurveHovered?.OnMouseHover(Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);

      RhinoDoc.ActiveDoc.Views.Redraw();
    }

    protected override void OnCtrlShiftDown(object sender, int key)
    {
      if (Runtime.WelrolorEditMode.Dragging) return;
      Runtime.WelrolorEditMode.HoverLocation = HoverLocations.WholeCurve;
      Runtime.WelrolorEditMode.CursorArrow = CursorArrows.Vertical;
      if (WelrolorCurveMouseInteractions.CurveHovered?.Binding is FeatureBase)
        WelrolorCurveMouseInteractions.CurveHovered?.OnMouseHover(Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
    }
    protected override void OnShiftKeyDown(object sender, int key)
    {
      if (Runtime.WelrolorEditMode.Dragging) return;
      Runtime.WelrolorEditMode.CursorArrow = CursorArrows.Vertical;
      if (WelrolorCurveMouseInteractions.CurveHovered?.Binding is FeatureBase)
        WelrolorCurveMouseInteractions.CurveHovered?.OnMouseHover(Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
    }
    /// <summary>
    /// With Shift already held, Ctrl keeps the Vertical arrow; Ctrl alone uses FourSides.
    /// </summary>
    protected override void OnCtrlKeyDown(object sender, int key)
    {
      if (Runtime.WelrolorEditMode.Dragging) return;
      Runtime.WelrolorEditMode.HoverLocation = HoverLocations.WholeCurve;
      if (UI.Events.IsShiftKeyDown)
        Runtime.WelrolorEditMode.CursorArrow = CursorArrows.Vertical;
      else
        Runtime.WelrolorEditMode.CursorArrow = CursorArrows.FourSides;
      if (WelrolorCurveMouseInteractions.CurveHovered?.Binding is FeatureBase)
        WelrolorCurveMouseInteractions.CurveHovered?.OnMouseHover(Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
    }

    protected override void OnMouseDoubleClick(MouseCallbackEventArgs e)
    {
      base.OnMouseDoubleClick(e);
    }
    protected override void OnMouseDown(MouseCallbackEventArgs e)
    {
      base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseCallbackEventArgs e)
    {
      base.OnMouseUp(e);
    }
    protected override void OnMouseMove(MouseCallbackEventArgs e)
    {
      base.OnMouseMove(e);
      if (Runtime.WelrolorEditMode.Dragging) return;
      if (e.Cancel) return; // Only used to kill the mouse event;
      // Modifier flags are copied from the mouse event, and the rules below apply in order, with
      // later ones overriding earlier ones. No modifier gives FourSides on a segment, Shift gives
      // Vertical, Ctrl gives the whole curve, and Ctrl with IsShiftKeyUp gives FourSides. With
      // Shift alone, the hover location keeps its earlier value.
      UI.Events.IsCtrlKeyDown = e.CtrlKeyDown;
      UI.Events.IsShiftKeyDown = e.ShiftKeyDown;

      if (!UI.Events.IsCtrlKeyDown && !UI.Events.IsShiftKeyDown)
      {

        Runtime.WelrolorEditMode.CursorArrow = CursorArrows.FourSides;
        Runtime.WelrolorEditMode.HoverLocation = HoverLocations.CurveSegment;
      }

      if (UI.Events.IsShiftKeyDown)
      {
        Runtime.WelrolorEditMode.CursorArrow = CursorArrows.Vertical;
      }

      if (UI.Events.IsCtrlKeyDown)
      {
        Runtime.WelrolorEditMode.HoverLocation = HoverLocations.WholeCurve;
      }

      if (UI.Events.IsCtrlKeyDown && UI.Events.IsShiftKeyUp)
      {
        Runtime.WelrolorEditMode.CursorArrow = CursorArrows.FourSides;
      }

      // The closest curve or boundary is taken as the hover only while no button is pressed.
      if (e.MouseButton == MouseButton.None)
        WelrolorCurveMouseInteractions.SetHoverToClosestCustomCurveAndBoundaries(ref customCurveBindableBase, Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
    }
  }


  /// <summary>
  /// In glue mode, the cursor arrow shows Offset while Ctrl is held and Offset_Variable otherwise.
  /// Shift resets the hovered path and restarts the cursor animation, and a mouse press goes to a
  /// selected rib line.
  /// </summary>
  public class WelrolorMouseCallBack_GlueMode : WelrolorMouseCallBack
  {

    public WelrolorMouseCallBack_GlueMode()
    {
      // The base constructor has already attached these handlers; removing each one first leaves
      // it attached once.
      UI.Events.CtrlShiftDown -= OnCtrlShiftDown;
      UI.Events.CtrlShiftDown += OnCtrlShiftDown;
      UI.Events.ShiftKeyDown -= OnShiftKeyDown;
      UI.Events.ShiftKeyDown += OnShiftKeyDown;
      UI.Events.ShiftKeyUp -= OnModifierKeyReleased;
      UI.Events.ShiftKeyUp += OnModifierKeyReleased;
      UI.Events.CtrlKeyDown -= OnCtrlKeyDown;
      UI.Events.CtrlKeyDown += OnCtrlKeyDown;
      UI.Events.CtrlKeyUp -= OnModifierKeyReleased;
      UI.Events.CtrlKeyUp += OnModifierKeyReleased;
    }

    /// <summary>
    /// On release, an arrow other than Offset_Variable is switched back and the edit mode is
    /// disabled; if it was already Offset_Variable, the hovered curve is re-hovered instead.
    /// </summary>
    protected override void OnModifierKeyReleased(object sender, int key)
    {
      if (Runtime.WelrolorEditMode.Dragging) return;
      if (Runtime.WelrolorEditMode.CursorArrow != CursorArrows.Offset_Variable)
      {
        Runtime.WelrolorEditMode.CursorArrow = CursorArrows.Offset_Variable;
        Runtime.WelrolorEditMode.Disable();
      }
      else
      {
        WelrolorCurveMouseInteractions.CurveHovered?.OnMouseHover(Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
      }
    }
    protected override void OnCtrlShiftDown(object sender, int key)
    {
    }
    protected override void OnShiftKeyDown(object sender, int key)
    {
      if (Runtime.WelrolorEditMode.Dragging) return;
      Runtime.WelrolorEditMode.CursorArrow = CursorArrows.Vertical;
      if (WelrolorCurveMouseInteractions.CurveHovered?.Binding is FeatureBase path)
      {
        path.Reset();
        CursorAnimation.RestartAnimation();
      }
    }
    protected override void OnCtrlKeyDown(object sender, int key)
    {
      if (Runtime.WelrolorEditMode.Dragging) return;
      Runtime.WelrolorEditMode.CursorArrow = CursorArrows.Offset;
    }
    protected override void OnMouseDoubleClick(MouseCallbackEventArgs e)
    {
      base.OnMouseDoubleClick(e);
    }
    protected override void OnMouseDown(MouseCallbackEventArgs e)
    {
      base.OnMouseDown(e);
      // Only the first path with a selected rib line, in GetAllFeatureBases order, receives the
      // raw event.
      foreach (WelrolorPath path in Runtime.ShapeData.GetAllFeatureBases().OfType<WelrolorPath>())
      {
        if (path.RiblineGroup.GetSelectedRiblines(out var selectedRibline))
        {
          selectedRibline.OnMouseDown(e);
          return;
        }
      }
    }
    protected override void OnMouseUp(MouseCallbackEventArgs e)
    {
      base.OnMouseUp(e);
    }
    protected override void OnMouseMove(MouseCallbackEventArgs e)
    {
      base.OnMouseMove(e);
      // Offset_Variable is set on every move; only when no button is pressed can Ctrl switch it to
      // Offset.
      Runtime.WelrolorEditMode.CursorArrow = CursorArrows.Offset_Variable;
      if (e.MouseButton == MouseButton.None)
        Runtime.WelrolorEditMode.CursorArrow = e.CtrlKeyDown ? CursorArrows.Offset : CursorArrows.Offset_Variable;
    }
  }
}
