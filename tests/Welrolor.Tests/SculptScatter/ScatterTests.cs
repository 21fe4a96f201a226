/*
 * Checks Welrolor_Scatter through StairHost scripts. Each script imports the ground, makes the
 * Post and Stone blocks and brushes along y = 20; Scattered then takes every instance after the
 * two sources. The first test checks where each placed block stands and how it is oriented. The
 * second only checks that something is placed on a plain imported mesh while the document unit is
 * still unset.
 */
using System;
using System.Linq;
using Rhino.Geometry;
using Welrolor.Tests.Stairs;
using Xunit;
using static Welrolor.Tests.SculptScatter.SculptScatterHost;

namespace Welrolor.Tests.SculptScatter
{
    /// <summary>Welrolor_Scatter brushing two block definitions onto the terrain.</summary>
    [Collection("Stair host")]
    public class ScatterTests
    {
        [Fact]
        public void A_brush_stroke_scatters_the_two_blocks_upright_on_the_terrain_and_they_end_selected()
        {
            ScatterBrush();
            string output = StairHost.Run(Ground("flat.obj") + Blocks() +
                "Welrolor_Scatter #1,#2 AlignToSurfaceNormal=No " + LongStroke() + "Enter");
            if (output == null) return;

            var scattered = Scattered();
            Assert.NotEmpty(scattered);
            foreach (var o in scattered)
            {
                Assert.Contains(o.InstanceDefinition.Name, BlockNames.Split(' '));
                Assert.True(o.IsSelected(false) > 0, "a scattered block is not selected");
                Assert.True(o.Visible);
                Point3d b = Base(o);
                // Within the brush (10 m) of the stroke, standing on the ground, upright.
                double fromStroke = new Line(20, 20, 0, 38, 20, 0).DistanceTo(b, true);
                // The stroke runs from x 20 to 38 at y 20. With the 10 m brush from ScatterBrush,
                // a base at (30, 29) is 9 m out and passes, while one at (30, 31) is 11 m out and
                // fails.
                Assert.True(fromStroke <= 10.0 + 1e-6, "placed " + fromStroke + " m from the stroke");
                // Flat ground puts every base at height 0, and with alignment off the up axis
                // stays vertical.
                Assert.Equal(0.0, b.Z, 9);
                Assert.Equal(1.0, Up(o).Z, 9);
            }
            // The two source instances end unselected; only the placed ones are selected.
            Assert.All(Sources(), o => Assert.Equal(0, o.IsSelected(false)));
        }

        [Fact]
        public void Scatter_on_plain_meshes_with_no_panel_run_first_places_the_blocks()
        {
            ScatterBrush();
            // An empty script checks the host first; a null result ends the test before Runtime is
            // touched.
            if (StairHost.Run("") == null) return;
            // As the plug-in starts: no panel has read the document's unit yet.
            Runtime.DocumentUnit.Unit = global::UI.Unit.None;
            // Import leaves the mesh a plain object rather than a terrain, and #0 names it to the
            // command as the surface.
            StairHost.Run(null, Import("flat.obj") + Blocks() + "Welrolor_Scatter #1,#2 #0 " + LongStroke() + "Enter");

            Assert.NotEmpty(Scattered());
        }
    }
}
