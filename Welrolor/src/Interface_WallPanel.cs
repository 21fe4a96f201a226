/*
 * Builds and mounts the properties overlay for one selected wall. BuildWallPropertyPanel makes the
 * wall the current selection, ending edit mode on any other selected object first. It then creates
 * inputs tied to the wall's offset, end type, join type, direction and influence, and lays them
 * out in one DynamicLayout. The layout has a header, a collapsible Override Detection section and
 * a Bake row, and the finished layout goes to MountPropertiesPanel. The Bake button and
 * ShowBakeSettingsDropdown share the Runtime.Presets bake toggles: the dropdown's checkboxes
 * change them and the Bake click reads them. _panelSemaphore is released at the end, so callers
 * must already hold it.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using UI;
using VisualStyle = UI.VisualStyle;
using CheckBox = UI.CheckBox;

namespace Welrolor
{
    /// <summary>
    /// Wall-editing overlay panel.
    /// Contains wall properties (Offset, EndType, JoinType, Direction, Influence, OverrideDetection) and the Bake row.
    /// </summary>
    public partial class Interface
    {
        #region Wall Editing Panel

        /// <summary>
        /// Builds the wall-specific property overlay panel for a given wall instance.
        /// </summary>
        private static void BuildWallPropertyPanel(Wall wall)
        {
            // The finally block releases _panelSemaphore even if building a control or mounting
            // the panel throws. Without it, a failed build would leave the semaphore held, and the
            // next panel request could wait forever.
            try
            {
                // If the currently shown panel is for a different wall, exit its edit mode first.
                // The same wall can be clicked repeatedly — keep it in place when it already owns this panel.
                if (CurrentSelectedObjectBase != null && CurrentSelectedObjectBase != wall && CurrentSelectedObjectBase.Selected != null)
                {
                    // The null check on Selected means an earlier object with no selection handle
                    // is simply replaced, with nothing to turn off.
                    CurrentSelectedObjectBase.Selected.Active = false;
                }
                // This is assigned before any handler below is created. The Edit Profile, Bake and
                // settings click handlers read CurrentSelectedObjectBase when clicked, not when
                // built, so they act on whatever is selected at that moment.
                CurrentSelectedObjectBase = wall;
                var iconButtonWidth = 35;
                // The slider starts from the wall's current offset and shows values in the
                // document's unit system.
                var offsetInput = new SliderStepperBuilder(wall.Offset.Offset).SetDisplayUnit(Runtime.DocumentUnit).SetHeight(_sliderHeight).Build();
                offsetInput.StartEditing += (s, e) => 
                {
                    // BoundaryEnabled is switched on as soon as an offset edit begins, not when it
                    // ends, so the boundary is on throughout the drag.
                    wall.BoundaryEnabled = true;
                };

                // Each button's width is iconButtonWidth plus a margin, so with 35 these buttons
                // are 38 and 39 wide.
                var buttonButt = ShapeUIHelpers.CreateGenericButtonOnHUD("Butt", Runtime.Presets.LocalIcons.EndTypeButt, iconButtonWidth + 3);
                var buttonRound = ShapeUIHelpers.CreateGenericButtonOnHUD("Round", Runtime.Presets.LocalIcons.EndTypeRound, iconButtonWidth + 4);
                // The toggle is tied to the wall's property by the name "EndType". The extra
                // string list is passed on unchanged to the helper.
                var endTypeToggleSwitch = ShapeUIHelpers.CreateCustomToggleIconLayoutFromEnum("EndType", wall, new[] { buttonButt, buttonRound}, new List<string>{"Polygon"});

                var buttonMiter = ShapeUIHelpers.CreateGenericButtonOnHUD("Miter", Runtime.Presets.LocalIcons.JoinTypeMiter, iconButtonWidth + 3);
                // This second Round button reuses the end-type round icon as a separate instance,
                // because Eto lets a control have only one parent and buttonRound already belongs
                // to the end-type group.
                var buttonRound2 = ShapeUIHelpers.CreateGenericButtonOnHUD("Round", Runtime.Presets.LocalIcons.EndTypeRound, iconButtonWidth + 4);
                var joinTypeToggleSwitch = ShapeUIHelpers.CreateCustomToggleIconLayoutFromEnum("JoinType", wall, new[] { buttonMiter, buttonRound2 });

                // The direction buttons are created with a null icon and the plain icon width of
                // 35.
                var buttonLeft = ShapeUIHelpers.CreateGenericButtonOnHUD("Left", null, iconButtonWidth);
                var buttonRight = ShapeUIHelpers.CreateGenericButtonOnHUD("Right", null, iconButtonWidth);
                var directionToggleSwitch = ShapeUIHelpers.CreateCustomToggleIconLayoutFromEnum("Direction", wall, new[] {
                    buttonLeft, buttonRight});

                var influenceInput = new SliderStepperBuilder(wall.Influence).SetDisplayUnit(Runtime.DocumentUnit).SetHeight(_sliderHeight).Build();
                // The terrain is recomputed once, when an influence edit finishes, instead of on
                // every slider step.
                influenceInput.FinishedEdit += (s, e) =>
                {
                    Runtime.ComputeTerrain.UpdateTerrain();
                };

                // This blank panel of label width sits in front of the Bake button so the button
                // lines up with the input column of the rows above.
                var emptyPanel = new Panel()
                {
                    Width = _labelWidth,
                };

                // The divider is the theme stroke color with its alpha set to 0.35, and all three
                // separators in the panel use it.
                var divider = new Eto.Drawing.Color(Settings.Instance.Colors.StrokeColor, 0.35f);
                DynamicLayout dl = new DynamicLayout
                {
                    Spacing = new Size(15, 0),
                    Padding = new Padding(2, 2),
                    Width = _panelWidth,
                };

                // Name header
                dl.BeginVertical(new Padding(14, 7, 0, 0), new Size(16, 2));
                dl.BeginHorizontal();
                {
                    dl.Add(new ImageView
                    {
                        Image = Runtime.Presets.LocalIcons.Path,
                        Size = Settings.Instance.General.SmallIconButtonSize
                    }, false);
                    dl.Add(new LabelBuilder(wall.Name).AddStyle(LabelFont.Heading1).SetTextAlignment(TextAlignment.Left).SetTextColor(Settings.Instance.Colors.WhiteColorOpaque).SetWidth(_labelWidth).Build(), false);
                    // This stretching null cell takes the leftover width, which keeps the icon and
                    // the name packed against the left edge.
                    dl.Add(null, true);
                }
                dl.EndHorizontal();

                // EndBeginVertical closes the header section and opens the separator section. The
                // 2 px spacers on each side of the 1 px line give it breathing room.
                dl.EndBeginVertical(new Padding(4, 1), new Size(5, 2));
                dl.Add(new Panel { Height = 2 });
                dl.Add(new Panel { Height = 1, BackgroundColor = divider });
                dl.Add(new Panel { Height = 2 });

                dl.EndBeginVertical(new Padding(0, 1, 3, 1), new Size(5, 2));
                // Offset
                dl.BeginHorizontal();
                {
                    dl.Add(new LabelBuilder(new StringBinding() { Text = "Offset" }).AddStyle(LabelFont.Heading3).SetTextColor(Settings.Instance.Colors.WhiteColorOpaque).SetTextAlignment(TextAlignment.Right).SetWidth(_labelWidth).Build());
                    dl.Add(offsetInput);
                }
                dl.EndHorizontal();

                dl.EndBeginVertical(new Padding(0, 1, 4, 1), new Size(5, 2));
                // End Type
                dl.BeginHorizontal();
                {
                    dl.Add(new LabelBuilder(new StringBinding() { Text = "End Type" }).AddStyle(LabelFont.Heading3).SetTextColor(Settings.Instance.Colors.WhiteColorOpaque).SetTextAlignment(TextAlignment.Right).SetWidth(_labelWidth).Build());
                    // The stretching spacer pushes the toggle to the right edge, so toggles in
                    // different rows end in the same column.
                    dl.Add(null, true);
                    dl.Add(endTypeToggleSwitch, false);
                }
                dl.EndHorizontal();

                dl.EndBeginVertical(new Padding(0, 1, 4, 1), new Size(5, 2));
                // Join Type
                dl.BeginHorizontal();
                {
                    dl.Add(new LabelBuilder(new StringBinding() { Text = "Join Type" }).AddStyle(LabelFont.Heading3).SetTextColor(Settings.Instance.Colors.WhiteColorOpaque).SetTextAlignment(TextAlignment.Right).SetWidth(_labelWidth).Build());
                    dl.Add(null, true);
                    dl.Add(joinTypeToggleSwitch, false);
                }
                dl.EndHorizontal();

                // The Edit Profile click does something only when the current selection is a
                // FeatureBase; for any other selection the click does nothing.
                var editButton = new CustomButtonBuilder(new LabelBuilder(new StringBinding() { Text = "Edit Profile" }).AddStyle(LabelFont.Heading3).SetTextColor(Settings.Instance.Colors.WhiteColorOpaque).SetTextAlignment(TextAlignment.Center).SetWidth(_labelWidth).Build(), null).SetStyle(VisualStyle.Solid).SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium).SetHighlightColor(Settings.Instance.Colors.ButtonColorDarker)
                    .SetClickAction((b) =>
                    {
                        if (CurrentSelectedObjectBase is FeatureBase fb)
                        {
                            Welrolor_SizableBuilderBridge.OpenForFeature(fb);
                        }
                    }).Build();

                // Build the content shown under "Override Detection".
                var propertiesContent = new DynamicLayout
                {
                    Spacing = new Size(5, 2),
                    Padding = new Padding(0, 1, 4, 1),
                };
                // These rows are built in their own layout so the Override Detection expander can
                // show or hide them as one block.
                propertiesContent.BeginVertical(new Padding(0, 1, 4, 1), new Size(5, 2));
                // Direction
                propertiesContent.BeginHorizontal();
                {
                    propertiesContent.Add(new LabelBuilder(new StringBinding() { Text = "Direction" }).AddStyle(LabelFont.Heading3).SetTextColor(Settings.Instance.Colors.WhiteColorOpaque).SetTextAlignment(TextAlignment.Right).SetWidth(_labelWidth).Build());
                    propertiesContent.Add(null, true);
                    propertiesContent.Add(directionToggleSwitch, false);
                }
                propertiesContent.EndHorizontal();

                propertiesContent.EndBeginVertical(new Padding(0, 1, 3, 1), new Size(5, 2));
                // Influence
                propertiesContent.BeginHorizontal();
                {
                    propertiesContent.Add(new LabelBuilder(new StringBinding() { Text = "Influence" }).AddStyle(LabelFont.Heading3).SetTextColor(Settings.Instance.Colors.WhiteColorOpaque).SetTextAlignment(TextAlignment.Right).SetWidth(_labelWidth).Build());
                    propertiesContent.Add(influenceInput);
                }
                propertiesContent.EndHorizontal();

                propertiesContent.EndBeginVertical(new Padding(0, 4, 4, 1), new Size(5, 2));
                propertiesContent.BeginHorizontal();
                // Equal stretching spaces on both sides of the Edit Profile button center it
                // horizontally.
                propertiesContent.AddSpace(true);
                propertiesContent.Add(editButton, false);
                propertiesContent.AddSpace(true);
                propertiesContent.EndHorizontal();
                propertiesContent.EndVertical();

                    // --- Override Detection section ---
                    var overrideDetectionPanel = new ExpanderBuilder("Override Detection", propertiesContent, wall.ManualDetection)
                        .AddToggleSwitch()
                        .Build();
                // Watch for size changes triggered by the toggle
                overrideDetectionPanel.SizeChanged -= ExpanderSizeChangedSync;
                // Removing the handler before adding it ensures ExpanderSizeChangedSync is
                // subscribed only once to this expander.
                overrideDetectionPanel.SizeChanged += ExpanderSizeChangedSync;
                // --- Bake row ---
                var bakeButtonWidget = new CustomButtonBuilder(
                    new LabelBuilder(new StringBinding() { Text = "Bake" }).AddStyle(LabelFont.Heading3).SetTextColor(Settings.Instance.Colors.WhiteColorOpaque).SetTextAlignment(TextAlignment.Center).SetWidth(_labelWidth).Build(),
                    null).SetStyle(VisualStyle.Solid)
                         .SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium)
                         .SetHighlightColor(Settings.Instance.Colors.ButtonColorDarker)
                         .SetClickAction((b) =>
                         {
                             // If the selection has since changed to something that is not a Wall,
                             // the wall this panel was built for is used instead. The null return
                             // then only happens when that wall is null too.
                             var bakeWall = (CurrentSelectedObjectBase as Wall) ?? wall;
                             if (bakeWall == null) return;
                             // Mode reads from the dropdown popup toggles
                             if (Runtime.Presets.BakeIncludeCurve.Active) bakeWall.BakeCurves();
                             // Objects are baked only when the Sizables toggle is on.
                             if (Runtime.Presets.BakeIncludeSizable.Active) bakeWall.BakeWallObjects();
                         }).Build();
                // The settings button applies the same fallback as the Bake click, so the dropdown
                // gets the current wall or, failing that, the panel's own wall.
                var bakeSettingsButton = new CustomButtonBuilder(
                        new ImageView()
                        {
                            Image = Settings.Instance.Icons.Settings,
                            Size = Settings.Instance.General.SmallIconButtonSize
                        },
                        null)
                    .SetStyle(VisualStyle.Standard)
                    .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                    .SetHoverColor(Settings.Instance.Colors.ButtonColorDarker)
                    .SetClickAction((b) => ShowBakeSettingsDropdown(b, (CurrentSelectedObjectBase as Wall) ?? wall))
                    .Build();

                // Assemble the rest of the panel: Override Detection section + Bake row
                dl.EndBeginVertical(new Padding(0, 1, 3, 1), new Size(5, 2));
                dl.BeginHorizontal();
                {
                    // This row holds only a label-width blank panel and acts as vertical spacing
                    // before the next divider.
                    dl.Add(new Panel { Width = _labelWidth });
                }
                dl.EndHorizontal();

                dl.EndBeginVertical(new Padding(8, 6, 8, 4), new Size(5, 2));
                    // The divider is built the same way as the header's, but its section has more
                    // horizontal padding, so this line is inset more.
                    dl.Add(new Panel { Height = 2 });
                    dl.Add(new Panel { Height = 1, BackgroundColor = divider });
                    dl.Add(new Panel { Height = 2 });

                dl.EndBeginVertical(new Padding(0, 1, 3, 1), new Size(5, 2));
                // The expander gets its own section so its padding stays apart from the divider
                // rows around it.
                dl.Add(overrideDetectionPanel);

                dl.EndBeginVertical(new Padding(8, 6, 8, 2), new Size(5, 2));
                dl.Add(new Panel { Height = 4 });
                // Here the spacers are 4 px instead of 2, leaving more room above the Bake row.
                dl.Add(new Panel { Height = 1, BackgroundColor = divider });
                dl.Add(new Panel { Height = 4 });

                dl.EndBeginVertical(new Padding(0, 1, 4, 1), new Size(5, 2));
                dl.BeginHorizontal();
                {
                    dl.Add(emptyPanel);
                    // In the Bake row only the Bake button stretches; the 4 px gap and the
                    // settings icon keep fixed widths at the right end.
                    dl.Add(bakeButtonWidget, true);
                    dl.Add(new Panel { Width = 4 });
                    dl.Add(bakeSettingsButton, false);
                }
                dl.EndHorizontal();

                // Trailing vertical space
                dl.Add(null, null, true);

                // This closes the last section opened by EndBeginVertical, so every begin in the
                // layout has a matching end before it is mounted.
                dl.EndVertical();

                // The layout is handed over only once it is fully assembled, together with the
                // wall it edits.
                MountPropertiesPanel(dl, wall);
            }
            finally
            {
                // This release matches the wait done before this method was called and runs on
                // both the normal and the exception path.
                _panelSemaphore.Release();
            }
        }

        #endregion

        #region Bake Settings Dropdown

        /// <summary>
        /// Surfaces the bake-mode options (Curve / Sizables toggles) as a right-aligned popup dropdown anchored
        /// to the settings button.
        /// </summary>
        private static void ShowBakeSettingsDropdown(CustomButton anchor, Wall wall)
        {
            // Without an anchor the popup has nothing to position against, so the method returns
            // without showing anything. The wall argument is only null-checked here.
            if (anchor == null || wall == null) return;

            // Each option is a checkbox bound to the matching bake preset
            var curveCheck = new CheckBox("Curve", Runtime.Presets.BakeIncludeCurve, Eto.Drawing.Colors.White);
            // Both checkboxes are bound to the same preset toggles the Bake click reads, so
            // ticking them here changes what the next Bake produces.
            var sizablesCheck = new CheckBox("Sizables", Runtime.Presets.BakeIncludeSizable, Eto.Drawing.Colors.White);

            // Two checkbox rows stacked vertically.
            var items = new System.Collections.ObjectModel.ObservableCollection<Control>
            {
                curveCheck,
                sizablesCheck,
            };

            // Vertical orientation, right-aligned to the settings button.
            var popup = Popup.CreateDropDown(
                anchor,
                items,
                columns: 1,
                controlsBefore: null,
                controlsAfter: null,
                padding: new Padding(8, 6, 8, 6),
                backgroundColor: Eto.Drawing.Colors.Transparent,
                popupPosition: PopupPosition.Right);
            // Width and background are set after the popup is created. The backgroundColor passed
            // to CreateDropDown is transparent, while the popup itself gets the dark button color.
            popup.Width = 100;
            popup.BackgroundColor = Settings.Instance.Colors.ButtonColorDark;
            // A new popup, with new checkboxes, is built and shown on every click of the settings
            // button.
            popup.Show();
        }

        #endregion
    }
}
