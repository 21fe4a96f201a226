using System;
using System.Collections.Generic;
using System.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;

namespace Welrolor
{
  /// <summary>
  /// Headless block-icon renderer. Given a definition already imported into the document,
  /// inserts one instance at the origin, auto-frames it via bounding box (no fixed camera),
  /// switches the viewport to "Rendered", captures the viewport to a transparent PNG via
  /// Rhino.Display.ViewCapture, and restores the viewport (display mode + projection + camera)
  /// and re-enables redraw. The inserted instance is removed and hidden objects are shown again.
  /// </summary>
  public static class BlockCapture
  {
    // Default output size in pixels.
    private const int DefaultWidth = 512;
    private const int DefaultHeight = 512;

    /// <summary>
    /// Renders the imported definition to <paramref name="outputPath"/> (PNG, transparent
    /// background). Returns true on success. On any failure returns false and leaves the document
    /// and viewport restored.
    /// </summary>
    public static bool CaptureBlockDefinition(
      RhinoDoc doc,
      InstanceDefinition def,
      string outputPath,
      int width = DefaultWidth,
      int height = DefaultHeight)
    {
      if (doc == null) return false;
      if (def == null || def.IsDeleted) return false;
      if (string.IsNullOrEmpty(outputPath)) return false;

      RhinoView view = doc.Views.ActiveView;
      if (view == null)
      {
        RhinoApp.WriteLine("BlockCapture: no active view.");
        return false;
      }
      RhinoViewport viewport = view.ActiveViewport;

      // ----- save state for the restore path ----------------------------------------
      ViewportInfo savedViewportInfo = new ViewportInfo(viewport);
      DisplayModeDescription savedDisplayMode = viewport.DisplayMode;
      // Redraw stays off while objects are hidden, the instance is inserted and the camera moves,
      // so the user never sees the intermediate states. The finally block always turns it back on.
      doc.Views.RedrawEnabled = false;

      // We must not leave the just-inserted instance in the user's doc longer than needed.
      // Hidden-everything-else + insert at origin + zoom-all-selected is enough to capture the
      // block. We track the inserted GUID so we can delete it afterwards.
      List<Guid> hiddenIds = new List<Guid>();
      Guid insertedId = Guid.Empty;
      bool success = false;

      try
      {
        // Hide all other visible objects so the capture shows only the block. Track them so
        // we can re-show only the ones we hid.
        foreach (var ro in doc.Objects)
        {
          if (ro == null) continue;
          if (ro.IsHidden) continue;
          // Only ids whose Hide call succeeded are recorded, so the restore step shows exactly
          // these and never reveals objects the user had hidden already.
          if (doc.Objects.Hide(ro.Id, true))
            hiddenIds.Add(ro.Id);
        }

        // Insert one instance at origin. Identity xform = origin insert; no camera/bbox needed
        // for the insert itself; auto-frame handles the camera below.
        insertedId = doc.Objects.AddInstanceObject(def.Index, Transform.Identity);
        if (insertedId == Guid.Empty)
        {
          RhinoApp.WriteLine($"BlockCapture: failed to insert definition '{def.Name}'.");
          return false;
        }

        // Auto-frame: zoom to extents of JUST the inserted object. No fixed camera.
        // bbox could be invalid if the def is empty; bail.
        RhinoObject inst = doc.Objects.Find(insertedId);
        if (inst == null) return false;
        // An instance with an empty definition gives an invalid box, and the capture stops here
        // rather than framing nothing.
        var bbox = inst.Geometry.GetBoundingBox(false);
        if (!bbox.IsValid)
        {
          RhinoApp.WriteLine($"BlockCapture: definition '{def.Name}' has no valid geometry.");
          return false;
        }

        // Flat isometric capture.
        viewport.ChangeToParallelProjection(true);
        viewport.SetCameraDirection(new Vector3d(-1, -1, -0.7), true);

        double diag = bbox.Diagonal.Length;
        // Padding is 5% of the diagonal unless the box is within 100 tolerances of zero size,
        // where a fixed 1.0 is used instead. A 200-unit diagonal gets 10 units of padding.
        double pad = diag > doc.ModelAbsoluteTolerance * 100.0 ? diag * 0.05 : 1.0;
        bbox.Inflate(pad);
        viewport.ZoomBoundingBox(bbox);

        // Switch to the Rendered display mode via the command macro.
        // If it fails, capture in whatever mode the viewport had.
        doc.Views.RedrawEnabled = true;
        bool dmOk = RhinoApp.RunScript("_-SetDisplayMode _Mode _Rendered _Enter", echo: false);
        doc.Views.RedrawEnabled = false;

        if (!dmOk)
          RhinoApp.WriteLine($"BlockCapture: SetDisplayMode failed for '{def.Name}'; capturing in current mode.");

        // ----- capture ------------------------------------------------------------------
        // ViewCapture returns a new Bitmap; it is disposed after saving.
        string outDir = Path.GetDirectoryName(outputPath);
        // A bare file name has no directory part, so no folder is created and the save goes to the
        // current directory.
        if (!string.IsNullOrEmpty(outDir))
          Directory.CreateDirectory(outDir);

        using (var bitmap = new ViewCapture
        {
          Width = width,
          Height = height,
          ScaleScreenItems = false,
          DrawAxes = false,
          DrawGrid = false,
          DrawGridAxes = false,
          TransparentBackground = true,
        }.CaptureToBitmap(view))
        {
          if (bitmap == null)
          {
            RhinoApp.WriteLine($"BlockCapture: capture returned null for '{def.Name}'.");
            return false;
          }
          bitmap.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
          success = true;
        }
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"BlockCapture: exception capturing '{def?.Name}': {ex.Message}");
        success = false;
      }
      finally
      {
        // ----- restore ----------------------------------------------------------------
        // Delete the inserted instance.
        if (insertedId != Guid.Empty)
        {
          // Deleting runs before the hidden objects are shown again, so the temporary instance
          // never appears among the user's objects.
          doc.Objects.Delete(insertedId, quiet: true);
        }

        // Restore display mode + projection + camera.
        if (savedDisplayMode != null)
          viewport.DisplayMode = savedDisplayMode;
        // The projection is restored after the display mode so the saved camera is the last thing
        // applied to the viewport.
        viewport.SetViewProjection(savedViewportInfo, propagate: true);

        // Show the objects we hid.
        foreach (var id in hiddenIds)
          doc.Objects.Show(id, true);

        // Re-enable redraw.
        doc.Views.RedrawEnabled = true;
        view.Redraw();
      }

      return success;
    }
  }
}
