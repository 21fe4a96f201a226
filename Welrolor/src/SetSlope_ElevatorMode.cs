/*
 * Lets the user drag one slope node of a feature curve along a plane through the clicked point and
 * re-slopes the segments on either side of that node. Initiate copies the slope segments, builds
 * the plane and records which segments are affected and hovered, then blocks in Get. Each
 * OnDragging call keeps only the part of the movement along the plane's X axis, recomputes the
 * slopes of up to two affected segments from their original rise plus that offset over their
 * horizontal run, and passes them to CurveMatrices as modified segments. A pick commits geometry
 * and segments, a cancel restores the copies, and Finish runs in both cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Welrolor
{
    /// <summary>
    /// User can click on any slope node (shape point) on curves of following feature bases:
    /// ReferenceLine, ValleyLine, Channel, Railroad, DaylightChannel, RetainingCurve, SettlementCurve, FinishGradeCurve
    /// Hold LeftButton and drag the cursor vertically. 
    /// Only the elevation of the slope node (shape point) under the cursor will be changed
    /// </summary>
    public class SetSlope_ElevatorMode : Dragging
    {
        Curve _currentCurve;
        Curve _originalCurve;
        SlopeSegment[] _originalSlopeSegments;
        /// <summary>
        /// Plane through the mouse-down point with its X axis along the edit-mode cursor plane's
        /// normal and its Y axis along the camera X; movement is measured along X only.
        /// </summary>
        Plane _elevatorPlane;
        Vector3d _elevatorVector;
        Point3d _cursorPoint;
        /// <summary>
        /// Indices of Affected segments in order; the first gets its slope recomputed every frame
        /// and the second, when present, is the segment on the node's other side.
        /// </summary>
        int[] _affectedSegmentIndices;
        /// <summary>
        /// First segment flagged Hovered, or -1 when none is.
        /// </summary>
        int _hoveredSegmentIndex = -1;

        /// <summary>
        /// True when the mouse-down point lies within 0.01 units of the curve start (squared
        /// distance under 1e-4).
        /// </summary>
        bool _isStartPointHoveredIfOnlyOneSegment;
        /// <summary>
        /// Set on every drag frame and read on commit to decide whether the Greville matrix and
        /// master curve must be rebuilt as well.
        /// </summary>
        bool _isFirstSegmentTransformed;

        public SetSlope_ElevatorMode()
        {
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

        protected override void OnDragging(GetPointMouseEventArgs e)
        {
            base.OnDragging(e);

            if (e.Source.OsnapEventType == OsnapModes.None)
            {
                e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out Line ray);
                Rhino.Geometry.Intersect.Intersection.LinePlane(ray, _elevatorPlane, out double rayParameter);


                _cursorPoint = ray.PointAt(rayParameter);
                // (d·X)X keeps only the part of the drag along the plane's X axis: with X =
                // (0,0,1) and an offset of (3,1,2) the vector is (0,0,2).
                _elevatorVector = (ray.PointAt(rayParameter) - WelrolorCurveMouseInteractions.MouseDownPoint) * _elevatorPlane.XAxis * _elevatorPlane.XAxis;
                Osnap_triggered = false;
            }
            else
            {
                // With an object snap active, the snapped point on the plane replaces the plain
                // ray hit.
                _cursorPoint = SnapAndAvoidGhost(_elevatorPlane, e);
                _elevatorVector = (_cursorPoint - WelrolorCurveMouseInteractions.MouseDownPoint) * _elevatorPlane.XAxis * _elevatorPlane.XAxis;
            }

            Runtime.WelrolorEditMode.CursorPoint = WelrolorCurveMouseInteractions.MouseDownPoint + _elevatorVector;

            // Slopes and domains come from the copies every frame, so only the current offset
            // counts.
            double[] originalSlopes = _originalSlopeSegments.Select(segment => segment.Slope).ToArray();
            Interval[] originalDomains = _originalSlopeSegments.Select(segment => segment.DomainAtParentCurve).ToArray();
            Transform planarProjection = Transform.PlanarProjection(Plane.WorldXY);
            SlopeSegment originalSlopeSegment = _originalSlopeSegments[_affectedSegmentIndices[0]];
            Curve originalHoveredSegment = originalSlopeSegment.Segment.DuplicateCurve();
            originalHoveredSegment.Transform(planarProjection);
            // Horizontal length of the first affected segment, the run its new slope divides by.
            double originalRun = originalHoveredSegment.GetLength();

            // These flags decide whether the whole curve is translated, which moves the node at
            // its start, or whether only the segment end moves.
            bool isModifiedHoveredSegmentStartPoint =
                    ((_currentCurve.IsClosed && _isStartPointHoveredIfOnlyOneSegment)
                    || ((_affectedSegmentIndices[0] == 0) && (_affectedSegmentIndices.Length == 1))) && _hoveredSegmentIndex == -1;
            bool isModifiedHoveredSegmentEndPoint = (_affectedSegmentIndices[0] == 1) && (_affectedSegmentIndices.Length == 1) && (_hoveredSegmentIndex == 0);
            bool isModifiedHoveredSegmentMiddle = _currentCurve.IsClosed && (_hoveredSegmentIndex == 0 || _hoveredSegmentIndex == _originalSlopeSegments.Length - 1);
            _isFirstSegmentTransformed = isModifiedHoveredSegmentStartPoint || isModifiedHoveredSegmentEndPoint || isModifiedHoveredSegmentMiddle;
            double originalRise = 0;
            Curve duplicateCurve = _currentCurve.DuplicateCurve();

            // Example: start Z 10, end Z 12, run 40, offset Z +2. Moving the end gives rise 4 and
            // slope 0.1; translating the start gives rise 0 and slope 0.
            if (_isFirstSegmentTransformed)
            {
                if (_originalSlopeSegments.Length == 1)
                {
                    if (_isStartPointHoveredIfOnlyOneSegment)
                    {
                        Transform mouseMoveTranslate = Transform.Translation(_elevatorVector);
                        duplicateCurve.Transform(mouseMoveTranslate);
                        originalRise = originalSlopeSegment.Segment.PointAtEnd.Z - (originalSlopeSegment.Segment.PointAtStart + _elevatorVector).Z;
                    }
                    else
                    {
                        originalRise = (originalSlopeSegment.Segment.PointAtEnd + _elevatorVector).Z - originalSlopeSegment.Segment.PointAtStart.Z;
                    }
                }
                else
                {
                    Transform mouseMoveTranslate = Transform.Translation(_elevatorVector);
                    duplicateCurve.Transform(mouseMoveTranslate);
                    if (duplicateCurve.IsClosed)
                    {
                        // On a closed curve the first live slope segment is also replaced by a
                        // translated copy so it follows the moved start.
                        Curve firstSegment = _originalSlopeSegments[0].Segment.DuplicateCurve();
                        firstSegment.Transform(mouseMoveTranslate);
                        _featureBase.CurveMatrices.SlopeSegments[0].Segment = firstSegment;
                    }
                    originalRise = originalSlopeSegment.Segment.PointAtEnd.Z - (originalSlopeSegment.Segment.PointAtStart + _elevatorVector).Z;
                }

            }
            else
            {
                originalRise = (originalSlopeSegment.Segment.PointAtEnd + _elevatorVector).Z - originalSlopeSegment.Segment.PointAtStart.Z;
            }

            originalSlopes[_affectedSegmentIndices[0]] = originalRise / originalRun;

            // The second segment shares the node from the other side, so the offset is normally
            // taken off its start height; on a closed curve with the start or middle flag set the
            // node is its end and the offset is added there.
            if (_affectedSegmentIndices.Length > 1)
            {
                SlopeSegment nextSlopeSegment = _originalSlopeSegments[_affectedSegmentIndices[1]];
                double nextOriginalRun = _originalSlopeSegments[_affectedSegmentIndices[1]].GetSegmentRun();
                double nextOriginalRise = 0;

                if (_currentCurve.IsClosed && (isModifiedHoveredSegmentStartPoint | isModifiedHoveredSegmentMiddle))
                {
                    // Add
                    nextOriginalRise = (nextSlopeSegment.Segment.PointAtEnd + _elevatorVector).Z - nextSlopeSegment.Segment.PointAtStart.Z;
                }
                else
                {
                    //Subtract
                    nextOriginalRise = nextSlopeSegment.Segment.PointAtEnd.Z - (nextSlopeSegment.Segment.PointAtStart + _elevatorVector).Z;
                }

                originalSlopes[_affectedSegmentIndices[1]] = nextOriginalRise / nextOriginalRun;
            }

            _featureBase.CurveMatrices.OnDynamicUpdateSlopeSegments(duplicateCurve, originalDomains, originalSlopes, true);
            MatchSlopeSegmentsProperties();
            _featureBase.Boundary?.UpdateBoundary();
        }

        /// <summary>
        /// Carries the Hovered and Affected flags from the copies onto the freshly built modified
        /// segments so highlighting survives each frame; reads the modified array at every index of
        /// the copies.
        /// </summary>
        void MatchSlopeSegmentsProperties()
        {
            for (int i = 0; i < _originalSlopeSegments.Length; i++)
            {
                _featureBase.CurveMatrices.SlopeSegmentsModified[i].Hovered = _originalSlopeSegments[i].Hovered;
                _featureBase.CurveMatrices.SlopeSegmentsModified[i].Affected = _originalSlopeSegments[i].Affected;
            }
        }

        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            base.OnDynamicDraw(e);
            e.Display.DrawPoint(_cursorPoint, PointStyle.RoundSimple, 2, Runtime.Presets.Colors.CurveSegmentHighlight);
            // Dotted line from the mouse-down point to the projected cursor, plus a second one to
            // the snapped point when a snap is active.
            Line ray = new(WelrolorCurveMouseInteractions.MouseDownPoint, Runtime.WelrolorEditMode.CursorPoint);
            e.Display.DrawDottedLine(ray, System.Drawing.Color.Black);
            if (e.Source.OsnapEventType != OsnapModes.None)
            {
                Line cursorLine = new(Runtime.WelrolorEditMode.CursorPoint, e.CurrentPoint);
                e.Display.DrawDottedLine(cursorLine, System.Drawing.Color.Black);
            }
            e.Display.DrawPoint(e.CurrentPoint, PointStyle.RoundSimple, 2, Runtime.Presets.Colors.CursorColor);
        }

        internal override bool Initiate(EventHandler<CustomUndoEventArgs> undo)
        {
            bool commandResult = true;

            _featureBase = (FeatureBase)WelrolorCurveMouseInteractions.CurveHovered.Binding;

            _originalCurve = _featureBase.CurveMatrices.MasterCurve.DuplicateCurve();
            _originalCurve.Domain = new Interval(0, 1);
            _currentCurve = _featureBase.CustomCurve.CurveGeometry.DuplicateCurve();
            _currentCurve.Domain = new Interval(0, 1);

            // Copies are made through the copy constructor before UpdateSlopeSegments, so
            // cancelling restores the segments as they were before the click.
            _originalSlopeSegments = _featureBase.CurveMatrices.SlopeSegments.Select(segment => new SlopeSegment(segment)).ToArray();
            _featureBase.CurveMatrices.UpdateSlopeSegments(_featureBase.CustomCurve.CurveGeometry);
            _elevatorPlane = new Plane(WelrolorCurveMouseInteractions.MouseDownPoint, Runtime.WelrolorEditMode.CursorPlane.Normal, RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.CameraX);
            _affectedSegmentIndices = _featureBase.CurveMatrices.SlopeSegments.Select((segment, index) => segment.Affected ? index : -1).Where(index => index >= 0).ToArray();
            IEnumerable<int> hoveredSegmentIndex = _featureBase.CurveMatrices.SlopeSegments.Select((segment, index) => segment.Hovered ? index : -1).Where(index => index >= 0);

            _hoveredSegmentIndex = hoveredSegmentIndex.Any() ? hoveredSegmentIndex.First() : -1;

            // With nothing Affected but segment 0 hovered, a one-element array holds index 0, so
            // segment 0 is the one re-sloped.
            if (_affectedSegmentIndices.Length == 0 && _hoveredSegmentIndex == 0)
            {
                _affectedSegmentIndices = new int[1];
            }

            _isStartPointHoveredIfOnlyOneSegment = (WelrolorCurveMouseInteractions.MouseDownPoint.DistanceToSquared(_currentCurve.PointAtStart) < .0001);

            // Get blocks and runs the drag and draw overrides until the user picks or cancels.
            GetResult res = Get(true);
            if (res == GetResult.Point)
            {
                #region Command History
                BeginUndoRecord(undo);
                if (_featureBase.ModifiedCurve != null)
                {
                    _featureBase.CustomCurve.UpdateCurveGeometry(_featureBase.ModifiedCurve);
                    if (_featureBase.CurveMatrices?.SlopeSegmentsModified != null)
                    {
                        // The new array holds the same modified segment objects, not copies of
                        // them.
                        _featureBase.CurveMatrices.SlopeSegments = _featureBase.CurveMatrices.SlopeSegmentsModified.Select(segment => segment).ToArray();
                    }

                    // When the curve start moved, the display Greville rows are cloned into the
                    // original matrix and the master curve is rebuilt from them.
                    if (_isFirstSegmentTransformed)
                    {
                        _featureBase.CurveMatrices.GrevilleMatrixOriginal = _featureBase.CurveMatrices.GrevilleMatrixOriginalDisplay.Select(row => row.Clone() as Point3d[]).ToArray();
                        _featureBase.CurveMatrices.UpdateMasterCurve();
                    }

                    if (_featureBase.ModifiedCurve != null && _featureBase.Boundary != null)
                    {
                        _featureBase.Boundary.UpdateBoundary();
                    }
                }
                Sketching.CheckIfCurveAndMasterCurveIsClosed(_featureBase);
                #endregion End of Command History
            }
            else if (res == GetResult.Cancel)
            {
                Cancel();
                commandResult = false;
            }
            // Modified state is cleared after both a pick and a cancel, then Finish leaves edit
            // mode.
            _featureBase.ModifiedCurve = null;
            _featureBase.CurveMatrices.SlopeSegmentsModified = null;
            Finish();
            return commandResult;
        }

        /// <summary>
        /// Restores the copied segments, clears the modified curve and segments, and refreshes
        /// boundary and display before the base cancel.
        /// </summary>
        internal override void Cancel()
        {
            _featureBase.ModifiedCurve = null;
            _featureBase.CurveMatrices.SlopeSegments = _originalSlopeSegments;
            _featureBase.Boundary?.UpdateBoundary();
            _featureBase.CurveMatrices.SlopeSegmentsModified = null;
            _featureBase.CurveMatrices.ReloadDisplay();
            base.Cancel();
        }

        /// <summary>
        /// Resets the feature's text box and leaves edit mode; snap detection is not changed here.
        /// </summary>
        public override void Finish()
        {
            base.Finish();
            _featureBase.ResetTextBox();
            Runtime.WelrolorEditMode.Disable();
        }
    }
}
