using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace Welrolor
{
    /// <summary>
    /// Applies a surface slope (F(x,y) + <c>SlopeModel</c>) to a feature's
    /// outline, curves and fixtures, and bakes the resulting surface.
    /// </summary>
    public static class SurfaceSlopeTools
    {
        /// <summary>
        /// Tolerance for the ridged slope mesh, in metres (2 mm).
        /// </summary>
        public const double MeshToleranceMetres = 0.002;

        /// <summary>Stops crease-hunting from over-refining tight corners.</summary>
        public const double MinEdgeMetres = 0.05;

        // Upper bound on the vertices of a ridged slope mesh.
        public const int MaxMeshVertices = 4000;

        // ------------------------------------------------------------------
        // Polygon metadata
        // ------------------------------------------------------------------

        /// <summary>
        /// True when the feature owns a polygon that can carry a slope. Only a
        /// WelrolorPath (not a Stair) with a CLOSED curve qualifies.
        /// </summary>
        public static bool CanHaveSlope(FeatureBase feature, Curve curve = null)
        {
            // A Stair is rejected even when it is also a WelrolorPath.
            if (!(feature is WelrolorPath) || feature is Stair)
            {
                return false;
            }

            Curve c = curve ?? ((Rhino.DocObjects.CurveObject)feature.CustomCurve)?.CurveGeometry;
            // An open curve has no inside to slope, so it never qualifies.
            return c != null && c.IsClosed;
        }

        /// <summary>True when the feature has an active slope it can carry.</summary>
        public static bool AppliesTo(FeatureBase feature, Curve curve = null)
        {
            return feature?.SurfaceSlope != null
                && feature.SurfaceSlope.IsActive
                && CanHaveSlope(feature, curve);
        }

        /// <summary>
        /// Converts a length in metres into document units.
        /// </summary>
        public static double ToDocument(double metres)
        {
            // For example, with the document in millimetres, MeshToleranceMetres becomes 2 and
            // MinEdgeMetres becomes 50.
            UI.Units.ConvertUnit(metres, UI.Unit.Meter, Runtime.DocumentUnit.Unit, out double du);
            return du;
        }

        // ------------------------------------------------------------------
        // Outline application (building / terrain)
        // ------------------------------------------------------------------

        /// <summary>
        /// Apply the slope to a feature's baked outline. Returns the sloped
        /// outline, and fills <paramref name="mesh"/> with the surface to draw
        /// in its place.
        ///
        ///   * No slope, or unusable geometry → outline unchanged, mesh null.
        ///   * Planar slope, or no ridges → the outline keeps its vertex count
        ///     and order, only the heights follow the field; mesh null.
        ///   * Ridged slope → <see cref="SlopeMesher"/> builds a mesh that
        ///     contains the ridge curves, and the returned outline is the
        ///     mesh's boundary.
        /// </summary>
        public static Polyline ApplyToOutline(SurfaceSlope slope, Polyline outline, out Mesh mesh)
        {
            mesh = null;
            // Fewer than three points cannot bound an area, so the outline comes back untouched.
            if (slope == null || outline == null || outline.Count < 3)
            {
                return outline;
            }

            SlopeField field = slope.BuildField();
            if (!field.IsValid)
            {
                return outline;
            }

            // Without ridges the field alone is enough. Vertex count and order stay as they are,
            // and no mesh is built.
            if (field.IsPlanar || !slope.HasRidges)
            {
                return SetHeights(outline, field);
            }

            // Strip the duplicated closing vertex, then sample in local XY.
            List<Point3d> pts = outline.ToList();
            // A squared distance below 1e-18 means the ends are within 1e-9 of each other. This
            // drops the closing copy so the mesher sees each corner only once.
            if (pts.Count > 1 && pts[0].DistanceToSquared(pts[pts.Count - 1]) < 1e-18)
            {
                pts.RemoveAt(pts.Count - 1);
            }

            // Only valid ridges are passed on, reduced to plan XY pairs together with their closed
            // flag. Their elevation is not included here.
            List<KeyValuePair<double[][], bool>> polys = slope.Ridges
                .Where(r => r.IsValid)
                .Select(r => new KeyValuePair<double[][], bool>(
                    r.Points.Select(p => new[] { p.X, p.Y }).ToArray(), r.Closed))
                .ToList();

            SlopeMesher.Result res = SlopeMesher.Build(
                pts.Select(p => p.X).ToList(),
                pts.Select(p => p.Y).ToList(),
                polys,
                field.HeightAt,
                ToDocument(MeshToleranceMetres),
                ToDocument(MinEdgeMetres),
                MaxMeshVertices);

            // When the mesher gives no result, the outline still follows the field, vertex by
            // vertex, and the mesh is left null.
            if (res == null)
            {
                return SetHeights(outline, field);
            }

            mesh = new Mesh();
            // Double-precision vertices keep coordinates exact when the model lies far from the
            // origin, where single precision would round them.
            mesh.Vertices.UseDoublePrecisionVertices = true;
            for (int k = 0; k < res.X.Length; k++)
            {
                mesh.Vertices.Add(new Point3d(res.X[k], res.Y[k], res.Z[k]));
            }

            // Faces are read as index triples. Any trailing one or two indices that do not make a
            // full triangle are ignored.
            for (int k = 0; k + 2 < res.Triangles.Length; k += 3)
            {
                mesh.Faces.AddFace(res.Triangles[k], res.Triangles[k + 1], res.Triangles[k + 2]);
            }

            mesh.Normals.ComputeNormals();
            // Compact only renumbers the mesh itself. The outline below indexes the res arrays
            // directly, so it stays correct whatever Compact removes.
            mesh.Compact();

            // One extra slot holds the repeated first point that closes the polyline.
            var turned = new Polyline(res.Outline.Length + 1);
            foreach (int v in res.Outline)
            {
                turned.Add(new Point3d(res.X[v], res.Y[v], res.Z[v]));
            }
            // The boundary from res.Outline is open, so the first point is repeated to close it.
            turned.Add(turned[0]);
            return turned;
        }

        /// <summary>
        /// A copy of the outline with each vertex's Z taken from the field at
        /// its own (x,y).
        /// </summary>
        private static Polyline SetHeights(Polyline outline, SlopeField field)
        {
            var result = new Polyline(outline.Count);
            foreach (Point3d p in outline)
            {
                result.Add(new Point3d(p.X, p.Y, field.HeightAt(p.X, p.Y)));
            }

            return result;
        }

        // ------------------------------------------------------------------
        // Sloped ground
        // ------------------------------------------------------------------

        /// <summary>
        /// Bake the field onto a copy of the curve: each vertex of a polyline
        /// curve, otherwise each CONTROL POINT of its nurbs form, is raised to
        /// the field's height. Degree, weights and plan positions stay as they
        /// are.
        /// </summary>
        public static Curve ApplyHeightsToCurve(SurfaceSlope slope, Curve curve)
        {
            if (slope == null || curve == null)
            {
                return curve;
            }

            SlopeField field = slope.BuildField();
            if (!field.IsValid)
            {
                return curve;
            }

            Curve dup = curve.DuplicateCurve();
            // A PolylineCurve is raised vertex by vertex.
            if (dup is PolylineCurve polyOnly)
            {
                for (int k = 0; k < polyOnly.PointCount; k++)
                {
                    Point3d p = polyOnly.Point(k);
                    polyOnly.SetPoint(k, new Point3d(p.X, p.Y, field.HeightAt(p.X, p.Y)));
                }

                return polyOnly;
            }

            var nurbs = dup as NurbsCurve ?? dup.ToNurbsCurve();
            // When no nurbs form exists, the original curve is returned, not the duplicate.
            if (nurbs == null)
            {
                return curve;
            }

            for (int k = 0; k < nurbs.Points.Count; k++)
            {
                ControlPoint cp = nurbs.Points[k];
                Point3d p = cp.Location;
                // The weight is passed back in so that rational curves keep their shape in plan.
                nurbs.Points.SetPoint(k, new Point3d(p.X, p.Y, field.HeightAt(p.X, p.Y)), cp.Weight);
            }

            return nurbs;
        }

        /// <summary>
        /// True when every control point of the curve lies within
        /// <paramref name="tolerance"/> of the field's height, or when there is
        /// no valid slope or curve to compare.
        /// </summary>
        public static bool CurveMatchesSlope(SurfaceSlope slope, Curve curve, double tolerance)
        {
            SlopeField field = slope?.BuildField();
            if (field == null || !field.IsValid || curve == null)
            {
                // When there is nothing to compare, the curve counts as matching, so callers never
                // flag a missing slope as a mismatch.
                return true;
            }

            var nurbs = curve as NurbsCurve ?? curve.ToNurbsCurve();
            if (nurbs == null)
            {
                return true;
            }

            for (int k = 0; k < nurbs.Points.Count; k++)
            {
                Point3d loc = nurbs.Points[k].Location;
                // Only control points are tested. The curve between them can still leave the field
                // when the field is not planar.
                if (Math.Abs(loc.Z - field.HeightAt(loc.X, loc.Y)) > tolerance)
                {
                    return false;
                }
            }

            return true;
        }

        // ------------------------------------------------------------------
        // Fixtures
        // ------------------------------------------------------------------

        /// <summary>
        /// Carries a slope's arrows and ridges through a transform applied to
        /// the feature's geometry.
        /// </summary>
        public static void Transform(SurfaceSlope slope, Transform xform)
        {
            if (slope == null || !xform.IsValid)
            {
                return;
            }

            foreach (SlopeArrow a in slope.Arrows)
            {
                var tail = new Point3d(a.Tail.X, a.Tail.Y, a.Tail.Z);
                var head = new Point3d(a.Head.X, a.Head.Y, a.Tail.Z);
                tail.Transform(xform);
                head.Transform(xform);
                a.Tail = new SlopeVertex(tail.X, tail.Y, tail.Z);
                a.Head = new SlopeVertex(head.X, head.Y, head.Z);
            }

            foreach (SlopeRidge r in slope.Ridges)
            {
                // The ridge's elevation becomes the average transformed Z.
                double sum = 0;
                // Ridge points are kept flat with Z 0, and the ridge's single height lives in
                // Elevation. Each point is lifted to that elevation before the transform so that a
                // tilt or vertical move reaches the Z.
                for (int k = 0; k < r.Points.Count; k++)
                {
                    var p = new Point3d(r.Points[k].X, r.Points[k].Y, r.Elevation);
                    p.Transform(xform);
                    r.Points[k] = new SlopeVertex(p.X, p.Y, 0);
                    sum += p.Z;
                }

                if (r.Points.Count > 0)
                {
                    // A tilted ridge gets the mean height. For example, transformed Z values of 1,
                    // 2 and 6 give an elevation of 3. A ridge with no points keeps its old
                    // elevation.
                    r.Elevation = sum / r.Points.Count;
                }
            }
        }

        // ------------------------------------------------------------------
        // Ridge geometry
        // ------------------------------------------------------------------

        /// <summary>
        /// The feature's plan outline in XY, taken from its custom curve's
        /// polyline without the closing vertex.
        /// </summary>
        public static bool TryGetPlanOutline(FeatureBase feature, out List<double> xs, out List<double> ys)
        {
            xs = new List<double>();
            ys = new List<double>();

            Polyline p = feature?.CustomCurve?.CurvePolyline;
            if (p == null || p.Count < 3)
            {
                return false;
            }

            // A closed polyline repeats its first point at the end, so that copy is skipped.
            int n = p.IsClosed ? p.Count - 1 : p.Count;
            for (int k = 0; k < n; k++)
            {
                xs.Add(p[k].X);
                ys.Add(p[k].Y);
            }

            // A closed polyline of three points has only two distinct corners, so it fails here
            // even though the Count check above passed.
            return xs.Count >= 3;
        }

        /// <summary>
        /// Height at (<paramref name="x"/>, <paramref name="y"/>): the active
        /// slope's field if there is one, otherwise the height of the
        /// feature's outline at the nearest point of its edge.
        /// </summary>
        public static double CurrentHeightAt(FeatureBase feature, SurfaceSlope slope, double x, double y)
        {
            if (slope != null && slope.IsActive)
            {
                SlopeField field = slope.BuildField();
                if (field.IsValid)
                {
                    return field.HeightAt(x, y);
                }
            }

            Polyline p = feature?.Boundary?.BoundaryPolyline ?? feature?.CustomCurve?.CurvePolyline;
            // With no outline and no usable slope, the height falls back to 0.
            if (p == null || p.Count == 0)
            {
                return 0;
            }

            // A single point has no segment to project onto, so its own height is used.
            if (p.Count == 1)
            {
                return p[0].Z;
            }

            double best = double.MaxValue;
            double z = p[0].Z;
            // The nearest segment in plan wins. Its Z is interpolated at the projection parameter
            // u. For example, a.Z 1, b.Z 3 and u 0.25 give 1.5.
            for (int k = 0; k + 1 < p.Count; k++)
            {
                Point3d a = p[k];
                Point3d b = p[k + 1];
                SlopeGeometry.ClosestOnSegment(a.X, a.Y, b.X, b.Y, x, y, out double cx, out double cy, out double u);
                double d = (x - cx) * (x - cx) + (y - cy) * (y - cy);
                if (d < best)
                {
                    best = d;
                    z = a.Z + u * (b.Z - a.Z);
                }
            }

            return z;
        }

        /// <summary>
        /// Converts a slope mesh into a brep with coplanar faces merged, using
        /// the active document's tolerances. Null when that is not possible.
        /// </summary>
        public static Brep BakeBrep(Mesh mesh)
        {
            if (mesh == null || mesh.Faces.Count == 0)
            {
                return null;
            }

            try
            {
                Brep brep = Brep.CreateFromMesh(mesh, true);
                if (brep == null)
                {
                    return null;
                }

                RhinoDoc doc = RhinoDoc.ActiveDoc;
                // Without an active document, fixed fallbacks are used: 0.001 for distance and 1
                // degree for angle.
                double tolerance = doc?.ModelAbsoluteTolerance ?? 0.001;
                double angleTolerance = doc == null
                    ? RhinoMath.ToRadians(1.0)
                    : doc.ModelAngleToleranceRadians;
                brep.MergeCoplanarFaces(tolerance, angleTolerance);
                return brep;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
