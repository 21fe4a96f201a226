/*
 * Builds the hint panel that pairs mouse buttons and modifier keys with the action each one
 * triggers in the current edit mode. UpdateHintLayout reads Runtime.WelrolorEditMode.MouseMode and
 * builds a fresh DynamicLayout. In it, each hint is a row made of a right-aligned key column, an
 * arrow label and a description label. The layout then becomes HintPanel's content. When HintPanel
 * already had content and DisplayPanel exists, DisplayPanel's content height is also shifted by
 * the change in preferred height. HintPanel, DisplayPanel, _labelWidth and SlopeSliderStepper are
 * shared with the rest of the partial Interface class, while every key button and label here is
 * created anew on each call.
 */
using Eto.Forms;
using Grasshopper;
using Rhino;

using MouseEventArgs = Eto.Forms.MouseEventArgs;
using Panel = Eto.Forms.Panel;

namespace Welrolor
{
    public partial class Interface
    {
        /// <summary>
        /// Rebuilds the hint panel from scratch for the current Runtime.WelrolorEditMode.MouseMode and
        /// swaps it into HintPanel. If the mode matches no case, the layout stays empty and still
        /// replaces the old content, so the panel goes blank.
        /// </summary>
        private static void UpdateHintLayout()
        {
            // The hint labels' style: the HUD content font.
            const UI.LabelFont HintFont = UI.LabelFont.ContentOnHUD;
            // A new top-level layout is built on every call rather than editing the old one, so no
            // control from an earlier mode's hints survives the swap at the end.
            DynamicLayout layout = new DynamicLayout();
            layout.Spacing = new Eto.Drawing.Size(5, 5);
            // Eto's Padding takes left, top, right, bottom, so the right edge gets 6 pixels and
            // the other three sides 2 each.
            layout.Padding = new Eto.Drawing.Padding(2, 2, 6, 2);
            // Passed to SetWidth on every hint label, both the key-name labels inside the key
            // columns and the descriptions to the right of the arrows.
            int width = 75;
            // The Alt, Ctrl and Shift key buttons are built once per call and placed in at most
            // one row per case. An Eto control can sit in only one container, so a row that needs
            // a second Ctrl button builds its own.
            var alt = InterfaceHelpers.CreateModifyingKeyButtonForDisplay("Alt");
            // Separate arrow labels exist for the same reason: each row needs its own instance. In
            // every case altArrow fills the first row and altArrow2 fills the Alt row.
            var altArrow = new UI.LabelBuilder("=>")
                                .AddStyle(HintFont)
                                .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                .Build();
            var altArrow2 = new UI.LabelBuilder("=>")
                                .AddStyle(HintFont)
                                .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                .Build();
            // The Ctrl key button shown in the Ctrl row of the Grab, Offset, PointEdit and Glue
            // hints.
            var ctrl = InterfaceHelpers.CreateModifyingKeyButtonForDisplay("Ctrl");
            var ctrlArrow = new UI.LabelBuilder("=>")
                                .AddStyle(HintFont)
                                .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                .Build();
            // The Shift key button. The Offset case uses no Shift button, although it does use
            // shiftArrow for its Ctrl plus Right Clk row.
            var shift = InterfaceHelpers.CreateModifyingKeyButtonForDisplay("Shift");
            var shiftArrow = new UI.LabelBuilder("=>")
                                .AddStyle(HintFont)
                                .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                .Build();
            // Only the Glue case places shiftArrow2, on its fifth row, the Right Clk row. The
            // other cases leave it unused for this call.
            var shiftArrow2 = new UI.LabelBuilder("=>")
                                .AddStyle(HintFont)
                                .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                .Build();

            // Only one case runs per call, so each shared arrow and key control above goes into at
            // most one row. Disabled falls through to Grab and shows the same four hints.
            switch (Runtime.WelrolorEditMode.MouseMode)
            {
                case MouseMode.Disabled:
                case MouseMode.Grab:
                    // Each case opens a vertical section with 5 pixels of horizontal and 2 of
                    // vertical spacing. Each later hint row gets a sibling section with the same
                    // spacing.
                    layout.BeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                    {
                        // First row: the left-click action. The key column holds a text label
                        // instead of a key button.
                        layout.BeginHorizontal();
                        {
                            // Nested layout for the key column. The null cell with xscale comes
                            // first and takes the spare width, which pushes the key label or
                            // button to the column's right edge, next to the arrow.
                            var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                            modifyingKeyLayout.BeginHorizontal();
                            modifyingKeyLayout.Add(null, xscale: true);
                            // Right-aligned and fixed at width 75. The trailing space in the text
                            // adds a gap before the arrow.
                            var xlblKeyToolName = new UI.LabelBuilder("Left Clk ")
                                .AddStyle(HintFont)
                                .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                .SetWidth(width)
                                .Build();
                            // Each key column is set to _labelWidth. Every row sits in its own
                            // vertical section and the rows share no column widths, so this fixed
                            // width is what lines the arrows up under one another.
                            modifyingKeyLayout.Width = _labelWidth;
                            modifyingKeyLayout.Add(xlblKeyToolName, xscale: true);
                            var toolDescription = new UI.LabelBuilder("Grab a Point")
                                .AddStyle(HintFont)
                                .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                .SetWidth(width)
                                .Build();
                            // The row's three cells are added in order: the key column, the arrow,
                            // then the description. Only the description gets xscale, so it
                            // absorbs the extra horizontal space.
                            layout.Add(modifyingKeyLayout);
                            layout.Add(altArrow);
                            layout.Add(toolDescription, xscale: true);
                        }
                        // EndBeginVertical closes the current section and opens a sibling one. The
                        // nested braces only group the code visually; they do not nest the layout.
                        layout.EndBeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                        {
                            // Second row: the Alt button with its hint.
                            layout.BeginHorizontal();
                            {
                                var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                                modifyingKeyLayout.BeginHorizontal();
                                modifyingKeyLayout.Add(null, xscale: true);
                                // The alt button goes after the expanding null cell, so it sits
                                // right-aligned in the column.
                                modifyingKeyLayout.Add(alt);
                                modifyingKeyLayout.Width = _labelWidth;
                                var xlblKeyToolName = new UI.LabelBuilder("Widget")
                                    .AddStyle(HintFont)
                                    .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                    .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                    .SetWidth(width)
                                    .Build();
                                layout.Add(modifyingKeyLayout);
                                layout.Add(altArrow2);
                                layout.Add(xlblKeyToolName, xscale: true);
                            }
                            // Third row: the Ctrl button with its hint.
                            layout.EndBeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                            {
                                layout.BeginHorizontal();
                                {
                                    var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                                    modifyingKeyLayout.BeginHorizontal();
                                    modifyingKeyLayout.Add(null, xscale: true);
                                    modifyingKeyLayout.Add(ctrl);
                                    modifyingKeyLayout.Width = _labelWidth;
                                    var toolDescription = new UI.LabelBuilder("Whole Curve")
                                        .AddStyle(HintFont)
                                        .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                        .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                        .SetWidth(width)
                                        .Build();
                                    layout.Add(modifyingKeyLayout);
                                    layout.Add(ctrlArrow);
                                    layout.Add(toolDescription, xscale: true);
                                }
                                // Fourth and last Grab row: the Shift button with its hint.
                                layout.EndBeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                                {
                                    layout.BeginHorizontal();
                                    {
                                        var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                                        modifyingKeyLayout.BeginHorizontal();
                                        modifyingKeyLayout.Add(null, xscale: true);
                                        modifyingKeyLayout.Add(shift);
                                        modifyingKeyLayout.Width = _labelWidth;
                                        var xlblKeyToolName = new UI.LabelBuilder("Elevator")
                                            .AddStyle(HintFont)
                                            .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                            .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                            .SetWidth(width)
                                            .Build();
                                        layout.Add(modifyingKeyLayout);
                                        layout.Add(shiftArrow);
                                        layout.Add(xlblKeyToolName, xscale: true);
                                    }
                                    // Ends the Shift row's horizontal group before the section is
                                    // closed below.
                                    layout.EndBeginHorizontal();
                                } // end elevator tool description area
                            } // end widget tool area
                        } // end whole curve tool
                        // Closes the last open vertical section for this mode. The break then
                        // skips the shared resize step's alternatives only in the sense of leaving
                        // the switch; the panel swap after the switch still runs.
                        layout.EndVertical();
                        break;
                    } // end grab mouse mode
                // Offset mode shows four rows. The first three follow the Grab pattern (Left Clk,
                // Alt, Ctrl). The fourth combines Ctrl with a right click.
                case MouseMode.Offset:
                    layout.BeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                    {
                        layout.BeginHorizontal();
                        {
                            // Same key-column construction as in Grab: an expanding spacer, then a
                            // right-aligned label, all inside a column of width _labelWidth.
                            var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                            modifyingKeyLayout.BeginHorizontal();
                            modifyingKeyLayout.Add(null, xscale: true);
                            var xlblKeyToolName = new UI.LabelBuilder("Left Clk ")
                                .AddStyle(HintFont)
                                .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                .SetWidth(width)
                                .Build();
                            modifyingKeyLayout.Width = _labelWidth;
                            modifyingKeyLayout.Add(xlblKeyToolName, xscale: true);
                            // Description for the plain left click in Offset mode. It uses the
                            // same font, color, alignment and width 75 as the other hint labels.
                            var click = new UI.LabelBuilder("Offset")
                                .AddStyle(HintFont)
                                .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                .SetWidth(width)
                                .Build();
                            layout.Add(modifyingKeyLayout);
                            layout.Add(altArrow);
                            layout.Add(click, xscale: true);
                        }
                        layout.EndBeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                        {
                            layout.BeginHorizontal();
                            {
                                var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                                modifyingKeyLayout.BeginHorizontal();
                                modifyingKeyLayout.Add(null, xscale: true);
                                // This Alt button instance is the one created before the switch.
                                // This is its only placement in this call.
                                modifyingKeyLayout.Add(alt);
                                modifyingKeyLayout.Width = _labelWidth;
                                var widget = new UI.LabelBuilder("Widget")
                                    .AddStyle(HintFont)
                                    .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                    .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                    .SetWidth(width)
                                    .Build();
                                layout.Add(modifyingKeyLayout);
                                layout.Add(altArrow2);
                                layout.Add(widget, xscale: true);
                            }
                            layout.EndBeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                            {
                                layout.BeginHorizontal();
                                {
                                    var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                                    modifyingKeyLayout.BeginHorizontal();
                                    modifyingKeyLayout.Add(null, xscale: true);
                                    // The shared ctrl button goes here, which is why the next row
                                    // builds its own Ctrl button.
                                    modifyingKeyLayout.Add(ctrl);
                                    modifyingKeyLayout.Width = _labelWidth;
                                    var toolDescription = new UI.LabelBuilder("Variable Offset")
                                        .AddStyle(HintFont)
                                        .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                        .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                        .SetWidth(width)
                                        .Build();
                                    layout.Add(modifyingKeyLayout);
                                    layout.Add(ctrlArrow);
                                    layout.Add(toolDescription, xscale: true);
                                }
                                layout.EndBeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                                {
                                    layout.BeginHorizontal();
                                    {
                                        var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                                        // A second Ctrl button, needed because ctrl is already
                                        // placed in the row above and one Eto control cannot have
                                        // two parents.
                                        var ctrlDisplay = InterfaceHelpers.CreateModifyingKeyButtonForDisplay("Ctrl");

                                        modifyingKeyLayout.BeginHorizontal();
                                        // A fixed 10-pixel spacer replaces the expanding null
                                        // cell. The button and label then start near the left of
                                        // the key column, and the stretch goes to the "+ Right
                                        // Clk" label, which has xscale.
                                        modifyingKeyLayout.Add(new Panel() { Width = 10 }); // For Display
                                        modifyingKeyLayout.Add(ctrlDisplay); // For Display
                                        var xlblKeyToolName = new UI.LabelBuilder("+ Right Clk ")
                                            .AddStyle(HintFont)
                                            .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                            .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                            .SetWidth(width)
                                            .Build();
                                        modifyingKeyLayout.Add(xlblKeyToolName, xscale: true);
                                        // Width is set after the cells are added here. The order
                                        // does not matter, since only the width property changes.
                                        modifyingKeyLayout.Width = _labelWidth;
                                        var toolDescription = new UI.LabelBuilder("Delete Offset Node")
                                            .AddStyle(HintFont)
                                            .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                            .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                            .SetWidth(width)
                                            .Build();
                                        layout.Add(modifyingKeyLayout);
                                        // This row reuses shiftArrow, which no other Offset row
                                        // has taken, for its arrow cell.
                                        layout.Add(shiftArrow);
                                        layout.Add(toolDescription, xscale: true);
                                    }
                                    layout.EndBeginHorizontal();
                                }
                            }
                        }
                        // Closes the Offset section and leaves the switch; the panel swap and
                        // resize after the switch still run.
                        layout.EndVertical();
                        break;
                    } // end Offset mouse mode
                // SetSlope mode shows a header row with the default-slope control, then a
                // horizontal rule, then three hint rows (Left Clk, Alt, Shift) with no Ctrl row.
                case MouseMode.SetSlope:
                    layout.BeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                    {
                        layout.BeginHorizontal();
                        {
                            // The header label is bold and white, unlike the HUD-colored hints.
                            // Its width is _labelWidth, so it matches the key columns below and
                            // the slider starts where the arrows do.
                            layout.Add(
                                new UI.LabelBuilder(new UI.StringBinding
                                {
                                    Text = "Default Slope",
                                })
                                .AddStyle(UI.LabelFont.Bold)
                                .SetTextColor(UI.Settings.Instance.Colors.WhiteColorOpaque)
                                .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                .SetWidth(_labelWidth)
                                .Build());
                            // SlopeSliderStepper is a shared member, not a local, so every rebuild
                            // in this mode places the same control instance into the new layout.
                            layout.Add(SlopeSliderStepper);
                        }
                        layout.EndBeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                        {
                            // The separator is three stacked panels: pad + 4 = 6 pixels of space,
                            // a 1-pixel line in the stroke color, then pad = 2 pixels of space, so
                            // 9 pixels tall in total before section spacing.
                            int pad = 2;
                            layout.Add(new Panel() { Height = pad + 4 });
                            layout.Add(new Panel() { Height = 1, BackgroundColor = UI.Settings.Instance.Colors.StrokeColor });
                            layout.Add(new Panel() { Height = pad });
                        }
                        layout.EndBeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                        {
                            layout.BeginHorizontal();
                            {
                                // First SetSlope hint row: left click, built like the first row of
                                // the other cases.
                                var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                                modifyingKeyLayout.BeginHorizontal();
                                modifyingKeyLayout.Add(null, xscale: true);
                                var xlblKeyToolName = new UI.LabelBuilder("Left Clk ")
                                    .AddStyle(HintFont)
                                    .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                    .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                    .SetWidth(width)
                                    .Build();
                                modifyingKeyLayout.Width = _labelWidth;
                                modifyingKeyLayout.Add(xlblKeyToolName, xscale: true);
                                var click = new UI.LabelBuilder("Add Slope Segment")
                                    .AddStyle(HintFont)
                                    .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                    .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                    .SetWidth(width)
                                    .Build();
                                layout.Add(modifyingKeyLayout);
                                layout.Add(altArrow);
                                layout.Add(click, xscale: true);
                            }
                            // The Alt row begins here. It is added inside the same vertical
                            // section as the Left Clk row, not in a sibling section.
                            layout.BeginHorizontal();
                            {
                                var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                                modifyingKeyLayout.BeginHorizontal();
                                modifyingKeyLayout.Add(null, xscale: true);
                                modifyingKeyLayout.Add(alt);
                                modifyingKeyLayout.Width = _labelWidth;
                                // The Alt description label, with the same style and width as the
                                // other hint labels.
                                var widget = new UI.LabelBuilder("Widget")
                                    .AddStyle(HintFont)
                                    .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                    .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                    .SetWidth(width)
                                    .Build();
                                layout.Add(modifyingKeyLayout);
                                layout.Add(altArrow2);
                                layout.Add(widget, xscale: true);
                                }
                                // Starts the section that holds the Shift row.
                                layout.EndBeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                                layout.BeginHorizontal();
                                {
                                    var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                                    modifyingKeyLayout.BeginHorizontal();
                                    modifyingKeyLayout.Add(null, xscale: true);
                                    // The shared shift button is placed in this mode's Shift row.
                                    modifyingKeyLayout.Add(shift);
                                    modifyingKeyLayout.Width = _labelWidth;
                                    var toolDescription = new UI.LabelBuilder("Move Slope Segment Up")
                                        .AddStyle(HintFont)
                                        .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                        .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                        .SetWidth(width)
                                        .Build();
                                    layout.Add(modifyingKeyLayout);
                                    layout.Add(shiftArrow);
                                    layout.Add(toolDescription, xscale: true);
                                }
                                // Ends the Shift row's horizontal group before the section is
                                // closed.
                                layout.EndBeginHorizontal();
                            } // end slope tool normal state description
                            // Closes the open section and leaves the switch for SetSlope; the swap
                            // and resize below still follow.
                            layout.EndVertical();
                            break;
                    } // end Slope mouse mode
                // PointEdit mode shows four rows (Left Clk, Alt, Ctrl, Shift), using the same row
                // construction as Grab.
                case MouseMode.PointEdit:
                    layout.BeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                    {
                        layout.BeginHorizontal();
                        {
                            var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                            modifyingKeyLayout.BeginHorizontal();
                            modifyingKeyLayout.Add(null, xscale: true);
                            var xlblKeyToolName = new UI.LabelBuilder("Left Clk ")
                                .AddStyle(HintFont)
                                .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                .SetWidth(width)
                                .Build();
                            modifyingKeyLayout.Width = _labelWidth;
                            modifyingKeyLayout.Add(xlblKeyToolName, xscale: true);
                            // Description for the plain left click in PointEdit mode.
                            var click = new UI.LabelBuilder("Add Point")
                                .AddStyle(HintFont)
                                .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                .SetWidth(width)
                                .Build();
                            layout.Add(modifyingKeyLayout);
                            layout.Add(altArrow);
                            layout.Add(click, xscale: true);
                        }
                        layout.EndBeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                        {
                            layout.BeginHorizontal();
                            {
                                var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                                modifyingKeyLayout.BeginHorizontal();
                                modifyingKeyLayout.Add(null, xscale: true);
                                modifyingKeyLayout.Add(alt);
                                modifyingKeyLayout.Width = _labelWidth;
                                // The Alt row's description in PointEdit uses the same text as in
                                // the other modes.
                                var widget = new UI.LabelBuilder("Widget")
                                    .AddStyle(HintFont)
                                    .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                    .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                    .SetWidth(width)
                                    .Build();
                                layout.Add(modifyingKeyLayout);
                                layout.Add(altArrow2);
                                layout.Add(widget, xscale: true);
                            }
                            layout.EndBeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                            {
                                layout.BeginHorizontal();
                                {
                                    var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                                    modifyingKeyLayout.BeginHorizontal();
                                    modifyingKeyLayout.Add(null, xscale: true);
                                    // The shared ctrl button is placed here, its only placement in
                                    // this mode.
                                    modifyingKeyLayout.Add(ctrl);
                                    modifyingKeyLayout.Width = _labelWidth;
                                    var toolDescription = new UI.LabelBuilder("Remove Point")
                                        .AddStyle(HintFont)
                                        .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                        .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                        .SetWidth(width)
                                        .Build();
                                    layout.Add(modifyingKeyLayout);
                                    layout.Add(ctrlArrow);
                                    layout.Add(toolDescription, xscale: true);
                                }
                                layout.EndBeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                                {
                                    layout.BeginHorizontal();
                                    {
                                        var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                                        modifyingKeyLayout.BeginHorizontal();
                                        modifyingKeyLayout.Add(null, xscale: true);
                                        // The shared shift button is placed here, its only
                                        // placement in this mode.
                                        modifyingKeyLayout.Add(shift);
                                        modifyingKeyLayout.Width = _labelWidth;
                                        var toolDescription = new UI.LabelBuilder("Add Kink")
                                            .AddStyle(HintFont)
                                            .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                            .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                            .SetWidth(width)
                                            .Build();
                                        layout.Add(modifyingKeyLayout);
                                        layout.Add(shiftArrow);
                                        layout.Add(toolDescription, xscale: true);
                                    }
                                    layout.EndBeginHorizontal();
                                } // end Kink tool description area
                            } // end widget tool area
                        }
                        // Closes the PointEdit section and leaves the switch.
                        layout.EndVertical();
                        break;
                    } // end PointEdit Mouse Mode
                // Glue mode shows five rows (Left Clk, Alt, Ctrl, Shift, Right Clk). It is the
                // only case that uses shiftArrow2.
                case MouseMode.Glue:
                    layout.BeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                    {
                        layout.BeginHorizontal();
                        {
                            var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                            modifyingKeyLayout.BeginHorizontal();
                            modifyingKeyLayout.Add(null, xscale: true);
                            var xlblKeyToolName = new UI.LabelBuilder("Left Clk ")
                                .AddStyle(HintFont)
                                .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                .SetWidth(width)
                                .Build();
                            modifyingKeyLayout.Width = _labelWidth;
                            modifyingKeyLayout.Add(xlblKeyToolName, xscale: true);
                            // Description for the plain left click in Glue mode.
                            var click = new UI.LabelBuilder("Adjust Cutting Edge")
                                .AddStyle(HintFont)
                                .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                .SetWidth(width)
                                .Build();
                            layout.Add(modifyingKeyLayout);
                            layout.Add(altArrow);
                            layout.Add(click, xscale: true);
                        }
                        layout.EndBeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                        {
                            layout.BeginHorizontal();
                            {
                                var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                                modifyingKeyLayout.BeginHorizontal();
                                modifyingKeyLayout.Add(null, xscale: true);
                                // Alt button for the Glue mode's second row.
                                modifyingKeyLayout.Add(alt);
                                modifyingKeyLayout.Width = _labelWidth;
                                var widget = new UI.LabelBuilder("Widget")
                                    .AddStyle(HintFont)
                                    .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                    .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                    .SetWidth(width)
                                    .Build();
                                layout.Add(modifyingKeyLayout);
                                layout.Add(altArrow2);
                                layout.Add(widget, xscale: true);
                            }
                            layout.EndBeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                            {
                                layout.BeginHorizontal();
                                {
                                    var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                                    modifyingKeyLayout.BeginHorizontal();
                                    modifyingKeyLayout.Add(null, xscale: true);
                                    // Ctrl button for the Glue mode's third row.
                                    modifyingKeyLayout.Add(ctrl);
                                    modifyingKeyLayout.Width = _labelWidth;
                                    var toolDescription = new UI.LabelBuilder("Offset Entire Edge")
                                        .AddStyle(HintFont)
                                        .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                        .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                        .SetWidth(width)
                                        .Build();
                                    layout.Add(modifyingKeyLayout);
                                    layout.Add(ctrlArrow);
                                    layout.Add(toolDescription, xscale: true);
                                }
                                layout.EndBeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                                {
                                    layout.BeginHorizontal();
                                    {
                                        var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                                        modifyingKeyLayout.BeginHorizontal();
                                        modifyingKeyLayout.Add(null, xscale: true);
                                        // Shift button for the Glue mode's fourth row.
                                        modifyingKeyLayout.Add(shift);
                                        modifyingKeyLayout.Width = _labelWidth;
                                        var toolDescription = new UI.LabelBuilder("Elevator Mode")
                                            .AddStyle(HintFont)
                                            .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                            .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                            .SetWidth(width)
                                            .Build();
                                        layout.Add(modifyingKeyLayout);
                                        layout.Add(shiftArrow);
                                        layout.Add(toolDescription, xscale: true);
                                    }
                                    // Opens the sibling section for the fifth row, which is a
                                    // right click with no modifier key.
                                    layout.EndBeginVertical(spacing: new Eto.Drawing.Size(5, 2));
                                    {
                                        layout.BeginHorizontal();
                                        {
                                            // This key column holds only the "Right Clk" label and
                                            // no key button.
                                            var modifyingKeyLayout = new DynamicLayout() { Spacing = new Eto.Drawing.Size(5, 2) };
                                            var xlblKeyToolName = new UI.LabelBuilder("Right Clk ")
                                                .AddStyle(HintFont)
                                                .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                                .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                                .SetWidth(width)
                                                .Build();
                                            modifyingKeyLayout.Add(xlblKeyToolName, xscale: true);
                                            modifyingKeyLayout.Width = _labelWidth;
                                            var toolDescription = new UI.LabelBuilder("Delete Slope Node")
                                                .AddStyle(HintFont)
                                                .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                                                .SetTextAlignment(Eto.Forms.TextAlignment.Right)
                                                .SetWidth(width)
                                                .Build();
                                            layout.Add(modifyingKeyLayout);
                                            // shiftArrow2 is the arrow for this row because
                                            // shiftArrow is already placed in the Shift row above.
                                            layout.Add(shiftArrow2);
                                            layout.Add(toolDescription, xscale: true);
                                        }
                                        layout.EndBeginHorizontal();
                                    } // end delete slope node description area
                                } // end elevator tool description area
                            } // end widget tool area
                        } // end whole edge tool
                        // Closes the Glue section and leaves the switch.
                        layout.EndVertical();
                        break;
                    } // end Glue Mouse Mode
            }
                // Resizes only when HintPanel already had content, so the first build just
                // installs the layout (see the else branch). The DisplayPanel check keeps the
                // height change from touching a display that is not there.
                if (HintPanel.Content != null && DisplayPanel != null)
                {
                    // The old content's preferred height must be read before the assignment on the
                    // next line, because after it Content refers to the new layout.
                    float ghHintPanelHeight = HintPanel.Content.GetPreferredSize().Height;
                    HintPanel.Content = layout;
                    // The difference is new minus old, cast to int. For example, going from an
                    // 80-pixel Grab hint to a 104-pixel Glue hint gives +24, so DisplayPanel grows
                    // by 24. Going back gives -24. A fractional difference such as 23.6 is cut to
                    // 23 by the cast.
                    int ghHintPanelHeightDifference = (int)(layout.GetPreferredSize().Height - ghHintPanelHeight);
                    // Shifting the display content by the same delta keeps its size in step with
                    // the hint panel as modes change. Because the value is added rather than
                    // assigned, every change in height across rebuilds adds up in
                    // DisplayPanel.Content.Height.
                    DisplayPanel.Content.Height += ghHintPanelHeightDifference;
                }
                else
                {
                    // First build, or no DisplayPanel yet: the layout is installed with no height
                    // change, so whatever size DisplayPanel already has is kept.
                    HintPanel.Content = layout;
                }
        }
    }
}
