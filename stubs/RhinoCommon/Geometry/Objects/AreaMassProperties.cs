// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.AreaMassProperties, written from the
// plug-in's calls. Areas and centroids are computed: closed planar curves as polygons of their
// samples, breps as the sum of their faces' meshes.
using System;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Computes area and centroid from a closed curve's sample polygon, by shoelace sums in its
    /// Newell plane, or from the triangles of a brep's face meshes, so curved inputs give
    /// approximations where Rhino integrates the exact geometry.
    /// </summary>
    public class AreaMassProperties
    {
        AreaMassProperties(double area, Point3d centroid)
        {
            Area = area;
            Centroid = centroid;
        }

        public double Area { get; }

        public Point3d Centroid { get; }

        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
            var pts = closedPlanarCurve.PolygonPoints();
            if (pts.Count < 3) return null;
            var n = Geo.Newell(pts);
            if (Geo.Len(n) < 1e-20) return null;
            var plane = Geo.PlaneFrom(pts[0], n);
            var local = pts.Select(p => Geo.ToPlane(plane, p)).ToList();
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i < local.Count; i++)
            {
                var p = local[i]; var q = local[(i + 1) % local.Count];
                double cr = p.X * q.Y - q.X * p.Y;
                a += cr;
                cx += (p.X + q.X) * cr;
                cy += (p.Y + q.Y) * cr;
            }
            a /= 2;
            if (Math.Abs(a) < 1e-30) return null;
            cx /= 6 * a; cy /= 6 * a;
            return new AreaMassProperties(Math.Abs(a), Geo.FromPlane(plane, cx, cy));
        }

        public static AreaMassProperties Compute(Brep brep)
        {
            if (brep == null) return null;
            double area = 0, x = 0, y = 0, z = 0;
            foreach (var m in Mesh.CreateFromBrep(brep, MeshingParameters.Default))
                foreach (var f in m.F)
                {
                    var c = Mesh.Corners(f);
                    for (int k = 1; k + 1 < c.Length; k++)
                    {
                        var a = m.V[c[0]]; var b = m.V[c[k]]; var d = m.V[c[k + 1]];
                        double t = Geo.Len(Geo.Cross(Geo.Sub(b, a), Geo.Sub(d, a))) / 2;
                        area += t;
                        x += t * (a.X + b.X + d.X) / 3; y += t * (a.Y + b.Y + d.Y) / 3; z += t * (a.Z + b.Z + d.Z) / 3;
                    }
                }
            if (area <= 0) return null;
            return new AreaMassProperties(area, new Point3d(x / area, y / area, z / area));
        }
    }
}
