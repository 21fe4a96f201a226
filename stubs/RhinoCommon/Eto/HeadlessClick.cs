// Stand-in for the user's hand on Eto controls (`@click TEXT`, `@clickat`/`@rclickat NAME x,y`,
// `@dragto NAME x,y X,Y,Z`, `@type NAME TEXT` of the host script): finds a shown control (or an item of the open context
// menu) by its Text or ToolTip and raises its mouse, click and text events through Eto's public
// callbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.UI
{
  public static class HeadlessClick
  {
    static readonly List<Control> roots = new List<Control>();

    public static void AddRoot(Control control)
    {
      if (control != null && !roots.Contains(control))
        roots.Add(control);
    }

    public static void RemoveRoot(Control control)
    {
      roots.Remove(control);
    }

    // The context menu shown last (ContextMenu.Show), until one of its items is clicked.
    internal static ContextMenu OpenMenu;

    public static bool Click(string text)
    {
      var item = OpenMenu == null ? null : FindItem(OpenMenu.Items, text);
      if (item != null)
      {
        OpenMenu = null;
        item.PerformClick();
        return true;
      }
      var seen = new HashSet<Control>();
      foreach (var root in HeadlessWindows.Shown.Cast<Control>().Concat(roots).ToList())
      {
        var control = Find(root, seen, c => Called(c, text));
        if (control != null)
        {
          Press(control);
          return true;
        }
      }
      return false;
    }

    /// <summary>A click at a point of the shown control called name (its Text, ToolTip or class name).</summary>
    public static bool ClickAt(string name, PointF point, bool right, bool twice = false)
    {
      var control = FindShown(c => Called(c, name) || c.GetType().Name == name);
      if (control == null)
        return false;
      var callback = (Control.ICallback)((Eto.ICallbackSource)control).Callback;
      var button = right ? MouseButtons.Alternate : MouseButtons.Primary;
      callback.OnMouseDown(control, new MouseEventArgs(button, Keys.None, point));
      callback.OnMouseUp(control, new MouseEventArgs(button, Keys.None, point));
      if (twice)
        callback.OnMouseDoubleClick(control, new MouseEventArgs(button, Keys.None, point));
      return true;
    }

    /// <summary>A drag from a point of the shown control called name (as for ClickAt) to a screen
    /// point: the press, the system cursor moved there, a move well past any drag threshold, the release.</summary>
    public static bool DragTo(string name, PointF point, System.Drawing.Point screen)
    {
      var control = FindShown(c => Called(c, name) || c.GetType().Name == name);
      if (control == null)
        return false;
      var callback = (Control.ICallback)((Eto.ICallbackSource)control).Callback;
      callback.OnMouseDown(control, new MouseEventArgs(MouseButtons.Primary, Keys.None, point));
      System.Windows.Forms.Cursor.Position = screen;
      var away = new PointF(point.X + 100, point.Y + 100);
      callback.OnMouseMove(control, new MouseEventArgs(MouseButtons.Primary, Keys.None, away));
      callback.OnMouseUp(control, new MouseEventArgs(MouseButtons.Primary, Keys.None, away));
      return true;
    }

    /// <summary>Types text into the shown text box called name (its Text, placeholder or ToolTip),
    /// in the window shown last first.</summary>
    public static bool Type(string name, string text)
    {
      var box = (TextControl)FindShown(c => (c is TextBox || c is TextArea) && (Called(c, name) || (c is TextBox b && b.PlaceholderText == name)));
      if (box == null)
        return false;
      box.Text = text;
      ((TextControl.ICallback)((Eto.ICallbackSource)box).Callback).OnTextChanged(box, EventArgs.Empty);
      return true;
    }

    static Control FindShown(Func<Control, bool> match)
    {
      var seen = new HashSet<Control>();
      foreach (var root in HeadlessWindows.Shown.Reverse().Cast<Control>().Concat(roots).ToList())
      {
        var control = Find(root, seen, match);
        if (control != null)
          return control;
      }
      return null;
    }

    static MenuItem FindItem(IEnumerable<MenuItem> items, string text)
    {
      foreach (var item in items)
      {
        if (item.Text == text)
          return item;
        var found = item is ButtonMenuItem b ? FindItem(b.Items, text) : null;
        if (found != null)
          return found;
      }
      return null;
    }

    // Its Text, or a ToolTip it has (an empty name is only a Text: every control's ToolTip starts empty).
    static bool Called(Control control, string text) => TextOf(control) == text || (text != "" && (control.ToolTip == text || TooltipTextOf(control) == text));

    static Control Find(Control control, HashSet<Control> seen, Func<Control, bool> match)
    {
      if (control == null || control.IsDisposed || !seen.Add(control) || !control.Visible)
        return null;
      if (match(control))
        return control;
      foreach (var child in Children(control))
      {
        var found = Find(child, seen, match);
        if (found != null)
          return found;
      }
      return null;
    }

    // A custom control's own tooltip (a TooltipText property it shows itself), if it has one.
    static string TooltipTextOf(Control control)
    {
      var property = control.GetType().GetProperty("TooltipText", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
      return property != null && property.PropertyType == typeof(string) ? (string)property.GetValue(control) : null;
    }

    // The control's own Text property (Eto's or a custom control's), if it has one.
    static string TextOf(Control control)
    {
      for (var type = control.GetType(); type != null; type = type.BaseType)
      {
        var property = type.GetProperty("Text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
        if (property != null && property.PropertyType == typeof(string) && property.GetIndexParameters().Length == 0 && property.CanRead)
          return (string)property.GetValue(control);
      }
      return null;
    }

    // Eto's logical children and the controls it shows for them.
    static IEnumerable<Control> Children(Control control)
    {
      // A dynamic layout builds its table when first loaded; a headless one is built here.
      if (control is DynamicLayout dynamic && !dynamic.IsCreated)
        dynamic.Create();
      if (control is Panel panel && panel.Content != null)
        yield return panel.Content;
      if (control is TableLayout table)
        foreach (var row in table.Rows)
          foreach (var cell in row.Cells)
            if (cell.Control != null)
              yield return cell.Control;
      if (control is StackLayout stack)
        foreach (var item in stack.Items)
          if (item.Control != null)
            yield return item.Control;
      if (control is Container container)
      {
        foreach (var child in container.Controls)
          yield return child;
        foreach (var child in container.VisualControls)
          yield return child;
      }
    }

    // Mouse down and up go to the control and, while no one handles them, on to its parents
    // (as a click on a child reaches the control holding it); then the control's own click.
    static void Press(Control control)
    {
      Raise(control, (callback, c, e) => callback.OnMouseDown(c, e));
      Raise(control, (callback, c, e) => callback.OnMouseUp(c, e));
      if (control is Button button)
        ((Button.ICallback)((Eto.ICallbackSource)button).Callback).OnClick(button, EventArgs.Empty);
      else if (control is CheckBox checkBox)
      {
        checkBox.Checked = !(checkBox.Checked ?? false);
        ((CheckBox.ICallback)((Eto.ICallbackSource)checkBox).Callback).OnCheckedChanged(checkBox, EventArgs.Empty);
      }
    }

    static void Raise(Control control, Action<Control.ICallback, Control, MouseEventArgs> raise)
    {
      for (var c = control; c != null; c = c.Parent)
      {
        var e = new MouseEventArgs(MouseButtons.Primary, Keys.None, new PointF(c.Width / 2f, c.Height / 2f));
        raise((Control.ICallback)((Eto.ICallbackSource)c).Callback, c, e);
        if (e.Handled)
          return;
      }
    }
  }
}
