/*
 * Lets the user drag the break between two slope segments along a feature's curve inside an
 * interactive get-point loop. Initiate finds the affected segment and the segment after it, copies
 * the original curve and slope segments, then blocks in Get. Each OnDragging call turns the mouse
 * ray into a parameter on the original curve (HoverToShapePointsAndSlopePoints), rebuilds the
 * domain and slope lists from the copies (SetSegment), and passes them to the feature's
 * CurveMatrices as modified segments, re-sloping closed curves so their ends meet. A picked point
 * commits the modified curve and segments under an undo record, and a cancel restores a copy of
 * CurveMatrices taken before the edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Welrolor
{
    /// <summary>
    /// During editing slope during railroad and slope staking (dragging mode)
    /// Moves the break between slope segments along the line
    /// </summary>
    public class SetSlope_DragMode : Dragging
    {
        /// <summary>
        /// Parameter on the 0..1 original curve where the break currently sits; replaced on every
        /// drag frame and read by SetSegment and OnDragging.
        /// </summary>
        double _currentParameter;
        /// <summary>
        /// Initiate sets this and _currentParameter to the end of the affected segment, so
        /// comparing the two gives the drag direction used for the snap order and for building the
        /// new domain.
        /// </summary>
        double _mousedownParameter = -1;               // Store parameter value when enter dragmode
        /// <summary>
        /// Index of the first segment flagged Affected, and of the segment after it; the next index
        /// stays -1 when the affected segment is the last one.
        /// </summary>
        int _previousSegmentIndex = -1;
        int _nextSegmentIndex = -1;
        Curve _currentCurve;
        Curve _originalCurve;
        /// <summary>
        /// Taken after UpdateSlopeSegments in Initiate; SetSegment rebuilds from these every frame,
        /// so each frame's result depends only on the current parameter and edits from earlier
        /// frames do not pile up.
        /// </summary>
        SlopeSegment[] _originalSlopeSegments;
        Point3d _pointAtCurrent;
        /// <summary>
        /// Start point of every slope segment plus the end point of the last one, used as snap
        /// targets.
        /// </summary>
        List<Point3d> _slopePoints;

        bool _isDragging;
        /// <summary>
        /// From-start is true only when the cursor equals the curve's start point exactly; from-end
        /// is true when there is no next segment and the drag did not start at the start point.
        /// Together they pick the branch in SetSegment.
        /// </summary>
        bool _isDraggingFromStart;
        bool _isDraggingFromEnd;

        public SetSlope_DragMode()
        {
            PermitObjectSnap(false);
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
        }

        /// <summary>
        /// Casts the view ray at the displayed curve with a tolerance that doubles from 2x to 512x
        /// the 2 cm radius (0.04 m up to 10.24 m in document units) until exactly one hit appears.
        /// The hit may be replaced by a hovered Greville point or slope point, is dropped
        /// vertically onto the original curve to read a parameter, and is then checked against the
        /// previous cursor position; with no usable hit the current parameter is returned
        /// unchanged.
        /// </summary>
        double HoverToShapePointsAndSlopePoints(GetPointMouseEventArgs e)
        {
            // Copy of the cursor before this method moves it, needed for the closer-point check at
            // the end.
            Point3d cursorPointOrignal = new(Runtime.WelrolorEditMode.CursorPoint);
            double originalParameter = _currentParameter;
            double newParameter = -1;

            e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out Line ray);
            UI.Units.ConvertUnit(.02, UI.Unit.Meter, Runtime.DocumentUnit.Unit, out double intersectRadius);
            Curve modifiedCurve = _featureBase.ModifiedCurve ?? _currentCurve;
            // Setting the domain changes that curve object itself, so its parameters line up with
            // _originalCurve and the 0..1 slope segment domains.
            modifiedCurve.Domain = new Interval(0, 1);

            // Dragging forward scans the Greville points from the last one backward, and dragging
            // backward scans from the first, so when several are hovered at once the first match
            // found depends on direction.
            bool isDraggingBackwards = _currentParameter < _mousedownParameter;
            for (int o = 1; o < 10; o++)
            {
                double tolerance = intersectRadius * Math.Pow(2, o);
                var intersection = Intersection.CurveLine(modifiedCurve, ray, tolerance, tolerance);
                // No hit means the tolerance is still too small and more than one hit is
                // ambiguous; both cases retry with double the tolerance.
                if (intersection.Count != 1)
                    continue;
                Runtime.WelrolorEditMode.CursorPoint = Runtime.WelrolorEditMode.CursorPointTemporary = _pointAtCurrent = intersection[0].PointA;

                Point3d[][] grevilleMatrix = _featureBase.CurveMatrices.GrevilleMatrixOriginalDisplay;
                bool hasSnapped = false;
                if (isDraggingBackwards)
                {
                    hasSnapped = SnapToGrevilleMatrix(grevilleMatrix, false);
                }
                else
                {
                    hasSnapped = SnapToGrevilleMatrix(grevilleMatrix, true);
                }

                // Slope points are tried only when no Greville point is hovered.
                if (!hasSnapped)
                {
                    hasSnapped = SnapToSlopePoints();
                }

                // The displayed curve can differ in height from the original, so the point is
                // carried along a vertical line onto _originalCurve to get a parameter that is
                // valid for the original domains.
                Line vertical = new(_pointAtCurrent, new Vector3d(0, 0, -1));
                var verticalIntersect = Intersection.CurveLine(_originalCurve, vertical, tolerance, tolerance);
                // Without a vertical hit newParameter stays -1 and the previous parameter is kept.
                if (verticalIntersect.Count <= 0)
                    break;
                newParameter = verticalIntersect[0].ParameterA;
                break;
            }

            if (newParameter == -1)
            {
                return _currentParameter;
            }
            else
            {
                newParameter = CheckWhichPointIsCloser(originalParameter, cursorPointOrignal, newParameter, _pointAtCurrent);
                return newParameter;
            }
        }
        /// <summary>
        /// Returns at the first hovered point in scan order, moving both the current point and the
        /// edit-mode cursor onto it; returns false when none is hovered.
        /// </summary>
        bool SnapToGrevilleMatrix(Point3d[][] grevilleMatrix, bool reverseOrder)
        {

            if (reverseOrder)
            {
                for (int i = grevilleMatrix.Length - 1; i >= 0; i--)
                {
                    for (int j = grevilleMatrix[i].Length - 1; j >= 0; j--)
                    {
                        if (Runtime.WelrolorEditMode.CheckIfHovered(grevilleMatrix[i][j], SnapDetection.Default))
                        {
                            _pointAtCurrent = Runtime.WelrolorEditMode.CursorPoint = Runtime.WelrolorEditMode.CursorPointTemporary = grevilleMatrix[i][j];
                            return true;
                        }
                    }
                }
            }
            else
            {
                for (int i = 0; i < grevilleMatrix.Length; i++)
                {
                    for (int j = 0; j < grevilleMatrix[i].Length; j++)
                    {
                        if (Runtime.WelrolorEditMode.CheckIfHovered(grevilleMatrix[i][j], SnapDetection.Default))
                        {
                            _pointAtCurrent = Runtime.WelrolorEditMode.CursorPoint = Runtime.WelrolorEditMode.CursorPointTemporary = grevilleMatrix[i][j];
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Checks slope points in curve order and stops at the first hovered one.
        /// </summary>
        bool SnapToSlopePoints()
        {
            foreach (Point3d slopePoint in _slopePoints)
            {
                if (Runtime.WelrolorEditMode.CheckIfHovered(slopePoint, SnapDetection.Default))
                {
                    _pointAtCurrent = slopePoint;
                    Runtime.WelrolorEditMode.CursorPoint = Runtime.WelrolorEditMode.CursorPointTemporary = slopePoint;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Check which point is closer, 
        /// if original is closer, return original
        /// else return new point
        /// </summary>
        /// <param name="originalParameter">Original parameter value</param>
        /// <param name="originalPoint">Original point 3d value</param>
        /// <param name="newParameter">New parameter value</param>
        /// <param name="newPoint">New point value</param>
        /// <returns>Parameter value that should be return</returns>
        double CheckWhichPointIsCloser(double originalParameter, Point3d originalPoint, double newParameter, Point3d newPoint)
        {
            // A negative original parameter, or points less than 0.001 units apart (squared
            // distance under 1e-6), take the new parameter directly; otherwise edit mode decides
            // whether the new point is closer.
            if (originalParameter < 0 || originalPoint.DistanceToSquared(newPoint) < 0.000001)
                return newParameter;

            if (!Runtime.WelrolorEditMode.CheckIfNewPointIsCloser(originalPoint, newPoint))
            {
                return originalParameter;
            }
            return newParameter;
        }

        /// <summary>
        /// Set slope and transform the domain depending on the drag direction
        /// </summary>
        void SetSegment()
        {
            // Lists start from the copies taken in Initiate, then at most one domain is inserted
            // or one end domain stretched.
            List<Interval> originalDomains = _originalSlopeSegments.Select(segment => segment.DomainAtParentCurve).ToList();
            List<double> originalSlopes = _originalSlopeSegments.Select(segment => segment.Slope).ToList();
            bool isDraggingBackwards = _currentParameter < _mousedownParameter;
            Interval domain = new(0, 1);
            // The default slope converted to millimetres applies to a new domain dragged from
            // either end; the middle case replaces it with a neighbour's slope.
            UI.Units.ConvertUnit(Runtime.ShapeData.DefaultSlope.CurrentValue, Runtime.ShapeData.DefaultSlope.Unit, UI.Unit.Millimeter, out double slope);
            bool hasSetFIrstOrLastDomain = false;
            if (_isDraggingFromEnd)
            {
                domain = new Interval(_currentParameter, 1);
                // Dragging fully to 1 stretches the last domain to end at 1 rather than inserting
                // an empty [1,1] domain; the start case mirrors this at 0.
                if (_currentParameter == 1)
                {
                    var lastDomain = originalDomains[originalDomains.Count - 1];
                    lastDomain.T1 = 1;
                    originalDomains[originalDomains.Count - 1] = lastDomain;
                    hasSetFIrstOrLastDomain = true;
                }
            }
            else if (_isDraggingFromStart)
            {
                domain = new Interval(0, _currentParameter);
                if (_currentParameter == 0)
                {
                    var firstDomain = originalDomains[0];
                    firstDomain.T0 = 0;
                    originalDomains[0] = firstDomain;
                    hasSetFIrstOrLastDomain = true;
                }
            }
            else
            {
                // Example: previous segment [0.2,0.5] dragged forward to 0.6 gives [0.2,0.6] with
                // the previous slope; dragged back to 0.4 with the next segment ending at 0.8
                // gives [0.4,0.8] with the next slope.
                domain = isDraggingBackwards ? new Interval(_currentParameter, _originalSlopeSegments[_nextSegmentIndex].DomainAtParentCurve.T1) : new Interval(_originalSlopeSegments[_previousSegmentIndex].DomainAtParentCurve.T0, _currentParameter);
                slope = isDraggingBackwards ? _originalSlopeSegments[_nextSegmentIndex].Slope : _originalSlopeSegments[_previousSegmentIndex].Slope;
            }

            // && binds tighter than ||, so this reads (no end flag) || !hasSetFIrstOrLastDomain:
            // insertion is skipped only when an end drag reached exactly 0 or 1.
            if (!_isDraggingFromEnd && !_isDraggingFromStart || !hasSetFIrstOrLastDomain)
                SlopeSetting.InsertDomain(domain, slope, ref originalDomains, ref originalSlopes);
            _featureBase.CurveMatrices.OnDynamicUpdateSlopeSegments(_currentCurve, originalDomains.ToArray(), originalSlopes.ToArray(), false);
            // On a closed master curve the slopes are adjusted so the modified curve's start and
            // end heights meet again.
            if (_featureBase.CurveMatrices.MasterCurve.IsClosed && _featureBase.CurveMatrices.SlopeSegmentsModified != null)
            {
                CloseCurveByAdjustingSlopeSegments(domain);
            }
            _featureBase.CurveMatrices.SetHoverToSlopeSegment(domain);
            _featureBase.CurveMatrices.ReloadDisplay();
        }
        /// <summary>
        /// Orders the interval ascending, then compensates from the segment after it over [T1,1];
        /// when there is none and the domain reaches 1, compensation starts at segment 0 over
        /// [0,T0]. The display curve is then rebuilt and the slope segments are refreshed from it.
        /// </summary>
        void CloseCurveByAdjustingSlopeSegments(Interval currentDomain)
        {
            if (currentDomain.T1 < currentDomain.T0) currentDomain.Swap();
            int nextDomainIndex = SlopeSetting.FindNextDomain(_featureBase.CurveMatrices.SlopeSegmentsModified.Select(segment => segment.DomainAtParentCurve).ToArray(), currentDomain);
            if (nextDomainIndex == -1)
            {
                if (currentDomain.T1 == 1)
                    CompensateForRise(new(0, currentDomain.T0), 0);
            }
            else
                CompensateForRise(new Interval(currentDomain.T1, 1), nextDomainIndex);

            _featureBase.ModifiedCurve = _featureBase.CurveMatrices.CreateDisplayCurve();
            _featureBase.CurveMatrices.UpdateSlopeSegments(_featureBase.ModifiedCurve);
            _featureBase.CurveMatrices.ReloadDisplay();
        }
        void CompensateForRise(Interval domain, int nextDomainIndex)
        {
            // Start Z minus end Z of the modified curve is the height gap to close, spread over
            // the horizontal run of the span in proportion to each segment's run. Example: gap 2,
            // span run 100, segment run 25 adds 0.5 to that segment's rise before slope = rise /
            // run. The loop stops at the segment ending at the span end.
            double originalRise = _featureBase.ModifiedCurve.PointAtStart.Z - _featureBase.ModifiedCurve.PointAtEnd.Z;
            Transform planarProjection = Transform.PlanarProjection(Plane.WorldXY);
            Curve curveToCalculateRun = Sketching.SubCurve(_featureBase.CurveMatrices.MasterCurve, domain);
            curveToCalculateRun.Transform(planarProjection);
            double curveToCalculateRunLength = curveToCalculateRun.GetLength();

            for (int i = nextDomainIndex; i < _featureBase.CurveMatrices.SlopeSegmentsModified.Length; i++)
            {
                double originalRun = _featureBase.CurveMatrices.SlopeSegmentsModified[i].GetSegmentRun();
                double unitOfOriginalRun = originalRun / curveToCalculateRunLength;
                double totalRise = _featureBase.CurveMatrices.SlopeSegmentsModified[i].Segment.PointAtEnd.Z - _featureBase.CurveMatrices.SlopeSegmentsModified[i].Segment.PointAtStart.Z + originalRise * unitOfOriginalRun;
                _featureBase.CurveMatrices.SlopeSegmentsModified[i].Slope = totalRise / originalRun;
                if (_featureBase.CurveMatrices.SlopeSegmentsModified[i].DomainAtParentCurve.T1 == domain.T1) break;
            }
        }
        /// <summary>
        /// The parameter must be updated before SetSegment, which builds the modified segments from
        /// it.
        /// </summary>
        protected override void OnDragging(GetPointMouseEventArgs e)
        {
            base.OnDragging(e);

            _isDragging = true;
            _currentParameter = HoverToShapePointsAndSlopePoints(e);
            SetSegment();

            // The cursor is put on the displayed curve vertically above the master curve point at
            // the new parameter, with a fixed 0.01 tolerance.
            Curve curveToCalculateIntersection = _featureBase.ModifiedCurve ?? _currentCurve;
            curveToCalculateIntersection.Domain = new Interval(0, 1);

            Point3d pnt = _featureBase.CurveMatrices.MasterCurve.PointAt(_currentParameter);
            Line hover = new(pnt, new Vector3d(0, 0, -1));
            Rhino.Geometry.Intersect.CurveIntersections intersections = Rhino.Geometry.Intersect.Intersection.CurveLine(curveToCalculateIntersection, hover, 0.01, 0.01);

            if (intersections.Count > 0)
            {
                Runtime.WelrolorEditMode.CursorPoint = Runtime.WelrolorEditMode.CursorPointTemporary = intersections[0].PointA;
            }

            if (_featureBase.ModifiedCurve != null)
            {
                _featureBase.Boundary?.UpdateBoundary();
            }
        }

        /// <summary>
        /// The cursor dot is drawn only once a drag has started.
        /// </summary>
        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            base.OnDynamicDraw(e);
            if (_isDragging)
            {
                e.Display.DrawPoint(e.CurrentPoint, PointStyle.RoundSimple, 2, Runtime.Presets.Colors.CursorColor);
            }
        }

        internal override bool Initiate(EventHandler<CustomUndoEventArgs> undo)
        {
            bool commandResult = true;

            // Small snap detection applies for the duration of this drag; Finish sets it to Large.
            Runtime.WelrolorEditMode.SetSnapDetection(SnapDetection.Small);

            _featureBase = (FeatureBase)WelrolorCurveMouseInteractions.CurveHovered.Binding;
            // Copy of the matrices before any change, restored as a whole on cancel.
            CurveMatrices originalCurveMatrices = new(_featureBase.CurveMatrices);

            _originalCurve = _featureBase.CurveMatrices.MasterCurve.DuplicateCurve();
            _originalCurve.Domain = new Interval(0, 1);
            _currentCurve = _featureBase.CurveMatrices.CreateDisplayCurve();
            _currentCurve.Domain = new Interval(0, 1);
            _pointAtCurrent = Point3d.Unset;

            #region Hover and sequence of slopesegment
            // The first Affected segment becomes the previous one and the segment after it the
            // next, unless it is the last.
            for (int i = 0; i < _featureBase.CurveMatrices.SlopeSegments.Length; i++)
            {
                if (_featureBase.CurveMatrices.SlopeSegments[i].Affected)
                {
                    _previousSegmentIndex = i;
                    if (i >= _featureBase.CurveMatrices.SlopeSegments.Length - 1)
                        break;
                    _nextSegmentIndex = i + 1;
                    break;
                }
            }

            // Neither index is set when no segment is Affected, and the drag is rejected.
            if (_previousSegmentIndex < 0 && _nextSegmentIndex < 0)
            {
                // reject
                return false;
            }

            _isDraggingFromStart = Runtime.WelrolorEditMode.CursorPoint == _featureBase.CustomCurve.CurveGeometry.PointAtStart;
            _isDraggingFromEnd = _nextSegmentIndex < 0 && !_isDraggingFromStart;
            // Segments are refreshed from the current geometry before the copy, so the copy and
            // the drag start parameter match the curve as shown.
            _featureBase.CurveMatrices.UpdateSlopeSegments(_featureBase.CustomCurve.CurveGeometry);
            _originalSlopeSegments = _featureBase.CurveMatrices.SlopeSegments.Clone() as SlopeSegment[];
            _currentParameter = _mousedownParameter = _featureBase.CurveMatrices.SlopeSegments[_previousSegmentIndex].DomainAtParentCurve.T1;
            #endregion

            _slopePoints = new();
            _slopePoints = _featureBase.CurveMatrices.SlopeSegments.Select(segment => segment.Segment.PointAtStart).ToList();
            _slopePoints.Add(_featureBase.CurveMatrices.SlopeSegments.Last().Segment.PointAtEnd);
            // Get blocks and runs the mouse and draw overrides until the user picks or cancels.
            GetResult res = Get(true);
            if (res == GetResult.Point)
            {

                #region Command History
                BeginUndoRecord(undo);
                // Commits only when a modified curve exists: geometry first, then a copy of the
                // modified segments, then the boundary and display, and finally the modified state
                // is cleared.
                if (_featureBase.ModifiedCurve != null)
                {
                    _featureBase.CustomCurve.UpdateCurveGeometry(_featureBase.ModifiedCurve);
                    if (_featureBase.CurveMatrices?.SlopeSegmentsModified != null)
                    {
                        _featureBase.CurveMatrices.SlopeSegments = _featureBase.CurveMatrices.SlopeSegmentsModified.Clone() as SlopeSegment[];
                    }

                    if (_featureBase.ModifiedCurve != null && _featureBase.Boundary != null)
                    {
                        _featureBase.Boundary.UpdateBoundary();
                    }
                    _featureBase.CurveMatrices.ReloadDisplay();
                    _featureBase.ModifiedCurve = null;
                    _featureBase.CurveMatrices.SlopeSegmentsModified = null;
                    Finish();
                }
                #endregion End of Command History
            }
            else if (res == GetResult.Cancel)
            {
                // Cancel restores the matrices copied before the edit and refreshes boundary and
                // display.
                _featureBase.ModifiedCurve = null;
                _featureBase.CurveMatrices = originalCurveMatrices;
                _featureBase.CurveMatrices.SlopeSegmentsModified = null;
                _featureBase.Boundary?.UpdateBoundary();
                _featureBase.CurveMatrices.ReloadDisplay();
                Cancel();
                commandResult = false;
            }
            return commandResult;
        }

        /// <summary>
        /// Resets the feature's text box, leaves edit mode and sets snap detection back to Large.
        /// </summary>
        public override void Finish()
        {
            base.Finish();
            _featureBase.ResetTextBox();
            Runtime.WelrolorEditMode.Disable();
            Runtime.WelrolorEditMode.SetSnapDetection(SnapDetection.Large);
        }
    }
}
