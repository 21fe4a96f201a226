using Rhino;
using Xunit;

namespace Welrolor.Tests.Analysis
{
    /// <summary>
    /// The analysis display in a host without a GL context: the binding reports GL as
    /// not available, so every analysis redraws without calling into the system's OpenGL, and
    /// the shader model is still built from the terrain for when a context exists.
    /// </summary>
    [Collection("Stair host")]
    public class AnalysisDisplayTests
    {
        [Theory]
        [InlineData("Default")]
        [InlineData("Elevation")]
        [InlineData("Slope")]
        [InlineData("Aspect")]
        [InlineData("Sunlight")]
        [InlineData("Cut/Fill")]
        public void Each_analysis_redraws_without_GL(string analysis)
        {
            Terrain terrain = AnalysisHost.RaisedTerrain();
            if (terrain == null) return;

            string output = AnalysisHost.More("@click \"" + analysis + "\"");
            RhinoDoc.ActiveDoc.Views.Redraw();

            Assert.DoesNotContain("nothing shown is called", output);
            Assert.DoesNotContain("Exception", output);
            Assert.True(OpenGL.GLShaderBase.HasGLLSModel());
            Assert.False(OpenGL.OpenGL.Initialized);
            Assert.False(OpenGL.OpenGL.IsAvailable);
            Assert.Equal(System.IntPtr.Zero, OpenGL.OpenGL.wglGetCurrentContext());
        }
    }
}
