/*
 * Runs a planar drag of a hovered curve control point, of a segment between two control points, or
 * of the whole curve, and keeps the curve's slope segments consistent while dragging. Initiate
 * snapshots the curve matrices, memorizes slope parameters and runs the point getter. During the
 * getter, OnDragging snaps the cursor, and OnDynamicDraw applies constraints and then calls
 * UpdateGeometry whenever the cursor result changes. Key handlers share state with these paths
 * through fields: Ctrl down and up enter and leave a vertical elevator mode, Shift sets ortho, and
 * Tab toggles a line constraint. Holding a Near snap or a Midpoint, End or Intersection snap for
 * 400 ms arms extend or two-sides extend, which Init_Snapping uses to project the cursor. On a
 * picked point the edit is committed, and on cancel the snapshot is restored.
 */
using _Rhino = Rhino;
using Rhino.ApplicationSettings;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using static Welrolor.WelrolorCurveMouseInteractions;

namespace Welrolor
{
    /// <summary>
    /// A drag mode built on Dragging; its behaviour during one Initiate call depends on the flags
    /// and snapshots held in the fields below.
    /// </summary>
    class PlanarMode : Dragging
    {
        //
        private CursorArrows _cursorArrow;
        /// <summary>
        /// Snapped cursor position, written by OnDragging and adjusted by Init_Snapping; comparing
        /// it with cursorPoint_o decides whether geometry is rebuilt.
        /// </summary>
        private Point3d _cursorPoint;
        /// <summary>
        /// Curve geometry captured in Initiate; whole-curve previews duplicate and translate it
        /// every frame, so translations never accumulate.
        /// </summary>
        private Curve _curveCurrent;

        /// <summary>
        /// Copy of the matrices taken in Initiate; it is the base for planar drag deltas until the
        /// first elevation, and it is restored on cancel.
        /// </summary>
        private CurveMatrices _temporaryCurveMatricesOriginal;
        /// <summary>
        /// Copy of the matrices taken on each Ctrl down and Ctrl up; ElevatorMode offsets from it
        /// every frame, and planar drags use it once _elevator_triggered is set.
        /// </summary>
        private CurveMatrices _curveMatricesOriginalAfterElevator;

        //
        private Plane _elevatorPlane;

        //
        private bool _constraint = false;
        /// <summary>
        /// Unit direction from MouseDownPoint to the cursor at the moment Tab was pressed;
        /// Init_Snapping projects cursor motion onto it.
        /// </summary>
        private Vector3d _constraintLine;

        //
        private bool elevator = false;

        /// <summary>
        /// Key points recorded at each Ctrl down and Ctrl up, so one press-release cycle adds two
        /// points; _elevatorPointCount is the index of the point the current Ctrl down adds (0,
        /// then 2, then 4).
        /// </summary>
        private List<Point3d> _elevatorLineFromPoints = new List<Point3d>();
        private int _elevatorPointCount = 0;

        /// <summary>
        /// Slope segment indices on each side of the hovered points, set by
        /// SplitSlopeSegmentWithinCPSegment; a negative value is treated as no segment on that
        /// side.
        /// </summary>
        private int _slopesegmentPrevious = 0;
        private int _slopesegmentNext = 0;

        /// <summary>
        /// Anchors read on Ctrl down: the start of the previous slope segment and the end of the
        /// next one. They stay fixed while ElevatorMode recomputes neighbour slopes.
        /// </summary>
        private Point3d _previous_EP = Point3d.Origin;
        private Point3d _next_EP = Point3d.Origin;

        /// <summary>
        /// End point of the next slope segment, captured only when there is no previous segment;
        /// ElevatorMode uses it in place of _next_EP in that case.
        /// </summary>
        private Point3d _firstSegmentNextPoint = Point3d.Origin;

        //
        private bool _ortho = false;

        //
        private bool _extend = false;
        /// <summary>
        /// Extend direction (unit tangent) and origin on the curve that was held under a Near snap;
        /// set by TriggerExtend.
        /// </summary>
        private Vector3d _extendLine;
        private Point3d _extend_from = new Point3d();

        //
        private bool _twosides_extend = false;
        /// <summary>
        /// Two-sides extend direction and origin, set by TriggerTwoSidesExtend from the curve under
        /// a Midpoint, End or Intersection snap.
        /// </summary>
        private Vector3d _twosidesExtendLine;
        private Point3d _twosidesExtendFrom = new Point3d();

        //

        private Curve _curveNearSnappedNow = null;

        //
        private Curve _curvePointSnappedNow = null;

        /// <summary>
        /// Per-segment start parameters and rises from MemorizeSegmentSetSlopeParam; they are fed
        /// back into UpdateSlopeSegmentsDomains and UpdateSlopeSegmentsSlope so segment boundaries
        /// and rises follow the dragged points.
        /// </summary>
        private List<double> _t0sOnAllSlopeSegments;
        private List<double> _riseOnAllSlopeSegments;
        /// <summary>
        /// Bounding box of the modified curve, reported in OnCalculateBoundingBox so the dynamic
        /// preview is included in the view's bounds.
        /// </summary>
        private BoundingBox _boundingBox;

        /// <summary>
        /// Set on the first ElevatorMode call; after that the slope split is not repeated, and
        /// drags start from the after-elevator snapshot.
        /// </summary>
        private bool _elevator_triggered = false;

        //
        internal PlanarMode()
        {
            SetCommandPrompt(ShapeStrings.Dragging);

            base.PermitElevatorMode(0);
            base.PermitConstraintOptions(true);
            base.EnableCurveSnapPerpBar(true, true);


            // Seeds the local cursor with the shared edit-mode cursor so the first comparison in
            // OnDynamicDraw starts from the current position.
            _cursorPoint = Runtime.WelrolorEditMode.CursorPoint;

            Runtime.WelrolorEditMode.CursorArrow = _cursorArrow = CursorArrows.OneSide;



            // Subscribes the modifier-key handlers; Finish removes them again.
            Init_ModifierKeys();
        }

        /// <summary>
        /// Each handler is removed before it is added, so constructing or reinitialising the same
        /// instance never attaches a handler twice.
        /// </summary>
        private void Init_ModifierKeys()
        {
            UI.Events.TabDown -= this.Events_TabDown;
            UI.Events.TabDown += this.Events_TabDown;

            UI.Events.ShiftKeyDown -= this.Events_ShiftKeyDown;
            UI.Events.ShiftKeyDown += this.Events_ShiftKeyDown;

            UI.Events.ShiftKeyUp -= this.Events_ShiftKeyUp;
            UI.Events.ShiftKeyUp += this.Events_ShiftKeyUp;

            UI.Events.CtrlKeyDown -= this.Events_CtrlKeyDown;
            UI.Events.CtrlKeyDown += this.Events_CtrlKeyDown;

            UI.Events.CtrlKeyUp -= this.Events_CtrlKeyUp;
            UI.Events.CtrlKeyUp += this.Events_CtrlKeyUp;
        }

        /// <summary>
        /// Leaves elevator mode. If no drag is running, the mode is finished instead, which also
        /// unsubscribes every key handler.
        /// </summary>
        private void Events_CtrlKeyUp(object sender, int key)
        {
            if (!Runtime.WelrolorEditMode.Dragging)
            {
                Finish();
                return;
            }

            elevator = false;
            _elevatorLineFromPoints.Add(Runtime.WelrolorEditMode.CursorPoint);
            // Moves the index past the down point and the up point just recorded, so the next Ctrl
            // down's point lands at this index and the repeat guard in Events_CtrlKeyDown works
            // again.
            _elevatorPointCount += 2;
            // For control-point and segment drags, the drag reference moves to the release point,
            // so later planar deltas start from the elevated position. Whole-curve drags keep the
            // original reference because their translation is measured from it.
            if (Runtime.WelrolorEditMode.HoverLocation != HoverLocations.WholeCurve)
            {
                WelrolorCurveMouseInteractions.MouseDownPoint = Runtime.WelrolorEditMode.CursorPoint;
            }


            Runtime.WelrolorEditMode.CursorArrow = _cursorArrow = CursorArrows.OneSide;
            Runtime.WelrolorEditMode.InvalidateCursorCache();




            //We finished elevating, so lets update the matrix at SlopeSegmentsModified.


            if (_featureBase.CurveMatrices.SlopeSegmentsModified != null)
            {
                // Commits the elevated slopes by copying each modified segment into SlopeSegments,
                // then clears the modified array so ElevatorMode's read falls back to the
                // committed one.
                _featureBase.CurveMatrices.SlopeSegments = _featureBase.CurveMatrices.SlopeSegmentsModified.Select(x => new SlopeSegment(x)).ToArray();
            }
            _featureBase.CurveMatrices.SlopeSegmentsModified = null;

            // Re-memorizes parameters and rises so subsequent planar drags keep the slopes set
            // while elevating.
            Sketching.MemorizeSegmentSetSlopeParam(_featureBase.CurveMatrices, out _t0sOnAllSlopeSegments, out _riseOnAllSlopeSegments);


            _featureBase.CurveMatrices.ReloadDisplay();



            // Snapshot of the elevated state; GetCurrentCursorPoint and UpdateCurveSegment add
            // their plan deltas to it from now on.
            _curveMatricesOriginalAfterElevator = new CurveMatrices(_featureBase.CurveMatrices);

            _featureBase.CurveMatrices.ClearCach();
        }//CtrlKeyUp

        /// <summary>
        /// Enters elevator mode, where OnDragging constrains the cursor to a vertical plane and
        /// UpdateGeometry calls ElevatorMode.
        /// </summary>
        private void Events_CtrlKeyDown(object sender, int key)
        {
            if (!Runtime.WelrolorEditMode.Dragging)
            {
                Finish();
                return;
            }

            // Key repeat sends further down events before the up. After the first down the list
            // already holds one more point than the index, so repeats return here.
            if (_elevatorLineFromPoints.Count > _elevatorPointCount)
            {
                return;
            }



            elevator = true;
            _elevatorLineFromPoints.Add(Runtime.WelrolorEditMode.CursorPoint);
            Runtime.WelrolorEditMode.CursorArrow = CursorArrows.Vertical;


            // The hovered region is split into its own slope segments only on the first elevation
            // of a drag, because later elevations reuse that split.
            if (!_elevator_triggered)
            {
                SplitSlopeSegmentWithinCPSegment();
            }


            //Let's Read them
            if (_slopesegmentNext > 0 && _featureBase.CurveMatrices.SlopeSegments[_slopesegmentNext].Segment != null)
            {
                _next_EP = _featureBase.CurveMatrices.SlopeSegments[_slopesegmentNext].Segment.PointAtEnd;
            }

            if (_slopesegmentPrevious >= 0 && _featureBase.CurveMatrices.SlopeSegments[_slopesegmentPrevious].Segment != null)
            {
                _previous_EP = _featureBase.CurveMatrices.SlopeSegments[_slopesegmentPrevious].Segment.PointAtStart;
            }


            // Snapshot before elevating; ElevatorMode applies each frame's offset to this state
            // rather than to the previous frame, so offsets do not stack.
            _curveMatricesOriginalAfterElevator = new CurveMatrices(_featureBase.CurveMatrices);
        }//CtrlKeyDown

        private void Events_ShiftKeyUp(object sender, int key)
        {
            _ortho = false;
        }

        private void Events_ShiftKeyDown(object sender, int key)
        {
            _ortho = true;
        }

        /// <summary>
        /// Tab toggles the line constraint only when neither extend mode is armed; otherwise it
        /// clears all three constraint flags. The direction is recaptured in both cases.
        /// </summary>
        private void Events_TabDown(object sender, int key)
        {
            if (_extend == false && _twosides_extend == false)
            {
                _constraint = !_constraint;
            }
            else
            {
                _constraint = false;
                _extend = false;
                _twosides_extend = false;
            }

            _constraintLine = Runtime.WelrolorEditMode.CursorPoint - WelrolorCurveMouseInteractions.MouseDownPoint;
            _constraintLine.Unitize();

            Runtime.WelrolorEditMode.CursorArrow = _cursorArrow;
        }

        /// <summary>
        /// Snaps the cursor for the current frame: against a vertical plane in elevator mode,
        /// otherwise against the cursor plane, where held snaps may arm an extend.
        /// </summary>
        protected override void OnDragging(GetPointMouseEventArgs e)
        {
            if (elevator)
            {
                // Clamps the index so a recorded key point is always read, even if the list is
                // shorter than the index expects.
                if (_elevatorPointCount >= _elevatorLineFromPoints.Count)
                {
                    _elevatorPointCount = _elevatorLineFromPoints.Count - 1;
                }

                Point3d keypoint = _elevatorLineFromPoints[_elevatorPointCount];

                // Plane through the key point whose X axis is the cursor-plane normal and whose Y
                // axis is the camera's X axis, so the cursor can move vertically while facing the
                // view.
                _elevatorPlane = new Plane(
                    keypoint,
                    Runtime.WelrolorEditMode.CursorPlane.Normal,
                    _Rhino::RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.CameraX);

                base.ClearConstraints();
                base.ConstrainToVirtualCPlaneIntersection(_elevatorPlane);

                e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out Line ln);
                Intersection.LinePlane(ln, _elevatorPlane, out double p);
                Point3d drawpoint = ln.PointAt(p);

                Vector3d rayFromkeypoint_to_drawpoint = drawpoint - keypoint;
                Vector3d XrayProjection = rayFromkeypoint_to_drawpoint * _elevatorPlane.XAxis * _elevatorPlane.XAxis;

                //
                _cursorPoint = SnapAndAvoidGhost(_elevatorPlane, e);

                //z_only
                if (Osnap_triggered == true)
                {
                    // When an object snap fires, only its height is copied to the shared cursor,
                    // so snapping sets elevation without moving the point in plan.
                    Runtime.WelrolorEditMode.CursorPoint.Z = _cursorPoint.Z;
                }
            }
            else
            {
                // Restores the one-side arrow after leaving elevator mode, invalidating the cached
                // cursor only when it actually changed.
                if (Runtime.WelrolorEditMode.CursorArrow != CursorArrows.OneSide)
                {
                    Runtime.WelrolorEditMode.CursorArrow = _cursorArrow = CursorArrows.OneSide;
                    Runtime.WelrolorEditMode.InvalidateCursorCache();
                }

                //
                base.ConstrainToVirtualCPlaneIntersection(Runtime.WelrolorEditMode.CursorPlane);
                // Planar snap on the cursor plane; Init_Snapping may then project this result onto
                // an active constraint.
                _cursorPoint = SnapAndAvoidGhost(Runtime.WelrolorEditMode.CursorPlane, e);

                //EXTEND
                if (Osnap_triggered == true && _extend == false && e.Source.OsnapEventType == OsnapModes.Near && elevator == false)
                {
                    // Records the curve under the Near snap and starts a delayed check.
                    // TriggerExtend arms only if this field still refers to the same curve 400 ms
                    // later; the else branch nulls it so a pending check fails.
                    _curveNearSnappedNow = e.Source.PointOnCurve(out double t);

                    Task.Run(async () => await TriggerExtend(_curveNearSnappedNow, t));
                }
                else { _curveNearSnappedNow = null; }






                //TWO SIDES EXTEND
                if (Osnap_triggered == true && ((e.Source.OsnapEventType == OsnapModes.Midpoint) || (e.Source.OsnapEventType == OsnapModes.End) || (e.Source.OsnapEventType == OsnapModes.Intersection)) && elevator == false)
                {
                    // Same dwell scheme for two-sides extend, driven by Midpoint, End and
                    // Intersection snaps.
                    _curvePointSnappedNow = e.Source.PointOnCurve(out double t);

                    Task.Run(async () => await TriggerTwoSidesExtend(_curvePointSnappedNow, t));

                }
                else { _curvePointSnappedNow = null; }

            }
        }//On_Dragging

        /// <summary>
        /// Extends the view's bounding box with the preview curve's box computed in
        /// UpdateSlopeAndDisplay.
        /// </summary>
        protected override void OnCalculateBoundingBox(object sender, CalculateBoundingBoxEventArgs e)
        {
            e.IncludeBoundingBox(_boundingBox);
        }//OnCalculateBoundingBox

        /// <summary>
        /// Arms extend after a 400 ms dwell. It does nothing if a Tab, extend or two-sides
        /// constraint is already on, or if the snapped curve changed or cleared during the wait.
        /// Direction is the unit tangent at t and origin is the point at t.
        /// </summary>
        public async Task TriggerExtend(Curve curveHovered, double t)
        {
            if (AreConstraintsActive())
            {
                return;
            }

            // The continuation after the delay may run off the UI thread, which is why the redraw
            // below is marshalled with InvokeOnUiThread.
            await Task.Delay(400);
            if (_curveNearSnappedNow == curveHovered && _curveNearSnappedNow != null)
            {
                _extendLine = curveHovered.TangentAt(t);
                _extend_from = curveHovered.PointAt(t);
                _extendLine.Unitize();

                _extend = true;

                _Rhino::RhinoApp.InvokeOnUiThread(new Action(() => _Rhino::RhinoDoc.ActiveDoc.Views.ActiveView.Redraw()));
            }
        }//TriggerExtend

        /// <summary>
        /// Arms two-sides extend after the same 400 ms dwell and the same checks as TriggerExtend,
        /// taking the tangent and point at the snapped parameter.
        /// </summary>
        public async Task TriggerTwoSidesExtend(Curve curveHovered, double t)
        {
            if (AreConstraintsActive())
            {
                return;
            }

            await Task.Delay(400);
            if (_curvePointSnappedNow == curveHovered && _curvePointSnappedNow != null)
            {
                _twosides_extend = true;

                _twosidesExtendLine = curveHovered.TangentAt(t);
                _twosidesExtendFrom = curveHovered.PointAt(t);
                _twosidesExtendLine.Unitize();

                _Rhino::RhinoDoc.ActiveDoc.Views.ActiveView.Redraw();
            }
        }//TriggerTwoSidesExtend

        /// <summary>
        /// True when the Tab constraint or either extend is on. Shift ortho is not counted, so an
        /// extend can still arm while Shift is held.
        /// </summary>
        private bool AreConstraintsActive()
        {
            return _constraint || _extend || _twosides_extend;
        }

        /// <summary>
        /// Raises or lowers the hovered points each frame. It takes only the Z difference between
        /// the cursor and the last key point and adds it to the points from the after-elevator
        /// snapshot, then recomputes the slopes of the neighbouring segments. Example: key Z 10 and
        /// cursor Z 13.5 give an offset of (0,0,3.5), so a hovered point at Z 12 goes to 15.5.
        /// </summary>
        private void ElevatorMode()
        {
            _elevator_triggered = true;
            bool segModeAtOnePoint = _featureBase.CurveMatrices.HoveredAddress.Length == 1;
            Vector3d elevatorOffset = _cursorPoint - _elevatorLineFromPoints.Last();
            // Discards X and Y so elevator mode changes height only.
            elevatorOffset = new Vector3d(0, 0, elevatorOffset.Z);








            var parin = new double[0];





            var matrix = _curveMatricesOriginalAfterElevator.GrevilleMatrixOriginalDisplay;
            int rowFirstpoint = _featureBase.CurveMatrices.HoveredAddress[0][0];
            int colFirstpoint = _featureBase.CurveMatrices.HoveredAddress[0][1];
            // Both points start as the first hovered point. In single-point mode
            // pointToCalulateDomain keeps that value, so the next-segment slope is measured from
            // the moved point.
            Point3d movePoint = matrix[rowFirstpoint][colFirstpoint] + elevatorOffset;
            Point3d pointToCalulateDomain = matrix[rowFirstpoint][colFirstpoint] + elevatorOffset;

            //
            Sketching.FindDisplayPointOnCurve(_featureBase.CurveMatrices.MasterCurve,
                new Point3d[] { movePoint },
                out Point3d[] uniqueP, out parin);

            // Segment mode: the second hovered address supplies the second moved point.
            if (segModeAtOnePoint == false)
            {
                int rowSecondpoint = _featureBase.CurveMatrices.HoveredAddress[1][0];
                int colSecondpoint = _featureBase.CurveMatrices.HoveredAddress[1][1];
                pointToCalulateDomain = matrix[rowSecondpoint][colSecondpoint] + elevatorOffset;

                //
                Sketching.FindDisplayPointOnCurve(_featureBase.CurveMatrices.MasterCurve,
                    new Point3d[] { movePoint, pointToCalulateDomain },
                    out uniqueP, out parin);


                // The master matrix is rewritten here only when there is a next segment and no
                // previous one. In that case the master curve is rebuilt and the segments before
                // the next index are translated by the same offset.
                if (_slopesegmentNext >= 0 && _slopesegmentPrevious < 0)
                {
                    var _masterDisMatrix = _featureBase.CurveMatrices.GrevilleMatrixOriginal;
                    Sketching.ReplacePointInMatrix(ref _masterDisMatrix, rowFirstpoint, colFirstpoint, movePoint);
                    Sketching.ReplacePointInMatrix(ref _masterDisMatrix, rowSecondpoint, colSecondpoint, pointToCalulateDomain);

                    _featureBase.CurveMatrices.GrevilleMatrixOriginal = _masterDisMatrix;
                    _featureBase.CurveMatrices.UpdateMasterCurve();

                    //after updated. we need to transform the segments afterward
                    for (int i = 0; i < _slopesegmentNext; i++)
                    {
                        Rhino.Geometry.Transform moveBylastpointOffset = Rhino.Geometry.Transform.Translation(elevatorOffset);
                        // Each leading segment is taken from the after-elevator snapshot and
                        // duplicated before translating, so the snapshot is left unchanged and
                        // frames do not accumulate.
                        Curve tempcrv = _curveMatricesOriginalAfterElevator.SlopeSegments[i].Segment.DuplicateCurve();
                        tempcrv.Transform(moveBylastpointOffset);

                        _featureBase.CurveMatrices.SlopeSegments[i].Segment = tempcrv;
                    }
                }

                // Shows the cursor at the last key point raised by the offset, keeping it on the
                // vertical elevator line.
                Runtime.WelrolorEditMode.CursorPoint = _elevatorLineFromPoints.Last() + elevatorOffset;
            }
            else
            {
                if (_slopesegmentNext >= 0 && _slopesegmentPrevious < 0)
                {
                    var _masterDisMatrix = _featureBase.CurveMatrices.GrevilleMatrixOriginal;
                    Sketching.ReplacePointInMatrix(ref _masterDisMatrix, rowFirstpoint, colFirstpoint, movePoint);

                    _featureBase.CurveMatrices.GrevilleMatrixOriginal = _masterDisMatrix;
                    _featureBase.CurveMatrices.UpdateMasterCurve();
                }

                // Single-point mode places the cursor on the hovered point's display position.
                Runtime.WelrolorEditMode.CursorPoint = _featureBase.CurveMatrices.GrevilleMatrixOriginalDisplay[rowFirstpoint][colFirstpoint];
            }

            // Prefers the modified segments when present, so slopes are rewritten on the array
            // that already carries the elevation.
            var segments = _featureBase.CurveMatrices.SlopeSegmentsModified != null ? _featureBase.CurveMatrices.SlopeSegmentsModified : _featureBase.CurveMatrices.SlopeSegments;

            // Domains are kept as they are; only the previous and next entries of the slope array
            // are replaced below.
            var slopes = segments.Select(x => x.Slope).ToArray();
            var domains = segments.Select(x => x.DomainAtParentCurve).ToArray();


            if (_slopesegmentPrevious >= 0)
            {
                Point3d sp = _previous_EP;
                Point3d ep = movePoint;
                double run = segments[_slopesegmentPrevious].GetSegmentRun();

                // Slope is rise over run. Example: previous start Z 10, moved point Z 15.5 and run
                // 50 give 5.5 / 50 = 0.11.
                double slope = (ep.Z - sp.Z) / run;
                slopes[_slopesegmentPrevious] = slope;
            }

            if (_slopesegmentNext >= 0)
            {
                Point3d sp = pointToCalulateDomain;
                Point3d ep = _next_EP;
                double run = segments[_slopesegmentNext].GetSegmentRun();

                // With no previous segment the rise is measured to _firstSegmentNextPoint captured
                // at split time; otherwise it is measured to _next_EP read on Ctrl down.
                double slope = ((_slopesegmentPrevious < 0) ? (_firstSegmentNextPoint.Z - sp.Z) : ep.Z - sp.Z) / run;
                slopes[_slopesegmentNext] = slope;
            }

            //
            _featureBase.CurveMatrices.OnDynamicUpdateSlopeSegments(_featureBase.CurveMatrices.MasterCurve, domains, slopes, true);

            // Refreshes the display after OnDynamicUpdateSlopeSegments has applied the new slopes.
            _featureBase.CurveMatrices.ReloadDisplay();
        }//elevator

        private void MatchSlopeSegmentsProperties()
        {
        }//MatchSlopeSegmentsProperties
        /// <summary>
        /// Moves the hovered control point by the plan-only drag delta from the appropriate
        /// snapshot and also writes it to the shared cursor. Example: mouse-down (0,0,5) and cursor
        /// (3,4,8) give delta (3,4,0), so a hovered point (10,10,2) becomes (13,14,2).
        /// </summary>
        Point3d GetCurrentCursorPoint()
        {
            //

            Vector3d mouseDragDelta = _cursorPoint - WelrolorCurveMouseInteractions.MouseDownPoint;
            // Zeroing Z means planar drags never change height; height changes only through
            // elevator mode.
            mouseDragDelta.Z = 0;

            int row = _featureBase.CurveMatrices.HoveredAddress[0][0];
            int col = _featureBase.CurveMatrices.HoveredAddress[0][1];
            // After an elevation the base is the elevated snapshot, so the raised height is kept
            // while dragging in plan.
            Point3d tempPoint = _elevator_triggered ? _curveMatricesOriginalAfterElevator.GrevilleMatrixOriginalDisplay[row][col] + mouseDragDelta : _temporaryCurveMatricesOriginal.GrevilleMatrixOriginalDisplay[row][col] + mouseDragDelta;


            Runtime.WelrolorEditMode.CursorPoint = tempPoint;

            return tempPoint;
        }

        /// <summary>
        /// Chooses how a new cursor result reshapes the curve. Whole-curve drags return early and
        /// skip slope updating. Elevator mode takes precedence over control-point and segment
        /// edits, and segment edits need two hovered addresses. UpdateSlopeAndDisplay runs for
        /// every non-whole-curve case, even when no branch above matched.
        /// </summary>
        private void UpdateGeometry()
        {
            HoverLocations hoverLocation = Runtime.WelrolorEditMode.HoverLocation;
            if (hoverLocation == HoverLocations.WholeCurve)
            {
                UpdateWholeCurve();
                return;
            }

            if (elevator)
            {
                ElevatorMode();
            }
            else if (hoverLocation == HoverLocations.CurveControlPoint)
            {
                UpdateControlPoint();
            }
            else if (hoverLocation == HoverLocations.CurveSegment && _featureBase.CurveMatrices.HoveredAddress.Length > 1)
            {
                UpdateCurveSegment();
            }

            UpdateSlopeAndDisplay();
        }//UpdateGeometry

        /// <summary>
        /// Previews a whole-curve move by translating a fresh duplicate of the captured curve by
        /// cursor minus mouse-down, then refreshes hover data and the boundary.
        /// </summary>
        private void UpdateWholeCurve()
        {
            Transform moveByDelta = Transform.Translation(Runtime.WelrolorEditMode.CursorPoint - WelrolorCurveMouseInteractions.MouseDownPoint);

            Point3d[][] movedMatrix = _temporaryCurveMatricesOriginal.GrevilleMatrixOriginal.Select(x => x.Clone() as Point3d[]).ToArray();
            TransformMatrix(movedMatrix, moveByDelta);
            _featureBase.CurveMatrices.ReloadDisplay();

            // Duplicating _curveCurrent each frame keeps the translation absolute rather than
            // cumulative.
            Curve movedCurve = _curveCurrent.DuplicateCurve();
            movedCurve.Transform(moveByDelta);
            _featureBase.ModifiedCurve = movedCurve;

            _featureBase.CurveMatrices.ReloadDisplay();

            //
            WelrolorCurveMouseInteractions.HoverToCPSegment(_featureBase.CurveMatrices);
            // Records the handled cursor so OnDynamicDraw skips rebuilding until the cursor moves
            // again.
            cursorPoint_o = _cursorPoint;

            _featureBase.Boundary?.UpdateBoundary();
            Runtime.WelrolorEditMode.CursorPoint = _cursorPoint;
        }//UpdateWholeCurve

        /// <summary>
        /// Transforms each point in place. Calling Transform on an array element mutates the stored
        /// struct, not a copy.
        /// </summary>
        void TransformMatrix(Point3d[][] matrix, Transform transform)
        {
            for (int row = 0; row < matrix.Length; row++)
            {
                for (int col = 0; col < matrix[row].Length; col++)
                {
                    matrix[row][col].Transform(transform);
                }
            }
        }

        /// <summary>
        /// Writes the single moved point into the matrix, then re-applies the memorized segment
        /// start parameters so slope-segment boundaries follow the new curve.
        /// </summary>
        private void UpdateControlPoint()
        {
            _featureBase.CurveMatrices.UpdateMatrix(
                 _featureBase.CurveMatrices.HoveredAddress,
                new Point3d[] { GetCurrentCursorPoint() });

            _featureBase.CurveMatrices.UpdateSlopeSegmentsDomains(_t0sOnAllSlopeSegments);

        }//UpdateControlPoint


        /// <summary>
        /// Moves both end points of the hovered segment by the same plan delta from the snapshot.
        /// Both points therefore keep their heights and their relative position.
        /// </summary>
        private void UpdateCurveSegment()
        {
            //How it works is by getting the Cp at the target prompt, moving it to the destination point
            //while we have a reference to the ColumnMatrix1andMatrix2 for which Curve Greville holds. in this case we want to update both the 2 points in the matrix



            Vector3d mouseDragDelta = _cursorPoint - WelrolorCurveMouseInteractions.MouseDownPoint;
            mouseDragDelta.Z = 0;

            int[][] _segModeColumnMatrix1andMatrix2andLoop = _featureBase.CurveMatrices.HoveredAddress;

            int rowFirstpoint = _segModeColumnMatrix1andMatrix2andLoop[0][0];
            int colFirstpoint = _segModeColumnMatrix1andMatrix2andLoop[0][1];
            int rowSecondpoint = _segModeColumnMatrix1andMatrix2andLoop[1][0];
            int colSecondpoint = _segModeColumnMatrix1andMatrix2andLoop[1][1];



            Point3d[][] _matrix_Original =
                _elevator_triggered ? _curveMatricesOriginalAfterElevator.GrevilleMatrixOriginalDisplay :
                _temporaryCurveMatricesOriginal.GrevilleMatrixOriginalDisplay;
            Point3d movePoint = _matrix_Original[rowFirstpoint][colFirstpoint] + mouseDragDelta;
            Point3d pointToCalulateDomain = _matrix_Original[rowSecondpoint][colSecondpoint] + mouseDragDelta;


            _featureBase.CurveMatrices.UpdateMatrix(
                _segModeColumnMatrix1andMatrix2andLoop,
                new Point3d[] { movePoint, pointToCalulateDomain });

            //
            _featureBase.CurveMatrices.UpdateSlopeSegmentsDomains(_t0sOnAllSlopeSegments);

            // Shows the raw snapped cursor rather than a moved control point.
            Runtime.WelrolorEditMode.CursorPoint = _cursorPoint;

        }//UpdateCurveSegment

        /// <summary>
        /// Regenerates the preview after a change. Memorized rises are re-applied unless slope lock
        /// is active; closed master curves re-apply them even when slope lock is active. The
        /// display curve is then rebuilt, the slope segments are refit to it and the bounding box
        /// is recomputed.
        /// </summary>
        private void UpdateSlopeAndDisplay()
        {
            if (!Runtime.Presets.IsSlopeLocked.Active || _featureBase.CurveMatrices.MasterCurve.IsClosed)
            {
                _featureBase.CurveMatrices.UpdateSlopeSegmentsSlope(_riseOnAllSlopeSegments);
            }

            _featureBase.ModifiedCurve = _featureBase.CurveMatrices.CreateDisplayCurve();
            _featureBase.CurveMatrices.UpdateSlopeSegments(_featureBase.ModifiedCurve);
            // GetBoundingBox(false) gives the fast box, which is enough for the view's display
            // bounds.
            _boundingBox = _featureBase.ModifiedCurve.GetBoundingBox(false);

            _featureBase.CurveMatrices.ReloadDisplay();

            //
            WelrolorCurveMouseInteractions.HoverToCPSegment(_featureBase.CurveMatrices);
            // Records the handled cursor so the next frame rebuilds only on a new result.
            cursorPoint_o = _cursorPoint;

            _featureBase.Boundary?.UpdateBoundary();
        }// Finalizez

        //
        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            // Runs the base drawing, applies constraints to _cursorPoint and rebuilds geometry
            // only on a new result, then draws the cursor and guides.
            base.OnDynamicDraw(e);

            // Constraints run before UpdateGeometry, so geometry always uses the constrained
            // cursor.
            Init_Snapping(ref _cursorPoint, e);

            if (cursorPoint_o != _cursorPoint)// new result detected
            {
                UpdateGeometry();
            }

            e.Display.DrawPoint(_cursorPoint, PointStyle.Simple, 2, Runtime.Presets.Colors.CurveSegmentHighlight);

            // In elevator mode the recorded key points are drawn with a dotted polyline running
            // through them to the current cursor; otherwise a dotted rubber line runs from the
            // mouse-down point.
            if (_elevatorLineFromPoints.Count > 0)
            {
                var keys = new List<Point3d>();
                keys.AddRange(_elevatorLineFromPoints);
                keys.Add(Runtime.WelrolorEditMode.CursorPoint);

                e.Display.DrawPoints(_elevatorLineFromPoints, PointStyle.Simple, 2, Runtime.Presets.Colors.CurveSegmentHighlight);
                e.Display.DrawDottedPolyline(keys, Color.Black, false);
            }
            else
            {
                var linewrt = new Line(WelrolorCurveMouseInteractions.MouseDownPoint, Runtime.WelrolorEditMode.CursorPoint);
                e.Display.DrawDottedLine(linewrt, Color.Black);
            }
        }//OnDynamicDraw

        //Here is where we do choose how the experience will be for our operations
        private void Init_Snapping(ref Point3d cursorPoint, GetPointDrawEventArgs e)
        {
            // Starts as a default line and stays so when no constraint applies.
            Line constraintLine = new Line();
            // Elevator mode skips all planar constraints. The order of the branches sets
            // precedence: Tab line first, then two-sides extend, then extend, then ortho.
            if (elevator == false)
            {
                if (_constraint)
                {
                    // Projects the drag offset v onto the unit direction d as (v·d)d. Example: d
                    // (1,0,0) and offset (3,4,0) give (3,0,0).
                    var constraintPoint = (cursorPoint - WelrolorCurveMouseInteractions.MouseDownPoint) * _constraintLine * _constraintLine;

                    cursorPoint = WelrolorCurveMouseInteractions.MouseDownPoint + constraintPoint;
                    constraintLine = new Line(WelrolorCurveMouseInteractions.MouseDownPoint, constraintPoint);

                    // The white dotted line runs from the constrained point to the raw snap point,
                    // showing the snap being projected.
                    if (Osnap_triggered)
                    {
                        var sln = new Line(cursorPoint, e.CurrentPoint);
                        e.Display.DrawDottedLine(sln, Color.White);
                    }
                }
                else if (_twosides_extend)
                {
                    // Plan perpendicular to the snapped tangent, from the cross product with world
                    // Z.
                    var _twosidesExtendLine_normal = Vector3d.CrossProduct(_twosidesExtendLine, Vector3d.ZAxis);

                    var raysnap = e.CurrentPoint - _twosidesExtendFrom;
                    var Xextend = raysnap * _twosidesExtendLine * _twosidesExtendLine;
                    var Yextend = raysnap * _twosidesExtendLine_normal * _twosidesExtendLine_normal;

                    // Keeps whichever component is longer, so the cursor locks to the tangent line
                    // or to its perpendicular through the snap point. Example: tangent (1,0,0) and
                    // offset (2,5,0) give X (2,0,0) and Y (0,±5,0), so the perpendicular wins.
                    var widerOne = Xextend.SquareLength > Yextend.SquareLength ? Xextend : Yextend;
                    cursorPoint = _twosidesExtendFrom + widerOne;
                    var c = cursorPoint;
                    c -= 0.001 * _twosidesExtendLine_normal;
                    constraintLine = new Line(_twosidesExtendFrom, c - _twosidesExtendFrom);
                }
                else if (_extend)
                {
                    var raysnap = cursorPoint - _extend_from;
                    // When the cursor sits exactly on the extend origin, X is nudged by 0.001
                    // before the offset is recomputed.
                    if (cursorPoint == _extend_from)
                    {
                        cursorPoint.X -= 0.001;
                        raysnap = cursorPoint - _extend_from;
                    }

                    // Projects onto the unit tangent, keeping the cursor on the tangent line
                    // through the snapped point.
                    var constraintNormalPoint = raysnap * _extendLine * _extendLine;
                    cursorPoint = _extend_from + constraintNormalPoint;
                    constraintLine = new Line(_extend_from, constraintNormalPoint);

                    if (Osnap_triggered)
                    {
                        var sln = new Line(cursorPoint, e.CurrentPoint);
                        e.Display.DrawDottedLine(sln, Color.White);
                    }
                }
                else if (_ortho)
                {
                    // Ortho locks the drag to the cursor-plane X or Y axis, whichever component is
                    // longer. Example: offset (5,-2,0) on world axes keeps (5,0,0).
                    var raysnap = cursorPoint - WelrolorCurveMouseInteractions.MouseDownPoint;
                    var Xortho = raysnap * Runtime.WelrolorEditMode.CursorPlane.XAxis * Runtime.WelrolorEditMode.CursorPlane.XAxis;
                    var Yortho = raysnap * Runtime.WelrolorEditMode.CursorPlane.YAxis * Runtime.WelrolorEditMode.CursorPlane.YAxis;

                    var widerOne = Xortho.SquareLength > Yortho.SquareLength ? Xortho : Yortho;
                    cursorPoint = WelrolorCurveMouseInteractions.MouseDownPoint + widerOne;
                    var dottedline = new Line(WelrolorCurveMouseInteractions.MouseDownPoint, cursorPoint);
                    e.Display.DrawDottedLine(dottedline, Color.Black);
                }

            }
            // Extends the guide 99999 units each way so it reads as an unbounded line.
            constraintLine.Extend(99999, 99999);
            e.Display.DrawDottedLine(constraintLine, Color.Black);
        }//Init_Snapping


        /// <summary>
        /// Gives the hovered region its own slope segments. Domains and slopes start from the
        /// Initiate snapshot. Head and tail pieces are inserted where existing segment starts fall
        /// inside the hovered parameter span, plus before and after pieces running to the
        /// neighbouring control points. The result is cleaned, applied and memorized, and the
        /// neighbour indices are found.
        /// </summary>
        private void SplitSlopeSegmentWithinCPSegment()
        {
            // Projecting onto world XY makes the lengths measured below plan lengths, so slopes
            // are rise over horizontal run.
            Transform toWorldXY = Transform.PlanarProjection(Plane.WorldXY);
            if (_featureBase.CurveMatrices.HoveredAddress == null)
            {
                return;
            }

            bool segModeAtOnePoint = _featureBase.CurveMatrices.HoveredAddress.Length == 1;
            int rowFixedIndex = _featureBase.CurveMatrices.HoveredAddress[0][0];
            int colFixedIndex = _featureBase.CurveMatrices.HoveredAddress[0][1];

            //points on that segment
            Point3d firstTarget = _featureBase.CurveMatrices.GrevilleMatrixOriginalDisplay[rowFixedIndex][colFixedIndex];
            // Starts equal to the first target, so in single-point mode the after piece's rise is
            // measured from the same point as the before piece.
            Point3d nextTarget = _featureBase.CurveMatrices.GrevilleMatrixOriginalDisplay[rowFixedIndex][colFixedIndex];


            //
            List<Interval> domains = _temporaryCurveMatricesOriginal.SlopeSegments.Select(i => i.DomainAtParentCurve).ToList();
            List<double> slopes = _temporaryCurveMatricesOriginal.SlopeSegments.Select(i => i.Slope).ToList();

            // parin[0] is the first hovered point's parameter on the master curve; single-point
            // mode uses it as the boundary on both sides.
            Sketching.FindDisplayPointOnCurve(_featureBase.CurveMatrices.MasterCurve,
                new Point3d[] { firstTarget },
                out Point3d[] displayPoint,
                out double[] parin);





            // Stays at zero in single-point mode; it is read only on the two-point path.
            Interval splitTarget = new Interval(0, 0);
            if (segModeAtOnePoint == false)
            {
                int rowIndex1 = _featureBase.CurveMatrices.HoveredAddress[1][0];
                int colIndex1 = _featureBase.CurveMatrices.HoveredAddress[1][1];
                nextTarget = _featureBase.CurveMatrices.GrevilleMatrixOriginalDisplay[rowIndex1][colIndex1];

                Sketching.FindDisplayPointOnCurve(_featureBase.CurveMatrices.MasterCurve,
                        new Point3d[] { firstTarget, nextTarget },
                        out Point3d[] displayPoints,
                        out parin);

                // Parameter span between the two hovered points on the master curve.
                splitTarget = new Interval(parin[0], parin[1]);

                //
                Interval roundedSplitTarget = new Interval(Math.Round(parin[0], 4), Math.Round(parin[1], 4));
                //


                var startParams = new List<double>();
                // Collects existing segment starts inside the span, compared after rounding to 4
                // decimals so near-equal parameters count. A start strictly inside the span takes
                // the slope of the segment before it; a start on the span's edge takes its own
                // segment's slope.
                var startSlopes = new List<double>();
                for (int i = 0; i < _temporaryCurveMatricesOriginal.SlopeSegments.Length; i++)
                {
                    var startd = _temporaryCurveMatricesOriginal.SlopeSegments[i].DomainAtParentCurve.T0;
                    if (roundedSplitTarget.IncludesParameter(Math.Round(startd, 4), true))
                    {
                        startParams.Add(startd);
                        startSlopes.Add(_temporaryCurveMatricesOriginal.SlopeSegments[i - 1].Slope);
                    }
                    else if (roundedSplitTarget.IncludesParameter(Math.Round(startd, 4)))
                    {
                        startParams.Add(startd);
                        startSlopes.Add(_temporaryCurveMatricesOriginal.SlopeSegments[i].Slope);
                    }
                }
                // The end of the last segment is also a boundary when it falls inside the span.
                double endd = _temporaryCurveMatricesOriginal.SlopeSegments[_temporaryCurveMatricesOriginal.SlopeSegments.Length - 1].DomainAtParentCurve.T1;
                if (roundedSplitTarget.IncludesParameter(Math.Round(endd, 4)))
                {
                    startParams.Add(endd);
                    startSlopes.Add(_temporaryCurveMatricesOriginal.SlopeSegments[_temporaryCurveMatricesOriginal.SlopeSegments.Length - 1].Slope);
                }

                // Inserts a head piece from the span start to the first boundary, with that
                // boundary's recorded slope, unless the two agree to 5 decimals.
                if (startParams.Count != 0 && !(Math.Round(splitTarget.T0, 5) == Math.Round(startParams[0], 5)))
                {
                    //Get Segment from the segment

                    var headSegmentInterval = new Interval(splitTarget.T0, startParams[0]);
                    var headSlope = startSlopes[0];
                    SlopeSetting.InsertDomain(headSegmentInterval, headSlope, ref domains, ref slopes);
                }

                // Inserts a tail piece from the last boundary to the span end, unless they agree
                // to 5 decimals.
                if (startParams.Count != 0 && !(Math.Round(splitTarget.T1, 5) == Math.Round(startParams.Last(), 5)))
                {
                    //Get Segment from the segment

                    var tailSegmentInterval = new Interval(startParams.Last(), roundedSplitTarget.T1);
                    var tailSlope = startSlopes.Last();
                    SlopeSetting.InsertDomain(tailSegmentInterval, tailSlope, ref domains, ref slopes);
                }
            }

            //

            //
            bool previousAddressValid = Sketching.FindMatrixPreviousAddress(_featureBase.CurveMatrices.GrevilleMatrixOriginal, _featureBase.CurveMatrices.HoveredAddress[0], out int[] prevAddres);
            // The previous neighbour is found from the first hovered address; the next neighbour
            // is found from the last one, which is the second address in segment mode.
            bool nextAddressValid = Sketching.FindMatrixNextAddress(_featureBase.CurveMatrices.GrevilleMatrixOriginal, segModeAtOnePoint ? _featureBase.CurveMatrices.HoveredAddress[0] : _featureBase.CurveMatrices.HoveredAddress[1], out int[] nextAddres);

            if (previousAddressValid)
            {
                Sketching.FindDisplayPointOnCurve(_featureBase.CurveMatrices.MasterCurve,
                    new Point3d[] { _featureBase.CurveMatrices.GrevilleMatrixOriginal[prevAddres[0]][prevAddres[1]] },
                    out Point3d[] masterDisplay,
                    out double[] paramin);

                // Before piece: from the previous control point's curve parameter to the hovered
                // start.
                var beforeInterval = new Interval(paramin[0], segModeAtOnePoint ? parin[0] : splitTarget.T0);
                var beforeEndPoint = _featureBase.CurveMatrices.GrevilleMatrixOriginalDisplay[prevAddres[0]][prevAddres[1]];
                var curveBeforeSegToConnect = Sketching.SubCurve(_featureBase.CurveMatrices.MasterCurve, beforeInterval);
                curveBeforeSegToConnect.Transform(toWorldXY);
                var beforeNetDistance = curveBeforeSegToConnect.GetLength();
                // Rise from the previous control point to the hovered point. Example: Z 2 to Z 5
                // over a 30-unit plan length gives a slope of 0.1.
                var beforeDeltaAltitude = firstTarget.Z - beforeEndPoint.Z;

                SlopeSetting.InsertDomain(beforeInterval, beforeDeltaAltitude / beforeNetDistance, ref domains, ref slopes);
            }

            if (nextAddressValid)
            {
                Sketching.FindDisplayPointOnCurve(_featureBase.CurveMatrices.MasterCurve,
                    new Point3d[] { _featureBase.CurveMatrices.GrevilleMatrixOriginal[nextAddres[0]][nextAddres[1]] },
                    out Point3d[] masterDisplay,
                    out double[] paramin);

                // After piece: from the hovered end to the next control point's curve parameter.
                var afterInterval = new Interval(segModeAtOnePoint ? parin[0] : splitTarget.T1, paramin[0]);
                var afterEndPoint = _featureBase.CurveMatrices.GrevilleMatrixOriginalDisplay[nextAddres[0]][nextAddres[1]];
                var curveAfterSegToConnect = Sketching.SubCurve(_featureBase.CurveMatrices.MasterCurve, afterInterval);
                curveAfterSegToConnect.Transform(toWorldXY);
                var afterNetDistance = curveAfterSegToConnect.GetLength();
                // Rise from the hovered end point to the next control point, divided by the plan
                // length of this piece.
                var afterDeltaAltitude = afterEndPoint.Z - nextTarget.Z;

                SlopeSetting.InsertDomain(afterInterval, afterDeltaAltitude / afterNetDistance, ref domains, ref slopes);
            }

            //cleanup
            SlopeSetting.CleanUpSmallDomains(ref domains, ref slopes);



            //RecalculateAray
            _featureBase.CurveMatrices.UpdateSlopeSegmentsWithDomainsAndSlopes(domains, slopes);


            //
            _featureBase.CurveMatrices.UpdateSlopeSegments(_featureBase.ModifiedCurve);
            // Memorizes after the split so later drags preserve the new boundaries and rises, then
            // re-applies the rises at once.
            Sketching.MemorizeSegmentSetSlopeParam(_featureBase.CurveMatrices, out _t0sOnAllSlopeSegments, out _riseOnAllSlopeSegments);
            _featureBase.CurveMatrices.UpdateSlopeSegmentsSlope(_riseOnAllSlopeSegments);
            // Neighbour indices around the hovered span, taken from the new segments; ElevatorMode
            // treats negative values as absent.
            _slopesegmentPrevious = Sketching.FindSlopeSegmentPreviousIndex(_featureBase.CurveMatrices, parin[0]);
            _slopesegmentNext = Sketching.FindSlopeSegmentNextIndex(_featureBase.CurveMatrices, segModeAtOnePoint ? parin[0] : parin[1]);

            // Captures the next segment's end only in the case ElevatorMode reads it: no previous
            // segment and an existing next segment geometry.
            if (_slopesegmentPrevious < 0 && _slopesegmentNext >= 0 &&
                _featureBase.CurveMatrices.SlopeSegments[_slopesegmentNext].Segment != null)
            {
                _firstSegmentNextPoint = new Point3d(_featureBase.CurveMatrices.SlopeSegments[_slopesegmentNext].Segment.PointAtEnd);
            }

            _featureBase.CurveMatrices.ReloadDisplay();
        }//SplitSlopeSegmentWithinCPSegment

        /// <summary>
        /// Unsubscribes all five key handlers after the base finish, so a finished instance stops
        /// reacting to keys.
        /// </summary>
        public override void Finish()
        {
            base.Finish();

            //
            UI.Events.TabDown -= this.Events_TabDown;
            UI.Events.ShiftKeyDown -= this.Events_ShiftKeyDown;
            UI.Events.ShiftKeyUp -= this.Events_ShiftKeyUp;
            UI.Events.CtrlKeyDown -= this.Events_CtrlKeyDown;
            UI.Events.CtrlKeyUp -= this.Events_CtrlKeyUp;
        }

        /// <summary>
        /// Total point count across rows. Null rows count as zero, and a null matrix returns -1 so
        /// the log can tell a missing matrix from an empty one.
        /// </summary>
        private int CountMatrix(Point3d[][] matrix)
        {
            return matrix?.Sum(row => row?.Length ?? 0) ?? -1;
        }

        /// <summary>
        /// Writes the feature's matrix and curve state to the command line; -1 marks a missing
        /// collection.
        /// </summary>
        private void LogCurveMatrixState(string label, FeatureBase fb)
        {
            var cm = fb?.CurveMatrices;

            _Rhino::RhinoApp.WriteLine($"--- {label} ---");
            _Rhino::RhinoApp.WriteLine($"Feature CustomCurve Id: {fb?.CustomCurve?.Id}");
            _Rhino::RhinoApp.WriteLine($"CurveHovered Id: {WelrolorCurveMouseInteractions.CurveHovered?.Id}");
            _Rhino::RhinoApp.WriteLine($"Same CustomCurve object: {ReferenceEquals(WelrolorCurveMouseInteractions.CurveHovered, fb?.CustomCurve)}");
            _Rhino::RhinoApp.WriteLine($"GrevilleMatrixOriginal rows: {cm?.GrevilleMatrixOriginal?.Length ?? -1}");
            _Rhino::RhinoApp.WriteLine($"GrevilleMatrixOriginal total pts: {CountMatrix(cm?.GrevilleMatrixOriginal)}");
            _Rhino::RhinoApp.WriteLine($"GrevilleMatrixOriginalDisplay rows: {cm?.GrevilleMatrixOriginalDisplay?.Length ?? -1}");
            _Rhino::RhinoApp.WriteLine($"GrevilleMatrixOriginalDisplay total pts: {CountMatrix(cm?.GrevilleMatrixOriginalDisplay)}");
            _Rhino::RhinoApp.WriteLine($"SlopeSegments count: {cm?.SlopeSegments?.Length ?? -1}");
            _Rhino::RhinoApp.WriteLine($"SlopeSegmentsModified count: {cm?.SlopeSegmentsModified?.Length ?? -1}");
            _Rhino::RhinoApp.WriteLine($"SlopeSegmentsHighRes count: {cm?.SlopeSegmentsHighRes?.Count ?? -1}");
            _Rhino::RhinoApp.WriteLine($"DisplaySegmentIntervals count: {cm?.DisplaySegmentIntervals?.Length ?? -1}");
            _Rhino::RhinoApp.WriteLine($"MasterCurve valid: {cm?.MasterCurve?.IsValid}");
            _Rhino::RhinoApp.WriteLine($"CustomCurveGeometry valid: {fb?.CustomCurve?.CurveGeometry?.IsValid}");
        }

        /// <summary>
        /// One-shot Idle handler. It unsubscribes itself first, then re-enables the redraw that the
        /// whole-curve commit disabled and redraws once.
        /// </summary>
        private void RestoreRedrawAfterWholeCurveDrag(object sender, EventArgs e)
        {
            _Rhino::RhinoApp.Idle -= RestoreRedrawAfterWholeCurveDrag;
            _Rhino::RhinoDoc.ActiveDoc.Views.EnableRedraw(true, true, true);
            _Rhino::RhinoDoc.ActiveDoc.Views.Redraw();
        }

        //
        internal override bool Initiate(EventHandler<_Rhino.Commands.CustomUndoEventArgs> undo)
        {
            // Returns true only when a control-point or segment edit is written to the hovered
            // curve. Cancels, whole-curve moves and early exits return false.
            bool undoaction = false;
            Runtime.WelrolorEditMode.CleanCache();
            // The mode edits the feature bound to the hovered curve.
            _featureBase = CurveHovered.Binding as FeatureBase;
            _curveCurrent = _featureBase.CustomCurve.CurveGeometry;
            // With no hover location or no hovered address, the cursor enable call is tried so the
            // hover data gets filled.
            if (Runtime.WelrolorEditMode.HoverLocation == HoverLocations.None || _featureBase.CurveMatrices.HoveredAddress == null)
            {
                WelrolorCurveMouseInteractions.TryEnableWelrolorCursor(_featureBase, Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
            }

            // Snapshot restored on cancel and used as the base for planar drag deltas.
            _temporaryCurveMatricesOriginal = new CurveMatrices(_featureBase.CurveMatrices);

            //
            _cursorArrow = CursorArrows.OneSide;
            Runtime.WelrolorEditMode.CursorArrow = CursorArrows.OneSide;

            Runtime.WelrolorEditMode.InvalidateCursorCache();

            //
            Sketching.FindDisplayPointOnCurve(
                _featureBase.CurveMatrices.MasterCurve,   //
                new Point3d[] { Runtime.WelrolorEditMode.CursorPoint },
                out Point3d[] cursordisplay,
                out double[] u);
            // Mouse-down plane: horizontal, through the cursor's matching display point on the
            // master curve.
            WelrolorCurveMouseInteractions.MouseDownPlane = new Plane(cursordisplay[0], Vector3d.ZAxis);


            // The preview starts as a copy of the hovered curve, so ModifiedCurve is non-null when
            // a point is picked.
            _featureBase.ModifiedCurve = CurveHovered.DuplicateCurveGeometry();

            Sketching.MemorizeSegmentSetSlopeParam(_featureBase.CurveMatrices, out _t0sOnAllSlopeSegments, out _riseOnAllSlopeSegments);
            // Every slope segment needs a memorized start; on a count mismatch a message is
            // printed and the method returns false without starting the getter.
            if (_t0sOnAllSlopeSegments.Count != _featureBase.CurveMatrices.SlopeSegments.Length)
            {
                _Rhino::RhinoApp.WriteLine("Failed");
                return undoaction;
            }

            // Blocks until the user picks or cancels; OnDragging and OnDynamicDraw run during this
            // call.
            _Rhino::Input.GetResult result = Get(true);

            // Cancel restores the snapshot matrices, drops the preview and modified slopes, and
            // resets the feature.
            if (result == _Rhino::Input.GetResult.Cancel)
            {
                _featureBase.CurveMatrices = _temporaryCurveMatricesOriginal;
                _featureBase.CurveMatrices.SlopeSegmentsModified = null;
                _featureBase.ModifiedCurve = null;
                _featureBase.Boundary?.UpdateBoundary();
                _featureBase.Reset();
                Cancel();
                undoaction = false;
            }



            //Rhino cached the distplay curve. we need to care abouthe status
            if (result == _Rhino::Input.GetResult.Point)
            {
                // The undo record begins before the curve is changed.
                BeginUndoRecord(undo);

                if (_featureBase.ModifiedCurve != null)
                {
                    if (Runtime.WelrolorEditMode.HoverLocation == HoverLocations.WholeCurve)
                    {
                        // Redraw stays off until the next idle. Slopes are reset from the
                        // snapshot, discarding any elevation, and the document object itself is
                        // translated, with matrices kept through the replace.
                        _Rhino::RhinoDoc.ActiveDoc.Views.EnableRedraw(false, false, false);
                        _featureBase.CurveMatrices.SlopeSegmentsModified = null;
                        _featureBase.CurveMatrices.SlopeSegments = _temporaryCurveMatricesOriginal.SlopeSegments.Select(x => new SlopeSegment(x)).ToArray();
                        var transform = Transform.Translation(Runtime.WelrolorEditMode.CursorPoint - WelrolorCurveMouseInteractions.MouseDownPoint);
                        _featureBase.PreserveCurveMatricesOnNextReplace = true;
                        // The final true argument replaces the original object with the
                        // transformed one.
                        _Rhino::RhinoDoc.ActiveDoc.Objects.Transform(_featureBase.CustomCurve, transform, true);
                        _featureBase.ModifiedCurve = null;
                        Runtime.WelrolorEditMode.CursorPointTemporary = Runtime.WelrolorEditMode.CursorPoint;
                        WelrolorCurveMouseInteractions.CurveHovered = null;
                        Runtime.WelrolorEditMode.CleanCache();
                        _Rhino::RhinoApp.Idle += RestoreRedrawAfterWholeCurveDrag;
                    }
                    else
                    {
                        // If the hovered curve was cleared during the drag there is nothing to
                        // update, and false is returned.
                        if (WelrolorCurveMouseInteractions.CurveHovered == null)
                        {
                            return undoaction;
                        }
                        // Writes the preview geometry back to the hovered curve and marks its
                        // binding as hovered.
                        WelrolorCurveMouseInteractions.CurveHovered.UpdateCurveGeometry(_featureBase.ModifiedCurve);
                        WelrolorCurveMouseInteractions.CurveHovered.Binding.Hovered = true;
                        _featureBase.ModifiedCurve = null;
                        undoaction = true;
                    }
                }
            }//Point

            // Restores the four-sides arrow once the drag has ended.
            Runtime.WelrolorEditMode.CursorArrow = CursorArrows.FourSides;

            // A whole-curve hover reverts to segment hover unless Ctrl is still held.
            if (Runtime.WelrolorEditMode.HoverLocation == HoverLocations.WholeCurve && !UI.Events.IsCtrlKeyDown)
            {
                Runtime.WelrolorEditMode.HoverLocation = HoverLocations.CurveSegment;
            }

            return undoaction;
        }//Initiate
         

    }//PlanarMode   
}
