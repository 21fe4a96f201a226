using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using Welrolor.Tests.Plugin;
using Xunit;

namespace Welrolor.Tests.Sizables
{
    /// <summary>
    /// Jobs A3-A5 through the host's command line: the sizable builder, the array with its
    /// library and bake, the railing builder.
    /// </summary>
    [Collection(PluginHost.Collection)]
    public class SizableJobTests
    {
        static string Data(string name, [CallerFilePath] string source = "") =>
            "\"" + Path.Combine(Path.GetDirectoryName(source), "Data", name) + "\"";

        static string Import(params string[] names) =>
            string.Join(" ", names.Select(n => "-_Import " + Data(n)));

        static int OnLayer(string layer) =>
            RhinoDoc.ActiveDoc.Objects.Count(o => RhinoDoc.ActiveDoc.Layers[o.Attributes.LayerIndex]?.Name == layer);

        // The window a command showed (the command's own instance is the one the host registered;
        // tests may have made others).
        static global::UI.Popup NewPopup(System.Collections.Generic.List<Eto.Forms.Window> before) =>
            HeadlessWindows.Shown.Except(before).OfType<global::UI.Popup>().SingleOrDefault();

        // A3: the builder opens its editor on its own guide with the preset shown live; Cancel
        // ends the edit session and leaves the document as it was.
        [Fact]
        public void SizableBuilderOpensAnEditSessionAndCancelEndsIt() => PluginHost.Job(() =>
        {
            PluginHost.Run(PluginHost.FreshDocument + " " + Import("guides.obj"));
            // No sizable active yet, as in a new Rhino session: the builder starts a new one.
            Runtime.ActiveSizablePreset = null;
            var before = HeadlessWindows.Shown.ToList();

            var output = PluginHost.Run("Welrolor_SizableBuilder");

            var session = SizableEditSession.Current;
            var popup = NewPopup(before);
            Assert.True(!output.Contains("failed") && session != null && session.IsActive && popup != null, output);
            Assert.NotNull(session.GuideCurve);
            Assert.NotNull(Runtime.ActiveSizablePreset);
            Assert.Single(Runtime.ActiveSizablePreset.Sweeps);
            Assert.Single(Runtime.ActiveSizablePreset.Arrays);

            output = PluginHost.Run("@click Cancel");

            Assert.DoesNotContain("nothing shown", output);
            Assert.False(session.IsActive);
            Assert.Null(SizableEditSession.Current);
            Assert.DoesNotContain(popup, HeadlessWindows.Shown);
            Assert.Equal(2, RhinoDoc.ActiveDoc.Objects.Count());
        });

        // A4: a curve and a sweep profile picked in the viewport (the mesh offered as array object
        // has no brep and is passed over); Enter commits the array along the curve through
        // SizableBake.
        [Fact]
        public void ArrayBakesThePickedProfileAlongTheCurve() => PluginHost.Job(() =>
        {
            PluginHost.Run(PluginHost.FreshDocument + " " + Import("guides.obj", "profile.obj", "post.obj"));
            var before = Runtime.ActiveSizablePreset;
            Runtime.ActiveSizablePreset = new SizablePreset { Name = new global::UI.StringBinding("Sizable") };
            try
            {
                var output = PluginHost.Run("Welrolor_Array #0 #2 -5,0,0 #3 Enter");

                Assert.DoesNotContain("Welrolor_Array failed", output);
                Assert.True(ArrayLibrary.IsOpen, output);
                Assert.True(SizableEditSession.Current?.IsActive, output);

                output = PluginHost.Run("@key Enter");

                Assert.False(ArrayLibrary.IsOpen);
                Assert.Null(SizableEditSession.Current);
                Assert.Contains("Welrolor_Array: applied to 1 curve(s), 1 object(s) created.", output);
                Assert.Equal(1, OnLayer("Sweeps"));
                Assert.Equal(0, OnLayer("Arrays"));
                // The sweep runs the length of the bent curve, at the profile's height.
                var sweep = RhinoDoc.ActiveDoc.Objects.Single(o => RhinoDoc.ActiveDoc.Layers[o.Attributes.LayerIndex].Name == "Sweeps");
                var box = sweep.Geometry.GetBoundingBox(false);
                Assert.True(box.Min.X < 0.5 && box.Max.X > 19.5 && box.Max.Y > 4.5, "sweep box " + box.Min + ".." + box.Max);
                Assert.True(box.Max.Z - box.Min.Z > 0.4, "sweep box " + box.Min + ".." + box.Max);
                // The picked objects stay.
                Assert.Equal(5, RhinoDoc.ActiveDoc.Objects.Count());
            }
            finally
            {
                Runtime.ActiveSizablePreset = before;
            }
        });

        // A5: the railing builder opens its edit session (the document hidden, a guide shown);
        // Cancel restores the document.
        [Fact]
        public void RailingBuilderOpensItsSessionAndCancelRestoresTheDocument() => PluginHost.Job(() =>
        {
            PluginHost.Run(PluginHost.FreshDocument + " " + Import("guides.obj"));
            var before = HeadlessWindows.Shown.ToList();

            var output = PluginHost.Run("Welrolor_RailingBuilder");

            var popup = NewPopup(before);
            Assert.True(!output.Contains("failed") && popup != null, output);
            Assert.All(RhinoDoc.ActiveDoc.Objects, o => Assert.True(o.IsHidden));

            output = PluginHost.Run("@click Cancel");

            Assert.DoesNotContain("nothing shown", output);
            Assert.DoesNotContain(popup, HeadlessWindows.Shown);
            Assert.Equal(2, RhinoDoc.ActiveDoc.Objects.Count());
            Assert.All(RhinoDoc.ActiveDoc.Objects, o => Assert.False(o.IsHidden));
        });
    }
}
