using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using static Welrolor.Runtime;
using UI;
using static UI.Units;

namespace Welrolor {
    public partial class Geometry
    {
        #region BakeRefine

        public static int BakeRefineMaxIterations = 5;
        public static double BakeRefineToleranceMetres = 0.01;
        public static bool BakeRefineDebug = false;

        #endregion BakeRefine

        #region TrimSurfaceByCurves

        /// <summary>
        /// When set, <see cref="TrimSurfaceByCurves"/> and the boundary surface path write a line per
        /// curve to the Rhino command history - which splitting method fired, the pieces
        /// produced and how many are kept. Off by default.
        /// </summary>
        public static bool TrimDebug = false;

        // Split a surface by closed trimming curves, keeping either the pieces OUTSIDE every curve or
        // (keepInsidePiece = true) the region INSIDE them. Each curve splits by projection first and
        // by a wall cutter when projection fails (see SplitPatchByCurve).
        public static List<Brep> TrimSurfaceByCurves(Brep surface, List<Curve> trimmingCurves, bool keepInsidePiece = false)
        {
            List<Brep> finalSplitBreps = new List<Brep>();
            if (surface is null)
                return finalSplitBreps;

            if (trimmingCurves is null || trimmingCurves.Count == 0) {
                RhinoApp.WriteLine("Welrolor trim: called with 0 trimming curves - surface returned unchanged.");
                finalSplitBreps.Add(surface.DuplicateBrep());
                return finalSplitBreps;
            }

            // Tolerance off the document, not off the geometry.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? TessellationSagMetres;

            if (TrimDebug)
                RhinoApp.WriteLine($"Welrolor trim: {trimmingCurves.Count} curve(s), keepInside={keepInsidePiece}, tol={tol}");

            // Works on a copy so the caller's surface is never changed or disposed here.
            finalSplitBreps.Add(surface.DuplicateBrep());
            for (int k = 0; k < trimmingCurves.Count; k++) {
                Curve trimmingCurve = trimmingCurves[k];
                if (trimmingCurve is null)
                    continue;

                if (!trimmingCurve.IsClosed) {
                    RhinoApp.WriteLine($"Welrolor trim: curve[{k}] is open - skipped.");
                    AddFailedCurve(RhinoDoc.ActiveDoc, trimmingCurve, "open");
                    continue;
                }

                Polyline trimPoly = ToPolyline(trimmingCurve);
                // A closed polyline needs at least four vertices including the repeated start to
                // enclose any area.
                if (trimPoly is null || trimPoly.Count < 4) {
                    RhinoApp.WriteLine($"Welrolor trim: curve[{k}] degenerate - skipped.");
                    continue;
                }
                // KeepClassified is given a polyline that repeats its start point, so the ring is
                // closed explicitly here.
                if (!trimPoly.IsClosed)
                    trimPoly.Add(trimPoly[0]);

                List<Brep> stillOnHand = new List<Brep>();
                bool usedAnyCurve = false;

                // Every piece from earlier curves is split again, so later curves can cut pieces
                // left by earlier ones.
                foreach (Brep patch in finalSplitBreps) {
                    List<Brep> pieces = SplitPatchByCurve(patch, trimmingCurve, tol, out string method);
                    if (pieces is null) {
                        // A patch this curve cannot split is carried forward as is; only split
                        // patches are disposed.
                        stillOnHand.Add(patch); // this curve misses this patch - leave it intact
                        continue;
                    }

                    usedAnyCurve = true;
                    int keptHere = KeepClassified(pieces, trimPoly, keepInsidePiece, stillOnHand);
                    if (TrimDebug)
                        RhinoApp.WriteLine($"  curve[{k}]: split via {method} -> {pieces.Count} piece(s), kept {keptHere}");
                    // The patch is disposed once it has been replaced by its pieces, so
                    // finalSplitBreps must own every brep it holds.
                    patch.Dispose();
                }

                if (!usedAnyCurve) {
                    // Every method came up empty for this curve.
                    RhinoApp.WriteLine($"Welrolor trim: curve[{k}] failed to split anything (len={trimmingCurve.GetLength():F2}).");
                    AddFailedCurve(RhinoDoc.ActiveDoc, trimmingCurve, "nosplit");
                }

                // With keepInside, each curve keeps only what lies inside it, so several curves
                // give the region common to all of them rather than their union.
                finalSplitBreps = stillOnHand;
            }

            return finalSplitBreps;
        }

        /// <summary>
        /// Split one surface with one closed curve, trying PROJECT then WALL.
        /// Returns null when neither method splits the surface.
        /// </summary>
        /// <param name="method">Which method produced the split, for the trim debug output.</param>
        private static List<Brep> SplitPatchByCurve(Brep brep, Curve curve, double tol, out string method)
        {
            method = "none";

            // 1. PROJECT + SplitFaces - projection into the surface's own parameter space, split at
            // the document tolerance first and ten times looser second.
            List<Curve> cutters = ProjectCurveOntoBrep(brep, curve, tol);
            // The document tolerance is tried before the looser one, because a coarser split can
            // change which pieces come back.
            if (cutters.Count > 0) {
                // At a sharper tolerance first - coarsening changes which pieces a trim returns.
                foreach (double ptol in new[] { tol, tol * 10.0 }) {
                    List<Brep> byProjection = SplitFaces(brep, cutters, ptol);
                    if (byProjection is not null) {
                        method = ptol == tol ? "projection" : "projection-loose";
                        // Returned pieces do not depend on the cutters, so the cutters are
                        // disposed on every path.
                        foreach (Curve c in cutters) c.Dispose();
                        return byProjection;
                    }
                }
            }
            else if (TrimDebug) {
                RhinoApp.WriteLine("  projection produced no cutters");
            }
            foreach (Curve c in cutters) c.Dispose();

            // 2. WALL cutter built and split, for curves whose projection does not split the surface.
            using (Brep wall = ExtrudedWallForCurve(brep, curve, tol)) {
                if (wall is not null) {
                    Brep[] wallPieces = null;
                    try {
                        wallPieces = brep.Split(wall, tol);
                    } catch (System.Exception ex) {
                        if (TrimDebug)
                            RhinoApp.WriteLine("  wall split threw - " + ex.Message);
                    }
                    // A split that returns one piece did not cut the surface; that piece is
                    // disposed and the wall counts as a failure.
                    if (wallPieces is not null && wallPieces.Length > 1) {
                        method = "wall";
                        return new List<Brep>(wallPieces);
                    }
                    if (wallPieces is not null) {
                        foreach (Brep piece in wallPieces) piece.Dispose();
                    }
                }
                else if (TrimDebug) {
                    RhinoApp.WriteLine("  wall construction failed");
                }
            }
            return null;
        }

        #endregion TrimSurfaceByCurves

        #region Utilities

        private static double GetDeflationDistance()
        {
            // The distance is negative, so it is an inward offset: 1 centimetre converted into
            // document units.
            ConvertUnit(-0.01, Unit.Meter, DocumentUnit.Unit, out double distance);
            return distance;
        }

        /// <summary>
        /// Groups the given polylines by containment. Each polyline that is not contained in any other
        /// polyline becomes an <see cref="Geometry.PolylineGroup.OuterBoundary"/> of its own group; every polyline
        /// that is completely inside one of the outer boundaries is collected into that group's
        /// <see cref="Geometry.PolylineGroup.InnerBoundaries"/>.  Outer boundaries completely contained in another polyline
        /// (i.e. nested islands) end up in the inner boundaries of the group of the outermost containing polyline.
        /// </summary>
        /// <param name="polylines">The polylines to group.</param>
        public static List<PolylineGroup> GroupPolylinesByContainment(List<Polyline> polylines)
        {
            List<PolylineGroup> groups = new List<PolylineGroup>();
            if (polylines is null || polylines.Count == 0)
                return groups;

            int count = polylines.Count;

            // Per-polyline XY extents and absolute areas, computed once.
            BoundingBox[] boxes = new BoundingBox[count];
            double[] areas = new double[count];
            for (int i = 0; i < count; i++) {
                if (polylines[i] is null) {
                    boxes[i] = BoundingBox.Empty;
                    areas[i] = 0.0;
                    continue;
                }
                boxes[i] = polylines[i].BoundingBox;
                areas[i] = System.Math.Abs(GetPolygonArea(polylines[i]));
            }

            // Model tolerance for the XY box gate.
            double modelTol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? TessellationSagMetres;

            // assigned[i]: polyline i already belongs to a group.
            bool[] assigned = new bool[count];

            for (int i = 0; i < count; i++) {
                if (polylines[i] is null || assigned[i])
                    continue;

                // Not an outer boundary if SOME OTHER larger polyline contains it; stop at the first
                // containment found.
                bool isOuterBoundary = false;
                // Only strictly larger polylines can contain this one, so two polylines of equal
                // area never absorb each other. The cheap XY box check runs before the polygon
                // test.
                for (int j = 0; j < count && !isOuterBoundary; j++) {
                    if (j == i || polylines[j] is null || areas[j] <= areas[i])
                        continue;
                    if (!BoxContainsXY(boxes[j], boxes[i], modelTol))
                        continue;
                    isOuterBoundary = ClipperHelpers.GetPolygonRelationship(polylines[i], polylines[j])
                        == PolygonRelationship.Inside;
                }

                // The flag is true when this polyline lies INSIDE another, so such a polyline
                // starts no group of its own.
                if (isOuterBoundary)
                    continue;

                PolylineGroup group = new PolylineGroup { OuterBoundary = polylines[i] };
                assigned[i] = true;

                // Only smaller, still unassigned polylines are claimed. Groups form in input
                // order, so a nested polyline goes to the first enclosing outer boundary reached.
                for (int j = 0; j < count; j++) {
                    if (j == i || polylines[j] is null || assigned[j])
                        continue;
                    if (areas[j] >= areas[i])
                        continue;
                    if (!BoxContainsXY(boxes[i], boxes[j], modelTol))
                        continue;
                    if (ClipperHelpers.GetPolygonRelationship(polylines[j], polylines[i])
                        != PolygonRelationship.Inside)
                        continue;
                    group.InnerBoundaries.Add(polylines[j]);
                    assigned[j] = true;
                }

                groups.Add(group);
            }

            return groups;
        }

        /// <summary>
        /// XY-only containment test used by <see cref="GroupPolylinesByContainment"/>. An inner
        /// candidate may be at a completely different elevation to its container, so containment
        /// here is decided purely in the XY plane.
        /// </summary>
        private static bool BoxContainsXY(BoundingBox outer, BoundingBox inner, double tol) {
            // Z is ignored on purpose, so an outline at any elevation can still count as
            // contained.
            return inner.Min.X >= outer.Min.X - tol && inner.Max.X <= outer.Max.X + tol
                && inner.Min.Y >= outer.Min.Y - tol && inner.Max.Y <= outer.Max.Y + tol;
        }

        /// <summary>
        /// Checks whether <paramref name="innerPolyline"/> is completely contained within
        /// <paramref name="outerPolyline"/>: an XY box gate at model tolerance, then the polygon
        /// relationship test.
        /// </summary>
        public static bool IsCompletelyInside(Polyline innerPolyline, Polyline outerPolyline) {
            BoundingBox innerBox = innerPolyline.BoundingBox;
            BoundingBox outerBox = outerPolyline.BoundingBox;

            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? TessellationSagMetres;

            if (innerBox.Min.X < outerBox.Min.X - tol ||
                innerBox.Max.X > outerBox.Max.X + tol ||
                innerBox.Min.Y < outerBox.Min.Y - tol ||
                innerBox.Max.Y > outerBox.Max.Y + tol) {
                return false;
            }

            return ClipperHelpers.GetPolygonRelationship(innerPolyline, outerPolyline) == PolygonRelationship.Inside;
        }

        #endregion Utilities

        #region Surfaces

        /// <summary>
        /// Builds boundary-trimmed surfaces from a boundary polyline and a mesh.
        /// </summary>
        /// <param name="boundary">The outer boundary polyline.</param>
        /// <param name="mesh">The source mesh (terrain or similar).</param>
        /// <param name="cuttingBoundaries">
        /// Optional closed boundaries (e.g. the outer boundaries of shape regions such as buildings)
        /// that should be cut out of the surface. Overlapping cutting boundaries are merged by
        /// containment (via <see cref="GroupPolylinesByContainment"/>): the outer boundary of every
        /// group is burned from the surface, the inner boundaries of the group are baked back in
        /// on top of the cut.
        /// </param>
        /// <returns>
        /// A list of boundary-trimmed surfaces, or an empty list if the boundary/mesh combination
        /// could not be used.
        /// </returns>
        public static List<Brep> CreatePatchFromMesh(Polyline boundary, Mesh mesh, List<Polyline> cuttingBoundaries = null)
        {
            List<Brep> resultSurfaces = new List<Brep>();

            if (boundary is null || !boundary.IsClosed || mesh is null) {
                return resultSurfaces;
            }

            try {
                // The sample budget grows with the fidelity setting, never below 4000 points; the
                // mesh vertices are decimated by a fixed step to fit it.
                int fidelity = System.Math.Max(1, (int)Runtime.ShapeData.Fidelity.CurrentValue);
                // Points per axis are 12 times the fidelity, kept between 24 and 150; fidelity 5
                // gives 60, so the budget is max(4000, 60*60*2) = 7200 points.
                int perAxis = System.Math.Max(24, System.Math.Min(150, 12 * fidelity));
                int maxPoints = System.Math.Max(4000, perAxis * perAxis * 2);
                int vertexCount = mesh.Vertices.Count;
                // A ceiling division: 20000 vertices with a 7200 budget give step 3, so about 6667
                // points are sampled.
                int step = System.Math.Max(1, (vertexCount + maxPoints - 1) / maxPoints);

                List<Point3d> controlPoints = new List<Point3d>(System.Math.Min(vertexCount, maxPoints) + 1);

                for (int i = 0; i < vertexCount; i += step) {
                    controlPoints.Add(new Point3d(mesh.Vertices[i]));
                }

                PerfProbe.Count("  patch control points", controlPoints.Count);

                Brep patch = PerfProbe.Time("  CreateSimplePatch (terrain)", () => CreateSimplePatch(boundary, controlPoints));
                if (patch == null) {
                    return resultSurfaces;
                }

                if (cuttingBoundaries == null || cuttingBoundaries.Count == 0) {
                    resultSurfaces.Add(patch);
                    return resultSurfaces;
                }

                List<PolylineGroup> groups = GroupPolylinesByContainment(cuttingBoundaries);
                List<Curve> outerCuttingCurves = groups.Select(g => (Curve)g.OuterBoundary.ToNurbsCurve()).ToList();
                List<Brep> trimmed = PerfProbe.Time("  TrimSurfaceByCurves (terrain)", () => TrimSurfaceByCurves(patch, outerCuttingCurves));
                // TrimSurfaceByCurves works on a copy, so the original patch is released here.
                patch?.Dispose(); // TrimSurfaceByCurves works on a copy of its input.

                foreach (PolylineGroup group in groups) {
                    if (group.InnerBoundaries.Count <= 0)
                        continue;

                    // Sample heights only near the outer boundary so the inner patch stays lean.
                    BoundingBox groupBox = group.OuterBoundary.BoundingBox;
                    // Each group's outer boundary is rebuilt from nearby samples only, and its
                    // inner boundaries are kept from it with keepInside, baking islands back in on
                    // top of the cut.
                    List<Point3d> innerPointsToSample = FilterPointsToBoxXY(controlPoints, groupBox);

                    Brep innerPatch = CreateSimplePatch(group.OuterBoundary, innerPointsToSample);
                    if (innerPatch == null) {
                        continue;
                    }

                    List<Curve> innerCuttingCurves = group.InnerBoundaries.Select(p => (Curve)p.ToNurbsCurve()).ToList();
                    List<Brep> innerTrimmed = new List<Brep>();
                    foreach (Curve innerCurve in innerCuttingCurves)
                        innerTrimmed.AddRange(TrimSurfaceByCurves(innerPatch, new List<Curve> { innerCurve }, true));

                    resultSurfaces.AddRange(innerTrimmed);

                    innerPatch?.Dispose();
                }

                resultSurfaces.AddRange(trimmed);

                // Safety net: if every surface failed, fall back to an untrimmed patch so the
                // caller always has something baked.
                if (resultSurfaces.Count == 0) {
                    // This fallback may itself add a null when the patch cannot be rebuilt.
                    resultSurfaces.Add(CreateSimplePatch(boundary, controlPoints));
                }

                return resultSurfaces;
            }
            catch (System.Exception) {
                return resultSurfaces;
            }
        }

        /// <summary>
        /// Returns the subset of <paramref name="points"/> whose XY falls inside <paramref name="box"/>
        /// extended by 10% of its larger horizontal extent. Falls back to the full set if the subset is
        /// empty. Used to keep inner-boundary patches lean so they triangulate reliably.
        /// </summary>
        private static List<Point3d> FilterPointsToBoxXY(List<Point3d> points, BoundingBox box) {
            if (points is null || points.Count == 0 || !box.IsValid) {
                return points;
            }

            double span = System.Math.Max(box.Diagonal.X, box.Diagonal.Y);
            // The pad is 10% of the larger XY extent; a 200 by 50 box grows by 20 on each side.
            double pad = span * 0.1;

            double minX = box.Min.X - pad;
            double maxX = box.Max.X + pad;
            double minY = box.Min.Y - pad;
            double maxY = box.Max.Y + pad;

            List<Point3d> filtered = new List<Point3d>();

            foreach (Point3d p in points) {
                if (p.X >= minX && p.X <= maxX && p.Y >= minY && p.Y <= maxY) {
                    filtered.Add(p);
                }
            }

            // An empty filter result falls back to every point, so the patch always has samples.
            return filtered.Count > 0 ? filtered : points;
        }
        #endregion Surfaces

        /// <summary>
        /// Builds one boundary-trimmed patch surface from a parent boundary's polyline.
        /// </summary>
        /// <param name="boundary">
        /// The boundary to build the patch from. Its <see cref="Boundary.ParentFeatureBase"/> must be a
        /// <see cref="WelrolorPath"/>.
        /// </param>
        /// <param name="trimPolylines">
        /// Optional closed polylines to trim the surface with. Null entries and those not inside
        /// <see cref="Boundary.BoundaryPolyline"/> are skipped.
        /// </param>
        /// <param name="keepInsidePiece">
        /// When <paramref name="trimPolylines"/> is supplied, keep the surface piece inside
        /// them rather than outside them. Ignored otherwise.
        /// </param>
        /// <returns>The trimmed surface pieces, or an empty list if processing failed.</returns>
        public static List<Brep> CreatePatchSurfaceFromBoundary(Boundary boundary, List<Polyline> trimPolylines, bool keepInsidePiece = false)
        {
            List<Brep> resultBreps = new List<Brep>();

            WelrolorPath path = boundary.ParentFeatureBase as WelrolorPath;
            // The flag is true when the path curve IS closed, so the branch below (no "!") handles
            // closed curves and the else branch handles open ones.
            bool isOpenCurve = path.CustomCurve.CurveGeometry.IsClosed;

            List<Point3d> inflatePoints = new List<Point3d>();
            double outerInflate = 0;
            if (!isOpenCurve) {
                Polyline baseCurvePolyline;

                baseCurvePolyline = path.CustomCurve.CurvePolyline;

                // Half the path offset, negated, so the inflate value is inward; with an offset of
                // 4 this gives -2.
                outerInflate = path.Offset.Offset.CurrentValue / -2;

                inflatePoints = baseCurvePolyline.ToList();
            }
            else {
                // The middle vertex of the boundary polyline stands in for its centre; the inflate
                // distances below are a quarter and an eighth of its distance from the first
                // vertex, negated.
                int boundaryCenterIndex = boundary.BoundaryPolyline.Count / 2;
                Point3d boundaryCenterPoint = boundary.BoundaryPolyline[boundaryCenterIndex];
                double distanceBetweenCenterAndCorner = boundary.BoundaryPolyline[0].DistanceTo(boundaryCenterPoint);
                outerInflate = distanceBetweenCenterAndCorner / -4;
                // Two inward offsets of the path polyline give the patch height samples at two
                // distances from the path; each offset that fails simply adds no points.
                if (ClipperHelpers.InflatePolyline(path.CustomCurve.CurvePolyline, outerInflate, path.JoinType, path.EndType, out BoundaryPoint[] firstIrregularOffsetPolyline)) {
                    Polyline farPolyline = GetPolylineFromBoundaryPointsArray(new[] { firstIrregularOffsetPolyline })[0];
                    inflatePoints.AddRange(farPolyline.ToArray());
                }

                double innerInflate = distanceBetweenCenterAndCorner / -8;
                if (ClipperHelpers.InflatePolyline(path.CustomCurve.CurvePolyline, innerInflate, path.JoinType, path.EndType, out BoundaryPoint[] secondIrregularOffsetPolyline)) {
                    Polyline nearPolyline = GetPolylineFromBoundaryPointsArray(new[] { secondIrregularOffsetPolyline })[0];
                    inflatePoints.AddRange(nearPolyline.ToArray());
                }
            }

            Brep firstBoundaryPatch = CreateSimplePatch(boundary.BoundaryPolyline, inflatePoints);

            if (firstBoundaryPatch is null || !firstBoundaryPatch.IsValid) {
                RhinoApp.WriteLine("Welrolor boundary: CreateSimplePatch returned no surface.");
                firstBoundaryPatch?.Dispose();
                return resultBreps;
            }

            // Without trim polylines the patch is returned whole.
            if (trimPolylines is null || trimPolylines.Count == 0) {
                resultBreps.Add(firstBoundaryPatch);
                return resultBreps;
            }

            double modelTol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? TessellationSagMetres;
            // Trim polylines may reach ten times the model tolerance past the boundary and still
            // count as inside.
            double insideTol = modelTol * 10.0;
            ConvertUnit(0.05, Unit.Meter, DocumentUnit.Unit, out double trimReduceMin);
            ConvertUnit(0.5, Unit.Meter, DocumentUnit.Unit, out double trimReduceMax);
            // The segment-reduce tolerance is the preset minimum edge, clamped to 0.05 to 0.5
            // metres in document units.
            double trimReduceTolerance = System.Math.Max(trimReduceMin, System.Math.Min(Runtime.Presets._polylineMinEdge, trimReduceMax));

            List<Curve> trimCurves = new List<Curve>();
            int rejectedCurves = 0;

            foreach (Polyline input in trimPolylines) {
                if (input is null)
                    continue;

                if (!IsPolylineInsideXY(input, boundary.BoundaryPolyline, insideTol)) {
                    rejectedCurves++;
                    continue;
                }

                Polyline reduced = input.Duplicate();
                // Reduction runs on a duplicate so the caller's polylines are left unchanged.
                reduced.ReduceSegments(trimReduceTolerance);

                NurbsCurve nurbs = reduced.ToNurbsCurve();
                if (nurbs != null && nurbs.IsClosed)
                    trimCurves.Add(nurbs);
            }

            if (trimCurves.Count == 0) {
                // If no trim curve can be used the whole patch is returned instead of nothing.
                RhinoApp.WriteLine($"Welrolor boundary: no usable trim curves ({trimPolylines.Count} supplied, {rejectedCurves} outside boundary) - surface baked whole.");
                resultBreps.Add(firstBoundaryPatch);
                return resultBreps;
            }

            if (TrimDebug)
                RhinoApp.WriteLine($"Welrolor boundary: sending {trimCurves.Count} curve(s) to trim (keepInside={keepInsidePiece}).");
            List<Brep> trimmed = TrimSurfaceByCurves(firstBoundaryPatch, trimCurves, keepInsidePiece);

            firstBoundaryPatch.Dispose();

            if (trimmed.Count == 0) {
                RhinoApp.WriteLine("Welrolor boundary: trim removed everything - check keepInsidePiece.");
                return resultBreps;
            }

            resultBreps.AddRange(trimmed);

            return resultBreps;
        }

        // Untrimmed patch surface for a boundary, or null when none could be built.
        public static Brep CreatePatchSurfaceFromBoundary(Boundary boundary) {
            // keepInsidePiece is ignored when there are no trim polylines; only the first piece is
            // returned.
            List<Brep> result = CreatePatchSurfaceFromBoundary(boundary, null, true);
            return result.Count > 0 ? result[0] : null;
        }

        #region Refine data

        /// <summary>
        /// Maps curve parameters to arc-length fractions and back, from a sampled length table.
        /// </summary>
        public sealed class ArcLengthTable
        {
            private readonly double[] _t;
            private readonly double[] _s;

            public double Length { get; private set; }

            public Interval Domain { get; private set; }

            /// <summary>
            /// A table needs at least two samples and a length above a tiny floor, so FractionAt
            /// never divides by a near-zero Length.
            /// </summary>
            public bool IsValid => _t is not null && _t.Length > 1 && Length > 2.3283064365386963e-10;

            public ArcLengthTable(Curve curve) : this(curve, 0) {
            }

            public ArcLengthTable(Curve curve, int subdivisionsPerSpan)
            {
                if (curve is null)
                    return;

                Domain = curve.Domain;

                double[] spanParameters = SpanVector(curve);
                if (spanParameters is null || spanParameters.Length < 2)
                    spanParameters = new[] { Domain.T0, Domain.T1 };

                int spanCount = spanParameters.Length - 1;

                // Fewer samples per span on curves with many spans.
                if (subdivisionsPerSpan <= 0) {
                    if (spanCount > 2000)
                        subdivisionsPerSpan = 1;
                    else if (spanCount > 500)
                        subdivisionsPerSpan = 2;
                    else
                        subdivisionsPerSpan = 8;
                }

                // Samples run from each span start at even steps; the last span end is appended
                // once after the loop so shared span ends are not sampled twice. Spans whose end
                // is not after their start are skipped.
                List<double> samples = new List<double>(spanCount * subdivisionsPerSpan + 1);
                for (int span = 0; span < spanCount; span++) {
                    double start = spanParameters[span];
                    double end = spanParameters[span + 1];
                    if (end <= start)
                        continue;
                    for (int k = 0; k < subdivisionsPerSpan; k++)
                        samples.Add(start + (end - start) * k / subdivisionsPerSpan);
                }
                samples.Add(spanParameters[spanParameters.Length - 1]);

                if (samples.Count < 2)
                    return;

                _t = samples.ToArray();
                _s = new double[_t.Length];

                // _s[k] is the chord length summed up to sample k, with _s[0] = 0; Length is the
                // last entry, so it is a chord approximation that never exceeds the true arc
                // length.
                Point3d previous = curve.PointAt(_t[0]);
                for (int k = 1; k < _t.Length; k++) {
                    Point3d current = curve.PointAt(_t[k]);
                    _s[k] = _s[k - 1] + previous.DistanceTo(current);
                    previous = current;
                }

                Length = _s[_s.Length - 1];
            }

            public double FractionAt(double parameter)
            {
                if (!IsValid || parameter <= _t[0])
                    return 0.0;
                if (parameter >= _t[_t.Length - 1])
                    return 1.0;

                // The parameter lies strictly between _t[0] and the last sample here, so lower + 1
                // is always a valid index.
                int lower = LowerIndex(_t, parameter);
                int upper = lower + 1;
                double width = _t[upper] - _t[lower];
                // Linear interpolation inside one sample interval; e.g. halfway between samples at
                // lengths 2 and 4 gives 3.
                double local = width > 0.0 ? (parameter - _t[lower]) / width : 0.0;
                double length = _s[lower] + (_s[upper] - _s[lower]) * local;
                return length / Length;
            }

            public double ParameterAt(double fraction)
            {
                if (!IsValid)
                    return Domain.T0;
                if (fraction <= 0.0)
                    return _t[0];
                if (fraction >= 1.0)
                    return _t[_t.Length - 1];

                double target = fraction * Length;
                // _s is non-decreasing, so the same search works on lengths; a zero-width interval
                // from repeated points returns its lower parameter.
                int lower = LowerIndex(_s, target);
                int upper = lower + 1;
                double width = _s[upper] - _s[lower];
                double local = width > 0.0 ? (target - _s[lower]) / width : 0.0;
                return _t[lower] + (_t[upper] - _t[lower]) * local;
            }

            // Binary search for the last index whose value is not above the target.
            private static int LowerIndex(double[] values, double target)
            {
                int low = 0;
                int high = values.Length - 1;
                // Keeps values[low] <= target < values[high] for targets inside the range; stops
                // when the two indices are adjacent.
                while (high - low > 1) {
                    int middle = (low + high) / 2;
                    if (values[middle] <= target)
                        low = middle;
                    else
                        high = middle;
                }
                return low;
            }
        }

        private sealed class RefineLoop
        {
            public Polyline Points;
            public int[] SplitId;

            public int SegmentCount => Points.Count - 1;

            public RefineLoop(Polyline closed, int[] splitId)
            {
                Points = closed;
                // One split id per segment: a closed polyline of n points has n - 1 segments, so 5
                // points give 4 ids.
                SplitId = splitId ?? new int[System.Math.Max(0, closed.Count - 1)];
            }

            public void Orient(bool counterClockwise)
            {
                double area = RefineAreaXY(Points);
                // A zero-area loop has no orientation and is left as is. SplitId is reversed with
                // the points so each split id stays with its own segment.
                if (area == 0.0 || (area > 0.0) == counterClockwise)
                    return;
                Points.Reverse();
                System.Array.Reverse(SplitId);
            }
        }

        private sealed class RefineRegion
        {
            public RefineLoop Outer;
            public int Depth;
            public List<RefineLoop> Holes = new List<RefineLoop>();
            public List<Polyline> TrimOnly = new List<Polyline>();
            public bool Splittable = true;
        }

        private sealed class RefineJob
        {
            public string Label;
            public List<Point3d> ControlPoints;
            public MeshHeightSampler Reference;
            public double SurfacePull;
            public Func<string, bool> Report;
            public bool Cancelled;
            public int Splits;
            public double InitialMax;
            public double FinalMax;
            public int Pieces;
            public double Flexibility = 10.0;
            public int NextSplitId = 1;
            public List<Polyline> SplitLines = new List<Polyline>();
        }

        private sealed class RefineGapSample
        {
            public int Loop;
            public Point3d Point;
            public Vector3d Tangent;
            public double Weight;
            public double Deviation;
        }

        private sealed class RefineGapReport
        {
            public double Max;
            public double Excess;
            public double ExcessOnParent;
            public double MaxOnNewSplit;
            public List<List<RefineGapSample>> PerLoop = new List<List<RefineGapSample>>();
        }

        private sealed class RefineNode
        {
            public RefineRegion Region;
            public List<Brep> Breps;
            public RefineGapReport Report;
        }

        private sealed class RefineSplitCandidate
        {
            public Point3d Point;
            public Vector3d Tangent;
            public double Score;
        }

        private sealed class RefineSplitOption
        {
            public List<RefineRegion> Parts;
            public List<Polyline> Lines;
            public int SplitId;
            public double Deviation;
            public double Balance;
        }

        private sealed class RefineCrossing
        {
            public int Id;
            public int Loop;
            public double Key;
            public double T;
            public Point3d Point;
            public int Partner = -1;
            public int Pair = -1;
        }

        private sealed class RefineArc
        {
            public int Start;
            public int End;
            public List<Point3d> Points = new List<Point3d>();
            public List<int> SplitIds = new List<int>();
        }

        #endregion Refine data

        // Height of a mesh under an XY location; where faces overlap, the highest one wins.
        public sealed class MeshHeightSampler
        {
            private readonly Mesh _mesh;
            private readonly RTree _tree;
            private readonly double _zMin;
            private readonly double _zMax;
            private readonly double _pad;
            private readonly List<int> _candidates = new List<int>();
            private readonly EventHandler<RTreeEventArgs> _collect;

            public bool IsValid => _tree is not null;

            public MeshHeightSampler(Mesh mesh)
            {
                _collect = (s, e) => { _candidates.Add(e.Id); };
                _mesh = mesh;
                // With no faces, vertices or a valid box the tree stays null, so IsValid is false
                // and every lookup fails.
                if (mesh is null || mesh.Faces.Count == 0 || mesh.Vertices.Count == 0)
                    return;
                BoundingBox bbox = mesh.GetBoundingBox(false);
                if (!bbox.IsValid)
                    return;

                // The search box spans the whole mesh height plus a margin, so every face whose XY
                // footprint covers the point is collected whatever its height. The span floor of 1
                // keeps a flat or tiny mesh searchable.
                double span = System.Math.Max(bbox.Diagonal.Length, 1.0);
                _zMin = bbox.Min.Z - span;
                _zMax = bbox.Max.Z + span;
                // A small XY pad keeps points on a face edge from missing both neighbouring faces.
                _pad = System.Math.Max(span * 1e-7, 2.3283064365386963e-10);
                _tree = RTree.CreateMeshFaceTree(mesh);
            }

            public bool TryHeightAt(double x, double y, out double z)
            {
                z = 0.0;
                if (_tree is null)
                    return false;

                // _candidates and _collect are shared fields, so one sampler must not be used from
                // several threads at once.
                _candidates.Clear();
                BoundingBox search = new BoundingBox(x - _pad, y - _pad, _zMin, x + _pad, y + _pad, _zMax);
                _tree.Search(search, _collect);
                if (_candidates.Count == 0)
                    return false;

                bool found = false;
                double best = 0.0;

                for (int c = 0; c < _candidates.Count; c++) {
                    MeshFace face = _mesh.Faces[_candidates[c]];
                    Point3f a = _mesh.Vertices[face.A];
                    Point3f b = _mesh.Vertices[face.B];
                    Point3f d = _mesh.Vertices[face.C];

                    if (TryTriangleHeight(a, b, d, x, y, out double h)) {
                        // Overlapping faces are resolved by taking the highest height.
                        if (!found || h > best) { best = h; found = true; }
                    }

                    // A quad is split along A-C into triangles ABC and ACD; the names a, d, e hold
                    // vertices A, C and D.
                    if (face.IsQuad) {
                        Point3f e = _mesh.Vertices[face.D];
                        if (TryTriangleHeight(a, d, e, x, y, out h)) {
                            if (!found || h > best) { best = h; found = true; }
                        }
                    }
                }

                z = best;
                return found;
            }

            public Point3d Drop(Point3d p)
            {
                // Where no face covers the point it is returned unchanged, not dropped to zero.
                return TryHeightAt(p.X, p.Y, out double z) ? new Point3d(p.X, p.Y, z) : p;
            }

            private static bool TryTriangleHeight(Point3f a, Point3f b, Point3f c, double x, double y, out double z)
            {
                // Barycentric coordinates of (x, y) w.r.t. the XY projection.
                z = 0.0;

                double ax = a.X; double ay = a.Y;
                double bx = b.X; double by = b.Y;
                double cx = c.X; double cy = c.Y;

                // A zero denominator means a triangle degenerate in XY, such as a vertical face,
                // which cannot give a height.
                double denom = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
                if (System.Math.Abs(denom) < 1e-12)
                    return false;

                double u = ((by - cy) * (x - cx) + (cx - bx) * (y - cy)) / denom;
                double v = ((cy - ay) * (x - cx) + (ax - cx) * (y - cy)) / denom;
                double w = 1.0 - u - v;

                // A small negative tolerance counts points exactly on an edge or vertex as inside.
                if (u < -1e-9 || v < -1e-9 || w < -1e-9)
                    return false;

                z = u * a.Z + v * b.Z + w * c.Z;
                return true;
            }
        }
    }
}
