/*
 * Builds the heads-up panels for the prepare and bake stages, plus the radial edit menu that opens
 * at the cursor. Both panel methods follow the same steps: dispose the main, properties and legend
 * panels, clear the selection, and switch viewport mouse editing off. They then lay out rows in a
 * DynamicLayout, each with a right-aligned label and a stretched button. Finally they either swap
 * the new layout into the DisplayPanel if it is already visible, or build and show a new centred
 * popup just below the top bar. Most buttons start Rhino commands by name, while the bake toggles
 * read and write flags on Runtime.Presets. The donut menu's actions put mouse editing back into
 * one of five modes.
 */
using System;
using Grasshopper;
using Rhino;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using IconServer = Welrolor.LocalIcons.IconServer;
using UI;
using IO = System.IO;
using Color = Eto.Drawing.Color;
using Command = Rhino.Commands.Command;

namespace Welrolor
{
    public partial class Interface
    {
        #region Function Panels

        /// <summary>
        /// Shows the prepare stage, which has two rows: importing a site and starting sculpting.
        /// </summary>
        public static void CreatePrepareDisplayPanel()
        {
            InterfaceHelpers.DisposeAndClear(ref MainPanel);
            InterfaceHelpers.DisposeAndClear(ref PropertiesPanel);
            InterfaceHelpers.DisposeAndClear(ref Legend);

            // No object stays selected and mouse editing is off while this panel is up; only the
            // donut menu's actions set an editing mode again.
            CurrentSelectedObjectBase = null;
            Runtime.WelrolorEditMode.MouseMode = MouseMode.Disabled;
            RhinoCommonHelpers.CheckUnit();

            // Every row below uses the same pattern: a label fixed to _labelWidth and
            // right-aligned, then a button added with xscale true so it fills the rest of the
            // _panelWidth.
            DynamicLayout mainLayout = new DynamicLayout { Spacing = new Size(5, 5), Padding = new Padding(2, 8), Width = _panelWidth };
            mainLayout.BeginVertical(new Padding(0, 1, 4, 1), new Size(5, 2));

            mainLayout.BeginHorizontal();
            mainLayout.Add(new LabelBuilder(new StringBinding { Text = "Import Site" }).AddStyle(LabelFont.Subheader)
                .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque).SetTextAlignment(TextAlignment.Right).SetWidth(_labelWidth).Build());

            // The button's caption is the current Runtime.ShapeData.Location, so it shows the
            // loaded site. Clicking it runs the Welrolor_ImportSite command, and the true argument
            // echoes that command on Rhino's command line.
            CustomButton buttonImport = new CustomButtonBuilder(new LabelBuilder(Runtime.ShapeData.Location).AddStyle(LabelFont.Subheader).SetTextColor(Settings.Instance.Colors.TextOnHUDColor).Build())
                .SetStyle(VisualStyle.IconRounded).SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium).SetHoverColor(Settings.Instance.Colors.ButtonColorDarker)
                .SetClickAction(b => { RhinoApp.RunScript("Welrolor_ImportSite", true); })
                .Build();

            mainLayout.Add(buttonImport, true);

            mainLayout.EndHorizontal();

            // Closes the import row's section and opens a new one with the same padding and
            // spacing, so the Sculpt row lines up under it.
            mainLayout.EndBeginVertical(new Padding(0, 1, 4, 1), new Size(5, 2));

            mainLayout.BeginHorizontal();
            mainLayout.Add(new LabelBuilder(new StringBinding { Text = "Sculpt" }).AddStyle(LabelFont.Subheader)
                .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque).SetTextAlignment(TextAlignment.Right).SetWidth(_labelWidth).Build());

            CustomButton buttonSculpt = new CustomButtonBuilder(new LabelBuilder("Start Sculpting").AddStyle(LabelFont.Subheader).SetTextColor(Settings.Instance.Colors.TextOnHUDColor).Build())
                .SetStyle(VisualStyle.IconRounded).SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium).SetHoverColor(Settings.Instance.Colors.ButtonColorDarker)
                .SetClickAction(b => { RhinoApp.RunScript("Welrolor_Sculpt", true); })
                .Build();

            mainLayout.Add(buttonSculpt, true);

            mainLayout.EndHorizontal();

            mainLayout.EndVertical();
            // A null control with yscale true adds a stretching filler, which keeps the rows
            // packed at the top of the popup.
            mainLayout.Add(null, yscale: true);

            // A null DisplayPanel counts as not visible because of the ?? false. When the panel is
            // already on screen, only its content is replaced. The early return skips Show and the
            // handler wiring, which were done when that popup was built.
            if (DisplayPanel?.Visible ?? false)
            {
                DisplayPanel.UpdateContent(mainLayout);
                return;
            }

            // The new popup is docked to the viewport, centred and static, and it is pushed down
            // by TopBar.Height so it does not cover the top bar.
            DisplayPanel = new PopupBuilder(mainLayout)
                .SetBackgroundColor(Settings.Instance.Colors.ButtonColorDark).SetBorderColor(Eto.Drawing.Colors.Transparent)
                .AddRoundCorners(6f).DockToViewport().SetPosition(PopupPosition.Center).SetStatic().SetOffset(new Point(0, TopBar.Height))
                .Build();

            DisplayPanel.Show();
            // Removing the handler before adding it keeps EnterHUDControls attached at most once
            // to this popup.
            DisplayPanel.MouseEnter -= EnterHUDControls;
            DisplayPanel.MouseEnter += EnterHUDControls;
        }

        /// <summary>
        /// Shows the bake stage, which covers the bake type, which objects to bake, a bake button,
        /// and the asset library and scattering entries.
        /// </summary>
        public static void CreateBakeDisplayPanel()
        {
            InterfaceHelpers.DisposeAndClear(ref MainPanel);
            InterfaceHelpers.DisposeAndClear(ref PropertiesPanel);
            InterfaceHelpers.DisposeAndClear(ref Legend);

            Runtime.WelrolorEditMode.MouseMode = MouseMode.Disabled;
            CurrentSelectedObjectBase = null;

            DynamicLayout mainLayout = new DynamicLayout { Spacing = new Size(5, 2), Padding = new Padding(2, 8), Width = _panelWidth };
            // row is a base height; every toggle button here is built with row + 6, which is 41.
            int row = 35;

            mainLayout.BeginVertical(new Padding(0, 1, 4, 1), new Size(5, 0));

            mainLayout.BeginHorizontal();
            CustomButton hudSurface = ShapeUIHelpers.CreateGenericButtonOnHUD("Surface", null, row + 6);
            CustomButton hudSurfacePlus = ShapeUIHelpers.CreateGenericButtonOnHUD("Surface+", null, row + 6);
            CustomButton hudMesh = ShapeUIHelpers.CreateGenericButtonOnHUD("Mesh", null, row + 6);
            hudSurface.TooltipText = "Bake Surface";
            hudSurfacePlus.TooltipText = "Subdivide Surface, Works only in the current Layer";
            hudMesh.TooltipText = "Subdivide Mesh";
            // The three buttons are joined into one toggle group, bound to the BakeType preset on
            // Runtime.Presets, so the order of the array decides which button maps to which value.
            // Brep (a feature's own bake) has no button here.
            DynamicLayout buttonLayoutAxonometry = ShapeUIHelpers.CreateCustomToggleIconLayoutFromEnum("BakeType", Runtime.Presets, new[] { hudSurface, hudSurfacePlus, hudMesh }, new System.Collections.Generic.List<string> { nameof(BakeType.Brep) });
            mainLayout.Add(new LabelBuilder(new StringBinding { Text = "Bake Type" }).AddStyle(LabelFont.Subheader)
                .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque).SetTextAlignment(TextAlignment.Right).SetWidth(_labelWidth).Build(), false);
            mainLayout.Add(buttonLayoutAxonometry, false);
            mainLayout.EndHorizontal();

            mainLayout.EndBeginVertical(new Padding(0, 1, 4, 1), new Size(5, 0));

            mainLayout.BeginHorizontal();
            mainLayout.Add(new LabelBuilder(new StringBinding { Text = "Bake Objects" }).AddStyle(LabelFont.Subheader)
                .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque).SetTextAlignment(TextAlignment.Right).SetWidth(_labelWidth).Build(), false);
            CustomButton hud3D = ShapeUIHelpers.CreateGenericButtonOnHUD("Topography", null, row + 6);
            CustomButton hudContour = ShapeUIHelpers.CreateGenericButtonOnHUD("Curves", null, row + 6);
            // Binding each button to a preset flag ties its toggle state to Runtime.Presets.
            // BakeWithOriginalTopography and BakeWithCurves are set independently, so both, either
            // or neither can be on.
            hud3D.DataBinding = Runtime.Presets.BakeWithOriginalTopography;
            hudContour.DataBinding = Runtime.Presets.BakeWithCurves;
            // SetBackgroundColor runs only after each button's DataBinding has been assigned.
            hud3D.SetBackgroundColor();
            hudContour.SetBackgroundColor();
            hud3D.TooltipText = "Bake Topography";
            hudContour.TooltipText = "Bake All Curves";
            mainLayout.Add(hud3D, true);
            mainLayout.Add(hudContour, true);
            mainLayout.EndHorizontal();

            // This section holds a single 1-pixel panel in StrokeColor, which acts as a divider
            // between the option rows and the action rows.
            mainLayout.EndBeginVertical(new Padding(4, 4, 4, 4), new Size(5, 2));
            mainLayout.BeginHorizontal();
            mainLayout.Add(new Panel() { Height = 1, BackgroundColor = Settings.Instance.Colors.StrokeColor });
            mainLayout.EndHorizontal();

            mainLayout.EndBeginVertical(new Padding(0, 0, 4, 0), new Size(5, 1));

            mainLayout.BeginHorizontal();
            CustomButton buttonBakeObjects = new CustomButtonBuilder(new LabelBuilder("Bake Terrain/Features").AddStyle(LabelFont.Subheader).SetTextColor(Settings.Instance.Colors.TextOnHUDColor).Build())
                .SetStyle(VisualStyle.IconRounded).SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium).SetHoverColor(Settings.Instance.Colors.ButtonColorDarker)
                .SetClickAction(b =>
                {
                    // When any terrain exists, only Terrain[0] is baked and the features are not
                    // baked in this branch. For example, with two terrains only the first is
                    // baked. Only an empty terrain list leads to baking each feature base one by
                    // one.
                    if (Runtime.ShapeData.Terrain.Any())
                        (Runtime.ShapeData.Terrain[0] as Terrain).Bake();
                    else
                    {
                        foreach (var feature in Runtime.ShapeData.GetAllFeatureBases())
                        {
                            feature.Bake();
                        }
                    }
                }).Build();
            mainLayout.Add(new LabelBuilder(new StringBinding { Text = "Bake" }).AddStyle(LabelFont.Subheader)
                .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque).SetTextAlignment(TextAlignment.Right).SetWidth(_labelWidth).Build());
            mainLayout.Add(buttonBakeObjects, true);
            mainLayout.EndHorizontal();

            // The asset library button is built here but is added later, in the Scatter row.
            CustomButton buttonAssets = new CustomButtonBuilder(new LabelBuilder("Asset Library").AddStyle(LabelFont.Subheader).SetTextColor(Settings.Instance.Colors.TextOnHUDColor).Build())
                .SetStyle(VisualStyle.IconRounded).SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium).SetHoverColor(Settings.Instance.Colors.ButtonColorDarker)
                .SetClickAction(b => { RhinoApp.RunScript("Welrolor_AssetLibrary", true); } )
                .Build();

            mainLayout.EndBeginVertical(new Padding(0, 0, 4, 0), new Size(5, 1));
            mainLayout.BeginHorizontal();
            // The Scatter row pairs its label with the Asset Library button, which opens the
            // Welrolor_AssetLibrary command.
            mainLayout.Add(new LabelBuilder(new StringBinding { Text = "Scatter" }).AddStyle(LabelFont.Subheader)
                .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque).SetTextAlignment(TextAlignment.Right).SetWidth(_labelWidth).Build());

            mainLayout.Add(buttonAssets, true);

            mainLayout.EndBeginVertical(new Padding(0, 0, 4, 0), new Size(5, 1));
            mainLayout.BeginHorizontal();

            CustomButton buttonAddObjects = new CustomButtonBuilder(new LabelBuilder("Bake Curves").AddStyle(LabelFont.Subheader).SetTextColor(Settings.Instance.Colors.TextOnHUDColor).Build())
                .SetStyle(VisualStyle.IconRounded).SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium).SetHoverColor(Settings.Instance.Colors.ButtonColorDarker)
                .SetClickAction(b => { return; })
                .Build();

            mainLayout.EndBeginVertical(new Padding(0, 0, 4, 0), new Size(5, 1));
            mainLayout.BeginHorizontal();

            // An empty panel as wide as a label fills the label column, so Start Scattering lines
            // up under the buttons above it.
            mainLayout.Add(new Panel() { Width = _labelWidth });

            // Runs the Welrolor_Scatter command with echo on, like the other command buttons.
            CustomButton buttonScatter = new CustomButtonBuilder(new LabelBuilder("Start Scattering").AddStyle(LabelFont.Subheader).SetTextColor(Settings.Instance.Colors.TextOnHUDColor).Build())
                .SetStyle(VisualStyle.IconRounded).SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium).SetHoverColor(Settings.Instance.Colors.ButtonColorDarker)
                .SetClickAction(b => { RhinoApp.RunScript("Welrolor_Scatter", true); })
                .Build();

            mainLayout.Add(buttonScatter, true);
            mainLayout.EndHorizontal();

            mainLayout.EndVertical();
            mainLayout.Add(null, yscale: true);

            if (DisplayPanel?.Visible ?? false)
            {
                DisplayPanel.UpdateContent(mainLayout);
                return;
            }

            DisplayPanel = new PopupBuilder(mainLayout)
                .SetBackgroundColor(Settings.Instance.Colors.ButtonColorDark).SetBorderColor(Eto.Drawing.Colors.Transparent)
                .AddRoundCorners(6f).DockToViewport().SetPosition(PopupPosition.Center).SetStatic().SetOffset(new Point(0, TopBar.Height))
                .Build();

            DisplayPanel.Show();
            DisplayPanel.MouseEnter -= EnterHUDControls;
            DisplayPanel.MouseEnter += EnterHUDControls;
        }

        /// <summary>
        /// Opens the radial menu of five sketch-editing modes at the cursor.
        /// </summary>
        public static void CreateDonutPopUp()
        {
            // Only the previous SketchWidget is disposed; the display, main and other panels are
            // left as they are.
            InterfaceHelpers.DisposeAndClear(ref SketchWidget);

            // names, icons, tooltips and actions are parallel arrays: entry i of each describes
            // the same sector. All four must keep the same length and order, or labels, icons and
            // behaviour will no longer match.
            string[] names = new string[] {ShapeStrings.Grab, ShapeStrings.Offset, ShapeStrings.PointEdit, ShapeStrings.Set_Slope, ShapeStrings.Glue};
            Icon[] icons = new Icon[] { IconServer.GetHUDSketchIcon(), IconServer.GetHUDOffsetIcon(), IconServer.GetHUDAddPointIcon(), IconServer.GetHUDSetSlopeIcon(), IconServer.GetHUDExtendIcon() };
            string[] tooltips = new string[] { "Grab a Point or a Segment", "Create Offset", "Edit the Control Point", "Set the Slope", "Glue to a Terrain"};
            // Each action sets one MouseMode and stores its own index in the class's SectorActive.
            // For example, choosing the second sector (Offset) sets MouseMode.Offset and
            // SectorActive = 1.
            Action[] actions = new Action[]
            {
                () =>
                {
                    Runtime.WelrolorEditMode.MouseMode = MouseMode.Grab;
                    SectorActive = 0;
                },
                () =>
                {
                    Runtime.WelrolorEditMode.MouseMode = MouseMode.Offset;
                    SectorActive = 1;
                },
                () =>
                {
                    Runtime.WelrolorEditMode.MouseMode = MouseMode.PointEdit;
                    SectorActive = 2;
                },
                () =>
                {
                    Runtime.WelrolorEditMode.MouseMode = MouseMode.SetSlope;
                    SectorActive = 3;
                },
                () =>
                {
                    Runtime.WelrolorEditMode.MouseMode = MouseMode.Glue;
                    SectorActive = 4;
                }
            };

            // The widget opens with its own SectorActive set to 2, the PointEdit sector, but
            // MouseMode is only changed once a sector's action runs. The popup is transparent,
            // takes focus and appears at the cursor position.
            SketchWidget = new PopupBuilder(new DonutWidget(names, icons, actions, tooltips) { SectorActive = 2 }).SetBackgroundColor(Eto.Drawing.Colors.Transparent).SetBorderColor(Eto.Drawing.Colors.Transparent).DockToViewport().SetFocus().SetPosition(PopupPosition.Cursor).Build();
            // Remove-then-add keeps a single EnterHUDControls subscription, the same as on the
            // display panels.
            SketchWidget.MouseEnter -= EnterHUDControls;
            SketchWidget.MouseEnter += EnterHUDControls;
        }
        #endregion

    }

}
