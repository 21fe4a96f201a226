// Stand-in for the Eto platform that Rhino hands to Eto: a headless platform.
// Every public handler interface of Eto.dll is answered by a HeadlessHandler proxy.
using System;
using System.Linq;
using System.Reflection;

namespace Rhino.UI
{
  public class HeadlessPlatform : Eto.Platform
  {
    public HeadlessPlatform()
    {
      var register = typeof(HeadlessPlatform).GetMethod(nameof(Register), BindingFlags.NonPublic | BindingFlags.Instance);
      var handlers = typeof(Eto.Platform).Assembly.GetExportedTypes()
        .Where(t => t.IsInterface && !t.IsGenericTypeDefinition && t.Name.EndsWith("Handler", StringComparison.Ordinal));
      foreach (var type in handlers)
        register.MakeGenericMethod(type).Invoke(this, null);
    }

    public override string ID => "Headless";

    public override bool IsDesktop => true;

    void Register<T>() where T : class
    {
      Add<T>(() => HeadlessHandler.Create<T>());
    }
  }
}
