/*
 * Draws a scatter-brush preview in Rhino viewports from public fields that other code sets before
 * a redraw. Ghost meshes, or plain boxes for ghosts without a mesh, are drawn through each ghost's
 * transform, and that same transform also widens the view bounds. The overlay pass draws a
 * centered caption button, marked base points, the brush circle and the preview points, and
 * rewrites ButtonRect each time it runs.
 */
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Welrolor
{
	public class ScatterConduit : DisplayConduit
	{
		static readonly DisplayMaterial _ghostMaterial = new DisplayMaterial(Color.FromArgb(120, 200, 120), 0.4);
		static readonly Color _ghostWire = Color.FromArgb(120, 200, 120);
		static readonly Color _markedWire = Color.FromArgb(235, 60, 60);
		public List<Point3d> PreviewPoints = new List<Point3d>();
		public List<Point3d> RemovePreviewPoints = new List<Point3d>();

		public bool HasHit;
		public Circle BrushCircle;
		public bool IsRemoving;
		public List<Ghost> Ghosts = new List<Ghost>();
		public List<Point3d> MarkedBasePoints = new List<Point3d>();
		public bool ButtonHover, ButtonPressed;
		public RectangleF ButtonRect;
		public float Dpi = 1f;
		const string PopulateCaption = "Quickly Populate";

		public struct Ghost
		{
			public Mesh Mesh;
			public BoundingBox Bounds;
			public Transform Xform;
		}

		protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
		{
			base.CalculateBoundingBox(e);
			for (int i = 0; i < Ghosts.Count; i++)
			{
				Ghost g = Ghosts[i];
				// Boxes are taken in local coordinates and then moved by Xform, matching the
				// PushModelTransform used in PostDrawObjects; invalid boxes are skipped.
				BoundingBox bb = g.Mesh != null ? g.Mesh.GetBoundingBox(false) : g.Bounds;
				if (!bb.IsValid) continue;
				bb.Transform(g.Xform);
				e.IncludeBoundingBox(bb);
			}
			if (HasHit) e.IncludeBoundingBox(BrushCircle.BoundingBox);
		}

		protected override void PostDrawObjects(DrawEventArgs e)
		{
			for (int i = 0; i < Ghosts.Count; i++)
			{
				Ghost g = Ghosts[i];
				e.Display.PushModelTransform(g.Xform);
				if (g.Mesh != null)
					e.Display.DrawMeshShaded(g.Mesh, _ghostMaterial);
				else if (g.Bounds.IsValid)
					e.Display.DrawBox(new Box(g.Bounds), HudContrast.Adapt(e.Display, _ghostWire), 1);
				e.Display.PopModelTransform();
			}
		}

		protected override void DrawOverlay(DrawEventArgs e)
		{
			// A non-positive Dpi is treated as 1 so the divisions below stay defined.
			float dpi = Dpi <= 0f ? 1f : Dpi;
			var hud = new HudGraphics(e.Display, dpi);
			var vp = e.Viewport.Size;
			float wp = vp.Width / dpi, hp = vp.Height / dpi;

			float w = hud.MeasureText(PopulateCaption, HudTheme.FontPx) + 24f, h = HudTheme.ButtonH;
			// Layout is in unscaled units, with the button centered horizontally and 10 units
			// above the bottom. A 1920-pixel viewport at Dpi 2 gives wp 960, so with w 140, x is
			// 410 and ButtonRect.X is 820 pixels.
			float x = (wp - w) * 0.5f, y = hp - h - 10f;
			ButtonRect = new RectangleF(x * dpi, y * dpi, w * dpi, h * dpi);
			Color fill = ButtonPressed ? HudTheme.ButtonPress : (ButtonHover ? HudTheme.ButtonHover : HudTheme.Button);
			FillPill(e.Display, x, y, w, h, HudTheme.ButtonRadius, dpi, fill);
			hud.DrawText(PopulateCaption, HudTheme.ButtonText, x, y, w, h, HudAlign.Center, HudTheme.FontPx, 5f);

			DisplayPipeline dp = e.Display;
			Color halo = HudContrast.Halo(dp, 200);
			Color markedInk = HudContrast.Adapt(dp, _markedWire);
			foreach (Point3d p in MarkedBasePoints)
			{
				// The larger halo X is drawn first and the smaller colored X over it, which leaves
				// an outline around each mark.
				dp.DrawPoint(p, PointStyle.X, 13, halo);
				dp.DrawPoint(p, PointStyle.X, 11, markedInk);
			}

			if (!HasHit) return;
			dp.DrawCircle(BrushCircle, HudContrast.Ink(dp), 2);

			if (IsRemoving)
			{
				Color hc = HudContrast.Adapt(dp, Color.Red);
				foreach (Point3d p in RemovePreviewPoints) dp.DrawPoint(p, PointStyle.X, 4, hc);
				return;
			}
			Color ic = HudContrast.Adapt(dp, Color.Yellow);
			foreach (Point3d p in PreviewPoints) dp.DrawPoint(p, PointStyle.X, 3, ic);
		}

		/// <summary>
		/// Fills a rounded rectangle one pixel row at a time, indenting the top and bottom rr rows
		/// along a circle; rr is clamped to half the width and half the height.
		/// </summary>
		static void FillPill(DisplayPipeline dp, float x, float y, float w, float h, float radius, float dpi, Color col)
		{
			int ix = (int)System.Math.Round(x * dpi), iy = (int)System.Math.Round(y * dpi);
			int iw = (int)System.Math.Round(w * dpi), ih = (int)System.Math.Round(h * dpi);
			if (iw <= 0 || ih <= 0) return;
			int rr = (int)System.Math.Round(System.Math.Min(radius, System.Math.Min(w, h) * 0.5f) * dpi);
			if (rr < 0) rr = 0;
			if (rr > iw / 2) rr = iw / 2;
			if (rr > ih / 2) rr = ih / 2;
			for (int i = 0; i < ih; i++)
			{
				int indent = 0;
				// With rr 4, row 0 uses dy 3 and Arc returns round(sqrt(7)) = 3, so the indent is
				// 1; row 3 has an indent of 0.
				if (i < rr) indent = rr - Arc(rr, rr - 1 - i);
				else if (i >= ih - rr) indent = rr - Arc(rr, rr - 1 - (ih - 1 - i));
				int rw = iw - indent * 2;
				if (rw <= 0) continue;
				dp.Draw2dRectangle(new Rectangle(ix + indent, iy + i, rw, 1), col, 0, col);
			}
		}

		/// <summary>
		/// Half-width of a circle of radius rr at offset dy, with the squares taken in long to
		/// avoid overflow and clamped at zero before the root.
		/// </summary>
		static int Arc(int rr, int dy) { long v = (long)rr * rr - (long)dy * dy; return (int)System.Math.Round(System.Math.Sqrt(System.Math.Max(0L, v))); }
	}
}
