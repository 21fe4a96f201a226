using System.Runtime.InteropServices;
namespace System.Windows
{
	/// <summary>
	/// The Win32 RECT: edges in pixels, laid out as user32 expects so it can be passed straight
	/// to the window calls.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct RECT
	{
		#region Properties
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;

		public int X => Left;
		public int Y => Top;
		public int Width => Right - Left;
		public int Height => Bottom - Top;
		#endregion

		#region Constructor
		public RECT(int left, int top, int right, int bottom)
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}
		#endregion
	}
}
