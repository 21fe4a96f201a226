using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// Win32 helpers shared by the UI and the plug-in. A zero window handle means there is no
/// window: the calls return empty values without calling into user32.
/// </summary>
public static class Win32Helpers
{
	#region Methods
	[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

	[DllImport("user32.dll", SetLastError = true)]
	static extern bool GetWindowRect(IntPtr hwnd, out RECT lpRect);

	[DllImport("user32.dll", SetLastError = true)]
	static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

	[DllImport("user32.dll")]
	static extern IntPtr SetThreadDpiAwarenessContext(IntPtr dpiContext);

	[DllImport("user32.dll")]
	static extern IntPtr GetThreadDpiAwarenessContext();

	[DllImport("user32.dll")]
	static extern int GetAwarenessFromDpiAwarenessContext(IntPtr dpiContext);

	[DllImport("user32.dll")]
	static extern uint GetDpiForSystem();

	const uint WM_CLOSE = 0x0010;
	const int DPI_AWARENESS_SYSTEM_AWARE = 1;
	static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new IntPtr(-4);
	#endregion

	#region Properties
	/// <summary>
	/// Handles of the windows attached with Win32Window.AddControl that are still open.
	/// </summary>
	public static HashSet<IntPtr> TrackedWindowHandles { get; } = new HashSet<IntPtr>();

	/// <summary>
	/// True when the calling thread runs system DPI aware, so its coordinates follow the
	/// system DPI rather than the DPI of the screen a window is on.
	/// </summary>
	public static bool IsSystemDpiAware => GetAwarenessFromDpiAwarenessContext(GetThreadDpiAwarenessContext()) == DPI_AWARENESS_SYSTEM_AWARE;

	/// <summary>
	/// The system DPI as a scale of 96, so 144 DPI gives 1.5.
	/// </summary>
	public static float SystemDpi => GetDpiForSystem() / 96f;
	#endregion

	#region Public function methods
	/// <summary>
	/// The first child of the parent window with the given window class, or zero when there is
	/// none.
	/// </summary>
	public static IntPtr FindChildWindow(IntPtr parent, string className)
	{
		if (parent == IntPtr.Zero)
			return IntPtr.Zero;
		return FindWindowEx(parent, IntPtr.Zero, className, null);
	}

	/// <summary>
	/// The window's outer rectangle in screen pixels, empty for a zero handle.
	/// </summary>
	public static System.Drawing.Rectangle GetWindowLocation(IntPtr hwnd)
	{
		if (hwnd == IntPtr.Zero)
			return System.Drawing.Rectangle.Empty;
		GetWindowRect(hwnd, out RECT rect);
		return new System.Drawing.Rectangle(rect.Left, rect.Top, rect.Width, rect.Height);
	}

	/// <summary>
	/// Runs the function with the thread switched to per-monitor DPI awareness, so window
	/// coordinates come back in physical pixels; the thread's own awareness is restored after.
	/// </summary>
	public static T ExecuteInDpiAwarenessContext<T>(Func<T> function)
	{
		var previous = SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
		try
		{
			return function();
		}
		finally
		{
			SetThreadDpiAwarenessContext(previous);
		}
	}

	/// <summary>
	/// The element's parents in the WPF visual tree, nearest first.
	/// </summary>
	public static IEnumerable<DependencyObject> GetVisualParents(DependencyObject element)
	{
		var parent = VisualTreeHelper.GetParent(element);
		while (parent != null)
		{
			yield return parent;
			parent = VisualTreeHelper.GetParent(parent);
		}
	}

	/// <summary>
	/// Asks every tracked window to close and forgets them.
	/// </summary>
	public static void CloseAllTrackedWindows()
	{
		foreach (var handle in TrackedWindowHandles)
			PostMessage(handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
		TrackedWindowHandles.Clear();
	}
	#endregion
}
