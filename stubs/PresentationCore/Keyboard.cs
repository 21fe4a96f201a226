// Stand-in for WPF's PresentationCore (Mono has none): the keyboard state the UI library polls.
// The host plays the keyboard: `@key Shift`, `@key Ctrl` and `@key Alt` press a modifier and the
// next one releases it (RhinoApp.KeyHeld).
[assembly: System.Reflection.AssemblyVersion("4.0.0.0")]

namespace System.Windows.Input
{
  public static class Keyboard
  {
    public static bool IsKeyDown(Key key)
    {
      return Rhino.RhinoApp.KeyHeld(Code(key));
    }

    public static bool IsKeyUp(Key key)
    {
      return !IsKeyDown(key);
    }

    // The host's key codes: 16 Shift, 17 Ctrl, 18 Alt, 9 Tab.
    static int Code(Key key)
    {
      switch (key)
      {
        case Key.LeftShift: case Key.RightShift: return 16;
        case Key.LeftCtrl: case Key.RightCtrl: return 17;
        case Key.LeftAlt: case Key.RightAlt: return 18;
        case Key.Tab: return 9;
        default: return -1;
      }
    }
  }
}

namespace System.Windows.Media
{
  /// <summary>Only named by the UI library's drop shadow, which has no WPF window here to shade.</summary>
  public struct Color
  {
  }

  public static class Colors
  {
    public static Color Black => new Color();
  }
}
