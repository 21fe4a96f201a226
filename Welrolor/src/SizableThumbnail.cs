using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Welrolor;

/// <summary>
/// Captures a template card thumbnail with plain Rhino SDK calls.
/// Isolates the template's objects (passed in, already in the doc) by hiding
/// every other object, frames them parallel-projection in the active view,
/// then restores display mode, camera, object visibility and redraw.
/// Returns false on any failure.
/// </summary>
public static class SizableThumbnail
{
    /// <summary>
    /// Output images are square, Size by Size pixels.
    /// </summary>
    const int Size = 512;

    public static bool Capture(RhinoDoc doc, IReadOnlyList<Guid> ids, string outputPath, Vector3d? cameraDirection = null, Vector3d? cameraUp = null)
    {
        if (doc == null || ids == null || ids.Count == 0 || string.IsNullOrEmpty(outputPath))
            return false;

        var view = doc.Views.ActiveView;
        if (view == null)
            return false;

        var vp = view.ActiveViewport;
        var savedInfo = new ViewportInfo(vp);
        var savedDisplay = vp.DisplayMode;
        // Only objects hidden here are recorded, so objects that were already hidden stay hidden
        // after restore.
        var hidden = new List<Guid>();
        var keep = new HashSet<Guid>(ids);
        bool ok = false;

        // Redraw stays off so the hide and camera changes are not drawn while they happen.
        doc.Views.RedrawEnabled = false;
        try
        {
            // isolate the preview: hide everything except the given objects
            foreach (var obj in doc.Objects)
            {
                if (obj == null || obj.IsHidden || keep.Contains(obj.Id))
                    continue;
                if (doc.Objects.Hide(obj.Id, true))
                    hidden.Add(obj.Id);
            }

            var bbox = BoundingBox.Empty;
            foreach (var id in ids)
            {
                var box = doc.Objects.FindId(id)?.Geometry?.GetBoundingBox(false) ?? BoundingBox.Empty;
                if (box.IsValid) bbox.Union(box);
            }
            // Returning inside try still runs finally, which restores the view.
            if (!bbox.IsValid)
                return false;

            // default iso framing (-1,-1,-0.7)
            vp.ChangeToParallelProjection(true);
            var dir = cameraDirection ?? new Vector3d(-1, -1, -0.7);
            // An invalid or near-zero direction falls back to the default iso direction.
            if (!dir.IsValid || dir.IsTiny()) dir = new Vector3d(-1, -1, -0.7);
            vp.SetCameraDirection(dir, true);
            // explicit up keeps the second iso angle consistent across cards
            if (cameraUp.HasValue && cameraUp.Value.IsValid && !cameraUp.Value.IsTiny())
            {
                try { vp.CameraUp = cameraUp.Value; } catch { }
            }
            double diag = bbox.Diagonal.Length;
            // Padding is 5% of the diagonal, for example a diagonal of 200 gives 10. Boxes no
            // larger than 100 times the tolerance get a fixed pad of 1.0.
            double pad = diag > doc.ModelAbsoluteTolerance * 100
                ? diag * 0.05
                : 1.0;
            bbox.Inflate(pad);
            vp.ZoomBoundingBox(bbox);

            // switch to the Rendered display mode for the preview
            doc.Views.RedrawEnabled = true;
            RhinoApp.RunScript("_-SetDisplayMode _Mode _Rendered _Enter", false);

            doc.Views.RedrawEnabled = false;
            var dir2 = Path.GetDirectoryName(outputPath);
            // GetDirectoryName is empty for a bare file name, so there is no directory to create.
            if (!string.IsNullOrEmpty(dir2))
                Directory.CreateDirectory(dir2);

            var capture = new ViewCapture
            {
                Width = Size,
                Height = Size,
                ScaleScreenItems = false,
                DrawAxes = false,
                DrawGrid = false,
                DrawGridAxes = false,
                TransparentBackground = true
            };
            using (var bitmap = capture.CaptureToBitmap(view) as Bitmap)
            {
                // A capture that is not a Bitmap yields false.
                if (bitmap == null) return false;
                bitmap.Save(outputPath, ImageFormat.Png);
                ok = true;
            }
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("SizableThumbnail: " + ex.Message);
            ok = false;
        }
        finally
        {
            // restore everything we touched
            if (savedDisplay != null)
                vp.DisplayMode = savedDisplay;
            vp.SetViewProjection(savedInfo, true);
            foreach (var id in hidden)
                doc.Objects.Show(id, true);
            doc.Views.RedrawEnabled = true;
            view.Redraw();
        }

        return ok;
    }
}
