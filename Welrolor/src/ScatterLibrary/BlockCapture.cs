using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Welrolor.ScatterLibrary
{
  /// <summary>
  /// Captures per-block thumbnail images for the scatter library.
  /// </summary>
  public static class BlockCapture
  {
    /// <summary>
    /// Thumbnails default to a 512x512 square; callers may pass any other size.
    /// </summary>
    private const int DefaultWidth = 512;
    private const int DefaultHeight = 512;

    /// <summary>
    /// Captures a thumbnail for a single block definition. MUST be called on the Rhino UI thread.
    /// </summary>
    public static bool CaptureBlockDefinition(
      RhinoDoc doc,
      InstanceDefinition def,
      string outputPath,
      int width = DefaultWidth,
      int height = DefaultHeight)
    {
      // A false return before the try block leaves the document and viewport untouched, so nothing
      // needs restoring.
      if (doc == null)
        return false;
      if (def == null || def.IsDeleted)
        return false;
      if (string.IsNullOrEmpty(outputPath))
        return false;

      var view = doc.Views.ActiveView;
      if (view == null)
      {
        Rhino.RhinoApp.WriteLine("BlockCapture: no active view.");
        return false;
      }
      // Only the active viewport is reframed and captured, and it is restored in the finally
      // block.
      var viewport = view.ActiveViewport;

      // Save viewport state for restore.
      var savedViewportInfo = new ViewportInfo(viewport);
      var savedDisplayMode = viewport.DisplayMode;

      // Disable redraw + hide all other top-level objects.
      doc.Views.RedrawEnabled = false;
      // Only objects this method hid itself are recorded, so objects the user had already hidden
      // stay hidden after the restore.
      var hiddenIds = new List<Guid>();
      // This stays Guid.Empty until an instance exists, so the finally block deletes only an
      // object this call created.
      Guid instanceId = Guid.Empty;
      bool success = false;

      try
      {
        // Hide all currently-visible document objects, remember which we hid.
        foreach (var rhObj in doc.Objects)
        {
          if (rhObj == null)
            continue;
          if (rhObj.IsHidden)
            continue;
          // Ids are recorded only when Hide succeeds, so Show is never called on an object that
          // was never hidden.
          if (doc.Objects.Hide(rhObj.Id, true))
            hiddenIds.Add(rhObj.Id);
        }

        // Insert the definition at the world origin with identity transform.
        instanceId = doc.Objects.AddInstanceObject(def.Index, Transform.Identity);
        if (instanceId == Guid.Empty)
        {
          Rhino.RhinoApp.WriteLine($"BlockCapture: failed to insert definition '{def.Name}'.");
          return false;
        }

        // Find the inserted instance object.
        var instanceObj = doc.Objects.Find(instanceId);
        if (instanceObj == null)
          return false;

        // Compute bounding box of the instance in world coordinates.
        var bbox = instanceObj.Geometry.GetBoundingBox(accurate: false);
        if (!bbox.IsValid)
        {
          Rhino.RhinoApp.WriteLine($"BlockCapture: definition '{def.Name}' has no valid geometry.");
          return false;
        }

        // Orient camera: isometric parallel projection.
        viewport.ChangeToParallelProjection(true);
        // The camera looks along (-1,-1,-0.7), from the +X,+Y side and slightly above, so every
        // thumbnail shares one angle.
        viewport.SetCameraDirection(new Vector3d(-1, -1, -0.7), true);

        // Zoom to the instance bounding box with a small inflation.
        var diag = bbox.Diagonal.Length;
        // The margin is 5% of the diagonal, so a 20-unit diagonal gets 1 unit on each side. A
        // near-degenerate box (diagonal at most 100x tolerance) gets a fixed 1-unit margin so the
        // zoom never collapses to nothing.
        var inflate = (diag > doc.ModelAbsoluteTolerance * 100.0) ? (diag * 0.05) : 1.0;
        bbox.Inflate(inflate);
        viewport.ZoomBoundingBox(bbox);

        // Re-enable redraw temporarily so display-mode command and capture can render.
        doc.Views.RedrawEnabled = true;

        // Apply rendered display mode.
        bool modeOk = RhinoApp.RunScript("_-SetDisplayMode _Mode _Rendered _Enter", false);

        // Disable redraw again before capture so other scene instances don't render.
        doc.Views.RedrawEnabled = false;

        // If display mode change failed, continue anyway - capture will use current mode.
        if (!modeOk)
        {
          Rhino.RhinoApp.WriteLine($"BlockCapture: SetDisplayMode failed for '{def.Name}'; capturing in current mode.");
        }

        // Ensure output directory exists.
        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(dir))
          Directory.CreateDirectory(dir);

        // Capture.
        var cap = new ViewCapture
        {
          Width = width,
          Height = height,
          ScaleScreenItems = false,
          DrawAxes = false,
          DrawGrid = false,
          DrawGridAxes = false,
          TransparentBackground = true,
        };

        // The bitmap is disposed when this block exits, so the PNG must be written inside it.
        using (var bmp = cap.CaptureToBitmap(view))
        {
          if (bmp == null)
          {
            Rhino.RhinoApp.WriteLine($"BlockCapture: capture returned null for '{def.Name}'.");
            return false;
          }
          bmp.Save(outputPath, ImageFormat.Png);
          success = true;
        }
      }
      catch (Exception ex)
      {
        Rhino.RhinoApp.WriteLine($"BlockCapture: exception capturing '{def?.Name}': {ex.Message}");
        success = false;
      }
      finally
      {
        // Restore: delete the temporary instance, restore visibility, restore viewport, re-enable redraw.
        if (instanceId != Guid.Empty)
        {
          doc.Objects.Delete(instanceId, true);
        }

        // The display mode is put back before the projection so the saved camera is applied last.
        if (savedDisplayMode != null)
          viewport.DisplayMode = savedDisplayMode;
        // A redraw is skipped here because redraw is enabled again, with one explicit redraw, at
        // the end.
        viewport.SetViewProjection(savedViewportInfo, true);

        foreach (var id in hiddenIds)
        {
          doc.Objects.Show(id, true);
        }

        // Redraw is turned back on on every path, including early returns and exceptions;
        // otherwise the views would stay frozen.
        doc.Views.RedrawEnabled = true;
        view.Redraw();
      }

      return success;
    }
  }
}
