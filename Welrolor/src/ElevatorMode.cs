/*
 * Handles an interactive drag that raises or lowers a sloped curve feature along the cursor
 * plane's normal, like an elevator. Initiate first snapshots the feature's matrices and curve. If
 * a control point or a two-point segment is hovered, it splits the slope segments there so the
 * dragged part can move on its own. It then runs the point loop, in which OnDragging turns each
 * mouse position into a drag vector and UpdateGeometry rebuilds the preview slopes from the
 * snapshots. A left click commits the preview, and a right click restores the saved matrices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Welrolor
{
    /// <summary>
    /// A Dragging-derived get-point tool: the fields below are filled in Initiate and then read on
    /// every OnDragging call, so Initiate must run before the point loop starts.
    /// </summary>
    internal class ElevatorMode : Dragging
    {
        /// <summary>
        /// Plane through the mouse-down point whose unit X axis is the cursor plane's normal; drag
        /// hits are measured along that axis only.
        /// </summary>
        private Plane m_elevator_plane;

        /// <summary>
        /// Total offset from the mouse-down point, always parallel to the elevator plane's X axis;
        /// recomputed from scratch on each drag event rather than accumulated.
        /// </summary>
        private Vector3d m_elevator_vector;

        /// <summary>
        /// Raw cursor hit (plane intersection or snap), drawn as the X marker; unlike the runtime
        /// cursor point it is not constrained to the drag axis.
        /// </summary>
        private Point3d m_CursorPoint;

        /// <summary>
        /// Feature being edited, taken from the hovered curve's binding when Initiate starts.
        /// </summary>
        private FeatureBase customCurve;

        /// <summary>
        /// Curve that previews are rebuilt from; whole-curve drags translate a duplicate of it, and
        /// it is replaced by the shifted master curve when the dragged part sits at the curve's
        /// start.
        /// </summary>
        private Curve m_Curve_Current;

        /// <summary>
        /// Row-by-row copy of the display Greville points taken in Initiate; Point3d is a value
        /// type, so later edits to the live matrix do not reach it.
        /// </summary>
        private Point3d[][] m_grevilleMatrix_o;
        /// <summary>
        /// Matrices captured before any split; drag offsets are applied to its display points, the
        /// split methods read its slope segments, and Cancel restores it.
        /// </summary>
        private CurveMatrices m_cm_o;

        /// <summary>
        /// Matrices captured right after the split, used as the base when the whole master curve is
        /// shifted during a drag.
        /// </summary>
        private CurveMatrices m_cm_o_AfterSplit;

        /// <summary>
        /// Index of the slope segment ending at the dragged start point, or negative when there is
        /// none; ReplacePoint only re-slopes it when it is zero or more.
        /// </summary>
        private int _slopesegmentPrevious;

        /// <summary>
        /// Index of the slope segment starting at the dragged end point, or negative when there is
        /// none.
        /// </summary>
        private int _slopesegmentNext;

        private Point3d _firstSegment_nextpt;

        /// <summary>
        /// Segment start parameters and rises recorded by MemorizeSegmentSetSlopeParam right after
        /// a split; the rises are fed straight back into UpdateSlopeSegmentsSlope.
        /// </summary>
        private List<double> _t0s_On_All_SlopeSegments;
        private List<double> _rise_On_All_SlopeSegments;

        /// <summary>
        /// Extents of the translated preview curve, reported to the display so that the moved curve
        /// is included in the view's bounding box.
        /// </summary>
        private BoundingBox m_boundingBox;

        /// <summary>
        /// Keeps transparent commands on but turns off constraint options, tab mode, snap cursors
        /// and ortho so the only freedom is along the elevator axis.
        /// </summary>
        internal ElevatorMode()
        {
            // Setting up the cursor plane and initial point, both of which may be changed in OnDragging.
            m_CursorPoint = Runtime.WelrolorEditMode.CursorPoint;

            // Enter GetPoint just like the transform tool
            EnableTransparentCommands(true);
            PermitElevatorMode(0);
            PermitConstraintOptions(false);
            PermitElevatorMode(0);
            PermitTabMode(false);
            EnableObjectSnapCursors(false);
            PermitOrthoSnap(false);
            SetCommandPrompt("Shaping");

            if (WelrolorCurveMouseInteractions.CurveHovered?.Binding is FeatureBase)
            {
                // Plane(origin, xDirection, yDirection): X is the cursor plane normal and Y is the
                // camera's X direction, so the plane contains the drag axis and roughly faces the
                // viewer, which keeps the pick ray from running parallel to it.
                m_elevator_plane = new Plane(
                    WelrolorCurveMouseInteractions.MouseDownPoint,
                    Runtime.WelrolorEditMode.CursorPlane.Normal,
                    RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.CameraX);
            }
        }

        /// <summary>
        /// Converts the mouse position into m_elevator_vector and refreshes the preview; with no
        /// snap the pick ray is hit against the elevator plane, otherwise the snapped point is
        /// used.
        /// </summary>
        protected override void OnDragging(GetPointMouseEventArgs e)
        {
            if (e.Source.OsnapEventType == Rhino.ApplicationSettings.OsnapModes.None)
            {
                e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out var cursorFirstMouseDownLine);

                // The ray and plane parameter a locates the hit; the elevator plane is only set in
                // the constructor when a FeatureBase was hovered.
                Intersection.LinePlane(cursorFirstMouseDownLine, m_elevator_plane, out var a);

                m_CursorPoint = cursorFirstMouseDownLine.PointAt(a);

                // Vector3d times Vector3d is a dot product here, so this projects the offset onto
                // the unit X axis: with X = (0,0,1) and a hit at mouse-down + (3,1,2) the vector
                // becomes (0,0,2).
                m_elevator_vector = (cursorFirstMouseDownLine.PointAt(a) - WelrolorCurveMouseInteractions.MouseDownPoint) * m_elevator_plane.XAxis * m_elevator_plane.XAxis;

                Osnap_triggered = false;
            }
            else //if OSnap is active, ignore the elevator plane
            {
                m_CursorPoint = SnapAndAvoidGhost(m_elevator_plane, e);
                // Same projection as above, so a snapped point also contributes only its component
                // along the drag axis.
                m_elevator_vector = (m_CursorPoint - WelrolorCurveMouseInteractions.MouseDownPoint) * m_elevator_plane.XAxis * m_elevator_plane.XAxis;
            }

            // This MUST occur before UpdateGeometry/HoverToCPSegment
            Runtime.WelrolorEditMode.CursorPoint = WelrolorCurveMouseInteractions.MouseDownPoint + m_elevator_vector;

            var tag = WelrolorCurveMouseInteractions.CurveHovered?.Binding as FeatureBase;

            // Skips the rebuild when the constrained point has not moved since the last update,
            // since mouse moves across the axis give the same vector.
            if (tag != null && cursorPoint_o != Runtime.WelrolorEditMode.CursorPoint)
            {
                UpdateGeometry(tag);
            }
        }
        /// <summary>
        /// Feeds the stored preview extents to the display pipeline; m_boundingBox is only assigned
        /// for whole-curve drags.
        /// </summary>
        protected override void OnCalculateBoundingBox(
            object sender, CalculateBoundingBoxEventArgs e)
        {
            e.IncludeBoundingBox(m_boundingBox);
        }

        /// <summary>
        /// Builds one preview frame: either translates the whole curve or moves the hovered point
        /// or segment, shifting the master curve when needed, then re-slopes the neighbours through
        /// ReplacePoint and refreshes the feature's display and hover state.
        /// </summary>
        private void UpdateGeometry(FeatureBase tag)
        {
            Point3d start = new Point3d(), end = new Point3d();

            var case2 = false;
            // custom curve movement
            if (Runtime.WelrolorEditMode.HoverLocation == HoverLocations.WholeCurve)
            {
                // translate the custom curve
                var transformation = Transform.Translation(m_elevator_vector);
                // Duplicating m_Curve_Current each frame means the translation is always total
                // offset from the captured curve, never stacked on the last frame.
                var _customCurve = m_Curve_Current.DuplicateCurve();
                _customCurve.Transform(transformation);
                tag.ModifiedCurve = _customCurve;
                m_boundingBox = tag.ModifiedCurve.GetBoundingBox(false);

            }
            else
            {
                // vertical curve movement
                if (Runtime.WelrolorEditMode.HoverLocation == HoverLocations.CurveControlPoint)
                {
                    var cpindex_i = tag.CurveMatrices.HoveredAddress[0][0];
                    var cpindex_j = tag.CurveMatrices.HoveredAddress[0][1];
                    // Offset is added to the pre-split snapshot, not the live matrix, so each
                    // frame starts from the same original elevation.
                    start = m_cm_o.GrevilleMatrixOriginalDisplay[cpindex_i][cpindex_j] + m_elevator_vector;
                    end = new Point3d(start);

                    // The first Greville point of the first row starts the curve, so moving it
                    // means shifting the whole master curve.
                    case2 = (cpindex_i == 0 && cpindex_j == 0);
                }

                // slope segment movement
                else if (Runtime.WelrolorEditMode.HoverLocation == HoverLocations.CurveSegment)
                {
                    var cpindex_i = tag.CurveMatrices.HoveredAddress[0][0];
                    var cpindex_j = tag.CurveMatrices.HoveredAddress[0][1];
                    var cpindex_i2 = tag.CurveMatrices.HoveredAddress[1][0];
                    var cpindex_j2 = tag.CurveMatrices.HoveredAddress[1][1];

                    // Both segment end points move by the same vector, so the hovered segment
                    // keeps its slope and only its neighbours change.
                    start = m_cm_o.GrevilleMatrixOriginalDisplay[cpindex_i][cpindex_j] + m_elevator_vector;
                    end = m_cm_o.GrevilleMatrixOriginalDisplay[cpindex_i2][cpindex_j2] + m_elevator_vector;

                    // Shift the master curve when a following segment exists and there is no
                    // preceding one, or on a closed curve when the neighbours wrap across the seam
                    // (previous is the last segment or next is the first).
                    case2 = _slopesegmentNext >= 0 && (_slopesegmentPrevious < 0 || (tag.CurveMatrices.MasterCurve.IsClosed && (_slopesegmentPrevious == m_cm_o_AfterSplit.SlopeSegments.Length - 1 || _slopesegmentNext == 0)));
                }

                if (case2)
                {
                    // translate everything, including the master curve
                    var tmp = new CurveMatrices(m_cm_o_AfterSplit);
                    // Starts from the post-split copy so the shift is applied once per frame
                    // against fixed data rather than compounding.
                    tmp.TransformMasterCurve(Transform.Translation(m_elevator_vector));

                    tag.CurveMatrices = new CurveMatrices(tmp);
                    // Later preview rebuilds in ReplacePoint use this shifted curve as their
                    // parent.
                    m_Curve_Current = tmp.MasterCurve.DuplicateCurve();
                }

                // Runs for every non-whole-curve drag so the neighbouring slopes always end at the
                // new start and end elevations.
                ReplacePoint(tag, start, end);
            }
            // Uses customCurve from Initiate rather than tag, re-deriving its slope segments from
            // whatever ModifiedCurve now holds.
            customCurve.CurveMatrices.UpdateSlopeSegments(customCurve.ModifiedCurve);

            if (tag.Boundary != null)
            {
                tag.Boundary.UpdateBoundary();
            }

            // Recording the constrained point here is what lets the guard in OnDragging skip
            // identical frames.
            cursorPoint_o = Runtime.WelrolorEditMode.CursorPoint;
            tag.CurveMatrices.ReloadDisplay();
            // Re-run hover detection against the rebuilt matrices, which is why the runtime cursor
            // point must already be updated.
            WelrolorCurveMouseInteractions.HoverToCPSegment(tag.CurveMatrices);
        }

        /// <summary>
        /// Recomputes only the slopes of the segments next to the dragged part, so their far ends
        /// stay fixed and their near ends meet start and end; all other domains and slopes are
        /// passed through unchanged.
        /// </summary>
        private void ReplacePoint(FeatureBase tag, Point3d start, Point3d end)
        {
            // Prefers the in-progress modified segments so that the neighbours' far end points
            // come from the current preview.
            var tmp = tag.CurveMatrices.SlopeSegmentsModified ?? tag.CurveMatrices.SlopeSegments;

            var tmpSlopes = tmp.Select(x => x.Slope).ToArray();
            var tmpDoms = tmp.Select(x => x.DomainAtParentCurve).ToArray();
            var projection = Transform.PlanarProjection(Plane.WorldXY);

            if (_slopesegmentPrevious >= 0)
            {
                var pt = tmp[_slopesegmentPrevious].Segment.PointAtStart;

                var pt_start = start;

                var dist = tmp[_slopesegmentPrevious].GetSegmentRun();

                // Rise over run from the fixed segment start to the new start: a start at Z=10,
                // dragged point at Z=14 and run 20 gives 0.4; a zero run makes the double division
                // non-finite.
                var new_slope = (pt_start.Z - pt.Z) / dist;
                tmpSlopes[_slopesegmentPrevious] = new_slope;
            }

            if (_slopesegmentNext >= 0)
            {
                var pt_end = end;
                var pt_next = tmp[_slopesegmentNext].Segment.PointAtEnd;
                var dist = tmp[_slopesegmentNext].GetSegmentRun();

                // Run from the new end to the fixed segment end: end at Z=14, next end at Z=12 and
                // run 10 gives -0.2.
                var new_slope = (pt_next.Z - pt_end.Z) / dist;
                tmpSlopes[_slopesegmentNext] = new_slope;
            }

            // Rebuilds the modified slope segments on m_Curve_Current from the copied domains and
            // adjusted slopes.
            tag.CurveMatrices.OnDynamicUpdateSlopeSegments(m_Curve_Current, tmpDoms, tmpSlopes, true);
        }

        /// <summary>
        /// Draws the raw cursor mark, a dotted guide from the mouse-down point to the
        /// axis-constrained point, and, when a snap is active, a second guide out to the snap
        /// point.
        /// </summary>
        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            base.OnDynamicDraw(e);
            e.Display.DrawPoint(m_CursorPoint, PointStyle.X, 2, Runtime.Presets.Colors.CurveSegmentHighlight);
            var cursorToFeaturePointLine = new Line(WelrolorCurveMouseInteractions.MouseDownPoint, Runtime.WelrolorEditMode.CursorPoint);
            e.Display.DrawDottedLine(cursorToFeaturePointLine, System.Drawing.Color.Black);

            if (e.Source.OsnapEventType != Rhino.ApplicationSettings.OsnapModes.None)
            {
                var cursorToOsnapLine = new Line(Runtime.WelrolorEditMode.CursorPoint, e.CurrentPoint);
                e.Display.DrawDottedLine(cursorToOsnapLine, System.Drawing.Color.Black);
            }
            // Forces a redraw of the active view after drawing.
            RhinoDoc.ActiveDoc.Views.ActiveView.Redraw();
        }

        /// <summary>
        /// Prepares a two-point segment for dragging: keeps the hovered range as its own set of
        /// slope domains and replaces the stretches out to the previous and next control points
        /// with straight slopes, then records the neighbour segment indices that ReplacePoint
        /// adjusts.
        /// </summary>
        private void SplitSlopeSegmentWithinCPSegment()
        {
            // get projection vectors
            var projection = Transform.PlanarProjection(Plane.WorldXY);

            // make list of domains and slopes
            var master_curve = ((CurveObject)customCurve.CustomCurve).CurveGeometry;
            var hoveredAddress_i = customCurve.CurveMatrices.HoveredAddress[0][0];
            var hoveredAddress_j = customCurve.CurveMatrices.HoveredAddress[0][1];

            var pt_4 = customCurve.CurveMatrices.GrevilleMatrixOriginalDisplay[hoveredAddress_i][hoveredAddress_j];
            var pt_5 = customCurve.CurveMatrices.GrevilleMatrixOriginalDisplay[hoveredAddress_i][hoveredAddress_j];

            var domains = m_cm_o.SlopeSegments.Select(i => i.DomainAtParentCurve).ToList();
            var slopes = m_cm_o.SlopeSegments.Select(i => i.Slope).ToList();

            double[] t = new double[0];
            var affectedCurveDomain = new Interval(0, 0);

            var hoveredAddress_i2 = customCurve.CurveMatrices.HoveredAddress[1][0];
            var hoveredAddress_j2 = customCurve.CurveMatrices.HoveredAddress[1][1];

            pt_5 = customCurve.CurveMatrices.GrevilleMatrixOriginalDisplay[hoveredAddress_i2][hoveredAddress_j2];
            // The code treats the returned t values as parameters normalized to 0..1 along the
            // master curve.
            Sketching.FindDisplayPointOnCurve(customCurve.CurveMatrices.MasterCurve, new[] { pt_4, pt_5 }, out var _, out t);
            // set affected field
            if (t[0] == 1)
            {
                t[0] = 0;
            }
            if (t[1] == 0)
            {
                t[1] = 1;
            }

            affectedCurveDomain = new Interval(t[0], t[1]);

            // make list of domains and slopes
            var t0t1 = new Interval(Math.Round(t[0], 4), Math.Round(t[1], 4));
            var domainsWithinAffectedSegment = new List<double>();
            var slopesWithinAffectedSegment = new List<double>();

            // loop through domains and populate lists of domains and slopes that are within affected curve
            for (var i = 0; i < m_cm_o.SlopeSegments.Length; i++)
            {
                var val = m_cm_o.SlopeSegments[i].DomainAtParentCurve.T0;
                // A boundary strictly inside the range is paired with the slope of the segment
                // before it, which is the one covering the stretch leading up to that boundary.
                if (t0t1.IncludesParameter(Math.Round(val, 4), true))
                {
                    domainsWithinAffectedSegment.Add(val); // added times to cps that are within the affected segment
                    slopesWithinAffectedSegment.Add(m_cm_o.SlopeSegments[i - 1].Slope);
                }
                else if (t0t1.IncludesParameter(Math.Round(val, 4)))
                {
                    domainsWithinAffectedSegment.Add(val);
                    slopesWithinAffectedSegment.Add(m_cm_o.SlopeSegments[i].Slope);
                }
            }

            var lastDomainofMoved_t1 = m_cm_o.SlopeSegments[m_cm_o.SlopeSegments.Length - 1].DomainAtParentCurve.T1;
            // The last segment's end is not any segment's T0, so it is tested on its own to close
            // the list.
            if (t0t1.IncludesParameter(Math.Round(lastDomainofMoved_t1, 4)))
            {
                domainsWithinAffectedSegment.Add(lastDomainofMoved_t1); // add the endpoint
                slopesWithinAffectedSegment.Add(m_cm_o.SlopeSegments[m_cm_o.SlopeSegments.Length - 1].Slope);
            }

            // If the range starts before its first internal boundary, that leading piece is
            // inserted as its own domain with the slope it already had.
            if (domainsWithinAffectedSegment.Count != 0 && Math.Round(affectedCurveDomain.T0, 5) != Math.Round(domainsWithinAffectedSegment[0], 5))
            {
                var domain = new Interval(affectedCurveDomain.T0, domainsWithinAffectedSegment[0]);
                double slope = slopesWithinAffectedSegment[0];
                SlopeSetting.InsertDomain(domain, slope, ref domains, ref slopes);
            }

            if (domainsWithinAffectedSegment.Count != 0 && Math.Round(affectedCurveDomain.T1, 5) !=
                         Math.Round(domainsWithinAffectedSegment.Last(), 5))
            {
                var domain = new Interval(domainsWithinAffectedSegment.Last(), t0t1.T1);
                // The trailing piece takes the slope of the last original segment starting at or
                // before the final boundary, i.e. the one it already lay on.
                double slope = m_cm_o.SlopeSegments.Last(x => x.DomainAtParentCurve.T0 <= domainsWithinAffectedSegment.Last()).Slope;
                SlopeSetting.InsertDomain(domain, slope, ref domains, ref slopes);
            }

            // if it has a next segment
            var segment1 = Sketching.FindMatrixPreviousAddress(customCurve.CurveMatrices.GrevilleMatrixOriginal,
                customCurve.CurveMatrices.HoveredAddress[0], out int[] indicesFromCP1);

            var segment2 = Sketching.FindMatrixNextAddress(customCurve.CurveMatrices.GrevilleMatrixOriginal,
                customCurve.CurveMatrices.HoveredAddress[1], out int[] indicesFromCP2);

            // When a control point precedes the segment, the stretch from it to the segment start
            // gets one straight slope joining their current elevations.
            if (segment1)
            {
                Sketching.FindDisplayPointOnCurve(customCurve.CurveMatrices.MasterCurve,
                    new[] { customCurve.CurveMatrices.GrevilleMatrixOriginal[indicesFromCP1[0]][indicesFromCP1[1]] },
                    out var _, out var t0);


                // On a closed curve with the range starting at the seam, the end becomes 1 so the
                // stretch runs forward to the seam instead of collapsing.
                var domainOfAffectedCurve = new Interval(t0[0],
                    customCurve.CurveMatrices.MasterCurve.IsClosed && affectedCurveDomain.T0 == 0 && t[0] == 0
                        ? 1
                        : affectedCurveDomain.T0);

                var elevationOfAffectedCurve =
                    customCurve.CurveMatrices.GrevilleMatrixOriginalDisplay[indicesFromCP1[0]][indicesFromCP1[1]];

                var segmentToAffect =
                    Sketching.SubCurve(customCurve.CurveMatrices.MasterCurve, domainOfAffectedCurve);

                segmentToAffect.Transform(projection);
                // Length after projection onto world XY is the horizontal run used as the slope
                // divisor.
                var runOfAffectedCurve = segmentToAffect.GetLength();

                // Rise from the previous point up to the segment start: previous Z=5, pt_4 Z=8 and
                // run 30 give slope 0.1.
                var deltaElevationOfAffectedCurve = pt_4.Z - elevationOfAffectedCurve.Z;

                // insert sloped segment
                SlopeSetting.InsertDomain(domainOfAffectedCurve, deltaElevationOfAffectedCurve / runOfAffectedCurve,
                    ref domains, ref slopes);
            }

            if (segment2)
            {
                Sketching.FindDisplayPointOnCurve(customCurve.CurveMatrices.MasterCurve,
                    new[] { customCurve.CurveMatrices.GrevilleMatrixOriginal[indicesFromCP2[0]][indicesFromCP2[1]] },
                    out var _, out var t0);

                // Remaps 1 to 0 and 0 to 1 so the stretch after the segment also stays increasing
                // across a closed curve's seam.
                var domainOfAffectedCurve = new Interval(affectedCurveDomain.T1 == 1 ? 0 : affectedCurveDomain.T1,
                    t0[0] == 0 ? 1 : t0[0]);

                var elevationOfAffectedCurve =
                    customCurve.CurveMatrices.GrevilleMatrixOriginalDisplay[indicesFromCP2[0]][indicesFromCP2[1]];

                var segmentToAffect =
                    Sketching.SubCurve(customCurve.CurveMatrices.MasterCurve, domainOfAffectedCurve);

                segmentToAffect.Transform(projection);
                var runOfAffectedCurve = segmentToAffect.GetLength();

                var deltaElevationOfAffectedCurve = elevationOfAffectedCurve.Z - pt_5.Z;

                // insert sloped segment
                SlopeSetting.InsertDomain(domainOfAffectedCurve, deltaElevationOfAffectedCurve / runOfAffectedCurve,
                    ref domains, ref slopes);
            }
            // Drops slivers that the insertions may leave before the lists are applied.
            SlopeSetting.CleanUpSmallDomains(ref domains, ref slopes);

            customCurve.CurveMatrices.UpdateSlopeSegmentsWithDomainsAndSlopes(domains, slopes);

            // Rebuilds the segments on the document curve's geometry, not on m_Curve_Current.
            customCurve.CurveMatrices.UpdateSlopeSegments(master_curve);

            // memorize segment set slope param and ONLY allow CPs within the set to be edited...

            Sketching.MemorizeSegmentSetSlopeParam(customCurve.CurveMatrices, out _t0s_On_All_SlopeSegments,
                out _rise_On_All_SlopeSegments);

            // Re-applies the recorded rises so the segment slopes match the values just memorized.
            customCurve.CurveMatrices.UpdateSlopeSegmentsSlope(_rise_On_All_SlopeSegments);

            // Looked up at the segment's start and end parameters; ReplacePoint re-slopes these
            // during the drag.
            _slopesegmentPrevious =
                Sketching.FindSlopeSegmentPreviousIndex(customCurve.CurveMatrices,
                    t[0]);

            _slopesegmentNext =
                Sketching.FindSlopeSegmentNextIndex(customCurve.CurveMatrices,
                    t[1]);
            customCurve.CurveMatrices.ReloadDisplay();
        }

        /// <summary>
        /// Single control point version of the split: the stretch from the previous control point
        /// to the hovered one and from it to the next control point each get one straight slope, so
        /// the point can move with only those two neighbours changing.
        /// </summary>
        private void SplitSlopeSegmentWithinCP()
        {
            // get projection vectors
            var projection = Transform.PlanarProjection(Plane.WorldXY);

            // make list of domains and slopes
            var master_curve = ((CurveObject)customCurve.CustomCurve).CurveGeometry;
            var hoveredAddress_i = customCurve.CurveMatrices.HoveredAddress[0][0];
            var hoveredAddress_j = customCurve.CurveMatrices.HoveredAddress[0][1];

            var pt_4 = customCurve.CurveMatrices.GrevilleMatrixOriginalDisplay[hoveredAddress_i][hoveredAddress_j];

            var domains = m_cm_o.SlopeSegments.Select(i => i.DomainAtParentCurve).ToList();
            var slopes = m_cm_o.SlopeSegments.Select(i => i.Slope).ToList();

            // Only one parameter is needed, so t[0] serves as both the end of the preceding
            // stretch and the start of the following one.
            Sketching.FindDisplayPointOnCurve(customCurve.CurveMatrices.MasterCurve, new[] { pt_4 }, out var _, out var t);

            // if it has a next segment
            var segment1 = Sketching.FindMatrixPreviousAddress(customCurve.CurveMatrices.GrevilleMatrixOriginal,
                customCurve.CurveMatrices.HoveredAddress[0], out var indicesFromCP1);

            var segment2 = Sketching.FindMatrixNextAddress(customCurve.CurveMatrices.GrevilleMatrixOriginal,
                customCurve.CurveMatrices.HoveredAddress[0], out var indicesFromCP2);
            if (segment1)
            {
                Sketching.FindDisplayPointOnCurve(customCurve.CurveMatrices.MasterCurve,
                    new[] { customCurve.CurveMatrices.GrevilleMatrixOriginal[indicesFromCP1[0]][indicesFromCP1[1]] },
                    out var _, out var t0);

                // A closed curve whose hovered point sits at the seam (t=0) uses 1 as the end,
                // keeping the preceding interval increasing.
                var domainOfAffectedCurve = new Interval(t0[0],
                    customCurve.CurveMatrices.MasterCurve.IsClosed && t[0] == 0 ? 1 : t[0]);

                var elevationOfAffectedCurve =
                    customCurve.CurveMatrices.GrevilleMatrixOriginalDisplay[indicesFromCP1[0]][indicesFromCP1[1]];

                var segmentToAffect =
                    Sketching.SubCurve(customCurve.CurveMatrices.MasterCurve, domainOfAffectedCurve);

                segmentToAffect.Transform(projection);
                var runOfAffectedCurve = segmentToAffect.GetLength();

                var deltaElevationOfAffectedCurve = pt_4.Z - elevationOfAffectedCurve.Z;

                // insert sloped segment
                SlopeSetting.InsertDomain(domainOfAffectedCurve, deltaElevationOfAffectedCurve / runOfAffectedCurve,
                    ref domains, ref slopes);
            }

            if (segment2)
            {
                Sketching.FindDisplayPointOnCurve(customCurve.CurveMatrices.MasterCurve,
                    new[] { customCurve.CurveMatrices.GrevilleMatrixOriginal[indicesFromCP2[0]][indicesFromCP2[1]] },
                    out var _, out var t0);

                // A next point reported at 0 means the seam, so 1 is used to close the stretch.
                var domainOfAffectedCurve = new Interval(t[0], t0[0] == 0 ? 1 : t0[0]);

                var elevationOfAffectedCurve =
                    customCurve.CurveMatrices.GrevilleMatrixOriginalDisplay[indicesFromCP2[0]][indicesFromCP2[1]];

                var segmentToAffect =
                    Sketching.SubCurve(customCurve.CurveMatrices.MasterCurve, domainOfAffectedCurve);

                segmentToAffect.Transform(projection);
                var runOfAffectedCurve = segmentToAffect.GetLength();

                var deltaElevationOfAffectedCurve = elevationOfAffectedCurve.Z - pt_4.Z;

                // insert sloped segment
                SlopeSetting.InsertDomain(domainOfAffectedCurve, deltaElevationOfAffectedCurve / runOfAffectedCurve, ref domains,
                    ref slopes);
            }

            SlopeSetting.CleanUpSmallDomains(ref domains, ref slopes);

            customCurve.CurveMatrices.UpdateSlopeSegmentsWithDomainsAndSlopes(domains, slopes);

            customCurve.CurveMatrices.UpdateSlopeSegments(master_curve);

            // memorize segment set slope param and ONLY allow CPs within the set to be edited...

            Sketching.MemorizeSegmentSetSlopeParam(customCurve.CurveMatrices, out _t0s_On_All_SlopeSegments,
                out _rise_On_All_SlopeSegments);

            customCurve.CurveMatrices.UpdateSlopeSegmentsSlope(_rise_On_All_SlopeSegments);

            // Both neighbours are looked up at the same parameter, since the point is both the end
            // of one segment and the start of the next.
            _slopesegmentPrevious = Sketching.FindSlopeSegmentPreviousIndex(customCurve.CurveMatrices, t[0]); 

            _slopesegmentNext = Sketching.FindSlopeSegmentNextIndex(customCurve.CurveMatrices, t[0]);
            customCurve.CurveMatrices.ReloadDisplay();
        }

        public override void Finish()
        {
            base.Finish();
        }

        /// <summary>
        /// Runs the whole drag: snapshot, optional split, point loop, then commit or revert;
        /// returns true only when a point was picked while a curve was still hovered.
        /// </summary>
        internal override bool Initiate(EventHandler<CustomUndoEventArgs> undo)
        {
            var intersected = false;
            customCurve = WelrolorCurveMouseInteractions.CurveHovered.Binding as FeatureBase;

            if (Runtime.WelrolorEditMode.HoverLocation == HoverLocations.None)
            {
                WelrolorCurveMouseInteractions.TryEnableWelrolorCursor(customCurve,
                    Runtime.WelrolorEditMode.WelrolorMouseCallbackEventArgs);
            }

            // Kept before any split so the pre-drag Greville positions survive later edits.
            m_grevilleMatrix_o = customCurve.CurveMatrices.GrevilleMatrixOriginalDisplay
                .Select(x => x.Clone() as Point3d[]).ToArray();


            // Only read back on a whole-curve commit, so the document transform starts from the
            // untouched feature.
            var fc_o =
                customCurve.CreateDeepCopy(); // need to create a whole new deep copy to revert back to original

            // store original for vertical update
            m_cm_o = new CurveMatrices(customCurve.CurveMatrices);
            // Taken from the document object's geometry before splitting, so whole-curve previews
            // translate the unsplit curve.
            m_Curve_Current = ((CurveObject)customCurve.CustomCurve).CurveGeometry.DuplicateCurve();

            // this is where we perform a "split" on the original curve to allow it be manipulated
            // case 4: we're trying to add a CP to a segment with an existing CP
            if (Runtime.WelrolorEditMode.HoverLocation == HoverLocations.CurveControlPoint)
            {
                //need to take the custom curve and do a vertical slope reassignment in those two points
                SplitSlopeSegmentWithinCP();
            }

            else if (Runtime.WelrolorEditMode.HoverLocation == HoverLocations.CurveSegment)
            {
                if (customCurve.CurveMatrices.HoveredAddress.Length == 2)
                {
                    // case 5: we're trying to subdivide a segment with two end cps
                    SplitSlopeSegmentWithinCPSegment();
                }
            }
            // post original split so we can revert back
            m_cm_o_AfterSplit = new CurveMatrices(customCurve.CurveMatrices);
            // Blocks here while OnDragging and OnDynamicDraw update the preview for each mouse
            // event.
            var getResult = Get(true); // calls OnDynamicDraw

            //Left-click.
            if (getResult == GetResult.Point)
            {
                // Undo recording starts before the feature or document is changed.
                BeginUndoRecord(undo);
                if (WelrolorCurveMouseInteractions.CurveHovered != null)
                {
                    intersected = true;

                    if (customCurve.ModifiedCurve != null)
                    {
                        // modify surface directly if a custom curve is moved
                        if (Runtime.WelrolorEditMode.HoverLocation == HoverLocations.WholeCurve)
                        {
                            // return all the original values before the transformation
                            customCurve.ReadFromDeepCopy(fc_o);

                            // The same total offset used in the preview, so the committed position
                            // matches the last drawn frame.
                            var transformation = Transform.Translation(this.m_elevator_vector);

                            // need to remove the slope segmentmodified because otherwise it will read from the deep copy and wipe out the mods
                            // reset slope segment mod will read the custom curve object and set it to slopesegments object
                            customCurve.ModifiedCurve = null;

                            // Redraw is paused while the document object is replaced and edit mode
                            // is switched off, then re-enabled.
                            RhinoDoc.ActiveDoc.Views.EnableRedraw(false, false, false);
                            // Applies the offset to the document object itself; the final true
                            // replaces the original instead of adding a copy.
                            RhinoDoc.ActiveDoc.Objects.Transform(customCurve.CustomCurve, transformation, true);
                            Runtime.WelrolorEditMode.Disable();
                            RhinoDoc.ActiveDoc.Views.EnableRedraw(true, true, true);

                        }
                        // modify slope segment set
                        else
                        {
                            if (customCurve.CurveMatrices.SlopeSegmentsModified != null)
                            {
                                // Each modified segment is rebuilt into the permanent array
                                // through the SlopeSegment constructor before the modified list is
                                // cleared.
                                customCurve.CurveMatrices.SlopeSegments = customCurve.CurveMatrices.SlopeSegmentsModified
                                    .Select(x => new SlopeSegment(x)).ToArray();
                            }

                            customCurve.CurveMatrices.SlopeSegmentsModified = null;
                            // Runs after the modified list is cleared so the segments are derived
                            // from the kept array and the committed curve.
                            customCurve.CurveMatrices.UpdateSlopeSegments(customCurve.ModifiedCurve);

                            // Pushes the committed curve into the hovered curve before
                            // ModifiedCurve is cleared below.
                            WelrolorCurveMouseInteractions.CurveHovered.UpdateCurveGeometry(customCurve.ModifiedCurve);
                            WelrolorCurveMouseInteractions.CurveHovered.Binding.Hovered = true;
                            customCurve.ModifiedCurve = null;

                            // Re-checks closure of the curve and master curve after the edit.
                            Sketching.CheckIfCurveAndMasterCurveIsClosed(customCurve);
                        }

                        customCurve.CurveMatrices.ReloadDisplay();
                    }
                }
            }
            // Right-click.
            else if (getResult == GetResult.Cancel)
            {
                // Restores the matrices from before the split, discarding both the split and every
                // drag change.
                customCurve.CurveMatrices = m_cm_o;
                customCurve.CurveMatrices.SlopeSegmentsModified = null;
                customCurve.ModifiedCurve = null;
                customCurve.Boundary?.UpdateBoundary();

                customCurve.Reset();

                Runtime.WelrolorEditMode.Disable();
                // Ends the get-point operation after the feature has been reset and edit mode
                // disabled.
                Cancel();
            }

            // False on cancel or when nothing was hovered at the click.
            return intersected;
        }
    }
}
