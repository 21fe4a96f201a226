// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.BoundingBox, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rhino.Geometry
{
    /// <summary>A box aligned with the world axes, given by its lowest and highest corner.</summary>
    [Serializable]
    public struct BoundingBox : IEquatable<BoundingBox>
    {
        Point3d _min, _max;

        public BoundingBox(Point3d min, Point3d max) { _min = min; _max = max; }

        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            _min = new Point3d(minX, minY, minZ);
            _max = new Point3d(maxX, maxY, maxZ);
        }

        /// <summary>The smallest box holding all the points (Empty when there are none).</summary>
        public BoundingBox(IEnumerable<Point3d> points)
        {
            this = Empty;
            if (points == null) return;
            foreach (var p in points) Union(p);
        }

        public Point3d Min { get => _min; set => _min = value; }
        public Point3d Max { get => _max; set => _max = value; }

        /// <summary>A box holding nothing: Min is above Max, so it is not valid.</summary>
        public static BoundingBox Empty => new BoundingBox(1, 0, 0, -1, 0, 0);

        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);

        /// <summary>True when both corners are valid and Min is nowhere above Max.</summary>
        public bool IsValid => _min.IsValid && _max.IsValid && _min.X <= _max.X && _min.Y <= _max.Y && _min.Z <= _max.Z;

        public Point3d Center => new Point3d(0.5 * (_min.X + _max.X), 0.5 * (_min.Y + _max.Y), 0.5 * (_min.Z + _max.Z));

        public Vector3d Diagonal => _max - _min;

        /// <summary>True when the point is inside or on the box.</summary>
        public bool Contains(Point3d point) => Contains(point, false);

        public bool Contains(Point3d point, bool strict)
        {
            if (!IsValid || !point.IsValid) return false;
            if (strict)
                return point.X > _min.X && point.X < _max.X && point.Y > _min.Y && point.Y < _max.Y && point.Z > _min.Z && point.Z < _max.Z;
            return point.X >= _min.X && point.X <= _max.X && point.Y >= _min.Y && point.Y <= _max.Y && point.Z >= _min.Z && point.Z <= _max.Z;
        }

        /// <summary>The eight corners: the four at Min.Z counter-clockwise from Min, then the four above them.</summary>
        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            return new[]
            {
                new Point3d(_min.X, _min.Y, _min.Z), new Point3d(_max.X, _min.Y, _min.Z),
                new Point3d(_max.X, _max.Y, _min.Z), new Point3d(_min.X, _max.Y, _min.Z),
                new Point3d(_min.X, _min.Y, _max.Z), new Point3d(_max.X, _min.Y, _max.Z),
                new Point3d(_max.X, _max.Y, _max.Z), new Point3d(_min.X, _max.Y, _max.Z),
            };
        }

        /// <summary>Grows the box by <paramref name="amount"/> on every side.</summary>
        public void Inflate(double amount) => Inflate(amount, amount, amount);

        public void Inflate(double xAmount, double yAmount, double zAmount)
        {
            if (!IsValid) return;
            _min = new Point3d(_min.X - xAmount, _min.Y - yAmount, _min.Z - zAmount);
            _max = new Point3d(_max.X + xAmount, _max.Y + yAmount, _max.Z + zAmount);
        }

        /// <summary>Grows this box to hold <paramref name="other"/> too; an invalid box takes the other's size.</summary>
        public void Union(BoundingBox other)
        {
            this = Union(this, other);
        }

        /// <summary>Grows this box to hold the point; an invalid box becomes the point.</summary>
        public void Union(Point3d point)
        {
            if (!point.IsValid) return;
            if (!IsValid) { _min = point; _max = point; return; }
            _min = new Point3d(Math.Min(_min.X, point.X), Math.Min(_min.Y, point.Y), Math.Min(_min.Z, point.Z));
            _max = new Point3d(Math.Max(_max.X, point.X), Math.Max(_max.Y, point.Y), Math.Max(_max.Z, point.Z));
        }

        public static BoundingBox Union(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid) return b;
            if (!b.IsValid) return a;
            return new BoundingBox(
                Math.Min(a._min.X, b._min.X), Math.Min(a._min.Y, b._min.Y), Math.Min(a._min.Z, b._min.Z),
                Math.Max(a._max.X, b._max.X), Math.Max(a._max.Y, b._max.Y), Math.Max(a._max.Z, b._max.Z));
        }

        /// <summary>Moves the eight corners and takes the box around them.</summary>
        public bool Transform(Transform xform)
        {
            var corners = GetCorners();
            if (corners == null) return false;
            var box = Empty;
            foreach (var c in corners) box.Union(xform * c);
            this = box;
            return IsValid;
        }

        public bool Equals(BoundingBox other) => _min == other._min && _max == other._max;
        public override bool Equals(object obj) => obj is BoundingBox b && Equals(b);
        public override int GetHashCode() => _min.GetHashCode() ^ (_max.GetHashCode() * 397);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} - {1}", _min, _max);
    }
}
