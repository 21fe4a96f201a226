using System;

namespace Welrolor
{
	/// <summary>
	/// Names the HUD work that is running, so input that arrives during it can be told apart.
	/// Scopes nest; disposing one restores the name of the scope around it.
	/// </summary>
	internal static class HudInputProbe
	{
		/// <summary>
		/// The innermost open scope, or null when no HUD work is running.
		/// </summary>
		public static string Current { get; private set; }

		public static IDisposable Scope(string name)
		{
			var outer = Current;
			Current = name;
			return new ScopeEnd(outer);
		}

		private sealed class ScopeEnd : IDisposable
		{
			private readonly string _outer;
			private bool _ended;

			public ScopeEnd(string outer) { _outer = outer; }

			public void Dispose()
			{
				// A second Dispose leaves the current name alone.
				if (_ended) return;
				_ended = true;
				Current = _outer;
			}
		}
	}
}
