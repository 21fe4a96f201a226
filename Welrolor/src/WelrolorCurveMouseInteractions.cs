/*
 * Works out, on each mouse move in a Rhino viewport, which editable element lies under the cursor:
 * a text box, a custom curve, an offset boundary, a ribline handle, a Greville point, a slope
 * point or a segment. It records the result in static fields and in Runtime.WelrolorEditMode. Hit
 * tests cast the frustum line through the cursor pixel and turn the pixel detection radius into
 * world units with the world-to-screen scale. Among the hits, the one with the smallest distance
 * on screen wins. SetHoverToClosestCustomCurveAndBoundaries runs first and sets CurveHovered or
 * BoundaryHovered and the temporary cursor point; TryEnableWelrolorCursor then branches on the
 * cursor arrow. The handlers refill the HoveredCurves, AffectedCurves and UnaffectedCurves sets,
 * flag slope segments, and set the drag vectors that a later drag reads; a view redraw happens
 * only when a hover first becomes enabled.
 */
using Grasshopper.Kernel;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Welrolor;

namespace Welrolor
{
    /// <summary>
    /// Holds the shared hover state for the Welrolor tools: the hovered curve, boundary, ribline and
    /// point. It also holds the drag vectors and the curve sets drawn as hovered, affected or
    /// unaffected. All of this is static, so it is one state per process.
    /// </summary>
    public static class WelrolorCurveMouseInteractions
    {
        /// <summary>
        /// Curve picked by FindClosestCustomCurve; it is null whenever no curve lies within the
        /// detection radius. Most hover handlers read its Binding to reach the owning feature.
        /// </summary>
        public static CustomCurve CurveHovered = null;
        /// <summary>
        /// Boundary under the cursor; it is set only in Offset mode and is cleared as soon as a
        /// curve wins the hover.
        /// </summary>
        public static Boundary BoundaryHovered = null;
        /// <summary>
        /// Ribline under the cursor as set by FindHoveringRibline. It is also compared against each
        /// candidate, so the one already hovered gets the enlarged hysteresis radius.
        /// </summary>
        public static Ribline RiblineHovered = null;
        public static Point3d PointHovered = new Point3d();
        public static bool Snapped = false;
        public static bool ExtendOperation_IsEndSelected = false;
        /// <summary>
        /// Point on the base curve where an offset drag is measured from. Its Z value also sets the
        /// height of the horizontal plane used for ribline picking and for the variable-offset
        /// reference point.
        /// </summary>
        public static Point3d OffsetOriginPoint = new Point3d();
        /// <summary>
        /// Holds t / Domain.Max when set by the curve and boundary initialisers, but a polyline
        /// vertex index when set by SetVariableDirectionForOffset, so readers must know which
        /// setter ran last.
        /// </summary>
        public static double OffsetOriginPointParameter = 0;
        /// <summary>
        /// Curve tangent at the cursor when the drag vectors were initialised; OffsetDirection is
        /// derived from it.
        /// </summary>
        public static Vector3d MouseDownTangent = new Vector3d();
        public static Point3d MouseDownPoint = new Point3d();
        /// <summary>
        /// Segment across a path at one node, running from one offset side to the other.
        /// </summary>
        public static Line VariableNodeLine = new Line();
        /// <summary>Tracks whether the cursor is closer to the base curve than the offset curve during a boundary drag.</summary>
        public static bool IsCloserToBaseCurve = false;

        /// <summary>
        /// Offset drag direction. The curve, boundary and variable-offset setters unitize it, while
        /// FindHoveringRibline stores the raw chord of the rib polyline, so its length there equals
        /// that chord.
        /// </summary>
        public static Vector3d OffsetDirection;
        public static Polyline OffsetBasePolyline;

        /// <summary>
        /// These three sets are emptied together by ClearCurveCollections and then refilled by the
        /// hover handlers with newly built sub-curves. Because the sub-curves are new objects each
        /// time, the sets never merge duplicates across calls.
        /// </summary>
        public static HashSet<Curve> AffectedCurves = new HashSet<Curve>();
        public static HashSet<Curve> HoveredCurves = new HashSet<Curve>();
        public static HashSet<Curve> UnaffectedCurves = new HashSet<Curve>();
        public static Plane MouseDownPlane;
        /// <summary>
        /// Tangents entering and leaving the hovered slope point, set by SetSlopeSegmentDirections
        /// or by the last-point branch of HoverToSlopeSegmentPoints.
        /// </summary>
        public static Vector3d In_Direction;
        public static Vector3d Out_Direction;

        /// <summary>
        /// Hover yarıçapı için histerezis çarpanı; sınırda titremeyi önler.
        /// </summary>
        private const double HOVER_HYSTERESIS_MULTIPLIER = 3.0;

        /// <summary>
        /// Ribline that last triggered a redraw; the view is redrawn only when this changes.
        /// </summary>
        private static Ribline _lastHovered;

        /// <summary>
        /// Mirrors CurveHovered after every FindClosestCustomCurve call.
        /// </summary>
        private static CustomCurve _lastHoveredCurve = null;

        /// <summary>
        /// Result of the last TryFindClosestBoundary call, stored even when that result lay outside
        /// the detection radius.
        /// </summary>
        private static Boundary _lastDetectedBoundary = null;

        /// <summary>
        /// Returns the first text box hit by the cursor ray, not the closest one. Slope boxes are
        /// tested first, then high-resolution elevation boxes, then low-resolution elevation boxes,
        /// so this order sets the priority when boxes overlap on screen. Features with an active
        /// surface slope are left out, as are locked ones. Returns null when nothing is hit.
        /// </summary>
        public static TextBox FindTextBox(MouseCallbackEventArgs e)
        {
            RhinoViewport viewPort = e.View.ActiveViewport;

            // The frustum line runs from the near to the far clipping plane through the cursor
            // pixel, so boxes at any depth can be hit.
            viewPort.GetFrustumLine(e.ViewportPoint.X, e.ViewportPoint.Y, out Line frustumLine);

            // GetVisibleUnlockedFeatures drops features that are locked themselves or whose custom
            // curve is locked.
            FeatureBase[] allFeatures = GetVisibleUnlockedFeatures()
                .Where(f => f.HasActiveSurfaceSlope == false)
                .ToArray();

            // The simplify-slope preset picks which slope box set is tested, matching the one that
            // is shown.
            TextBox[][] shownSlopeTextBoxes = allFeatures.Select(i => Runtime.Presets.IsSimplifySlope.Active ? i.LowResSlopeTextBoxes : i.HighResSlopeTextBoxes).ToArray();
            TextBox[][] shownZTextBoxes = allFeatures.Select(i => i.HighResElevationTextBoxes).ToArray();
            TextBox[][] lowResZTextBoxes = allFeatures.Select(i => i.LowResElevationTextBoxes).ToArray();


            foreach (TextBox[] grevilleElevationTextBoxes in shownSlopeTextBoxes)
            {
                // Features without boxes of this kind give null arrays, which are skipped.
                if(grevilleElevationTextBoxes is null) continue;

                foreach (TextBox textBox in grevilleElevationTextBoxes)
                {
                    bool hit = textBox.TestIfLineInTextBox(frustumLine);

                    if (hit) return textBox;
                }
            }

            foreach (TextBox[] grevilleElevationTextBoxes in shownZTextBoxes)
            {
                if (grevilleElevationTextBoxes is null) continue;

                foreach (TextBox textBox in grevilleElevationTextBoxes)
                {
                    bool hit = textBox.TestIfLineInTextBox(frustumLine);

                    if (hit) return textBox;
                }
            }

            // Low-resolution elevation boxes are tested last, so they are picked only when no box
            // in the other two sets is hit.
            foreach (TextBox[] grevilleElevationTextBoxes in lowResZTextBoxes)
            {
                if (grevilleElevationTextBoxes is null) continue;

                foreach (TextBox textBox in grevilleElevationTextBoxes)
                {
                    bool hit = textBox.TestIfLineInTextBox(frustumLine);

                    if (hit) return textBox;
                }
            }


            return null;
        }
        
        /// <summary>
        /// Curves take priority over boundaries, and boundaries are searched only in Offset mode.
        /// The ref argument holds the binding that currently has hover, so OnMouseLeave reaches the
        /// old binding when the hover moves to another one or to nothing. Returns true when either
        /// a curve or a boundary ends up hovered; otherwise it clears the binding and disables edit
        /// mode.
        /// </summary>
        public static bool SetHoverToClosestCustomCurveAndBoundaries(ref CustomCurveBindableBase activeCustomCurveBindableBase, WelrolorMouseCallbackEventArgs e)
        {
            // Locked features are filtered out here and again inside FindClosestCustomCurve.
            CustomCurve[] allCustomCurve = Runtime.ShapeData.GetAllFeatureBases()
                .Where(x => !x.Locked.Active)
                .Select(i => i.CustomCurve)
                .ToArray();

            // ToArray never yields null, so the length check alone decides whether curves are
            // searched.
            if (allCustomCurve != null && allCustomCurve.Length > 0)
            {
                FindClosestCustomCurve(allCustomCurve, e);

                if (CurveHovered != null)
                {
                    // Leave the previous binding before switching, so at most one binding is in
                    // the hovered state.
                    if (activeCustomCurveBindableBase != CurveHovered.Binding)
                        activeCustomCurveBindableBase?.OnMouseLeave(e);
                    activeCustomCurveBindableBase = CurveHovered.Binding;

                    CurveHovered.OnMouseHover(e);
                    return true;
                }
            }

            if (Runtime.WelrolorEditMode.MouseMode == MouseMode.Offset)
            {
                // Only enabled, non-null boundaries of unlocked features take part.
                Boundary[] allBoundaries = Runtime.ShapeData.GetAllFeatureBases().Where(i=> !i.Locked.Active).Where(i => i.Boundary != null && i.BoundaryEnabled).Select(i => i.Boundary).ToArray();

                if (TryFindClosestBoundary(allBoundaries, e, out Boundary detectedBoundary, out Point3d closestPoint))
                {
                    BoundaryHovered = detectedBoundary;
                    // Recentring the cursor plane on the hit point, with the construction-plane
                    // normal, makes the next TryFindClosestBoundary measure screen scale at this
                    // depth.
                    Runtime.WelrolorEditMode.CursorPointTemporary = closestPoint;
                    Runtime.WelrolorEditMode.CursorPlane = new Plane(Runtime.WelrolorEditMode.CursorPointTemporary, e.View.ActiveViewport.ConstructionPlane().Normal);

                    // Trigger OnMouseHover AFTER TryFindClosestBoundary has set CursorPointTemporary
                    BoundaryHovered?.OnMouseHover(e);

                    return true;
                }
                else
                {
                    // Only call OnMouseLeave when actually leaving the boundary
                    if (BoundaryHovered != null)
                    {
                        BoundaryHovered?.OnMouseLeave(e);
                        BoundaryHovered = null;
                    }
                }
            }

            // Complete cleanup when nothing is hovered
            if (activeCustomCurveBindableBase != null)
            {
                // Fires only when no curve was hovered and no boundary was found.
                activeCustomCurveBindableBase?.OnMouseLeave(e);
                activeCustomCurveBindableBase = null;
            }

            // Only disable if neither curves nor boundaries are being hovered
            if (CurveHovered == null && BoundaryHovered == null && Runtime.WelrolorEditMode.Enabled)
                Runtime.WelrolorEditMode.Disable();

            return false;
        }

        /// <summary>
        /// Converts the pixel detection radius into a world tolerance and intersects each boundary
        /// polyline with the cursor ray. Example: a radius of 10 px at 20 px per unit gives 0.5
        /// units. Each hit point is projected back to the screen and the smallest pixel distance
        /// wins. Returns true only if that distance is below the radius. Both out values still hold
        /// the closest hit found, or null and Unset, when it returns false.
        /// </summary>
        public static bool TryFindClosestBoundary(Boundary[] boundaries, WelrolorMouseCallbackEventArgs e, out Boundary detectedBoundary, out Point3d closestPoint)
        {
            // Get frustum line once - reused across all boundaries
            Line frustumLine = GetFrustumLine(e);
            Point2d screenPoint = new Point2d(e.ViewportPoint.X, e.ViewportPoint.Y);

            // Track the closest boundary across all boundaries
            double minDistance = double.MaxValue;
            closestPoint = Point3d.Unset;
            detectedBoundary = null;

            // When no cursor plane exists yet, a plane is built through the near end of the ray;
            // otherwise the last hover plane is reused, so the scale is measured at the working
            // depth.
            Plane planeMouseAt = Runtime.WelrolorEditMode.CursorPlane == Plane.Unset ? new Plane(frustumLine.PointAt(0), e.View.ActiveViewport.ConstructionPlane().Normal) : Runtime.WelrolorEditMode.CursorPlane;

            // The point where the ray meets that plane is the depth at which pixels per unit are
            // measured.
            Rhino.Geometry.Intersect.Intersection.LinePlane(frustumLine, planeMouseAt, out double curveParameter);
            Point3d curvePoint = frustumLine.PointAt(curveParameter);
            e.View.ActiveViewport.GetWorldToScreenScale(curvePoint, out double pixelsPerUnit);
            // Stored for other code that reads ScreenScale.
            Runtime.WelrolorEditMode.ScreenScale = pixelsPerUnit;
            double effectiveRadiusWorld = Runtime.Presets.DetectionRadius.CurrentValue / Runtime.WelrolorEditMode.ScreenScale;

            // Iterate through all boundaries and find the closest one
            foreach (Boundary boundary in boundaries)
            {
                // Boundaries whose polyline has not been built are skipped.
                if (boundary.BoundaryPolyline == null) continue;

                // Passing the world radius as the intersection tolerance returns points on the
                // boundary (PointA) that lie within that distance of the ray.
                Rhino.Geometry.Intersect.CurveIntersections intersections = Rhino.Geometry.Intersect.Intersection.CurveLine(boundary.BoundaryPolyline.ToPolylineCurve(), frustumLine, effectiveRadiusWorld, 0);

                if (intersections.Count == 0) continue;

                // Iterate through all intersections of this boundary
                foreach (Rhino.Geometry.Intersect.IntersectionEvent intersectionEvent in intersections)
                {
                    Point2d ptOnScreen = e.View.ActiveViewport.WorldToClient(intersectionEvent.PointA);
                    double distance = ptOnScreen.DistanceTo(screenPoint);

                    if (distance < minDistance)
                    {
                        minDistance = distance;
                        closestPoint = intersectionEvent.PointA;
                        detectedBoundary = boundary;
                    }
                }


            }

            double detectionRadius = Runtime.Presets.DetectionRadius.CurrentValue;

            _lastDetectedBoundary = detectedBoundary;

            // Strictly less than the radius; if there are no intersections at all, minDistance
            // stays at MaxValue and the result is false.
            return minDistance < detectionRadius;
        }

        /// <summary>
        /// Picks a ribline handle by measuring the distance from the cursor ray to each rib's
        /// boundary point on unlocked paths. The base radius is DetectionRadius divided by
        /// pixelsPerUnit: 10 px at 20 px per unit gives 10 / 10 / 2 = 0.5 units. It is tripled for
        /// the ribline already hovered and tripled again for an active one. Display-only riblines
        /// are selected without enabling edit mode. Any other ribline is hovered only if edit mode
        /// enables and the group selects it. If nothing is found, every group is unselected and
        /// edit mode is disabled.
        /// </summary>
        public static bool FindHoveringRibline(WelrolorMouseCallbackEventArgs e)
        {
            RhinoViewport viewPort = e.Mouse.View.ActiveViewport;
            viewPort.GetFrustumLine(e.Mouse.ViewportPoint.X, e.Mouse.ViewportPoint.Y, out Line frustumLine);

            Plane plane = new Plane(OffsetOriginPoint, Vector3d.ZAxis);
            // A ray parallel to the horizontal plane through OffsetOriginPoint cannot be
            // intersected, so the method returns false and leaves the current hover state
            // untouched.
            if (!Rhino.Geometry.Intersect.Intersection.LinePlane(frustumLine, plane, out double param))
                return false;

            Point3d curvePoint = frustumLine.PointAt(param);
            e.View.ActiveViewport.GetWorldToScreenScale(curvePoint, out double pixelsPerUnit);
            // Half the pixels per unit is passed as the scale into CalculateEffectiveRadius, which
            // divides by two again; the combined result is DetectionRadius / pixelsPerUnit.
            double effectiveRadiusWorld = pixelsPerUnit / 2;

            // This query is lazy and is evaluated again by the unselect loop further down.
            IEnumerable<WelrolorPath> paths = Runtime.ShapeData.GetAllFeatureBases().OfType<WelrolorPath>().Where(x => x.Locked.Active == false);
            RiblineGroup hoveredGroup = null;

            foreach (WelrolorPath path in paths)
            {
                RiblineGroup currentGroup = path.RiblineGroup;
                List<Ribline> riblines = currentGroup.Riblines;
                int riblineCount = riblines.Count;

                for (int i = 0; i < riblineCount; i++)
                {
                    Ribline ribline = riblines[i];
                    // The modulo wraps the last ribline around to the first. With a single
                    // ribline, next is the ribline itself, the distances are equal, and the check
                    // below does not skip it.
                    Ribline nextRibline = riblines[(i + 1) % riblineCount];
                    double radius = CalculateEffectiveRadius(effectiveRadiusWorld, RiblineHovered == ribline);
                    // A hovered active ribline therefore gets nine times the base radius, which
                    // keeps the hover from flickering at the edge.
                    double hoverRadius = ribline.Active ? radius * HOVER_HYSTERESIS_MULTIPLIER : radius;

                    Point3d centerPoint = ribline.BoundaryPoint.Point;
                    Point3d closestPoint = frustumLine.ClosestPoint(centerPoint, false);
                    double distToCenter = closestPoint.DistanceTo(centerPoint);

                    // Skip if the closest point is closer to the next ribline
                    if (closestPoint.DistanceTo(nextRibline.BoundaryPoint.Point) < distToCenter)
                        continue;

                    if (distToCenter >= hoverRadius)
                        continue;

                    // Decides whether this call needs a redraw; repeated hovers over the same
                    // ribline skip it.
                    bool firstHover = _lastHovered != ribline;

                    if (ribline.DisplayOnly)
                    {
                        // Display-only riblines show as selected, but edit mode is disabled, so no
                        // drag can start from them.
                        Runtime.WelrolorEditMode.Disable();
                        RiblineHovered = ribline;
                        ribline.Selected = true;
                        hoveredGroup = currentGroup;

                        if (firstHover)
                        {
                            RedrawHoverView(e);
                            _lastHovered = ribline;
                        }
                        return true;
                    }

                    // Setup WelrolorEditMode for dragging
                    Plane cursorPlane = new Plane(centerPoint, Vector3d.ZAxis);
                    Runtime.WelrolorEditMode.CursorPoint = centerPoint;
                    Runtime.WelrolorEditMode.CursorPlane = cursorPlane;

                    // The point where the ray meets the horizontal plane through the rib point
                    // becomes the reference for the drag delta.
                    if (Rhino.Geometry.Intersect.Intersection.LinePlane(frustumLine, cursorPlane, out double cursorParam))
                    {
                        Runtime.WelrolorEditMode.ReferenceCursorPoint = frustumLine.PointAt(cursorParam);
                    }

                    // Because of short-circuiting, the group is asked to select the ribline only
                    // when edit mode has enabled.
                    if (Runtime.WelrolorEditMode.TryEnable(centerPoint, path.CustomCurve, HoverLocations.CurveControlPoint, out bool alreadyEnabled) &&
                        currentGroup.SelectRibline(ribline))
                    {
                        Runtime.WelrolorEditMode.CursorArrow = CursorArrows.Offset_Variable;

                        Polyline variablePolyline = ribline.RibPolyline;
                        int lastIndex = variablePolyline.Count - 1;
                        // The vector runs from the last polyline vertex to the first and is not
                        // unitized, while VariableNodeLine runs from first to last.
                        OffsetDirection = variablePolyline[0] - variablePolyline[lastIndex];
                        VariableNodeLine = new Line(variablePolyline[0], variablePolyline[lastIndex]);
                        RiblineHovered = ribline;
                        hoveredGroup = currentGroup;

                        if (firstHover)
                        {
                            RedrawHoverView(e);
                            _lastHovered = ribline;
                        }
                        return true;
                    }
                }
            }

            if (_lastHovered != null)
            {
                RedrawHoverView(e);
                _lastHovered = null;
            }

            // hoveredGroup is set only on paths that have already returned, so here it is null and
            // every group is unselected.
            foreach (WelrolorPath path in paths)
            {
                RiblineGroup group = path.RiblineGroup;
                if (group != hoveredGroup) group.UnselectAll();
            }

            RiblineHovered = null;
            Runtime.WelrolorEditMode.Disable();

            return false;
        }

        /// <summary>
        /// Acts only when a boundary of a WelrolorPath is hovered, a cursor point exists, and the
        /// mode is Offset.
        /// </summary>
        public static void SetVariableDirection(Point3d mousePoint)
        {
            if (BoundaryHovered == null)
                return;

            if (Runtime.WelrolorEditMode.CursorPoint == Point3d.Unset)
                return;

            FeatureBase parentFeatureBase = BoundaryHovered.ParentFeatureBase;

            if (!(parentFeatureBase is WelrolorPath))
                return;

            if (Runtime.WelrolorEditMode.MouseMode == MouseMode.Offset)
                SetVariableDirectionForOffset(mousePoint, parentFeatureBase as WelrolorPath);
        }

        /// <summary>
        /// Needs a set cursor point. A hovered curve takes precedence; a boundary is used only
        /// while the arrow is Offset.
        /// </summary>
        public static void InitiateCursorVectors()
        {
            if (Runtime.WelrolorEditMode.CursorPoint == Point3d.Unset)
                return;

            if (CurveHovered != null)
            {
                InitiateCursorVectorsForCurve();
                return;
            }

            if (BoundaryHovered != null && Runtime.WelrolorEditMode.CursorArrow == CursorArrows.Offset)
            {
                InitiateCursorVectorsForBoundary();
            }
        }

        /// <summary>
        /// Snaps the mouse to the nearest path polyline vertex and builds the node line across it
        /// at that vertex's offset. Math.Round rounds halves to even, so a closest parameter of 3.4
        /// gives vertex 3, 3.5 gives 4 and 2.5 gives 2. The perpendicular is tangent × Z: a tangent
        /// along +X gives −Y. The node line spans from basePoint + perpendicular × offset to
        /// basePoint − perpendicular × offset. The origin parameter is stored as the vertex index.
        /// </summary>
        private static void SetVariableDirectionForOffset(Point3d mousePoint, WelrolorPath path)
        {
            Polyline curvePolyline = path.CustomCurve.CurvePolyline;
            Point3d closestPoint = curvePolyline.ClosestPoint(mousePoint);
            int index = (int)Math.Round(curvePolyline.ClosestParameter(closestPoint));
            Point3d basePoint = curvePolyline[index];
            Vector3d tangent = curvePolyline.TangentAt(index);
            tangent.Unitize();

            Vector3d perpendicular = Vector3d.CrossProduct(tangent, Vector3d.ZAxis);
            perpendicular.Unitize();

            double offset = path.Offset.GetOffsetFromOriginalIndex(curvePolyline, index);
            Point3d startPt = basePoint + perpendicular * offset;
            Point3d endPt = basePoint - perpendicular * offset;
            VariableNodeLine = new Line(startPt, endPt);
            OffsetOriginPoint = basePoint;
            OffsetDirection = startPt - basePoint;
            OffsetDirection.Unitize();
            OffsetOriginPointParameter = index;
        }

        /// <summary>
        /// Sets the cursor plane, then takes the tangent at the curve point closest to the cursor
        /// and derives a unit offset direction in the XY plane. For a counter-clockwise closed
        /// curve, tangent × Z points outward: on the bottom edge the tangent is +X, which gives −Y.
        /// The flip for clockwise curves keeps the direction pointing outward.
        /// </summary>
        private static void InitiateCursorVectorsForCurve()
        {
            Curve curve = CurveHovered.CurveGeometry;

            if (curve == null)
                return;

            Runtime.WelrolorEditMode.CursorPlane = new Plane(Runtime.WelrolorEditMode.CursorPoint, RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.ConstructionPlane().Normal);
            // Closest-point search with a distance limit of 0.1 world units.
            curve.ClosestPoint(Runtime.WelrolorEditMode.CursorPoint, out double t, 0.1);
            MouseDownTangent = curve.TangentAt(t);
            OffsetDirection = Vector3d.CrossProduct(MouseDownTangent, Vector3d.ZAxis);
            OffsetDirection.Unitize();

            if (curve.IsClosed && curve.ClosedCurveOrientation() == CurveOrientation.Clockwise)
                OffsetDirection = -OffsetDirection;

            // The parameter is divided by the domain maximum; for a domain [0, 10] and t = 2.5
            // this gives 0.25.
            OffsetOriginPointParameter = t / curve.Domain.Max;

            OffsetOriginPoint = curve.PointAt(t);
        }

        /// <summary>
        /// Uses the parent feature's base curve, not the boundary, to get the same outward
        /// direction. It then casts a unit-length line from the curve point toward −OffsetDirection
        /// and intersects it with that base curve. The intersection nearest the cursor becomes
        /// OffsetOriginPoint and its normalised parameter the origin parameter. When there is no
        /// intersection, both keep their earlier values.
        /// </summary>
        private static void InitiateCursorVectorsForBoundary()
        {
            Curve curve = BoundaryHovered.ParentFeatureBase.CustomCurve.CurveGeometry;
            FeatureBase parent = BoundaryHovered.ParentFeatureBase;

            Runtime.WelrolorEditMode.CursorPlane = new Plane(Runtime.WelrolorEditMode.CursorPoint, RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.ConstructionPlane().Normal);
            curve.ClosestPoint(Runtime.WelrolorEditMode.CursorPoint, out double t);
            MouseDownTangent = curve.TangentAt(t);
            OffsetDirection = Vector3d.CrossProduct(MouseDownTangent, Vector3d.ZAxis);
            OffsetDirection.Unitize();

            if (curve.IsClosed && curve.ClosedCurveOrientation() == CurveOrientation.Clockwise)
                OffsetDirection = -OffsetDirection;

            // Line(Point3d, Vector3d) spans from the point to point + vector, so this segment is
            // one unit long because OffsetDirection is unit length.
            Line line = new Line(curve.PointAt(t), -OffsetDirection);

            Rhino.Geometry.Intersect.CurveIntersections curveIntersections = Rhino.Geometry.Intersect.Intersection.CurveLine(parent.CustomCurve.CurveGeometry, line, 0.01, 0.01);

            if (curveIntersections.Count() > 0)
            {
                OffsetOriginPoint = FindClosestIntersectionPoint(curveIntersections, Runtime.WelrolorEditMode.CursorPoint);
                Curve baseCurve = parent.CustomCurve.CurveGeometry;
                baseCurve.ClosestPoint(OffsetOriginPoint, out double offsetT);
                OffsetOriginPointParameter = offsetT / baseCurve.Domain.Max;
            }
        }

        /// <summary>
        /// True when exactly one control point is hovered and it is the first or last in its row of
        /// the original Greville matrix. For a row of five, columns 0 and 4 qualify.
        /// </summary>
        public static bool CheckIfKinkIsHovered(CurveMatrices cm)
        {
            if (cm.HoveredAddress.Length != 1)
                return false;
                        
            int row = cm.HoveredAddress[0][0];
            int col = cm.HoveredAddress[0][1];

            return col == 0 || col == cm.GrevilleMatrixOriginal[row].Length - 1;
        }

        /// <summary>
        /// Builds the display sets from HoveredAddress: one address for a single control point, two
        /// for a segment bounded by two points. The previous segment and the next one are marked
        /// affected. Everything from the curve start to the previous segment, and from the next
        /// segment to the curve end, is marked unaffected. The sets are cleared even if nothing is
        /// added afterwards.
        /// </summary>
        public static void HoverToCPSegment(CurveMatrices cm)
        {
            int[][] addressArray = cm.HoveredAddress;

            if (addressArray == null)
                return;

            bool isSingle = addressArray.Length == 1;

            Curve crv = cm.ParentFeatureBase.ModifiedCurve;

            if (crv == null)
                return;

            bool hasPrev = Sketching.FindMatrixPreviousAddress(cm.GrevilleMatrixOriginal, addressArray[0], out int[] prevSegmentAddress);
            // For a segment hover the next address is searched from the second address, the
            // segment's end point; for a point hover it is searched from the point itself.
            bool hasNext = Sketching.FindMatrixNextAddress(cm.GrevilleMatrixOriginal, isSingle ? addressArray[0] : addressArray[1], out int[] nextSegmentAddress);

            ClearCurveCollections();

            if (!isSingle)
            {
                Curve hoveredCrv = Sketching.SubCurve(crv, cm.GrevilleMatrixOriginalDisplay[addressArray[0][0]][addressArray[0][1]], cm.GrevilleMatrixOriginalDisplay[addressArray[1][0]][addressArray[1][1]]);
                HoveredCurves.Add(hoveredCrv);
            }

            // The column after the previous address must exist in that row, because it closes the
            // previous segment.
            if (hasPrev && cm.GrevilleMatrixOriginalDisplay[prevSegmentAddress[0]].Length > prevSegmentAddress[1] + 1)
            {
                Curve prevSegment = Sketching.SubCurve(crv, cm.GrevilleMatrixOriginalDisplay[prevSegmentAddress[0]][prevSegmentAddress[1]], cm.GrevilleMatrixOriginalDisplay[prevSegmentAddress[0]][prevSegmentAddress[1] + 1]);
                AffectedCurves.Add(prevSegment);

                Curve unaffectedCurve = Sketching.SubCurve(crv, crv.PointAtStart, cm.GrevilleMatrixOriginalDisplay[prevSegmentAddress[0]][prevSegmentAddress[1]]);
                UnaffectedCurves.Add(unaffectedCurve);
            }

            if (hasNext)
            {
                // The next segment runs from the point just before the next address up to it.
                Curve nextSegment = Sketching.SubCurve(crv, cm.GrevilleMatrixOriginalDisplay[nextSegmentAddress[0]][nextSegmentAddress[1] - 1], cm.GrevilleMatrixOriginalDisplay[nextSegmentAddress[0]][nextSegmentAddress[1]]);
                AffectedCurves.Add(nextSegment);

                Curve unaffectedCurve = Sketching.SubCurve(crv, cm.GrevilleMatrixOriginalDisplay[nextSegmentAddress[0]][nextSegmentAddress[1]], crv.PointAtEnd);
                UnaffectedCurves.Add(unaffectedCurve);
            }
        }

        /// <summary>
        /// Requires CurveHovered to be set, since its Binding is read at once. In SetSlope mode it
        /// first tries every slope point, meaning each segment start plus the end of the last
        /// segment; the first one that edit mode accepts wins. Otherwise it falls back to a
        /// whole-curve hover in every mode. An empty SlopeSegments array makes Last() throw.
        /// </summary>
        public static void HoverToSlopeSegment(WelrolorMouseCallbackEventArgs e)
        {
            FeatureBase featureBase = CurveHovered.Binding as FeatureBase;

            if (featureBase == null) return;

            if (featureBase.CurveMatrices.GrevilleMatrixOriginalDisplay == null)
            {
                // Display matrices are rebuilt lazily the first time they are missing.
                featureBase.CurveMatrices.ReloadDisplay();
            }

            if (Runtime.WelrolorEditMode.MouseMode == MouseMode.SetSlope)
            {
                List<Point3d> startAndLastPts = featureBase.CurveMatrices.SlopeSegments.Select(i => i.Segment.PointAtStart).ToList();
                startAndLastPts.Add(featureBase.CurveMatrices.SlopeSegments.Last().Segment.PointAtEnd);

                for (int i = 0; i < startAndLastPts.Count; i++)
                {
                    if (Runtime.WelrolorEditMode.TryEnable(startAndLastPts[i], CurveHovered, Runtime.WelrolorEditMode.HoverLocation, out bool alreadyEnabled))
                    {
                        if (e.Mouse != null) // Peek calls for mouse position and colors the seg points if it doesnt cancel the mouse event
                            e.Mouse.Cancel = true;

                        SetSelectedSegmentsByHoveringSegment(featureBase);

                        if (alreadyEnabled == false)
                            RedrawHoverView(e);

                        return;
                    }
                    continue;
                }
            }

            // The fallback hover is on the whole custom curve at the current hover location and
            // cancels the whole event rather than only its mouse part.
            if (Runtime.WelrolorEditMode.TryEnable(featureBase.CustomCurve, Runtime.WelrolorEditMode.HoverLocation, out bool alreadyEnabled_))
            {
                e.Cancel = true;
                SetSelectedSegmentsByHoveringSegment(featureBase);

                if (alreadyEnabled_ == false)
                    RedrawHoverView(e);

                return;
            }
        }


        /// <summary>
        /// Reports which slope point is hovered: index i is the start of segment i, and segs.Length
        /// stands for the curve's end point. The modified curve and segments are used when present,
        /// and their presence also suppresses the Affected flags in SetSlopeSegmentDirections.
        /// Affected is reset only on segments visited before a match, so later segments keep their
        /// previous flag.
        /// </summary>
        public static bool HoverToSlopeSegmentPoints(WelrolorMouseCallbackEventArgs e, out int index)
        {
            index = -1;

            ClearCurveCollections();

            if (CurveHovered?.Binding is not FeatureBase featureBase)
                return false;

            Curve crv = featureBase.ModifiedCurve == null ? CurveHovered.CurveGeometry : featureBase.ModifiedCurve;
            bool changedCurve = featureBase.ModifiedCurve != null;
            SlopeSegment[] segs = featureBase.CurveMatrices.SlopeSegmentsModified ?? featureBase.CurveMatrices.SlopeSegments;
            // Reparameterises the chosen curve in place to the domain 0–1.
            crv.Domain = new Interval(0, 1);

            for (int i = 0; i < segs.Length; i++)
            {
                segs[i].Affected = false;

                if (Runtime.WelrolorEditMode.TryEnable(segs[i].Segment.PointAtStart, CurveHovered, Runtime.WelrolorEditMode.HoverLocation, out bool alreadyEnabled))
                {
                    if (e.Mouse != null)
                        e.Mouse.Cancel = true;

                    index = i;
                    SetSlopeSegmentDirections(segs, i, changedCurve);

                    if (alreadyEnabled == false)
                        RedrawHoverView(e);

                    return true;
                }
            }

            // The final point is tested at the end of the curve, not at the end of the last
            // segment.
            if (Runtime.WelrolorEditMode.TryEnable(crv.PointAtEnd, CurveHovered, Runtime.WelrolorEditMode.HoverLocation, out bool lastPointEnabled))
            {
                if (e.Mouse != null)
                    e.Mouse.Cancel = true;

                index = segs.Length;
                segs[segs.Length - 1].Segment.Domain = new Interval(0, 1);
                In_Direction = segs[segs.Length - 1].Segment.TangentAtEnd;
                // At the end point, the outgoing direction is simply the incoming tangent
                // reversed.
                Out_Direction = In_Direction * -1;

                if (segs.Length > 0)
                {
                    segs[segs.Length - 1].Affected = true;
                }

                if (lastPointEnabled == false)
                    RedrawHoverView(e);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries point hovers before the segment hover. In SetSlope mode slope points come first,
        /// then Greville points without snapping; a Greville hit there returns false at once and
        /// skips the curve-segment fallback. In other modes Greville points are tried with
        /// snapping, so the nearest point within the radius wins. Otherwise the hover falls back to
        /// the curve segment under the cursor.
        /// </summary>
        public static bool HoverToGrevillePointOrSegmentInCustomCurve(FeatureBase featureBase, WelrolorMouseCallbackEventArgs e)
        {
            if (featureBase.CurveMatrices.GrevilleMatrixOriginalDisplay == null)
                featureBase.CurveMatrices.ReloadDisplay();

            if (Runtime.WelrolorEditMode.MouseMode == MouseMode.SetSlope)
            {
                if (TryHoverToSlopePoints(featureBase, e))
                    return true;

                if (TryHoverToGrevilleMatrix(featureBase, e, enableSnapping: false))
                    return false;
            }
            else if (TryHoverToGrevilleMatrix(featureBase, e, enableSnapping: true))
            {
                return true;
            }

            if (Runtime.WelrolorEditMode.TryEnable(featureBase.CustomCurve, Runtime.WelrolorEditMode.HoverLocation, out bool alreadyEnabled))
            {
                e.Cancel = true;
                SetSelectedSegmentsByHoveringSegment(featureBase);

                if (alreadyEnabled == false)
                    RedrawHoverView(e);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Works on a duplicate so the 0–1 reparameterisation does not touch the feature's curve.
        /// Only an exact t of 0 counts as the first point; any other t is matched against interval
        /// ends in HandleIntermediatePointHover.
        /// </summary>
        public static void SetSelectedSegmentsByHoveringCP(FeatureBase featureBase)
        {
            Curve crv = featureBase.CustomCurve.CurveGeometry.DuplicateCurve();
            crv.Domain = new Interval(0, 1);
            ClearCurveCollections();

            crv.ClosestPoint(Runtime.WelrolorEditMode.CursorPoint, out double t, 0.01); ;

            if (t == 0)
            {
                HandleFirstPointHover(crv, featureBase);
                return;
            }

            HandleIntermediatePointHover(crv, featureBase, t);
        }
       
        /// <summary>
        /// Clears all hovered and affected flags on the slope segments before marking new ones,
        /// then branches: SetSlope mode uses the slope segments, other modes use the display
        /// intervals.
        /// </summary>
        public static void SetSelectedSegmentsByHoveringSegment(FeatureBase featureBase)
        {
            ClearCurveCollections();

            Curve crv = featureBase.CustomCurve.CurveGeometry.DuplicateCurve();
            crv.Domain = new Interval(0, 1);

            crv.ClosestPoint(Runtime.WelrolorEditMode.CursorPoint, out double t, 0.01);

            // Reset all handles
            foreach (SlopeSegment handle in featureBase.CurveMatrices.SlopeSegments)
            {
                handle.Hovered = false;
                handle.Affected = false;
            }

            if (Runtime.WelrolorEditMode.MouseMode == MouseMode.SetSlope)
            {
                HandleSlopeSegmentHover(featureBase, crv, t);
                return;
            }

            HandleNormalSegmentHover(featureBase, crv, t);
        }
       
        /// <summary>
        /// Routes the hover first by hover location and then by cursor arrow. If the Offset or
        /// Offset_Variable enabling fails, or the default branch finds nothing, the feature gets
        /// OnMouseLeave. The SetSlopeGrab, AddSlopeSegment and Vertical-in-SetSlope branches return
        /// without calling it, and so does the whole-curve branch.
        /// </summary>
        public static void TryEnableWelrolorCursor(FeatureBase featureBase, WelrolorMouseCallbackEventArgs e)
        {
            // Whole-curve enable
            if (Runtime.WelrolorEditMode.HoverLocation == HoverLocations.WholeCurve)
            {
                if (Runtime.WelrolorEditMode.TryEnable(featureBase.CustomCurve, HoverLocations.WholeCurve, out bool alreadyEnabled))
                {
                    e.Cancel = true;
                    if (alreadyEnabled == false) RedrawHoverView(e);
                }
                return;
            }

            if (Runtime.WelrolorEditMode.CursorArrow == CursorArrows.SetSlopeGrab)
            {
                // The index is discarded; only whether a slope point is under the cursor matters
                // here.
                if (HoverToSlopeSegmentPoints(e, out _))
                {
                    e.Cancel = true;
                    return;
                }

                // If not hovering any segment point, switch back to AddSlopeSegment so the user can insert a new point
                Runtime.WelrolorEditMode.CursorArrow = CursorArrows.AddSlopeSegment;
                HoverToGrevillePointOrSegmentInCustomCurve(featureBase, e);
                return;
            }
            else if (Runtime.WelrolorEditMode.CursorArrow == CursorArrows.Offset)
            {
                if (Runtime.WelrolorEditMode.TryEnable(featureBase.CustomCurve, HoverLocations.CurveSegment, out bool alreadyEnabled))
                {
                    e.Cancel = true;
                    // Called only after TryEnable has succeeded, because InitiateCursorVectors
                    // returns early while the cursor point is Unset.
                    InitiateCursorVectors();
                    if (alreadyEnabled == false) RedrawHoverView(e);
                    return;
                }
            }
            else if (Runtime.WelrolorEditMode.CursorArrow == CursorArrows.Offset_Variable)
            {
                if (e.Mouse == null)
                    return;

                e.Mouse.View.ActiveViewport.GetFrustumLine(e.Mouse.ViewportPoint.X, e.Mouse.ViewportPoint.Y, out Line frustumLine);
                // Intersects the ray with the horizontal plane through OffsetOriginPoint to get
                // the reference point used after enabling.
                Rhino.Geometry.Intersect.Intersection.LinePlane(frustumLine, new Plane(OffsetOriginPoint, Vector3d.ZAxis), out double planeParam);

                if (Runtime.WelrolorEditMode.TryEnable(featureBase.CustomCurve, HoverLocations.CurveControlPoint, out bool alreadyEnabled))
                {
                    Runtime.WelrolorEditMode.ReferenceCursorPoint = frustumLine.PointAt(planeParam);
                    // Moves the node line and the offset origin to the path vertex nearest the
                    // current cursor point.
                    SetVariableDirection(Runtime.WelrolorEditMode.CursorPoint);
                    e.Cancel = true;
                    if (alreadyEnabled == false) RedrawHoverView(e);
                    return;
                }
            }
            else if (Runtime.WelrolorEditMode.CursorArrow == CursorArrows.AddSlopeSegment)
            {
                HoverToGrevillePointOrSegmentInCustomCurve(featureBase, e);
                return;
            }
            else if (Runtime.WelrolorEditMode.CursorArrow == CursorArrows.Vertical && Runtime.WelrolorEditMode.MouseMode == MouseMode.SetSlope)
            {
                HoverToSlopeSegment(e);
                return;
            }
            else
            {
                if (HoverToGrevillePointOrSegmentInCustomCurve(featureBase, e))
                    return;
            }

            featureBase.OnMouseLeave(e);
        }

        /// <summary>
        /// Measures the screen scale on the cursor plane when that plane is valid. Otherwise each
        /// curve gets its own scale, taken at the ray point nearest its bounding box centre, and
        /// its radius is doubled. Example: 8 px at 40 px per unit gives 0.2 units, or 0.4 units
        /// with the fallback. Null, disposed, off-screen, unbound or locked curves are skipped. The
        /// hit nearest the cursor on screen wins if it is within DetectionRadius pixels.
        /// </summary>
        private static void FindClosestCustomCurve(CustomCurve[] allCustomCurve, WelrolorMouseCallbackEventArgs e)
        {
            Line frustumLine = GetFrustumLine(e);
            Point2d screenPoint = new Point2d(e.ViewportPoint.X, e.ViewportPoint.Y);

            double minDistance = double.MaxValue;
            CustomCurve closestCurve = null;
            Point3d closestPoint = Point3d.Unset;
            RhinoViewport viewport = e.View.ActiveViewport;

            // Prefer the cursor plane for the screen scale; otherwise fall back per curve.
            double screenScale = 0;
            Plane cursorPlaneForScale = Runtime.WelrolorEditMode.CursorPlane;

            // Plane.Unset is not valid, so on the first hover every curve takes the per-curve
            // fallback.
            if (cursorPlaneForScale.IsValid && Rhino.Geometry.Intersect.Intersection.LinePlane(frustumLine, cursorPlaneForScale, out double tPlane))
            {
                screenScale = ValidScreenScale(viewport, frustumLine.PointAt(tPlane));
            }

            // Only a usable positive scale overwrites the stored one.
            if (screenScale > 0)
                Runtime.WelrolorEditMode.ScreenScale = screenScale;

            for (int i = 0; i < allCustomCurve.Length; i++)
            {
                if (allCustomCurve[i] == null || allCustomCurve[i].Disposed || !viewport.IsVisible(allCustomCurve[i].BoundingBox))
                    continue;

                CustomCurve crv = allCustomCurve[i];

                if (crv == null)
                    continue;

                FeatureBase fb = crv.Binding as FeatureBase;

                if (fb == null || fb.Locked.Active)
                    continue;

                double stamp = screenScale;
                double radiusScale = 1.0;
                if (stamp <= 0)
                {
                    Point3d atClosest = frustumLine.ClosestPoint(crv.BoundingBox.Center, false);
                    stamp = ValidScreenScale(viewport, atClosest);
                    radiusScale = 2.0;
                }

                // A curve whose scale cannot be measured is skipped rather than tested with an
                // infinite radius.
                if (stamp <= 0)
                    continue;

                // Dividing the pixel radius by pixels per unit gives a world distance, which is
                // multiplied by 2 in the fallback case.
                double effectiveRadiusCurve = Runtime.Presets.DetectionRadius.CurrentValue / stamp * radiusScale;
                Rhino.Geometry.Intersect.CurveIntersections intersections = Rhino.Geometry.Intersect.Intersection.CurveLine(crv.CurveGeometry, frustumLine, effectiveRadiusCurve, 0);

                foreach (Rhino.Geometry.Intersect.IntersectionEvent intersectionEvent in intersections)
                {
                    Point2d ptOnScreen = e.View.ActiveViewport.WorldToClient(intersectionEvent.PointA);
                    double distance = ptOnScreen.DistanceTo(screenPoint);

                    if (distance < minDistance)
                    {
                        minDistance = distance;
                        closestCurve = crv;
                        closestPoint = intersectionEvent.PointA;
                    }
                }
            }

            double detectionRadius = Runtime.Presets.DetectionRadius.CurrentValue;

            // When no curve wins, only the curve hover is cleared; BoundaryHovered is left for the
            // boundary search to decide.
            if (minDistance < detectionRadius)
            {
                CurveHovered = closestCurve;
                BoundaryHovered = null; // Clear boundary hover when curve is hovered
                Runtime.WelrolorEditMode.CursorPointTemporary = closestPoint;
                // The cursor plane is recentred on the hit so the next call measures scale at this
                // depth.
                Runtime.WelrolorEditMode.CursorPlane = new Plane(Runtime.WelrolorEditMode.CursorPointTemporary, e.View.ActiveViewport.ConstructionPlane().Normal);

                _lastHoveredCurve = CurveHovered;
            }
            else
            {
                CurveHovered = null;
                _lastHoveredCurve = null;
            }
        }

        /// <summary>
        /// Returns 0 to mean no usable scale: for a null viewport, an invalid point, a failed
        /// query, NaN, infinity, or a value at or below 1e-12. Callers treat 0 as a reason to skip.
        /// </summary>
        private static double ValidScreenScale(RhinoViewport viewport, Point3d at)
        {
            if (viewport == null || !at.IsValid)
                return 0;

            if (!viewport.GetWorldToScreenScale(at, out double s))
                return 0;

            if (double.IsNaN(s) || double.IsInfinity(s) || s <= 1e-12)
                return 0;

            return s;
        }

        /// <summary>
        /// Does nothing while the overlay is being drawn. Otherwise it redraws the event's view,
        /// then the active view, and only as a last resort all views of the active document.
        /// </summary>
        private static void RedrawHoverView(WelrolorMouseCallbackEventArgs e)
        {
            if (WelrolorEditMode.IsDrawingOverlay) return;

            RhinoView view = e?.View ?? RhinoDoc.ActiveDoc?.Views?.ActiveView;

            if (view != null)
            {
                view.Redraw();
                return;
            }

            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        private static Line GetFrustumLine(WelrolorMouseCallbackEventArgs e)
        {
            // During a GetPoint the getter's window point is used, otherwise the viewport point;
            // ClientToWorld gives the world line through that pixel.
            return e.View.ActiveViewport.ClientToWorld(e.GetPointMouse != null ? e.GetPointMouse.WindowPoint : e.ViewportPoint);
        }

        /// <summary>
        /// Pixel radius divided by the scale and halved, then tripled when hysteresis applies. With
        /// 10 px and a scale of 10 this gives 0.5, or 1.5 with hysteresis.
        /// </summary>
        private static double CalculateEffectiveRadius(double scale, bool applyHysteresis)
        {
            double radius = Runtime.Presets.DetectionRadius.CurrentValue / scale / 2;
            return applyHysteresis ? radius * HOVER_HYSTERESIS_MULTIPLIER : radius;
        }

        private static IEnumerable<FeatureBase> GetVisibleUnlockedFeatures()
        {
            // Lazy query; it is evaluated again each time it is enumerated.
            return Runtime.ShapeData
                .GetAllFeatureBases()
                .Where(x => !x.Locked.Active && !x.CustomCurve.IsLocked);
        }

        private static void ClearCurveCollections()
        {
            HoveredCurves.Clear();
            AffectedCurves.Clear();
            UnaffectedCurves.Clear();
        }

        /// <summary>
        /// The point at index joins segment index − 1, which arrives at it, and segment index,
        /// which leaves it. At index 0 there is no arriving segment, so the incoming direction is
        /// the leaving tangent reversed. The touched segments are flagged Affected only while no
        /// modified curve exists.
        /// </summary>
        private static void SetSlopeSegmentDirections(SlopeSegment[] slopeSegments, int index, bool dragging)
        {
            if (index > 0)
            {
                slopeSegments[index - 1].Segment.Domain = new Interval(0, 1);
                In_Direction = slopeSegments[index - 1].Segment.TangentAtEnd;
                if (!dragging)
                {
                    slopeSegments[index - 1].Affected = true;
                }
            }

            Out_Direction = slopeSegments[index].Segment.TangentAtStart;

            if (index == 0)
                In_Direction = slopeSegments[index].Segment.TangentAtStart * -1;

            if (!dragging)
            {
                slopeSegments[index].Affected = true;
            }
        }

        /// <summary>
        /// On a hit it switches the arrow to SetSlopeGrab; on the next move TryEnableWelrolorCursor
        /// reads that arrow and routes to HoverToSlopeSegmentPoints. As in HoverToSlopeSegment, an
        /// empty SlopeSegments array makes Last() throw.
        /// </summary>
        private static bool TryHoverToSlopePoints(FeatureBase featureBase, WelrolorMouseCallbackEventArgs e)
        {
            List<Point3d> startAndLastPts = featureBase.CurveMatrices.SlopeSegments.Select(i => i.Segment.PointAtStart).ToList();
            startAndLastPts.Add(featureBase.CurveMatrices.SlopeSegments.Last().Segment.PointAtEnd);

            for (int i = 0; i < startAndLastPts.Count; i++)
            {
                if (Runtime.WelrolorEditMode.TryEnable(startAndLastPts[i], CurveHovered, Runtime.WelrolorEditMode.HoverLocation, out bool alreadyEnabled))
                {
                    if (e.Mouse != null)
                        e.Mouse.Cancel = true;

                    Runtime.WelrolorEditMode.CursorArrow = CursorArrows.SetSlopeGrab;

                    SetSelectedSegmentsByHoveringSegment(featureBase);

                    if (alreadyEnabled == false)
                        RedrawHoverView(e);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Hover ile Greville noktası
        /// </summary>
        private static bool TryHoverToGrevilleMatrix(FeatureBase featureBase, WelrolorMouseCallbackEventArgs e, bool enableSnapping)
        {
            // Uses the display matrix, which may be null before ReloadDisplay has run.
            Point3d[][] matrix = featureBase.CurveMatrices.GrevilleMatrixOriginalDisplay;
            if(matrix is null)
                return false;

            if (!TryPickGrevilleAddress(matrix, e, enableSnapping, out int[] address))
                return false;

            Point3d point = matrix[address[0]][address[1]];
            // Edit mode must accept the chosen point, otherwise the hover reports no hit.
            if (!Runtime.WelrolorEditMode.TryEnable(point, CurveHovered, Runtime.WelrolorEditMode.HoverLocation, out bool alreadyEnabled))
                return false;

            if (e.Mouse != null)
                e.Mouse.Cancel = true;

            ClearCurveCollections();
            SetSelectedSegmentsByHoveringCP(featureBase);

            // Stored as a single address; CheckIfKinkIsHovered and HoverToCPSegment read this
            // one-address form as a point hover.
            featureBase.CurveMatrices.HoveredAddress = new int[1][] { new[] { address[0], address[1] } };

            if (alreadyEnabled == false)
                RedrawHoverView(e);

            return true;
        }

        /// <summary>
        /// Searches the rows of the matrix in order for points inside the hover radius. Without
        /// snapping, the first such point wins. With snapping, the point nearest the cursor on
        /// screen wins, and because of the &gt;= test a tie keeps the earlier point. Null rows are
        /// skipped, and a missing viewport gives false.
        /// </summary>
        private static bool TryPickGrevilleAddress(Point3d[][] matrix, WelrolorMouseCallbackEventArgs e, bool enableSnapping, out int[] address)
        {
            address = null;
            RhinoViewport viewport = e?.View?.ActiveViewport;

            if (viewport == null)
                return false;

            System.Drawing.Point mouseScreenPoint = e.GetPointMouse != null ? e.GetPointMouse.WindowPoint : e.ViewportPoint;
            Point2d screenPointHover = new Point2d(mouseScreenPoint.X, mouseScreenPoint.Y);
            double distance = double.MaxValue;

            for (int i = 0; i < matrix.Length; i++)
            {
                Point3d[] row = matrix[i];

                if (row == null)
                    continue;

                for (int j = 0; j < row.Length; j++)
                {
                    if (!Runtime.WelrolorEditMode.IsPointWithinHoverRadius(row[j]))
                        continue;

                    if (!enableSnapping)
                    {
                        address = new[] { i, j };
                        return true;
                    }

                    double d = viewport.WorldToClient(row[j]).DistanceTo(screenPointHover);
                    if (d >= distance)
                        continue;

                    distance = d;
                    address = new[] { i, j };
                }
            }

            return address != null;
        }

        /// <summary>
        /// The first display segment is marked affected and the rest of the curve unaffected. On a
        /// closed curve the first point also touches the last segment, so that segment is added as
        /// affected, together with the part between the first and last segments as unaffected.
        /// </summary>
        private static void HandleFirstPointHover(Curve crv, FeatureBase featureBase)
        {
            AffectedCurves.Add(Sketching.SubCurve(crv, featureBase.CurveMatrices.DisplaySegmentIntervals[0]));
            UnaffectedCurves.Add(Sketching.SubCurve(crv, new Interval(featureBase.CurveMatrices.DisplaySegmentIntervals[0].T1, 1)));

            if (featureBase.CustomCurve.CurveGeometry.IsClosed)
            {
                Interval lastInterval = featureBase.CurveMatrices.DisplaySegmentIntervals[featureBase.CurveMatrices.DisplaySegmentIntervals.Length - 1];
                AffectedCurves.Add(Sketching.SubCurve(crv, lastInterval));
                UnaffectedCurves.Add(Sketching.SubCurve(crv, new Interval(featureBase.CurveMatrices.DisplaySegmentIntervals[0].T1, lastInterval.T0)));
            }
        }

        /// <summary>
        /// Finds the display segment that ends at the hovered point, comparing to six decimals, so
        /// 0.4999999 matches an interval end of 0.5. That segment and the one after it are marked
        /// affected, and the parts before and after them unaffected. For the last segment of a
        /// closed curve, the first segment is added instead.
        /// </summary>
        private static void HandleIntermediatePointHover(Curve crv, FeatureBase featureBase, double t)
        {
            for (int i = 0; i < featureBase.CurveMatrices.DisplaySegmentIntervals.Length; i++)
            {
                Interval interval = featureBase.CurveMatrices.DisplaySegmentIntervals[i];

                if (Math.Round(interval.T1, 6) == Math.Round(t, 6))
                {
                    Curve hoveredCurve = Sketching.SubCurve(crv, interval);
                    AffectedCurves.Add(hoveredCurve);

                    if (interval.T0 != 0)
                    {
                        Curve previousCurve = Sketching.SubCurve(crv, new Interval(0, interval.T0));
                        UnaffectedCurves.Add(previousCurve);
                    }

                    if (i < featureBase.CurveMatrices.DisplaySegmentIntervals.Length - 1)
                    {
                        AffectedCurves.Add(Sketching.SubCurve(crv, featureBase.CurveMatrices.DisplaySegmentIntervals[i + 1]));

                        if (featureBase.CurveMatrices.DisplaySegmentIntervals[i + 1].T1 != 1)
                        {
                            Curve unHoveredCurve = Sketching.SubCurve(crv, new Interval(featureBase.CurveMatrices.DisplaySegmentIntervals[i + 1].T1, 1));
                            UnaffectedCurves.Add(unHoveredCurve);
                        }
                    }
                    else if (crv.IsClosed)
                    {
                        AffectedCurves.Add(Sketching.SubCurve(crv, featureBase.CurveMatrices.DisplaySegmentIntervals[0]));
                    }
                }
            }
        }

        /// <summary>
        /// The first slope segment whose closest point lies within 0.01 of the cursor decides the
        /// case. A parameter that rounds, at eight decimals, to 0 or 1 counts as an endpoint,
        /// anything else as the middle. Each segment's domain is set to 0–1 in place so these tests
        /// are valid.
        /// </summary>
        private static void HandleSlopeSegmentHover(FeatureBase featureBase, Curve crv, double t)
        {
            Curve[] curves = featureBase.CurveMatrices.SlopeSegments.Select(i => i.Segment).ToArray();


            for (int i = 0; i < curves.Length; i++)
            {
                curves[i].Domain = new Interval(0, 1);

                if (curves[i].ClosestPoint(Runtime.WelrolorEditMode.CursorPoint, out double t_int, 0.01))
                {
                    if (Math.Round(t_int, 8) == 0 || Math.Round(t_int, 8) == 1)
                    {
                        HandleSlopeSegmentEndpoint(featureBase, curves, i, t_int, crv.IsClosed);
                        return;
                    }

                    HandleSlopeSegmentMiddle(featureBase, curves, i, crv.IsClosed);
                    return;
                }
            }
        }

        /// <summary>
        /// On a closed curve, a hover at the seam, the start of the first segment or the end of the
        /// last, marks both end segments. Otherwise the hovered segment is marked, and so is the
        /// next one unless the hover is at the start of the first segment.
        /// </summary>
        private static void HandleSlopeSegmentEndpoint(FeatureBase featureBase, Curve[] segments, int index, double t, bool isClosed)
        {
            if (isClosed)
            {
                if ((t == 0 && index == 0) || (t == 1 && index == featureBase.CurveMatrices.SlopeSegments.Length - 1))
                {
                    AffectedCurves.Add(segments[0]);
                    AffectedCurves.Add(segments.Last());
                    featureBase.CurveMatrices.SlopeSegments[0].Affected = true;
                    featureBase.CurveMatrices.SlopeSegments[featureBase.CurveMatrices.SlopeSegments.Length - 1].Affected = true;
                    return;
                }
            }

            AffectedCurves.Add(segments[index]);
            featureBase.CurveMatrices.SlopeSegments[index].Affected = true;

            bool isTrueLastSegment = t == 0 && index == 0;

            if (index < segments.Length - 1 && !isTrueLastSegment)
            {
                featureBase.CurveMatrices.SlopeSegments[index + 1].Affected = true;
                AffectedCurves.Add(segments[index + 1]);
            }
        }

        /// <summary>
        /// The hovered segment itself is flagged Hovered. Its neighbours are marked affected only
        /// for the Vertical arrow, while on a closed curve the wrap-around neighbour at either end
        /// is added regardless of the arrow.
        /// </summary>
        private static void HandleSlopeSegmentMiddle(FeatureBase featureBase, Curve[] segments, int index, bool isClosed)
        {
            HoveredCurves.Add(segments[index]);
            featureBase.CurveMatrices.SlopeSegments[index].Hovered = true;

            if (Runtime.WelrolorEditMode.CursorArrow == CursorArrows.Vertical)
            {
                if (index > 0)
                {
                    AffectedCurves.Add(segments[index - 1]);
                    featureBase.CurveMatrices.SlopeSegments[index - 1].Affected = true;
                }

                if (index < segments.Length - 1)
                {
                    AffectedCurves.Add(segments[index + 1]);
                    featureBase.CurveMatrices.SlopeSegments[index + 1].Affected = true;
                }
            }

            if (isClosed)
            {
                if (index == 0)
                {
                    AffectedCurves.Add(segments.Last());
                    featureBase.CurveMatrices.SlopeSegments[segments.Length - 1].Affected = true;
                }
                else if (index == segments.Length - 1)
                {
                    AffectedCurves.Add(segments[0]);
                    featureBase.CurveMatrices.SlopeSegments[0].Affected = true;
                }
            }
        }

        /// <summary>
        /// IncludesParameter with strict set to true excludes the interval ends, so a t lying
        /// exactly on a segment boundary matches nothing and nothing is hovered. The stored address
        /// pair is the two control points bounding the segment: a matrix address of {0, 3} gives
        /// {0, 2} and {0, 3}.
        /// </summary>
        private static void HandleNormalSegmentHover(FeatureBase featureBase, Curve crv, double t)
        {
            for (int i = 0; i < featureBase.CurveMatrices.DisplaySegmentIntervals.Length; i++)
            {
                Interval interval = featureBase.CurveMatrices.DisplaySegmentIntervals[i];

                if (interval.IncludesParameter(t, true))
                {
                    Curve hoveredCurve = Sketching.SubCurve(crv, interval);
                    HoveredCurves.Add(hoveredCurve);

                    int[] currentSegmentAddress = Sketching.FindMatrixByIndex(featureBase.CurveMatrices.GrevilleMatrixOriginal, i);
                    int[] prevMatrixAddress = new[] { currentSegmentAddress[0], currentSegmentAddress[1] - 1 };
                    int[] nextMatrixAddress = new[] { currentSegmentAddress[0], currentSegmentAddress[1] };
                    featureBase.CurveMatrices.HoveredAddress = new int[2][] { prevMatrixAddress, nextMatrixAddress };

                    AddPreviousSegment(crv, featureBase, i);
                    AddNextSegment(crv, featureBase, i);
                    HandleClosedCurveSegments(crv, featureBase, i);
                    return;
                }
            }
        }

        /// <summary>
        /// Adds the segment before the hovered one as affected, and the part from the curve start
        /// up to it as unaffected unless it already starts at 0.
        /// </summary>
        private static void AddPreviousSegment(Curve crv, FeatureBase featureBase, int index)
        {
            if (index > 0)
            {
                AffectedCurves.Add(Sketching.SubCurve(crv, featureBase.CurveMatrices.DisplaySegmentIntervals[index - 1]));

                if (featureBase.CurveMatrices.DisplaySegmentIntervals[index - 1].T0 != 0)
                {
                    UnaffectedCurves.Add(Sketching.SubCurve(crv, new Interval(0, featureBase.CurveMatrices.DisplaySegmentIntervals[index - 1].T0)));
                }
            }
        }

        /// <summary>
        /// Adds the segment after the hovered one as affected, and the part from its end to the
        /// curve end as unaffected unless it already ends at 1.
        /// </summary>
        private static void AddNextSegment(Curve crv, FeatureBase featureBase, int index)
        {
            if (index < featureBase.CurveMatrices.DisplaySegmentIntervals.Length - 1)
            {
                AffectedCurves.Add(Sketching.SubCurve(crv, featureBase.CurveMatrices.DisplaySegmentIntervals[index + 1]));

                if (featureBase.CurveMatrices.DisplaySegmentIntervals[index + 1].T1 != 1)
                {
                    UnaffectedCurves.Add(Sketching.SubCurve(crv, new Interval(featureBase.CurveMatrices.DisplaySegmentIntervals[index + 1].T1, 1)));
                }
            }
            
        }

        /// <summary>
        /// On a closed curve the first and last segments are neighbours, so hovering either one
        /// marks the other as affected.
        /// </summary>
        private static void HandleClosedCurveSegments(Curve crv, FeatureBase featureBase, int index)
        {
            if (crv.IsClosed)
            {
                if (index == 0)
                {
                    AffectedCurves.Add(Sketching.SubCurve(crv, featureBase.CurveMatrices.DisplaySegmentIntervals.Last()));
                }
                else if (index == featureBase.CurveMatrices.DisplaySegmentIntervals.Length - 1)
                {
                    AffectedCurves.Add(Sketching.SubCurve(crv, featureBase.CurveMatrices.DisplaySegmentIntervals[0]));
                }
            }
        }

        /// <summary>
        /// Needs at least one intersection, since element 0 is read directly; the caller checks
        /// Count first. Squared distances avoid square roots, and on a tie the earlier point is
        /// kept.
        /// </summary>
        private static Point3d FindClosestIntersectionPoint(
          Rhino.Geometry.Intersect.CurveIntersections intersections, Point3d referencePoint)
        {
            Point3d closestPoint = intersections[0].PointA;
            double minDistanceSquared = referencePoint.DistanceToSquared(closestPoint);

            for (int i = 1; i < intersections.Count; i++)
            {
                double distSq = referencePoint.DistanceToSquared(intersections[i].PointA);
                if (distSq < minDistanceSquared)
                {
                    minDistanceSquared = distSq;
                    closestPoint = intersections[i].PointA;
                }
            }
            return closestPoint;
        }
    }
}
