using Eto.Drawing;
using Eto.Forms;

namespace Welrolor
{
    /// <summary>
    /// The heading under the rows of the terrain panel's analysis part.
    /// </summary>
    public class SubTitle : Panel
    {
        public SubTitle(string text)
        {
            Padding = new Padding(4, 2, 0, 2);
            Content = new UI.LabelBuilder(text)
                .AddStyle(UI.LabelFont.SubSubTitle)
                .SetTextAlignment(TextAlignment.Left)
                .SetTextColor(UI.Settings.Instance.Colors.WhiteColorOpaque)
                .Build();
        }
    }

    /// <summary>
    /// The gradient of an analysis whose classes lie at the gradient's stop locations over the
    /// value range (elevation, slope): the gradient control with its range and labels.
    /// </summary>
    public class LocationsBasedRow : Panel
    {
        public LocationsBasedRow(UI.GradientBinding gradient)
        {
            Content = new UI.GradientControl(gradient, true, true);
        }
    }

    /// <summary>
    /// The aspect gradient: directions from north, 0 to 360 degrees, round the compass.
    /// </summary>
    public class AspectRow : Panel
    {
        public AspectRow(UI.GradientBinding gradient)
        {
            Content = new UI.GradientControl(gradient, true, true);
        }
    }

    /// <summary>
    /// The cut/fill settings: a slider for each binding given (cell size, transparency), the cut
    /// and fill volumes of the last run, and a button baking the volumes. Changing the cell size
    /// runs the cut/fill again.
    /// </summary>
    public class SimulatedCutFillRow : Panel
    {
        public SimulatedCutFillRow(UI.NumericalBinding[] sections, Terrain terrain)
        {
            var layout = new DynamicLayout { Spacing = new Size(5, 2), Padding = new Padding(4, 1, 0, 1) };
            foreach (var binding in sections)
            {
                if (binding == null) continue;
                layout.BeginHorizontal();
                layout.Add(new UI.LabelBuilder(binding.Name ?? "")
                    .AddStyle(UI.LabelFont.PlaceholderLabel)
                    .SetTextColor(UI.Settings.Instance.Colors.WhiteColorOpaque)
                    .SetTextAlignment(TextAlignment.Right)
                    .SetWidth(ShapeUIHelpers.LabelFirstColumnWidth)
                    .Build(), false);
                layout.Add(new UI.SliderStepperBuilder(binding).Build(), true);
                layout.EndHorizontal();
            }

            var volumes = new UI.StringBinding { Text = VolumesText(terrain) };
            layout.Add(new UI.LabelBuilder(volumes)
                .AddStyle(UI.LabelFont.PlaceholderLabel)
                .SetTextColor(UI.Settings.Instance.Colors.WhiteColorOpaque)
                .SetTextAlignment(TextAlignment.Center)
                .Build());

            var bake = ShapeUIHelpers.CreateGenericButtonOnHUD("Bake Cut/Fill", null, 35);
            bake.Clicked += _ => terrain.BakeCutAndFill();
            layout.Add(bake);

            // Only the newest row listens, so rebuilding the rows does not run the cut/fill
            // once per row ever built.
            if (_listening != null)
                _listening.CutFillFidelity.PropertyChanged -= _fidelityChanged;
            _listening = null;
            if (terrain.CutFillFidelity != null)
            {
                _fidelityChanged = (s, e) =>
                {
                    if (e.PropertyName != nameof(UI.NumericalBinding.CurrentValue)) return;
                    if (terrain.Analysis != AnalysisType.CutAndFill) return;
                    terrain.ComputeCutAndFill();
                    volumes.Text = VolumesText(terrain);
                    Interface.UpdateLegend();
                };
                terrain.CutFillFidelity.PropertyChanged += _fidelityChanged;
                _listening = terrain;
            }
            Content = layout;
        }

        private static Terrain _listening;
        private static System.ComponentModel.PropertyChangedEventHandler _fidelityChanged;

        private static string VolumesText(Terrain terrain)
        {
            UI.Units.ConvertUnit(1.0, Runtime.DocumentUnit.Unit, UI.Unit.Meters, out double m);
            double m3 = m * m * m;
            return $"Cut {CutFillBarChart.FormatVolume(terrain.CutVolume * m3)}   Fill {CutFillBarChart.FormatVolume(terrain.FillVolume * m3)}";
        }
    }
}
