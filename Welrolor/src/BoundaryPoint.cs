using Newtonsoft.Json;
using Rhino;
using Rhino.Geometry;
using System.Linq;

namespace Welrolor
{
    public class BoundaryPoint
    {
        /// <summary>
        /// Set true once <see cref="Point"/> has been snapped onto a wall. Skips re-snapping on later boundary regenerations
        /// without touching ClipperLib-derived points (which drift from their original position each regeneration).
        /// </summary>
        [JsonIgnore]
        public bool WallSnapped { get; set; }

        /// <summary>
        /// For wall-seam boundary points, the seam sample's computed Z. Only the seam outline uses it.
        /// </summary>
        [JsonIgnore]
        public double WallZ { get; set; }

        public Point3d Point { get; set; }
        public Position Side { get; set; }
        public int OriginalIndex { get; set; }

        [JsonIgnore]
        public WelrolorPath ParentPath { get; set; }

        public BoundaryPoint(Point3d point, Position side, int originalIndex)
        {
            Point = point;
            Side = side;
            OriginalIndex = originalIndex;
        }

        public override string ToString()
        {
            return $"BoundaryPoint({Point}, {Side}, Orig:{OriginalIndex})";
        }

        public Polyline GetParentPolyline()
        {
            // A missing boundary is only reported on the command line; null is returned instead of
            // throwing.
            if (ParentPath.Boundary == null)
                RhinoApp.WriteLine("ERROR");
            return ParentPath.Boundary?.BoundaryPolyline;
        }
    }  
}
