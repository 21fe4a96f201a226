using System;
using System.Collections.Generic;
using Eto.Forms;

namespace UI;

/// <summary>
/// Base class for controls implementing basic animation capabilities.
/// </summary>
public abstract class AnimatedControlBase : Drawable
{
    /// <summary>
    /// Determines if any object animations are in progress.
    /// </summary>
    public bool IsAnimationInProgress;

    /// <summary>
    /// Duration of animation from start to finish in milliseconds.
    /// </summary>
    public int AnimationDuration { get; set; }

    /// <summary>
    /// Time interval between successive animation frames.
    /// </summary>
    public double Interval = 0.015;

    /// <summary>
    /// When set, a finished animation passes -1 instead of its target value.
    /// </summary>
    protected bool UseFlexibleValue { get; set; }

    /// <summary>
    /// Stores type-specific start values for each property keyed by their name.
    /// </summary>
    protected Dictionary<string, double> _startValues = new();

    /// <summary>
    /// Stores type-specific target values for each property keyed by their name.
    /// </summary>
    protected Dictionary<string, double> _targetValues = new();

    /// <summary>
    /// Dictionary storing property animation timers.
    /// </summary>
    protected Dictionary<string, UITimer> _timers = new();

    /// <summary>
    /// Apply Quartic Ease Out smoothing for animations.
    /// </summary>
    protected bool EnableAnimationSmoothing = true;

    /// <summary>
    /// Stores the current value of the sinuous animation.
    /// </summary>
    public double SinuousNumber { get; set; }

    /// <summary>
    /// Initializes a new instance of the animation base class.
    /// </summary>
    public AnimatedControlBase()
    {
        // Default duration in milliseconds; AnimationProgress divides elapsed time by this value,
        // so it must stay above zero.
        AnimationDuration = 150;
    }

    /// <summary>
    /// Stops all current animations and resets the state.
    /// </summary>
    public virtual void Reset()
    {
        // Timers are stopped before the dictionary is cleared, because a timer that is only
        // dropped from the dictionary would keep firing.
        _sinuousTimer?.Stop();
        IsAnimationInProgress = false;
        foreach (var timer in _timers.Values)
            timer.Stop();
        _timers.Clear();
        // Handlers are detached so that a control that is unloaded and reused does not raise
        // finished events to old subscribers.
        CleanUpEvents();
    }

    /// <summary>
    /// Returns true if the target animation is occuring.
    /// </summary>
    public bool IsAnimationActive(string key) => _timers.ContainsKey(key);

    /// <summary>
    /// Stops all animations when the control is unloaded.
    /// </summary>
    protected override void OnUnLoad(EventArgs e)
    {
        base.OnUnLoad(e);
        // Unloading stops every timer, so no ticks touch a control that is no longer shown.
        Reset();
    }

    /// <summary>
    /// Handler delegate for the animation event.
    /// </summary>
    public delegate void AnimationHandler(object sender, string key);

    /// <summary>
    /// Occurs when the animation has completed.
    /// </summary>
    public event AnimationHandler AnimationFinished;

    /// <summary>
    /// Starts or restarts the animation of the specified key.
    /// </summary>
    protected virtual void InitializeAnimation(string key, double startValue, double endValue)
    {
        // All keys share one start time, so restarting any key also restarts the timing of every
        // other active key.
        _startTime = DateTime.UtcNow;
        _startValues[key] = startValue;
        _targetValues[key] = endValue;

        // A running key reuses its timer, which keeps a second Elapsed handler from being attached
        // to the same key.
        if (IsAnimationActive(key))
        {
            _timers[key]?.Stop();
        }
        else
        {
            _timers[key] = new UITimer
            {
                Interval = Interval
            };

            _timers[key].Elapsed += AnimationProgress;
        }
        _timers[key].Start();
        IsAnimationInProgress = true;
    }

    /// <summary>
    /// Called from derived class to update the animation.
    /// </summary>
    protected abstract void UpdateAnimatedValue(string propertyKey, double newValue);

    /// <summary>
    /// UITimer object used for Sinuous (smooth cyclical) movement.
    /// </summary>
    protected UITimer _sinuousTimer;

    /// <summary>
    /// Beginning point of the current animation.
    /// </summary>
    protected DateTime _startTime;

    /// <summary>
    /// Initializes a Sinuous (smooth cyclical) animation with the specified starting point, range, and timing interval.
    /// </summary>
    protected void StartSinuousAnimation(double minimum, double maximum, Action elapsed, int interval)
    {
        _sinuousTimer?.Stop(); // Stop any previous timer if still running
        _sinuousTimer = new UITimer
        {
            Interval = 0.01
        };
        // The wave starts at pi, where (cos + 1) / 2 is 0, so the first value equals minimum.
        double tick = Math.PI;

        _sinuousTimer.Elapsed += (s, e) =>
        {
            double number = (Math.Cos(tick) + 1) / 2;
            // The result lies between minimum and minimum + maximum, so maximum acts as the
            // amplitude rather than the upper bound. For example, minimum 2 and maximum 3 give
            // values from 2 to 5.
            SinuousNumber = minimum + maximum * number;
            if (elapsed != null)
                elapsed.Invoke();
            // A half cycle takes `interval` ticks. For example, interval 50 moves from low to high
            // in 50 ticks of 0.01 s each.
            tick += Math.PI / interval;
        };
        _sinuousTimer.Start();
    }

    /// <summary>
    /// Triggers when the animation timer has elapsed.
    /// </summary>
    private void AnimationProgress(object sender, EventArgs e)
    {
        IsAnimationInProgress = true;
        // Progress comes from wall-clock time rather than from a tick count, so late ticks do not
        // slow the animation down.
        var elapsedMilliseconds = (DateTime.UtcNow - _startTime).TotalMilliseconds;
        var rate = elapsedMilliseconds / AnimationDuration;

        // A hidden control jumps straight to the end. The last check finishes the animation once
        // less than Interval remains, and it compares milliseconds with the Interval value as
        // stored.
        if (!Visible || rate >= 1f || AnimationDuration - elapsedMilliseconds <= Interval)
        {
            foreach (var key in new List<string>(_startValues.Keys))
            {
                if (IsAnimationActive(key))
                {
                    // With UseFlexibleValue set, the derived class gets -1 instead of the target
                    // value.
                    double value = UseFlexibleValue ? -1 : _targetValues[key];
                    UpdateAnimatedValue(key, value);
                    // This check runs again because UpdateAnimatedValue may have restarted or
                    // cleared this key while it ran.
                    if (IsAnimationActive(key))
                    {
                        _timers[key].Stop();
                        _timers.Remove(key);
                    }
                    AnimationFinished?.Invoke(this, key);
                }
            }
            // The flag clears only when no key is left animating, because the loop above may leave
            // restarted keys running.
            if (_timers.Keys.Count == 0)
                IsAnimationInProgress = false;
            return;
        }

        if (EnableAnimationSmoothing)
            rate = Animation.EaseOutQuart(rate);

        foreach (var key in new List<string>(_startValues.Keys))
        {
            if (IsAnimationActive(key))
            {
                var startValue = _startValues[key];
                var targetValue = _targetValues[key];
                UpdateAnimatedValue(key, Animation.Lerp(startValue, targetValue, rate));
            }
        }
    }

    private bool _invalidatePending = false;

    private bool _paintScheduled = false;

    /// <summary>
    /// Raises the paint event.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        // The flag is cleared when a paint happens, so a later deferred request can schedule
        // another one.
        _paintScheduled = false;
        base.OnPaint(e);
    }

    /// <summary>
    /// Denotes the control to be repainted when appropriate.
    /// This is done within an asynchronous invocation.
    /// </summary>
    public void InvalidateDeferred()
    {
        // Many calls made before the queued invalidate runs collapse into one repaint.
        if (_paintScheduled) return;
        _paintScheduled = true;

        Application.Instance.AsyncInvoke(() =>
        {
            _paintScheduled = false;
            base.Invalidate();
        });
    }

    /// <summary>
    /// Clean animation events.
    /// </summary>
    private void CleanUpEvents()
    {
        var eventDelegate = AnimationFinished?.GetInvocationList();
        // Each handler in the invocation list is removed one at a time, which leaves the event
        // empty afterwards.
        if (eventDelegate != null && eventDelegate.Length >= 1)
        {
            if (AnimationFinished != null)
                foreach (var t in eventDelegate)
                    AnimationFinished -= (AnimationHandler)t;
        }
    }
}
