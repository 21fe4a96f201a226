using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace Welrolor
{
    public partial class Interface
    {
        #region Terrain Analysis Rows

        /// <summary>
        /// The given controls one under the other.
        /// </summary>
        private static DynamicLayout Rows(params Control[] rows)
        {
            return Rows(Padding.Empty, rows);
        }

        private static DynamicLayout Rows(Padding padding, params Control[] rows)
        {
            var layout = new DynamicLayout { Padding = padding };
            foreach (var row in rows)
                layout.Add(row);
            return layout;
        }

        /// <summary>
        /// A divider carrying the elevation limits of the terrain the panel shows, lowest and
        /// highest point of its working mesh in the document unit.
        /// </summary>
        private static Control ElevationLimitsDivider()
        {
            string text = "";
            if (CurrentSelectedObjectBase is Terrain terrain && terrain.BoundingBox.IsValid)
            {
                UI.Unit unit = Runtime.DocumentUnit.Unit;
                text = "Elevation  " + UI.Units.GetStringWithUnitSymbol(terrain.BoundingBox.Min.Z, unit) +
                       "  to  " + UI.Units.GetStringWithUnitSymbol(terrain.BoundingBox.Max.Z, unit);
            }

            return Rows(new Padding(4, 1, 0, 1),
                new UI.LabelBuilder(text)
                    .AddStyle(UI.LabelFont.PlaceholderLabel)
                    .SetTextColor(UI.Settings.Instance.Colors.WhiteColorOpaque)
                    .SetTextAlignment(TextAlignment.Left)
                    .Build(),
                new UI.FitDivider());
        }

        /// <summary>
        /// The sunlight settings: the hours of the day and the months sampled, and the gradient.
        /// Changing a range recomputes the sunlight (the terrain listens to these bindings).
        /// </summary>
        private static Control SunlightDivider(Terrain terrain)
        {
            var layout = new DynamicLayout { Spacing = new Size(5, 2), Padding = new Padding(4, 1, 0, 1) };
            layout.AddRow(new UI.LabelBuilder("Hours").AddStyle(UI.LabelFont.PlaceholderLabel)
                    .SetTextColor(UI.Settings.Instance.Colors.WhiteColorOpaque).Build(),
                new UI.RangeSlider(terrain.HourDurationMin, terrain.HourDurationMax,
                    new UI.NumericalBinding { CurrentValue = 0 }, new UI.NumericalBinding { CurrentValue = 24 }));
            layout.AddRow(new UI.LabelBuilder("Months").AddStyle(UI.LabelFont.PlaceholderLabel)
                    .SetTextColor(UI.Settings.Instance.Colors.WhiteColorOpaque).Build(),
                new UI.RangeSlider(terrain.MonthDurationMin, terrain.MonthDurationMax,
                    new UI.NumericalBinding { CurrentValue = 1 }, new UI.NumericalBinding { CurrentValue = 12 }));
            layout.Add(new UI.GradientControl(terrain.SunlightGradientControlBinding, true, true));
            return layout;
        }

        /// <summary>
        /// Slope chosen: the slope range is fitted to the terrain (unless the user set it) and the
        /// legend follows.
        /// </summary>
        private static void UpdateSlopeColorMap(Terrain terrain)
        {
            terrain.FitSlopeRangeToTerrain();
            UpdateLegend();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Sunlight chosen: the sun positions are sampled and the exposure computed, then the
        /// legend shows the hours.
        /// </summary>
        private static void UpdateSunlightColorMap(Terrain terrain)
        {
            terrain.ComputeSunlight();
            UpdateLegend();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Cut/Fill chosen: the original topography is compared with the working mesh and the
        /// legend shows the volumes.
        /// </summary>
        private static void UpdateCutFillColormap(Terrain terrain)
        {
            terrain.ComputeCutAndFill();
            UpdateLegend();
        }

        #endregion
    }
}
