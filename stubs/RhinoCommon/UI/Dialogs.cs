// Stand-in for Rhino's SDK (RhinoCommon): Rhino.UI.Dialogs. No window opens: each dialog
// answers as a user who presses its default button (OK, or Yes), keeping the values passed in.
// A message is written to standard output, where the user would read it.
using System;
using System.Drawing;

namespace Rhino.UI
{
    public static class Dialogs
    {
        public static ShowMessageResult ShowMessage(string message, string title)
        {
            return ShowMessage(message, title, ShowMessageButton.OK, ShowMessageIcon.None);
        }

        public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
        {
            Console.WriteLine("[" + title + "] " + message);
            switch (buttons)
            {
                case ShowMessageButton.YesNo:
                case ShowMessageButton.YesNoCancel:
                    return ShowMessageResult.Yes;
                default:
                    return ShowMessageResult.OK;
            }
        }

        /// <summary>OK with the colour unchanged.</summary>
        public static bool ShowColorDialog(ref Color color)
        {
            return true;
        }

        /// <summary>OK with the default text.</summary>
        public static bool ShowEditBox(string title, string message, string defaultText, bool multiline, out string text)
        {
            text = defaultText;
            return true;
        }

        /// <summary>OK with the layer given.</summary>
        public static bool ShowSelectLayerDialog(ref int layerIndex, string dialogTitle, bool showNewLayerButton, bool showSetCurrentButton, ref bool initialSetCurrentState)
        {
            return true;
        }
    }

    public enum ShowMessageButton
    {
        OK = 0,
        OKCancel = 1,
        YesNoCancel = 3,
        YesNo = 4,
    }

    public enum ShowMessageIcon
    {
        None = 0,
        Error = 0x10,
        Question = 0x20,
        Warning = 0x30,
        Information = 0x40,
    }

    public enum ShowMessageResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7,
    }
}
