// Stand-in for Rhino's command line: the host script. A script is words separated by white
// space (double quotes keep spaces). When no command runs a word names a command; while one
// runs, each Get* takes the next word. Words beginning with '@' are the user's hands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rhino.Geometry;

namespace Rhino
{
  /// <summary>What a hand word did for the running getter.</summary>
  internal enum HandResult { None, Picked, Escape, Enter }

  internal static class HostScript
  {
    // One source per RunScript call; a nested RunScript reads its own words first.
    sealed class Source
    {
      public readonly Queue<string> Words;
      public Source(IEnumerable<string> words) { Words = new Queue<string>(words); }
    }

    static readonly List<Source> sources = new List<Source>();
    static bool idleRunning;

    /// <summary>Splits a script into words: white space separates, double quotes keep spaces.</summary>
    public static List<string> Split(string script)
    {
      var words = new List<string>();
      if (script == null) return words;
      var current = new StringBuilder();
      bool quoted = false, any = false;
      foreach (char c in script)
      {
        if (c == '"') { quoted = !quoted; any = true; continue; }
        if (!quoted && char.IsWhiteSpace(c))
        {
          if (any) words.Add(current.ToString());
          current.Clear();
          any = false;
          continue;
        }
        current.Append(c);
        any = true;
      }
      if (any) words.Add(current.ToString());
      return words;
    }

    /// <summary>Takes the next script word, null when none is left.</summary>
    public static string NextWord()
    {
      RaiseIdle();
      for (int i = sources.Count - 1; i >= 0; i--)
      {
        if (sources[i].Words.Count > 0)
          return sources[i].Words.Dequeue();
      }
      return null;
    }

    /// <summary>Puts words in front of the ones still waiting (keystrokes sent by the plug-in).</summary>
    public static void PushFront(IEnumerable<string> words)
    {
      var source = new Source(words);
      if (sources.Count == 0) { sources.Add(source); return; }
      var top = sources[sources.Count - 1];
      foreach (var w in top.Words) source.Words.Enqueue(w);
      sources[sources.Count - 1] = source;
    }

    /// <summary>Runs a whole script: its words name commands, which take the words after them.</summary>
    public static bool Run(string script)
    {
      var source = new Source(Split(script));
      sources.Add(source);
      try
      {
        while (true)
        {
          RaiseIdle();
          if (source.Words.Count == 0) break;
          RunWord(source.Words.Dequeue());
        }
      }
      finally
      {
        sources.Remove(source);
      }
      RaiseIdle();
      return true;
    }

    /// <summary>Goes on running script words until done() is true or the script ends.</summary>
    public static void RunUntil(Func<bool> done)
    {
      while (!done())
      {
        var word = NextWord();
        if (word == null) return;
        RunWord(word);
      }
    }

    /// <summary>A word read when no Get* waits for it: a command name, Undo, or a hand.</summary>
    static void RunWord(string word)
    {
      if (string.IsNullOrEmpty(word)) return;
      if (word[0] == '@') { Hand(word, null); return; }
      if (IsWord(word, "Enter") || IsWord(word, "Esc")) return;
      if (IsWord(word, "Undo")) { RhinoDoc.ActiveDoc.Undo(); return; }
      if (IsWord(word, "Redo")) return;
      Commands.Command.RunByName(word);
    }

    /// <summary>True when the word is that keyword ('_' prefixes ignored).</summary>
    internal static bool IsWord(string word, string name)
    {
      return word != null && string.Equals(word.TrimStart('_'), name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A command name without its '_' and '-' prefixes.</summary>
    internal static string CommandName(string word)
    {
      return word.TrimStart('_', '-', '!', ' ');
    }

    /// <summary>
    /// The user's hands: @down/@move/@up x,y,z (a click with no command running selects the
    /// object under the point, or deselects all), @key NAME (to the focused control too),
    /// @click TEXT (an expander by its title too), @close TITLE,
    /// @clickat/@rclickat/@dclickat NAME x,y, @dragto NAME x,y X,Y,Z (a drag from a control to
    /// a world point of the active view), @type NAME TEXT. The argument is the next
    /// word. The running GetPoint, if any, gets the mouse too; the answer says when it picked,
    /// or that Escape or Enter was pressed (which end a running getter).
    /// </summary>
    internal static HandResult Hand(string word, Input.Custom.GetPoint getPoint)
    {
      string what = word.Substring(1).ToLowerInvariant();
      string arg = NextWord();
      if (arg == null) return HandResult.None;
      switch (what)
      {
        case "down":
        case "move":
        case "up":
          if (!TryParsePoint(arg, out var point))
          {
            RhinoApp.WriteLine("@" + what + ": not a point: " + arg);
            return HandResult.None;
          }
          return Mouse(what, point, getPoint);
        case "key":
          int key = RhinoApp.PressKey(arg);
          return key == 27 ? HandResult.Escape : key == 13 ? HandResult.Enter : HandResult.None;
        case "click":
          if (!UI.HeadlessClick.Click(arg))
            RhinoApp.WriteLine("@click: nothing shown is called " + arg);
          return HandResult.None;
        case "clickat":
        case "rclickat":
        case "dclickat":
          // @clickat NAME x,y: a click at x,y (control coordinates) on the control named by its
          // Text, ToolTip or class name; @rclickat the same with the right button, @dclickat a
          // double click.
          var at = NextWord();
          if (!TryParsePoint(at, out var p) || !UI.HeadlessClick.ClickAt(arg, new Eto.Drawing.PointF((float)p.X, (float)p.Y), what == "rclickat", what == "dclickat"))
            RhinoApp.WriteLine("@" + what + ": nothing shown is called " + arg + " (or not a point: " + at + ")");
          return HandResult.None;
        case "dragto":
          // @dragto NAME x,y X,Y,Z: a press at x,y on the control named as for @clickat, the
          // system cursor moved to the world point X,Y,Z of the active view, then the release there.
          var from = NextWord();
          var to = NextWord();
          if (!TryParsePoint(from, out var f) || !TryParsePoint(to, out var world)
              || !UI.HeadlessClick.DragTo(arg, new Eto.Drawing.PointF((float)f.X, (float)f.Y), ToScreen(RhinoDoc.ActiveDoc.Views.ActiveView?.ActiveViewport, world)))
            RhinoApp.WriteLine("@dragto: nothing shown is called " + arg + " (or not points: " + from + " " + to + ")");
          return HandResult.None;
        case "type":
          // @type NAME TEXT: types TEXT into the text box named by its Text, placeholder or ToolTip.
          var text = NextWord() ?? "";
          if (!UI.HeadlessClick.Type(arg, text))
            RhinoApp.WriteLine("@type: no text box shown is called " + arg);
          return HandResult.None;
        case "close":
          // The close box of the shown window with that title.
          foreach (var window in System.Linq.Enumerable.Reverse(UI.HeadlessWindows.Shown))
            if (window.Title == arg) { window.Close(); return HandResult.None; }
          RhinoApp.WriteLine("@close: no window is called " + arg);
          return HandResult.None;
        default:
          RhinoApp.WriteLine("Unknown hand word: " + word);
          return HandResult.None;
      }
    }

    static HandResult Mouse(string what, Point3d world, Input.Custom.GetPoint getPoint)
    {
      var doc = RhinoDoc.ActiveDoc;
      var view = doc.Views.ActiveView;
      var viewport = view?.ActiveViewport;
      var screen = ToScreen(viewport, world);
      if (what == "down") mouseDown = true;
      var button = mouseDown ? UI.MouseButton.Left : UI.MouseButton.None;
      if (what == "down" || what == "up") button = UI.MouseButton.Left;
      var args = new UI.MouseCallbackEventArgs(view, screen, button);
      UI.MouseCallback.Raise(what, args);
      var result = HandResult.None;
      if (getPoint != null && !args.Cancel)
        result = getPoint.HostMouse(what, world, viewport, screen, mouseDown || what == "up");
      else if (getPoint == null && what == "down" && !args.Cancel && !Commands.Command.InCommand() && viewport != null)
        doc.Objects.ClickSelect(view, viewport, screen, world);
      if (what == "up") mouseDown = false;
      return result;
    }

    static bool mouseDown;

    // The screen pixel of a world point in the viewport (the origin without one).
    static System.Drawing.Point ToScreen(Display.RhinoViewport viewport, Point3d world)
    {
      if (viewport == null) return new System.Drawing.Point();
      var s = viewport.GetTransform(DocObjects.CoordinateSystem.World, DocObjects.CoordinateSystem.Screen) * world;
      return new System.Drawing.Point((int)Math.Round(s.X), (int)Math.Round(s.Y));
    }

    /// <summary>"x,y,z" or "x,y" as a point.</summary>
    internal static bool TryParsePoint(string word, out Point3d point)
    {
      point = new Point3d(0, 0, 0);
      if (word == null) return false;
      var parts = word.Split(',');
      if (parts.Length < 2 || parts.Length > 3) return false;
      var v = new double[3];
      for (int i = 0; i < parts.Length; i++)
      {
        if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
      }
      point = new Point3d(v[0], v[1], v[2]);
      return true;
    }

    internal static bool TryParseNumber(string word, out double value)
    {
      return double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    static void RaiseIdle()
    {
      if (idleRunning) return;
      idleRunning = true;
      try { RhinoApp.RaiseIdle(); }
      finally { idleRunning = false; }
    }
  }
}
