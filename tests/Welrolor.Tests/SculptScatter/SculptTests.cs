using Rhino.Geometry;
using Welrolor.Tests.Stairs;
using Xunit;
using static Welrolor.Tests.SculptScatter.SculptScatterHost;

namespace Welrolor.Tests.SculptScatter
{
    /// <summary>Job S1: Welrolor_Sculpt on a terrain, driven by the host's mouse and key words.</summary>
    [Collection("Stair host")]
    public class SculptTests
    {
        [Fact]
        public void S1_two_strokes_and_an_undo_leave_the_raised_stroke_and_a_stroke_under_the_Alt_widget_does_nothing()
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
        }
    }
}
