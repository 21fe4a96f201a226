/*
 * Holds shared UI metrics, the screen DPI scale, a cursor built on first use, the host window
 * handles and the startup routine. InitiateShapeUI runs its setup steps in a fixed order and calls
 * the host's binding callback last.
 */
using System;
using System.Windows;
using Eto.Forms;

namespace UI
{
    public class General
    {
        public static MainPanel MainPanel;

        /// <summary>
        /// Primary screen DPI divided by 96, so 144 DPI gives 1.5. It is recomputed on every read.
        /// </summary>
        public float ScreenScale => Screen.PrimaryScreen.RealDPI/96f;
        
        // Controls
        public int LargeButtonHeight = 24;
        public int ButtonHeight = 20;
        public int SliderHeight = 15;
        public int NormalIconHeight = 16;
        public int SmallIconHeight = 14;
        public int GridRowHeight = 20;
        public int UILabelWidth = 84;
        public int DraggableLayoutOffset = 20;
        public int DividerHeight = 4;
        public int VerticalPadding = 4;
        public int ExpanderHeaderPadding = 8;
        public int ShadowPadding = 4;
        public Eto.Drawing.Size SwitchSize = new Eto.Drawing.Size(20, 12);
        public Eto.Drawing.Size ColorButtonInDropdownSize = new Eto.Drawing.Size(16, 16);
        public Eto.Drawing.Size SmallIconButtonSize = new Eto.Drawing.Size(14, 14);
        public Eto.Drawing.Size ColorButtonSize = new Eto.Drawing.Size(12, 12);
        public float DropDownItemCornerRadius = 8f;
        public float ButtonCornerRadius = 4f;
        public float SliderCornerRadius = 4f;

        public float StrokeWidth = 2;
        private Cursor _uiCursor;
        /// <summary>
        /// Built on first read and then cached. The cursor icon is drawn at 6 by 6 units times
        /// ScreenScale with the hotspot at its center: at scale 1.5 that is 9 by 9 pixels with the
        /// hotspot at (4.5, 4.5). A later DPI change does not resize the cached cursor.
        /// </summary>
        public Cursor UICursor
        {
            get
            {
                if (_uiCursor == null)
                {
                    _uiCursor = new Cursor(
                        new Eto.Drawing.Bitmap(Settings.Instance.Icons.Cursor,
                            width: (int)(6 * ScreenScale),
                            height: (int)(6 * ScreenScale)),
                        new Eto.Drawing.PointF(3 * ScreenScale, 3 * ScreenScale)
                    );
                }

                return _uiCursor;
            }
        }

        public IntPtr MainWindowHandle;
        public IntPtr ViewportWindowHandle;
        public Win32Window ViewportWindow;
        public Win32Window MainWindow;

        public bool IsPopupVisible = false;


        private Action _bindApplicationEvents;

        /// <summary>
        /// Stores the callback, unpauses events, applies window styles and only then invokes the
        /// callback, so the host binds events after styling is done. A null callback is allowed and
        /// skipped.
        /// </summary>
        public void InitiateShapeUI(Action bindApplicationEvents)
        {
            _bindApplicationEvents = bindApplicationEvents;
            Settings.Instance.Events.InitiateEvents();
            StyleSetter.SetWindowStyles();
            _bindApplicationEvents?.Invoke();
        }
    }
}
