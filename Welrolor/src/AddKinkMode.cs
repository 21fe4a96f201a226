/*
 * Lets the user add a kink to the hovered curve, or turn a hovered control point into one, and
 * drag it within the same mouse gesture. Initiate records the current matrices and the
 * slope-segment parameters, changes the matrices and rebuilds the display curve. It then narrows
 * the hover to one address and blocks in Get while OnDragging moves that point. Each drag step
 * offsets the post-change matrices by the cursor's total travel from the mouse-down point, so
 * moves do not accumulate. Picking a point commits the result under an undo record; cancelling
 * puts back the pre-change matrices and leaves edit mode.
 */
using Newtonsoft.Json.Converters;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using UI;

namespace Welrolor
{
    public class AddKinkMode : Dragging
    {
        /// <summary>
        /// Plane that the view ray through the mouse is intersected with while dragging; it is
        /// taken from the edit mode's cursor plane when the gesture starts.
        /// </summary>
        private Rhino.Geometry.Plane _plane;

        /// <summary>
        /// Matrices from before any change; RevertChanges puts this object back on cancel.
        /// </summary>
        private CurveMatrices _originalCurveMatrices;
        /// <summary>
        /// Matrices right after the kink is added and before any drag; OnDragging measures every
        /// move from these, so each step starts from the same base.
        /// </summary>
        private CurveMatrices _curveMatricesAfterAdd;
        private bool _isControlPointHovered;
        private bool _isReplacingControlPoint;
        /// <summary>
        /// Slope-segment parameters memorized by Sketching; they are refreshed after the kink is
        /// added so that drag steps reuse the post-change values.
        /// </summary>
        private List<double> _slopeSegmentT0Values;
        private List<double> _slopeSegmentRiseValues;
        /// <summary>
        /// Bounds of the modified curve from the last drag step, handed to the display pipeline so
        /// the preview is included when the view computes its extents.
        /// </summary>
        private BoundingBox _boundingBox;
        /// <summary>
        /// Z of the cursor's matching point on the master curve, used as the height of a newly
        /// added kink.
        /// </summary>
        private double _zOnMasterCurve;

        public AddKinkMode()
        {
            InitializeMode();
        }

        private void InitializeMode()
        {
            EnableTransparentCommands(true);
            PermitElevatorMode(0);
            EnableObjectSnapCursors(false);
            PermitConstraintOptions(false);
            SetCommandPrompt(ShapeStrings.Shaping);
        }

        protected override void OnDragging(GetPointMouseEventArgs e)
        {
            // The cursor must be projected or snapped first because CalculateNewPointPosition
            // reads it; it is overwritten again at the end of this method.
            Runtime.WelrolorEditMode.CursorPoint = SnapAndAvoidGhost(_plane, e);

            (int rowIndex, int columnIndex) = GetHoveredAddress();
            Point3d newPoint = CalculateNewPointPosition(rowIndex, columnIndex);

            UpdateCurveMatrices(newPoint);
            UpdateFeatureDisplay();

            WelrolorCurveMouseInteractions.HoverToCPSegment(_featureBase.CurveMatrices);
            _featureBase.Boundary?.UpdateBoundary();
            _boundingBox = _featureBase.ModifiedCurve.GetBoundingBox(false);

            // Moves the cursor onto the dragged point's display position, so it follows the curve
            // rather than the raw mouse.
            Runtime.WelrolorEditMode.CursorPoint = _featureBase.CurveMatrices.GrevilleMatrixOriginalDisplay[rowIndex][columnIndex];
        }

        private (int row, int column) GetHoveredAddress()
        {
            // PrepareDragging leaves a single address, so index 0 is the point being dragged.
            var hoveredAddress = _featureBase.CurveMatrices.HoveredAddress[0];
            return (hoveredAddress[0], hoveredAddress[1]);
        }

        private Point3d CalculateNewPointPosition(int row, int column)
        {
            // Example: the mouse goes down at (0,0,0), the cursor is now at (2,1,0) and the base
            // point is (5,5,3), which gives (7,6,3); the offset is total travel, not travel per
            // event.
            var vector = Runtime.WelrolorEditMode.CursorPoint - WelrolorCurveMouseInteractions.MouseDownPoint;
            return _curveMatricesAfterAdd.GrevilleMatrixOriginalDisplay[row][column] + vector;
        }

        private void UpdateCurveMatrices(Point3d newPoint)
        {
            _featureBase.CurveMatrices.UpdateMatrix(_featureBase.CurveMatrices.HoveredAddress, new[] { newPoint } );
            // Slope domains are restored from the stored T0 values on every step; rises are
            // reapplied only when slope lock is off.
            _featureBase.CurveMatrices.UpdateSlopeSegmentsDomains(_slopeSegmentT0Values);
            if (!Runtime.Presets.IsSlopeLocked.Active) _featureBase.CurveMatrices.UpdateSlopeSegmentsSlope(_slopeSegmentRiseValues);
        }

        private void UpdateFeatureDisplay()
        {
            // The display curve is built from the matrices first, then the slope segments are
            // fitted to that curve, then the display reloads.
            _featureBase.ModifiedCurve = _featureBase.CurveMatrices.CreateDisplayCurve();
            _featureBase.CurveMatrices.UpdateSlopeSegments(_featureBase.ModifiedCurve);
            _featureBase.CurveMatrices.ReloadDisplay();
        }

        protected override void OnCalculateBoundingBox(object sender, CalculateBoundingBoxEventArgs e)
        {
            e.IncludeBoundingBox(_boundingBox);
        }

        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            base.OnDynamicDraw(e);
        }
        internal override bool Initiate(EventHandler<CustomUndoEventArgs> undo)
        {
            // Returns false without changing anything when the hovered curve's binding is not a
            // FeatureBase.
            if (!InitializeState()) return false;

            // Parameters are memorized before ModifyKink changes the matrices, because the domain
            // update there applies these T0 values to the new layout.
            StoreSlopeParameters();
            ModifyKink();
            UpdateAfterModification();
            PrepareDragging();

            // Blocks until a point is picked or the get ends; OnDragging runs on each mouse move
            // while the left button is down.
            GetResult result = Get(true);
            return HandleResult(result, undo);
        }

        private bool InitializeState()
        {
            _featureBase = WelrolorCurveMouseInteractions.CurveHovered?.Binding as FeatureBase;
            if (_featureBase == null) return false;

            _plane = Runtime.WelrolorEditMode.CursorPlane;
            _originalCurveMatrices = new CurveMatrices(_featureBase.CurveMatrices);
            _isControlPointHovered = Runtime.WelrolorEditMode.HoverLocation == HoverLocations.CurveControlPoint;

            bool kinkIsHovered = WelrolorCurveMouseInteractions.CheckIfKinkIsHovered(_featureBase.CurveMatrices);
            // Three cases: a control point that is not a kink becomes one, a control point that
            // already is a kink is only dragged, and anywhere else on the curve a new kink is
            // added.
            _isReplacingControlPoint = _isControlPointHovered && !kinkIsHovered;

            CalculateZPositionOnMasterCurve();
            return true;
        }

        private void CalculateZPositionOnMasterCurve()
        {
            Sketching.FindDisplayPointOnCurve(_featureBase.CurveMatrices.MasterCurve,
                                              new[] { Runtime.WelrolorEditMode.CursorPoint },
                                              out Point3d[] matchingPoints,
                                              out _,
                                              tolerance: .00001);
            // Takes the first match, so the lookup must return at least one point; the mouse-down
            // plane is then set horizontal through that point.
            _zOnMasterCurve = matchingPoints[0].Z;
            WelrolorCurveMouseInteractions.MouseDownPlane = new Plane(matchingPoints[0], Vector3d.ZAxis);
        }

        private void StoreSlopeParameters()
        {
            Sketching.MemorizeSegmentSetSlopeParam(_featureBase.CurveMatrices,
                                                   out _slopeSegmentT0Values,
                                                   out _slopeSegmentRiseValues);
        }

        private void ModifyKink()
        {
            if (_isReplacingControlPoint)
            {
                _featureBase.CurveMatrices.ReplaceCPWithKink();
            }
            else if (!_isControlPointHovered)
            {
                _featureBase.CurveMatrices.AddKink(_zOnMasterCurve);
            }

            // Runs in all three cases, with the last hovered address passed as the changed
            // location.
            _featureBase.CurveMatrices.UpdateSlopeSegmentsDomains(_featureBase.CustomCurve.CurveGeometry,
                                                                  _slopeSegmentT0Values,
                                                                  _featureBase.CurveMatrices.HoveredAddress.Last());
        }

        private void UpdateAfterModification()
        {
            _featureBase.CurveMatrices.UpdateSlopeSegmentsSlope(_slopeSegmentRiseValues);
            _featureBase.ModifiedCurve = _featureBase.CurveMatrices.CreateDisplayCurve();
            _featureBase.CurveMatrices.UpdateSlopeSegments(_featureBase.ModifiedCurve);
            _featureBase.Boundary?.UpdateBoundary();
            _featureBase.CurveMatrices.ReloadDisplay();

            // Memorized again after the change, so drag steps restore the domains and rises of the
            // curve that has the kink, not of the original.
            Sketching.MemorizeSegmentSetSlopeParam(_featureBase.CurveMatrices,
                                                   out _slopeSegmentT0Values,
                                                   out _slopeSegmentRiseValues);
            _curveMatricesAfterAdd = new CurveMatrices(_featureBase.CurveMatrices);
        }

        private void PrepareDragging()
        {
            // Keeps only the last address, the one where the kink was added or replaced, so a drag
            // moves that single point.
            _featureBase.CurveMatrices.HoveredAddress = new[] { _featureBase.CurveMatrices.HoveredAddress.Last() };
            WelrolorCurveMouseInteractions.HoverToCPSegment(_featureBase.CurveMatrices);
        }

        private bool HandleResult(GetResult result, EventHandler<CustomUndoEventArgs> undo)
        {
            // Results other than Point and Cancel return false without reverting, so the changed
            // matrices stay in place.
            if (result == GetResult.Point)
            {
                ApplyChanges(undo);
                return true;
            }
            else if (result == GetResult.Cancel)
            {
                RevertChanges();
                Cancel();
            }
            return false;
        }

        public override void Finish()
        {
            base.Finish();
        }

        private void ApplyChanges(EventHandler<CustomUndoEventArgs> undo)
        {
            // The undo record is opened before any committed state is written.
            BeginUndoRecord(undo);
            _featureBase.CurveMatrices.UpdateSlopeSegments(_featureBase.ModifiedCurve);
            if (_featureBase.CurveMatrices?.SlopeSegmentsModified != null)
            {
                // Promotes the preview slope segments to the committed set as a new array; the
                // preview is then cleared.
                _featureBase.CurveMatrices.SlopeSegments = _featureBase.CurveMatrices.SlopeSegmentsModified.Select(segment => segment).ToArray();
            }
            _featureBase.CurveMatrices.SlopeSegmentsModified = null;
            // Reads ModifiedCurve, so it has to run before ModifiedCurve is set to null below.
            WelrolorCurveMouseInteractions.CurveHovered.UpdateCurveGeometry(_featureBase.ModifiedCurve);
            WelrolorCurveMouseInteractions.CurveHovered.Binding.Hovered = true;
            // Finish unhooks the drag event handlers before the feature is reset.
            Finish();
            _featureBase.ModifiedCurve = null;
            _featureBase.Reset();
        }

        private void RevertChanges()
        {
            // Reinstates the pre-change matrices, which discards both the added kink and any drag.
            _featureBase.CurveMatrices = _originalCurveMatrices;
            _featureBase.ModifiedCurve = null;
            _featureBase.CurveMatrices.SlopeSegmentsModified = null;
            _featureBase.Boundary?.UpdateBoundary();
            _featureBase.Reset();

            // Raises a mouse-leave on the curve's binding and turns edit mode off, then redraws so
            // the restored curve is shown.
            WelrolorCurveMouseInteractions.CurveHovered?.Binding.OnMouseLeave(Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
            Runtime.WelrolorEditMode.Disable();

            RhinoDoc.ActiveDoc.Views.ActiveView.Redraw();
        }
    }

}
