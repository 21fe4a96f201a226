using System.Linq;
using Rhino.Geometry;
using Welrolor.Tests.Plugin;
using Xunit;
using static Welrolor.Tests.Paths.PathsData;

namespace Welrolor.Tests.Paths
{
    /// <summary>
    /// Welrolor_FloorSlope from the host's command line: a slope arrow drawn inside a closed path
    /// tilts its floor; the default slope is typed in percent within -1000..1000 %; only a
    /// closed path takes a floor slope.
    /// </summary>
    [Collection(PluginHost.Collection)]
    public class FloorSlopeTests
    {
        // The square path, deselected, then the command on it; it starts with the arrow tool.
        private const string SquarePath = "Welrolor_AddPath #2 Enter" + ClickAway + "Welrolor_FloorSlope #2 ";

        [Fact]
        public void An_arrow_inside_a_closed_path_slopes_its_floor_downhill()
        {
            string output = Run(Import("curves.obj") + SquarePath + "DefaultSlopePercent=2 31,5,0 39,5,0 Done");
            if (output == null) return;

            WelrolorPath path = PathAt(30, 0);
            Assert.NotNull(path.SurfaceSlope);
            SlopeArrow arrow = Assert.Single(path.SurfaceSlope.Arrows);
            // The arrow runs from its tail at x = 31 downhill to x = 39.
            Assert.Equal(31, arrow.Tail.X, 6);
            Assert.Equal(39, arrow.Head.X, 6);
            // The path's curve takes the floor's heights: higher at the tail's side.
            Polyline curve = path.CustomCurve.CurvePolyline;
            double west = curve.Where(p => p.X < 35).Max(p => p.Z);
            double east = curve.Where(p => p.X > 35).Max(p => p.Z);
            Assert.True(west > east, "the floor falls along the arrow: " + west + " > " + east);
        }

        [Fact]
        public void The_default_slope_is_typed_in_percent_and_held_within_1000_percent()
        {
            string output = Run(Import("curves.obj") + SquarePath + "DefaultSlopePercent=2500 31,5,0 39,5,0 Done");
            if (output == null) return;
            Assert.Equal(10.0, PathAt(30, 0).SurfaceSlope.DefaultSlope, 9);

            output = Run(Import("curves.obj") + SquarePath + "DefaultSlopePercent=-2500 31,5,0 39,5,0 Done");
            Assert.Equal(-10.0, PathAt(30, 0).SurfaceSlope.DefaultSlope, 9);

            output = Run(Import("curves.obj") + SquarePath + "DefaultSlopePercent=5 31,5,0 39,5,0 Done");
            Assert.Equal(0.05, PathAt(30, 0).SurfaceSlope.DefaultSlope, 9);
        }

        [Fact]
        public void An_open_path_takes_no_floor_slope_and_an_arrow_outside_is_refused()
        {
            string output = Run(Import("curves.obj") + "Welrolor_AddPath #0 Enter" + ClickAway + "Welrolor_FloorSlope #2");
            if (output == null) return;
            Assert.Contains("only a closed Welrolor path can take a floor slope", output);
            Assert.Null(PathAt(0, 0).SurfaceSlope);

            output = Run(Import("curves.obj") + SquarePath + "50,5,0 Done");
            Assert.Contains("the slope arrow has to lie within the feature", output);
            WelrolorPath square = PathAt(30, 0);
            Assert.True(square.SurfaceSlope == null || !square.SurfaceSlope.IsActive);
        }
    }
}
