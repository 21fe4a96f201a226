// Stand-in for Rhino's window handling under Eto: the windows shown on the headless platform
// (Show, ShowModal and Visible = true add a window; Close, Visible = false and Dispose remove it),
// searched by `@click`.
using System.Collections.Generic;

namespace Rhino.UI
{
  public static class HeadlessWindows
  {
    static readonly List<Eto.Forms.Window> shown = new List<Eto.Forms.Window>();

    public static IReadOnlyList<Eto.Forms.Window> Shown
    {
      get
      {
        shown.RemoveAll(w => w.IsDisposed);
        return shown;
      }
    }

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
