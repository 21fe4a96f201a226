// The host example: does Rhino's part. It gives Eto the headless platform, loads the plug-in
// (Welrolor.dll beside this program) as Rhino would, runs a script of command-line words (a
// file named on the command line, else standard input) and prints the document's objects.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Runtime;

namespace Example
{
  static class Program
  {
    static int Main(string[] args)
    {
      // Rhino hands Eto its platform and attaches an application to its own loop.
      var platform = new Rhino.UI.HeadlessPlatform();
      Eto.Platform.Initialize(platform);
      new Eto.Forms.Application(platform).Attach();

      var dir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
      var code = HostPlugIns.Load(Path.Combine(dir, "Welrolor.dll"), out var message);
      if (code == LoadReturnCode.Success)
        Console.WriteLine(message);
      else
        Console.WriteLine("The plug-in did not load: " + message);

      string script;
      if (args.Length > 0)
      {
        if (!File.Exists(args[0]))
        {
          Console.Error.WriteLine("No script file " + args[0]);
          return 1;
        }
        script = File.ReadAllText(args[0]);
      }
      else
      {
        script = Console.In.ReadToEnd();
      }

      HostPlugIns.RunScript(script);
      PrintObjects(RhinoDoc.ActiveDoc);
      HostPlugIns.Shutdown();
      return 0;
    }

    /// <summary>Each object: position, type, layer, name, bounding box, vertex or face count.</summary>
    static void PrintObjects(RhinoDoc doc)
    {
      var objects = doc.Objects.ToList();
      Console.WriteLine("Objects: " + objects.Count);
      for (int i = 0; i < objects.Count; i++)
      {
        var obj = objects[i];
        var layer = doc.Layers[obj.Attributes.LayerIndex];
        var box = BoxOf(obj);
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "#{0} {1} layer=\"{2}\" name=\"{3}\" box={4} {5}",
          i, TypeOf(obj), layer?.Name ?? "", obj.Attributes.Name ?? "",
          box.IsValid ? P(box.Min) + ".." + P(box.Max) : "none", Count(obj)));
      }
    }

    static string TypeOf(RhinoObject obj)
    {
      var kind = obj.ObjectType.ToString();
      var cls = obj.GetType();
      return cls.Assembly == typeof(RhinoObject).Assembly ? kind : kind + "(" + cls.Name + ")";
    }

    static BoundingBox BoxOf(RhinoObject obj)
    {
      if (obj is InstanceObject io)
      {
        var box = BoundingBox.Empty;
        foreach (var o in io.InstanceDefinition?.GetObjects() ?? new RhinoObject[0])
        {
          var g = o.Geometry?.Duplicate();
          if (g == null) continue;
          g.Transform(io.InstanceXform);
          box.Union(g.GetBoundingBox(true));
        }
        return box;
      }
      return obj.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
    }

    static string Count(RhinoObject obj)
    {
      switch (obj.Geometry)
      {
        case Mesh m: return m.Vertices.Count + " vertices " + m.Faces.Count + " faces";
        case Curve c: return c.TryGetPolyline(out Polyline pl) ? pl.Count + " vertices" : "curve";
        case Brep b: return b.Faces.Count + " faces";
        default: return obj is InstanceObject io ? (io.InstanceDefinition?.ObjectCount ?? 0) + " objects in block" : "";
      }
    }

    static string P(Point3d p) => string.Format(CultureInfo.InvariantCulture, "({0:0.###},{1:0.###},{2:0.###})", p.X, p.Y, p.Z);
  }
}
