using Eto.Drawing;
using Eto.Forms;

namespace Welrolor
{
    /// <summary>
    /// Railing overlay panel: the railing's preset choice and its Bake row
    /// (Railing.CreateControlsInSidePanel).
    /// </summary>
    public partial class Interface
    {
        #region Railing Editing Panel

        /// <summary>
        /// Shows the property panel of the railing that was just selected.
        /// </summary>
        public static void UpdateRailingPanels(Railing railing)
        {
            if (railing == null) return;
            CurrentSelectedObjectBase = railing;

            var dl = new DynamicLayout
            {
                Spacing = new Size(15, 0),
                Padding = new Padding(2, 2),
                Width = _panelWidth,
            };
            dl.BeginVertical(new Padding(14, 7, 4, 1), new Size(5, 2));
            Railing.CreateControlsInSidePanel(railing, ref dl);
            // CreateControlsInSidePanel leaves its Bake row open.
            dl.EndHorizontal();
            dl.EndVertical();

            MountPropertiesPanel(dl, railing);
        }

        #endregion
    }
}
