// Stand-in for the native side of Eto that Rhino provides: one proxy class answers every
// Eto handler interface. It keeps property values (set_X stores, get_X gives back what was
// stored or a default) and returns defaults for methods; a few members have hand-written
// answers (screen, windows, loading and sizes of shown controls, focus and keys, modal dialogs,
// file dialogs, bitmaps, fonts, invoke).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.UI
{
  public class HeadlessHandler : DispatchProxy
  {
    static readonly MethodInfo createMethod = typeof(HeadlessHandler).GetMethod(nameof(Create), BindingFlags.Public | BindingFlags.Static);
    static Screen primaryScreen;

    readonly Dictionary<string, object> values = new Dictionary<string, object>();
    IntPtr pixels;
    int pixelBytes;
    bool closed;

    // The handler interface this proxy stands for.
    public Type HandlerType { get; private set; }

    public static T Create<T>() where T : class
    {
      var proxy = DispatchProxy.Create<T, HeadlessHandler>();
      ((HeadlessHandler)(object)proxy).HandlerType = typeof(T);
      return proxy;
    }

    static object Create(Type type)
    {
      return createMethod.MakeGenericMethod(type).Invoke(null, null);
    }

    T Get<T>(string key) => values.TryGetValue(key, out var v) && v is T t ? t : default(T);

    Widget Widget => values.TryGetValue("Widget", out var w) ? w as Widget : null;

    protected override object Invoke(MethodInfo method, object[] args)
    {
      var name = method.Name;
      switch (name)
      {
        case "Show":
          if (Widget is ContextMenu menu)
          {
            HeadlessClick.OpenMenu = menu;
            return null;
          }
          if (Widget is Window shown)
          {
            closed = false;
            values["Visible"] = true;
            LoadChildren(shown);
            HeadlessWindows.Add(shown);
            ControlCallback(shown)?.OnShown(shown, EventArgs.Empty);
            return null;
          }
          break;
        case "Close":
          if (Widget is Window window)
          {
            CloseWindow(window);
            return null;
          }
          break;
        case "ShowModal":
        case "ShowModalAsync":
          if (Widget is Window dialog)
          {
            ShowModal(dialog);
            return name == "ShowModal" ? null : Task.FromResult(0);
          }
          break;
        case "ShowDialog":
          if (method.ReturnType == typeof(DialogResult) && (this is CommonDialog.IHandler))
            return FileDialogAnswer();
          break;
        case "Invoke":
        case "AsyncInvoke":
          if (args.Length == 1 && args[0] is Action action)
          {
            action();
            return null;
          }
          break;
        case "get_PrimaryScreen":
          return PrimaryScreen;
        case "get_Screens":
          return new[] { PrimaryScreen };
        case "get_Screen":
          if (this is Window.IHandler)
            return PrimaryScreen;
          break;
        case "Create":
          if (this is IconFrame.IHandler)
            return FrameBitmap(args[1]);
          CreateValues(args);
          break;
        case "GetBitmap":
          if (this is IconFrame.IHandler)
            return ((IconFrame)args[0]).ControlObject as Bitmap;
          break;
        case "GetPixelSize":
          if (this is IconFrame.IHandler)
            return (((IconFrame)args[0]).ControlObject as Bitmap)?.Size ?? new Size(0, 0);
          break;
        case "Clone":
          if (method.ReturnType.IsInterface && method.ReturnType.IsAssignableFrom(HandlerType))
            return CloneHandler();
          if (Widget is Bitmap bitmap)
            return args.Length == 1 && args[0] is Rectangle rect ? new Bitmap(rect.Width, rect.Height, PixelFormat.Format32bppRgba) : new Bitmap(bitmap);
          break;
        case "MeasureString":
          return Measure(args.Length == 2 ? args[0] as Font : Widget as Font, (string)args[args.Length - 1]);
        case "OnLoad":
          // No layout runs here: a control shown keeps the size it asks for, else a plain one.
          if (this is Control.IHandler && !(this is Window.IHandler))
          {
            var width = Get<int>("Width") > 0 ? Get<int>("Width") : 100;
            var height = Get<int>("Height") > 0 ? Get<int>("Height") : 20;
            values["Size"] = new Size(width, height);
            values["Width"] = width;
            values["Height"] = height;
          }
          return null;
        case "Focus":
          if (Widget is Control focus)
          {
            SetFocus(focus);
            return null;
          }
          break;
        case "get_HasFocus":
          if (Widget is Control)
            return Widget == focused;
          break;
        case "get_VisualControls":
          // A container shows its children: Eto loads them with it.
          if (Widget is Eto.Forms.Container children)
            return children.Controls;
          break;
        case "Lock":
          return LockBitmap();
        case "Unlock":
          return null;
      }

      if (name.StartsWith("set_", StringComparison.Ordinal) && args.Length == 1)
      {
        var key = name.Substring(4);
        values[key] = args[0];
        // A control's Size and its Width/Height are one value.
        if (key == "Size" && args[0] is Size size)
        {
          values["Width"] = size.Width;
          values["Height"] = size.Height;
        }
        else if ((key == "Width" || key == "Height") && args[0] is int && this is Control.IHandler)
          values["Size"] = new Size(Get<int>("Width"), Get<int>("Height"));
        // A window made visible is shown, as by Show; made invisible, it is hidden.
        else if (key == "Visible" && Widget is Window window && args[0] is bool visible)
        {
          if (visible) { LoadChildren(window); HeadlessWindows.Add(window); } else HeadlessWindows.Remove(window);
        }
        return null;
      }
      if (name.StartsWith("get_", StringComparison.Ordinal) && args.Length == 0)
      {
        var key = name.Substring(4);
        if (values.TryGetValue(key, out var value))
          return value;
        value = PropertyDefault(key, method.ReturnType);
        values[key] = value;
        return value;
      }
      return DefaultOf(method.ReturnType);
    }

    // Defaults of a property never set: Visible/Enabled are on (a window is visible only once
    // shown), a container loads its children with it, a font measures from its size.
    object PropertyDefault(string key, Type type)
    {
      if (type == typeof(bool) && (key == "Visible" || key == "Enabled" || key == "RecurseToChildren"))
        return key != "Visible" || !(this is Window.IHandler);
      if (type == typeof(float))
      {
        switch (key)
        {
          case "LogicalPixelSize":
          case "Scale":
          case "RealScale":
          case "PointsPerPixel":
            return 1f;
        }
        if (this is Font.IHandler)
        {
          var size = FontSize;
          switch (key)
          {
            case "Size": return size;
            case "LineHeight": return size * 1.2f;
            case "Ascent":
            case "Baseline": return size * 0.8f;
            case "Descent": return size * 0.2f;
            case "XHeight": return size * 0.5f;
          }
        }
      }
      return DefaultOf(type);
    }

    // Zero, false, empty string, empty collection; an Eto interface gets a proxy of its own.
    static object DefaultOf(Type type)
    {
      if (type == typeof(void))
        return null;
      if (type.IsValueType)
        return Activator.CreateInstance(type);
      if (type == typeof(string))
        return "";
      if (type.IsArray)
        return Array.CreateInstance(type.GetElementType(), 0);
      if (type.IsInterface && type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type))
      {
        var list = typeof(List<>).MakeGenericType(type.GetGenericArguments()[0]);
        if (type.IsAssignableFrom(list))
          return Activator.CreateInstance(list);
      }
      if (type.IsInterface && type.Assembly == typeof(Widget).Assembly && !type.IsGenericType)
        return Create(type);
      if (type == typeof(Task))
        return Task.FromResult(0);
      return null;
    }

    // Bitmap and font constructors: keep the size (and for files, read the image's size).
    void CreateValues(object[] args)
    {
      if (this is Bitmap.IHandler)
      {
        if (args.Length >= 2 && args[0] is int w && args[1] is int h)
          values["Size"] = new Size(w, h);
        else if (args.Length == 4 && args[1] is int iw && args[2] is int ih)
          values["Size"] = new Size(iw, ih);
        else if (args.Length == 1 && args[0] is string path)
          using (var image = System.Drawing.Image.FromFile(path))
            values["Size"] = new Size(image.Width, image.Height);
        else if (args.Length == 1 && args[0] is System.IO.Stream stream)
          using (var image = System.Drawing.Image.FromStream(stream))
            values["Size"] = new Size(image.Width, image.Height);
      }
      else if (this is Icon.IHandler && args.Length == 1 && args[0] is IEnumerable<IconFrame> frames)
      {
        var list = new List<IconFrame>(frames);
        values["Frames"] = list;
        values["Size"] = list.Count > 0 ? list[0].Size : new Size(0, 0);
      }
      else if (this is Font.IHandler)
      {
        foreach (var arg in args)
        {
          if (arg is float size)
            values["Size"] = size;
          else if (arg is FontFamily family)
            values["Family"] = family;
          else if (arg is FontTypeface typeface)
            values["Typeface"] = typeface;
          else if (arg is FontStyle style)
            values["FontStyle"] = style;
          else if (arg is FontDecoration decoration)
            values["FontDecoration"] = decoration;
        }
      }
    }

    // An icon frame's control object is its bitmap.
    static Bitmap FrameBitmap(object source)
    {
      if (source is Bitmap bitmap)
        return bitmap;
      if (source is Func<System.IO.Stream> open)
        source = open();
      return new Bitmap((System.IO.Stream)source);
    }

    object CloneHandler()
    {
      var copy = (HeadlessHandler)Create(HandlerType);
      foreach (var pair in values)
        copy.values[pair.Key] = pair.Value;
      return copy;
    }

    float FontSize => values.TryGetValue("Size", out var s) && s is float f ? f : 12f;

    // A rough text size: 0.6 of the font size per character, 1.2 of it per line.
    static SizeF Measure(Font font, string text)
    {
      var size = font != null ? font.Size : 12f;
      if (string.IsNullOrEmpty(text))
        return new SizeF(0, size * 1.2f);
      var lines = text.Split('\n');
      var longest = 0;
      foreach (var line in lines)
        longest = Math.Max(longest, line.Length);
      return new SizeF(longest * size * 0.6f, lines.Length * size * 1.2f);
    }

    // Pixels of a bitmap live in one 32-bit buffer per bitmap, kept while the bitmap lives.
    BitmapData LockBitmap()
    {
      var image = Widget as Image;
      var size = values.TryGetValue("Size", out var s) ? (Size)s : new Size(0, 0);
      var bytes = Math.Max(4, size.Width * size.Height * 4);
      if (pixels == IntPtr.Zero || pixelBytes != bytes)
      {
        if (pixels != IntPtr.Zero)
          Marshal.FreeHGlobal(pixels);
        pixels = Marshal.AllocHGlobal(bytes);
        pixelBytes = bytes;
        Marshal.Copy(new byte[bytes], 0, pixels, bytes);
      }
      return new HeadlessBitmapData(image, pixels, size.Width * 4);
    }

    static Screen PrimaryScreen
    {
      get
      {
        if (primaryScreen == null)
        {
          var handler = Create<Screen.IHandler>();
          var proxy = (HeadlessHandler)(object)handler;
          var bounds = new RectangleF(0, 0, 1920, 1080);
          proxy.values["Bounds"] = bounds;
          proxy.values["WorkingArea"] = bounds;
          proxy.values["BitsPerPixel"] = 32;
          proxy.values["IsPrimary"] = true;
          primaryScreen = new Screen(handler);
        }
        return primaryScreen;
      }
    }

    // Eto loads a window and its controls when it is shown (Show, ShowModal) and leaves the
    // LoadComplete that follows to the platform: a shown window's controls get it here (a control
    // building its content then, as the expander does, has it); a window made visible is loaded
    // whole.
    static void LoadChildren(Window window)
    {
      foreach (var step in window.Loaded ? new[] { "TriggerLoadComplete" } : new[] { "TriggerPreLoad", "TriggerLoad", "TriggerLoadComplete" })
        typeof(Control).GetMethod(step, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, new object[] { EventArgs.Empty });
    }

    // The control that has the keyboard focus; none while the main window has it.
    static Control focused;

    /// <summary>Moves the keyboard focus to a control (null: the main window), which raises the
    /// LostFocus of the one that had it and the GotFocus of the new one.</summary>
    internal static void SetFocus(Control control)
    {
      var old = focused;
      if (old == control)
        return;
      focused = control;
      if (old != null && !old.IsDisposed)
        ControlCallback(old)?.OnLostFocus(old, EventArgs.Empty);
      if (control != null)
        ControlCallback(control)?.OnGotFocus(control, EventArgs.Empty);
    }

    /// <summary>A key pressed goes to the control that has the focus in a shown window, as its
    /// KeyDown and KeyUp (a text box being edited takes Enter and Tab).</summary>
    internal static void PressKey(string name)
    {
      var lower = name.ToLowerInvariant();
      name = lower == "esc" ? "Escape" : lower == "return" ? "Enter" : name;
      if (!Enum.TryParse(name, true, out Keys key))
        return;
      foreach (var type in new[] { KeyEventType.KeyDown, KeyEventType.KeyUp })
      {
        var control = focused;
        if (control == null || control.IsDisposed || !HeadlessWindows.Shown.Contains(control.ParentWindow))
          return;
        var e = new KeyEventArgs(key, type);
        if (type == KeyEventType.KeyDown)
          ControlCallback(control)?.OnKeyDown(control, e);
        else
          ControlCallback(control)?.OnKeyUp(control, e);
      }
    }

    static Control.ICallback ControlCallback(Control control)
    {
      return ((Eto.ICallbackSource)control).Callback as Control.ICallback;
    }

    bool closingNow;

    void CloseWindow(Window window)
    {
      // A Close asked for by a Closing handler of the same window is the close already running.
      if (closed || closingNow)
        return;
      var callback = ((Eto.ICallbackSource)window).Callback as Window.ICallback;
      var closing = new CancelEventArgs();
      closingNow = true;
      try { callback?.OnClosing(window, closing); }
      finally { closingNow = false; }
      if (closing.Cancel)
        return;
      closed = true;
      values["Visible"] = false;
      HeadlessWindows.Remove(window);
      callback?.OnClosed(window, EventArgs.Empty);
    }

    // A modal dialog goes on running the host script until it is closed.
    void ShowModal(Window dialog)
    {
      closed = false;
      values["Visible"] = true;
      LoadChildren(dialog);
      HeadlessWindows.Add(dialog);
      ControlCallback(dialog)?.OnShown(dialog, EventArgs.Empty);
      Rhino.HostScript.RunUntil(() => closed);
      values["Visible"] = false;
      HeadlessWindows.Remove(dialog);
    }

    // Eto's file and folder dialogs take the next script word as the path.
    DialogResult FileDialogAnswer()
    {
      if (!(this is FileDialog.IHandler) && !(this is SelectFolderDialog.IHandler))
        return DialogResult.Cancel;
      var path = Rhino.HostScript.NextWord();
      if (path == null)
        return DialogResult.Cancel;
      if (this is SelectFolderDialog.IHandler)
        values["Directory"] = path;
      else
      {
        values["FileName"] = path;
        values["Filenames"] = new[] { path };
      }
      return DialogResult.Ok;
    }

    // BitmapData over the headless pixel buffer: 32 bits per pixel, stored as B,G,R,A bytes.
    class HeadlessBitmapData : BitmapData
    {
      public HeadlessBitmapData(Image image, IntPtr data, int scanWidth)
        : base(image, data, scanWidth, 32, null, false)
      {
      }

      public override int TranslateArgbToData(int argb) => argb;

      public override int TranslateDataToArgb(int bitmapData) => bitmapData;

      public override Color GetPixel(int x, int y)
      {
        return Color.FromArgb(Marshal.ReadInt32(Data, y * ScanWidth + x * 4));
      }

      public override void SetPixel(int x, int y, Color color)
      {
        Marshal.WriteInt32(Data, y * ScanWidth + x * 4, color.ToArgb());
      }
    }
  }
}
