// Stand-in for Rhino's SDK (RhinoCommon): the members of the value types of Rhino.Geometry that
// hand back geometry objects (curves, breps), built with the stand-in's object classes.
using System;

namespace Rhino.Geometry
{
    public partial struct Line
    {
        /// <summary>The line as a degree-one NURBS curve.</summary>
        public NurbsCurve ToNurbsCurve()
        {
            return new LineCurve(this).ToNurbsCurve();
        }
    }

    public partial struct Circle
    {
        /// <summary>The circle as an exact rational NURBS curve: degree 2, nine control points (the corners of the
        /// square around it weighted by sqrt(2)/2), starting on the plane's X axis and running counter-clockwise about
        /// its normal; the domain is 0 to 2 pi.</summary>
        public NurbsCurve ToNurbsCurve()
        {
            if (!IsValid) return null;
            double r = _radius, w = Math.Sqrt(0.5);
            double[] u = { 1, 1, 0, -1, -1, -1, 0, 1, 1 };
            double[] v = { 0, 1, 1, 1, 0, -1, -1, -1, 0 };
            var cv = new double[9][];
            for (int i = 0; i < 9; i++)
            {
                var p = _plane.PointAt(r * u[i], r * v[i]);
                double wi = (i % 2 == 1) ? w : 1.0;
                cv[i] = new[] { p.X * wi, p.Y * wi, p.Z * wi, wi };
            }
            double q = 0.5 * Math.PI;
            var knots = new System.Collections.Generic.List<double> { 0, 0, q, q, 2 * q, 2 * q, 3 * q, 3 * q, 4 * q, 4 * q };
            return new NurbsCurve(2, cv, knots);
        }
    }

    public partial struct Rectangle3d
    {
        public NurbsCurve ToNurbsCurve() => ToPolyline().ToNurbsCurve();
    }

    public partial struct Sphere
    {
        /// <summary>The sphere as a brep. Stand-in: the brep of a closed latitude/longitude mesh
        /// (24 x 12 faces) rather than an exact spherical surface.</summary>
        public Brep ToBrep()
        {
            if (!IsValid) return null;
            const int nu = 24, nv = 12;
            var mesh = new Mesh();
            mesh.Vertices.Add(_center.X, _center.Y, _center.Z - _radius); // south pole: 0
            for (int j = 1; j < nv; j++)
            {
                double phi = -0.5 * Math.PI + Math.PI * j / nv;
                double rc = _radius * Math.Cos(phi), z = _radius * Math.Sin(phi);
                for (int i = 0; i < nu; i++)
                {
                    double th = 2.0 * Math.PI * i / nu;
                    mesh.Vertices.Add(_center.X + rc * Math.Cos(th), _center.Y + rc * Math.Sin(th), _center.Z + z);
                }
            }
            int north = mesh.Vertices.Count;
            mesh.Vertices.Add(_center.X, _center.Y, _center.Z + _radius);
            int Ring(int j, int i) => 1 + (j - 1) * nu + (i % nu);
            for (int i = 0; i < nu; i++) mesh.Faces.AddFace(0, Ring(1, i + 1), Ring(1, i));
            for (int j = 1; j < nv - 1; j++)
                for (int i = 0; i < nu; i++)
                    mesh.Faces.AddFace(Ring(j, i), Ring(j, i + 1), Ring(j + 1, i + 1), Ring(j + 1, i));
            for (int i = 0; i < nu; i++) mesh.Faces.AddFace(Ring(nv - 1, i), Ring(nv - 1, i + 1), north);
            mesh.Normals.ComputeNormals();
            return Brep.CreateFromMesh(mesh, true);
        }
    }

    public partial class Polyline
    {
        /// <summary>The polyline as a curve.</summary>
        public PolylineCurve ToPolylineCurve()
        {
            if (Count < 2) return null;
            return new PolylineCurve(this);
        }

        /// <summary>The polyline as a degree-one NURBS curve.</summary>
        public NurbsCurve ToNurbsCurve()
        {
            if (Count < 2) return null;
            return new PolylineCurve(this).ToNurbsCurve();
        }
    }
}
