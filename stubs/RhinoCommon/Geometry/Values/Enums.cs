// Stand-in for Rhino's SDK (RhinoCommon): the enums of Rhino.Geometry the plug-in uses.
namespace Rhino.Geometry
{
    public enum BrepSolidOrientation { None = 0, Outward = 1, Inward = -1, Unknown = 2 }

    /// <summary>
    /// RhinoCommon's Continuity also has locus, infinite and smooth kinds after G2_continuous,
    /// which this stub leaves out.
    /// </summary>
    public enum Continuity
    {
        None = 0,
        C0_continuous = 1,
        C1_continuous = 2,
        C2_continuous = 3,
        G1_continuous = 4,
        G2_continuous = 5,
    }

    public enum CurveOrientation { Undefined = 0, Clockwise = -1, CounterClockwise = 1 }

    public enum EdgeAdjacency { None = 0, Naked = 1, Interior = 2, NonManifold = 3 }

    public enum IsoStatus { None = 0, X = 1, Y = 2, West = 3, South = 4, East = 5, North = 6 }

    public enum MeshType { Default = 0, Render = 1, Analysis = 2, Preview = 3, Any = 4 }

    public enum PlaneFitResult { Success = 0, Inconclusive = 1, Failure = -1 }

    public enum PointContainment { Unset = 0, Inside = 1, Outside = 2, Coincident = 3 }

    public enum PointFaceRelation { Exterior = 0, Interior = 1, Boundary = 2 }

    public enum SweepBlend { Local = 0, Global = 1 }

    public enum SweepFrame { Freeform = 0, Roadlike = 1 }

    public enum SweepMiter { None = 0, Trimmed = 1, Untrimmed = 2 }

    public enum SweepRebuild { None = 0, Rebuild = 1, Refit = 2 }
}
