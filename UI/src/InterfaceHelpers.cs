/*
 * Builds round HUD icon buttons styled from the shared colour settings. Each icon gets a tooltip
 * popup placed to its left.
 */
using System;

namespace UI
{
    public class InterfaceHelpers
    {
        public static CustomButton CreateHUDIcon(string tooltip, IconGetter iconGetter, Action<CustomButton> clickAction, BooleanBinding booleanBinding = null)
        {
            var builder = new CustomButtonBuilder(iconGetter, booleanBinding)
                .SetStyle(VisualStyle.LargeCircle)
                .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                .SetHoverColor(Settings.Instance.Colors.HighlightColor)
                .SetHighlightColor(Settings.Instance.Colors.HighlightColorStrongest)
                .SetClickAction(clickAction);

            // Toggle mode is switched on only when a boolean binding is passed in.
            if (booleanBinding != null) builder.EnableToggleMode(true);
            var icon = builder.Build();
            // The tooltip is made after Build because it needs the finished button as its owner.
            icon.Tooltip = CreateHUDToolTip(tooltip, icon);
            return icon;
        }

        public static Popup CreateHUDToolTip(string TooltipText, Eto.Forms.Control owner)
        {
            return Popup.CreateToolTip(
                TooltipText, Settings.Instance.Colors.CursorColor, Settings.Instance.Colors.ButtonColorDark, PopupPosition.Left, new Eto.Drawing.Point(-12, 0), owner, true);
        }
    }
}
