using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Welrolor.Tests.Analysis
{
    /// <summary>
    /// Known terrains as height fields over a grid of quads.
    /// </summary>
    internal static class Surfaces
    {
        /// <summary>
        /// Grid lines of the 20 x 20 m test ground. The block's sides are 1 cm wide and lie between
        /// the nodes of cut/fill grids of 0.5 m and 1 m, so those grids measure it exactly.
        /// </summary>
        public static readonly double[] BlockGrid = { 0, 2.5, 5.24, 5.25, 7.5, 10, 12.5, 15.25, 15.26, 17.5, 20 };

        public static Mesh HeightField(IReadOnlyList<double> xs, IReadOnlyList<double> ys, Func<double, double, double> z)
        {
            var mesh = new Mesh();
            foreach (double y in ys)
                foreach (double x in xs)
                    mesh.Vertices.Add(x, y, z(x, y));
            int n = xs.Count;
            for (int j = 0; j < ys.Count - 1; j++)
                for (int i = 0; i < n - 1; i++)
                {
                    int a = j * n + i;
                    mesh.Faces.AddFace(a, a + 1, a + 1 + n, a + n);
                }
            mesh.Normals.ComputeNormals();
            mesh.FaceNormals.ComputeFaceNormals();
            return mesh;
        }

        /// <summary>Flat ground at height z.</summary>
        public static Mesh Flat(double z = 0) => HeightField(BlockGrid, BlockGrid, (x, y) => z);

        /// <summary>The ground with the square 5.25..15.25 x 5.25..15.25 raised by height (200 m³ for 2 m, plus 0.4 m³ in the sides).</summary>
        public static Mesh Block(double height = 2) =>
            HeightField(BlockGrid, BlockGrid, (x, y) => x >= 5.25 && x <= 15.25 && y >= 5.25 && y <= 15.25 ? height : 0);

        /// <summary>A plane rising toward +X at the given angle in degrees (its slope faces west).</summary>
        public static Mesh Incline(double degrees)
        {
            var grid = new[] { 0.0, 5, 10 };
            double rise = Math.Tan(degrees * Math.PI / 180.0);
            return HeightField(grid, grid, (x, y) => x * rise);
        }
    }
}
