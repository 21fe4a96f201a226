// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.Surface, NurbsSurface, PlaneSurface,
// ClippingPlaneSurface and Extrusion, written from the plug-in's calls. Surfaces evaluate for
// real; extending a non-planar surface is not done (null).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract class Surface : GeometryBase
    {
        public abstract Interval Domain(int direction);

        public abstract Point3d PointAt(double u, double v);

        internal abstract void SetDomainCore(int direction, Interval domain);

        public bool SetDomain(int direction, Interval domain)
        {
            if (direction < 0 || direction > 1 || domain.T0 >= domain.T1) return false;
            SetDomainCore(direction, domain);
            return true;
        }

        public Vector3d NormalAt(double u, double v)
        {
            var du = Domain(0); var dv = Domain(1);
            double hu = Math.Max(du.Length, 1e-9) * 1e-6, hv = Math.Max(dv.Length, 1e-9) * 1e-6;
            double u0 = Math.Max(du.T0, u - hu), u1 = Math.Min(du.T1, u + hu);
            double v0 = Math.Max(dv.T0, v - hv), v1 = Math.Min(dv.T1, v + hv);
            var su = Geo.Sub(PointAt(u1, v), PointAt(u0, v));
            var sv = Geo.Sub(PointAt(u, v1), PointAt(u, v0));
            return Geo.Unit(Geo.Cross(su, sv));
        }

        /// <summary>Grid size used to sample the surface (meshing, boxes, rebuilding).</summary>
        internal virtual int GridCount(int direction) => 16;

        internal override IEnumerable<Point3d> BoxPoints()
        {
            int nu = GridCount(0), nv = GridCount(1);
            var du = Domain(0); var dv = Domain(1);
            for (int i = 0; i <= nu; i++)
                for (int j = 0; j <= nv; j++)
                    yield return PointAt(du.ParameterAt((double)i / nu), dv.ParameterAt((double)j / nv));
        }

        /// <summary>A quad mesh on a grid of the domain.</summary>
        internal Mesh GridMesh(MeshingParameters mp, int refine = 1)
        {
            int nu = Math.Min(GridCount(0) * refine, 240), nv = Math.Min(GridCount(1) * refine, 240);
            var du = Domain(0); var dv = Domain(1);
            var m = new Mesh();
            for (int j = 0; j <= nv; j++)
                for (int i = 0; i <= nu; i++)
                {
                    double s = (double)i / nu, t = (double)j / nv;
                    m.V.Add(PointAt(du.ParameterAt(s), dv.ParameterAt(t)));
                    m.TC.Add(new[] { (float)s, (float)t });
                }
            for (int j = 0; j < nv; j++)
                for (int i = 0; i < nu; i++)
                {
                    int a = j * (nu + 1) + i;
                    m.F.Add(new[] { a, a + 1, a + nu + 2, a + nu + 1 });
                }
            m.CombineIdentical(true);
            m.Faces.CullDegenerateFaces();
            m.ComputeFaceNormals();
            m.ComputeVertexNormals();
            return m;
        }

        /// <summary>The outline of the domain as a closed 3d polyline.</summary>
        internal List<Point3d> BoundaryLoop()
        {
            int nu = GridCount(0), nv = GridCount(1);
            var du = Domain(0); var dv = Domain(1);
            var pts = new List<Point3d>();
            for (int i = 0; i < nu; i++) pts.Add(PointAt(du.ParameterAt((double)i / nu), dv.T0));
            for (int j = 0; j < nv; j++) pts.Add(PointAt(du.T1, dv.ParameterAt((double)j / nv)));
            for (int i = nu; i > 0; i--) pts.Add(PointAt(du.ParameterAt((double)i / nu), dv.T1));
            for (int j = nv; j > 0; j--) pts.Add(PointAt(du.T0, dv.ParameterAt((double)j / nv)));
            pts.Add(pts[0]);
            return pts;
        }

        /// <summary>A one-face brep on the whole surface.</summary>
        public virtual Brep ToBrep()
        {
            var b = new Brep();
            b.AddSurfaceFace((Surface)Duplicate(), null);
            return b;
        }

        /// <summary>A NURBS surface through a grid of samples (exact for planes and degree-1 grids).</summary>
        public virtual NurbsSurface ToNurbsSurface()
        {
            return NurbsSurface.FromGrid(this, GridCount(0), GridCount(1), 1, 1);
        }

        /// <summary>A NURBS surface with the requested degrees whose control points are samples of
        /// this surface (close to it, not an exact fit).</summary>
        public NurbsSurface Rebuild(int uDegree, int vDegree, int uPointCount, int vPointCount)
        {
            if (uPointCount < 2 || vPointCount < 2) return null;
            var r = NurbsSurface.FromGrid(this, uPointCount - 1, vPointCount - 1, Math.Min(uDegree, uPointCount - 1), Math.Min(vDegree, vPointCount - 1));
            return r;
        }

        /// <summary>Planes grow along the side; other surfaces are not extended here (null).</summary>
        public virtual Surface Extend(IsoStatus edge, double extensionLength, bool smooth)
        {
            return null;
        }

        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            if (profile == null || Geo.Len(direction) <= 0) return null;
            return new Extrusion(profile.DuplicateCurve(), direction, false);
        }
    }

    // Serializable as Rhino's geometry is (inside a brep): degrees, knots, points.
    [Serializable]
    public class NurbsSurface : Surface, System.Runtime.Serialization.ISerializable
    {
        internal int DegU, DegV;
        internal List<double> KnotsU, KnotsV;
        internal int CountU, CountV;
        internal double[,,] P;       // CountU x CountV x 4

        // A grid laid out evenly over a box in plan (the stand-in's patches): parameters map
        // straight to x and y, so closest parameters need no search.
        internal bool PlanGrid;
        internal double PlanX0, PlanY0, PlanDX, PlanDY;

        internal NurbsSurface(int degU, int degV, int countU, int countV)
        {
            DegU = degU; DegV = degV; CountU = countU; CountV = countV;
            P = new double[countU, countV, 4];
            KnotsU = Uniform(countU, degU, 0, 1);
            KnotsV = Uniform(countV, degV, 0, 1);
        }

        protected NurbsSurface(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : this(info.GetInt32("DegreeU"), info.GetInt32("DegreeV"), info.GetInt32("CountU"), info.GetInt32("CountV"))
        {
            KnotsU = ((double[])info.GetValue("KnotsU", typeof(double[]))).ToList();
            KnotsV = ((double[])info.GetValue("KnotsV", typeof(double[]))).ToList();
            var p = (double[])info.GetValue("Points", typeof(double[]));
            Buffer.BlockCopy(p, 0, P, 0, p.Length * sizeof(double));
        }

        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("DegreeU", DegU); info.AddValue("DegreeV", DegV);
            info.AddValue("CountU", CountU); info.AddValue("CountV", CountV);
            info.AddValue("KnotsU", KnotsU.ToArray()); info.AddValue("KnotsV", KnotsV.ToArray());
            var p = new double[P.Length];
            Buffer.BlockCopy(P, 0, p, 0, p.Length * sizeof(double));
            info.AddValue("Points", p);
        }

        static List<double> Uniform(int n, int d, double a, double b)
        {
            var k = new List<double>();
            int spans = n - d;
            for (int i = 0; i < d; i++) k.Add(a);
            for (int i = 1; i < spans; i++) k.Add(a + (b - a) * i / spans);
            for (int i = 0; i < d; i++) k.Add(b);
            return k;
        }

        internal static NurbsSurface FromGrid(Surface s, int segU, int segV, int degU, int degV)
        {
            var du = s.Domain(0); var dv = s.Domain(1);
            var ns = new NurbsSurface(Math.Max(1, degU), Math.Max(1, degV), segU + 1, segV + 1);
            for (int i = 0; i <= segU; i++)
                for (int j = 0; j <= segV; j++)
                {
                    var p = s.PointAt(du.ParameterAt((double)i / segU), dv.ParameterAt((double)j / segV));
                    ns.P[i, j, 0] = p.X; ns.P[i, j, 1] = p.Y; ns.P[i, j, 2] = p.Z; ns.P[i, j, 3] = 1;
                }
            ns.SetDomainCore(0, du);
            ns.SetDomainCore(1, dv);
            return ns;
        }

        static double[] Full(List<double> k)
        {
            var u = new double[k.Count + 2];
            u[0] = k[0];
            for (int i = 0; i < k.Count; i++) u[i + 1] = k[i];
            u[u.Length - 1] = k[k.Count - 1];
            return u;
        }

        public override Interval Domain(int direction)
        {
            return direction == 0
                ? new Interval(KnotsU[DegU - 1], KnotsU[CountU - 1])
                : new Interval(KnotsV[DegV - 1], KnotsV[CountV - 1]);
        }

        internal override void SetDomainCore(int direction, Interval domain)
        {
            var k = direction == 0 ? KnotsU : KnotsV;
            var old = Domain(direction);
            double scale = old.Length != 0 ? (domain.T1 - domain.T0) / (old.T1 - old.T0) : 1;
            for (int i = 0; i < k.Count; i++) k[i] = domain.T0 + (k[i] - old.T0) * scale;
        }

        public override Point3d PointAt(double u, double v)
        {
            var du = Domain(0); var dv = Domain(1);
            u = Math.Max(du.T0, Math.Min(du.T1, u));
            v = Math.Max(dv.T0, Math.Min(dv.T1, v));
            var uu = Full(KnotsU); var vv = Full(KnotsV);
            int su = NurbsCurve.FindSpan(uu, CountU, DegU, u), sv = NurbsCurve.FindSpan(vv, CountV, DegV, v);
            var nu = NurbsCurve.Basis(uu, su, DegU, u);
            var nv = NurbsCurve.Basis(vv, sv, DegV, v);
            double x = 0, y = 0, z = 0, w = 0;
            for (int a = 0; a <= DegU; a++)
                for (int b = 0; b <= DegV; b++)
                {
                    int i = su - DegU + a, j = sv - DegV + b;
                    double f = nu[a] * nv[b];
                    x += f * P[i, j, 0]; y += f * P[i, j, 1]; z += f * P[i, j, 2]; w += f * P[i, j, 3];
                }
            if (w == 0) w = 1;
            return new Point3d(x / w, y / w, z / w);
        }

        internal override int GridCount(int direction) =>
            Math.Max(4, Math.Min(64, (direction == 0 ? CountU - DegU : CountV - DegV) * Math.Max(1, 2 * (direction == 0 ? DegU : DegV))));

        public override GeometryBase Duplicate()
        {
            var s = new NurbsSurface(DegU, DegV, CountU, CountV)
            {
                PlanGrid = PlanGrid, PlanX0 = PlanX0, PlanY0 = PlanY0, PlanDX = PlanDX, PlanDY = PlanDY,
                P = (double[,,])P.Clone(),
                KnotsU = new List<double>(KnotsU),
                KnotsV = new List<double>(KnotsV)
            };
            return s;
        }

        public override NurbsSurface ToNurbsSurface() => (NurbsSurface)Duplicate();

        internal override void ApplyTransform(Transform xform)
        {
            bool translation = xform[0, 0] == 1 && xform[1, 1] == 1 && xform[2, 2] == 1 && xform[3, 3] == 1
                && xform[0, 1] == 0 && xform[0, 2] == 0 && xform[1, 0] == 0 && xform[1, 2] == 0 && xform[2, 0] == 0 && xform[2, 1] == 0
                && xform[3, 0] == 0 && xform[3, 1] == 0 && xform[3, 2] == 0;
            if (translation) { PlanX0 += xform[0, 3]; PlanY0 += xform[1, 3]; }
            else PlanGrid = false;
            for (int i = 0; i < CountU; i++)
                for (int j = 0; j < CountV; j++)
                {
                    double w = P[i, j, 3] != 0 ? P[i, j, 3] : 1;
                    var p = Geo.Xform(xform, new Point3d(P[i, j, 0] / w, P[i, j, 1] / w, P[i, j, 2] / w));
                    P[i, j, 0] = p.X * w; P[i, j, 1] = p.Y * w; P[i, j, 2] = p.Z * w;
                }
        }
    }

    public class PlaneSurface : Surface
    {
        Plane _plane;
        Interval _x, _y;
        Interval _du, _dv;

        internal PlaneSurface(Plane plane, Interval xExtents, Interval yExtents)
        {
            _plane = plane;
            _x = xExtents; _y = yExtents;
            _du = xExtents; _dv = yExtents;
        }

        public Plane Plane => _plane;

        public override Interval Domain(int direction) => direction == 0 ? _du : _dv;

        internal override void SetDomainCore(int direction, Interval domain)
        {
            if (direction == 0) _du = domain; else _dv = domain;
        }

        /// <summary>Plane coordinates of a domain point.</summary>
        internal void ToPlaneXY(double u, double v, out double x, out double y)
        {
            x = _du.Length != 0 ? _x.ParameterAt(_du.NormalizedParameterAt(u)) : _x.T0;
            y = _dv.Length != 0 ? _y.ParameterAt(_dv.NormalizedParameterAt(v)) : _y.T0;
        }

        internal void FromPlaneXY(double x, double y, out double u, out double v)
        {
            u = _x.Length != 0 ? _du.ParameterAt(_x.NormalizedParameterAt(x)) : _du.T0;
            v = _y.Length != 0 ? _dv.ParameterAt(_y.NormalizedParameterAt(y)) : _dv.T0;
        }

        public override Point3d PointAt(double u, double v)
        {
            ToPlaneXY(u, v, out double x, out double y);
            return Geo.FromPlane(_plane, x, y);
        }

        internal override int GridCount(int direction) => 1;

        public override GeometryBase Duplicate()
        {
            return new PlaneSurface(_plane, _x, _y) { _du = _du, _dv = _dv };
        }

        internal override void ApplyTransform(Transform xform)
        {
            var o = Geo.Xform(xform, _plane.Origin);
            var px = Geo.Xform(xform, Geo.Add(_plane.Origin, _plane.XAxis));
            var py = Geo.Xform(xform, Geo.Add(_plane.Origin, _plane.YAxis));
            var xa = Geo.Sub(px, o); var ya = Geo.Sub(py, o);
            double sx = Geo.Len(xa), sy = Geo.Len(ya);
            _plane = new Plane(o, Geo.Unit(xa), Geo.Unit(ya));
            _x = new Interval(_x.T0 * sx, _x.T1 * sx);
            _y = new Interval(_y.T0 * sy, _y.T1 * sy);
        }

        public override Surface Extend(IsoStatus edge, double extensionLength, bool smooth)
        {
            var s = (PlaneSurface)Duplicate();
            switch (edge)
            {
                case IsoStatus.West: s._x = new Interval(_x.T0 - extensionLength, _x.T1); break;
                case IsoStatus.East: s._x = new Interval(_x.T0, _x.T1 + extensionLength); break;
                case IsoStatus.South: s._y = new Interval(_y.T0 - extensionLength, _y.T1); break;
                case IsoStatus.North: s._y = new Interval(_y.T0, _y.T1 + extensionLength); break;
                default: return null;
            }
            // The domain grows with the plane extents, keeping parameters where they were.
            double fu = _x.Length != 0 ? _du.Length / _x.Length : 1, fv = _y.Length != 0 ? _dv.Length / _y.Length : 1;
            s._du = new Interval(_du.T0 + (s._x.T0 - _x.T0) * fu, _du.T1 + (s._x.T1 - _x.T1) * fu);
            s._dv = new Interval(_dv.T0 + (s._y.T0 - _y.T0) * fv, _dv.T1 + (s._y.T1 - _y.T1) * fv);
            return s;
        }
    }

    /// <summary>The geometry of a clipping plane object.</summary>
    public class ClippingPlaneSurface : PlaneSurface
    {
        public ClippingPlaneSurface(Plane plane) : base(plane, new Interval(-1, 1), new Interval(-1, 1))
        {
        }

        public override GeometryBase Duplicate() => new ClippingPlaneSurface(Plane);
    }

    /// <summary>A profile curve swept along a straight path, optionally capped.</summary>
    // Serializable as Rhino's geometry is (inside a brep): profile, start, path, cap.
    [Serializable]
    public class Extrusion : Surface, System.Runtime.Serialization.ISerializable
    {
        Curve _profile;
        Vector3d _path;
        bool _cap;
        Point3d _start;

        protected Extrusion(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            _profile = (Curve)info.GetValue("Profile", typeof(Curve));
            var v = (double[])info.GetValue("StartAndPath", typeof(double[]));
            _start = new Point3d(v[0], v[1], v[2]);
            _path = new Vector3d(v[3], v[4], v[5]);
            _cap = info.GetBoolean("Cap");
        }

        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("Profile", _profile);
            info.AddValue("StartAndPath", new[] { _start.X, _start.Y, _start.Z, _path.X, _path.Y, _path.Z });
            info.AddValue("Cap", _cap);
        }

        internal Extrusion(Curve profile, Vector3d path, bool cap)
        {
            _profile = profile;
            _path = path;
            _cap = cap;
            _start = profile.PointAtStart;
        }

        /// <summary>Extrudes a planar curve along its plane's normal (upwards for curves in plan).</summary>
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null) return null;
            if (!planarCurve.TryGetPlane(out Plane plane, 1e-6))
            {
                if (!planarCurve.IsLinear(1e-9)) return null;
                plane = Plane.WorldXY;
            }
            var n = Geo.Unit(plane.ZAxis);
            var e = new Extrusion(planarCurve.DuplicateCurve(), Geo.Scale(n, height), cap && planarCurve.IsClosed);
            return e;
        }

        public Point3d PathStart => _start;

        public Point3d PathEnd => Geo.Add(_start, _path);

        /// <summary>The profile moved to the fraction s of the path (only the one profile).</summary>
        public Curve Profile3d(int profileIndex, double s)
        {
            if (profileIndex != 0) return null;
            var c = _profile.DuplicateCurve();
            c.Translate(Geo.Scale(_path, s));
            return c;
        }

        public override Interval Domain(int direction) => direction == 0 ? _profile.Domain : new Interval(0, Geo.Len(_path));

        internal override void SetDomainCore(int direction, Interval domain)
        {
            if (direction == 0) _profile.Domain = domain;
        }

        public override Point3d PointAt(double u, double v)
        {
            double len = Geo.Len(_path);
            return Geo.Add(_profile.PointAt(u), Geo.Unit(_path), len > 0 ? v : 0);
        }

        internal override int GridCount(int direction) =>
            direction == 0 ? Math.Max(1, _profile.Degree == 1 ? _profile.SpanCount : _profile.SpanCount * 8) : 1;

        public override GeometryBase Duplicate() => new Extrusion(_profile.DuplicateCurve(), _path, _cap) { _start = _start };

        internal override void ApplyTransform(Transform xform)
        {
            var end = Geo.Xform(xform, PathEnd);
            _profile.Transform(xform);
            _start = Geo.Xform(xform, _start);
            _path = Geo.Sub(end, _start);
        }

        /// <summary>Side faces (planar ones for straight profile pieces) and the caps.</summary>
        public override Brep ToBrep()
        {
            var b = new Brep();
            // A closed profile runs anticlockwise about the path, so every face points outwards.
            var profile = _profile.DuplicateCurve();
            if (profile.IsClosed && Geo.Dot(Geo.Newell(profile.PolygonPoints()), _path) < 0) profile.Reverse();
            if (profile.IsPolyline())
            {
                var pts = profile.PolylineVertices();
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    var a = pts[i]; var c = pts[i + 1];
                    b.AddPolygonFace(new List<Point3d> { a, c, Geo.Add(c, _path), Geo.Add(a, _path), a }, null);
                }
            }
            else b.AddSurfaceFace(new Extrusion(profile, _path, false) { _start = _start }, null);
            if (_cap)
            {
                var bottom = profile.PolygonPoints();
                var top = bottom.Select(p => Geo.Add(p, _path)).ToList();
                // Caps face outwards: the bottom against the path, the top along it.
                var n = Geo.Newell(bottom);
                if (Geo.Dot(n, _path) > 0) bottom.Reverse(); else top.Reverse();
                bottom.Add(bottom[0]);
                top.Add(top[0]);
                b.AddPolygonFace(bottom, null);
                b.AddPolygonFace(top, null);
            }
            return b;
        }
    }
}
