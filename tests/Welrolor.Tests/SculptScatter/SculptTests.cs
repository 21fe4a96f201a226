using System;
using System.Linq;
using Rhino.Geometry;
using Welrolor.Tests.Stairs;
using Xunit;
using static Welrolor.Tests.SculptScatter.SculptScatterHost;

namespace Welrolor.Tests.SculptScatter
{
    /// <summary>Welrolor_Sculpt on a terrain, driven by the host's mouse and key words.</summary>
    [Collection("Stair host")]
    public class SculptTests
    {
        [Fact]
        public void Two_strokes_and_an_undo_leave_the_raised_stroke_and_a_stroke_under_the_Alt_widget_does_nothing()
        {
            SculptBrush();
            string output = StairHost.Run(Ground("flat.obj") + "Welrolor_Sculpt #0 " +
                // Raised: a press and two moves, 0.075 m each at full weight.
                Stroke("20,20,0", "21,20,0", "22,20,0") +
                // Lowered with Ctrl held, then undone.
                "@key Ctrl " + Stroke("10,10,0", "10,11,0") + "@key Ctrl Undo " +
                // Alt shows the brush widget, which takes the mouse.
                "@key Alt " + Stroke("30,30,0", "31,30,0") + "@key Alt Enter");
            if (output == null) return;

            Mesh ground = GroundMesh();
            Assert.Equal(441, ground.Vertices.Count);
            Assert.Equal(0.225, HeightAt(ground, 20, 20), 6);
            Assert.Equal(0.0, HeightAt(ground, 10, 10), 9);
            Assert.Equal(0.0, HeightAt(ground, 30, 30), 9);
            Assert.Equal(0.225, ground.GetBoundingBox(true).Max.Z, 6);
            Assert.Equal(0.0, ground.GetBoundingBox(true).Min.Z, 9);
            Assert.IsType<Welrolor.CustomTerrainObject>(Doc.Objects.Single(o => o.Geometry is Mesh));
        }

        /// <summary>A surface is sculpted on a mesh of it and refitted: a surface again, in its place.</summary>
        [Fact]
        public void A_sculpted_surface_is_refitted_as_a_surface_in_its_place()
        {
            SculptBrush();
            if (StairHost.Run("") == null) return;
            // A flat 40 x 40 m surface on a 20 x 20 grid.
            var corners = new[] { new Point3d(0, 0, 0), new Point3d(40, 0, 0), new Point3d(0, 40, 0), new Point3d(40, 40, 0) };
            Brep flat = Brep.CreatePatch(corners.Select(c => (GeometryBase)new Rhino.Geometry.Point(c)), null, 20, 20,
                false, false, 0.01, 10, 1, new bool[4], 0.01);
            Guid id = Doc.Objects.AddBrep(flat);
            StairHost.Run(null, "Welrolor_Sculpt #0 " + Stroke("20,20,0", "21,20,0", "22,20,0") + "Enter");

            var surface = Assert.IsType<Brep>(Doc.Objects.FindId(id).Geometry);
            Assert.Single(surface.Faces);
            BoundingBox box = surface.GetBoundingBox(true);
            Assert.InRange(box.Max.Z, 0.1, 0.225 + 1e-6);
            Assert.Equal(0.0, box.Min.Z, 6);
        }
    }
}
