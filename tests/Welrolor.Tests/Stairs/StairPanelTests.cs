using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.DocObjects;
using Xunit;

namespace Welrolor.Tests.Stairs
{
    /// <summary>
    /// The stair's property panel (Interface_StairPanel.cs), the viewport editor that opens with it
    /// (StairHud) and the building-code window (StairCodeWindow), on a stair added from the
    /// command line.
    /// </summary>
    [Collection("Stair host")]
    public class StairPanelTests
    {
        private static Stair Turning()
        {
            string output = StairHost.Run("-_Import \"" + StairHost.Data("turning.obj") + "\" Welrolor_AddStair " + StairHost.Options + " #0 Enter");
            return output == null ? null : StairHost.Single();
        }

        [Fact]
        public void Bake_stair_adds_each_tread_to_the_document()
        {
            Stair stair = Turning();
            if (stair == null) return;

            StairHost.OpenPanel(stair);
            StairHost.Press("Bake Stair");

            // Eight risers make nine treads, from the ground to 1.2 m.
            var treads = RhinoDoc.ActiveDoc.Objects.Where(o => o.ObjectType == ObjectType.Brep || o.ObjectType == ObjectType.Mesh).ToList();
            Assert.Equal(9, treads.Count);
            Assert.Equal(1.2, treads.Max(t => t.Geometry.GetBoundingBox(false).Max.Z), 6);
        }

        [Fact]
        public void The_landing_buttons_behind_advanced_add_step_through_and_remove_landings()
        {
            Stair stair = Turning();
            if (stair == null) return;

            StairHost.OpenPanel(stair);
            // The landing buttons are in the Advanced section, opened by its title.
            StairHost.Run(null, "@click Advanced @click + @click +");
            Assert.Equal(2, stair.Landings.Count);
            Assert.Equal(new[] { 2, 4 }, stair.Landings.Select(l => l.AtRiser));

            StairHost.Run(null, "@click > @click -");
            // The second landing was shown, so the one at riser 4 goes.
            Assert.Equal(2, Assert.Single(stair.Landings).AtRiser);

            // Its title closes the section again.
            Assert.Contains("nothing shown is called +", StairHost.Run(null, "@click Advanced @click +"));
        }

        [Fact]
        public void A_landing_at_the_default_length_still_follows_the_default_after_an_edit_in_the_stair_editor()
        {
            Stair stair = Turning();
            if (stair == null) return;

            StairHost.OpenPanel(stair);
            StairHost.Run(null, "@click Advanced @click +");
            Assert.Single(stair.Landings);

            // A click on the right stepper of the editor's Thickness slider.
            object hud = typeof(StairHud).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var layout = (HudLayout)hud.GetType().GetField("_layout", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hud);
            HudLiveSlider thickness = layout.Widgets.OfType<HudLiveSlider>().Single(s => s.Binding == stair.Thickness);
            thickness.OnMouseDown(thickness.Bounds.Right - 1, thickness.Bounds.Y + 1);
            thickness.OnMouseUp(thickness.Bounds.Right - 1, thickness.Bounds.Y + 1, true);

            // The stair's landing length, changed afterwards, is still the landing's.
            stair.LandingLength.CurrentValue = 2.0;
            stair.EnsureBuilt();
            var landing = Assert.Single(new Schedule(stair).Elements, e => e.IsLanding);
            Assert.Equal(2.0, landing.End - landing.Start, 6);
        }

        [Fact]
        public void The_stair_editor_opens_with_the_panel_and_its_code_window_applies_a_code()
        {
            Stair stair = Turning();
            if (stair == null) return;

            StairHost.OpenPanel(stair);
            var hud = typeof(Stair).Assembly.GetType("Welrolor.StairHud");
            Assert.True((bool)hud.GetMethod("IsShowing").Invoke(null, new object[] { stair }));

            // The code window opens from the editor's code button (drawn in the viewport).
            var window = typeof(Stair).Assembly.GetType("Welrolor.StairCodeWindow");
            window.GetMethod("Show").Invoke(null, new object[] { stair });
            StairHost.Run(null, "@click \"Use these figures\" @click Close");

            // The landscape guide: the riser is in range, the going the middle of 2R+G less
            // two risers, a landing as long as the width.
            Assert.Equal(0.15, stair.Riser.CurrentValue, 9);
            Assert.Equal(0.33, stair.Run.CurrentValue, 9);
            Assert.Equal(1.8, stair.LandingLength.CurrentValue, 9);
        }
    }
}
