using System;
using System.Timers;
using System.Windows.Forms;
using Grasshopper;
using Rhino;
using Rhino.Display;

namespace Welrolor
{
  /// <summary>
  /// Drives cursor arrow animations in a sinuous pattern.
  /// 
  /// Animation timing and offset are controlled by constants in this
  /// file. Each timer tick updates the arrow offset and requests a
  /// redraw of the active view.
  /// </summary>
  internal static class CursorAnimation
  {
    internal static bool Started;
    internal static bool IsSinuous;

    /// <summary>
    /// Starts at π to match the reset in StartSinuousAnimation.
    /// </summary>
    private static double _tick = Math.PI;
    private static DateTime _lastRedrawTime = DateTime.MinValue;
    private static System.Timers.Timer? _timer;
    private static readonly object _lockObject = new object();

    private const int TimerIntervalMs = 20;
    private const int MinRedrawIntervalMs = 16;
    private const double MaxOffset = 0.30;
    private const double TickIncrement = 0.1308996938995747;

    /// <summary>
    /// Stops any active cursor animation and unsubscribes from the
    /// current shared timer. Safe to call when no animation is running.
    /// </summary>
    internal static void Stop()
    {
      lock (_lockObject)
      {
        if (_timer != null)
        {
          _timer.Stop();
          _timer.Elapsed -= OnTimerElapsed;
        }

        Started = false;
      }
    }

    /// <summary>
    /// Restarts the sinuous animation from its rest state.
    /// </summary>
    internal static void RestartAnimation()
    {
      _ = global::Welrolor.Runtime.WelrolorEditMode.CursorArrow;

      StartSinuousAnimation();
    }

    private static void StartSinuousAnimation()
    {
      lock (_lockObject)
      {
        IsSinuous = true;
        _tick = Math.PI;
        _lastRedrawTime = DateTime.MinValue;

        if (_timer == null)
        {
          _timer = new System.Timers.Timer { Interval = TimerIntervalMs };
        }
        else
        {
          _timer.Stop();
          // Detach before reattaching below so a restart never leaves the handler subscribed
          // twice, which would advance the wave twice per tick.
          _timer.Elapsed -= OnTimerElapsed;
        }

        _timer.Elapsed += OnTimerElapsed;
        _timer.Start();
        Started = true;
      }
    }

    /// <summary>
    /// Timer ticks run off the UI thread and outside _lockObject, so _tick and _lastRedrawTime are
    /// read and written without the lock.
    /// </summary>
    private static void OnTimerElapsed(object? sender, ElapsedEventArgs e)
    {
      try
      {
        // At _tick = π the cosine is -1, so progress is 0 and the offset starts at rest. It then
        // climbs to 1 (offset 0.30) and falls back, always staying within 0 to MaxOffset.
        double progress = (Math.Cos(_tick) + 1.0) / 2.0;

        global::Welrolor.Runtime.WelrolorEditMode.AnimatedOffset = MaxOffset * progress;

        _tick += TickIncrement;

        DateTime now = DateTime.UtcNow;
        // With a 20 ms timer and a 16 ms limit, evenly spaced ticks all pass. This check only
        // drops ticks that arrive bunched together.
        if ((now - _lastRedrawTime).TotalMilliseconds >= MinRedrawIntervalMs)
        {
          bool mouseDown = (Control.MouseButtons & (MouseButtons.Right | MouseButtons.Middle)) != 0;

          if (mouseDown)
          {
            // Returns before _lastRedrawTime is updated, so the next tick retries the redraw at
            // once instead of waiting out the throttle.
            if (Welrolor.Runtime.WelrolorEditMode?.Dragging != true) return;
          }

          _lastRedrawTime = now;
          RequestRedraw();
        }
      }
      catch (Exception)
      {
      }
    }

    private static void RequestRedraw()
    {
      RhinoDoc? doc = RhinoDoc.ActiveDoc;
      if (doc != null)
      {
        Rhino.DocObjects.Tables.ViewTable? views = doc.Views;
        if (views != null)
        {
          RhinoView? view = views.ActiveView;
          if (view != null)
          {
            view.Redraw();
          }
        }
      }
    }

    /// <summary>
    /// Stops any animation and unsubscribes from the timer, abandoning
    /// the shared instance. The timer is recreated on the next restart.
    /// </summary>
    internal static void Dispose()
    {
      lock (_lockObject)
      {
        if (_timer != null)
        {
          _timer.Stop();
          _timer.Elapsed -= OnTimerElapsed;
          _timer.Dispose();
          // Clearing the field makes the next StartSinuousAnimation build a fresh timer.
          _timer = null;
        }
        Started = false;
      }
    }
  }
}
