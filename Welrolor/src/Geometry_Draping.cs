/*
 * Builds draped geometry from closed bottom and top polylines, either as meshes or as trimmed
 * NURBS patches. Both builders group the bottom polylines by containment. For each group they
 * build one piece over the outer boundary, cut by the group's inner boundaries and the top
 * polylines inside it, and separate pieces for holes, islands or nested tops. Control points are
 * looked up by a bottom polyline's index in bottomPolylines, so controlPointsGroup has to run
 * parallel to that list. An exception in one group is logged and the loop moves on to the next
 * group. The XY helpers classify points and polylines against closed boundaries by ray casting and
 * ignore Z.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino;
using System.Linq;

namespace Welrolor
{
    public partial class Geometry
    {
        // ---------------------------------------------------------------
        // Draping: one mesh per bottom polyline group. The outer boundary
        // is meshed with its inner boundaries and the contained top
        // polylines as cut curves; the holes of those top polylines and
        // the islands inside inner boundaries get meshes of their own.
        // ---------------------------------------------------------------
        public static List<Mesh> CreateDrapingMesh(
            List<Polyline> topPolylines,
            List<Polyline> bottomPolylines,
            List<List<Point3d>> controlPointsGroup)
        {
            var result = new List<Mesh>();
            // With no bottom polylines there is nothing to drape, so an empty list is returned at
            // once.
            if (bottomPolylines == null || bottomPolylines.Count == 0) return result;

            // Each group pairs one outer boundary with the inner boundaries it contains, and the
            // loop builds all output for one group before moving to the next.
            var groups = GroupPolylinesByContainment(bottomPolylines);
            foreach (var group in groups)
            {
                // The try covers the whole group, so an exception drops only what that group had
                // not yet produced; meshes it already added to result stay there.
                try
                {
                    var outer = group.OuterBoundary;
                    var inners = group.InnerBoundaries;

                    // Segment reduction below changes only this copy, and outer itself is left
                    // unchanged for the IndexOf lookup further down.
                    var boundary = outer.Duplicate();
                    if (!boundary.IsClosed) continue;

                    // Only closed top polylines fully inside the outer boundary are kept, and they
                    // are grouped by containment again. A top polyline lying inside another one
                    // therefore becomes a hole of that group instead of a separate cut curve.
                    var containedTops = GroupPolylinesByContainment(topPolylines
                        .Where(topPoly => IsCompletelyInside(topPoly, outer))
                        .Where(topPoly => topPoly.IsClosed)
                        .ToList());

                    var topOuterCurves = containedTops
                        .Select(g => g.OuterBoundary)
                        .Select(x => x.Duplicate())
                        .Select(x => x.ToPolylineCurve())
                        .ToList();
                    // These holes are not passed as cut curves; each one is meshed on its own in
                    // the loop below.
                    var topHoles = containedTops
                        .SelectMany(g => g.InnerBoundaries)
                        .ToList();

                    // Cut curves: the simplified inner boundaries, then the
                    // outer boundaries of the contained top polylines.
                    var boundaryCurves = new List<PolylineCurve>();
                    boundaryCurves.AddRange(inners.Select(p =>
                    {
                        var reduced = p.Duplicate();
                        // Inner boundaries are reduced with only the preset minimum edge, while
                        // the outer boundary later uses the larger of that value and the converted
                        // 0.021 m threshold.
                        reduced.ReduceSegments(Runtime.Presets._polylineMinEdge);
                        return reduced.ToPolylineCurve();
                    }));
                    boundaryCurves.AddRange(topOuterCurves);

                    // IndexOf matches by identity, so an outer that is not the same object as its
                    // entry gives -1 and the group is meshed without control points.
                    int outerIndex = bottomPolylines.IndexOf(outer);
                    List<Point3d> controlPoints = null;
                    if (controlPointsGroup != null
                        && outerIndex >= 0
                        && outerIndex < controlPointsGroup.Count)
                    {
                        controlPoints = controlPointsGroup[outerIndex];
                    }

                    // ------------------- Build mesh -------------------
                    double drapeReduceThreshold;
                    // For example, in a millimetre document this gives 21, and with a preset
                    // minimum edge of 5 the boundary is reduced with a tolerance of 21.
                    UI.Units.ConvertUnit(0.021, UI.Unit.Meter,
                        Runtime.DocumentUnit.Unit, out drapeReduceThreshold);
                    boundary.ReduceSegments(
                        Math.Max(drapeReduceThreshold, Runtime.Presets._polylineMinEdge));
                    // The integer argument is Fidelity times 5, capped at 25: Fidelity 3 gives 15,
                    // and Fidelity 5 or more gives 25. The cast truncates a fractional Fidelity
                    // before the multiplication.
                    var mesh = CreateMeshPatchGated(
                        boundary, 0.01, boundaryCurves, controlPoints,
                        Math.Min(25, (int)Runtime.ShapeData.Fidelity.CurrentValue * 5),
                        "draping mesh");

                    if (mesh != null && mesh.IsValid)
                    {
                        // Quads are split before the count check, so
                        // MaxFacesBeforeDrapingSubdivide is compared against triangle faces;
                        // meshes above that limit are not subdivided.
                        mesh.Faces.ConvertQuadsToTriangles();
                        if (mesh.Faces.Count <= MaxFacesBeforeDrapingSubdivide)
                            mesh.Subdivide();
                        mesh.Compact();
                        result.Add(mesh);
                    }

                    // Holes of the contained top polylines.
                    foreach (var inner in topHoles)
                    {
                        if (!inner.IsClosed) continue;

                        // Each hole is meshed with no cut curves and no control points, then goes
                        // through the same triangulate, conditional subdivide and compact steps as
                        // the main mesh.
                        var hole = CreateMeshPatchGated(
                            inner, 0.1, null, null,
                            Math.Min(25, (int)Runtime.ShapeData.Fidelity.CurrentValue * 5),
                            "draping hole");
                        if (hole != null && hole.IsValid)
                        {
                            hole.Faces.ConvertQuadsToTriangles();
                            if (hole.Faces.Count <= MaxFacesBeforeDrapingSubdivide)
                                hole.Subdivide();
                            hole.Compact();
                            result.Add(hole);
                        }
                    }

                    // "Islands": inner boundaries of this group, cut by the top
                    // polylines inside them. Matched by identity against
                    // bottomPolylines so control points stay tied to the right
                    // bottom polyline.
                    foreach (var innerBottom in inners)
                    {
                        if (!innerBottom.IsClosed) continue;

                        // Unlike containedTops, these tops are not grouped by containment. The
                        // closed check runs on the converted curve, and duplicating first leaves
                        // the caller's polylines untouched.
                        var islandTops = topPolylines
                            .Where(topPoly => IsCompletelyInside(topPoly, innerBottom))
                            .Select(x => x.Duplicate())
                            .Select(x => x.ToPolylineCurve())
                            .Where(c => c.IsClosed)
                            .ToList();

                        int innerBottomIndex = bottomPolylines.IndexOf(innerBottom);
                        List<Point3d> innerControlPoints = null;
                        if (controlPointsGroup != null
                            && innerBottomIndex >= 0
                            && innerBottomIndex < controlPointsGroup.Count)
                        {
                            innerControlPoints = controlPointsGroup[innerBottomIndex];
                        }

                        // Island meshes are added as they come back, without the triangulation,
                        // subdivision and compaction used for the main mesh and the holes.
                        var islandMesh = CreateMeshPatchGated(
                            innerBottom, 0.1, islandTops, innerControlPoints,
                            Math.Min(25, (int)Runtime.ShapeData.Fidelity.CurrentValue * 5),
                            "draping island");
                        if (islandMesh != null && islandMesh.IsValid)
                        {
                            result.Add(islandMesh);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged; the group's remaining output is lost
                    // and the next group is processed.
                    RhinoApp.WriteLine("Welrolor: draping mesh group failed - " + ex.Message);
                }
            }

            return result;
        }

        // Keep points that fall outside every closed boundary.
        public static List<Point3d> FilterPointsOutsideBoundaries(
            Point3d[] points,
            List<Polyline> boundaries)
        {
            // With no boundaries every point is kept, returned as a new list.
            if (boundaries == null || boundaries.Count == 0)
                return points.ToList();

            var polygons = new List<Polyline>();
            var bboxes = new List<BoundingBox>();
            foreach (var boundary in boundaries)
            {
                // A closed polygon needs at least 4 vertices (three corners plus the repeated
                // start), so open or degenerate boundaries are left out of the test.
                if (boundary == null || !boundary.IsClosed || boundary.Count < 4) continue;
                polygons.Add(boundary);
                bboxes.Add(boundary.BoundingBox);
            }

            var kept = new List<Point3d>(points.Length);
            // If every boundary was rejected, nothing can contain a point, so all points are kept.
            if (polygons.Count == 0)
            {
                kept.AddRange(points);
                return kept;
            }

            foreach (var p in points)
            {
                bool inside = false;
                for (int i = 0; i < polygons.Count; i++)
                {
                    var bb = bboxes[i];
                    // The cheap bounding-box check skips the ray cast; for example, a point at X =
                    // 10 is skipped for a box spanning X 0 to 8. Z is never compared.
                    if (p.X < bb.Min.X || p.X > bb.Max.X) continue;
                    if (p.Y < bb.Min.Y || p.Y > bb.Max.Y) continue;
                    if (IsPointInsidePolylineXY(polygons[i], p.X, p.Y))
                    {
                        inside = true;
                        break;
                    }
                }
                // A point is kept only if no polygon claimed it. A point exactly on an edge can
                // fall either way, since the ray test uses no tolerance.
                if (!inside) kept.Add(p);
            }

            return kept;
        }

        // Ray-casting point-in-polygon on X and Y only.
        private static bool IsPointInsidePolylineXY(Polyline polyline, double x, double y)
        {
            // Counts how many edges a ray from (x, y) toward +X crosses; each crossing flips
            // inside, so an odd count means inside.
            bool inside = false;
            // Edges run from vertex i to i+1 for i up to Count-2, so the closing edge is only
            // present when the last vertex repeats the first, as in a closed polyline.
            int j = polyline.Count - 1;
            for (int i = 0; i < j; i++)
            {
                double yi = polyline[i].Y;
                double yj = polyline[i + 1].Y;
                // Strict > on both ends means a horizontal edge (yi == yj) never passes, so the
                // division below cannot be by zero. A vertex exactly at height y counts for only
                // one of its two edges, so it is not counted twice.
                if ((yi > y) != (yj > y))
                {
                    double xi = polyline[i].X;
                    double xj = polyline[i + 1].X;
                    // Example: edge (0,0) to (4,4) and y = 1 give xIntersect = 0 + 1/4 * 4 = 1, so
                    // a point at x = 0.5 lies left of the crossing and flips inside.
                    double xIntersect = xi + (y - yi) / (yj - yi) * (xj - xi);
                    if (x < xIntersect) inside = !inside;
                }
            }
            return inside;
        }

        // ---------------------------------------------------------------
        // Draping: NURBS surface trim. One patch is built over the outer
        // boundary of each group, trimmed to that boundary and cut by the
        // inner boundaries and the top polylines inside it. Inner
        // boundaries and nested top polylines get patches of their own.
        // ---------------------------------------------------------------
        public static List<Brep> CreateDrapingNurbsPatch(
            List<Polyline> topPolylines,
            List<Polyline> bottomPolylines,
            List<List<Point3d>> controlPointsGroup)
        {
            var result = new List<Brep>();
            // With no bottom polylines there are no groups, so an empty list is returned.
            if (bottomPolylines == null || bottomPolylines.Count == 0) return result;

            var groups = GroupPolylinesByContainment(bottomPolylines);
            foreach (var group in groups)
            {
                try
                {
                    var outer = group.OuterBoundary;
                    var boundary = outer.Duplicate();

                    // Segment reduction threshold: the preset minimum edge,
                    // clamped between 5 cm and 50 cm.
                    double drapingSnapThreshold;
                    // Example in millimetres: snap 50 and clamp 500. A preset of 20 gives 50, 200
                    // stays 200, and 800 gives 500.
                    UI.Units.ConvertUnit(0.05, UI.Unit.Meter,
                        Runtime.DocumentUnit.Unit, out drapingSnapThreshold);
                    double drapingUpperClamp;
                    UI.Units.ConvertUnit(0.5, UI.Unit.Meter,
                        Runtime.DocumentUnit.Unit, out drapingUpperClamp);
                    double drapingThreshold = Runtime.Presets._polylineMinEdge;
                    drapingThreshold = Math.Max(drapingSnapThreshold,
                        Math.Min(drapingThreshold, drapingUpperClamp));
                    var innersForSimplify = group.InnerBoundaries;

                    if (!boundary.IsClosed)
                    {
                        RhinoApp.WriteLine("Welrolor drape: group skipped - outer boundary not closed.");
                        continue;
                    }

                    // A null result skips the group. Every later step, including the inside tests,
                    // uses the returned boundary, while outer is kept only for the IndexOf lookup.
                    boundary = PrepareBoundaryForPatch(boundary, "draping patch");
                    if (boundary == null)
                    {
                        RhinoApp.WriteLine("Welrolor drape: group skipped - boundary heal failed.");
                        continue;
                    }

                    // One tolerance for all inside-classification in this
                    // block: the model tolerance scaled by 10.
                    double dupTolerance = (Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? TessellationSagMetres) * 10.0;

                    // ------------------- Auto-detect top polylines -------------------
                    // Every top polyline whose XY footprint is fully
                    // inside the bottom outer boundary becomes a trim curve.
                    var insideTopCandidates = new List<Polyline>();
                    // Used only for the warning and the debug line below.
                    int rejectedTopCount = 0;
                    if (topPolylines != null)
                    {
                        foreach (var candidate in topPolylines)
                        {
                            if (candidate == null) continue;
                            if (IsPolylineInsideXY(candidate, boundary, dupTolerance))
                                insideTopCandidates.Add(candidate);
                            else
                                rejectedTopCount++;
                        }
                    }
                    // The warning fires only when there were top curves and none fitted; with no
                    // top curves at all nothing is written.
                    if (insideTopCandidates.Count == 0 && rejectedTopCount > 0)
                    {
                        RhinoApp.WriteLine($"Welrolor drape: WARNING - all {rejectedTopCount} top curve(s) classified outside this boundary; nothing will be trimmed by them.");
                    }

                    // Duplicating keeps the caller's polylines unchanged. Each copy is reduced
                    // with the clamped threshold and kept only if its NURBS form is closed.
                    var insideTops = insideTopCandidates
                        .Select(x => x.Duplicate())
                        .Where(c => c != null)
                        .Select(c => { c.ReduceSegments(drapingThreshold); return c; })
                        .Select(c => c.ToNurbsCurve())
                        .Where(c => c != null && c.IsClosed)
                        .ToList();

                    // In debug mode the kept top curves are also added to the active document as
                    // objects.
                    if (TrimDebug)
                    {
                        RhinoApp.WriteLine($"Welrolor drape: top inside={insideTops.Count} rejected={rejectedTopCount} innerBottoms={innersForSimplify?.Count ?? 0}");
                        foreach (var t in insideTops)
                            RhinoDoc.ActiveDoc.Objects.AddCurve(t);
                    }

                    // Nested tops (one top curve fully inside another top curve)
                    // are left out of the patch input and get patches of their
                    // own further down.
                    var topsForSurfaceTrim = new List<NurbsCurve>();
                    var nestedTopsAsIslands = new List<NurbsCurve>();
                    // The nesting test runs on polyline forms of the reduced curves, so it
                    // classifies exactly the shapes that are later used for trimming.
                    var topPolylineRepresentations = insideTops
                        .Select(ToPolyline)
                        .ToList();
                    for (int i = 0; i < insideTops.Count; i++)
                    {
                        bool nested = false;
                        // Each top is tested against every other top, and the loop stops at the
                        // first container. Two identical tops are not nested, because every vertex
                        // lies on the other's edge and none lies strictly inside.
                        for (int j = 0; j < insideTops.Count && !nested; j++)
                        {
                            if (i == j) continue;
                            nested = IsPolylineInsideXY(
                                topPolylineRepresentations[i],
                                topPolylineRepresentations[j],
                                dupTolerance);
                        }
                        if (nested)
                            nestedTopsAsIslands.Add(insideTops[i]);
                        else
                            topsForSurfaceTrim.Add(insideTops[i]);
                    }

                    // ------------------- Build surface -------------------
                    var surfaceCurves = new List<GeometryBase>();
                    // Patch input order is the healed outer boundary, then the inner boundaries
                    // unreduced, then the non-nested tops; constraint points are appended later.
                    surfaceCurves.Add(boundary.ToNurbsCurve());
                    surfaceCurves.AddRange(innersForSimplify.Select(p => p.ToNurbsCurve()).Cast<GeometryBase>());
                    surfaceCurves.AddRange(topsForSurfaceTrim.Cast<GeometryBase>());

                    // ------------------- Spans -------------------
                    // Cell size is the preset base cell divided by Fidelity;
                    // the span count covers the longer side of the boundary.
                    var boundaryBox = boundary.BoundingBox;
                    var boundaryExtent = boundaryBox.Max - boundaryBox.Min;
                    double longSide = Math.Max(boundaryExtent.X, boundaryExtent.Y);
                    int fidelity = Math.Max(1, (int)Runtime.ShapeData.Fidelity.CurrentValue);
                    double cellSize = ShapeUIHelpers.ConvertMeterToDocumentUnit(Runtime.Presets._patchBaseCellSize) / fidelity;
                    int spans = (int)Math.Ceiling(longSide / cellSize);
                    int spanCap = Math.Max(24, Math.Min(150, 12 * fidelity));
                    spans = Math.Max(4, Math.Min(spans, spanCap));

                    // ------------------- Control points -------------------
                    // Supplied control points are strided down to the
                    // constraint budget of the patch.
                    List<Point3d> constraintPoints = null;
                    int outerIndex = bottomPolylines.IndexOf(outer);
                    if (controlPointsGroup != null && outerIndex >= 0 && outerIndex < controlPointsGroup.Count)
                    {
                        var supplied = controlPointsGroup[outerIndex];
                        // Example: 24 spans give a budget of 1152. With 3000 supplied points,
                        // stride = (3000 + 1151) / 1152 = 3, so every third point is kept, 1000 in
                        // all.
                        int constraintBudget = Math.Max(500, spans * spans * 2);
                        int stride = Math.Max(1, (supplied.Count + constraintBudget - 1) / constraintBudget);
                        constraintPoints = new List<Point3d>();
                        for (int k = 0; k < supplied.Count; k += stride)
                            constraintPoints.Add(supplied[k]);
                        PerfProbe.Count("    draping patch constraints (of supplied)", constraintPoints.Count);
                    }
                    PerfProbe.Count("    draping patch spans", spans);

                    double tessellationSag;
                    UI.Units.ConvertUnit(TessellationSagMetres, UI.Unit.Meter,
                        Runtime.DocumentUnit.Unit, out tessellationSag);
                    double minPointSpacing;
                    UI.Units.ConvertUnit(0.01, UI.Unit.Meter,
                        Runtime.DocumentUnit.Unit, out minPointSpacing);

                    // The spacing passed to the patch depends on the combined length of every
                    // curve fed into it, with 1 cm converted to document units as the minimum.
                    double totalCurveLength = boundary.Length;
                    foreach (var inner in innersForSimplify)
                        totalCurveLength += inner.Length;
                    foreach (var top in topsForSurfaceTrim)
                        totalCurveLength += top.GetLength();
                    double pointSpacing = AdaptivePatchSpacing(minPointSpacing, totalCurveLength, spans);
                    // A new bool array is all false, so none of the four patch edges is fixed.
                    var fixEdges = new bool[4];

                    if (constraintPoints != null)
                    {
                        foreach (var p in constraintPoints)
                            surfaceCurves.Add(new Point(p));
                    }

                    // Build near the origin to keep the patch solver precise.
                    var shift = OriginShift.For(boundary.BoundingBox);
                    // Curves and points are moved near the origin before CreatePatch and moved
                    // back afterwards. Moving them back matters because the topsForSurfaceTrim
                    // curves are the same objects later passed to TrimSurfaceByCurves.
                    if (shift.Active)
                    {
                        foreach (var item in surfaceCurves)
                            shift.ToLocal(item);
                    }
                    var patch = Brep.CreatePatch(surfaceCurves, null, spans, spans,
                        true, false, pointSpacing, 20.0, 1.0, fixEdges, tessellationSag);
                    shift.ToWorld(patch);
                    if (shift.Active)
                    {
                        foreach (var item in surfaceCurves)
                            shift.ToWorld(item);
                    }

                    // The retry drops the inner boundaries and tops from the patch input but keeps
                    // the constraint points. Those curves still cut the surface later through
                    // trimming.
                    if (patch == null || !patch.IsValid)
                    {
                        RhinoApp.WriteLine($"Welrolor drape: CreatePatch FAILED with full geometry ({surfaceCurves.Count} items) - retrying boundary-only.");
                        patch?.Dispose();
                        // The retry works on its own boundary copy and shift. Constraint points
                        // are shifted through the overload that returns the moved point, so
                        // constraintPoints itself stays in world coordinates.
                        var retryBoundary = boundary.Duplicate();
                        var retryShift = OriginShift.For(retryBoundary.BoundingBox);
                        retryShift.ToLocal(retryBoundary);
                        var retryGeometry = new List<GeometryBase> { retryBoundary.ToNurbsCurve() };
                        if (constraintPoints != null)
                        {
                            foreach (var p in constraintPoints)
                                retryGeometry.Add(new Point(retryShift.ToLocal(p)));
                        }
                        patch = Brep.CreatePatch(retryGeometry, null, spans, spans,
                            true, false, pointSpacing, 20.0, 1.0, fixEdges, tessellationSag);
                        retryShift.ToWorld(patch);
                    }

                    // If the retry also fails, the outer surface is skipped, but the islands and
                    // nested tops below are still built.
                    if (patch == null || !patch.IsValid)
                    {
                        RhinoApp.WriteLine("Welrolor drape: patch could not be created for this group at all - no outer surface produced.");
                        patch?.Dispose();
                        patch = null;
                    }

                    if (patch != null)
                    {
                        // An untrimmed rectangular patch is first trimmed to
                        // the outer boundary.
                        if (patch.Curves2D.Count == 4 && patch.Curves2D.All(c => c.Degree == 1))
                        {
                            // If trimming to the outer boundary returns nothing, the untrimmed
                            // patch is kept and goes on to the inner trims.
                            var outerTrimmed = TrimSurfaceByCurves(patch,
                                new List<Curve> { boundary.ToNurbsCurve() }, true);
                            if (outerTrimmed.Count > 0)
                            {
                                patch.Dispose();
                                patch = outerTrimmed[0];
                            }
                        }

                        var trimCurves = new List<Curve>();
                        trimCurves.AddRange(innersForSimplify.Select(p => p.ToNurbsCurve()).Cast<Curve>());
                        trimCurves.AddRange(topsForSurfaceTrim.Cast<Curve>());
                        // Nested tops cut holes in the outer patch, and those holes are filled by
                        // the separate patches built at the end of the group.
                        trimCurves.AddRange(nestedTopsAsIslands.Cast<Curve>());
                        if (TrimDebug)
                        {
                            RhinoApp.WriteLine($"Welrolor drape: sending {trimCurves.Count} curve(s) to trim.");
                        }
                        // The trimmed pieces go into result, and then the source patch is
                        // disposed.
                        var trimmed = TrimSurfaceByCurves(patch, trimCurves, false);
                        result.AddRange(trimmed);
                        patch.Dispose();
                    }

                    // ------------------- Islands -------------------
                    // Each closed inner boundary gets its own patch, cut by
                    // the top polylines inside it.
                    foreach (var innerBottom in innersForSimplify)
                    {
                        if (!innerBottom.IsClosed) continue;

                        var islandTrimCurves = new List<Curve>();
                        if (topPolylines != null)
                        {
                            foreach (var candidate in topPolylines)
                            {
                                // Tops are tested against the unhealed inner boundary, and each
                                // one is reduced with the same clamped threshold as the outer
                                // tops.
                                if (candidate == null || !IsPolylineInsideXY(candidate, innerBottom, dupTolerance))
                                    continue;
                                var reduced = candidate.Duplicate();
                                reduced.ReduceSegments(drapingThreshold);
                                var islandCurve = reduced.ToNurbsCurve();
                                if (islandCurve != null && islandCurve.IsClosed)
                                    islandTrimCurves.Add(islandCurve);
                            }
                        }

                        int innerBottomIndex = bottomPolylines.IndexOf(innerBottom);
                        List<Point3d> innerControlPoints = null;
                        if (controlPointsGroup != null
                            && innerBottomIndex >= 0
                            && innerBottomIndex < controlPointsGroup.Count)
                        {
                            innerControlPoints = controlPointsGroup[innerBottomIndex];
                        }

                        // Islands use CreateSimplePatch with the inner boundary's own control
                        // points, found through the same identity lookup as the outer boundary.
                        var islandPatch = CreateSimplePatch(innerBottom, innerControlPoints);
                        if (islandPatch == null || !islandPatch.IsValid)
                        {
                            RhinoApp.WriteLine("Welrolor drape: island patch failed for an inner boundary.");
                            islandPatch?.Dispose();
                        }
                        else if (islandTrimCurves.Count > 0)
                        {
                            // When there are trim curves, the trimmed pieces replace the island
                            // patch, which is then disposed; otherwise the untrimmed patch is
                            // added as it is.
                            var islandTrimmed = TrimSurfaceByCurves(islandPatch, islandTrimCurves, false);
                            result.AddRange(islandTrimmed);
                            islandPatch.Dispose();
                        }
                        else
                        {
                            result.Add(islandPatch);
                        }
                    }

                    foreach (var nestedTop in nestedTopsAsIslands)
                    {
                        var nestedPolyline = ToPolyline(nestedTop);
                        if (nestedPolyline == null || !nestedPolyline.IsClosed) continue;

                        // Nested tops are patched without control points and without trimming, to
                        // fill the holes they cut in the outer patch.
                        var nestedPatch = CreateSimplePatch(nestedPolyline, null);
                        if (nestedPatch != null && nestedPatch.IsValid)
                        {
                            result.Add(nestedPatch);
                        }
                        else
                        {
                            RhinoApp.WriteLine("Welrolor drape: nested island patch failed.");
                            nestedPatch?.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Welrolor: draping surface group failed - " + ex.Message);
                }
            }

            return result;
        }

        // Closed candidate curves whose XY footprint lies inside the
        // boundary, simplified and returned as closed NURBS curves.
        public static List<Curve> FilterCurvesInsideBoundaryXY(
            List<Curve> candidates,
            Polyline boundaryPolyline)
        {
            var result = new List<Curve>();
            if (candidates == null || candidates.Count == 0 || boundaryPolyline == null)
                return result;

            // Uses the same tolerance and the same clamped reduce threshold as
            // CreateDrapingNurbsPatch, so both classify and simplify curves alike.
            double insideTolerance = (Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? TessellationSagMetres) * 10.0;
            double snapThreshold;
            UI.Units.ConvertUnit(0.05, UI.Unit.Meter,
                Runtime.DocumentUnit.Unit, out snapThreshold);
            double upperClamp;
            UI.Units.ConvertUnit(0.5, UI.Unit.Meter,
                Runtime.DocumentUnit.Unit, out upperClamp);
            double reduceThreshold = Math.Max(snapThreshold,
                Math.Min(Runtime.Presets._polylineMinEdge, upperClamp));

            foreach (var candidate in candidates)
            {
                if (candidate == null || !candidate.IsClosed) continue;

                var polyline = ToPolyline(candidate);
                // Fewer than 4 points cannot form a closed polygon. An open result is closed by
                // repeating its first point, which gives the ray test its closing edge.
                if (polyline == null || polyline.Count < 4) continue;
                if (!polyline.IsClosed)
                    polyline.Add(polyline[0]);

                // The inside test runs before reduction, so it sees every original vertex.
                if (!IsPolylineInsideXY(polyline, boundaryPolyline, insideTolerance)) continue;

                polyline.ReduceSegments(reduceThreshold);
                var curve = polyline.ToNurbsCurve();
                if (curve != null && curve.IsClosed)
                    result.Add(curve);
            }

            return result;
        }

        // True when every vertex of inner lies inside outer or within
        // edgeTol of its edge (XY only), and at least one lies strictly inside.
        private static bool IsPolylineInsideXY(Polyline inner, Polyline outer, double edgeTol)
        {
            // An outer boundary with fewer than 4 vertices cannot enclose an area, and an empty
            // inner has no vertex to test, so both return false.
            if (inner == null || outer == null || outer.Count < 4 || inner.Count == 0)
                return false;

            var bbox = outer.BoundingBox;
            int strictlyInside = 0;
            for (int i = 0; i < inner.Count; i++)
            {
                double x = inner[i].X;
                double y = inner[i].Y;
                // The box is widened by edgeTol, so a vertex just outside it can still count as
                // lying on the edge; any vertex beyond the widened box rejects the whole polyline.
                if (x < bbox.Min.X - edgeTol || x > bbox.Max.X + edgeTol ||
                    y < bbox.Min.Y - edgeTol || y > bbox.Max.Y + edgeTol)
                    return false;

                // A vertex within edgeTol of the outer edge counts neither way. For example, with
                // edgeTol 0.01 a vertex 0.005 from the edge is skipped, even if the ray test would
                // put it outside.
                if (DistanceToPolylineXY(outer, x, y) <= edgeTol) continue;

                if (IsPointInsidePolylineXY(outer, x, y))
                    strictlyInside++;
                else
                    return false;
            }
            // A polyline lying entirely on the outer edge has no strictly inside vertex, so it
            // returns false.
            return strictlyInside > 0;
        }
    }
}
