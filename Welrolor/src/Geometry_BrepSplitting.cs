/*
 * Trims geometry against a closed plan polyline and builds the helper geometry that trimming
 * needs. Cutter curves are projected onto a brep, or extruded into vertical walls, and brep faces
 * are split by them. The split pieces are then classified as inside or outside the polyline in XY
 * by probing points on their trimmed faces, with centroid and largest-area fallbacks. Plan-space
 * helpers densify chord segments with sampled heights and collapse traced topology rings, and a
 * mesh patcher moves far-off boundaries to local coordinates before calling Mesh.CreatePatch. The
 * TrimDebug flag gates console output and debug curves added to the active document, and discarded
 * pieces are disposed by the method that rejects them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace Welrolor
{
        public partial class Geometry
        {
        #region BUILDING MESH TRIMMING - CLASSIFY-BY-CENTROID

        // Interior vertices for one chord segment x->y, in order from x to y. Each vertex
        // lies on the straight chord in plan, at a spacing of about 0.5 m or 1/200 of the
        // chord, whichever is larger.
        //  - With at least two reference samples, gaps are filled by linear interpolation
        //    and the sampled heights get a linear bias so that they meet x.Z and y.Z at
        //    the endpoints.
        //  - Otherwise the heights are interpolated linearly between the endpoints.
        private static List<Point3d> RefineChordInterior(Point3d x, Point3d y, MeshHeightSampler reference)
        {
            var result = new List<Point3d>();
            var dx = y.X - x.X;
            var dy = y.Y - x.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // The spacing is the larger of 0.5 m in document units and length/200. A 40 m chord
            // gives spacing 0.5 and 80 segments. A 300 m chord gives spacing 1.5 and 200 segments,
            // so long chords level off at about 200 segments.
            var spacing = Math.Max(RefineMetresToDoc(0.5), length / 200.0);
            // The positive-spacing guard keeps the division from producing an infinite or NaN
            // segment count.
            var segments = spacing > 0.0 ? (int)Math.Ceiling(length / spacing) : 0;
            // With fewer than two segments there is no interior station. A 0.4 m chord gives
            // ceil(0.8) = 1 and returns an empty list, while a 0.6 m chord gives 2 segments and
            // one midpoint.
            if (segments < 2)
            {
                return result;
            }

            var heights = new double[segments + 1];
            var hasHeight = new bool[segments + 1];
            var sampled = 0;
            if (reference != null && reference.IsValid)
            {
                // The stations run from 0 to segments inclusive, so both endpoints are sampled
                // too; the bias below needs the heights at the ends.
                for (var s = 0; s <= segments; s++)
                {
                    var t = (double)s / segments;
                    if (reference.TryHeightAt(x.X + dx * t, x.Y + dy * t, out var h))
                    {
                        heights[s] = h;
                        hasHeight[s] = true;
                        sampled++;
                    }
                }
            }

            var biasStart = 0.0;
            var biasEnd = 0.0;
            // Gap filling copies the first sampled height backwards, interpolates between
            // consecutive hits and copies the last hit forwards. With 4 segments and hits at s=1
            // (10) and s=3 (14), the heights become [10,10,12,14,14].
            if (sampled >= 2)
            {
                var last = -1;
                for (var s = 0; s <= segments; s++)
                {
                    if (!hasHeight[s]) continue;
                    if (last < 0)
                    {
                        for (var k = 0; k < s; k++) heights[k] = heights[s];
                    }
                    else
                    {
                        for (var k = last + 1; k < s; k++)
                        {
                            heights[k] = heights[last] + (heights[s] - heights[last]) * ((double)(k - last) / (s - last));
                        }
                    }
                    last = s;
                }
                for (var k = last + 1; k <= segments; k++) heights[k] = heights[last];
                // The biases are the offsets between the filled reference heights and the true
                // endpoint heights. In the example, with x.Z=11 and y.Z=13, biasStart is 1 and
                // biasEnd is -1.
                biasStart = x.Z - heights[0];
                biasEnd = y.Z - heights[segments];
            }

            // Only stations 1..segments-1 are emitted, so x and y themselves never appear in the
            // result.
            for (var s = 1; s < segments; s++)
            {
                var t = (double)s / segments;
                // The two biases are blended by t, so the curve meets x.Z at t=0 and y.Z at t=1.
                // In the example, s=2 (t=0.5) gives 12 + 0.5 - 0.5 = 12.
                var z = sampled >= 2
                    ? heights[s] + (1.0 - t) * biasStart + t * biasEnd
                    : x.Z + (y.Z - x.Z) * t;
                result.Add(new Point3d(x.X + dx * t, x.Y + dy * t, z));
            }
            return result;
        }

        // One traced topology ring: pts/ids trace the ring in topology order (ids[i] is the
        // topology vertex index). Near-duplicate points are collapsed and closing duplicates
        // removed; returns null when fewer than three points remain.
        private static RefineLoop RefineTracedLoop(List<Point3d> pts, List<int> ids, double dupTol)
        {
            var q = new List<Point3d>(pts.Count);
            var qids = new List<int>(pts.Count);
            for (var i = 0; i < pts.Count; i++)
            {
                // A point within dupTol of the previous kept point is dropped, but its id replaces
                // the previous id. The kept position is the first of the run, while its id is the
                // last.
                if (q.Count > 0 && q[q.Count - 1].DistanceTo(pts[i]) <= dupTol)
                {
                    qids[qids.Count - 1] = ids[i];
                    continue;
                }
                q.Add(pts[i]);
                qids.Add(ids[i]);
            }
            // This strips trailing points that repeat the start, as happens when a trace returns
            // to its first vertex. The Count > 1 guard stops it from emptying the list.
            while (q.Count > 1 && q[q.Count - 1].DistanceTo(q[0]) <= dupTol)
            {
                q.RemoveAt(q.Count - 1);
                qids.RemoveAt(qids.Count - 1);
            }
            if (q.Count < 3) return null;

            // The polyline is closed explicitly by appending q[0], but qids keeps one id per
            // distinct vertex, so it has one entry fewer than the polyline has points.
            var open = new Polyline(q);
            open.Add(q[0]);
            return new RefineLoop(open, qids.ToArray());
        }

        // False when any loop vertex lies within eps of the line through o with direction n.
        private static bool RefineClearOfVertices(List<RefineLoop> loops, Point3d o, Vector3d n, double eps)
        {
            foreach (var loop in loops)
            {
                var p = loop.Points;
                // The bound Count - 1 skips the closing point, which duplicates p[0].
                for (var t = 0; t < p.Count - 1; t++)
                {
                    // RefineSide scales with the length of n, so eps is a true distance only when
                    // n is a unit vector.
                    if (Math.Abs(RefineSide(o, n, p[t])) <= eps)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        // Signed side of v relative to the line through o with direction n (XY).
        private static double RefineSide(Point3d o, Vector3d n, Point3d v)
        {
            // This is the 2D cross product of n with v - o, and it is positive when v is to the
            // left of n. For example, n=(1,0) and v-o=(0,1) give 1.
            return n.X * (v.Y - o.Y) - n.Y * (v.X - o.X);
        }

        // Distance of v along direction n measured from o (XY).
        private static double RefineAlong(Point3d o, Vector3d n, Point3d v)
        {
            // This is the 2D dot product of n with v - o; it is a length along the line only when
            // n is a unit vector.
            return n.X * (v.X - o.X) + n.Y * (v.Y - o.Y);
        }

        // Splits every face of the brep with the cutters. Faces that do not split are kept
        // as duplicates. Returns null when no face was split at all.
        private static List<Brep> SplitFaces(Brep brep, List<Curve> cutters, double tol)
        {
            var sink = new List<Brep>();
            var splitOK = false;
            foreach (var f in brep.Faces)
            {
                // Each face is split on its own with the full cutter list, so a face the cutters
                // miss is simply carried over.
                Brep pieces = null;
                try
                {
                    pieces = f.Split(cutters, tol);
                }
                catch (Exception ex)
                {
                    // An exception from Split is swallowed, and that face is handled like an
                    // unsplit face.
                    if (TrimDebug) RhinoApp.WriteLine("  face.Split threw - " + ex.Message);
                }
                // A split counts only when it yields more than one face; a single-face result is
                // treated as no split.
                if (pieces != null && pieces.Faces.Count > 1)
                {
                    splitOK = true;
                    foreach (var pf in pieces.Faces)
                    {
                        // Each resulting face becomes its own single-face brep. Invalid duplicates
                        // are dropped, so the output can have fewer faces than the pieces.
                        var dup = pf.DuplicateFace(false);
                        if (dup != null && dup.IsValid) sink.Add(dup);
                    }
                    pieces.Dispose();
                    continue;
                }
                var dupFace = f.DuplicateFace(false);
                if (dupFace != null && dupFace.IsValid)
                {
                    sink.Add(dupFace);
                }
                pieces?.Dispose();
            }
            // When no face split, the duplicates are disposed and null is returned, so callers can
            // tell that the cut had no effect apart from a list of unchanged copies.
            if (!splitOK)
            {
                foreach (var p in sink) p.Dispose();
                return null;
            }
            return sink;
        }

        // Projects one cutter curve onto the brep.
        //   Attempt 1: whole-brep projection downwards, then upwards; if that yields
        //   nothing, fallback: per-face pull.
        // Very short results are dropped; open results are closed where possible.
        private static List<Curve> ProjectCurveOntoBrep(Brep brep, Curve curve, double tol)
        {
            var result = new List<Curve>();
            // Downward projection is tried first and upward only if it finds nothing. When both
            // fail, the per-face pull below is the last resort.
            var projected = Curve.ProjectToBrep(curve, brep, -Vector3d.ZAxis, tol);
            if (projected == null || projected.Length == 0)
            {
                projected = Curve.ProjectToBrep(curve, brep, Vector3d.ZAxis, tol);
            }
            if (projected == null || projected.Length == 0)
            {
                var pulled = new List<Curve>();
                foreach (var f in brep.Faces)
                {
                    var pc = curve.PullToBrepFace(f, tol);
                    if (pc != null) pulled.AddRange(pc);
                }
                projected = pulled.ToArray();
            }
            if (projected == null || projected.Length == 0)
            {
                return result;
            }
            // The join tolerance is four times the model tolerance, to bridge small gaps between
            // projected fragments, for example across face seams.
            var joined = Curve.JoinCurves(projected, tol * 4);
            if (joined == null || joined.Length == 0)
            {
                // If joining yields nothing, the raw projected fragments are used as they are.
                joined = projected;
            }
            foreach (var cv in joined)
            {
                if (cv == null) continue;
                // Fragments no longer than 10×tol are discarded and disposed; with tol 0.01 this
                // drops anything up to 0.1.
                if (cv.GetLength() <= tol * 10) { cv.Dispose(); continue; }

                if (!cv.IsClosed)
                {
                    // MakeClosed bridges only gaps up to 20×tol. A curve with a larger gap stays
                    // open but is still returned.
                    cv.MakeClosed(tol * 20);
                }
                result.Add(cv);
                if (TrimDebug) RhinoApp.WriteLine($"  cutter: len={cv.GetLength():F2} closed={cv.IsClosed}");
                if (TrimDebug) RhinoDoc.ActiveDoc?.Objects.AddCurve(cv, new ObjectAttributes { Name = "DBG_cutter_projected", ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = System.Drawing.Color.Cyan });
            }
            return result;
        }

        // A wall surface: the curve flattened below the brep and extruded straight up past
        // its full height.
        private static Brep ExtrudedWallForCurve(Brep brep, Curve curve, double tol)
        {
            try
            {
                var bb = brep.GetBoundingBox(true);
                // The pad is the larger of 5% of the bounding-box diagonal and 100×tol. A diagonal
                // of 200 gives a pad of 10.
                var pad = Math.Max(bb.Diagonal.Length * 0.05, tol * 100);
                var zMin = bb.Min.Z - pad;
                var zMax = bb.Max.Z + pad;
                var plan = curve.DuplicateCurve();
                // The copy is flattened onto the plane at zMin, so the wall starts below the
                // brep's lowest point whatever the curve's own heights are.
                plan.Transform(Transform.PlanarProjection(new Plane(new Point3d(0, 0, zMin), Vector3d.ZAxis)));
                // Extruding by zMax - zMin carries the wall from below the brep to above its top,
                // so it crosses every face in plan.
                var wall = Surface.CreateExtrusion(plan, new Vector3d(0, 0, zMax - zMin));
                plan.Dispose();
                return wall?.ToBrep();
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Each piece either ends up in output or is disposed here, and the return value counts the
        /// kept pieces. Invalid pieces and pieces with an area of at most 1e-9 are disposed without
        /// classification.
        /// </summary>
        private static int KeepClassified(
            List<Brep> pieces,
            Polyline plan,
            bool keepInside,
            List<Brep> output)
        {
            var kept = 0;
            foreach (var piece in pieces)
            {
                if (piece == null || !piece.IsValid)
                {
                    piece?.Dispose();
                    continue;
                }
                var amp = AreaMassProperties.Compute(piece);
                var area = amp?.Area ?? 0.0;
                if (area <= 1e-9)
                {
                    piece.Dispose();
                    continue; // zero-area sliver
                }
                
                // A point on the trimmed surface is used in place of the raw centroid, because the
                // centroid of a curved or L-shaped piece can fall outside it in plan. The centroid
                // is only the fallback.
                var probe = GetProbePointOnFace(piece, amp?.Centroid ?? piece.GetBoundingBox(true).Center);
                var pieceInside = IsPointInsidePolylineXY(plan, probe.X, probe.Y);

                // The keepInside flag picks which side survives; a probe on the polyline is
                // classed by IsPointInsidePolylineXY like any other point.
                var keep = keepInside ? pieceInside : !pieceInside;
                if (TrimDebug) RhinoApp.WriteLine($"    piece area={area:F3} inside={pieceInside} keep={keep}");
                if (keep)
                {
                    output.Add(piece);
                    kept++;
                }
                else
                {
                    piece.Dispose();
                }
            }
            return kept;
        }
        
        /// <summary>
        /// This returns the first parameter grid point that lies strictly inside a trimmed face.
        /// Each face is scanned on a 15×15 grid and then a 47×47 grid before the next face is
        /// tried, and grid edges are skipped.
        /// </summary>
        private static Point3d GetProbePointOnFace(Brep piece, Point3d fallback)
        {
            foreach (var f in piece.Faces)
            {
                var du = f.Domain(0);
                var dv = f.Domain(1);
                foreach (var div in new[] { 16, 48 })
                {
                    for (var i = 1; i < div; i++)
                    {
                        var u = du.ParameterAt((double)i / div);
                        for (var j = 1; j < div; j++)
                        {
                            var v = dv.ParameterAt((double)j / div);
                            // The untrimmed parameter domain can extend beyond the trim loops, so
                            // every candidate is checked against the trimmed face.
                            if (f.IsPointOnFace(u, v) == PointFaceRelation.Interior)
                            {
                                return f.PointAt(u, v);
                            }
                        }
                    }
                }
            }
            return fallback;
        }

        // A cut is complete when some piece lies mostly within the trim loop.
        private static bool CutIsComplete(Brep[] pieces, Polyline trimPoly)
        {
            // If there are no pieces, the cut is not complete. Without a closed trim loop there is
            // nothing to judge against, so the cut is accepted.
            if (pieces == null || pieces.Length == 0) return false;
            if (trimPoly == null || !trimPoly.IsClosed) return true;

            foreach (var p in pieces)
            {
                var f = InsideFractionXY(p, trimPoly, out var n);
                // The n > 0 check skips pieces for which InsideFractionXY had no evidence and
                // returned -1.
                if (n > 0 && f >= 0.5) return true;
            }
            return false;
        }

        // Projects a curve onto a brep in whichever Z direction actually hits, and joins the
        // pieces.
        private static List<Curve> ProjectAndJoin(Curve curve, Brep surfaceBrep, double tol)
        {
            var result = new List<Curve>();
            // Upward projection is tried before downward, the reverse of ProjectCurveOntoBrep.
            var dirs = new[] { Vector3d.ZAxis, -Vector3d.ZAxis };
            foreach (var dir in dirs)
            {
                var pieces = Curve.ProjectToBrep(curve, surfaceBrep, dir, tol);
                if (pieces == null || pieces.Length == 0) continue;
                var joined = Curve.JoinCurves(pieces, tol * 10) ?? pieces;
                var curves = ForceClose(joined, tol);
                // The first direction that gives any closed curve wins. Otherwise its open
                // fragments are kept and the other direction is tried.
                if (curves.Any(c => c.IsClosed)) return curves;
                result.AddRange(joined);
            }
            // Open fragments from both directions are joined together in one more attempt, and if
            // JoinCurves returns null the unjoined list is used.
            return result.Count > 1 ? ForceClose(Curve.JoinCurves(result, tol * 10) ?? result.ToArray(), tol) : ForceClose(result, tol);
        }

        private static List<Curve> ForceClose(IEnumerable<Curve> curves, double tol)
        {
            var result = new List<Curve>();
            foreach (var cv in curves)
            {
                if (cv == null) continue;
                // Only gaps up to 10×tol are closed, and the curve is changed in place. Curves
                // with wider gaps pass through open, while nulls are dropped.
                if (!cv.IsClosed && cv.PointAtStart.DistanceTo(cv.PointAtEnd) <= tol * 10) cv.MakeClosed(tol * 10);
                result.Add(cv);
            }
            return result;
        }

        // Every face of a brep as its own single-face brep, or null for a single-face brep.
        private static Brep[] ExplodeFaces(Brep brep)
        {
            var list = new List<Brep>();
            foreach (var f in brep.Faces) list.Add(f.DuplicateFace(false));
            // Returning null when there is one face or none lets callers tell that there is
            // nothing to explode.
            return list.Count > 1 ? list.ToArray() : null;
        }

        // Classifies pieces by the point closest to their centroid, tested against the
        // polyline in its own plane; falls back to the largest piece by area.
        private static void FallbackKeep(IList<Brep> pieces, Polyline poly, bool keepInsidePiece, List<Brep> sink)
        {
            var pline = poly.ToPolylineCurve();
            // The test plane is the best-fit plane of the points, else the curve's own plane, else
            // world XY.
            if (Plane.FitPlaneToPoints(poly, out var plane) != PlaneFitResult.Success
                && !pline.TryGetPlane(out plane)) plane = Plane.WorldXY;
            // The tolerance comes from RhinoDoc.ActiveDoc, so this needs an open document.
            var tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            Brep biggest = null;
            var biggestArea = double.MinValue;
            var kept = false;
            foreach (var p in pieces)
            {
                // Pieces whose area cannot be computed can neither be classified nor become the
                // biggest.
                var amp = AreaMassProperties.Compute(p);
                if (amp != null)
                {
                    if (amp.Area > biggestArea)
                    {
                        biggestArea = amp.Area;
                        biggest = p;
                    }

                    var cpClose = p.ClosestPoint(amp.Centroid);
                    // The closest point on the piece to its centroid is tested. A point reported
                    // as coincident with the curve does not count as inside.
                    if ((pline.Contains(cpClose, plane, tol) == PointContainment.Inside) == keepInsidePiece)
                    {
                        sink.Add(p);
                        kept = true;
                    }
                }
            }
            if (kept) return;

            // Nothing classified: keep the biggest piece, or everything but it.
            RhinoApp.WriteLine("Welrolor: trim classification fell back to area (curve likely non-planar).");
            // When nothing matched, keeping inside keeps only the largest piece. Keeping outside
            // keeps every other piece, including ones whose area failed.
            if (keepInsidePiece)
            {
                if (biggest != null) sink.Add(biggest);
                return;
            }
            foreach (var p in pieces) if (!ReferenceEquals(p, biggest)) sink.Add(p);
        }

        #endregion

        #region GRASSHOPPER COMPONENT HELPERS

        /// <summary>
        /// The input breps are returned by reference, not copied. A null or empty array or a null
        /// polyline gives an empty list.
        /// </summary>
        public static List<Brep> FilterBrepsByPolygonRelationship(
            Brep[] splitBreps,
            Polyline trimmingPolyline,
            PolygonRelationship targetRelationship,
            double? deflationDistance = null)
        {
            var filteredBreps = new List<Brep>();
            if (splitBreps == null || splitBreps.Length == 0 || trimmingPolyline == null)
            {
                return filteredBreps;
            }

            // When no distance is passed, the default comes from GetDeflationDistance().
            var deflation = deflationDistance ?? GetDeflationDistance();

            foreach (var brep in splitBreps)
            {
                if (ShouldKeepBrep(brep, trimmingPolyline, targetRelationship, deflation))
                {
                    filteredBreps.Add(brep);
                }
            }

            return filteredBreps;
        }

        private static bool ShouldKeepBrep(Brep piece, Polyline trimmingPolyline, PolygonRelationship targetRelationship, double deflation)
        {
            if (piece == null || trimmingPolyline == null || !trimmingPolyline.IsClosed)
            {
                return false;
            }

            // Probe the piece's own surface.
            var inside = InsideFractionXY(piece, trimmingPolyline, out var samples);
            // With no evidence at all, InsideFractionXY returns -1 with zero samples, and the
            // piece is rejected.
            if (samples == 0)
            {
                return false;
            }

            // The majority of the samples decides the side.
            var pieceInside = inside >= 0.5;
            if (targetRelationship == PolygonRelationship.Inside)
            {
                return pieceInside;
            }

            // Only Inside and Outside select pieces; any other relationship rejects every piece.
            return targetRelationship == PolygonRelationship.Outside ? !pieceInside : false;
        }
        
        // Fraction of interior face samples that lie inside the polyline in XY;
        // -1 when no usable evidence existed at all.
        private static double InsideFractionXY(Brep piece, Polyline trimmingPolyline, out int samples)
        {
            samples = 0;
            var inside = 0;
            foreach (var face in piece.Faces)
            {
                Interval du, dv;
                // The sampling box is the outer trim loop's bounding box in parameter space, so
                // the samples cover the trimmed region rather than the whole surface domain. The
                // full domain is used when that box is flat or missing.
                var c2d = face.OuterLoop?.To2dCurve();
                var bb = c2d != null ? c2d.GetBoundingBox(true) : BoundingBox.Unset;
                if (bb.IsValid && bb.Max.X > bb.Min.X && bb.Max.Y > bb.Min.Y)
                {
                    du = new Interval(bb.Min.X, bb.Max.X);
                    dv = new Interval(bb.Min.Y, bb.Max.Y);
                }
                else
                {
                    du = face.Domain(0);
                    dv = face.Domain(1);
                }
                // An 8×8 grid at ninths of each interval, with edges excluded, gives up to 64
                // samples per face, and only points strictly inside the trimmed face count. For
                // example, 40 of 50 counted points inside gives 0.8.
                for (var i = 1; i < 9; i++)
                for (var j = 1; j < 9; j++)
                {
                    var u = du.ParameterAt(i / 9.0);
                    var v = dv.ParameterAt(j / 9.0);
                    if (face.IsPointOnFace(u, v) != PointFaceRelation.Interior) continue;
                    var p = face.PointAt(u, v);
                    samples++;
                    if (IsPointInsidePolylineXY(trimmingPolyline, p.X, p.Y)) inside++;
                }
            }
            // When no grid point landed inside, the closest point to the centroid serves as a
            // single sample. If the area also fails, the result is -1.
            if (samples == 0)
            {
                var amp = AreaMassProperties.Compute(piece);
                if (amp != null)
                {
                    var cp = piece.ClosestPoint(amp.Centroid);
                    samples = 1;
                    if (IsPointInsidePolylineXY(trimmingPolyline, cp.X, cp.Y)) inside = 1;
                }
            }
            return samples > 0 ? (double)inside / samples : -1.0;
        }

        #endregion

        #region MESH PATCH LOGIC (MESH CREATOR)

        /// <summary>
        /// This returns null when PrepareBoundaryForPatch rejects the boundary; otherwise it
        /// returns the patch from Mesh.CreatePatch moved back into world coordinates.
        /// </summary>
        private static Mesh CreateMeshPatchGated(
            Polyline outerBoundary,
            double angleToleranceRadians,
            IEnumerable<Curve> innerBoundaryCurves,
            IEnumerable<Point3d> innerPoints,
            int divisions,
            string context)
        {
            var boundary = PrepareBoundaryForPatch(outerBoundary, context);
            if (boundary == null) return null;

            // Far from the origin, patch at local scale, then lift back.
            var shift = OriginShift.For(boundary.BoundingBox);
            if (shift.Active)
            {
                // The boundary is duplicated when it is still the caller's polyline, so ToLocal
                // does not act on the caller's own polyline.
                if (ReferenceEquals(boundary, outerBoundary)) boundary = boundary.Duplicate();
                shift.ToLocal(boundary);
            }

            List<Curve> localInner = null;
            if (innerBoundaryCurves != null)
            {
                localInner = new List<Curve>();
                foreach (var c in innerBoundaryCurves)
                {
                    if (c == null) continue;
                    // Inner curves are copied only when a shift is active; otherwise the caller's
                    // curves are passed through.
                    if (!shift.Active) { localInner.Add(c); continue; }
                    var lc = c.DuplicateCurve();
                    shift.ToLocal(lc);
                    localInner.Add(lc);
                }
            }

            List<Point3d> localPts = null;
            if (innerPoints != null)
            {
                localPts = new List<Point3d>();
                foreach (var p in innerPoints) localPts.Add(shift.ToLocal(p));
            }

            // The arguments mean no pullback surface, no inner curves used on both sides and no
            // trimback.
            var mesh = Mesh.CreatePatch(boundary, angleToleranceRadians, null, localInner, null, localPts, false, divisions);
            // The patch was built in local coordinates, so it is moved back before it is returned.
            if (mesh != null) shift.ToWorld(mesh);
            return mesh;
        }
        
        #endregion
    }
}
