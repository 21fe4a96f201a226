using System;
using Eto.Drawing;
using Eto.Forms;

namespace Welrolor
{
    /// <summary>
    /// The cut/fill legend: a bar for the cut and a bar for the fill volume (cubic metres), the
    /// larger one full width, each with its volume written on it.
    /// </summary>
    public class CutFillBarChart : Drawable
    {
        private readonly double _cutM3;
        private readonly double _fillM3;
        private readonly Color _cutColor;
        private readonly Color _fillColor;

        public CutFillBarChart(double cutM3, double fillM3, Color cutColor, Color fillColor)
        {
            _cutM3 = cutM3;
            _fillM3 = fillM3;
            _cutColor = cutColor;
            _fillColor = fillColor;
        }

        /// <summary>
        /// A volume in cubic metres: one decimal below 10 m³, whole thousands-separated metres
        /// above. For example 2.345 gives "2.3 m³" and 12345.6 gives "12,346 m³".
        /// </summary>
        public static string FormatVolume(double m3)
        {
            return Math.Abs(m3) < 10
                ? m3.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " m³"
                : m3.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) + " m³";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Font font = UI.Settings.Instance.Fonts.LegendFont;
            Color text = UI.Settings.Instance.Colors.TextOnPanelColor;
            double max = Math.Max(_cutM3, _fillM3);
            float rowHeight = Height / 2f;
            DrawRow(e.Graphics, font, text, 0, "Cut", _cutM3, max, _cutColor, rowHeight);
            DrawRow(e.Graphics, font, text, rowHeight, "Fill", _fillM3, max, _fillColor, rowHeight);
        }

        private void DrawRow(Graphics g, Font font, Color text, float y, string name, double m3, double max, Color color, float rowHeight)
        {
            const float labelWidth = 36f;
            float barWidth = Width - labelWidth;
            float w = max > 0 ? (float)(m3 / max) * barWidth : 0f;
            g.DrawText(font, text, new PointF(0, y + rowHeight / 2 - 6), name);
            g.FillRectangle(color, labelWidth, y + 4, Math.Max(w, 1f), rowHeight - 8);
            g.DrawText(font, text, new PointF(labelWidth + 4, y + rowHeight / 2 - 6), FormatVolume(m3));
        }
    }
}
