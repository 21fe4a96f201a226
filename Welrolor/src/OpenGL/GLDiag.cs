/*
 * Counts GL object generations and frees per kind under one shared lock and prints them as a table
 * to the Rhino command line. Gen raises the peak and may print a timed snapshot. Free only adds to
 * the freed count, so the peak moves only on generation. Reset empties every counter and re-arms
 * the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenGL
{
    /// <summary>
    /// Diagnostic GL object counters: generated, freed, live and peak counts
    /// per kind of object, printed to the Rhino command line.
    /// </summary>
    internal static class GLDiag
    {
        // On by default.
        public static bool Enabled = true;

        // Print a snapshot by itself on a counted generation whenever this many
        // seconds have passed since the last snapshot.
        public static bool AutoDump = true;
        public static double AutoDumpSeconds = 2.0;

        /// <summary>
        /// Ordinal keys make kinds case-sensitive, so "Texture" and "texture" get separate rows.
        /// </summary>
        private static readonly Dictionary<string, Counter> _counters =
            new Dictionary<string, Counter>(StringComparer.Ordinal);
        private static readonly object _lock = new object();
        private static DateTime _lastDump = DateTime.MinValue;

        private sealed class Counter
        {
            public long Gen;
            public long Free;
            public long Peak;
        }

        /// <summary>
        /// Counts n new objects of a kind; a zero or negative n is ignored.
        /// </summary>
        public static void Gen(string kind, int n)
        {
            if (!Enabled || n <= 0) return;
            lock (_lock)
            {
                Counter c = GetOrAdd(kind);
                c.Gen += n;
                // The live count is generated minus freed: with Gen 10 and Free 4, live is 6, and
                // the peak rises to 6 if it was lower.
                long lv = c.Gen - c.Free;
                if (lv > c.Peak) c.Peak = lv;
            }
            // Called after the lock is released, so the lock is not held when MaybeAutoDump
            // starts.
            MaybeAutoDump();
        }

        public static void Free(string kind, int n)
        {
            if (!Enabled || n <= 0) return;
            lock (_lock)
            {
                Counter c = GetOrAdd(kind);
                c.Free += n;
            }
            // deliberately no auto-dump here
        }

        private static Counter GetOrAdd(string kind)
        {
            Counter c;
            if (!_counters.TryGetValue(kind, out c))
            {
                c = new Counter();
                _counters[kind] = c;
            }
            return c;
        }

        private static void MaybeAutoDump()
        {
            if (!AutoDump) return;
            DateTime now = DateTime.UtcNow;
            // With AutoDumpSeconds at 2.0, a generation 1.5 seconds after the last snapshot prints
            // nothing, while one at 2.0 seconds prints.
            if ((now - _lastDump).TotalSeconds < AutoDumpSeconds) return;
            _lastDump = now;
            Dump();
        }

        public static void Reset()
        {
            lock (_lock) { _counters.Clear(); }
            // MinValue puts the last snapshot far in the past, so the next counted generation
            // prints at once.
            _lastDump = DateTime.MinValue;
            Rhino.RhinoApp.WriteLine("[GLDiag] counters reset.");
        }

        public static void Dump()
        {
            lock (_lock)
            {
                if (_counters.Count == 0)
                {
                    Rhino.RhinoApp.WriteLine("[GLDiag] no GL objects seen yet.");
                    return;
                }
                Rhino.RhinoApp.WriteLine("[GLDiag] kind                gen      free      live      peak");
                // Rows come out with the most live objects first.
                foreach (KeyValuePair<string, Counter> kv in _counters.OrderByDescending(k => k.Value.Gen - k.Value.Free))
                {
                    Counter c = kv.Value;
                    // With live at 40 and peak at 40 the row is flagged; with live at 40 and peak
                    // at 50 it is not.
                    long live = c.Gen - c.Free;
                    // flag kinds with many live objects that are at their peak
                    string flag = (live > 32 && live >= c.Peak) ? "   <-- still climbing" : "";
                    Rhino.RhinoApp.WriteLine(
                        string.Format("[GLDiag] {0,-16} {1,8} {2,9} {3,9} {4,9}{5}",
                            kv.Key, c.Gen, c.Free, live, c.Peak, flag));
                }
            }
        }
    }
}
