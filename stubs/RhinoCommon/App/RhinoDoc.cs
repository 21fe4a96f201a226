// Stand-in for Rhino's SDK: RhinoDoc, the document - its tables, tolerances, units, undo
// records (custom undo events are called back when undone) and its events.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
  public class RhinoDoc : IDisposable
  {
    static RhinoDoc active;

    /// <summary>The document commands work on; the host makes one at the first use.</summary>
    public static RhinoDoc ActiveDoc
    {
      // Reading this never gives null in this stub, since a document is made on demand; in Rhino
      // ActiveDoc can be null, so plug-in code still needs its null check there.
      get => active ?? (active = new RhinoDoc());
      internal set => active = value;
    }

    public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
    public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
    public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
    public static event EventHandler<DocumentOpenEventArgs> BeginOpenDocument;
    public static event EventHandler<DocumentEventArgs> CloseDocument;

    ObjectTable objects;
    LayerTable layers;
    GroupTable groups;
    MaterialTable materials;
    InstanceDefinitionTable instanceDefinitions;
    BitmapTable bitmaps;
    LightTable lights;
    StringTable strings;
    ViewTable views;
    Render.RenderMaterialTable renderMaterials;
    Render.GroundPlane groundPlane;
    EarthAnchorPoint earthAnchorPoint = new EarthAnchorPoint();

    internal RhinoDoc()
    {
      objects = new ObjectTable(this);
      layers = new LayerTable(this);
      groups = new GroupTable(this);
      materials = new MaterialTable(this);
      instanceDefinitions = new InstanceDefinitionTable(this);
      bitmaps = new BitmapTable();
      lights = new LightTable(this);
      strings = new StringTable();
    }

    public ObjectTable Objects => objects;
    public LayerTable Layers => layers;
    public GroupTable Groups => groups;
    public MaterialTable Materials => materials;
    public InstanceDefinitionTable InstanceDefinitions => instanceDefinitions;
    public BitmapTable Bitmaps => bitmaps;
    public LightTable Lights => lights;
    public StringTable Strings => strings;
    public ViewTable Views => views ?? (views = new ViewTable(this));
    public Render.RenderMaterialTable RenderMaterials => renderMaterials ?? (renderMaterials = new Render.RenderMaterialTable(this));
    public Render.GroundPlane GroundPlane => groundPlane ?? (groundPlane = new Render.GroundPlane());

    public EarthAnchorPoint EarthAnchorPoint
    {
      get => earthAnchorPoint.Duplicate();
      set => earthAnchorPoint = value?.Duplicate() ?? new EarthAnchorPoint();
    }

    /// <summary>The file the document was opened from or saved to, null when none.</summary>
    public string Path { get; internal set; }

    public double ModelAbsoluteTolerance { get; set; } = 0.001;

    public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180.0;

    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Meters;

    /// <summary>The running command's id, Guid.Empty when none runs.</summary>
    public Guid ActiveCommandId => Command.Running?.Id ?? Guid.Empty;

    public ObjectAttributes CreateDefaultAttributes()
    {
      return new ObjectAttributes { LayerIndex = layers.CurrentLayerIndex };
    }

    /// <summary>
    /// Only model units are named here: modelUnits is ignored, so passing false does not give the
    /// page unit system's name as it does in Rhino.
    /// </summary>
    public string GetUnitSystemName(bool modelUnits, bool capitalize, bool singular, bool abbreviate)
    {
      string name;
      switch (ModelUnitSystem)
      {
        case UnitSystem.Millimeters: name = abbreviate ? "mm" : singular ? "millimeter" : "millimeters"; break;
        case UnitSystem.Centimeters: name = abbreviate ? "cm" : singular ? "centimeter" : "centimeters"; break;
        case UnitSystem.Kilometers: name = abbreviate ? "km" : singular ? "kilometer" : "kilometers"; break;
        case UnitSystem.Inches: name = abbreviate ? "in" : singular ? "inch" : "inches"; break;
        case UnitSystem.Feet: name = abbreviate ? "ft" : singular ? "foot" : "feet"; break;
        // Meters and every unit system not listed above, such as yards or microns, get the meter
        // names in this stub, whereas Rhino names each unit system itself.
        default: name = abbreviate ? "m" : singular ? "meter" : "meters"; break;
      }
      if (capitalize && !abbreviate) name = char.ToUpperInvariant(name[0]) + name.Substring(1);
      return name;
    }

    /// <summary>A document apart from the active one; with a path, that file is read into it.</summary>
    public static RhinoDoc CreateHeadless(string file3dmPath)
    {
      var doc = new RhinoDoc();
      if (!string.IsNullOrEmpty(file3dmPath) && System.IO.File.Exists(file3dmPath))
        FileIO.HostFile.Read(doc, file3dmPath, false);
      return doc;
    }

    public void Dispose()
    {
      if (ReferenceEquals(this, active)) return;
      objects.Clear();
    }

    /// <summary>Reads a file into this document (OBJ: v/f as a mesh, l as polyline curves).</summary>
    public bool Import(string filePath) => FileIO.HostFile.Import(this, filePath);

    /// <summary>Writes the document and every plug-in's document data to a file.</summary>
    public bool WriteFile(string path, FileIO.FileWriteOptions options) => FileIO.HostFile.Write(this, path, options ?? new FileIO.FileWriteOptions());

    // ---- undo ----

    sealed class UndoRecord
    {
      public uint Serial;
      public string Name;
      public readonly List<Action> Undo = new List<Action>();
    }

    readonly List<UndoRecord> undoRecords = new List<UndoRecord>();
    UndoRecord openRecord;
    int openDepth;
    uint nextSerial = 1;
    bool undoing;

    public uint BeginUndoRecord(string description)
    {
      if (undoing) return 0;
      if (openRecord != null) { openDepth++; return openRecord.Serial; }
      openRecord = new UndoRecord { Serial = nextSerial++, Name = description ?? "" };
      openDepth = 1;
      return openRecord.Serial;
    }

    public bool EndUndoRecord(uint undoRecordSerialNumber)
    {
      if (openRecord == null || undoRecordSerialNumber == 0) return false;
      if (--openDepth > 0) return true;
      if (openRecord.Undo.Count > 0) undoRecords.Add(openRecord);
      openRecord = null;
      return true;
    }

    /// <summary>Adds a handler called back when the open undo record is undone.</summary>
    public bool AddCustomUndoEvent(string description, EventHandler<CustomUndoEventArgs> undoEvent)
    {
      if (undoing || openRecord == null || undoEvent == null) return false;
      var args = new CustomUndoEventArgs(this, description);
      // Here the handler runs only when Undo below replays the record, in reverse with the
      // record's other steps; Rhino also calls custom undo handlers on redo.
      openRecord.Undo.Add(() => undoEvent(this, args));
      return true;
    }

    /// <summary>Keeps an undo step in the open record (no record open: nothing is kept).</summary>
    internal void RecordUndo(Action undo)
    {
      if (undoing || openRecord == null) return;
      openRecord.Undo.Add(undo);
    }

    /// <summary>Undoes the last undo record: its steps in reverse order.</summary>
    internal bool Undo()
    {
      if (openRecord != null && openRecord.Undo.Count > 0 && Command.Running == null)
      {
        openDepth = 1;
        EndUndoRecord(openRecord.Serial);
      }
      if (undoRecords.Count == 0)
      {
        RhinoApp.WriteLine("Nothing to undo.");
        return false;
      }
      var record = undoRecords[undoRecords.Count - 1];
      undoRecords.RemoveAt(undoRecords.Count - 1);
      undoing = true;
      try
      {
        for (int i = record.Undo.Count - 1; i >= 0; i--) record.Undo[i]();
      }
      finally
      {
        undoing = false;
      }
      RhinoApp.WriteLine("Undoing " + record.Name);
      return true;
    }

    // ---- events ----

    internal static void RaiseAdd(RhinoObject obj) => AddRhinoObject?.Invoke(obj.Document, new RhinoObjectEventArgs(obj));
    internal static void RaiseDelete(RhinoObject obj) => DeleteRhinoObject?.Invoke(obj.Document, new RhinoObjectEventArgs(obj));
    internal static void RaiseUndelete(RhinoObject obj) => UndeleteRhinoObject?.Invoke(obj.Document, new RhinoObjectEventArgs(obj));
    internal static void RaiseReplace(RhinoObject oldObject, RhinoObject newObject) => ReplaceRhinoObject?.Invoke(newObject.Document, new RhinoReplaceObjectEventArgs(oldObject, newObject));
    internal static void RaiseDeselectAll(RhinoDoc doc, int count) => DeselectAllObjects?.Invoke(doc, new RhinoDeselectAllObjectsEventArgs(doc, count));

    /// <summary>
    /// A new document takes the active one's place (a full open): CloseDocument, then
    /// BeginOpenDocument with Merge false.
    /// </summary>
    internal static RhinoDoc OpenNew(string fileName)
    {
      var old = ActiveDoc;
      CloseDocument?.Invoke(old, new DocumentEventArgs(old));
      var doc = new RhinoDoc { Path = fileName };
      active = doc;
      BeginOpenDocument?.Invoke(doc, new DocumentOpenEventArgs(doc, fileName, false));
      return doc;
    }

    internal static void RaiseBeginOpen(RhinoDoc doc, string fileName, bool merge)
    {
      BeginOpenDocument?.Invoke(doc, new DocumentOpenEventArgs(doc, fileName, merge));
    }
  }

  public class DocumentEventArgs : EventArgs
  {
    internal DocumentEventArgs(RhinoDoc doc) { Document = doc; }

    public RhinoDoc Document { get; }
  }

  public class DocumentOpenEventArgs : DocumentEventArgs
  {
    internal DocumentOpenEventArgs(RhinoDoc doc, string fileName, bool merge) : base(doc)
    {
      FileName = fileName;
      Merge = merge;
    }

    public string FileName { get; }

    public bool Merge { get; }
  }
}
