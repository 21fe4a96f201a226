// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.PolyCurve, the result of joining curves.
// The plug-in only receives it from JoinCurves, Trim and Split; it keeps its pieces, so
// DuplicateSegments gives them back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class PolyCurve : Curve
    {
        List<Curve> _segs = new List<Curve>();
        List<double> _b = new List<double>();

        PolyCurve()
        {
        }

        /// <summary>Chains the curves in order (nested joined curves are flattened).</summary>
        internal static Curve Join(List<Curve> pieces)
        {
            var pc = new PolyCurve();
            double at = 0;
            pc._b.Add(0);
            foreach (var c in pieces)
            {
                if (c is PolyCurve inner)
                {
                    foreach (var s in inner._segs) Add(s);
                }
                else Add(c);
            }
            return pc;

            void Add(Curve c)
            {
                var d = c.Domain;
                double len = Math.Abs(d.T1 - d.T0);
                if (len <= 0) return;
                pc._segs.Add(c.DuplicateCurve());
                at += len;
                pc._b.Add(at);
            }
        }

        int SegmentAt(double t, out double local)
        {
            int i = 0;
            while (i < _segs.Count - 1 && t > _b[i + 1]) i++;
            var d = _segs[i].Domain;
            double f = (t - _b[i]) / (_b[i + 1] - _b[i]);
            local = d.T0 + (d.T1 - d.T0) * f;
            return i;
        }

        public override Interval Domain
        {
            get => new Interval(_b[0], _b[_b.Count - 1]);
            set
            {
                double a = _b[0], len = _b[_b.Count - 1] - a;
                if (len == 0) return;
                double scale = (value.T1 - value.T0) / len;
                for (int i = 0; i < _b.Count; i++) _b[i] = value.T0 + (_b[i] - a) * scale;
                Changed();
            }
        }

        public override int Degree => _segs.Count == 0 ? 1 : _segs.Max(s => s.Degree);

        public override Point3d PointAt(double t)
        {
            if (_segs.Count == 0) return Point3d.Unset;
            t = Clamp(t);
            int i = SegmentAt(t, out double local);
            return _segs[i].PointAt(local);
        }

        internal override double[] Breaks()
        {
            var list = new List<double>();
            for (int i = 0; i < _segs.Count; i++)
            {
                var d = _segs[i].Domain;
                foreach (var x in _segs[i].Breaks())
                {
                    double g = _b[i] + (x - d.T0) / (d.T1 - d.T0) * (_b[i + 1] - _b[i]);
                    if (list.Count == 0 || g > list[list.Count - 1]) list.Add(g);
                }
            }
            if (list.Count < 2) list.Add(list.Count == 0 ? 0 : list[0]);
            return list.ToArray();
        }

        internal override bool IsPolyline()
        {
            return _segs.All(s => s.IsPolyline());
        }

        public override GeometryBase Duplicate()
        {
            var pc = new PolyCurve();
            pc._segs = _segs.Select(s => s.DuplicateCurve()).ToList();
            pc._b = new List<double>(_b);
            return pc;
        }

        public override Curve[] DuplicateSegments()
        {
            return _segs.Select(s => s.DuplicateCurve()).ToArray();
        }

        /// <summary>One NURBS curve: the pieces raised to the highest degree, clamped at the joins
        /// (pieces are taken as clamped NURBS, as the plug-in's are).</summary>
        public override NurbsCurve ToNurbsCurve()
        {
            int D = Degree;
            var cvs = new List<double[]>();
            var knots = new List<double>();
            for (int i = 0; i < _segs.Count; i++)
            {
                var nc = _segs[i].ToNurbsCurve();
                if (nc == null) continue;
                nc.IncreaseDegree(D);
                nc.Domain = new Interval(_b[i], _b[i + 1]);
                var pieceKnots = nc._knots;
                if (cvs.Count == 0)
                {
                    cvs.AddRange(nc._cv);
                    knots.AddRange(pieceKnots);
                }
                else
                {
                    cvs.AddRange(nc._cv.Skip(1));
                    // Clamped pieces: the join value keeps the D copies ending the previous piece.
                    knots.AddRange(pieceKnots.Skip(D));
                }
            }
            if (cvs.Count == 0) return null;
            return new NurbsCurve(D, cvs.ToArray(), knots);
        }

        internal override void ApplyTransform(Transform xform)
        {
            foreach (var s in _segs) s.Transform(xform);
            Changed();
        }

        internal override void ReverseCore()
        {
            foreach (var s in _segs) s.Reverse();
            _segs.Reverse();
            double a = _b[0], b = _b[_b.Count - 1];
            _b = _b.Select(x => a + b - x).Reverse().ToList();
        }

        internal override bool MoveEnd(Point3d end)
        {
            var last = _segs[_segs.Count - 1];
            bool ok = last.MoveEnd(end);
            last.Changed();
            return ok;
        }

        internal override bool AdoptSeam(Curve a, Curve b)
        {
            var joined = (PolyCurve)Join(new List<Curve> { a, b });
            var dom = Domain;
            _segs = joined._segs;
            _b = joined._b;
            Domain = dom;
            Changed();
            return true;
        }

        internal override Curve TrimCore(double t0, double t1)
        {
            int i0 = SegmentAt(t0, out double l0);
            int i1 = SegmentAt(t1, out double l1);
            // A parameter on a join belongs to the next piece at the start and the previous one at the end.
            if (i0 < _segs.Count - 1 && Math.Abs(t0 - _b[i0 + 1]) < 1e-12) { i0++; l0 = _segs[i0].Domain.T0; }
            var pieces = new List<Curve>();
            for (int i = i0; i <= i1; i++)
            {
                var d = _segs[i].Domain;
                double a = i == i0 ? l0 : d.T0;
                double b = i == i1 ? l1 : d.T1;
                var c = _segs[i].Trim(a, b);
                if (c != null) pieces.Add(c);
            }
            if (pieces.Count == 0) return null;
            var result = pieces.Count == 1 ? pieces[0] : Join(pieces);
            result.Domain = new Interval(t0, t1);
            return result;
        }
    }
}
