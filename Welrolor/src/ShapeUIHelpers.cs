/*
 * Static helpers for a Rhino plug-in's Eto-based panels and HUD: they convert colours between
 * System.Drawing, Eto and the OpenGL Vec4 type, read Rhino's model unit, and build styled
 * CustomButton controls. GetDocumentUnit writes the unit it finds into Runtime.DocumentUnit.Unit,
 * which ConvertMeterToDocumentUnit then reads, so the unit should be refreshed before converting.
 * The largest helper links an array of buttons to one enum property through reflection, so that
 * they act as a radio group. GetNextUniqueIndex also uses reflection, reading a Name property from
 * each element to find an unused numeric suffix.
 */
using OpenGL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Eto.Drawing;
using Eto.Forms;
using UI;
using System.Reflection;
using System.Collections.ObjectModel;
using Rhino;
using System.Collections;

namespace Welrolor
{
    public static class ShapeUIHelpers
    {
        public static int LabelFirstColumnWidth = 110;
        /// <summary>
        /// Evaluated when the class is first used, so UI.Settings.Instance must exist by then. The
        /// left padding is the draggable offset plus 5, which leaves room for the drag handle.
        /// </summary>
        public static Eto.Drawing.Padding SidePanelLayoutPadding = new Eto.Drawing.Padding(UI.Settings.Instance.General.DraggableLayoutOffset + 5, 2, 12, 2);
        public static Eto.Drawing.Size SidePanelLayoutSpacing = new Eto.Drawing.Size(5, 2);

        /// <summary>
        /// Scales each 0–255 byte channel to 0–1 in R, G, B, A order. For example, 51 becomes 0.2.
        /// An empty array gives an empty result.
        /// </summary>
        public static Vec4[] ConvertToVec4(this System.Drawing.Color[] colors)
        {
            Vec4[] vecColors = new Vec4[colors.Length];

            for (int i = 0; i < colors.Length; i++)
            {
                vecColors[i] = new Vec4(
                    colors[i].R / 255.0f,
                    colors[i].G / 255.0f,
                    colors[i].B / 255.0f,
                    colors[i].A / 255.0f
                );
            }

            return vecColors;
        }

        /// <summary>
        /// Copies the channels across without scaling, unlike the array overload, so the components
        /// keep whatever range Eto stores.
        /// </summary>
        public static Vec4 ConvertToVec4(this Eto.Drawing.Color colors)
        {
            return new Vec4(
                colors.R,
                colors.G,
                colors.B,
                colors.A
            );

        }

        /// <summary>
        /// Reads alpha from _w and RGB from _x, _y, _z. Each channel is scaled by 255, clamped to
        /// 0–255, then truncated. For example, 0.5 gives 127.5, which becomes 127, and 1.2 gives
        /// 306, which is clamped to 255.
        /// </summary>
        public static System.Drawing.Color Vec4ToColor(Vec4 c)
        {
            return System.Drawing.Color.FromArgb(
                    (int)Math.Max(0.0f, Math.Min(255.0f, (c._w * 255.0f))),
                    (int)Math.Max(0.0f, Math.Min(255.0f, (c._x * 255.0f))),
                    (int)Math.Max(0.0f, Math.Min(255.0f, (c._y * 255.0f))),
                    (int)Math.Max(0.0f, Math.Min(255.0f, (c._z * 255.0f))));
        }


        /// <summary>
        /// The result depends on Runtime.DocumentUnit.Unit, which GetDocumentUnit sets, so call
        /// that first if the active document may have changed.
        /// </summary>
        public static double ConvertMeterToDocumentUnit(double input)
        {
            double outputValue;
            Units.ConvertUnit(input, UI.Unit.Meter, Runtime.DocumentUnit.Unit, out outputValue);
            return outputValue;
        }


        public static CustomButton CreateButtonWithIconAndLabel(Eto.Drawing.Image icon, string text, HorizontalAlignment horizontalAlignment, Action<CustomButton> clickAction, int width = -1)
        {
            var layout = new DynamicLayout()
            {
                Padding = new Padding(5, 0),
                Spacing = new Size(5, 0)
            };


            // Uppermost layout containing the icon and the button
            layout.BeginHorizontal();
            // Center puts a space on both sides, Right only before the icon, and Left only after
            // the text, which pushes the content to the named side.
            if (horizontalAlignment == HorizontalAlignment.Center || horizontalAlignment == HorizontalAlignment.Right)
                layout.AddSpace();
            // Icon
            layout.Add(new ImageView()
            {
                Image = icon,
                Size = new Size(Settings.Instance.General.NormalIconHeight, Settings.Instance.General.NormalIconHeight)
            });
            // Text
            layout.Add(new LabelBuilder(text)
                .SetAutomaticWidth()
                .SetTextColor(Settings.Instance.Colors.TextOnPanelColor)
                .SetTextAlignment(TextAlignment.Left)
                .Build());
            if (horizontalAlignment == HorizontalAlignment.Center || horizontalAlignment == HorizontalAlignment.Left)
                layout.AddSpace();

            var button = new CustomButtonBuilder(layout, null)
                .SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium)
                .SetHoverColor(Settings.Instance.Colors.ButtonColorDark)
                .SetClickAction(clickAction)
                .Build();
            // The default of -1 is passed through as the width unchanged.
            button.Width = width;

            return button;
        }

        /// <summary>
        /// Returns the label through out so the caller can change its text or colour later. The
        /// button gets no binding and a transparent background with hover disabled, so only the
        /// label's own hover styling shows.
        /// </summary>
        public static CustomButton CreateTabButton(string text, out UI.Label label)
        {
            label = new LabelBuilder(text)
                .AddStyle(LabelFont.ContentOnHUD)
                .SetTextColor(Settings.Instance.Colors.TextOnHUDColor)
                .SetTextAlignment(TextAlignment.Center)
                .SetWidth(-1)
                .IsHoverable()
                .Build();
            DynamicLayout mainLayout = new DynamicLayout()
            {
                Padding = new Padding(1, 0)
            };
            mainLayout.BeginHorizontal();
            mainLayout.Add(label, true);
            return new CustomButtonBuilder(mainLayout, null)
                .SetStyle(VisualStyle.Highlight)
                .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                .DisableHover()
                .Build();
        }

        /// <summary>
        /// Each key in textByButton becomes a dropdown entry, and each value is the action run when
        /// that entry is clicked. The entries follow the dictionary's enumeration order.
        /// </summary>
        public static CustomButton SelectionDropDown(string buttonTitle, Dictionary<string, Action<CustomButton>> textByButton)
        {
            // Used by the dropdown to have the dropdown open/close
            var openDropdown = new BooleanBinding();

            // main button layout
            var customButton = CustomButton.CreateButtonWithIconAndLabel(UI.IconServer.GetAddIcon(), buttonTitle, HorizontalAlignment.Left, (b) =>
            {
                // dropdown elements and their respective actions on click
                var items = new System.Collections.ObjectModel.ObservableCollection<Eto.Forms.Control>();
                // The entries and the popup are rebuilt on every click of the main button, so
                // changes to textByButton after creation are picked up on the next open.
                foreach (KeyValuePair<string, Action<CustomButton>> kvp in textByButton)
                {
                    string text = kvp.Key;
                    Action<CustomButton> action = kvp.Value;

                    items.Add(new CustomButtonBuilder(new LabelBuilder(text).Build())
                        .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                        .SetPadding(new Padding(26, 0, 2, 0))
                        .SetClickAction((button) =>
                        {
                            action?.Invoke(button);
                            // Resets the shared open flag so that the next click on the main
                            // button starts from a closed state.
                            openDropdown.Active = false;
                            button.FadesAway();
                        })
                        .Build());
                }

                // create dropdown and offset it by 5 up to fit better the main button
                var selectionDropdown = Popup.CreateDropDown(b, items, new Panel() { Height = 10 }, new Panel() { Height = 10 });
                // Moves the popup up by 5 and matches its width to the main button, so it lines up
                // under it.
                selectionDropdown.Offset = new Point(0, -5);
                selectionDropdown.Width = b.Width;
                // The popup is only shown while the shared BooleanBinding is active, so the click
                // lambda depends on that binding's state at the moment it runs.
                if (openDropdown.Active == true)
                    selectionDropdown.Show();

                // Closing the popup by other means also clears the flag, so it cannot stay stuck
                // open.
                selectionDropdown.Closing += (s, e) =>
                {
                    openDropdown.Active = false;
                };
            }, openDropdown, 180);
            customButton.HoverColor = Settings.Instance.Colors.ButtonColorLight;
            return customButton;
        }




        /// <summary>
        /// Each element must have a public Name property holding a StringBinding; otherwise the
        /// reflection or the .Text access fails. For example, names "Shape 1", "Shape 3" and "Box"
        /// give the set {1, 3}, and 2 is returned. An empty collection returns 1.
        /// </summary>
        public static int GetNextUniqueIndex(IEnumerable<object> collection)
        {
            // Assume the first index is unique
            int newIndex = 1;
            if (collection.Any())
            {
                HashSet<int> existingIndices = new HashSet<int>();
                foreach (var elem in collection)
                {
                    StringBinding elemText = elem.GetType().GetProperty("Name").GetValue(elem) as StringBinding;
                    // Extract trailing integer from the elem text using regex
                    Regex regex = new Regex(@"\s(\d+)$");
                    // Matches a run of digits preceded by one whitespace character at the end of
                    // the text. "Item 12" matches, but "Item12" does not.
                    Match match = regex.Match(elemText.Text);

                    if (match.Success)
                    {
                        // Convert the extracted integer and insert it into the hash set
                        int currentInt = int.Parse(match.Value);
                        existingIndices.Add(currentInt);
                    }
                }
                // Increase unique index number until we find a new unique number
                for (; existingIndices.Contains(newIndex); newIndex++)
                {
                }
            }
            return newIndex;
        }


        /// <summary>
        /// Returns the unit and also stores it in Runtime.DocumentUnit.Unit, so every caller of
        /// ConvertMeterToDocumentUnit sees the latest value. With no active document, or with a
        /// unit system not listed below, it falls back to default(Unit).
        /// </summary>
        public static Unit GetDocumentUnit()   
        {
            if (Rhino.RhinoDoc.ActiveDoc == null)
            {
                Runtime.DocumentUnit.Unit = default(Unit);
                return default(Unit);
            }
            Unit unit = Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem switch
            {
                Rhino.UnitSystem.Millimeters => Unit.Millimeter,
                Rhino.UnitSystem.Centimeters => Unit.Centimeter,
                Rhino.UnitSystem.Meters => Unit.Meter,
                Rhino.UnitSystem.Kilometers => Unit.Kilometer,
                Rhino.UnitSystem.Feet => Unit.FootUS,
                Rhino.UnitSystem.Inches => Unit.Inch,
                _ => default(Unit),
            };
            Runtime.DocumentUnit.Unit = unit;
            return unit;
        }

        /// <summary>
        /// Every invalid input returns an empty layout and does not throw: a null binding, missing
        /// buttons, a missing or non-enum property, or a count mismatch. Buttons are paired with
        /// enum values in Enum.GetValues order, after removing any names in exceptions.
        /// </summary>
        public static DynamicLayout CreateCustomToggleIconLayoutFromEnum(string enumPropertyName, object binding, CustomButton[] buttons, List<string> exceptions = null, int rows = 1) // NO Buttons padding
        {
            // Layout of Buttons
            DynamicLayout buttonLayout = new DynamicLayout();
            buttonLayout.Spacing = new Size(4, 4); 

            if (binding == null || buttons == null || buttons.Length == 0)
                return buttonLayout;

            // Get reference to PropertyInfo corresponding to enum property with the actual data binding
            var bindingType = binding.GetType();
            var enumProperty = bindingType.GetProperty(enumPropertyName, BindingFlags.Instance | BindingFlags.Public);

            if (enumProperty == null || !enumProperty.PropertyType.IsEnum)
                return buttonLayout;

            // Get the different values of the enum and assign one button per value, but BE MINDFUL OF EXCEPTIONS
            System.Array enumValues = Enum.GetValues(enumProperty.PropertyType);
            var buttonValues = new List<object>();
            foreach (object enumValue in enumValues)
                if (exceptions == null || !exceptions.Contains(enumValue.ToString())) buttonValues.Add(enumValue);


            // There must be exactly one button per enum value left after the exceptions are
            // removed.
            if (buttonValues.Count != buttons.Length)
                return buttonLayout;


            // Compute number and adding of buttons per Row first, then add buttons to custom toggle group
            int numberOfButtonsPerRow = (int)Math.Ceiling((double)buttons.Length / rows);
            for (int r = 0; r < rows; r++)
            {
                buttonLayout.BeginHorizontal();
                int start = r * numberOfButtonsPerRow;
                int end = Math.Min(start + numberOfButtonsPerRow, buttons.Length);
                for (int i = start; i < end; i++)
                    buttonLayout.Add(buttons[i], xscale: true);
                buttonLayout.EndHorizontal();
            }
            // Set initial active states and build custom toggle group, via respective Clicked events actions
            var enumActive = enumProperty.GetValue(binding);
            bool isUpdating = false;

            for (int i = 0; i < buttons.Length; i++)
            {
                // Copies the loop index so that each Clicked handler keeps its own position and
                // not the final value of i.
                int idx = i; 
                var button = buttons[i];
                var enumValue = buttonValues[i];

                // Initial active state
                button.DataBinding.Active = enumValue.Equals(enumActive);

                // Die Behaviors basically, die currentlich geklickte durch bool's steuern.
                button.Clicked += (CustomButton clickedButton) =>
                {
                    // we do this exist the action once it started because of another button getting clicked in this action:
                    // (Because than the isUpdating flag is still active. That then causes the other button to become kinda laggy and skips to the
                    // next setting (e.g. if it first was 'Normal' it becomes 'Baked')
                    if (isUpdating)
                        return;
                    // But we only bloc conflicting updates, as the clicked states always have to execute (was the cause of the skipping bug):
                    isUpdating = true;

                    // The finally block clears the flag even if SetValue throws, so the group does
                    // not stay locked afterwards.
                    try
                    {
                        // Update all buttons' Active state
                        for (int j = 0; j < buttons.Length; j++)
                        {
                            // make every button except the current one inactive
                            buttons[j].DataBinding.Active = (j == idx);
                        }
                        // Writes the chosen enum value back to the bound property after the visual
                        // state is updated.
                        enumProperty.SetValue(binding, enumValue);
                    }
                    finally
                    {
                        isUpdating = false;
                    }
                };
            }

            return buttonLayout;
        }
        public static CustomButton CreateGenericButtonOnHUD(string labelText, Eto.Drawing.Image icon = null, int width = -1)
        {
            // text
            UI.Label textLabel = null;
            LabelBuilder labelBuilder = new LabelBuilder(labelText)
                .AddStyle(LabelFont.HeadingMedium)
                .SetTextColor(Settings.Instance.Colors.TextOnHUDColor)
                .SetTextAlignment(TextAlignment.Center);
            // Width is only set when one is given, so the default keeps the builder's own sizing.
            if (width != -1)
                labelBuilder.SetWidth(width);
            textLabel = labelBuilder.Build();
            // mainLayout
            DynamicLayout mainLayout = new DynamicLayout()
            {
                Padding = new Padding(1, 0)
            };
            mainLayout.BeginHorizontal();
            mainLayout.Add(textLabel, true);
            // Gets its own BooleanBinding and toggle mode, so each HUD button keeps an on/off
            // state that is shown with the darker highlight colour.
            return new CustomButtonBuilder(mainLayout, new BooleanBinding())
                .SetStyle(VisualStyle.Highlight)
                .SetBackgroundColor(Settings.Instance.Colors.ButtonColorMedium)
                .SetHighlightColor(Settings.Instance.Colors.ButtonColorDarker)
                .EnableToggleMode(true)
                .Build();
        }
    }
}
