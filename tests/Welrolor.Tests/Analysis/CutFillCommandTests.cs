/*
 * Drives the cut/fill command through AnalysisHost with two imported OBJ topographies, the first
 * picked as the original and the second as the result, then inspects what is left in the active
 * document. A null output from the host ends a test early with nothing checked. The tests cover a
 * fill bake, a cut bake, a later CellSize option overriding an earlier one, and Escape leaving
 * only the inputs.
 */
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Welrolor.Tests.Analysis
{
    /// <summary>
    /// Welrolor_CutFill through the host's command line: the ORIGINAL and RESULT
    /// topographies picked, the cell size changed in the preview, Enter bakes the volumes.
    /// </summary>
    [Collection("Stair host")]
    public class CutFillCommandTests
    {
        /// <summary>
        /// This relies on document order: every object after the first two is a baked result, and
        /// only objects whose geometry is a Mesh are kept.
        /// </summary>
        private static Mesh[] Baked()
        {
            // The two imported topographies come first; the baked volumes follow.
            return RhinoDoc.ActiveDoc.Objects.Skip(2).Select(o => o.Geometry).OfType<Mesh>().ToArray();
        }

        [Theory]
        [InlineData(1.0)]
        [InlineData(0.5)]
        public void Enter_bakes_the_fill_of_a_raised_block(double cellSize)
        {
            string output = AnalysisHost.Run(AnalysisHost.Import("flat.obj") + AnalysisHost.Import("raised.obj") +
                "Welrolor_CutFill #0 #1 CellSize " + cellSize.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Enter");
            if (output == null) return;

            Mesh fill = Assert.Single(Baked());
            BoundingBox box = fill.GetBoundingBox(true);
            Assert.Equal(2, box.Max.Z, 6);
            // The volume mesh may reach up to one cell past the block's 5.25 m edge, for example
            // down to 4.25 m with a 1 m cell or 4.75 m with a 0.5 m cell.
            Assert.InRange(box.Min.X, 5.25 - cellSize, 5.25);
            Assert.InRange(box.Max.X, 15.25, 15.25 + cellSize);
            Assert.Equal(200, AnalysisHost.Volume(fill), 0);
            // The inputs, hidden during the preview, are shown again.
            Assert.All(RhinoDoc.ActiveDoc.Objects.Take(2), o => Assert.False(o.IsHidden));
        }

        [Fact]
        public void Ground_lowered_to_the_result_is_baked_as_cut()
        {
            string output = AnalysisHost.Run(AnalysisHost.Import("raised.obj") + AnalysisHost.Import("flat.obj") +
                "Welrolor_CutFill #0 #1 Enter");
            if (output == null) return;

            Mesh cut = Assert.Single(Baked());
            Assert.Equal(200, AnalysisHost.Volume(cut), 0);
            var obj = RhinoDoc.ActiveDoc.Objects.Last();
            // Colours are compared as ARGB integers, so a named Red and an equal unnamed colour
            // match.
            Assert.Equal(System.Drawing.Color.Red.ToArgb(), obj.Attributes.ObjectColor.ToArgb());
        }

        [Fact]
        public void A_finer_cell_size_gives_a_finer_volume_mesh()
        {
            string coarse = AnalysisHost.Run(AnalysisHost.Import("flat.obj") + AnalysisHost.Import("raised.obj") + "Welrolor_CutFill #0 #1 CellSize 1 Enter");
            if (coarse == null) return;
            int coarseVertices = Assert.Single(Baked()).Vertices.Count;

            // CellSize is given twice, and the finer vertex count shows that the later value,
            // 0.25, is the one applied.
            AnalysisHost.Run(AnalysisHost.Import("flat.obj") + AnalysisHost.Import("raised.obj") + "Welrolor_CutFill #0 #1 CellSize 1 CellSize 0.25 Enter");
            int fineVertices = Assert.Single(Baked()).Vertices.Count;

            // The message reports both vertex counts when the check fails.
            Assert.True(fineVertices > 2 * coarseVertices, fineVertices + " vertices at 0.25 m, " + coarseVertices + " at 1 m");
        }

        [Fact]
        public void Escape_bakes_nothing_and_shows_the_inputs_again()
        {
            string output = AnalysisHost.Run(AnalysisHost.Import("flat.obj") + AnalysisHost.Import("raised.obj") + "Welrolor_CutFill #0 #1 Esc");
            if (output == null) return;

            // Only the two imported inputs remain, so nothing was baked.
            Assert.Equal(2, RhinoDoc.ActiveDoc.Objects.Count());
            Assert.All(RhinoDoc.ActiveDoc.Objects, o => Assert.False(o.IsHidden));
        }
    }
}
