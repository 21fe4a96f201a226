// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.LineCurve, written from the plug-in's calls.
// A straight segment with domain 0 .. length unless changed.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public class LineCurve : Curve
    {
        Point3d _from, _to;
        double _t0, _t1;

        public LineCurve(Line line) : this(line.From, line.To)
        {
        }

        public LineCurve(Point3d from, Point3d to)
        {
            _from = from;
            _to = to;
            _t0 = 0;
            _t1 = Geo.Dist(from, to);
        }

        public override Interval Domain
        {
            get => new Interval(_t0, _t1);
            set { _t0 = value.T0; _t1 = value.T1; Changed(); }
        }

        public override int Degree => 1;

        public override Point3d PointAt(double t)
        {
            t = Clamp(t);
            double len = _t1 - _t0;
            return Geo.Lerp(_from, _to, len != 0 ? (t - _t0) / len : 0);
        }

        internal override double[] Breaks() => new[] { _t0, _t1 };

        public override GeometryBase Duplicate()
        {
            return new LineCurve(_from, _to) { _t0 = _t0, _t1 = _t1 };
        }

        public override NurbsCurve ToNurbsCurve()
        {
            var cv = new[] { new[] { _from.X, _from.Y, _from.Z, 1.0 }, new[] { _to.X, _to.Y, _to.Z, 1.0 } };
            return new NurbsCurve(1, cv, new List<double> { _t0, _t1 });
        }

        internal override void ApplyTransform(Transform xform)
        {
            _from = Geo.Xform(xform, _from);
            _to = Geo.Xform(xform, _to);
            Changed();
        }

        internal override void ReverseCore()
        {
            var f = _from; _from = _to; _to = f;
        }

        internal override bool MoveEnd(Point3d end)
        {
            _to = end;
            return true;
        }

        internal override bool AdoptSeam(Curve a, Curve b) => false;

        internal override Curve TrimCore(double t0, double t1)
        {
            return new LineCurve(PointAt(t0), PointAt(t1)) { _t0 = t0, _t1 = t1 };
        }

        public override bool IsClosed => false;
    }
}
