using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rhino;
using Rhino.Geometry;

namespace Welrolor
{
	public class WelrolorOffset
	{
		public const double DefaultDistanceMetres = 1.0;

		private const double SteepNormalZ = 0.5;
		private const double OffsetEdgeFraction = 0.95;
		private const double EdgeMiddleFraction = 0.05;
		private const double MaxMitre = 100.0;

		private double _tiny;							// tiny is relative to the tolerance, not the distance.
		private BoundingBox _sourceBounds;
		private Vector3d _referenceNormal;
		public List<WelrolorOffsetSource> Sources { get; private set; }
		public List<WelrolorOffsetResult> Results { get; private set; }
		public double Distance { get; private set; }	// positive, in document units
		public bool BothSides { get; private set; }
		public int SideSign { get; private set; }	// -1 inside / right, +1 outside / left
		public WelrolorOffsetCorner Corner { get; private set; }
		public WelrolorOffsetCap Cap { get; private set; }

		public int Version { get; private set; }
		public double Tolerance { get; private set; }
		public double MetreToDocument { get; private set; }
		public double MinimumDistance { get; private set; }
		public int Decimals { get; private set; }
		public double Step { get; private set; }
		public string UnitSuffix { get; private set; }		// e.g. "m"

		public bool HasOpen { get; private set; }
		public bool HasClosed { get; private set; }
		public BoundingBox Bounds { get; private set; }
		public string LastError { get; private set; }

		private double _stepsPerRadian = 5.092958178940651;

		// The point that anchors the dimension: parameter ReferenceParameter along segment
		// ReferenceSegment of part ReferencePart of source ReferenceSource.
		public int ReferenceSource { get; private set; }
		public int ReferencePart { get; private set; }
		public int ReferenceSegment { get; private set; }
		public double ReferenceParameter { get; private set; }
		public int ReferenceSign { get; private set; } // +/-1 when bothSides

		private WelrolorOffset() { }

		// Prepares inputs into sampled local sources, discarding curves that cannot be
		// offset (likely causes: too short, no extent in plan).
		public static WelrolorOffset Create(IList<WelrolorOffsetInput> inputs,
			double tolerance, double metreToDocument,
			string unitSuffix, Vector3d cameraDirection, out string message)
		{
			message = null;
			List<WelrolorOffsetSource> sources = new List<WelrolorOffsetSource>();
			int skipped = 0;
			if (inputs != null)
			{
				foreach (WelrolorOffsetInput input in inputs)
				{
					Polyline worldLine;
					bool closed, planar;
					Plane plane;
					if (input == null || !TryPrepare(input.Curve, tolerance, metreToDocument,
						out worldLine, out closed, out planar, out plane))
					{
						skipped++;
						continue;
					}

					WelrolorOffsetSource source = BuildSource(worldLine, closed, planar, plane,
						tolerance, cameraDirection);
					if (source == null)
					{
						skipped++;
						continue;
					}
					source.Id = input.Id;
					source.LayerIndex = input.LayerIndex;
					sources.Add(source);
				}
			}

			if (sources.Count == 0)
			{
				message = "none of the selected curves can be offset - they are too short " +
					"or have no extent in plan.";
				return null;
			}
			if (skipped > 0)
				message = skipped + (skipped == 1 ? " curve was" : " curves were") +
					" skipped - too short or no extent in plan.";

			return FromSources(sources, tolerance, metreToDocument, unitSuffix);
		}

		// Flattens a document curve to a polyline. Returns false if it is too short
		// or cannot be sampled; curves that are not polylines are sampled here. Closedness
		// and planarity come from the source geometry.
		private static bool TryPrepare(Curve curve, double tolerance, double metreToDocument,
			out Polyline polyline, out bool closed, out bool planar, out Plane plane)
		{
			polyline = null;
			closed = false;
			planar = false;
			plane = Plane.Unset;
			if (curve == null || !curve.IsValid)
				return false;
			closed = curve.IsClosed;

			Polyline direct;
			if (curve.TryGetPolyline(out direct))
				polyline = direct;
			else
			{
				// The sampling span is tolerance, kept between one millimetre and one centimetre
				// of document length.
				double span = System.Math.Min(
					System.Math.Max(tolerance, 1E-3 * metreToDocument), 1E-2 * metreToDocument);
				PolylineCurve flattened = curve.ToPolyline(span, RhinoMath.ToRadians(3.0), 0.0, 0.0);
				if (flattened == null)
					return false;
				Polyline pl;
				bool got = flattened.TryGetPolyline(out pl);
				flattened.Dispose();
				if (!got)
					return false;
				polyline = pl;
			}

			// Planarity is only read for closed, non-linear curves; open curves keep planar false
			// and are draped.
			if (closed && !curve.IsLinear(tolerance))
				planar = curve.TryGetPlane(out plane, tolerance);
			// Fewer than two points cannot make a segment.
			return polyline != null && polyline.Count >= 2;
		}

		// Builds a source from a world polyline in its frame: the curve's own plane for
		// steep planar loops, an upright frame for curves with almost no plan extent,
		// otherwise a horizontal frame.
		internal static WelrolorOffsetSource BuildSource(Polyline world, bool closed, bool planar, Plane plane,
			double tolerance, Vector3d cameraDirection)
		{
			double tol = System.Math.Max(tolerance, 1E-9);
			double tiny = tol * 1E-2;

			Polyline flat = Dedupe(world, closed, tiny, false);
			if (flat == null)
				return null;
			Point3d worldCentre = flat.BoundingBox.Center;

			WelrolorOffsetSource source = new WelrolorOffsetSource { IsClosed = closed, World = flat };

			Plane frame;
			bool leaning = false;
			// Loops whose normal has |Z| below 0.5 lean more than 60 degrees from horizontal;
			// offsetting them in plan would squash them.
			if (closed && planar && plane.IsValid && System.Math.Abs(plane.ZAxis.Z) < SteepNormalZ)
			{
				// A steep planar loop is offset in its own plane; its normal may face
				// either way, so aim it at the camera.
				frame = new Plane(plane);
				// The plane is flipped when its normal points along the view direction, so the
				// normal faces the camera.
				if (frame.ZAxis * ViewDirection(cameraDirection) > 0)
					frame.Flip();
				frame.Origin = frame.ClosestPoint(worldCentre);
				source.Height = WelrolorOffsetHeight.InPlane;
			}
			else if (!closed && PlanLength(flat) <= tol * 10)
			{
				// An open curve with almost no plan extent is offset in an upright plane facing the camera.
				frame = UprightFrame(worldCentre, cameraDirection);
				source.Height = WelrolorOffsetHeight.InPlane;
			}
			else
			{
				frame = new Plane(worldCentre, Vector3d.XAxis, Vector3d.YAxis);
				// A closed planar loop that is not steep keeps the horizontal frame but takes
				// heights from its plane, not from draping.
				leaning = closed && planar && plane.IsValid;
				source.Height = leaning ? WelrolorOffsetHeight.OnPlane : WelrolorOffsetHeight.Draped;
			}
			source.Frame = frame;
			source.ToLocal = Transform.PlaneToPlane(frame, Plane.WorldXY);
			source.ToWorld = Transform.PlaneToPlane(Plane.WorldXY, frame);

			Polyline local = flat.Duplicate();
			local.Transform(source.ToLocal);
			// In-plane sources are flattened to z 0 in their frame; HeightAt returns 0 for them,
			// keeping results in the plane.
			if (source.Height == WelrolorOffsetHeight.InPlane)
				for (int i = 0; i < local.Count; i++)
					local[i] = new Point3d(local[i].X, local[i].Y, 0);
			// Dedupe runs again in plan after the transform, since points apart in space may
			// coincide in the frame's XY.
			local = Dedupe(local, closed, tiny, true);
			// A source whose plan length is at most tolerance has nothing to offset.
			if (local == null || PlanLength(local) <= tol)
				return null;
			if (leaning)
			{
				Vector3d normal = plane.ZAxis;
				// The normal is turned upward so HeightAt divides by a positive Z; leaning loops
				// here have |Z| of at least 0.5.
				if (normal.Z < 0)
					normal = -normal;
				Point3d leanOrigin = plane.Origin;
				leanOrigin.Transform(source.ToLocal);
				source.PlaneOrigin = leanOrigin;
				source.PlaneNormal = normal;
			}

			source.Original = local;
			if (!closed)
			{
				source.Parts = new List<Polyline> { local };
				return source;
			}

			// Every stored closed copy comes from the normalizer, so outer loops wind
			// positively and holes negatively.
			List<Polyline> normalized = NormalizeRings(local, tol, tiny);
			if (normalized.Count == 0)
				return null;
			// More than 64 segments gets a grid so the per-point closest search for heights is not
			// a full scan.
			if (source.Height == WelrolorOffsetHeight.Draped
				&& local.Count - 1 > 64)
				source.Grid = new WelrolorOffsetGrid(local, tol * 10);
			// Normalised rings lose their heights in the union, so heights are read back from the
			// source.
			foreach (Polyline ring in normalized)
				for (int i = 0; i < ring.Count; i++)
					ring[i] = new Point3d(ring[i].X, ring[i].Y, HeightAt(source, ring[i].X, ring[i].Y));

			source.Parts = normalized;
			return source;
		}

		// Splits a closed local ring into simple loops with a non-zero union, dropping
		// slivers, and orients them by nesting depth: even depth positive, odd depth negative.
		private static List<Polyline> NormalizeRings(Polyline ring, double tolerance, double tiny)
		{
			List<Polyline> loops = new List<Polyline>();
			// A non-zero union splits a self-crossing ring into simple loops, then loops with area
			// at or below tolerance squared are dropped.
			List<Polyline> result = ClipperHelpers.Union(new List<Polyline> { ring }, false,
				ClipperHelpers.FillRule.NonZero);
			if (result == null)
				return loops;

			foreach (Polyline candidate in result)
			{
				Polyline clean = Dedupe(candidate, true, tiny, true);
				if (clean != null && System.Math.Abs(SignedArea(clean)) > tolerance * tolerance)
					loops.Add(clean);
			}

			// Each loop is sampled at the middle of its first edge and the loops around
			// that point are counted.
			for (int i = 0; i < loops.Count; i++)
			{
				// The first edge's midpoint lies on this loop, so counting the other loops around
				// it gives nesting depth without a point-in-loop search.
				Point3d from = loops[i][0];
				Point3d to = loops[i][1];
				double sampleX = (from.X + to.X) * 0.5;
				double sampleY = (from.Y + to.Y) * 0.5;
				int depth = 0;
				for (int j = 0; j < loops.Count; j++)
					if (j != i && Winding(loops[j], sampleX, sampleY) != 0)
						depth++;
				// Even depth is an outer boundary and winds positively; odd depth is a hole and
				// winds negatively.
				bool shouldBePositive = (depth & 1) == 0;
				if ((SignedArea(loops[i]) > 0) != shouldBePositive)
					loops[i].Reverse();
			}
			return loops;
		}

		internal static WelrolorOffset FromSources(List<WelrolorOffsetSource> sources,
			double tolerance, double metreToDocument, string unitSuffix)
		{
			WelrolorOffset offset = new WelrolorOffset();
			offset.Sources = sources;
			offset.Results = new List<WelrolorOffsetResult>();
			offset.Tolerance = System.Math.Max(tolerance, 1E-9);
			offset.MetreToDocument = metreToDocument > 0 && !double.IsInfinity(metreToDocument)
				? metreToDocument : 1.0;
			offset.UnitSuffix = unitSuffix ?? string.Empty;
			offset.MinimumDistance = offset.Tolerance * 2.0;
			offset._tiny = offset.Tolerance * 1E-2;
			// Keeps about one centimetre in display decimals, clamped to 0..4; with metres as the
			// unit, -log10(0.01) = 2 decimals, with millimetres (1000 per metre) it is 0.
			offset.Decimals = Math.Max(0, Math.Min(4, (int)Math.Ceiling(-Math.Log10(1E-2 * offset.MetreToDocument) - 1E-9)));
			offset.Step = Math.Pow(10, -offset.Decimals);

			BoundingBox bounds = BoundingBox.Empty;
			foreach (WelrolorOffsetSource source in sources)
			{
				if (source.IsClosed) offset.HasClosed = true; else offset.HasOpen = true;
				bounds.Union(source.World.BoundingBox);
			}
			// The starting distance is one metre in document units, never below MinimumDistance.
			offset.Distance = System.Math.Max(DefaultDistanceMetres * offset.MetreToDocument,
				offset.MinimumDistance);
			offset.BothSides = false;
			offset.SideSign = +1;
			offset.Corner = WelrolorOffsetCorner.Round;
			offset.Cap = WelrolorOffsetCap.None;
			offset._sourceBounds = bounds;
			offset.ReferenceSign = +1;
			// The reference must be set before Rebuild, which measures the dimension to include it
			// in Bounds.
			offset.ResetReference();
			offset.Rebuild();
			return offset;
		}

		// The current settings, to be kept between uses.
		public WelrolorOffsetState State
		{
			get
			{
				return new WelrolorOffsetState { Distance = Distance, BothSides = BothSides,
					SideSign = SideSign, Corner = Corner, Cap = Cap };
			}
		}

		// Restores saved settings and rebuilds once, even if nothing changed.
		public void Restore(WelrolorOffsetState state)
		{
			Distance = ClampDistance(state.Distance);
			BothSides = state.BothSides;
			// Any non-negative saved sign reads as +1.
			SideSign = state.SideSign < 0 ? -1 : 1;
			Corner = state.Corner;
			Cap = state.Cap;
			Rebuild();
		}

		// Sets everything at once and rebuilds once - for the command's options.
		public void Configure(double distance, bool bothSides, int sideSign,
			WelrolorOffsetCorner corner, WelrolorOffsetCap cap)
		{
			Restore(new WelrolorOffsetState { Distance = distance, BothSides = bothSides,
				SideSign = sideSign, Corner = corner, Cap = cap });
		}

		// ---- mutation (rebuilding only when something changed) ----------------

		public double SignedDistance
		{
			get { return SideSign * Distance; }
		}

		public int DimensionSign
		{
			get { return BothSides ? ReferenceSign : SideSign; }
		}

		// Caps only exist where the offset has open trails.
		public bool ShowsCap
		{
			get { return HasOpen; }
		}

		public string SideName
		{
			get
			{
				if (BothSides)
					return "both sides";
				if (HasClosed && !HasOpen)
					return SideSign > 0 ? "outside" : "inside";
				if (HasOpen && !HasClosed)
					return SideSign > 0 ? "left" : "right";
				return SideSign > 0 ? "outside / left" : "inside / right";
			}
		}

		// The distance as shown in the label, without the side sign.
		public string LabelText
		{
			get { return (BothSides ? "±" : string.Empty) + FormatDistance(Distance); }
		}

		public void SetDistance(double distance)
		{
			if (!RhinoMath.IsValidDouble(distance))
				return;
			double d = ClampDistance(Math.Abs(distance));
			if (d == Distance)
				return;
			Distance = d;
			Rebuild();
		}

		public void SetBothSides(bool bothSides)
		{
			if (bothSides == BothSides)
				return;
			BothSides = bothSides;
			Rebuild();
		}

		public void SetSideSign(int sign)
		{
			sign = sign < 0 ? -1 : 1;
			// With both sides the side sign is ignored, so it is not changed.
			if (BothSides || sign == SideSign)
				return;
			SideSign = sign;
			Rebuild();
		}

		public void SetCorner(WelrolorOffsetCorner corner)
		{
			if (corner == Corner)
				return;
			Corner = corner;
			Rebuild();
		}

		public void SetCap(WelrolorOffsetCap cap)
		{
			if (cap == Cap)
				return;
			Cap = cap;
			Rebuild();
		}

		// Drag setter: the sign chooses the side unless both sides are offset; the
		// dimension reference is left alone.
		public void SetSigned(double signed)
		{
			if (!RhinoMath.IsValidDouble(signed))
				return;
			// With both sides the drag sign does not flip the side; only the magnitude is used.
			int newSign = BothSides ? SideSign : (signed < 0 ? -1 : 1);
			double d = ClampDistance(Math.Abs(signed));
			if (newSign == SideSign && d == Distance)
				return;
			SideSign = newSign;
			Distance = d;
			Rebuild();
		}

		// Committed keyboard entry in document units.
		// Returns false if the value is invalid or below the minimum distance.
		public bool SetTyped(double value)
		{
			// Values below MinimumDistance are refused instead of clamped, so a typed value that
			// is too small reports false.
			if (!RhinoMath.IsValidDouble(value) || Math.Abs(value) < MinimumDistance)
				return false;
			SetDistance(Math.Abs(value));
			return true;
		}

		public double RoundToStep(double value)
		{
			if (Step <= 0)
				return value;
			double magnitude = Math.Round(Math.Abs(value) / Step) * Step;
			return value < 0 ? -magnitude : magnitude;
		}

		public string FormatDistance(double value)
		{
			string number = Math.Round(value, Decimals).ToString("F" + Decimals,
				CultureInfo.InvariantCulture);
			return string.IsNullOrEmpty(UnitSuffix) ? number : number + " " + UnitSuffix;
		}

		// Tolerant parse of typed keyboard input: digits, '.' or ',' as decimal separator
		// and a leading minus. A minus after the digits have begun ends the value
		// (otherwise "4-1" would read as 41).
		public static bool TryParseTyped(string text, out double value)
		{
			value = 0;
			if (string.IsNullOrWhiteSpace(text))
				return false;
			bool negative = false;
			StringBuilder digits = new StringBuilder();
			foreach (char c in text)
			{
				// Both the ASCII hyphen and the Unicode minus sign are taken as a minus.
				if (c == '-' || c == '−')
				{
					if (digits.Length != 0)
						break;
					negative = true;
				}
				else if (char.IsDigit(c) || c == '.')
					digits.Append(c);
				else if (c == ',')
					digits.Append('.');	// decimal comma: both accepted
				else if (digits.Length > 0)
					break;
			}
			if (digits.Length == 0 || !double.TryParse(digits.ToString(), NumberStyles.Float,
				CultureInfo.InvariantCulture, out value))
				return false;
			value = negative ? -value : value;
			return RhinoMath.IsValidDouble(value);
		}

		// Distances are kept at or above the minimum distance.
		private double ClampDistance(double distance)
		{
			// Invalid input keeps the current distance.
			if (!RhinoMath.IsValidDouble(distance))
				return Distance;
			return System.Math.Max(MinimumDistance, System.Math.Abs(distance));
		}

		// Default reference: the middle of the longest segment of the first source.
		private void ResetReference()
		{
			ReferenceSource = 0;
			ReferencePart = 0;
			ReferenceSegment = 0;
			ReferenceParameter = 0.5;
			// Sources is never empty here; Create returns null before FromSources when no source
			// survives.
			List<Polyline> parts = Sources[0].Parts;
			double longest = -1;
			for (int part = 0; part < parts.Count; part++)
			{
				Polyline curve = parts[part];
				for (int i = 0; i + 1 < curve.Count; i++)
				{
					double gap = Gap(curve[i], curve[i + 1], true);
					if (gap > longest)
					{
						longest = gap;
						ReferencePart = part;
						ReferenceSegment = i;
					}
				}
			}
			_referenceNormal = PositiveNormal(Sources[0], ReferencePart, ReferenceSegment,
				ReferenceParameter);
		}

		// Point picked by the user; `local` is in the chosen source's frame.
		public void SetReference(int sourceIndex, Point3d local, int sign)
		{
			if (sourceIndex < 0 || sourceIndex >= Sources.Count || !local.IsValid)
				return;
			int part, segment;
			double t;
			Vector3d normal = PositiveDirection(Sources[sourceIndex], local, Tolerance,
				out part, out segment, out t);
			if (part < 0)
				return;
			ReferenceSource = sourceIndex;
			ReferencePart = part;
			ReferenceSegment = segment;
			ReferenceParameter = t;
			ReferenceSign = sign < 0 ? -1 : 1;
			_referenceNormal = normal;
		}

		// Direction from the nearest point of the source towards `local`, turned to the
		// positive side; points on the line use the positive normal.
		internal static Vector3d PositiveDirection(WelrolorOffsetSource source, Point3d local, double tolerance,
			out int part, out int segment, out double t)
		{
			ClosestSquared(source.Parts, local.X, local.Y, out part, out segment, out t);
			if (part < 0)
				return Vector3d.Zero;
			Vector3d normal = PositiveNormal(source, part, segment, t);
			Polyline curve = source.Parts[part];
			Point3d a = curve[segment];
			Point3d b = curve[segment + 1];
			double dx = local.X - (a.X + (b.X - a.X) * t);
			double dy = local.Y - (a.Y + (b.Y - a.Y) * t);
			double length = Math.Sqrt(dx * dx + dy * dy);
			// A point within tolerance of the line gives no direction, so the positive normal is
			// used.
			if (length <= tolerance)
				return normal;
			Vector3d away = new Vector3d(dx / length, dy / length, 0);
			// The direction points away from the line, turned if needed to lie on the positive
			// normal's side.
			return away * normal < 0 ? -away : away;
		}

		// ---- results -----------------------------------------------------------

		// World endpoints and outward direction for the dimension; false
		// if the reference point is no longer usable.
		public bool TryGetDimension(
			out Point3d from, out Point3d to, out Vector3d direction, out Vector3d tangent)
		{
			from = Point3d.Unset;
			to = Point3d.Unset;
			direction = Vector3d.Unset;
			tangent = Vector3d.Unset;

			if (Sources == null || ReferenceSource < 0 || ReferenceSource >= Sources.Count)
				return false;
			WelrolorOffsetSource source = Sources[ReferenceSource];
			if (ReferencePart < 0 || ReferencePart >= source.Parts.Count)
				return false;
			Polyline curve = source.Parts[ReferencePart];
			if (ReferenceSegment < 0 || ReferenceSegment + 1 >= curve.Count)
				return false;
			Point3d a = curve[ReferenceSegment];
			Point3d b = curve[ReferenceSegment + 1];
			double t = ReferenceParameter;
			Vector3d normal = _referenceNormal;
			// A zero or invalid plan normal cannot place the dimension end.
			if (!normal.IsValid || (normal.X == 0 && normal.Y == 0))
				return false;

			// From the reference on the source to the offset edge.
			double distance = DimensionSign * Distance;
			Point3d local = new Point3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t,
				a.Z + (b.Z - a.Z) * t);
			double x = local.X + normal.X * distance;
			double y = local.Y + normal.Y * distance;
			// The far end takes its height from the source at the offset point, so it lies on the
			// result.
			Point3d localTo = new Point3d(x, y, HeightAt(source, x, y));

			from = local;
			from.Transform(source.ToWorld);
			to = localTo;
			to.Transform(source.ToWorld);
			// The direction follows the offset side, so it points from the source towards the
			// measured offset.
			double sign = distance < 0 ? -1.0 : 1.0;
			direction = new Vector3d(normal.X * sign, normal.Y * sign, 0);
			direction.Transform(source.ToWorld);
			tangent = new Vector3d(-normal.Y, normal.X, 0);
			tangent.Transform(source.ToWorld);
			return from.IsValid && to.IsValid && direction.Unitize() && tangent.Unitize();
		}

		public Point3d NearestOnSource(int sourceIndex, Point3d local)
		{
			if (sourceIndex < 0 || sourceIndex >= Sources.Count || !local.IsValid)
				return Point3d.Unset;
			WelrolorOffsetSource source = Sources[sourceIndex];
			int part, segment;
			double t;
			ClosestSquared(source.Parts, local.X, local.Y, out part, out segment, out t);
			if (part < 0)
				return Point3d.Unset;
			Polyline curve = source.Parts[part];
			Point3d a = curve[segment];
			Point3d b = curve[segment + 1];
			Point3d nearest = new Point3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t,
				a.Z + (b.Z - a.Z) * t);
			nearest.Transform(source.ToWorld);
			return nearest;
		}

		// ---- computation -------------------------------------------------------

		// Recomputes all offsets; the number of arc steps follows the chord tolerance.
		// The first failure's message is kept in LastError.
		public void Rebuild()
		{
			double chord = System.Math.Max(Tolerance, 5E-4 * MetreToDocument);
			// Steps for a full circle so that the chord sag stays within the chord tolerance: each
			// step spans 2*acos(1 - chord/Distance), so a full turn needs pi/acos(...). Clamped to
			// 16..64 per circle.
			double steps = Distance > chord
				? System.Math.PI / System.Math.Acos(1.0 - chord / Distance)
				: 16.0;
			steps = System.Math.Max(16.0, System.Math.Min(64.0, steps));
			// With 16 steps per circle this is about 2.546 per radian; a half turn then takes
			// ceil(pi * 2.546) = 8 steps.
			_stepsPerRadian = steps / (2.0 * System.Math.PI);
			// Grids are rebuilt first because their search radius depends on Distance and every
			// offset below reads them.
			RefreshGrids();
			List<WelrolorOffsetResult> rebuilt = new List<WelrolorOffsetResult>();
			string error = null;
			// Each source is offset on its own; one failure drops that source's results and the
			// rest carry on.
			for (int i = 0; i < Sources.Count; i++)
			{
				try
				{
					OffsetSource(i, rebuilt);
				}
				catch (System.Exception ex)
				{
					if (error == null)
						error = ex.Message;
				}
			}
			Results = rebuilt;
			LastError = error;
			// Version increases on every rebuild, even when nothing changed, so anything keyed on
			// it refreshes.
			Version++;
			BoundingBox bounds = _sourceBounds;
			foreach (WelrolorOffsetResult result in rebuilt)
				bounds.Union(result.World.BoundingBox);
			Vector3d ignored;
			Point3d from, to;
			Vector3d tangent;
			if (TryGetDimension(out from, out to, out ignored, out tangent))
			{
				bounds.Union(from);
				bounds.Union(to);
			}
			Bounds = bounds;
		}

		private void RefreshGrids()
		{
			double radius = Distance * 1.05 + Tolerance * 2.0;
			foreach (WelrolorOffsetSource source in Sources)
			{
				// Only draped loops and open lines read the grid, and only when they have more
				// than 64 segments.
				if ((source.IsClosed && source.Height != WelrolorOffsetHeight.Draped)
					|| source.Original.Count - 1 <= 64)
				{
					source.Grid = null;
					continue;
				}
				WelrolorOffsetGrid grid = source.Grid;
				// A grid is kept while its radius covers the current reach and is at most four
				// times larger; outside that band it is rebuilt with 25% headroom.
				if (grid == null || grid.Radius < radius || grid.Radius > radius * 4.0)
					source.Grid = new WelrolorOffsetGrid(source.Original, radius * 1.25);
			}
		}

		private void OffsetSource(int index, List<WelrolorOffsetResult> results)
		{
			WelrolorOffsetSource source = Sources[index];
			// Both flags are true with both sides; otherwise only one of them is.
			bool outside = BothSides || SideSign > 0;
			bool inside = BothSides || SideSign < 0;

			if (source.IsClosed)
			{
				// Positive distance grows loops outward; the inside offset uses the negative
				// distance.
				if (outside)
					AddRings(results, index, +1, OffsetArea(source.Parts, Distance));
				if (inside)
					AddRings(results, index, -1, OffsetArea(source.Parts, -Distance));
				return;
			}

			Polyline line = source.Parts[0];
			// Capped open lines become filled regions: a full outline when both sides, or a band
			// on one side.
			if (Cap != WelrolorOffsetCap.None)
			{
				bool round = Cap == WelrolorOffsetCap.Round;
				if (BothSides)
					AddRings(results, index, 0, Dilate(line, round), false);
				else
					AddRings(results, index, SideSign, Band(line, SideSign, round), true);
				return;
			}

			// Without caps, each side is read off the dilated outline: its edges are
			// marked by side and chained along the line's direction of travel.
			List<SidedRing> marked = MarkSides(Dilate(line, false), line, source.Grid);
			if (outside)
				AddChains(results, index, +1, ExtractSide(marked, line, source.Grid, +1));
			if (inside)
				AddChains(results, index, -1, ExtractSide(marked, line, source.Grid, -1));
		}

		// Area up to which a loop does not count as clearly positive, scaled by its perimeter.
		private double AreaMargin(List<Point3d> loop)
		{
			double perimeter = 0.0;
			for (int i = 0; i < loop.Count; i++)
				perimeter += Gap(loop[i], loop[(i + 1) % loop.Count], true);
			// The margin is about 0.8 mm of area per metre of perimeter in document units; the
			// 1E-12 keeps it positive for zero perimeter.
			return perimeter * 1E-4 * MetreToDocument * 8.0 + 1E-12;
		}

		// An open ring repeats its first point at the end; the union's paths are closed
		// implicitly, so that copy would be a zero-length edge.
		private static List<Point3d> Trim(List<Point3d> loop)
		{
			if (loop == null)
				return null;
			int count = loop.Count;
			// Only X and Y are compared, since the loops are in plan with z 0.
			if (count > 1 && loop[0].X == loop[count - 1].X && loop[0].Y == loop[count - 1].Y)
				count--;
			// Fewer than three distinct points enclose no area.
			if (count < 3)
				return null;
			List<Point3d> clean = new List<Point3d>(count);
			for (int i = 0; i < count; i++)
				clean.Add(new Point3d(loop[i].X, loop[i].Y, 0));
			return clean;
		}

		// Shoelace signed area; positive for counter-clockwise winding (Y up).
		private static double LoopArea(List<Point3d> loop)
		{
			double sum = 0.0;
			for (int i = 0; i < loop.Count; i++)
			{
				Point3d a = loop[i];
				Point3d b = loop[(i + 1) % loop.Count];
				sum += a.X * b.Y - b.X * a.Y;
			}
			return sum * 0.5;
		}

		// The loop as a polyline that repeats its first point at the end.
		private static Polyline ClosedPolyline(List<Point3d> loop)
		{
			Polyline output = new Polyline(loop.Count + 1);
			output.AddRange(loop);
			output.Add(loop[0]);
			return output;
		}

		private static List<Polyline> NativeUnion(List<Polyline> rings, ClipperHelpers.FillRule rule)
		{
			if (rings.Count == 0)
				return new List<Polyline>();
			return ClipperHelpers.Union(rings, false, rule) ?? new List<Polyline>();
		}

		// The positive mask of one loop, whichever way it winds.
		private List<Polyline> PositiveOf(List<Point3d> raw)
		{
			List<Point3d> loop = Trim(raw);
			if (loop == null)
				return new List<Polyline>();

			List<Polyline> holeless = new List<Polyline> { ClosedPolyline(loop) };
			// The first rule matches the loop's overall winding; a self-crossing loop can still
			// fill the wrong lobes, which the probe below checks.
			ClipperHelpers.FillRule firstRule = LoopArea(loop) >= 0.0
				? ClipperHelpers.FillRule.Positive
				: ClipperHelpers.FillRule.Negative;
			ClipperHelpers.FillRule secondRule = firstRule == ClipperHelpers.FillRule.Positive
				? ClipperHelpers.FillRule.Negative
				: ClipperHelpers.FillRule.Positive;
			List<Polyline> result = NativeUnion(holeless, firstRule);
			// An empty union or one that lies inside the loop's positive winding is accepted.
			if (result.Count == 0 || WindsPositiveInside(result, holeless[0]))
				return result;

			// The fill does not lie inside the loop's positive winding; the other
			// fill rule is used instead.
			result = NativeUnion(holeless, secondRule);
			return result;
		}

		// The union of several loops: clearly positive loops are joined with a positive
		// fill, otherwise each loop's positive mask is taken and the masks are joined
		// with a non-zero fill.
		private List<Polyline> PositiveOfAll(List<List<Point3d>> raws)
		{
			List<List<Point3d>> loops = new List<List<Point3d>>();
			bool disjoint = true;
			foreach (List<Point3d> raw in raws)
			{
				List<Point3d> loop = Trim(raw);
				if (loop == null)
					continue;
				loops.Add(loop);
				// A loop counts as clearly positive only with area above its margin; any one
				// failing moves all loops to the per-mask path.
				if (LoopArea(loop) <= AreaMargin(loop))
					disjoint = false;
			}

			if (loops.Count == 0)
				return new List<Polyline>();
			if (loops.Count == 1)
				return PositiveOf(loops[0]);

			if (disjoint)
			{
				List<Polyline> separate = new List<Polyline>(loops.Count);
				foreach (List<Point3d> loop in loops)
					separate.Add(ClosedPolyline(loop));
				return NativeUnion(separate, ClipperHelpers.FillRule.Positive);
			}

			List<Polyline> masks = new List<Polyline>();
			foreach (List<Point3d> loop in loops)
				masks.AddRange(PositiveOf(loop));
			// Zero or one mask is already the union.
			if (masks.Count <= 1)
				return masks;
			return NativeUnion(masks, ClipperHelpers.FillRule.NonZero);
		}

		// Whether the union's largest ring lies inside the path's positive winding:
		// points just inside its longest edges are tested, and most of them must be covered.
		private static bool WindsPositiveInside(List<Polyline> result, Polyline path)
		{
			Polyline probe = null;
			double best = 0.0;
			foreach (Polyline ring in result)
			{
				if (ring == null || ring.Count < 4)
					continue;
				double area = Math.Abs(SignedArea(ring));
				if (area > best)
				{
					best = area;
					probe = ring;
				}
			}
			if (probe == null)
				return true;

			// Edges sorted longest first; each is probed at its middle, halfway to the
			// nearest crossing along its inward normal.
			int count = probe.Count - 1;
			int[] order = new int[count];
			double[] negativeReach = new double[count];
			for (int i = 0; i < count; i++)
			{
				order[i] = i;
				negativeReach[i] = -Gap(probe[i], probe[i + 1], true);
			}
			// Sorting the negated lengths in ascending order puts the longest edges first.
			System.Array.Sort(negativeReach, order);

			// The inward normal depends on the ring's winding, so it is flipped for clockwise
			// rings.
			double orientation = SignedArea(probe) > 0 ? 1.0 : -1.0;
			int probed = 0;
			int inside = 0;
			int checks = Math.Min(3, count);
			for (int c = 0; c < checks; c++)
			{
				int i = order[c];
				Point3d a = probe[i];
				Point3d b = probe[i + 1];
				double length = -negativeReach[c];
				if (length <= 0)
					continue;

				double midX = (a.X + b.X) * 0.5;
				double midY = (a.Y + b.Y) * 0.5;
				double normalX = -(b.Y - a.Y) / length * orientation;
				double normalY = (b.X - a.X) / length * orientation;
				double reach = NearestHit(result, probe, i, midX, midY, normalX, normalY);
				if (reach <= 0 || double.IsInfinity(reach))
					continue;
				probed++;

				// Halfway to the nearest crossing keeps the probe point inside the ring, clear of
				// both edges.
				double clearance = 0.5 * reach;
				if (Winding(path, midX + normalX * clearance, midY + normalY * clearance) > 0)
					inside++;
			}

			// Most of the probed points must lie in positive winding; with none probed the fill is
			// accepted.
			return probed == 0 || inside * 2 > probed;
		}

		// Nearest crossing of a probe ray with the rings' edges, skipping its own edge.
		private static double NearestHit(List<Polyline> rings, Polyline own, int ownEdge,
			double x, double y, double dx, double dy)
		{
			const double least = 1E-300;
			double nearest = double.PositiveInfinity;
			foreach (Polyline ring in rings)
			{
				if (ring == null)
					continue;
				for (int i = 0; i + 1 < ring.Count; i++)
				{
					if (ring == own && i == ownEdge)
						continue;
					double ex = ring[i].X;
					double ey = ring[i].Y;
					double adx = ring[i + 1].X - ex;
					double ady = ring[i + 1].Y - ey;
					double denominator = dx * ady - dy * adx;
					// Rays nearly parallel to an edge are skipped to avoid dividing by almost
					// zero.
					if (Math.Abs(denominator) < least)
						continue;
					double along = ((ex - x) * ady - (ey - y) * adx) / denominator;	// along the probe
					double across = ((ex - x) * dy - (ey - y) * dx) / denominator;	// along the segment
					if (along > 0 && across >= 0 && across <= 1 && along < nearest)
						nearest = along;
				}
			}
			return nearest;
		}

		// Offsets the outer loops and holes of a closed source and combines them into
		// filled regions.
		private List<Polyline> OffsetArea(List<Polyline> rings, double offset)
		{
			List<List<Point3d>> raws = new List<List<Point3d>>();
			List<List<Point3d>> holes = new List<List<Point3d>>();
			foreach (Polyline ring in rings)
			{
				List<Point3d> raw = new List<Point3d>();
				AppendOffset(raw, ring, true, offset);
				if (raw.Count < 3)
					continue;
				// Source rings are normalised, so positive area is an outer loop and negative a
				// hole.
				if (SignedArea(ring) > 0)
					raws.Add(raw);
				else
					holes.Add(raw);
			}

			// Without holes the offset outer loops are the result.
			if (holes.Count == 0)
				return PositiveOfAll(raws);
			// Holes are reversed so that they fill positively.
			List<List<Point3d>> reversed = new List<List<Point3d>>();
			foreach (List<Point3d> hole in holes)
			{
				List<Point3d> fill = new List<Point3d>(hole);
				fill.Reverse();
				reversed.Add(fill);
			}
			List<Polyline> material = PositiveOfAll(reversed);

			if (offset > 0)
			{
				List<Polyline> raised = PositiveOfAll(raws);
				if (material.Count == 0)
					return raised;
				List<Polyline> combined = new List<Polyline>(raised);
				combined.AddRange(material);
				// Outer loops and holes combined with an even-odd fill leave the holes open.
				return NativeUnion(combined, ClipperHelpers.FillRule.EvenOdd);
			}

			List<Polyline> lowered = PositiveOfAll(raws);
			if (material.Count == 0)
				return lowered;
			List<Polyline> pits = new List<Polyline>();
			foreach (Polyline lowPatch in lowered)
			{
				// On an inward offset the lowered outer loops are split by the holes, keeping only
				// the parts between.
				List<Polyline> emergent = ClipperHelpers.SplitPolygonWithCuttingLines(
					lowPatch, material, new List<Polyline>(), 0.001, 0.0);
				if (emergent != null)
					pits.AddRange(emergent);
			}
			return pits;
		}

		// The outline around an open line on both sides, with optionally rounded caps.
		private List<Polyline> Dilate(Polyline line, bool roundCaps)
		{
			int last = line.Count - 1;
			List<Point3d> raw = new List<Point3d>();
			AppendOffset(raw, line, false, Distance);
			if (roundCaps)
				AppendCap(raw, line[last], RightNormal(line[last - 1], line[last]), Distance);

			Polyline reversed = line.Duplicate();
			reversed.Reverse();
			AppendOffset(raw, reversed, false, Distance);
			if (roundCaps)
				AppendCap(raw, line[0], RightNormal(line[1], line[0]), Distance);

			// The offset travels out along the right side, caps, and returns along the left,
			// making one loop whose positive mask is the outline.
			return raw.Count >= 3 ? PositiveOf(raw) : new List<Polyline>();
		}

		// The band between an open line and its offset to one side, with square or
		// rounded caps.
		private List<Polyline> Band(Polyline line, int side, bool roundCaps)
		{
			Point3d start = line[0];
			Point3d end = line[line.Count - 1];
			Polyline reversed = line.Duplicate();
			reversed.Reverse();
			List<Point3d> raw = new List<Point3d>();
			// One side runs the offset and then the line back, the other runs the line and then
			// the reversed offset, so both wind the same way.
			if (side < 0)
			{
				AppendOffset(raw, line, false, Distance);
				if (raw.Count < 2)
					return new List<Polyline>();
				if (roundCaps)
					AppendHalfTurn(raw, raw[raw.Count - 1], end);
				foreach (Point3d p in reversed)
					raw.Add(new Point3d(p.X, p.Y, 0));
				if (roundCaps)
					AppendHalfTurn(raw, start, raw[0]);
			}
			else
			{
				List<Point3d> returned = new List<Point3d>();
				AppendOffset(returned, reversed, false, Distance);
				if (returned.Count < 2)
					return new List<Polyline>();
				foreach (Point3d p in line)
					raw.Add(new Point3d(p.X, p.Y, 0));
				if (roundCaps)
					AppendHalfTurn(raw, end, returned[0]);
				raw.AddRange(returned);
				if (roundCaps)
					AppendHalfTurn(raw, returned[returned.Count - 1], start);
			}
			return PositiveOf(raw);
		}

		// A half circle from `from` around the midpoint towards `to`, without its end points.
		private void AppendHalfTurn(List<Point3d> output, Point3d from, Point3d to)
		{
			double cx = (from.X + to.X) * 0.5;
			double cy = (from.Y + to.Y) * 0.5;
			double startX = from.X - cx;
			double startY = from.Y - cy;
			// Coincident ends give no circle to turn.
			if (startX * startX + startY * startY <= 0.0)
				return;
			// Half a circle at the current step density; ends are left out because the caller has
			// added them.
			int steps = (int)Math.Ceiling(Math.PI * _stepsPerRadian);
			for (int i = 1; i < steps; i++)
			{
				double angle = Math.PI * i / steps;
				double c = Math.Cos(angle);
				double s = Math.Sin(angle);
				output.Add(new Point3d(cx + startX * c - startY * s,
					cy + startX * s + startY * c, 0.0));
			}
		}

		// ---- offsetting --------------------------------------------------------

		// Appends a polyline's offset to its right (left when offset is negative)
		// by constructive geometry: per-vertex offsets of each segment, joined per
		// Corner. Points are appended in travel order; `closed` wraps the joins.
		private void AppendOffset(List<Point3d> output, Polyline points, bool closed,
			double offset)
		{
			int count = points.Count;
			// A closed ring that repeats its first point would add a zero-length segment, so that
			// copy is dropped.
			if (closed && count > 1 && points[0].X == points[count - 1].X
				&& points[0].Y == points[count - 1].Y)
				count--;
			if (count < 2)
				return;

			int n = closed ? count : count - 1;
			Vector3d[] normals = new Vector3d[n];
			double[] lengths = new double[n];
			for (int i = 0; i < n; i++)
			{
				Point3d a = points[i];
				Point3d b = points[(i + 1) % count];
				double dx = b.X - a.X;
				double dy = b.Y - a.Y;
				double length = Math.Sqrt(dx * dx + dy * dy);
				lengths[i] = length;
				// A zero-length segment takes the previous normal, or -Y first, so the joins stay
				// defined.
				if (length <= 0)
					normals[i] = i > 0 ? normals[i - 1] : -Vector3d.YAxis;
				else
					normals[i] = new Vector3d(dy / length, -dx / length, 0);
			}

			if (closed)
			{
				for (int i = 0; i < count; i++)
				{
					int previous = (i + n - 1) % n;
					Join(output, points[i], normals[previous], normals[i],
						Math.Min(lengths[previous], lengths[i]), offset);
				}
				return;
			}

			// Open ends are shifted along their own segment's normal without a join.
			output.Add(Shift(points[0], normals[0], offset));
			for (int i = 1; i < count - 1; i++)
				Join(output, points[i], normals[i - 1], normals[i],
					Math.Min(lengths[i - 1], lengths[i]), offset);
			output.Add(Shift(points[count - 1], normals[n - 1], offset));
		}

		// One vertex of the offset. Inner corners get both shifted points, with the
		// vertex between them where the corner is sharp or deep; nearly straight outer
		// corners get a single mitre point; other corners are joined per Corner.
		private void Join(List<Point3d> output, Point3d vertex, Vector3d a, Vector3d b,
			double shorter, double offset)
		{
			double crossZ = a.X * b.Y - a.Y * b.X;
			double dot = a.X * b.X + a.Y * b.Y;
			// crossZ * offset below zero is a corner on the inner side of the offset; joining it
			// there would fold back.
			if (dot > -0.999 && crossZ * offset < 0)
			{
				output.Add(Shift(vertex, a, offset));
				// The vertex is added between the shifted points where the corner is sharper than
				// about 8 degrees or the overlap exceeds a quarter of the shorter segment, so the
				// outline reaches back and the union removes the fold.
				if (dot < 0.99
					|| Math.Abs(offset * crossZ) / (1 + dot)
					> 0.25 * shorter)
					output.Add(new Point3d(vertex.X, vertex.Y, 0));
				output.Add(Shift(vertex, b, offset));
				return;
			}

			// Nearly straight outer corner: one mitre point.
			if (dot > 0.999 && Corner != WelrolorOffsetCorner.Sharp)
			{
				// For unit normals a and b, (a + b) * offset / (1 + dot) reaches the point at
				// distance offset from both segment lines.
				double reach = offset / (1 + dot);
				output.Add(new Point3d(vertex.X + (a.X + b.X) * reach,
					vertex.Y + (a.Y + b.Y) * reach, 0));
				return;
			}

			switch (Corner)
			{
			case WelrolorOffsetCorner.Sharp:
			{
				// Near 1 + dot = 0 the mitre reach grows without bound; at 0.0002 it is 5000 times
				// the offset, so sharper corners are squared.
				if (1 + dot >= 0.0002)
				{
					double reach = offset / (1 + dot);
					output.Add(new Point3d(vertex.X + (a.X + b.X) * reach,
						vertex.Y + (a.Y + b.Y) * reach, 0));
				}
				else
				{
					AppendSquare(output, vertex, a, b, offset);
				}
				break;
			}
			case WelrolorOffsetCorner.Chamfer:
				output.Add(Shift(vertex, a, offset));
				output.Add(Shift(vertex, b, offset));
				break;
			default:	// Round: an arc from one normal to the other.
			{
				// An almost reversed corner has no stable angle from atan2, so it turns half a
				// circle on the offset's side.
				double span = dot <= -0.999
					? (offset > 0 ? Math.PI : -Math.PI)
					: Math.Atan2(crossZ, dot);
				int steps = (int)Math.Ceiling(Math.Abs(span) * _stepsPerRadian);
				output.Add(Shift(vertex, a, offset));
				for (int i = 1; i < steps; i++)
				{
					double angle = span * i / steps;
					double c = Math.Cos(angle);
					double s = Math.Sin(angle);
					output.Add(new Point3d(
						vertex.X + (a.X * c - a.Y * s) * offset,
						vertex.Y + (a.X * s + a.Y * c) * offset, 0));
				}
				output.Add(Shift(vertex, b, offset));
				break;
			}
			}
		}

		// Squares off a very sharp corner: two points on a line across the corner's
		// direction at the offset distance from the vertex, spread at most the offset.
		private static void AppendSquare(List<Point3d> output, Point3d vertex,
			Vector3d a, Vector3d b, double offset)
		{
			double dirX = -a.Y + b.Y;
			double dirY = a.X - b.X;
			double dirLength = Math.Sqrt(dirX * dirX + dirY * dirY);
			if (dirLength <= 1E-12)
			{
				output.Add(Shift(vertex, a, offset));
				output.Add(Shift(vertex, b, offset));
				return;
			}
			dirX /= dirLength;
			dirY /= dirLength;

			double absolute = Math.Abs(offset);
			double acrossX = -dirY;
			double acrossY = dirX;
			double oppose = acrossX * a.X + acrossY * a.Y;
			if (Math.Abs(oppose) < 1E-12)
			{
				output.Add(Shift(vertex, a, offset));
				output.Add(Shift(vertex, b, offset));
				return;
			}
			// This places the two square points where the line across meets the offset lines,
			// bounded to the offset either side.
			double along = (offset - absolute * (dirX * a.X + dirY * a.Y)) / oppose;
			if (along > absolute)
				along = absolute;
			else if (along < -absolute)
				along = -absolute;

			double centreX = vertex.X + dirX * absolute;
			double centreY = vertex.Y + dirY * absolute;
			output.Add(new Point3d(centreX + acrossX * along, centreY + acrossY * along, 0));
			output.Add(new Point3d(centreX - acrossX * along, centreY - acrossY * along, 0));
		}

		// A rounded cap around a trail end, turning half a circle from `right`; the
		// end points themselves come from the offsets on either side.
		private void AppendCap(List<Point3d> output, Point3d end, Vector3d right, double offset)
		{
			int steps = (int)Math.Ceiling(Math.PI * _stepsPerRadian);
			for (int i = 1; i < steps; i++)
			{
				double angle = Math.PI * i / steps;
				double c = Math.Cos(angle);
				double s = Math.Sin(angle);
				output.Add(new Point3d(
					end.X + (right.X * c - right.Y * s) * offset,
					end.Y + (right.X * s + right.Y * c) * offset, 0));
			}
		}

		private static Point3d Shift(Point3d point, Vector3d normal, double offset)
		{
			return new Point3d(point.X + normal.X * offset, point.Y + normal.Y * offset, 0.0);
		}

		// Unit normal pointing to the right of travel (in plan, Y up).
		private static Vector3d RightNormal(Point3d a, Point3d b)
		{
			double dx = b.X - a.X;
			double dy = b.Y - a.Y;
			double length = Math.Sqrt(dx * dx + dy * dy);
			return length > 0 ? new Vector3d(dy / length, -dx / length, 0)
				: -Vector3d.YAxis;
		}

		// Whether both ends of an edge lie at the offset distance from a core corner,
		// within a small fraction of it.
		private static bool IsChamfer(Point3d a, Point3d b, Point3d corner, double distance)
		{
			double tolerance = distance * EdgeMiddleFraction;
			return Math.Abs(Gap(a, corner, true) - distance) <= tolerance
				&& Math.Abs(Gap(b, corner, true) - distance) <= tolerance;
		}

		// ---- side extraction (open sources without caps) ------------------------

		// Marks each edge of the dilated rings with the side of the line it belongs to:
		// 1 left, -1 right, 0 neither. An edge counts when both its ends lie at least
		// OffsetEdgeFraction of the distance from the line, and its middle does too or
		// it is a chamfer edge around a core corner.
		private List<SidedRing> MarkSides(List<Polyline> rings, Polyline line,
			WelrolorOffsetGrid grid)
		{
			List<SidedRing> sided = new List<SidedRing>();
			if (rings == null)
				return sided;
			// An edge counts only when its ends lie at least 95% of the distance from the line;
			// the dilated outline's cap and closing parts are nearer.
			double wall = Distance * OffsetEdgeFraction;
			double rung = Distance * EdgeMiddleFraction;
			// Segments are searched a little beyond their ends, at least tolerance and a
			// thousandth of the distance.
			double reach = Math.Max(Tolerance, Distance * 1E-3);
			foreach (Polyline candidate in rings)
			{
				Polyline ring = Dedupe(candidate, true, _tiny, true);
				if (ring == null)
					continue;
				int edges = ring.Count - 1;
				bool[] kept = new bool[edges];
				for (int i = 0; i < edges; i++)
					kept[i] = OffsetSideOf(line, grid, ring[i].X, ring[i].Y, wall, reach)
						!= 0;
				int[] sides = new int[edges];
				for (int i = 0; i < edges; i++)
				{
					// Both ends must be far enough before the middle is checked.
					if (!kept[i] || !kept[(i + 1) % edges])
						continue;
					Point3d a = ring[i];
					Point3d b = ring[i + 1];
					double distance;
					int side;
					int vertex;
					CoreNearest(line, grid, (a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5,
						reach, out distance, out side, out vertex);
					if (distance >= wall && distance < double.MaxValue)
						sides[i] = side;
					else if (distance >= rung && vertex >= 0
						&& IsChamfer(a, b, line[vertex], Distance))
						sides[i] = side;
				}
				sided.Add(new SidedRing { Ring = ring, Sides = sides });
			}
			return sided;
		}

		// The edges marked with one side, chained into runs and sorted along the line.
		// Runs shorter than a small gap are dropped, and runs are turned to follow the
		// line's direction.
		private List<Polyline> ExtractSide(List<SidedRing> rings, Polyline line,
			WelrolorOffsetGrid grid, int sign)
		{
			List<Polyline> chains = new List<Polyline>();
			foreach (SidedRing sided in rings)
			{
				Polyline ring = sided.Ring;
				int edges = ring.Count - 1;
				bool[] kept = new bool[edges];
				int keptCount = 0;
				for (int i = 0; i < edges; i++)
					if (sided.Sides[i] == sign)
					{
						kept[i] = true;
						keptCount++;
					}
				if (keptCount == 0)
					continue;
				if (keptCount == edges)
				{
					// A ring marked entirely on this side is a closed offset and is kept whole.
					chains.Add(ring.Duplicate());
					continue;
				}
				// At least one edge is unmarked here, so this stops and chains start after a gap
				// and are not split at the ring's start.
				int start = 0;
				while (kept[start])
					start++;
				Polyline chain = null;
				for (int step = 1; step <= edges; step++)
				{
					int edge = (start + step) % edges;
					if (kept[edge])
					{
						if (chain == null)
						{
							chain = new Polyline();
							chain.Add(ring[edge]);
						}
						chain.Add(ring[edge + 1]);
					}
					else if (chain != null)
					{
						chains.Add(chain);
						chain = null;
					}
				}
				if (chain != null)
					chains.Add(chain);
			}

			// Runs shorter than 2% of the distance or ten tolerances are dropped as corner debris,
			// limited to half the line's length.
			double cornerGap = System.Math.Min(System.Math.Max(Tolerance * 10.0,
				Distance * 0.02),
				PlanLength(line) * 0.5);
			List<Polyline> kept2 = new List<Polyline>();
			List<double> heads = new List<double>();
			double[] arcs = new double[line.Count];
			for (int i = 1; i < line.Count; i++)
				arcs[i] = arcs[i - 1] + Gap(line[i - 1], line[i], true);
			foreach (Polyline chain in chains)
			{
				if (PlanLength(chain) < cornerGap)
					continue;
				if (!chain.IsClosed && RunsBackwards(line, grid, arcs, chain))
					chain.Reverse();
				kept2.Add(chain);
				heads.Add(LineParameter(line, grid, arcs, chain[0]));
			}
			int[] indices = new int[kept2.Count];
			for (int i = 0; i < indices.Length; i++)
				indices[i] = i;
			// Sorting by where each chain starts along the line orders results from the line's
			// start to its end.
			System.Array.Sort(heads.ToArray(), indices);
			List<Polyline> sorted = new List<Polyline>(kept2.Count);
			foreach (int index in indices)
				sorted.Add(kept2[index]);
			return sorted;
		}

		// The side of the line that (x, y) lies on, or 0 when it is nearer than threshold.
		private static int OffsetSideOf(Polyline line, WelrolorOffsetGrid grid, double x, double y,
			double threshold, double reach)
		{
			double distance;
			int side;
			int vertex;
			CoreNearest(line, grid, x, y, reach, out distance, out side, out vertex);
			return distance >= threshold && distance < double.MaxValue ? side : 0;
		}

		// Distance and side of (x, y) from the line, plus the inner vertex when that is
		// nearest; then the side is read against that vertex's averaged normal.
		private static void CoreNearest(Polyline line, WelrolorOffsetGrid grid, double x, double y,
			double reach, out double best, out int side, out int vertex)
		{
			if (grid != null)
				grid.NearestCore(x, y, reach, out best, out side, out vertex);
			else
				NearestCore(line, x, y, reach, out best, out side, out vertex);
			if (vertex >= 0)
			{
				// Near an inner vertex the side is read against its averaged normal, since each
				// adjacent segment's side may disagree there.
				Vector3d normal = LeftNormal(line, false, vertex, 0);
				side = ((x - line[vertex].X) * normal.X + (y - line[vertex].Y) * normal.Y)
					>= 0 ? 1 : -1;
			}
		}

		// The ungridded search: the nearest segment whose extent, widened by reach,
		// covers the point, then any inner vertex nearer than that.
		private static void NearestCore(Polyline line, double x, double y, double reach,
			out double best, out int side, out int vertex)
		{
			best = double.MaxValue;
			side = 0;
			vertex = -1;
			for (int i = 0; i + 1 < line.Count; i++)
			{
				Point3d a = line[i];
				Point3d b = line[i + 1];
				double segmentX = b.X - a.X;
				double segmentY = b.Y - a.Y;
				double length = Math.Sqrt(segmentX * segmentX + segmentY * segmentY);
				if (length <= 0)
					continue;
				double along = ((x - a.X) * segmentX + (y - a.Y) * segmentY) / length;
				if (along < -reach || along > length + reach)
					continue;
				double across = ((y - a.Y) * segmentX - (x - a.X) * segmentY) / length;
				double distance = Math.Abs(across);
				if (distance < best)
				{
					best = distance;
					side = across >= 0 ? 1 : -1;
				}
			}
			// The ends are left out: past them the segments' widened extents already cover, and a
			// cap region has no side.
			for (int i = 1; i + 1 < line.Count; i++)
			{
				Point3d corner = line[i];
				double dx = x - corner.X;
				double dy = y - corner.Y;
				double distance = Math.Sqrt(dx * dx + dy * dy);
				if (distance < best)
				{
					best = distance;
					vertex = i;
				}
			}
		}

		// Whether a chain mostly runs against the line's direction, read at about
		// sixteen samples along it.
		private static bool RunsBackwards(Polyline line, WelrolorOffsetGrid grid, double[] along, Polyline chain)
		{
			// About sixteen samples; the last point is always read as well.
			int stride = Math.Max(1, (chain.Count - 1) / 16);
			int forward = 0;
			int backward = 0;
			double previous = LineParameter(line, grid, along, chain[0]);
			for (int i = stride; i < chain.Count; i += stride)
			{
				double reading = LineParameter(line, grid, along, chain[i]);
				if (reading > previous)
					forward++;
				else if (reading < previous)
					backward++;
				previous = reading;
			}
			double last = LineParameter(line, grid, along, chain[chain.Count - 1]);
			if (last > previous)
				forward++;
			else if (last < previous)
				backward++;
			return backward > forward;
		}

		private static double LineParameter(Polyline line, WelrolorOffsetGrid grid, double[] along, Point3d point)
		{
			int index;
			double t;
			ClosestSquared(line, grid, point.X, point.Y, out index, out t);
			if (index < 0)
				return 0;
			return along[index] + (along[index + 1] - along[index]) * t;
		}

		// ---- results ------------------------------------------------------------

		private void AddRings(List<WelrolorOffsetResult> results, int index, int sign,
			List<Polyline> rings, bool strip = false)
		{
			if (rings == null)
				return;
			foreach (Polyline candidate in rings)
			{
				Polyline ring = Dedupe(candidate, true, _tiny, true);
				// Rings of area at most tolerance squared are dropped.
				if (ring == null || Math.Abs(SignedArea(ring)) <= Tolerance * Tolerance)
					continue;
				WelrolorOffsetResult result = Finish(index, sign, ring, true);
				result.IsStrip = strip;
				// Strips and both-sides outlines include edges near the source; only far edges are
				// grabbable.
				if (strip || sign == 0)
					MarkGrabbable(result);
				results.Add(result);
			}
		}

		private void AddChains(List<WelrolorOffsetResult> results, int index, int sign,
			List<Polyline> chains)
		{
			foreach (Polyline candidate in chains)
			{
				bool closed = candidate.IsClosed;
				Polyline chain = Dedupe(candidate, closed, _tiny, true);
				if (chain != null)
					results.Add(Finish(index, sign, chain, closed));
			}
		}

		// Marks the edges of a capped outline whose middles lie at least 0.6 of the
		// distance from the source as grabbable.
		private void MarkGrabbable(WelrolorOffsetResult result)
		{
			WelrolorOffsetSource source = Sources[result.SourceIndex];
			Polyline coords = result.Local;
			double reach = 0.6 * Distance;
			double square = reach * reach;
			bool[] grabbable = new bool[Math.Max(0, coords.Count - 1)];
			for (int i = 0; i < grabbable.Length; i++)
			{
				double midX = (coords[i].X + coords[i + 1].X) * 0.5;
				double midY = (coords[i].Y + coords[i + 1].Y) * 0.5;
				int edge;
				double t;
				grabbable[i] = ClosestSquared(source.Original, source.Grid, midX, midY,
					out edge, out t) >= square;
			}
			result.Grabbable = grabbable;
		}

		private WelrolorOffsetResult Finish(int index, int sign, Polyline local, bool closed)
		{
			WelrolorOffsetSource source = Sources[index];
			for (int i = 0; i < local.Count; i++)
			{
				Point3d point = local[i];
				local[i] = new Point3d(point.X, point.Y, HeightAt(source, point.X, point.Y));
			}
			// Heights are set per point, so the closing point is copied again to stay equal to the
			// first.
			if (closed)
				local[local.Count - 1] = local[0];
			Polyline world = local.Duplicate();
			world.Transform(source.ToWorld);
			// The transform may round the two ends differently, so the world ring is closed again.
			if (closed)
				world[world.Count - 1] = world[0];
			return new WelrolorOffsetResult { SourceIndex = index, Sign = sign, IsClosed = closed,
				Local = local, World = world };
		}

		// ---- geometry helpers ------------------------------------------------------

		// Signed plan distance from a source: for loops positive outside and negative
		// inside by winding, for open lines positive on the left.
		public static double SignedPlanDistance(WelrolorOffsetSource source, double x, double y)
		{
			int part, segment;
			double t;
			double squared = ClosestSquared(source.Parts, x, y, out part, out segment, out t);
			if (part < 0)
				return 0;
			double near = Math.Sqrt(squared);
			if (source.IsClosed)
			{
				int wind = 0;
				foreach (Polyline ring in source.Parts)
					wind += Winding(ring, x, y);
				// A point inside any ring's winding counts as negative; the normalised rings wind
				// so holes cancel their outer loop.
				return wind == 0 ? near : -near;
			}
			Polyline line = source.Parts[part];
			Point3d a = line[segment];
			Point3d b = line[segment + 1];
			double px = a.X + (b.X - a.X) * t;
			double py = a.Y + (b.Y - a.Y) * t;
			Vector3d normal = LeftNormal(line, false, segment, t);
			return (x - px) * normal.X + (y - py) * normal.Y >= 0 ? near : -near;
		}

		// The normal on the positive side: left of an open line, outward for loops.
		internal static Vector3d PositiveNormal(WelrolorOffsetSource source, int part,
		int segment, double t)
		{
			Vector3d normal = LeftNormal(source.Parts[part], source.IsClosed, segment, t);
			// Normalised loops wind positively outside, so their left normal points inward and is
			// reversed.
			return source.IsClosed ? -normal : normal;
		}

		// Unit normal left of travel in plan; at a segment end it is averaged with the
		// neighbour's normal, and where the two cancel it points back along the segment.
		internal static Vector3d LeftNormal(Polyline polyline, bool closed, int segment, double t)
		{
			Vector3d normal = SegmentLeftNormal(polyline[segment], polyline[segment + 1]);
			int edges = polyline.Count - 1;
			int neighbour = -1;
			if (t <= 1E-9)
				neighbour = segment > 0 ? segment - 1 : (closed ? edges - 1 : -1);
			else if (t >= 1 - 1E-9)
				neighbour = segment < edges - 1 ? segment + 1 : (closed ? 0 : -1);
			if (neighbour >= 0 && neighbour != segment)
			{
				Vector3d other = SegmentLeftNormal(polyline[neighbour], polyline[neighbour + 1]);
				double x = normal.X + other.X;
				double y = normal.Y + other.Y;
				double length = Math.Sqrt(x * x + y * y);
				if (length > 1E-12)
					normal = new Vector3d(x / length, y / length, 0);
				else
				{
					// Opposite neighbouring normals mean the line turns back; the normal then
					// points back along the incoming segment.
					int mid = t <= 1E-9 ? neighbour : segment;
					Point3d a = polyline[mid];
					Point3d b = polyline[mid + 1];
					double dx = b.X - a.X;
					double dy = b.Y - a.Y;
					double length2 = Math.Sqrt(dx * dx + dy * dy);
					if (length2 > 1E-15)
						normal = new Vector3d(-dx / length2, -dy / length2, 0);
				}
			}
			return normal;
		}

		private static Vector3d SegmentLeftNormal(Point3d a, Point3d b)
		{
			double dx = b.X - a.X;
			double dy = b.Y - a.Y;
			double length = Math.Sqrt(dx * dx + dy * dy);
			return length > 1E-15 ? new Vector3d(-dy / length, dx / length, 0)
				: Vector3d.Zero;
		}

		// Closest point over several parts: the chosen part index and the squared distance.
		internal static double ClosestSquared(List<Polyline> parts, double x, double y,
			out int part, out int segment, out double t)
		{
			double best = double.MaxValue;
			part = -1;
			segment = -1;
			t = 0;
			for (int p = 0; p < parts.Count; p++)
			{
				int s;
				double u;
				double d = ClosestSquared(parts[p], x, y, out s, out u);
				// A part with no non-degenerate segment still reports a segment, so only the
				// distance chooses.
				if (s >= 0 && d < best)
				{
					best = d;
					part = p;
					segment = s;
					t = u;
				}
			}
			return best;
		}

		// Squared distance to a polyline's nearest point, and where it lies on it:
		// the segment index and the fraction along that segment.
		internal static double ClosestSquared(Polyline polyline, double x, double y, out int segment, out double t)
		{
			double best = double.MaxValue;
			segment = -1;
			t = 0;
			for (int i = 0; i + 1 < polyline.Count; i++)
			{
				Point3d a = polyline[i];
				Point3d b = polyline[i + 1];
				double dx = b.X - a.X;
				double dy = b.Y - a.Y;
				double length = dx * dx + dy * dy;
				double u = length > 0 ? ((x - a.X) * dx + (y - a.Y) * dy) / length : 0;
				if (u < 0) u = 0; else if (u > 1) u = 1;
				double px = a.X + dx * u - x;
				double py = a.Y + dy * u - y;
				double d = px * px + py * py;
				if (d < best)
				{
					best = d;
					segment = i;
					t = u;
				}
			}
			return best;
		}

		internal static double ClosestSquared(Polyline polyline, WelrolorOffsetGrid grid, double x, double y,
			out int segment, out double t)
		{
			if (grid == null)
				return ClosestSquared(polyline, x, y, out segment, out t);
			return grid.ClosestSquared(x, y, out segment, out t);
		}

		// Non-zero winding number of a point in plan.
		internal static int Winding(Polyline ring, double x, double y)
		{
			int wind = 0;
			for (int i = 0; i + 1 < ring.Count; i++)
			{
				Point3d a = ring[i];
				Point3d b = ring[i + 1];
				double side = (b.X - a.X) * (y - a.Y) - (x - a.X) * (b.Y - a.Y);
				// A crossing upward with the point on the left adds one, downward with it on the
				// right takes one; half-open bounds count each vertex once.
				if (a.Y <= y)
				{
					if (b.Y > y && side > 0) wind++;
				}
				else if (b.Y <= y && side < 0) wind--;
			}
			return wind;
		}

		// Shoelace sum; positive when the winding is positive with Y up.
		internal static double SignedArea(Polyline ring)
		{
			double sum = 0;
			for (int i = 0; i + 1 < ring.Count; i++)
				sum += ring[i].X * ring[i + 1].Y - ring[i + 1].X * ring[i].Y;
			return sum * 0.5;
		}

		private struct SidedRing
		{
			public Polyline Ring;
			public int[] Sides;
		}

		private static double PlanLength(Polyline polyline)
		{
			double sum = 0;
			for (int i = 0; i + 1 < polyline.Count; i++)
				sum += Gap(polyline[i], polyline[i + 1], true);
			return sum;
		}

		// ---- position-derived heights (host space) ---------------------------

		internal static double HeightAt(WelrolorOffsetSource source, double x, double y)
		{
			switch (source.Height)
			{
			case WelrolorOffsetHeight.InPlane:
				return 0;
			case WelrolorOffsetHeight.OnPlane:
			{
				Vector3d normal = source.PlaneNormal;
				Point3d origin = source.PlaneOrigin;
				// Solves the plane equation for Z at (x, y); PlaneNormal.Z is positive for leaning
				// sources.
				return origin.Z - (normal.X * (x - origin.X) + normal.Y * (y - origin.Y))
					/ normal.Z;
			}
			default:
			{
				Polyline ring = source.Original;
				int segment;
				double t;
				ClosestSquared(ring, source.Grid, x, y, out segment, out t);
				if (segment < 0)
					return 0;
				Point3d a = ring[segment];
				Point3d b = ring[segment + 1];
				return a.Z + (b.Z - a.Z) * t;
			}
			}
		}

		// ---- collection helpers ---------------------------------------------

		// Drops invalid points and points within tiny of the previous one. A closed ring
		// also drops end points that return to the start, needs three points left and is
		// closed again; an open line needs two.
		private static Polyline Dedupe(Polyline input, bool closed, double tiny, bool planOnly)
		{
			if (input == null)
				return null;
			Polyline result = new Polyline(input.Count + 1);
			for (int i = 0; i < input.Count; i++)
			{
				Point3d point = input[i];
				if (!point.IsValid)
					continue;
				if (result.Count > 0
					&& Gap(result[result.Count - 1], point, planOnly) <= tiny)
					continue;
				result.Add(point);
			}
			if (closed)
			{
				// Trailing points that come back to the start are removed so the ring is closed
				// exactly once.
				while (result.Count > 1
					&& Gap(result[0], result[result.Count - 1], planOnly) <= tiny)
					result.RemoveAt(result.Count - 1);
				if (result.Count < 3)
					return null;
				result.Add(result[0]);
			}
			else if (result.Count < 2)
				return null;
			return result;
		}

		// Distance between two points: the 2D line length where planOnly, else their
		// distance in space.
		private static double Gap(Point3d a, Point3d b, bool planOnly)
		{
			if (!planOnly)
				return a.DistanceTo(b);
			double dx = a.X - b.X;
			double dy = a.Y - b.Y;
			return Math.Sqrt(dx * dx + dy * dy);
		}

		private static Vector3d ViewDirection(Vector3d cameraDirection)
		{
			Vector3d direction = cameraDirection;
			if (!direction.IsValid || !direction.Unitize())
				direction = Vector3d.YAxis;
			return direction;
		}

		// Upright plane through `origin` with z up, facing the camera in plan.
		private static Plane UprightFrame(Point3d origin, Vector3d cameraDirection)
		{
			Vector3d toCamera = -ViewDirection(cameraDirection);
			toCamera.Z = 0;
			// A camera looking straight down has no plan direction, so the plane faces -Y.
			if (!toCamera.Unitize())
				toCamera = -Vector3d.YAxis;
			Vector3d xAxis = Vector3d.CrossProduct(Vector3d.ZAxis, toCamera);
			return new Plane(origin, xAxis, Vector3d.ZAxis);
		}
	}
}
