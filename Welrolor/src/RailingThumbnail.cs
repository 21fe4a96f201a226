/*
 * Saves a 512-pixel PNG of the given objects as seen from the active view. It hides every other
 * visible object and fits a parallel camera to the combined bounding box of the wanted objects. It
 * then switches to Rendered mode and captures the view with a transparent background. The finally
 * block restores the display mode, the projection and the hidden objects on every exit, whether
 * the call succeeds, returns early or throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Welrolor
{
    public static class RailingThumbnail
    {
        private const int Size = 512;

        public static bool Capture(RhinoDoc doc, IReadOnlyList<Guid> ids, string outputPath)
        {
            // Returns false without touching the view when any input is missing or the id list is
            // empty.
            if (doc == null || ids == null || ids.Count == 0 || string.IsNullOrEmpty(outputPath)) return false;

            var view = doc.Views.ActiveView;
            if (view == null) return false;
            var vp = view.ActiveViewport;

            // Snapshots the projection and display mode so the finally block can put them back.
            var savedVp = new Rhino.DocObjects.ViewportInfo(vp);
            var savedDisplayMode = vp.DisplayMode;

            doc.Views.RedrawEnabled = false;

            var hidden = new List<Guid>();
            var wanted = new HashSet<Guid>(ids);
            bool ok = false;
            try
            {
                // 1. Hide everything else.
                foreach (var obj in doc.Objects)
                {
                    // Objects that were already hidden are skipped, so the restore step never
                    // reveals them.
                    if (obj == null || obj.IsHidden || wanted.Contains(obj.Id)) continue;
                    if (doc.Objects.Hide(obj.Id, true)) hidden.Add(obj.Id);
                }

                // 2. Compute bbox of the captured objects.
                var union = BoundingBox.Empty;
                foreach (var id in ids)
                {
                    var rh = doc.Objects.FindId(id);
                    // Ids that are not found, or that have no geometry, contribute an empty box
                    // and are ignored.
                    var bb = rh?.Geometry?.GetBoundingBox(false) ?? BoundingBox.Empty;
                    if (bb.IsValid) union.Union(bb);
                }
                // This early return still runs the finally block.
                if (!union.IsValid) return false;

                // 3. Parallel camera looking from -X, -Y, fit to bbox with a 5% margin.
                vp.ChangeToParallelProjection(true);
                vp.SetCameraDirection(new Vector3d(-1, -1, -0.7), true);

                double diag = union.Diagonal.Length;
                // The margin is 5% of the diagonal on each side. For a diagonal of 2000 with
                // tolerance 0.01, the threshold is 1, so the box grows by 100. A near-degenerate
                // box instead grows by 1.0 unit.
                union.Inflate(diag > doc.ModelAbsoluteTolerance * 100 ? diag * 0.05 : 1.0);
                vp.ZoomBoundingBox(union);

                // Re-enable redraws so the rendered mode actually paints for the capture.
                doc.Views.RedrawEnabled = true;
                RhinoApp.RunScript("_-SetDisplayMode _Mode _Rendered _Enter", false);
                doc.Views.RedrawEnabled = false;

                var dir = Path.GetDirectoryName(outputPath);
                // Creates the output folder if it does not exist.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // 4. Capture 512x512, no axes/grid, transparent background.
                var capture = new ViewCapture
                {
                    Width              = Size,
                    Height             = Size,
                    ScaleScreenItems   = false,
                    DrawAxes           = false,
                    DrawGrid           = false,
                    DrawGridAxes       = false,
                    TransparentBackground = true
                };

                using (var bitmap = capture.CaptureToBitmap(view))
                {
                    // A null bitmap leaves ok false.
                    if (bitmap == null) return false;
                    bitmap.Save(outputPath, ImageFormat.Png);
                    ok = true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported as false.
                RhinoApp.WriteLine($"RailingThumbnail: {ex.Message}");
                ok = false;
            }
            finally
            {
                // 5. Restore.
                if (savedDisplayMode != null) vp.DisplayMode = savedDisplayMode;
                vp.SetViewProjection(savedVp, true);
                foreach (var id in hidden) doc.Objects.Show(id, true);
                doc.Views.RedrawEnabled = true;
                view.Redraw();
            }

            return ok;
        }
    }
}
