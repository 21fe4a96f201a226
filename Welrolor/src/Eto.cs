using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;

namespace Welrolor
{
  // ---- "Apply to Selection..." command (menu + right-click + drag-drop fallback) ----
  [CommandStyle(Style.Hidden | Style.Transparent | Style.DoNotRepeat)]
  public class Welrolor_MaterialApply : Command
  {
    public override string EnglishName => "Welrolor_MaterialApply";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // The pending hand-off is read and then cleared before any early return, so a later run from
      // the menu never picks up stale assets or targets from an earlier drop.
      var assets = Welrolor_MaterialApplyBridge.PendingAssets;
      var targets = Welrolor_MaterialApplyBridge.PendingTargets;
      bool addOnly = Welrolor_MaterialApplyBridge.PendingAddOnly;
      Welrolor_MaterialApplyBridge.PendingAssets = null;
      Welrolor_MaterialApplyBridge.PendingTargets = null;
      Welrolor_MaterialApplyBridge.PendingAddOnly = false;
      // A run with no pending assets has nothing to import, so it cancels without prompting.
      if (assets == null || assets.Count == 0) return Result.Cancel;

      // one material per dropped/applied asset
      var added = new List<RenderMaterial>();
      foreach (var asset in assets)
      {
        var rm = MaterialPackage.ImportIntoDocument(doc, asset);
        if (rm != null) added.Add(rm);
      }
      // Import failures are skipped one by one; the command fails only when not a single asset
      // produced a material.
      if (added.Count == 0) return Result.Failure;

      // add-only: just add to the model's materials
      if (addOnly)
      {
        RhinoApp.WriteLine("Added to the model's materials: " + string.Join(", ", System.Linq.Enumerable.Select(added, m => m.Name)) + ".");
        return Result.Success;
      }

      // the first material is the one that gets assigned
      RenderMaterial first = added[0];

      // resolve the pending targets, if any
      var objs = new List<RhinoObject>();
      if (targets != null)
      {
        foreach (var id in targets)
        {
          var o = doc.Objects.FindId(id);
          if (o != null && !o.IsDeleted) objs.Add(o);
        }
      }
      // Targets that were deleted since the drop are dropped here, so an empty list falls back to
      // asking the user, just as the menu path does.
      if (objs.Count == 0)
      {
        // menu path, or no usable targets: ask now (selected objects are pre-selected)
        var go = new GetObject();
        go.SetCommandPrompt("Select objects to apply '" + first.Name + "' to");
        go.GeometryFilter = MaterialDrop.Paintable;
        go.SubObjectSelect = false;
        go.GroupSelect = true;
        // Pre-selected objects are accepted as the answer, so "select, then apply" finishes with
        // no extra click.
        go.EnablePreSelect(true, true);
        go.GetMultiple(1, 0);
        if (go.CommandResult() != Result.Success)
        {
          RhinoApp.WriteLine("'" + first.Name + "' is in the model's materials; nothing was assigned.");
          return Result.Cancel;
        }
        for (int i = 0; i < go.ObjectCount; i++)
        {
          var o = go.Object(i).Object();
          if (o != null) objs.Add(o);
        }
      }

      int applied = 0;
      foreach (var o in objs)
      {
        // Only the first imported material is assigned; any others stay in the model's materials
        // unassigned.
        if (MaterialPackage.Assign(doc, o, first)) applied++;
      }
      doc.Views.Redraw();
      RhinoApp.WriteLine($"Applied '{first.Name}' to {applied} object(s).");
      // When every assignment is refused, the result is Failure even though the materials were
      // still imported.
      return applied > 0 ? Result.Success : Result.Failure;
    }
  }

  // ---- drop-position hit tests (raw Win32 via P/Invoke - Eto only has a Control.Handle accessor) ----
  public static class MaterialDrop
  {
    /// <summary>
    /// These are the object types that can carry a per-object material; curves, points and
    /// annotations are left out.
    /// </summary>
    public const ObjectType Paintable = ObjectType.Mesh | ObjectType.InstanceReference | ObjectType.Brep | ObjectType.Surface
                                        | ObjectType.Extrusion | ObjectType.PolysrfFilter | ObjectType.SubD;
    private const uint GA_ROOTOWNER = 3;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(NativePoint point);

    [DllImport("user32.dll")]
    private static extern bool IsChild(IntPtr hWndParent, IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

    /// <summary>Is this screen position over Rhino itself (its main window, a child of it, or a window it owns)?</summary>
    public static bool IsOverRhino(System.Drawing.Point screen)
    {
      IntPtr hwnd = WindowFromPoint(new NativePoint { X = screen.X, Y = screen.Y });
      if (hwnd == IntPtr.Zero) return false;
      IntPtr rhino = RhinoApp.MainWindowHandle();
      // Windows owned by Rhino, such as floating panels, are also counted as over Rhino, using the
      // root-owner ancestor.
      return hwnd == rhino || IsChild(rhino, hwnd) || GetAncestor(hwnd, GA_ROOTOWNER) == rhino;
    }

    /// <summary>Which Rhino view is under this screen position, or null for none.</summary>
    public static RhinoView ViewAt(RhinoDoc doc, System.Drawing.Point screen)
    {
      if (doc == null) return null;
      var views = doc.Views.GetViewList(true, true);
      IntPtr hwnd = WindowFromPoint(new NativePoint { X = screen.X, Y = screen.Y });
      if (hwnd != IntPtr.Zero)
      {
        foreach (var v in views)
        {
          IntPtr vh = IntPtr.Zero;
          // A view whose native handle can't be read is skipped rather than ending the lookup.
          try { vh = v.Handle; } catch { continue; }
          if (vh == IntPtr.Zero) continue;
          // the window under the point is the view itself or one of its children
          if (hwnd == vh || IsChild(vh, hwnd))
            return v;
        }
      }
      // fallback: screen rectangles, active view first
      var active = doc.Views.ActiveView;
      // If no view window matched the handle, screen rectangles decide, and the active view wins
      // where views overlap.
      if (active != null && active.ScreenRectangle.Contains(screen))
        return active;
      foreach (var v in views)
      {
        if (v.ScreenRectangle.Contains(screen))
          return v;
      }
      return null;
    }

    /// <summary>The model object under this screen position in the given view (nearest hit to the camera),
    /// or null if the pick missed or hit something that can't take per-object material.</summary>
    public static RhinoObject PickObjectAt(RhinoDoc doc, RhinoView view, System.Drawing.Point screen)
    {
      if (doc == null || view == null) return null;
      var vp = view.ActiveViewport;
      System.Drawing.Point clientPt = view.ScreenToClient(screen);
      using (var pc = new PickContext())
      {
        pc.View = view;
        pc.PickStyle = PickStyle.PointPick;
        pc.PickMode = PickMode.Shaded;
        // The pick transform and frustum line are built from client coordinates, so the screen
        // point is converted first.
        pc.SetPickTransform(vp.GetPickTransform(clientPt));
        if (vp.GetFrustumLine(clientPt.X, clientPt.Y, out var line)) pc.PickLine = line;
        pc.UpdateClippingPlanes();
        var cameraLocation = vp.CameraLocation;
        var cameraDirection = vp.CameraDirection;
        cameraDirection.Unitize();
        RhinoObject best = null;
        double bestDist = double.PositiveInfinity;
        foreach (var obj in doc.Objects.PickObjects(pc) ?? new ObjRef[0])
        {
          var rhinoObject = obj?.Object();
          if (rhinoObject == null) continue;
          if ((rhinoObject.ObjectType & Paintable) == 0) continue;
          var sel = obj.SelectionPoint();
          // Distance is measured along the camera direction, not as a straight line, so hits are
          // ordered by depth; a hit with no valid selection point sorts last.
          double dist = sel.IsValid ? (sel - cameraLocation) * cameraDirection : double.PositiveInfinity;
          if (best == null || dist < bestDist) { best = rhinoObject; bestDist = dist; }
        }
        return best;
      }
    }

    /// <summary>Apply set when dropped onto `hit`: if `hit` is selected, the other selected objects get the material
    /// too - the common use is "select a few objects, drop on one"; otherwise the drop is single-object.</summary>
    public static List<Guid> TargetsFor(RhinoDoc doc, RhinoObject hit)
    {
      var targets = new List<Guid>();
      if (doc == null || hit == null) return targets;
      // Selection only widens the target set when the dropped-on object is itself selected;
      // dropping onto an unselected object leaves the others untouched.
      if (hit.IsSelected(false) > 0)
      {
        foreach (var o in doc.Objects.GetSelectedObjects(false, false))
          if (o != null && (o.ObjectType & Paintable) != 0) targets.Add(o.Id);
      }
      // The hit is always included, and it is added once, even when it is not paintable by type.
      if (!targets.Contains(hit.Id)) targets.Add(hit.Id);
      return targets;
    }
  }
}
