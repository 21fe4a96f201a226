// Stand-in for Rhino's window handling under Eto: the windows shown on the headless platform
// (Show and ShowModal add a window, Close removes it), searched by `@click`.
using System.Collections.Generic;

namespace Rhino.UI
{
  public static class HeadlessWindows
  {
    static readonly List<Eto.Forms.Window> shown = new List<Eto.Forms.Window>();

    public static IReadOnlyList<Eto.Forms.Window> Shown => shown;

    internal static void Add(Eto.Forms.Window window)
    {
      if (!shown.Contains(window))
        shown.Add(window);
    }

    internal static void Remove(Eto.Forms.Window window)
    {
      shown.Remove(window);
    }
  }
}
