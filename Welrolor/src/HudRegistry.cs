using System;
using System.Collections.Generic;

namespace Welrolor
{
    // Keeps the close callbacks of open HUDs so they can all be closed at once.
    internal static class HudRegistry
    {
        /// <summary>
        /// This holds strong references, and nothing is ever removed, not even by CloseAll.
        /// </summary>
        static readonly List<Action> _closers = new List<Action>();

        public static void Register(Action close)
        {
            // Null and duplicate delegates are ignored. Delegate equality means the same method on
            // the same target counts as a duplicate.
            if (close == null || _closers.Contains(close)) return;
            _closers.Add(close);
        }

        public static void CloseAll()
        {
            // Iterates over a copy so a closer that registers another closer does not break the
            // loop; a closer that throws does not stop the rest.
            foreach (var close in _closers.ToArray())
            {
                try { close(); }
                catch { }
            }
        }
    }
}
