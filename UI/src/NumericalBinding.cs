using System;
using System.Collections.Generic;
namespace UI
{
    /// <summary>
    /// Represents an interface numerical binding, that will be bound to UI controls like sliders and numeric fields.
    /// Every parameter in Thickener has a binding (thickness, number of layers, threshold, etc.)
    /// </summary>
    [Serializable]
    public class NumericalBinding : BindableBase
    {
        private string? _name;
        public string? Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public bool NonNegative { get; set; }

        /// <summary>
        /// Actual rate at which transition between percentages happens.
        /// </summary>
        private double? _increment;
        public double? Increment
        {
            get
            {
                if(!_increment.HasValue)
                {
                    // With both bounds at their infinite defaults the span is infinite, so the
                    // current value sets the step size instead.
                    var delta = Math.Abs(MaxValue - MinValue);
                    if (double.IsInfinity(delta))
                        delta = _currentValue;
                    // The computed step is cached; once set it is only replaced by assigning
                    // Increment directly.
                    _increment = Units.CalculateRequiredIncrement(delta, out _);
                }
                return _increment;
            }
            set => SetProperty(ref _increment, value);
        }

        private double _maxValue = double.PositiveInfinity;
        public double MaxValue 
        { 
            get => _maxValue; 
            set
            {
                // A maximum below the minimum is pulled up to it, so MaxValue never drops under
                // MinValue.
                if (value < MinValue)
                value = MinValue;
                if (NonNegative && value < 0)
                    value = 0;
                SetProperty(ref _maxValue, value);
            }
        }

        private double _minValue = double.NegativeInfinity;
        public double MinValue 
        { 
            get => _minValue; 
            set
            {
                // A minimum above the maximum is pulled down to it, so the order of assignment
                // decides which bound gives way.
                if (value > MaxValue)
                value = MaxValue;
                if (NonNegative && value < 0)
                    value = 0;
                SetProperty(ref _minValue, value);
            }
        }

        /// <summary>
        /// Indicates whether this numerical binding should abide by the MinValue and MaxValue or 
        /// go past that limit as needed to set the value of CurrentValue. Usually true when we are
        /// just clicking on the ShapeParameterMenu to reset the shape parameters and we don't want the 
        /// values of the binding to follow any particular range.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool SoftClampSuspended { get; set; }


        private double _currentValue = 50;
        public double CurrentValue 
        {
            set
            {
                // Soft clamping to MinValue and MaxValue can be suspended, but MinAllowedValue and
                // MaxAllowedValue are always enforced.
                var clampedVal = SoftClampSuspended ? value : Math.Max(MinValue, Math.Min(value, MaxValue));
                clampedVal = Math.Max(MinAllowedValue, Math.Min(clampedVal, MaxAllowedValue));

                // NonNegative is applied last, so it wins over any negative bound.
                if (NonNegative && clampedVal < 0)
                    clampedVal = 0;

                SetProperty(ref _currentValue, clampedVal);
            }
            get => _currentValue;
        }

        /// <summary>Keeps MinValue/MaxValue anchored to CurrentValue (mirroring
        /// the per-setter logic above, but batched as a single PropertyChanged
        /// burst). Used after CurrentValue jumps by more than the slider's step
        /// — e.g. when the cursor snaps to a numeric label on the ruler.
        /// Without this, the slider's min/max bounds could lag CurrentValue and
        /// the binding would clamp the value silently.</summary>
        public void ReconcileRangeToValue()
        {
            // Widens by a quarter of headroom, for example a value of 60 gives a new maximum of
            // 80, capped at MaxAllowedValue.
            if (_currentValue > MaxValue)
            {
                double newMax = Math.Min(_currentValue >= 0
                    ? _currentValue / 0.75
                    : _currentValue * 0.75,
                    MaxAllowedValue);
                // If the cap would leave the maximum under the value, the maximum is set to the
                // value itself, still capped.
                if (newMax < _currentValue) newMax = Math.Min(_currentValue, MaxAllowedValue);
                MaxValue = newMax;
            }
            if (_currentValue < MinValue)
            {
                // Mirror of the upper rule, for example a value of 60 gives a new minimum of 45,
                // floored at MinAllowedValue.
                double newMin = Math.Max(_currentValue >= 0
                    ? _currentValue * 0.75
                    : _currentValue / 0.75,
                    MinAllowedValue);
                if (newMin > _currentValue) newMin = Math.Max(_currentValue, MinAllowedValue);
                MinValue = newMin;
            }
        }

        /// <summary>Unified "expand the upper bound when the user hits the ceiling"
        /// policy. Mirrors the geometric rule from ReconcileRangeToValue's
        /// MaxValue branch and applies it only when _currentValue has visually
        /// reached MaxValue (within a small relative threshold). No-op when:
        ///   - MaxValue is already infinity (no ceiling to break through)
        ///   - _currentValue is still below the threshold (user has room)
        ///   - computed new max would not strictly exceed MaxValue
        ///
        /// Returns true if MaxValue was advanced. Callers use the return value
        /// to emit the visual cue (Popup.Display at _maxSlider's handle).
        ///
        /// Direction-agnostic by design: takes no `dragging` or `direction`
        /// argument. Drag mode and arrow-key mode feel identical because they
        /// share this exact policy.
        /// </summary>
        public bool ExpandMaxIfAtCeiling()
        {
            // An infinite ceiling also makes the epsilon below infinite, so this check must come
            // first.
            if (double.IsInfinity(MaxValue)) return false;

            // Relative epsilon scaled to the magnitude of MaxValue. Floors at
            // 1e-12 for near-zero MaxValue to avoid a degenerate ~0 threshold
            // that would fire on essentially every increment.
            double epsilon = Math.Max(Math.Abs(MaxValue) * 1e-9, 1e-12);

            // Step 1: detect "= max" with epsilon tolerance. User hasn't hit
            // the ceiling — do nothing, no expansion, no visual.
            if (_currentValue < MaxValue - epsilon) return false;

            // Step 2: compute new max using existing geometric rule. Clamped
            // to MaxAllowedValue inside the helper.
            double newMax = Math.Min(_currentValue >= 0
                ? _currentValue / 0.75
                : _currentValue * 0.75,
                MaxAllowedValue);

            // Step 3: no viable expansion happened — MaxValue already at the
            // absolute cap, or the formula produced a smaller number than the
            // current max. Also covers the case where _currentValue is
            // negative and the ceiling is on the negative side.
            if (newMax <= MaxValue) return false;

            // Assigned through the setter, so MinValue and NonNegative still constrain the new
            // maximum.
            MaxValue = newMax;
            return true;
        }

        /// <summary>
        /// Number that represents the limit of the MinValue.
        /// </summary>
        public double MinAllowedValue { get; set; } = double.MinValue;
        /// <summary>
        /// Number that represents the limit of the MaxValue.
        /// </summary>
        public double MaxAllowedValue { get; set; } = double.MaxValue;

        /// <summary>
        /// If this binding has units and this property is true, it will display those units in the ui.
        /// </summary>
        private Unit _unit;
        public Unit Unit
        {
            get => _unit;
            set => SetProperty(ref _unit, value);
        }

        /// <summary>
        /// Dictionary where default values will be stored the first time they are queried.
        /// </summary>
        private IDictionary<string, double>? _defaultSettings;

        #region Constructors

        public NumericalBinding() { }
        public NumericalBinding(NumericalBinding numericalBinding)
        {
            Name = numericalBinding.Name;
            NonNegative = numericalBinding.NonNegative;
            MinAllowedValue = numericalBinding.MinAllowedValue;
            MaxAllowedValue = numericalBinding.MaxAllowedValue;
            // Increment is copied before the bounds so a copied null increment is recomputed from
            // the copied range on first read.
            Increment = numericalBinding.Increment;
            // MaxValue is set before MinValue so the new minimum is clamped against the new
            // maximum, not the old one.
            MaxValue = numericalBinding.MaxValue;
            MinValue = numericalBinding.MinValue;
            Unit = numericalBinding.Unit;
            // CurrentValue is set last so it is clamped against the copied bounds and allowed
            // limits.
            CurrentValue = numericalBinding.CurrentValue;
        }
        #endregion

        public void ReadAllValuesFromBinding(NumericalBinding numericalBinding)
        {
            Name = numericalBinding.Name;
            NonNegative = numericalBinding.NonNegative;
            MinAllowedValue = numericalBinding.MinAllowedValue;
            MaxAllowedValue = numericalBinding.MaxAllowedValue;
            Increment = numericalBinding.Increment;
            _minValue = double.NegativeInfinity;
            MaxValue = numericalBinding.MaxValue;
            MinValue = numericalBinding.MinValue;
            Unit = numericalBinding.Unit;
            CurrentValue = numericalBinding.CurrentValue;
        }

        /// <summary>
        /// Rescales all parameters in this binding by the factor given.
        /// </summary>
        public void Rescale(double factor)
        {
            // A negative factor flips the order of the bounds, and the setters then clamp one onto
            // the other.
            var newMin = MinValue * factor;
            _minValue = double.NegativeInfinity;
            MaxValue *= factor;
            MinValue = newMin;
            CurrentValue *= factor;
        }

        public void SaveDefaultValues()
        {
            // Only the first call records defaults; later calls keep the original snapshot.
            if (_defaultSettings == null)
            {
                if (!Increment.HasValue) 
                    Increment = Units.CalculateRequiredIncrement(_currentValue, out _);
                _defaultSettings = new Dictionary<string, double>() 
                { 
                    {"MaxValue",    MaxValue}, 
                    {"MinValue",    MinValue}, 
                    {"InitialValue",  CurrentValue}, 
                    {"Increment",   Increment.Value} 
                };
            }
        }
        /// <summary>
        /// Does nothing if SaveDefaultValues was never called.
        /// </summary>
        public void RestoreDefaultValues()
        {
            if (_defaultSettings != null)
            {
                Increment = _defaultSettings["Increment"];
                // The value is restored before the bounds, so it is clamped against whatever range
                // is in place at that moment.
                CurrentValue = _defaultSettings["InitialValue"];
                _minValue = double.NegativeInfinity;
                MaxValue = _defaultSettings["MaxValue"];
                MinValue = _defaultSettings["MinValue"];
            }
        }
    }
}
