// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Geometry.MeshingParameters and
// QuadRemeshParameters, written from the plug-in's calls. The stand-in's meshers read
// nothing from them (planar faces are clipped, other faces meshed on a fixed grid).
namespace Rhino.Geometry
{
    public class MeshingParameters
    {
        internal MeshingParameters()
        {
        }

        public MeshingParameters(double density)
        {
            Density = density;
        }

        public MeshingParameters(double density, double minimumEdgeLength)
        {
            Density = density;
            MinimumEdgeLength = minimumEdgeLength;
        }

        internal double Density { get; set; }
        internal double MinimumEdgeLength { get; set; }

        public static MeshingParameters Default => new MeshingParameters();
        public static MeshingParameters DefaultAnalysisMesh => new MeshingParameters(0.5);
        public static MeshingParameters FastRenderMesh => new MeshingParameters(0.0);

        public double GridAspectRatio { get; set; } = 6.0;
        public int GridMinCount { get; set; } = 16;
        public bool JaggedSeams { get; set; }
        public double MaximumEdgeLength { get; set; }
        public bool RefineGrid { get; set; } = true;
        public bool SimplePlanes { get; set; }
    }

    public class QuadRemeshParameters
    {
        public QuadRemeshParameters()
        {
        }

        public bool AdaptiveQuadCount { get; set; } = true;
        public double AdaptiveSize { get; set; } = 50;
        public bool DetectHardEdges { get; set; } = true;
        public int TargetQuadCount { get; set; } = 2000;
    }
}
