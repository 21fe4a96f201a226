// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.Curve, written from the plug-in's calls.
// Every curve evaluates for real; length, closest point, division and containment work on a
// sampling of the curve (exact for degree-1 curves, 24 samples a span otherwise).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>Base of the curve family: evaluation plus the algorithms the plug-in uses.</summary>
    public abstract class Curve : GeometryBase
    {
        /// <summary>
        /// Curves of degree above 1 get 24 samples per span, and length, closest point, division
        /// and containment in this stub all work on the polyline through those samples. Curved
        /// spans therefore measure a little short. RhinoCommon instead measures arc length to a
        /// fractional tolerance.
        /// </summary>
        internal const int SamplesPerSpan = 24;
        const double JoinTolerance = 0.0021;

        /// <summary>Parameters, points and running lengths along the curve.</summary>
        internal sealed class Sampling
        {
            public double[] T;
            public Point3d[] P;
            public double[] S;
            public double Length => S[S.Length - 1];
        }

        Sampling _sampling;

        /// <summary>Drops cached samples after the curve changes.</summary>
        internal void Changed()
        {
            _sampling = null;
            DropCaches();
        }

        /// <summary>Lets a kind of curve drop its own cached data.</summary>
        internal virtual void DropCaches()
        {
        }

        internal Sampling Samples()
        {
            if (_sampling != null) return _sampling;
            var brk = Breaks();
            var ts = new List<double>();
            int per = Degree <= 1 ? 1 : SamplesPerSpan;
            for (int i = 0; i + 1 < brk.Length; i++)
                for (int j = 0; j < per; j++)
                    ts.Add(brk[i] + (brk[i + 1] - brk[i]) * j / per);
            ts.Add(brk[brk.Length - 1]);
            var s = new Sampling { T = ts.ToArray(), P = new Point3d[ts.Count], S = new double[ts.Count] };
            for (int i = 0; i < ts.Count; i++)
            {
                s.P[i] = PointAt(ts[i]);
                if (i > 0) s.S[i] = s.S[i - 1] + Geo.Dist(s.P[i - 1], s.P[i]);
            }
            _sampling = s;
            return s;
        }

        // ---- evaluation, implemented by each kind of curve ----

        public abstract Interval Domain { get; set; }

        public abstract int Degree { get; }

        public abstract Point3d PointAt(double t);

        /// <summary>Sorted span boundaries, domain ends included.</summary>
        internal abstract double[] Breaks();

        internal abstract void ReverseCore();

        /// <summary>The piece between t0 &lt; t1 inside the domain.</summary>
        internal abstract Curve TrimCore(double t0, double t1);

        public abstract NurbsCurve ToNurbsCurve();

        internal override IEnumerable<Point3d> BoxPoints()
        {
            return Samples().P;
        }

        internal double Clamp(double t)
        {
            var d = Domain;
            double a = Math.Min(d.T0, d.T1), b = Math.Max(d.T0, d.T1);
            return t < a ? a : (t > b ? b : t);
        }

        double Step => Math.Max(Math.Abs(Domain.T1 - Domain.T0), 1e-9) * 1e-7;

        /// <summary>
        /// The tangent comes from a forward finite difference, or a backward one at the domain end.
        /// RhinoCommon evaluates the analytic first derivative, so results here can differ
        /// slightly, most of all where the curve is flat or nearly stationary.
        /// </summary>
        public Vector3d TangentAt(double t)
        {
            t = Clamp(t);
            double h = Step;
            Vector3d d = t + h <= Domain.T1 ? Geo.Sub(PointAt(t + h), PointAt(t)) : Geo.Sub(PointAt(t), PointAt(t - h));
            if (Geo.Len(d) < 1e-14)
            {
                // Flat spot: look a little further.
                double h2 = h * 1000;
                d = t + h2 <= Domain.T1 ? Geo.Sub(PointAt(t + h2), PointAt(t)) : Geo.Sub(PointAt(t), PointAt(t - h2));
            }
            return Geo.Unit(d);
        }

        /// <summary>Tangent approached from below (left side of a kink).</summary>
        internal Vector3d TangentLeft(double t)
        {
            double h = Step;
            return Geo.Unit(t - h >= Domain.T0 ? Geo.Sub(PointAt(t), PointAt(t - h)) : Geo.Sub(PointAt(t + h), PointAt(t)));
        }

        public Point3d PointAtStart => PointAt(Domain.T0);

        public Point3d PointAtEnd => PointAt(Domain.T1);

        public Vector3d TangentAtStart => TangentAt(Domain.T0);

        public Vector3d TangentAtEnd => TangentLeft(Domain.T1);

        public virtual bool IsClosed
        {
            get
            {
                var s = Samples();
                if (s.P.Length < 3 || s.Length <= 0) return false;
                return Geo.Dist(PointAtStart, PointAtEnd) <= Math.Max(1e-10, s.Length * 1e-10);
            }
        }

        public override bool IsValid
        {
            get
            {
                if (!base.IsValid) return false;
                var s = Samples();
                return s.P.Length >= 2 && s.Length > 0 && s.P.All(p => p.IsValid);
            }
        }

        public int SpanCount => Breaks().Length - 1;

        public Interval SpanDomain(int spanIndex)
        {
            var b = Breaks();
            return new Interval(b[spanIndex], b[spanIndex + 1]);
        }

        public Curve DuplicateCurve()
        {
            return (Curve)Duplicate();
        }

        /// <summary>Polylines explode into lines, joined curves into their pieces, others into a copy.</summary>
        public virtual Curve[] DuplicateSegments()
        {
            return new[] { DuplicateCurve() };
        }

        // ---- length ----

        /// <summary>Arc length from the domain start to t, on the sampling.</summary>
        internal double LengthAt(double t)
        {
            var s = Samples();
            t = Clamp(t);
            int i = Array.BinarySearch(s.T, t);
            if (i >= 0) return s.S[i];
            i = ~i;
            if (i <= 0) return 0;
            if (i >= s.T.Length) return s.Length;
            return s.S[i - 1] + Geo.Dist(s.P[i - 1], PointAt(t));
        }

        /// <summary>Parameter at arc length len from the start, on the sampling.</summary>
        internal double ParameterAtLength(double len)
        {
            var s = Samples();
            if (len <= 0) return s.T[0];
            if (len >= s.Length) return s.T[s.T.Length - 1];
            int i = Array.BinarySearch(s.S, len);
            if (i >= 0) return s.T[i];
            i = ~i;
            double seg = s.S[i] - s.S[i - 1];
            double f = seg > 0 ? (len - s.S[i - 1]) / seg : 0;
            return s.T[i - 1] + (s.T[i] - s.T[i - 1]) * f;
        }

        public double GetLength()
        {
            return Samples().Length;
        }

        public double GetLength(Interval subdomain)
        {
            return Math.Abs(LengthAt(subdomain.T1) - LengthAt(subdomain.T0));
        }

        public bool LengthParameter(double segmentLength, out double t)
        {
            t = ParameterAtLength(segmentLength);
            return segmentLength >= -1e-9 && segmentLength <= GetLength() + 1e-9;
        }

        public bool NormalizedLengthParameter(double s, out double t)
        {
            t = ParameterAtLength(s * GetLength());
            return s >= -1e-9 && s <= 1 + 1e-9;
        }

        public Point3d PointAtNormalizedLength(double length)
        {
            return PointAt(ParameterAtLength(length * GetLength()));
        }

        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1) return null;
            double len = GetLength();
            if (len <= 0) return null;
            bool closed = IsClosed;
            var result = new List<double>();
            int last = closed ? segmentCount - 1 : segmentCount;
            for (int i = 0; i <= last; i++)
            {
                if (!includeEnds && (i == 0 || i == segmentCount)) continue;
                result.Add(i == 0 ? Domain.T0 : (i == segmentCount ? Domain.T1 : ParameterAtLength(len * i / segmentCount)));
            }
            return result.ToArray();
        }

        public double[] DivideByLength(double segmentLength, bool includeEnds)
        {
            double len = GetLength();
            if (segmentLength <= 0 || len <= 0 || segmentLength > len + 1e-9) return null;
            var result = new List<double>();
            if (includeEnds) result.Add(Domain.T0);
            int count = (int)Math.Floor(len / segmentLength + 1e-9);
            for (int i = 1; i <= count; i++)
            {
                double at = i * segmentLength;
                if (at >= len - 1e-9)
                {
                    if (includeEnds && !IsClosed) result.Add(Domain.T1);
                    break;
                }
                result.Add(ParameterAtLength(at));
            }
            return result.ToArray();
        }

        // ---- closest points ----

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            return ClosestPoint(testPoint, out t, 0.0);
        }

        /// <summary>Closest parameter; false when maximumDistance &gt; 0 and the curve is farther.</summary>
        public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
        {
            var s = Samples();
            int best = 0;
            double bestD = double.MaxValue, bestF = 0;
            for (int i = 0; i + 1 < s.P.Length; i++)
            {
                double f = Geo.SegParam(s.P[i], s.P[i + 1], testPoint);
                double d = Geo.Dist2(Geo.Lerp(s.P[i], s.P[i + 1], f), testPoint);
                if (d < bestD) { bestD = d; best = i; bestF = f; }
            }
            if (s.P.Length == 1) { best = 0; bestF = 0; }
            t = s.T[best] + (s.T[Math.Min(best + 1, s.T.Length - 1)] - s.T[best]) * bestF;
            if (Degree > 1 && s.T.Length > 1)
            {
                // Golden-section search on the neighbouring samples.
                double a = s.T[Math.Max(best - 1, 0)], b = s.T[Math.Min(best + 2, s.T.Length - 1)];
                const double g = 0.6180339887498949;
                double x1 = b - g * (b - a), x2 = a + g * (b - a);
                double f1 = Geo.Dist2(PointAt(x1), testPoint), f2 = Geo.Dist2(PointAt(x2), testPoint);
                for (int k = 0; k < 40; k++)
                {
                    if (f1 < f2) { b = x2; x2 = x1; f2 = f1; x1 = b - g * (b - a); f1 = Geo.Dist2(PointAt(x1), testPoint); }
                    else { a = x1; x1 = x2; f1 = f2; x2 = a + g * (b - a); f2 = Geo.Dist2(PointAt(x2), testPoint); }
                }
                double tm = (a + b) / 2;
                if (Geo.Dist2(PointAt(tm), testPoint) < Geo.Dist2(PointAt(t), testPoint)) t = tm;
            }
            if (maximumDistance > 0 && Geo.Dist(PointAt(t), testPoint) > maximumDistance) return false;
            return true;
        }

        /// <summary>The closest pair of points between this curve and another.</summary>
        public bool ClosestPoints(Curve otherCurve, out Point3d pointOnThisCurve, out Point3d pointOnOtherCurve)
        {
            pointOnThisCurve = Point3d.Unset;
            pointOnOtherCurve = Point3d.Unset;
            if (otherCurve == null) return false;
            var a = Samples().P;
            double best = double.MaxValue;
            foreach (var p in a)
            {
                otherCurve.ClosestPoint(p, out double u);
                var q = otherCurve.PointAt(u);
                double d = Geo.Dist2(p, q);
                if (d < best) { best = d; pointOnThisCurve = p; pointOnOtherCurve = q; }
            }
            // Alternate closest points a few times to settle between samples.
            for (int k = 0; k < 8; k++)
            {
                ClosestPoint(pointOnOtherCurve, out double t);
                pointOnThisCurve = PointAt(t);
                otherCurve.ClosestPoint(pointOnThisCurve, out double u);
                pointOnOtherCurve = otherCurve.PointAt(u);
            }
            return true;
        }

        // ---- planarity, containment, orientation ----

        internal List<Point3d> PolygonPoints()
        {
            var pts = Samples().P.ToList();
            if (pts.Count > 1 && Geo.Dist2(pts[0], pts[pts.Count - 1]) < 1e-20) pts.RemoveAt(pts.Count - 1);
            return pts;
        }

        public bool IsLinear(double tolerance)
        {
            var s = Samples();
            var a = s.P[0]; var b = s.P[s.P.Length - 1];
            if (Geo.Dist(a, b) <= tolerance) return false;
            foreach (var p in s.P)
                if (Geo.Dist(Geo.Lerp(a, b, Geo.SegParam(a, b, p)), p) > tolerance) return false;
            return true;
        }

        public bool IsPlanar(double tolerance)
        {
            if (IsLinear(tolerance)) return true;
            return TryGetPlane(out _, tolerance);
        }

        public bool TryGetPlane(out Plane plane)
        {
            return TryGetPlane(out plane, 1e-6);
        }

        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            var pts = Samples().P;
            if (pts.Length < 2 || IsLinear(tolerance)) return false;
            var n = Geo.Newell(pts);
            if (Geo.Len(n) < 1e-14)
            {
                // An open curve: use the start, the end and the farthest point from their chord.
                var a = pts[0]; var b = pts[pts.Length - 1];
                var far = pts.OrderByDescending(p => Geo.Dist2(Geo.Lerp(a, b, Geo.SegParam(a, b, p)), p)).First();
                n = Geo.Cross(Geo.Sub(b, a), Geo.Sub(far, a));
                if (Geo.Len(n) < 1e-14) return false;
            }
            var c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            if (Geo.Unit(n).Z < -1e-12) n = Geo.Scale(n, -1);
            plane = Geo.PlaneFrom(c, n);
            foreach (var p in pts)
                if (Math.Abs(Geo.ToPlane(plane, p).Z) > tolerance) { plane = Plane.Unset; return false; }
            plane = Geo.PlaneFrom(pts[0], n);
            return true;
        }

        /// <summary>Inside, outside or on a closed curve, measured in the plane's coordinates.</summary>
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed) return PointContainment.Unset;
            var poly = PolygonPoints().Select(p => Geo.ToPlane(plane, p)).ToList();
            var q = Geo.ToPlane(plane, testPoint);
            if (Polygon2.OnBoundary(poly, q.X, q.Y, Math.Max(tolerance, 1e-12)))
                return PointContainment.Coincident;
            return Polygon2.Inside(poly, q.X, q.Y) ? PointContainment.Inside : PointContainment.Outside;
        }

        public CurveOrientation ClosedCurveOrientation()
        {
            return ClosedCurveOrientation(Plane.WorldXY);
        }

        public CurveOrientation ClosedCurveOrientation(Plane plane)
        {
            if (!IsClosed) return CurveOrientation.Undefined;
            var poly = PolygonPoints().Select(p => Geo.ToPlane(plane, p)).ToList();
            double a = Polygon2.SignedArea(poly);
            if (Math.Abs(a) < 1e-20) return CurveOrientation.Undefined;
            return a > 0 ? CurveOrientation.CounterClockwise : CurveOrientation.Clockwise;
        }

        public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
        {
            return GetNextDiscontinuity(continuityType, t0, t1, Math.Cos(RhinoMath.ToRadians(2.0)), 1.490116119385e-08, out t);
        }

        /// <summary>Next kink (tangent turning more than the cosine tolerance) strictly after t0.</summary>
        public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, double cosAngleTolerance, double curvatureTolerance, out double t)
        {
            // Only span breaks are tested, and only for a turn of the tangent. curvatureTolerance
            // is ignored, and every continuity type except C1 is checked against the angle cosine.
            // RhinoCommon also reports position gaps for C0 types and curvature changes for C2 and
            // G2 types.
            t = Domain.T1;
            double lo = Math.Min(t0, t1), hi = Math.Max(t0, t1);
            double eps = Math.Abs(Domain.T1 - Domain.T0) * 1e-9;
            foreach (var b in Breaks())
            {
                if (b <= lo + eps || b >= hi - eps) continue;
                var l = TangentLeft(b);
                var r = TangentAt(b);
                double cos = Geo.Dot(l, r);
                bool kink = continuityType == Continuity.C1_continuous ? cos < 1 - 1e-10 : cos < cosAngleTolerance;
                if (kink) { t = b; return true; }
            }
            return false;
        }

        // ---- editing ----

        public bool Reverse()
        {
            ReverseCore();
            Changed();
            return true;
        }

        /// <summary>Moves the end onto the start when the gap is within the tolerance.</summary>
        public bool MakeClosed(double tolerance)
        {
            if (IsClosed) return true;
            double gap = Geo.Dist(PointAtStart, PointAtEnd);
            if (tolerance > 0 && gap > tolerance) return false;
            if (!MoveEnd(PointAtStart)) return false;
            Changed();
            return true;
        }

        /// <summary>Sets the end point; false for curves that cannot move it.</summary>
        internal abstract bool MoveEnd(Point3d end);

        public bool ChangeClosedCurveSeam(double t)
        {
            if (!IsClosed) return false;
            if (t <= Domain.T0 || t >= Domain.T1) return true;
            var a = Trim(t, Domain.T1);
            var b = Trim(Domain.T0, t);
            if (a == null || b == null) return false;
            return AdoptSeam(a, b);
        }

        /// <summary>Becomes the join of a then b (a closed curve with its seam moved).</summary>
        internal abstract bool AdoptSeam(Curve a, Curve b);

        public Curve Trim(double t0, double t1)
        {
            var d = Domain;
            double eps = Math.Abs(d.T1 - d.T0) * 1e-10;
            t0 = Clamp(t0); t1 = Clamp(t1);
            if (Math.Abs(t1 - t0) <= eps) return null;
            if (t0 > t1)
            {
                if (!IsClosed) return null;
                // Across the seam of a closed curve.
                var a = t0 < d.T1 - eps ? TrimCore(t0, d.T1) : null;
                var b = t1 > d.T0 + eps ? TrimCore(d.T0, t1) : null;
                if (a == null) return b;
                if (b == null) return a;
                return PolyCurve.Join(new List<Curve> { a, b });
            }
            if (t0 <= d.T0 + eps && t1 >= d.T1 - eps) return DuplicateCurve();
            return TrimCore(t0, t1);
        }

        public Curve[] Split(IEnumerable<double> t)
        {
            var d = Domain;
            double eps = Math.Abs(d.T1 - d.T0) * 1e-9;
            var ts = new List<double> { d.T0 };
            foreach (var x in (t ?? Enumerable.Empty<double>()).OrderBy(x => x))
                if (x > d.T0 + eps && x < d.T1 - eps && x > ts[ts.Count - 1] + eps) ts.Add(x);
            ts.Add(d.T1);
            if (ts.Count == 2) return new[] { DuplicateCurve() };
            var pieces = new List<Curve>();
            for (int i = 0; i + 1 < ts.Count; i++)
            {
                var c = TrimCore(ts[i], ts[i + 1]);
                if (c != null) pieces.Add(c);
            }
            return pieces.ToArray();
        }

        // ---- conversion ----

        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            if (!IsPolyline()) return false;
            polyline = new Polyline(PolylineVertices());
            return true;
        }

        /// <summary>True for curves made of straight pieces only.</summary>
        internal virtual bool IsPolyline()
        {
            return Degree == 1;
        }

        internal List<Point3d> PolylineVertices()
        {
            var pts = new List<Point3d>();
            foreach (var b in Breaks())
            {
                var p = PointAt(b);
                if (pts.Count == 0 || Geo.Dist2(pts[pts.Count - 1], p) > 1e-24) pts.Add(p);
            }
            return pts;
        }


        /// <summary>A polyline through the samples, dropping points that turn less than the angle
        /// tolerance and splitting edges longer than the maximum length.</summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            // The tolerance argument is ignored and the points come only from the existing
            // samples. RhinoCommon uses tolerance as the largest allowed distance between the
            // curve and the polyline.
            var s = Samples();
            var pts = new List<Point3d>();
            if (Degree <= 1 || IsPolyline())
                pts.AddRange(PolylineVertices());
            else
            {
                double cosTol = angleTolerance > 0 ? Math.Cos(angleTolerance) : 1.0;
                pts.Add(s.P[0]);
                for (int i = 1; i + 1 < s.P.Length; i++)
                {
                    var prev = pts[pts.Count - 1];
                    var d0 = Geo.Unit(Geo.Sub(s.P[i], prev));
                    var d1 = Geo.Unit(Geo.Sub(s.P[i + 1], s.P[i]));
                    if (Geo.Dot(d0, d1) < cosTol && Geo.Dist(prev, s.P[i]) >= minimumLength) pts.Add(s.P[i]);
                }
                pts.Add(s.P[s.P.Length - 1]);
            }
            if (maximumLength > 0)
            {
                var split = new List<Point3d> { pts[0] };
                for (int i = 1; i < pts.Count; i++)
                {
                    int n = (int)Math.Ceiling(Geo.Dist(pts[i - 1], pts[i]) / maximumLength);
                    for (int k = 1; k < n; k++) split.Add(Geo.Lerp(pts[i - 1], pts[i], (double)k / n));
                    split.Add(pts[i]);
                }
                pts = split;
            }
            if (pts.Count < 2) return null;
            return new PolylineCurve(pts);
        }

        // ---- creation ----

        /// <summary>A clamped uniform NURBS curve on the points (degree capped at count - 1).</summary>
        public static Curve CreateControlPointCurve(IEnumerable<Point3d> points, int degree)
        {
            var pts = points?.ToList();
            if (pts == null || pts.Count < 2) return null;
            degree = Math.Max(1, Math.Min(degree, pts.Count - 1));
            var nc = new NurbsCurve(degree, pts.Count);
            for (int i = 0; i < pts.Count; i++) nc.SetCv(i, pts[i], 1.0);
            nc.Knots.CreateUniformKnots(1.0);
            return nc;
        }

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves)
        {
            return JoinCurves(inputCurves, JoinTolerance);
        }

        /// <summary>Chains curves end to start (reversing where needed) into joined curves.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
        {
            if (inputCurves == null) return new Curve[0];
            double tol = joinTolerance > 0 ? joinTolerance : JoinTolerance;
            var pool = inputCurves.Where(c => c != null).Select(c => c.DuplicateCurve()).ToList();
            var used = new bool[pool.Count];
            var result = new List<Curve>();
            for (int i = 0; i < pool.Count; i++)
            {
                if (used[i]) continue;
                used[i] = true;
                var chain = new List<Curve> { pool[i] };
                bool grew = true;
                while (grew && !ChainClosed(chain, tol))
                {
                    grew = false;
                    var end = chain[chain.Count - 1].PointAtEnd;
                    var start = chain[0].PointAtStart;
                    for (int j = 0; j < pool.Count && !grew; j++)
                    {
                        if (used[j]) continue;
                        var c = pool[j];
                        if (Geo.Dist(c.PointAtStart, end) <= tol) { chain.Add(c); }
                        else if (Geo.Dist(c.PointAtEnd, end) <= tol) { c.Reverse(); chain.Add(c); }
                        else if (Geo.Dist(c.PointAtEnd, start) <= tol) { chain.Insert(0, c); }
                        else if (Geo.Dist(c.PointAtStart, start) <= tol) { c.Reverse(); chain.Insert(0, c); }
                        else continue;
                        used[j] = true;
                        grew = true;
                    }
                }
                result.Add(chain.Count == 1 ? chain[0] : PolyCurve.Join(chain));
            }
            return result.ToArray();
        }

        static bool ChainClosed(List<Curve> chain, double tol)
        {
            return chain.Count > 1 && Geo.Dist(chain[0].PointAtStart, chain[chain.Count - 1].PointAtEnd) <= tol;
        }

        // ---- breps (approximations) ----

        /// <summary>Approximation: the curve's samples are carried along the direction onto the
        /// brep's mesh; runs of hits become polylines. A CAD kernel would project exactly.</summary>
        public static Curve[] ProjectToBrep(Curve curve, Brep brep, Vector3d direction, double tolerance)
        {
            // This works on a render mesh of the brep, traces along the direction from sample
            // points, and ignores tolerance. RhinoCommon projects the curve onto the brep's
            // surfaces exactly within tolerance and returns curves lying on them, not polylines.
            if (curve == null || brep == null) return new Curve[0];
            var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.Default);
            var mesh = new Mesh();
            if (meshes != null) foreach (var m in meshes) mesh.Append(m);
            if (mesh.Faces.Count == 0) return new Curve[0];
            var dir = Geo.Unit(direction);
            var result = new List<Curve>();
            var run = new List<Point3d>();
            foreach (var p in curve.Samples().P)
            {
                double best = double.MaxValue;
                Point3d hit = Point3d.Unset;
                foreach (var sign in new[] { 1.0, -1.0 })
                {
                    double t = Intersect.Intersection.MeshRay(mesh, new Ray3d(p, Geo.Scale(dir, sign)));
                    if (t >= 0 && t < best) { best = t; hit = Geo.Add(p, dir, sign * t); }
                }
                if (hit.IsValid) run.Add(hit);
                else { if (run.Count > 1) result.Add(new PolylineCurve(run)); run = new List<Point3d>(); }
            }
            if (run.Count > 1) result.Add(new PolylineCurve(run));
            return result.ToArray();
        }

        /// <summary>Approximation: the samples are moved to their closest points on the face's
        /// mesh and joined as a polyline.</summary>
        public Curve[] PullToBrepFace(BrepFace face, double tolerance)
        {
            // tolerance is ignored and only the first mesh is searched. RhinoCommon pulls the
            // curve onto the face's underlying surface within tolerance rather than onto a mesh.
            if (face == null) return new Curve[0];
            var meshes = Mesh.CreateFromBrep(face.DuplicateFace(false), MeshingParameters.Default);
            if (meshes == null || meshes.Length == 0) return new Curve[0];
            var pts = new List<Point3d>();
            foreach (var p in Samples().P)
            {
                var mp = meshes[0].ClosestMeshPoint(p, 0);
                if (mp != null) pts.Add(mp.Point);
            }
            if (pts.Count < 2) return new Curve[0];
            return new Curve[] { new PolylineCurve(pts) };
        }
    }
}
