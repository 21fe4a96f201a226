using System.Linq;
using Rhino.Geometry;
using Welrolor.Tests.Plugin;
using Xunit;
using static Welrolor.Tests.Paths.PathsData;

namespace Welrolor.Tests.Paths
{
    /// <summary>
    /// Welrolor_AddPath from the host's command line: picked curves become paths (or walls with
    /// Type=Wall), each bounded by its offset outline; the source curves go.
    /// </summary>
    [Collection(PluginHost.Collection)]
    public class AddPathTests
    {
        [Fact]
        public void Open_and_closed_curves_become_paths_bounded_at_their_offset()
        {
            string output = Run(Import("curves.obj") + "Welrolor_AddPath #0,#1,#2 Enter");
            if (output == null) return;

            Assert.Equal(3, AllPaths().Count);
            // The sources are replaced by the paths' own curves.
            Assert.Empty(PlainCurves());
            Assert.Equal(3, Objects().OfType<CustomCurve>().Count());

            foreach (WelrolorPath path in AllPaths())
            {
                Polyline ring = path.Boundary.BoundaryPolyline;
                Assert.True(ring.IsClosed, "the outline is a closed ring");
                Assert.NotNull(path.Boundary.BoundaryMesh);
            }
            // A new path is offset 2 m with mitred corners and butt ends.
            BoundingBox square = Box(PathAt(30, 0).Boundary.BoundaryPolyline);
            Assert.Equal(new Point3d(28, -2, 0), square.Min);
            Assert.Equal(new Point3d(42, 12, 0), square.Max);
            BoundingBox line = Box(PathAt(0, 0).Boundary.BoundaryPolyline);
            Assert.Equal(0, line.Min.X, 6);
            Assert.Equal(-2, line.Min.Y, 6);
        }

        [Fact]
        public void Type_wall_makes_walls_of_open_curves()
        {
            string output = Run(Import("curves.obj") + "Welrolor_AddPath Type=Wall #0,#1 Enter");
            if (output == null) return;

            Assert.Equal(2, Walls().Count);
            Assert.Empty(AllPaths());
            Assert.Single(PlainCurves());
        }

        [Fact]
        public void A_closed_curve_picked_for_a_wall_is_refused_and_nothing_changes()
        {
            string output = Run(Import("curves.obj") + "Welrolor_AddPath Type=Wall #0,#2 Enter");
            if (output == null) return;

            Assert.Contains("a wall needs an open curve", output);
            Assert.Empty(Walls());
            Assert.Equal(3, PlainCurves().Count);
        }

        [Fact]
        public void Undoing_the_first_drawn_point_before_the_mouse_moves_ends_the_drawing_cleanly()
        {
            // With nothing picked, Enter draws a new path: Undo right after the first point takes
            // it back and ends the drawing; the next drawing makes its path.
            string output = Run("Welrolor_AddPath Enter @move 0,0,0 0,0,0 Undo " +
                "Welrolor_AddPath Enter @move 0,0,0 0,0,0 @move 10,0,0 10,0,0 Enter");
            if (output == null) return;

            Assert.DoesNotContain("failed", output);
            Polyline drawn = Assert.Single(AllPaths()).CustomCurve.CurvePolyline;
            Assert.Equal(new Point3d(0, 0, 0), drawn.First());
            Assert.Equal(10, drawn.Last().X, 6);
        }

        [Fact]
        public void A_drawn_path_rises_at_the_slope_typed_for_it()
        {
            // Slope is in the slope unit (degrees): the second free point, 10 along, is lifted by
            // 10 * tan(10 deg), not by the default 5 deg.
            string output = Run("Welrolor_AddPath Enter Slope=10 @move 0,0,0 0,0,0 @move 10,0,0 10,0,0 Enter");
            if (output == null) return;

            Polyline drawn = Assert.Single(AllPaths()).CustomCurve.CurvePolyline;
            Point3d start = drawn.First(), end = drawn.Last();
            double run = new Vector3d(end.X - start.X, end.Y - start.Y, 0).Length;
            Assert.Equal(run * System.Math.Tan(10 * System.Math.PI / 180), end.Z - start.Z, 6);
        }

        [Fact]
        public void On_a_terrain_the_paths_cut_into_it()
        {
            string output = Run(Import("curves.obj") + Import("terrain.obj") + OnTerrain + "Welrolor_AddPath #0,#2 Enter");
            if (output == null) return;

            Assert.Single(Runtime.ShapeData.Terrain);
            Assert.Equal(2, AllPaths().Count);
            TerrainLayer layer = Runtime.ShapeData.GetActiveLayer(out _);
            Assert.NotEmpty(layer.UnionPolylines);
            Assert.NotEmpty(layer.CuttingPolylines);
        }
    }
}
