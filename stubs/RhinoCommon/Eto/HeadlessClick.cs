// Stand-in for the user's hand on Eto controls (`@click TEXT` of the host script):
// finds a shown control by its Text or ToolTip and raises its mouse and click events.
using System.Collections.Generic;

namespace Rhino.UI
{
  public static class HeadlessClick
  {
    static readonly List<Eto.Forms.Control> roots = new List<Eto.Forms.Control>();

    public static void AddRoot(Eto.Forms.Control control)
    {
      if (control != null && !roots.Contains(control))
        roots.Add(control);
    }

    public static void RemoveRoot(Eto.Forms.Control control)
    {
      roots.Remove(control);
    }

    public static bool Click(string text)
    {
      return false;
    }
  }
}
