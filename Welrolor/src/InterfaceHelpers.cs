/*
 * Builds and tears down Eto controls for the heads-up display, taking every colour from
 * Settings.Instance. HUD icons get a tooltip popup on their right that is owned by the button
 * itself.
 */
using Eto.Drawing;
using Eto.Forms;
using UI;

namespace Welrolor
{
    public class InterfaceHelpers
    {
    
        #region Interface
        /// <summary>
        /// Takes the control by reference so the caller's own variable becomes null; null input
        /// returns at once and any exception from Dispose is ignored.
        /// </summary>
        public static void DisposeAndClear<T>(ref T ctrl) where T : Control
        {
            if (ctrl == null)
            {
                return;
            }
            try
            {
                ctrl.Dispose();
            }
            catch { }

            ctrl = null;
        }
        #endregion
        #region HUD
        public static CustomButton CreateHUDIcon(string tooltip, IconGetter iconGetter, System.Action<CustomButton> clickAction, BooleanBinding booleanBinding = null)
        {
            var builder = new CustomButtonBuilder(iconGetter, booleanBinding)
                .SetStyle(VisualStyle.Flat)
                .SetBackgroundColor(Eto.Drawing.Colors.Transparent)
                .SetHoverColor(Settings.Instance.Colors.ButtonColorMedium)
                .SetHighlightColor(Settings.Instance.Colors.HighlightColorStrongest)
                .SetClickAction(clickAction);
            // Toggle mode is enabled only when a binding is given; otherwise the result is a plain
            // click button.
            if (booleanBinding != null)
            {
                builder.EnableToggleMode();
            }

            // The tooltip is created after Build because the popup needs the finished button as
            // its owner.
            var button = builder.Build();
            button.Tooltip = CreateHUDToolTip(tooltip, button);

            return button;
        }

        public static Popup CreateHUDToolTip(string TooltipText, Control owner)
        {
            // Placed to the right of the owner and shifted 12 left.
            return Popup.CreateToolTip(TooltipText, Settings.Instance.Colors.CursorColor, Settings.Instance.Colors.ButtonColorDark, PopupPosition.Right, new Point(-12, 0), owner);
        }

        public static RoundedPanel CreateModifyingKeyButtonForDisplay(string text)
        {
            return new RoundedPanel(new LabelBuilder(text).AddStyle(LabelFont.SmallText).SetTextColor(Settings.Instance.Colors.TextOnHUDColor).Build())
            {
                Padding = new Padding(6, 2),
                CornerRadius = 3,
                Background = Eto.Drawing.Colors.Transparent,
                Border = Settings.Instance.Colors.WhiteColorOpaque,
            };
        }
        #endregion
    }
}
