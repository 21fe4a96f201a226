/*
 * Runs the offset command from start to finish: the picked curves become a WelrolorOffset model, a
 * loop of point gets edits that model through options, typed numbers, drags and a label editor
 * until Enter or Done, and the results are then added as polyline curves. The conduit, the mouse
 * watch and the getter all share the one model, and the loop redraws after every pass. Escape
 * outside a drag abandons the run with nothing added. The distance, sides, corner and cap from a
 * successful commit are kept in statics and seed the next run.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Welrolor
{
    /// <summary>
    /// Welrolor_Offset: pick curves, choose an offset distance, the sides and the corner and cap style,
    /// and see the result live as you drag, snapping to other geometry. The distance can also be
    /// typed on the screen by double-clicking the distance label.
    /// </summary>
    [Guid("0EACA77D-AC3F-46C1-9BB4-085AA8964E94")]
    public class Welrolor_Offset : Command
    {
        public override string EnglishName => "Welrolor_Offset";

        /// <summary>
        /// The order matches WelrolorOffsetCorner, since the chosen list index is cast straight to it
        /// and the current value is cast back.
        /// </summary>
        private static readonly string[] CornerNames = { "Round", "Sharp", "Chamfer" };
        /// <summary>
        /// The order matches WelrolorOffsetCap, for the same two-way cast.
        /// </summary>
        private static readonly string[] CapNames = { "Flat", "Round", "None" };

        // The last distance in metres, so that it works at any model unit.
        private static double _lastDistanceMetres = 1.0;
        /// <summary>
        /// These statics are written only by Commit, so a cancelled or failed run leaves the
        /// previous settings in place.
        /// </summary>
        private static bool _lastBothSides;
        private static int _lastSideSign = 1;
        private static WelrolorOffsetCorner _lastCorner = WelrolorOffsetCorner.Round;
        private static WelrolorOffsetCap _lastCap = WelrolorOffsetCap.None;

        // -----------------------------------------------------------------------------

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoCommonHelpers.CheckUnit();

            // Cancelling the pick, or picking nothing that is a curve, ends the command before any
            // model is built.
            if (!PickCurves(doc, out List<WelrolorOffsetInput> inputs))
                return Result.Cancel;

            // The scale turns the stored metres into document units; in a millimetre document it
            // is 1000, so the stored 1.0 becomes 1000.
            double toDocument = MetreToDocument(doc);

            RhinoView view = doc.Views.ActiveView;
            // Without an active view the camera direction goes to Create as Unset.
            Vector3d cameraDirection = view != null ? view.ActiveViewport.CameraDirection : Vector3d.Unset;

            string warning;
            WelrolorOffset model = WelrolorOffset.Create(inputs, doc.ModelAbsoluteTolerance, toDocument,
                doc.GetUnitSystemName(true, false, true, true), cameraDirection, out warning);

            // A null model means Create could not build anything, and the warning carries the
            // reason.
            if (model == null)
            {
                RhinoApp.WriteLine("Welrolor_Offset: " + warning);
                return Result.Failure;
            }

            // A model that was built may still come with a warning, which is only printed.
            if (!string.IsNullOrEmpty(warning))
                RhinoApp.WriteLine("Welrolor_Offset: " + warning);

            // The last distance is scaled back into this document's units, so 0.5 m saved earlier
            // restores as 500 in a millimetre document.
            model.Configure(_lastDistanceMetres * toDocument, _lastBothSides, _lastSideSign, _lastCorner, _lastCap);
            return RunInteractiveStage(doc, model);
        }

        /// <summary>
        /// Document units per metre, through the unit scheme that the tool shows the distance in,
        /// falling back to Rhino's own conversion.
        /// </summary>
        private static double MetreToDocument(RhinoDoc doc)
        {
            // The scheme's conversion is used only when it yields a positive, finite factor.
            UI.Units.ConvertUnit(1.0, UI.Unit.Metres, Runtime.DocumentUnit.Unit, out double fromScheme);
            if (fromScheme > 0 && !double.IsInfinity(fromScheme))
                return fromScheme;

            // UnitScale from metres to the model unit gives document units per metre; if that is
            // also unusable, the scale falls back to 1.
            double fromRhino = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            return fromRhino > 0 && !double.IsInfinity(fromRhino) ? fromRhino : 1.0;
        }

        private static bool PickCurves(RhinoDoc doc, out List<WelrolorOffsetInput> inputs)
        {
            inputs = new List<WelrolorOffsetInput>();

            // Whole curves only, with group selection, and with objects that were already selected
            // accepted as the pick.
            GetObject go = new GetObject();
            go.SetCommandPrompt("Select curves to offset");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            go.DeselectAllBeforePostSelect = false;

            // At least one object is required, with no upper limit.
            if (go.GetMultiple(1, 0) != GetResult.Object)
                return false;

            for (int i = 0; i < go.ObjectCount; i++)
            {
                ObjRef objRef = go.Object(i);
                // A reference that does not resolve to a curve is skipped rather than failing the
                // pick.
                Curve curve = objRef == null ? null : objRef.Curve();
                if (curve == null) continue;

                RhinoObject rhinoObject = objRef.Object();
                // The layer index is -1 when the object itself cannot be found, and AttributesFor
                // then uses the default attributes.
                inputs.Add(new WelrolorOffsetInput
                {
                    Curve = curve,
                    Id = objRef.ObjectId,
                    LayerIndex = rhinoObject != null ? rhinoObject.Attributes.LayerIndex : -1
                });
            }

            // The selection is cleared so the interactive stage starts with nothing selected.
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            if (inputs.Count == 0)
            {
                RhinoApp.WriteLine("Welrolor_Offset: none of the selected objects is a curve.");
                return false;
            }
            return true;
        }

        // -----------------------------------------------------------------------------
        // The interactive stage - the distance, the sides and the style all come to Enter.
        // -----------------------------------------------------------------------------

        private static Result RunInteractiveStage(RhinoDoc doc, WelrolorOffset model)
        {
            // The conduit and the mouse watch stay enabled for the whole loop and are switched off
            // in the finally block.
            WelrolorOffsetConduit conduit = new WelrolorOffsetConduit(model);
            conduit.Enabled = true;
            WelrolorOffsetMouseWatch mouseWatch = new WelrolorOffsetMouseWatch(conduit);
            mouseWatch.Enabled = true;
            doc.Views.Redraw();

            WelrolorOffsetGetPoint getter = new WelrolorOffsetGetPoint(model, conduit);
            // The option cannot go below the model's minimum distance.
            OptionDouble distanceOption = new OptionDouble(model.Distance, true, model.MinimumDistance);
            OptionToggle sideOption = new OptionToggle(model.BothSides, "Single", "Both");

            // The states it has been through, so that undo can go back to them.
            List<WelrolorOffsetState> history = new List<WelrolorOffsetState>();
            bool warnedAboutErrors = false;
            bool done = false;
            bool abandoned = false;

            try
            {
                while (!done && !abandoned)
                {
                    // This snapshot is compared with the state after the switch to decide whether
                    // the pass adds an undo step.
                    WelrolorOffsetState before = model.State;
                    conduit.PickedSide = model.SideSign;

                    // The options are rebuilt on every pass because the Cap option exists only
                    // when ShowsCap, so the option indices can change between passes; capIndex is
                    // -1 when it is absent.
                    getter.ClearCommandOptions();
                    getter.SetCommandPrompt(model.BothSides
                        ? "Drag an offset to set the distance, double-click the label to type it, press Enter when done"
                        : "Move the mouse to the side to offset and click to keep it, drag an offset to set the distance, double-click the label to type it, press Enter when done");

                    distanceOption.CurrentValue = model.Distance;
                    sideOption.CurrentValue = model.BothSides;

                    int distanceIndex = getter.AddOptionDouble("Distance", ref distanceOption);
                    int sidesIndex = getter.AddOptionToggle("Sides", ref sideOption);
                    int cornerIndex = getter.AddOptionList("Corner", CornerNames, (int)model.Corner);
                    int capIndex = model.ShowsCap
                        ? getter.AddOptionList("Cap", CapNames, (int)model.Cap)
                        : -1;
                    int doneIndex = getter.AddOption("Done");
                    // Cleared before each Get, so only a double-click made during this Get can
                    // request the label editor.
                    getter.EditLabelRequested = false;

                    // Passing true returns the point on mouse-up, so a press and drag stays inside
                    // one Get.
                    GetResult result = getter.Get(true);
                    // Any other result ends a drag here; Point resets its own drag below, and
                    // Cancel needs Dragging still set to tell reverting a drag from leaving the
                    // command.
                    if (result != GetResult.Point && result != GetResult.Cancel)
                        getter.ResetDragState();

                    switch (result)
                    {
                        case GetResult.Point: // a click - a double-click on the label asks for the distance
                            getter.ResetDragState();
                            if (getter.EditLabelRequested)
                            {
                                getter.EditLabelRequested = false;
                                RunLabelEdit(doc, model, conduit);
                            }
                            break;

                        case GetResult.Number: // a typed distance
                            // SetTyped returns false for a value at or below the minimum, and the
                            // distance then stays as it was.
                            if (!model.SetTyped(getter.Number()))
                                RhinoApp.WriteLine("Welrolor_Offset: the distance has to be more than " + model.FormatDistance(model.MinimumDistance) + ".");
                            break;

                        case GetResult.Option:
                            int index = getter.OptionIndex();
                            // The chosen corner and cap list indices are cast straight to the
                            // enums, which depends on the name arrays matching the enum order.
                            if (index == doneIndex)
                                done = true;
                            else if (index == distanceIndex)
                                model.SetDistance(distanceOption.CurrentValue);
                            else if (index == sidesIndex)
                                model.SetBothSides(sideOption.CurrentValue);
                            else if (index == cornerIndex)
                                model.SetCorner((WelrolorOffsetCorner)getter.Option().CurrentListOptionIndex);
                            else if (index == capIndex)
                                model.SetCap((WelrolorOffsetCap)getter.Option().CurrentListOptionIndex);
                            break;

                        case GetResult.Nothing: // Enter
                            done = true;
                            break;

                        case GetResult.Undo:
                            // Undo pops the newest snapshot; with an empty history it does
                            // nothing.
                            if (history.Count > 0)
                            {
                                WelrolorOffsetState previous = history[history.Count - 1];
                                history.RemoveAt(history.Count - 1);
                                model.Restore(previous);
                            }
                            break;

                        case GetResult.Cancel: // Escape - either the in-flight drag or the command itself
                            // Escape during a drag puts back the state from before the drag and
                            // keeps the command running.
                            if (getter.Dragging)
                                getter.RevertDrag();
                            else
                                abandoned = true;
                            break;

                        default:
                            // Any other result, such as an exit, abandons the command.
                            abandoned = true;
                            break;
                    }

                    // Undo is excluded so that restoring a snapshot does not push a new one, and a
                    // pass that changed nothing adds no step.
                    if (!abandoned && result != GetResult.Undo)
                    {
                        if (!model.State.Equals(before))
                            history.Add(before);
                    }

                    // Only the first error of the run is printed.
                    if (!warnedAboutErrors && !string.IsNullOrEmpty(model.LastError))
                    {
                        warnedAboutErrors = true;
                        RhinoApp.WriteLine("Welrolor_Offset: Clipper could not offset a curve - " + model.LastError);
                    }

                    // The label is invalidated every pass so it shows the current distance.
                    conduit.InvalidateLabel();
                    doc.Views.Redraw();
                }
            }
            finally
            {
                // The finally block also runs on an exception, so the display hooks are always
                // removed.
                mouseWatch.Enabled = false;
                conduit.Enabled = false;
                conduit.Teardown();
                getter.Dispose();
                distanceOption.Dispose();
                sideOption.Dispose();
                doc.Views.Redraw();
            }

            // An abandoned run adds nothing to the document.
            if (abandoned)
                return Result.Cancel;

            return Commit(doc, model);
        }

        /// <summary>
        /// Types the distance straight on the screen, where the dimension label stands.
        /// </summary>
        private static void RunLabelEdit(RhinoDoc doc, WelrolorOffset model, WelrolorOffsetConduit conduit)
        {
            TextBox box = conduit.DistanceLabel;
            // Without a distance label there is nothing to edit and the distance is left
            // unchanged.
            if (box == null) return;

            conduit.SetCursor(false, Point3d.Unset, Vector3d.Zero, Vector3d.Zero);

            bool finished = false;
            bool committed = false;
            double value = 0;
            // Text that does not parse leaves committed false, so ending the edit without a valid
            // number changes nothing.
            box.CustomCommit = text =>
            {
                if (WelrolorOffset.TryParseTyped(text, out double typed))
                {
                    value = typed;
                    committed = true;
                }
            };
            box.CustomEditEnded = () => finished = true;
            box.Focus();

            // Three minutes is longer than anybody sits on the distance; this only guards against
            // losing the editor some other way.
            DateTime started = DateTime.UtcNow;
            // RhinoApp.Wait keeps Rhino processing messages, including the text box's own, while
            // this loop waits for the edit to end or for 180 seconds.
            while (!finished && (DateTime.UtcNow - started).TotalSeconds < 180)
            {
                RhinoApp.Wait();
                System.Threading.Thread.Sleep(5);
            }

            // The handlers are detached so later edits of the box cannot write into these locals.
            box.CustomCommit = null;
            box.CustomEditEnded = null;
            if (!finished) // the editor never reported back - leave the distance as it was
                box.Cleanup();

            doc.Views.EnableRedraw(true, true, true);

            // A parsed value still goes through SetTyped, with the same minimum check as a typed
            // number.
            if (committed && !model.SetTyped(value))
                RhinoApp.WriteLine("Welrolor_Offset: the distance has to be more than " + model.FormatDistance(model.MinimumDistance) + ".");

            conduit.InvalidateLabel();
        }

        // -----------------------------------------------------------------------------
        // Writing the result back to the document.
        // -----------------------------------------------------------------------------

        private static Result Commit(RhinoDoc doc, WelrolorOffset model)
        {
            List<Guid> added = new List<Guid>();

            foreach (WelrolorOffsetResult result in model.Results)
            {
                // Results with fewer than two points cannot form a curve and are skipped.
                if (result.World == null || result.World.Count < 2) continue;

                using (PolylineCurve curve = new PolylineCurve(result.World))
                {
                    if (!curve.IsValid) continue;

                    // Each offset goes to the layer of the curve it came from, where AttributesFor
                    // allows it.
                    int layerIndex = model.Sources[result.SourceIndex].LayerIndex;
                    Guid id = doc.Objects.AddCurve(curve, AttributesFor(doc, layerIndex));
                    // Only the ids of objects that were actually added are kept, for the selection
                    // and the count.
                    if (id != Guid.Empty)
                        added.Add(id);
                }
            }

            // When nothing was added the run fails, and the saved settings are not updated.
            if (added.Count == 0)
            {
                RhinoApp.WriteLine("Welrolor_Offset: nothing to add - at " + model.FormatDistance(model.Distance) + " every offset collapses.");
                return Result.Failure;
            }

            doc.Objects.UnselectAll();
            doc.Objects.Select(added);
            doc.Views.Redraw();

            // The distance is saved in metres: 500 in a millimetre document with a scale of 1000
            // saves 0.5.
            _lastDistanceMetres = model.Distance / model.MetreToDocument;
            _lastBothSides = model.BothSides;
            _lastSideSign = model.SideSign;
            _lastCorner = model.Corner;
            _lastCap = model.Cap;

            RhinoApp.WriteLine("Welrolor_Offset: " + added.Count + (added.Count == 1 ? " curve" : " curves")
                + " added, " + model.FormatDistance(model.Distance) + " " + model.SideName + ".");
            return Result.Success;
        }

        private static ObjectAttributes AttributesFor(RhinoDoc doc, int layerIndex)
        {
            // The source layer is used only when it exists and is not deleted, locked, a reference
            // layer or hidden; otherwise the default attributes stand.
            ObjectAttributes attributes = doc.CreateDefaultAttributes();
            if (layerIndex < 0) return attributes;

            Layer layer = doc.Layers.FindIndex(layerIndex);
            if (layer != null && !layer.IsDeleted && !layer.IsLocked && !layer.IsReference && layer.IsVisible)
                attributes.LayerIndex = layerIndex;

            return attributes;
        }
    }
}
