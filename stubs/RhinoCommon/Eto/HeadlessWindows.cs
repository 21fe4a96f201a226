// Stand-in for Rhino's window handling under Eto: the windows shown on the headless platform.
using System.Collections.Generic;

namespace Rhino.UI
{
  public static class HeadlessWindows
  {
    static readonly List<Eto.Forms.Window> shown = new List<Eto.Forms.Window>();

    public static IReadOnlyList<Eto.Forms.Window> Shown => shown;
  }
}
