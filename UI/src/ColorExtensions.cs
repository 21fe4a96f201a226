namespace UI
{
    /// <summary>
    /// Extension forms of the Colors helpers, so a colour can be changed in place of use.
    /// </summary>
    public static class ColorExtensions
    {
        /// <summary>
        /// Same as Colors.SetOpacity: replaces the alpha and keeps the RGB.
        /// </summary>
        public static Eto.Drawing.Color SetOpacity(this Eto.Drawing.Color color, double opacity) => Colors.SetOpacity(color, opacity);
    }
}
