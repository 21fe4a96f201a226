using System;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using UI;

namespace Welrolor
{
  /// <summary>
  /// Interactive scatter command: pick what to scatter, pick a base mesh or use the terrain, then
  /// run a live session until Enter.
  /// </summary>
  public class Welrolor_Scatter : Command
  {
    public static Welrolor_Scatter Instance { get; private set; }
    public override string EnglishName => "Welrolor_Scatter";
    public static ScatterMouseCallBack callback;

    public Welrolor_Scatter()
    {
      // The last constructed instance is kept so keyboard handling can reach it statically.
      Instance = this;
    }

    /// <summary>Handle a Rhino modifier key (16=Shift, 17=Ctrl, 18=Alt, 9=Tab) during the scatter session.</summary>
    public void HandleModifierKeys(int key)
    {
      switch (key)
      {
        case 16:  // Shift
          UI.Settings.Instance.Events.HandleShiftKey();
          break;
        case 17:  // Ctrl
          UI.Settings.Instance.Events.HandleCtrlKey();
          break;
        case 18:  // Alt
          // Alt is ignored unless the events object allows it; focus is given to the top bar
          // before and, if needed, after handling, so it ends up there once the key is released.
          if (!UI.Settings.Instance.Events.HandleAlt) break;
          if (Interface.TopBar != null)
          {
            Interface.TopBar.Focus();
            UI.Settings.Instance.Events.HandleAltKey();
            if (!Interface.TopBar.HasFocus || !UI.Events.IsAltKeyUp)
              Interface.TopBar.Focus();
          }
          else
          {
            UI.Settings.Instance.Events.HandleAltKey();
          }
          break;
        case 9:  // Tab
          UI.Settings.Instance.Events.HandleTabKey();
          break;
      }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // The command cancels quietly when the license check fails.
      if (!ShapePlugin.LicenseCheck) return Result.Cancel;

      // One-time UI initialization: MainWindowHandle, ViewportWindow and FocusToMainWindow
      // need to be set before InitUI() can position the scatter palette.
      if (!Interface.UIInitiated)
      {
        UI.Settings.Instance.General.MainWindowHandle = RhinoApp.MainWindowHandle();
        UI.Settings.Instance.General.MainWindow = new System.Windows.Win32Window(UI.Settings.Instance.General.MainWindowHandle);
        IntPtr viewportPtr = Win32Helpers.FindChildWindow(RhinoApp.MainWindowHandle(), "MDIClient");
        UI.Settings.Instance.General.ViewportWindow = new System.Windows.Win32Window(viewportPtr);
        UI.Settings.Instance.General.ViewportWindowHandle = viewportPtr;
        UI.Settings.Instance.Events.FocusToMainWindow = () => RhinoApp.SetFocusToMainWindow();
        Interface.UIInitiated = true;
      }

      // The Alt widget flag is forced on for the session and its earlier value is put back in the
      // finally block.
      bool previousAltEnabled = Runtime.Presets.IsAltWidgetEnabled.Active;
      Runtime.Presets.IsAltWidgetEnabled.Active = true;
      // Track modifier keys only for the duration of the scatter session.
      RhinoApp.KeyboardEvent += HandleModifierKeys;
      RhinoCommonHelpers.CheckUnit();
      try
      {
        // Scatter state from any earlier session is cleared before new objects are chosen.
        Scattering.Reset();

        // choose (or preselect) the objects to scatter
        List<Guid> pending = Welrolor_ScatterBridge.PendingScatterObjectIds;
        // Pending ids are consumed once, so the next plain run asks for a selection again.
        Welrolor_ScatterBridge.PendingScatterObjectIds = null;
        ObjRef[] objRefs;
        if (pending != null && pending.Count > 0)
        {
          objRefs = pending.Select(id => new ObjRef(doc, id)).ToArray();
        }
        // The scatter library's chosen set comes as block definitions: hidden temp instances of them.
        else if (Welrolor_ScatterBridge.IsLibraryModeActive)
          objRefs = Welrolor_ScatterBridge.InsertTempInstances(doc);
        else
        {
          GetObject go = new GetObject();
          go.SetCommandPrompt("Select objects or groups to scatter");
          go.GroupSelect = true;
          go.EnablePreSelect(true, false);
          go.GetMultiple(1, 0);
          if (go.CommandResult() != Result.Success) return go.CommandResult();
          objRefs = go.Objects();
        }

        // when there's already a terrain, scatter on its working mesh instead of asking for a surface
        Mesh baseMesh;
        // Only the first terrain is used; the scatter works on a duplicate, so its working mesh is
        // never changed.
        if (Runtime.ShapeData.Terrain.Any())
        {
          baseMesh = (Runtime.ShapeData.Terrain[0] as Terrain).WorkingMesh.DuplicateMesh();
        }
        else
        {
          // The selection is cleared so the object picks from the first prompt can't pre-select
          // the base surface.
          doc.Objects.UnselectAll();
          doc.Views.Redraw();
          GetObject ro = new GetObject();
          ro.SetCommandPrompt("Select meshes or surfaces to scatter on");
          ro.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.InstanceReference | ObjectType.Extrusion;
          ro.GroupSelect = true;
          ro.EnablePreSelect(false, false);
          ro.GetMultiple(1, 0);
          if (ro.CommandResult() != Result.Success) return ro.CommandResult();

          Mesh combined = new Mesh();
          for (int i = 0; i < ro.ObjectCount; i++)
          {
            ObjRef objRef = ro.Object(i);
            AppendPicked(objRef, combined);
          }
          // Picks that yield no surface geometry, such as curves only, leave the mesh empty, so
          // the command stops before a session begins.
          if (combined.Vertices.Count == 0)
          {
            RhinoApp.WriteLine("No meshable geometry found in the selection.");
            return Result.Failure;
          }
          // Normals are needed for aligning to the surface normal and for hit shading on the
          // merged mesh.
          combined.Normals.ComputeNormals();
          combined.FaceNormals.ComputeFaceNormals();
          baseMesh = combined;
        }

        Scattering.ObjectsToBeScattered = objRefs;
        doc.Objects.UnselectAll();
        callback = new ScatterMouseCallBack(baseMesh);
        callback.Enabled = true;
        Runtime.CursorShown = false;
        Interface.ShowScatteringPanel();

        GetString gs = new GetString();
        gs.SetCommandPrompt("Scattering... Alt=Brush, Ctrl=Remove, Enter=Finish");
        gs.AcceptNothing(true);

        // The prompt is rebuilt on each pass so the toggle shows its current value; Enter or
        // Escape ends the session.
        while (true)
        {
          gs.ClearCommandOptions();
          OptionToggle alignToNormal = new OptionToggle(Scattering.AlignToSurfaceNormal, "No", "Yes");
          gs.AddOptionToggle("AlignToSurfaceNormal", ref alignToNormal);
          GetResult gr = gs.Get();
          if (gr == GetResult.Option)
          {
            Scattering.AlignToSurfaceNormal = alignToNormal.CurrentValue;
            RhinoApp.WriteLine("[Scatter] Align to surface normal: " + (Scattering.AlignToSurfaceNormal ? "On" : "Off"));
            // Re-render the live preview so the toggle takes effect immediately.
            callback?.RefreshPreview();
            continue;
          }
          break;
        }
      }
      finally
      {
        // Cleanup runs on every exit path, including early returns, so the keyboard hook, panel,
        // callback and temp instances never outlive the session.
        RhinoApp.KeyboardEvent -= HandleModifierKeys;
        Interface.MainPanel?.Close();
        Interface.MainPanel = null;
        callback?.Cleanup();
        callback = null;
        Runtime.CursorShown = true;
        Runtime.Presets.IsAltWidgetEnabled.Active = previousAltEnabled;
        Welrolor_ScatterBridge.PendingScatterObjectIds = null;
        Welrolor_ScatterBridge.PendingDefinitions = null;
        Welrolor_ScatterBridge.CleanupTempInstances(doc);
      }

      // Once the session ends, everything scattered is left selected for follow-up commands.
      foreach (Guid id in Scattering.AllScatteredIds())
      {
        RhinoObject obj = doc.Objects.FindId(id);
        if (obj != null)
          obj.Select(true);
      }
      doc.Views.Redraw();
      return Result.Success;
    }

    /// <summary>Append the mesh(es) of a picked object to the combined mesh.</summary>
    private static void AppendPicked(ObjRef objRef, Mesh combined)
    {
      RhinoObject obj = objRef.Object();
      // Instances (blocks) have no geometry of their own -
      // recurse into the block definition, baking in each nested instance's transform.
      if (obj is InstanceObject iObj)
      {
        AppendInstance(iObj, iObj.InstanceXform, combined, 0);
        return;
      }
      Mesh mesh = objRef.Mesh();
      if (mesh != null) { combined.Append(mesh.DuplicateMesh()); return; }
      Brep brep = objRef.Brep();
      if (brep != null)
      {
        Mesh bm = Geometry.BrepToMesh(brep);
        if (bm != null) combined.Append(bm);
        return;
      }
      if (obj != null) AppendGeometry(obj.Geometry, Transform.Identity, combined);
    }

    internal static void AppendInstance(InstanceObject inst, Transform xform, Mesh combined, int depth)
    {
      // The depth limit stops self-referencing or very deep block nesting; geometry below level 16
      // is dropped.
      if (depth > 16) return;  // guard against pathological/recursive definitions
      InstanceDefinition def = inst.InstanceDefinition;
      if (def == null) return;
      foreach (RhinoObject childObj in def.GetObjects())
      {
        if (childObj == null) continue;
        if (childObj is InstanceObject childInst)
          AppendInstance(childInst, xform * childInst.InstanceXform, combined, depth + 1);
        else
          AppendGeometry(childObj.Geometry, xform, combined);
      }
    }

    /// <summary>Tessellate one piece of geometry (transformed) and append it to the combined mesh;
    /// curves/points/annotations are skipped silently.</summary>
    internal static void AppendGeometry(GeometryBase geo, Transform xform, Mesh combined)
    {
      if (geo == null) return;
      Mesh piece = null;
      if (geo is Mesh m) piece = m.DuplicateMesh();
      if (piece == null && geo is Brep br) piece = Geometry.BrepToMesh(br);
      if (piece == null && geo is Extrusion ex)
      {
        Brep exBrep = ex.ToBrep();
        if (exBrep != null) piece = Geometry.BrepToMesh(exBrep);
      }
      if (piece == null && geo is Surface su)
      {
        Brep suBrep = Brep.CreateFromSurface(su);
        if (suBrep != null) piece = Geometry.BrepToMesh(suBrep);
      }
      if (piece == null) return;  // curve/point/annotation/unsupported - no surface area
      // The identity check skips a transform pass for top-level geometry.
      if (!xform.Equals(Transform.Identity)) piece.Transform(xform);
      combined.Append(piece);
    }
  }

  /// <summary>Hand-off state for a scatter session started from the Assets library: pending block definitions
  /// and object ids, plus the temporary instances created for the session.</summary>
  public static class Welrolor_ScatterBridge
  {
    public static List<InstanceDefinition> PendingDefinitions { get; set; }
    public static List<Guid> PendingScatterObjectIds;

    /// <summary>Whether this scatter session was launched from the Assets library (block definitions, not per-object picks).</summary>
    public static bool IsLibraryModeActive => PendingDefinitions != null && PendingDefinitions.Count > 0;

    /// <summary>Temp (hidden) instances created for the scatter session; cleaned up afterwards.</summary>
    private static readonly List<Guid> _tempInstanceIds = new List<Guid>();

    /// <summary>Add one hidden temp instance of each pending block definition to the doc;
    /// returned as object refs for scatter.</summary>
    public static ObjRef[] InsertTempInstances(RhinoDoc doc)
    {
      CleanupTempInstances(doc);
      var refs = new List<ObjRef>();
      // The earlier temp instances are always removed first, even when there is nothing to insert.
      if (doc == null || PendingDefinitions == null) return refs.ToArray();
      foreach (var def in PendingDefinitions)
      {
        if (def == null || def.IsDeleted) continue;
        Guid id = doc.Objects.AddInstanceObject(def.Index, Transform.Identity);
        if (id == Guid.Empty) continue;
        // The temp instances are hidden so they serve only as scatter sources and never appear in
        // the model.
        doc.Objects.Hide(id, true);
        _tempInstanceIds.Add(id);
        refs.Add(new ObjRef(id));
      }
      return refs.ToArray();
    }

    public static void CleanupTempInstances(RhinoDoc doc)
    {
      if (doc == null) { _tempInstanceIds.Clear(); return; }
      foreach (Guid id in _tempInstanceIds)
      {
        // An id that has already been deleted or is invalid is ignored, so cleanup can run more
        // than once.
        try { RhinoObject tempObj = doc.Objects.FindId(id); if (tempObj != null) doc.Objects.Delete(tempObj, true, true); } catch { }
      }
      _tempInstanceIds.Clear();
    }
  }
}
