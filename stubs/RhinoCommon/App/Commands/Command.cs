// Stand-in for Rhino's SDK: commands. Each command of a loaded plug-in is registered by its
// EnglishName; the host script runs them by name, each inside its own undo record.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Commands
{
  public enum Result
  {
    Success = 0,
    Cancel = 1,
    Nothing = 2,
    Failure = 3,
    UnknownCommand = 4,
    CancelModelessDialog = 5,
    ExitRhino = 0x0FFFFFFF,
  }

  public enum RunMode
  {
    Interactive = 0,
    Scripted = 1,
  }

  [Flags]
  public enum Style
  {
    None = 0,
    Hidden = 1,
    ScriptRunner = 2,
    Transparent = 4,
    DoNotRepeat = 8,
    NotUndoable = 16,
  }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class CommandStyleAttribute : Attribute
  {
    public CommandStyleAttribute(Style styles) { Styles = styles; }

    public Style Styles { get; }
  }

  public class CommandEventArgs : EventArgs
  {
    internal CommandEventArgs(Command command, Result result)
    {
      CommandId = command.Id;
      CommandEnglishName = command.EnglishName;
      CommandResult = result;
    }

    public Guid CommandId { get; }

    public string CommandEnglishName { get; }

    public Result CommandResult { get; }
  }

  public class CustomUndoEventArgs : EventArgs
  {
    internal CustomUndoEventArgs(RhinoDoc doc, string description)
    {
      Document = doc;
      ActionDescription = description;
    }

    public RhinoDoc Document { get; }

    public string ActionDescription { get; }
  }

  public abstract class Command
  {
    static readonly Dictionary<string, Command> registered = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
    static readonly List<Command> running = new List<Command>();

    public static event EventHandler<CommandEventArgs> BeginCommand;
    public static event EventHandler<CommandEventArgs> EndCommand;

    protected Command() { }

    public abstract string EnglishName { get; }

    public virtual string LocalName => EnglishName;

    /// <summary>The command's id: its class's GUID. Mono gives Guid.Empty for a class without a
    /// GuidAttribute, so such a command gets one made from its class name, as unique.</summary>
    public virtual Guid Id => GetType().GUID != Guid.Empty ? GetType().GUID
      : new Guid(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(GetType().FullName)));

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    /// <summary>True while a command runs.</summary>
    public static bool InCommand() => running.Count > 0;

    public static Guid LookupCommandId(string name, bool searchForEnglishName)
    {
      return registered.TryGetValue(name ?? "", out var c) ? c.Id : Guid.Empty;
    }

    /// <summary>The innermost running command, null when none.</summary>
    internal static Command Running => running.Count == 0 ? null : running[running.Count - 1];

    internal static void Register(Command command)
    {
      if (command?.EnglishName == null) return;
      registered[command.EnglishName] = command;
    }

    internal static IEnumerable<Command> Registered => registered.Values;

    internal Style Styles
    {
      get
      {
        var a = (CommandStyleAttribute)Attribute.GetCustomAttribute(GetType(), typeof(CommandStyleAttribute));
        return a?.Styles ?? Style.None;
      }
    }

    /// <summary>A script word naming a command: runs it (Rhino's own or a plug-in's).</summary>
    internal static Result RunByName(string word)
    {
      string name = HostScript.CommandName(word);
      bool scripted = word.TrimStart('_').StartsWith("-", StringComparison.Ordinal);
      if (name.Length == 0) return Result.Nothing;
      if (!registered.TryGetValue(name, out var command))
        command = BuiltIn.Find(name);
      if (command == null)
      {
        RhinoApp.WriteLine("Unknown command: " + name);
        return Result.UnknownCommand;
      }
      return command.Run(scripted ? RunMode.Scripted : RunMode.Interactive);
    }

    internal Result Run(RunMode mode)
    {
      var doc = RhinoDoc.ActiveDoc;
      running.Add(this);
      BeginCommand?.Invoke(this, new CommandEventArgs(this, Result.Nothing));
      uint record = (Styles & Style.NotUndoable) == 0 ? doc.BeginUndoRecord(EnglishName) : 0;
      Result result;
      try
      {
        result = RunCommand(doc, mode);
      }
      catch (Exception e)
      {
        RhinoApp.WriteLine("Command " + EnglishName + " failed: " + e);
        result = Result.Failure;
      }
      finally
      {
        if (record != 0) doc.EndUndoRecord(record);
        running.Remove(this);
      }
      EndCommand?.Invoke(this, new CommandEventArgs(this, result));
      return result;
    }

    /// <summary>Makes and registers every Command subclass of an assembly.</summary>
    internal static int RegisterAll(System.Reflection.Assembly assembly)
    {
      int n = 0;
      Type[] types;
      try { types = assembly.GetTypes(); }
      catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
      foreach (var type in types)
      {
        if (type.IsAbstract || !typeof(Command).IsAssignableFrom(type)) continue;
        if (type.GetConstructor(Type.EmptyTypes) == null) continue;
        try
        {
          Register((Command)Activator.CreateInstance(type));
          n++;
        }
        catch (Exception e)
        {
          RhinoApp.WriteLine("Could not create command " + type.FullName + ": " + (e.InnerException ?? e).Message);
        }
      }
      return n;
    }
  }
}
