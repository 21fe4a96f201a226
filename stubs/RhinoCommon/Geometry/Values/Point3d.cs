// Stand-in for Rhino's SDK (RhinoCommon): the point structs of Rhino.Geometry
// (Point3d, Point3f, Point2d, Point2f), written from the plug-in's calls.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    /// <summary>A location in 3d space, in double precision.</summary>
    [Serializable]
    public struct Point3d : IEquatable<Point3d>
    {
        double _x, _y, _z;

        public Point3d(double x, double y, double z) { _x = x; _y = y; _z = z; }
        public Point3d(Point3d point) { _x = point._x; _y = point._y; _z = point._z; }
        public Point3d(Point3f point) { _x = point.X; _y = point.Y; _z = point.Z; }
        public Point3d(Vector3d vector) { _x = vector.X; _y = vector.Y; _z = vector.Z; }

        public double X { get => _x; set => _x = value; }
        public double Y { get => _y; set => _y = value; }
        public double Z { get => _z; set => _z = value; }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        /// <summary>True when all three coordinates are finite numbers other than the unset value.</summary>
        public bool IsValid => RhinoMath.IsValidDouble(_x) && RhinoMath.IsValidDouble(_y) && RhinoMath.IsValidDouble(_z);

        /// <summary>
        /// The gap is squared before the root is taken. Coordinate differences beyond about 1e154
        /// therefore overflow to infinity in this stub, while RhinoCommon scales by the largest
        /// component and still returns a finite length.
        /// </summary>
        public double DistanceTo(Point3d other) => Math.Sqrt(DistanceToSquared(other));

        /// <summary>0 when either point is not valid (Unset), as Rhino documents.</summary>
        public double DistanceToSquared(Point3d other)
        {
            if (!IsValid || !other.IsValid) return 0;
            double dx = other._x - _x, dy = other._y - _y, dz = other._z - _z;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>Moves this point by the transformation (with the projective division).</summary>
        public void Transform(Transform xform)
        {
            this = xform * this;
        }

        public bool Equals(Point3d other) => _x == other._x && _y == other._y && _z == other._z;
        public override bool Equals(object obj) => obj is Point3d p && Equals(p);
        public override int GetHashCode() => _x.GetHashCode() ^ (_y.GetHashCode() * 397) ^ (_z.GetHashCode() * 7919);

        public bool EpsilonEquals(Point3d other, double epsilon)
        {
            return Math.Abs(_x - other._x) <= epsilon && Math.Abs(_y - other._y) <= epsilon && Math.Abs(_z - other._z) <= epsilon;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", _x, _y, _z);
        }

        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);

        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a._x + b._x, a._y + b._y, a._z + b._z);
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a._x + v.X, a._y + v.Y, a._z + v.Z);
        public static Point3d operator +(Vector3d v, Point3d a) => new Point3d(a._x + v.X, a._y + v.Y, a._z + v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a._x - b._x, a._y - b._y, a._z - b._z);
        public static Point3d operator -(Point3d a, Vector3d v) => new Point3d(a._x - v.X, a._y - v.Y, a._z - v.Z);
        public static Point3d operator -(Point3d a) => new Point3d(-a._x, -a._y, -a._z);
        public static Point3d operator *(double t, Point3d a) => new Point3d(a._x * t, a._y * t, a._z * t);
        public static Point3d operator *(Point3d a, double t) => new Point3d(a._x * t, a._y * t, a._z * t);
        public static Point3d operator /(Point3d a, double t) => new Point3d(a._x / t, a._y / t, a._z / t);

        public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
        public static explicit operator Point3d(Vector3d v) => new Point3d(v.X, v.Y, v.Z);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p._x, p._y, p._z);
    }

    /// <summary>A location in 3d space, in single precision (mesh vertices).</summary>
    [Serializable]
    public struct Point3f : IEquatable<Point3f>
    {
        float _x, _y, _z;

        public Point3f(float x, float y, float z) { _x = x; _y = y; _z = z; }

        public float X { get => _x; set => _x = value; }
        public float Y { get => _y; set => _y = value; }
        public float Z { get => _z; set => _z = value; }

        public static Point3f Origin => new Point3f(0, 0, 0);

        public bool IsValid => RhinoMath.IsValidSingle(_x) && RhinoMath.IsValidSingle(_y) && RhinoMath.IsValidSingle(_z);

        public double DistanceTo(Point3f other) => Math.Sqrt(DistanceToSquared(other));

        public double DistanceToSquared(Point3f other)
        {
            double dx = (double)other._x - _x, dy = (double)other._y - _y, dz = (double)other._z - _z;
            return dx * dx + dy * dy + dz * dz;
        }

        public bool Equals(Point3f other) => _x == other._x && _y == other._y && _z == other._z;
        public override bool Equals(object obj) => obj is Point3f p && Equals(p);
        public override int GetHashCode() => _x.GetHashCode() ^ (_y.GetHashCode() * 397) ^ (_z.GetHashCode() * 7919);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", _x, _y, _z);

        public static bool operator ==(Point3f a, Point3f b) => a.Equals(b);
        public static bool operator !=(Point3f a, Point3f b) => !a.Equals(b);

        public static explicit operator Point3f(Point3d p) => new Point3f((float)p.X, (float)p.Y, (float)p.Z);
    }

    /// <summary>A location in 2d, in double precision.</summary>
    [Serializable]
    public struct Point2d : IEquatable<Point2d>
    {
        double _x, _y;

        public Point2d(double x, double y) { _x = x; _y = y; }

        public double X { get => _x; set => _x = value; }
        public double Y { get => _y; set => _y = value; }

        public static Point2d Origin => new Point2d(0, 0);
        public static Point2d Unset => new Point2d(RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public bool IsValid => RhinoMath.IsValidDouble(_x) && RhinoMath.IsValidDouble(_y);

        /// <summary>
        /// This stub does not check validity, so an Unset point gives a huge distance.
        /// RhinoCommon's Point2d.DistanceTo returns 0 when either point is not valid, as
        /// DistanceToSquared does above for Point3d.
        /// </summary>
        public double DistanceTo(Point2d other)
        {
            double dx = other._x - _x, dy = other._y - _y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        public bool Equals(Point2d other) => _x == other._x && _y == other._y;
        public override bool Equals(object obj) => obj is Point2d p && Equals(p);
        public override int GetHashCode() => _x.GetHashCode() ^ (_y.GetHashCode() * 397);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", _x, _y);

        public static bool operator ==(Point2d a, Point2d b) => a.Equals(b);
        public static bool operator !=(Point2d a, Point2d b) => !a.Equals(b);
    }

    /// <summary>A location in 2d, in single precision (mesh texture coordinates).</summary>
    [Serializable]
    public struct Point2f : IEquatable<Point2f>
    {
        float _x, _y;

        public Point2f(float x, float y) { _x = x; _y = y; }
        public Point2f(double x, double y) { _x = (float)x; _y = (float)y; }

        public float X { get => _x; set => _x = value; }
        public float Y { get => _y; set => _y = value; }

        public bool Equals(Point2f other) => _x == other._x && _y == other._y;
        public override bool Equals(object obj) => obj is Point2f p && Equals(p);
        public override int GetHashCode() => _x.GetHashCode() ^ (_y.GetHashCode() * 397);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", _x, _y);

        public static bool operator ==(Point2f a, Point2f b) => a.Equals(b);
        public static bool operator !=(Point2f a, Point2f b) => !a.Equals(b);
    }
}
