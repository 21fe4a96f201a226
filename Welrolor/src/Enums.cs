/*
 * Shared enums, two plain data structs and one internal interface used across Welrolor's tools and
 * display code. Members have implicit values counted from zero in declaration order, so reordering
 * them changes their numeric values.
 */
namespace Welrolor
{
    public enum AnalysisType
    {
        None,
        Elevation,
        Slope,
        Aspect,
        Sunlight,
        CutAndFill,
    }

    public enum BakeType
    {
        Surface,
        SurfacePlus,
        Mesh,
        Brep,
    }

    public enum CursorArrows
    {
        None,
        FourSides,
        OneSide,
        TwoSides,
        FourSides_Override,
        Vertical,
        Offset,
        Offset_Variable,
        AddPoint,
        RemovePoint,
        AddKink,
        Extend,
        SetSlopeGrab,
        AddSlopeSegment,
        SetSlopeVertical_Move_Control_Point,
        SetSlopeVertical_Move_End_Point,
    }

    public enum DisplayMode
    {
        Prepare,
        Edit,
        Bake,
    }

    internal enum FloorSlopeHudAction
    {
        None,
        Panel,
        Arrow,
        Ridge,
        RidgeFromCurve,
        Delete,
        Slope,
        Clear,
        Done,
        Cancel,
    }

    /// <summary>
    /// Select, not None, is the default value here, because None is declared last.
    /// </summary>
    internal enum FloorSlopeTool
    {
        Select,
        Arrow,
        Ridge,
        Delete,
        None,
    }

    public enum HoverLocations
    {
        None,
        Point,
        CurveControlPoint,
        CurveSegment,
        WholeCurve,
        Selected,
    }

    internal enum HudAlign
    {
        Left,
        Center,
        Right,
    }

    internal enum HudCursor
    {
        Default,
        ResizeWE,
    }

    /// <summary>
    /// TryGet follows the try-pattern: a false return means the out values are not meant to be
    /// used.
    /// </summary>
    internal interface ISizableHudSource
    {
        bool TryGet(out SizablePreset preset, out Rhino.Geometry.Curve curve);
        void Rebuild();
    }

    /// <summary>
    /// Both counts are zero in a default instance.
    /// </summary>
    public struct MeshData
    {
        public int vertexCount;
        public int faceCount;
    }

    public enum ModifierType
    {
        BaseGeometry,
        Boundary,
        ShapeFeatures,
        Hole,
        Sculpt,
        Remesh,
    }

    public enum MouseMode
    {
        Disabled,
        Grab,
        Offset,
        PointEdit,
        SetSlope,
        Glue,
        Move,
        Paint,
    }

    public enum PolygonRelationship
    {
        Outside,
        Intersecting,
        Inside,
    }

    /// <summary>
    /// End is the default value of this enum, not None.
    /// </summary>
    public enum Position
    {
        End,
        Right,
        Left,
        None,
        Mid,
    }

    public enum ProfileType
    {
        Straight,
        Concave,
        Convex,
        Bezier,
    }

    public enum RetainingDirection
    {
        Left,
        Right,
        Fill,
        Cut,
    }

    public enum SculptBrushMode
    {
        ZAxis,
        Normal,
        Grab,
    }

    internal enum SizableHandleKind
    {
        Offset,
        Sizing,
        Spacing,
    }

    public enum SizableType
    {
        Sweep,
        Array,
        Sweep1,
    }

    internal enum SlopeLabelKind
    {
        None,
        ArrowStart,
        ArrowEnd,
        ArrowSlope,
        RidgeElevation,
    }

    /// <summary>
    /// Small is the default value of this enum; the member named Default has value 3.
    /// </summary>
    public enum SnapDetection
    {
        Small,
        Medium,
        Large,
        Default,
    }

    public enum StairCheckResult
    {
        Pass,
        Warn,
        Fail,
    }

    public enum StairFitMode
    {
        RunFit,
        LandingFit,
    }

    internal struct StairRailPoint
    {
        public double X;
        public double Y;
        public double S;
        public double SEnd;
        public int Rank;
    }
}
