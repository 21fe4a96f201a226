// Stand-in for Rhino's SDK (RhinoCommon): Rhino.UI.OpenFileDialog. No window opens: the dialog
// takes the next word of the script as the chosen path ("Esc" or no word cancels); with
// MultiSelect, paths in the word are separated by ';'.
using System;

namespace Rhino.UI
{
    public class OpenFileDialog
    {
        public string Title { get; set; }
        public string Filter { get; set; }
        public bool MultiSelect { get; set; }
        public string FileName { get; set; }
        public string[] FileNames { get; private set; } = new string[0];

        public bool ShowOpenDialog()
        {
            var word = HostScript.NextWord();
            if (string.IsNullOrEmpty(word) || string.Equals(word, "Esc", StringComparison.OrdinalIgnoreCase))
            {
                FileNames = new string[0];
                return false;
            }
            FileNames = MultiSelect
                ? word.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                : new[] { word };
            FileName = FileNames.Length > 0 ? FileNames[0] : null;
            return FileNames.Length > 0;
        }
    }
}
