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
        private static string Data([CallerFilePath] string here = "") => here;

        private static string Path([CallerFilePath] string here = "") =>
            "-_Import \"" + System.IO.Path.Combine(System.IO.Path.GetDirectoryName(here), "Data", "bend.obj") + "\" " +
            "Welrolor_AddPath #0 Enter Welrolor_OpenWelrolorPanel ";

        /// <summary>Hover the first segment at its middle, then press there.</summary>
        private const string Press = " @move 5,0.2,0 @down 5,0,0 ";

        private static Point3d[] Points()
        {
            Curve curve = RhinoDoc.ActiveDoc.Objects.OfType<CustomCurve>().Single().CurveGeometry;
            if (curve.TryGetPolyline(out Polyline polyline))
                return polyline.ToArray();
            NurbsCurve nurbs = curve.ToNurbsCurve();
            return Enumerable.Range(0, nurbs.Points.Count).Select(i => nurbs.Points[i].Location).ToArray();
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
        public void With_shift_held_in_the_front_view_the_segment_is_lifted_by_the_drag()
        {
            // Seen from the front, a drag 2 up lifts the segment's two points by 2 (up to a pixel)
            // and the far point stays down.
            string script = Path() + "-_SetView _World _Front @key Shift @move 5,0,0 @down 5,0,0 @move 5,0,2 @up 5,0,2 @key Shift";
            try
            {
                if (StairHost.Run(script) == null) return;

                Point3d[] points = Points();
                Assert.InRange(points[0].Z, 1.9, 2.1);
                AssertPoints(new[] { new Point3d(0, 0, points[0].Z), new Point3d(10, 0, points[0].Z), Original[2] });

                StairHost.Run(null, "Undo");
                AssertPoints(Original);
            }
            finally
            {
                StairHost.Run(null, "-_SetView _World _Top");
            }
        }

        [Fact]
        public void With_ctrl_pressed_during_a_drag_of_the_start_point_only_that_point_is_lifted()
        {
            // Data/ramp.obj: (0,0,0)-(10,0,1)-(20,0,2)-(30,5,2), one slope segment up to (20,0,2)
            // and a flat one after. Seen from the front, Ctrl pressed while dragging the start
            // point lifts it by 2 (up to a pixel); the points after it keep their heights.
            string ramp = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Data()), "Data", "ramp.obj");
            string script = "-_Import \"" + ramp + "\" Welrolor_AddPath #0 Enter Welrolor_OpenWelrolorPanel " +
                "-_SetView _World _Front @move 0,0,0 @down 0,0,0 @key Ctrl @move 0,0,2 @up 0,0,2 @key Ctrl";
            try
            {
                if (StairHost.Run(script) == null) return;

                Point3d[] points = Points();
                Assert.InRange(points[0].Z, 1.9, 2.1);
                AssertPoints(new[] { new Point3d(0, 0, points[0].Z), new Point3d(10, 0, 1), new Point3d(20, 0, 2), new Point3d(30, 5, 2) });
            }
            finally
            {
                StairHost.Run(null, "-_SetView _World _Top");
            }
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

        /// <summary>Picks a mode from the HUD's mode dropdown (its display shows the mode now on).</summary>
        private static string Mode(string now, string mode) => "@click \"" + now + "\" @click \"" + mode + "\" ";

        private static WelrolorPath ThePath() => Assert.Single(Runtime.ShapeData.GetAllFeatureBases().OfType<WelrolorPath>());

        [Fact]
        public void Offset_mode_drags_the_path_width_out_to_the_cursor()
        {
            // Shift pressed and let go gives the plain offset arrow.
            string script = Path() + Mode("Grab", "Offset") + "@key Shift @key Shift" + Press + "@move 5,3,0 @up 5,3,0";
            try
            {
                if (StairHost.Run(script) == null) return;
                Assert.Equal(3, ThePath().Offset.Offset.CurrentValue, 6);
                AssertPoints(Original);

                StairHost.Run(null, "Undo");
                Assert.Equal(2, ThePath().Offset.Offset.CurrentValue, 6);
            }
            finally
            {
                StairHost.Run(null, Mode("Offset", "Grab"));
            }
        }

        [Fact]
        public void Offset_mode_with_ctrl_widens_the_path_at_one_point_only()
        {
            string script = Path() + Mode("Grab", "Offset") + "@key Shift @key Shift @move 5,0.2,0 @key Ctrl @move 10,0.2,0 @down 10,0,0 @move 10,3,0 @up 10,3,0 @key Ctrl";
            try
            {
                if (StairHost.Run(script) == null) return;
                // The width stays 2; the point at (10,0) is widened by 3/2.
                Assert.Equal(2, ThePath().Offset.Offset.CurrentValue, 6);
                Assert.Equal(new[] { 1.5, 1.0 }, ThePath().Offset.OffsetFactors.ToArray());
            }
            finally
            {
                StairHost.Run(null, Mode("Offset", "Grab"));
            }
        }

        [Fact]
        public void Offset_mode_with_ctrl_pressed_during_the_drag_stays_a_uniform_offset()
        {
            // The plain arrow picked before the press holds for the whole drag.
            string script = Path() + Mode("Grab", "Offset") + "@key Shift @key Shift" + Press + "@key Ctrl @move 5,3,0 @up 5,3,0 @key Ctrl";
            try
            {
                if (StairHost.Run(script) == null) return;
                Assert.Equal(3, ThePath().Offset.Offset.CurrentValue, 6);
                Assert.All(ThePath().Offset.OffsetFactors, f => Assert.Equal(1, f, 6));
            }
            finally
            {
                StairHost.Run(null, Mode("Offset", "Grab"));
            }
        }

        [Fact]
        public void Offset_mode_letting_go_of_ctrl_keeps_the_edit_mode_on()
        {
            string script = Path() + Mode("Grab", "Offset") + "@key Shift @key Shift @move 5,0.2,0 @key Ctrl @key Ctrl";
            try
            {
                if (StairHost.Run(script) == null) return;
                Assert.True(Runtime.WelrolorEditMode.Enabled);
                Assert.Equal(CursorArrows.Offset, Runtime.WelrolorEditMode.CursorArrow);
            }
            finally
            {
                StairHost.Run(null, Mode("Offset", "Grab"));
            }
        }

        [Fact]
        public void Point_edit_adds_a_point_where_the_segment_is_pressed_and_drags_it()
        {
            string script = Path() + Mode("Grab", "Point Edit") + "@key Shift @key Shift" + Press + "@move 5,2,0 @up 5,2,0";
            try
            {
                if (StairHost.Run(script) == null) return;
                Point3d[] points = Points();
                // The first segment now bends through the added point; the second stays.
                Assert.True(points.Length > 3, "a point is added");
                Assert.Contains(points, p => p.DistanceTo(new Point3d(5, 2, 0)) < 1e-6);
                Assert.Equal(new Point3d(20, 5, 0), points.Last());

                StairHost.Run(null, "Undo");
                AssertPoints(Original);
            }
            finally
            {
                StairHost.Run(null, Mode("Point Edit", "Grab"));
            }
        }

        [Fact]
        public void Point_edit_with_shift_inserts_a_kink_after_the_pressed_segments_start()
        {
            string script = Path() + Mode("Grab", "Point Edit") + "@key Shift" + Press + "@move 5,2,0 @up 5,2,0 @key Shift";
            try
            {
                if (StairHost.Run(script) == null) return;
                // The kink goes in at index 1, between the pressed segment's two points.
                AssertPoints(new[] { new Point3d(0, 0, 0), new Point3d(5, 2, 0), new Point3d(10, 0, 0), new Point3d(20, 5, 0) });

                StairHost.Run(null, "Undo");
                AssertPoints(Original);
            }
            finally
            {
                StairHost.Run(null, Mode("Point Edit", "Grab"));
            }
        }

        [Fact]
        public void Point_edit_with_ctrl_removes_the_pressed_point()
        {
            string script = Path() + Mode("Grab", "Point Edit") + "@key Ctrl @move 10,0.2,0 @down 10,0,0 @up 10,0,0 @key Ctrl";
            try
            {
                if (StairHost.Run(script) == null) return;
                AssertPoints(new[] { new Point3d(0, 0, 0), new Point3d(20, 5, 0) });

                StairHost.Run(null, "Undo");
                AssertPoints(Original);
            }
            finally
            {
                StairHost.Run(null, Mode("Point Edit", "Grab"));
            }
        }

        [Fact]
        public void Set_slope_adds_a_slope_segment_then_drags_its_point()
        {
            // Ctrl pressed and let go gives the slope arrows; away from a slope point the press
            // adds one.
            string script = Path() + Mode("Grab", "Set Slope") + "@key Ctrl @key Ctrl" + Press + "@move 6,0,0 @up 6,0,0";
            try
            {
                string output = StairHost.Run(script);
                if (output == null) return;
                Assert.Equal(3, ThePath().CurveMatrices.SlopeSegments.Length);
                Point3d[] added = Points();

                // Pressing the new slope point grabs it along the path.
                StairHost.Run(null, "@move 6,0.2,0 @down 6,0,0 @move 8,0,0 @up 8,0,0");
                Assert.NotEqual(added, Points());
                Assert.Contains(Points(), p => p.DistanceTo(new Point3d(8, 0, 0)) < 1e-6);

                StairHost.Run(null, "Undo");
                AssertPoints(added);
            }
            finally
            {
                StairHost.Run(null, Mode("Set Slope", "Grab"));
            }
        }

        [Fact]
        public void Set_slope_with_shift_lifts_a_slope_point()
        {
            string script = Path() + Mode("Grab", "Set Slope") + "@key Ctrl @key Ctrl" + Press + "@move 6,0,0 @up 6,0,0" +
                " @key Shift @move 5,0.2,0 @down 5,0,0 @move 5,-2,0 @up 5,-2,0 @key Shift";
            try
            {
                if (StairHost.Run(script) == null) return;
                Point3d lifted = Points().Single(p => System.Math.Abs(p.X - 5) < 1e-6);
                Assert.True(lifted.Z > 0.1, "lifted: " + lifted);
                Assert.Equal(0, Points()[0].Z, 6);
            }
            finally
            {
                StairHost.Run(null, Mode("Set Slope", "Grab"));
            }
        }

        [Fact]
        public void Glue_mode_drags_a_ribline_out_over_the_terrain_and_widens_the_path_there()
        {
            // The terrain (Terrain/Data/hill.obj) comes first, so the path's curve is #1; hovering
            // the rib end at (8.8,5) (the boundary point of the path's middle vertex) picks it.
            string hill = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Data()), "..", "Terrain", "Data", "hill.obj");
            string script = "-_Import \"" + hill + "\" Welrolor_AddTerrain #0 " + Path().Replace("#0", "#1") + Mode("Grab", "Glue") +
                "@move 8.82,5,0 @down 8.82,5,0 @move 8.6,6,0 @move 8.4,7,0 @up 8.4,7,0";
            try
            {
                if (StairHost.Run(script) == null) return;
                double[] factors = ThePath().CuttingOffset.OffsetFactors.ToArray();
                Assert.Equal(1, factors[0], 6);
                Assert.True(factors[1] > 1.5, "glued factor: " + factors[1]);

                // Undo goes back to no widening (the factors as before the glue: none set).
                StairHost.Run(null, "Undo");
                Assert.All(ThePath().CuttingOffset.OffsetFactors, f => Assert.Equal(1, f, 6));
            }
            finally
            {
                StairHost.Run(null, Mode("Glue", "Grab"));
            }
        }

        /// <summary>The cutting-offset factor glued at the boundary vertex nearest a point, of the path starting at start.</summary>
        private static double GluedFactor(Point3d start, Point3d vertex)
        {
            WelrolorPath path = Runtime.ShapeData.GetAllFeatureBases().OfType<WelrolorPath>().Single(p => p.CustomCurve.CurvePolyline[0].DistanceTo(start) < 1e-6);
            Polyline boundary = path.Boundary.BoundaryPolyline;
            int at = path.CuttingOffset.CurveDomain.IndexOf(Enumerable.Range(0, boundary.Count).First(i => boundary[i].DistanceTo(vertex) < 0.01));
            Assert.True(at >= 0, "no factor at " + vertex + ": " + string.Join(",", path.CuttingOffset.CurveDomain));
            return path.CuttingOffset.OffsetFactors[at];
        }

        [Fact]
        public void Glue_mode_writes_each_factor_at_its_ribs_vertex_and_a_second_drag_follows_straight_on()
        {
            // Data/glue.obj: a terrain, then paths A (2,10)-(12,10)-(22,15) and B (5,30)-(25,30) with a
            // cutting offset of 3. A's rib at (10.82,15) grows from A's inner corner (11.53,12), B's rib
            // at (25,35) from B's corner (25,32); B's drag follows A's with no command between.
            string glue = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Data()), "Data", "glue.obj");
            string script = "-_Import \"" + glue + "\" Welrolor_AddTerrain #0 Welrolor_AddPath #1,#2 Enter Welrolor_OpenWelrolorPanel " + Mode("Grab", "Glue") +
                "@move 10.82,15,0 @down 10.82,15,0 @move 10.6,16,0 @move 10.4,17,0 @up 10.4,17,0 " +
                "@move 25,35,0 @down 25,35,0 @move 25,36,0 @move 25,37.5,0 @up 25,37.5,0";
            try
            {
                if (StairHost.Run(script) == null) return;
                Assert.True(GluedFactor(new Point3d(2, 10, 0), new Point3d(11.53, 12, 0)) > 1.5);
                Assert.Equal(5.5 / 3, GluedFactor(new Point3d(5, 30, 0), new Point3d(25, 32, 0)), 6);
            }
            finally
            {
                StairHost.Run(null, Mode("Glue", "Grab"));
            }
        }

        [Fact]
        public void Alt_opens_the_mode_widget_and_letting_go_closes_it()
        {
            // Alt opens the widget with the edit mode off: the first press turns it off (the HUD's
            // Alt handler), the next press opens the widget.
            if (StairHost.Run(Path() + "@key Alt @key Alt @key Alt") == null) return;
            try
            {
                Assert.True(Interface.SketchWidget?.Visible == true, "the widget shows (edit mode on: " + Runtime.WelrolorEditMode.Enabled + ")");
            }
            finally
            {
                StairHost.Run(null, "@key Alt");
            }
            Assert.False(Interface.SketchWidget.Visible);
        }

        [Fact]
        public void Show_clean_terrain_turns_the_clean_view_on_and_off()
        {
            if (StairHost.Run(Path() + "@click \"Show Clean Terrain\"") == null) return;
            bool on = Runtime.ShowCleanTerrain;
            StairHost.Run(null, "@click \"Show Clean Terrain\"");
            Assert.True(on);
            Assert.False(Runtime.ShowCleanTerrain);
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
