/*
 * Builds the property panel shown for a selected path and wires its controls to that path and to
 * the terrain. The entry method first takes over the shared current selection, then creates
 * sliders for the path's offset and its cut and fill slopes. The handlers on those sliders
 * recompute the terrain once an edit finishes. Toggle rows, an optional floor slope section, a
 * collapsible slope override group and reset and bake buttons are stacked into one DynamicLayout,
 * which is handed to MountPropertiesPanel. The build runs inside try/finally, so _panelSemaphore
 * is released however the build ends. ResetOffsets changes the offsets through a Rhino undo record
 * and then refreshes the boundary, terrain and views, while ResetSlopes clears the rib line
 * activations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Eto.Forms;
using Eto.Drawing;
using UI;
using Rhino.Display;
using Rhino.UI;

using static Welrolor.ShapeUIHelpers;


namespace Welrolor
{
    public partial class Interface
    {

        /// <summary>
        /// Every handler built here closes over welrolorPath, so it keeps acting on this path even
        /// after the selection changes. The one exception is Apply Override, which reads
        /// CurrentSelectedObjectBase when clicked.
        /// </summary>
        static void BuildWelrolorPathPropertyPanel(WelrolorPath welrolorPath)
        {
            // All the building and the mounting sit inside the try, so the finally below still
            // releases the semaphore if a builder or an event subscription throws.
            try
            {
                // Control Current SelectedObjectBase
                if (CurrentSelectedObjectBase != null && CurrentSelectedObjectBase != welrolorPath)
                    if (CurrentSelectedObjectBase.Selected != null)
                        CurrentSelectedObjectBase.Selected.Active = false;

                // This is assigned only after the previous object's Selected marker has been
                // switched off. When the same path is rebuilt, the check above skips that step, so
                // its own marker stays active.
                CurrentSelectedObjectBase = welrolorPath;


                // Offset Slider
                var sliderOffset = new UI.SliderStepperBuilder(welrolorPath.Offset.Offset)
                    .SetDisplayUnit(Runtime.DocumentUnit, false)
                    .SetHeight(_sliderHeight)
                    .Build();
                // Puts the terrain into its interactive edit display as soon as dragging starts,
                // before any rebuild happens on FinishedEdit.
                sliderOffset.StartEditing += (s, e) => (Runtime.ShapeData.Terrain.FirstOrDefault() as Terrain)?.WelrolorEditMode_DraggingStarted(s, e);
                // The handler does nothing when the shape data holds no terrain, so editing the
                // offset in a scene without terrain triggers no recompute.
                sliderOffset.FinishedEdit += (s, e) =>
                {
                    if (Runtime.ShapeData.Terrain.Any())
                    {
                        Terrain _terrain = (Terrain)Runtime.ShapeData.Terrain[0];
                        // All three slider handlers in this method pass -1, while ResetOffsets
                        // calls UpdateTerrain with no argument.
                        Runtime.ComputeTerrain.UpdateTerrain(-1);
                    }
                };




                // ---- Override 
                // Slider 
                var sliderCutSlope = new UI.SliderStepperBuilder(welrolorPath.CuttingOffset.Slope)
                    .SetDisplayUnit(new UnitBinding() { Unit = UI.Unit.Percentage }, false)
                    .SetHeight(_sliderHeight)
                    .Build();

                // Fill
                var sliderFillSlope = new UI.SliderStepperBuilder(welrolorPath.FillingOffset.Slope)
                    .SetDisplayUnit(new UnitBinding() { Unit = UI.Unit.Percentage }, false)
                    .SetHeight(_sliderHeight)
                    .Build();


               

                // Assembly
                var baseContentLayout = new DynamicLayout() { Spacing = new Size(5, 2) };
                // Each vertical section of a DynamicLayout lays out its own table, so the cut,
                // fill and button rows size their columns independently.
                baseContentLayout.BeginVertical(new Padding(0, 1, 0, 0), new Eto.Drawing.Size(5, 2));

                baseContentLayout.BeginHorizontal();
                // The label column is fixed at _labelWidth and right aligned, so these labels line
                // up with the labels in the main content.
                baseContentLayout.Add(new LabelBuilder(new StringBinding() { Text = "Cut Slope" })
                    .AddStyle(LabelFont.Small)
                    .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                    .SetTextAlignment(TextAlignment.Right)
                    .SetWidth(_labelWidth)
                    .Build());
                baseContentLayout.Add(sliderCutSlope);
                baseContentLayout.EndHorizontal();


                // Finish Edit Functions: the terrain is rebuilt once editing has finished,
                // not on every value change of the slider.
                sliderCutSlope.FinishedEdit += (s, e) =>
                {
                    // Rebuild With Upadated Slope
                    Runtime.ComputeTerrain.UpdateTerrain(-1);
                };

                // This handler is subscribed before the terrain's DraggingEnded handler below.
                // Because event handlers run in subscription order, the rebuild runs first when
                // the edit finishes.
                sliderFillSlope.FinishedEdit += (s, e) =>
                {
                    // Rebuild With Upadated Slope
                    Runtime.ComputeTerrain.UpdateTerrain(-1);
                };


                // Terrain[0] is read once, at build time, so the fill slider stays tied to that
                // terrain instance. With no terrain present, neither edit-mode handler is
                // attached.
                if (Welrolor.Runtime.ShapeData.Terrain.Any())
                {

                    //Edit Mode activates
                    sliderFillSlope.StartEditing += ((Terrain)Runtime.ShapeData.Terrain[0]).WelrolorEditMode_DraggingStarted;
                    // EditMode ends
                    sliderFillSlope.FinishedEdit += ((Terrain)Runtime.ShapeData.Terrain[0]).WelrolorEditMode_DraggingEnded;
                }


                // Apply Override Button
                var applyOverrideButton = new CustomButtonBuilder(new LabelBuilder(new StringBinding() { Text = "Apply Override" })
                    .AddStyle(LabelFont.Small)
                    .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                    .SetTextAlignment(TextAlignment.Center)
                    .SetWidth(_labelWidth)
                    .Build(), null)
                    .SetStyle(VisualStyle.Primary)
                    .SetBackgroundColor(UI.Settings.Instance.Colors.ButtonColorMedium)
                    .SetHighlightColor(UI.Settings.Instance.Colors.ButtonColorDarker)
                    .SetClickAction((b) =>
                {
                    // The pattern match skips the call when the current selection is no longer a
                    // WelrolorPath, for example after another object became selected.
                    if (CurrentSelectedObjectBase is WelrolorPath curPath)
                        curPath.ApplyOverriddenSlope(0.1);
                }).Build();

                // Assembly
                baseContentLayout.EndBeginVertical(new Padding(0, 1, 0, 0), new Eto.Drawing.Size(5, 2));

                baseContentLayout.BeginHorizontal();
                baseContentLayout.Add(new LabelBuilder(new StringBinding() { Text = "Fill Slope" })
                    .AddStyle(LabelFont.Small)
                    .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                    .SetTextAlignment(TextAlignment.Right)
                    .SetWidth(_labelWidth)
                    .Build());
                baseContentLayout.Add(sliderFillSlope);
                baseContentLayout.EndHorizontal();

                // A third section holds the Apply Override button. An empty panel of _labelWidth
                // fills the label column, so the button starts at the same x position as the
                // sliders.
                baseContentLayout.EndBeginVertical(new Padding(0, 1, 0, 0), new Eto.Drawing.Size(5, 2));
                baseContentLayout.BeginHorizontal();
                baseContentLayout.Add(new Panel() { Width = _labelWidth });
                // Passing true lets the button stretch across the rest of the row.
                baseContentLayout.Add(applyOverrideButton, true);
                baseContentLayout.EndHorizontal();


                // This closes the last section; the whole layout becomes the body of the Override
                // Slope expander.
                baseContentLayout.EndVertical();


                // The Override Slope group is wrapped with a toggle switch in its header. Its
                // initial state comes from welrolorPath.SlopeOverrideEnabled.
                UI.Expander expander = new ExpanderBuilder("Override Slope"
                    , baseContentLayout, welrolorPath.SlopeOverrideEnabled)
                    .AddToggleSwitch()
                    .Build();

 
                // Layers
                var baseLayersIcon = Settings.Instance.Icons.Bake;

                // Bake Curves Button
                var bakeCurvesButton = new DynamicLayout() { Spacing = new Size(5, 5) };
                // The Bake Curves, Reset Slopes and Reset Offsets labels each get their own
                // one-row layout, which later becomes the content of a CustomButton.
                bakeCurvesButton.BeginHorizontal();
                bakeCurvesButton.Add(new LabelBuilder(new StringBinding() { Text = "Bake Curves" })
                    .AddStyle(LabelFont.Small)
                    .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                    .SetTextAlignment(TextAlignment.Center)
                    .SetWidth(_labelWidth)
                    .Build());


                // Reset Slope
                var resetSlopeButton = new DynamicLayout() { Spacing = new Size(5, 5) };
                // Unlike the other two labels, this one sets no width, so its size follows its
                // text.
                resetSlopeButton.BeginHorizontal();
                resetSlopeButton.Add(new LabelBuilder(new StringBinding() { Text = "Reset Slopes" })
                    .AddStyle(LabelFont.Small)
                    .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                    .SetTextAlignment(TextAlignment.Center)
                    .Build());


                // Reset Offsets
                var resetOffsetsButton = new DynamicLayout() { Spacing = new Size(5, 5) };
                resetOffsetsButton.BeginHorizontal();
                resetOffsetsButton.Add(new LabelBuilder(new StringBinding() { Text = "Reset Offsets" })
                    .AddStyle(LabelFont.Small)
                    .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                    .SetTextAlignment(TextAlignment.Center)
                    .SetWidth(_labelWidth)
                    .Build());


                // --- end -----------

                // Build Contents
                var content = new DynamicLayout()
                {
                    Spacing = new Size(15, 0),
                    Padding = new Padding(2, 2),
                    Width = _panelWidth
                };

                // These spacers fill the label column in the button rows, so each button lines up
                // with the sliders and toggles.
                var spaceLeft = new Panel() { Width = _labelWidth };
                var spaceRight = new Panel() { Width = _labelWidth };
                var spaceBottom = new Panel() { Width = _labelWidth };
                var spaceBottomConfig = new Panel() { Width = _labelWidth };

                // --- PROFILES HEADER
                // Base button width. The two-icon rows add 3 and 4 so that their widths differ
                // slightly from the text-only profile row.
                int width = 35;
                // Each toggle row gets new button instances, because an Eto control can have only
                // one parent. That is why the Round icon gets a second button for the join row.
                var butt = CreateGenericButtonOnHUD("Butt", Runtime.Presets.LocalIcons.EndTypeButt, width + 3);
                var round = CreateGenericButtonOnHUD("Round", Runtime.Presets.LocalIcons.EndTypeRound, width + 4);

                // Only the end type row passes a string list, which holds "Polygon"; the other two
                // rows pass null.
                var buttonLayoutEndType = CreateCustomToggleIconLayoutFromEnum
                    ("EndType", welrolorPath, new CustomButton[] { butt, round }, new List<string>() { "Polygon" }, 1);
                var miter = CreateGenericButtonOnHUD("Miter", Runtime.Presets.LocalIcons.JoinTypeMiter, width + 3);
                var miterRound = CreateGenericButtonOnHUD("Round", Runtime.Presets.LocalIcons.EndTypeRound, width + 4);

                var buttonLayoutJoinType = CreateCustomToggleIconLayoutFromEnum
                    ("JoinType", welrolorPath, new CustomButton[] { miter, miterRound }, null, 1);

                // The profile buttons show text only, with a null icon, and all use the base width
                // of 35.
                var line = CreateGenericButtonOnHUD("Straight", null, width);
                var filled = CreateGenericButtonOnHUD("Concave", null, width);
                var proj = CreateGenericButtonOnHUD("Convex", null, width);
                var bezier = CreateGenericButtonOnHUD("Bezier", null, width);

                var buttonLayoutProfileType = CreateCustomToggleIconLayoutFromEnum
                    ("Profile", welrolorPath, new CustomButton[] { line, filled, proj, bezier }, null, 1);

                // The stroke colour at 35% opacity is used for all three horizontal divider lines.
                var borderColor = new Eto.Drawing.Color(Settings.Instance.Colors.StrokeColor, alpha: 0.35f);

                // --- PROPERTIES HEADER
                content.BeginVertical(new Padding(14, 7, 0, 0), new Eto.Drawing.Size(16, 2));
                content.BeginHorizontal();
                // Passing false keeps the icon and the name at their own widths instead of
                // stretching them.
                content.Add(new ImageView()
                { Image = Runtime.Presets.LocalIcons.Path, Size = UI.Settings.Instance.General.SmallIconButtonSize },
                                        false);
                content.Add(new LabelBuilder(welrolorPath.Name)
                            .AddStyle(LabelFont.Medium)
                            .SetTextAlignment(TextAlignment.Left)
                            .SetTextColor(UI.Settings.Instance.Colors.WhiteColorOpaque)
                            .SetWidth(_labelWidth).Build()
                        , false);


                // Expand if not enough width is available
                content.Add(null, true);
                content.EndHorizontal();





                // Build Terrain Settings
                content.EndBeginVertical(new Padding(4, 1), new Eto.Drawing.Size(5, 2));

                // Each divider is a 2 px gap, a 1 px line in borderColor and another 2 px gap,
                // which puts 5 px between the header and the settings.
                content.Add(new Panel() { Height = 2 });
                content.Add(new Panel() { Height = 1, BackgroundColor = borderColor });
                content.Add(new Panel() { Height = 2 });


                content.EndBeginVertical(new Padding(0, 1, 3, 1), new Eto.Drawing.Size(5, 2));
                content.BeginHorizontal();
                content.Add(new LabelBuilder(new StringBinding() { Text = "Offset" })
                    .AddStyle(LabelFont.Small)
                    .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                    .SetTextAlignment(TextAlignment.Right)
                    .SetWidth(_labelWidth)
                    .Build());
                // The offset slider was created and wired to the terrain at the top of the method;
                // it is only placed here.
                content.Add(sliderOffset);
                content.EndHorizontal();

                content.EndBeginVertical(new Padding(0, 1, 4, 1), new Eto.Drawing.Size(5, 2));
                content.BeginHorizontal();
                content.Add(new LabelBuilder(new StringBinding() { Text = "End Type" })
                    .AddStyle(LabelFont.Small)
                    .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                    .SetTextAlignment(TextAlignment.Right)
                    .SetWidth(_labelWidth)
                    .Build());
                // A scaled null cell pushes the end type buttons to the right edge. The profile
                // row below has no such cell, so its buttons sit directly beside the label.
                content.Add(null, true);
                content.Add(buttonLayoutEndType, false);
                content.EndHorizontal();

                content.EndBeginVertical(new Padding(0, 1, 4, 1), new Eto.Drawing.Size(5, 2));
                content.BeginHorizontal();
                content.Add(new LabelBuilder(new StringBinding() { Text = "Join Type" })
                    .AddStyle(LabelFont.Small)
                    .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                    .SetTextAlignment(TextAlignment.Right)
                    .SetWidth(_labelWidth)
                    .Build());
                content.Add(null, true);
                content.Add(buttonLayoutJoinType, false);
                content.EndHorizontal();


                content.EndBeginVertical(new Padding(0, 1, 4, 1), new Eto.Drawing.Size(5, 2));
                content.BeginHorizontal();
                content.Add(new LabelBuilder(new StringBinding() { Text = "Profile" })
                    .AddStyle(LabelFont.Small)
                    .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                    .SetTextAlignment(TextAlignment.Right)
                    .SetWidth(_labelWidth)
                    .Build());
                content.Add(buttonLayoutProfileType, false);
                content.EndHorizontal();


                // Reset Offsets
                content.EndBeginVertical(new Padding(0, 1, 4, 1), new Eto.Drawing.Size(5, 2));
                content.BeginHorizontal();
                // spaceBottom takes the label column, so the reset button starts where the sliders
                // start.
                content.Add(spaceBottom);

                // The click acts on the welrolorPath captured at build time, not on the current
                // selection.
                content.Add(new CustomButtonBuilder(resetOffsetsButton, null)
                    .SetStyle(VisualStyle.Primary)
                    .SetBackgroundColor(UI.Settings.Instance.Colors.ButtonColorMedium)
                    .SetHighlightColor(UI.Settings.Instance.Colors.ButtonColorDarker)
                    .SetClickAction((b) => ResetOffsets(welrolorPath))
                    .Build()
                    , true);

                content.EndHorizontal();

                // --- TERRAIN SLOPES
                bool isFlora = SurfaceSlopeTools.CanHaveSlope(welrolorPath);
                // The floor slope section exists only for paths that pass CanHaveSlope; other
                // paths show no slope row at all.
                if (isFlora)
                {
                    var sslope = welrolorPath.SurfaceSlope;
                    // The status is read once at build time. For example, an active slope with 2
                    // arrows and 1 ridge shows "2 arrow(s), 1 ridge(s) - heights locked", while a
                    // null or inactive slope shows the flat text.
                    string slopeState = sslope != null && sslope.IsActive
                        ? $"{sslope.Arrows.Count} arrow(s), {sslope.Ridges.Count} ridge(s) - heights locked"
                        : "Flat / free heights";

                    // A top padding of 6 sets the floor slope section apart from the Reset Offsets
                    // row above it.
                    content.EndBeginVertical(new Padding(0, 6, 4, 1), new Eto.Drawing.Size(5, 2));
                    content.BeginHorizontal();
                    content.Add(new LabelBuilder(new StringBinding() { Text = "Floor Slope" })
                        .AddStyle(LabelFont.Small)
                        .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                        .SetTextAlignment(TextAlignment.Right)
                        .SetWidth(_labelWidth)
                        .Build());
                    // Passing true lets the status text take the rest of the row, so it is not
                    // limited to the label width.
                    content.Add(new LabelBuilder(new StringBinding() { Text = slopeState })
                        .AddStyle(LabelFont.Small)
                        .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                        .SetTextAlignment(TextAlignment.Left)
                        .Build(), true);
                    content.EndHorizontal();

                    content.EndBeginVertical(new Padding(0, 1, 4, 1), new Eto.Drawing.Size(5, 2));
                    content.BeginHorizontal();
                    content.Add(new Panel() { Width = _labelWidth });
                    // Edit Slope is shown for every path that reaches this branch and hands the
                    // path to the floor slope editor.
                    content.Add(SlopeButton("Edit Slope", () =>
                    {
                        Welrolor_FloorSlope.OpenForFeature(welrolorPath);
                    }), true);
                    // Remove Slope appears under the same condition that produces the
                    // locked-heights status text.
                    if (sslope != null && sslope.IsActive)
                    {
                        content.Add(SlopeButton("Remove Slope", () =>
                        {
                            // The slope is cleared (undoably), the view is redrawn and the panel
                            // is rebuilt, which updates the status label above.
                            Welrolor_FloorSlope.RemoveSlope(welrolorPath);
                        }), true);
                    }
                    content.EndHorizontal();
                }

                // Bottom
                content.EndBeginVertical(new Padding(8, 6, 8, 4), new Eto.Drawing.Size(5, 2));
                // This divider uses the same 2 px gaps as the one under the header.
                content.Add(new Panel() { Height = 2 });
                content.Add(new Panel() { Height = 1, BackgroundColor = borderColor });
                content.Add(new Panel() { Height = 2 });

                content.EndBeginVertical(new Padding(0, 1, 4, 1), new Eto.Drawing.Size(5, 2));
                content.Add(expander);

                // Two EndBeginVertical calls in a row leave one empty section between the expander
                // and the Reset Slopes row.
                content.EndBeginVertical(new Padding(0, 1, 4, 1), new Eto.Drawing.Size(5, 2));
                content.EndBeginVertical(new Padding(0, 1, 4, 1), new Eto.Drawing.Size(5, 2));
                content.BeginHorizontal();
                content.Add(spaceRight);
                // Reset Slopes acts on the path captured when the panel was built.
                content.Add(new CustomButtonBuilder(resetSlopeButton, null)
                    .SetStyle(VisualStyle.Primary)
                    .SetBackgroundColor(UI.Settings.Instance.Colors.ButtonColorMedium)
                    .SetHighlightColor(UI.Settings.Instance.Colors.ButtonColorDarker)
                    .SetClickAction((b) => ResetSlopes(welrolorPath))
                    .Build(), true);
                content.EndHorizontal(); 

                // Bake Curves
                content.EndBeginVertical(new Padding(8, 6, 8, 2), new Eto.Drawing.Size(5, 2));
                // This divider uses 4 px gaps instead of 2, which gives the bake action more
                // space.
                content.Add(new Panel() { Height = 4 });
                content.Add(new Panel() { Height = 1, BackgroundColor = borderColor });
                content.Add(new Panel() { Height = 4 });

                content.EndBeginVertical(new Padding(0, 1, 4, 1), new Eto.Drawing.Size(5, 2));
                content.BeginHorizontal();
                content.Add(spaceLeft);
                // The bake button passes no scaling argument, while both reset buttons pass true.
                content.Add(new CustomButtonBuilder(bakeCurvesButton, null)
                    .SetStyle(VisualStyle.Primary)
                    .SetBackgroundColor(UI.Settings.Instance.Colors.ButtonColorMedium)
                    .SetHighlightColor(UI.Settings.Instance.Colors.ButtonColorDarker)
                    .SetClickAction((b) => welrolorPath.BakeCurves())
                    .Build());
                content.EndHorizontal();

               
                // A vertically scaled null cell absorbs the spare height, which keeps the rows
                // packed at the top.
                content.Add(null, yscale: true);
                content.EndVertical();
                // Removing the handler before adding it keeps ExpanderSizeChangedSync attached
                // only once to this expander instance.
                expander.SizeChanged -= ExpanderSizeChangedSync;
                expander.SizeChanged += ExpanderSizeChangedSync;

                // Mounting happens only after every section has been closed, and the path is
                // passed along with the finished content.
                MountPropertiesPanel(content, welrolorPath);
            }
            finally
            {
                // Release semaphore
                _panelSemaphore.Release();
            }

            // A local helper for the floor slope buttons. It ignores the clicked button argument
            // and only runs the given action.
            Control SlopeButton(string text, Action action) => new CustomButtonBuilder(new LabelBuilder(new StringBinding() { Text = text })
                .AddStyle(LabelFont.Small)
                .SetTextColor(Settings.Instance.Colors.WhiteColorOpaque)
                .SetTextAlignment(TextAlignment.Center)
                .Build(), null)
                .SetStyle(VisualStyle.Primary)
                .SetBackgroundColor(UI.Settings.Instance.Colors.ButtonColorMedium)
                .SetHighlightColor(UI.Settings.Instance.Colors.ButtonColorDarker)
                .SetClickAction((b) => action()).Build();

        } // End: BuildWelrolorPathPropertyPanel

        /// <summary>
        /// Drops the path's variable offset points, so the whole path takes the offset slider's
        /// value again. One undo step brings them back.
        /// </summary>
        static void ResetOffsets(WelrolorPath welrolorPath)
        {
            // The document is captured once, so the undo record, the undo event and the redraw all
            // go to the same document.
            var doc = RhinoDoc.ActiveDoc;
            // CreateUndoableAction supplies the undo handler that the lambda registers. Once the
            // call returns, TransformOperation is set back to None.
            welrolorPath.CustomCurve.CreateUndoableAction(undo =>
            {
                // The record is stored in Runtime.UndoRecord before the undo event is added and
                // before any data changes, so the event and the reset fall under that record.
                Runtime.UndoRecord = doc.BeginUndoRecord("Reset Welrolor path offsets");
                doc.AddCustomUndoEvent("Reset Welrolor path offsets", undo);
                // The reset runs last, only after its undo event has been registered.
                welrolorPath.Offset.ResetVariableOffsetData();
            }, TransformOperation.ModifyingCustomCurveBinding);
            welrolorPath.CustomCurve.TransformOperation = TransformOperation.None;
            // The boundary is refreshed before the terrain, and only when the path has one.
            welrolorPath.Boundary?.UpdateBoundary();
            Runtime.ComputeTerrain.UpdateTerrain();
            doc.Views.Redraw();
        }

        /// <summary>
        /// Drops the slope-derived cut offsets and their active riblines (what Apply Override
        /// set), and rebuilds the terrain.
        /// </summary>
        static void ResetSlopes(WelrolorPath welrolorPath)
        {
            // When RiblineGroup is null, the call is skipped and the method changes nothing.
            welrolorPath.RiblineGroup?.ClearAllRiblineActivations();
        }




       
    } // End interface
}// End Welrolor
