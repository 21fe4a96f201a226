// Stand-in for Rhino's SDK (RhinoCommon): Rhino.DocObjects.ViewportInfo, a saved copy of a
// viewport's camera that RhinoViewport.SetViewProjection puts back.
using Rhino.Display;

namespace Rhino.DocObjects
{
    public class ViewportInfo
    {
        public ViewportInfo(RhinoViewport rhinoViewport)
        {
            if (rhinoViewport != null)
                SourceViewport = rhinoViewport.CopyCamera();
        }

        /// <summary>The saved camera (a detached viewport).</summary>
        internal RhinoViewport SourceViewport { get; }
    }
}
