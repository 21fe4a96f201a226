/*
 * Edits the floor slope of a closed Welrolor feature. A feature reaches the command in one of two
 * ways: OpenForFeature stores it in PendingFeature and runs the command on the next idle period,
 * or the user picks a curve. After checks, a FloorSlopeSession does the editing, and its default
 * slope is kept for the next run. CommitSlope and RemoveSlope wrap slope changes in a custom-curve
 * undoable action and then refresh the boundary, terrain, property panel and views.
 * EditLabelInPlace commits a typed label value through CommitSlope on the next idle period.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Welrolor
{
    [System.Runtime.InteropServices.Guid("B7E3F0A2-6C1D-4E58-9A74-2D0C5E81F3B6")]
    public class Welrolor_FloorSlope : Command
    {
        public override string EnglishName => "Welrolor_FloorSlope";

        /// <summary>
        /// Default offered to the next session. It starts at 1/50 = 0.02 and is replaced by the
        /// session's value after each run, so it carries over between runs.
        /// </summary>
        private static double _lastDefaultSlope = 1.0 / 50.0;

        /// <summary>Feature the next run should edit, set by OpenForFeature().</summary>
        internal static FeatureBase PendingFeature;

        /// <summary>The feature whose slope command is running right now.</summary>
        private static FeatureBase _editing;

        /// <summary>
        /// Compares by reference, so only the very instance passed to BeginEditing matches, and
        /// null never matches.
        /// </summary>
        internal static bool IsEditing(FeatureBase feature) =>
            feature != null && ReferenceEquals(_editing, feature);

        /// <summary>
        /// Runs the floor slope command for the feature on the next idle period.
        /// A command that is already running wins and nothing is queued.
        /// </summary>
        public static void OpenForFeature(FeatureBase feature)
        {
            if (feature == null)
            {
                return;
            }

            if (Command.InCommand())
            {
                // A command is already running and it wins.
                RhinoApp.WriteLine("Welrolor: finish the running command first, then edit the floor slope.");
                return;
            }

            PendingFeature = feature;
            // The local handler removes itself on its first call, so each OpenForFeature queues
            // exactly one run.
            RhinoApp.Idle += Launch;

            void Launch(object sender, EventArgs e)
            {
                RhinoApp.Idle -= Launch;
                RhinoApp.RunScript("_Welrolor_FloorSlope", false);
            }
        }

        /// <summary>Deletes the stored slope; the stored heights are then free to edit again.</summary>
        public static void RemoveSlope(FeatureBase feature)
        {
            // Returns early when there is no slope or no bound curve, so no undo step is recorded.
            if (feature?.SurfaceSlope == null || feature.CustomCurve == null)
            {
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            // The lambda opens an undo record, registers the supplied undo delegate and then
            // clears the slope, so the removal is recorded as one undo step.
            feature.CustomCurve.CreateUndoableAction(undo =>
            {
                Runtime.UndoRecord = doc.BeginUndoRecord("Remove Welrolor floor slope");
                doc.AddCustomUndoEvent("Remove Welrolor floor slope", undo);
                feature.SurfaceSlope = null;
            }, TransformOperation.ModifyingCustomCurveBinding);
            feature.CustomCurve.TransformOperation = TransformOperation.None;
            feature.SurfaceSlopeDisplay.Invalidate();
            feature.Boundary?.UpdateBoundary();

            if (Runtime.ShapeData.Terrain.Count > 0)
            {
                Runtime.ComputeTerrain.UpdateTerrain();
            }

            if (Interface.CurrentSelectedObjectBase == feature)
            {
                Interface.CreateOrUpdatePropertyPanel(feature);
            }

            doc?.Views.Redraw();
            RhinoApp.WriteLine("Welrolor: floor slope removed - the heights are free to edit again.");
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // PendingFeature is taken and cleared first, so a queued feature is used once and a
            // later typed run falls back to picking.
            var feature = PendingFeature;
            PendingFeature = null;

            if (feature == null && !PickFeature(out feature))
            {
                return Result.Cancel;
            }

            // The checks run in order: slope capability, then lock, then boundary and curve; each
            // failure returns Failure without starting a session.
            if (!SurfaceSlopeTools.CanHaveSlope(feature, null))
            {
                RhinoApp.WriteLine("Welrolor_FloorSlope: only a closed Welrolor path can take a floor slope.");
                return Result.Failure;
            }

            if (feature.Locked.Active)
            {
                RhinoApp.WriteLine("Welrolor_FloorSlope: the feature is locked.");
                return Result.Failure;
            }

            if (feature.Boundary == null || feature.CustomCurve == null)
            {
                return Result.Failure;
            }

            var session = new FloorSlopeSession(doc, feature, _lastDefaultSlope);
            var result = session.Run();
            // The default is stored even when the session is cancelled, so the next run offers
            // whatever default the session ended with.
            _lastDefaultSlope = session.DefaultSlope;
            return result;
        }

        private static bool PickFeature(out FeatureBase feature)
        {
            feature = null;
            var go = new GetObject();
            go.SetCommandPrompt("Select a closed Welrolor feature to slope");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            // Preselected curves are accepted, so a curve selected before the command counts as
            // the pick.
            go.EnablePreSelect(true, true);

            if (go.Get() != GetResult.Object)
            {
                return false;
            }

            // Only curves bound to a Welrolor feature qualify.
            if (go.Object(0).Object() is CustomCurve custom && custom.Binding is FeatureBase found)
            {
                feature = found;
                return true;
            }

            RhinoApp.WriteLine("Welrolor_FloorSlope: that curve is not a Welrolor feature.");
            return false;
        }

        /// <summary>
        /// Commits a slope edit as one undoable action, then refreshes the boundary,
        /// the text box, the terrain and the property panel.
        /// </summary>
        internal static void CommitSlope(FeatureBase feature, SurfaceSlope original, SurfaceSlope final)
        {
            var doc = RhinoDoc.ActiveDoc;
            var curve = feature.CustomCurve;
            var before = curve.CurveGeometry;

            // The final curve is built before the action: heights are applied from the final
            // slope, or the curve is plainly copied when final is null.
            var curveAfter = final != null
                ? SurfaceSlopeTools.ApplyHeightsToCurve(final, before)
                : before.DuplicateCurve();

            // The feature holds the original slope when the undoable action starts; the lambda
            // then sets the final slope and the curve together.
            feature.SurfaceSlope = original;

            curve.CreateUndoableAction(undo =>
            {
                Runtime.UndoRecord = doc.BeginUndoRecord("Welrolor floor slope");
                doc.AddCustomUndoEvent("Welrolor floor slope", undo);
                feature.SurfaceSlope = final;
                feature.CustomCurve.UpdateCurveGeometry(curveAfter);
            }, TransformOperation.ReplacingCustomCurveWithCustomCurve);
            feature.SurfaceSlopeDisplay.Invalidate();

            feature.Boundary?.UpdateBoundary();

            feature.ResetTextBox();

            if (Runtime.ShapeData.Terrain.Count > 0)
            {
                // A terrain failure is logged instead of thrown, so the property panel refresh and
                // the redraw still follow.
                try
                {
                    Runtime.ComputeTerrain.UpdateTerrain();
                }
                catch (Exception failure)
                {
                    RhinoApp.WriteLine("Welrolor: terrain update failed - " + failure.Message);
                }
            }

            if (Interface.CurrentSelectedObjectBase == feature)
            {
                Interface.CreateOrUpdatePropertyPanel(feature);
            }

            doc?.Views.Redraw();
        }

        /// <summary>
        /// Lets a slope label be edited in place; a changed value is committed on the
        /// next idle period.
        /// </summary>
        internal static void EditLabelInPlace(FeatureBase feature, SlopeLabel label)
        {
            if (feature?.SurfaceSlope == null || label?.Box == null)
            {
                return;
            }

            // CustomCommit receives the typed text; unparsable, NaN or infinite input is dropped
            // without any change.
            label.Box.CustomCommit = text =>
            {
                if (!WelrolorRamp.TryParseNumber(text, out double value) || double.IsNaN(value) || double.IsInfinity(value))
                {
                    return;
                }

                // Two clones leave the live slope untouched: original is what CommitSlope restores
                // before the action, and final takes the edit.
                var original = feature.SurfaceSlope.Clone();
                var final = feature.SurfaceSlope.Clone();
                FloorSlopeSession.SetLabelValue(final, label, value);
                // Normalize returns messages, and Distinct prints each message only once.
                foreach (string message in final.Normalize().Distinct())
                {
                    RhinoApp.WriteLine("Welrolor: " + message);
                }

                // An edit whose signature matches the original is dropped, so no undo step is
                // recorded for it.
                if (original.Signature().Equals(final.Signature()))
                {
                    return;
                }

                // The commit waits for the idle period, after the text box's own handler has
                // returned, and a failure there is only logged.
                RhinoApp.Idle += Commit;

                void Commit(object sender, EventArgs e)
                {
                    RhinoApp.Idle -= Commit;
                    try
                    {
                        CommitSlope(feature, original, final);
                    }
                    catch (Exception failure)
                    {
                        RhinoApp.WriteLine("Welrolor: the slope could not be changed - " + failure.Message);
                    }
                }
            };

            // Ending the edit detaches both handlers, so the box stops committing for this feature
            // until EditLabelInPlace is called again.
            label.Box.CustomEditEnded = () =>
            {
                label.Box.CustomCommit = null;
                label.Box.CustomEditEnded = null;
                feature.SurfaceSlopeDisplay.Invalidate();
                RhinoDoc.ActiveDoc?.Views.Redraw();
            };

            label.Box.Focus();
        }

        internal static void BeginEditing(FeatureBase feature)
        {
            _editing = feature;
        }

        /// <summary>
        /// Clears the marker whichever feature was set.
        /// </summary>
        internal static void EndEditing()
        {
            _editing = null;
        }
    }
}
