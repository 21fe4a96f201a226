using UI;
using Welrolor.Tests.Plugin;
using Xunit;

namespace Welrolor.Tests.UI
{
    /// <summary>
    /// The editable label of the UI library, shown in a window and edited as the user edits it:
    /// double-clicked, typed over and entered.
    /// </summary>
    [Collection(PluginHost.Collection)]
    public class LabelTests
    {
        /// <summary>
        /// A slope kept in degrees and shown in percent, as the slope analysis legend shows its
        /// stops: a typed percent is the slope's rise over run.
        /// </summary>
        [Fact]
        public void A_percent_typed_over_a_slope_in_degrees_is_stored_as_its_angle()
        {
            // The host provides Eto's platform, as Rhino does.
            if (!PluginHost.Loaded()) return;
            var slope = new NumericalBinding { Unit = Unit.Degree, MinValue = 0, MaxValue = 90, CurrentValue = 0 };
            var label = new LabelBuilder(slope)
                .SetDisplayUnit(new UnitBinding { Unit = Unit.Percent })
                .IsEditable()
                .Build();
            var window = new Eto.Forms.Form { Content = label };
            window.Show();
            try
            {
                PluginHost.Run("@dclickat Label 10,10 @type \"" + label.Text + "\" 50% @key Enter");
            }
            finally
            {
                window.Close();
            }

            Assert.Equal(26.565, slope.CurrentValue, 3);
        }
    }
}
