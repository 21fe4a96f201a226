/*
 * Runs an interactive drag that picks a stretch of a slope curve and applies the default slope to
 * it. Initiate binds the hovered feature, takes the first parameter from the cursor's position
 * over the master curve, gathers candidate snap points and then calls Get. While dragging,
 * OnDragging snaps the second parameter to the nearest candidate, and SetSegment passes the
 * interval and slope to the feature's curve matrices, rebalancing slopes when the master curve is
 * closed. A point result commits the modified curve and segments; a cancel restores a copy of the
 * matrices taken before the drag, and Finish resets the edit-mode state in both cases.
 */
using System;
using Rhino.Display;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.Commands;
using ShapeUI;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System.Collections.Generic;
using System.Linq;

namespace Welrolor
{
  public class SetSlope_AddSegmentMode : Dragging

  {
    private bool _isDragging = false;
    /// <summary>
    /// Both parameters use the master curve's normalized 0 to 1 domain, and -1 means not yet
    /// picked: OnDragging stops early and OnDynamicDraw skips the endpoint marker while a value is
    /// negative.
    /// </summary>
    private double _firstPointParameter = -1, _secondPointParameter = -1;
    /// <summary>
    /// Holds the default slope converted once to inches per foot in Initiate, and is reused on
    /// every drag step.
    /// </summary>
    private double _slope;
    private Point3d _pointAtCurrent;
    private Curve _originalCurve, _currentCurve;
    /// <summary>
    /// Holds the start of every slope segment plus the end of the last one, so n segments give n +
    /// 1 snap candidates.
    /// </summary>
    private List<Point3d> _slopePoints;

    public SetSlope_AddSegmentMode()
    {
      PermitObjectSnap(false);
      EnableObjectSnapCursors(false);
      AcceptUndo(true);
      SetCommandPrompt(ShapeStrings.Pick_Segment);
    }

    protected override void OnMouseDown(GetPointMouseEventArgs e)
    {
      base.OnMouseDown(e);

    }

    protected override void OnMouseMove(GetPointMouseEventArgs e)
    {
      base.OnMouseMove(e);
      // Reloads the matrices' display on every move so the redraw picks up changes SetSegment made
      // during the drag.
      _featureBase.CurveMatrices.ReloadDisplay();
    }

    /// <summary>
    /// Returns the normalized parameter of the candidate nearest the cursor in screen pixels. If
    /// the cursor ray misses the curve at every tolerance, the previous second parameter is
    /// returned unchanged, which is -1 before any hit.
    /// </summary>
    private double HoverToShapePointsAndSlopePoints(GetPointMouseEventArgs e)
    {

      e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out Line cursorLine);
      Point2d currentPoint2d = new Point2d(e.WindowPoint.X, e.WindowPoint.Y);
      // Converts a base tolerance of 0.03 feet into document units.
      UI.Units.ConvertUnit(0.03, UI.Unit.Feet, Runtime.DocumentUnit.Unit, out double proximityThreshold);
      _originalCurve.Domain = new Interval(0, 1);
      List<(Point3d point, double param, double distance, string type)> allCandidatePoints = new List<(Point3d point, double param, double distance, string type)>();

      // The tolerance doubles on each pass, from 2 times the base at i = 1 to 512 times at i = 9.
      // This is 0.06 to 15.36 feet, and the first hit ends the search so tighter matches win.
      for (int i = 1; i < 10; i++)
      {
        var iLineLengthDistance = proximityThreshold * Math.Pow(2, i);
        CurveIntersections intersect = Intersection.CurveLine(_originalCurve, cursorLine, iLineLengthDistance, iLineLengthDistance);
        if (intersect.Count > 0)
        {
          Point3d point = intersect[0].PointA;
          double param = intersect[0].ParameterA;
          double distance = e.Viewport.WorldToClient(point).DistanceTo(currentPoint2d);
          allCandidatePoints.Add((point, param, distance, "curve"));
          break;
        }
      }

      if (allCandidatePoints.Count == 0)
      {
        return _secondPointParameter;
      }

      Point3d[][] rows = _featureBase.CurveMatrices.GrevilleMatrixOriginalDisplay;
      // OrderBy below is stable, so equal distances go to the earlier entry; reversing the order
      // when dragging backwards makes ties favour points further along that direction.
      foreach (var pointPair in _secondPointParameter < _firstPointParameter ? rows.SelectMany(row => row).Reverse() : rows.SelectMany(row => row))
      {
        double distance = e.Viewport.WorldToClient(pointPair).DistanceTo(currentPoint2d);
        // Only points within 10 pixels of the cursor become candidates.
        if (distance < 10)
        {
          _originalCurve.ClosestPoint(pointPair, out double param);
          allCandidatePoints.Add((pointPair, param, distance, "greville"));
        }
      }

      foreach (Point3d point in _slopePoints)
      {
        var distance = e.Viewport.WorldToClient(point).DistanceTo(currentPoint2d);
        if (distance < 10)
        {
          _originalCurve.ClosestPoint(point, out double param);
          allCandidatePoints.Add((point, param, distance, "slope"));
        }
      }

      // First cannot fail here because the curve hit above guarantees at least one candidate.
      var closestCandidate = allCandidatePoints.OrderBy(c => c.distance).First();

      _pointAtCurrent = closestCandidate.point;
      Runtime.WelrolorEditMode.CursorPoint = closestCandidate.point;

      Curve currentDisplayCurve = _featureBase.ModifiedCurve ?? _currentCurve;
      // Both curves are set to a 0 to 1 domain so the parameter found on the original curve maps
      // to the matching place on the displayed curve.
      currentDisplayCurve.Domain = new Interval(0, 1);
      Runtime.WelrolorEditMode.CursorPoint = currentDisplayCurve.PointAt(closestCandidate.param);
      return closestCandidate.param;
    }

    protected override void OnDragging(GetPointMouseEventArgs e)
    {
      base.OnDragging(e);
      _isDragging = true;
      _secondPointParameter = HoverToShapePointsAndSlopePoints(e);
      // A negative value means no curve hit yet, so nothing is applied.
      if (_secondPointParameter < 0) return;
      SetSegment(_slope);

      Curve modifiedCurve = _featureBase.ModifiedCurve ?? _currentCurve;
      modifiedCurve.Domain = new Interval(0, 1);


      // Builds a unit-length segment pointing straight down from the master curve at the chosen
      // parameter, then places the cursor where it meets the modified curve.
      Line instersectLine = new Line(_featureBase.CurveMatrices.MasterCurve.PointAt(_secondPointParameter), new Vector3d(0, 0, -1));
      CurveIntersections intersect = Intersection.CurveLine(modifiedCurve, instersectLine, 0.01, 0.01);
      if (intersect.Count > 0)
      {
        Runtime.WelrolorEditMode.CursorPoint = intersect[0].PointA;
      }
    }

    public void SetSegment(double percentageRise)
    {
      // The interval may run backwards when the drag moves toward the curve start; it is passed as
      // is.
      _featureBase.CurveMatrices.InsertDomain(_currentCurve, new Interval(_firstPointParameter, _secondPointParameter), percentageRise);
      if (_featureBase.CurveMatrices.MasterCurve.IsClosed && _featureBase.CurveMatrices.SlopeSegmentsModified != null)
      {
        CloseCurveByAdjustingSlopeSegments();
      }
      if (_featureBase.ModifiedCurve != null)
      {
        Boundary boundary = _featureBase.Boundary;
      }
    }

    private void CloseCurveByAdjustingSlopeSegments()
    {
      // The segment following the edited interval anchors the rebalancing; -1 means there is none,
      // so nothing is adjusted.
      int anchorSegmentIndex = SlopeSetting.FindNextDomain(_featureBase.CurveMatrices.SlopeSegmentsModified.Select(segment => segment.DomainAtParentCurve).ToArray(), new Interval(_firstPointParameter, _secondPointParameter));
      if (anchorSegmentIndex == -1) return;
      int secondPivotIndex = anchorSegmentIndex - 1;
      // Takes the later end of the interval whatever the drag direction; for example, first 0.6
      // and second 0.3 give 0.6.
      double lastDomainEndPoint = _secondPointParameter > _firstPointParameter ? _secondPointParameter : _firstPointParameter;
      Sketching.FindDisplayPointOnCurve(_featureBase.ModifiedCurve, new Point3d[] { _featureBase.CurveMatrices.SlopeSegmentsModified[secondPivotIndex].Segment.PointAtEnd, _featureBase.ModifiedCurve.PointAtEnd }, out Point3d[] points, out double[] parameters, 0.00001);

      Transform projectionTransform = Transform.PlanarProjection(Plane.WorldXY);
      // The run left to absorb the gap is the plan length of the master curve from the edit's end
      // to 1, measured after flattening it onto the XY plane.
      Curve remeaningCurve = Sketching.SubCurve(_featureBase.CurveMatrices.MasterCurve, new Interval(lastDomainEndPoint, 1));

      remeaningCurve.Transform(projectionTransform);
      double remeaningCurveRun = remeaningCurve.GetLength();
      // A positive value means the curve ends lower than it starts by this much.
      double reccomendedRise = _featureBase.ModifiedCurve.PointAtStart.Z - _featureBase.ModifiedCurve.PointAtEnd.Z;

      // Each later segment takes a share of the height gap in proportion to its run. For example,
      // a run of 20 out of 80 with a gap of 4 adds 1 to its current rise, giving a slope of (rise
      // + 1) / 20.
      for (int i = anchorSegmentIndex; i < _featureBase.CurveMatrices.SlopeSegmentsModified.Length; i++)
      {
        double iSegmentRun = _featureBase.CurveMatrices.SlopeSegmentsModified[i].GetSegmentRun();
        double reccomendedPercentRise = iSegmentRun / remeaningCurveRun;
        double iReccomendedSegmentRise = _featureBase.CurveMatrices.SlopeSegmentsModified[i].Segment.PointAtEnd.Z - _featureBase.CurveMatrices.SlopeSegmentsModified[i].Segment.PointAtStart.Z + (reccomendedRise * reccomendedPercentRise);

        _featureBase.CurveMatrices.SlopeSegmentsModified[i].Slope = iReccomendedSegmentRise / iSegmentRun;
      }
      // Rebuilds the display curve from the new slopes, then refreshes the segments from it.
      _featureBase.ModifiedCurve = _featureBase.CurveMatrices.CreateDisplayCurve();
      _featureBase.CurveMatrices.UpdateSlopeSegments(_featureBase.ModifiedCurve);
    }

    /// <summary>
    /// Draws a 7-pixel border dot under a 5-pixel highlight dot.
    /// </summary>
    private void DrawPoint(Point3d point, DrawEventArgs e)
    {
      e.Display.DrawPoint(point, PointStyle.RoundSimple, 7, Runtime.Presets.Colors.PointBorderColor);
      e.Display.DrawPoint(point, PointStyle.RoundSimple, 5, Runtime.Presets.Colors.HighlightColor);

    }
    protected override void OnDynamicDraw(GetPointDrawEventArgs e)
    {
      base.OnDynamicDraw(e);
      SlopeSegment slopeSegmentHovered;
      if (_isDragging)
      {
        // Draws the small cursor dot only once a drag has started.
        e.Display.DrawPoint(e.CurrentPoint, PointStyle.RoundSimple, 2, Runtime.Presets.Colors.CursorColor);
      }

      if (_featureBase.CurveMatrices.SlopeSegmentsModified != null)
      {
        slopeSegmentHovered = _featureBase.CurveMatrices.SlopeSegmentsModified.FirstOrDefault(segment => segment.Hovered);
        if (slopeSegmentHovered != null)
        {
          if (_firstPointParameter >= 0)
          {
            DrawPoint(slopeSegmentHovered.Segment.PointAtStart, e);
          }
          if (_secondPointParameter >= 0)
          {
            DrawPoint(slopeSegmentHovered.Segment.PointAtEnd, e);
          }
        }
      }


    }
    internal override bool Initiate(EventHandler<CustomUndoEventArgs> undo)
    {
      bool success = true;
      // Snapping is set to small for this mode, and Finish sets it back to large.
      Runtime.WelrolorEditMode.SetSnapDetection(SnapDetection.Small);
      _pointAtCurrent = Point3d.Unset;
      UI.Units.ConvertUnit(Runtime.ShapeData.DefaultSlope.CurrentValue, Runtime.ShapeData.DefaultSlope.Unit, UI.Unit.InchesPerFoot, out _slope);

      // Requires a curve to be hovered when the mode starts, with a binding that casts to
      // FeatureBase.
      _featureBase = (FeatureBase)WelrolorCurveMouseInteractions.CurveHovered.Binding;
      _featureBase.CurveMatrices.UpdateSlopeSegments(_featureBase.CustomCurve.CurveGeometry);
      // Clears leftover hover flags so no segment starts highlighted.
      _featureBase.CurveMatrices.SlopeSegments.ToList().ForEach(segment => segment.Hovered = false);

      // Prepare curves
      _originalCurve = _featureBase.CurveMatrices.MasterCurve;
      _originalCurve.Domain = new Interval(0, 1);
      // Copies the matrices so a cancel can restore them.
      CurveMatrices currentMatrices = new CurveMatrices(_featureBase.CurveMatrices);

      // Find First Intersection
      Line cursorLine = new Line(Runtime.WelrolorEditMode.CursorPoint, new Vector3d(0, 0, -1));
      // Drops a vertical line from the cursor to locate the first pick on the master curve.
      CurveIntersections intersection = Intersection.CurveLine(_originalCurve, cursorLine, 0.1, 0.1);
      if (intersection.Count > 0)
      {
        Point3d point = intersection[0].PointA;
        // The parameter is in 0 to 1 because the domain was set just above.
        _originalCurve.ClosestPoint(point, out _firstPointParameter, 0.1);
      }

      // Generate initial display curve and candidate points
      _currentCurve = _featureBase.CurveMatrices.CreateDisplayCurve();
      _slopePoints = new List<Point3d>();
      _slopePoints = _featureBase.CurveMatrices.SlopeSegments.Select(segment => segment.Segment.PointAtStart).ToList();
      _slopePoints.Add(_featureBase.CurveMatrices.SlopeSegments.Last().Segment.PointAtEnd);

      // Get user input
      GetResult result = Get(true);

      // Handle result
      if (result == GetResult.Point)
      {
        // The undo record begins before the geometry is changed, so the commit can be undone.
        BeginUndoRecord(undo);
        if (_featureBase.ModifiedCurve != null)
        {
          _featureBase.CustomCurve.UpdateCurveGeometry(_featureBase.ModifiedCurve);
          if (_featureBase.CurveMatrices?.SlopeSegmentsModified != null)
          {
            // The modified segments become the committed segments.
            _featureBase.CurveMatrices.SlopeSegments = _featureBase.CurveMatrices.SlopeSegmentsModified.Select(segment => segment).ToArray();
          }

        }
      }
      else if (result == GetResult.Cancel)
      {
        _featureBase.ModifiedCurve = null;
        _featureBase.Boundary?.UpdateBoundary();
        // Puts back the copy taken before the drag, discarding the changes made by SetSegment.
        _featureBase.CurveMatrices = currentMatrices;
        _featureBase.CurveMatrices.SlopeSegmentsModified = null;
        Cancel();
        success = false;
      }

      // Modified state is cleared after every outcome so nothing carries into the next edit.
      _featureBase.ModifiedCurve = null;
      _featureBase.CurveMatrices.SlopeSegmentsModified = null;
      Finish();

      return success;
    }

    public override void Finish()
    {
      base.Finish();
      // Resets the feature's text box, refreshes its boundary if present, and leaves edit mode.
      _featureBase.ResetTextBox();
      if (_featureBase.Boundary != null)
      {
        _featureBase.Boundary.UpdateBoundary();
      }
      Runtime.WelrolorEditMode.Disable();
      Runtime.WelrolorEditMode.SetSnapDetection(SnapDetection.Large);
    }

  }

}
