// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.Quaternion, ControlPoint and MeshFace,
// written from the plug-in's calls.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    /// <summary>A quaternion a + b i + c j + d k (a is the scalar part).</summary>
    [Serializable]
    public struct Quaternion
    {
        double _a, _b, _c, _d;

        public Quaternion(double a, double b, double c, double d) { _a = a; _b = b; _c = c; _d = d; }

        public double A { get => _a; set => _a = value; }
        public double B { get => _b; set => _b = value; }
        public double C { get => _c; set => _c = value; }
        public double D { get => _d; set => _d = value; }

        public double Length => Math.Sqrt(_a * _a + _b * _b + _c * _c + _d * _d);

        /// <summary>The rotation this quaternion stands for (it is normalized first); false when it is zero.</summary>
        public bool GetRotation(out Transform xform)
        {
            double len = Length;
            if (!(len > 0.0) || double.IsInfinity(len))
            {
                xform = Transform.Identity;
                return false;
            }
            double w = _a / len, x = _b / len, y = _c / len, z = _d / len;
            var t = Transform.Identity;
            t.M00 = 1 - 2 * (y * y + z * z); t.M01 = 2 * (x * y - w * z); t.M02 = 2 * (x * z + w * y);
            t.M10 = 2 * (x * y + w * z); t.M11 = 1 - 2 * (x * x + z * z); t.M12 = 2 * (y * z - w * x);
            t.M20 = 2 * (x * z - w * y); t.M21 = 2 * (y * z + w * x); t.M22 = 1 - 2 * (x * x + y * y);
            xform = t;
            return true;
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", _a, _b, _c, _d);
    }

    /// <summary>A NURBS control point: a location and a weight.</summary>
    [Serializable]
    public struct ControlPoint
    {
        Point3d _location;
        double _weight;

        public ControlPoint(double x, double y, double z) { _location = new Point3d(x, y, z); _weight = 1.0; }
        public ControlPoint(Point3d pt) { _location = pt; _weight = 1.0; }
        public ControlPoint(Point3d pt, double weight) { _location = pt; _weight = weight; }

        public static ControlPoint Unset => new ControlPoint(Point3d.Unset, RhinoMath.UnsetValue);

        public Point3d Location { get => _location; set => _location = value; }
        public double Weight { get => _weight; set => _weight = value; }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} w={1}", _location, _weight);
    }

    /// <summary>A mesh face: four vertex indices; a triangle repeats C as D.</summary>
    [Serializable]
    public struct MeshFace : IEquatable<MeshFace>
    {
        int _a, _b, _c, _d;

        public MeshFace(int a, int b, int c) { _a = a; _b = b; _c = c; _d = c; }
        public MeshFace(int a, int b, int c, int d) { _a = a; _b = b; _c = c; _d = d; }

        public static MeshFace Unset => new MeshFace(-1, -1, -1, -1);

        public int A { get => _a; set => _a = value; }
        public int B { get => _b; set => _b = value; }
        public int C { get => _c; set => _c = value; }
        public int D { get => _d; set => _d = value; }

        public bool IsTriangle => _c == _d;
        public bool IsQuad => _c != _d;
        public bool IsValid() => _a >= 0 && _b >= 0 && _c >= 0 && _d >= 0 && _a != _b && _b != _c && _c != _a && (_d == _c || (_d != _a && _d != _b));

        /// <summary>The index at corner 0 (A) to 3 (D).</summary>
        public int this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return _a;
                    case 1: return _b;
                    case 2: return _c;
                    case 3: return _d;
                }
                throw new IndexOutOfRangeException();
            }
            set
            {
                switch (index)
                {
                    case 0: _a = value; break;
                    case 1: _b = value; break;
                    case 2: _c = value; break;
                    case 3: _d = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        /// <summary>The same face wound the other way.</summary>
        public MeshFace Flip() => IsTriangle ? new MeshFace(_a, _c, _b) : new MeshFace(_a, _d, _c, _b);

        public bool Equals(MeshFace other) => _a == other._a && _b == other._b && _c == other._c && _d == other._d;
        public override bool Equals(object obj) => obj is MeshFace f && Equals(f);
        public override int GetHashCode() => _a ^ (_b * 397) ^ (_c * 7919) ^ (_d * 104729);
        public override string ToString() => IsTriangle ? string.Format("T({0}, {1}, {2})", _a, _b, _c) : string.Format("Q({0}, {1}, {2}, {3})", _a, _b, _c, _d);
    }
}
