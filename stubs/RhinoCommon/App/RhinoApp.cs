// Stand-in for Rhino's SDK: RhinoApp, the application itself. The command line is the host
// script (HostScript); what Rhino writes on the command line goes to standard output.
using System;
using System.Collections.Generic;

// The keyboard of WPF's stand-in (stubs/PresentationCore) reads the keys the host holds.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("PresentationCore")]

namespace Rhino
{
  public static class RhinoApp
  {
    public delegate void KeyboardHookEvent(int key);

    /// <summary>Raised whenever the host waits for the next script word.</summary>
    public static event EventHandler Idle;

    public static event EventHandler EscapeKeyPressed;

    public static event KeyboardHookEvent KeyboardEvent;

    static readonly RhinoWindow mainWindow = new RhinoWindow();

    public static Guid CurrentRhinoId => new Guid("5c0c7bd1-3a55-4b48-9e43-3d7e4d3b7a10");

    public static RhinoWindow MainApplicationWindow => mainWindow;

    /// <summary>The headless host has no main window: the handle is zero.</summary>
    public static IntPtr MainWindowHandle() => IntPtr.Zero;

    public static void SetFocusToMainWindow() => UI.HeadlessHandler.SetFocus(null);

    /// <summary>The host has no message queue to pump.</summary>
    public static void Wait() { }

    public static bool RunScript(string script, bool echo)
    {
      if (echo) Console.WriteLine("Command: " + script);
      return HostScript.Run(script);
    }

    /// <summary>Keystrokes become script words read next: a line feed is Enter.</summary>
    public static void SendKeystrokes(string characters, bool appendReturn)
    {
      var words = new List<string>();
      foreach (var line in (characters ?? "").Split('\n'))
      {
        words.AddRange(HostScript.Split(line));
        words.Add("Enter");
      }
      words.RemoveAt(words.Count - 1);
      if (appendReturn && (words.Count == 0 || words[words.Count - 1] != "Enter")) words.Add("Enter");
      HostScript.PushFront(words);
    }

    public static void InvokeOnUiThread(Delegate method, params object[] args)
    {
      method?.DynamicInvoke(args);
    }

    public static void Write(string message) => Console.Write(message);

    public static void WriteLine(string message) => Console.WriteLine(message);

    public static void WriteLine(string format, object arg0) => Console.WriteLine(format, arg0);

    public static void WriteLine(string format, object arg0, object arg1) => Console.WriteLine(format, arg0, arg1);

    public static void WriteLine(string format, object arg0, object arg1, object arg2) => Console.WriteLine(format, arg0, arg1, arg2);

    // Rhino reports an exception thrown by an Idle handler and goes on with the next.
    internal static void RaiseIdle()
    {
      foreach (EventHandler handler in Idle?.GetInvocationList() ?? new Delegate[0])
      {
        try { handler(null, EventArgs.Empty); }
        catch (Exception e) { ReportException("Idle handler " + handler.Method.DeclaringType?.Name + "." + handler.Method.Name, e); }
      }
    }

    /// <summary>A plug-in's exception in a host event, on the command line: where, its type and message.</summary>
    internal static void ReportException(string where, Exception e)
    {
      WriteLine(where + " failed: " + e.GetType().Name + ": " + e.Message);
    }

    static readonly HashSet<int> held = new HashSet<int>();

    /// <summary>
    /// Whether a key is held (by its key code): Shift, Ctrl and Alt stay held from their `@key` to
    /// the next one; any other key only while its press is handled.
    /// </summary>
    internal static bool KeyHeld(int code) => held.Contains(code);

    /// <summary>`@key NAME`: a key by its name (Escape, Enter, Shift, Ctrl, Alt, Tab, letters ...); gives its key code.</summary>
    internal static int PressKey(string name)
    {
      int code;
      switch (name.ToLowerInvariant())
      {
        case "shift": code = 16; break;
        case "ctrl": case "control": code = 17; break;
        case "alt": code = 18; break;
        case "esc": case "escape": code = 27; break;
        case "enter": case "return": code = 13; break;
        default:
          if (Enum.TryParse(name, true, out System.Windows.Forms.Keys key)) code = (int)key;
          else { WriteLine("@key: unknown key " + name); return 0; }
          break;
      }
      bool modifier = code >= 16 && code <= 18;
      if (!modifier || !held.Remove(code)) held.Add(code);
      // Rhino reports an exception thrown by a keyboard hook and goes on with the next.
      foreach (KeyboardHookEvent hook in KeyboardEvent?.GetInvocationList() ?? new Delegate[0])
      {
        try { hook(code); }
        catch (Exception e) { ReportException("Keyboard hook " + hook.Method.DeclaringType?.Name + "." + hook.Method.Name, e); }
      }
      if (!modifier)
      {
        UI.HeadlessHandler.PressKey(name);
        held.Remove(code);
      }
      if (code == 27) EscapeKeyPressed?.Invoke(null, EventArgs.Empty);
      return code;
    }
  }

  /// <summary>The main window: work handed to it runs at once.</summary>
  public class RhinoWindow : System.Windows.Forms.IWin32Window
  {
    internal RhinoWindow() { }

    public IntPtr Handle => IntPtr.Zero;

    public object Invoke(Delegate method)
    {
      return method?.DynamicInvoke();
    }
  }

  /// <summary>Settings of a plug-in kept between sessions; the host keeps them for the session.</summary>
  public class PersistentSettings
  {
    static readonly Dictionary<Guid, PersistentSettings> byPlugIn = new Dictionary<Guid, PersistentSettings>();
    readonly Dictionary<string, PersistentSettings> children = new Dictionary<string, PersistentSettings>();
    readonly Dictionary<string, string[]> stringLists = new Dictionary<string, string[]>();

    public static PersistentSettings FromPlugInId(Guid pluginId)
    {
      if (!byPlugIn.TryGetValue(pluginId, out var settings))
        byPlugIn[pluginId] = settings = new PersistentSettings();
      return settings;
    }

    public PersistentSettings AddChild(string key)
    {
      if (!children.TryGetValue(key, out var child))
        children[key] = child = new PersistentSettings();
      return child;
    }

    public string[] GetStringList(string key, string[] defaultValue)
    {
      return stringLists.TryGetValue(key, out var value) ? value : defaultValue;
    }
  }
}

namespace Rhino.Runtime
{
  public static class HostUtils
  {
    public static bool RunningOnOSX => false;
  }
}

namespace Rhino.ApplicationSettings
{
  public static class AppearanceSettings
  {
    public static System.Drawing.Color ViewportBackgroundColor { get; set; } = System.Drawing.Color.FromArgb(190, 190, 190);
  }

  public static class FileSettings
  {
    public static bool AutoSaveEnabled { get; set; } = true;
  }

  [Flags]
  public enum OsnapModes
  {
    None = 0,
    Near = 2,
    End = 4,
    Midpoint = 8,
    Intersection = 16,
  }
}
