/*
 * Wraps one control in a drawable that paints a filled, outlined rounded rectangle behind it;
 * padding defaults to 6 on every side.
 */
using Eto.Drawing;
using Eto.Forms;

namespace UI
{
	public class BorderedPanel : Drawable
	{
		public Color FillColor { get; set; } = Eto.Drawing.Colors.White;
		public Color BorderColor { get; set; } = Color.FromGrayscale((float)0.82, 1f);
		public int CornerRadius { get; set; } = 6;

		public BorderedPanel(Control content, Padding? padding = null)
		{
			Padding = padding ?? new Padding(6);
			Content = content;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// Inset by half a pixel and shrunk by one so the 1-pixel stroke stays sharp and inside
			// the control's bounds.
			var path = GraphicsPath.GetRoundRect(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), CornerRadius);
			e.Graphics.FillPath(FillColor, path);
			e.Graphics.DrawPath(BorderColor, path);
			base.OnPaint(e);
		}
	}
}
