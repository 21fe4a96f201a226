// Stand-in for Rhino's SDK (RhinoCommon): Rhino.UI.Panels and its event arguments. The plug-in
// only listens to the Show event; the stand-in raises it when a panel is shown or hidden.
using System;

namespace Rhino.UI
{
    public static class Panels
    {
        public static event EventHandler<ShowPanelEventArgs> Show;

        internal static void RaiseShow(Guid panelId, bool show)
        {
            Show?.Invoke(null, new ShowPanelEventArgs(panelId, show));
        }
    }

    public class PanelEventArgs : EventArgs
    {
        internal PanelEventArgs(Guid panelId)
        {
            PanelId = panelId;
        }

        public Guid PanelId { get; }
    }

    public class ShowPanelEventArgs : PanelEventArgs
    {
        internal ShowPanelEventArgs(Guid panelId, bool show)
            : base(panelId)
        {
            Show = show;
        }

        public bool Show { get; }
    }
}
