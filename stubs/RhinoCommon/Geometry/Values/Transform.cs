// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.Transform, written from the plug-in's calls.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    /// <summary>A 4x4 matrix acting on points as columns (x, y, z, 1): a * b applies b first, then a.</summary>
    [Serializable]
    public struct Transform : IEquatable<Transform>
    {
        double _00, _01, _02, _03;
        double _10, _11, _12, _13;
        double _20, _21, _22, _23;
        double _30, _31, _32, _33;

        /// <summary>A matrix with <paramref name="diagonalValue"/> on the diagonal and zero elsewhere.</summary>
        public Transform(double diagonalValue)
        {
            this = new Transform();
            _00 = _11 = _22 = _33 = diagonalValue;
        }

        public double M00 { get => _00; set => _00 = value; }
        public double M01 { get => _01; set => _01 = value; }
        public double M02 { get => _02; set => _02 = value; }
        public double M03 { get => _03; set => _03 = value; }
        public double M10 { get => _10; set => _10 = value; }
        public double M11 { get => _11; set => _11 = value; }
        public double M12 { get => _12; set => _12 = value; }
        public double M13 { get => _13; set => _13 = value; }
        public double M20 { get => _20; set => _20 = value; }
        public double M21 { get => _21; set => _21 = value; }
        public double M22 { get => _22; set => _22 = value; }
        public double M23 { get => _23; set => _23 = value; }
        public double M30 { get => _30; set => _30 = value; }
        public double M31 { get => _31; set => _31 = value; }
        public double M32 { get => _32; set => _32 = value; }
        public double M33 { get => _33; set => _33 = value; }

        /// <summary>The entry at a row and a column, both 0 to 3.</summary>
        public double this[int row, int column]
        {
            get
            {
                if (row < 0 || row > 3 || column < 0 || column > 3) throw new IndexOutOfRangeException();
                switch (row * 4 + column)
                {
                    case 0: return _00; case 1: return _01; case 2: return _02; case 3: return _03;
                    case 4: return _10; case 5: return _11; case 6: return _12; case 7: return _13;
                    case 8: return _20; case 9: return _21; case 10: return _22; case 11: return _23;
                    case 12: return _30; case 13: return _31; case 14: return _32; case 15: return _33;
                }
                throw new IndexOutOfRangeException();
            }
            set
            {
                if (row < 0 || row > 3 || column < 0 || column > 3) throw new IndexOutOfRangeException();
                switch (row * 4 + column)
                {
                    case 0: _00 = value; break; case 1: _01 = value; break; case 2: _02 = value; break; case 3: _03 = value; break;
                    case 4: _10 = value; break; case 5: _11 = value; break; case 6: _12 = value; break; case 7: _13 = value; break;
                    case 8: _20 = value; break; case 9: _21 = value; break; case 10: _22 = value; break; case 11: _23 = value; break;
                    case 12: _30 = value; break; case 13: _31 = value; break; case 14: _32 = value; break; case 15: _33 = value; break;
                }
            }
        }

        public static Transform Identity => new Transform(1.0);

        public static Transform Unset
        {
            get
            {
                var t = new Transform();
                for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) t[r, c] = RhinoMath.UnsetValue;
                return t;
            }
        }

        /// <summary>True when every entry is a valid number.</summary>
        public bool IsValid
        {
            get
            {
                for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) if (!RhinoMath.IsValidDouble(this[r, c])) return false;
                return true;
            }
        }

        public bool IsIdentity => this == Identity;

        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

        public static Transform Translation(double dx, double dy, double dz)
        {
            var t = Identity;
            t._03 = dx; t._13 = dy; t._23 = dz;
            return t;
        }

        /// <summary>Uniform scaling about a point.</summary>
        public static Transform Scale(Point3d anchor, double scaleFactor)
        {
            var t = Identity;
            t._00 = t._11 = t._22 = scaleFactor;
            t._03 = anchor.X * (1.0 - scaleFactor);
            t._13 = anchor.Y * (1.0 - scaleFactor);
            t._23 = anchor.Z * (1.0 - scaleFactor);
            return t;
        }

        /// <summary>Scaling along the axes of a plane, about its origin.</summary>
        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
        {
            var s = Identity;
            s._00 = xScaleFactor; s._11 = yScaleFactor; s._22 = zScaleFactor;
            return PlaneToPlane(Plane.WorldXY, plane) * s * PlaneToPlane(plane, Plane.WorldXY);
        }

        /// <summary>Rotation by an angle (radians, right hand rule) about the world Z axis through a point.</summary>
        public static Transform Rotation(double angleRadians, Point3d rotationCenter)
        {
            return Rotation(angleRadians, Vector3d.ZAxis, rotationCenter);
        }

        /// <summary>Rotation by an angle (radians, right hand rule) about an axis through a point.</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            return Rotation(Math.Sin(angleRadians), Math.Cos(angleRadians), rotationAxis, rotationCenter);
        }

        public static Transform Rotation(double sinAngle, double cosAngle, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var a = rotationAxis;
            if (!a.Unitize()) return Identity;
            // The sine and cosine are used exactly as given, so a pair whose squares do not add up
            // to one gives a matrix that also scales or shears. RhinoCommon's Transform.Rotation
            // instead normalizes such a pair before building the matrix, and snaps values that are
            // very close to a quarter turn.
            double s = sinAngle, c = cosAngle, k = 1.0 - c;
            double x = a.X, y = a.Y, z = a.Z;
            var t = Identity;
            t._00 = c + x * x * k; t._01 = x * y * k - z * s; t._02 = x * z * k + y * s;
            t._10 = y * x * k + z * s; t._11 = c + y * y * k; t._12 = y * z * k - x * s;
            t._20 = z * x * k - y * s; t._21 = z * y * k + x * s; t._22 = c + z * z * k;
            // keep the centre fixed: p' = R (p - c) + c
            var rc = t * (Vector3d)rotationCenter;
            t._03 = rotationCenter.X - rc.X;
            t._13 = rotationCenter.Y - rc.Y;
            t._23 = rotationCenter.Z - rc.Z;
            return t;
        }

        /// <summary>The smallest rotation about a point turning direction <paramref name="startDirection"/>
        /// into <paramref name="endDirection"/>.</summary>
        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d rotationCenter)
        {
            var a = startDirection; var b = endDirection;
            if (!a.Unitize() || !b.Unitize()) return Identity;
            var axis = Vector3d.CrossProduct(a, b);
            double sin = axis.Length, cos = a * b;
            if (sin <= 1e-12)
            {
                if (cos > 0) return Identity;
                // opposite directions: half a turn about any axis perpendicular to a
                axis = Math.Abs(a.X) < 0.9 ? Vector3d.CrossProduct(a, Vector3d.XAxis) : Vector3d.CrossProduct(a, Vector3d.YAxis);
                return Rotation(0.0, -1.0, axis, rotationCenter);
            }
            return Rotation(sin, cos, axis, rotationCenter);
        }

        /// <summary>Rotation taking the frame (x0, y0, z0) onto (x1, y1, z1) about the origin.</summary>
        public static Transform Rotation(Vector3d x0, Vector3d y0, Vector3d z0, Vector3d x1, Vector3d y1, Vector3d z1)
        {
            return FrameToFrame(Point3d.Origin, x0, y0, z0, Point3d.Origin, x1, y1, z1);
        }

        /// <summary>The motion taking plane <paramref name="plane0"/> onto <paramref name="plane1"/>: a point with
        /// coordinates (u, v, w) in plane0 goes to the point with the same coordinates in plane1.</summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            return FrameToFrame(plane0.Origin, plane0.XAxis, plane0.YAxis, plane0.ZAxis,
                plane1.Origin, plane1.XAxis, plane1.YAxis, plane1.ZAxis);
        }

        static Transform FrameToFrame(Point3d o0, Vector3d x0, Vector3d y0, Vector3d z0, Point3d o1, Vector3d x1, Vector3d y1, Vector3d z1)
        {
            // M = [x1 y1 z1] * [x0 y0 z0]^T (the frames are orthonormal), then the origins
            var t = Identity;
            t._00 = x1.X * x0.X + y1.X * y0.X + z1.X * z0.X;
            t._01 = x1.X * x0.Y + y1.X * y0.Y + z1.X * z0.Y;
            t._02 = x1.X * x0.Z + y1.X * y0.Z + z1.X * z0.Z;
            t._10 = x1.Y * x0.X + y1.Y * y0.X + z1.Y * z0.X;
            t._11 = x1.Y * x0.Y + y1.Y * y0.Y + z1.Y * z0.Y;
            t._12 = x1.Y * x0.Z + y1.Y * y0.Z + z1.Y * z0.Z;
            t._20 = x1.Z * x0.X + y1.Z * y0.X + z1.Z * z0.X;
            t._21 = x1.Z * x0.Y + y1.Z * y0.Y + z1.Z * z0.Y;
            t._22 = x1.Z * x0.Z + y1.Z * y0.Z + z1.Z * z0.Z;
            var m = t * (Vector3d)o0;
            t._03 = o1.X - m.X;
            t._13 = o1.Y - m.Y;
            t._23 = o1.Z - m.Z;
            return t;
        }

        /// <summary>Projection straight onto a plane (along its normal).</summary>
        public static Transform PlanarProjection(Plane plane)
        {
            var n = plane.ZAxis;
            n.Unitize();
            var o = plane.Origin;
            double d = o.X * n.X + o.Y * n.Y + o.Z * n.Z;
            var t = Identity;
            t._00 = 1 - n.X * n.X; t._01 = -n.X * n.Y; t._02 = -n.X * n.Z; t._03 = d * n.X;
            t._10 = -n.Y * n.X; t._11 = 1 - n.Y * n.Y; t._12 = -n.Y * n.Z; t._13 = d * n.Y;
            t._20 = -n.Z * n.X; t._21 = -n.Z * n.Y; t._22 = 1 - n.Z * n.Z; t._23 = d * n.Z;
            return t;
        }

        /// <summary>Reflection in a plane.</summary>
        public static Transform Mirror(Plane mirrorPlane)
        {
            return Mirror(mirrorPlane.Origin, mirrorPlane.ZAxis);
        }

        public static Transform Mirror(Point3d pointOnMirrorPlane, Vector3d normalToMirrorPlane)
        {
            var n = normalToMirrorPlane;
            if (!n.Unitize()) return Identity;
            var o = pointOnMirrorPlane;
            double d = o.X * n.X + o.Y * n.Y + o.Z * n.Z;
            var t = Identity;
            t._00 = 1 - 2 * n.X * n.X; t._01 = -2 * n.X * n.Y; t._02 = -2 * n.X * n.Z; t._03 = 2 * d * n.X;
            t._10 = -2 * n.Y * n.X; t._11 = 1 - 2 * n.Y * n.Y; t._12 = -2 * n.Y * n.Z; t._13 = 2 * d * n.Y;
            t._20 = -2 * n.Z * n.X; t._21 = -2 * n.Z * n.Y; t._22 = 1 - 2 * n.Z * n.Z; t._23 = 2 * d * n.Z;
            return t;
        }

        /// <summary>The inverse matrix (Gauss-Jordan with partial pivoting); false when the matrix is singular.</summary>
        public bool TryGetInverse(out Transform inverseTransform)
        {
            var a = new double[4, 8];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++) a[r, c] = this[r, c];
                a[r, 4 + r] = 1.0;
            }
            double scale = 0.0;
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) scale = Math.Max(scale, Math.Abs(a[r, c]));
            inverseTransform = Identity;
            if (!(scale > 0.0) || double.IsInfinity(scale)) return false;
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                if (Math.Abs(a[pivot, col]) <= 1e-14 * scale) return false;
                if (pivot != col)
                    for (int c = 0; c < 8; c++) { double tmp = a[col, c]; a[col, c] = a[pivot, c]; a[pivot, c] = tmp; }
                double inv = 1.0 / a[col, col];
                for (int c = 0; c < 8; c++) a[col, c] *= inv;
                for (int r = 0; r < 4; r++)
                {
                    if (r == col || a[r, col] == 0.0) continue;
                    double f = a[r, col];
                    for (int c = 0; c < 8; c++) a[r, c] -= f * a[col, c];
                }
            }
            var result = new Transform();
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) result[r, c] = a[r, 4 + c];
            inverseTransform = result;
            return true;
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var t = new Transform();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    t[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            return t;
        }

        /// <summary>Moves a point, with the division by the homogeneous coordinate.</summary>
        public static Point3d operator *(Transform m, Point3d p)
        {
            double x = p.X, y = p.Y, z = p.Z;
            double w = m._30 * x + m._31 * y + m._32 * z + m._33;
            if (w != 0.0 && w != 1.0) w = 1.0 / w; else w = 1.0;
            return new Point3d(
                w * (m._00 * x + m._01 * y + m._02 * z + m._03),
                w * (m._10 * x + m._11 * y + m._12 * z + m._13),
                w * (m._20 * x + m._21 * y + m._22 * z + m._23));
        }

        /// <summary>Applies the linear (3x3) part to a vector.</summary>
        public static Vector3d operator *(Transform m, Vector3d v)
        {
            double x = v.X, y = v.Y, z = v.Z;
            return new Vector3d(
                m._00 * x + m._01 * y + m._02 * z,
                m._10 * x + m._11 * y + m._12 * z,
                m._20 * x + m._21 * y + m._22 * z);
        }

        public bool Equals(Transform other)
        {
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) if (this[r, c] != other[r, c]) return false;
            return true;
        }

        public override bool Equals(object obj) => obj is Transform t && Equals(t);

        public override int GetHashCode()
        {
            int h = 17;
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) h = h * 31 + this[r, c].GetHashCode();
            return h;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "R0=({0},{1},{2},{3}), R1=({4},{5},{6},{7}), R2=({8},{9},{10},{11}), R3=({12},{13},{14},{15})",
                _00, _01, _02, _03, _10, _11, _12, _13, _20, _21, _22, _23, _30, _31, _32, _33);
        }

        public static bool operator ==(Transform a, Transform b) => a.Equals(b);
        public static bool operator !=(Transform a, Transform b) => !a.Equals(b);
    }
}
