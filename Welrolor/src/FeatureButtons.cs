/*
 * Builds HUD-styled buttons that run a Rhino command by name when clicked. Each public factory
 * passes its own label, command name and tooltip to one shared builder. The row helper puts the
 * wall and stair buttons into one horizontal layout.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace Welrolor
{
    // Add Path / Add Wall — create feature curves from selection, or draw one when
    // nothing is selected.
    internal static class FeatureButtons
    {
        public static UI.CustomButton AddPath() =>
            Create("Add Path", "Welrolor_AddPath", "Select curves to convert to paths, or draw one if nothing is selected.");

        public static UI.CustomButton AddWall() =>
            Create("Add Wall", "Welrolor_AddWall", "Select open curves to convert to walls, or draw one if nothing is selected.");

        public static UI.CustomButton AddStair() =>
            Create("Add Stair", "Welrolor_AddStair", "Select curves to convert to stairs, or draw one if nothing is selected.");

        // Wall and Stair side by side.
        public static Control WallAndStairRow(int gap = 5)
        {
            // The width of Spacing sets the horizontal gap between the two buttons. The height is
            // zero because the layout has only one row.
            var row = new DynamicLayout { Spacing = new Size(gap, 0) };
            row.BeginHorizontal();
            // Passing true lets each button scale horizontally, so the two share the row width.
            row.Add(AddWall(), true);
            row.Add(AddStair(), true);
            row.EndHorizontal();
            return row;
        }

        private static UI.CustomButton Create(string text, string commandName, string tooltip)
        {
            var button = new UI.CustomButtonBuilder(
                new UI.LabelBuilder(text)
                    .AddStyle(UI.LabelFont.BigAndBold)
                    .SetTextColor(UI.Settings.Instance.Colors.TextOnHUDColor)
                    .Build(),
                null)
                .SetStyle(UI.VisualStyle.BackgroundButton)
                .SetBackgroundColor(UI.Settings.Instance.Colors.ButtonColorMedium)
                .SetHoverColor(UI.Settings.Instance.Colors.ButtonColorDarker)
                .SetClickAction(b => RhinoApp.RunScript(commandName, true))
                .Build();

            // The tooltip is set after Build because the builder chain has no step for it.
            button.TooltipText = tooltip;
            return button;
        }
    }
}
