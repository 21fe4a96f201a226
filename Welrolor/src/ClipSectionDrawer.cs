using System.Collections.Generic;
using Rhino.Geometry;

namespace Welrolor
{
    /// <summary>
    /// Cross-sections of one cut or fill volume on the viewport's clipping planes, kept per plane
    /// until the volume mesh changes; the terrain invalidates them after every cut/fill run.
    /// </summary>
    internal class ClipSectionDrawer
    {
        private readonly Dictionary<Plane, Polyline[]> _sections = new Dictionary<Plane, Polyline[]>();

        public void Invalidate()
        {
            _sections.Clear();
        }
    }
}
