// Stand-in for Rhino itself: Rhino's own commands that the plug-in and the scripts run -
// Import, Save, Open, SetView, SetDisplayMode, RunPythonScript and Block.
using System;

namespace Rhino.Commands
{
  internal static class BuiltIn
  {
    public static Command Find(string name)
    {
      switch (name.ToLowerInvariant())
      {
        case "import": return new ImportCommand();
        case "save": case "saveas": return new SaveCommand();
        case "open": return new OpenCommand();
        case "setview": return new SetViewCommand();
        case "setdisplaymode": return new SetDisplayModeCommand();
        case "runpythonscript": return new RunPythonScriptCommand();
        case "block": return new BlockCommand();
        default: return null;
      }
    }

    /// <summary>The file name word of a command; null when the script gives none.</summary>
    internal static string FileWord(string what)
    {
      var word = HostScript.NextWord();
      if (word == null || HostScript.IsWord(word, "Esc") || HostScript.IsWord(word, "Enter"))
      {
        RhinoApp.WriteLine(what + ": no file name given.");
        return null;
      }
      return word;
    }

    [CommandStyle(Style.Hidden)]
    sealed class ImportCommand : Command
    {
      public override string EnglishName => "Import";

      protected override Result RunCommand(RhinoDoc doc, RunMode mode)
      {
        var path = FileWord("Import");
        if (path == null) return Result.Cancel;
        if (!doc.Import(path))
        {
          RhinoApp.WriteLine("Import: could not read " + path);
          return Result.Failure;
        }
        return Result.Success;
      }
    }

    [CommandStyle(Style.Hidden | Style.NotUndoable)]
    sealed class SaveCommand : Command
    {
      public override string EnglishName => "Save";

      protected override Result RunCommand(RhinoDoc doc, RunMode mode)
      {
        var path = FileWord("Save");
        if (path == null) return Result.Cancel;
        if (!doc.WriteFile(path, new FileIO.FileWriteOptions()))
        {
          RhinoApp.WriteLine("Save: could not write " + path);
          return Result.Failure;
        }
        doc.Path = path;
        RhinoApp.WriteLine("Saved " + path);
        return Result.Success;
      }
    }

    [CommandStyle(Style.Hidden | Style.NotUndoable)]
    sealed class OpenCommand : Command
    {
      public override string EnglishName => "Open";

      protected override Result RunCommand(RhinoDoc doc, RunMode mode)
      {
        var path = FileWord("Open");
        if (path == null) return Result.Cancel;
        if (!System.IO.File.Exists(path))
        {
          RhinoApp.WriteLine("Open: no file " + path);
          return Result.Failure;
        }
        if (!FileIO.HostFile.Open(path))
        {
          RhinoApp.WriteLine("Open: could not read " + path);
          return Result.Failure;
        }
        RhinoApp.WriteLine("Opened " + path);
        return Result.Success;
      }
    }

    /// <summary>
    /// `-_SetView _World _Front` (or `_Top`, `_Right`): the active view looks along that world
    /// axis at the same target. The host's construction plane is the world's, so `_CPlane` is
    /// the same as `_World`.
    /// </summary>
    [CommandStyle(Style.Hidden | Style.NotUndoable)]
    sealed class SetViewCommand : Command
    {
      public override string EnglishName => "SetView";

      protected override Result RunCommand(RhinoDoc doc, RunMode mode)
      {
        while (true)
        {
          var word = HostScript.NextWord();
          if (word == null || HostScript.IsWord(word, "Esc") || HostScript.IsWord(word, "Enter")) return Result.Cancel;
          var name = word.TrimStart('_');
          Geometry.Vector3d direction;
          switch (name.ToLowerInvariant())
          {
            case "world": case "cplane": continue;
            case "top": direction = new Geometry.Vector3d(0, 0, -1); break;
            case "front": direction = new Geometry.Vector3d(0, 1, 0); break;
            case "right": direction = new Geometry.Vector3d(-1, 0, 0); break;
            default:
              RhinoApp.WriteLine("SetView: no view " + name);
              return Result.Cancel;
          }
          var viewport = doc.Views.ActiveView.ActiveViewport;
          viewport.SetCameraDirection(direction, false);
          viewport.Name = name;
          doc.Views.Redraw();
          return Result.Success;
        }
      }
    }

    /// <summary>The host draws nothing: every display mode is taken and nothing changes.</summary>
    [CommandStyle(Style.Hidden | Style.NotUndoable)]
    sealed class SetDisplayModeCommand : Command
    {
      public override string EnglishName => "SetDisplayMode";

      protected override Result RunCommand(RhinoDoc doc, RunMode mode)
      {
        string displayMode = null;
        while (true)
        {
          var word = HostScript.NextWord();
          if (word == null || HostScript.IsWord(word, "Enter")) break;
          if (HostScript.IsWord(word, "Esc")) return Result.Cancel;
          if (!HostScript.IsWord(word, "Mode")) displayMode = word.TrimStart('_');
        }
        if (displayMode != null) RhinoApp.WriteLine("Display mode: " + displayMode);
        return Result.Success;
      }
    }

    /// <summary>The host runs no Python: the script is named and skipped.</summary>
    [CommandStyle(Style.Hidden | Style.NotUndoable)]
    sealed class RunPythonScriptCommand : Command
    {
      public override string EnglishName => "RunPythonScript";

      protected override Result RunCommand(RhinoDoc doc, RunMode mode)
      {
        var path = FileWord("RunPythonScript");
        if (path == null) return Result.Cancel;
        RhinoApp.WriteLine("RunPythonScript: this host runs no Python; skipped " + path);
        // Rhino's RunPythonScript runs the file. Here nothing runs, and the result is Nothing
        // rather than Success.
        return Result.Nothing;
      }
    }
    /// <summary>
    /// `-_Block`: objects, Enter, a base point and a name make a block definition (its geometry
    /// moved so the base point is its origin); the objects give way to one instance of it.
    /// </summary>
    sealed class BlockCommand : Command
    {
      public override string EnglishName => "Block";

      protected override Result RunCommand(RhinoDoc doc, RunMode mode)
      {
        var go = new Input.Custom.GetObject();
        go.SetCommandPrompt("Select objects to define block");
        if (go.GetMultiple(1, 0) != Input.GetResult.Object) return Result.Cancel;
        var gp = new Input.Custom.GetPoint();
        gp.SetCommandPrompt("Block base point");
        if (gp.Get() != Input.GetResult.Point) return Result.Cancel;
        var gs = new Input.Custom.GetString();
        gs.SetCommandPrompt("Block definition name");
        if (gs.Get() != Input.GetResult.String) return Result.Cancel;
        var toOrigin = Geometry.Transform.Translation(Geometry.Point3d.Origin - gp.Point());
        var geometry = new System.Collections.Generic.List<Geometry.GeometryBase>();
        var attributes = new System.Collections.Generic.List<DocObjects.ObjectAttributes>();
        foreach (var r in go.Objects())
        {
          var g = r.Object().Geometry.Duplicate();
          g.Transform(toOrigin);
          geometry.Add(g);
          attributes.Add(r.Object().Attributes.Duplicate());
        }
        int index = doc.InstanceDefinitions.Add(gs.StringResult, "", gp.Point(), geometry, attributes);
        if (index < 0) return Result.Failure;
        foreach (var r in go.Objects()) doc.Objects.Delete(r.Object(), true);
        doc.Objects.AddInstanceObject(index, Geometry.Transform.Translation(gp.Point() - Geometry.Point3d.Origin));
        return Result.Success;
      }
    }
  }
}
