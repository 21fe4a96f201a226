using System.Linq;
using Rhino.Geometry;
using Welrolor.Tests.Plugin;
using Xunit;
using static Welrolor.Tests.Paths.PathsData;

namespace Welrolor.Tests.Paths
{
    /// <summary>
    /// Welrolor_AddWall from the host's command line: picked open curves become walls of the
    /// chosen thickness, closed ones are skipped; Enter sketches a wall point by point.
    /// </summary>
    [Collection(PluginHost.Collection)]
    public class AddWallTests
    {
        [Fact]
        public void Open_curves_become_walls_half_their_thickness_each_side_and_a_closed_one_is_skipped()
        {
            string output = Run(Import("curves.obj") + "Welrolor_AddWall Thickness=0.4 #0,#1,#2 Enter");
            if (output == null) return;

            Assert.Contains("a wall has to be an open curve - a closed curve was skipped", output);
            Assert.Equal(2, Walls().Count);
            foreach (Wall wall in Walls())
                Assert.Equal(0.2, wall.Offset.Offset.CurrentValue, 6);
            // The closed square stays a plain curve.
            Curve left = Assert.Single(PlainCurves());
            Assert.True(left.IsClosed);
        }

        [Fact]
        public void Enter_sketches_a_wall_through_the_picked_points()
        {
            string output = Run(Import("terrain.obj") + "Welrolor_AddTerrain #0 Welrolor_AddWall Thickness=0.2 Enter 0,20,0 10,20,0 10,30,0 Enter");
            if (output == null) return;

            Wall wall = Assert.Single(Walls());
            Polyline line = wall.CustomCurve.CurvePolyline;
            Assert.False(line.IsClosed);
            Assert.Equal(0, line[0].X, 6);
            Assert.Equal(20, line[0].Y, 6);
            Assert.Equal(30, line[line.Count - 1].Y, 1);
        }
    }
}
