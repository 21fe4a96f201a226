/*
 * Caches the cursor curves together with a snapshot of the edit-mode, mouse-interaction and
 * viewport state they were built from, so they are rebuilt only when that state changes.
 * NeedsUpdate compares the snapshot with the current state, and Update stores new curves along
 * with a fresh snapshot. Invalidate forces the next check to ask for a rebuild. Values count as
 * changed only when they differ by more than a small tolerance, and each cursor type checks only
 * the state it depends on.
 */
using System;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Welrolor;

/// <summary>
/// Because this is a struct, Update and Invalidate must be called on the stored variable itself;
/// calling them on a copy leaves the stored cache unchanged.
/// </summary>
public struct CursorGeometryCache
{
    public Curve[] Geometry;
    public CursorArrows ArrowType;
    public HoverLocations HoverLocation;
    public double ArrowScale;
    public double AnimatedOffset;
    public Point3d CursorPoint;
    public Plane CursorPlane;
    public bool IsDragging;
    public Vector3d OffsetDirection;
    public Vector3d MouseDownTangent;
    public bool ExtendIsEndSelected;
    public Line VariableNodeLine;
    public Vector3d InDirection;
    public Vector3d OutDirection;
    public Vector3d CameraX;
    public Vector3d CameraY;
    public Vector3d CameraZ;
    /// <summary>
    /// A default-constructed cache has IsValid false, so NeedsUpdate returns true until the first
    /// Update.
    /// </summary>
    public bool IsValid;

    /// <summary>
    /// Returns true at the first difference it finds. The arrow-specific checks below can safely
    /// use the cached ArrowType, because the earlier check has already returned true if it differs
    /// from mode.CursorArrow.
    /// </summary>
    public bool NeedsUpdate(WelrolorEditMode mode, DrawEventArgs e)
    {
        // Check basic cache validity
        if (!IsValid || Geometry == null)
            return true;

        // Check arrow type changes
        if (ArrowType != mode.CursorArrow)
            return true;

        // Check hover location changes
        if (HoverLocation != mode.HoverLocation)
            return true;

        // Check scale changes (with small epsilon for floating point comparison)
        if (Math.Abs(ArrowScale - mode._arrowScale) > 0.0001)
            return true;

        // Check animated offset changes
        if (Math.Abs(AnimatedOffset - mode.AnimatedOffset) > 0.0001)
            return true;

        // Check cursor position changes
        if (CursorPoint.DistanceToSquared(mode.CursorPoint) > 0.0001)
            return true;

        // Check cursor plane changes
        if (!ArePlanesSimilar(CursorPlane, mode.CursorPlane))
            return true;

        // Check dragging state changes
        if (IsDragging != mode.Dragging)
            return true;

        // Check mouse interaction state changes
        if (IsOffsetCursor(ArrowType))
        {
            // These compare against static state on WelrolorCurveMouseInteractions, so every cache
            // copy checks against the same current drag data.
            if (!VectorsSimilar(OffsetDirection, WelrolorCurveMouseInteractions.OffsetDirection))
                return true;
            if (!VectorsSimilar(MouseDownTangent, WelrolorCurveMouseInteractions.MouseDownTangent))
                return true;
        }

        // Check variable node line for offset_variable cursor
        if (ArrowType == CursorArrows.Offset_Variable || ArrowType == CursorArrows.RemovePoint)
        {
            // RemovePoint is also camera-dependent, so it can fail on either this check or the
            // camera check.
            if (!LinesSimilar(VariableNodeLine, WelrolorCurveMouseInteractions.VariableNodeLine))
                return true;
        }

        // Check in/out directions for slope cursor
        if (ArrowType == CursorArrows.SetSlopeGrab)
        {
            if (!VectorsSimilar(InDirection, WelrolorCurveMouseInteractions.In_Direction))
                return true;
            if (!VectorsSimilar(OutDirection, WelrolorCurveMouseInteractions.Out_Direction))
                return true;
        }

        // Check camera for certain cursor types that depend on view
        if (IsCameraDependentCursor(ArrowType))
        {
            var viewport = e.Viewport;
            if (!VectorsSimilar(CameraX, viewport.CameraX) ||
                !VectorsSimilar(CameraY, viewport.CameraY) ||
                !VectorsSimilar(CameraZ, viewport.CameraZ))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Every field is snapshotted whatever the arrow type, so a later switch to another cursor
    /// compares against values taken in this same call.
    /// </summary>
    public void Update(WelrolorEditMode mode, Curve[] newGeometry, DrawEventArgs e)
    {
        Geometry = newGeometry;
        ArrowType = mode.CursorArrow;
        HoverLocation = mode.HoverLocation;
        ArrowScale = mode._arrowScale;
        AnimatedOffset = mode.AnimatedOffset;
        CursorPoint = mode.CursorPoint;
        CursorPlane = mode.CursorPlane;
        IsDragging = mode.Dragging;
        OffsetDirection = WelrolorCurveMouseInteractions.OffsetDirection;
        MouseDownTangent = WelrolorCurveMouseInteractions.MouseDownTangent;
        VariableNodeLine = WelrolorCurveMouseInteractions.VariableNodeLine;
        ExtendIsEndSelected = WelrolorCurveMouseInteractions.ExtendOperation_IsEndSelected;
        InDirection = WelrolorCurveMouseInteractions.In_Direction;
        OutDirection = WelrolorCurveMouseInteractions.Out_Direction;
        CameraX = e.Viewport.CameraX;
        CameraY = e.Viewport.CameraY;
        CameraZ = e.Viewport.CameraZ;
        IsValid = true;
    }

    /// <summary>
    /// Clearing Geometry as well as IsValid makes NeedsUpdate return true through either condition.
    /// </summary>
    public void Invalidate()
    {
        IsValid = false;
        Geometry = null;
    }

    // Helper method to compare planes
    private static bool ArePlanesSimilar(Plane p1, Plane p2)
    {
        // An Unset plane counts as similar only to another Unset plane, so no distance arithmetic
        // is done on the sentinel values.
        if (p1 == Plane.Unset || p2 == Plane.Unset)
            return p1 == p2;

        // Squared distance below 0.0001 means the origins are less than 0.01 apart; for example, a
        // move of 0.005 gives 0.000025, which counts as unchanged.
        return p1.Origin.DistanceToSquared(p2.Origin) < 0.0001 &&
               VectorsSimilar(p1.XAxis, p2.XAxis) &&
               VectorsSimilar(p1.YAxis, p2.YAxis);
    }

    // Helper method to compare vectors
    private static bool VectorsSimilar(Vector3d v1, Vector3d v2)
    {
        if (v1 == Vector3d.Unset || v2 == Vector3d.Unset)
            return v1 == v2;

        // For example, (1,0,0) against (0.995,0,0) gives a squared difference of 0.000025, so the
        // vectors count as similar. The same 0.01 length threshold applies to unit axes and to the
        // stored directions.
        return (v1 - v2).SquareLength < 0.0001;
    }

    private static bool LinesSimilar(Line l1, Line l2)
    {
        // Endpoints are matched in order, so the same segment with From and To swapped counts as
        // different.
        return l1.From.DistanceToSquared(l2.From) < 0.0001 &&
               l1.To.DistanceToSquared(l2.To) < 0.0001;
    }

    // Helper methods to identify cursor types
    private static bool IsOffsetCursor(CursorArrows arrow)
    {
        return arrow == CursorArrows.Offset || arrow == CursorArrows.Offset_Variable;
    }

    private static bool IsCameraDependentCursor(CursorArrows arrow)
    {
        // Cursors that depend on view orientation
        return arrow == CursorArrows.AddPoint ||
               arrow == CursorArrows.AddKink ||
               arrow == CursorArrows.RemovePoint ||
               arrow == CursorArrows.Vertical ||
               arrow == CursorArrows.AddSlopeSegment;
    }
}
