/*
 * Lifts plan curves into Z along their arc length, fits and trims terrain patches to closed
 * boundaries, and refines patched regions by splitting them where their edge gap is too large. On
 * the curve side, PrepareZDrivenCurve converts to NURBS, densifies through RefineForZ (which calls
 * SpanVector every round) and returns per-control-point arc fractions that ApplyZFromFractions
 * turns into heights. On the patch side, CreatePatchThenTrim fits in a shifted local frame,
 * returns to world, extends the surface, trims it and keeps the largest face, then checks the edge
 * against the boundary in plan and orients the face upward. RunRefineJob drives RefinePatches,
 * which loops over passes calling RefineTrySplit and RefineAccept; the RefineJob object carries
 * the counters, split ids, cancellation flag and split lines they all update.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using ShapeUI;
using UI;

namespace Welrolor
{
  // ##################################################################################################

  /// <summary>
  /// Geometry kernel for terrain generation.
  /// </summary>
  public partial class Geometry
  {
    // --- Tunables ---
    private const int MaxFacesBeforeDrapingSubdivide = 8000;

    /// <summary>
    /// Converted to document units in CreatePatchThenTrim, where it is the lower bound of the patch
    /// fitting tolerance.
    /// </summary>
    private const double TessellationSagMetres = 0.001;

    /// <summary>
    /// Used below as a plain factor of a box diagonal rather than as a length: a 50-unit diagonal
    /// gives 0.02 × 50 = 1 unit of extension or of allowed plan deviation.
    /// </summary>
    private const double TessellationMinEdgeMetres = 0.02;

    private const double TessellationMaxEdgeMetres = 1.0;

    private const string RebaseKey = "Welrolor:WorldOffset";

    // ##################################################################################################

    /// <summary>
    /// Sorted, distinct span boundaries of a curve, from the start of its domain to the end.
    /// Falls back to an even split of the domain when the spans yield no interior parameter.
    /// </summary>
    public static double[] SpanVector(Rhino.Geometry.Curve curve)
    {
      if (curve == null)
        return null;

      Rhino.Geometry.Interval domain = curve.Domain;
      // The negated test also rejects NaN bounds, not just empty or reversed domains.
      if (!(domain.T1 > domain.T0))
        return null;

      int spanCount = curve.SpanCount;
      // Capacity is at least 2, so the domain start and end fit even when SpanCount is 0.
      System.Collections.Generic.List<double> parameters = new System.Collections.Generic.List<double>(System.Math.Max(2, spanCount + 1));
      parameters.Add(domain.T0);

      for (int i = 0; i < spanCount; i++)
      {
        Rhino.Geometry.Interval span = curve.SpanDomain(i);
        // Span ends are ordered first, so a reversed span interval still adds its values in
        // increasing order.
        double low = System.Math.Min(span.T0, span.T1);
        double high = System.Math.Max(span.T0, span.T1);

        // A value is kept only if it is strictly above the last kept one and strictly inside the
        // domain, so the list stays strictly increasing and a boundary shared by neighbouring
        // spans is kept once. For spans [0,1] and [1,2] on domain [0,2], only 1 is added here, and
        // the ends give {0,1,2}.
        if (low > parameters[parameters.Count - 1] && low < domain.T1)
          parameters.Add(low);

        if (high > parameters[parameters.Count - 1] && high < domain.T1)
          parameters.Add(high);
      }

      parameters.Add(domain.T1);

      // With more than one span but no interior value kept, the domain is split evenly by span
      // count: 4 spans on [0,8] give 0, 2, 4, 6, 8.
      if (parameters.Count < 3 && spanCount > 1)
      {
        parameters.Clear();
        for (int i = 0; i <= spanCount; i++)
          parameters.Add(domain.ParameterAt((double)i / spanCount));
      }

      return parameters.ToArray();

    } // SpanVector

    // ##################################################################################################

    /// <summary>
    /// Convert a plan curve to NURBS, refine it toward the target control-point spacing and report,
    /// per control point, the arc-length fraction at which it sits (monotone, 0 at the start, 1 at the end).
    /// </summary>
    public static Rhino.Geometry.NurbsCurve PrepareZDrivenCurve(Rhino.Geometry.Curve planCurve, double targetSpacing, int maxControlPoints, out double[] arcFractions)
    {
      // Set before any early return, so every failure path leaves the out array null.
      arcFractions = null;
      if (planCurve == null)
        return null;

      Rhino.Geometry.NurbsCurve nurbs = planCurve.ToNurbsCurve();
      if (nurbs == null || !nurbs.IsValid)
        return null;

      // Degree-1 curves, and a spacing of zero or less, keep their own control points unrefined.
      if (nurbs.Degree > 1 && targetSpacing > 0.0)
        RefineForZ(nurbs, targetSpacing, maxControlPoints);

      // Read after refinement, so the fractions match the densified control polygon.
      int count = nurbs.Points.Count;
      arcFractions = new double[count];

      ArcLengthTable table = new ArcLengthTable(nurbs);
      // Without a usable arc-length table the fractions fall back to an even split by index: 5
      // points give 0, 0.25, 0.5, 0.75, 1.
      if (!table.IsValid)
      {
        for (int i = 0; i < count; i++)
          arcFractions[i] = count > 1 ? (double)i / (count - 1) : 0.0;
        return nurbs;
      }

      for (int i = 0; i < count; i++)
      {
        // The Greville parameter (an average of neighbouring knots) gives each control point a
        // place on the curve, whose arc-length fraction becomes that point's fraction.
        double t = nurbs.GrevilleParameter(i);
        double fraction = Rhino.RhinoMath.IsValidDouble(t) ? table.FractionAt(t) : count > 1 ? (double)i / (count - 1) : 0.0;
        // Clamped to [0,1] so a table lookup slightly outside the curve cannot push a height past
        // zStart or zEnd.
        if (fraction < 0.0)
          fraction = 0.0;
        else if (fraction > 1.0)
          fraction = 1.0;
        arcFractions[i] = fraction;
      }

      // Forward pass makes the fractions non-decreasing: 0, 0.3, 0.28, 0.6 becomes 0, 0.3, 0.3,
      // 0.6.
      for (int i = 1; i < count; i++)
      {
        if (arcFractions[i] < arcFractions[i - 1])
          arcFractions[i] = arcFractions[i - 1];
      }

      // The ends are pinned so the first control point lands exactly on zStart and the last on
      // zEnd.
      arcFractions[0] = 0.0;
      if (count > 1)
        arcFractions[count - 1] = 1.0;

      return nurbs;

    } // PrepareZDrivenCurve

    // ##################################################################################################

    /// <summary>
    /// Insert knots at span midpoints until the curve has enough control points for the target spacing
    /// (capped by <paramref name="maxControlPoints"/> when positive), for at most 16 rounds.
    /// </summary>
    private static void RefineForZ(Rhino.Geometry.NurbsCurve nurbs, double targetSpacing, int maxControlPoints)
    {
      // A zero, negative or NaN length leaves the curve unchanged.
      double length = nurbs.GetLength();
      if (!(length > 0.0))
        return;

      // Target is one control point per spacing step plus the degree: length 10, spacing 3, degree
      // 3 gives ceil(3.33) + 3 = 7.
      int target = (int)System.Math.Ceiling(length / targetSpacing) + nurbs.Degree;
      if (maxControlPoints > 0)
        target = System.Math.Min(target, maxControlPoints);

      int rounds = 0;
      // The post-increment lets the loop run at most 16 rounds, each of which can at most double
      // the span count.
      while (nurbs.Points.Count < target && rounds++ < 16)
      {
        // Span boundaries are recomputed each round because the inserted knots created new spans.
        double[] spans = SpanVector(nurbs);
        if (spans == null || spans.Length < 2)
          return;

        bool inserted = false;
        // Insertion stops as soon as the target is met, so a round can end partway through the
        // spans.
        for (int i = 0; i + 1 < spans.Length && nurbs.Points.Count < target; i++)
        {
          double mid = 0.5 * (spans[i] + spans[i + 1]);
          // The strict test skips spans too narrow for their midpoint to differ from an end in
          // floating point; a failed InsertKnot leaves that span as is.
          if (mid > spans[i] && mid < spans[i + 1] && nurbs.Knots.InsertKnot(mid))
            inserted = true;
        }

        // A round that inserted nothing would repeat unchanged, so refinement stops.
        if (!inserted)
          return;
      }

    } // RefineForZ

    // ##################################################################################################

    /// <summary>
    /// Copy of the template whose control points are lifted linearly from <paramref name="zStart"/> to
    /// <paramref name="zEnd"/> by their fractions (evenly by index where no fraction is given).
    /// </summary>
    public static Rhino.Geometry.Curve ApplyZFromFractions(Rhino.Geometry.NurbsCurve template, double[] fractions, double zStart, double zEnd)
    {
      if (template == null)
        return null;

      // The template is duplicated, so callers can reuse it for several height pairs.
      Rhino.Geometry.NurbsCurve result = template.DuplicateCurve() as Rhino.Geometry.NurbsCurve;
      if (result == null)
        return null;

      int count = result.Points.Count;
      // Height is zStart + rise × fraction: zStart 10, zEnd 14 and fraction 0.25 give 11.
      double rise = zEnd - zStart;

      for (int i = 0; i < count; i++)
      {
        Rhino.Geometry.ControlPoint cp = result.Points[i];
        Rhino.Geometry.Point3d location = cp.Location;
        // Where the fraction array is missing or shorter than the point count, the index-based
        // even split is used for the remaining points.
        double fraction = fractions != null && i < fractions.Length ? fractions[i] : count > 1 ? (double)i / (count - 1) : 0.0;
        // Only Z changes; plan position and weight are carried over.
        result.Points.SetPoint(i, new Rhino.Geometry.Point3d(location.X, location.Y, zStart + rise * fraction), cp.Weight);
      }

      return result;

    } // ApplyZFromFractions

    // ##################################################################################################

    /// <summary>
    /// Fit a patch to a closed boundary and control points, then trim it by the boundary and keep one face.
    /// Returns the untrimmed patch when the trim yields nothing, and null when the patch cannot be fitted
    /// or the trimmed edge strays too far from the boundary in plan.
    /// </summary>
    public static Rhino.Geometry.Brep CreatePatchThenTrim(Rhino.Geometry.Curve boundary, System.Collections.Generic.IList<Rhino.Geometry.Point3d> controlPoints, string label, out double planDeviation)
    {
      // Starts at MaxValue and stays there on every path that does not return an accepted trim.
      planDeviation = double.MaxValue;
      if (boundary == null || !boundary.IsClosed)
        return null;

      // The duplicated boundary is owned here and disposed in the finally block on every path,
      // including after it is replaced by the repaired curve.
      Rhino.Geometry.Curve trimCurve = null;
      try
      {
        trimCurve = boundary.DuplicateCurve();
        Rhino.Geometry.Polyline plan = ToPolyline(trimCurve);

        // When the plan polyline crosses itself, the repaired polyline replaces both the trim
        // curve and the plan used for the later deviation check; if no polyline could be made, the
        // check is skipped.
        if (plan != null && PolylineSelfIntersectsXY(plan))
        {
          Rhino.Geometry.Polyline repaired = PrepareBoundaryForPatch(plan, label);
          if (repaired == null)
            return null;

          trimCurve.Dispose();
          trimCurve = repaired.ToNurbsCurve();
          plan = repaired;
        }

        // The box spans boundary and control points, so the shift covers all fitting input and the
        // extension below reaches past both.
        Rhino.Geometry.BoundingBox worldBox = trimCurve.GetBoundingBox(false);
        if (controlPoints != null)
        {
          foreach (Rhino.Geometry.Point3d point in controlPoints)
            worldBox.Union(point);
        }

        OriginShift shift = OriginShift.For(worldBox);
        Rhino.Geometry.Curve localCurve = trimCurve.DuplicateCurve();
        shift.ToLocal(localCurve);

        Rhino.Geometry.BoundingBox localBox = localCurve.GetBoundingBox(false);
        // Extent is the larger plan side of the boundary after the shift.
        double extent = System.Math.Max(localBox.Max.X - localBox.Min.X, localBox.Max.Y - localBox.Min.Y);

        int fidelity = System.Math.Max(1, (int)Runtime.ShapeData.Fidelity.CurrentValue);
        double cellSize = ShapeUIHelpers.ConvertMeterToDocumentUnit(Runtime.Presets._patchBaseCellSize) / fidelity;
        // The tiny floor on the cell size only prevents division by zero; the span count is then
        // limited below.
        int spans = (int)System.Math.Ceiling(extent / System.Math.Max(cellSize, 2.3283064365386963e-10));
        // The span limit is 12 × fidelity held between 24 and 150: fidelity 1 gives 24, 5 gives
        // 60, 20 gives 150. Final spans stay in [4, maxSpans], so an extent of 30 with a 0.5 cell
        // at fidelity 1 gives 60, cut to 24.
        int maxSpans = System.Math.Max(24, System.Math.Min(150, 12 * fidelity));
        spans = System.Math.Max(4, System.Math.Min(spans, maxSpans));

        System.Collections.Generic.List<Rhino.Geometry.GeometryBase> input = new System.Collections.Generic.List<Rhino.Geometry.GeometryBase>();
        input.Add(localCurve.ToNurbsCurve());

        int pointCount = 0;
        if (controlPoints != null && controlPoints.Count > 0)
        {
          // The point budget is the larger of 500 and 2 × spans², and points are thinned by a
          // whole stride: 24 spans give 1152, so 3000 points use stride 3 and keep 1000.
          int budget = System.Math.Max(500, spans * spans * 2);
          int stride = System.Math.Max(1, (controlPoints.Count + budget - 1) / budget);
          for (int i = 0; i < controlPoints.Count; i += stride)
          {
            input.Add(new Rhino.Geometry.Point(shift.ToLocal(controlPoints[i])));
            pointCount++;
          }
        }

        UI.Units.ConvertUnit(0.01, UI.Unit.Meters, Runtime.DocumentUnit.Unit, out double centimetre);
        double pointSpacing = AdaptivePatchSpacing(centimetre, localCurve.GetLength(), spans);
        UI.Units.ConvertUnit(TessellationSagMetres, UI.Unit.Meters, Runtime.DocumentUnit.Unit, out double sag);
        // The fitting tolerance is never below the converted sag, and rises to the document
        // tolerance when an active document has a larger one.
        double tolerance = System.Math.Max(sag, Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? sag);
        bool[] fixEdges = new bool[4];

        // Fits an untrimmed patch with no starting surface, equal span counts in both directions
        // and no fixed edges; trimming is done separately below.
        Rhino.Geometry.Brep patch = Rhino.Geometry.Brep.CreatePatch(input, null, spans, spans, false, false, pointSpacing, 10.0, 0.0, fixEdges, tolerance);
        if (patch == null || !patch.IsValid)
        {
          patch?.Dispose();
          Rhino.RhinoApp.WriteLine("Welrolor " + label + ": the patch could not be fitted.");
          return null;
        }

        // Moved back to world before extending and trimming, because the box and trim curve used
        // there are in world coordinates.
        shift.ToWorld(patch);

        if (TrimDebug)
          Rhino.RhinoApp.WriteLine("Welrolor " + label + ": patch " + spans.ToString() + "x" + spans.ToString() + " spans, " + pointCount.ToString() + " control point(s).");

        // The extension may return the patch object itself, hence the reference check before
        // disposing it.
        Rhino.Geometry.Brep extended = ExtendPastBoundary(patch, worldBox);
        System.Collections.Generic.List<Rhino.Geometry.Brep> pieces = TrimSurfaceByCurves(extended, new System.Collections.Generic.List<Rhino.Geometry.Curve>() { trimCurve }, true);
        if (!ReferenceEquals(extended, patch))
          extended.Dispose();

        // Every trimmed piece is disposed inside; only the chosen face copy comes back.
        Rhino.Geometry.Brep trimmed = KeepLargestSingleFace(pieces);
        // When trimming yields nothing the untrimmed patch is returned instead of being disposed,
        // with the deviation left at MaxValue.
        if (trimmed == null)
        {
          Rhino.RhinoApp.WriteLine("Welrolor " + label + ": the trim produced nothing - untrimmed patch kept.");
          FaceUpward(patch);
          planDeviation = double.MaxValue;
          return patch;
        }

        // The patch is disposed only once an independent trimmed face exists.
        patch.Dispose();

        double deviation = plan != null ? PlanEdgeDeviation(trimmed, plan) : 0.0;
        Rhino.Geometry.BoundingBox planBox = plan != null ? plan.BoundingBox : Rhino.Geometry.BoundingBox.Empty;
        // Allowed deviation is 2% of the plan diagonal: a 100-unit diagonal allows 2. With no
        // plan, allowed is 0 and the check is skipped.
        double allowed = planBox.IsValid ? planBox.Diagonal.Length * TessellationMinEdgeMetres : 0.0;
        if (allowed > 0.0 && deviation > allowed)
        {
          Rhino.RhinoApp.WriteLine("Welrolor " + label + ": the boundary did not cut the patch - trimmed edge is " + deviation.ToString("F2") + " away from it.");
          trimmed.Dispose();
          return null;
        }

        FaceUpward(trimmed);
        planDeviation = deviation;
        return trimmed;
      }
      catch (System.Exception ex)
      {
        Rhino.RhinoApp.WriteLine("Welrolor " + label + ": patch and trim failed - " + ex.Message);
        return null;
      }
      finally
      {
        trimCurve?.Dispose();
      }

    } // CreatePatchThenTrim

    // ##################################################################################################

    /// <summary>
    /// Extend a single-face patch on all four sides by a fraction of the boundary's diagonal so the trim
    /// curve lies inside it. Returns the patch itself whenever extending is not possible.
    /// </summary>
    private static Rhino.Geometry.Brep ExtendPastBoundary(Rhino.Geometry.Brep patch, Rhino.Geometry.BoundingBox boundaryBox)
    {
      // Multi-face patches and an invalid box are returned unextended.
      if (patch == null || patch.Faces.Count != 1 || !boundaryBox.IsValid)
        return patch;

      try
      {
        double distance = boundaryBox.Diagonal.Length * TessellationMinEdgeMetres;
        if (!(distance > 0.0))
          return patch;

        Rhino.Geometry.Surface surface = patch.Faces[0].UnderlyingSurface();
        if (surface == null)
          return patch;

        // Extending a duplicate leaves the patch's own surface untouched.
        surface = surface.Duplicate() as Rhino.Geometry.Surface;
        if (surface == null)
          return patch;

        Rhino.Geometry.IsoStatus[] sides = new Rhino.Geometry.IsoStatus[]
        {
          Rhino.Geometry.IsoStatus.West,
          Rhino.Geometry.IsoStatus.East,
          Rhino.Geometry.IsoStatus.South,
          Rhino.Geometry.IsoStatus.North
        };

        // Each side is extended in turn on the surface so far; a failed or invalid extension keeps
        // the previous surface.
        foreach (Rhino.Geometry.IsoStatus side in sides)
        {
          Rhino.Geometry.Surface longer = surface.Extend(side, distance, true);
          if (longer != null && longer.IsValid)
            surface = longer;
        }

        Rhino.Geometry.Brep extended = Rhino.Geometry.Brep.CreateFromSurface(surface);
        // A new brep is returned only when valid; callers must dispose it only when it differs
        // from the patch.
        return extended != null && extended.IsValid ? extended : patch;
      }
      catch
      {
        return patch;
      }

    } // ExtendPastBoundary

    // ##################################################################################################

    /// <summary>
    /// Keep the largest single face among the trimmed pieces, as a brep of its own. Every piece is disposed.
    /// </summary>
    private static Rhino.Geometry.Brep KeepLargestSingleFace(System.Collections.Generic.List<Rhino.Geometry.Brep> pieces)
    {
      // Returns null for no pieces, and also when no piece yields a valid face.
      if (pieces == null || pieces.Count == 0)
        return null;

      Rhino.Geometry.Brep best = null;
      double bestArea = -1.0;

      foreach (Rhino.Geometry.Brep piece in pieces)
      {
        if (piece == null || !piece.IsValid)
          continue;

        // Each piece is reduced to its largest face first, so the comparison is between single
        // faces.
        Rhino.Geometry.Brep face = SingleLargestFace(piece);
        if (face == null)
          continue;

        Rhino.Geometry.AreaMassProperties amp = Rhino.Geometry.AreaMassProperties.Compute(face);
        double area = amp != null ? amp.Area : 0.0;
        // Ties keep the earlier face; a replaced best is disposed at once so only one candidate is
        // held.
        if (area > bestArea)
        { best?.Dispose(); bestArea = area; best = face; }
        else
          face.Dispose();
      }

      // All pieces are disposed; the kept face is a separate copy.
      foreach (Rhino.Geometry.Brep piece in pieces)
        piece?.Dispose();

      return best;

    } // KeepLargestSingleFace

    /// <summary>
    /// Keep the largest face of a result brep, as a brep of its own.
    /// </summary>
    private static Rhino.Geometry.Brep SingleLargestFace(Rhino.Geometry.Brep brep)
    {
      if (brep == null || !brep.IsValid)
        return null;

      // A single-face brep is duplicated, so the caller can dispose the input either way.
      if (brep.Faces.Count == 1)
        return brep.DuplicateBrep();

      Rhino.Geometry.Brep bestFace = null;
      double bestArea = -1.0;

      foreach (Rhino.Geometry.BrepFace face in brep.Faces)
      {
        Rhino.Geometry.Brep candidate = face.DuplicateFace(false);
        if (candidate == null || !candidate.IsValid)
        { candidate?.Dispose(); continue; }

        Rhino.Geometry.AreaMassProperties amp = Rhino.Geometry.AreaMassProperties.Compute(candidate);
        double area = amp != null ? amp.Area : 0.0;
        if (area > bestArea)
        { bestFace?.Dispose(); bestArea = area; bestFace = candidate; }
        else
          candidate.Dispose();
      }

      // Null when no face could be duplicated as a valid brep.
      return bestFace;

    } // SingleLargestFace

    /// <summary>
    /// Largest plan distance from any naked edge of the brep to the boundary polyline.
    /// </summary>
    public static double PlanEdgeDeviation(Rhino.Geometry.Brep brep, Rhino.Geometry.Polyline boundary)
    {
      // MaxValue means the deviation could not be measured.
      if (brep == null || boundary == null || boundary.Count < 2)
        return double.MaxValue;

      double deviation = 0.0;

      foreach (Rhino.Geometry.BrepEdge edge in brep.Edges)
      {
        // Only naked edges are sampled: the open outline of a trimmed patch.
        if (edge.Valence != Rhino.Geometry.EdgeAdjacency.Naked)
          continue;

        Rhino.Geometry.Interval domain = edge.Domain;

        // 65 samples per edge, ends included; only plan distance counts, Z is ignored.
        for (int s = 0; s <= 64; s++)
        {
          Rhino.Geometry.Point3d point = edge.PointAt(domain.ParameterAt(s / 64.0));
          double d = Welrolor.Geometry.DistanceToPolylineXY(boundary, point.X, point.Y);
          if (d > deviation)
            deviation = d;
        }
      }

      return deviation;

    } // PlanEdgeDeviation

    /// <summary>
    /// Maximum distance from the given curves to the surface of a brep.
    /// </summary>
    public static double MaxDeviationFrom(Rhino.Geometry.Brep brep, System.Collections.Generic.IList<Rhino.Geometry.Curve> curves, int samplesPerCurve)
    {
      if (brep == null || curves == null)
        return double.MaxValue;

      // At least 2, so each curve is sampled at three or more points.
      if (samplesPerCurve < 2)
        samplesPerCurve = 2;

      double maxDeviation = 0.0;

      foreach (Rhino.Geometry.Curve curve in curves)
      {
        if (curve == null)
          continue;

        Rhino.Geometry.Interval domain = curve.Domain;

        for (int s = 0; s <= samplesPerCurve; s++)
        {
          Rhino.Geometry.Point3d p = curve.PointAt(domain.ParameterAt(s / (double)samplesPerCurve));
          // Full 3D distance to the closest brep point, unlike the plan-only measure above.
          Rhino.Geometry.Point3d on = brep.ClosestPoint(p);
          double d = p.DistanceTo(on);
          if (d > maxDeviation)
            maxDeviation = d;
        }
      }

      return maxDeviation;

    } // MaxDeviationFrom

    // ##################################################################################################

    /// <summary>Flip a single-face brep whose normal at the centre of its domain points downward.</summary>
    private static void FaceUpward(Rhino.Geometry.Brep brep)
    {
      // Multi-face breps are left as they are.
      if (brep == null || brep.Faces.Count != 1)
        return;

      Rhino.Geometry.Surface face = brep.Faces[0];
      Rhino.Geometry.Vector3d normal = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
      // Orientation is judged only at the middle of the domain, so a folded surface is decided by
      // that one normal.
      if (normal.Z < 0.0)
        brep.Flip();

    } // FaceUpward

    // ##################################################################################################

    /// <summary>
    /// Run one refinement job over its seed regions, report the edge gap before and after, and, in debug
    /// mode, add the accepted split lines to the active document.
    /// </summary>
    private static System.Collections.Generic.List<Rhino.Geometry.Brep> RunRefineJob(RefineJob job, System.Collections.Generic.List<RefineRegion> seeds)
    {
      // RefinePatches fills the job's initial and final gap, split count, piece count and cancel
      // flag used below.
      System.Collections.Generic.List<Rhino.Geometry.Brep> pieces = RefinePatches(job, seeds);
      double tolerance = RefineTolerance();

      // Reports only when the seeds started above tolerance or a split was made.
      if (job.InitialMax > tolerance || job.Splits > 0)
      {
        string message = $"Welrolor refine [{job.Label}]: edge gap {RefineDocToMm(job.InitialMax):F1} mm -> {RefineDocToMm(job.FinalMax):F1} mm (tol {RefineDocToMm(tolerance):F1} mm), {job.Splits} split(s), {job.Pieces} piece(s)";
        if (job.FinalMax > tolerance)
          message += " - still above tolerance";
        if (job.Cancelled)
          message += " - refinement cancelled";
        Rhino.RhinoApp.WriteLine(message);
      }

      // Debug output: accepted split lines are added to the active document in orange.
      if (BakeRefineDebug && job.SplitLines.Count > 0 && Rhino.RhinoDoc.ActiveDoc != null)
      {
        Rhino.DocObjects.ObjectAttributes attributes = new Rhino.DocObjects.ObjectAttributes()
        {
          Name = "WelrolorRefineSplit",
          ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject,
          ObjectColor = System.Drawing.Color.Orange
        };

        foreach (Rhino.Geometry.Polyline line in job.SplitLines)
          Rhino.RhinoDoc.ActiveDoc.Objects.AddPolyline(line, attributes);
      }

      return pieces;

    } // RunRefineJob

    // ##################################################################################################

    /// <summary>
    /// Patch every seed region, then split regions whose edge gap exceeds tolerance, pass by pass, until
    /// all pieces are accepted, the pass limit is reached or the job is cancelled.
    /// </summary>
    private static System.Collections.Generic.List<Rhino.Geometry.Brep> RefinePatches(RefineJob job, System.Collections.Generic.List<RefineRegion> seeds)
    {
      System.Collections.Generic.List<Rhino.Geometry.Brep> accepted = new System.Collections.Generic.List<Rhino.Geometry.Brep>();
      double tol = RefineTolerance();
      // Cap is at least 1 m or 50 × tolerance, and the minimum gap at least 0.5 m or 20 ×
      // tolerance: a tolerance of 0.05 m gives cap 2.5 m and gap 1 m.
      double cap = System.Math.Max(RefineMetresToDoc(1.0), tol * 50.0);
      double minGap = System.Math.Max(RefineMetresToDoc(0.5), tol * 20.0);

      System.Collections.Generic.List<RefineNode> open = new System.Collections.Generic.List<RefineNode>();
      foreach (RefineRegion region in seeds)
      {
        if (region == null)
          continue;

        // A seed that cannot be patched is dropped and adds nothing to the job's counts.
        System.Collections.Generic.List<Rhino.Geometry.Brep> breps = PatchRefineRegion(region, job, tol);
        if (breps.Count == 0)
        {
          Rhino.RhinoApp.WriteLine("Welrolor refine [" + job.Label + "]: patch could not be created for a region - skipped.");
          continue;
        }

        // Seeds are measured with split id 0, marking no new split edge.
        RefineNode node = new RefineNode() { Region = region, Breps = breps, Report = RefineMeasure(region, breps, tol, cap, 0) };
        job.InitialMax = System.Math.Max(job.InitialMax, node.Report.Max);
        open.Add(node);
      }

      // The loop ends when no node remains open; past the pass limit or after cancelling, every
      // node is accepted, so the next pass has nothing open.
      for (int pass = 1; open.Count > 0; pass++)
      {
        bool refine = pass <= BakeRefineMaxIterations && !job.Cancelled;

        // Progress is reported only when some node would actually be split; a false return
        // cancels, and every node of this pass is then accepted.
        if (refine && job.Report != null && open.Any(n => n.Report.Max > tol && n.Region.Splittable))
        {
          if (!job.Report($"Refining {job.Label}: pass {pass}/{BakeRefineMaxIterations}"))
          {
            job.Cancelled = true;
            refine = false;
          }
        }

        System.Collections.Generic.List<RefineNode> next = new System.Collections.Generic.List<RefineNode>();
        foreach (RefineNode node in open)
        {
          if (!refine || node.Report.Max <= tol || !node.Region.Splittable)
          {
            RefineAccept(node, job, accepted);
            continue;
          }

          System.Collections.Generic.List<RefineNode> children = RefineTrySplit(node, job, tol, cap, minGap);
          if (children == null)
          {
            RefineAccept(node, job, accepted);
            continue;
          }

          // The parent's breps are disposed only once its children replace it.
          foreach (Rhino.Geometry.Brep brep in node.Breps)
            brep.Dispose();

          job.Splits++;
          next.AddRange(children);
        }

        open = next;
      }

      return accepted;

    } // RefinePatches

    /// <summary>Hand a node's pieces to the result and record them on the job.</summary>
    private static void RefineAccept(RefineNode node, RefineJob job, System.Collections.Generic.List<Rhino.Geometry.Brep> sink)
    {
      // Ownership of the node's breps passes to the result list.
      sink.AddRange(node.Breps);
      job.Pieces += node.Breps.Count;
      // The final gap is the worst among accepted nodes only.
      job.FinalMax = System.Math.Max(job.FinalMax, node.Report.Max);

    } // RefineAccept

    // ##################################################################################################

    /// <summary>
    /// Try splitting a region at its worst edge-gap candidates. Balanced splits are tried first, by
    /// deviation, then unbalanced ones, by balance; at most two are patched. A split is kept only when
    /// it lowers the excess on the parent edges and its new split edges stay within the parent's gap.
    /// Returns null when no split qualifies.
    /// </summary>
    private static System.Collections.Generic.List<RefineNode> RefineTrySplit(RefineNode node, RefineJob job, double tol, double cap, double minGap)
    {
      // Parts thinner than a quarter of the parent's thickness make a split unusable.
      double minThickness = 0.25 * RefineThickness(node.Region);
      double parentArea = RefineNetArea(node.Region);

      System.Collections.Generic.List<RefineSplitOption> options = new System.Collections.Generic.List<RefineSplitOption>();
      foreach (RefineSplitCandidate candidate in RefineSplitCandidates(node.Report, tol))
      {
        // At most 24 options are built per node.
        if (options.Count >= 24)
          break;

        // Perpendicular to the candidate tangent in plan.
        Rhino.Geometry.Vector3d normal = new Rhino.Geometry.Vector3d(-candidate.Tangent.Y, candidate.Tangent.X, 0.0);
        if (RefineTooCloseToSplit(node.Region, candidate.Point, normal, minGap))
          continue;

        // Split ids are used up even when the option is later rejected, so ids need not be
        // consecutive.
        int splitId = job.NextSplitId++;
        System.Collections.Generic.List<RefineRegion> parts = RefineSplitRegion(node.Region, candidate.Point, candidate.Tangent, splitId, job, out System.Collections.Generic.List<Rhino.Geometry.Polyline> lines);
        if (parts == null || parts.Count < 2)
          continue;

        if (parts.Any(part => RefineThickness(part) < minThickness))
          continue;

        options.Add(new RefineSplitOption()
        {
          Parts = parts,
          Lines = lines,
          SplitId = splitId,
          Deviation = candidate.Score,
          Balance = parentArea > 0.0 ? parts.Min(part => RefineNetArea(part)) / parentArea : 0.0
        });
      }

      // Balanced options (smaller part at least 20% of the parent area) come first by deviation,
      // then the rest by balance: A (0.5, dev 3), B (0.3, dev 5), C (0.1), D (0.15) rank B, A, D,
      // C, and only B and A are tried.
      System.Collections.Generic.IEnumerable<RefineSplitOption> ranked = options
        .Where(o => o.Balance >= 0.2).OrderByDescending(o => o.Deviation)
        .Concat(options.Where(o => o.Balance < 0.2).OrderByDescending(o => o.Balance));

      foreach (RefineSplitOption option in ranked.Take(2))
      {
        System.Collections.Generic.List<RefineNode> children = new System.Collections.Generic.List<RefineNode>();
        bool complete = true;
        double excessOnParent = 0.0;
        double maxOnNewSplit = 0.0;

        foreach (RefineRegion part in option.Parts)
        {
          System.Collections.Generic.List<Rhino.Geometry.Brep> breps = PatchRefineRegion(part, job, tol);
          if (breps.Count == 0)
          {
            complete = false;
            break;
          }

          RefineNode child = new RefineNode() { Region = part, Breps = breps, Report = RefineMeasure(part, breps, tol, cap, option.SplitId) };
          excessOnParent += child.Report.ExcessOnParent;
          maxOnNewSplit = System.Math.Max(maxOnNewSplit, child.Report.MaxOnNewSplit);
          children.Add(child);
        }

        // Kept when every part was patched, the children's summed excess on the parent edges is
        // below the parent's excess, and no new split edge exceeds the parent's gap or tolerance,
        // whichever is larger.
        if (complete && excessOnParent < node.Report.Excess && maxOnNewSplit <= System.Math.Max(node.Report.Max, tol))
        {
          job.SplitLines.AddRange(option.Lines);
          return children;
        }

        // A rejected option's patches are disposed before the next one is tried.
        foreach (RefineNode child in children)
        {
          foreach (Rhino.Geometry.Brep brep in child.Breps)
            brep.Dispose();
        }
      }

      return null;

    } // RefineTrySplit

    // ##################################################################################################
  }
}
