/*
 * Builds and edits Rhino curves through their Greville points, mainly to give a plan curve heights
 * that follow chosen slopes. A curve's segments become a jagged Greville matrix, one row of points
 * per segment, where a row's last point equals the next row's first. Address helpers move through
 * that matrix, and ReplacePointInMatrix keeps the shared points in step. Slopes are rise over the
 * length of the curve flattened onto the world XY plane, and points are carried between the master
 * curve and a lifted display curve by intersecting vertical lines through them. Many methods reset
 * the Domain of the curves passed in to [0,1], so callers see that change.
 */
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.UI;
using Rhino.Input.Custom;

namespace Welrolor
{
	public class Sketching
	{
		/// <summary>
		/// Shared by all code in the process since it is static; it starts as false.
		/// </summary>
		public static bool Override_2d_Label = false;

		/// <summary>
		/// When there are too few points, the degree falls back to the point count minus one: three
		/// points with degree 3 give a degree-2 curve. The placeholder control points and uniform
		/// knots only size the curve. SetGrevillePoints then places the control points so the given
		/// points become its Greville points.
		/// </summary>
		public static NurbsCurve CreateNurbsFromGrevillePoints(IEnumerable<Point3d> grevillePoints, int degree = 3)
		{
			degree = grevillePoints.Count() > degree ? degree : grevillePoints.Count() - 1;
			NurbsCurve nc = new NurbsCurve(degree, grevillePoints.Count());
			for (int i = 0; i < grevillePoints.Count(); i++)
				nc.Points[i] = new ControlPoint(0, i, 0);
			nc.Knots.CreateUniformKnots(1.0);
			nc.SetGrevillePoints(grevillePoints);
			return nc;
		}

		/// <summary>
		/// Each row becomes one NURBS segment whose degree follows its point count: 2 points give
		/// degree 1, 3 give 2, and 4 or more give 3. A single-point row has no span and is skipped.
		/// </summary>
		public static Curve CreateShapeCurveFromGrevilleMatrix(Point3d[][] grevilleMatrix)
		{
			var ncrvs = new List<NurbsCurve>();
			for (int i = 0; i < grevilleMatrix.Length; i++)
			{
				var count_Grevilles = grevilleMatrix[i].Count();
				int deg = 0;
				switch (count_Grevilles)
				{
					case 1:
						continue;
					case 2:
						deg = 1;
						break;
					case 3:
						deg = 2;
						break;
					default:
						deg = 3;
						break;
				}
				var ncrv = new NurbsCurve(deg, count_Grevilles);
				for (int j = 0; j < count_Grevilles; j++)
					ncrv.Points[j] = new ControlPoint(0, j, 0);
				ncrv.Knots.CreateUniformKnots(1.0);
				ncrv.SetGrevillePoints(grevilleMatrix[i]);
				ncrvs.Add(ncrv);
			}
			var pt = grevilleMatrix.Last().Last();
			var ptO = grevilleMatrix.First().First();

			// First and last Greville points within 0.001 of each other (squared distance under
			// 1e-6) mark a closed shape, which is joined so its seam stays at the first segment's
			// start.
			if (pt.DistanceToSquared(ptO) < 0.000001)
				return JoinToFormClosedCurve(ncrvs.Select(x => x.DuplicateCurve()).ToList());
			else
				return Curve.JoinCurves(ncrvs)[0];
		}

		/// <summary>
		/// The first curve's start is read before joining because the joined closed curve may get a
		/// different seam. The seam is then moved back to the parameter closest to that point,
		/// searched within 0.001. Open results are returned as joined.
		/// </summary>
		public static Curve JoinToFormClosedCurve(List<Curve> ncrvs)
		{
			var startPtO = ncrvs[0].PointAtStart;
			var crv = Curve.JoinCurves(ncrvs)[0];
			if (crv.IsClosed)
			{
				crv.ClosestPoint(startPtO, out double newStart, 0.001);
				crv.ChangeClosedCurveSeam(newStart);
			}
			return crv;
		}

		/// <summary>
		/// Reuses the given NURBS segments instead of building new ones, so ncrvs_ref[i] is changed
		/// in place by getting row i as its Greville points. The array needs at least as many
		/// entries as there are rows. If the join leaves more than one piece, a message is written
		/// and only the first piece is returned.
		/// </summary>
		public static Curve CreateShapeCurveFromGrevilleMatrix(Point3d[][] grevilleMatrix, NurbsCurve[] ncrvs_ref)
		{
			var ncrvs = new List<NurbsCurve>();
			for (int i = 0; i < grevilleMatrix.Length; i++)
			{
				var ncrv = ncrvs_ref[i];
				ncrv.SetGrevillePoints(grevilleMatrix[i]);
				ncrvs.Add(ncrv);
			}
			var crvs = Curve.JoinCurves(ncrvs);
			var crv = crvs[0];
			if (crvs.Length > 1) RhinoApp.WriteLine("ERROR");
			return crv;
		}

		/// <summary>
		/// For each segment of crv, g_matrix holds its Greville points sorted by parameter and
		/// g_params the parameters on crv of all but the first of them. g_segment_in_matrix holds
		/// the segment split at those Greville parameters, and segments_nurbs the segments with
		/// domains reset to [0,1]. CreateCurveBasedOnSlopeSegments reads piece h-1 as the stretch
		/// between points h-1 and h.
		/// </summary>
		public static void GetShapeSegmentsAndMatrix(Curve crv, out double[][] g_params, out Point3d[][] g_matrix, out Curve[][] g_segment_in_matrix, out NurbsCurve[] segments_nurbs)
		{
			var segments = crv.DuplicateSegments();
			segments_nurbs = segments.Select(i => i.ToNurbsCurve()).ToArray();
			// Sets the caller's curve domain so that the g_params values are fractions of [0,1].
			crv.Domain = new Interval(0, 1);
			g_segment_in_matrix = new Curve[segments.Length][];
			g_matrix = new Point3d[segments.Length][];
			g_params = new double[segments.Length][];
			for (int i = 0; i < segments_nurbs.Length; i++)
			{
				var ncrv = segments_nurbs[i];
				ncrv.Domain = new Interval(0, 1);
				var ts = ncrv.GrevilleParameters().ToList();
				ts.Sort();
				var pts = ts.Select(x => ncrv.PointAt(x)).ToList();
				g_matrix[i] = pts.ToArray();
				// The first Greville point is the segment's start, which is also the previous
				// segment's end, so each g_params row has one value fewer than its g_matrix row.
				pts.RemoveAt(0);
				var t_values = pts.Select(pt =>
				{
					crv.ClosestPoint(pt, out double crv_t_at_pt);
					return crv_t_at_pt;
				});
				g_params[i] = t_values.ToArray();
				g_segment_in_matrix[i] = ncrv.Split(ts);
			}
		}

		/// <summary>
		/// Rebuilds crv so it climbs at the given slope along its plan length, keeping each
		/// Greville point's X and Y and recomputing only Z. Each new height is the previous new
		/// height plus the piece's projected length times slope. With slope 0.1, a previous height
		/// of 2 and a 5-unit piece, the next height is 2.5.
		/// </summary>
		public static Curve SetSlope(Curve crv, double slope)
		{
			var segments = crv.DuplicateSegments();
			double delta_z = 0;
			var g_matrix = new Point3d[segments.Length][];
			for (int i = 0; i < segments.Length; i++)
			{
				var ncrv = segments[i].ToNurbsCurve();
				// Raising degree 2 to 3 samples the Greville points from a degree-3 form, matching
				// the degree the rebuild chooses for rows of four or more points.
				if (ncrv.Degree == 2) ncrv.IncreaseDegree(3);
				var ts = ncrv.GrevilleParameters();
				var crvs = ncrv.Split(ts);
				g_matrix[i] = new Point3d[crvs.Length + 1];
				// delta_z carries over from the previous segment's last point, so each segment
				// starts where the previous one ended and the rebuilt segments still join.
				g_matrix[i][0] = crvs[0].PointAtStart + new Vector3d(0, 0, delta_z);
				for (int j = 0; j < crvs.Length; j++)
				{
					var transform = Rhino.Geometry.Transform.PlanarProjection(Plane.WorldXY);
					var dupCrv = crvs[j].DuplicateCurve();
					dupCrv.Transform(transform);
					// The piece is flattened onto world XY, so delta_x is horizontal run, not 3D
					// length.
					var delta_x = dupCrv.GetLength();
					var pt0 = g_matrix[i][j];
					var ptO = crvs[j].PointAtEnd;
					var next_h = delta_x * slope + pt0.Z;
					// delta_z records how far this point moved from its original Z, for the next
					// segment's start.
					delta_z = next_h - ptO.Z;
					g_matrix[i][j + 1] = new Point3d(ptO.X, ptO.Y, next_h);
				}
			}
			return CreateShapeCurveFromGrevilleMatrix(g_matrix);
		}

		/// <summary>
		/// For each input point, intersects a vertical line through it with crv and keeps the hit
		/// nearest that point, giving the display point and its parameter on crv. Returns false at
		/// the first point with no hit, leaving later entries at their defaults.
		/// </summary>
		public static bool FindDisplayPointOnCurve(Curve crv, Point3d[] pts, out Point3d[] displayPts, out double[] ts, double tolerance = 0.00001)
		{
			displayPts = new Point3d[pts.Length];
			ts = new double[pts.Length];
			crv.Domain = new Interval(0, 1);
			for (int i = 0; i < pts.Length; i++)
			{
				// 1. Find ts
				// 1.1. Create line
				var line = new Line(pts[i], new Vector3d(0, 0, 1));
				// 1.2. Find intersections of Display Curve and the line
				var events = Intersection.CurveLine(crv, line, tolerance, tolerance);
				if (events.Count > 0)
				{
					displayPts[i] = events[0].PointA;
					ts[i] = events[0].ParameterA;
					var min_distance = pts[i].DistanceToSquared(displayPts[i]);
					for (int j = 1; j < events.Count; j++)
					{
						var pt = events[j].PointA;
						var distance2 = pts[i].DistanceToSquared(pt);
						if (distance2 < min_distance)
						{
							min_distance = distance2;
							displayPts[i] = events[j].PointA;
							ts[i] = events[j].ParameterA;
						}
					}
				}
				else
					return false;
			}
			return true;
		}

		/// <summary>
		/// Uses the same vertical search as the array overload but takes the first intersection
		/// reported rather than the nearest. On a miss it returns false, and the lists hold only
		/// the points found before it.
		/// </summary>
		public static bool FindDisplayPointOnCurve(Curve crv, List<Point3d> pts, out List<Point3d> displayPts, out List<double> ts, double tolerance = 0.00001)
		{
			displayPts = new List<Point3d>();
			ts = new List<double>();
			crv.Domain = new Interval(0, 1);
			for (int i = 0; i < pts.Count; i++)
			{
				// 1. Find ts
				// 1.1. Create line
				var line = new Line(pts[i], new Vector3d(0, 0, 1));
				// 1.2. Find intersections of Display Curve and the line
				var events = Intersection.CurveLine(crv, line, tolerance, tolerance);
				if (events.Count > 0)
				{
					displayPts.Add(events[0].PointA);
					ts.Add(events[0].ParameterA);
				}
				else
					return false;
			}
			return true;
		}

		/// <summary>
		/// Returns how far the segment's end must move in Z, with its start fixed, for rise over
		/// projected length to equal slope. Start Z 0, end Z 1, run 10 and slope 0.2 give 0 + 2 − 1
		/// = 1.
		/// </summary>
		public static double GetZDeltaFromSlope(Curve segment, double slope)
		{
			var transform = Rhino.Geometry.Transform.PlanarProjection(Plane.WorldXY);
			var nSeg = segment.ToNurbsCurve();
			nSeg.Transform(transform);
			var delta_x = nSeg.GetLength();
			var desired_delta_z = slope * delta_x;
			return segment.PointAtStart.Z + desired_delta_z - segment.PointAtEnd.Z;
		}

		/// <summary>
		/// One row per segment of sc holding that segment's Greville points; for a joined curve a
		/// row's last point is the next row's first.
		/// </summary>
		public static Point3d[][] CreateGrevilleMatrix(Curve sc)
		{
			var segments = sc.DuplicateSegments();
			var g_matrix = new Point3d[segments.Length][];
			for (int i = 0; i < segments.Length; i++)
			{
				var ncrv = segments[i].ToNurbsCurve();
				g_matrix[i] = ncrv.GrevillePoints().ToArray();
			}
			return g_matrix;
		}

		/// <summary>
		/// Sorts ts in place, so the caller's list is reordered, and needs at least one value. Two
		/// values return the single piece between them. Otherwise the curve is split at all values,
		/// and the pieces before the first value and after the last are dropped unless those values
		/// are 0 and 1. A closed curve also gets 0 added in front before splitting.
		/// </summary>
		public static Curve[] SubCurve(Curve curve, List<double> ts)
		{
			ts.Sort();
			bool is_first = ts[0] == 0;
			bool is_last = ts[ts.Count - 1] == 1;
			if (ts.Count == 2) return new Curve[] { SubCurve(curve, new Interval(ts[0], ts[1])) };
			if (curve.IsClosed) ts.Insert(0, 0);
			var subcurves = curve.Split(ts).ToList();
			if (!is_first) subcurves.RemoveAt(0);
			if (!is_last) subcurves.RemoveAt(subcurves.Count - 1);

			return subcurves.ToArray();

		}

		/// <summary>
		/// Returns the piece of curve between domain.T0 and domain.T1, with the pieces before and
		/// after it, or null where there are none. Three pieces mean both ends lie inside: on an
		/// open curve over [0, 1], [0.2, 0.6] gives previous [0, 0.2] and next [0.6, 1]. With two
		/// pieces, a closed curve takes the second when T1 is 1, and an open one when both ends are
		/// above 0.
		/// </summary>
		public static Curve SubCurve(Curve curve, Interval domain, out Curve curve_previous, out Curve curve_next)
		{
			var position = -1;

			curve_previous = null;
			curve_next = null;
			if (curve == null) return null;
			var splitCurves = curve.Split(new[] { domain.T0, domain.T1 });
			if (splitCurves.Length == 3) position = 1;
			else if (splitCurves.Length == 2)
			{
				if (curve.IsClosed) position = domain.T1 == 1 ? 1 : 0;
				else
					position = domain.T0 > 0 && domain.T1 > 0 ? 1 : 0;
			}
			else if (splitCurves.Length == 1) position = 0;
			else if (splitCurves.Length == 0) return null;
			curve_previous = position != 0 && splitCurves.Length > 1 ? splitCurves[0] : null;
			curve_next = position + 1 < splitCurves.Length ? splitCurves[position + 1] : null;
			return splitCurves[position];

		}

		/// <summary>
		/// Chooses the piece the same way as the overload with neighbors, but uses 1e-12 instead of
		/// 0 as the threshold for an open curve. A reversed domain on a closed curve is split at
		/// its two values in ascending order, and the second piece is returned when there is more
		/// than one.
		/// </summary>
		public static Curve SubCurve(Curve parentCurve, Interval domain)
		{
			if (domain.T0 > domain.T1 && parentCurve.IsClosed)
			{
				var ts = new List<double>() { domain.T1, domain.T0 };
				var crvs = parentCurve.Split(ts);
				if (crvs.Length > 1) return crvs[1];
				else return crvs[0];
			}
			else
			{
				var ts = new List<double>() { domain.T0, domain.T1 };
				var splitCurves = parentCurve.Split(ts);
				int position;
				switch (splitCurves.Length)
				{
					case 3:
						position = 1;
						break;
					case 2:
						if (parentCurve.IsClosed) position = domain.T1 == 1 ? 1 : 0;
						else
							position = domain.T0 > 1e-12 && domain.T1 > 1e-12 ? 1 : 0;
						break;
					case 1:
					default:
						position = 0;
						break;
				}
				return splitCurves[position];
			}
		}

		/// <summary>
		/// Cuts parentCurve between the parameters closest to start and end, searched within 0.01,
		/// and assumes its domain is [0,1]. An end found at 0 is taken as 1 and a start found at 1
		/// as 0, so a seam point can close or open the piece. If Split returns null, parentCurve
		/// itself is returned.
		/// </summary>
		public static Curve SubCurve(Curve parentCurve, Point3d start, Point3d end)
		{
			parentCurve.ClosestPoint(start, out double start_t, 0.01);
			parentCurve.ClosestPoint(end, out double end_t, 0.01);
			if (end_t == 0) end_t = 1;
			if (start_t == 1) start_t = 0;
			var splitCurves = parentCurve.Split(new double[] { start_t, end_t });
			if (splitCurves == null) return parentCurve;
			int position = 0;
			if (splitCurves.Length == 3) position = 1;
			else if (splitCurves.Length == 2)
			{
				if (parentCurve.IsClosed) position = end_t == 1 || start_t == 1 ? 1 : 0;
				else
					position = start_t > 0 && end_t > 0 ? 1 : 0;
			}
			else if (splitCurves.Length == 1) position = 0;
			return splitCurves[position];
		}

		/// <summary>
		/// Divides rise by horizontal run, the curve's length after flattening onto world XY: rise
		/// 2 over a run of 8 gives 0.25. A vertical segment has a run of 0, and the double division
		/// then yields infinity or NaN instead of throwing.
		/// </summary>
		public static double CalculateSlope(Curve segment)
		{
			var delta_z = segment.PointAtEnd.Z - segment.PointAtStart.Z;
			var transform = Rhino.Geometry.Transform.PlanarProjection(Plane.WorldXY);
			var nSeg = segment.DuplicateCurve();
			nSeg.Transform(transform);
			var delta_x = nSeg.GetLength();

			return delta_z / delta_x;
		}

		/// <summary>
		/// Gives the flat index of a Greville point, leaving out each row's first point because it
		/// repeats the previous row's last. Each earlier row adds Length − 1, then the column is
		/// added and 1 taken off. With rows of 4 points, [1, 2] gives 3 + 2 − 1 = 4, [1, 0] gives 2
		/// like [0, 3], and [0, 0] gives −1.
		/// </summary>
		public static int FindIndexByMatrix(Point3d[][] matrix, int[] address)
		{
			int id = 0;
			for (int j = 0; j < matrix.Length; j++)
			{
				if (j < address[0])
					id += matrix[j].Length - 1;
				else
				{
					id += address[1];
					break;
				}
			}
			id--;
			return id;
		}

		/// <summary>
		/// Inverse of FindIndexByMatrix: columns start at 1 in each row, so index 0 is [0, 1], and
		/// with rows of 4 points index 3 is [1, 1]. Column 0 is never returned, and an index past
		/// the end gives [−1, −1].
		/// </summary>
		public static int[] FindMatrixByIndex(Point3d[][] matrix, int address)
		{
			int id = 0;
			for (int j = 0; j < matrix.Length; j++)
			{
				for (int i = 1; i < matrix[j].Length; i++)
				{
					if (address == id)
						return new int[] { j, i };
					id++;
				}
			}

			return new int[] { -1, -1 };
		}

		/// <summary>
		/// Moves one column right, or to column 1 of the next row, because column 0 repeats the
		/// point just left. At the last point of the last row it returns false, with out_address
		/// holding a column past that row's end.
		/// </summary>
		public static bool FindMatrixNextAddress(Point3d[][] matrix, int[] address, out int[] out_address)
		{
			out_address = new int[2];
			var row = out_address[0] = address[0];
			out_address[1] = address[1] + 1;
			if (out_address[1] < matrix[row].Length)
				return true;
			else if (out_address[0] + 1 < matrix.Length)
			{
				out_address[0] = row + 1;
				out_address[1] = 1;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Moves one column left; from column 0 it goes to the previous row's second-to-last point,
		/// because the last one is the same point. At [0, 0] it wraps to the last row only when the
		/// first and last points are exactly equal; otherwise it returns false.
		/// </summary>
		public static bool FindMatrixPreviousAddress(Point3d[][] matrix, int[] address, out int[] out_address)
		{
			out_address = new int[2];
			var row = out_address[0] = address[0];
			out_address[1] = address[1] - 1;
			bool isClosedCurve = matrix.Last().Last() == matrix.First().First();
			if (out_address[1] >= 0)
				return true;
			else if (out_address[0] > 0)
			{
				out_address[0] = row - 1;
				out_address[1] = matrix[out_address[0]].Length - 2;
				return true;
			}
			else if (isClosedCurve)
			{
				out_address[0] = matrix.Length - 1;
				out_address[1] = matrix[matrix.Length - 1].Length - 2;
				return true;
			}
			return false;
		}

		/// <summary>
		/// True when both matrices have the same shape and each pair of points lies within about
		/// 3.2e-5 (squared distance at most 1e-9). An empty matrix_o compares equal to any matrix,
		/// since the loop never runs.
		/// </summary>
		public static bool CheckIfMatricesAreTheSame(Point3d[][] matrix_o, Point3d[][] matrix)
		{
			bool flag = true;
			for (int i = 0; i < matrix_o.Length; i++)
			{
				if (matrix_o.Length != matrix.Length)
				{
					flag = false;
					break;
				}
				for (int j = 0; j < matrix_o[i].Length; j++)
				{
					if (matrix_o[i].Length != matrix[i].Length)
					{
						flag = false;
						break;
					}
					var pt_o = matrix_o[i][j];
					var pt = matrix[i][j];
					if (pt_o.DistanceToSquared(pt) > 0.000000001)
					{
						flag = false;
						break;
					}
				}
			}
			return flag;
		}

		/// <summary>
		/// Writes pt_to_replace at [row, column] and in every other slot holding the same point. A
		/// row's last point is mirrored into the next row's first slot, and a row's first point
		/// into the previous row's last slot. In a closed matrix, the very first and very last
		/// slots are set together.
		/// </summary>
		public static void ReplacePointInMatrix(ref Point3d[][] matrix, int row, int column, Point3d pt_to_replace)
		{
			var hasRowAfter = column == matrix[row].Length - 1 && row < matrix.Length - 1;
			var hasRowBefore = column == 0 && row > 0;
			// Closure is tested before the write, because moving the first or last point would
			// change the result. First and last points within about 3.2e-4 (squared under 1e-7)
			// count as closed.
			var isClosedCurve = matrix.First().First().DistanceToSquared(matrix.Last().Last()) < 0.0000001;
			matrix[row][column] = pt_to_replace;
			if (hasRowAfter)
				matrix[row + 1][0] = pt_to_replace;
			if (hasRowBefore)
				matrix[row - 1][matrix[row - 1].Length - 1] = pt_to_replace;
			if (isClosedCurve)
				if (row == 0 && column == 0 || row == matrix.Length - 1 && column == matrix[row].Length - 1)
					matrix[matrix.Length - 1][matrix[matrix.Length - 1].Length - 1] = matrix[0][0] = pt_to_replace;
		}

		/// <summary>
		/// Keeps domains and slopes as parallel sorted lists, one slope per interval, and places
		/// domain with its slope in them. Neighbors it overlaps are trimmed and intervals it covers
		/// are removed. Comparisons use copies rounded to 8 decimals, so float noise at shared ends
		/// does not count as overlap.
		/// </summary>
		public static void InsertDomain(Interval domain, double slope, ref List<Interval> domains, ref List<double> slopes)
		{

			if (domain.T0 > domain.T1)
				domain.Swap();
			var roundedDomains = domains.Select(i => new Interval(Math.Round(i.T0, 8), Math.Round(i.T1, 8))).ToList();
			Interval roundedDomain = new Interval(Math.Round(domain.T0, 8), Math.Round(domain.T1, 8));
			for (int i = 0; i < roundedDomains.Count; i++)
			{
				// This is the first existing interval starting at or after the new start, and the
				// new interval goes in just before it.
				if (roundedDomains[i].T0 >= roundedDomain.T0)
				{
					if (roundedDomains[i].T0 == roundedDomain.T0)
					{
						var dm = domains[i];
						dm.T0 = domain.T1;
						domains[i] = dm;
					}
					else
					{
						// The preceding interval now ends at the new start.
						var dm = domains[i - 1];
						dm.T1 = domain.T0;
						domains[i - 1] = dm;
					}
					domains.Insert(i, domain);
					roundedDomains.Insert(i, domain);
					slopes.Insert(i, slope);
					var id = i + 1;
					// A gap after the new interval means it lay inside the preceding one, so the
					// remainder up to the next start gets the preceding slope back. With [0, 0.5]
					// a and [0.5, 1] b, inserting [0.2, 0.3] c gives [0, 0.2] a, [0.2, 0.3] c,
					// [0.3, 0.5] a, [0.5, 1] b.
					if (roundedDomains[id].T0 > roundedDomain.T1)
					{
						domains.Insert(id, new Interval(domain.T1, domains[id].T0));
						roundedDomains.Insert(id, new Interval(Math.Round(domain.T1, 8), Math.Round(domains[id].T0, 8)));
						slopes.Insert(id, slopes[i - 1]);
					}
					// Later intervals that start before the new end are moved to start at it. The
					// loop stops at the first one that still extends past the new end and is not
					// empty at 6 decimals; the others are removed.
					while (id < roundedDomains.Count)
					{
						if (roundedDomains[id].T0 < roundedDomain.T1)
						{
							var dm = domains[id];
							dm.T0 = domain.T1;
							domains[id] = dm;
						}

						if (!(roundedDomain.T1 > roundedDomains[id].T1) && Math.Round(domains[id].T0, 6) != Math.Round(domains[id].T1, 6))
							break;
						domains.RemoveAt(id);
						roundedDomains.RemoveAt(id);
						slopes.RemoveAt(id);
					}
					return;
				}
				else if (i == 0 && roundedDomains.Count == 1)
				{
					if (roundedDomain.T0 == 0)
					{
						if (roundedDomain.T1 != 1)
						{
							var dm = domains[i];
							dm.T0 = domain.T1;
							domains[i] = dm;
						}
						else
						{
							domains.Clear();
							roundedDomains.Clear();
							slopes.Clear();
						}
						domains.Insert(i, roundedDomain);
						roundedDomains.Insert(i, roundedDomain);
						slopes.Insert(i, slope);
						return;
					}
					else if (roundedDomain.T0 > 0)
					{
						// With a single interval starting before the new one, that interval now
						// ends at the new start and the new interval follows it.
						var dm = domains[i];
						dm.T1 = domain.T0;
						domains[i] = dm;

						domains.Insert(i + 1, domain);
						roundedDomains.Insert(i + 1, roundedDomain);
						slopes.Insert(i + 1, slope);
					}

					// A new interval ending before 1 leaves a tail from its end to 1 that keeps
					// the old slope.
					if (roundedDomain.T1 < 1)
					{
						domains.Insert(2, new Interval(domain.T1, 1));
						roundedDomains.Insert(2, new Interval(roundedDomain.T1, 1));
						slopes.Insert(2, slopes[i]);
					}

				}
				else if (i == domains.Count - 1)
				{
					// Reached only when every interval starts before the new one. If the new
					// interval lies within the last one, that one is trimmed to end at the new
					// start, or dropped when both start together. The new interval is then
					// appended, plus a tail to 1 with the old slope unless it ends at 1. Otherwise
					// the lists stay as they were.
					if (roundedDomains[i].IncludesInterval(roundedDomain))
					{
						var oldValue = slopes[i];
						if (roundedDomain.T0 == roundedDomains[i].T0)
						{
							domains.RemoveAt(i);
							roundedDomains.RemoveAt(i);
							slopes.RemoveAt(i);
						}
						else
						{
							var _dm0 = domains[i];
							_dm0.T1 = domain.T0;
							domains[i] = _dm0;
						}
						domains.Add(domain);
						slopes.Add(slope);
						if (domain.T1 != 1)
						{
							domains.Add(new Interval(domain.T1, 1));
							slopes.Add(oldValue);
						}
					}
					return;
				}
			}
		}

		/// <summary>
		/// Returns the first interval whose start, at 5 decimals, is at or past the current
		/// interval's end, or −1 if none. With [0, 0.4] and [0.4, 1] and current [0.1, 0.4], the
		/// result is 1.
		/// </summary>
		public static int FindNextDomain(Interval[] domains, Interval domain_current)
		{
			if (domain_current.T0 > domain_current.T1)
				domain_current.Swap();

			for (int i = 0; i < domains.Length; i++)
			{
				if (Math.Round(domains[i].T0, 5) >= Math.Round(domain_current.T1, 5))
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Drops intervals shorter than 1e-4 together with their slopes, so both lists stay
		/// aligned. Walking backward keeps the indices still to be visited valid, and the length is
		/// made absolute because a decreasing interval has negative length.
		/// </summary>
		public static void CleanUpSmallDomains(ref List<Interval> domains, ref List<double> slopes)
		{
			for (int i = domains.Count - 1; i >= 0; i--)
			{
				if (Math.Abs(domains[i].Length) < 0.0001)
				{
					domains.RemoveAt(i);
					slopes.RemoveAt(i);
				}
			}
		}

		#region Set Slope
		/// <summary>
		/// For the span of the master curve between the Greville point at address and the next one,
		/// lists where each slope segment's start falls as a fraction of the span's arc length: a
		/// point 2.5 along a 10-long span gives 0.25. Starts are moved onto the master curve by a
		/// vertical line, and those farther than 0.001 from the span are left out. Returns an empty
		/// list at the last address.
		/// </summary>
		public static List<double> MemorizeSegmentSetSlopeParam(CurveMatrices cm, int[] address)
		{
			var m_curve = cm.ParentFeatureBase.ModifiedCurve ?? cm.ParentFeatureBase.CustomCurve.CurveGeometry;
			m_curve.Domain = new Interval(0, 1);
			var slope_segments = cm.SlopeSegmentsModified ?? cm.SlopeSegments;

			if (!FindMatrixNextAddress(cm.GrevilleMatrixOriginalDisplay, address, out var next_address))
				return new List<double>();
			cm.MasterCurve.ClosestPoint(cm.GrevilleMatrixOriginal[address[0]][address[1]], out var ta_, .0001);
			cm.MasterCurve.ClosestPoint(cm.GrevilleMatrixOriginal[next_address[0]][next_address[1]], out var tb_, .0001);
			var tts_ = new Interval(ta_, tb_);
			var mcrv = SubCurve(cm.MasterCurve, tts_);
			mcrv.Domain = new Interval(0, 1);
			var mcrvl = mcrv.GetLength();
			var g_param = new List<double>();
			for (int i = 0; i < slope_segments.Length; i++)
			{
				Point3d pt_i = slope_segments[i].Segment.PointAtStart;
				FindDisplayPointOnCurve(cm.MasterCurve, new Point3d[] { pt_i }, out var mpt, out var mks, .00001);
				if (mcrv.ClosestPoint(mpt[0], out var tp, .001))
				{
					var newT = mcrv.GetLength(new Interval(0, tp)) / mcrvl;
					g_param.Add(newT);
				}
			}
			return g_param;
		}

		/// <summary>
		/// Visits the Greville points of GrevilleMatrixOriginal in order from [0, 0] to the last
		/// one. For each slope segment it records its start as a fraction of the span it falls in,
		/// so values restart at each span, and its rise in Z. AppendTsOfSlopeSegments resumes from
		/// the count already gathered, so each span picks up the slope segments after those placed
		/// in earlier spans.
		/// </summary>
		public static void MemorizeSegmentSetSlopeParam(CurveMatrices cm, out List<double> t0s_at_SlopeSegment, out List<double> rise_at_SlopeSegments)
		{
			t0s_at_SlopeSegment = new List<double>();
			rise_at_SlopeSegments = new List<double>();
			var address = new int[2];
			AppendTsOfSlopeSegments(cm, address, ref t0s_at_SlopeSegment, ref rise_at_SlopeSegments);
			while (FindMatrixNextAddress(cm.GrevilleMatrixOriginal, address, out address))
			{
				AppendTsOfSlopeSegments(cm, address, ref t0s_at_SlopeSegment, ref rise_at_SlopeSegments);
				var row = cm.GrevilleMatrixOriginal.Length - 1;
				var column = cm.GrevilleMatrixOriginal[row].Length - 1;
				if (address[0] == row && address[1] == column)
					break;

			}
		}

		/// <summary>
		/// Handles the span from address to the next Greville point, starting at the first slope
		/// segment not yet recorded. A start counts when, moved vertically onto the master curve,
		/// it lies within 0.01 of the span; it is stored as a fraction of span length rounded to 8
		/// decimals, with end Z minus start Z. The first start outside the span stops the loop,
		/// leaving it for a later span. Returns whether anything has been recorded so far.
		/// </summary>
		private static bool AppendTsOfSlopeSegments(CurveMatrices cm, int[] address, ref List<double> t0s_at_SlopeSegment, ref List<double> rise_at_SlopeSegments)
		{
			var slope_segments = cm.SlopeSegmentsModified ?? cm.SlopeSegments;
			var grevillePoint = cm.GrevilleMatrixOriginal[address[0]][address[1]];
			cm.MasterCurve.ClosestPoint(grevillePoint, out var ta, .0001);

			if (!FindMatrixNextAddress(cm.GrevilleMatrixOriginal, address, out var next_address))
				return false;
			cm.MasterCurve.ClosestPoint(cm.GrevilleMatrixOriginal[next_address[0]][next_address[1]], out var tb, .0001);
			var span = new Interval(ta, tb);
			var mcrv = SubCurve(cm.MasterCurve, span);
			mcrv.Domain = new Interval(0, 1);
			var mcrvl = mcrv.GetLength();
			for (int i = t0s_at_SlopeSegment.Count; i < slope_segments.Length; i++)
			{
				if (slope_segments[i].Segment == null)
					continue;
				Point3d pt_i = slope_segments[i].Segment.PointAtStart;
				FindDisplayPointOnCurve(cm.MasterCurve, new Point3d[] { pt_i }, out var mpt, out var mks, .01);
				if (mcrv.ClosestPoint(mpt[0], out var tp, .01))
				{
					var newT = mcrv.GetLength(new Interval(0, tp)) / mcrvl;
					var roundedT = Math.Round(newT, 8);
					t0s_at_SlopeSegment.Add(roundedT);
					rise_at_SlopeSegments.Add(slope_segments[i].Segment.PointAtEnd.Z - slope_segments[i].Segment.PointAtStart.Z);
				}
				else
					break;
			}
			return t0s_at_SlopeSegment.Count != 0;
		}

		/// <summary>
		/// g_params_eps holds the parameters on the feature's curve of the slope segments' starts,
		/// and g_params_cps the T0 of each DisplaySegmentIntervals entry, each without exact
		/// duplicates. A start found at 1 is taken as 0, and an open curve adds 1 to both lists.
		/// Values already in g_params_eps at 4 decimals are removed from g_params_cps. If any slope
		/// segment has no curve, both lists stay empty.
		/// </summary>
		public static void FindParamsForCPAndEP(FeatureBase feature, out List<double> g_params_cps, out List<double> g_params_eps)
		{
			g_params_cps = new List<double>();
			g_params_eps = new List<double>();

			var crv = feature.ModifiedCurve ?? feature.CustomCurve.CurveGeometry;
			var segments = feature.CurveMatrices.SlopeSegmentsModified ?? feature.CurveMatrices.SlopeSegments;


			var segment_crvs = segments.Select(i => i.Segment).ToArray();
			if (segment_crvs.Contains(null)) return;
			var cps = segments.Select(i => i.Segment.PointAtStart).ToArray();

			g_params_cps = feature.CurveMatrices.DisplaySegmentIntervals.Select(x => x.T0).ToHashSet().ToList();
			g_params_eps = cps.Select(i => {
				crv.ClosestPoint(i, out double t, 0.01);
				if (t == 1)
					t = 0;
				return t; }).ToHashSet().ToList();
			if(!crv.IsClosed)
			{
				g_params_eps.Add(1);
				g_params_cps.Add(1);
			}

			var g_params_epsR = g_params_eps.Select(i => Math.Round(i, 4)).ToArray();
			for (int i = g_params_cps.Count - 1; i >= 0; i--)
			{
				if (g_params_epsR.Contains(Math.Round(g_params_cps[i], 4)))
					g_params_cps.RemoveAt(i);
			}
		}

		/// <summary>
		/// Returns the first slope segment whose end on the parent curve, at 4 decimals, is above
		/// t, so a t equal to an end belongs to the next segment: ends 0.3, 0.7, 1 with t = 0.3
		/// give 1. On a closed master curve, t at 0 or 1 gives 0; the result is −1 when nothing
		/// ends past t.
		/// </summary>
		public static int FindSlopeSegmentNextIndex(CurveMatrices cm, double t)
		{
			var ss = cm.SlopeSegmentsModified ?? cm.SlopeSegments;
			if (t == 0 || t == 1)
				if (cm.MasterCurve.IsClosed)
					return 0;
			for (int i = 0; i < ss.Length; i++)
			{
				if (Math.Round(ss[i].DomainAtParentCurve.T1, 4) > Math.Round(t, 4))
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Returns the segment just before the first one starting at or after t: starts 0, 0.3, 0.7
		/// give 1 for t = 0.5 and 0 for t = 0.3. t = 1, or 0 on a closed master curve, gives the
		/// last index, and a single segment gives 0. On an open curve t = 0 yields −1, as does a t
		/// beyond every start.
		/// </summary>
		public static int FindSlopeSegmentPreviousIndex(CurveMatrices cm, double t_at_master)
		{
			var isClosedCurve = cm.MasterCurve.IsClosed;
			var ss = cm.SlopeSegmentsModified ?? cm.SlopeSegments;
			if (t_at_master == 0 && isClosedCurve)
				return ss.Length - 1;
			else if (t_at_master == 1)
				return ss.Length - 1;
			else if (ss.Length == 1)
				return 0;
			for (int i = 0; i < ss.Length; i++)
			{
				if (Math.Round(ss[i].DomainAtParentCurve.T0, 4) >= Math.Round(t_at_master, 4))
					return i - 1;
			}
			return -1;
		}

		/// <summary>
		/// When the feature's curve is closed but the master curve is not, the last Greville point
		/// is overwritten with the first so the matrix closes, and UpdateMasterCurve is then called
		/// on the matrices.
		/// </summary>
		public static void CheckIfCurveAndMasterCurveIsClosed(FeatureBase m_CurveTag)
		{
			if (m_CurveTag.CustomCurve.CurveGeometry.IsClosed && !m_CurveTag.CurveMatrices.MasterCurve.IsClosed)
			{
				var row = m_CurveTag.CurveMatrices.GrevilleMatrixOriginal.Length - 1;
				var column = m_CurveTag.CurveMatrices.GrevilleMatrixOriginal[row].Length - 1;
				m_CurveTag.CurveMatrices.GrevilleMatrixOriginal[row][column] = m_CurveTag.CurveMatrices.GrevilleMatrixOriginal.First().First();
				m_CurveTag.CurveMatrices.UpdateMasterCurve();
			}
		}

		/// <summary>
		/// Maps an interval on the master curve to one on the display curve by intersecting
		/// vertical lines through the master points at T0 and T1, with tolerance 0.01, and keeping
		/// the first hit each. Ends at 0 or 1 are not searched and stay at 0 or 1. If any searched
		/// end is not found, the result is [0, 1].
		/// </summary>
		public static Interval FindIntervalOnDisplayCurve(Curve displayCurve, Curve masterCurve, Interval intervalOnMasterCurve)
		{
			Point3d start = masterCurve.PointAt(intervalOnMasterCurve.T0);
			Point3d end = masterCurve.PointAt(intervalOnMasterCurve.T1);
			displayCurve.Domain = new Interval(0, 1);
			var intersectionParams = new List<double>();
			Interval newIntervalOnDisplayCurve = new Interval(0, 1);
			if (intervalOnMasterCurve.T0 != 0)
			{
				var line = new Line(start, new Vector3d(0, 0, 1));
				var events = Intersection.CurveLine(displayCurve, line, .01, .01);
				if (events.Count > 0)
				{
					intersectionParams.Add(events[0].ParameterA);
				}
			}
			if (intervalOnMasterCurve.T1 != 1)
			{
				var line = new Line(end, new Vector3d(0, 0, 1));
				var events = Intersection.CurveLine(displayCurve, line, .01, .01);
				if (events.Count > 0)
				{
					intersectionParams.Add(events[0].ParameterA);
				}
			}
			if (intersectionParams.Count == 2)
			{
				newIntervalOnDisplayCurve = new Interval(intersectionParams[0], intersectionParams[1]);
			}
			else if (intersectionParams.Count == 1)
			{
				if (intervalOnMasterCurve.T1 == 1)
					newIntervalOnDisplayCurve = new Interval(intersectionParams[0], 1);
				else if (intervalOnMasterCurve.T0 == 0)
					newIntervalOnDisplayCurve = new Interval(0, intersectionParams[0]);
			}
			return newIntervalOnDisplayCurve;
		}

		/// <summary>
		/// Applies the slopes over the whole [0, 1] range and joins the resulting pieces, returning
		/// null when that fails.
		/// </summary>
		public static Curve CreateCurveBasedOnSlopeSegments(Curve displayCrv, FeatureBase feature, Interval[] intervals, double[] slopes)
		{
			if (!CreateCurveBasedOnSlopeSegments(displayCrv, feature, intervals, slopes, new Interval(0, 1), out var segments, out var _))
				return null;
			return Curve.JoinCurves(segments)[0];
		}

		/// <summary>
		/// Lifts the part of displayCrv over affected_interval so that each interval inside it
		/// climbs at its slope. Only intervals lying wholly inside affected_interval are used.
		/// Their breakpoints are found on the display curve by vertical lines, and the cut piece is
		/// split there into one piece per interval, or the method returns false. Each piece is
		/// split again at the master curve's Greville positions, and every Greville point is raised
		/// by a running zDelta.
		/// </summary>
		public static bool CreateCurveBasedOnSlopeSegments(Curve displayCrv, FeatureBase feature, Interval[] intervals, double[] slopes, Interval affected_interval, out Curve[] out_segments, out double zDelta)
		{
			out_segments = new Curve[0];
			zDelta = 0;
			List<Interval> intervalsToUse = new List<Interval>();
			List<double> slopesToUse = new List<double>();
			for (int i = 0; i < intervals.Length; i++)
			{
				if (affected_interval.IncludesParameter(intervals[i].T0) && affected_interval.IncludesParameter(intervals[i].T1))
				{
					intervalsToUse.Add(intervals[i]);
					slopesToUse.Add(slopes[i]);
				}
			}
			if (intervalsToUse.Count == 0)
				return false;

			displayCrv.Domain = new Interval(0, 1);
			Interval newIntervalOnDisplayCurve = FindIntervalOnDisplayCurve(displayCrv, feature.CurveMatrices.MasterCurve, affected_interval);


			Curve displayCrvSeg_previous;
			Curve displayCrvSeg_next;
			var displayCrvSeg = SubCurve(displayCrv, newIntervalOnDisplayCurve, out displayCrvSeg_previous, out displayCrvSeg_next);
			// Breakpoints are each interval's start plus the last interval's end, deduplicated;
			// values of exactly 0 or 1 are skipped below.
			var paramsOnMasterCurve = intervalsToUse.Select(i => i.T0).ToHashSet() as ISet<double>;
			paramsOnMasterCurve.Add(intervalsToUse.Last().T1);
			List<double> paramsOnMasterCurve2 = paramsOnMasterCurve.ToList();
			List<double> paramsDisplayCurve2 = new List<double>();
			for (int i = 0; i < paramsOnMasterCurve2.Count; i++)
			{
				if (paramsOnMasterCurve2[i] == 1 || paramsOnMasterCurve2[i] == 0)
					continue;
				var planeCurvePT = feature.CurveMatrices.MasterCurve.PointAt(paramsOnMasterCurve2[i]);
				var line = new Line(planeCurvePT, new Vector3d(0, 0, 1));
				var events = Intersection.CurveLine(displayCrvSeg, line, .01, .01);
				if (events.Count > 0)
				{
					var t = events[0].ParameterA;
					paramsDisplayCurve2.Add(t);
				}
				else
					return false;
			}
			// On a closed display curve, a 0 is put in front of the split parameters.
			if (displayCrv.IsClosed && paramsDisplayCurve2.Count > 0)
				paramsDisplayCurve2.Insert(0, 0);
			out_segments = displayCrvSeg.Split(paramsDisplayCurve2);
			// Without split parameters there is a single piece; otherwise the piece count must
			// equal the number of slopes, because piece i takes slopesToUse[i].
			if (out_segments.Count() == 0)
				out_segments = new Curve[] { displayCrvSeg };
			else
				if (slopesToUse.Count != out_segments.Length)
				return false;

			// The master curve's Greville positions inside the range become plan points, found
			// again on each piece below by vertical lines.
			var newPlaneCurvePts = new List<Point3d>();
			for (int i = 0; i < feature.CurveMatrices.GrevilleParameters.Count; i++)
			{
				if (affected_interval.IncludesParameter(feature.CurveMatrices.GrevilleParameters[i]))
				{
					newPlaneCurvePts.Add(feature.CurveMatrices.MasterCurve.PointAt(feature.CurveMatrices.GrevilleParameters[i]));
				}
			}
			for (int i = 0; i < out_segments.Length; i++)
			{
				out_segments[i].Domain = new Interval(0, 1);
				FindDisplayPointOnCurve(out_segments[i], newPlaneCurvePts, out var pts, out var param_pts);
				var segments = out_segments[i].Split(param_pts);
				if (segments.Length == 0)
				{
					GetShapeSegmentsAndMatrix(out_segments[i], out var _params, out var _grev, out var _segs, out var n_grev);
					for (int j = 0; j < _grev.Length; j++)
					{
						_grev[j][0] += new Vector3d(0, 0, zDelta);
						for (int h = 1; h < _grev[j].Length; h++)
						{
							zDelta += GetZDeltaFromSlope(_segs[j][h - 1], slopesToUse[i]);
							_grev[j][h] += new Vector3d(0, 0, zDelta);
						}
					}

					out_segments[i] = CreateShapeCurveFromGrevilleMatrix(_grev, n_grev);
					continue;
				}
				for (int j = 0; j < segments.Length; j++)
				{
					GetShapeSegmentsAndMatrix(segments[j], out var _params, out var _grev, out var _segs, out var n_grev);
					for (int k = 0; k < _grev.Length; k++)
					{
						// Each row's first point gets the lift so far, keeping it on the previous
						// row's raised end, and each later point adds what its piece still needs
						// to reach the slope. With slope 0.1 and flat pieces of run 4 and 6,
						// zDelta becomes 0.4 and then 1.0, so heights go 0, 0.4, 1.0.
						_grev[k][0] += new Vector3d(0, 0, zDelta);
						for (int h = 1; h < _grev[k].Length; h++)
						{
							zDelta += GetZDeltaFromSlope(_segs[k][h - 1], slopesToUse[i]);
							_grev[k][h] += new Vector3d(0, 0, zDelta);
						}
					}
					segments[j] = CreateShapeCurveFromGrevilleMatrix(_grev, n_grev);
				}
				// Closed pieces are rejoined with the seam kept at the first sub-piece's start.
				if (out_segments[i].IsClosed)
				{
					out_segments[i] = JoinToFormClosedCurve(segments.ToList());
				}
				else
					out_segments[i] = Curve.JoinCurves(segments)[0];
			}
			// The part after the range is raised by the total lift so it stays attached to the
			// lifted end; the part before the range is not moved.
			if(displayCrvSeg_next != null)
			{
				var transform = Rhino.Geometry.Transform.Translation(new Vector3d(0, 0, zDelta));
				displayCrvSeg_next.Transform(transform);
			}
			return true;
		}
		#endregion
		/// <summary>
		/// Every other member is static, so an instance holds no state.
		/// </summary>
		public Sketching() { }
	}
}
