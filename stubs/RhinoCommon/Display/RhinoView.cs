// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Display.RhinoView.
// A view window with one viewport. The document's main view starts as a top view; its window
// sits at the screen's origin, so screen and client pixels are the same. Each view is a window
// of the host's window table (stubs/User32), a child of the main window (handle zero).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Rhino.DocObjects.Tables;

namespace Rhino.Display
{
    public class RhinoView
    {
        static readonly Dictionary<uint, RhinoView> _bySerial = new Dictionary<uint, RhinoView>();
        static uint _nextSerial = 1;

        readonly ViewTable _table;

        internal RhinoView(ViewTable table, string name)
        {
            _table = table;
            ActiveViewport = new RhinoViewport(this, name);
            lock (_bySerial)
            {
                RuntimeSerialNumber = _nextSerial++;
                _bySerial[RuntimeSerialNumber] = this;
            }
            Place();
        }

        [DllImport("libUser32.so")]
        static extern void HostSetWindow(IntPtr handle, IntPtr parent, int left, int top, int width, int height);

        // The view's window in the host's window table, at its screen rectangle.
        void Place()
        {
            var r = ScreenRectangle;
            HostSetWindow(Handle, IntPtr.Zero, r.X, r.Y, r.Width, r.Height);
        }

        public static RhinoView FromRuntimeSerialNumber(uint serialNumber)
        {
            lock (_bySerial)
                return _bySerial.TryGetValue(serialNumber, out var view) ? view : null;
        }

        /// <summary>Raised when a view's camera or size changes.</summary>
        public static event EventHandler Modified;

        internal void RaiseModified()
        {
            Place();
            Modified?.Invoke(this, EventArgs.Empty);
        }

        internal ViewTable Table { get { return _table; } }

        public uint RuntimeSerialNumber { get; }
        public RhinoViewport ActiveViewport { get; }
        public RhinoViewport MainViewport { get { return ActiveViewport; } }
        public Guid ActiveViewportID { get { return ActiveViewport.Id; } }

        /// <summary>The view's window in the host's window table.</summary>
        public IntPtr Handle { get { return new IntPtr(RuntimeSerialNumber); } }

        public Rectangle ScreenRectangle
        {
            get { return new Rectangle(Point.Empty, ActiveViewport.Size); }
        }

        public Point ScreenToClient(Point screenPoint)
        {
            var r = ScreenRectangle;
            return new Point(screenPoint.X - r.X, screenPoint.Y - r.Y);
        }

        public void Redraw()
        {
            _table?.Redraw(this);
        }

        /// <summary>A blank image of the view's size: nothing is rendered here.</summary>
        public Bitmap CaptureToBitmap()
        {
            var size = ActiveViewport.Size;
            var bitmap = new Bitmap(size.Width, size.Height);
            using (var g = Graphics.FromImage(bitmap))
                g.Clear(Color.White);
            return bitmap;
        }

        public void Close()
        {
            _table?.Remove(this);
            HostSetWindow(Handle, IntPtr.Zero, 0, 0, 0, 0);
            lock (_bySerial)
                _bySerial.Remove(RuntimeSerialNumber);
        }
    }
}
