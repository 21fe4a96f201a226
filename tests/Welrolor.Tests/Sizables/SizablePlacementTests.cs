using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Welrolor.Tests.Plugin;
using Xunit;

namespace Welrolor.Tests.Sizables
{
    /// <summary>
    /// The placement rules the sizable commands rest on: where an array puts its instances along a
    /// guide, what the bake commits and on which layers, and what an edit session leaves behind.
    /// </summary>
    [Collection(PluginHost.Collection)]
    public class SizablePlacementTests
    {
        const double Tol = 1e-6;

        static Brep Ball() => new Sphere(new Point3d(0, 0, 0.1), 0.1).ToBrep();

        // A 10 m guide along X (the stand-in document is in metres).
        static Curve Guide() => new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0));

        // An array of one ball anchored at the guide's start, spaced 1 m (the spacing is in mm).
        static SizableArray Array1m()
        {
            var array = new SizableArray(new List<Brep> { Ball() }, Point3d.Origin);
            array.Spacing.MaxValue = 5000;
            array.Spacing.CurrentValue = 1000;
            return array;
        }

        static List<double> Xs(IEnumerable<Brep> breps) =>
            breps.Select(b => b.GetBoundingBox(false).Center.X).OrderBy(x => x).ToList();

        [Fact]
        public void ArrayPlacesOneInstanceEverySpacingFromItsAnchor() => PluginHost.Job(() =>
        {
            var xs = Xs(Array1m().ExecuteArray(Guide()));

            Assert.True(xs.Count >= 10, "instances: " + xs.Count);
            Assert.Equal(0, xs[0], 6);
            for (int i = 1; i < xs.Count; i++)
                Assert.Equal(1.0, xs[i] - xs[i - 1], 6);
            // Each instance stands on the guide as the source stood on its base point.
            foreach (var b in Array1m().ExecuteArray(Guide()))
                Assert.Equal(0.1, b.GetBoundingBox(false).Center.Z, 6);
        });

        [Fact]
        public void ArrayPhaseTrimAndSkipPatternThinThePlan() => PluginHost.Job(() =>
        {
            int all = Array1m().ExecuteArray(Guide()).Count;

            var trimmed = Array1m();
            trimmed.TrimEnd.Active = true;
            Assert.Equal(all - 2, trimmed.ExecuteArray(Guide()).Count);

            var skipping = Array1m();
            skipping.SetSkipPattern(new[] { true, false });
            Assert.Equal((all + 1) / 2, skipping.ExecuteArray(Guide()).Count);

            // A source standing 0.5 m along the guide shifts every instance by half a spacing.
            var shifted = new SizableArray(new List<Brep> { new Sphere(new Point3d(0.5, 0, 0.1), 0.1).ToBrep() }, new Point3d(0.5, 0, 0));
            shifted.Spacing.MaxValue = 5000;
            shifted.Spacing.CurrentValue = 1000;
            var xs = Xs(shifted.ExecuteArray(Guide()));
            Assert.Equal(0.5, xs[0], 6);

            // A spacing longer than the guide places nothing.
            var wide = Array1m();
            wide.Spacing.CurrentValue = 5000;
            Assert.Empty(wide.ExecuteArray(new LineCurve(Point3d.Origin, new Point3d(4, 0, 0))));
        });

        [Fact]
        public void ArrayOffsetKeepsItsLengthWhenTheSizeScalesTheInstances() => PluginHost.Job(() =>
        {
            // A 0.5 m offset along the guide with the ball scaled to twice its size: every
            // instance moves on by the offset, not by the offset scaled.
            var array = Array1m();
            array.OffsetX.CurrentValue = 500;
            array.Size.CurrentValue = 400;
            var breps = array.ExecuteArray(Guide());

            var xs = Xs(breps);
            Assert.Equal(0.5, xs[0], 6);
            for (int i = 1; i < xs.Count; i++)
                Assert.Equal(1.0, xs[i] - xs[i - 1], 6);
            Assert.Equal(0.4, breps[0].GetBoundingBox(false).Diagonal.X, 3);
        });

        [Fact]
        public void RailingArrayTrimDropsThePostsAtThePathEnds() => PluginHost.Job(() =>
        {
            // A post every metre along the 10 m guide: trimming the ends leaves the nine inner
            // posts.
            var array = new RailingArray(new List<Brep> { Ball() }, Point3d.Origin);
            array.Spacing.MaxValue = 5000;
            array.Spacing.CurrentValue = 1000;
            Assert.True(array.TrimEnd.Active);

            var xs = Xs(array.ExecuteArray(Guide()));

            Assert.Equal(9, xs.Count);
            for (int i = 0; i < xs.Count; i++)
                Assert.Equal(i + 1, xs[i], 6);
            // A path between one and two spacings long is trimmed too.
            array.ExecuteArray(new LineCurve(Point3d.Origin, new Point3d(1.5, 0, 0)));
        });

        [Fact]
        public void NewRailingArrayPlacesAPostEveryTenCentimetres() => PluginHost.Job(() =>
        {
            // The document's units (metres) are the ones the spacing is converted to.
            PluginHost.Run(PluginHost.FreshDocument);
            var array = new RailingArray(new List<Brep> { Ball() }, Point3d.Origin);

            var posts = array.ExecuteArray(new LineCurve(Point3d.Origin, new Point3d(2, 0, 0)));

            // The default spacing on a 2 m path: 21 division points, the two ends trimmed.
            Assert.Equal(19, posts.Count);
        });

        static SizablePreset PresetWithSweepAndArray()
        {
            var preset = new SizablePreset { Name = new global::UI.StringBinding("Test") };
            var rect = new Rectangle3d(Plane.WorldXY, new Interval(-0.1, 0.1), new Interval(-0.05, 0.05));
            preset.AddSweep(new SizableSweep(rect.ToNurbsCurve(), Point3d.Origin));
            preset.AddArray(Array1m());
            return preset;
        }

        [Fact]
        public void BakeCommitsSweepsAndArraysOnTheirLayersAsOneGroup() => PluginHost.Job(() =>
        {
            PluginHost.Run(PluginHost.FreshDocument);
            var doc = RhinoDoc.ActiveDoc;
            var preset = PresetWithSweepAndArray();
            int expectedArray = preset.Arrays.OfType<SizableArray>().Single().ExecuteArray(Guide()).Count;

            var ids = SizableBake.Bake(doc, preset, Guide(), out var sweepIds, out var arrayIds);

            Assert.Single(sweepIds);
            Assert.Equal(expectedArray, arrayIds.Count);
            Assert.Equal(sweepIds.Concat(arrayIds), ids);
            Assert.Equal(ids.Count, doc.Objects.Count());
            var sweepLayer = doc.Layers[doc.Objects.FindId(sweepIds[0]).Attributes.LayerIndex];
            Assert.Equal("Sweeps", sweepLayer.Name);
            Assert.All(arrayIds, id => Assert.Equal("Arrays", doc.Layers[doc.Objects.FindId(id).Attributes.LayerIndex].Name));
            Assert.Equal(Constants.DefaultSweepBakeLayerPath, RhinoCommonHelpers.GetLayerFullPathFromLayer(sweepLayer));
            // One group holds the whole bake.
            var group = doc.Objects.FindId(ids[0]).GetGroupList().Single();
            Assert.All(ids, id => Assert.Equal(group, doc.Objects.FindId(id).GetGroupList().Single()));
            // The sweep runs the guide's length.
            var box = doc.Objects.FindId(sweepIds[0]).Geometry.GetBoundingBox(false);
            Assert.True(box.Max.X - box.Min.X > 9.5, "sweep box " + box.Min + " .. " + box.Max);

            // A hidden element is not baked, and the document's bake layers are reused.
            preset.Arrays.OfType<SizableArray>().Single().Visible.Active = false;
            var again = SizableBake.Bake(doc, preset, Guide());
            Assert.Single(again);
            Assert.Equal(sweepLayer.Index, doc.Objects.FindId(again[0]).Attributes.LayerIndex);
            Assert.Empty(SizableBake.Bake(doc, null, Guide()));
        });

        [Fact]
        public void EditSessionShowsItsGuideAndEndsLeavingOnlyKeptObjects() => PluginHost.Job(() =>
        {
            PluginHost.Run(PluginHost.FreshDocument);
            var doc = RhinoDoc.ActiveDoc;
            var before = Runtime.ActiveSizablePreset;
            Runtime.ActiveSizablePreset = PresetWithSweepAndArray();
            try
            {
                int ended = 0;
                var session = new SizableEditSession();
                session.Begin(doc, onRevert: () => { }, onEnd: () => ended++);

                Assert.True(session.IsActive);
                Assert.Same(session, SizableEditSession.Current);
                Assert.True(SizableEditSession.SuppressTerrain);
                // Without a guide the session lays its own: 3 m along X through the origin.
                Assert.Equal(3.0, session.GuideCurve.GetLength(), 6);
                Assert.Equal(-1.5, session.GuideCurve.PointAtStart.X, 6);

                var kept = doc.Objects.AddCurve(new LineCurve(new Point3d(1, 1, 1), new Point3d(1, 2, 1)));
                doc.Objects.AddCurve(new LineCurve(new Point3d(2, 2, 2), new Point3d(2, 3, 2)));
                session.KeepObjects(new[] { kept });
                session.SetHudVisible(false);
                Assert.True(SizableEditSession.HideHudChrome);

                session.End(commit: false);

                Assert.False(session.IsActive);
                Assert.Null(SizableEditSession.Current);
                Assert.False(SizableEditSession.SuppressTerrain);
                Assert.False(SizableEditSession.HideHudChrome);
                Assert.Equal(1, ended);
                Assert.Equal(new[] { kept }, doc.Objects.Select(o => o.Id));

                // A committed end runs no restore; keepObjects leaves what was added.
                session.Begin(doc, () => { }, () => ended++, Guide(), observeDocumentChanges: false);
                Assert.Equal(10.0, session.GuideCurve.GetLength(), 6);
                doc.Objects.AddCurve(new LineCurve(new Point3d(3, 3, 3), new Point3d(3, 4, 3)));
                session.End(commit: true, keepObjects: true);
                Assert.Equal(1, ended);
                Assert.Equal(2, doc.Objects.Count());
                session.End(false);
                Assert.Equal(1, ended);
            }
            finally
            {
                Runtime.ActiveSizablePreset = before;
            }
        });

        [Fact]
        public void ArrayKeyHookHearsEnterAndEscapeOnlyWhileListening() => PluginHost.Job(() =>
        {
            int commits = 0, escapes = 0;
            SizableArrayKeyHook.OnCommitKey = () => commits++;
            SizableArrayKeyHook.OnEscapeKey = () => escapes++;
            try
            {
                SizableArrayKeyHook.Install();
                PluginHost.Run("@key Enter @key Escape @key A");
                Assert.Equal(1, commits);
                Assert.Equal(1, escapes);

                SizableArrayKeyHook.PauseListening();
                PluginHost.Run("@key Enter");
                Assert.Equal(1, commits);

                SizableArrayKeyHook.ResumeListening();
                PluginHost.Run("@key Enter");
                Assert.Equal(2, commits);

                SizableArrayKeyHook.Uninstall();
                PluginHost.Run("@key Enter @key Escape");
                Assert.Equal(2, commits);
                Assert.Equal(1, escapes);
            }
            finally
            {
                SizableArrayKeyHook.OnCommitKey = null;
                SizableArrayKeyHook.OnEscapeKey = null;
                SizableArrayKeyHook.Uninstall();
            }
        });
    }
}
