using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace Welrolor;

/// <summary>
/// Renders preview balls for render materials — one sphere with the material assigned, and the
/// active view captured to a PNG with a transparent background. The capture runs in the Rendered
/// display mode; the viewport is restored afterwards.
/// </summary>
public static class MaterialThumbnail
{
	/// <summary>World-space ball radius before unit scaling.</summary>
	private const double BallRadiusMeters = 0.5;

	/// <summary>World-space size one texture repeat covers, before unit scaling.</summary>
	private const double TextureTileMeters = 1.0;

	/// <summary>Capture at twice the saved size, then scale back down.</summary>
	private const int Supersample = 2;

	/// <summary>
	/// Captures a thumbnail for each (material, output path) job: add a sphere, assign the material,
	/// capture, delete the sphere. The previous viewport and the hidden objects are restored at the
	/// end. Returns the number of files written.
	/// </summary>
	public static int Capture(RhinoDoc doc, IList<(RenderMaterial Material, string OutputPath)> jobs, int size = 512)
	{
		if (doc == null || jobs == null || jobs.Count == 0)
			return 0;

		RhinoView view = doc.Views.ActiveView;
		if (view == null)
		{
			RhinoApp.WriteLine("MaterialThumbnail: no active view.");
			return 0;
		}

		RhinoViewport viewport = view.ActiveViewport;
		var savedCamera = new ViewportInfo(viewport);
		DisplayModeDescription savedMode = viewport.DisplayMode;

		// Redraw stays off through the hiding and ball work so the scene doesn't flicker; it is
		// only turned on for the display-mode switch and in the finally.
		doc.Views.RedrawEnabled = false;
		var hidden = new List<Guid>();
		int written = 0;
		try
		{
			// Hide everything in the scene for the capture. Show() restores this exact set.
			foreach (RhinoObject obj in doc.Objects)
				if (obj != null && !obj.IsHidden && doc.Objects.Hide(obj.Id, true))
					hidden.Add(obj.Id);

			// A fixed ball no matter what unit the model is in: 0.5 m of world, converted
			// to model units and dead centre. Close enough to perspective that the ball reads round.
			double unitsPerMeter = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
			// Guards against a NaN, zero, negative or infinite scale. For millimetre models this
			// is 1000, giving a 500-unit radius.
			if (!(unitsPerMeter > 0) || double.IsInfinity(unitsPerMeter))
				unitsPerMeter = 1.0;
			double radius = BallRadiusMeters * unitsPerMeter;

			// The centre sits one radius above the origin, so the ball rests on the construction
			// plane.
			var center = new Point3d(0, 0, radius);
			viewport.ChangeToPerspectiveProjection(true, 50.0);
			Vector3d toCamera = new Vector3d(0.3, 1.0, -0.45);
			toCamera.Unitize();
			// Camera 8 radii back along the unitized direction; with the 50 mm lens and the zoom
			// below, the framing is set by ZoomBoundingBox.
			viewport.SetCameraLocations(center, center - toCamera * (radius * 8));
			var ballBox = new BoundingBox(
				center - new Vector3d(radius, radius, radius),
				center + new Vector3d(radius, radius, radius));
			ballBox.Inflate(radius * 0.02); // keep the silhouette off the very rim of the capture
			viewport.ZoomBoundingBox(ballBox);

			// Box mapping sized to TextureTileMeters per repeat, so textures tile at a consistent
			// real-world scale whatever the model units.
			double tileHalf = 0.5 * TextureTileMeters * unitsPerMeter;
			TextureMapping sphereMapping = TextureMapping.CreateBoxMapping(
				new Plane(center, Vector3d.ZAxis),
				new Interval(-tileHalf, tileHalf),
				new Interval(-tileHalf, tileHalf),
				new Interval(-tileHalf, tileHalf), true);
			bool captured = false;

			foreach ((RenderMaterial material, string outputPath) in jobs)
			{
				if (material == null || string.IsNullOrEmpty(outputPath))
					continue;

				Guid id = Guid.Empty;
				try
				{
					var attr = new ObjectAttributes { LayerIndex = doc.Layers.CurrentLayerIndex };
					id = doc.Objects.AddBrep(new Sphere(center, radius).ToBrep(), attr);
					// Skipped with nothing written; the finally sees Guid.Empty and deletes
					// nothing.
					if (id == Guid.Empty)
						continue;

					if (!MaterialPackage.Assign(doc, doc.Objects.FindId(id), material))
						RhinoApp.WriteLine($"MaterialThumbnail: couldn't assign '{material.Name}' to the preview ball.");
					if (sphereMapping != null)
						doc.Objects.ModifyTextureMapping(id, 1, sphereMapping);

					// The display-mode switch is done once, on the first ball, and the finally
					// resets it to the mode saved before.
					if (!captured)
					{
						captured = true;
						// The script command needs redraws on to take effect; they are turned off
						// again straight after.
						doc.Views.RedrawEnabled = true; // the viewport swap below redraws the view
						bool rendered = RhinoApp.RunScript("_-SetDisplayMode _Mode _Rendered _Enter", false);
						doc.Views.RedrawEnabled = false;
						if (!rendered)
							RhinoApp.WriteLine("MaterialThumbnail: SetDisplayMode failed; capturing in the current mode.");
					}

					if (SaveCapture(view, outputPath, size))
						written++;
					else
						RhinoApp.WriteLine($"MaterialThumbnail: capture returned nothing for '{material.Name}'.");
				}
				catch (Exception sphereEx)
				{
					RhinoApp.WriteLine($"MaterialThumbnail: '{material.Name}' failed: {sphereEx.Message}");
				}
				finally
				{
					// The ball is deleted even when assigning or capturing threw, so no preview
					// spheres are left in the model.
					if (id != Guid.Empty)
						doc.Objects.Delete(id, true);
				}
			}
		}
		catch (Exception ex)
		{
			RhinoApp.WriteLine($"MaterialThumbnail: {ex.Message}");
		}
		finally
		{
			// Restore order: mode, then camera, then the hidden objects, then redraw. Only objects
			// this method hid are shown again.
			if (savedMode != null)
				viewport.DisplayMode = savedMode;
			viewport.SetViewProjection(savedCamera, true);
			foreach (Guid id in hidden)
				doc.Objects.Show(id, true);
			doc.Views.RedrawEnabled = true;
			view.Redraw();
		}

		return written;
	}

	/// <summary>
	/// Captures the view at Supersample times the size with a transparent background, then scales it
	/// down with high-quality bicubic filtering into a size×size PNG. The tile-flip wrap mode keeps
	/// the edge pixels from fading.
	/// </summary>
	private static bool SaveCapture(RhinoView view, string outputPath, int size)
	{
		string outDir = Path.GetDirectoryName(outputPath);
		if (!string.IsNullOrEmpty(outDir))
			Directory.CreateDirectory(outDir);

		var capture = new ViewCapture
		{
			Width = size * Supersample,
			Height = size * Supersample,
			ScaleScreenItems = false,
			DrawAxes = false,
			DrawGrid = false,
			DrawGridAxes = false,
			TransparentBackground = true
		};

		using (Bitmap shot = capture.CaptureToBitmap(view))
		{
			if (shot == null)
				return false;
			using (var final = new Bitmap(size, size, PixelFormat.Format32bppArgb))
			{
				using (Graphics g = Graphics.FromImage(final))
				using (var attr = new ImageAttributes())
				{
					attr.SetWrapMode(WrapMode.TileFlipXY);
					// SourceCopy keeps the alpha as it is rather than blending it over the empty
					// target, so the background stays transparent.
					g.CompositingMode = CompositingMode.SourceCopy;
					g.InterpolationMode = InterpolationMode.HighQualityBicubic;
					g.PixelOffsetMode = PixelOffsetMode.HighQuality;
					g.DrawImage(shot, new Rectangle(0, 0, size, size), 0, 0, shot.Width, shot.Height,
						GraphicsUnit.Pixel, attr);
				}
				final.Save(outputPath, ImageFormat.Png);
			}
		}
		return true;
	}
}
