/*
 * Checks the cut and fill volumes computed between an original and a result height field built by
 * Surfaces. Ground that rises from the first surface to the second counts as fill, and ground that
 * drops counts as cut. The block is 10 x 10 m raised 2 m, which gives 200 m³, and the 20 x 20 m
 * ground raised 1.5 m gives 600 m³.
 */
using Xunit;

namespace Welrolor.Tests.Analysis
{
    /// <summary>
    /// Cut and fill volumes between two topographies of known shape (CutAndFill.Compute, used by
    /// Welrolor_CutFill and the terrain's Cut/Fill analysis).
    /// </summary>
    public class CutAndFillRulesTests
    {
        [Theory]
        [InlineData(0.5)]
        [InlineData(1.0)]
        public void A_raised_block_is_fill_of_its_volume(double cellSize)
        {
            var r = CutAndFill.Compute(Surfaces.Flat(), Surfaces.Block(2), cellSize, 0.01);

            Assert.True(r.IsValid);
            // Precision 0 rounds both values to whole cubic metres, so the extra 0.4 m³ in the
            // block's 1 cm sloped sides still rounds to 200.
            Assert.Equal(200, r.FillVolume, 0);
            // A small spurious cut of up to 0.5 m³ is tolerated beside the fill.
            Assert.InRange(r.CutVolume, 0, 0.5);
            Assert.NotNull(r.FillMesh);
        }

        [Theory]
        [InlineData(0.5)]
        [InlineData(1.0)]
        public void Ground_lowered_by_the_block_is_cut_of_its_volume(double cellSize)
        {
            var r = CutAndFill.Compute(Surfaces.Block(2), Surfaces.Flat(), cellSize, 0.01);

            Assert.True(r.IsValid);
            Assert.Equal(200, r.CutVolume, 0);
            Assert.InRange(r.FillVolume, 0, 0.5);
        }

        [Fact]
        public void Ground_raised_everywhere_is_fill_of_area_times_height()
        {
            var r = CutAndFill.Compute(Surfaces.Flat(0), Surfaces.Flat(1.5), 0.5, 0.01);

            Assert.Equal(20 * 20 * 1.5, r.FillVolume, 3);
            Assert.Equal(0, r.CutVolume, 6);
        }

        [Fact]
        public void Equal_topographies_give_neither_cut_nor_fill()
        {
            var r = CutAndFill.Compute(Surfaces.Block(2), Surfaces.Block(2), 0.5, 0.01);

            Assert.Equal(0, r.FillVolume, 6);
            Assert.Equal(0, r.CutVolume, 6);
        }
    }
}
