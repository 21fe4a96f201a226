// Stand-in for Rhino itself: reading and writing documents. The file format is the stand-in's
// own (plain binary): the document's tables, its objects (meshes, polylines and points; other
// geometry is kept as an approximating mesh or polyline) and each plug-in's document data as
// written by its WriteDocument. Import also reads OBJ files: v/f as a mesh, l as polylines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO
{
  internal static class HostFile
  {
    const string Magic = "WELROLOR-HOST-DOC";
    const int Version = 1;

    // Geometry kinds in the file.
    const byte KindNone = 0, KindMesh = 1, KindPolyline = 2, KindPoint = 3, KindInstance = 4;

    // ---- writing ----

    public static bool Write(RhinoDoc doc, string path, FileWriteOptions options)
    {
      try
      {
        using (var stream = File.Create(path))
        {
          var w = new BinaryArchiveWriter(stream);
          w.WriteString(Magic);
          w.WriteInt(Version);
          w.WriteInt((int)doc.ModelUnitSystem);
          w.WriteDouble(doc.ModelAbsoluteTolerance);
          w.WriteDouble(doc.ModelAngleToleranceRadians);
          var anchor = doc.EarthAnchorPoint;
          w.WriteDouble(anchor.EarthBasepointLatitude);
          w.WriteDouble(anchor.EarthBasepointLongitude);
          w.WriteDouble(anchor.EarthBasepointElevation);
          w.WritePoint3d(anchor.ModelBasePoint);
          w.WriteVector3d(anchor.ModelEast);
          w.WriteVector3d(anchor.ModelNorth);

          w.WriteInt(doc.Strings.values.Count);
          foreach (var kv in doc.Strings.values) { w.WriteString(kv.Key); w.WriteString(kv.Value); }

          w.WriteInt(doc.Layers.Count);
          foreach (var l in doc.Layers)
          {
            w.WriteString(l.Name); w.WriteGuid(l.Id); w.WriteColor(l.Color); w.WriteGuid(l.ParentLayerId);
            w.WriteBool(l.IsVisible); w.WriteBool(l.IsLocked); w.WriteBool(l.IsDeleted); w.WriteInt(l.RenderMaterialIndex);
          }
          w.WriteInt(doc.Layers.CurrentLayerIndex);

          w.WriteInt(doc.Materials.Count);
          foreach (var m in doc.Materials)
          {
            w.WriteString(m.Name); w.WriteGuid(m.Id); w.WriteBool(m.IsDeleted);
            w.WriteColor(m.AmbientColor); w.WriteColor(m.DiffuseColor); w.WriteColor(m.EmissionColor);
            w.WriteColor(m.ReflectionColor); w.WriteColor(m.SpecularColor); w.WriteColor(m.TransparentColor);
            w.WriteDouble(m.Shine); w.WriteDouble(m.Transparency); w.WriteDouble(m.Reflectivity);
            w.WriteDouble(m.IndexOfRefraction); w.WriteGuid(m.RenderMaterialInstanceId);
            w.WriteInt(m.textures.Count);
            foreach (var kv in m.textures) { w.WriteInt((int)kv.Key); w.WriteString(kv.Value.FileName); }
          }

          w.WriteInt(doc.Groups.Count);
          foreach (var g in doc.Groups) w.WriteString(g.Name);

          w.WriteInt(doc.InstanceDefinitions.Count);
          foreach (var d in doc.InstanceDefinitions)
          {
            w.WriteString(d.Name); w.WriteGuid(d.Id); w.WriteString(d.Description); w.WritePoint3d(d.BasePoint);
            w.WriteBool(d.IsDeleted);
            w.WriteInt(d.objects.Count);
            foreach (var o in d.objects) WriteObject(w, o);
          }

          var objects = doc.Objects.ToList();
          w.WriteInt(objects.Count);
          foreach (var o in objects) WriteObject(w, o);

          // Each plug-in's own data, as a block of bytes.
          var plugIns = PlugIns.PlugIn.Loaded.Where(p => p.HostShouldWrite(options)).ToList();
          w.WriteInt(plugIns.Count);
          foreach (var p in plugIns)
          {
            var block = new MemoryStream();
            var pw = new BinaryArchiveWriter(block);
            p.HostWriteDocument(doc, pw, options);
            pw.Flush();
            w.WriteGuid(p.Id);
            w.WriteByteArray(block.ToArray());
          }
          w.Flush();
        }
        return true;
      }
      catch (Exception e)
      {
        RhinoApp.WriteLine("Writing " + path + " failed: " + e.Message);
        return false;
      }
    }

    static void WriteObject(BinaryArchiveWriter w, RhinoObject o)
    {
      var a = o.Attributes;
      w.WriteGuid(o.Id);
      w.WriteString(a.Name); w.WriteInt(a.LayerIndex); w.WriteInt((int)a.ColorSource); w.WriteColor(a.ObjectColor);
      w.WriteInt(a.MaterialIndex); w.WriteInt((int)a.MaterialSource); w.WriteBool(a.Visible); w.WriteBool(a.locked);
      w.WriteIntArray(a.groups);
      if (o is InstanceObject io)
      {
        w.WriteByte(KindInstance);
        w.WriteInt(io.InstanceDefinition?.Index ?? -1);
        for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) w.WriteDouble(io.InstanceXform[r, c]);
        return;
      }
      switch (o.Geometry)
      {
        case Mesh mesh: WriteMesh(w, mesh); return;
        case Curve curve: WritePolyline(w, CurvePoints(curve)); return;
        case Geometry.Point point: w.WriteByte(KindPoint); w.WritePoint3d(point.Location); return;
        case Brep brep: WriteMesh(w, JoinMeshes(Mesh.CreateFromBrep(brep, MeshingParameters.Default))); return;
        case Surface surface:
          var sb = surface.ToBrep();
          WriteMesh(w, sb == null ? null : JoinMeshes(Mesh.CreateFromBrep(sb, MeshingParameters.Default)));
          return;
        default: w.WriteByte(KindNone); return;
      }
    }

    static Mesh JoinMeshes(Mesh[] meshes)
    {
      if (meshes == null || meshes.Length == 0) return null;
      var all = new Mesh();
      foreach (var m in meshes) if (m != null) all.Append(m);
      return all;
    }

    static void WriteMesh(BinaryArchiveWriter w, Mesh mesh)
    {
      if (mesh == null) { w.WriteByte(KindNone); return; }
      w.WriteByte(KindMesh);
      w.WriteInt(mesh.Vertices.Count);
      for (int i = 0; i < mesh.Vertices.Count; i++) w.WritePoint3d(mesh.Vertices.Point3dAt(i));
      w.WriteInt(mesh.Faces.Count);
      for (int i = 0; i < mesh.Faces.Count; i++)
      {
        var f = mesh.Faces[i];
        w.WriteInt(f[0]); w.WriteInt(f[1]); w.WriteInt(f[2]); w.WriteInt(f.IsQuad ? f[3] : f[2]);
      }
    }

    /// <summary>A curve's points: its polyline, else points along it (an approximation).</summary>
    static List<Point3d> CurvePoints(Curve curve)
    {
      if (curve.TryGetPolyline(out Polyline pl)) return pl.ToList();
      var points = new List<Point3d>();
      const int n = 64;
      var d = curve.Domain;
      for (int i = 0; i <= n; i++) points.Add(curve.PointAt(d.T0 + (d.T1 - d.T0) * i / n));
      return points;
    }

    static void WritePolyline(BinaryArchiveWriter w, List<Point3d> points)
    {
      w.WriteByte(KindPolyline);
      w.WriteInt(points.Count);
      foreach (var p in points) w.WritePoint3d(p);
    }

    // ---- reading ----

    static bool IsHostFile(string path)
    {
      try
      {
        using (var stream = File.OpenRead(path))
        {
          var r = new BinaryArchiveReader(stream);
          return r.ReadString() == Magic;
        }
      }
      catch { return false; }
    }

    /// <summary>A full open: a fresh document takes the active one's place and reads the file.</summary>
    public static bool Open(string path)
    {
      if (!IsHostFile(path)) return false;
      var doc = RhinoDoc.OpenNew(path);
      return Read(doc, path, false);
    }

    /// <summary>Reads a document file into doc; merge keeps what doc holds (import).</summary>
    public static bool Read(RhinoDoc doc, string path, bool merge)
    {
      try
      {
        using (var stream = File.OpenRead(path))
        {
          var r = new BinaryArchiveReader(stream);
          if (r.ReadString() != Magic) return false;
          r.ReadInt();
          var units = (UnitSystem)r.ReadInt();
          var tolerance = r.ReadDouble();
          var angle = r.ReadDouble();
          var anchor = new EarthAnchorPoint
          {
            EarthBasepointLatitude = r.ReadDouble(),
            EarthBasepointLongitude = r.ReadDouble(),
            EarthBasepointElevation = r.ReadDouble(),
            ModelBasePoint = r.ReadPoint3d(),
            ModelEast = r.ReadVector3d(),
            ModelNorth = r.ReadVector3d(),
          };
          // On a merge the file's units, tolerances and earth anchor are read and then dropped,
          // and no geometry is scaled. Rhino's import converts imported geometry to the document's
          // units.
          if (!merge)
          {
            doc.ModelUnitSystem = units;
            doc.ModelAbsoluteTolerance = tolerance;
            doc.ModelAngleToleranceRadians = angle;
            doc.EarthAnchorPoint = anchor;
          }

          int n = r.ReadInt();
          for (int i = 0; i < n; i++)
          {
            var key = r.ReadString(); var value = r.ReadString();
            if (!merge || !doc.Strings.values.ContainsKey(key)) doc.Strings.values[key] = value;
          }

          // Layers, materials, groups and definitions map from the file's positions to the document's.
          var layerMap = new Dictionary<int, int>();
          n = r.ReadInt();
          for (int i = 0; i < n; i++)
          {
            var layer = new Layer { Name = r.ReadString(), Id = r.ReadGuid(), Color = r.ReadColor(), ParentLayerId = r.ReadGuid() };
            layer.IsVisible = r.ReadBool(); layer.IsLocked = r.ReadBool();
            bool deleted = r.ReadBool();
            layer.RenderMaterialIndex = r.ReadInt();
            var same = doc.Layers.FindByFullPath(layer.Name, -1);
            if (i == 0 && !merge) { doc.Layers[0].CopyFrom(layer); doc.Layers[0].Id = layer.Id; layerMap[i] = 0; continue; }
            if (merge && same >= 0 && layer.ParentLayerId == Guid.Empty) { layerMap[i] = same; continue; }
            var copy = new Layer();
            copy.CopyFrom(layer);
            copy.Id = merge && doc.Layers.FindId(layer.Id) != null ? Guid.NewGuid() : layer.Id;
            copy.IsDeleted = deleted;
            layerMap[i] = doc.Layers.AddItem(copy);
          }
          int current = r.ReadInt();
          if (!merge && layerMap.TryGetValue(current, out var cur)) doc.Layers.CurrentLayerIndex = cur;

          var materialMap = new Dictionary<int, int>();
          n = r.ReadInt();
          for (int i = 0; i < n; i++)
          {
            var m = new Material { Name = r.ReadString() };
            var id = r.ReadGuid();
            bool deleted = r.ReadBool();
            m.AmbientColor = r.ReadColor(); m.DiffuseColor = r.ReadColor(); m.EmissionColor = r.ReadColor();
            m.ReflectionColor = r.ReadColor(); m.SpecularColor = r.ReadColor(); m.TransparentColor = r.ReadColor();
            m.Shine = r.ReadDouble(); m.Transparency = r.ReadDouble(); m.Reflectivity = r.ReadDouble();
            m.IndexOfRefraction = r.ReadDouble(); m.RenderMaterialInstanceId = r.ReadGuid();
            int t = r.ReadInt();
            for (int k = 0; k < t; k++) m.textures[(TextureType)r.ReadInt()] = new Texture { FileName = r.ReadString() };
            m.Id = merge && doc.Materials.FindId(id) != null ? Guid.NewGuid() : id;
            m.IsDeleted = deleted;
            materialMap[i] = doc.Materials.AddItem(m);
          }

          var groupMap = new Dictionary<int, int>();
          n = r.ReadInt();
          for (int i = 0; i < n; i++) groupMap[i] = doc.Groups.AddItem(new Group { Name = r.ReadString() });

          var defMap = new Dictionary<int, InstanceDefinition>();
          n = r.ReadInt();
          for (int i = 0; i < n; i++)
          {
            var def = new InstanceDefinition { Name = r.ReadString(), doc = doc };
            var id = r.ReadGuid();
            def.Description = r.ReadString();
            def.BasePoint = r.ReadPoint3d();
            def.IsDeleted = r.ReadBool();
            def.Id = merge && doc.InstanceDefinitions.FindId(id) != null ? Guid.NewGuid() : id;
            int count = r.ReadInt();
            for (int k = 0; k < count; k++)
            {
              var o = ReadObject(r, defMap, layerMap, materialMap, groupMap);
              if (o == null) continue;
              o.Document = doc;
              def.objects.Add(o);
            }
            doc.InstanceDefinitions.AddItem(def);
            defMap[i] = def;
          }

          n = r.ReadInt();
          for (int i = 0; i < n; i++)
          {
            var o = ReadObject(r, defMap, layerMap, materialMap, groupMap);
            if (o == null) continue;
            if (doc.Objects.FindId(o.Id) != null) o.Id = Guid.NewGuid();
            doc.Objects.AddObject(o, null);
          }

          var options = new FileReadOptions { OpenMode = !merge, ImportMode = merge };
          n = r.ReadInt();
          for (int i = 0; i < n; i++)
          {
            var id = r.ReadGuid();
            var block = r.ReadByteArray();
            var plugIn = PlugIns.PlugIn.Loaded.FirstOrDefault(p => p.Id == id);
            if (plugIn == null) continue;
            plugIn.HostReadDocument(doc, new BinaryArchiveReader(new MemoryStream(block)), options);
          }
        }
        if (!merge) doc.Path = path;
        return true;
      }
      catch (Exception e)
      {
        RhinoApp.WriteLine("Reading " + path + " failed: " + e.Message);
        return false;
      }
    }

    static RhinoObject ReadObject(BinaryArchiveReader r, Dictionary<int, InstanceDefinition> defs,
      Dictionary<int, int> layers, Dictionary<int, int> materials, Dictionary<int, int> groups)
    {
      var id = r.ReadGuid();
      var a = new ObjectAttributes { Name = r.ReadString() };
      int layer = r.ReadInt();
      a.LayerIndex = layers.TryGetValue(layer, out var l) ? l : 0;
      a.ColorSource = (ObjectColorSource)r.ReadInt();
      a.ObjectColor = r.ReadColor();
      int material = r.ReadInt();
      a.MaterialIndex = materials.TryGetValue(material, out var m) ? m : -1;
      a.MaterialSource = (ObjectMaterialSource)r.ReadInt();
      a.Visible = r.ReadBool();
      a.locked = r.ReadBool();
      a.groups = r.ReadIntArray().Select(g => groups.TryGetValue(g, out var gi) ? gi : -1).Where(g => g >= 0).ToList();
      RhinoObject o;
      byte kind = r.ReadByte();
      switch (kind)
      {
        case KindInstance:
          int di = r.ReadInt();
          var x = Transform.Identity;
          for (int row = 0; row < 4; row++) for (int c = 0; c < 4; c++) x[row, c] = r.ReadDouble();
          if (!defs.TryGetValue(di, out var def)) return null;
          o = new InstanceObject(def, x);
          break;
        case KindMesh:
          var mesh = new Mesh();
          int nv = r.ReadInt();
          for (int i = 0; i < nv; i++) { var p = r.ReadPoint3d(); mesh.Vertices.Add(p.X, p.Y, p.Z); }
          int nf = r.ReadInt();
          for (int i = 0; i < nf; i++)
          {
            int f0 = r.ReadInt(), f1 = r.ReadInt(), f2 = r.ReadInt(), f3 = r.ReadInt();
            if (f3 == f2) mesh.Faces.AddFace(f0, f1, f2); else mesh.Faces.AddFace(f0, f1, f2, f3);
          }
          mesh.RebuildNormals();
          o = ObjectTypes.Create(mesh);
          break;
        case KindPolyline:
          int np = r.ReadInt();
          var points = new List<Point3d>();
          for (int i = 0; i < np; i++) points.Add(r.ReadPoint3d());
          o = ObjectTypes.Create(new PolylineCurve(points));
          break;
        case KindPoint:
          o = ObjectTypes.Create(new Geometry.Point(r.ReadPoint3d()));
          break;
        default:
          return null;
      }
      o.Attributes = a;
      o.Id = id;
      return o;
    }

    // ---- import ----

    /// <summary>Imports a file into doc: the stand-in's own documents are merged, anything else is read as OBJ.</summary>
    public static bool Import(RhinoDoc doc, string path)
    {
      if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
      if (IsHostFile(path))
      {
        RhinoDoc.RaiseBeginOpen(doc, path, true);
        return Read(doc, path, true);
      }
      return ImportObj(doc, path);
    }

    /// <summary>OBJ: v x y z vertices; f faces (a mesh); l lines (polyline curves).</summary>
    static bool ImportObj(RhinoDoc doc, string path)
    {
      var vertices = new List<Point3d>();
      var faces = new List<int[]>();
      var lines = new List<List<int>>();
      foreach (var raw in File.ReadAllLines(path))
      {
        var line = raw.Trim();
        if (line.Length == 0 || line[0] == '#') continue;
        var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        switch (parts[0])
        {
          case "v":
            if (parts.Length < 4) continue;
            vertices.Add(new Point3d(Num(parts[1]), Num(parts[2]), Num(parts[3])));
            break;
          case "f":
            faces.Add(parts.Skip(1).Select(p => Index(p, vertices.Count)).ToArray());
            break;
          case "l":
            lines.Add(parts.Skip(1).Select(p => Index(p, vertices.Count)).ToList());
            break;
        }
      }
      int added = 0;
      // Faces from every o or g section go into one mesh. Rhino's OBJ import can also split them
      // by object or group.
      if (faces.Count > 0)
      {
        var used = faces.SelectMany(f => f).Distinct().OrderBy(i => i).ToList();
        var map = new Dictionary<int, int>();
        var mesh = new Mesh();
        foreach (var i in used)
        {
          if (i < 0 || i >= vertices.Count) continue;
          map[i] = mesh.Vertices.Count;
          mesh.Vertices.Add(vertices[i].X, vertices[i].Y, vertices[i].Z);
        }
        foreach (var f in faces)
        {
          if (f.Any(i => !map.ContainsKey(i)) || f.Length < 3) continue;
          if (f.Length == 3) mesh.Faces.AddFace(map[f[0]], map[f[1]], map[f[2]]);
          else if (f.Length == 4) mesh.Faces.AddFace(map[f[0]], map[f[1]], map[f[2]], map[f[3]]);
          else for (int k = 1; k + 1 < f.Length; k++) mesh.Faces.AddFace(map[f[0]], map[f[k]], map[f[k + 1]]);
        }
        mesh.RebuildNormals();
        if (doc.Objects.AddMesh(mesh) != Guid.Empty) added++;
      }
      foreach (var l in lines)
      {
        var points = l.Where(i => i >= 0 && i < vertices.Count).Select(i => vertices[i]).ToList();
        if (points.Count < 2) continue;
        if (doc.Objects.AddPolyline(points) != Guid.Empty) added++;
      }
      RhinoApp.WriteLine("Imported " + added + (added == 1 ? " object" : " objects") + " from " + Path.GetFileName(path));
      return added > 0;
    }

    static double Num(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>An OBJ index ("3", "3/1/2", "-1") to a zero-based vertex position.</summary>
    static int Index(string s, int count)
    {
      // Only the part before the first slash is used, so the texture and normal indices in "3/1/2"
      // are dropped, and vt and vn lines are never read; Rhino's OBJ import keeps them.
      var first = s.Split('/')[0];
      int i = int.Parse(first, CultureInfo.InvariantCulture);
      return i < 0 ? count + i : i - 1;
    }
  }
}
