/*
 * Each test builds a path or wall from curves.obj, opens its property panel the way edit mode
 * does, and then presses panel buttons by their labels through StairHost.Press. Buttons can also
 * be driven by script words through Continue. Continue keeps the current document, while Run
 * always opens a fresh one. Some tests fill a path's offset lists directly, rebuild its boundary,
 * and then check that a button empties them. Boundaries are checked with worked numbers: the
 * square 30..40 × 0..10 with its default 2 m offset gives 28..42 × −2..12.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.Geometry;
using Welrolor.Tests.Plugin;
using Welrolor.Tests.Stairs;
using Xunit;
using static Welrolor.Tests.Paths.PathsData;

namespace Welrolor.Tests.Paths
{
    /// <summary>
    /// The path panel (Interface_PathPanel.cs) and the wall panel (Interface_WallPanel.cs): their buttons
    /// pressed as a click presses them, the commands they start driven by the script words after
    /// them.
    /// </summary>
    [Collection(PluginHost.Collection)]
    public class PanelTests
    {
        /// <summary>Opens a feature's property panel as selecting it in edit mode does.</summary>
        private static void OpenPanel(ObjectBase feature)
        {
            // Continue does not reopen the document, so the feature built before stays in place
            // while Welrolor is opened.
            Continue("Welrolor_OpenWelrolorPanel");
            // As the tabs switch: Edit from another tab (the Edit tab ignores a click on itself).
            Interface.SwitchDisplayPanel(DisplayMode.Prepare);
            Interface.SwitchDisplayPanel(DisplayMode.Edit);
            // The panel is built by a task. Waiting for it ensures the buttons exist before
            // anything presses them.
            Interface.CreateOrUpdatePropertyPanel(feature).Wait();
            // The panel's Tag holds the feature it was built for, which confirms the right panel
            // is open.
            Assert.Same(feature, Interface.PropertiesPanel?.Tag);
        }

        /// <summary>The path of curve #2 (the square, by default) with its panel open.</summary>
        private static WelrolorPath Square(int curve = 2, double x = 30)
        {
            // A null here is passed on, and each caller returns as soon as it gets null.
            if (Run(Import("curves.obj") + "Welrolor_AddPath #" + curve + " Enter" + ClickAway) == null)
                return null;
            // PathAt finds the path by the start of its curve: the square starts at (30,0), the
            // polyline #0 at (0,0).
            WelrolorPath path = PathAt(x, 0);
            OpenPanel(path);
            return path;
        }

        [Fact]
        public void Bake_curves_adds_the_path_outline_to_the_document()
        {
            if (Square() == null) return;
            StairHost.Press("Bake Curves");

            // Beside the two open curves left from the import.
            Curve baked = Assert.Single(PlainCurves().Where(c => c.IsClosed));
            Assert.True(baked.IsClosed);
            BoundingBox box = baked.GetBoundingBox(true);
            // The default 2 m offset on both sides of the square 30..40 × 0..10 gives 28..42 ×
            // −2..12.
            Assert.Equal(new Point3d(28, -2, 0), box.Min);
            Assert.Equal(new Point3d(42, 12, 0), box.Max);
        }

        [Fact]
        public void An_offset_typed_in_the_panel_widens_the_baked_outline_on_a_terrain()
        {
            // The open path of (0,0)-(10,0)-(20,5).
            if (Run(Import("curves.obj") + Import("terrain.obj") + OnTerrain + "Welrolor_AddPath #0 Enter" + ClickAway) == null)
                return;
            // On the terrain the path still starts at (0,0) in plan, which is where PathAt matches
            // it.
            OpenPanel(PathAt(0, 0));

            // The Offset slider's number, double-clicked, typed over and entered.
            Continue("@dclickat SliderStepper 50,10 @type \"2.00 m\" 3 @key Enter @click \"Bake Curves\"");

            // Baked after the square from the import.
            Curve baked = PlainCurves().Last();
            Assert.True(baked.IsClosed);
            // The first leg runs along y = 0. With the 3 m offset typed over the slider's number,
            // the outline's lowest point is y = −3.
            Assert.Equal(-3, baked.GetBoundingBox(true).Min.Y, 6);
        }

        [Fact]
        public void Reset_offsets_drops_the_variable_offset_points()
        {
            // The open path of (0,0)-(10,0)-(20,5).
            WelrolorPath path = Square(0, 0);
            if (path == null) return;
            // A wider offset at the start than at the end.
            path.Offset.CurveDomain.Add(0);
            path.Offset.OffsetFactors.Add(1.5);
            path.Offset.CurveDomain.Add(2);
            path.Offset.OffsetFactors.Add(1);
            // The lists were edited directly, so the boundary is rebuilt before it is read.
            path.Boundary.UpdateBoundary();
            Assert.True(path.Offset.HasVariableOffset);
            // 3 m below y = 0 reaches −3. Checking < −2.5 tells it apart from the uniform −2.
            Assert.True(path.Boundary.BoundaryPolyline.BoundingBox.Min.Y < -2.5, "the start is offset 3 m");

            StairHost.Press("Reset Offsets");

            Assert.False(path.Offset.HasVariableOffset);
            // With the factors gone, the offset is back to a uniform 2 m.
            Assert.Equal(-2, path.Boundary.BoundaryPolyline.BoundingBox.Min.Y, 6);
        }

        [Fact]
        public void A_closed_path_takes_variable_offsets_and_reset_offsets_drops_them()
        {
            WelrolorPath path = Square();
            if (path == null) return;
            // 3 m at the corner (30,0), 2 m at the opposite corner (40,10).
            path.Offset.CurveDomain.Add(0);
            path.Offset.OffsetFactors.Add(1.5);
            path.Offset.CurveDomain.Add(2);
            path.Offset.OffsetFactors.Add(1);
            // Without this rebuild, the boundary read below would not reflect the factors just
            // added.
            path.Boundary.UpdateBoundary();
            Assert.True(path.Boundary.BoundaryPolyline.IsClosed);
            // 30 − 3 = 27, below the 28 that a uniform 2 m would give.
            Assert.True(path.Boundary.BoundaryPolyline.BoundingBox.Min.X < 27.5, "the corner (30,0) is offset 3 m");

            StairHost.Press("Reset Offsets");

            Assert.False(path.Offset.HasVariableOffset);
            Assert.Equal(new Point3d(28, -2, 0), path.Boundary.BoundaryPolyline.BoundingBox.Min);

            // One undo brings the offset points back.
            Continue("Undo");
            // The path is looked up again rather than reused, so the check reads whatever path
            // object the document holds after the undo.
            WelrolorPath restored = PathAt(30, 0);
            Assert.True(restored.Offset.HasVariableOffset);
        }

        [Fact]
        public void Reset_slopes_drops_the_slope_derived_offsets_and_their_riblines()
        {
            WelrolorPath path = Square();
            if (path == null) return;
            // Cutting offsets and an active rib line are set by hand, giving Reset Slopes
            // something to drop.
            path.CuttingOffset.CurveDomain.Add(1);
            path.CuttingOffset.OffsetFactors.Add(1.5);
            path.RiblineGroup.ActiveRiblines.Add(1);

            StairHost.Press("Reset Slopes");

            Assert.Empty(path.CuttingOffset.CurveDomain);
            Assert.Empty(path.CuttingOffset.OffsetFactors);
            Assert.Empty(path.RiblineGroup.ActiveRiblines);
        }

        [Fact]
        public void Edit_slope_runs_the_floor_slope_on_the_path_and_remove_slope_clears_it()
        {
            WelrolorPath path = Square();
            if (path == null) return;

            StairHost.Press("Edit Slope");
            // The command starts on the next idle moment and takes the words that follow.
            string output = Continue("DefaultSlopePercent=2 31,5,0 39,5,0 Done");
            // The command's name appears in the output only if the button actually started it.
            Assert.Contains("Welrolor_FloorSlope", output);
            Assert.Single(path.SurfaceSlope.Arrows);

            OpenPanel(path);
            StairHost.Press("Remove Slope");
            // Removing a slope sets SurfaceSlope back to null, not to an empty slope.
            Assert.Null(path.SurfaceSlope);
        }

        [Fact]
        public void The_wall_panel_settings_drop_down_offers_the_curve_and_sizables_bake_toggles()
        {
            if (Run(Import("curves.obj") + "Welrolor_AddWall Thickness=0.4 #0 Enter" + ClickAway) == null)
                return;
            Wall wall = Assert.Single(Walls());
            OpenPanel(wall);
            // This is only an anchor for the dropdown to open from; it is never shown.
            var anchor = new global::UI.CustomButton(new Eto.Forms.Panel()) { Width = 30, Height = 30 };

            // The dropdown method is private and static, so it is reached by reflection with a
            // null target.
            typeof(Interface).GetMethod("ShowBakeSettingsDropdown", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { anchor, wall });

            // Only a popup holding checkboxes counts, so other shown popups cannot make Single
            // fail.
            var popup = Assert.Single(Rhino.UI.HeadlessWindows.Shown.OfType<global::UI.Popup>(),
                p => Descendants(p).OfType<global::UI.CheckBox>().Any());
            // Distinct keeps a checkbox that is reached twice from being counted twice.
            var boxes = Descendants(popup).OfType<global::UI.CheckBox>().Distinct().Select(b => b.Text).ToList();
            Assert.Equal(new[] { "Curve", "Sizables" }, boxes);
            Assert.Equal(100, popup.Width);
            // Closing the popup removes it from the shown windows, which other tests also search.
            popup.Close();
        }

        /// <summary>
        /// This walks depth-first, yielding the control itself before its children.
        /// </summary>
        private static IEnumerable<Eto.Forms.Control> Descendants(Eto.Forms.Control control)
        {
            yield return control;
            foreach (Eto.Forms.Control child in StairHost.Children(control))
                foreach (Eto.Forms.Control inner in Descendants(child))
                    yield return inner;
        }

        [Fact]
        public void The_wall_panel_bakes_the_wall_outline_and_its_solid_on_a_terrain()
        {
            if (Run(Import("curves.obj") + Import("terrain.obj") + OnTerrain + "Welrolor_AddWall Thickness=0.4 #0 Enter" + ClickAway) == null)
                return;
            Wall wall = Assert.Single(Walls());
            OpenPanel(wall);
            // This relies on baked objects being appended, so Skip(before) leaves only them.
            int before = Objects().Count;

            StairHost.Press("Bake");

            var added = Objects().Skip(before).ToList();
            Assert.Contains(added, o => o.Geometry is Curve c && c.IsClosed);
            Assert.Contains(added, o => o.Geometry is Mesh);
        }
    }
}
