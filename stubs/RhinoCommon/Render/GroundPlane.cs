// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Render.GroundPlane (RhinoDoc.GroundPlane), a holder.
namespace Rhino.Render
{
    public class GroundPlane
    {
        internal GroundPlane()
        {
        }

        public bool Enabled { get; set; }
    }
}
