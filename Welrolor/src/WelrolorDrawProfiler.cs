/*
 * Accumulates Stopwatch ticks per draw section and counts frames through a DrawForeground handler
 * that the first Begin call installs. Each window of two seconds or more ends in a command-line
 * report of per-frame averages, given at least ten frames, followed by a reset. Callers chain
 * timings: Begin returns a start stamp, Lap adds the elapsed time to one section and returns the
 * stamp for the next, and End closes the last.
 */
using System.Diagnostics;
using Rhino;
using Rhino.Display;

namespace Welrolor
{
    // Optional per-frame timing of the draw sections, reported on the command line every few seconds.
    internal static class WelrolorDrawProfiler
    {
        internal enum Section
        {
            Features,
            Labels,
            Boundaries,
            Riblines,
            GLTerrain,
            Count
        }

        /// <summary>
        /// With this false, Begin returns 0 and every other entry point returns at once, so the
        /// handler is never hooked and no counter changes.
        /// </summary>
        internal static readonly bool Enabled = false;

        const double ReportIntervalSeconds = 2d;
        const int MinFramesToReport = 10;

        static readonly long[] _ticks = new long[(int)Section.Count];
        static long _frames;
        static long _textBuilds;
        static long _windowStart;
        static long _lastFrame;
        static long _busyTicks;
        static long _busyFrames;
        static bool _hooked;

        internal static long Begin()
        {
            if (!Enabled) return 0L;
            Hook();
            return Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Start 1000 with now 1600 adds 600 ticks to the section and returns 1600 as the next
        /// start. A start of 0, from a disabled Begin, is ignored.
        /// </summary>
        internal static long Lap(Section section, long start)
        {
            if (!Enabled || start == 0L) return 0L;
            long now = Stopwatch.GetTimestamp();
            _ticks[(int)section] += now - start;
            return now;
        }

        internal static void End(Section section, long start)
        {
            if (!Enabled || start == 0L) return;
            _ticks[(int)section] += Stopwatch.GetTimestamp() - start;
        }

        internal static void CountTextBuilds(int count)
        {
            if (!Enabled || count <= 0) return;
            _textBuilds += count;
        }

        static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            _windowStart = Stopwatch.GetTimestamp();
            DisplayPipeline.DrawForeground += OnFrameDrawn;
        }

        static void OnFrameDrawn(object sender, DrawEventArgs e)
        {
            long now = Stopwatch.GetTimestamp();
            if (_lastFrame != 0L)
            {
                long gap = now - _lastFrame;
                if (gap < Stopwatch.Frequency / 4L) // frames closer than 250 ms count as continuous redrawing
                {
                    _busyTicks += gap;
                    _busyFrames++;
                }
            }
            _lastFrame = now;
            _frames++;

            if (now - _windowStart < (long)(ReportIntervalSeconds * Stopwatch.Frequency)) return;
            if (_frames >= MinFramesToReport) Report();
            // The window resets whether or not it was reported, so a window with fewer than ten
            // frames is dropped.
            ResetWindow(now);
        }

        /// <summary>
        /// Report runs only with at least ten frames, so this division is never by zero.
        /// </summary>
        static double PerFrameMs(Section section) =>
            _ticks[(int)section] * 1000d / Stopwatch.Frequency / _frames;

        static void Report()
        {
            // Busy frames over busy seconds: 30 closely spaced frames spanning 0.5 s report 60
            // fps.
            string fps = _busyFrames > 0L && _busyTicks > 0L
                ? (_busyFrames / ((double)_busyTicks / Stopwatch.Frequency)).ToString("0")
                : "-";
            RhinoApp.WriteLine("Welrolor draw | " + _frames + " frames, " + fps + " fps while redrawing | per frame: features "
                + PerFrameMs(Section.Features).ToString("0.00") + " ms (labels " + PerFrameMs(Section.Labels).ToString("0.00")
                + ") | boundaries " + PerFrameMs(Section.Boundaries).ToString("0.00")
                + " ms | riblines " + PerFrameMs(Section.Riblines).ToString("0.00")
                + " ms | GL terrain " + PerFrameMs(Section.GLTerrain).ToString("0.00")
                + " ms | text rebuilds/frame " + ((double)_textBuilds / _frames).ToString("0.0"));
        }

        static void ResetWindow(long now)
        {
            for (int i = 0; i < _ticks.Length; i++) _ticks[i] = 0L;
            _frames = 0L;
            _textBuilds = 0L;
            _busyTicks = 0L;
            _busyFrames = 0L;
            _windowStart = now;
        }
    }
}
