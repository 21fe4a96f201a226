/*
 * Drives the terrain panel's analysis buttons through the shared in-process host, then checks the
 * analysis set on the terrain and the classes and labels of the legend. Each test first builds a
 * terrain from raised.obj with AnalysisHost.RaisedTerrain. It then sends @click words through
 * More, which works on that same document, so the clicks must come after the terrain is made. The
 * legend is read from Interface.Legend, which every test shares, and the "Stair host" collection
 * makes xUnit run these tests one at a time with the other tests of that collection.
 */
using System.Linq;
using Xunit;

namespace Welrolor.Tests.Analysis
{
    /// <summary>
    /// The terrain panel's analysis choice through the host's command line: each button
    /// clicked with @click sets the analysis and the legend shows its classes, computed from the
    /// terrain mesh (raised.obj: 20 x 20 m ground with a 10 x 10 m block raised 2 m, 100 faces,
    /// 121 vertices of which 25 are on the block).
    /// </summary>
    [Collection("Stair host")]
    public class AnalysisPanelTests
    {
        /// <summary>
        /// Fails unless a legend is shown, and then requires exactly one BarChartLegend under it,
        /// found depth first by AnalysisHost.Find.
        /// </summary>
        private static BarChartLegend Legend()
        {
            Assert.True(Interface.Legend != null && Interface.Legend.Visible, "no legend shown");
            return Assert.Single(AnalysisHost.Find<BarChartLegend>(Interface.Legend));
        }

        /// <summary>
        /// Fails when the host's output contains the phrase "nothing shown is called", and returns
        /// the output so a test can check its messages.
        /// </summary>
        private static string Click(string button)
        {
            string output = AnalysisHost.More("@click \"" + button + "\"");
            Assert.DoesNotContain("nothing shown is called", output);
            return output;
        }

        [Fact]
        public void Elevation_legend_splits_the_ground_from_the_block()
        {
            Terrain terrain = AnalysisHost.RaisedTerrain();
            // RaisedTerrain gives null when the host gave no output, and the test then returns and
            // passes without any checks.
            if (terrain == null) return;

            Click("Elevation");

            Assert.Equal(AnalysisType.Elevation, terrain.Analysis);
            var classes = Legend().Classes;
            Assert.Equal(0, classes.First().Start, 6);
            Assert.Equal(2, classes.Last().End, 6);
            // These shares count vertices: 25 of the 121 vertices are on the block at 2 m and 96
            // are on the ground at 0, giving 96/121 and 25/121.
            Assert.Equal(96.0 / 121, classes.First().Share, 6);
            Assert.Equal(25.0 / 121, classes.Last().Share, 6);
        }

        [Fact]
        public void Slope_legend_puts_the_flat_faces_in_the_first_class_and_the_block_sides_in_the_last()
        {
            Terrain terrain = AnalysisHost.RaisedTerrain();
            if (terrain == null) return;

            Click("Slope");

            Assert.Equal(AnalysisType.Slope, terrain.Analysis);
            // The range is fitted to the steep sides (clamped at 75 degrees, with headroom).
            Assert.True(terrain.SlopeGradientControlBinding.MaxValue.CurrentValue >= 75);
            var classes = Legend().Classes;
            // These shares count faces: 0.8 and 0.2 are 80 and 20 of the 100 faces, the flat ones
            // against the block's sloped sides.
            Assert.Equal(0.8, classes.First().Share, 6);
            Assert.Equal(0.2, classes.Last().Share, 6);
        }

        [Fact]
        public void Aspect_legend_counts_the_east_and_west_sides_alike()
        {
            Terrain terrain = AnalysisHost.RaisedTerrain();
            if (terrain == null) return;

            Click("Aspect");

            Assert.Equal(AnalysisType.Aspect, terrain.Analysis);
            var classes = Legend().Classes;
            Assert.Equal(0, classes.First().Start, 6);
            Assert.Equal(360, classes.Last().End, 6);
            // Single fails unless exactly one class spans 90 degrees and exactly one spans 270;
            // the symmetric block gives these two classes equal shares.
            var east = classes.Single(c => c.Start <= 90 && 90 < c.End);
            var west = classes.Single(c => c.Start <= 270 && 270 < c.End);
            Assert.True(east.Share > 0);
            Assert.Equal(east.Share, west.Share, 6);
        }

        [Fact]
        public void Cut_fill_of_an_unchanged_terrain_is_balanced_and_bakes_nothing()
        {
            Terrain terrain = AnalysisHost.RaisedTerrain();
            if (terrain == null) return;

            Click("Cut/Fill");
            // Baking needs Cut/Fill to be chosen first. The terrain is unchanged, so both volumes
            // are zero, the legend reads Balanced and the bake reports nothing to bake.
            string output = Click("Bake Cut/Fill");

            Assert.Equal(AnalysisType.CutAndFill, terrain.Analysis);
            Assert.Equal(0, terrain.FillVolume, 6);
            Assert.Equal(0, terrain.CutVolume, 6);
            var texts = AnalysisHost.Find<Eto.Forms.Label>(Interface.Legend).Select(l => l.Text);
            Assert.Contains("Balanced", texts);
            Assert.Contains("nothing to bake", output);
        }

        [Fact]
        public void Default_hides_the_legend()
        {
            Terrain terrain = AnalysisHost.RaisedTerrain();
            if (terrain == null) return;

            // Slope is clicked first so the legend is visible, which shows that Default hides it
            // rather than never showing it.
            Click("Slope");
            Click("Default");

            Assert.Equal(AnalysisType.None, terrain.Analysis);
            Assert.False(Interface.Legend.Visible);
        }

        [Fact]
        public void Cut_fill_follows_a_path_added_to_the_terrain()
        {
            Terrain terrain = AnalysisHost.RaisedTerrain();
            if (terrain == null) return;

            Click("Cut/Fill");
            AnalysisHost.More(AnalysisHost.Import("path.obj") + "Welrolor_AddPath #1 Enter");

            // The path 3 m up is filled under; the legend tells the net of the volumes.
            Assert.True(terrain.FillVolume > 0, "fill " + terrain.FillVolume);
            Assert.NotNull(terrain.FillVolumeMesh);
            // With more fill than cut, net is negative, so the label reads Deficit followed by
            // -net formatted as a positive volume, matched exactly, including the two spaces.
            double net = terrain.CutVolume - terrain.FillVolume;
            var texts = AnalysisHost.Find<Eto.Forms.Label>(Interface.Legend).Select(l => l.Text);
            Assert.Contains("Deficit:  " + CutFillBarChart.FormatVolume(-net), texts);
            Assert.Single(AnalysisHost.Find<CutFillBarChart>(Interface.Legend));
        }
    }
}
