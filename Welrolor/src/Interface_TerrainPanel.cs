/*
 * Builds the property panel shown when a terrain is selected, with a header row, a row of analysis
 * buttons, and a section that changes with the chosen analysis. Each button gets its own
 * colour-map or legend handler plus a shared handler that rebuilds the analysis section on the UI
 * thread from the terrain's current Analysis value. The finished layout is handed to
 * MountPropertiesPanel. Whatever happens, the method ends by releasing _panelSemaphore and
 * refreshing the legend.
 */
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.UI;

namespace Welrolor;

public partial class Interface
{
    #region Custom Properties

    private static void BuildTerrainPropertyPanel(Terrain terrain)
    {
        try
        {
            // If this terrain is already selected and its panel is showing, nothing is rebuilt,
            // but the finally block still releases the semaphore and updates the legend.
            if (CurrentSelectedObjectBase == terrain && PropertyPanelShows(terrain)) return;

            // Turns off the previous object's selection only when it differs from this terrain and
            // has a Selected value.
            if (CurrentSelectedObjectBase is not null &&
                CurrentSelectedObjectBase != terrain && CurrentSelectedObjectBase.Selected is not null)
                CurrentSelectedObjectBase.Selected.Active = false;

            CurrentSelectedObjectBase = terrain;

            var defaultButton = ShapeUIHelpers.CreateGenericButtonOnHUD("Default", null, 35);
            var elevationButton = ShapeUIHelpers.CreateGenericButtonOnHUD("Elevation", null, 35);
            var slopeButton = ShapeUIHelpers.CreateGenericButtonOnHUD("Slope", null, 35);
            var aspectButton = ShapeUIHelpers.CreateGenericButtonOnHUD("Aspect", null, 35);
            var sunlightButton = ShapeUIHelpers.CreateGenericButtonOnHUD("Sunlight", null, 35);
            var cutFillButton = ShapeUIHelpers.CreateGenericButtonOnHUD("Cut/Fill", null, 35);
            // The array's order is the order passed to the toggle layout and the order the shared
            // UpdateRows handler is attached below.
            UI.CustomButton[] componentButtons =
            { defaultButton, elevationButton, slopeButton, aspectButton, sunlightButton, cutFillButton };

            var analysisTypeButtons = ShapeUIHelpers.CreateCustomToggleIconLayoutFromEnum("Analysis",
                terrain,
                componentButtons);

            // Default, Elevation and Aspect only refresh the legend, while Slope, Sunlight and
            // Cut/Fill recompute their colour maps for this terrain.
            defaultButton.Clicked += _ => { UpdateLegend(); };
            elevationButton.Clicked += _ => { UpdateLegend(); };
            slopeButton.Clicked += _ => { UpdateSlopeColorMap(terrain); };
            aspectButton.Clicked += _ => { UpdateLegend(); };
            sunlightButton.Clicked += _ => { UpdateSunlightColorMap(terrain); };
            cutFillButton.Clicked += _ => { UpdateCutFillColormap(terrain); };

            var dynamicRowsPanel = new Panel();
            // These bindings and the two cut/fill settings are read once here, and every rebuild
            // of the rows reuses the same objects.
            var elevationValues = terrain.ElevationGradientControlBinding;
            var slopeValues = terrain.SlopeGradientControlBinding;
            var aspectValues = terrain.AspectGradientControlBinding;
            var cutFillSections = new[] { terrain.CutFillFidelity, terrain.CutFillTransparency };
            // Every button gets a second handler, so a click both updates the colours and rebuilds
            // the rows.
            foreach (var button in componentButtons) button.Clicked += _ => { UpdateRows(); };
            // Fills the analysis section once so it matches the terrain's current Analysis before
            // any button is clicked.
            UpdateRows();

            void UpdateRows()
            {
                // Invoke runs the rebuild on the main UI thread, so this local function can be
                // called from any click handler.
                RhinoApp.MainApplicationWindow.Invoke(() =>
                {
                    // The switch reads terrain.Analysis when the delegate runs, and any value not
                    // listed falls to the Base Terrain view. Sunlight is the only analysis without
                    // the elevation limits divider.
                    dynamicRowsPanel.Content = terrain.Analysis switch
                    {
                        AnalysisType.Slope => Rows(
                            new UI.FitDivider(),
                            Rows(new Padding(4, 1, 0, 1),
                                new LocationsBasedRow(slopeValues), new UI.FitDivider()),
                            ElevationLimitsDivider(),
                            new SubTitle("Slope Analysis")
                        ),
                        AnalysisType.Aspect => Rows(
                            new UI.FitDivider(),
                            Rows(new Padding(4, 1, 0, 1), new AspectRow(aspectValues), new UI.FitDivider()),
                            ElevationLimitsDivider(),
                            new SubTitle("Aspect Analysis")
                        ),
                        AnalysisType.Sunlight => Rows(
                            new UI.FitDivider(), SunlightDivider(terrain), new UI.FitDivider(),
                            new SubTitle("Sunlight Analysis")
                        ),
                        AnalysisType.CutAndFill => Rows(
                            new UI.FitDivider(),
                            new SimulatedCutFillRow(cutFillSections, terrain),
                            ElevationLimitsDivider(),
                            new SubTitle("Cut/Fill Plan")
                        ),
                        AnalysisType.Elevation => Rows(
                            new UI.FitDivider(),
                            Rows(new Padding(4, 1, 0, 1),
                                new LocationsBasedRow(elevationValues),
                                new UI.FitDivider {StartColor = UI.Settings.Instance.Colors.WhiteColorOpaque}
                            ),
                            ElevationLimitsDivider(),
                            new SubTitle("Elevation Analysis")
                        ),
                        _ => Rows(
                            new UI.FitDivider(),
                            new SubTitle("Base Terrain")
                        ),
                    };
                });
            }


            // Width comes from _panelWidth so every section below shares the same panel width.
            var dynamicLayout = new DynamicLayout
            {
                Spacing = new Size(15, 0),
                Padding = new Padding(2, 2),
                Width = _panelWidth
            };

            // Header row with the icon and the terrain name.
            dynamicLayout.BeginVertical(new Padding(14, 7, 0, 0), new Size(16, 2));
            dynamicLayout.BeginHorizontal();
            dynamicLayout.Add(
                new ImageView { Image = Runtime.Presets.LocalIcons.Path, Size = UI.Settings.Instance.General.SmallIconButtonSize },
                false);
            dynamicLayout.Add(
                new UI.LabelBuilder(terrain.Name)
                    .AddStyle(UI.LabelFont.SubSubTitle)
                    .SetTextAlignment(TextAlignment.Left)
                    .SetTextColor(UI.Settings.Instance.Colors.WhiteColorOpaque)
                    .SetWidth(_labelWidth)
                    .Build(),
                false);
            // A null control with scaling set to true takes up the leftover width, which keeps the
            // icon and name pushed to the left.
            dynamicLayout.Add(null, true);
            dynamicLayout.EndHorizontal();

            // Separator made of a 2-pixel gap, a 1-pixel stroke-coloured line, and another 2-pixel
            // gap.
            dynamicLayout.EndBeginVertical(new Padding(4, 1), new Size(5, 2));
            dynamicLayout.Add(new Panel { Height = 2 });
            dynamicLayout.Add(new Panel { Height = 1, BackgroundColor = UI.Settings.Instance.Colors.StrokeColor });
            dynamicLayout.Add(new Panel { Height = 2 });

            dynamicLayout.EndBeginVertical(new Padding(0, 1, 4, 1), new Size(5, 2));
            dynamicLayout.BeginHorizontal();
            dynamicLayout.Add(
                new UI.LabelBuilder(new UI.StringBinding { Text = "Analysis" })
                    .AddStyle(UI.LabelFont.PlaceholderLabel)
                    .SetTextColor(UI.Settings.Instance.Colors.WhiteColorOpaque)
                    .SetTextAlignment(TextAlignment.Right)
                    .SetWidth(_labelWidth)
                    .Build());
            dynamicLayout.Add(analysisTypeButtons, false);
            dynamicLayout.EndHorizontal();

            // Holds the rebuilt analysis rows, and the trailing null with vertical scaling soaks
            // up extra height so the rows stay at the top.
            dynamicLayout.EndBeginVertical(new Padding(0, 1, 0, 1), new Size(5, 2));
            dynamicLayout.Add(dynamicRowsPanel);
            dynamicLayout.Add(null, null, true);
            dynamicLayout.EndVertical();

            MountPropertiesPanel(dynamicLayout, terrain);
        }
        finally
        {
            // Runs on every exit, including the early return and any exception, so each call gives
            // back exactly one semaphore count.
            _panelSemaphore.Release();
            UpdateLegend();
        }
    }

    #endregion
}
