// Stand-in for Rhino's SDK: GetObject. Objects are chosen by their position in the object
// table: "#3", or "#1,#4" for several; selected objects count when pre-selection is on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Input.Custom
{
  public class GetObject : GetBaseClass
  {
    readonly List<ObjRef> picked = new List<ObjRef>();
    bool preSelect = true;
    int minCount = 1, maxCount = 1;

    public GetObject() { }

    public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;

    public bool DeselectAllBeforePostSelect { get; set; } = true;

    /// <summary>
    /// Stored but never read here, so picking one member of a group never brings in the rest,
    /// unlike Rhino, where this setting selects the whole group.
    /// </summary>
    public bool GroupSelect { get; set; }

    public bool ReferenceObjectSelect { get; set; } = true;

    /// <summary>
    /// Stored but never read here, so faces, edges or other sub-objects are never chosen, unlike
    /// Rhino, where this setting allows picking them.
    /// </summary>
    public bool SubObjectSelect { get; set; } = true;

    public void EnableClearObjectsOnEntry(bool enable) { }

    /// <summary>
    /// Ignored in this stub, unlike Rhino, where it turns the highlighting of chosen objects on or
    /// off.
    /// </summary>
    public void EnableHighlight(bool enable) { }

    public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => preSelect = enable;

    /// <summary>Chosen objects stay selected: the host keeps no per-getter selection.</summary>
    public void EnableUnselectObjectsOnExit(bool enable) { }

    public int ObjectCount => picked.Count;

    public ObjRef Object(int index) => index >= 0 && index < picked.Count ? picked[index] : null;

    public ObjRef[] Objects() => picked.ToArray();

    public GetResult Get() => GetMultiple(1, 1);

    /// <summary>Chooses objects: minimumNumber (at least one) up to maximumNumber (0: any number).</summary>
    public GetResult GetMultiple(int minimumNumber, int maximumNumber)
    {
      minCount = Math.Max(1, minimumNumber);
      maxCount = maximumNumber;
      picked.Clear();
      var doc = RhinoDoc.ActiveDoc;
      if (preSelect)
      {
        foreach (var o in doc.Objects.GetSelectedObjects(false, false))
          if (Fits(o)) picked.Add(new ObjRef(o));
        if (picked.Count >= minCount)
        {
          if (maxCount > 0 && picked.Count > maxCount) picked.RemoveRange(maxCount, picked.Count - maxCount);
          return result = GetResult.Object;
        }
        picked.Clear();
      }
      if (DeselectAllBeforePostSelect) doc.Objects.UnselectAll();
      return Read();
    }

    bool Fits(RhinoObject o)
    {
      if (o == null || !o.Visible || o.IsLocked) return false;
      var filter = GeometryFilter;
      if (filter == ObjectType.None || filter == ObjectType.AnyObject) return true;
      var type = o.ObjectType;
      if ((filter & ObjectType.PolysrfFilter) != 0) filter |= ObjectType.Brep;
      if ((filter & ObjectType.Surface) != 0 && type == ObjectType.Brep && o.Geometry is Geometry.Brep b && b.Faces.Count == 1) return true;
      return (type & filter) != 0;
    }

    internal override bool TakeWord(string word, out GetResult answer)
    {
      answer = GetResult.NoResult;
      if (word[0] != '#') return false;
      var doc = RhinoDoc.ActiveDoc;
      var chosen = new List<RhinoObject>();
      foreach (var part in word.Split(','))
      {
        var p = part.Trim().TrimStart('#');
        if (!int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out var position)) return false;
        var o = doc.Objects.AtPosition(position);
        if (!Fits(o))
        {
          RhinoApp.WriteLine("#" + p + " is not an object to choose here.");
          continue;
        }
        chosen.Add(o);
      }
      foreach (var o in chosen)
      {
        if (picked.Any(r => r.ObjectId == o.Id)) continue;
        if (maxCount > 0 && picked.Count >= maxCount) break;
        picked.Add(new ObjRef(o) { selectionPoint = o.HostBoundingBox().Center });
        o.Select(true);
      }
      if (picked.Count < minCount) return false;
      answer = GetResult.Object;
      return true;
    }

    internal override GetResult OnEnter()
    {
      if (picked.Count >= minCount) return GetResult.Object;
      return base.OnEnter();
    }
  }
}
