/*
 * Holds static, assembly-wide slots for Rhino objects, breps, a curve, a point and a terrain
 * reference, so different code paths can share one selection.
 */
using System.Collections.Generic;

using Rhino.Geometry;
using Rhino.DocObjects;

namespace Welrolor
{
    internal class SelectionCache
    {
        /// <summary>
        /// The lists start empty rather than null, so they can be enumerated before anything is
        /// stored.
        /// </summary>
        public static List<RhinoObject> RhinoObjectsCached = new List<RhinoObject>();
        public static List<RhinoObject> CurveObjectsCached = new List<RhinoObject>();
        public static List<Brep> BrepsCached = new List<Brep>();
        public static List<RhinoObject> ProfileCurves = new List<RhinoObject>();
        public static List<RhinoObject> BuildingsCached = new List<RhinoObject>();
        public static List<RhinoObject> RoadsCached = new List<RhinoObject>();

        /// <summary>
        /// CurveCached and TerrainMeshCached stay null until assigned.
        /// </summary>
        public static Curve CurveCached;
        public static Point3d PointCached;
        public static ObjRef TerrainMeshCached;
    }
}
