// Stand-in for Rhino's SDK: the document's object table. Adding, deleting, replacing,
// transforming and attribute changes raise the document's events and go into the open undo
// record, so they are undone with it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
  public class ObjectTable : IEnumerable<RhinoObject>
  {
    readonly RhinoDoc doc;
    // Every object ever added, deleted ones too (undo brings them back).
    readonly List<RhinoObject> all = new List<RhinoObject>();
    // The same objects by id (a replaced object and its replacement share one), so finding one
    // does not walk the whole table.
    readonly Dictionary<Guid, List<RhinoObject>> byId = new Dictionary<Guid, List<RhinoObject>>();

    internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

    internal List<RhinoObject> Live => all.Where(o => !o.deleted).ToList();

    public int Count => all.Count(o => !o.deleted);

    public IEnumerator<RhinoObject> GetEnumerator() => Live.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    // ---- adding ----

    internal Guid AddObject(RhinoObject obj, ObjectAttributes attributes)
    {
      if (obj == null) return Guid.Empty;
      if (attributes != null) obj.Attributes = attributes;
      else if (obj.Document == null && obj.Attributes.LayerIndex == 0) obj.Attributes.LayerIndex = doc.Layers.CurrentLayerIndex;
      if (obj.Id == Guid.Empty || WithId(obj.Id).Any(o => !ReferenceEquals(o, obj))) obj.Id = Guid.NewGuid();
      obj.Document = doc;
      obj.deleted = false;
      if (!WithId(obj.Id).Contains(obj)) Insert(all.Count, obj);
      obj.HostAddToDocument(doc);
      RhinoDoc.RaiseAdd(obj);
      doc.RecordUndo(() => Remove(obj));
      return obj.Id;
    }

    IEnumerable<RhinoObject> WithId(Guid id) =>
      byId.TryGetValue(id, out var list) ? list : Enumerable.Empty<RhinoObject>();

    void Insert(int position, RhinoObject obj)
    {
      all.Insert(position, obj);
      if (!byId.TryGetValue(obj.Id, out var list)) byId[obj.Id] = list = new List<RhinoObject>();
      list.Add(obj);
    }

    void Remove(RhinoObject obj)
    {
      if (obj.deleted) return;
      if (obj.selected) obj.Select(false);
      obj.deleted = true;
      obj.HostDeleteFromDocument(doc);
      RhinoDoc.RaiseDelete(obj);
    }

    void Undelete(RhinoObject obj)
    {
      if (!obj.deleted) return;
      obj.deleted = false;
      obj.HostAddToDocument(doc);
      RhinoDoc.RaiseUndelete(obj);
    }

    Guid AddGeometry(GeometryBase geometry, ObjectAttributes attributes)
    {
      if (geometry == null) return Guid.Empty;
      return AddObject(ObjectTypes.Create(geometry), attributes);
    }

    public Guid Add(GeometryBase geometry) => AddGeometry(geometry, null);

    public Guid Add(GeometryBase geometry, ObjectAttributes attributes) => AddGeometry(geometry, attributes);

    public Guid AddBrep(Brep brep) => AddGeometry(brep, null);

    public Guid AddBrep(Brep brep, ObjectAttributes attributes) => AddGeometry(brep, attributes);

    public Guid AddCurve(Curve curve) => AddGeometry(curve, null);

    public Guid AddCurve(Curve curve, ObjectAttributes attributes) => AddGeometry(curve, attributes);

    public Guid AddMesh(Mesh mesh) => AddGeometry(mesh, null);

    public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => AddGeometry(mesh, attributes);

    public Guid AddExtrusion(Extrusion extrusion, ObjectAttributes attributes) => AddGeometry(extrusion, attributes);

    public Guid AddPolyline(IEnumerable<Point3d> points) => AddPolyline(points, null);

    public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes attributes)
    {
      var list = points?.ToList();
      if (list == null || list.Count < 2) return Guid.Empty;
      return AddGeometry(new PolylineCurve(list), attributes);
    }

    public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform) => AddInstanceObject(instanceDefinitionIndex, instanceXform, null);

    public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
    {
      var def = doc.InstanceDefinitions[instanceDefinitionIndex];
      if (def == null || def.IsDeleted) return Guid.Empty;
      return AddObject(new InstanceObject(def, instanceXform), attributes);
    }

    public void AddRhinoObject(CustomBrepObject brepObject) => AddObject(brepObject, null);

    /// <summary>
    /// The history record is dropped, so the curve is added with no construction history, unlike
    /// Rhino, which stores the record with the new object.
    /// </summary>
    public void AddRhinoObject(CustomCurveObject curveObject, HistoryRecord history) => AddObject(curveObject, null);

    public void AddRhinoObject(CustomMeshObject meshObject) => AddObject(meshObject, null);

    // ---- finding ----

    public RhinoObject FindId(Guid id)
    {
      if (id == Guid.Empty) return null;
      return WithId(id).FirstOrDefault(o => o.Id == id && !o.deleted);
    }

    public RhinoObject Find(Guid id) => FindId(id);

    /// <summary>
    /// The viewport is not read: every live, visible clipping plane comes back, whereas Rhino
    /// returns only the planes that are active in the given viewport.
    /// </summary>
    public ClippingPlaneObject[] FindClippingPlanesForViewport(Display.RhinoViewport viewport)
    {
      return Live.OfType<ClippingPlaneObject>().Where(o => o.Visible).ToArray();
    }

    public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter)
    {
      return Live.Where(o => o.Visible && (o.ObjectType & typeFilter) != 0);
    }

    public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
    {
      foreach (var o in all)
      {
        if (o.deleted) { if (!settings.DeletedObjects) continue; }
        else if (!o.Visible) { if (!settings.HiddenObjects) continue; }
        else if (o.IsLocked) { if (!settings.LockedObjects) continue; }
        else if (!settings.NormalObjects) continue;
        if ((o.ObjectType & settings.ObjectTypeFilter) == 0) continue;
        yield return o;
      }
    }

    /// <summary>
    /// includeLights and includeGrips are not read, so every selected live object is returned,
    /// whereas in Rhino these flags decide whether selected lights and grips are included.
    /// </summary>
    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
    {
      return Live.Where(o => o.selected);
    }

    /// <summary>
    /// The objects under the pick line: custom kinds answer through their OnPick; the others
    /// when the line passes through their bounding box (grown by a small margin).
    /// </summary>
    public ObjRef[] PickObjects(Input.Custom.PickContext pickContext)
    {
      var result = new List<ObjRef>();
      if (pickContext == null) return result.ToArray();
      var line = pickContext.PickLine;
      foreach (var o in Live)
      {
        if (!o.Visible) continue;
        if (o.OverridesPick)
        {
          var picked = o.HostPick(pickContext)?.ToList();
          if (picked == null || picked.Count == 0) continue;
          o.HostPicked(pickContext, picked);
          result.AddRange(picked);
          continue;
        }
        var box = o.HostBoundingBox();
        if (!box.IsValid) continue;
        if (HitBox(line, box, doc.ModelAbsoluteTolerance * 10 + 1e-6, out var at))
        {
          var r = new ObjRef(o) { selectionPoint = at };
          result.Add(r);
        }
      }
      return result.ToArray();
    }

    /// <summary>Where an infinite line first meets a box, grown by margin on each side.</summary>
    internal static bool HitBox(Line line, BoundingBox box, double margin, out Point3d at)
    {
      at = Point3d.Unset;
      var from = line.From;
      var d = line.To - line.From;
      double t0 = double.NegativeInfinity, t1 = double.PositiveInfinity;
      double[] o = { from.X, from.Y, from.Z }, v = { d.X, d.Y, d.Z };
      double[] lo = { box.Min.X - margin, box.Min.Y - margin, box.Min.Z - margin };
      double[] hi = { box.Max.X + margin, box.Max.Y + margin, box.Max.Z + margin };
      for (int i = 0; i < 3; i++)
      {
        if (Math.Abs(v[i]) < 1e-12)
        {
          if (o[i] < lo[i] || o[i] > hi[i]) return false;
          continue;
        }
        double a = (lo[i] - o[i]) / v[i], b = (hi[i] - o[i]) / v[i];
        if (a > b) { var s = a; a = b; b = s; }
        t0 = Math.Max(t0, a);
        t1 = Math.Min(t1, b);
        if (t0 > t1) return false;
      }
      if (double.IsInfinity(t0)) t0 = 0;
      at = from + d * t0;
      return true;
    }

    // ---- deleting ----

    public bool Delete(RhinoObject obj) => Delete(obj, true, false);

    public bool Delete(RhinoObject obj, bool quiet) => Delete(obj, quiet, false);

    /// <summary>
    /// ignoreModes is not read, so locked and hidden objects are deleted too, whereas in Rhino a
    /// false value leaves objects that are locked, hidden, or on locked or hidden layers in place.
    /// </summary>
    public bool Delete(RhinoObject obj, bool quiet, bool ignoreModes)
    {
      if (obj == null || obj.deleted || obj.Document != doc) return false;
      var current = FindId(obj.Id);
      if (current == null) return false;
      Remove(current);
      doc.RecordUndo(() => Undelete(current));
      return true;
    }

    public bool Delete(Guid objectId, bool quiet) => Delete(FindId(objectId), quiet, false);

    // ---- replacing ----

    /// <summary>Puts newObject in the place of the object with oldId (same id, same attributes).</summary>
    bool ReplaceObject(Guid oldId, RhinoObject newObject, bool keepAttributes)
    {
      var old = FindId(oldId);
      if (old == null || newObject == null || ReferenceEquals(old, newObject)) return false;
      if (keepAttributes) newObject.Attributes = old.Attributes;
      newObject.Id = old.Id;
      newObject.Document = doc;
      newObject.deleted = false;
      bool wasSelected = old.selected;
      old.selected = false;
      if (all.Remove(newObject))
        foreach (var list in byId.Values) list.Remove(newObject);
      Insert(all.IndexOf(old) + 1, newObject);
      old.deleted = true;
      // The replace event comes first, while the old object is still hooked; then the new one is added, the old one leaves.
      RhinoDoc.RaiseReplace(old, newObject);
      newObject.HostAddToDocument(doc);
      old.HostDeleteFromDocument(doc);
      RhinoDoc.RaiseDelete(old);
      RhinoDoc.RaiseAdd(newObject);
      if (wasSelected) newObject.Select(true);
      doc.RecordUndo(() =>
      {
        if (newObject.deleted) return;
        newObject.deleted = true;
        newObject.selected = false;
        old.deleted = false;
        RhinoDoc.RaiseReplace(newObject, old);
        old.HostAddToDocument(doc);
        newObject.HostDeleteFromDocument(doc);
        RhinoDoc.RaiseDelete(newObject);
        RhinoDoc.RaiseAdd(old);
      });
      return true;
    }

    /// <summary>New geometry for an object: the object keeps its kind when the geometry fits it.</summary>
    bool ReplaceGeometry(Guid id, GeometryBase geometry)
    {
      var old = FindId(id);
      if (old == null || geometry == null) return false;
      RhinoObject replacement;
      // A plug-in's custom object given plain geometry becomes a plain object of that geometry.
      if (ObjectTypes.Create(geometry).GetType().IsAssignableFrom(old.GetType()) && !(old is InstanceObject)
          && old.GetType().Assembly == typeof(RhinoObject).Assembly)
      {
        replacement = old.HostCopy();
        replacement.Geometry = geometry;
      }
      else
      {
        replacement = ObjectTypes.Create(geometry);
      }
      return ReplaceObject(id, replacement, true);
    }

    public bool Replace(ObjRef objref, RhinoObject rhinoObject) => objref != null && ReplaceObject(objref.ObjectId, rhinoObject, true);

    public bool Replace(ObjRef objref, Curve curve) => objref != null && ReplaceGeometry(objref.ObjectId, curve);

    public bool Replace(Guid objectId, Brep brep) => ReplaceGeometry(objectId, brep);

    public bool Replace(Guid objectId, Curve curve) => ReplaceGeometry(objectId, curve);

    public bool Replace(Guid objectId, Mesh mesh) => ReplaceGeometry(objectId, mesh);

    // ---- duplicating and transforming ----

    public Guid Duplicate(RhinoObject source)
    {
      if (source == null || source.deleted) return Guid.Empty;
      var copy = source.HostCopy();
      copy.Id = Guid.NewGuid();
      return AddObject(copy, null);
    }

    public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal)
    {
      if (obj == null) return Guid.Empty;
      var source = FindId(obj.Id);
      if (source == null) return Guid.Empty;
      var copy = source.HostCopy();
      if (copy is InstanceObject io)
      {
        io.xform = xform * io.xform;
        io.Geometry = new InstanceReferenceGeometry(io.definition.Id, io.xform);
      }
      else if (copy.Geometry != null)
      {
        copy.Geometry.Transform(xform);
      }
      copy.HostTransform(xform);
      if (deleteOriginal)
        return ReplaceObject(source.Id, copy, true) ? source.Id : Guid.Empty;
      copy.Id = Guid.NewGuid();
      return AddObject(copy, null);
    }

    public Guid Transform(ObjRef objref, Transform xform, bool deleteOriginal) => Transform(objref?.Object(), xform, deleteOriginal);

    public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal) => Transform(FindId(objectId), xform, deleteOriginal);

    // ---- attributes: visibility, locking, the rest ----

    bool ChangeAttributes(RhinoObject obj, Action<ObjectAttributes> change)
    {
      if (obj == null || obj.deleted) return false;
      var before = obj.Attributes.Duplicate();
      var after = obj.Attributes.Duplicate();
      change(after);
      obj.Attributes = after;
      doc.RecordUndo(() => obj.Attributes = before);
      return true;
    }

    public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
    {
      if (newAttributes == null) return false;
      return ChangeAttributes(obj, a =>
      {
        var n = newAttributes.Duplicate();
        a.ColorSource = n.ColorSource; a.ObjectColor = n.ObjectColor; a.LayerIndex = n.LayerIndex;
        a.MaterialIndex = n.MaterialIndex; a.MaterialSource = n.MaterialSource; a.Name = n.Name;
        a.Visible = n.Visible; a.RenderMaterial = n.RenderMaterial; a.groups = n.groups; a.locked = n.locked;
      });
    }

    public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet) => ModifyAttributes(FindId(objectId), newAttributes, quiet);

    /// <summary>
    /// The mapping is never applied: the call only reports whether a live object has this id,
    /// whereas Rhino sets the texture mapping on that channel.
    /// </summary>
    public bool ModifyTextureMapping(Guid objId, int mappingChannelId, Render.TextureMapping mapping) => FindId(objId) != null;

    /// <summary>
    /// ignoreLayerMode is not read here, nor in Show, Lock and Unlock, so objects on locked or off
    /// layers change the same way either way, whereas in Rhino a false value stops the change for
    /// such objects.
    /// </summary>
    public bool Hide(Guid objectId, bool ignoreLayerMode)
    {
      var obj = FindId(objectId);
      if (obj == null) return false;
      obj.Select(false);
      return ChangeAttributes(obj, a => a.Visible = false);
    }

    public bool Hide(ObjRef objref, bool ignoreLayerMode) => objref != null && Hide(objref.ObjectId, ignoreLayerMode);

    public bool Show(Guid objectId, bool ignoreLayerMode) => ChangeAttributes(FindId(objectId), a => a.Visible = true);

    public bool Show(ObjRef objref, bool ignoreLayerMode) => objref != null && Show(objref.ObjectId, ignoreLayerMode);

    public bool Lock(Guid objectId, bool ignoreLayerMode)
    {
      var obj = FindId(objectId);
      obj?.Select(false);
      return ChangeAttributes(obj, a => a.locked = true);
    }

    public bool Lock(ObjRef objref, bool ignoreLayerMode) => objref != null && Lock(objref.ObjectId, ignoreLayerMode);

    public bool Unlock(Guid objectId, bool ignoreLayerMode) => ChangeAttributes(FindId(objectId), a => a.locked = false);

    // ---- selection ----

    public bool Select(Guid objectId) => Select(objectId, true);

    public bool Select(Guid objectId, bool select)
    {
      var obj = FindId(objectId);
      if (obj == null) return false;
      if (select && obj.IsLocked) return false;
      return obj.Select(select) != 0 || !select;
    }

    public bool Select(ObjRef objref, bool select) => objref != null && Select(objref.ObjectId, select);

    public int Select(IEnumerable<Guid> objectIds)
    {
      int n = 0;
      if (objectIds == null) return 0;
      foreach (var id in objectIds) if (Select(id, true)) n++;
      return n;
    }

    public int UnselectAll()
    {
      var selected = Live.Where(o => o.selected).ToList();
      foreach (var o in selected) o.Select(false);
      RhinoDoc.RaiseDeselectAll(doc, selected.Count);
      return selected.Count;
    }

    // ---- the host's own ----

    /// <summary>A click in a view with no command running: the nearest object under it is selected, else none.</summary>
    internal void ClickSelect(Display.RhinoView view, Display.RhinoViewport viewport, System.Drawing.Point screen, Point3d world)
    {
      var direction = viewport.CameraDirection;
      direction.Unitize();
      var camera = viewport.CameraLocation;
      using (var pc = new Input.Custom.PickContext())
      {
        pc.View = view;
        pc.PickStyle = Input.Custom.PickStyle.PointPick;
        pc.PickMode = Input.Custom.PickMode.Shaded;
        pc.SetPickTransform(viewport.GetPickTransform(screen));
        pc.PickLine = new Line(world - direction * 1e6, world + direction * 1e6);
        ObjRef best = null;
        double bestDepth = double.PositiveInfinity;
        foreach (var r in PickObjects(pc))
        {
          var o = r.Object();
          if (o == null || o.IsLocked) continue;
          var p = r.SelectionPoint();
          double depth = p.IsValid ? (p - camera) * direction : double.MaxValue;
          if (best == null || depth < bestDepth) { best = r; bestDepth = depth; }
        }
        var hit = best?.Object();
        if (hit == null) { UnselectAll(); return; }
        foreach (var o in Live.Where(o => o.selected && !ReferenceEquals(o, hit))) o.Select(false);
        hit.Select(true);
      }
    }

    /// <summary>The live object at a position ("#3" on the command line).</summary>
    internal RhinoObject AtPosition(int position)
    {
      var live = Live;
      return position >= 0 && position < live.Count ? live[position] : null;
    }

    /// <summary>Empties the table (a new document is opened).</summary>
    internal void Clear()
    {
      foreach (var o in Live) Remove(o);
      all.Clear();
      byId.Clear();
    }
  }
}
