// Stand-in for Rhino's SDK: the document's components (layers, groups, materials, textures,
// block definitions), object attributes, the earth anchor point and the DocObjects enums.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
  /// <summary>Something the document keeps in a table: an id, a position and a name.</summary>
  public class ModelComponent : Runtime.CommonObject
  {
    Guid id = Guid.NewGuid();

    public virtual Guid Id
    {
      get => id;
      set => id = value;
    }

    public int Index { get; internal set; } = -1;

    public virtual string Name
    {
      get => name;
      set => name = value ?? "";
    }

    string name = "";
  }

  public class Layer : ModelComponent
  {
    public Layer() { }

    public Color Color { get; set; } = Color.Black;

    public bool IsDeleted { get; internal set; }

    public bool IsLocked { get; set; }

    public bool IsReference { get; internal set; }

    public bool IsVisible { get; set; } = true;

    public Guid ParentLayerId { get; set; } = Guid.Empty;

    public int RenderMaterialIndex { get; set; } = -1;

    internal void CopyFrom(Layer other)
    {
      Name = other.Name;
      Color = other.Color;
      IsLocked = other.IsLocked;
      IsVisible = other.IsVisible;
      ParentLayerId = other.ParentLayerId;
      RenderMaterialIndex = other.RenderMaterialIndex;
    }

    public static bool operator ==(Layer a, Layer b)
    {
      if (ReferenceEquals(a, b)) return true;
      if (a is null || b is null) return false;
      return a.Id == b.Id && a.Index == b.Index;
    }

    public static bool operator !=(Layer a, Layer b) => !(a == b);

    public override bool Equals(object obj) => obj is Layer l && this == l;

    public override int GetHashCode() => Id.GetHashCode();
  }

  public class Group : ModelComponent
  {
    internal Group() { }

    internal bool IsDeleted { get; set; }
  }

  public enum TextureType
  {
    None = 0,
    Bitmap = 1,
    Bump = 2,
    Transparency = 3,
    Environment = 4,
  }

  public class Texture : Runtime.CommonObject
  {
    public Texture() { }

    public string FileName { get; set; } = "";

    internal Texture Duplicate() => new Texture { FileName = FileName };
  }

  public class Material : ModelComponent
  {
    internal readonly Dictionary<TextureType, Texture> textures = new Dictionary<TextureType, Texture>();

    public Material() { }

    public static double MaxShine => 255.0;

    public bool IsDeleted { get; internal set; }

    public Color AmbientColor { get; set; } = Color.Black;

    public Color DiffuseColor { get; set; } = Color.FromArgb(128, 128, 128);

    public Color EmissionColor { get; set; } = Color.Black;

    public Color ReflectionColor { get; set; } = Color.White;

    public Color SpecularColor { get; set; } = Color.White;

    public Color TransparentColor { get; set; } = Color.White;

    public double Shine { get; set; }

    public double Transparency { get; set; }

    public double Reflectivity { get; set; }

    public double IndexOfRefraction { get; set; } = 1.0;

    public Guid RenderMaterialInstanceId { get; set; } = Guid.Empty;

    public Texture GetTexture(TextureType which)
    {
      return textures.TryGetValue(which, out var t) ? t : null;
    }

    public bool SetTexture(Texture texture, TextureType which)
    {
      if (texture == null || which == TextureType.None) return false;
      textures[which] = texture.Duplicate();
      return true;
    }

    public bool SetBitmapTexture(string filename)
    {
      if (string.IsNullOrEmpty(filename)) return false;
      textures[TextureType.Bitmap] = new Texture { FileName = filename };
      return true;
    }

    internal void CopyFrom(Material other)
    {
      Name = other.Name;
      AmbientColor = other.AmbientColor;
      DiffuseColor = other.DiffuseColor;
      EmissionColor = other.EmissionColor;
      ReflectionColor = other.ReflectionColor;
      SpecularColor = other.SpecularColor;
      TransparentColor = other.TransparentColor;
      Shine = other.Shine;
      Transparency = other.Transparency;
      Reflectivity = other.Reflectivity;
      IndexOfRefraction = other.IndexOfRefraction;
      RenderMaterialInstanceId = other.RenderMaterialInstanceId;
      textures.Clear();
      foreach (var kv in other.textures) textures[kv.Key] = kv.Value.Duplicate();
    }
  }

  /// <summary>A block definition: geometry kept apart from the model, placed by instances.</summary>
  public class InstanceDefinition : ModelComponent
  {
    internal readonly List<RhinoObject> objects = new List<RhinoObject>();
    internal RhinoDoc doc;

    internal InstanceDefinition() { }

    public string Description { get; internal set; } = "";

    public Point3d BasePoint { get; internal set; }

    public bool IsDeleted { get; internal set; }

    public int ObjectCount => objects.Count;

    public RhinoObject[] GetObjects() => objects.ToArray();

    /// <summary>The instances placing this definition (wheretoLook 0: the model).</summary>
    public InstanceObject[] GetReferences(int wheretoLook)
    {
      if (doc == null) return new InstanceObject[0];
      // wheretoLook is never read, so every call gives only the instances placed directly in the
      // model; in Rhino, 1 also gives nested references and 2 also checks other block definitions.
      return doc.Objects.OfType<InstanceObject>().Where(o => o.InstanceDefinition == this).ToArray();
    }
  }

  public class EarthAnchorPoint
  {
    public EarthAnchorPoint() { }

    public double EarthBasepointLatitude { get; set; }

    public double EarthBasepointLongitude { get; set; }

    public double EarthBasepointElevation { get; set; }

    public Point3d ModelBasePoint { get; set; } = new Point3d(0, 0, 0);

    public Vector3d ModelEast { get; set; } = new Vector3d(1, 0, 0);

    public Vector3d ModelNorth { get; set; } = new Vector3d(0, 1, 0);

    internal EarthAnchorPoint Duplicate() => (EarthAnchorPoint)MemberwiseClone();
  }

  /// <summary>A saved camera of a viewport: its world-to-screen transform.</summary>
  public class ViewportInfo
  {
    public ViewportInfo(Display.RhinoViewport viewport)
    {
      Viewport = viewport;
      if (viewport != null)
        WorldToScreen = viewport.GetTransform(CoordinateSystem.World, CoordinateSystem.Screen);
    }

    internal Display.RhinoViewport Viewport { get; }

    internal Transform WorldToScreen { get; } = Transform.Identity;
  }

  public class ConstructionPlane
  {
    public ConstructionPlane() { }

    public Plane Plane { get; set; } = Plane.WorldXY;

    public double GridSpacing { get; set; } = 1.0;
  }

  public enum CoordinateSystem
  {
    World = 0,
    Camera = 1,
    Clip = 2,
    Screen = 3,
  }

  [Flags]
  public enum ObjectType : uint
  {
    None = 0,
    Point = 1,
    Curve = 1 << 2,
    Surface = 1 << 3,
    Brep = 1 << 4,
    Mesh = 1 << 5,
    InstanceReference = 1 << 12,
    ClipPlane = 1 << 17,
    Extrusion = 1 << 20,
    SubD = 1 << 21,
    PolysrfFilter = 1 << 22,
    AnyObject = 0xFFFFFFFF,
  }

  public enum ObjectColorSource
  {
    ColorFromLayer = 0,
    ColorFromObject = 1,
    ColorFromMaterial = 2,
    ColorFromParent = 3,
  }

  public enum ObjectMaterialSource
  {
    MaterialFromLayer = 0,
    MaterialFromObject = 1,
    MaterialFromParent = 3,
  }

  public class ObjectAttributes : Runtime.CommonObject
  {
    internal List<int> groups = new List<int>();
    internal bool locked;

    public ObjectAttributes() { }

    public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;

    public Color ObjectColor { get; set; } = Color.Black;

    public int LayerIndex { get; set; }

    public int MaterialIndex { get; set; } = -1;

    public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;

    public string Name { get; set; } = "";

    public bool Visible { get; set; } = true;

    public Render.RenderMaterial RenderMaterial { get; set; }

    public void RemoveFromAllGroups() => groups.Clear();

    public ObjectAttributes Duplicate()
    {
      var copy = (ObjectAttributes)MemberwiseClone();
      copy.groups = new List<int>(groups);
      return copy;
    }
  }

  public class ObjectEnumeratorSettings
  {
    public ObjectEnumeratorSettings() { }

    public bool NormalObjects { get; set; } = true;

    public bool LockedObjects { get; set; } = true;

    public bool HiddenObjects { get; set; }

    public bool DeletedObjects { get; set; }

    public bool ReferenceObjects { get; set; } = true;

    public bool IncludeLights { get; set; }

    public bool IncludeGrips { get; set; } = true;

    internal ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
  }
}
