using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Welrolor
{
    public partial class Geometry
    {
        /// <summary>
        /// Converts a document-unit length to millimetres.
        /// </summary>
        private static double RefineDocToMm(double length)
        {
            double mm;
            UI.Units.ConvertUnit(length, Runtime.DocumentUnit.Unit, UI.Unit.Meters, out mm);
            // ConvertUnit gives metres, and multiplying by 1000 gives millimetres.
            return mm * 1000.0;
        }

        /// <summary>
        /// The refit tolerance: the larger of <see cref="BakeRefineToleranceMetres"/> in document
        /// units and ten times the document tolerance.
        /// </summary>
        private static double RefineTolerance() { return Math.Max(RefineMetresToDoc(BakeRefineToleranceMetres), RefineDocTol * 10.0); }

        public static List<Brep> CreateDrapingNurbsPatchRefined(List<Polyline> topPolylines, List<Polyline> bottomPolylines, List<List<Point3d>> controlPointsGroup, IEnumerable<Mesh> drapingMeshes, string label, Func<string, bool> report)
        {
            var breps = new List<Brep>();
            if (bottomPolylines == null || bottomPolylines.Count == 0) return breps;
            var reference = RefineSampler(drapingMeshes);
            // Tolerance for both membership tests, so a top sitting exactly on its bottom still matches.
            double edgeTol = RefineDocTol * 10.0;
            var groups = GroupPolylinesByContainment(bottomPolylines);
            int groupIndex = 0;
            foreach (var group in groups)
            {
                groupIndex++;
                // The group number is added to the label only when there are several groups.
                string groupLabel = groups.Count > 1 ? $"{label} drape {groupIndex}" : label + " drape";
                try
                {
                    var bottomOuter = group.OuterBoundary;
                    if (bottomOuter == null || !bottomOuter.IsClosed)
                    {
                        RhinoApp.WriteLine("Welrolor drape [" + groupLabel + "]: skipped - outer boundary not closed.");
                        continue;
                    }
                    // A duplicate is healed, so the caller's polyline is left untouched.
                    var outer = PrepareBoundaryForPatch(bottomOuter.Duplicate(), "draping patch");
                    if (outer == null)
                    {
                        RhinoApp.WriteLine("Welrolor drape [" + groupLabel + "]: skipped - boundary heal failed.");
                        continue;
                    }
                    var bandTops = new List<Polyline>();
                    int outside = 0;
                    if (topPolylines != null)
                        foreach (var top in topPolylines)
                        {
                            if (top == null || top.Count < 4 || !top.IsClosed) continue;
                            if (IsPolylineInsideXY(top, outer, edgeTol)) bandTops.Add(top);
                            else outside++;
                        }
                    // The warning is given only when closed tops existed but none fell inside, not
                    // when there were no tops at all.
                    if (bandTops.Count == 0 && outside > 0)
                        RhinoApp.WriteLine($"Welrolor drape [{groupLabel}]: WARNING - all {outside} top curve(s) classified outside this boundary; nothing will be trimmed by them.");
                    // A top nested inside another top is kept out of the band's voids and fitted
                    // as a region of its own below.
                    var bandTrims = new List<Polyline>();
                    var nestedTops = new List<Polyline>();
                    for (int i = 0; i < bandTops.Count; i++)
                    {
                        bool nested = false;
                        // A top inside any other top counts as nested. Two tops inside each other,
                        // such as duplicates, both count as nested.
                        for (int j = 0; j < bandTops.Count && !nested; j++)
                            if (i != j) nested = IsPolylineInsideXY(bandTops[i], bandTops[j], edgeTol);
                        (nested ? nestedTops : bandTrims).Add(bandTops[i]);
                    }
                    var bandVoids = new List<Polyline>(group.InnerBoundaries);
                    bandVoids.AddRange(bandTrims);
                    // Control points are matched by the outer polyline's index in bottomPolylines.
                    // If it is not found, IndexOf gives -1 and RefinePointsAt returns null.
                    var bandJob = new RefineJob { Label = groupLabel, ControlPoints = RefinePointsAt(controlPointsGroup, bottomPolylines.IndexOf(bottomOuter)), Reference = reference, Flexibility = 20.0, SurfacePull = 1.0, Report = report };
                    var bandRegion = CreateRefineRegion(outer, bandVoids, groupLabel);
                    if (bandRegion != null)
                        breps.AddRange(RunRefineJob(bandJob, new List<RefineRegion> { bandRegion }));
                    else RhinoApp.WriteLine("Welrolor drape [" + groupLabel + "]: band region could not be built.");
                    // The bottom shape's internal boundaries: each is its own island, trimmed only
                    // by the tops that lie inside it.
                    int islandIndex = 0;
                    foreach (var innerBottom in group.InnerBoundaries)
                    {
                        islandIndex++;
                        if (innerBottom == null || !innerBottom.IsClosed) continue;
                        var tops = topPolylines == null ? new List<Polyline>()
                            : topPolylines.Where(tp => tp != null && tp.Count >= 4 && tp.IsClosed && IsPolylineInsideXY(tp, innerBottom, edgeTol)).ToList();
                        var islandJob = new RefineJob { Label = $"{groupLabel} island {islandIndex}", ControlPoints = RefinePointsAt(controlPointsGroup, bottomPolylines.IndexOf(innerBottom)), Reference = reference, Report = report };
                        var islandRegion = CreateRefineRegion(innerBottom, tops, islandJob.Label);
                        if (islandRegion != null)
                            breps.AddRange(RunRefineJob(islandJob, new List<RefineRegion> { islandRegion }));
                        else RhinoApp.WriteLine("Welrolor drape [" + islandJob.Label + "]: island region could not be built.");
                    }
                    // Nested tops form regions of their own.
                    int nestedIndex = 0;
                    foreach (var top in nestedTops)
                    {
                        nestedIndex++;
                        var nestedJob = new RefineJob { Label = $"{groupLabel} nested {nestedIndex}", Reference = reference, Report = report };
                        var nestedRegion = CreateRefineRegion(top, null, nestedJob.Label);
                        if (nestedRegion != null)
                            breps.AddRange(RunRefineJob(nestedJob, new List<RefineRegion> { nestedRegion }));
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Welrolor: draping surface group failed - " + ex.Message);
                }
            }
            return breps;
        }

        /// <summary>
        /// Refined patch for one boundary: the path's custom curve (if it has one) supplies the
        /// control points and the boundary mesh is the fitting reference.
        /// </summary>
        public static List<Brep> CreatePatchSurfaceFromBoundaryRefined(Boundary boundary, string label, Func<string, bool> report)
        {
            var breps = new List<Brep>();
            if (boundary == null || boundary.BoundaryPolyline == null) return breps;
            var boundaryMesh = boundary.BoundaryMesh;
            var reference = boundaryMesh != null && boundaryMesh.Faces.Count > 0 ? new MeshHeightSampler(boundaryMesh) : null;
            var job = new RefineJob
            {
                Label = label,
                ControlPoints = RefineBoundaryControlPoints(boundary),
                Reference = reference != null && reference.IsValid ? reference : null,
                Report = report
            };
            var region = CreateRefineRegion(boundary.BoundaryPolyline, null, label);
            if (region == null) { RhinoApp.WriteLine("Welrolor boundary [" + label + "]: boundary could not be prepared for patching."); return breps; }
            return RunRefineJob(job, new List<RefineRegion> { region });
        }

        /// <summary>
        /// Refined terrain surface from a triangle mesh, bounded by the site boundary polyline.
        /// The site mesh supplies both the control points and the fitting reference. The outer
        /// loops of the cutting boundaries are draped onto the mesh and cut from the site region;
        /// their inner loops become separate islands.
        /// </summary>
        public static List<Brep> CreatePatchFromMeshRefined(Polyline boundary, Mesh mesh, List<Polyline> cuttingBoundaries, Func<string, bool> report)
        {
            var breps = new List<Brep>();
            if (boundary == null || !boundary.IsClosed || mesh == null || mesh.Vertices.Count == 0) return breps;

            try
            {
                // Decimated vertices as the starting control points
                int vertexCount = mesh.Vertices.Count;
                // Caps the starting control points at about 250000 by taking every stride-th
                // vertex. For example, 600000 vertices give a stride of ceil(600000 / 250000) = 3,
                // so 200000 points. At or below 250000 vertices the stride is 1 and every vertex
                // is used.
                int stride = Math.Max(1, (vertexCount + 250000 - 1) / 250000);
                var controlPoints = new List<Point3d>(vertexCount / stride + 1);
                for (int i = 0; i < vertexCount; i += stride) controlPoints.Add(new Point3d(mesh.Vertices[i]));

                var reference = new MeshHeightSampler(mesh);
                var job = new RefineJob
                {
                    Label = "terrain",
                    ControlPoints = controlPoints,
                    Reference = reference.IsValid ? reference : null,
                    Report = report
                };

                var groups = cuttingBoundaries != null && cuttingBoundaries.Count > 0 ? GroupPolylinesByContainment(cuttingBoundaries) : new List<PolylineGroup>();
                double maxSegment = RefineMetresToDoc(1.0);
                var regions = new List<RefineRegion>();
                // Cutting outers are draped onto the terrain with legs of at most one metre, so
                // the cut follows the surface rather than the loop's own heights.
                var outers = groups.Where(groupRef => groupRef.OuterBoundary != null).Select(groupRef => RefineDropOntoMesh(groupRef.OuterBoundary, job.Reference, maxSegment)).ToList();
                var siteRegion = CreateRefineRegion(boundary, outers, "terrain");
                if (siteRegion != null) regions.Add(siteRegion);
                else RhinoApp.WriteLine("Welrolor refine [terrain]: site boundary could not be prepared for patching.");
                foreach (var groupRef in groups)
                    foreach (var inner in groupRef.InnerBoundaries)
                        if (inner != null && inner.IsClosed)
                        {
                            // Inner loops of the cutting boundaries become separate islands with
                            // no holes of their own.
                            var innerRegion = CreateRefineRegion(RefineDropOntoMesh(inner, job.Reference, maxSegment), null, "terrain island");
                            if (innerRegion != null) regions.Add(innerRegion);
                        }

                breps.AddRange(RunRefineJob(job, regions));
            }
            catch (Exception exception)
            {
                RhinoApp.WriteLine("Welrolor: terrain surface failed - " + exception.Message);
            }

            return breps;
        }

        #region Boundary to polyline

        /// <summary>
        /// Closed polyline for a brep's outer trim on its first face, tessellated by
        /// <c>RefineTessellate</c>. Null when the result has fewer than four points.
        /// </summary>
        public static Polyline OuterLoopPolyline(Brep brep)
        {
            if (brep == null || brep.Faces.Count == 0) return null;
            var loop = brep.Faces[0].OuterLoop;
            if (loop == null) return null;
            using (var curve = loop.To3dCurve())
            {
                var poly = RefineTessellate(curve);
                if (poly == null || poly.Count < 3) return null;
                // Tessellation may return an open list, so the first point is repeated to close
                // it. Three distinct points plus the closing point meet the four-point minimum.
                if (!poly.IsClosed) poly.Add(poly[0]);
                return poly.Count >= 4 ? poly : null;
            }
        }

        #endregion
        #region Control points

        private static List<Point3d> RefineBoundaryControlPoints(Boundary boundary)
        {
            var points = new List<Point3d>();
            var tp = boundary.ParentFeatureBase as WelrolorPath;
            if (tp == null) return points;

            // An open custom curve supplies its own polyline as the control points.
            if (!tp.CustomCurve.CurveGeometry.IsClosed)
            {
                points.AddRange(tp.CustomCurve.CurvePolyline);
                return points;
            }
            // The distance from the first vertex to the middle vertex stands in for the boundary
            // span. The negative factors shrink the closed curve by a quarter and an eighth of
            // that span.
            int half = boundary.BoundaryPolyline.Count / 2;
            double span = boundary.BoundaryPolyline[0].DistanceTo(boundary.BoundaryPolyline[half]);
            foreach (double factor in new[] { -0.25, -0.125 })
            {
                // A closed custom curve is shrunk by a quarter and an eighth of the boundary span.
                if (ClipperHelpers.InflatePolyline(tp.CustomCurve.CurvePolyline, span * factor, tp.JoinType, tp.EndType, out BoundaryPoint[] grown))
                    points.AddRange(GetPolylineFromBoundaryPointsArray(new BoundaryPoint[][] { grown })[0]);
            }
            return points;
        }

        #endregion
        #region Bump placement

        /// <summary>
        /// Densifies a loop so that no leg is longer than <paramref name="maxSegment"/> and lifts every
        /// point to the sampler's height at its XY. Points outside the sampler keep their height.
        /// </summary>
        private static Polyline RefineDropOntoMesh(Polyline loop, MeshHeightSampler sampler, double maxSegment)
        {
            if (loop == null || sampler == null || !sampler.IsValid || loop.Count < 2) return loop;
            // Densify before draping, so the draped loop follows the terrain between the original vertices.
            var dense = new Polyline(loop.Count * 2);
            dense.Add(loop[0]);
            for (int i = 1; i < loop.Count; i++)
            {
                var a = loop[i - 1];
                var b = loop[i];
                // For example, a 2.5 leg with maxSegment 1 gives 3 legs, adding points at 1/3 and
                // 2/3 of the leg. A maxSegment of zero or less leaves the loop undensified.
                int legs = maxSegment > 0.0 ? Math.Max(1, (int)Math.Ceiling(a.DistanceTo(b) / maxSegment)) : 1;
                for (int j = 1; j < legs; j++) dense.Add(a + (b - a) * (j / (double)legs));
                dense.Add(b);
            }
            for (int i = 0; i < dense.Count; i++)
            {
                var p = dense[i];
                if (sampler.TryHeightAt(p.X, p.Y, out double h)) dense[i] = new Point3d(p.X, p.Y, h);
            }
            return dense;
        }

        #endregion
        #region Refine helpers

        /// <summary>
        /// Height sampler over all given meshes appended together. Null when no mesh has faces
        /// or the sampler is not valid.
        /// </summary>
        private static MeshHeightSampler RefineSampler(IEnumerable<Mesh> meshes)
        {
            if (meshes == null) return null;
            var combined = new Mesh();
            foreach (var mesh in meshes)
                if (mesh != null && mesh.Faces.Count > 0) combined.Append(mesh);
            if (combined.Faces.Count == 0) return null;
            var sampler = new MeshHeightSampler(combined);
            return sampler.IsValid ? sampler : null;
        }

        /// <summary>
        /// Returns null for a null list or an index out of range, including -1.
        /// </summary>
        private static List<Point3d> RefinePointsAt(List<List<Point3d>> groups, int index) { return groups != null && index >= 0 && index < groups.Count ? groups[index] : null; }

        /// <summary>
        /// Splits a region along the perpendicular to <paramref name="tangent"/> near <paramref name="at"/>
        /// and returns the new regions, or null when the split cannot be made. <c>splitId</c> tags the
        /// cut vertices; <paramref name="splitLines"/> receives the chords.
        /// </summary>
        private static List<RefineRegion> RefineSplitRegion(RefineRegion region, Point3d at, Vector3d tangent, int splitId, RefineJob job, out List<Polyline> splitLines)
        {
            splitLines = new List<Polyline>();
            var loops = RefineRegionLoops(region);
            var tangentXy = new Vector3d(tangent.X, tangent.Y, 0.0);
            // A tangent with no XY component has no horizontal perpendicular, so no split is made.
            if (!tangentXy.Unitize()) return null;
            var normal = new Vector3d(-tangentXy.Y, tangentXy.X, 0.0);
            // The extent comes from the outer loop's XY box. A zero extent means the outer loop is
            // degenerate.
            var box = region.Outer.Points.BoundingBox;
            double extent = Math.Max(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y);
            if (extent <= 0.0) return null;
            // Step along the tangent until the perpendicular clears every loop vertex.
            double hop = Math.Max(RefineDocTol * TessellationSagMetres, extent * 1e-9);
            var normalPoint = Point3d.Unset;
            // The candidate offsets alternate sides and widen, from 0 out to 1500 hops, so the
            // first clear position found is the closest one to the requested point.
            foreach (double steps in new[] { 0.0, 10, -10, 60, -60, 300, -300, 1500, -1500 })
            {
                var candidate = at + tangentXy * (steps * hop);
                if (RefineClearOfVertices(loops, candidate, normal, hop)) { normalPoint = candidate; break; }
            }
            if (!normalPoint.IsValid) return null;
            // Every crossing of every loop with the perpendicular: Key is the segment index plus the
            // fraction along it, T the position along the perpendicular.
            var rayCrossings = new List<RefineCrossing>();
            for (int li = 0; li < loops.Count; li++)
            {
                var pts = loops[li].Points;
                for (int i = 0; i < pts.Count - 1; i++)
                {
                    double side0 = RefineSide(normalPoint, normal, pts[i]), side1 = RefineSide(normalPoint, normal, pts[i + 1]);
                    if ((side0 > 0) != (side1 > 0))
                    {
                        // Linear interpolation between the two signed distances. The signs differ,
                        // so the denominator is never zero and the fraction lies in [0, 1).
                        double fraction = side0 / (side0 - side1);
                        var hit = pts[i] + (pts[i + 1] - pts[i]) * fraction;
                        rayCrossings.Add(new RefineCrossing { Loop = li, Key = i + fraction, T = RefineAlong(normalPoint, normal, hit), Point = hit });
                    }
                }
            }
            var along = rayCrossings.Where(c => c.Loop == 0).OrderBy(c => c.T).ToList();
            // The outer loop is closed, so a clean perpendicular crosses it an even number of
            // times, at least twice. An odd or too small count means the ray grazed the loop, and
            // no split is made.
            if (along.Count < 2 || (along.Count & 1) != 0) return null;
            // The chord is the first outer-loop pair that ends past a minimum run; it must start
            // close to the split point.
            double minRun = 10.0 * hop;
            int pair = -1;
            // The pairs are (entry, exit) crossings. Pairs whose far end is within minRun of the
            // split point are skipped as slivers.
            for (int q = 0; q + 1 < along.Count; q += 2)
                if (along[q + 1].T > minRun) { pair = q; break; }
            // The chord's first crossing must fall within one percent of the region extent from
            // the split point, so the cut stays where it was asked for.
            if (pair < 0 || along[pair].T > extent * 0.01) return null;
            var normalStart = along[pair];
            var normalEnd = along[pair + 1];
            var accepted = new List<RefineCrossing> { normalStart, normalEnd };
            var perLoop = new Dictionary<int, int>();
            foreach (var crossing in rayCrossings)
                if (crossing.Loop != 0 && crossing.T > normalStart.T && crossing.T < normalEnd.T)
                { accepted.Add(crossing); int n; perLoop.TryGetValue(crossing.Loop, out n); perLoop[crossing.Loop] = n + 1; }
            // An inner loop crossed an odd number of times between the chord ends cannot be cut
            // into closed pieces, so the split is refused.
            if (perLoop.Values.Any(v => (v & 1) != 0)) return null;
            // Sorted along the perpendicular, the chord ends must stay outermost.
            accepted.Sort((x, y) => x.T.CompareTo(y.T));
            // An inner-loop crossing tied with or beyond a chord end would leave the chords
            // unpaired, so the split is refused.
            if (accepted[0] != normalStart || accepted[accepted.Count - 1] != normalEnd) return null;
            for (int i = 0; i < accepted.Count; i++) accepted[i].Id = i;
            int chordCount = accepted.Count / 2;
            var chordInteriors = new List<List<Point3d>>(chordCount);
            // Shared split polylines: each chord's interior is computed once and reused by both sides.
            for (int chord = 0; chord < chordCount; chord++)
            {
                var s = accepted[2 * chord];
                var e = accepted[2 * chord + 1];
                s.Partner = e.Id; e.Partner = s.Id;
                s.Pair = chord; e.Pair = chord;
                var interior = RefineChordInterior(s.Point, e.Point, job.Reference);
                chordInteriors.Add(interior);
                var line = new Polyline(interior.Count + 2);
                line.Add(s.Point);
                line.AddRange(interior);
                line.Add(e.Point);
                splitLines.Add(line);
            }
            // Every touched loop is cut into arcs between consecutive crossings, in loop order.
            var arcs = new List<RefineArc>();
            // Maps each crossing id to the arc that leaves it. A value of -1 means no arc starts
            // there.
            var arcStartOf = Enumerable.Repeat(-1, accepted.Count).ToArray();
            var touched = new HashSet<int>(accepted.Select(c => c.Loop));
            foreach (int li in touched)
            {
                var loop = loops[li];
                var pts = loop.Points;
                int n = pts.Count - 1;
                var own = accepted.Where(c => c.Loop == li).OrderBy(c => c.Key).ToList();
                for (int i = 0; i < own.Count; i++)
                {
                    var from = own[i];
                    var to = own[(i + 1) % own.Count];
                    int fromFloor = (int)Math.Floor(from.Key);
                    // When the next crossing lies at or before this one in loop order, the arc
                    // wraps past the closing vertex, so n is added and indices are reduced mod n
                    // below. For example, with n = 10, a key of 8.3 and a next key of 2.5 give
                    // toFloor 12, and the arc takes vertices 9, 0, 1 and 2.
                    int toFloor = (int)Math.Floor(to.Key <= from.Key ? to.Key + n : to.Key);
                    var arc = new RefineArc { Start = from.Id, End = to.Id };
                    // Arcs start and end at the exact crossing points.
                    arc.Points.Add(from.Point);
                    for (int j = fromFloor + 1; j <= toFloor; j++)
                    {
                        // The split id is looked up for the segment that ends at vertex j, index j
                        // - 1, so tags carried from earlier splits stay on their segments.
                        arc.SplitIds.Add(loop.SplitId[(j - 1) % n]);
                        arc.Points.Add(pts[j % n]);
                    }
                    // This is the tag of the segment holding the closing crossing, so the last leg
                    // to to.Point keeps the original segment's tag.
                    arc.SplitIds.Add(loop.SplitId[toFloor % n]);
                    arc.Points.Add(to.Point);
                    arcStartOf[from.Id] = arcs.Count;
                    arcs.Add(arc);
                }
            }
            double joinTol = hop * 0.5;
            var newLoops = new List<RefineLoop>();
            var visited = new bool[arcs.Count];
            for (int seed = 0; seed < arcs.Count; seed++)
            {
                if (visited[seed]) continue;
                var ringPoints = new List<Point3d>();
                var ringSplit = new List<int>();
                int arc = seed;
                int guard = 0;
                bool closed = false;
                while (!closed)
                {
                    // More steps than there are arcs means the walk never returns to its seed, so
                    // it is abandoned rather than looping forever.
                    if (++guard > arcs.Count + 1) return null;
                    visited[arc] = true;
                    var current = arcs[arc];
                    for (int i = 0; i < current.Points.Count - 1; i++)
                    {
                        ringPoints.Add(current.Points[i]);
                        ringSplit.Add(current.SplitIds[i]);
                    }
                    var exit = accepted[current.End];
                    var enter = accepted[exit.Partner];
                    // Chord points carry the new splitId, so later splits and the fitter can tell
                    // cut edges from the original boundary.
                    ringPoints.Add(exit.Point); ringSplit.Add(splitId);
                    // The chord is walked in the arc direction being followed: canonical polyline
                    // order when the crossing sits below its partner, reversed otherwise.
                    var chordInterior = chordInteriors[exit.Pair];
                    // Chord interiors are stored once, from the lower-T crossing to the higher,
                    // and both neighbouring rings reuse them in opposite directions.
                    if (exit.T < enter.T)
                        for (int i = 0; i < chordInterior.Count; i++) { ringPoints.Add(chordInterior[i]); ringSplit.Add(splitId); }
                    else
                        for (int i = chordInterior.Count - 1; i >= 0; i--) { ringPoints.Add(chordInterior[i]); ringSplit.Add(splitId); }
                    // The ring continues with the arc that starts at the partner crossing. If no
                    // arc starts there, the pairing is broken and the split fails.
                    int next = arcStartOf[enter.Id];
                    if (next < 0) return null;
                    if (next == seed) { closed = true; break; }
                    if (visited[next]) return null;
                    arc = next;
                }
                var traced = RefineTracedLoop(ringPoints, ringSplit, joinTol);
                if (traced == null) return null;
                // A ring of negligible area relative to the extent squared signals a degenerate
                // cut, and the whole split is rejected rather than producing a sliver.
                if (RefineAreaXY(traced.Points) <= extent * extent * 1e-10) return null;
                newLoops.Add(traced);
            }
            // Fewer than two rings means the chord did not separate the region.
            if (newLoops.Count < 2) return null;
            var regions = newLoops.Select(l => new RefineRegion { Outer = l, Depth = region.Depth + 1, Splittable = region.Splittable }).ToList();
            // Every untouched inner loop becomes a hole of the new region containing its first point.
            for (int i = 1; i < loops.Count; i++)
            {
                if (!touched.Contains(i))
                {
                    var probePt = loops[i].Points[0];
                    // Untouched holes lie wholly on one side of the chord, so testing one vertex
                    // places the whole hole.
                    var hostFrame = regions.FirstOrDefault(r => IsPointInsidePolylineXY(r.Outer.Points, probePt.X, probePt.Y));
                    if (hostFrame == null) return null;
                    hostFrame.Holes.Add(loops[i]);
                }
            }
            // Trim-only loops go to every new region whose XY bounds they overlap.
            foreach (var trim in region.TrimOnly)
            {
                var trimBounds = trim.BoundingBox;
                foreach (var frame in regions)
                    if (RefineBoxesOverlapXY(trimBounds, frame.Outer.Points.BoundingBox))
                        frame.TrimOnly.Add(trim);
            }
            return regions;
        }

        #endregion
    }
}
