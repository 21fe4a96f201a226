// Stand-in for Rhino's SDK (RhinoCommon): the small shape structs of Rhino.Geometry
// (Box, Circle, Rectangle3d, Ray3d, Sphere), written from the plug-in's calls.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    /// <summary>A box: three intervals along the axes of a plane.</summary>
    [Serializable]
    public struct Box
    {
        Plane _plane;
        Interval _x, _y, _z;

        public Box(BoundingBox bbox)
        {
            _plane = Plane.WorldXY;
            _x = new Interval(bbox.Min.X, bbox.Max.X);
            _y = new Interval(bbox.Min.Y, bbox.Max.Y);
            _z = new Interval(bbox.Min.Z, bbox.Max.Z);
        }

        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize)
        {
            _plane = basePlane;
            _x = xSize; _y = ySize; _z = zSize;
        }

        public Plane Plane { get => _plane; set => _plane = value; }
        public Interval X { get => _x; set => _x = value; }
        public Interval Y { get => _y; set => _y = value; }
        public Interval Z { get => _z; set => _z = value; }

        public bool IsValid => _plane.IsValid && _x.IsValid && _y.IsValid && _z.IsValid;

        public Point3d Center => _plane.PointAt(_x.Mid, _y.Mid, _z.Mid);

        /// <summary>The eight corners: the four at Z.T0 around the box, then the four above them.</summary>
        public Point3d[] GetCorners()
        {
            return new[]
            {
                _plane.PointAt(_x.T0, _y.T0, _z.T0), _plane.PointAt(_x.T1, _y.T0, _z.T0),
                _plane.PointAt(_x.T1, _y.T1, _z.T0), _plane.PointAt(_x.T0, _y.T1, _z.T0),
                _plane.PointAt(_x.T0, _y.T0, _z.T1), _plane.PointAt(_x.T1, _y.T0, _z.T1),
                _plane.PointAt(_x.T1, _y.T1, _z.T1), _plane.PointAt(_x.T0, _y.T1, _z.T1),
            };
        }

        /// <summary>The world-aligned box around the eight corners.</summary>
        public BoundingBox BoundingBox => new BoundingBox(GetCorners());
    }

    /// <summary>A circle: a radius about the origin of a plane.</summary>
    [Serializable]
    public partial struct Circle
    {
        Plane _plane;
        double _radius;

        public Circle(Plane plane, double radius) { _plane = plane; _radius = radius; }

        public Circle(Point3d center, double radius)
        {
            _plane = Plane.WorldXY;
            _plane.Origin = center;
            _radius = radius;
        }

        public Plane Plane { get => _plane; set => _plane = value; }
        public double Radius { get => _radius; set => _radius = value; }
        public double Diameter => 2.0 * _radius;
        public Point3d Center { get => _plane.Origin; set => _plane.Origin = value; }
        public Vector3d Normal => _plane.ZAxis;
        public double Circumference => 2.0 * Math.PI * Math.Abs(_radius);

        public bool IsValid => _plane.IsValid && RhinoMath.IsValidDouble(_radius) && _radius > 0.0;

        /// <summary>The point at an angle (radians) from the plane's X axis.</summary>
        public Point3d PointAt(double t) => _plane.PointAt(_radius * Math.Cos(t), _radius * Math.Sin(t));

        /// <summary>The world-aligned box around the circle: along each world axis it reaches
        /// radius * sqrt(X_i^2 + Y_i^2) from the centre.</summary>
        public BoundingBox BoundingBox
        {
            get
            {
                var x = _plane.XAxis; var y = _plane.YAxis;
                double r = Math.Abs(_radius);
                double ex = r * Math.Sqrt(x.X * x.X + y.X * y.X);
                double ey = r * Math.Sqrt(x.Y * x.Y + y.Y * y.Y);
                double ez = r * Math.Sqrt(x.Z * x.Z + y.Z * y.Z);
                var c = _plane.Origin;
                return new BoundingBox(c.X - ex, c.Y - ey, c.Z - ez, c.X + ex, c.Y + ey, c.Z + ez);
            }
        }

    }

    /// <summary>A rectangle: intervals along the X and Y axes of a plane.</summary>
    [Serializable]
    public partial struct Rectangle3d
    {
        Plane _plane;
        Interval _x, _y;

        public Rectangle3d(Plane plane, Interval width, Interval height)
        {
            _plane = plane; _x = width; _y = height;
        }

        /// <summary>The rectangle in the plane with opposite corners at the projections of two points.</summary>
        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
        {
            _plane = plane;
            plane.ClosestParameter(cornerA, out double s0, out double t0);
            plane.ClosestParameter(cornerB, out double s1, out double t1);
            _x = new Interval(s0, s1);
            _y = new Interval(t0, t1);
        }

        public Plane Plane { get => _plane; set => _plane = value; }
        public Interval X { get => _x; set => _x = value; }
        public Interval Y { get => _y; set => _y = value; }
        public double Width => Math.Abs(_x.Length);
        public double Height => Math.Abs(_y.Length);
        public Point3d Center => _plane.PointAt(_x.Mid, _y.Mid);

        public bool IsValid => _plane.IsValid && _x.IsValid && _y.IsValid;

        /// <summary>Corner 0 at (X.T0, Y.T0), 1 at (X.T1, Y.T0), 2 at (X.T1, Y.T1), 3 at (X.T0, Y.T1).</summary>
        public Point3d Corner(int index)
        {
            switch (index)
            {
                case 0: return _plane.PointAt(_x.T0, _y.T0);
                case 1: return _plane.PointAt(_x.T1, _y.T0);
                case 2: return _plane.PointAt(_x.T1, _y.T1);
                case 3: return _plane.PointAt(_x.T0, _y.T1);
            }
            return Point3d.Unset;
        }

        /// <summary>Where a point, projected onto the plane, lies against the rectangle.</summary>
        public PointContainment Contains(Point3d pt)
        {
            if (!IsValid || !pt.IsValid) return PointContainment.Unset;
            _plane.ClosestParameter(pt, out double s, out double t);
            return Contains(s, t);
        }

        public PointContainment Contains(double x, double y)
        {
            double tol = RhinoMath.SqrtEpsilon * Math.Max(1.0, Math.Max(Math.Abs(_x.Length), Math.Abs(_y.Length)));
            bool inX = x >= _x.Min - tol && x <= _x.Max + tol;
            bool inY = y >= _y.Min - tol && y <= _y.Max + tol;
            if (!inX || !inY) return PointContainment.Outside;
            bool onEdge = Math.Abs(x - _x.Min) <= tol || Math.Abs(x - _x.Max) <= tol || Math.Abs(y - _y.Min) <= tol || Math.Abs(y - _y.Max) <= tol;
            return onEdge ? PointContainment.Coincident : PointContainment.Inside;
        }

        /// <summary>The closed polyline of the four corners (five points).</summary>
        public Polyline ToPolyline()
        {
            var pl = new Polyline(5);
            for (int i = 0; i < 4; i++) pl.Add(Corner(i));
            pl.Add(Corner(0));
            return pl;
        }

        /// <summary>Moves the rectangle: the plane is moved, the intervals are taken from the moved corners.</summary>
        public bool Transform(Transform xform)
        {
            var c0 = xform * Corner(0);
            var c2 = xform * Corner(2);
            var p = _plane;
            if (!p.Transform(xform)) return false;
            p.ClosestParameter(c0, out double s0, out double t0);
            p.ClosestParameter(c2, out double s1, out double t1);
            _plane = p;
            _x = new Interval(s0, s1);
            _y = new Interval(t0, t1);
            return true;
        }
    }

    /// <summary>A half line: a start point and a direction.</summary>
    [Serializable]
    public struct Ray3d
    {
        Point3d _position;
        Vector3d _direction;

        public Ray3d(Point3d position, Vector3d direction) { _position = position; _direction = direction; }

        public Point3d Position { get => _position; set => _position = value; }
        public Vector3d Direction { get => _direction; set => _direction = value; }

        public Point3d PointAt(double t) => _position + _direction * t;

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", _position, _direction);
    }

    /// <summary>A sphere: a centre and a radius.</summary>
    [Serializable]
    public partial struct Sphere
    {
        Point3d _center;
        double _radius;

        public Sphere(Point3d center, double radius) { _center = center; _radius = radius; }

        public Point3d Center { get => _center; set => _center = value; }
        public double Radius { get => _radius; set => _radius = value; }
        public double Diameter => 2.0 * _radius;

        public bool IsValid => _center.IsValid && RhinoMath.IsValidDouble(_radius) && _radius > 0.0;

        public BoundingBox BoundingBox
        {
            get
            {
                double r = Math.Abs(_radius);
                return new BoundingBox(_center.X - r, _center.Y - r, _center.Z - r, _center.X + r, _center.Y + r, _center.Z + r);
            }
        }

    }
}
