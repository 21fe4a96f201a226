// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.NurbsCurve with its point and knot lists,
// written from the plug-in's calls. Evaluated for real (Cox-de Boor on homogeneous points).
// Knots follow the SDK's convention: point count + degree - 1 values, no extra end knots.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    // Serializable as Rhino's geometry is (a plug-in's JSON keeps it): degree, points, knots.
    [Serializable]
    public class NurbsCurve : Curve, System.Runtime.Serialization.ISerializable
    {
        internal int _degree;
        // Homogeneous control points: x*w, y*w, z*w, w.
        internal double[][] _cv;
        internal List<double> _knots;

        public NurbsCurve(int degree, int pointCount)
        {
            _degree = Math.Max(1, degree);
            pointCount = Math.Max(pointCount, _degree + 1);
            _cv = new double[pointCount][];
            for (int i = 0; i < pointCount; i++) _cv[i] = new double[] { 0, 0, 0, 1 };
            _knots = new List<double>();
            UniformKnots(1.0);
        }

        internal NurbsCurve(int degree, double[][] cv, List<double> knots)
        {
            _degree = degree;
            _cv = cv;
            _knots = knots;
        }

        internal NurbsCurve(NurbsCurve other)
        {
            _degree = other._degree;
            _cv = other._cv.Select(c => (double[])c.Clone()).ToArray();
            _knots = new List<double>(other._knots);
        }

        protected NurbsCurve(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            _degree = info.GetInt32("Degree");
            var cv = (double[])info.GetValue("Points", typeof(double[]));
            _cv = Enumerable.Range(0, cv.Length / 4).Select(i => cv.Skip(4 * i).Take(4).ToArray()).ToArray();
            _knots = ((double[])info.GetValue("Knots", typeof(double[]))).ToList();
        }

        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("Degree", _degree);
            info.AddValue("Points", _cv.SelectMany(c => c).ToArray());
            info.AddValue("Knots", _knots.ToArray());
        }

        public NurbsCurvePointList Points => new NurbsCurvePointList(this);

        public NurbsCurveKnotList Knots => new NurbsCurveKnotList(this);

        internal int CvCount => _cv.Length;

        internal Point3d GetCv(int i)
        {
            var c = _cv[i];
            double w = c[3] != 0 ? c[3] : 1;
            return new Point3d(c[0] / w, c[1] / w, c[2] / w);
        }

        internal double GetWeight(int i) => _cv[i][3];

        internal void SetCv(int i, Point3d p, double w)
        {
            if (w == 0) w = 1;
            _cv[i] = new[] { p.X * w, p.Y * w, p.Z * w, w };
            Changed();
        }

        internal void UniformKnots(double spacing)
        {
            int n = _cv.Length, d = _degree;
            _knots.Clear();
            for (int i = 0; i < d; i++) _knots.Add(0);
            for (int i = 1; i < n - d; i++) _knots.Add(i * spacing);
            for (int i = 0; i < d; i++) _knots.Add((n - d) * spacing);
            Changed();
        }

        // ---- evaluation ----

        /// <summary>The full knot vector (one extra end knot each side).</summary>
        double[] _full;

        internal override void DropCaches()
        {
            _full = null;
        }

        internal double[] Full()
        {
            if (_full != null && _full.Length == _knots.Count + 2) return _full;
            var u = new double[_knots.Count + 2];
            u[0] = _knots[0];
            for (int i = 0; i < _knots.Count; i++) u[i + 1] = _knots[i];
            u[u.Length - 1] = _knots[_knots.Count - 1];
            _full = u;
            return u;
        }

        internal static int FindSpan(double[] u, int n, int d, double t)
        {
            if (t >= u[n]) { int s = n - 1; while (s > d && u[s] >= u[s + 1]) s--; return s; }
            if (t <= u[d]) { int s = d; while (s < n - 1 && u[s + 1] <= u[d]) s++; return s; }
            int lo = d, hi = n;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (t < u[mid]) hi = mid; else lo = mid;
            }
            return lo;
        }

        internal static double[] Basis(double[] u, int s, int d, double t)
        {
            var N = new double[d + 1];
            var left = new double[d + 1];
            var right = new double[d + 1];
            N[0] = 1;
            for (int j = 1; j <= d; j++)
            {
                left[j] = t - u[s + 1 - j];
                right[j] = u[s + j] - t;
                double saved = 0;
                for (int r = 0; r < j; r++)
                {
                    double den = right[r + 1] + left[j - r];
                    double temp = den != 0 ? N[r] / den : 0;
                    N[r] = saved + right[r + 1] * temp;
                    saved = left[j - r] * temp;
                }
                N[j] = saved;
            }
            return N;
        }

        public override Point3d PointAt(double t)
        {
            t = Clamp(t);
            var u = Full();
            int n = _cv.Length, d = _degree;
            int s = FindSpan(u, n, d, t);
            var N = Basis(u, s, d, t);
            double x = 0, y = 0, z = 0, w = 0;
            for (int j = 0; j <= d; j++)
            {
                var c = _cv[s - d + j];
                x += N[j] * c[0]; y += N[j] * c[1]; z += N[j] * c[2]; w += N[j] * c[3];
            }
            if (w == 0) w = 1;
            return new Point3d(x / w, y / w, z / w);
        }

        public override Interval Domain
        {
            get => new Interval(_knots[_degree - 1], _knots[_cv.Length - 1]);
            set
            {
                var old = Domain;
                double len = old.T1 - old.T0;
                if (len == 0) return;
                double scale = (value.T1 - value.T0) / len;
                for (int i = 0; i < _knots.Count; i++) _knots[i] = value.T0 + (_knots[i] - old.T0) * scale;
                Changed();
            }
        }

        public override int Degree => _degree;

        internal override double[] Breaks()
        {
            var b = new List<double>();
            for (int i = _degree - 1; i <= _cv.Length - 1; i++)
                if (b.Count == 0 || _knots[i] > b[b.Count - 1]) b.Add(_knots[i]);
            if (b.Count == 1) b.Add(b[0]);
            return b.ToArray();
        }

        public override GeometryBase Duplicate()
        {
            return new NurbsCurve(this);
        }

        public override NurbsCurve ToNurbsCurve()
        {
            return new NurbsCurve(this);
        }

        internal override void ApplyTransform(Transform xform)
        {
            for (int i = 0; i < _cv.Length; i++)
            {
                double w = _cv[i][3];
                var p = Geo.Xform(xform, GetCv(i));
                _cv[i] = new[] { p.X * w, p.Y * w, p.Z * w, w };
            }
            Changed();
        }

        internal override void ReverseCore()
        {
            Array.Reverse(_cv);
            double a = _knots[0], b = _knots[_knots.Count - 1];
            var k = _knots.Select(x => a + b - x).Reverse().ToList();
            _knots = k;
        }

        internal override bool MoveEnd(Point3d end)
        {
            SetCv(_cv.Length - 1, end, _cv[_cv.Length - 1][3]);
            return true;
        }

        internal override bool AdoptSeam(Curve a, Curve b)
        {
            var joined = PolyCurve.Join(new List<Curve> { a, b }).ToNurbsCurve();
            var old = Domain;
            _degree = joined._degree;
            _cv = joined._cv;
            _knots = joined._knots;
            Domain = old;
            Changed();
            return true;
        }

        internal override IEnumerable<Point3d> BoxPoints()
        {
            return base.BoxPoints();
        }

        public override bool IsClosed
        {
            get
            {
                var a = PointAtStart; var b = PointAtEnd;
                if (_cv.Length < 3) return false;
                return Geo.Dist(a, b) <= 1e-10 * Math.Max(1.0, GetLength()) && GetLength() > 0;
            }
        }

        // ---- knots ----

        int Multiplicity(double u)
        {
            return _knots.Count(k => Math.Abs(k - u) <= 1e-12 * Math.Max(1.0, Math.Abs(u)));
        }

        /// <summary>Inserts a knot once (Boehm), keeping the shape.</summary>
        internal bool InsertKnotOnce(double t)
        {
            var dom = Domain;
            if (t < dom.T0 || t > dom.T1) return false;
            var u = Full();
            int n = _cv.Length, d = _degree;
            int k = d;
            for (int i = d; i <= n - 1; i++) if (u[i] <= t && u[i] < u[i + 1]) k = i;
            var q = new double[n + 1][];
            for (int i = 0; i <= n; i++)
            {
                if (i <= k - d) q[i] = (double[])_cv[i].Clone();
                else if (i >= k + 1) q[i] = (double[])_cv[i - 1].Clone();
                else
                {
                    double den = u[i + d] - u[i];
                    double a = den != 0 ? (t - u[i]) / den : 0;
                    q[i] = new double[4];
                    for (int c = 0; c < 4; c++) q[i][c] = (1 - a) * _cv[i - 1][c] + a * _cv[i][c];
                }
            }
            _cv = q;
            // Full-vector position k + 1 is knot-list position k.
            _knots.Insert(k, t);
            Changed();
            return true;
        }

        void RaiseMultiplicity(double t, int target)
        {
            for (int m = Multiplicity(t); m < target; m++) InsertKnotOnce(t);
        }

        internal override Curve TrimCore(double t0, double t1)
        {
            var c = new NurbsCurve(this);
            c.RaiseMultiplicity(t0, c._degree);
            c.RaiseMultiplicity(t1, c._degree);
            double e0 = 1e-12 * Math.Max(1.0, Math.Abs(t0)), e1 = 1e-12 * Math.Max(1.0, Math.Abs(t1));
            int ia = c._knots.FindIndex(k => Math.Abs(k - t0) <= e0);
            int lb = c._knots.FindLastIndex(k => Math.Abs(k - t1) <= e1);
            if (ia < 0 || lb < 0 || lb <= ia) return null;
            int d = c._degree;
            int ca = ia, cb = lb - d + 1;
            if (cb - ca < d) return null;
            var cv = new double[cb - ca + 1][];
            for (int i = ca; i <= cb; i++) cv[i - ca] = (double[])c._cv[i].Clone();
            var knots = c._knots.GetRange(ia, lb - ia + 1);
            return new NurbsCurve(d, cv, knots);
        }

        /// <summary>Bezier pieces of the curve, each as homogeneous points (degree + 1 each).</summary>
        internal List<double[][]> BezierPieces(out List<double> breaks)
        {
            breaks = Breaks().ToList();
            var pieces = new List<double[][]>();
            for (int i = 0; i + 1 < breaks.Count; i++)
            {
                var piece = TrimCore(breaks[i], breaks[i + 1]) as NurbsCurve;
                if (piece != null) pieces.Add(piece._cv);
            }
            return pieces;
        }

        public bool IncreaseDegree(int desiredDegree)
        {
            if (desiredDegree < _degree) return false;
            if (desiredDegree == _degree) return true;
            var pieces = BezierPieces(out var breaks);
            int D = desiredDegree;
            var cvs = new List<double[]>();
            for (int p = 0; p < pieces.Count; p++)
            {
                var b = pieces[p];
                for (int deg = b.Length - 1; deg < D; deg++) b = Elevate(b);
                for (int i = p == 0 ? 0 : 1; i < b.Length; i++) cvs.Add(b[i]);
            }
            var knots = new List<double>();
            for (int i = 0; i < breaks.Count; i++)
                for (int m = 0; m < D; m++) knots.Add(breaks[i]);
            _degree = D;
            _cv = cvs.ToArray();
            _knots = knots;
            Changed();
            return true;
        }

        static double[][] Elevate(double[][] b)
        {
            int p = b.Length - 1;
            var q = new double[p + 2][];
            q[0] = (double[])b[0].Clone();
            q[p + 1] = (double[])b[p].Clone();
            for (int i = 1; i <= p; i++)
            {
                double a = (double)i / (p + 1);
                q[i] = new double[4];
                for (int c = 0; c < 4; c++) q[i][c] = a * b[i - 1][c] + (1 - a) * b[i][c];
            }
            return q;
        }

        // ---- Greville ----

        public double GrevilleParameter(int index)
        {
            double s = 0;
            for (int i = index; i < index + _degree; i++) s += _knots[i];
            return s / _degree;
        }

        public double[] GrevilleParameters()
        {
            var g = new double[_cv.Length];
            for (int i = 0; i < g.Length; i++) g[i] = GrevilleParameter(i);
            return g;
        }

        public Rhino.Collections.Point3dList GrevillePoints()
        {
            return GrevillePoints(true);
        }

        /// <summary>
        /// The all argument is ignored and every Greville point is returned; in RhinoCommon, false
        /// returns only the edit points.
        /// </summary>
        public Rhino.Collections.Point3dList GrevillePoints(bool all)
        {
            var list = new Rhino.Collections.Point3dList();
            foreach (var g in GrevilleParameters()) list.Add(PointAt(g));
            return list;
        }

        /// <summary>Moves the control points so the curve passes through the points at the Greville
        /// parameters (a linear solve; weights become 1).</summary>
        public bool SetGrevillePoints(IEnumerable<Point3d> points)
        {
            var pts = points?.ToList();
            int n = _cv.Length;
            if (pts == null || pts.Count != n) return false;
            var u = Full();
            var g = GrevilleParameters();
            var a = new double[n, n];
            for (int i = 0; i < n; i++)
            {
                int s = FindSpan(u, n, _degree, g[i]);
                var N = Basis(u, s, _degree, g[i]);
                for (int j = 0; j <= _degree; j++) a[i, s - _degree + j] = N[j];
            }
            var rhs = new double[n, 3];
            for (int i = 0; i < n; i++) { rhs[i, 0] = pts[i].X; rhs[i, 1] = pts[i].Y; rhs[i, 2] = pts[i].Z; }
            if (!Solve(a, rhs, n)) return false;
            for (int i = 0; i < n; i++) _cv[i] = new[] { rhs[i, 0], rhs[i, 1], rhs[i, 2], 1.0 };
            Changed();
            return true;
        }

        /// <summary>Gaussian elimination with partial pivoting; the answer replaces rhs.</summary>
        static bool Solve(double[,] a, double[,] rhs, int n)
        {
            int m = rhs.GetLength(1);
            for (int c = 0; c < n; c++)
            {
                int piv = c;
                for (int r = c + 1; r < n; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[piv, c])) piv = r;
                if (Math.Abs(a[piv, c]) < 1e-14) return false;
                if (piv != c)
                {
                    for (int k = 0; k < n; k++) { var tmp = a[c, k]; a[c, k] = a[piv, k]; a[piv, k] = tmp; }
                    for (int k = 0; k < m; k++) { var tmp = rhs[c, k]; rhs[c, k] = rhs[piv, k]; rhs[piv, k] = tmp; }
                }
                for (int r = 0; r < n; r++)
                {
                    if (r == c || a[r, c] == 0) continue;
                    double f = a[r, c] / a[c, c];
                    for (int k = c; k < n; k++) a[r, k] -= f * a[c, k];
                    for (int k = 0; k < m; k++) rhs[r, k] -= f * rhs[c, k];
                }
            }
            for (int r = 0; r < n; r++)
                for (int k = 0; k < m; k++) rhs[r, k] /= a[r, r];
            return true;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    /// <summary>The control points of a NURBS curve.</summary>
    public class NurbsCurvePointList
    {
        readonly NurbsCurve _curve;

        internal NurbsCurvePointList(NurbsCurve curve)
        {
            _curve = curve;
        }

        public int Count => _curve.CvCount;

        public ControlPoint this[int index]
        {
            get
            {
                var p = _curve.GetCv(index);
                return new ControlPoint(p, _curve.GetWeight(index));
            }
            set
            {
                _curve.SetCv(index, value.Location, value.Weight);
            }
        }

        public bool SetPoint(int index, Point3d point, double weight)
        {
            if (index < 0 || index >= Count) return false;
            _curve.SetCv(index, point, weight);
            return true;
        }
    }

    /// <summary>The knots of a NURBS curve.</summary>
    public class NurbsCurveKnotList
    {
        readonly NurbsCurve _curve;

        internal NurbsCurveKnotList(NurbsCurve curve)
        {
            _curve = curve;
        }

        /// <summary>Clamped uniform knots with the given spacing.</summary>
        public bool CreateUniformKnots(double knotSpacing)
        {
            if (knotSpacing <= 0) return false;
            _curve.UniformKnots(knotSpacing);
            return true;
        }

        public bool InsertKnot(double value)
        {
            return _curve.InsertKnotOnce(value);
        }
    }
}
