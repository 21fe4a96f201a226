/*
 * Static factories that build ready-made popups: a one-off tooltip, dropdowns whose items are a
 * draggable list or a fixed-column grid, and a color dropdown tied to a button's ColorBinding. The
 * color dropdown gathers preset and recently used swatches and passes them, with a transparency
 * slider and an add-color button, to the grid dropdown before showing it. The grid dropdown
 * rebuilds its grid through CreateControlsinDropDown whenever the item collection changes, and a
 * null item marks a section break.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace UI
{
    public partial class Popup
    {
        /// <summary>
        /// Builds a new tooltip popup on each call, unlike ShowSharedToolTip, and returns it
        /// without showing it. It cannot take focus, stays on top, and with isDock uses the
        /// main-window docking path.
        /// </summary>
        public static Popup CreateToolTip(string TooltipText, Color textColor, Color backgroundColor, PopupPosition popupPosition, Point offset, Control owner, bool isDock = true)
        {
            DynamicLayout layout = new DynamicLayout { Padding = new Padding(6) };
            var label = new LabelBuilder(new StringBinding { Text = TooltipText }).SetTextAlignment(TextAlignment.Center).AddStyle(LabelFont.ContentOnHUD).SetTextColor(textColor).Build();
            layout.Add(label);
            Popup popup;
            var makePopup = new PopupBuilder(layout).SetPosition(popupPosition).AddRoundCorners(5f).SetBackgroundColor(backgroundColor).SetBorderColor(Eto.Drawing.Colors.Transparent).SetOffset(offset);
            if (isDock)
                popup = makePopup.DockToApplicationWindow().Build();
            else
                popup = makePopup.Build();
            popup.CanFocus = false;
            popup.Owner = owner;
            popup.Topmost = true;
            return popup;
        }

        public static Popup CreateDropDown(Control owner, ObservableCollection<Control> controls, Control controlsBefore, Control controlsAfter, Action<CustomButton> clickAction = null)
        {
            // The layout is 16 units wider than the owner; controlsBefore sits above the draggable
            // list and controlsAfter below it in a separate vertical section.
            DynamicLayout layout = new DynamicLayout { Width = owner.Width + 16 };
            layout.BeginVertical();
            layout.Add(controlsBefore);
            DraggableLayout draggableLayout = new DraggableLayoutBuilder(controls, true).SetPadding(new Padding(6, 4)).SetTabClickAction(clickAction).Build();
            layout.Add(draggableLayout);
            layout.EndBeginVertical();
            layout.Add((Control)null);
            layout.Add(controlsAfter);
            // PopupBuilder applies focus, a drop shadow, 4-unit corners, the popup background
            // color and BottomCenter placement, which puts the dropdown below the owner.
            return new PopupBuilder(layout).SetOwner(owner).SetFocus().AddDropShadow().AddRoundCorners(4).SetBackgroundColor(Settings.Instance.Colors.PopupBackgroundColor).SetPosition(PopupPosition.BottomCenter).Build();
        }

        /// <summary>
        /// Shows a grid dropdown under colorButton that edits the ColorBinding stored in its Tag; a
        /// button without one is ignored. Swatch clicks and the color dialog change only RGB and
        /// keep alpha, while the slider changes only alpha.
        /// </summary>
        public static void ShowColorDropDown(CustomButton colorButton)
        {
            var colorBinding = colorButton.Tag as ColorBinding;
            if (colorBinding == null)
            {
                return;
            }

            // A missing delegate and a null result both give an empty array, so no recent row is
            // added.
            string[] recent = Settings.Instance.Delegates.GetRecentlyUsedColorSwatches?.Invoke() ?? Array.Empty<string>();
            bool hasRecent = recent.Length > 0;

            var PresetColorControls = new List<Control>
            {
                new SolidColor(VisualStyle.Circle, new ColorBinding(PresetColors.Clay)) { Size = Settings.Instance.General.ColorButtonInDropdownSize, HasStroke =true },
                new SolidColor(VisualStyle.Circle, new ColorBinding(PresetColors.DarkerClay)) { Size = Settings.Instance.General.ColorButtonInDropdownSize, HasStroke =true },
                new SolidColor(VisualStyle.Circle, new ColorBinding(PresetColors.OrangeClay)) { Size = Settings.Instance.General.ColorButtonInDropdownSize, HasStroke =true },
                new SolidColor(VisualStyle.Circle, new ColorBinding(PresetColors.Putty)) { Size = Settings.Instance.General.ColorButtonInDropdownSize, HasStroke =true },
                new SolidColor(VisualStyle.Circle, new ColorBinding(PresetColors.SaturatedPutty)) { Size = Settings.Instance.General.ColorButtonInDropdownSize, HasStroke =true },
                new SolidColor(VisualStyle.Circle, new ColorBinding(PresetColors.Peach)) { Size = Settings.Instance.General.ColorButtonInDropdownSize, HasStroke =true },
                new SolidColor(VisualStyle.Circle, new ColorBinding(PresetColors.LightYellow)) { Size = Settings.Instance.General.ColorButtonInDropdownSize, HasStroke =true },
                new SolidColor(VisualStyle.Circle, new ColorBinding(PresetColors.Yellow)) { Size = Settings.Instance.General.ColorButtonInDropdownSize, HasStroke =true },
                new SolidColor(VisualStyle.Circle, new ColorBinding(PresetColors.Red)) { Size = Settings.Instance.General.ColorButtonInDropdownSize, HasStroke =true },
                new SolidColor(VisualStyle.Circle, new ColorBinding(PresetColors.Coral)) { Size = Settings.Instance.General.ColorButtonInDropdownSize, HasStroke =true },
                new SolidColor(VisualStyle.Circle, new ColorBinding(PresetColors.Magenta)) { Size = Settings.Instance.General.ColorButtonInDropdownSize, HasStroke =true },
                new SolidColor(VisualStyle.Circle, new ColorBinding(PresetColors.Violet)) { Size = Settings.Instance.General.ColorButtonInDropdownSize, HasStroke =true },
                new SolidColor(VisualStyle.Circle, new ColorBinding(PresetColors.LightGreen)) { Size = Settings.Instance.General.ColorButtonInDropdownSize, HasStroke =true },
                new SolidColor(VisualStyle.Circle, new ColorBinding(PresetColors.Green)) { Size = Settings.Instance.General.ColorButtonInDropdownSize, HasStroke =true },
                new SolidColor(VisualStyle.Circle, new ColorBinding(PresetColors.DarkGreen)) { Size = Settings.Instance.General.ColorButtonInDropdownSize, HasStroke =true },
                new SolidColor(VisualStyle.Circle, new ColorBinding(PresetColors.Teal)) { Size = Settings.Instance.General.ColorButtonInDropdownSize, HasStroke =true },
                new SolidColor(VisualStyle.Circle, new ColorBinding(PresetColors.Cyan)) { Size = Settings.Instance.General.ColorButtonInDropdownSize, HasStroke =true },
                new SolidColor(VisualStyle.Circle, new ColorBinding(PresetColors.LightBlue)) { Size = Settings.Instance.General.ColorButtonInDropdownSize, HasStroke =true },
            };

            // Optional "Recently Used" row below the preset palette
            if (hasRecent)
            {
                // A null entry is the section marker: the loop below passes it through as null,
                // and CreateControlsinDropDown draws a line there.
                PresetColorControls.Add(null);
            }
            // At most eight recent hex strings are used, blank ones are skipped, and each swatch
            // is drawn at 16 by 16.
            foreach (var hex in recent.Take(8))
            {
                if (string.IsNullOrWhiteSpace(hex)) continue;
                PresetColorControls.Add(new SolidColor(VisualStyle.Circle, new ColorBinding(Color.Parse(hex))) { Size = new Size(16, 16), HasStroke = true });
            }

            ObservableCollection<Control> circleControls = new ObservableCollection<Control>();
            foreach (var item in PresetColorControls)
            {
                if (item == null)
                {
                    circleControls.Add(null);
                    continue;
                }
                // Each swatch sits inside a transparent button; the click reads the color from the
                // button's first SolidColor child, applies it and fades the button.
                CustomButton control = new CustomButtonBuilder(item, null)
                                        .SetStyle(VisualStyle.LargeCircle)
                                        .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                                        .SetClickAction(button =>
                                        {
                                            var foundControl = button.Children.OfType<SolidColor>().FirstOrDefault();
                                            if (foundControl != null)
                                            {
                                                ApplyColor(foundControl.DataBinding.Color);
                                            }
                                            button.FadesAway();
                                        })
                                        .Build();
                circleControls.Add(control);

                // Keeps the binding's current alpha, so a current alpha of 0.4 stays 0.4 whatever
                // swatch is picked.
                void ApplyColor(Color color)
                {
                    colorBinding.Color = new Color(color.R, color.G, color.B, colorBinding.Color.A);
                }
            }

            // Transparency is the inverse of alpha as a percentage; example: alpha 0.25 gives 75.
            var transparencyBinding = new NumericalBinding
            {
                Name = "Transparency",
                MinValue = 0,
                MaxValue = 100,
                Increment = 1,
                CurrentValue = Math.Round((1.0 - colorBinding.Color.A) * 100.0),
                Unit = Unit.None
            };

            // Only CurrentValue changes write back; the value is clamped to 0 to 100 and turned
            // back into alpha, so 75 gives 0.25 and 130 gives 0.
            transparencyBinding.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != "CurrentValue")
                    return; // only react to numeric changes, not Text
                double percent = Math.Max(0, Math.Min(100, transparencyBinding.CurrentValue));
                float transparency = 1.0f - (float)(percent / 100.0);
                var c = colorBinding.Color;
                colorBinding.Color = new Color(c.R, c.G, c.B, transparency);
            };

            SliderStepper transparencySlider = new SliderStepperBuilder(transparencyBinding).Simplify().SetDecimalPlaces(0).SetPrecision(20).Build();
            // The dialog's byte channels are divided by 255 into 0 to 1 floats and the alpha is
            // kept; nothing changes when the delegate is missing or returns false.
            CustomButton addColorButton = CustomButton.CreateButtonWithIconAndLabel(
                    Settings.Instance.Icons.Add,
                    UIStrings.Add_Color,
                    HorizontalAlignment.Center,
                    (button) => { button.FadesAway(); var pick = default(System.Drawing.Color); if (Settings.Instance.Delegates.ShowColorDialog != null && Settings.Instance.Delegates.ShowColorDialog(ref pick)) { colorBinding.Color = new Color(pick.R / 255f, pick.G / 255f, pick.B / 255f, colorBinding.Color.A); } },
                    -1,
                    Settings.Instance.Colors.TextOnPopupMenuColor);

            DynamicLayout transparencyLayout = new DynamicLayout();
            transparencyLayout.BeginVertical(new Padding(4, 6, 4, 4), new Size(0, 4));
            transparencyLayout.BeginHorizontal();
            transparencyLayout.Add(new LabelBuilder(new StringBinding { Text = "Transparency" }).SetTextColor(Settings.Instance.Colors.TextOnPopupMenuColor).SetTextAlignment(TextAlignment.Right).Build(), xscale: true);
            transparencySlider.Width = 70;
            transparencyLayout.Add(new Eto.Forms.Panel() { Width = 20 });
            transparencyLayout.Add(transparencySlider);
            transparencyLayout.EndBeginVertical();
            transparencyLayout.Add(addColorButton);
            transparencyLayout.EndVertical();
            // The grid uses 6 columns with the transparency controls below it; the 18 presets fill
            // exactly three rows, so the recent-colors separator falls on a row boundary.
            var presetColorPopup = CreateDropDown(colorButton, circleControls, 6, null, transparencyLayout, new Padding(4), Settings.Instance.Colors.ButtonColorDark);
            presetColorPopup.Panel.Background = Settings.Instance.Colors.PopupBackgroundColor;
            presetColorPopup.Show();
        }

        /// <summary>
        /// Places the controls in a grid of the given number of columns between controlsBefore and
        /// controlsAfter. The grid is rebuilt on every collection change, so the open dropdown
        /// follows edits instead of closing.
        /// </summary>
        public static Popup CreateDropDown(Control owner, ObservableCollection<Control> controls, int columns, Control controlsBefore, Control controlsAfter, Padding padding, Color backgroundColor, PopupPosition popupPosition = PopupPosition.BottomCenter)
        {
            DynamicLayout layout = new DynamicLayout { Spacing = new Size(4, 4) };
            layout.BeginVertical();
            layout.Add(controlsBefore);
            layout.BeginHorizontal();
         
            Eto.Forms.Panel controlPanel = new Eto.Forms.Panel();
            controlPanel.Content = CreateControlsinDropDown(owner, controls, columns);
            layout.Add(controlPanel);
            layout.EndHorizontal();
            layout.EndBeginVertical();
            layout.Add(controlsAfter);
            layout.Padding = padding;
            // Update dropdown when the controls are changed, instead of close the dropdown
            controls.CollectionChanged += (s, e) =>
            {
                if (controlPanel != null && !controlPanel.IsDisposed)
                {
                    controlPanel.Content = CreateControlsinDropDown(owner, controls, columns);
                }
            };
            // Example: owner width 100 and padding 4 on each side (Horizontal 8) give 100 + 16 + 4
            // = 120.
            layout.Width = owner.Width + padding.Horizontal * 2 + 4;
            return new PopupBuilder(layout).SetOwner(owner).SetFocus().AddDropShadow().AddRoundCorners(4).SetBackgroundColor(backgroundColor).SetPosition(popupPosition).Build();
        }


        /// <summary>
        /// Lays the controls out row by row, columns per row, treating a null entry as a section
        /// break; columns must be positive because it is used as a divisor.
        /// </summary>
        private static DynamicLayout CreateControlsinDropDown(Control owner, ObservableCollection<Control> controls, int columns)
        {
            DynamicLayout layout = new DynamicLayout { Spacing = new Size(2, 2) };
            int itemsInCurrentColumn = 0;
            layout.BeginVertical(spacing: new Size(2, 2));
            layout.BeginHorizontal();
            for (int i = 0; i < controls.Count; i++)
            {
                if (controls[i] == null)
                {
                    // Example: with 6 columns and 18 controls before the null, 18 % 6 is 0, so a
                    // 1-pixel LightStrokeColor line with 5 units of padding above and below is
                    // inserted. A null at index 0 also takes that branch.
                    if (itemsInCurrentColumn % columns != 0 && i != 0)
                    {
                        // Add dummies if the current row is not complete
                        for (int j = 0; j < itemsInCurrentColumn % columns; j++)
                        {
                            layout.AddSpace(true);
                        }
                        itemsInCurrentColumn += itemsInCurrentColumn % columns;
                    }
                    else
                    {
                        // Add line/spacer if the row is complete or the separator is the first item in the layout
                        layout.EndHorizontal();
                        layout.EndBeginVertical(new Padding(0, 5));
                        layout.Add(new Eto.Forms.Panel() { Height = 1, BackgroundColor = Settings.Instance.Colors.LightStrokeColor });
                        layout.EndBeginVertical(new Padding(0, 5));
                        layout.BeginHorizontal();
                    }
                    continue;
                }

                // Row is complete
                if (itemsInCurrentColumn % columns == 0 && i != 0)
                {
                    layout.EndBeginHorizontal();
                }
                layout.Add(controls[i], xscale: true);
                itemsInCurrentColumn++;
            }

            // Adds itemsInCurrentColumn % columns scaling spaces at the end; example: 21 controls
            // in 6 columns add 3.
            for (int i = 0; i < itemsInCurrentColumn % columns; i++)
            {
                layout.AddSpace(true);
            }
            return layout;
        }
    }
}
