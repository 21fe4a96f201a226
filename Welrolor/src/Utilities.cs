/*
 * Declares native entry points for building a ray-cast scene from mesh data, casting occlusion
 * rays that color a mesh, and generating grid meshes, plus a latitude/longitude test against a
 * coarse mainland outline. The handle from InitializeDevice feeds InitializeScene, and both
 * handles go to CreateGeometry setup and to CleanUp. Location checks reject points outside a
 * bounding box first, accept a separate island rectangle, and only then run a polygon test.
 */
using System;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using Welrolor;
using System.Security.Cryptography;
using Microsoft.Win32;

using Rhino.Geometry;
using Rhino.Render;

using Newtonsoft.Json.Linq;

namespace Welrolor
{
	internal class NativeMethods
	{

        /// <summary>
        /// The returned device handle is needed by InitializeScene, CreateGeometry and CleanUp, so
        /// it must outlive the scene.
        /// </summary>
        [DllImport("HLA_Embree.dll")]
        public static extern IntPtr InitializeDevice();

        [DllImport("HLA_Embree.dll")]
        public static extern IntPtr InitializeScene(IntPtr device);


        /// <summary>
        /// Vertex coordinates are a flat float array and the counts are passed separately, so
        /// numVertices and numTriangles must agree with the array lengths.
        /// </summary>
        [DllImport("HLA_Embree.dll")]
        public static extern void CreateGeometry(IntPtr device, IntPtr scene, float[] vertexCoordinates, int[] triangleIndices, int numVertices, int numTriangles);


        /// <summary>
        /// Samples, hits and both color buffers are raw pointers, so the caller owns that memory
        /// and its sizes; only the directions are marshalled as a managed array.
        /// </summary>
        [DllImport("HLA_Embree.dll")]
        public static extern void CastOcclusionRaysAndColorizeMesh(IntPtr scene, IntPtr samplesCoordinates, int numSamples, Rhino.Geometry.Vector3d[] directionsCoordinates, int numDirections, IntPtr hits, IntPtr vertexColorsArray, IntPtr analysisColors, int analysisColorsLength);

        /// <summary>
        /// Takes both handles, so neither should be released elsewhere first.
        /// </summary>
        [DllImport("HLA_Embree.dll")]
        public static extern void CleanUp(IntPtr device, IntPtr scene);



        [DllImport("HLA_Embree.dll")]
        public static extern MeshData CreateGridMesh(IntPtr vertexCoordinates, int[] triangleIndices, int numVertices, int numTriangles, Rhino.Geometry.Point3d origin, Rhino.Geometry.Vector3d vecX, Rhino.Geometry.Vector3d vecY, float spacing, int numX, int numY, IntPtr vertices, IntPtr faces, IntPtr normals, Rhino.Geometry.Vector3d direction);


        [DllImport("RhinoMeshWrapper.dll")]
        public static extern IntPtr SetMeshArrayCapacity(int vertexCount, int faceCount);


        [DllImport("RhinoMeshWrapper.dll")]
        public static extern IntPtr GetVertexColorsArray(IntPtr mesh);
		}

    public static class ChinaRegion
    {
        // Coarse mainland outline as [lon, lat]; the polygon is closed implicitly.
        private static readonly double[,] MainlandOutline = {
            {134.3,48.4},{131.3,44.0},{130.7,42.4},{128.0,41.6},{125.3,40.0},{122.3,39.5},
            {121.0,38.7},{119.0,39.2},{122.5,37.4},{120.9,34.3},{121.9,31.0},{121.5,28.3},
            {119.8,25.4},{117.0,23.5},{113.8,22.2},{110.5,21.0},{108.5,21.5},{106.7,22.8},
            {103.3,22.5},{101.8,21.2},{99.2,22.1},{97.5,24.0},{98.0,27.5},{96.4,28.5},
            {91.5,27.8},{85.0,28.3},{81.3,30.3},{78.7,32.5},{78.2,35.5},{74.9,37.0},
            {73.5,39.4},{75.0,40.6},{80.2,43.0},{82.5,45.1},{85.0,47.0},{87.3,49.1},
            {91.0,46.5},{96.4,42.8},{100.0,42.6},{105.0,41.8},{111.5,43.7},{116.0,46.0},
            {119.9,47.5},{120.8,50.0},{124.0,53.3},{127.5,50.2},{130.7,48.9}
        };

        // Hainan is a separate island rectangle (not adjacent to the mainland outline).
        private const double LonMin = 73.0, LonMax = 135.5, LatMin = 17.5, LatMax = 53.7;
        private const double HainanLonMin = 108.4, HainanLonMax = 111.2;
        private const double HainanLatMin = 18.0,  HainanLatMax = 20.3;

        /// <summary>
        /// Example: lat 19.5, lon 110.0 passes the outer box, then falls inside the island
        /// rectangle and returns true without the polygon test.
        /// </summary>
        public static bool IsInMainlandChina(double lat, double lon)
        {
            if (lon < LonMin || lon > LonMax || lat < LatMin || lat > LatMax) return false;
            if (lon >= HainanLonMin && lon <= HainanLonMax && lat >= HainanLatMin && lat <= HainanLatMax) return true;
            return PointInPolygon(lon, lat);
        }

        /// <summary>
        /// The center is taken from indices 0 and 2 as latitude and 1 and 3 as longitude, so only
        /// that midpoint is tested; {30,110,32,112} tests lat 31, lon 111.
        /// </summary>
        public static bool IsBBoxInMainlandChina(double[] bbox)
        {
            if (bbox == null || bbox.Length < 4) return false;
            double lat = (bbox[0] + bbox[2]) * 0.5;
            double lon = (bbox[1] + bbox[3]) * 0.5;
            return IsInMainlandChina(lat, lon);
        }

        /// <summary>
        /// Even-odd ray casting with x as longitude and y as latitude; j trails i, so the
        /// last-to-first edge closes the outline.
        /// </summary>
        private static bool PointInPolygon(double x, double y)
        {
            bool inside = false;
            int count = MainlandOutline.GetLength(0);
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                double xi = MainlandOutline[i, 0], yi = MainlandOutline[i, 1];
                double xj = MainlandOutline[j, 0], yj = MainlandOutline[j, 1];
                // The straddle test guarantees yi differs from yj, so the division never hits
                // zero.
                bool intersect = ((yi > y) != (yj > y))
                    && (x < (xj - xi) * (y - yi) / (yj - yi) + xi);
                if (intersect) inside = !inside;
            }
            return inside;
        }
    }
}
