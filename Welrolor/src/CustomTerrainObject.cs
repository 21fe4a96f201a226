/*
 * Wraps a terrain as a Rhino custom mesh object that sends drawing, picking, hover, selection,
 * transform and document events to its bound Terrain. Because Rhino replaces, copies and
 * transforms objects by deleting and re-adding them, the TransformOperation field records which of
 * these is under way; OnTransform, OnDuplicate, OnReplacing and UpdateMeshGeometry set it,
 * OnAddToDocument branches on it and then resets it to None. CacheBindingData snapshots the
 * terrain into undo and redo handlers that re-register each other, so undo and redo can keep
 * alternating. The replace and bounding-box handlers are static Rhino events, hooked in Initiate
 * and OnAddToDocument and unhooked on delete or restore.
 */
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using Rhino.Display;
using Rhino;

namespace Welrolor;

public class CustomTerrainObject : Rhino.DocObjects.Custom.CustomMeshObject
{
    public GeometryBase OriginalGeometry;
    /// <summary>
    /// The constructor taking a terrain also sets terrain.CustomTerrain to the new object, so the
    /// most recently constructed wrapper becomes the terrain's bound object.
    /// </summary>
    public Terrain Terrain;
    public TransformOperation TransformOperation;
    /// <summary>
    /// Set by OnTransform so OnDraw skips drawing while a transform is in progress; cleared when
    /// the object is added to or deleted from the document.
    /// </summary>
    public bool Busy;
    public BoundingBox BoundingBox;
    public CustomTerrainObject(Mesh mesh, Terrain terrain) : base(mesh) 
    {
        // Called before Terrain is assigned; Initiate only hooks events and does not read Terrain.
        Initiate();
        Terrain = terrain;
        terrain.CustomTerrain = this;
    }
    public CustomTerrainObject()
    {
        Initiate();
    }

    public void UnhookEvents()
    {
        RhinoDoc.ReplaceRhinoObject -= OnReplacing;
        DisplayPipeline.CalculateBoundingBox -= OnCalculateBoundingBox;
    }

    

    public void UpdateMeshGeometry(Mesh mesh)
    {
        var newCustomObj = new CustomTerrainObject(mesh, Terrain);
        // Both the old and the new object are flagged, so the old one's delete and the new one's
        // add are treated as a replacement and not as a user delete or add.
        TransformOperation = newCustomObj.TransformOperation = TransformOperation.ReplacingCustomCurveWithCustomCurve;
        RhinoDoc.ActiveDoc.Objects.Replace(new ObjRef(this), newCustomObj);
    }

    public void RestoreBackToOriginalObject()
    {
        if (OriginalGeometry == null)
        {
            RhinoApp.WriteLine("OriginalGeometry is null");
            return;
        }

        // Unhooked first so that the delete below does not run OnReplacing or keep this object's
        // bounding-box handler attached.
        UnhookEvents();

        var action = CacheBindingData();

        Runtime.UndoRecord = RhinoDoc.ActiveDoc.BeginUndoRecord($"{UI.UIStrings.Modifying} {GetType().Name} .");
        RhinoDoc.ActiveDoc.AddCustomUndoEvent($"{UI.UIStrings.Modifying}", action);

        // The attributes are duplicated before the delete so the restored geometry keeps this
        // object's layer, name and other attributes.
        var attributes = Attributes.Duplicate();
        RhinoDoc.ActiveDoc.Objects.Delete(Id, true);
        var objRef = RhinoDoc.ActiveDoc.Objects.Add(OriginalGeometry, attributes);
        RhinoApp.WriteLine($"Restored object: {objRef}");
        RhinoDoc.ActiveDoc.Views.Redraw();

        UndoRedoHelpers.EndUndoRedoRecord();
    }

    protected override void OnDuplicate(RhinoObject source)
    {
        base.OnDuplicate(source);
        if (source is CustomTerrainObject copiedObj)
        {
            var newTerrain = copiedObj.Terrain.CreateDeepCopy();
            newTerrain.Name.Text = copiedObj.Terrain.Name.Text + " " + UI.UIStrings.Copy;
            newTerrain.BindCustomTerrain(this);
        }
        TransformOperation = TransformOperation.Copying;
    }

    private void OnReplacing(object sender, RhinoReplaceObjectEventArgs e)
    {
        // ReplaceRhinoObject is static and fires for every object, so each instance handles only
        // its own replacement.
        if (e.OldRhinoObject != this) return;

        if (TransformOperation == TransformOperation.Undoing)
        {
            return;
        }

        // OnAddToDocument has been called by the replace
        TransformOperation = TransformOperation.ReplacingCustomCurveWithCustomCurve;

        // When the result is still a terrain object, it is re-hooked and bound to the same
        // terrain; an object that was mid-transform gets the WhileTransform flag.
        if (e.NewRhinoObject is CustomTerrainObject newCustomTerrain)
        {
            newCustomTerrain.Initiate();
            newCustomTerrain.TransformOperation = newCustomTerrain.TransformOperation == TransformOperation.Transforming ? TransformOperation.ReplacingCustomCurveWithCustomCurveWhileTransform : TransformOperation.ReplacingCustomCurveWithCustomCurve;
            Terrain?.BindCustomTerrain(newCustomTerrain);
        }

        else if (e.NewRhinoObject is MeshObject meshObject) // only occurring when in command
        {
            if (Terrain == null) return;
            // A replacement that produced a plain mesh is wrapped again in a terrain object and
            // replaced once more, so the terrain stays represented by a CustomTerrainObject.
            var newCustomObj = new CustomTerrainObject(meshObject.MeshGeometry, Terrain);
            newCustomObj.TransformOperation = TransformOperation.ReplacingCustomCurveWithCustomCurve;
            Terrain?.BindCustomTerrain(newCustomObj);
            RhinoDoc.ActiveDoc.Objects.Replace(new ObjRef(this), newCustomObj);
        } 
    }

    public override string ShortDescription(bool plural)
    {
        return plural ? $"Terrain" : "Terrain"; 
    }

    public void Initiate()
    {
        try
        {
            // IsDeleted can throw on an object without a live document record, which is treated
            // like a deleted object.
            if (IsDeleted) return;
        }
        catch
        {
            return;
        }

        if (!MeshGeometry.IsValid) return;

        // Removing before adding keeps a handler from being attached twice when Initiate runs more
        // than once on the same instance.
        RhinoDoc.ReplaceRhinoObject -= OnReplacing;
        RhinoDoc.ReplaceRhinoObject += OnReplacing;

        DisplayPipeline.CalculateBoundingBox -= OnCalculateBoundingBox;
        DisplayPipeline.CalculateBoundingBox += OnCalculateBoundingBox;
    }

    public void OnCalculateBoundingBox(object sender, CalculateBoundingBoxEventArgs e)
    {
        e.IncludeBoundingBox(BoundingBox);
    }

    protected override void OnTransform(Transform transform)
    {
        // A transform applied to a copy keeps the Copying flag so OnAddToDocument still runs the
        // copy branch.
        if (TransformOperation != TransformOperation.Copying)
            TransformOperation = TransformOperation.Transforming;
        Busy = true;
        Terrain?.OnTransform(transform);
        RhinoDoc.ActiveDoc.Views.EnableRedraw(true, true, true);// force redraw to refresh bounding boxes
    }

    protected override void OnPicked(PickContext context, IEnumerable<ObjRef> pickedItems)
    {
        base.OnPicked(context, pickedItems);
    }

    protected override void OnDeleteFromDocument(RhinoDoc doc)
    {
        base.OnDeleteFromDocument(doc);
        // Only a plain delete notifies the terrain; deletes caused by replacing, copying or
        // transforming leave it untouched.
        if (TransformOperation == TransformOperation.None)
        {
            Terrain?.OnDeletingFromDocument();
        }
        UnhookEvents();
        Busy = false;
    }

    protected override void OnAddToDocument(RhinoDoc doc)
    {
        RhinoDoc.ReplaceRhinoObject -= OnReplacing;
        RhinoDoc.ReplaceRhinoObject += OnReplacing;
        if (TransformOperation == TransformOperation.Copying)
        {
            Terrain?.OnCopying(this);
        }
        else if (TransformOperation == TransformOperation.None)
        {
            // A plain add, such as a paste or the re-add of an undone delete, gets its own undo
            // record whose undo action deletes the object again.
            var action = CacheBindingData();

            Runtime.UndoRecord = RhinoDoc.ActiveDoc.BeginUndoRecord($"{UI.UIStrings.Modifying} {GetType().Name} .");
            RhinoDoc.ActiveDoc.AddCustomUndoEvent($"{UI.UIStrings.Modifying}", action);

            if (this != Terrain?.CustomTerrain) // if CustomTerrain is not this custom object, then it is a copy of it.
            {
                RhinoDoc.ActiveDoc.Objects.Delete(Terrain?.CustomTerrain);
                Terrain?.BindCustomTerrain(this);
            }

            Terrain?.OnAddingToDocument();

            UndoRedoHelpers.EndUndoRedoRecord();
        }
        else if (TransformOperation == TransformOperation.ReplacingCustomCurveWithCustomCurve)
        {
            // Runtime.UndoRecord is non-zero when an enclosing record is already open, such as the
            // one started in CreateUndoableAction; in that case no record is begun or ended here.
            var alreadyInAction = Runtime.UndoRecord != uint.MinValue;

            if (!alreadyInAction)
            {
                var action = CacheBindingData();

                Runtime.UndoRecord = RhinoDoc.ActiveDoc.BeginUndoRecord($"{UI.UIStrings.Modifying} {GetType().Name} .");
                RhinoDoc.ActiveDoc.AddCustomUndoEvent($"{UI.UIStrings.Modifying}", action);
            }

            // If the terrain's bound object has been disposed, this object takes its place.
            if (Terrain?.CustomTerrain?.Disposed == true)
            {
                Terrain.CustomTerrain = this;
            }

            // When the terrain is still bound to another live object, that object is put back in
            // place of this one and this one is deleted.
            if (this != Terrain?.CustomTerrain)
            {
                if (Terrain?.CustomTerrain != null)
                {
                    Terrain.CustomTerrain.TransformOperation = TransformOperation.ReplacingCustomCurveWithCustomCurve;
                    RhinoDoc.ActiveDoc.Objects.Replace(new ObjRef(this), Terrain.CustomTerrain);
                    Terrain?.BindCustomTerrain(Terrain.CustomTerrain);
                    RhinoDoc.ActiveDoc.Objects.Delete(this);
                }
            }

            if (!alreadyInAction)
            {
                UndoRedoHelpers.EndUndoRedoRecord();
            }

            Terrain?.OnReplacing();
        }

        // Every branch, including Transforming and the WhileTransform replace, ends by clearing
        // the flag, so the next add is treated as a plain add unless a flag is set again.
        TransformOperation = TransformOperation.None;
        base.OnAddToDocument(doc);
        Busy = false;
    }

    protected override void OnDraw(DrawEventArgs e)
    {
        if (e.Viewport?.Id == Runtime.ViewportToIgnore?.Id) return;
        if (Busy) return;
        Terrain?.OnDraw(this, e);
    }

    protected override void OnSelectionChanged()
    {
        base.OnSelectionChanged();
        Terrain.OnSelectionChanged();
    }

    protected override IEnumerable<ObjRef> OnPick(PickContext context)
    {
        // With picking disabled, the base mesh pick only acts as a hit test: on a hit the terrain
        // supplies the result, and otherwise nothing is picked.
        if (Terrain?.PickDisabled == true)
        {
            var found = base.OnPick(context);
            return found != null ? Terrain.OnOverridePick(context) : null;
        }
        return Terrain.OnPick(context);
    }

    public void OnMouseHover(WelrolorMouseCallbackEventArgs e)
    {
        if (Disposed || !Visible) return;
        if (IsLocked) return;
        Terrain.OnMouseHover(e);
    }

    /// <summary>
    /// Snapshots the terrain now and returns an undo handler. On undo it snapshots the current
    /// state for redo, then deletes the object if the recorded operation was None (an add) or
    /// restores the earlier snapshot. It then registers a redo handler that re-adds or re-applies
    /// the later snapshot and registers undoAction again, so add, undo, redo, undo alternates
    /// between deleting and re-adding.
    /// </summary>
    private EventHandler<CustomUndoEventArgs> CacheBindingData()
    {
        Terrain customTerrainBaseCopy = Terrain.CreateDeepCopy();
        TransformOperation undoOperation = TransformOperation;

        EventHandler<CustomUndoEventArgs> undoAction = null;
        undoAction = (sender, e) =>
        {
            var customCurveBindableBaseCopyAfterUndo = Terrain.CreateDeepCopy();

            if (undoOperation == TransformOperation.None) // delete
                RhinoDoc.ActiveDoc.Objects.Delete(this);
            else
                Terrain.ReadFromDeepCopy(customTerrainBaseCopy);

            e.Document.AddCustomUndoEvent($"{UI.UIStrings.Modifying}", (sender, ev) =>
            {
                if (undoOperation == TransformOperation.None) // in the case we deleted
                    Terrain.OnAddingToDocument();
                else
                    Terrain.ReadFromDeepCopy(customCurveBindableBaseCopyAfterUndo);
                ev.Document.AddCustomUndoEvent($"{UI.UIStrings.Modifying}", undoAction);
            });
        };
        return undoAction;
    }

    /// <summary>
    /// To call this method, you need to call a series of edit commands in the action before calling this method in order to get an undo in LIFO order.
    /// </summary>
    /// <param name="actionToRecordUndo"></param>
    /// <param name="replacingWithCustomCurve"></param>
    public void CreateUndoableAction(Action<EventHandler<CustomUndoEventArgs>> actionToRecordUndo, bool replacingWithCustomCurve = true)
    {
        if (replacingWithCustomCurve)
        {
            TransformOperation = TransformOperation.ReplacingCustomCurveWithCustomCurve;
        }

        // The snapshot is taken before the caller's edits run, so undoing restores the state from
        // before them.
        var undoAction = CacheBindingData();

        actionToRecordUndo?.Invoke(undoAction);
        UndoRedoHelpers.EndUndoRedoRecord();
    }
}
