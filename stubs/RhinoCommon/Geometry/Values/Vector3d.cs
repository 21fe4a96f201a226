// Stand-in for Rhino's SDK (RhinoCommon): the vector structs of Rhino.Geometry
// (Vector3d, Vector3f), written from the plug-in's calls.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    /// <summary>A direction and length in 3d space, in double precision.</summary>
    [Serializable]
    public struct Vector3d : IEquatable<Vector3d>
    {
        double _x, _y, _z;

        public Vector3d(double x, double y, double z) { _x = x; _y = y; _z = z; }
        public Vector3d(Vector3d vector) { _x = vector._x; _y = vector._y; _z = vector._z; }
        public Vector3d(Vector3f vector) { _x = vector.X; _y = vector.Y; _z = vector.Z; }
        public Vector3d(Point3d point) { _x = point.X; _y = point.Y; _z = point.Z; }

        public double X { get => _x; set => _x = value; }
        public double Y { get => _y; set => _y = value; }
        public double Z { get => _z; set => _z = value; }

        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public bool IsValid => RhinoMath.IsValidDouble(_x) && RhinoMath.IsValidDouble(_y) && RhinoMath.IsValidDouble(_z);

        /// <summary>True when all three components are exactly zero.</summary>
        public bool IsZero => _x == 0.0 && _y == 0.0 && _z == 0.0;

        public double Length => Math.Sqrt(_x * _x + _y * _y + _z * _z);

        public double SquareLength => _x * _x + _y * _y + _z * _z;

        /// <summary>True when every component is at most <see cref="RhinoMath.ZeroTolerance"/> in size.</summary>
        public bool IsTiny() => IsTiny(RhinoMath.ZeroTolerance);

        public bool IsTiny(double tolerance) => Math.Abs(_x) <= tolerance && Math.Abs(_y) <= tolerance && Math.Abs(_z) <= tolerance;

        /// <summary>Scales this vector to length one; false (and unchanged) when it is zero or not valid.</summary>
        public bool Unitize()
        {
            if (!IsValid) return false;
            double len = Length;
            if (!(len > 0.0) || double.IsInfinity(len)) return false;
            _x /= len; _y /= len; _z /= len;
            return true;
        }

        /// <summary>Turns this vector around.</summary>
        public bool Reverse()
        {
            _x = -_x; _y = -_y; _z = -_z;
            return true;
        }

        /// <summary>Rotates this vector by an angle in radians about an axis through the origin.</summary>
        public bool Rotate(double angleRadians, Vector3d rotationAxis)
        {
            if (!RhinoMath.IsValidDouble(angleRadians) || !rotationAxis.IsValid || rotationAxis.IsTiny()) return false;
            this = Geometry.Transform.Rotation(angleRadians, rotationAxis, Point3d.Origin) * this;
            return true;
        }

        /// <summary>Applies the linear part of a transformation.</summary>
        public void Transform(Transform xform)
        {
            this = xform * this;
        }

        /// <summary>1 when parallel, -1 when anti-parallel, 0 otherwise (within one degree).</summary>
        public int IsParallelTo(Vector3d other) => IsParallelTo(other, RhinoMath.DefaultAngleTolerance);

        public int IsParallelTo(Vector3d other, double angleTolerance)
        {
            double la = Length, lb = other.Length;
            if (!(la > 0.0) || !(lb > 0.0)) return 0;
            double cos = (this * other) / (la * lb);
            double limit = Math.Cos(angleTolerance);
            if (cos >= limit) return 1;
            if (cos <= -limit) return -1;
            return 0;
        }

        /// <summary>
        /// Two equal infinite components compare unequal here, because their difference is NaN;
        /// RhinoCommon's EpsilonEquals counts matching infinities as equal.
        /// </summary>
        public bool EpsilonEquals(Vector3d other, double epsilon)
        {
            return Math.Abs(_x - other._x) <= epsilon && Math.Abs(_y - other._y) <= epsilon && Math.Abs(_z - other._z) <= epsilon;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b)
        {
            return new Vector3d(a._y * b._z - a._z * b._y, a._z * b._x - a._x * b._z, a._x * b._y - a._y * b._x);
        }

        /// <summary>The dot product.</summary>
        public static double Multiply(Vector3d a, Vector3d b) => a._x * b._x + a._y * b._y + a._z * b._z;

        public bool Equals(Vector3d other) => _x == other._x && _y == other._y && _z == other._z;
        public override bool Equals(object obj) => obj is Vector3d v && Equals(v);
        public override int GetHashCode() => _x.GetHashCode() ^ (_y.GetHashCode() * 397) ^ (_z.GetHashCode() * 7919);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", _x, _y, _z);

        public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
        public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a._x + b._x, a._y + b._y, a._z + b._z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a._x - b._x, a._y - b._y, a._z - b._z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a._x, -a._y, -a._z);
        public static double operator *(Vector3d a, Vector3d b) => a._x * b._x + a._y * b._y + a._z * b._z;
        public static Vector3d operator *(Vector3d a, double t) => new Vector3d(a._x * t, a._y * t, a._z * t);
        public static Vector3d operator *(double t, Vector3d a) => new Vector3d(a._x * t, a._y * t, a._z * t);
        public static Vector3d operator /(Vector3d a, double t) => new Vector3d(a._x / t, a._y / t, a._z / t);

        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);
    }

    /// <summary>A direction in 3d space, in single precision (mesh normals).</summary>
    [Serializable]
    public struct Vector3f : IEquatable<Vector3f>
    {
        float _x, _y, _z;

        public Vector3f(float x, float y, float z) { _x = x; _y = y; _z = z; }

        public float X { get => _x; set => _x = value; }
        public float Y { get => _y; set => _y = value; }
        public float Z { get => _z; set => _z = value; }

        public static Vector3f Zero => new Vector3f(0, 0, 0);

        public double Length => Math.Sqrt((double)_x * _x + (double)_y * _y + (double)_z * _z);

        public bool Unitize()
        {
            double len = Length;
            if (!(len > 0.0)) return false;
            _x = (float)(_x / len); _y = (float)(_y / len); _z = (float)(_z / len);
            return true;
        }

        public bool Equals(Vector3f other) => _x == other._x && _y == other._y && _z == other._z;
        public override bool Equals(object obj) => obj is Vector3f v && Equals(v);
        public override int GetHashCode() => _x.GetHashCode() ^ (_y.GetHashCode() * 397) ^ (_z.GetHashCode() * 7919);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", _x, _y, _z);

        public static bool operator ==(Vector3f a, Vector3f b) => a.Equals(b);
        public static bool operator !=(Vector3f a, Vector3f b) => !a.Equals(b);
        public static Vector3f operator -(Vector3f a) => new Vector3f(-a._x, -a._y, -a._z);

        public static explicit operator Vector3f(Vector3d v) => new Vector3f((float)v.X, (float)v.Y, (float)v.Z);
    }
}
