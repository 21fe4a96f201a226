/*
 * Ties a Rhino curve object to a binding object that supplies its drawing, picking, hover,
 * selection and reactions to document changes, and adds two ghost types used only for display.
 * Bindings and curves point at each other, and BindCustomCurve keeps both links and the stored Id
 * in step. Before any replace, add or delete, the code sets the TransformOperation field.
 * OnReplacing, OnAddToDocument and OnDeleteFromDocument choose their branch from that field, and
 * OnAddToDocument resets it to None. Undo and redo are built by CacheBindingData from deep copies
 * of the binding: each handler registers the other, so the two keep alternating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UI;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Runtime;

namespace Welrolor
{
    /// <summary>
    /// Rhino curve object whose drawing, picking, hover and selection are handed to its Binding.
    /// </summary>
    public class CustomCurve : CustomCurveObject
    {
        public CustomCurveBindableBase Binding;
        /// <summary>
        /// Set before a document operation so that the add, delete and replace callbacks can tell
        /// what is happening; OnAddToDocument resets it to None.
        /// </summary>
        public TransformOperation TransformOperation;
        /// <summary>
        /// True from OnTransform until the object is added again or deleted; while it is true,
        /// OnDraw skips the binding's drawing.
        /// </summary>
        public bool Busy;
        /// <summary>
        /// Curve bounds inflated by 10 units, added to the scene bounds in OnCalculateBoundingBox.
        /// </summary>
        public BoundingBox BoundingBox;
        public Polyline CurvePolyline;
        /// <summary>
        /// Static, so it is shared by every instance: transforming many curves at once queues only
        /// one Idle redraw.
        /// </summary>
        private static bool _redrawAfterTransformQueued;

        public CustomCurve(Curve curve, CustomCurveBindableBase customBind) : base(curve)
        {
            Initiate();

            Binding = customBind;
            // Sets only the back-reference; CustomCurveId is set later, when BindCustomCurve is
            // called.
            customBind.CustomCurve = this;

            if (curve != null)
            {
                CalculatePolylineCurve(curve);
            }
        }

        /// <summary>
        /// Leaves Binding unset; when the source is a CustomCurve, OnDuplicate gives the copy its
        /// own binding.
        /// </summary>
        public CustomCurve()
        {
            Initiate();
        }

        /// <summary>
        /// Calling this more than once is harmless, because Initiate removes each handler before
        /// adding it again.
        /// </summary>
        public void RehookEvents()
        {
            Initiate();
        }

        /// <summary>
        /// Both events are static, so an instance that is not unhooked would still receive every
        /// replace and every bounding box calculation.
        /// </summary>
        public void UnhookEvents()
        {
            RhinoDoc.ReplaceRhinoObject -= OnReplacing;
            DisplayPipeline.CalculateBoundingBox -= OnCalculateBoundingBox;
        }

        public void CalculatePolylineCurve(Curve curve)
        {
            CurvePolyline = Welrolor.Geometry.ToPolyline(curve);
            // The polyline comes from the argument, while the box comes from this object's own
            // CurveGeometry. For example, a box from (0,0,0) to (5,5,0) inflates to (-10,-10,-10)
            // to (15,15,10).
            BoundingBox = CurveGeometry.GetBoundingBox(false);
            BoundingBox.Inflate(10);
        }

        /// <summary>
        /// Swaps in a new CustomCurve with the same binding and the given geometry. The new object
        /// carries ModifyingCustomCurveBinding, which matches no branch of OnAddToDocument, so
        /// adding it only resets the operation to None.
        /// </summary>
        public void UpdateCurveGeometry(Curve crv)
        {
            if (Binding is FeatureBase ftb)
            {
                ftb.PreserveCurveMatricesOnNextReplace = true;
                // Heights are applied only when SurfaceSlopeTools.AppliesTo accepts the pair; a
                // null curve skips this step.
                if (crv != null && SurfaceSlopeTools.AppliesTo(ftb, crv))
                    crv = SurfaceSlopeTools.ApplyHeightsToCurve(ftb.SurfaceSlope, crv);
            }

            CustomCurve newCurve = new(crv, Binding);
            // The constructor already set the back-reference; this call also records the new
            // curve's Id in CustomCurveId.
            Binding.BindCustomCurve(newCurve);

            if (crv != null)
                CalculatePolylineCurve(crv);

            newCurve.TransformOperation = TransformOperation = TransformOperation.ModifyingCustomCurveBinding;

            // This raises OnReplacing on this old object, which rebinds the binding to newCurve
            // and makes newCurve's binding the active one in edit mode.
            RhinoDoc.ActiveDoc.Objects.Replace(new ObjRef(this), newCurve);
        }

        private void DelayToRedraw(object sender, EventArgs e)
        {
            RhinoApp.Idle -= DelayToRedraw;
            RhinoDoc.ActiveDoc.Views.EnableRedraw(true, true, false);
        }

        /// <summary>
        /// Example: moving 20 curves calls OnTransform 20 times, but the flag lets only the first
        /// call subscribe, so redraw is turned back on once, at the next Idle.
        /// </summary>
        private static void QueueRedrawAfterTransform()
        {
            if (_redrawAfterTransformQueued)
                return;

            _redrawAfterTransformQueued = true;
            RhinoApp.Idle += RedrawAfterTransform;
        }

        private static void RedrawAfterTransform(object sender, EventArgs e)
        {
            RhinoApp.Idle -= RedrawAfterTransform;
            _redrawAfterTransformQueued = false;
            // The null check covers the case where no document is active by the time Idle fires.
            RhinoDoc.ActiveDoc?.Views.EnableRedraw(true, true, false);
        }

        /// <summary>
        /// Turns this object back into a plain curve as one undoable step. Events are unhooked
        /// first; otherwise OnReplacing would see the plain CurveObject and wrap it in a new
        /// CustomCurve again.
        /// </summary>
        public void RestoreBackToCurve()
        {
            UnhookEvents();
            CreateUndoableAction(undo =>
            {
                // The record begun here is closed by EndUndoRedoRecord in CreateUndoableAction,
                // even if the early return below is taken.
                Runtime.UndoRecord = RhinoDoc.ActiveDoc.BeginUndoRecord($"{UIStrings.Modifying} {GetType().Name} .");
                RhinoDoc.ActiveDoc.AddCustomUndoEvent(UIStrings.Modifying ?? "", undo);


                if (CurveGeometry.Disposed)
                    return;

                if (Binding is FeatureBase ftb)
                {
                    // The copy is taken before the replace, so the record holds the binding's
                    // state from before the change.
                    CustomCurveBindableBase bindingCopy = Binding.CreateDeepCopy();
                    // Any exception from the replace or from the record is swallowed, and the
                    // redraw below still runs.
                    try
                    {
                        RhinoDoc.ActiveDoc.Objects.Replace(new ObjRef(this), CurveGeometry);
                        ftb.CreateUndoRedoRecord(this, bindingCopy);
                    }
                    catch
                    {
                    }
                }
            },
            TransformOperation.ReplacingCustomCurveWithCurveObject);

            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Gives the duplicate a deep copy of the source binding under a new unique path name, so
        /// the two objects share no binding. It then marks the object as Copying, so that
        /// OnAddToDocument recomputes its polyline and calls Binding.OnCopying.
        /// </summary>
        protected override void OnDuplicate(RhinoObject source)
        {
            base.OnDuplicate(source);

            //Always check if the source is not null for custom curve.
            if (source is CustomCurve scrv)
            {
                CustomCurveBindableBase copy = scrv.Binding.CreateDeepCopy();
                copy.Name.Text = $"{ShapeStrings.Path} {ShapeUIHelpers.GetNextUniqueIndex(Runtime.ShapeData.GetAllFeatureBases().ToArray())}";
                copy.BindCustomCurve(this);
            }

            TransformOperation = TransformOperation.Copying;
        }

        /// <summary>
        /// RhinoDoc.ReplaceRhinoObject fires for every replace in every document, so only replaces
        /// of this object are handled. Replaces made while Undoing are left alone.
        /// </summary>
        private void OnReplacing(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (e.OldRhinoObject != this)
                return;

            if (TransformOperation == TransformOperation.Undoing)
                return;

            // With this value set, OnDeleteFromDocument on the old object does not call
            // Binding.OnDeletingFromDocument, because the binding lives on in the replacement.
            TransformOperation = TransformOperation.ReplacingCustomCurveWithCustomCurve;

            // If the new object is also a custom curve
            if (e.NewRhinoObject is CustomCurve newCrv)
            {
                CustomCurveBindableBase newBinding = newCrv.Binding;
                CustomCurveBindableBase oldBinding = Binding;
                // Hooks the new object's events and builds its polyline and box before the binding
                // is told about the swap.
                newCrv.Initiate();
                if (newCrv.CurveGeometry != null)
                {
                    newCrv.CalculatePolylineCurve(newCrv.CurveGeometry);
                }

                Binding?.OnReplacing(oldBinding, newBinding);

                // When the binding is shared, it is rebound so that its back-reference and
                // CustomCurveId follow the new object.
                if (newBinding == oldBinding)
                    oldBinding.BindCustomCurve(newCrv);

                Runtime.WelrolorEditMode.SetActiveBinding(newBinding);
            }
            else if (e.NewRhinoObject is CurveObject newCo)
            {
                if (Binding == null)
                    return;

                CustomCurve newCc = new(newCo.CurveGeometry, Binding);
                newCc.TransformOperation = TransformOperation.ReplacingCustomCurveWithCustomCurve;
                Binding?.BindCustomCurve(newCc);
                RhinoDoc.ActiveDoc.Objects.Replace(new ObjRef(this), newCc);
            }
        }

        /// <summary>
        /// Hooks the static events only for an object that is not deleted and whose curve is valid.
        /// If IsDeleted throws, the object is treated as unusable. Removing each handler before
        /// adding it keeps exactly one subscription per handler.
        /// </summary>
        protected virtual void Initiate()
        {
            try
            {
                if (IsDeleted)
                    return;
            }
            catch
            {
                return;
            }

            if (!CurveGeometry.IsValid)
                return;
            
            RhinoDoc.ReplaceRhinoObject -= OnReplacing;
            RhinoDoc.ReplaceRhinoObject += OnReplacing;
            DisplayPipeline.CalculateBoundingBox -= OnCalculateBoundingBox;
            DisplayPipeline.CalculateBoundingBox += OnCalculateBoundingBox;
        }

        /// <summary>
        /// Extends the scene bounds with the inflated box, so the display pipeline accounts for the
        /// area around the curve.
        /// </summary>
        protected virtual void OnCalculateBoundingBox(object sender, CalculateBoundingBoxEventArgs e)
        {
            e.IncludeBoundingBox(BoundingBox);
        }

        /// <summary>
        /// Redraw is turned off only outside a command; the queued Idle handler turns it back on.
        /// Copying is kept, so a copy that is also transformed still takes the copy branch when it
        /// is added.
        /// </summary>
        protected override void OnTransform(Transform transform)
        {
            if (!Command.InCommand())
            {
                RhinoDoc.ActiveDoc.Views.EnableRedraw(false, false, false);
            }

            QueueRedrawAfterTransform();
            if (TransformOperation != TransformOperation.Copying)
            {
                TransformOperation = TransformOperation.Transforming;
            }

            Busy = true;

            Binding?.OnTransform(transform);
        }

        protected override void OnDeleteFromDocument(RhinoDoc doc)
        {
            base.OnDeleteFromDocument(doc);
            // The binding is told about a removal only for a plain delete (None) or a conversion
            // back to a plain curve; deletes that are part of a replace or a transform skip it.
            if (TransformOperation == TransformOperation.None || TransformOperation == TransformOperation.ReplacingCustomCurveWithCurveObject)
                Binding?.OnDeletingFromDocument();
            UnhookEvents();
            Busy = false;
        }

        protected override void OnAddToDocument(RhinoDoc doc)
        {
            RhinoDoc.ReplaceRhinoObject -= OnReplacing;
            RhinoDoc.ReplaceRhinoObject += OnReplacing;
            // The domain becomes [0,1] on every add; for example, a curve with domain [0,12] is
            // reparameterized to [0,1].
            CurveGeometry.Domain = new Interval(0, 1); // Prevents crashing in 7.1
            if (TransformOperation == TransformOperation.Copying)
            {
                CalculatePolylineCurve(CurveGeometry);
                Binding?.OnCopying(this);
            }
            else if (TransformOperation == TransformOperation.ReplacingCurveObjectWithCustomCurve ||
                TransformOperation == TransformOperation.None)
            {
                //For undo redo record to delete
                if (!Runtime.Busy)
                {
                    // Taken before the binding changes; the snapshot's undo for this operation
                    // deletes the object.
                    EventHandler<CustomUndoEventArgs> customUndoOperation = CacheBindingData();

                    Runtime.UndoRecord = RhinoDoc.ActiveDoc.BeginUndoRecord($"{UIStrings.Modifying} {GetType().Name} .");
                    RhinoDoc.ActiveDoc.AddCustomUndoEvent(UIStrings.Modifying ?? "", customUndoOperation);
                }

                // When using Automatically create replacement objects for standard curves
                if (this != Binding?.CustomCurve)
                {
                    //Replace bound object with its parent. If the Binding is other shapes, then call its OnAddingToDocument implementation instead.
                    RhinoDoc.ActiveDoc.Objects.Delete(Binding?.CustomCurve);
                    Binding?.BindCustomCurve(this);
                }

                Binding?.OnAddingToDocument();

                if (!Runtime.Busy)
                    UndoRedoHelpers.EndUndoRedoRecord();
            }
            else if (TransformOperation == TransformOperation.ReplacingCustomCurveWithCustomCurve)
            {
                // A non-zero Runtime.UndoRecord means a record is already open, for example one
                // begun inside CreateUndoableAction. This add then joins that record and leaves
                // closing it to its owner.
                bool activeUndoRecord = Runtime.UndoRecord != 0u;
                if (!activeUndoRecord)
                {
                    EventHandler<CustomUndoEventArgs> customUndoOperation = CacheBindingData();

                    Runtime.UndoRecord = RhinoDoc.ActiveDoc.BeginUndoRecord($"{UIStrings.Modifying} {GetType().Name} .");
                    RhinoDoc.ActiveDoc.AddCustomUndoEvent(UIStrings.Modifying ?? "", customUndoOperation);
                }

                // A disposed back-reference is dropped and this object becomes the binding's
                // curve.
                if (Binding?.CustomCurve?.Disposed == true)
                {
                    Binding.CustomCurve = this;
                }

                // If another live CustomCurve still holds the binding, that object is replaced by
                // this one and stays bound, and this object is deleted.
                if (this != Binding?.CustomCurve)
                {
                    if (Binding?.CustomCurve != null)
                    {
                        //Replace View changes
                        Binding.CustomCurve.TransformOperation = TransformOperation.ReplacingCustomCurveWithCustomCurve;
                        RhinoDoc.ActiveDoc.Objects.Replace(new ObjRef(Binding.CustomCurve), this);
                        Binding?.BindCustomCurve(Binding.CustomCurve);
                        RhinoDoc.ActiveDoc.Objects.Delete(this);
                    }
                }

                if (!activeUndoRecord)
                    UndoRedoHelpers.EndUndoRedoRecord();

                Binding?.OnReplaced();
            }
            else if (TransformOperation == TransformOperation.Transforming)
            {
                Binding?.OnTransformed();
                CalculatePolylineCurve(CurveGeometry);
                Binding?.OnReplaced();
            }

            // Resetting here means the next delete or add is treated as a plain one; clearing Busy
            // lets OnDraw resume.
            TransformOperation = TransformOperation.None;
            base.OnAddToDocument(doc);
            Busy = false;
        }

        protected override void OnDraw(DrawEventArgs e)
        {
            if (e.Viewport.Id == Runtime.ViewportToIgnore?.Id)
                return;

            if (Busy)
                return;

            Binding?.OnDraw(e);
        }
        /// <summary>
        /// With PickDisabled set, the base pick only serves as a hit test; on a hit, the binding's
        /// OnOverridePick decides what is returned.
        /// </summary>
        protected override IEnumerable<ObjRef> OnPick(PickContext context)
        {
            
            if (Binding?.PickDisabled == true)
            {
                if (base.OnPick(context) != null)
                {
                    return Binding.OnOverridePick(context);
                }
                return null;
            }
            return base.OnPick(context);
        }

        protected override void OnSelectionChanged()
        {
            Binding?.OnSelectChanged();
        }

        /// <summary>
        /// Hover is ignored for disposed, hidden or locked objects.
        /// </summary>
        public void OnMouseHover(WelrolorMouseCallbackEventArgs e)
        {
            if (Disposed || !Visible)
                return;
            if (IsLocked)
                return;

            Binding.OnMouseHover(e);
        }

        /// <summary>
        /// Builds the undo handler for the current operation. It captures the operation, a deep
        /// copy of the binding taken now, and the layer position. On undo, the handler snapshots
        /// the binding as it is then and registers a redo handler, and that redo handler registers
        /// the same undo handler again, so undo and redo can alternate without limit.
        /// </summary>
        private EventHandler<CustomUndoEventArgs> CacheBindingData()
        {
            TransformOperation undoOperation = TransformOperation;
            CustomCurveBindableBase customCurveBindableBaseCopy = Binding.CreateDeepCopy();
            TerrainLayer parentLayer = (Binding as WelrolorPath)?.ParentLayer;
            // A binding that is not a WelrolorPath gives -1, the same value passed to
            // DelayToUpdateMesh for binding edits.
            int layerPosition = parentLayer?.GetPositionInLayerCalculation() ?? -1;

            // Declared first so that the lambda, and the redo lambda inside it, can refer to it.
            EventHandler<CustomUndoEventArgs> undoHandler = null;
            undoHandler = (sender, e) =>
            {
                // The state reached after the change, taken at undo time, which redo restores.
                CustomCurveBindableBase customCurveBindableBaseCopyAfterUndo = Binding.CreateDeepCopy();

                EventHandler<CustomUndoEventArgs> redoHandler = (sender1, ev) =>
                {
                    // Redo repeats the original step: additions re-add the binding, a conversion
                    // back to a plain curve deletes this object again, and edits restore the copy
                    // from after the change.
                    switch (undoOperation)
                    {
                        case TransformOperation.ReplacingCurveObjectWithCustomCurve:
                            e.Document.AddCustomUndoEvent(UIStrings.Modifying ?? "", undoHandler);
                            Binding.OnAddingToDocument();
                            break;
                        case TransformOperation.ReplacingCustomCurveWithCurveObject:
                            e.Document.AddCustomUndoEvent(UIStrings.Modifying ?? "", undoHandler);
                            if (!Disposed)
                                RhinoDoc.ActiveDoc.Objects.Delete(this);
                            break;
                        case TransformOperation.None:
                            e.Document.AddCustomUndoEvent(UIStrings.Modifying ?? "", undoHandler);
                            Binding.OnAddingToDocument();
                            break;
                        case TransformOperation.ModifyingCustomCurveBinding:
                            Binding.ReadFromDeepCopy(customCurveBindableBaseCopyAfterUndo);
                            e.Document.AddCustomUndoEvent(UIStrings.Modifying ?? "", undoHandler);
                            Runtime.ComputeTerrain.DelayToUpdateMesh(-1);
                            break;
                        default:
                            Binding.ReadFromDeepCopy(customCurveBindableBaseCopyAfterUndo);
                            ev.Document.AddCustomUndoEvent(UIStrings.Modifying ?? "", undoHandler);
                            if (Binding is FeatureBase ftn)
                            {
                                ftn.Boundary?.UpdateBoundary();
                            }
                            break;
                    }

                    RhinoApp.Idle += ClosePropertyPanelWhenIdle;
                    Runtime.ComputeTerrain.DelayToUpdateMesh(layerPosition);
                };

                // Undo reverses the step. A conversion back to a plain curve re-adds the binding,
                // an addition deletes this object, and edits restore the copy from before the
                // change.
                switch (undoOperation)
                {
                    case TransformOperation.ReplacingCustomCurveWithCurveObject:
                        e.Document.AddCustomUndoEvent(UIStrings.Modifying ?? "", redoHandler);
                        Binding.OnAddingToDocument();
                        break;
                    case TransformOperation.None:
                    case TransformOperation.ReplacingCurveObjectWithCustomCurve:
                        e.Document.AddCustomUndoEvent(UIStrings.Modifying ?? "", redoHandler);
                        if (!Disposed)
                        {
                            // Setting None first makes OnDeleteFromDocument call
                            // Binding.OnDeletingFromDocument for this delete.
                            TransformOperation = TransformOperation.None;
                            RhinoDoc.ActiveDoc.Objects.Delete(this);
                        }
                        break;
                    case TransformOperation.ModifyingCustomCurveBinding:
                        Binding.ReadFromDeepCopy(customCurveBindableBaseCopy);
                        e.Document.AddCustomUndoEvent(UIStrings.Modifying ?? "", redoHandler);
                        Runtime.ComputeTerrain.DelayToUpdateMesh(-1);
                        break;
                    default:
                        Binding.ReadFromDeepCopy(customCurveBindableBaseCopy);
                        // The polyline and box are rebuilt from the current geometry so that they
                        // match the restored binding.
                        CalculatePolylineCurve(CurveGeometry);
                        e.Document.AddCustomUndoEvent(UIStrings.Modifying ?? "", redoHandler);
                        if (Binding is FeatureBase ftn1)
                        {
                            ftn1.Boundary?.UpdateBoundary();
                        }
                        break;
                }

                Runtime.ComputeTerrain.DelayToUpdateMesh(layerPosition);

                RhinoApp.Idle += ClosePropertyPanelWhenIdle;
            };

            return undoHandler;
        }

        /// <summary>
        /// A one-shot Idle handler that rebuilds the property panel after undo or redo.
        /// </summary>
        private void ClosePropertyPanelWhenIdle(object sender, EventArgs e)
        {
            RhinoApp.Idle -= ClosePropertyPanelWhenIdle;
            Interface.RebuildPropertyPanelAfterUndo();
        }

        /// <summary>
        /// TransformOperation is set before CacheBindingData, so the snapshot records the right
        /// operation. The action is expected to begin the undo record and register the handler
        /// passed to it, and the record is closed right after. The binding is selected at the next
        /// Idle.
        /// </summary>
        public void CreateUndoableAction(Action<EventHandler<CustomUndoEventArgs>> actionToRecordUndo, TransformOperation transformOperation)
        {
            RhinoApp.Idle += RhinoApp_Idle;
            TransformOperation = transformOperation;
            var originalActionForUndo = CacheBindingData();
            actionToRecordUndo?.Invoke(originalActionForUndo);
            UndoRedoHelpers.EndUndoRedoRecord();
        }

        private void RhinoApp_Idle(object sender, EventArgs e)
        {
            RhinoApp.Idle -= RhinoApp_Idle;
            Binding.Select(true);
        }
    }
    /// <summary>
    /// A brep meant only for display: picking returns nothing, OnPicked does nothing, and the
    /// object is locked when added.
    /// </summary>
    public class CustomGhostBrep : CustomBrepObject
    {
        public CustomGhostBrep(Brep brep) : base(brep)
        {

        }


        public CustomGhostBrep()
        {
        }

        protected override IEnumerable<ObjRef> OnPick(PickContext context)
        {
            return null;
        }

        protected override void OnPicked(PickContext context, IEnumerable<ObjRef> pickedItems)
        {
        }

        protected override void OnAddToDocument(RhinoDoc doc)
        {
            base.OnAddToDocument(doc);
            doc.Objects.Lock(new ObjRef(this), true);
        }
    }

    /// <summary>
    /// A binding whose drawing goes through OnDrawGhostObject, which does nothing unless it is
    /// overridden.
    /// </summary>
    public abstract class CustomGhostCurveBinding : CustomCurveBindableBase
    {
        public CustomCurveBindableBase ParentBinding;

        internal override void OnDraw(DrawEventArgs e)
        {
            OnDrawGhostObject(e);
        }

        internal virtual void OnDrawGhostObject(DrawEventArgs e)
        {
        }
    }
}
