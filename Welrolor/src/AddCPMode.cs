/*
 * Inserts a control point on the hovered feature curve, or turns a hovered kink into one, and then
 * lets the user drag that point as one interactive point pick. Initiate copies the curve matrices,
 * stores the slope-segment parameters, changes the matrices, rebuilds the display curve and copies
 * the matrices again as the drag baseline before calling Get. Each drag event moves the hovered
 * Greville point of that baseline by how far the cursor has moved since mouse down. A picked point
 * commits the curve and its slope segments under an undo record, and a cancel restores the copy
 * taken before the edit. The fields carry state between these steps, so InitializeState has to run
 * before anything reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using static Welrolor.Runtime;
using Keys = Eto.Forms.Keys;
using Line = Rhino.Geometry.Line;

namespace Welrolor
{
    public class AddCPMode : Dragging
    {
        // Constructor and initialization
        public AddCPMode()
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

        // Drag event handling
        protected override void OnDragging(GetPointMouseEventArgs e)
        {
            // CursorPoint has to be snapped before CalculateNewPointPosition runs, because that
            // method reads it to get the cursor delta.
            Runtime.WelrolorEditMode.CursorPoint = SnapAndAvoidGhost(_plane, e);

            var hoveredAddress = GetHoveredAddress();
            // For example, with a baseline point at (10,0,0), mouse down at (2,2,0) and the cursor
            // at (5,3,0), the delta is (3,1,0) and the new point is (13,1,0). The offset is
            // applied to the baseline, so it does not add up across drag events.
            var newPointPosition = CalculateNewPointPosition(hoveredAddress.row, hoveredAddress.column);
            UpdateCurveMatrices(newPointPosition);
            UpdateFeatureDisplay();

            WelrolorCurveMouseInteractions.HoverToCPSegment(_featureBase.CurveMatrices);
            _featureBase.Boundary?.UpdateBoundary();

            _boundingBox = _featureBase.ModifiedCurve.GetBoundingBox(false);
            // Putting the cursor on the rebuilt point means the display shows the point under the
            // cursor. The next drag event overwrites CursorPoint first, so this value is not used
            // in the next delta.
            Runtime.WelrolorEditMode.CursorPoint = _featureBase.CurveMatrices.GrevilleMatrixOriginalDisplay[hoveredAddress.row][hoveredAddress.column];
        }

        private (int row, int column) GetHoveredAddress()
        {
            // Only the first address is read. PrepareDragging cuts the array down to a single
            // [row, column] entry.
            var hoveredAddress = _featureBase.CurveMatrices.HoveredAddress[0];
            return (hoveredAddress[0], hoveredAddress[1]);
        }

        private Point3d CalculateNewPointPosition(int row, int column)
        {
            var cursorDelta = Runtime.WelrolorEditMode.CursorPoint - WelrolorCurveMouseInteractions.MouseDownPoint;
            return _curveMatricesAfterAdd.GrevilleMatrixOriginalDisplay[row][column] + cursorDelta;
        }

        private void UpdateCurveMatrices(Point3d newPoint)
        {
            _featureBase.CurveMatrices.UpdateMatrix(_featureBase.CurveMatrices.HoveredAddress, new[] { newPoint });
            // The stored T0 values are applied again on every move. The stored rise values are
            // applied only while IsSlopeLocked is not active.
            _featureBase.CurveMatrices.UpdateSlopeSegmentsDomains(_slopeSegmentT0Values);

            if (!Runtime.Presets.IsSlopeLocked.Active)
                _featureBase.CurveMatrices.UpdateSlopeSegmentsSlope(_slopeSegmentRiseValues);
        }

        private void UpdateFeatureDisplay()
        {
            // The order matters: the display curve is built from the matrices, slope segments are
            // then updated from that curve, and the display reloads last.
            _featureBase.ModifiedCurve = _featureBase.CurveMatrices.CreateDisplayCurve();
            _featureBase.CurveMatrices.UpdateSlopeSegments(_featureBase.ModifiedCurve);
            _featureBase.CurveMatrices.ReloadDisplay();
        }

        // Dynamic drawing and bounding box calculation
        protected override void OnCalculateBoundingBox(object sender, CalculateBoundingBoxEventArgs e)
        {
            // _boundingBox is set in OnDragging from the modified curve, so the viewport includes
            // the curve being dragged.
            e.IncludeBoundingBox(_boundingBox);
        }

        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            base.OnDynamicDraw(e);
        }

        // Initiate and cancel operations
        internal override bool Initiate(EventHandler<CustomUndoEventArgs> undo)
        {
            if (!InitializeState()) return false;
            if (WelrolorCurveMouseInteractions.CurveHovered == null) return false;
            
            // The slope parameters are captured before the matrices change, so ModifyControlPoint
            // can remap their domains after an insert.
            StoreSlopeParameters();
            ModifyControlPoint();
            UpdateAfterModification();
            PrepareDragging();

            // Get(true) runs the interactive pick, and OnDragging fires during it. HandleResult
            // decides whether to commit.
            var result = Get(true);
            return HandleResult(result, undo);
        }

        private bool InitializeState()
        {
            _featureBase = WelrolorCurveMouseInteractions.CurveHovered?.Binding as FeatureBase;
            if (_featureBase == null) return false;

            _plane = Runtime.WelrolorEditMode.CursorPlane;
            // This copy is built with the copy constructor and is what RevertChanges restores on
            // cancel.
            _originalCurveMatrices = new CurveMatrices(_featureBase.CurveMatrices);

            _isControlPointHovered = Runtime.WelrolorEditMode.HoverLocation == HoverLocations.CurveControlPoint;

            bool kink = WelrolorCurveMouseInteractions.CheckIfKinkIsHovered(_featureBase.CurveMatrices);
            // There are three cases. A kink under a hovered control point is replaced. A spot that
            // is not a control point gets a new point. A plain control point is simply dragged.
            _isReplacingKink = _isControlPointHovered && kink;

            CalculateZPositionOnMasterCurve();

            return true;
        }

        private void CalculateZPositionOnMasterCurve()
        {
            Sketching.FindDisplayPointOnCurve(
                _featureBase.CurveMatrices.MasterCurve,
                new[] { Runtime.WelrolorEditMode.CursorPoint },
                out var closestPointsOnDomain,
                out _
            );

            // This Z is passed to AddCP as the height of the new point. MouseDownPlane is set
            // horizontal through the closest point.
            _zOnMasterCurve = closestPointsOnDomain[0].Z;
            WelrolorCurveMouseInteractions.MouseDownPlane = new Plane(closestPointsOnDomain[0], Vector3d.ZAxis);
        }

        private void StoreSlopeParameters()
        {
            Sketching.MemorizeSegmentSetSlopeParam(
                _featureBase.CurveMatrices,
                out _slopeSegmentT0Values,
                out _slopeSegmentRiseValues
            );
        }

        private void ModifyControlPoint()
        {
            if (_isReplacingKink)
                _featureBase.CurveMatrices.ReplaceKinkWithCP();
            else if (!_isControlPointHovered)
                _featureBase.CurveMatrices.AddCP(_zOnMasterCurve);

            // Domains are remapped only when the point set changed. The last hovered address,
            // which PrepareDragging keeps, marks the point.
            if (_isReplacingKink || !_isControlPointHovered)
            {
                _featureBase.CurveMatrices.UpdateSlopeSegmentsDomains(
                    _featureBase.CustomCurve.CurveGeometry,
                    _slopeSegmentT0Values,
                    _featureBase.CurveMatrices.HoveredAddress.Last()
                );
            }
        }

        private void UpdateAfterModification()
        {
            _featureBase.CurveMatrices.UpdateSlopeSegmentsSlope(_slopeSegmentRiseValues);
            _featureBase.ModifiedCurve = _featureBase.CurveMatrices.CreateDisplayCurve();
            _featureBase.CurveMatrices.UpdateSlopeSegments(_featureBase.ModifiedCurve);

            _featureBase.Boundary?.UpdateBoundary();

            _featureBase.CurveMatrices.ReloadDisplay();

            // The parameters are memorized again after the change, so UpdateCurveMatrices uses
            // values that match the new point layout.
            Sketching.MemorizeSegmentSetSlopeParam(
                _featureBase.CurveMatrices,
                out _slopeSegmentT0Values,
                out _slopeSegmentRiseValues
            );

            // This copy is the fixed baseline that CalculateNewPointPosition offsets from on every
            // drag event.
            _curveMatricesAfterAdd = new CurveMatrices(_featureBase.CurveMatrices);
        }

        private void PrepareDragging()
        {
            // Only the last address is kept, and it is the one the remap above used for the edited
            // point.
            _featureBase.CurveMatrices.HoveredAddress = new[] { _featureBase.CurveMatrices.HoveredAddress.Last() };
            WelrolorCurveMouseInteractions.HoverToCPSegment(_featureBase.CurveMatrices);
        }

        private bool HandleResult(GetResult result, EventHandler<CustomUndoEventArgs> undo)
        {
            // A picked point commits the change and a cancel reverts it. Any other result returns
            // false and takes neither path.
            if (result == GetResult.Point)
            {
                ApplyChanges(undo);
                return true;
            }

            if (result == GetResult.Cancel)
                Cancel();

            return false;
        }

        internal override void Cancel()
        {
            // The matrices are reverted before base.Cancel runs.
            RevertChanges();
            base.Cancel();
        }

        public override void Finish()
        {
            base.Finish();
        }

        private void ApplyChanges(EventHandler<CustomUndoEventArgs> undo)
        {
            // Without a hovered curve, nothing is recorded and Finish is not called.
            if (WelrolorCurveMouseInteractions.CurveHovered == null) return;

            BeginUndoRecord(undo);
            // Slope segments are rebuilt from the final curve. A non-null SlopeSegmentsModified is
            // then copied into a new array for SlopeSegments and cleared.
            _featureBase.CurveMatrices.UpdateSlopeSegments(_featureBase.ModifiedCurve);

            if (_featureBase.CurveMatrices?.SlopeSegmentsModified != null)
            {
                _featureBase.CurveMatrices.SlopeSegments =
                    _featureBase.CurveMatrices.SlopeSegmentsModified
                        .Select(x => x)
                        .ToArray();
            }

            _featureBase.CurveMatrices.SlopeSegmentsModified = null;

            // The curve geometry is pushed to the hovered curve before ModifiedCurve is set to
            // null.
            WelrolorCurveMouseInteractions.CurveHovered.UpdateCurveGeometry(_featureBase.ModifiedCurve);
            WelrolorCurveMouseInteractions.CurveHovered.Binding.Hovered = true;

            _featureBase.ModifiedCurve = null;
            _featureBase.Reset();

            Finish();
        }

        private void RevertChanges()
        {
            // This puts back the matrices that InitializeState copied, which drops any added
            // point.
            _featureBase.CurveMatrices = _originalCurveMatrices;
            _featureBase.ModifiedCurve = null;
            _featureBase.CurveMatrices.SlopeSegmentsModified = null;

            _featureBase.Boundary?.UpdateBoundary();

            _featureBase.Reset();

            // Hover is ended, edit mode is disabled and the active view is redrawn, so the
            // reverted curve is shown.
            WelrolorCurveMouseInteractions.CurveHovered?.Binding.OnMouseLeave(Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
            Runtime.WelrolorEditMode.Disable();
            RhinoDoc.ActiveDoc.Views.ActiveView.Redraw();
        }

        // Private fields
        private Plane _plane;
        private CurveMatrices _originalCurveMatrices;
        /// <summary>
        /// This is the state right after the insert. It stays fixed while dragging and serves as
        /// the drag origin.
        /// </summary>
        private CurveMatrices _curveMatricesAfterAdd;
        private bool _isControlPointHovered;
        private bool _isReplacingKink;
        /// <summary>
        /// These lists are filled by MemorizeSegmentSetSlopeParam, once before the edit and again
        /// after it.
        /// </summary>
        private List<double> _slopeSegmentT0Values;
        private List<double> _slopeSegmentRiseValues;
        private BoundingBox _boundingBox;
        private double _zOnMasterCurve;
    }
}
