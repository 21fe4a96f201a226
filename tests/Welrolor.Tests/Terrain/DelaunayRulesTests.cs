using System.Linq;
using Rhino.Geometry;
using Welrolor.Tests.Plugin;
using Xunit;
using static Welrolor.Tests.Terrains.TerrainData;

namespace Welrolor.Tests.Terrains
{
    /// <summary>
    /// The rule a terrain rests on: Geometry.TryRebuildMeshWithDelaunay accepts a mesh with one
    /// border as it is, rebuilds one of several pieces by Delaunay (the Grasshopper stand-in) into
    /// one triangulation through all their points with one border, and refuses a mesh without
    /// faces.
    /// </summary>
    [Collection(PluginHost.Collection)]
    public class DelaunayRulesTests
    {
        private static Mesh Imported(string name)
        {
            PluginHost.Run(PluginHost.FreshDocument + " " + Import(name));
            return (Mesh)Assert.Single(Objects()).Geometry;
        }

        [Fact]
        public void A_mesh_with_one_border_is_accepted_as_it_is() => PluginHost.Job(() =>
        {
            Mesh hill = Imported("hill.obj");

            Assert.True(Geometry.TryRebuildMeshWithDelaunay(hill, out Mesh result));
            Assert.Equal(100, result.Faces.Count);
            Assert.Equal(121, result.Vertices.Count);
            Assert.Single(result.GetNakedEdges());
        });

        [Fact]
        public void Two_pieces_are_rebuilt_as_one_surface_through_all_their_points() => PluginHost.Job(() =>
        {
            Mesh two = Imported("two.obj");
            Assert.Equal(2, two.GetNakedEdges().Length);

            Assert.True(Geometry.TryRebuildMeshWithDelaunay(two, out Mesh result));
            Assert.Single(result.GetNakedEdges());
            Assert.Equal(0, result.Faces.QuadCount);
            // Every point of both pieces is kept, and no buffer point is left.
            Assert.Equal(72, result.Vertices.Count);
            BoundingBox box = result.GetBoundingBox(false);
            Assert.Equal(0, box.Min.X, 6);
            Assert.Equal(35, box.Max.X, 6);
            Assert.Equal(25, box.Max.Y, 6);
        });

        [Fact]
        public void A_mesh_without_faces_is_refused() => PluginHost.Job(() =>
        {
            Assert.False(Geometry.TryRebuildMeshWithDelaunay(new Mesh(), out Mesh result));
            Assert.Null(result);
        });
    }
}
