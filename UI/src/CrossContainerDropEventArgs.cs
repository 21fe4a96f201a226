using System;
using System.Linq;

namespace UI
{
    /// <summary>
    /// Contains information about transfer of the dropped item from source to destination layout
    /// </summary>
    public class CrossContainerDropEventArgs : EventArgs
    {
        public DraggableLayout SourceLayout { get; set; }
        public object DroppedItem { get; set; }
        /// <summary>
        /// Index at which the dropped item is to be inserted in the destination layout.
        /// </summary>
        public int TargetIndex { get; set; }
    }
}
