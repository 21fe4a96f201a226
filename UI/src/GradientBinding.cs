using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

namespace UI;

/// <summary>
/// Represents a bindable gradient state with color stops and numeric range, suitable for UI visualization and modification.
/// </summary>
[Serializable]
public class GradientBinding : BindableBase
{
    /// <summary>
    /// Gradient name.
    /// </summary>
    public string Name;

    /// <summary>
    /// Minimum value bound to the gradient range.
    /// </summary>
    public NumericalBinding MinValue;

    /// <summary>
    /// Maximum value bound to the gradient range.
    /// </summary>
    public NumericalBinding MaxValue;

    /// <summary>
    /// Decimal setting of the gradient, ranging from 0 to 4.
    /// </summary>
    public NumericalBinding Decimal;

    private ObservableCollection<GradientStop> _stops;

    /// <summary>
    /// Gets or sets the ordered list of gradient stops that define the gradient.
    /// </summary>
    public ObservableCollection<GradientStop> Stops
    {
        get => _stops;
        set => SetProperty(ref _stops, value);
    }

    /// <summary>
    /// Updates the unit associated with the values and range of the gradient.
    /// </summary>
    public Unit Unit
    {
        get => _unit;
        set
        {
            // The range bindings are updated before this binding notifies, so listeners already
            // see units that agree.
            MinValue.Unit = value;
            MaxValue.Unit = value;
            SetProperty(ref _unit, value);
        }
    }

    /// <summary>
    /// Gets or sets the unit used for display; falls back to <see cref="Unit"/> when not set.
    /// </summary>
    public Unit DisplayUnit
    {
        // Until DisplayUnit is set, it follows Unit.
        get => _displayUnit ?? _unit;
        set
        {
            // The first assignment always raises a notification, even when the value is equal to
            // Unit.
            if (_displayUnit != null && _displayUnit == value)
                return;
            _displayUnit = value;
            InvokePropertyChange(nameof(DisplayUnit));
        }
    }

    private bool _stepped;
    private Unit _unit;
    private Unit? _displayUnit;

    /// <summary>
    /// Gets or sets whether the gradient uses stepped color transitions.
    /// </summary>
    public bool Stepped
    {
        get => _stepped;
        set
        {
            if (_stepped != value)
            {
                _suppressPropertyChanged = true;
                // The handler is detached so the stop rebuild below does not raise one
                // notification per Clear and Add.
                Stops.CollectionChanged -= Stops_CollectionChanged;
                if (value)
                {
                    var colors = _stops.Select(s => s.Color).ToList();
                    _stops.Clear();
                    for (int i = 0; i < colors.Count; i++)
                    {
                        // Each color becomes a band that starts at i / n. For example, 3 colors
                        // start at 0, 1/3 and 2/3, and a closing stop at 1 repeats the last color.
                        _stops.Add(new GradientStop((float)i / colors.Count, colors[i]));
                    }
                    // An empty stop list stays empty.
                    if (colors.Count > 0)
                        _stops.Add(new GradientStop(1f, colors.Last()));
                }
                else
                {
                    // Distinct merges the colors that stepped mode duplicated. A single distinct
                    // color divides 0 by 0 and gets position NaN.
                    var colors = _stops.Select(s => s.Color).Distinct().ToList();
                    _stops.Clear();
                    for (int i = 0; i < colors.Count; i++)
                    {
                        _stops.Add(new GradientStop((float)i / (colors.Count - 1), colors[i]));
                    }
                }
                Stops.CollectionChanged += Stops_CollectionChanged;
                _suppressPropertyChanged = false;
                SetProperty(ref _stepped, value);
                // SetProperty has already notified, so Stepped is raised twice.
                InvokePropertyChange(nameof(Stepped));
            }
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="GradientBinding"/> class with specified stops.
    /// </summary>
    public GradientBinding(IEnumerable<GradientStop> stops, string name = "", bool stepped = false)
    {
        Stops = new ObservableCollection<GradientStop>(stops);
        // Removing the handler first guarantees it is attached exactly once.
        Stops.CollectionChanged -= Stops_CollectionChanged;
        Stops.CollectionChanged += Stops_CollectionChanged;
        // An empty name falls back to the localized default name.
        Name = name != "" ? name : UIStrings.Gradient;
        // Stepped is applied before MinValue and MaxValue exist, so the setter must not touch
        // them.
        Stepped = stepped;
        MinValue = new NumericalBinding
        {
            MinValue = double.MinValue,
            MaxValue = double.MaxValue,
            Increment = 0.1,
            CurrentValue = 0,
            Unit = Unit,
        };
        MaxValue = new NumericalBinding
        {
            MinValue = double.MinValue,
            MaxValue = double.MaxValue,
            Increment = 0.1,
            CurrentValue = 1,
            Unit = Unit,
        };
        Decimal = new NumericalBinding
        {
            MinValue = 0,
            MaxValue = 4,
            Increment = 1,
            CurrentValue = 1,
        };
        // Changes in the child bindings are passed on as changes to this binding's properties.
        MinValue.PropertyChanged += MinValue_PropertyChanged;
        MaxValue.PropertyChanged += MaxValue_PropertyChanged;
        Decimal.PropertyChanged += Decimal_PropertyChanged;
    }

    private void Decimal_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        InvokePropertyChange(nameof(Decimal));
    }

    private void MaxValue_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        InvokePropertyChange(nameof(MaxValue));
    }

    private void MinValue_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        InvokePropertyChange(nameof(MinValue));
    }

    private void Stops_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        InvokePropertyChange(nameof(Stops));
    }

    /// <summary>
    /// Updates multiple properties at once and raises a property changed event afterward.
    /// </summary>
    /// <param name="source">Source gradient binding.</param>
    public void BatchUpdate(GradientBinding source)
    {
        _suppressPropertyChanged = true;

        // Handlers are detached so that copying raises only the single "Batch" notification at the
        // end.
        Stops.CollectionChanged -= Stops_CollectionChanged;
        MinValue.PropertyChanged -= MinValue_PropertyChanged;
        MaxValue.PropertyChanged -= MaxValue_PropertyChanged;

        _stepped = source.Stepped;
        _stops.Clear();
        // Copies of the stops are made so that later edits to the source do not move this
        // gradient's stops.
        foreach (var stop in source.Stops)
            _stops.Add(new GradientStop(stop.Position, stop.Color));

        MinValue.CurrentValue = source.MinValue.CurrentValue;
        MaxValue.CurrentValue = source.MaxValue.CurrentValue;

        Stops.CollectionChanged += Stops_CollectionChanged;
        MinValue.PropertyChanged += MinValue_PropertyChanged;
        MaxValue.PropertyChanged += MaxValue_PropertyChanged;

        _suppressPropertyChanged = false;
        InvokePropertyChange("Batch");
    }

    /// <summary>
    /// Converts the gradient Stops to an array of interpolated colors.
    /// </summary>
    /// <param name="numberOfColors">Desired number of colors in the output array.</param>
    /// <returns>Array of interpolated colors.</returns>
    public Color[] ToArray(int numberOfColors)
    {
        if (Stops.Count == 0)
            return Array.Empty<Color>();

        Color[] colors = new Color[numberOfColors];
        int currentIndex = 0;

        for (int i = 0; i < Stops.Count - 1; i++)
        {
            var startStop = Stops[i];
            var endStop = Stops[i + 1];

            int count = (int)Math.Round((endStop.Position - startStop.Position) * numberOfColors);
            // Segments that round to zero entries are skipped, so very narrow bands can vanish
            // from the array.
            if (count == 0) continue;
            // The count is capped so that rounding up across segments cannot write past the end of
            // the array.
            count = Math.Min(count, numberOfColors - currentIndex);

            if (count > 0)
            {
                if (Stepped)
                    FillFlat(startStop.Color, count, colors, currentIndex);
                else
                    InterpolateGradient(startStop.Color, endStop.Color, count, colors, currentIndex);
                currentIndex += count;
            }
            if (currentIndex >= numberOfColors)
                break;
        }

        if (currentIndex < numberOfColors)
        {
            var last = Stops[Stops.Count - 1].Color;
            // The Eto color channels are 0 to 1 floats; they are scaled to the 0 to 255 range that
            // System.Drawing expects, and alpha is forced to opaque.
            Color fillColor = Color.FromArgb(255, (int)(last.R * 255), (int)(last.G * 255), (int)(last.B * 255));
            for (int i = currentIndex; i < numberOfColors; i++)
            {
                colors[i] = fillColor;
            }
        }

        return colors;
    }

    private void FillFlat(Eto.Drawing.Color color, int count, Color[] colors, int startIndex)
    {
        var fillColor = Color.FromArgb(255, (int)(color.R * 255), (int)(color.G * 255), (int)(color.B * 255));
        for (int i = 0; i < count; i++)
        {
            colors[startIndex + i] = fillColor;
        }
    }

    private void InterpolateGradient(Eto.Drawing.Color startColor, Eto.Drawing.Color endColor, int count, Color[] colors, int startIndex)
    {
        for (int i = 0; i < count; i++)
        {
            // The end color is reached exactly at the last entry. A single entry gets the start
            // color.
            float t = count > 1 ? (float)i / (count - 1) : 0f;
            float r = (endColor.R - startColor.R) * t + startColor.R;
            float g = (endColor.G - startColor.G) * t + startColor.G;
            float b = (endColor.B - startColor.B) * t + startColor.B;
            colors[startIndex + i] = Color.FromArgb(255, (int)(r * 255), (int)(g * 255), (int)(b * 255));
        }
    }

    /// <summary>
    /// Copies the properties from another gradient binding.
    /// </summary>
    /// <param name="gradientBinding">Source gradient binding.</param>
    public void CopyFrom(GradientBinding gradientBinding)
    {
        _suppressPropertyChanged = true;

        Stops.CollectionChanged -= Stops_CollectionChanged;
        _stepped = gradientBinding.Stepped;
        // Copies of the stops are made so that editing a position here leaves the source gradient
        // as it was.
        Stops.Clear();
        foreach (var stop in gradientBinding.Stops)
            Stops.Add(new GradientStop(stop.Position, stop.Color));
        Name = gradientBinding.Name;
        MinValue.CurrentValue = gradientBinding.MinValue.CurrentValue;
        MaxValue.CurrentValue = gradientBinding.MaxValue.CurrentValue;
        // The field is set directly so that only the "Reset" notification below is raised.
        MinValue.Unit = gradientBinding.Unit;
        MaxValue.Unit = gradientBinding.Unit;
        _unit = gradientBinding.Unit;
        Stops.CollectionChanged += Stops_CollectionChanged;
        _suppressPropertyChanged = false;
        InvokePropertyChange("Reset");
    }

    /// <summary>
    /// Adds a stop to the gradient, preserving sorted order.
    /// </summary>
    public void AddStop(GradientStop gradientStop)
    {
        // Appending at the end is the fast path for stops placed past the current last one.
        if (_stops.Count == 0 || _stops[_stops.Count - 1].Position < gradientStop.Position)
        {
            _stops.Add(gradientStop);
        }
        else
        {
            // A stop that shares a position with the last stop finds no larger position, so it is
            // never inserted.
            for (int i = 0; i < _stops.Count; i++)
            {
                if (_stops[i].Position > gradientStop.Position)
                {
                    _stops.Insert(i, gradientStop);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Creates a stop from the position and color and inserts it in proper sequence by position.
    /// </summary>
    public void AddStop(float position, Eto.Drawing.Color color)
    {
        AddStop(new GradientStop(position, color));
    }

    /// <summary>
    /// Removes a gradient stop at the specified index.
    /// </summary>
    public void RemoveAt(int index)
    {
        _stops.RemoveAt(index);
    }

    /// <summary>
    /// Sorts color stops by position value.
    /// </summary>
    public bool Sort()
    {
        var sorted = _stops.OrderBy(s => s.Position).ToList();
        // Nothing changes, and no notification is raised, when the order is already sorted.
        if (_stops.SequenceEqual(sorted))
            return false;

        Stops.CollectionChanged -= Stops_CollectionChanged;
        _stops.Clear();
        foreach (var item in sorted)
        {
            _stops.Add(item);
        }
        Stops.CollectionChanged += Stops_CollectionChanged;
        InvokePropertyChange(nameof(Stops));
        return true;
    }

    /// <summary>
    /// Sets the value range of the gradient, optionally keeping the stops at their absolute values.
    /// </summary>
    public void SetRange(double newMin, double newMax, bool preserveStopValues)
    {
        if (double.IsNaN(newMin) || double.IsNaN(newMax) || double.IsInfinity(newMin) || double.IsInfinity(newMax))
            return;

        // An inverted or empty range is widened to 0.1 so that the division by newRange below is
        // never zero.
        if (newMax <= newMin)
            newMax = newMin + 0.1;

        double oldMin = MinValue.CurrentValue;
        double oldMax = MaxValue.CurrentValue;

        // The change is ignored when both ends differ by less than 1e-9.
        if (Math.Abs(oldMin - newMin) < 1e-9 && Math.Abs(oldMax - newMax) < 1e-9)
            return;

        double[] absoluteStopValues = null;
        if (preserveStopValues)
        {
            double oldRange = oldMax - oldMin;
            // Each stop's absolute value is recorded before the range changes. For example,
            // position 0.5 on the range 0 to 10 is the value 5.
            absoluteStopValues = _stops.Select(s => oldMin + s.Position * oldRange).ToArray();
        }

        _suppressPropertyChanged = true;
        Stops.CollectionChanged -= Stops_CollectionChanged;

        MinValue.PropertyChanged -= MinValue_PropertyChanged;
        MaxValue.PropertyChanged -= MaxValue_PropertyChanged;
        MinValue.CurrentValue = newMin;
        MaxValue.CurrentValue = newMax;

        if (absoluteStopValues != null)
        {
            double newRange = newMax - newMin;
            for (int i = 0; i < _stops.Count && i < absoluteStopValues.Length; i++)
            {
                float newPos = (float)((absoluteStopValues[i] - newMin) / newRange);
                // Stops that fall outside the new range are clamped to its ends. For example, the
                // value 5 on the range 0 to 4 lands at 1.
                _stops[i].Position = Math.Min(1f, Math.Max(0f, newPos));
            }

            // Walking backward keeps the indices valid during removal. The first and last stops
            // are never removed, so the ends survive.
            for (int i = _stops.Count - 2; i >= 1; i--)
            {
                if (Math.Abs(_stops[i].Position - _stops[i + 1].Position) < 0.0001f)
                {
                    _stops.RemoveAt(i);
                }
            }
        }

        MaxValue.PropertyChanged += MaxValue_PropertyChanged;
        MinValue.PropertyChanged += MinValue_PropertyChanged;

        Stops.CollectionChanged += Stops_CollectionChanged;
        _suppressPropertyChanged = false;
        InvokePropertyChange(nameof(Stops));
    }

    /// <summary>
    /// Replaces the existing gradient stops with new stops.
    /// </summary>
    public void ReplaceWith(ObservableCollection<GradientStop> newStops)
    {
        Stops.CollectionChanged -= Stops_CollectionChanged;
        // A new collection is created, so handlers that others attached to the old Stops are not
        // carried over.
        _stops = new ObservableCollection<GradientStop>();

        foreach (var stop in newStops)
        {
            _stops.Add(new GradientStop(stop.Position, stop.Color));
        }

        Stops.CollectionChanged -= Stops_CollectionChanged;
        Stops.CollectionChanged += Stops_CollectionChanged;

        InvokePropertyChange(nameof(Stops));
    }

    /// <summary>
    /// Reclassifies the gradient by replacing current color stops with a new uniform set.
    /// </summary>
    public void ReclassifyGradient(int numberOfGradientStops, IList<GradientStop> sourceStops)
    {
        _suppressPropertyChanged = true;

        // A single stop would cause a division by zero in the position formula below.
        if (numberOfGradientStops < 2)
        {
            _suppressPropertyChanged = false;
            return;
        }

        var normalizedStops = sourceStops.ToList();
        if (Stepped && normalizedStops.Count >= 2)
            normalizedStops.RemoveAt(normalizedStops.Count - 1);

        float maxPos = normalizedStops.Last().Position;
        if (maxPos > 0)
        {
            // Positions are stretched so that the last stop lands at 1 and every new position
            // finds a segment.
            normalizedStops = normalizedStops.Select(s => new GradientStop(s.Position / maxPos, s.Color)).ToList();
        }

        // Generate new uniformly distributed stops
        List<GradientStop> newStops = new List<GradientStop>();
        for (int i = 0; i < numberOfGradientStops; i++)
        {
            // The new stops are evenly spaced. For example, 5 stops give 0, 0.25, 0.5, 0.75 and 1.
            float posNormalized = (float)i / (numberOfGradientStops - 1);

            GradientStop leftStop = null;
            GradientStop rightStop = null;

            for (int j = 0; j < normalizedStops.Count - 1; j++)
            {
                if (posNormalized >= normalizedStops[j].Position && posNormalized <= normalizedStops[j + 1].Position)
                {
                    leftStop = normalizedStops[j];
                    rightStop = normalizedStops[j + 1];
                    break;
                }
            }

            // A position before the first stop or past the last one takes that stop's color.
            if (leftStop == null)
                leftStop = rightStop = posNormalized < normalizedStops[0].Position ? normalizedStops[0] : normalizedStops.Last();

            // Two stops at the same position, or a single stop, take the left color.
            float span = rightStop.Position - leftStop.Position;
            float t = span > 0 ? (posNormalized - leftStop.Position) / span : 0f;

            newStops.Add(new GradientStop(posNormalized, InterpolateEtoColor(leftStop.Color, rightStop.Color, t)));
        }

        Stops.CollectionChanged -= Stops_CollectionChanged;
        _stops.Clear();

        if (Stepped)
        {
            // Convert to stepped gradient by duplicating colors
            var stepped = newStops.Select(s => s.Color).ToList();
            for (int i = 0; i < stepped.Count; i++)
            {
                // The result is rebuilt as stepped bands, using the same layout as the Stepped
                // setter.
                _stops.Add(new GradientStop((float)i / stepped.Count, stepped[i]));
            }
            _stops.Add(new GradientStop(1f, stepped.Last()));
        }
        else
        {
            foreach (var stop in newStops)
                _stops.Add(stop);
        }
        Stops.CollectionChanged += Stops_CollectionChanged;
        _suppressPropertyChanged = false;
        InvokePropertyChange(nameof(ReclassifyGradient));
    }

    private Eto.Drawing.Color InterpolateEtoColor(Eto.Drawing.Color color1, Eto.Drawing.Color color2, float t)
    {
        float r = color1.R + (color2.R - color1.R) * t;
        float g = color1.G + (color2.G - color1.G) * t;
        float b = color1.B + (color2.B - color1.B) * t;
        float a = color1.A + (color2.A - color1.A) * t;

        return new Eto.Drawing.Color(r, g, b, a);
    }

    /// <summary>
    /// Flips the direction of the gradient.
    /// </summary>
    public void FlipDirection()
    {
        _suppressPropertyChanged = true;
        foreach (var stop in Stops)
        {
            // Each position is mirrored with p -> 1 - p. For example, 0.2 becomes 0.8, and Sort
            // then restores ascending order.
            stop.Position = stop.Position * -1 + 1;
        }
        // Sort raises its own notification through InvokePropertyChange, which the suppression
        // flag silences here.
        Sort();
        _suppressPropertyChanged = false;
        InvokePropertyChange(nameof(FlipDirection));
    }
}
