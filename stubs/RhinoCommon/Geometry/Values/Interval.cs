// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.Interval, written from the plug-in's calls.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    /// <summary>A pair of numbers T0, T1 (a domain); it may be decreasing.</summary>
    [Serializable]
    public struct Interval : IEquatable<Interval>
    {
        double _t0, _t1;

        public Interval(double t0, double t1) { _t0 = t0; _t1 = t1; }
        public Interval(Interval other) { _t0 = other._t0; _t1 = other._t1; }

        public double T0 { get => _t0; set => _t0 = value; }
        public double T1 { get => _t1; set => _t1 = value; }

        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public double Min => _t0 <= _t1 ? _t0 : _t1;
        public double Max => _t0 <= _t1 ? _t1 : _t0;
        public double Mid => 0.5 * (_t0 + _t1);

        /// <summary>T1 - T0 (negative when the interval is decreasing).</summary>
        public double Length => _t1 - _t0;

        public bool IsValid => RhinoMath.IsValidDouble(_t0) && RhinoMath.IsValidDouble(_t1);
        public bool IsIncreasing => IsValid && _t0 < _t1;
        public bool IsDecreasing => IsValid && _t0 > _t1;
        public bool IsSingleton => IsValid && _t0 == _t1;

        /// <summary>The number at a normalized parameter: 0 gives T0, 1 gives T1.</summary>
        public double ParameterAt(double normalizedParameter)
        {
            return (1.0 - normalizedParameter) * _t0 + normalizedParameter * _t1;
        }

        /// <summary>Where a number lies in the interval: T0 gives 0, T1 gives 1.</summary>
        public double NormalizedParameterAt(double intervalParameter)
        {
            double d = _t1 - _t0;
            if (d == 0.0) return intervalParameter == _t0 ? 0.0 : RhinoMath.UnsetValue;
            return (intervalParameter - _t0) / d;
        }

        public bool IncludesParameter(double t) => IncludesParameter(t, false);

        public bool IncludesParameter(double t, bool strict)
        {
            if (!RhinoMath.IsValidDouble(t)) return false;
            return strict ? (Min < t && t < Max) : (Min <= t && t <= Max);
        }

        public bool IncludesInterval(Interval interval) => IncludesInterval(interval, false);

        public bool IncludesInterval(Interval interval, bool strict)
        {
            return IncludesParameter(interval._t0, strict) && IncludesParameter(interval._t1, strict);
        }

        /// <summary>Exchanges T0 and T1.</summary>
        public void Swap()
        {
            double t = _t0; _t0 = _t1; _t1 = t;
        }

        public void MakeIncreasing()
        {
            if (_t0 > _t1) Swap();
        }

        public bool Equals(Interval other) => _t0 == other._t0 && _t1 == other._t1;
        public override bool Equals(object obj) => obj is Interval i && Equals(i);
        public override int GetHashCode() => _t0.GetHashCode() ^ (_t1.GetHashCode() * 397);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", _t0, _t1);

        /// <summary>
        /// RhinoCommon's Interval also defines + and - with a number, and ordering operators; this
        /// stub defines only == and !=.
        /// </summary>
        public static bool operator ==(Interval a, Interval b) => a.Equals(b);
        public static bool operator !=(Interval a, Interval b) => !a.Equals(b);
    }
}
