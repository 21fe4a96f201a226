/*
 * Makes two Welrolor operations undoable in Rhino: adding a shape curve, and closing Welrolor,
 * which turns Welrolor curves back into plain curves, puts the original terrain surface back and
 * empties the model collections. Each operation opens an undo record kept in Runtime.UndoRecord
 * and registers a custom undo handler. Each handler registers its opposite when it runs, so undo
 * and redo keep alternating. EndUndoRedoRecord then closes the record. Closing snapshots layers,
 * terrain and base features into lists that the handlers capture, and features whose curve is
 * still plain are queued in _pendingRewrap until Rhino is idle.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welrolor
{
    /// <summary>
    /// Stateless static helpers, apart from _pendingRewrap, which holds work that RebindFeature
    /// queues and RewrapWhenIdle drains.
    /// </summary>
    public class UndoRedoHelpers
    {
        /// <summary>
        /// Records the curve that was just added. Undo removes the feature from its layer and swaps
        /// its document object for its current geometry. Redo puts the feature back and wraps the
        /// geometry that was snapshotted here in a new CustomCurve.
        /// </summary>
        public static void UndoAddShapeCurveToDocument(TerrainLayer activeLayer, FeatureBase featureBase)
        {
            Runtime.UndoRecord = RhinoDoc.ActiveDoc.BeginUndoRecord("Adding WelrolorCurve");

            var existingCurve = featureBase.CustomCurve;
            // The duplicate is taken now, so every redo rebuilds the curve from the geometry as it
            // was at this moment, not from later edits.
            var crv = featureBase.CustomCurve.CurveGeometry.DuplicateCurve();

            void UndoE(object sender, Rhino.Commands.CustomUndoEventArgs e)
            {
                activeLayer.FeatureCollection.Remove(featureBase);
                // Set before Replace so the CustomCurve does not react to the swap, as in
                // ConvertCustomCurveToPlainCurve.
                featureBase.CustomCurve.TransformOperation = TransformOperation.Undoing;
                var objRef = new ObjRef(RhinoDoc.ActiveDoc, featureBase.CustomCurve.Id);
                RhinoDoc.ActiveDoc.Objects.Replace(objRef, featureBase.CustomCurve.CurveGeometry);

                // Registering ReUndoE from inside the undo handler is what makes Rhino's redo call
                // it.
                e.Document.AddCustomUndoEvent(ShapeStrings.Modifying + " " + ShapeStrings.ShapeCurve + ".", ReUndoE);
            }

            void ReUndoE(object sender, Rhino.Commands.CustomUndoEventArgs e)

            {
                // Without this check, a redo while the feature is still listed would add it a
                // second time.
                if (!activeLayer.FeatureCollection.Contains(featureBase))
                {
                    activeLayer.FeatureCollection.Insert(0, featureBase);
                }

                // The document object is looked up by the old curve's Id before BindCustomCurve
                // runs, so the replace lands on the same object and the feature then points at the
                // new wrapper.
                CustomCurve newCust = new CustomCurve(crv, (CustomCurveBindableBase)(object)featureBase);
                var objRef = new ObjRef(RhinoDoc.ActiveDoc, featureBase.CustomCurve.Id);
                RhinoDoc.ActiveDoc.Objects.Replace(objRef, newCust);

                featureBase.BindCustomCurve(newCust);
                e.Document.AddCustomUndoEvent(ShapeStrings.Modifying + " " + ShapeStrings.ShapeCurve + ".", UndoE);
            }
            // The first registration is the undo side, and the handlers swap roles from here on.
            RhinoDoc.ActiveDoc.AddCustomUndoEvent("Adding WelrolorCurve" + " .", UndoE);

            EndUndoRedoRecord();
        }

        // ------------------------------------------------------------------
        // "Closing Welrolor" is undoable: the Welrolor curves go back to plain
        // curves and the terrain goes back to its original geometry; an undo
        // restores the Welrolor model and rebinds its features.
        // ------------------------------------------------------------------

        // Path curves that are wrapped again once Rhino is idle.
        static readonly List<KeyValuePair<FeatureBase, Guid>> _pendingRewrap =
            new List<KeyValuePair<FeatureBase, Guid>>();

        /// <summary>
        /// Returns without opening a record when there is no active document. The order is: begin
        /// the record, turn edit mode off, take the snapshots, register UndoE, tear down with
        /// Runtime.Busy set, then end the record.
        /// </summary>
        public static void ClosingWelrolor()
        {
            Rhino.RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // Saved so the finally block restores the caller's Busy flag instead of forcing it to
            // false.
            var wasBusy = Runtime.Busy;

            Runtime.UndoRecord = doc.BeginUndoRecord("Closing Welrolor");

            Runtime.EditModeOn.Active = false;

            // Snapshot the Welrolor model so an undo restores it in full.
            var cachedLayers = Runtime.ShapeData.LayersCollection.Cast<object>().ToList();
            var cachedTerrain = Runtime.ShapeData.Terrain.Cast<object>().ToList();
            // Starts empty and is filled later by ClearWelrolorCollections at the teardown step.
            // The handlers capture this same list, and featureToId the same way, so UndoE sees the
            // filled contents.
            var cachedBaseFeatures = new List<object>();
            // featureBase -> the plain curve that replaced its CustomCurve
            var featureToId = new Dictionary<FeatureBase, Guid>();

            // Restores layers, base features and terrain from the snapshots while Busy is set,
            // then rebinds each converted feature to its curve id.
            void UndoE(object sender, Rhino.Commands.CustomUndoEventArgs e)
            {
                Rhino.RhinoDoc undoDoc = e.Document ?? RhinoDoc.ActiveDoc;
                var busy = Runtime.Busy;
                Runtime.Busy = true;
                try
                {
                    Runtime.ShapeData.LayersCollection.Clear();
                    foreach (var layer in cachedLayers)
                        Runtime.ShapeData.LayersCollection.Add(layer);

                    // ClearWelrolorCollections removes from index 0 until one layer remains, so
                    // the base layer it kept was the last one in the snapshot. That is where the
                    // cached features go back.
                    if (Runtime.ShapeData.LayersCollection.Count > 0 &&
                        Runtime.ShapeData.LayersCollection[Runtime.ShapeData.LayersCollection.Count - 1] is TerrainLayer restoredLayer)
                    {
                        restoredLayer.FeatureCollection.Clear();
                        foreach (var feature in cachedBaseFeatures)
                            restoredLayer.FeatureCollection.Add(feature);
                    }

                    while (Runtime.ShapeData.Terrain.Count > 0)
                        Runtime.ShapeData.Terrain.RemoveAt(0);

                    foreach (var terrain in cachedTerrain)
                        Runtime.ShapeData.Terrain.Add(terrain);

                    // Only features whose curve was actually converted appear in featureToId. Any
                    // other feature comes back into the collections without being rebound here.
                    foreach (var pair in featureToId)
                        RebindFeature(undoDoc, pair.Key, pair.Value);
                }
                catch (Exception ex)
                {
                    // The exception is logged and not rethrown, so Busy is restored and the steps
                    // after the try still run.
                    RhinoApp.WriteLine("Welrolor: undo of closing failed - " + ex.Message);
                }
                finally
                {
                    Runtime.Busy = busy;
                }

                // These steps sit outside the try, so edit mode and the terrain recomputation run
                // even when the restore failed.
                Runtime.EditModeOn.Active = true;
                Runtime.ComputeTerrain.CreateBaseAndCuttingBoundaryPoints(-1);
                Runtime.ComputeTerrain.DelayToUpdateMesh(-1);
                undoDoc.Views.Redraw();

                e.Document.AddCustomUndoEvent("Closing Welrolor", RedoE);
            }

            // Registers UndoE before it tears down, so the undo/redo chain survives a failure in
            // the teardown below. Redo unhooks the features and clears the collections; unlike the
            // first close, it calls no curve or terrain conversion.
            void RedoE(object sender, Rhino.Commands.CustomUndoEventArgs e)
            {
                Rhino.RhinoDoc redoDoc = e.Document ?? RhinoDoc.ActiveDoc;
                e.Document.AddCustomUndoEvent("Closing Welrolor", UndoE);

                Runtime.EditModeOn.Active = false;

                var busy = Runtime.Busy;
                Runtime.Busy = true;
                try
                {
                    foreach (var feature in Runtime.ShapeData.GetAllFeatureBases().ToList())
                        UnhookFeature(feature);

                    // Passing null leaves the snapshot from the first close untouched.
                    ClearWelrolorCollections(null);

                    while (Runtime.ShapeData.Terrain.Count > 0)
                        Runtime.ShapeData.Terrain.RemoveAt(0);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Welrolor: redo of closing failed - " + ex.Message);
                }
                finally
                {
                    Runtime.Busy = busy;
                }

                redoDoc.Views.Redraw();
            }

            // Registered inside the open record, before the teardown, so the undo entry exists
            // even if the teardown throws.
            doc.AddCustomUndoEvent("Closing Welrolor", UndoE);

            Runtime.Busy = true;
            try
            {
                // Must run before ClearWelrolorCollections, because GetAllFeatureBases reads the
                // collections that the next call empties.
                TearDownWelrolorObjects(doc, featureToId);
                ClearWelrolorCollections(cachedBaseFeatures);
                TearDownTerrain(doc);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Welrolor: closing failed - " + ex.Message);
            }
            finally
            {
                Runtime.Busy = wasBusy;
                // Ended in finally, so the record is closed on failure too.
                EndUndoRedoRecord();
                doc.Views.Redraw();
            }
        }

        // Detaches every feature and turns its curve back into a plain curve.
        static void TearDownWelrolorObjects(Rhino.RhinoDoc doc, Dictionary<FeatureBase, Guid> featureToId)
        {
            // Works on a list copy taken before the loop starts.
            foreach (var featureBase in Runtime.ShapeData.GetAllFeatureBases().ToList())
            {
                // CustomCurve.Id may throw; fall back to the id the feature
                // remembered.
                var id = Guid.Empty;
                var customCurve = featureBase.CustomCurve;
                if (customCurve != null)
                {
                    try { id = customCurve.Id; } catch { id = Guid.Empty; }
                }
                // For example, if CustomCurve.Id throws, or its id is no longer found in the
                // document, the feature's stored CustomCurveId is used instead.
                if (id == Guid.Empty
                    || doc.Objects.FindId(id) == null)
                    id = featureBase.CustomCurveId;

                // Only successful conversions are recorded, and these are the only features that
                // undo rebinds.
                if (id != Guid.Empty && ConvertCustomCurveToPlainCurve(doc, id))
                    featureToId[featureBase] = id;

                UnhookFeature(featureBase);
            }

            // Any CustomCurve still in the document is torn down too and
            // goes back to being a plain curve.
            var strayCurves = doc.Objects
                .GetObjectList(Rhino.DocObjects.ObjectType.Curve)
                .ToList();
            // Curves already converted in the loop above are now plain objects, so only
            // CustomCurves not reached through a feature match here.
            foreach (var obj in strayCurves)
            {
                if (!(obj is CustomCurve stray)) continue;

                UnhookFeature(stray.Binding as FeatureBase);

                Guid strayId = Guid.Empty;
                // A stray whose Id throws is skipped and stays a CustomCurve.
                try { strayId = stray.Id; } catch { continue; }
                if (strayId == Guid.Empty) continue;
                ConvertCustomCurveToPlainCurve(doc, strayId);
            }
        }

        // Replaces a CustomCurve with a plain copy of its geometry. Returns
        // true when the plain curve is in place.
        static bool ConvertCustomCurveToPlainCurve(Rhino.RhinoDoc doc, Guid id)
        {
            // Returns false without touching the document when the object is missing, deleted, not
            // a CustomCurve, or has no live geometry.
            var rhinoObject = doc.Objects.FindId(id);
            if (rhinoObject == null || rhinoObject.IsDeleted) return false;
            if (!(rhinoObject is CustomCurve customCurve)) return false;

            var geometry = customCurve.CurveGeometry;
            if (geometry == null || geometry.Disposed) return false;

            // The lock and hide states are recorded so they can be put back on the replacing
            // object, which keeps the same id.
            var wasLocked = rhinoObject.IsLocked;
            var wasHidden = rhinoObject.IsHidden;
            if (wasLocked) doc.Objects.Unlock(id, true);
            if (wasHidden) doc.Objects.Show(id, true);

            // The CustomCurve must not react to the swap.
            customCurve.TransformOperation = TransformOperation.Undoing;

            var replaced = false;
            try
            {
                // The document receives its own duplicate, not the geometry instance the
                // CustomCurve holds.
                replaced = doc.Objects.Replace(new ObjRef(doc, id), geometry.DuplicateCurve());
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Welrolor: could not convert curve {id} - {ex.Message}");
            }

            // replaced stays false both when Replace returns false and when it throws.
            if (!replaced)
                RhinoApp.WriteLine($"Welrolor: curve {id} could not be converted back to a plain curve.");

            if (wasLocked) doc.Objects.Lock(id, true);
            if (wasHidden) doc.Objects.Hide(id, true);

            return replaced;
        }

        /// <summary>
        /// For example, layers [A, B, Base] become [Base]. Features are captured only when the list
        /// is non-null and still empty, so a later call cannot overwrite the first snapshot.
        /// </summary>
        static void ClearWelrolorCollections(List<object> cachedBaseFeatures)
        {
            // Every layer except the base terrain layer belongs to the model.
            while (Runtime.ShapeData.LayersCollection.Count > 1)
                Runtime.ShapeData.LayersCollection.RemoveAt(0);

            if (Runtime.ShapeData.LayersCollection.Count > 0 &&
                Runtime.ShapeData.LayersCollection[0] is TerrainLayer baseLayer)
            {
                if (cachedBaseFeatures != null && cachedBaseFeatures.Count == 0)
                    cachedBaseFeatures.AddRange(baseLayer.FeatureCollection.Cast<object>());

                baseLayer.FeatureCollection.Clear();
            }
        }

        /// <summary>
        /// Only the first terrain entry is converted. The original surface is added with duplicated
        /// attributes, and the Welrolor terrain is deleted only if that add returned an id.
        /// </summary>
        static void TearDownTerrain(Rhino.RhinoDoc doc)
        {
            if (Runtime.ShapeData.Terrain.Count == 0) return;

            if (Runtime.ShapeData.Terrain[0] is Terrain terrain &&
                terrain.CustomTerrain != null)
            {
                Guid id = Guid.Empty;
                try { id = terrain.CustomTerrain.Id; } catch { id = Guid.Empty; }

                var original = terrain.CustomTerrain.OriginalGeometry;
                var rhinoObject = id == Guid.Empty ? null : doc.Objects.FindId(id);

                if (rhinoObject != null
                    && !rhinoObject.IsDeleted
                    && original != null)
                {
                    // The object is made editable before it is deleted.
                    if (rhinoObject.IsLocked) doc.Objects.Unlock(id, true);
                    if (rhinoObject.IsHidden) doc.Objects.Show(id, true);

                    // Only drop the Welrolor terrain once the original
                    // surface is back in the document.
                    if (doc.Objects.Add(original, rhinoObject.Attributes.Duplicate()) != Guid.Empty)
                    {
                        doc.Objects.Delete(id, true);
                    }
                    else
                    {
                        RhinoApp.WriteLine("Welrolor: original terrain geometry is invalid, the Welrolor terrain was kept.");
                    }
                }
            }

            // The collection is emptied even when the document object was kept or there was none.
            while (Runtime.ShapeData.Terrain.Count > 0)
                Runtime.ShapeData.Terrain.RemoveAt(0);
        }

        // Unhooks a feature's events.
        static void UnhookFeature(FeatureBase featureBase)
        {
            // A null is tolerated because a stray curve's Binding may not be a FeatureBase.
            if (featureBase == null) return;

            // Failures are logged per feature so the callers' loops go on to the next one.
            try
            {
                if (featureBase is WelrolorPath path)
                    path.RiblineGroup?.UnsubscribeEvents();

                featureBase.UnhookEvents();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Welrolor: could not unhook a feature - " + ex.Message);
            }
        }

        // Points a feature back at its curve after an undo and restores its
        // events and boundary.
        static void RebindFeature(Rhino.RhinoDoc doc, FeatureBase featureBase, Guid id)
        {
            // When the id resolves to a CustomCurve, the feature is bound to it at once. When it
            // resolves to a plain curve, the work is queued for idle time. A missing object is
            // ignored.
            var rhinoObject = doc.Objects.FindId(id);
            if (rhinoObject == null) return;

            if (rhinoObject is CustomCurve rebound)
            {
                featureBase.BindCustomCurve(rebound);
                // None is set after binding, and before the events are rehooked and the polyline
                // is recomputed.
                rebound.TransformOperation = TransformOperation.None;
                rebound.RehookEvents();

                if (rebound.CurveGeometry != null)
                    rebound.CalculatePolylineCurve(rebound.CurveGeometry);

                FinishRebind(featureBase);
            }
            else
            {
                // Wrap the plain curve once Rhino is idle.
                _pendingRewrap.Add(new KeyValuePair<FeatureBase, Guid>(featureBase, id));
                // Unsubscribing first keeps a single subscription, however many features are
                // queued during one undo.
                RhinoApp.Idle -= RewrapWhenIdle;
                RhinoApp.Idle += RewrapWhenIdle;
            }
        }

        /// <summary>
        /// Unsubscribes first so it runs once per queue. With no active document, the queued work
        /// is dropped.
        /// </summary>
        static void RewrapWhenIdle(object sender, EventArgs e)
        {
            RhinoApp.Idle -= RewrapWhenIdle;

            Rhino.RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                _pendingRewrap.Clear();
                return;
            }

            bool wasBusy = Runtime.Busy;
            Runtime.Busy = true;
            try
            {
                foreach (var pending in _pendingRewrap.ToList())
                {
                    var rhinoObject = doc.Objects.FindId(pending.Value);
                    // Entries whose object is already a CustomCurve, or is missing or not a curve,
                    // are skipped without FinishRebind.
                    if (rhinoObject is CustomCurve) continue;
                    if (!(rhinoObject is Rhino.DocObjects.CurveObject plainCurve)) continue;

                    var customCurve = new CustomCurve(plainCurve.CurveGeometry.DuplicateCurve(), pending.Key);
                    customCurve.TransformOperation = TransformOperation.Undoing;
                    // The feature is bound before Replace, so the binding and FinishRebind happen
                    // even when Replace throws.
                    pending.Key.BindCustomCurve(customCurve);

                    try
                    {
                        doc.Objects.Replace(new ObjRef(doc, pending.Value), customCurve);
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine($"Welrolor: could not restore path {pending.Value} - {ex.Message}");
                    }

                    FinishRebind(pending.Key);
                }
            }
            finally
            {
                // The queue is cleared even after an exception, so entries are not retried.
                _pendingRewrap.Clear();
                Runtime.Busy = wasBusy;
            }

            doc.Views.Redraw();
        }

        // Restores the events, boundary and text box of a rebound feature.
        static void FinishRebind(FeatureBase featureBase)
        {
            featureBase.InitiateEventsAndBoundaries();

            if (featureBase is WelrolorPath path)
                path.ResubscribeEvents();

            // The old boundary is disposed before the new one is built from the rebound curve.
            featureBase.Boundary?.Dispose();
            featureBase.Boundary = new Boundary(featureBase);
            featureBase.Boundary.UpdateBoundary();
            featureBase.ResetTextBox();
        }

        /// <summary>
        /// Zero means no record is open. Resetting it to zero keeps a second call from ending the
        /// same record again.
        /// </summary>
        public static void EndUndoRedoRecord()
        {
            if (Runtime.UndoRecord != 0)
            {
                RhinoDoc.ActiveDoc.EndUndoRecord(Runtime.UndoRecord);
                Runtime.UndoRecord = 0;
            }
        }
    }
}
