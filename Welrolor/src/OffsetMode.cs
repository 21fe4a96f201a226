/*
 * Drives an interactive point pick that offsets a feature's boundary while the mouse drags.
 * Initiate picks the hovered feature and snapshots its offset and boundary in OffsetState. When
 * the variable arrow is active it also prepares one per-point factor slot, then waits in Get. Each
 * drag event projects the cursor onto the shared offset direction, writes either a uniform offset
 * value or that single factor into the feature's offset, and rebuilds the boundary. Cancel puts
 * the snapshot back, while accepting a point begins an undo record. Origin, direction, hover and
 * cursor state are shared through the static WelrolorCurveMouseInteractions and
 * Runtime.WelrolorEditMode members.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using System;

namespace Welrolor
{
    internal class OffsetMode : Dragging
    {
        /// <summary>
        /// Raw cursor hit on the cursor plane before it is constrained to the offset direction; it
        /// is drawn as the dot and copied to the edit mode when a point is accepted.
        /// </summary>
        private Point3d _cursorPoint;
        /// <summary>
        /// The feature's current offset in document units, set in InitializeVariableOffset; uniform
        /// mode divides by it to get the grabbed point's factor, and variable mode divides the
        /// dragged distance by it.
        /// </summary>
        private double _overallOffset;
        /// <summary>
        /// Index of the grabbed parameter in the offset's CurveDomain, used as the slot in
        /// OffsetFactors that variable dragging overwrites.
        /// </summary>
        private int _indexInOffsetFactorsList;
        /// <summary>
        /// Latched on the first drag event together with its sign; a sign of 0 means the first move
        /// landed exactly on the origin, and then no side lock is applied.
        /// </summary>
        private bool _offsetDirectionSet;
        private int _initialProjectedSign;

        internal OffsetMode()
        {
            // Starts from the edit mode's cursor so the first dynamic draw has a point before any
            // drag event arrives.
            _cursorPoint = Runtime.WelrolorEditMode.CursorPoint;
            InitializeMode();
        }

        /// <summary>
        /// Snapshot taken before Get so that Cancel can restore the boundary polyline, rib lines,
        /// offset values and enabled flag; the offset is copied through VariableOffset's
        /// constructor and read back with ReadDeepCopy.
        /// </summary>
        private class OffsetState
        {
            public VariableOffset OriginalOffset { get; }
            public Line[] DisplayRibline { get; }
            public bool OriginalBoundaryEnabled { get; }
            public Polyline OriginalBoundary { get; }

            public OffsetState(FeatureBase featureBase)
            {
                OriginalOffset = new VariableOffset(featureBase.Offset);
                OriginalBoundaryEnabled = featureBase.BoundaryEnabled;
                DisplayRibline = featureBase.Boundary.DisplayRibLines;
                OriginalBoundary = featureBase.Boundary.BoundaryPolyline;
            }
        }

        private void InitializeMode()
        {
            // Object snaps and constraint options are switched off, so cursor positions come from
            // the plane projection in UpdateCursorPoint.
            EnableTransparentCommands(enabled: true);
            PermitElevatorMode(0);
            EnableObjectSnapCursors(on: false);
            PermitConstraintOptions(false);
            SetCommandPrompt("Offsetting");
        }

        /// <summary>
        /// Runs once per drag event and turns the mouse position into an offset on the target
        /// boundary, taking the uniform or variable path according to the current cursor arrow.
        /// </summary>
        private void OffsetBoundary(Boundary boundary, GetPointMouseEventArgs e)
        {
            if (boundary == null) return;

            UpdateCursorPoint(e);
            double projected = CalculateProjectedOffset();

            // The first event fixes the drag side, and later events on the opposite side of the
            // origin count as zero: a first projection of 3.2 locks the sign to +1, so a later
            // -0.5 becomes 0.
            if (!_offsetDirectionSet)
            {
                _offsetDirectionSet = true;
                _initialProjectedSign = Math.Sign(projected);
            }

            if(_initialProjectedSign != 0)
            {
                if (Math.Sign(projected) != _initialProjectedSign)
                {
                    projected = 0;
                }
            }

            double displayedOffset = CalculateDisplayedOffset(boundary, projected);

            // The threshold is 0.1 mm in document units; uniform mode turns the boundary off below
            // it, and variable mode raises smaller distances up to it.
            UI.Units.ConvertUnit(.1, UI.Unit.Millimeters, Runtime.DocumentUnit.Unit, out var convertedThreshold);
            if (IsVariableOffsetMode())
            {
                // The variable path keeps the boundary on even for tiny distances, because the
                // threshold only clamps there.
                boundary.ParentFeatureBase.BoundaryEnabled = true;
                ApplyVariableOffset(boundary, projected, displayedOffset, convertedThreshold);
            }
            else
            {
                if (displayedOffset <= convertedThreshold)
                {
                    DisableBoundary(boundary);
                    return;
                }
                boundary.ParentFeatureBase.BoundaryEnabled = true;
                ApplyUniformOffset(boundary, displayedOffset);
            }
        }

        private void UpdateCursorPoint(GetPointMouseEventArgs e)
        {
            // A ray through the mouse pixel is intersected with the edit mode's cursor plane to
            // find the raw 3D cursor.
            e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out var frustumLine);
            Intersection.LinePlane(frustumLine, Runtime.WelrolorEditMode.CursorPlane, out var param);
            _cursorPoint = frustumLine.PointAt(param);
        }

        private double CalculateProjectedOffset()
        {
            // The dot product with OffsetDirection gives the signed amount along the offset axis;
            // the shown cursor is then placed on the axis through the origin, so the guideline
            // follows the constrained point and not the raw mouse.
            Vector3d mouseVec = _cursorPoint - WelrolorCurveMouseInteractions.OffsetOriginPoint;
            double projected = WelrolorCurveMouseInteractions.OffsetDirection * mouseVec;
            Runtime.WelrolorEditMode.CursorPoint = WelrolorCurveMouseInteractions.OffsetOriginPoint + (projected * WelrolorCurveMouseInteractions.OffsetDirection);
            return projected;
        }

        private double CalculateDisplayedOffset(Boundary boundary, double projected)
        {
            // Closed curves keep the sign, so -2 stays -2 and falls under the threshold; open
            // curves use the absolute value, so -2 becomes 2.
            return boundary.ParentFeatureBase.CustomCurve.CurveGeometry.IsClosed ? projected : Math.Abs(projected);
        }

        /// <summary>
        /// Puts the shown cursor back on the origin, resets the arrow to plain Offset, and rebuilds
        /// the boundary in its disabled state.
        /// </summary>
        private void DisableBoundary(Boundary boundary)
        {
            Runtime.WelrolorEditMode.CursorPoint = WelrolorCurveMouseInteractions.OffsetOriginPoint;
            Runtime.WelrolorEditMode.CursorArrow = CursorArrows.Offset;
            boundary.ParentFeatureBase.BoundaryEnabled = false;
            boundary.UpdateBoundary();
        }

        private bool IsVariableOffsetMode() => Runtime.WelrolorEditMode.CursorArrow == CursorArrows.Offset_Variable;

        /// <summary>
        /// If the offset already has per-point factors, the dragged distance is meant for the
        /// grabbed point, so it is divided by that point's factor to get the base value. With an
        /// overall offset of 10 and 5 at the grabbed index, the factor is 0.5, so dragging 4 sets a
        /// base of 8.
        /// </summary>
        private void ApplyUniformOffset(Boundary boundary, double displayedOffset)
        {
            var featureBase = boundary.ParentFeatureBase;
            var offsetAmount = displayedOffset;

            if (featureBase.Offset.HasVariableOffset)
            {
                int intParameter = (int)WelrolorCurveMouseInteractions.OffsetOriginPointParameter;
                double factor = featureBase.Offset.GetOffsetFromOriginalIndex(featureBase.Boundary.BoundaryPolyline, intParameter) / _overallOffset;
                offsetAmount = displayedOffset / factor; // Some calculation that will extract the value for calculation of the offsetting
            }

            // The new amount is converted into the offset's own unit; MaxValue is raised first
            // when the amount exceeds it, comparing in document units.
            UI.Units.ConvertUnit(offsetAmount, ShapeUIHelpers.GetDocumentUnit(), boundary.ParentFeatureBase.Offset.Offset.Unit, out var convertedUnit);
            UI.Units.ConvertUnit(boundary.ParentFeatureBase.Offset.Offset.MaxValue, boundary.ParentFeatureBase.Offset.Offset.Unit, ShapeUIHelpers.GetDocumentUnit(), out var convertedMaxVal);
            if (convertedMaxVal < offsetAmount)
            {
                boundary.ParentFeatureBase.Offset.Offset.MaxValue = convertedUnit;
            }

            boundary.ParentFeatureBase.Offset.Offset.CurrentValue = convertedUnit;
            boundary.UpdateBoundary();
        }

        /// <summary>
        /// Only a WelrolorPath takes per-point factors. The grabbed slot gets the dragged distance
        /// divided by the overall offset, which itself is written back unchanged. With an overall
        /// offset of 10, dragging 2.5 gives a factor of 0.25, and a drag under the threshold is
        /// lifted to the threshold first.
        /// </summary>
        private void ApplyVariableOffset(Boundary boundary, double projected, double displayedOffset, double convertedThreshold)
        {
            if (boundary.ParentFeatureBase is not WelrolorPath welrolorPath)
                return;

            var displayedValue = displayedOffset < convertedThreshold ? convertedThreshold : displayedOffset;
            var percentage = displayedValue / _overallOffset;
            if(percentage < 0)
                percentage = 0;

            welrolorPath.Offset.OffsetFactors[_indexInOffsetFactorsList] = percentage;
            UpdateVariableNodeLine(projected);

            UI.Units.ConvertUnit(_overallOffset, ShapeUIHelpers.GetDocumentUnit(), boundary.ParentFeatureBase.Offset.Offset.Unit, out var convertedUnit);
            UI.Units.ConvertUnit(boundary.ParentFeatureBase.Offset.Offset.MaxValue, boundary.ParentFeatureBase.Offset.Offset.Unit, ShapeUIHelpers.GetDocumentUnit(), out var convertedMaxVal);
            if (convertedMaxVal < _overallOffset)
            {
                boundary.ParentFeatureBase.Offset.Offset.MaxValue = convertedUnit;
            }
            boundary.ParentFeatureBase.Offset.Offset.CurrentValue = convertedUnit;
            boundary.UpdateBoundary();
        }

        private void UpdateVariableNodeLine(double projected)
        {
            // The node line runs from the origin minus the projection to the constrained cursor at
            // the origin plus the projection, so it is centred on the grabbed point.
            var newPoint = WelrolorCurveMouseInteractions.OffsetOriginPoint - (projected * WelrolorCurveMouseInteractions.OffsetDirection);
            WelrolorCurveMouseInteractions.VariableNodeLine = new Line(newPoint, Runtime.WelrolorEditMode.CursorPoint);
        }

        protected override void OnDragging(GetPointMouseEventArgs e)
        {
            // The target is resolved again on every drag event from the current hover state.
            Boundary boundary = GetTargetBoundary();
            if (boundary != null)
            {
                OffsetBoundary(boundary, e);
            }
        }

        private Boundary GetTargetBoundary()
        {
            // A hovered boundary wins; otherwise the boundary of the hovered curve's feature is
            // used.
            if (WelrolorCurveMouseInteractions.BoundaryHovered != null)
                return WelrolorCurveMouseInteractions.BoundaryHovered;
            else if (WelrolorCurveMouseInteractions.CurveHovered?.Binding is FeatureBase)
                return (WelrolorCurveMouseInteractions.CurveHovered?.Binding as FeatureBase)?.Boundary;
            else
                return null;
        }

        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            base.OnDynamicDraw(e);
            DrawCursorPoint(e.Display);
            DrawOffsetGuideline(e.Display);
            // The active view is redrawn after each dynamic draw so the label and guideline keep
            // up with the drag.
            RhinoDoc.ActiveDoc.Views.ActiveView.Redraw();
        }

        private void DrawCursorPoint(DisplayPipeline display)
        {
            display.DrawPoint(_cursorPoint, PointStyle.RoundControlPoint, 2, Runtime.Presets.Colors.CurveSegmentHighlight);
        }

        private void DrawOffsetGuideline(DisplayPipeline display)
        {
            // Dotted line from the origin to the constrained cursor, labelled with its length to
            // two decimals.
            var line = new Line(WelrolorCurveMouseInteractions.OffsetOriginPoint, Runtime.WelrolorEditMode.CursorPoint);
            var projLength = line.Length;
            
            // Text height is 0.618 of the shape font size in document units; the label sits at the
            // line's midpoint, moved back half a text height along the offset direction.
            UI.Units.ConvertUnit((Runtime.ShapeData.FontSize.CurrentValue*.618), Runtime.ShapeData.FontSize.Unit, Runtime.DocumentUnit.Unit, out var fontConverted);
            var p = line.PointAt(0.5) -  WelrolorCurveMouseInteractions.OffsetDirection * 0.5 * fontConverted;
            // The text plane's x axis is the reversed mouse-down tangent and its y axis is the
            // offset direction, so the text stays aligned with the grabbed curve.
            var plane = new Plane(p, (-1.0) * WelrolorCurveMouseInteractions.MouseDownTangent, WelrolorCurveMouseInteractions.OffsetDirection);

            var text = new Text3d(projLength.ToString(" 0.00"), plane, fontConverted);

            display.DrawDottedLine(line, System.Drawing.Color.Black);
            display.Draw3dText(text, System.Drawing.Color.Black);
        }

        /// <summary>
        /// Returns false when nothing is hovered. A missing boundary polyline is built first so
        /// that the snapshot holds one. The snapshot is taken before InitializeVariableOffset adds
        /// a factor domain entry, so Cancel can undo that entry too. Dragging is set before Get,
        /// which makes the key callbacks leave the arrow alone during the drag.
        /// </summary>
        internal override bool Initiate(EventHandler<CustomUndoEventArgs> undo)
        {
            _featureBase = GetTargetFeatureBase();
            if (_featureBase == null)
                return false;
            if (_featureBase.Boundary.BoundaryPolyline == null)
                _featureBase.Boundary.UpdateBoundary();

            var previousState = new OffsetState(_featureBase);
            var isVariableOffsetting = InitializeVariableOffset(_featureBase, out var originalFactor);

            Runtime.WelrolorEditMode.Dragging = true;
            var result = Get(true);
            return HandleResult(result, _featureBase, previousState, isVariableOffsetting, originalFactor, undo);
        }

        private FeatureBase GetTargetFeatureBase()
        {
            // Unlike GetTargetBoundary, this prefers the hovered curve's feature over the hovered
            // boundary's parent.
            return WelrolorCurveMouseInteractions.CurveHovered?.Binding is FeatureBase ? WelrolorCurveMouseInteractions.CurveHovered?.Binding as FeatureBase : WelrolorCurveMouseInteractions.BoundaryHovered?.ParentFeatureBase;
        }

        /// <summary>
        /// _overallOffset is set before any early return because uniform dragging needs it too.
        /// Only with the variable arrow on a WelrolorPath does it truncate the origin parameter to
        /// an int, take that index's existing factor from the curve polyline, add a domain entry
        /// there and record its index; only that case returns true.
        /// </summary>
        private bool InitializeVariableOffset(FeatureBase featureBase, out double originalFactor)
        {
            originalFactor = 0.0;
            UI.Units.ConvertUnit(featureBase.Offset.Offset.CurrentValue, featureBase.Offset.Offset.Unit, ShapeUIHelpers.GetDocumentUnit(), out _overallOffset);

            if (Runtime.WelrolorEditMode.CursorArrow != CursorArrows.Offset_Variable)
                return false;

            if (featureBase is not WelrolorPath welrolorPath)
                return false; // Variables only for Paths

            int intParameter = (int)WelrolorCurveMouseInteractions.OffsetOriginPointParameter;
            originalFactor = welrolorPath.Offset.GetOffsetFromOriginalIndex((welrolorPath.CustomCurve.CurvePolyline), intParameter) / _overallOffset;
            welrolorPath.Offset.AddOffsetFactorsDomain(welrolorPath, originalFactor, intParameter, out _);
            _indexInOffsetFactorsList = welrolorPath.Offset.CurveDomain.IndexOf(intParameter);
            return true;
        }
        public override void Finish()
        {
            base.Finish();
        }

        /// <summary>
        /// An accepted point begins an undo record, copies the raw cursor into both edit mode
        /// cursor fields and returns true. Every other result returns false: Cancel first disables
        /// redraw, restores the snapshot and calls Cancel. Then, if the mouse is no longer near the
        /// feature's boundary, the feature gets a mouse leave and the edit mode is disabled.
        /// </summary>
        private bool HandleResult(GetResult result, FeatureBase featureBase, OffsetState state, bool isVariableOffsetting, double originalFactor, EventHandler<CustomUndoEventArgs> undo)
        {
            if (result == GetResult.Point)
            {
                BeginUndoRecord(undo);

                Runtime.WelrolorEditMode.CursorPoint = _cursorPoint;
                Runtime.WelrolorEditMode.CursorPointTemporary = _cursorPoint;
                return true; 
            }

            if (result == GetResult.Cancel)
            {
                RhinoDoc.ActiveDoc.Views.EnableRedraw(false, false, false);
                RestoreOriginalState(featureBase, state, isVariableOffsetting, originalFactor);
                Cancel();
            }

            Boundary boundary;
            if (!WelrolorCurveMouseInteractions.TryFindClosestBoundary(new[] { featureBase.Boundary }, Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs, out boundary, out _))
            {
                featureBase?.OnMouseLeave(Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
                Runtime.WelrolorEditMode.Disable();
            }

            // The arrow is cleared only when Shift is released, so a held Shift keeps the offset
            // arrow for the next grab.
            if (UI.Events.IsShiftKeyUp && !UI.Events.IsShiftKeyDown)
                Runtime.WelrolorEditMode.CursorArrow = CursorArrows.None;
            return false;
        }

        /// <summary>
        /// Reverses everything the drag changed by writing back the stored polyline, rib lines,
        /// offset values and enabled flag, and then leaves hover and disables the edit mode.
        /// </summary>
        private void RestoreOriginalState(FeatureBase featureBase, OffsetState state, bool isVariableOffsetting, double originalFactor)
        {
            featureBase.Boundary.BoundaryPolyline = state.OriginalBoundary;
            featureBase.Boundary.DisplayRibLines = state.DisplayRibline;
            featureBase.Offset.ReadDeepCopy(state.OriginalOffset);
            featureBase.BoundaryEnabled = state.OriginalBoundaryEnabled;
            
            featureBase?.OnMouseLeave(Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
            Runtime.WelrolorEditMode.Disable();
        }
    }
}
