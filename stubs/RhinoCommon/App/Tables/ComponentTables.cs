// Stand-in for Rhino's SDK: the document's tables of layers, groups, materials, block
// definitions, bitmaps, lights and strings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.FileIO
{
  /// <summary>A table of components by position; deleted ones keep their place.</summary>
  public class CommonComponentTable<T> : IEnumerable<T> where T : DocObjects.ModelComponent
  {
    internal readonly List<T> items = new List<T>();

    internal CommonComponentTable() { }

    public int Count => items.Count;

    public T FindId(Guid id) => items.FirstOrDefault(i => i.Id == id);

    internal int AddItem(T item)
    {
      item.Index = items.Count;
      items.Add(item);
      return item.Index;
    }

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }
}

namespace Rhino.DocObjects.Tables
{
  public class LayerTable : FileIO.CommonComponentTable<Layer>
  {
    readonly RhinoDoc doc;

    internal LayerTable(RhinoDoc doc)
    {
      this.doc = doc;
      AddItem(new Layer { Name = "Default" });
    }

    public Layer this[int index] => index >= 0 && index < items.Count ? items[index] : null;

    public int CurrentLayerIndex { get; set; }

    public int Add(Layer layer)
    {
      if (layer == null || string.IsNullOrEmpty(layer.Name)) return -1;
      // Sibling names are unique.
      if (items.Any(l => !l.IsDeleted && l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase)))
        return -1;
      var copy = new Layer();
      copy.CopyFrom(layer);
      return AddItem(copy);
    }

    public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });

    public Layer FindIndex(int index) => this[index];

    public Layer FindName(string layerName)
    {
      return items.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>"Parent::Child" to the index of that layer, notFoundReturnValue when none.</summary>
    public int FindByFullPath(string layerPath, int notFoundReturnValue)
    {
      foreach (var l in items)
      {
        if (!l.IsDeleted && string.Equals(FullPath(l), layerPath, StringComparison.OrdinalIgnoreCase))
          return l.Index;
      }
      return notFoundReturnValue;
    }

    internal string FullPath(Layer layer)
    {
      var path = layer.Name;
      var parent = FindId(layer.ParentLayerId);
      for (int guard = 0; parent != null && guard < 100; guard++)
      {
        path = parent.Name + "::" + path;
        parent = FindId(parent.ParentLayerId);
      }
      return path;
    }

    public bool Modify(Layer newSettings, int layerIndex, bool quiet)
    {
      var layer = this[layerIndex];
      if (layer == null || newSettings == null) return false;
      if (!ReferenceEquals(layer, newSettings)) layer.CopyFrom(newSettings);
      return true;
    }
  }

  public class GroupTable : FileIO.CommonComponentTable<Group>
  {
    readonly RhinoDoc doc;

    internal GroupTable(RhinoDoc doc) { this.doc = doc; }

    public int Add() => Add((string)null);

    public int Add(string groupName)
    {
      if (string.IsNullOrEmpty(groupName)) groupName = "Group" + (items.Count + 1).ToString("00");
      else if (FindName(groupName) != null) return -1;
      return AddItem(new Group { Name = groupName });
    }

    public int Add(IEnumerable<Guid> objectIds)
    {
      int index = Add();
      AddToGroup(index, objectIds);
      return index;
    }

    public bool AddToGroup(int groupIndex, IEnumerable<Guid> objectIds)
    {
      if (objectIds == null) return false;
      bool any = false;
      foreach (var id in objectIds) any |= AddToGroup(groupIndex, id);
      return any;
    }

    public bool AddToGroup(int groupIndex, Guid objectId)
    {
      if (groupIndex < 0 || groupIndex >= items.Count) return false;
      var obj = doc.Objects.FindId(objectId);
      if (obj == null) return false;
      if (!obj.Attributes.groups.Contains(groupIndex)) obj.Attributes.groups.Add(groupIndex);
      return true;
    }

    public Group FindName(string groupName)
    {
      return items.FirstOrDefault(g => !g.IsDeleted && string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase));
    }
  }

  public class MaterialTable : FileIO.CommonComponentTable<Material>
  {
    readonly RhinoDoc doc;

    internal MaterialTable(RhinoDoc doc) { this.doc = doc; }

    public Material this[int index] => index >= 0 && index < items.Count ? items[index] : null;

    public int Add(Material material)
    {
      var copy = new Material();
      if (material != null) copy.CopyFrom(material);
      return AddItem(copy);
    }

    public bool Modify(Material newSettings, int materialIndex, bool quiet)
    {
      var m = this[materialIndex];
      if (m == null || newSettings == null) return false;
      if (!ReferenceEquals(m, newSettings)) m.CopyFrom(newSettings);
      return true;
    }

    public bool DeleteAt(int materialIndex)
    {
      var m = this[materialIndex];
      if (m == null || m.IsDeleted) return false;
      m.IsDeleted = true;
      return true;
    }
  }

  public class InstanceDefinitionTable : FileIO.CommonComponentTable<InstanceDefinition>
  {
    readonly RhinoDoc doc;

    internal InstanceDefinitionTable(RhinoDoc doc) { this.doc = doc; }

    public InstanceDefinition this[int index] => index >= 0 && index < items.Count ? items[index] : null;

    public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
    {
      if (string.IsNullOrEmpty(name) || Find(name, true) != null) return -1;
      var def = new InstanceDefinition { Name = name, Description = description ?? "", BasePoint = basePoint, doc = doc };
      SetGeometry(def, geometry, attributes);
      return AddItem(def);
    }

    static void SetGeometry(InstanceDefinition def, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
    {
      def.objects.Clear();
      var attrs = attributes?.ToList() ?? new List<ObjectAttributes>();
      int i = 0;
      foreach (var g in geometry ?? Enumerable.Empty<GeometryBase>())
      {
        if (g == null) { i++; continue; }
        var obj = ObjectTypes.Create(g.Duplicate());
        if (i < attrs.Count && attrs[i] != null) obj.Attributes = attrs[i];
        obj.Document = def.doc;
        def.objects.Add(obj);
        i++;
      }
    }

    public InstanceDefinition Find(string instanceDefinitionName, bool ignoreDeletedInstanceDefinitions)
    {
      return items.FirstOrDefault(d => (!ignoreDeletedInstanceDefinitions || !d.IsDeleted)
        && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));
    }

    public bool Modify(InstanceDefinition idef, string newName, string newDescription, bool quiet)
    {
      if (idef == null || idef.IsDeleted) return false;
      if (!string.IsNullOrEmpty(newName)) idef.Name = newName;
      if (newDescription != null) idef.Description = newDescription;
      return true;
    }

    public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
    {
      var def = this[idefIndex];
      if (def == null || def.IsDeleted) return false;
      SetGeometry(def, newGeometry, newAttributes);
      return true;
    }

    /// <summary>Deletes a definition; with deleteReferences its instances go too, else it fails while any remain.</summary>
    public bool Delete(int idefIndex, bool deleteReferences, bool quiet)
    {
      var def = this[idefIndex];
      if (def == null || def.IsDeleted) return false;
      var refs = def.GetReferences(0);
      if (refs.Length > 0 && !deleteReferences) return false;
      foreach (var r in refs) doc.Objects.Delete(r, true);
      def.IsDeleted = true;
      return true;
    }

    /// <summary>Removes a deleted definition's content for good.</summary>
    public bool Purge(int idefIndex)
    {
      var def = this[idefIndex];
      if (def == null || !def.IsDeleted) return false;
      def.objects.Clear();
      return true;
    }
  }

  /// <summary>Bitmaps embedded in the document: their file names.</summary>
  public class BitmapTable : IEnumerable<string>
  {
    readonly List<string> files = new List<string>();

    internal BitmapTable() { }

    public int Count => files.Count;

    /// <summary>
    /// Only the file path is kept and the image is never read, unlike Rhino, which embeds the
    /// bitmap data itself in the document.
    /// </summary>
    public bool AddBitmap(string bitmapFilename, bool replaceExisting)
    {
      if (string.IsNullOrEmpty(bitmapFilename) || !System.IO.File.Exists(bitmapFilename)) return false;
      int at = files.FindIndex(f => string.Equals(System.IO.Path.GetFileName(f), System.IO.Path.GetFileName(bitmapFilename), StringComparison.OrdinalIgnoreCase));
      if (at >= 0)
      {
        if (!replaceExisting) return false;
        files[at] = bitmapFilename;
        return true;
      }
      files.Add(bitmapFilename);
      return true;
    }

    public IEnumerator<string> GetEnumerator() => files.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class LightTable
  {
    readonly RhinoDoc doc;
    Render.Sun sun;

    internal LightTable(RhinoDoc doc) { this.doc = doc; }

    public Render.Sun Sun => sun ?? (sun = new Render.Sun());
  }

  /// <summary>The document's strings: values by section and entry.</summary>
  public class StringTable
  {
    internal readonly Dictionary<string, string> values = new Dictionary<string, string>();

    internal StringTable() { }

    static string Key(string section, string entry) => section == null ? entry : section + "\\" + entry;

    public string GetValue(string key) => values.TryGetValue(key ?? "", out var v) ? v : null;

    public string GetValue(string section, string entry) => GetValue(Key(section, entry));

    public string SetString(string key, string value)
    {
      values.TryGetValue(key ?? "", out var old);
      if (value == null) values.Remove(key ?? "");
      else values[key ?? ""] = value;
      return old;
    }

    public string SetString(string section, string entry, string value) => SetString(Key(section, entry), value);

    public void Delete(string section, string entry) => values.Remove(Key(section, entry));
  }
}
