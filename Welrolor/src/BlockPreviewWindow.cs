using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI.Controls;
using Eto.Drawing;
using Eto.Forms;

namespace Welrolor
{
  public class BlockPreviewWindow : Dialog
  {
    private readonly RhinoDoc _doc;
    private readonly ViewportControl _vp;
    private Guid _viewportId = Guid.Empty;
    private readonly HashSet<Guid> _importedDefIds = new HashSet<Guid>();
    private readonly HashSet<Guid> _previewObjectIds = new HashSet<Guid>();
    private BoundingBox _previewBBox = BoundingBox.Empty;
    private readonly List<Guid> _hiddenIds = new List<Guid>();
    private bool _disposed;
    private int _drawLog;

    public BlockPreviewWindow(RhinoDoc doc, string title, string assetPath, Window owner)
    {
      _doc = doc ?? throw new ArgumentNullException(nameof(doc));

      // Capture every pre-existing object so the import's additions can be identified
      // by a snapshot diff.
      var includeSettings = new ObjectEnumeratorSettings
      {
        NormalObjects = true,
        LockedObjects = true,
        HiddenObjects = true,
        IncludeLights = true,
        IncludeGrips = false
      };
      // Locked and hidden objects are included in the snapshot, so the diff after import flags
      // only objects the import added.
      var preSet = new HashSet<Guid>(doc.Objects.GetObjectList(includeSettings).Select(o => o.Id));

      Title = title ?? "Preview";
      Resizable = true;
      Topmost = true;
      ShowInTaskbar = false;
      ClientSize = new Size(600, 600);
      Owner = owner;

      _vp = new ViewportControl();
      _vp.Width = 500;
      _vp.Height = 500;

      // At this point _previewBBox is still empty. The zoom here only sets up the initial camera;
      // real framing happens after import and again in OnShown.
      ConfigureViewport();

      // Snapshot BEFORE import so we can distinguish new defs / objects afterwards.
      var preDefIds = new HashSet<Guid>();
      foreach (var d in doc.InstanceDefinitions)
        if (d != null && !d.IsDeleted) preDefIds.Add(d.Id);

      // A quote inside the path would end the quoted argument and inject further macro input.
      if (assetPath == null || assetPath.IndexOf('"') < 0)
        RhinoApp.RunScript($"-_Import \"{assetPath}\" _Enter", echo: false);

      // Deselect any objects that the script import may have left selected, so the
      // preview drawing code doesn't need to suppress them.
      doc.Objects.UnselectAll();
      doc.Views.Redraw();

      // Track only the NEW instance definitions so we can delete them on close.
      foreach (var d in doc.InstanceDefinitions)
      {
        if (d != null && !d.IsDeleted && !preDefIds.Contains(d.Id))
          _importedDefIds.Add(d.Id);
      }

      // Identify the import's added instances by subtracting the pre-snapshot from
      // the post-enumeration. Added objects that are not instances are deleted.
      var frameInstances = new System.Collections.Generic.List<InstanceObject>();
      int frameLogged = 0;
      foreach (var rec in doc.Objects)
      {
        // Anything missing from the pre-import snapshot is new. Objects that are not block
        // instances are removed immediately, so only block instances stay in the document for the
        // preview.
        if (!preSet.Contains(rec.Id))
        {
          frameLogged++;
          var io = rec as InstanceObject;
          if (io != null)
            frameInstances.Add(io);
          else
            doc.Objects.Delete(rec.Id, quiet: true);
        }
      }
      if (frameInstances.Count == 0)
      { throw new InvalidOperationException("Preview: no block instance found in asset."); }

      // Find the bounding box of the preview geometry and collect the set of
      // objects we want the viewport to draw; everything else is hidden below.
      var bbox = BoundingBox.Empty;
      foreach (var inst in frameInstances)
      {
        _previewObjectIds.Add(inst.Id);
        // Nested definitions are walked recursively. The visited set stops cycles and repeated
        // descent into shared nested blocks.
        CollectMemberIds(inst.InstanceDefinition, _previewObjectIds, new HashSet<Guid>());
        var ibox = inst.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
        if (ibox.IsValid)
          bbox.Union(ibox);
      }

      _previewBBox = bbox;

      // Filter draws so the preview objects only appear in the preview viewport.
      DisplayPipeline.PreDrawObject += OnPreDrawObject;
      // Until this id is set, the draw filter treats every viewport as a user viewport and
      // suppresses the preview objects everywhere.
      _viewportId = _vp.Viewport.Id;

      // Isolate the preview: hide every visible object that isn't part of the
      // block under preview.
      IsolateScene();

      // Zoom to the preview geometry with a small amount of padding.
      if (_previewBBox.IsValid)
      {
        var paddedBBox = _previewBBox;
        // Padding is 10% of the diagonal, so a 50-unit diagonal grows by 5 units on every side.
        paddedBBox.Inflate(paddedBBox.Diagonal.Length * 0.1);
        _vp.Viewport.ZoomBoundingBox(paddedBBox);
      }

      _vp.Invalidate();

      Closed += OnClosed;

      var layout = new DynamicLayout();
      layout.Add(_vp, yscale: true);
      Content = layout;
      Shown += OnShown;
    }

    private void OnShown(object sender, EventArgs e)
    {
      // Refresh _viewportId once the window is visible and re-frame the preview
      // geometry.
      _viewportId = _vp.Viewport.Id;

      if (_previewBBox.IsValid)
      {
        var paddedBBox = _previewBBox;
        paddedBBox.Inflate(paddedBBox.Diagonal.Length * 0.1);
        _vp.Viewport.ZoomBoundingBox(paddedBBox);
      }

      _vp.Invalidate();
    }

    private void ConfigureViewport()
    {
      var vp = _vp.Viewport;
      vp.ChangeToPerspectiveProjection(true, 50.0);
      // Same camera direction as the icon capture.
      vp.SetCameraDirection(new Vector3d(-1.0, -1.0, -0.7), true);

      var shadedMode = DisplayModeDescription.FindByName("Shaded");
      if (shadedMode != null)
        vp.DisplayMode = shadedMode;

      vp.ConstructionGridVisible = true;

      // Aim at the origin and frame the current preview bounding box.
      vp.SetCameraTarget(new Point3d(0, 0, 0), true);
      _vp.Viewport.ZoomBoundingBox(_previewBBox);
      _vp.Invalidate();
    }

    private void IsolateScene()
    {
      try
      {
        _doc.Views.RedrawEnabled = false;

        // Hide every visible object that isn't the block being previewed.
        foreach (var ro in _doc.Objects)
        {
          if (ro == null || ro.IsDeleted) continue;
          if (_previewObjectIds.Contains(ro.Id)) continue;
          // Objects that are already invisible are skipped, so RestoreScene does not show anything
          // the user had hidden.
          if (!ro.Visible) continue;
          if (_doc.Objects.Hide(ro.Id, true))
            _hiddenIds.Add(ro.Id);
        }
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"Preview isolate failed: {ex.Message}");
      }
      finally
      {
        _doc.Views.RedrawEnabled = true;
      }
    }

    private void RestoreScene()
    {
      try
      {
        _doc.Views.RedrawEnabled = false;
        foreach (var id in _hiddenIds)
        {
          // Each Show is isolated, so one failing id, for example an object deleted meanwhile,
          // does not stop the rest from being shown.
          try { _doc.Objects.Show(id, true); } catch { }
        }
        _hiddenIds.Clear();
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"Preview restore failed: {ex.Message}");
      }
      finally
      {
        _doc.Views.RedrawEnabled = true;
      }
    }

    private void OnPreDrawObject(object sender, DrawObjectEventArgs e)
    {
      if (_disposed) return;
      var o = e?.Display;
      if (o?.Viewport == null || e.RhinoObject == null) return;

      // Once we have the viewport's ID, lock the draw filter to portrayer viewport only.
      bool isPortrayerViewport = _viewportId != Guid.Empty
        && e.Display.Viewport.Id == _viewportId;
      bool isPreviewObject = _previewObjectIds.Contains(e.RhinoObject.Id);

      // In the portrayer viewport draw only the preview objects; in every other
      // viewport suppress them so they don't pollute the user's views.
      if (isPortrayerViewport)
      {
        e.DrawObject = isPreviewObject;
        return;
      }

      if (isPreviewObject)
      {
        e.DrawObject = false;
        return;
      }
    }

    private static void CollectMemberIds(InstanceDefinition def, HashSet<Guid> set, HashSet<Guid> visited)
    {
      // A definition already in visited returns at once, which guarantees recursion ends on cyclic
      // or shared nesting.
      if (def == null || !visited.Add(def.Id)) return;
      foreach (var obj in def.GetObjects())
      {
        if (obj == null) continue;
        set.Add(obj.Id);
        if (obj is InstanceObject io && io.InstanceDefinition != null)
          CollectMemberIds(io.InstanceDefinition, set, visited);
      }
    }

    private void OnClosed(object sender, EventArgs e)
    {
      if (_disposed) return;
      // Setting _disposed first makes repeated Closed events return early and stops the draw
      // handler from acting during teardown.
      _disposed = true;

      // Unhook the filter first so nothing paints while we're tearing down the doc.
      DisplayPipeline.PreDrawObject -= OnPreDrawObject;

      // Objects are shown again before the preview instances are deleted. The ids in _hiddenIds
      // never include preview objects, so the two steps do not overlap.
      RestoreScene();

      foreach (var id in _previewObjectIds)
      {
        try { _doc.Objects.Delete(id, true); } catch { }
      }
      _previewObjectIds.Clear();

      foreach (var id in _importedDefIds)
      {
        try
        {
          var def = _doc.InstanceDefinitions.FindId(id);
          // A definition is deleted only once it has no remaining references. One still placed
          // elsewhere in the document is kept.
          if (def != null && !def.IsDeleted && def.GetReferences(0).Length == 0)
            _doc.InstanceDefinitions.Delete(def.Index, true, true);
        }
        catch { }
      }
      _importedDefIds.Clear();

      // Close any stray "Custom view" windows the import may have left behind.
      foreach (var view in _doc.Views.ToList())
      {
        if (view == null) continue;
        var name = view.ActiveViewport?.Name ?? view.MainViewport?.Name;
        // Only views whose viewport is named exactly "Custom view" are closed; all other views are
        // left open.
        if (name != "Custom view") continue;
        try { view.Close(); } catch { }
      }

      try
      {
        _vp?.Dispose();
      }
      catch { }

      _doc.Views.Redraw();
    }
  }
}
