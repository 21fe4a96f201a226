using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using UI;

namespace Welrolor
{
    /// <summary>
    /// Transient 3D preview for a layout preset: the preset's breps are added to an
    /// isolated scene (every other visible object hidden) and displayed by a small
    /// viewport zoomed to their extents.
    /// </summary>
    public class SizablePreviewWindow : Dialog
	{
		// Caps the number of breps an array may produce in the preview.
		private const int PreviewBrepBudget = 400;

		private readonly RhinoDoc _doc;
		private readonly ViewportControl _vp;
		private readonly Action<bool> _setDocGuard;
		/// <summary>
		/// Ids of the breps this dialog added to the document; they are drawn only in its own
		/// viewport and deleted when the dialog closes.
		/// </summary>
		private readonly HashSet<Guid> _previewObjectIds = new HashSet<Guid>();
		/// <summary>
		/// Only objects this dialog hid itself, so closing never unhides objects the user had
		/// already hidden.
		/// </summary>
		private readonly List<Guid> _hiddenIds = new List<Guid>();

		// Captured once the viewport control exists. Used to gate PreDrawObject: the
		// "preview objects visible" override must ONLY apply in our viewport, otherwise
		// other Rhino viewports would also show them.
		private Guid _viewportId = Guid.Empty;

		private BoundingBox _previewBBox = BoundingBox.Empty;
		private bool _disposed;

		public SizablePreviewWindow(RhinoDoc doc, string title, SizablePreset preset, Action<bool> setDocGuard = null)
		{
			_doc = doc ?? throw new ArgumentNullException(nameof(doc));
			if (preset is null) throw new ArgumentNullException(nameof(preset));
			_setDocGuard = setDocGuard;

			Title = title ?? "Preview";
			Resizable = true;
			Topmost = true;
			ShowInTaskbar = false;
			ClientSize = new Size(600, 600);

			_vp = new ViewportControl { Width = 500, Height = 500 };
			ConfigureViewport();

			// The guard is raised before any document changes and lowered on every exit path,
			// including a failed constructor.
			_setDocGuard?.Invoke(true);

			try
			{
				// A straight guide curve along world X; the template runs on it
				// as in a real build.
				var guide = BuildGuideCurve(preset);
				// BuildPreviewBreps normalises and moves the preset's own arrays, so the preset is
				// changed by opening a preview.
				var breps = BuildPreviewBreps(preset, guide);
				if (breps.Count == 0)
					throw new InvalidOperationException("Preview: the template produced no geometry.");

				var bbox = BoundingBox.Empty;
				foreach (var b in breps)
				{
					var id = doc.Objects.AddBrep(b);
					// A failed add is skipped; the bounding box only covers breps that actually
					// entered the document.
					if (id == Guid.Empty) continue;
					_previewObjectIds.Add(id);
					var b2 = b.GetBoundingBox(accurate: false);
					if (b2.IsValid) bbox.Union(b2);
				}
				_previewBBox = bbox;
			}
			catch
			{
				// The scene is not yet isolated here, so restoring is a no-op; what matters is
				// removing the breps already added.
				RestoreScene();
				CleanupObjects();
				_setDocGuard?.Invoke(false);
				throw;
			}

			// Subscribed only after construction succeeded, so a failed constructor leaves no
			// global handler behind.
			Rhino.Display.DisplayPipeline.PreDrawObject += OnPreDrawObject;
			_viewportId = _vp.Viewport.Id;

			IsolateScene();
			ZoomToPreview();
			_vp.Invalidate();

			Closed += OnClosed;
			Shown += OnShown;

			var layout = new DynamicLayout();
			layout.Add(_vp, null, true);
			Content = layout;
		}

		// Straight guide along world X: at least 3 m, six times the largest array
		// spacing and three times the longest sweep profile diagonal - in model units.
		private static LineCurve BuildGuideCurve(SizablePreset preset)
		{
			double maxSpacingM = preset.Arrays.OfType<SizableArray>()
				.Select(a => a?.Spacing?.CurrentValue ?? 0.0).DefaultIfEmpty(0.0).Max();
			// Longest profile's diagonal (in metres).
			var sweeps = preset.Sweeps;
			double profileLenM = 0.0;
			foreach (var sw in sweeps.OfType<SizableSweep>())
			{
				var bb = sw?.ProfileCurve?.GetBoundingBox(false) ?? BoundingBox.Empty;
				if (bb.IsValid)
				{
					Units.ConvertUnit(bb.Diagonal.Length, Runtime.DocumentUnit.Unit, Unit.m, out double d);
					if (d > profileLenM) profileLenM = d;
				}
			}
			Units.ConvertUnit(Math.Max(Math.Max(3.0, maxSpacingM * 6.0), profileLenM * 3.0), Unit.m,
				Runtime.DocumentUnit.Unit, out double guideLen);
			return new LineCurve(Point3d.Origin, new Point3d(guideLen, 0.0, 0.0));
		}

		// Horizontal plane at the curve start, X along the projected start tangent.
		private static Plane CurveStartPlane(Curve c)
		{
			if (c is null) return Plane.WorldXY;
			var t = c.TangentAt(c.Domain.Min);
			var xAxis = new Vector3d(t.X, t.Y, 0.0);
			// Unitize fails for a vertical tangent, so world X is used instead.
			if (!xAxis.Unitize()) xAxis = Vector3d.XAxis;
			var yAxis = Vector3d.CrossProduct(Vector3d.ZAxis, xAxis);
			return new Plane(c.PointAtStart, xAxis, yAxis);
		}

		/// <summary>
		/// Builds the template's breps on the guide like a real builder run:
		/// normalize the direction, orient array refs to the curve start plane,
		/// then execute every visible array and sweep.
		/// </summary>
		private static List<Brep> BuildPreviewBreps(SizablePreset preset, Curve guide)
		{
			var breps = new List<Brep>();
			SizableGuideNormalize.Apply(preset, guide);

			var curveStartPlane = CurveStartPlane(guide);
			var arrays = preset.Arrays.OfType<SizableArray>()
				.Where(a => a?.ArrayBreps != null && a.ArrayBreps.Count > 0).ToList();
			if (arrays.Count > 0)
			{
				// A single transform taken from the first array's base plane is applied to all
				// arrays, keeping their relative placement.
				var basePlane = arrays[0].BaseOrientationPlane(arrays[0].BasePoint);
				var transform = Transform.PlaneToPlane(basePlane, curveStartPlane);
				foreach (var array in arrays)
				{
					var moved = new List<Brep>();
					foreach (var brep in array.ArrayBreps)
					{
						if (brep is null) continue;
						var copy = brep.DuplicateBrep();
						copy.Transform(transform);
						moved.Add(copy);
					}
					if (moved.Count == 0) continue;
					// The base point and axis are moved together with the breps so later placement
					// stays consistent.
					array.BasePoint = transform * array.BasePoint;
					array.BaseXAxis = curveStartPlane.XAxis;
					array.ArrayBreps = moved;
				}
			}

			foreach (var array in preset.Arrays.OfType<SizableArray>())
			{
				if (array is null || (array.Visible != null && !array.Visible.Active)) continue;
				// A failing element is logged and skipped so the rest of the preview still builds.
				try { breps.AddRange(array.ExecuteArray(guide, PreviewBrepBudget) ?? new List<Brep>()); }
				catch (Exception e) { RhinoApp.WriteLine($"Preview array failed: {e.Message}"); }
			}
			foreach (var sweep in preset.Sweeps.OfType<SizableSweep>())
			{
				if (sweep is null || (sweep.Visible != null && !sweep.Visible.Active)) continue;
				try { breps.AddRange((sweep.ExecuteSweep(guide) ?? new List<Brep>()).Where(b => b != null)); }
				catch (Exception e) { RhinoApp.WriteLine($"Preview sweep failed: {e.Message}"); }
			}
			return breps.Where(b => b != null).ToList();
		}

		private void ConfigureViewport()
		{
			var vp = _vp.Viewport;
			vp.ChangeToPerspectiveProjection(true, 50);
			vp.SetCameraDirection(new Vector3d(-1.0, -1.0, -0.7), true);
			var shaded = DisplayModeDescription.FindByName("Shaded");
			if (shaded != null) vp.DisplayMode = shaded;
			vp.ConstructionGridVisible = true;
			vp.SetCameraTarget(Point3d.Origin, true);
		}
		private void ZoomToPreview()
		{
			if (!_previewBBox.IsValid) return;
			var b = _previewBBox;
			b.Inflate(b.Diagonal.Length * 0.1);
			_vp.Viewport.ZoomBoundingBox(b);
		}
		private void OnShown(object sender, EventArgs e)
		{
			// The id is read again once shown, in case the native viewport changed when the
			// control was realised.
			_viewportId = _vp.Viewport.Id;
			ZoomToPreview();
			_vp.Invalidate();
		}
		private void OnPreDrawObject(object sender, DrawObjectEventArgs e)
		{
			if (_disposed || e?.Display?.Viewport == null || e.RhinoObject == null)
				return;

			bool isOurViewport = _viewportId != Guid.Empty
				&& e.Display.Viewport.Id == _viewportId;
			bool isPreviewObject = _previewObjectIds.Contains(e.RhinoObject.Id);

			// In this viewport only preview objects draw; in every other viewport preview objects
			// are suppressed.
			if (isOurViewport)
			{
				// Only our viewport gets the preview-only visibility override.
				e.DrawObject = isPreviewObject;
			}
			else if (isPreviewObject)
			{
				e.DrawObject = false;
			}
		}
		private void IsolateScene()
		{
			try
			{
				// Redraw is turned off while hiding many objects and always turned back on in
				// finally.
				_doc.Views.RedrawEnabled = false;
				foreach (var obj in _doc.Objects)
				{
					if (obj == null || obj.IsDeleted) continue;
					if (_previewObjectIds.Contains(obj.Id)) continue;
					if (!obj.Visible) continue;
					if (_doc.Objects.Hide(obj.Id, ignoreLayerMode: true))
						_hiddenIds.Add(obj.Id);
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
					try { _doc.Objects.Show(id, ignoreLayerMode: true); }
					catch { /* object may have been deleted externally */ }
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
		private void CleanupObjects()
		{
			foreach (var id in _previewObjectIds)
			{
				try { _doc.Objects.Delete(id, true); }
				catch { /* already removed */ }
			}
			_previewObjectIds.Clear();
		}
		private void OnClosed(object sender, EventArgs e)
		{
			// Close can fire more than once; the flag keeps cleanup to a single run and also stops
			// OnPreDrawObject.
			if (_disposed) return;
			_disposed = true;
			Rhino.Display.DisplayPipeline.PreDrawObject -= OnPreDrawObject;
			// Reverse order of setup: restore visibility first (so that the document is
			// back to normal before we delete helpers), then remove our preview objects.
			RestoreScene();
			// Visibility is restored before the preview objects are deleted.
			CleanupObjects();
			_setDocGuard?.Invoke(false);

			// Close any view whose viewport is named "Custom view".
			foreach (var view in _doc.Views.ToList())
			{
				if (view is null) continue;
				var viewportName = view.ActiveViewport?.Name ?? view.MainViewport?.Name;

				// Matches by viewport name, so any view named "Custom view" is closed, including
				// ones this dialog did not open.
				if (viewportName == "Custom view")
				{
					try { view.Close(); }
					catch { /* may already be disposed */ }
				}
			}
			try { _vp?.Dispose(); }
			catch { /* ignore */ }
			_doc.Views.Redraw();
		}
	}
}
