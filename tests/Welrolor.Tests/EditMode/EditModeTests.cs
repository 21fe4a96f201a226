using System.Linq;
using System.Runtime.CompilerServices;
using Rhino;
using Rhino.Geometry;
using Welrolor.Tests.Stairs;
using Xunit;

namespace Welrolor.Tests.EditMode
{
    /// <summary>
    /// The edit mode's mouse tools from the host's command line: with the HUD on, the mouse words
    /// hover a feature (which picks the cursor arrow), press on it (which starts the drag tool the
    /// arrow names), drag and release; Undo puts the feature back. The feature is the path made
    /// from Data/bend.obj: (0,0)-(10,0)-(20,5).
    /// </summary>
    [Collection("Stair host")]
    public class EditModeTests
    {
        private static string Path([CallerFilePath] string here = "") =>
            "-_Import \"" + System.IO.Path.Combine(System.IO.Path.GetDirectoryName(here), "Data", "bend.obj") + "\" " +
            "Welrolor_AddPath #0 Enter Welrolor_OpenWelrolorPanel ";

        /// <summary>Hover the first segment at its middle, then press there.</summary>
        private const string Press = " @move 5,0.2,0 @down 5,0,0 ";

        private static Point3d[] Points()
        {
            Curve curve = RhinoDoc.ActiveDoc.Objects.OfType<CustomCurve>().Single().CurveGeometry;
            Assert.True(curve.TryGetPolyline(out Polyline polyline));
            return polyline.ToArray();
        }

        private static void AssertPoints(Point3d[] expected)
        {
            Point3d[] points = Points();
            Assert.Equal(expected.Length, points.Length);
            for (int i = 0; i < expected.Length; i++)
                Assert.True(expected[i].DistanceTo(points[i]) < 1e-6, "point " + i + ": " + points[i] + ", not " + expected[i]);
        }

        private static readonly Point3d[] Original = { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(20, 5, 0) };

        [Fact]
        public void Dragging_a_segment_moves_its_two_points_and_undo_puts_them_back()
        {
            if (StairHost.Run(Path() + Press + "@move 5,3,0 @up 5,3,0") == null) return;

            AssertPoints(new[] { new Point3d(0, 3, 0), new Point3d(10, 3, 0), new Point3d(20, 5, 0) });
            Assert.False(Runtime.WelrolorEditMode.Dragging);

            StairHost.Run(null, "Undo");
            AssertPoints(Original);
        }

        [Fact]
        public void With_shift_held_the_segment_is_lifted_not_moved_on_the_plan()
        {
            if (StairHost.Run(Path() + "@key Shift" + Press + "@move 5,-2,0 @up 5,-2,0 @key Shift") == null) return;

            Point3d[] points = Points();
            Assert.Equal(CursorArrows.Vertical, Runtime.WelrolorEditMode.CursorArrow);
            // The plan stays, the segment's two points rise together and the far point stays down.
            Assert.Equal(0, points[0].Y, 6);
            Assert.Equal(0, points[1].Y, 6);
            Assert.True(points[0].Z > 0.1, "lifted: " + points[0]);
            Assert.Equal(points[0].Z, points[1].Z, 6);
            Assert.Equal(0, points[2].Z, 6);

            StairHost.Run(null, "Undo");
            AssertPoints(Original);
        }

        [Fact]
        public void With_ctrl_held_the_whole_feature_moves()
        {
            if (StairHost.Run(Path() + "@key Ctrl" + Press + "@move 8,3,0 @up 8,3,0 @key Ctrl") == null) return;

            AssertPoints(Original.Select(p => p + new Vector3d(3, 3, 0)).ToArray());
            // The moved curve still carries the path.
            Assert.IsType<WelrolorPath>(RhinoDoc.ActiveDoc.Objects.OfType<CustomCurve>().Single().Binding);

            StairHost.Run(null, "Undo");
            AssertPoints(Original);
        }

        [Fact]
        public void A_press_outside_the_hover_radius_starts_no_tool()
        {
            if (StairHost.Run(Path() + "@move 5,40,0 @down 5,40,0 @move 5,45,0 @up 5,45,0") == null) return;

            AssertPoints(Original);
            Assert.Null(WelrolorCurveMouseInteractions.CurveHovered);
        }

        [Fact]
        public void The_mode_dropdown_swaps_the_mouse_mode()
        {
            if (StairHost.Run(Path() + "@click Grab @click \"Point Edit\"") == null) return;
            MouseMode picked = Runtime.WelrolorEditMode.MouseMode;
            // The display now shows the mode picked; choosing Grab from it goes back.
            StairHost.Run(null, "@click \"Point Edit\" @click Grab");
            Assert.Equal(MouseMode.PointEdit, picked);
            Assert.Equal(MouseMode.Grab, Runtime.WelrolorEditMode.MouseMode);
        }
    }
}
