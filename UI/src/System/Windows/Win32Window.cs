using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
namespace System.Windows
{
	/// <summary>
	/// Wraps one native window handle. With a zero handle there is no window: reads give empty
	/// values and changes do nothing, without calling into user32.
	/// </summary>
	public class Win32Window
	{
		#region Methods
		[DllImport("user32.dll", SetLastError = true)]
		static extern bool GetWindowRect(IntPtr hwnd, out RECT lpRect);

		[DllImport("user32.dll", SetLastError = true)]
		static extern bool GetClientRect(IntPtr hwnd, out RECT lpRect);

		[DllImport("user32.dll")]
		static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

		[DllImport("user32.dll", SetLastError = true)]
		static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

		[DllImport("user32.dll", SetLastError = true)]
		static extern int GetWindowLong(IntPtr hWnd, int nIndex);

		[DllImport("user32.dll", SetLastError = true)]
		static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

		[DllImport("user32.dll", SetLastError = true)]
		static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

		[StructLayout(LayoutKind.Sequential)]
		struct POINT
		{
			public int X;
			public int Y;
		}

		const int GWL_EXSTYLE = -20;
		const int WS_EX_TOPMOST = 0x00000008;
		const uint SWP_NOSIZE = 0x0001;
		const uint SWP_NOMOVE = 0x0002;
		const uint SWP_NOZORDER = 0x0004;
		const uint SWP_NOACTIVATE = 0x0010;
		static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
		static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
		#endregion

		#region Properties
		/// <summary>
		/// The native handle this object wraps.
		/// </summary>
		public IntPtr hWnd { get; }

		/// <summary>
		/// The window's outer rectangle in screen pixels. Setting it moves and sizes the window;
		/// for a child window the new edges are relative to its parent's client area.
		/// </summary>
		public RECT Position
		{
			get
			{
				if (hWnd == IntPtr.Zero)
					return new RECT();
				GetWindowRect(hWnd, out RECT rect);
				return rect;
			}
			set
			{
				if (hWnd == IntPtr.Zero)
					return;
				SetWindowPos(hWnd, IntPtr.Zero, value.Left, value.Top, value.Width, value.Height, SWP_NOZORDER | SWP_NOACTIVATE);
			}
		}

		/// <summary>
		/// The client area in screen pixels.
		/// </summary>
		public RECT ClientRectangle
		{
			get
			{
				if (hWnd == IntPtr.Zero)
					return new RECT();
				GetClientRect(hWnd, out RECT client);
				var origin = new POINT();
				ClientToScreen(hWnd, ref origin);
				return new RECT(origin.X, origin.Y, origin.X + client.Width, origin.Y + client.Height);
			}
		}

		public int Width => Position.Width;

		public int Height => Position.Height;

		/// <summary>
		/// Whether the window stays above all non-topmost windows.
		/// </summary>
		public bool TopMost
		{
			get => hWnd != IntPtr.Zero && (GetWindowLong(hWnd, GWL_EXSTYLE) & WS_EX_TOPMOST) != 0;
			set
			{
				if (hWnd == IntPtr.Zero)
					return;
				SetWindowPos(hWnd, value ? HWND_TOPMOST : HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
			}
		}

		/// <summary>
		/// The process that owns the window, or null when there is none.
		/// </summary>
		public Process Process
		{
			get
			{
				if (hWnd == IntPtr.Zero)
					return null;
				GetWindowThreadProcessId(hWnd, out uint processId);
				return processId == 0 ? null : Process.GetProcessById((int)processId);
			}
		}
		#endregion

		#region Constructor
		public Win32Window(IntPtr hWnd)
		{
			this.hWnd = hWnd;
		}
		#endregion

		#region Public function methods
		/// <summary>
		/// Makes the given window a child of this one and tracks its handle, so
		/// Win32Helpers.CloseAllTrackedWindows can close it later.
		/// </summary>
		public void AddControl(Win32Window child)
		{
			if (hWnd == IntPtr.Zero || child == null || child.hWnd == IntPtr.Zero)
				return;
			SetParent(child.hWnd, hWnd);
			Win32Helpers.TrackedWindowHandles.Add(child.hWnd);
		}
		#endregion
	}
}
