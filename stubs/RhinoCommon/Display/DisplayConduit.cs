// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Display.DisplayConduit.
// An enabled conduit is called by ViewTable.Redraw() in the order the conduits were enabled.
using System.Collections.Generic;

namespace Rhino.Display
{
    public abstract class DisplayConduit
    {
        static readonly List<DisplayConduit> _enabled = new List<DisplayConduit>();

        /// <summary>The enabled conduits, in the order they were enabled.</summary>
        internal static DisplayConduit[] EnabledConduits
        {
            get { lock (_enabled) return _enabled.ToArray(); }
        }

        bool _on;

        protected DisplayConduit()
        {
        }

        public bool Enabled
        {
            get { return _on; }
            set
            {
                if (_on == value) return;
                _on = value;
                lock (_enabled)
                {
                    if (value) _enabled.Add(this);
                    else _enabled.Remove(this);
                }
            }
        }

        /// <summary>
        /// Rhino's conduit has further channels, such as PreDrawObjects, that this stub neither
        /// declares nor calls.
        /// </summary>
        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
        }

        protected virtual void PostDrawObjects(DrawEventArgs e)
        {
        }

        protected virtual void DrawForeground(DrawEventArgs e)
        {
        }

        protected virtual void DrawOverlay(DrawEventArgs e)
        {
        }

        internal void HostCalculateBoundingBox(CalculateBoundingBoxEventArgs e) { CalculateBoundingBox(e); }
        internal void HostPostDrawObjects(DrawEventArgs e) { PostDrawObjects(e); }
        internal void HostDrawForeground(DrawEventArgs e) { DrawForeground(e); }
        internal void HostDrawOverlay(DrawEventArgs e) { DrawOverlay(e); }
    }
}
