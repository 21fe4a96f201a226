// Stand-in for the Eto platform that Rhino hands to Eto: a headless platform.
// Every public handler interface of Eto.dll is answered by a HeadlessHandler proxy.
using System;

namespace Rhino.UI
{
  public class HeadlessPlatform : Eto.Platform
  {
    public override string ID => "Headless";
    public override bool IsDesktop => true;
  }
}
