/*
 * Keeps fixed English captions as compile-time constants; the C# compiler copies each value into
 * the code that reads it, so callers in other assemblies keep showing the old text until they are
 * rebuilt.
 */
namespace UI
{
    /// <summary>
    /// The English texts shown by the UI controls.
    /// </summary>
    public static class UIStrings
    {
        /// <summary>
        /// Each value is the caption exactly as shown, capitals and spaces included; nothing here
        /// translates or formats it.
        /// </summary>
        public const string Modifying = "Modifying";
        public const string Copy = "Copy";
        public const string MinValue = "Min Value";
        public const string MaxValue = "Max Value";
        public const string RestoreDefault = "Restore Default";
        public const string Precision = "Precision";
        public const string Increment = "Increment";
        public const string Decimals = "Decimals";
        public const string CommitChanges = "Commit Changes";
        public const string Cancel = "Cancel";
        public const string Reset = "Reset";
        public const string Bake = "Bake";
        public const string ShowLabels = "Show Labels";
        public const string HideLabels = "Hide Labels";
        public const string Gradient = "Gradient";
        public const string GradientStepped = "Gradient Stepped";
        public const string GradientSmooth = "Gradient Smooth";
        public const string FlipGradient = "Flip Gradient";
        public const string ColorCount = "Color Count";
        /// <summary>
        /// Renaming Add_Color breaks every reference to it; the shown text can change freely.
        /// </summary>
        public const string Add_Color = "Add Color";
    }
}
