using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Welrolor
{
    /// <summary>
    /// Welrolor_Ramp — pick a closed curve and two landing arcs on it, and a ramp surface is
    /// built between the landings. Pick an open curve instead and it is sloped along its
    /// length. Before committing, the landing heights can be dragged or typed in, and the
    /// slope set as a percentage; Enter accepts the result, Escape cancels.
    /// </summary>
    [Guid("6F2B1C74-3A55-4E1D-9C08-5B7A0E9D42F1")]
    public class Welrolor_Ramp : Command
    {
        /// <summary>
        /// Command name typed at the Rhino prompt; changing it breaks existing macros and aliases
        /// that call Welrolor_Ramp.
        /// </summary>
        public override string EnglishName => "Welrolor_Ramp";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!PickBoundary(doc, out Curve boundary, out Guid boundaryId))
                return Result.Cancel;

            double tolerance = doc.ModelAbsoluteTolerance;

            // Work on a copy of the picked curve, reparameterised to 0..1.
            var boundaryCopy = boundary.DuplicateCurve();
            // A 0..1 domain lets the landing parameters, the picks and WelrolorRamp all share one
            // parameter range regardless of how the source curve was parameterised.
            boundaryCopy.Domain = new Interval(0.0, 1.0);

            WelrolorRamp ramp;
            string failureReason;

            // Closed and open boundaries take different paths: only a closed one gets landing
            // picks, an open one goes straight to the curve-slope mode.
            if (boundaryCopy.IsClosed)
            {
                if (!PickLandings(boundaryCopy, tolerance,
                    out double firstT0, out double firstT1, out double secondT0, out double secondT1))
                    return Result.Cancel;

                ramp = WelrolorRamp.Create(boundaryCopy,
                    firstT0, firstT1, secondT0, secondT1, out failureReason);
            }
            else
            {
                // An open curve is sloped rather than made into a ramp: no landings
                // are picked on it.
                ramp = WelrolorRamp.CreateFromCurve(boundaryCopy, out failureReason);
            }

            // Both factory paths return null with a reason instead of throwing, so the reason is
            // reported and the command ends as a failure.
            if (ramp == null)
            {
                RhinoApp.WriteLine("Welrolor_Ramp: " + failureReason);
                return Result.Failure;
            }

            // The source id is passed on so a sloped open curve can replace the original object on
            // commit.
            return RunInteractiveStage(doc, ramp, boundaryId);
        }

        static bool PickBoundary(RhinoDoc doc, out Curve curve, out Guid id)
        {
            curve = null;
            id = Guid.Empty;

            var getObj = new GetObject();
            getObj.SetCommandPrompt("Select a closed curve for a ramp surface, or an open curve to slope");
            getObj.GeometryFilter = ObjectType.Curve;
            getObj.SubObjectSelect = false;
            // Pre-selected curves are accepted, so running the command with a curve already
            // selected skips the prompt.
            getObj.EnablePreSelect(true, true);
            getObj.DeselectAllBeforePostSelect = false;

            if (getObj.Get() != GetResult.Object)
                return false;

            var objRef = getObj.Object(0);
            var picked = objRef?.Curve();

            // Clears the highlight on the picked curve so the ramp preview drawn over it stays
            // readable.
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            if (picked == null)
            {
                RhinoApp.WriteLine("Welrolor_Ramp: that object is not a curve.");
                return false;
            }

            // A curve no longer than the model tolerance gives no usable parameter span for
            // landings or a slope, so it is refused here.
            if (picked.GetLength() <= doc.ModelAbsoluteTolerance)
            {
                RhinoApp.WriteLine("Welrolor_Ramp: that curve has no length.");
                return false;
            }

            curve = picked;
            // The id comes from the object reference, not the duplicate, so it still names the
            // document object for a later Replace.
            id = objRef.ObjectId;
            return true;
        }

        /// <summary>
        /// Two landing arcs, picked one after the other on the closed boundary. Each is
        /// returned as (start, end) parameters on the boundary.
        /// </summary>
        static bool PickLandings(Curve boundary, double tolerance,
            out double firstT0, out double firstT1, out double secondT0, out double secondT1)
        {
            // Out parameters must be set on every path, including an early cancel from the first
            // pick.
            firstT0 = firstT1 = secondT0 = secondT1 = 0.0;

            if (!PickArc(boundary, tolerance, null,
                "Landing 1: first point on the curve",
                "Landing 1: second point - sweep either way along the curve",
                out firstT0, out firstT1))
                return false;

            // The first landing's arc is handed to the second pick so it stays shown.
            var firstArc = WelrolorRamp.ForwardArc(boundary, firstT0, firstT1, tolerance);

            // A cancel during the second landing cancels the whole pick; the first landing is not
            // kept on its own.
            return PickArc(boundary, tolerance, firstArc,
                "Landing 2: first point on the other side",
                "Landing 2: second point - sweep either way along the curve",
                out secondT0, out secondT1);
        }

        /// <summary>
        /// One landing arc: a first point on the boundary, then a second one, with the
        /// arc between them resolved by the second pick. Returns (start, end) parameters.
        /// </summary>
        static bool PickArc(Curve boundary, double tolerance, Curve fixedArc,
            string firstPrompt, string secondPrompt,
            out double start, out double end)
        {
            start = end = 0.0;

            var getFirst = new WelrolorRampArcGetPoint(boundary, tolerance) { FixedArc = fixedArc };
            getFirst.SetCommandPrompt(firstPrompt);
            if (getFirst.Get() != GetResult.Point)
                return false;

            // Only the parameter of the first click is kept; the second prompt uses it as a fixed
            // anchor.
            double anchor = getFirst.ParameterAt(getFirst.Point());

            var getSecond = new WelrolorRampArcGetPoint(boundary, tolerance) { FixedArc = fixedArc };
            getSecond.SetAnchor(anchor);
            getSecond.SetCommandPrompt(secondPrompt);
            if (getSecond.Get() != GetResult.Point)
                return false;

            // The arc direction is unknown until the second point: sweeping either way along the
            // closed curve decides which of the two arcs between the points is meant.
            getSecond.ResolveFrom(getSecond.Point());
            start = getSecond.ResolvedStart;
            end = getSecond.ResolvedEnd;
            return true;
        }

        static Result RunInteractiveStage(RhinoDoc doc, WelrolorRamp ramp, Guid sourceId)
        {
            var conduit = new WelrolorRampConduit(ramp);
            conduit.Enabled = true;
            doc.Views.Redraw();

            var getPoint = new WelrolorRampGetPoint(ramp, conduit);
            // The slope option is a percentage clamped to -500..500, i.e. a ratio of -5 to 5.
            var slopeOption = new OptionDouble(0.0, -500.0, 500.0);

            // Undo snapshots: both landing heights before each change, so undo steps
            // back one change at a time.
            var undoStack = new List<double[]>();

            // The prompt differs only in wording: in curve mode the two heights belong to the
            // curve ends, otherwise to the landings.
            string prompt = ramp.IsCurveMode
                ? "Drag either end to set its height, double-click a label to type a value, press Enter when done"
                : "Drag a landing to set its height, double-click a label to type a value, press Enter when done";

            bool escapedOut = false;
            bool cancelled = false;

            try
            {
                while (!escapedOut && !cancelled)
                {
                    // Taken before the pick so the change made by this pass can be measured and,
                    // if real, pushed as an undo step.
                    double[] previousLandings = { ramp.Landing1Z, ramp.Landing2Z };

                    // Options are cleared and added again each pass so the slope option shows the
                    // current slope, which drags and label edits may have changed.
                    getPoint.ClearCommandOptions();
                    getPoint.SetCommandPrompt(prompt);

                    // Rounded to two decimals so the prompt shows, for example, 8.33 rather than
                    // 8.3333333 for a ratio of 1/12.
                    slopeOption.CurrentValue = System.Math.Round(ramp.Slope * 100.0, 2);

                    int slopeOptionIndex = getPoint.AddOptionDouble("SlopePercent", ref slopeOption);
                    int flatOptionIndex = getPoint.AddOption("Flat");
                    int doneOptionIndex = getPoint.AddOption("Done");

                    // Clear before each pick so an edit request left over from an
                    // earlier pick is not answered again.
                    getPoint.EditLabelRequested = false;

                    // The point is taken on mouse-up.
                    GetResult result = getPoint.Get(true);

                    switch (result)
                    {
                        case GetResult.Point:
                            // Drag state is reset after every accepted point so the next pick
                            // starts a new drag instead of continuing the last one.
                            getPoint.ResetDragState();

                            // A double-click on a height label asks for a typed edit,
                            // which runs outside Get().
                            if (getPoint.EditLabelRequested)
                            {
                                getPoint.EditLabelRequested = false;
                                RunLabelEdit(doc, ramp, conduit, getPoint.RequestedLabel);
                            }

                            break;

                        case GetResult.Option:
                            int optionIndex = getPoint.OptionIndex();

                            if (optionIndex == doneOptionIndex)
                            {
                                escapedOut = true;
                            }
                            else if (optionIndex == flatOptionIndex)
                            {
                                // "Flat" sets the slope to zero.
                                ramp.SetSlopeRatio(0.0);
                                conduit.InvalidateLabels();
                            }
                            else if (optionIndex == slopeOptionIndex)
                            {
                                // A typed percentage sets the slope directly.
                                ramp.SetSlopeRatio(slopeOption.CurrentValue / 100.0);
                                conduit.InvalidateLabels();
                            }

                            break;

                        case GetResult.Undo:
                            if (undoStack.Count > 0)
                            {
                                double[] previous = undoStack[undoStack.Count - 1];
                                undoStack.RemoveAt(undoStack.Count - 1);

                                // Undo restores only the two landing heights; ApplyHeights then
                                // rebuilds the derived geometry from them.
                                ramp.Landing1Z = previous[0];
                                ramp.Landing2Z = previous[1];
                                ramp.ApplyHeights();
                                conduit.InvalidateLabels();
                            }

                            break;

                        // Escape does one of two things, so a slip during a drag never throws away
                        // the whole ramp.
                        case GetResult.Cancel:
                            // Escape first reverts an in-progress drag, and cancels the
                            // command once there is nothing left to revert.
                            if (getPoint.Elevating)
                            {
                                getPoint.RevertDrag();
                                conduit.InvalidateLabels();
                            }
                            else
                            {
                                cancelled = true;
                            }

                            break;

                        default:
                            // Enter (or right-click) accepts the ramp as shown.
                            escapedOut = true;
                            break;
                    }

                    // Undo passes are excluded so restoring a snapshot is not itself pushed back
                    // on the stack, which would make undo loop between two states.
                    if (!cancelled && result != GetResult.Undo)
                    {
                        // Only an actual change of the landing heights is undoable.
                        if (System.Math.Abs(ramp.Landing1Z - previousLandings[0]) > 2.3283064365386963e-10
                            || System.Math.Abs(ramp.Landing2Z - previousLandings[1]) > 2.3283064365386963e-10)
                            undoStack.Add(previousLandings);
                    }

                    doc.Views.Redraw();
                }
            }
            finally
            {
                // Runs on every exit, including exceptions, so the preview and its labels never
                // stay in the viewports after the command ends.
                conduit.Enabled = false;
                conduit.Teardown();
                doc.Views.Redraw();
            }

            if (cancelled)
                return Result.Cancel;

            // Accepting a closed-boundary ramp adds a new surface; accepting an open curve
            // replaces the source curve.
            if (!ramp.IsCurveMode)
                return CommitSurface(doc, ramp);

            return CommitCurve(doc, ramp, sourceId);
        }

        /// <summary>
        /// Typed edit of a double-clicked label: the label's text box takes the input,
        /// and this waits until it reports back (or times out), then applies the value
        /// to the slope or to the landing it belongs to.
        /// </summary>
        static void RunLabelEdit(RhinoDoc doc, WelrolorRamp ramp, WelrolorRampConduit conduit,
            WelrolorRampLabel which)
        {
            var edit = conduit.GetLabel(which);
            if (edit == null)
                return;

            // Hide the vertical cursor while the box is being edited.
            conduit.SetVerticalCursor(false, Point3d.Unset);

            bool finished = false;
            bool committed = false;
            double value = 0.0;

            // Text that does not parse leaves committed false, so a bad entry ends the edit
            // without changing the ramp.
            edit.CustomCommit = (string text) =>
            {
                if (WelrolorRamp.TryParseNumber(text, out double parsed))
                {
                    value = parsed;
                    committed = true;
                }
            };

            edit.CustomEditEnded = () => { finished = true; };

            edit.Focus();

            // Keep the message loop running while the box is edited; the Sleep keeps
            // the loop from spinning a core while nothing is happening.
            var started = DateTime.UtcNow;
            // The 180-second cap keeps the command from waiting forever if the box never reports
            // that editing ended.
            while (!finished && (DateTime.UtcNow - started).TotalSeconds < 180.0)
            {
                // RhinoApp.Wait pumps pending UI messages so the text box can receive keystrokes
                // while this method blocks.
                RhinoApp.Wait();
                Thread.Sleep(5);
            }

            // Handlers are detached before any later edit so a late callback cannot write into
            // this call's captured locals.
            edit.CustomCommit = null;
            edit.CustomEditEnded = null;

            // Only needed when the loop above timed out with the box still on screen.
            if (!finished)
                edit.Cleanup();

            // Redraw is turned back on here in case the edit box switched it off.
            doc.Views.EnableRedraw(true, true, true);

            if (!committed)
                return;

            switch (which)
            {
                case WelrolorRampLabel.Slope:
                    // The slope label is edited in percent, the same as the SlopePercent option,
                    // so it is divided by 100 to give a ratio.
                    ramp.SetSlopeRatio(value / 100.0);
                    break;
                case WelrolorRampLabel.StartElevation:
                    ramp.SetLandingZ(1, value);
                    break;
                case WelrolorRampLabel.EndElevation:
                    ramp.SetLandingZ(2, value);
                    break;
            }

            conduit.InvalidateLabels();
        }

        static Result CommitSurface(RhinoDoc doc, WelrolorRamp ramp)
        {
            // A surface is tried first; the preview mesh is only a fallback when no valid surface
            // can be fitted.
            Brep ramped = ramp.CreateSurface();

            if (ramped != null && ramped.IsValid)
            {
                Guid id = doc.Objects.AddBrep(ramped);
                if (id != Guid.Empty)
                {
                    doc.Objects.Select(id);
                    doc.Views.Redraw();

                    RhinoApp.WriteLine("Welrolor_Ramp: surface created, " + ramp.SlopeText
                        + " along the centre ribline.");
                    return Result.Success;
                }
            }

            // The invalid brep is released here, since only the mesh path follows.
            ramped?.Dispose();

            // No surface could be fitted: add the preview mesh instead.
            if (ramp.PreviewMesh != null && ramp.PreviewMesh.Faces.Count > 0)
            {
                Guid id = doc.Objects.AddMesh(ramp.PreviewMesh);
                if (id != Guid.Empty)
                {
                    doc.Objects.Select(id);
                    doc.Views.Redraw();

                    RhinoApp.WriteLine("Welrolor_Ramp: no surface could be fitted - the preview mesh was added instead.");
                    return Result.Success;
                }
            }

            RhinoApp.WriteLine("Welrolor_Ramp: nothing could be created from that boundary.");
            return Result.Failure;
        }

        /// <summary>
        /// The sloped curve replaces the picked one, or is added to the document when it
        /// cannot replace it.
        /// </summary>
        static Result CommitCurve(RhinoDoc doc, WelrolorRamp ramp, Guid sourceId)
        {
            Curve committed = ramp.CreateRampedCurve();

            if (committed == null || !committed.IsValid)
            {
                RhinoApp.WriteLine("Welrolor_Ramp: the curve could not be rebuilt.");
                return Result.Failure;
            }

            string report = "Welrolor_Ramp: curve sloped, "
                + WelrolorRamp.FormatElevation(ramp.Landing1Z) + " to "
                + WelrolorRamp.FormatElevation(ramp.Landing2Z) + ", " + ramp.SlopeText
                + " along its plan length.";

            // Replace keeps the original object id and its attributes; a new curve is added only
            // if there was no source or the replace failed.
            if (sourceId != Guid.Empty && doc.Objects.Replace(sourceId, committed))
            {
                doc.Objects.Select(sourceId);
                doc.Views.Redraw();

                RhinoApp.WriteLine(report);
                return Result.Success;
            }

            Guid id = doc.Objects.AddCurve(committed);

            if (id != Guid.Empty)
            {
                doc.Objects.Select(id);
                doc.Views.Redraw();

                RhinoApp.WriteLine(report);
                return Result.Success;
            }

            RhinoApp.WriteLine("Welrolor_Ramp: the curve could not be added to the document.");
            return Result.Failure;
        }
    }
}
