/*
 * A timing and counting probe whose members do nothing. Time and Run just invoke the delegate they
 * are given, and Time returns that delegate's result, so wrapped code behaves exactly as if it
 * were called directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Welrolor
{
	internal static class PerfProbe
	{
		public const bool Enabled = false;

		private static readonly List<string> _lines = new List<string>();
		private static Stopwatch _total;
		private static int _depth;

		public static void Begin(string label) { }

		public static T Time<T>(string label, Func<T> work) => work();

		public static void Run(string label, Action work) => work();

		public static void Count(string label, int value) { }

		public static void Note(string text) { }

		public static void End() { }
	}
}
