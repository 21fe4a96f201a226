// Stand-in for Rhino's SDK: RhinoObject, the objects of the document, and their kinds.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
  public class RhinoObject : ModelComponent
  {
    ObjectAttributes attributes = new ObjectAttributes();
    internal bool selected;
    internal bool deleted;

    internal RhinoObject() { }

    internal RhinoObject(GeometryBase geometry) { Geometry = geometry; }

    /// <summary>The document holding the object, null before it is added.</summary>
    internal RhinoDoc Document { get; set; }

    public ObjectAttributes Attributes
    {
      get => attributes;
      set => attributes = value?.Duplicate() ?? new ObjectAttributes();
    }

    public GeometryBase Geometry { get; internal set; }

    public override Guid Id
    {
      get => base.Id;
      set => base.Id = value;
    }

    public override string Name
    {
      get => attributes.Name;
      set => attributes.Name = value ?? "";
    }

    public bool IsDeleted => deleted;

    public bool IsHidden => !attributes.Visible;

    public bool IsLocked => attributes.locked;

    public bool Visible => attributes.Visible && !deleted;

    public virtual ObjectType ObjectType => ObjectTypes.Of(Geometry);

    public int GroupCount => attributes.groups.Count;

    public int[] GetGroupList() => attributes.groups.Count == 0 ? null : attributes.groups.ToArray();

    /// <summary>0 when not selected, 2 when selected (the host has no sub-object selection).</summary>
    public int IsSelected(bool checkSubObjects) => selected ? 2 : 0;

    /// <summary>
    /// Unlike Rhino, this stub checks neither the object's locked state nor its layer's locked or
    /// visible state before selecting, so a locked object can still be selected here.
    /// </summary>
    public int Select(bool on)
    {
      if (on && (deleted || !Visible)) return 0;
      if (selected != on)
      {
        selected = on;
        OnSelectionChanged();
      }
      return on ? 2 : 0;
    }

    /// <summary>Render meshes: a mesh object gives its mesh, a brep the host's approximate meshing.</summary>
    public Mesh[] GetMeshes(MeshType meshType)
    {
      // The meshType argument is ignored, and brep and extrusion meshes are built on every call
      // with default parameters. Rhino instead returns the meshes of that type already cached on
      // the object, which can be none.
      switch (Geometry)
      {
        case Mesh mesh: return new[] { mesh };
        case Brep brep:
          var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.Default);
          return meshes ?? new Mesh[0];
        case Extrusion extrusion:
          var b = extrusion.ToBrep();
          return b == null ? new Mesh[0] : (Mesh.CreateFromBrep(b, MeshingParameters.Default) ?? new Mesh[0]);
        default: return new Mesh[0];
      }
    }

    public virtual string ShortDescription(bool plural)
    {
      // The text comes from the enum name, so an instance reference reads "instancereference" and
      // a brep "brep", where Rhino uses words such as "block instance" or "polysurface".
      var name = ObjectType.ToString().ToLowerInvariant();
      return plural ? name + "s" : name;
    }

    protected virtual void OnAddToDocument(RhinoDoc doc) { }

    protected virtual void OnDeleteFromDocument(RhinoDoc doc) { }

    protected virtual void OnDraw(Display.DrawEventArgs e) { }

    protected virtual void OnDuplicate(RhinoObject source) { }

    protected virtual IEnumerable<ObjRef> OnPick(Input.Custom.PickContext context) => null;

    protected virtual void OnPicked(Input.Custom.PickContext context, IEnumerable<ObjRef> pickedItems) { }

    protected virtual void OnSelectionChanged() { }

    protected virtual void OnTransform(Transform transform) { }

    // The host's entries into the protected overrides.
    internal void HostDraw(Display.DrawEventArgs e) => OnDraw(e);
    internal void HostAddToDocument(RhinoDoc doc) => OnAddToDocument(doc);
    internal void HostDeleteFromDocument(RhinoDoc doc) => OnDeleteFromDocument(doc);
    internal void HostDuplicate(RhinoObject source) => OnDuplicate(source);
    internal IEnumerable<ObjRef> HostPick(Input.Custom.PickContext context) => OnPick(context);
    internal void HostPicked(Input.Custom.PickContext context, IEnumerable<ObjRef> items) => OnPicked(context, items);
    internal void HostTransform(Transform transform) => OnTransform(transform);

    /// <summary>True when the object's kind overrides OnPick (custom objects).</summary>
    internal bool OverridesPick
    {
      get
      {
        var m = GetType().GetMethod(nameof(OnPick), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        return m != null && m.DeclaringType != typeof(RhinoObject);
      }
    }

    /// <summary>
    /// A copy of the object of the same kind (custom kinds through their parameterless
    /// constructor), with copied geometry and attributes, after the kind's OnDuplicate.
    /// </summary>
    internal RhinoObject HostCopy()
    {
      var geometry = Geometry?.Duplicate();
      RhinoObject copy;
      // Rhino makes the copy of a plug-in's object with its parameterless constructor on a copy
      // that already holds the geometry.
      var ctor = GetType().GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
      if (ctor != null)
      {
        copy = (RhinoObject)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(GetType());
        copy.Geometry = geometry;
        ctor.Invoke(copy, null);
      }
      else copy = this is InstanceObject ? new InstanceObject() : ObjectTypes.Create(geometry);
      copy.Geometry = geometry;
      copy.attributes = attributes.Duplicate();
      if (copy is InstanceObject ci && this is InstanceObject si)
      {
        ci.definition = si.definition;
        ci.xform = si.xform;
      }
      copy.HostDuplicate(this);
      return copy;
    }

    internal BoundingBox HostBoundingBox()
    {
      if (this is InstanceObject io) return io.HostBoundingBox();
      return Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
    }
  }

  public class CurveObject : RhinoObject
  {
    internal CurveObject() { }
    internal CurveObject(Curve curve) : base(curve) { }

    public Curve CurveGeometry => Geometry as Curve;

    public Curve DuplicateCurveGeometry() => (Curve)CurveGeometry?.Duplicate();
  }

  public class BrepObject : RhinoObject
  {
    internal BrepObject() { }
    internal BrepObject(Brep brep) : base(brep) { }

    public Brep BrepGeometry => Geometry as Brep;
  }

  public class MeshObject : RhinoObject
  {
    internal MeshObject() { }
    internal MeshObject(Mesh mesh) : base(mesh) { }

    public Mesh MeshGeometry => Geometry as Mesh;
  }

  public class ClippingPlaneObject : RhinoObject
  {
    internal ClippingPlaneObject() { }
    internal ClippingPlaneObject(ClippingPlaneSurface surface) : base(surface) { }

    public ClippingPlaneSurface ClippingPlaneGeometry => Geometry as ClippingPlaneSurface;
  }

  /// <summary>A block instance: a definition placed with a transform.</summary>
  public class InstanceObject : RhinoObject
  {
    internal InstanceDefinition definition;
    internal Transform xform = Transform.Identity;

    internal InstanceObject() { }

    internal InstanceObject(InstanceDefinition definition, Transform xform)
      : base(new InstanceReferenceGeometry(definition.Id, xform))
    {
      this.definition = definition;
      this.xform = xform;
    }

    public InstanceDefinition InstanceDefinition => definition;

    public Transform InstanceXform => xform;

    public override ObjectType ObjectType => ObjectType.InstanceReference;

    internal new BoundingBox HostBoundingBox()
    {
      var box = BoundingBox.Empty;
      if (definition == null) return box;
      foreach (var o in definition.objects)
      {
        var g = o.Geometry?.Duplicate();
        if (g == null) continue;
        g.Transform(xform);
        box.Union(g.GetBoundingBox(true));
      }
      return box;
    }
  }

  /// <summary>The document object kinds for geometry kinds.</summary>
  internal static class ObjectTypes
  {
    public static ObjectType Of(GeometryBase geometry)
    {
      switch (geometry)
      {
        case null: return ObjectType.None;
        case Point _: return ObjectType.Point;
        case Curve _: return ObjectType.Curve;
        case Extrusion _: return ObjectType.Extrusion;
        case Brep _: return ObjectType.Brep;
        case Surface _: return ObjectType.Surface;
        case Mesh _: return ObjectType.Mesh;
        case SubD _: return ObjectType.SubD;
        case InstanceReferenceGeometry _: return ObjectType.InstanceReference;
        default: return ObjectType.None;
      }
    }

    public static RhinoObject Create(GeometryBase geometry)
    {
      switch (geometry)
      {
        case Curve c: return new CurveObject(c);
        case Brep b: return new BrepObject(b);
        case Mesh m: return new MeshObject(m);
        case ClippingPlaneSurface s: return new ClippingPlaneObject(s);
        default: return new RhinoObject(geometry);
      }
    }
  }

  public class RhinoObjectEventArgs : EventArgs
  {
    internal RhinoObjectEventArgs(RhinoObject obj) { TheObject = obj; }

    internal RhinoObject TheObject { get; }

    public Guid ObjectId => TheObject.Id;
  }

  public class RhinoReplaceObjectEventArgs : EventArgs
  {
    internal RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject)
    {
      OldRhinoObject = oldObject;
      NewRhinoObject = newObject;
    }

    public Guid ObjectId => OldRhinoObject.Id;

    public RhinoObject OldRhinoObject { get; }

    public RhinoObject NewRhinoObject { get; }
  }

  public class RhinoDeselectAllObjectsEventArgs : EventArgs
  {
    internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc, int count)
    {
      Document = doc;
      ObjectCount = count;
    }

    internal RhinoDoc Document { get; }

    internal int ObjectCount { get; }
  }

  /// <summary>A reference to a document object (and, after a pick, the point where it was picked).</summary>
  public class ObjRef
  {
    readonly RhinoDoc doc;
    RhinoObject obj;
    internal Point3d selectionPoint = Point3d.Unset;

    public ObjRef(RhinoObject rhinoObject)
    {
      obj = rhinoObject;
      doc = rhinoObject?.Document ?? RhinoDoc.ActiveDoc;
      ObjectId = rhinoObject?.Id ?? Guid.Empty;
    }

    public ObjRef(RhinoDoc doc, Guid id)
    {
      this.doc = doc;
      ObjectId = id;
    }

    public ObjRef(Guid id) : this(RhinoDoc.ActiveDoc, id) { }

    public Guid ObjectId { get; }

    /// <summary>The object with this id now in the document (a replaced object's successor).</summary>
    public RhinoObject Object()
    {
      var current = doc?.Objects.FindId(ObjectId);
      return current ?? obj;
    }

    public GeometryBase Geometry() => Object()?.Geometry;

    public Curve Curve() => Geometry() as Curve;

    public Brep Brep()
    {
      switch (Geometry())
      {
        case Brep b: return b;
        case Extrusion e: return e.ToBrep();
        case Surface s: return s.ToBrep();
        default: return null;
      }
    }

    public Surface Surface()
    {
      switch (Geometry())
      {
        case Surface s: return s;
        case Brep b when b.Faces.Count == 1: return b.Faces[0];
        default: return null;
      }
    }

    public Mesh Mesh() => Geometry() as Mesh;

    public Point Point() => Geometry() as Point;

    public Point3d SelectionPoint() => selectionPoint;
  }

  /// <summary>A construction history record: the host keeps no history.</summary>
  public class HistoryRecord
  {
  }
}
