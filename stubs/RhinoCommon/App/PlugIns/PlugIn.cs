// Stand-in for Rhino's SDK: plug-ins. The host loads a plug-in assembly as Rhino does: it makes
// the PlugIn subclass, calls OnLoad, and registers every Command subclass by its EnglishName.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Rhino.PlugIns
{
  public enum LoadReturnCode
  {
    Success = 1,
    ErrorShowDialog = 0,
    ErrorNoDialog = -1,
  }

  public abstract class PlugIn
  {
    static readonly List<PlugIn> loaded = new List<PlugIn>();

    protected PlugIn() { }

    internal static IReadOnlyList<PlugIn> Loaded => loaded;

    public Assembly Assembly => GetType().Assembly;

    /// <summary>The assembly's Guid attribute, else the plug-in class's GUID.</summary>
    public Guid Id
    {
      get
      {
        var a = (System.Runtime.InteropServices.GuidAttribute)Attribute.GetCustomAttribute(Assembly, typeof(System.Runtime.InteropServices.GuidAttribute));
        return a != null && Guid.TryParse(a.Value, out var id) ? id : GetType().GUID;
      }
    }

    public string Name => LocalPlugInName ?? Assembly.GetName().Name;

    protected virtual string LocalPlugInName => null;

    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

    protected virtual void OnShutdown() { }

    protected virtual bool ShouldCallWriteDocument(FileIO.FileWriteOptions options) => false;

    protected virtual void WriteDocument(RhinoDoc doc, FileIO.BinaryArchiveWriter archive, FileIO.FileWriteOptions options) { }

    protected virtual void ReadDocument(RhinoDoc doc, FileIO.BinaryArchiveReader archive, FileIO.FileReadOptions options) { }

    public static PlugIn Find(Assembly pluginAssembly) => loaded.FirstOrDefault(p => p.Assembly == pluginAssembly);

    /// <summary>The loaded plug-ins by id and name (the host knows no others).</summary>
    public static Dictionary<Guid, string> GetInstalledPlugIns() => loaded.ToDictionary(p => p.Id, p => p.Name);

    public static bool PlugInExists(Guid id, out bool loaded, out bool loadProtected)
    {
      loaded = PlugIn.loaded.Any(p => p.Id == id);
      loadProtected = false;
      return loaded;
    }

    /// <summary>Only plug-ins already loaded exist here, so nothing more is loaded.</summary>
    public static bool LoadPlugIn(Guid pluginId) => loaded.Any(p => p.Id == pluginId);

    // The host's entries into the protected overrides.
    internal bool HostShouldWrite(FileIO.FileWriteOptions options) => ShouldCallWriteDocument(options);
    internal void HostWriteDocument(RhinoDoc doc, FileIO.BinaryArchiveWriter archive, FileIO.FileWriteOptions options) => WriteDocument(doc, archive, options);
    internal void HostReadDocument(RhinoDoc doc, FileIO.BinaryArchiveReader archive, FileIO.FileReadOptions options) => ReadDocument(doc, archive, options);

    /// <summary>Loads a plug-in assembly (see Rhino.Runtime.HostPlugIns).</summary>
    internal static LoadReturnCode Load(Assembly assembly, out string message)
    {
      message = null;
      // Rhino loads a plug-in once: a second load of the same assembly finds it loaded.
      var loadedBefore = Find(assembly);
      if (loadedBefore != null)
      {
        message = loadedBefore.GetType().Name + " is loaded already.";
        return LoadReturnCode.Success;
      }
      Type[] types;
      try { types = assembly.GetTypes(); }
      catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
      var plugInType = types.FirstOrDefault(t => !t.IsAbstract && typeof(PlugIn).IsAssignableFrom(t));
      if (plugInType != null)
      {
        PlugIn plugIn;
        try { plugIn = (PlugIn)Activator.CreateInstance(plugInType); }
        catch (TargetInvocationException e)
        {
          message = "Creating " + plugInType.FullName + " failed: " + e.InnerException;
          return LoadReturnCode.ErrorShowDialog;
        }
        string error = "";
        LoadReturnCode code;
        try { code = plugIn.OnLoad(ref error); }
        catch (Exception e)
        {
          message = plugInType.Name + ".OnLoad failed: " + e;
          return LoadReturnCode.ErrorShowDialog;
        }
        if (code != LoadReturnCode.Success)
        {
          message = error;
          return code;
        }
        loaded.Add(plugIn);
      }
      else
      {
        message = assembly.GetName().Name + " holds no PlugIn class.";
      }
      int n = Commands.Command.RegisterAll(assembly);
      if (message == null) message = (plugInType?.Name ?? assembly.GetName().Name) + " loaded with " + n + (n == 1 ? " command." : " commands.");
      return LoadReturnCode.Success;
    }

    internal static void ShutdownAll()
    {
      foreach (var p in loaded.ToList())
      {
        try { p.OnShutdown(); }
        catch (Exception e) { RhinoApp.WriteLine(p.Name + " shutdown failed: " + e.Message); }
      }
      loaded.Clear();
    }
  }
}

namespace Rhino.Runtime
{
  /// <summary>
  /// The host's side of plug-in loading, for the program playing Rhino (the host example and the
  /// tests): loads a plug-in assembly as Rhino would, and shuts the plug-ins down.
  /// </summary>
  public static class HostPlugIns
  {
    public static PlugIns.LoadReturnCode Load(string assemblyPath, out string message)
    {
      Assembly assembly;
      try { assembly = Assembly.LoadFrom(assemblyPath); }
      catch (Exception e)
      {
        message = "Could not load " + assemblyPath + ": " + e.Message;
        return PlugIns.LoadReturnCode.ErrorShowDialog;
      }
      return Load(assembly, out message);
    }

    public static PlugIns.LoadReturnCode Load(Assembly assembly, out string message)
    {
      return PlugIns.PlugIn.Load(assembly, out message);
    }

    public static void Shutdown() => PlugIns.PlugIn.ShutdownAll();

    /// <summary>Runs a host script (command-line words) on the active document.</summary>
    public static bool RunScript(string script) => RhinoApp.RunScript(script, false);
  }
}
