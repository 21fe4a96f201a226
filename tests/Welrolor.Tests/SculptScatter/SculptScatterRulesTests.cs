using System;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino.DocObjects;
using Rhino.Geometry;
using Welrolor.Tests.Stairs;
using Xunit;
using static Welrolor.Tests.SculptScatter.SculptScatterHost;

namespace Welrolor.Tests.SculptScatter
{
    /// <summary>
    /// The rules the sculpt and scatter commands rest on: the sculpt brush's falloff and its anchored
    /// boundary, the spacing of a quick populate, and scattered blocks aligned to the surface.
    /// </summary>
    [Collection("Stair host")]
    public class SculptScatterRulesTests
    {
        /// <summary>
        /// One press raises by a tenth of the strength (0.075 m) at full weight: full inside
        /// (1 - falloff) of the 5 m radius, then a cosine down to nothing at the rim. A vertex on
        /// the open boundary stays where it is.
        /// </summary>
        [Fact]
        public void Sculpt_brush_falloff_is_full_inside_then_a_cosine_to_the_rim_and_the_boundary_stays()
        {
            SculptBrush();
            string output = StairHost.Run(Ground("flat.obj") + "Welrolor_Sculpt #0 " +
                Stroke("20,20,0") + Stroke("2,30,0") + "Enter");
            if (output == null) return;

            Mesh ground = GroundMesh();
            const double full = 0.075;
            Assert.Equal(full, HeightAt(ground, 20, 20), 9);
            // 2.83 m out: t = 0.57, still inside 0.65.
            Assert.Equal(full, HeightAt(ground, 22, 22), 9);
            // 4 m out: t = 0.8, (0.8 - 0.65) / 0.35 = 3/7 of the way through the fade.
            Assert.Equal(full * Math.Cos(3.0 / 7.0 * Math.PI / 2), HeightAt(ground, 24, 20), 9);
            // 4.47 m out.
            double t = (Math.Sqrt(20) / 5 - 0.65) / 0.35;
            Assert.Equal(full * Math.Cos(t * Math.PI / 2), HeightAt(ground, 24, 22), 9);
            // Beyond the radius.
            Assert.Equal(0.0, HeightAt(ground, 26, 20), 9);
            // Near the edge: the inner vertex rises, the boundary one 2 m away does not.
            Assert.Equal(full, HeightAt(ground, 2, 30), 9);
            Assert.Equal(0.0, HeightAt(ground, 0, 30), 9);
        }

        /// <summary>
        /// A press of "Quickly Populate" (the button the scatter conduit draws at the bottom
        /// centre of the view) fills the surface with footprints that keep clear of each other:
        /// in plan, two blocks stand at least the sum of their footprint radii (half the
        /// diagonal in plan: 0.71 m for Post, 1.41 m for Stone) apart.
        /// </summary>
        [Fact]
        public void Scatter_quick_populate_keeps_footprints_apart_by_the_sum_of_their_radii()
        {
            ScatterBrush();
            if (StairHost.Run(Ground("flat.obj") + Blocks()) == null) return;
            var viewport = Doc.Views.ActiveView.ActiveViewport;
            float dpi = Eto.Forms.Screen.PrimaryScreen.LogicalPixelSize;
            var toWorld = viewport.GetTransform(CoordinateSystem.Screen, CoordinateSystem.World);
            Point3d button = toWorld * new Point3d(viewport.Size.Width / 2.0, viewport.Size.Height - 22.5 * dpi, 0);
            button.Z = 0;
            string output = StairHost.Run(null, "Welrolor_Scatter #1,#2 AlignToSurfaceNormal=No " +
                "@move " + P(button) + " @down " + P(button) + " @up " + P(button) + " Enter");
            if (output == null) return;

            Match press = Regex.Match(output, @"\[Scatter\] Press 1: \+(\d+) objects \(spacing 1\.00");
            Assert.True(press.Success, output);
            var scattered = Scattered();
            Assert.Equal(int.Parse(press.Groups[1].Value), scattered.Count);
            Assert.True(scattered.Count > 50, scattered.Count + " placed");

            double Radius(InstanceObject o) => o.InstanceDefinition.Name == "Post" ? Math.Sqrt(0.5) : Math.Sqrt(2.0);
            for (int i = 0; i < scattered.Count; i++)
            {
                Point3d a = Base(scattered[i]);
                Assert.InRange(a.X, 0.0, 40.0);
                Assert.InRange(a.Y, 0.0, 40.0);
                for (int j = i + 1; j < scattered.Count; j++)
                {
                    Point3d b = Base(scattered[j]);
                    double apart = Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
                    Assert.True(apart >= Radius(scattered[i]) + Radius(scattered[j]) - 1e-9,
                        "two blocks " + apart + " m apart at " + P(a) + " and " + P(b));
                }
            }
        }

        /// <summary>
        /// With AlignToSurfaceNormal on, a block scattered on ground rising 1 in 2 stands on the
        /// slope with its up axis along the ground's normal; its spin stays about that axis.
        /// </summary>
        [Fact]
        public void Scatter_aligned_to_the_surface_normal_tilts_each_block_onto_the_slope()
        {
            ScatterBrush();
            string output = StairHost.Run(Ground("slope.obj") + Blocks() +
                "Welrolor_Scatter #1,#2 AlignToSurfaceNormal=Yes " +
                Stroke(Enumerable.Range(14, 13).Select(x => x + ",20," + (x / 2.0)).ToArray()) + "Enter");
            if (output == null) return;

            Vector3d normal = new Vector3d(-0.5, 0, 1);
            normal.Unitize();
            var scattered = Scattered();
            Assert.NotEmpty(scattered);
            foreach (var o in scattered)
            {
                Point3d b = Base(o);
                Assert.Equal(b.X / 2, b.Z, 6);
                Assert.True(Vector3d.CrossProduct(Up(o), normal).Length < 1e-6 && Up(o) * normal > 0, "up axis " + Up(o));
            }
        }
    }
}
