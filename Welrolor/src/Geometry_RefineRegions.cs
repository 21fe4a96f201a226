/*
 * Fits patch surfaces to refine regions and measures how closely the resulting pieces follow each
 * region's loops. CreateRefineRegion turns an outer polyline and candidate holes into a
 * RefineRegion: contained, non-nested holes become region holes, and the rest become trim-only
 * curves. PatchRefineRegion fits a Brep patch through the flattened loops and nearby control
 * points in a shifted local frame, returns it to world space, trims it to the outer loop and cuts
 * away holes and trim-only curves. RefineMeasure samples every loop against the naked edges of
 * given breps, and RefineSplitCandidates turns runs of out-of-tolerance samples into scored split
 * points.
 */
using Eto.Drawing;
using ShapeUI;
using System.Linq;
using Welrolor.Properties;

namespace Welrolor {
	public partial class Geometry {
		/// <summary>
		/// Returns an empty list when boundary preparation fails or both patch attempts fail;
		/// otherwise returns the trimmed pieces, with holes and trim-only curves removed when there
		/// are any.
		/// </summary>
		private static System.Collections.Generic.List<Rhino.Geometry.Brep> PatchRefineRegion(RefineRegion region, RefineJob job, double tol) {
			var pieces = new System.Collections.Generic.List<Rhino.Geometry.Brep>();

			// A flatter boundary means fewer patch leaves
			double flatTol = System.Math.Max(RefineDocTol, tol * 0.25);
			// The region's own loop is duplicated so that ReduceSegments and the later shift leave
			// the region unchanged.
			var boundary = region.Outer.Points.Duplicate();
			boundary.ReduceSegments(flatTol);
			boundary = PrepareBoundaryForPatch(boundary, job.Label);
			if (boundary == null) {
				return pieces;
			}

			var flatHoles = new System.Collections.Generic.List<Rhino.Geometry.Polyline>();
			foreach (var hole in region.Holes) {
				var h = hole.Points.Duplicate();
				h.ReduceSegments(flatTol);
				// After reduction a closed hole needs at least four points (three corners plus the
				// repeated start); shorter or open holes are dropped here and are neither patched
				// nor cut.
				if (h.Count >= 4 && h.IsClosed) {
					flatHoles.Add(h);
				}
			}

			// Work near the origin so the patch solve keeps its precision
			var shift = OriginShift.For(boundary.BoundingBox);
			var local = boundary.Duplicate();
			// Only the duplicate is shifted; the world-space boundary is kept for the
			// control-point box, the length sum and the trim after the patch returns to world
			// space.
			shift.ToLocal(local);

			// Fidelity sets the patch grid: one leaf per preset cell along the larger extent, clamped
			var localBox = local.BoundingBox;
			double width = System.Math.Max(localBox.Max.X - localBox.Min.X, localBox.Max.Y - localBox.Min.Y);
			int fidelity = System.Math.Max(1, (int) Runtime.ShapeData.Fidelity.CurrentValue);
			double cellSize = RefineMetresToDoc(Runtime.Presets._patchBaseCellSize) / fidelity;
			// Worked example: cell size 2, fidelity 1, width 50 gives ceil(25) = 25; maximum is
			// max(24, min(150, 12)) = 24, so count becomes 24. At fidelity 20 the maximum rises to
			// 150, and the count never drops below 4.
			int count = cellSize > 0 ? (int) System.Math.Ceiling(width / cellSize) : 24;
			int maximum = System.Math.Max(24, System.Math.Min(150, 12 * fidelity));
			count = System.Math.Max(4, System.Math.Min(count, maximum));

			var boundaryCurve = local.ToNurbsCurve();
			var edges = new System.Collections.Generic.List<Rhino.Geometry.GeometryBase> { boundaryCurve };
			// Lengths come from the unshifted polylines and are summed over the outer loop and
			// every kept hole.
			double localLength = boundary.Length;
			foreach (var hole in flatHoles) {
				var l = hole.Duplicate();
				shift.ToLocal(l);
				edges.Add(l.ToNurbsCurve());
				localLength += hole.Length;
			}

			var geom = new System.Collections.Generic.List<Rhino.Geometry.GeometryBase>();
			// The point budget grows with the grid, for example count 24 gives 1152 points and
			// count 4 gives the floor of 500; points are selected in world space, then moved into
			// the local frame.
			var shifted = RefineControlPoints(job.ControlPoints, boundary.BoundingBox, System.Math.Max(500, count * count * 2));
			if (shifted != null) {
				foreach (var p in shifted) {
					geom.Add(new Rhino.Geometry.Point(shift.ToLocal(p)));
				}
			}

			// Initial spacing from the region size
			double spacing = AdaptivePatchSpacing(RefineMetresToDoc(0.01), localLength, count);
			double patchSag = System.Math.Max(RefineMetresToDoc(TessellationSagMetres), RefineDocTol);
			// Passed as CreatePatch's fixed-edge flags, so none of the four edges is held fixed;
			// count is used for both the u and v span counts, with trimming on and tangency off.
			var uniform = new bool[] { false, false, false, false };

			Rhino.Geometry.Brep surface = null;
			var geometry = new System.Collections.Generic.List<Rhino.Geometry.GeometryBase>(edges);
			geometry.AddRange(geom);
			surface = Rhino.Geometry.Brep.CreatePatch(geometry, null, count, count, true, false, spacing, job.Flexibility, job.SurfacePull, uniform, patchSag);

			// If the patch with the hole curves fails, fit to the outer boundary alone
			if (surface == null || !surface.IsValid) {
				surface?.Dispose();
				var fallback = new System.Collections.Generic.List<Rhino.Geometry.GeometryBase> { boundaryCurve };
				fallback.AddRange(geom);
				surface = Rhino.Geometry.Brep.CreatePatch(fallback, null, count, count, true, false, spacing, job.Flexibility, job.SurfacePull, uniform, patchSag);
			}
			if (surface == null || !surface.IsValid) {
				surface?.Dispose();
				return pieces;
			}

			// Must happen before trimming, because the trim and cutter curves are all in world
			// coordinates.
			shift.ToWorld(surface);

			// Cut the patch to the region, then cut away the holes
			var cut = RefineEnsureTrimmed(surface, boundary);
			var holeCutters = new System.Collections.Generic.List<Rhino.Geometry.Curve>();
			foreach (var hole in flatHoles) {
				holeCutters.Add(hole.ToNurbsCurve());
			}
			// Trim-only curves from CreateRefineRegion cut the patch like holes even though they
			// were never fitted.
			foreach (var cutter in region.TrimOnly) {
				if (cutter != null) {
					holeCutters.Add(cutter.ToNurbsCurve());
				}
			}
			if (holeCutters.Count == 0) {
				return cut;
			}

			// With keepInsidePiece false, only the parts outside every cutter survive, and the
			// pieces in cut are consumed by the call.
			pieces.AddRange(TrimPiecesByCurves(cut, holeCutters, false));
			return pieces;
		}

		/// <summary>
		/// Returns the patch itself when it already looks trimmed to the region or trimming yields
		/// nothing; otherwise it disposes the patch and returns the trimmed pieces.
		/// </summary>
		private static System.Collections.Generic.List<Rhino.Geometry.Brep> RefineEnsureTrimmed(Rhino.Geometry.Brep patch, Rhino.Geometry.Polyline outer) {
			var kept = new System.Collections.Generic.List<Rhino.Geometry.Brep>();

			// An untrimmed patch has four straight trims, so trim it to the region
			bool needsTrim = patch.Curves2D.Count == 4 && patch.Curves2D.All(c => c.Degree == 1);
			// A patch that spreads well beyond the region's area is trimmed too
			double regionArea = System.Math.Abs(RefineAreaXY(outer));
			// A 5% margin: for a region of area 100, a patch whose faces cover more than 105 in
			// plan is trimmed. A zero-area outline disables this test.
			bool bulges = regionArea > 0 && RefineFacePlanAreaXY(patch) > regionArea * 1.05;
			if (!needsTrim && !bulges) {
				kept.Add(patch);
				return kept;
			}

			// Passes true, the same flag TrimPiecesByCurves uses to keep the parts inside a
			// cutter.
			var trimmed = TrimSurfaceByCurves(patch, new System.Collections.Generic.List<Rhino.Geometry.Curve> { outer.ToNurbsCurve() }, true);
			// Keeping the untrimmed patch here avoids losing the surface entirely when the trim
			// fails.
			if (trimmed.Count == 0) {
				kept.Add(patch);
				return kept;
			}
			patch.Dispose();
			kept.AddRange(trimmed);
			return kept;
		}

		// Cut every piece by the curves: keepInsidePiece keeps only the parts inside a cutter, otherwise the parts outside the cutters survive
		public static System.Collections.Generic.List<Rhino.Geometry.Brep> TrimPiecesByCurves(System.Collections.Generic.List<Rhino.Geometry.Brep> pieces, System.Collections.Generic.List<Rhino.Geometry.Curve> cutters, bool keepInsidePiece = false) {
			// Every non-null input piece is either returned unchanged or disposed, so callers must
			// not use an input piece afterwards unless it appears in the result.
			var result = new System.Collections.Generic.List<Rhino.Geometry.Brep>();
			if (pieces == null) {
				return result;
			}

			foreach (var piece in pieces) {
				if (piece == null) {
					continue;
				}
				var box = piece.GetBoundingBox(true);
				// The cutter filter compares bounding boxes in XY only and skips null cutters; a
				// null cutter list leaves every piece without nearby cutters.
				var nearby = cutters == null ? new System.Collections.Generic.List<Rhino.Geometry.Curve>() : cutters.Where(c => c != null && RefineBoxesOverlapXY(c.GetBoundingBox(true), box)).ToList();

				// A cutter never reaches this piece, so a kept piece is unchanged and an excluded one produces nothing
				if (nearby.Count == 0) {
					if (keepInsidePiece) {
						piece.Dispose();
					} else {
						result.Add(piece);
					}
					continue;
				}

				result.AddRange(TrimSurfaceByCurves(piece, nearby, keepInsidePiece));
				piece.Dispose();
			}
			return result;
		}

		// Use the control points around the region so the patch fairs through them.
		// When the region holds more than `budget`, keep a regular subset
		private static System.Collections.Generic.List<Rhino.Geometry.Point3d> RefineControlPoints(System.Collections.Generic.List<Rhino.Geometry.Point3d> all, Rhino.Geometry.BoundingBox box, int budget) {
			// Returns null, not an empty list, when there is nothing to use; the caller then adds
			// no points.
			if (all == null || all.Count == 0 || !box.IsValid) {
				return null;
			}

			// The search window is the box grown by 10% of its larger XY extent on every side, for
			// example 10 for a 100 by 40 box; Z is not tested.
			double pad = System.Math.Max(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y) * 0.1;
			double minX = box.Min.X - pad;
			double maxX = box.Max.X + pad;
			double minY = box.Min.Y - pad;
			double maxY = box.Max.Y + pad;

			var kept = new System.Collections.Generic.List<Rhino.Geometry.Point3d>();
			foreach (var p in all) {
				if (p.X >= minX && p.X <= maxX && p.Y >= minY && p.Y <= maxY) {
					kept.Add(p);
				}
			}
			if (kept.Count == 0) {
				return null;
			}

			// The step is ceil(kept / budget), for example 1200 points with budget 500 give step 3
			// and 400 points, so the subset can be well under the budget.
			int step = System.Math.Max(1, (kept.Count + budget - 1) / budget);
			if (step == 1) {
				return kept;
			}
			var subset = new System.Collections.Generic.List<Rhino.Geometry.Point3d>(kept.Count / step + 1);
			for (int i = 0; i < kept.Count; i += step) {
				subset.Add(kept[i]);
			}
			return subset;
		}

		/// <summary>
		/// Samples each loop of the region at a regular spacing, measures each sample's distance to
		/// the nearest naked edge (capped at cap), and accumulates the maximum and the weighted
		/// excess over tol; an empty report comes back when the loops have no length.
		/// </summary>
		private static RefineGapReport RefineMeasure(RefineRegion region, System.Collections.Generic.List<Rhino.Geometry.Brep> breps, double tol, double cap, int newSplitId = 0) {
			var report = new RefineGapReport();
			var loops = RefineRegionLoops(region);

			double perimeter = 0;
			foreach (var loop in loops) {
				perimeter += loop.Points.Length;
			}
			if (perimeter <= 0) {
				return report;
			}

			// Sample spacing from the loop length, with a fixed minimum
			double spacing = System.Math.Max(RefineMetresToDoc(0.2), perimeter / 4000);
			var segments = RefineNakedEdges(breps);
			// Each segment's box is stored with its list index as the id, which
			// RefineNearestSegment uses to look the segment up again.
			using (var tree = new Rhino.Geometry.RTree()) {
				for (int i = 0; i < segments.Count; i++) {
					tree.Insert(segments[i].BoundingBox, i);
				}

				for (int loopIndex = 0; loopIndex < loops.Count; loopIndex++) {
					var samples = new System.Collections.Generic.List<RefineGapSample>();
					report.PerLoop.Add(samples);

					var loop = loops[loopIndex];
					var pl = loop.Points;
					for (int i = 0; i < pl.Count - 1; i++) {
						var a = pl[i];
						var edge = pl[i + 1] - a;
						double edgeLength = edge.Length;
						if (edgeLength <= 0) {
							continue;
						}

						// The tangent is flattened to XY, so a purely vertical edge cannot be
						// unitized and is skipped without samples.
						var tangent = new Rhino.Geometry.Vector3d(edge.X, edge.Y, 0);
						if (!tangent.Unitize()) {
							continue;
						}
						bool onNewSplit = newSplitId != 0 && loop.SplitId[i] == newSplitId;
						// Samples sit at the midpoints of n equal sub-intervals, for example an
						// edge of 1.0 at spacing 0.2 gives n = 5, samples at 0.1, 0.3, ..., 0.9
						// and weight 0.2 each.
						int n = System.Math.Max(1, (int) System.Math.Ceiling(edgeLength / spacing));
						double weight = edgeLength / n;
						for (int k = 0; k < n; k++) {
							var p3 = a + edge * ((k + 0.5) / n);
							double dev = segments.Count == 0 ? cap : RefineNearestSegment(tree, segments, p3, cap);
							samples.Add(new RefineGapSample { Loop = loopIndex, Point = p3, Tangent = tangent, Weight = weight, Deviation = dev });
							if (dev > report.Max) {
								report.Max = dev;
							}
							if (dev > tol) {
								// Excess is the length-weighted overshoot, so a 0.2 sample that is
								// 0.05 over tol adds 0.01.
								report.Excess += (dev - tol) * weight;
							}
							// Samples on the split named by newSplitId only raise MaxOnNewSplit;
							// all other samples feed ExcessOnParent. A newSplitId of zero treats
							// every sample as a parent sample.
							if (onNewSplit) {
								report.MaxOnNewSplit = System.Math.Max(report.MaxOnNewSplit, dev);
							} else if (dev > tol) {
								report.ExcessOnParent += (dev - tol) * weight;
							}
						}
					}
				}
			}
			return report;
		}

		/// <summary>
		/// Only segments whose boxes meet the cube of half-size cap around q are measured, using
		/// the distance to the finite segment; the result never exceeds cap.
		/// </summary>
		private static double RefineNearestSegment(Rhino.Geometry.RTree tree, System.Collections.Generic.List<Rhino.Geometry.Line> segments, Rhino.Geometry.Point3d q, double cap) {
			double best = cap;
			var box = new Rhino.Geometry.BoundingBox(q.X - cap, q.Y - cap, q.Z - cap, q.X + cap, q.Y + cap, q.Z + cap);
			tree.Search(box, (sender, e) => {
				double d = segments[e.Id].DistanceTo(q, true);
				if (d < best) {
					best = d;
				}
			});
			return best;
		}

		/// <summary>
		/// Only edges used by a single face are collected; each is tessellated and split into line
		/// segments, skipping zero-length ones.
		/// </summary>
		private static System.Collections.Generic.List<Rhino.Geometry.Line> RefineNakedEdges(System.Collections.Generic.IEnumerable<Rhino.Geometry.Brep> breps) {
			var segments = new System.Collections.Generic.List<Rhino.Geometry.Line>();
			foreach (var brep in breps) {
				if (brep == null) {
					continue;
				}
				foreach (var edge in brep.Edges) {
					if (edge.Valence != Rhino.Geometry.EdgeAdjacency.Naked) {
						continue;
					}
					using (var crv = ((Rhino.Geometry.Curve) edge).DuplicateCurve()) {
						var pl = RefineTessellate(crv);
						if (pl == null) {
							continue;
						}
						for (int i = 0; i < pl.Count - 1; i++) {
							if (pl[i].DistanceTo(pl[i + 1]) > 0) {
								segments.Add(new Rhino.Geometry.Line(pl[i], pl[i + 1]));
							}
						}
					}
				}
			}
			return segments;
		}

		// A curve that is not already a polyline is converted with a sag tolerance
		private static Rhino.Geometry.Polyline RefineTessellate(Rhino.Geometry.Curve crv) {
			if (crv == null) {
				return null;
			}
			if (crv.TryGetPolyline(out var pl)) {
				return pl;
			}
			// The angle and length caps keep one edge from turning into an excessive number of segments
			double sag = System.Math.Max(RefineDocTol, RefineMetresToDoc(TessellationSagMetres));
			// Tolerance is the sag (at least the document tolerance), the angle limit is 2
			// degrees, there is no minimum length, and segments are at most 0.5 metre long. A
			// failed conversion returns null.
			using (var pc = crv.ToPolyline(sag, Rhino.RhinoMath.ToRadians(2), 0, RefineMetresToDoc(0.5))) {
				if (pc != null && pc.TryGetPolyline(out pl)) {
					return pl;
				}
			}
			return null;
		}

		private static System.Collections.Generic.List<RefineSplitCandidate> RefineSplitCandidates(RefineGapReport report, double tol) {
			var candidates = new System.Collections.Generic.List<RefineSplitCandidate>();
			var seen = new System.Collections.Generic.HashSet<RefineGapSample>();

			foreach (var samples in report.PerLoop) {
				int n = samples.Count;
				if (n == 0) {
					continue;
				}

				// The first in-tolerance sample is used as the start of a cyclic walk, so a bad
				// run that wraps past the loop's last sample stays one run; with no clean sample
				// the whole loop is one run.
				int clean = -1;
				for (int i = 0; i < n; i++) {
					if (samples[i].Deviation <= tol) {
						clean = i;
						break;
					}
				}

				var runs = new System.Collections.Generic.List<System.Collections.Generic.List<RefineGapSample>>();
				if (clean < 0) {
					runs.Add(new System.Collections.Generic.List<RefineGapSample>(samples));
				} else {
					// Example with deviations bad, ok, bad, bad, ok, bad and clean = 1: the walk
					// visits 1..5 then 0, giving the runs {2, 3} and {5, 0}.
					int j = 0;
					while (j < n) {
						if (samples[(clean + j) % n].Deviation <= tol) {
							j++;
							continue;
						}
						var run = new System.Collections.Generic.List<RefineGapSample>();
						while (j < n && samples[(clean + j) % n].Deviation > tol) {
							run.Add(samples[(clean + j) % n]);
							j++;
						}
						runs.Add(run);
					}
				}

				foreach (var run in runs) {
					var worst = run.OrderByDescending(x => x.Deviation).First();
					double length = run.Sum(x => x.Weight);
					double acc = 0;
					// The midpoint is the first sample where the accumulated weight reaches half
					// the run length; the last sample stands in if rounding prevents that.
					var mid = run[run.Count - 1];
					foreach (var s in run) {
						acc += s.Weight;
						if (acc >= length * 0.5) {
							mid = s;
							break;
						}
					}

					RefineAddCandidate(candidates, seen, mid, worst.Deviation);
					// The worst sample is scored just below the midpoint so that, within a run,
					// the midpoint ranks first; if they are the same sample the second call is
					// ignored.
					RefineAddCandidate(candidates, seen, worst, worst.Deviation * 0.999);

					double budget = length;
					// Further candidates fall at about 1/16, 3/16, 5/16 ... of the run length, for
					// example thresholds 0.1, 0.3, 0.5 for a run of 1.6, each scored by its own
					// deviation.
					double step = budget / 16;
					acc = 0;
					foreach (var s in run) {
						acc += s.Weight;
						if (acc < step) {
							continue;
						}
						RefineAddCandidate(candidates, seen, s, s.Deviation);
						step += budget / 8;
					}
				}
			}
			return candidates.OrderByDescending(c => c.Score).ToList();
		}

		private static void RefineAddCandidate(System.Collections.Generic.List<RefineSplitCandidate> list, System.Collections.Generic.HashSet<RefineGapSample> seen, RefineGapSample s, double score) {
			// A sample that the set already holds is ignored, so the first score given to it is
			// the one kept.
			if (!seen.Add(s)) {
				return;
			}
			list.Add(new RefineSplitCandidate { Point = s.Point, Tangent = s.Tangent, Score = score });
		}

		/// <summary>
		/// Looks only at segments that carry a nonzero SplitId and measures them against the line
		/// through p along inward.
		/// </summary>
		private static bool RefineTooCloseToSplit(RefineRegion region, Rhino.Geometry.Point3d p, Rhino.Geometry.Vector3d inward, double minGap) {
			foreach (var loop in RefineRegionLoops(region)) {
				var pl = loop.Points;
				for (int i = 0; i < loop.SegmentCount; i++) {
					if (loop.SplitId[i] == 0) {
						continue;
					}
					var a = pl[i];
					var b = pl[i + 1];
					var e = new Rhino.Geometry.Vector3d(b.X - a.X, b.Y - a.Y, 0);
					double len = e.Length;
					if (len <= 0) {
						continue;
					}
					e /= len;
					// If inward has unit length, this skips segments whose direction is more than
					// about 20 degrees from parallel (or antiparallel) to inward.
					if (System.Math.Abs(e.X * inward.Y - e.Y * inward.X) > 0.34) {
						continue;
					}
					double mx = (a.X + b.X) * 0.5;
					double my = (a.Y + b.Y) * 0.5;
					// If inward has unit length, this is the perpendicular distance from the
					// segment midpoint to the line through p along inward.
					if (System.Math.Abs(inward.X * (my - p.Y) - inward.Y * (mx - p.X)) < minGap) {
						return true;
					}
				}
			}
			return false;
		}

		private static RefineRegion CreateRefineRegion(Rhino.Geometry.Polyline outer, System.Collections.Generic.IEnumerable<Rhino.Geometry.Polyline> holes, string label) {
			// Open input is closed by repeating its first point, and the caller's polylines are
			// duplicated, never changed.
			if (outer == null || outer.Count < 4) {
				return null;
			}

			var o = outer.Duplicate();
			if (!o.IsClosed) {
				o.Add(o[0]);
			}
			var boundary = PrepareBoundaryForPatch(o, label);
			if (boundary == null) {
				return null;
			}

			var region = new RefineRegion {
				Outer = RefineLoopFrom(boundary, true)
			};
			if (region.Outer == null) {
				return null;
			}

			// Containment tests allow ten times the document tolerance.
			double containTol = RefineDocTol * 10;
			var trees = new System.Collections.Generic.List<Rhino.Geometry.Polyline>();
			if (holes != null) {
				foreach (var hole in holes) {
					if (hole == null || hole.Count < 4) {
						continue;
					}
					var pl = hole.Duplicate();
					if (!pl.IsClosed) {
						pl.Add(pl[0]);
					}
					// Holes inside the outer loop become region holes; the rest only trim
					if (IsPolylineInsideXY(pl, region.Outer.Points, containTol)) {
						trees.Add(pl);
					} else {
						region.TrimOnly.Add(pl);
					}
				}
			}

			// An entry stays true while the hole is kept; it becomes false when the hole lies
			// inside another hole that is still kept.
			var removed = new bool[trees.Count];
			for (int i = 0; i < removed.Length; i++) {
				removed[i] = true;
			}
			for (int i = 0; i < trees.Count; i++) {
				for (int j = 0; j < trees.Count && removed[i]; j++) {
					// Skipping already-dropped holes means that of two identical holes the first
					// is dropped and the second kept, instead of both.
					if (i == j || !removed[j]) {
						continue;
					}
					if (!RefineBoxesOverlapXY(trees[i].BoundingBox, trees[j].BoundingBox)) {
						continue;
					}
					// Only a nested hole merges into its parent; two partly overlapping holes stay independent
					if (IsPolylineInsideXY(trees[i], trees[j], containTol)) {
						removed[i] = false;
					}
				}
			}

			var kept = new System.Collections.Generic.List<Rhino.Geometry.Polyline>();
			for (int i = 0; i < trees.Count; i++) {
				if (!removed[i]) {
					continue;
				}
				var loop = RefineLoopFrom(trees[i], false);
				if (loop == null) {
					continue;
				}
				region.Holes.Add(loop);
				kept.Add(trees[i]);
			}
			// Two holes crossing each other make the region unsplittable
			for (int i = 0; i < kept.Count && region.Splittable; i++) {
				for (int j = i + 1; j < kept.Count; j++) {
					if (!RefineBoxesOverlapXY(kept[i].BoundingBox, kept[j].BoundingBox)) {
						continue;
					}
					if (ClipperHelpers.GetPolygonRelationship(kept[i], kept[j]) == PolygonRelationship.Intersecting) {
						region.Splittable = false;
						break;
					}
				}
			}
			return region;
		}

		private static RefineLoop RefineLoopFrom(Rhino.Geometry.Polyline source, bool counterClockwise) {
			if (source == null || source.Count < 3) {
				return null;
			}

			// Points closer than 1% of the document tolerance, with a floor of 1e-9, count as
			// duplicates.
			double minDist = System.Math.Max(1e-9, RefineDocTol * 0.01);
			var pl = new Rhino.Geometry.Polyline(source.Count + 1);
			foreach (var p in source) {
				if (pl.Count > 0 && pl[pl.Count - 1].DistanceTo(p) <= minDist) {
					continue;
				}
				pl.Add(p);
			}
			// Removes any trailing points that repeat the start, so [A, A, B, C, A] becomes [A, B,
			// C] and is then re-closed as [A, B, C, A].
			while (pl.Count > 1 && pl[pl.Count - 1].DistanceTo(pl[0]) <= minDist) {
				pl.RemoveAt(pl.Count - 1);
			}
			if (pl.Count < 3) {
				return null;
			}
			pl.Add(pl[0]);

			var loop = new RefineLoop(pl, null);
			loop.Orient(counterClockwise);
			return loop;
		}

		private static System.Collections.Generic.List<RefineLoop> RefineRegionLoops(RefineRegion region) {
			// The outer loop is always first, so loop index 0 in RefineMeasure is the outer
			// boundary.
			var loops = new System.Collections.Generic.List<RefineLoop> { region.Outer };
			loops.AddRange(region.Holes);
			return loops;
		}

		private static double RefineAreaXY(Rhino.Geometry.Polyline pl) {
			if (pl == null || pl.Count < 3) {
				return 0;
			}
			int n = pl.Count;
			// A closed polyline skips its repeated end point, while an open one wraps back to
			// index 0.
			int span = pl.IsClosed ? n - 1 : n;
			double ox = pl[0].X;
			double oy = pl[0].Y;
			double sum = 0;
			for (int i = 0; i < span; i++) {
				var a = pl[i];
				var b = pl[(i + 1) % n];
				// Coordinates are taken relative to the first vertex to limit rounding on large
				// values; the shoelace sum is signed, for example the square
				// (0,0),(1,0),(1,1),(0,1) gives +1.
				sum += (a.X - ox) * (b.Y - oy) - (b.X - ox) * (a.Y - oy);
			}
			return sum * 0.5;
		}

		private static double RefineNetArea(RefineRegion region) {
			double sum = 0;
			foreach (var loop in RefineRegionLoops(region)) {
				// Signed areas are summed, so holes subtract only when their orientation is
				// opposite to the outer loop.
				sum += RefineAreaXY(loop.Points);
			}
			return System.Math.Abs(sum);
		}

		private static double RefineThickness(RefineRegion region) {
			double perimeter = 0;
			foreach (var loop in RefineRegionLoops(region)) {
				var pl = loop.Points;
				for (int i = 0; i < pl.Count - 1; i++) {
					double dx = pl[i + 1].X - pl[i].X;
					double dy = pl[i + 1].Y - pl[i].Y;
					perimeter += System.Math.Sqrt(dx * dx + dy * dy);
				}
			}
			if (!(perimeter > 0)) {
				return 0;
			}
			// Twice area over perimeter, for example a 10 by 2 rectangle gives 40 / 24 = 1.67; a
			// long thin strip approaches its width.
			return 2 * RefineNetArea(region) / perimeter;
		}

		/// <summary>
		/// Adds the absolute plan area of each face's outer loop only; inner loops are not
		/// subtracted, and overlapping faces are counted twice.
		/// </summary>
		private static double RefineFacePlanAreaXY(Rhino.Geometry.Brep brep) {
			double sum = 0;
			foreach (var f in brep.Faces) {
				var lp = f.OuterLoop;
				if (lp == null) {
					continue;
				}
				using (var crv = lp.To3dCurve()) {
					var pl = RefineTessellate(crv);
					if (pl != null) {
						sum += System.Math.Abs(RefineAreaXY(pl));
					}
				}
			}
			return sum;
		}

		private static bool RefineBoxesOverlapXY(Rhino.Geometry.BoundingBox a, Rhino.Geometry.BoundingBox b) {
			// Touching boxes count as overlapping, Z is ignored, and an invalid box never
			// overlaps.
			return a.IsValid && b.IsValid && a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y;
		}
		/// <summary>
		/// Without an active document the TessellationSagMetres value is returned as is, without
		/// unit conversion.
		/// </summary>
		private static double RefineDocTol => Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? TessellationSagMetres;
		private static double RefineMetresToDoc(double metres) => ShapeUIHelpers.ConvertMeterToDocumentUnit(metres);
	}
}
