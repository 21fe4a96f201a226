/*
 * Holds callbacks supplied by the host: one shows a color dialog that edits a color by reference
 * and reports success, and one returns recently used swatches.
 */
namespace UI
{
    public class Delegates
    {
        public delegate bool ShowColorDialogDelegate(ref System.Drawing.Color color);

        public ShowColorDialogDelegate ShowColorDialog { get; set; }

        public delegate string[] GetRecentlyUsedColorSwatchesDelegate();
        public GetRecentlyUsedColorSwatchesDelegate GetRecentlyUsedColorSwatches { get; set; }
    }
}
