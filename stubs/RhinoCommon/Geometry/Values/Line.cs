// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.Line, written from the plug-in's calls.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    /// <summary>A straight segment from From to To.</summary>
    [Serializable]
    public partial struct Line : IEquatable<Line>
    {
        Point3d _from, _to;

        public Line(Point3d from, Point3d to) { _from = from; _to = to; }
        public Line(Point3d start, Vector3d span) { _from = start; _to = start + span; }

        public Line(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            _from = new Point3d(x0, y0, z0);
            _to = new Point3d(x1, y1, z1);
        }

        public Point3d From { get => _from; set => _from = value; }
        public Point3d To { get => _to; set => _to = value; }

        public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);

        /// <summary>True when both ends are valid and apart.</summary>
        public bool IsValid => _from.IsValid && _to.IsValid && _from != _to;

        public double Length => _from.DistanceTo(_to);

        public Vector3d Direction => _to - _from;

        public Vector3d UnitTangent
        {
            get { var v = _to - _from; v.Unitize(); return v; }
        }

        public BoundingBox BoundingBox
        {
            get
            {
                var b = new BoundingBox(_from, _from);
                b.Union(_to);
                return b;
            }
        }

        /// <summary>The point at a parameter: 0 gives From, 1 gives To.</summary>
        public Point3d PointAt(double t)
        {
            double s = 1.0 - t;
            return new Point3d(s * _from.X + t * _to.X, s * _from.Y + t * _to.Y, s * _from.Z + t * _to.Z);
        }

        /// <summary>The parameter of the point on the infinite line nearest to <paramref name="testPoint"/>.</summary>
        public double ClosestParameter(Point3d testPoint)
        {
            var d = _to - _from;
            double dd = d * d;
            if (!(dd > 0.0)) return 0.0;
            return ((testPoint - _from) * d) / dd;
        }

        public Point3d ClosestPoint(Point3d testPoint, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(testPoint);
            if (limitToFiniteSegment) t = RhinoMath.Clamp(t, 0.0, 1.0);
            return PointAt(t);
        }

        public double DistanceTo(Point3d testPoint, bool limitToFiniteSegment)
        {
            return ClosestPoint(testPoint, limitToFiniteSegment).DistanceTo(testPoint);
        }

        /// <summary>Lengthens the line by <paramref name="startLength"/> before From and <paramref name="endLength"/> after To
        /// (negative values shorten it).</summary>
        public bool Extend(double startLength, double endLength)
        {
            if (!IsValid) return false;
            var dir = UnitTangent;
            var from = _from - dir * startLength;
            var to = _to + dir * endLength;
            _from = from;
            _to = to;
            return true;
        }

        public void Flip()
        {
            var t = _from; _from = _to; _to = t;
        }

        public bool Transform(Transform xform)
        {
            _from = xform * _from;
            _to = xform * _to;
            return _from.IsValid && _to.IsValid;
        }

        public bool Equals(Line other) => _from == other._from && _to == other._to;
        public override bool Equals(object obj) => obj is Line l && Equals(l);
        public override int GetHashCode() => _from.GetHashCode() ^ (_to.GetHashCode() * 397);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", _from, _to);

        public static bool operator ==(Line a, Line b) => a.Equals(b);
        public static bool operator !=(Line a, Line b) => !a.Equals(b);
    }
}
