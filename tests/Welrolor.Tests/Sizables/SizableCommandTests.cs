using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Welrolor.Tests.Plugin;
using Xunit;

namespace Welrolor.Tests.Sizables
{
    /// <summary>
    /// The sizable commands through the host's command line: the sizable builder, the array with its
    /// library and bake, the railing builder.
    /// </summary>
    [Collection(PluginHost.Collection)]
    public class SizableCommandTests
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

        // The array object: a 0.2 x 0.2 x 1 post at -8,0,0.
        static void AddPost()
        {
            var square = new Rectangle3d(new Plane(new Point3d(-8, 0, 0), Vector3d.ZAxis), new Interval(-0.1, 0.1), new Interval(-0.1, 0.1));
            RhinoDoc.ActiveDoc.Objects.AddBrep(Extrusion.Create(square.ToNurbsCurve(), 1, true).ToBrep());
        }

        // The builder opens its editor on its own guide with a new preset (a default sweep and
        // array, spaced along the guide); the profile and the array objects are picked through its
        // buttons, a second (default, NURBS-profiled) sweep is added, Commit saves the sizable to
        // the custom asset library, and the library's Build bakes the saved sizable along both
        // guides.
        [Fact]
        public void SizableBuilderSavesASizableThatTheLibraryBakesAlongTwoCurves() => PluginHost.Job(() =>
        {
            PluginHost.Run(PluginHost.FreshDocument + " " + Import("guides.obj", "profile.obj"));
            // The import gives meshes only, so the array object is added in code.
            AddPost();
            // No sizable active yet and no window open (another test may have left the asset
            // library open), as in a new Rhino session: the builder starts a new one.
            Runtime.ActiveSizablePreset = null;
            foreach (var window in HeadlessWindows.Shown.ToList())
                window.Close();
            var before = HeadlessWindows.Shown.ToList();

            var output = PluginHost.Run("Welrolor_SizableBuilder");

            var session = SizableEditSession.Current;
            Assert.True(!output.Contains("failed") && session != null && session.IsActive && NewPopup(before) != null, output);
            Assert.NotNull(session.GuideCurve);
            var preset = Runtime.ActiveSizablePreset;
            var array = preset.Arrays.OfType<SizableArray>().Single();
            // The default array's first spacing is a twentieth of the builder's guide (in mm).
            double spacing = session.GuideCurve.GetLength() / 20;
            Assert.Equal(spacing * 1000, array.Spacing.CurrentValue, 6);

            output = PluginHost.Run("@click \"Replace Sweep Profile\" #2 -5,0,0 @click \"Add Sweep\" " +
                "@click \"Array 1\" @click \"Edit Array Objects\" #3 -8,0,0");

            Assert.True(!output.Contains("nothing shown"), output);
            Assert.Equal(2, preset.Sweeps.Count);
            Assert.Equal(1, array.ArrayBreps.Single().GetBoundingBox(false).Max.Z, 6);

            // Saved under a name of this run's own (the library may hold earlier ones), then found
            // by it in the custom assets.
            string name = "Rail" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
            output = PluginHost.Run("@click Commit @type Sizable " + name + " @click Save");

            Assert.Contains("Sizable '" + name + "' saved to the custom asset library.", output);
            Assert.False(session.IsActive);
            Assert.Equal(4, RhinoDoc.ActiveDoc.Objects.Count());

            output = PluginHost.Run("@click \"Custom Assets\" @type Search " + name + " @clickat AssetGrid 72,204 @click Build #0,#1 Enter");

            Assert.Contains("Baked sizable on 2 curve(s)", output);
            var guides = RhinoDoc.ActiveDoc.Objects.Take(2).Select(o => (Curve)o.Geometry).ToList();
            foreach (var guide in guides)
            {
                // Each guide holds both sweeps, running its length, and posts a spacing apart standing on it.
                var span = guide.GetBoundingBox(false);
                var near = span;
                near.Inflate(0.6, 0.6, 1.5);
                var baked = RhinoDoc.ActiveDoc.Objects.Where(o => near.Contains(o.Geometry.GetBoundingBox(false).Min) && near.Contains(o.Geometry.GetBoundingBox(false).Max)).ToList();
                var sweeps = baked.Where(o => RhinoDoc.ActiveDoc.Layers[o.Attributes.LayerIndex].Name == "Sweeps").Select(o => o.Geometry.GetBoundingBox(false)).ToList();
                Assert.Equal(2, sweeps.Count);
                Assert.All(sweeps, box => Assert.True(box.Max.X - box.Min.X > span.Max.X - span.Min.X - 0.5, "sweep box " + box.Min + ".." + box.Max));
                Assert.Contains(sweeps, box => box.Max.Z > 0.45);
                var posts = baked.Where(o => RhinoDoc.ActiveDoc.Layers[o.Attributes.LayerIndex].Name == "Arrays").Select(o => o.Geometry.GetBoundingBox(false)).ToList();
                Assert.InRange(posts.Count, (int)(guide.GetLength() / spacing) - 1, (int)(guide.GetLength() / spacing) + 1);
                foreach (var box in posts)
                {
                    Assert.Equal(1, box.Max.Z - box.Min.Z, 3);
                    Assert.True(guide.ClosestPoint(box.Center, out double t) && guide.PointAt(t).DistanceTo(new Point3d(box.Center.X, box.Center.Y, 0)) < 0.05, "post at " + box.Center);
                }
            }
        });

        // A curve and a sweep profile picked in the viewport (the mesh offered as array object
        // has no brep and is passed over); Enter commits the array along the curve through
        // SizableBake.
        [Fact]
        public void ArrayBakesThePickedProfileAlongTheCurve() => PluginHost.Job(() =>
        {
            PluginHost.Run(PluginHost.FreshDocument + " " + Import("guides.obj", "profile.obj", "post.obj"));
            var before = Runtime.ActiveSizablePreset;
            // No sizable active, as in a new Rhino session: the library starts from the shipped Default template.
            Runtime.ActiveSizablePreset = null;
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

        // In the array's placement panel (drawn in the view), Add Array picks the array object,
        // then its base point is cancelled: no array is added, as there is no base point to stand
        // it on.
        [Fact]
        public void ArrayPanelAddsNoArrayWhenItsBasePointIsCancelled() => PluginHost.Job(() =>
        {
            PluginHost.Run(PluginHost.FreshDocument + " " + Import("guides.obj", "profile.obj"));
            AddPost();
            var before = Runtime.ActiveSizablePreset;
            Runtime.ActiveSizablePreset = null;
            try
            {
                PluginHost.Run("Welrolor_Array #0 #2 -5,0,0 Enter");
                var preset = Runtime.ActiveSizablePreset;
                int arrays = preset.Arrays.Count;
                // The panel's icon row at its default place: Add Array is the second of two 26 px
                // icons centred on the 234 px panel at 12,12.
                var viewport = RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
                float dpi = Eto.Forms.Screen.PrimaryScreen.LogicalPixelSize;
                var icon = viewport.GetTransform(CoordinateSystem.Screen, CoordinateSystem.World) * new Point3d(147 * dpi, 33 * dpi, 0);
                string at = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},0", icon.X, icon.Y);

                var output = PluginHost.Run("@move " + at + " @down " + at + " @up " + at + " #3 Esc");

                Assert.Contains("1 no. of Breps added", output);
                Assert.Equal(arrays, preset.Arrays.Count);
                PluginHost.Run("@key Escape");
            }
            finally
            {
                Runtime.ActiveSizablePreset = before;
            }
        });

        // In the sizable and the railing builder, Edit Array Objects picks the array object, then
        // its base point is cancelled: the array keeps its objects where they stood.
        [Theory]
        [InlineData("Welrolor_SizableBuilder")]
        [InlineData("Welrolor_RailingBuilder")]
        public void BuilderKeepsTheArrayWhenTheBasePointOfItsNewObjectsIsCancelled(string builder) => PluginHost.Job(() =>
        {
            PluginHost.Run(PluginHost.FreshDocument + " " + Import("guides.obj", "profile.obj"));
            Runtime.ActiveSizablePreset = null;
            foreach (var window in HeadlessWindows.Shown.ToList())
                window.Close();
            PluginHost.Run(builder);
            // The post is drawn while the builder is open, as the builder hides what was there.
            AddPost();
            string post = "#" + (RhinoDoc.ActiveDoc.Objects.Count() - 1);
            System.Func<Point3d> arrayBase = builder == "Welrolor_SizableBuilder"
                ? () => Runtime.ActiveSizablePreset.Arrays.OfType<SizableArray>().Single().BasePoint
                : () => RailingPreset.ActiveRailingPreset.Arrays.OfType<RailingArray>().Single().BasePoint;
            Point3d basePoint = arrayBase();
            try
            {
                var output = PluginHost.Run("@click \"Array 1\" @click \"Edit Array Objects\" " + post + " Esc");

                Assert.Contains("1 no. of Breps added", output);
                Assert.Equal(basePoint, arrayBase());
            }
            finally
            {
                PluginHost.Run("@click Cancel");
            }
        });

        // The railing builder opens its edit session (the document hidden, a guide shown);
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

        // Commit builds the railing on the builder's guide and saves it, under the name the
        // user gives, to the custom asset library; the document is left as it was.
        [Fact]
        public void RailingBuilderCommitSavesTheRailingToTheLibrary() => PluginHost.Job(() =>
        {
            PluginHost.Run(PluginHost.FreshDocument + " " + Import("guides.obj"));
            string name = "Rail" + System.Guid.NewGuid().ToString("N").Substring(0, 8);

            var output = PluginHost.Run("Welrolor_RailingBuilder @click Commit @type Railing " + name + " @click Save");

            Assert.Contains("Railing '" + name + "' saved to the custom asset library.", output);
            Assert.Contains(Welrolor.AssetLibrary.AssetStore.Custom.Assets, a => a.Name == name);
            Assert.Equal(2, RhinoDoc.ActiveDoc.Objects.Count());
            Assert.All(RhinoDoc.ActiveDoc.Objects, o => Assert.False(o.IsHidden));
        });
    }
}
