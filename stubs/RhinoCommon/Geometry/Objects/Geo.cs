// Stand-in for Rhino's SDK (RhinoCommon): small vector helpers shared by the stand-in geometry objects.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>An exact point used as a dictionary key (with a well-spread hash).</summary>
    internal struct PointKey : IEquatable<PointKey>
    {
        readonly double _x, _y, _z;

        public PointKey(Point3d p)
        {
            _x = p.X; _y = p.Y; _z = p.Z;
        }

        public bool Equals(PointKey o) => _x == o._x && _y == o._y && _z == o._z;

        public override bool Equals(object obj) => obj is PointKey k && Equals(k);

        public override int GetHashCode()
        {
            unchecked
            {
                long h = BitConverter.DoubleToInt64Bits(_x) * 1000003L;
                h = (h ^ BitConverter.DoubleToInt64Bits(_y)) * 1000003L;
                h = (h ^ BitConverter.DoubleToInt64Bits(_z)) * 1000003L;
                return (int)(h ^ (h >> 32));
            }
        }
    }

    /// <summary>Spreads pair keys (two ints in a long) over the hash range.</summary>
    internal sealed class PairKeyComparer : IEqualityComparer<long>
    {
        public static readonly PairKeyComparer Instance = new PairKeyComparer();

        public bool Equals(long a, long b) => a == b;

        public int GetHashCode(long x)
        {
            unchecked
            {
                ulong z = (ulong)x + 0x9E3779B97F4A7C15UL;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                return (int)(z ^ (z >> 31));
            }
        }
    }

    /// <summary>Plain maths on points used by the stand-in's curves, meshes and breps.</summary>
    internal static class Geo
    {
        public const double Tiny = 1e-12;

        public static BoundingBox Box(IEnumerable<Point3d> points)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, z0 = double.MaxValue;
            double x1 = double.MinValue, y1 = double.MinValue, z1 = double.MinValue;
            bool any = false;
            foreach (var p in points)
            {
                if (!p.IsValid) continue;
                any = true;
                x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); z0 = Math.Min(z0, p.Z);
                x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); z1 = Math.Max(z1, p.Z);
            }
            if (!any) return BoundingBox.Empty;
            return new BoundingBox(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1));
        }

        public static double Dot(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static Vector3d Cross(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3d Sub(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static Point3d Add(Point3d a, Vector3d v, double s = 1.0) =>
            new Point3d(a.X + v.X * s, a.Y + v.Y * s, a.Z + v.Z * s);

        public static Point3d Lerp(Point3d a, Point3d b, double s) =>
            new Point3d(a.X + (b.X - a.X) * s, a.Y + (b.Y - a.Y) * s, a.Z + (b.Z - a.Z) * s);

        public static double Dist(Point3d a, Point3d b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static double Dist2(Point3d a, Point3d b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        public static double Len(Vector3d v) => Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);

        public static Vector3d Unit(Vector3d v)
        {
            double l = Len(v);
            return l > Tiny ? new Vector3d(v.X / l, v.Y / l, v.Z / l) : new Vector3d(0, 0, 0);
        }

        public static Vector3d Scale(Vector3d v, double s) => new Vector3d(v.X * s, v.Y * s, v.Z * s);

        /// <summary>Point in the frame's coordinates (x, y along the axes, z along the normal).</summary>
        public static Point3d ToPlane(Plane plane, Point3d p)
        {
            var d = Sub(p, plane.Origin);
            return new Point3d(Dot(d, plane.XAxis), Dot(d, plane.YAxis), Dot(d, plane.ZAxis));
        }

        public static Point3d FromPlane(Plane plane, double u, double v, double w = 0.0)
        {
            var o = plane.Origin;
            var x = plane.XAxis; var y = plane.YAxis; var z = plane.ZAxis;
            return new Point3d(o.X + x.X * u + y.X * v + z.X * w,
                               o.Y + x.Y * u + y.Y * v + z.Y * w,
                               o.Z + x.Z * u + y.Z * v + z.Z * w);
        }

        public static Point3d Xform(Transform t, Point3d p)
        {
            double x = t[0, 0] * p.X + t[0, 1] * p.Y + t[0, 2] * p.Z + t[0, 3];
            double y = t[1, 0] * p.X + t[1, 1] * p.Y + t[1, 2] * p.Z + t[1, 3];
            double z = t[2, 0] * p.X + t[2, 1] * p.Y + t[2, 2] * p.Z + t[2, 3];
            double w = t[3, 0] * p.X + t[3, 1] * p.Y + t[3, 2] * p.Z + t[3, 3];
            if (w != 0.0 && w != 1.0) { x /= w; y /= w; z /= w; }
            return new Point3d(x, y, z);
        }

        public static Vector3d XformVec(Transform t, Vector3d v) =>
            new Vector3d(t[0, 0] * v.X + t[0, 1] * v.Y + t[0, 2] * v.Z,
                         t[1, 0] * v.X + t[1, 1] * v.Y + t[1, 2] * v.Z,
                         t[2, 0] * v.X + t[2, 1] * v.Y + t[2, 2] * v.Z);

        /// <summary>Newell normal of a polygon (not unitized; its length is twice the area).</summary>
        public static Vector3d Newell(IList<Point3d> pts)
        {
            double x = 0, y = 0, z = 0;
            int n = pts.Count;
            if (n > 1 && Dist2(pts[0], pts[n - 1]) < 1e-24) n--;
            for (int i = 0; i < n; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % n];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new Vector3d(x, y, z);
        }

        /// <summary>A frame through the polygon's first point with the given normal.</summary>
        public static Plane PlaneFrom(Point3d origin, Vector3d normal)
        {
            var z = Unit(normal);
            var x = Unit(Math.Abs(z.Z) < 0.9 ? Cross(new Vector3d(0, 0, 1), z) : Cross(new Vector3d(0, 1, 0), z));
            var y = Unit(Cross(z, x));
            return new Plane(origin, x, y);
        }

        /// <summary>Closest parameter (0..1) of p on the segment a-b.</summary>
        public static double SegParam(Point3d a, Point3d b, Point3d p)
        {
            var d = Sub(b, a);
            double l2 = Dot(d, d);
            if (l2 <= 0) return 0;
            double s = Dot(Sub(p, a), d) / l2;
            return s < 0 ? 0 : (s > 1 ? 1 : s);
        }

        public static bool BoxesOverlap(BoundingBox a, BoundingBox b)
        {
            return a.Min.X <= b.Max.X && b.Min.X <= a.Max.X
                && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y
                && a.Min.Z <= b.Max.Z && b.Min.Z <= a.Max.Z;
        }
    }
}
