// Stand-in for Rhino's SDK: the command line's getters. Each Get takes the next script word:
// an option's name picks it, Name=value sets its value, Enter accepts, Esc cancels, Undo undoes;
// the kinds take points, numbers, objects or strings. '@' words are the user's hands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Input
{
  public enum GetResult
  {
    NoResult = 0,
    Cancel = 1,
    Nothing = 2,
    Option = 3,
    Number = 4,
    Color = 5,
    Undo = 6,
    Miss = 7,
    Point = 8,
    Point2d = 9,
    Line2d = 10,
    Rectangle2d = 11,
    Object = 12,
    String = 13,
  }
}

namespace Rhino.Input.Custom
{
  public class CommandLineOption
  {
    internal enum Kind { Plain, Double, Integer, Toggle, List }

    internal Kind kind;
    internal OptionDouble doubleOption;
    internal OptionInteger integerOption;
    internal OptionToggle toggleOption;
    internal string[] listValues;

    internal CommandLineOption() { }

    public int Index { get; internal set; }

    public string EnglishName { get; internal set; }

    public int CurrentListOptionIndex { get; internal set; }

    /// <summary>Sets the option from the text after '='; false when the text does not fit.</summary>
    internal bool SetValue(string text)
    {
      switch (kind)
      {
        case Kind.Double:
          if (!HostScript.TryParseNumber(text, out var d)) return false;
          doubleOption.CurrentValue = d;
          return true;
        case Kind.Integer:
          if (!HostScript.TryParseNumber(text, out var i)) return false;
          integerOption.CurrentValue = (int)Math.Round(i);
          return true;
        case Kind.Toggle:
          if (string.Equals(text, toggleOption.onValue, StringComparison.OrdinalIgnoreCase) || HostScript.IsWord(text, "true") || text == "1") toggleOption.CurrentValue = true;
          else if (string.Equals(text, toggleOption.offValue, StringComparison.OrdinalIgnoreCase) || HostScript.IsWord(text, "false") || text == "0") toggleOption.CurrentValue = false;
          else return false;
          return true;
        case Kind.List:
          int at = Array.FindIndex(listValues, v => string.Equals(v, text, StringComparison.OrdinalIgnoreCase));
          if (at < 0 && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 0 && n < listValues.Length) at = n;
          if (at < 0) return false;
          CurrentListOptionIndex = at;
          return true;
        default:
          return false;
      }
    }

    /// <summary>Picking the option by its name alone: a toggle flips, a list steps on.</summary>
    internal void Pick()
    {
      if (kind == Kind.Toggle) toggleOption.CurrentValue = !toggleOption.CurrentValue;
      else if (kind == Kind.List && listValues.Length > 0) CurrentListOptionIndex = (CurrentListOptionIndex + 1) % listValues.Length;
    }
  }

  public class OptionDouble : IDisposable
  {
    readonly double? lower, upper;
    double value;

    public OptionDouble(double initialValue) { value = initialValue; }

    public OptionDouble(double initialValue, bool setLowerLimit, double limit)
    {
      if (setLowerLimit) lower = limit; else upper = limit;
      CurrentValue = initialValue;
    }

    public OptionDouble(double initialValue, double lowerLimit, double upperLimit)
    {
      lower = lowerLimit;
      upper = upperLimit;
      CurrentValue = initialValue;
    }

    public double CurrentValue
    {
      get => value;
      set
      {
        var v = value;
        if (lower.HasValue && v < lower.Value) v = lower.Value;
        if (upper.HasValue && v > upper.Value) v = upper.Value;
        this.value = v;
      }
    }

    public void Dispose() { }
  }

  public class OptionInteger
  {
    readonly int? lower, upper;
    int value;

    public OptionInteger(int initialValue) { value = initialValue; }

    public OptionInteger(int initialValue, int lowerLimit, int upperLimit)
    {
      lower = lowerLimit;
      upper = upperLimit;
      CurrentValue = initialValue;
    }

    public int CurrentValue
    {
      get => value;
      set
      {
        var v = value;
        if (lower.HasValue && v < lower.Value) v = lower.Value;
        if (upper.HasValue && v > upper.Value) v = upper.Value;
        this.value = v;
      }
    }
  }

  public class OptionToggle : IDisposable
  {
    internal readonly string offValue, onValue;

    public OptionToggle(bool initialValue, string offValue, string onValue)
    {
      CurrentValue = initialValue;
      this.offValue = offValue;
      this.onValue = onValue;
    }

    public bool CurrentValue { get; set; }

    public void Dispose() { }
  }

  /// <summary>What every getter shares: prompt, options, the answer and the reading of words.</summary>
  public abstract class GetBaseClass : IDisposable
  {
    readonly List<CommandLineOption> options = new List<CommandLineOption>();
    internal bool acceptNothing, acceptNumber, acceptUndo;
    internal double? defaultNumber;
    internal GetResult result = GetResult.NoResult;
    internal double number = double.NaN;
    internal Point3d point = Point3d.Unset;
    internal CommandLineOption option;

    internal GetBaseClass() { }

    internal string Prompt { get; private set; } = "";

    public void SetCommandPrompt(string prompt) => Prompt = prompt ?? "";

    public void AcceptNothing(bool enable) => acceptNothing = enable;

    /// <summary>
    /// acceptZero is ignored in this stub, so a parsed zero counts as a number whenever enable is
    /// true; RhinoCommon uses it to decide whether zero is accepted.
    /// </summary>
    public void AcceptNumber(bool enable, bool acceptZero) => acceptNumber = enable;

    public void AcceptUndo(bool enable) => acceptUndo = enable;

    /// <summary>
    /// An empty body in this stub, so the setting is dropped; in RhinoCommon it decides whether
    /// transparent commands may run while the getter waits.
    /// </summary>
    public void EnableTransparentCommands(bool enabled) { }

    public void SetDefaultNumber(double defaultNumber) => this.defaultNumber = defaultNumber;

    public void SetDefaultInteger(int defaultValue) => defaultNumber = defaultValue;

    CommandLineOption NewOption(string name, CommandLineOption.Kind kind)
    {
      var o = new CommandLineOption { EnglishName = name, kind = kind, Index = options.Count + 1 };
      options.Add(o);
      return o;
    }

    public int AddOption(string englishOption) => NewOption(englishOption, CommandLineOption.Kind.Plain).Index;

    public int AddOptionDouble(string englishName, ref OptionDouble numberValue)
    {
      var o = NewOption(englishName, CommandLineOption.Kind.Double);
      o.doubleOption = numberValue;
      return o.Index;
    }

    public int AddOptionInteger(string englishName, ref OptionInteger intValue)
    {
      var o = NewOption(englishName, CommandLineOption.Kind.Integer);
      o.integerOption = intValue;
      return o.Index;
    }

    public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
    {
      var o = NewOption(englishName, CommandLineOption.Kind.Toggle);
      o.toggleOption = toggleValue;
      return o.Index;
    }

    public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
    {
      var o = NewOption(englishOptionName, CommandLineOption.Kind.List);
      o.listValues = listValues?.ToArray() ?? new string[0];
      o.CurrentListOptionIndex = listCurrentIndex;
      return o.Index;
    }

    public void ClearCommandOptions() => options.Clear();

    public Commands.Result CommandResult()
    {
      switch (result)
      {
        case GetResult.Cancel: return Commands.Result.Cancel;
        case GetResult.Nothing: return Commands.Result.Nothing;
        default: return Commands.Result.Success;
      }
    }

    public double Number() => number;

    public CommandLineOption Option() => option;

    public int OptionIndex() => option?.Index ?? -1;

    public Point3d Point() => point;

    /// <summary>
    /// An empty body in this stub; RhinoCommon frees the native getter here.
    /// </summary>
    public void Dispose() { }

    /// <summary>A word for this kind of getter (a point, a number, objects ...): true when it answers.</summary>
    internal virtual bool TakeWord(string word, out GetResult answer)
    {
      answer = GetResult.NoResult;
      return false;
    }

    /// <summary>A mouse word for this getter: true when it answers.</summary>
    internal virtual bool TakeHand(string word, out GetResult answer) => HandAnswer(HostScript.Hand(word, null), out answer);

    /// <summary>Escape cancels, Enter accepts; a picked point is the point.</summary>
    internal bool HandAnswer(HandResult hand, out GetResult answer)
    {
      switch (hand)
      {
        case HandResult.Picked: answer = GetResult.Point; return true;
        case HandResult.Escape: answer = GetResult.Cancel; return true;
        case HandResult.Enter: answer = OnEnter(); return true;
        default: answer = GetResult.NoResult; return false;
      }
    }

    /// <summary>What Enter answers.</summary>
    internal virtual GetResult OnEnter()
    {
      if (defaultNumber.HasValue && (this is GetNumber || this is GetInteger))
      {
        number = defaultNumber.Value;
        return GetResult.Number;
      }
      return acceptNothing ? GetResult.Nothing : GetResult.Cancel;
    }

    /// <summary>Reads script words until one answers this getter.</summary>
    internal GetResult Read()
    {
      option = null;
      while (true)
      {
        var word = HostScript.NextWord();
        // With no script words left, the getter answers Cancel in this stub, where RhinoCommon
        // would wait for the user's input.
        if (word == null) return result = GetResult.Cancel;
        if (word.Length == 0) continue;
        if (word[0] == '@')
        {
          if (TakeHand(word, out var handAnswer)) return result = handAnswer;
          continue;
        }
        if (HostScript.IsWord(word, "Esc") || HostScript.IsWord(word, "Escape")) return result = GetResult.Cancel;
        if (HostScript.IsWord(word, "Enter")) return result = OnEnter();
        if (HostScript.IsWord(word, "Undo"))
        {
          if (acceptUndo) return result = GetResult.Undo;
          RhinoDoc.ActiveDoc.Undo();
          continue;
        }
        if (TakeOption(word)) return result = GetResult.Option;
        if (TakeWord(word, out var answer)) return result = answer;
        if (acceptNumber && HostScript.TryParseNumber(word, out var n))
        {
          number = n;
          return result = GetResult.Number;
        }
        RhinoApp.WriteLine("Unknown input \"" + word + "\" at: " + Prompt);
      }
    }

    bool TakeOption(string word)
    {
      string name = word.TrimStart('_'), value = null;
      int eq = name.IndexOf('=');
      if (eq > 0) { value = name.Substring(eq + 1); name = name.Substring(0, eq); }
      var o = options.FirstOrDefault(x => string.Equals(x.EnglishName, name, StringComparison.OrdinalIgnoreCase));
      if (o == null) return false;
      if (value == null) o.Pick();
      else if (!o.SetValue(value))
      {
        RhinoApp.WriteLine("Not a value for " + o.EnglishName + ": " + value);
        return false;
      }
      option = o;
      return true;
    }
  }

  public class GetOption : GetBaseClass
  {
    public GetOption() { }

    public GetResult Get() => Read();
  }

  public class GetNumber : GetBaseClass
  {
    double? lower;
    bool strictlyGreater;

    public GetNumber() { }

    public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan)
    {
      lower = lowerLimit;
      strictlyGreater = strictlyGreaterThan;
    }

    public GetResult Get() => Read();

    internal override bool TakeWord(string word, out GetResult answer)
    {
      answer = GetResult.NoResult;
      if (!HostScript.TryParseNumber(word, out var n)) return false;
      if (lower.HasValue && (n < lower.Value || (strictlyGreater && n == lower.Value)))
      {
        RhinoApp.WriteLine("The number must be " + (strictlyGreater ? "more than " : "at least ") + lower.Value.ToString(CultureInfo.InvariantCulture));
        return false;
      }
      number = n;
      answer = GetResult.Number;
      return true;
    }
  }

  public class GetInteger : GetBaseClass
  {
    int? lower, upper;
    bool strictLower, strictUpper;

    public GetInteger() { }

    public void SetLowerLimit(int lowerLimit, bool strictlyGreaterThan) { lower = lowerLimit; strictLower = strictlyGreaterThan; }

    public void SetUpperLimit(int upperLimit, bool strictlyLessThan) { upper = upperLimit; strictUpper = strictlyLessThan; }

    public GetResult Get() => Read();

    public new int Number() => (int)Math.Round(number);

    internal override bool TakeWord(string word, out GetResult answer)
    {
      answer = GetResult.NoResult;
      if (!int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return false;
      if ((lower.HasValue && (n < lower.Value || (strictLower && n == lower.Value)))
        || (upper.HasValue && (n > upper.Value || (strictUpper && n == upper.Value))))
      {
        RhinoApp.WriteLine("The number is out of range: " + n);
        return false;
      }
      number = n;
      answer = GetResult.Number;
      return true;
    }
  }

  public class GetString : GetBaseClass
  {
    public GetString() { }

    public GetResult Get() => Read();

    internal string StringResult { get; private set; }

    internal override bool TakeWord(string word, out GetResult answer)
    {
      StringResult = word;
      answer = GetResult.String;
      return true;
    }
  }

  public enum PickMode
  {
    Wireframe = 1,
    Shaded = 2,
  }

  public enum PickStyle
  {
    None = 0,
    PointPick = 1,
    WindowPick = 2,
    CrossingPick = 3,
  }

  /// <summary>Where a pick looks: a view and the line through the picked screen point.</summary>
  public class PickContext : IDisposable
  {
    public PickContext() { }

    public Display.RhinoView View { get; set; }

    public PickStyle PickStyle { get; set; }

    public PickMode PickMode { get; set; }

    public Line PickLine { get; set; }

    internal Transform PickTransform { get; private set; } = Transform.Identity;

    public void SetPickTransform(Transform transform) => PickTransform = transform;

    /// <summary>
    /// Does nothing in this stub, unlike RhinoCommon, which sets the pick clipping planes from the
    /// view.
    /// </summary>
    public void UpdateClippingPlanes() { }

    public void Dispose() { }
  }
}

namespace Rhino.Input
{
  public static class RhinoGet
  {
    public static Commands.Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber)
    {
      return GetNumber(prompt, acceptNothing, ref outputNumber, double.MinValue, double.MaxValue);
    }

    public static Commands.Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber, double lowerLimit, double upperLimit)
    {
      var g = new Custom.GetNumber();
      g.SetCommandPrompt(prompt);
      g.AcceptNothing(acceptNothing);
      g.SetDefaultNumber(outputNumber);
      while (true)
      {
        var r = g.Get();
        if (r == GetResult.Number)
        {
          var n = g.Number();
          if (n < lowerLimit || n > upperLimit) { RhinoApp.WriteLine("The number is out of range."); continue; }
          outputNumber = n;
          return Commands.Result.Success;
        }
        return r == GetResult.Nothing ? Commands.Result.Nothing : Commands.Result.Cancel;
      }
    }

    public static Commands.Result GetOneObject(string prompt, bool acceptNothing, DocObjects.ObjectType filter, out DocObjects.ObjRef rhObject)
    {
      rhObject = null;
      var g = new Custom.GetObject();
      g.SetCommandPrompt(prompt);
      g.AcceptNothing(acceptNothing);
      g.GeometryFilter = filter;
      var r = g.Get();
      if (r == GetResult.Object)
      {
        rhObject = g.Object(0);
        return Commands.Result.Success;
      }
      return r == GetResult.Nothing ? Commands.Result.Nothing : Commands.Result.Cancel;
    }
  }
}
