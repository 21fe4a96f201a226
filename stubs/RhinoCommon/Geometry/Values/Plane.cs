// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.Plane, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rhino.Geometry
{
    /// <summary>An origin and three unit axes at right angles (X x Y = Z).</summary>
    [Serializable]
    public struct Plane : IEquatable<Plane>
    {
        Point3d _origin;
        Vector3d _x, _y, _z;

        public Plane(Plane other)
        {
            _origin = other._origin; _x = other._x; _y = other._y; _z = other._z;
        }

        /// <summary>A plane through <paramref name="origin"/> with the given normal. The X axis is level
        /// (horizontal) where it can be; for a normal near the world Z it is near the world X.</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            _origin = origin;
            var z = normal;
            if (!z.Unitize())
            {
                _x = _y = _z = Vector3d.Unset;
                return;
            }
            Vector3d x = Math.Abs(z.Z) >= 0.5
                ? Vector3d.CrossProduct(Vector3d.YAxis, z)
                : Vector3d.CrossProduct(Vector3d.ZAxis, z);
            x.Unitize();
            _z = z;
            _x = x;
            _y = Vector3d.CrossProduct(z, x);
            _y.Unitize();
        }

        /// <summary>A plane through <paramref name="origin"/> with X along <paramref name="xDirection"/> and Y
        /// towards <paramref name="yDirection"/> (made perpendicular).</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            _origin = origin;
            var x = xDirection;
            var z = Vector3d.CrossProduct(xDirection, yDirection);
            if (!x.Unitize() || !z.Unitize())
            {
                _x = _y = _z = Vector3d.Unset;
                return;
            }
            _x = x;
            _z = z;
            _y = Vector3d.CrossProduct(z, x);
            _y.Unitize();
        }

        /// <summary>A plane through three points: origin, a point on the X axis, a point on the Y side.</summary>
        public Plane(Point3d origin, Point3d xPoint, Point3d yPoint) : this(origin, xPoint - origin, yPoint - origin) { }

        public Point3d Origin { get => _origin; set => _origin = value; }
        public Vector3d XAxis { get => _x; set => _x = value; }
        public Vector3d YAxis { get => _y; set => _y = value; }
        public Vector3d ZAxis { get => _z; set => _z = value; }
        public Vector3d Normal => _z;

        public static Plane WorldXY => Make(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);
        public static Plane WorldYZ => Make(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis, Vector3d.XAxis);
        public static Plane WorldZX => Make(Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane Unset => Make(Point3d.Unset, Vector3d.Unset, Vector3d.Unset, Vector3d.Unset);

        static Plane Make(Point3d o, Vector3d x, Vector3d y, Vector3d z)
        {
            var p = new Plane();
            p._origin = o; p._x = x; p._y = y; p._z = z;
            return p;
        }

        /// <summary>True when the origin is valid and the axes are unit length, at right angles and right-handed.</summary>
        public bool IsValid
        {
            get
            {
                if (!_origin.IsValid || !_x.IsValid || !_y.IsValid || !_z.IsValid) return false;
                const double tol = 1e-6;
                if (Math.Abs(_x.Length - 1.0) > tol || Math.Abs(_y.Length - 1.0) > tol || Math.Abs(_z.Length - 1.0) > tol) return false;
                if (Math.Abs(_x * _y) > tol || Math.Abs(_y * _z) > tol || Math.Abs(_z * _x) > tol) return false;
                return (Vector3d.CrossProduct(_x, _y) - _z).Length <= 1e-5;
            }
        }

        public Plane Clone() => this;

        public Point3d PointAt(double u, double v) => _origin + _x * u + _y * v;

        public Point3d PointAt(double u, double v, double w) => _origin + _x * u + _y * v + _z * w;

        /// <summary>The plane coordinates (s along X, t along Y) of the point's projection onto the plane.</summary>
        public bool ClosestParameter(Point3d testPoint, out double s, out double t)
        {
            var d = testPoint - _origin;
            s = d * _x;
            t = d * _y;
            return IsValidAxes;
        }

        public Point3d ClosestPoint(Point3d testPoint)
        {
            ClosestParameter(testPoint, out double s, out double t);
            return PointAt(s, t);
        }

        /// <summary>Signed distance of the point above the plane (along the normal).</summary>
        public double DistanceTo(Point3d testPoint) => (testPoint - _origin) * _z;

        /// <summary>Turns the plane over: X and Y are exchanged and Z reversed.</summary>
        public void Flip()
        {
            var t = _x; _x = _y; _y = t;
            _z = -_z;
        }

        /// <summary>Rotates the plane about an axis through its origin.</summary>
        public bool Rotate(double angle, Vector3d axis) => Rotate(angle, axis, _origin);

        public bool Rotate(double angle, Vector3d axis, Point3d centerOfRotation)
        {
            if (!axis.IsValid || axis.IsTiny()) return false;
            return Transform(Geometry.Transform.Rotation(angle, axis, centerOfRotation));
        }

        /// <summary>Moves the plane by a transformation; the axes are made unit and perpendicular again.</summary>
        public bool Transform(Transform xform)
        {
            var o = xform * _origin;
            var x = xform * (_origin + _x) - o;
            var y = xform * (_origin + _y) - o;
            var p = new Plane(o, x, y);
            if (!p.IsValidAxes) return false;
            this = p;
            return true;
        }

        bool IsValidAxes => _x.IsValid && _y.IsValid && _z.IsValid;

        /// <summary>The least-squares plane through the points: through their centre, normal along the
        /// direction in which they spread least.</summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
        {
            plane = Unset;
            if (points == null) return PlaneFitResult.Failure;
            var list = new List<Point3d>();
            foreach (var p in points) if (p.IsValid) list.Add(p);
            if (list.Count < 2) return PlaneFitResult.Failure;

            double cx = 0, cy = 0, cz = 0;
            foreach (var p in list) { cx += p.X; cy += p.Y; cz += p.Z; }
            cx /= list.Count; cy /= list.Count; cz /= list.Count;
            var m = new double[3, 3];
            foreach (var p in list)
            {
                double dx = p.X - cx, dy = p.Y - cy, dz = p.Z - cz;
                m[0, 0] += dx * dx; m[0, 1] += dx * dy; m[0, 2] += dx * dz;
                m[1, 1] += dy * dy; m[1, 2] += dy * dz; m[2, 2] += dz * dz;
            }
            m[1, 0] = m[0, 1]; m[2, 0] = m[0, 2]; m[2, 1] = m[1, 2];
            SymmetricEigen3(m, out double[] values, out Vector3d[] vectors);

            // values are sorted from largest to smallest
            var center = new Point3d(cx, cy, cz);
            double scale = Math.Max(values[0], 1e-300);
            if (values[1] <= 1e-20 * scale)
            {
                // the points lie on a line (or on one spot): any plane through it fits
                var n = values[0] > 0 ? vectors[2] : Vector3d.ZAxis;
                plane = values[0] > 0 ? new Plane(center, vectors[0], vectors[1]) : new Plane(center, n);
                return PlaneFitResult.Inconclusive;
            }
            plane = new Plane(center, vectors[0], vectors[1]);
            if (plane.ZAxis * Vector3d.ZAxis < 0 && Math.Abs(plane.ZAxis.Z) > 1e-12)
                plane = new Plane(center, vectors[1], vectors[0]);
            return PlaneFitResult.Success;
        }

        /// <summary>Eigenvalues (largest first) and unit eigenvectors of a symmetric 3x3 matrix, by Jacobi rotations.</summary>
        internal static void SymmetricEigen3(double[,] matrix, out double[] values, out Vector3d[] vectors)
        {
            var a = (double[,])matrix.Clone();
            var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 50; sweep++)
            {
                double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
                double diag = Math.Abs(a[0, 0]) + Math.Abs(a[1, 1]) + Math.Abs(a[2, 2]);
                if (off <= 1e-300 || off <= 1e-18 * diag) break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (a[p, q] == 0.0) continue;
                        double theta = (a[q, q] - a[p, p]) / (2.0 * a[p, q]);
                        double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1.0));
                        if (theta == 0.0) t = 1.0;
                        double c = 1.0 / Math.Sqrt(t * t + 1.0), s = t * c;
                        for (int k = 0; k < 3; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = c * akp - s * akq;
                            a[k, q] = s * akp + c * akq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = c * apk - s * aqk;
                            a[q, k] = s * apk + c * aqk;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = c * vkp - s * vkq;
                            v[k, q] = s * vkp + c * vkq;
                        }
                    }
            }
            var idx = new[] { 0, 1, 2 };
            Array.Sort(idx, (i, j) => a[j, j].CompareTo(a[i, i]));
            values = new double[3];
            vectors = new Vector3d[3];
            for (int i = 0; i < 3; i++)
            {
                int c = idx[i];
                values[i] = a[c, c];
                var e = new Vector3d(v[0, c], v[1, c], v[2, c]);
                e.Unitize();
                vectors[i] = e;
            }
        }

        public bool Equals(Plane other) => _origin == other._origin && _x == other._x && _y == other._y && _z == other._z;
        public override bool Equals(object obj) => obj is Plane p && Equals(p);
        public override int GetHashCode() => _origin.GetHashCode() ^ (_x.GetHashCode() * 397) ^ (_y.GetHashCode() * 7919);

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Origin={0} XAxis={1}, YAxis={2}, ZAxis={3}", _origin, _x, _y, _z);
        }

        public static bool operator ==(Plane a, Plane b) => a.Equals(b);
        public static bool operator !=(Plane a, Plane b) => !a.Equals(b);
    }
}
