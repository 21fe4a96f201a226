using Rhino.Geometry;

namespace Welrolor
{
    /// <summary>
    /// A stair's closed outline on the plan with its heights: up the right side and back down
    /// the left. Each point says which side of the stair it is on and the station of the
    /// centreline it stands beside.
    /// </summary>
    internal sealed class StairFootprint
    {
        public Point3d[] Points;
        public Position[] Sides;
        public double[] Stations;

        public int Count
        {
            get { return Points == null ? 0 : Points.Length; }
        }
    }
}
