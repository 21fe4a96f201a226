using System.Collections.Generic;
using Rhino.Geometry;

namespace Welrolor
{
    /// <summary>
    /// What one build of a stair gives: the schedule of its climb, each tread's solid and
    /// outline, the whole flight as one mesh, its box and its outline on the plan.
    /// </summary>
    internal sealed class StairBuildResult
    {
        public StairSchedule Schedule;
        public double Thickness;
        public readonly List<Mesh> TreadMeshes = new List<Mesh>();
        public readonly List<Polyline> TreadOutlines = new List<Polyline>();
        public Mesh TreadMesh;
        public BoundingBox BoundingBox = BoundingBox.Unset;
        public StairFootprint Footprint;
    }
}
