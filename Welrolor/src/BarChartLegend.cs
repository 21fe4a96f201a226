using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace Welrolor
{
    /// <summary>
    /// The analysis legend: one bar per class of the gradient, as tall as the share of the
    /// terrain in that class, in the class colour, with the class limits below. A stepped
    /// gradient's classes lie between its stops; a smooth one is cut into ten equal classes.
    /// Values are read in unitSource and labelled in displayUnit (or unitSource); aspect classes
    /// are labelled with compass directions.
    /// </summary>
    public class BarChartLegend : Drawable
    {
        internal class LegendClass
        {
            public double Start;
            public double End;
            public Color Color;
            public double Share;
        }

        private const int SmoothClassCount = 10;
        private static readonly string[] _compass = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        private readonly UI.Unit _unitSource;
        private readonly UI.Unit _displayUnit;
        private readonly int _precision;
        private readonly bool _isAspect;

        internal List<LegendClass> Classes { get; }

        public BarChartLegend(UI.GradientBinding gradientBinding, double valueMin, double valueMax,
            UI.Unit unitSource, float[] values, int precision, bool isAspect,
            UI.Unit? displayUnit, float[] weights)
        {
            _unitSource = unitSource;
            _displayUnit = displayUnit ?? unitSource;
            _precision = Math.Max(0, precision);
            _isAspect = isAspect;
            Classes = Classify(gradientBinding, valueMin, valueMax, values, weights);
        }

        /// <summary>
        /// Splits valueMin..valueMax into the gradient's classes and gives each the share of the
        /// values (by weight when weights are given, else by count) that falls in it. Values below
        /// or above the range count in the first or last class, as the display clamps them.
        /// </summary>
        internal static List<LegendClass> Classify(UI.GradientBinding gradient, double valueMin, double valueMax,
            float[] values, float[] weights)
        {
            var classes = new List<LegendClass>();
            double range = valueMax - valueMin;
            var stops = gradient.Stops;
            if (gradient.Stepped && stops.Count > 1)
            {
                for (int i = 0; i < stops.Count - 1; i++)
                {
                    // Stops at the same place make no class.
                    if (stops[i + 1].Position <= stops[i].Position) continue;
                    classes.Add(new LegendClass
                    {
                        Start = valueMin + stops[i].Position * range,
                        End = valueMin + stops[i + 1].Position * range,
                        Color = stops[i].Color,
                    });
                }
            }
            if (classes.Count == 0)
            {
                System.Drawing.Color[] colors = gradient.ToArray(100);
                for (int i = 0; i < SmoothClassCount; i++)
                {
                    // Each class takes the gradient's colour at its middle.
                    var c = colors.Length > 0 ? colors[Math.Min(colors.Length - 1, (int)((i + 0.5) * colors.Length / SmoothClassCount))] : System.Drawing.Color.Gray;
                    classes.Add(new LegendClass
                    {
                        Start = valueMin + range * i / SmoothClassCount,
                        End = valueMin + range * (i + 1) / SmoothClassCount,
                        Color = Color.FromArgb(c.R, c.G, c.B),
                    });
                }
            }

            if (values == null || values.Length == 0)
                return classes;

            double total = 0;
            for (int v = 0; v < values.Length; v++)
            {
                if (float.IsNaN(values[v])) continue;
                double weight = weights != null && v < weights.Length ? weights[v] : 1.0;
                int k = 0;
                while (k < classes.Count - 1 && values[v] >= classes[k].End)
                    k++;
                classes[k].Share += weight;
                total += weight;
            }
            if (total > 0)
                foreach (var c in classes)
                    c.Share /= total;
            return classes;
        }

        private string Label(double value)
        {
            UI.Units.ConvertUnit(value, _unitSource, _displayUnit, out double shown);
            return UI.Units.GetStringWithUnitSymbol(shown, _displayUnit, _precision);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Classes.Count == 0) return;

            Font font = UI.Settings.Instance.Fonts.LegendFont;
            Color text = UI.Settings.Instance.Colors.TextOnPanelColor;
            const float top = 14f;
            const float bottom = 18f;
            float slot = (float)Width / Classes.Count;
            float chartHeight = Math.Max(1f, Height - top - bottom);
            double maxShare = 0;
            foreach (var c in Classes) maxShare = Math.Max(maxShare, c.Share);

            for (int i = 0; i < Classes.Count; i++)
            {
                var c = Classes[i];
                float x = i * slot + 1;
                float h = maxShare > 0 ? (float)(c.Share / maxShare) * chartHeight : 0f;
                // Empty classes keep a thin line so their colour is still seen.
                e.Graphics.FillRectangle(c.Color, x, top + chartHeight - Math.Max(h, 1f), slot - 2, Math.Max(h, 1f));
                if (c.Share > 0)
                    e.Graphics.DrawText(font, new SolidBrush(text), new RectangleF(x, top + chartHeight - h - top, slot - 2, top),
                        $"{c.Share * 100:0}%", FormattedTextWrapMode.None, FormattedTextAlignment.Center, FormattedTextTrimming.None);
                if (_isAspect)
                {
                    double middle = (c.Start + c.End) / 2;
                    string name = _compass[(int)Math.Round(middle / 45.0) % 8];
                    e.Graphics.DrawText(font, new SolidBrush(text), new RectangleF(x, Height - bottom + 2, slot - 2, bottom),
                        name, FormattedTextWrapMode.None, FormattedTextAlignment.Center, FormattedTextTrimming.None);
                }
            }

            if (!_isAspect)
            {
                e.Graphics.DrawText(font, text, new PointF(0, Height - bottom + 2), Label(Classes[0].Start));
                string last = Label(Classes[Classes.Count - 1].End);
                float w = e.Graphics.MeasureString(font, last).Width;
                e.Graphics.DrawText(font, text, new PointF(Width - w, Height - bottom + 2), last);
            }
        }
    }
}
