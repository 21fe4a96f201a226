/*
 * A fresh document opens with Welrolor closed. Running Welrolor_OpenWelrolorPanel should turn edit
 * mode on in grab mode and show the top bar. Each tab is then clicked, and the HUD's private
 * display mode is read after each click.
 */
using System.Linq;
using System.Reflection;
using Rhino.UI;
using Xunit;

namespace Welrolor.Tests.Plugin
{
    /// <summary>Welrolor_OpenWelrolorPanel turns edit mode on and shows the HUD's top bar.</summary>
    [Collection(PluginHost.Collection)]
    public class HudTests
    {
        /// <summary>
        /// The private static field is read by reflection, and its value's name is compared against
        /// each tab's label.
        /// </summary>
        static string DisplayModeShown() =>
            typeof(Interface).GetField("_currentDisplayMode", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null).ToString();

        [Fact]
        public void OpenPanelShowsTopBarWithItsTabsInEditMode() => PluginHost.Job(() =>
        {
            PluginHost.Run(PluginHost.FreshDocument);
            Assert.False(Runtime.EditModeOn.Active);

            var output = PluginHost.Run("Welrolor_OpenWelrolorPanel");

            Assert.DoesNotContain("failed", output);
            Assert.True(Runtime.EditModeOn.Active);
            Assert.Equal(MouseMode.Grab, Runtime.WelrolorEditMode.MouseMode);
            Assert.NotNull(Interface.TopBar);
            Assert.Contains(Interface.TopBar, HeadlessWindows.Shown);

            // The tabs are there to click, and each switches what the HUD shows.
            Assert.DoesNotContain("nothing shown", PluginHost.Run("@click Bake"));
            // The output only shows the click landed. The field shows the mode really changed.
            Assert.Equal("Bake", DisplayModeShown());
            Assert.DoesNotContain("nothing shown", PluginHost.Run("@click Prepare"));
            Assert.Equal("Prepare", DisplayModeShown());
            Assert.DoesNotContain("nothing shown", PluginHost.Run("@click Edit"));
            Assert.Equal("Edit", DisplayModeShown());

            // Closing here leaves Welrolor closed for the tests that follow.
            PluginHost.Run("Welrolor_Close");
        });
    }
}
