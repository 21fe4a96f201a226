/*
 * Runs one interactive edit of a feature's floor slope, from the first click to committing or
 * discarding the result. The constructor keeps a clone of the feature's existing slope as the
 * original and another as the working copy, which the feature displays for the whole session. Run
 * loops on a point getter constrained to a horizontal plane and sends clicks, HUD buttons,
 * options, Enter, Undo and Esc to the tool handlers. Each edit snapshots the working slope with
 * Push, changes it, then calls Apply to normalize it and refresh the feature, its boundary and any
 * terrain. After Done, Commit runs on the next idle event; after a cancel, Revert restores the
 * original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Point3d = Rhino.Geometry.Point3d;

namespace Welrolor
{
    // The interactive heart of Welrolor_FloorSlope: builds slope arrows and ridges in the viewport and commits
    // the finished slope to the feature once the command ends.
    //
    // Esc with nothing being drawn cancels and restores the feature's original slope.
    internal sealed class FloorSlopeSession
    {
        private readonly RhinoDoc _doc;
        private readonly FeatureBase _feature;
        /// <summary>
        /// Never modified after construction; null when the feature had no slope. Revert puts it
        /// back and Commit compares against it.
        /// </summary>
        private readonly SurfaceSlope _original;
        /// <summary>
        /// This same instance is assigned to the feature while the session runs, so edits show at
        /// once; Undo and Clear replace it with another instance, and Apply assigns that one again.
        /// </summary>
        private SurfaceSlope _work;
        /// <summary>
        /// Snapshots taken before each change; Undo pops the last one. There is no redo.
        /// </summary>
        private readonly List<SurfaceSlope> _history = new List<SurfaceSlope>();

        /// <summary>
        /// Filled from the feature's plan outline; InsideOutline rejects every point when there are
        /// fewer than three vertices.
        /// </summary>
        private readonly List<double> _outlineX;
        private readonly List<double> _outlineY;
        /// <summary>
        /// The larger of ten model tolerances and 0.01 converted to document units; it is used for
        /// outline hits, duplicate clicks, short arrows and closing curves.
        /// </summary>
        private readonly double _pickTolerance;
        private readonly double _planeZ;

        public FloorSlopeTool Tool;

        // Points placed for the feature being drawn right now (0, 1 or 2+).
        public readonly List<Point3d> Pending = new List<Point3d>();

        // The ridge the arrow being drawn starts from; empty when there is none.
        public Guid PendingArrowRidge = Guid.Empty;

        public double DefaultSlope => _work.DefaultSlope;
        public SurfaceSlope Work => _work;
        public FeatureBase Feature => _feature;
        public double PlaneZ => _planeZ;

        public FloorSlopeSession(RhinoDoc doc, FeatureBase feature, double defaultSlope)
        {
            _doc = doc;
            _feature = feature;
            // Cloning keeps the original separate from the feature's object and from the working
            // copy that gets edited.
            _original = feature.SurfaceSlope?.Clone();
            // A feature with no slope starts from an empty slope that carries the default slope
            // passed in.
            _work = _original?.Clone() ?? new SurfaceSlope { DefaultSlope = defaultSlope };

            // The return value is ignored; the outline lists are used as they come out.
            SurfaceSlopeTools.TryGetPlanOutline(feature, out _outlineX, out _outlineY);
            _pickTolerance = System.Math.Max(doc.ModelAbsoluteTolerance * 10, SurfaceSlopeTools.ToDocument(0.01));

            // The arrows' plan plane - at the average height of the feature's outline.
            var pl = feature.Boundary?.BoundaryPolyline ?? feature.CustomCurve.CurvePolyline;
            // Z is 0 when there is no outline polyline or it has no points.
            _planeZ = pl != null && pl.Count > 0 ? pl.Average(p => p.Z) : 0;

            // A feature with an active slope opens with the pointer tool, so existing arrows can
            // be picked; otherwise the session starts straight in arrow drawing.
            Tool = _work.IsActive ? FloorSlopeTool.Select : FloorSlopeTool.Arrow;
        }

        // Puts the feature's original slope back - on cancel, on a failed commit, or when nothing changed.
        private void Revert()
        {
            // Assigning a null original removes the slope the session had put on the feature.
            _feature.SurfaceSlope = _original;
            _feature.SurfaceSlopeDisplay.Invalidate();
            _feature.Boundary?.UpdateBoundary();
            UpdateTerrain();
            _doc.Views.Redraw();
        }

        public Rhino.Commands.Result Run()
        {
            // Commits once Rhino is idle, after this method has returned; a failure puts the floor back
            // and reports why.
            void CommitWhenIdle(object sender, EventArgs e)
            {
                // The handler unsubscribes first, so it runs only once, even when Commit throws.
                RhinoApp.Idle -= CommitWhenIdle;
                try { Commit(); }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"Welrolor_FloorSlope: the slope could not be applied - {ex.Message}");
                    Revert();
                }
            }

            // The conduit draws the preview and HUD; it is torn down in the finally block whatever
            // ends the loop.
            var conduit = new FloorSlopeConduit(this) { Enabled = true };
            var get = new FloorSlopeGetPoint(this, conduit);
            // Every picked point lies on the plane at the outline's average height, so all placed
            // points share that Z.
            get.Constrain(new Plane(new Point3d(0, 0, _planeZ), Vector3d.ZAxis), false);

            // The option is held in percent, from -1000 to 1000; the working slope itself is a
            // fraction, hence the factor of 100.
            var slopeOption = new OptionDouble(_work.DefaultSlope * 100, -1000, 1000);
            bool done = false, cancelled = false;

            // The feature is marked as being edited for the whole session and shows the working slope.
            Welrolor_FloorSlope.BeginEditing(_feature);
            // From here until Commit or Revert, the feature displays the working slope.
            _feature.SurfaceSlope = _work;

            RhinoApp.WriteLine("Welrolor_FloorSlope: Slope Arrow - click tail then head (points downhill). Ridge - click points, Enter to finish. Double-click a label to type a value.");
            _doc.Views.Redraw();

            try
            {
                while (!done && !cancelled)
                {
                    // The options are rebuilt on every pass because Close and FromCurve depend on
                    // the tool and the number of pending points; their indices are captured again
                    // each time, with -1 marking an option that was not added.
                    get.ClearCommandOptions();
                    get.SetCommandPrompt(Prompt());
                    // Resynchronized every pass, so a slope changed through the HUD or by Undo
                    // appears in the option.
                    slopeOption.CurrentValue = System.Math.Round(_work.DefaultSlope * 100, 3);

                    int optArrow = get.AddOption("SlopeArrow");
                    int optRidge = get.AddOption("Ridge");
                    int optDelete = get.AddOption("Delete");
                    int optSlope = get.AddOptionDouble("DefaultSlopePercent", ref slopeOption);
                    int optClose = Tool == FloorSlopeTool.Ridge && Pending.Count >= 3 ? get.AddOption("Close") : -1;
                    int optFromCurve = Tool == FloorSlopeTool.Ridge && Pending.Count == 0 ? get.AddOption("FromCurve") : -1;
                    int optClear = get.AddOption("Clear");
                    int optDone = get.AddOption("Done");

                    get.ResetRequests();
                    GetResult res = get.Get(true);

                    switch (res)
                    {
                        case GetResult.Point:
                            // A click on a HUD button or a label is recorded by the getter and acted on here.
                            if (get.HudAction != FloorSlopeHudAction.None)
                            {
                                var action = get.HudAction;
                                // Reset before acting, so the same button is not handled again on
                                // the next pass.
                                get.HudAction = FloorSlopeHudAction.None;
                                if (action == FloorSlopeHudAction.Done) done = FinishPendingAndDone();
                                else if (action == FloorSlopeHudAction.Cancel) cancelled = true;
                                else RunHudAction(action);
                            }
                            else if (get.EditLabelRequested != null)
                            {
                                var label = get.EditLabelRequested;
                                get.EditLabelRequested = null;
                                RunLabelEdit(label, conduit);
                            }
                            else if (!get.ClickedOnLabel)
                            {
                                OnClick(get.Point(), get.HoveredId);
                            }
                            break;

                        case GetResult.Option:
                            int idx = get.OptionIndex();
                            if (idx == optDone) done = FinishPendingAndDone();
                            else if (idx == optArrow) SetTool(FloorSlopeTool.Arrow);
                            else if (idx == optRidge) SetTool(FloorSlopeTool.Ridge);
                            else if (idx == optDelete) SetTool(FloorSlopeTool.Delete);
                            else if (idx == optClear) RunHudAction(FloorSlopeHudAction.Clear);
                            else if (idx == optClose) FinishRidge(closed: true);
                            else if (idx == optFromCurve) RidgeFromCurve();
                            else if (idx == optSlope) SetDefaultSlope(slopeOption.CurrentValue / 100.0);
                            break;

                        case GetResult.Nothing:
                            // Enter finishes a ridge in progress before it ends the whole command.
                            if (Tool == FloorSlopeTool.Ridge && Pending.Count >= 2) FinishRidge(closed: false);
                            else if (Pending.Count > 0) Pending.Clear();
                            else done = true;
                            break;

                        case GetResult.Undo:
                            // Undo removes the last placed point first and reaches the slope
                            // history only when nothing is pending.
                            if (Pending.Count > 0) Pending.RemoveAt(Pending.Count - 1);
                            else Undo();
                            break;

                        case GetResult.Cancel:
                            // A first Esc drops the feature being drawn; an Esc with nothing
                            // pending cancels the whole session.
                            if (Pending.Count > 0) Pending.Clear();
                            else cancelled = true;
                            break;

                        // Any other result from the getter ends the loop as Done would.
                        default:
                            done = true;
                            break;
                    }

                    // The arrow's starting ridge belongs to a half-drawn arrow, so it is dropped
                    // whenever nothing is pending.
                    if (Pending.Count == 0) PendingArrowRidge = Guid.Empty;
                    _doc.Views.Redraw();
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Welrolor_FloorSlope: {ex.Message}");
                // An exception inside the loop is reported and treated as a cancel, so the feature
                // gets its original slope back.
                cancelled = true;
            }
            finally
            {
                // Runs on every exit from the loop, including exceptions, so the preview and the
                // editing mark never outlive the session.
                conduit.Teardown();
                Welrolor_FloorSlope.EndEditing();
            }

            if (cancelled)
            {
                Revert();
                RhinoApp.WriteLine("Welrolor_FloorSlope: cancelled, the floor is unchanged.");
                return Rhino.Commands.Result.Cancel;
            }

            // Success is returned before anything is committed; the commit happens on Rhino's next
            // idle event, and if it fails, CommitWhenIdle reports it and reverts.
            RhinoApp.Idle += CommitWhenIdle;
            return Rhino.Commands.Result.Success;
        }

        private string Prompt()
        {
            switch (Tool)
            {
                case FloorSlopeTool.Arrow: return Pending.Count == 0 ? "Slope arrow: click its tail (the high end)" : "Slope arrow: click its head (downhill)";
                case FloorSlopeTool.Ridge: return Pending.Count == 0 ? "Ridge: click its first point, or pick an existing curve" : (Pending.Count == 1 ? "Ridge: next point" : "Ridge: next point, Enter to finish");
                case FloorSlopeTool.Delete: return "Click a slope arrow or ridge to delete it";
                default: return "Pick a tool, double-click a label to type a value, Enter when done";
            }
        }

        // --- history ---

        private void Push() => _history.Add(_work.Clone());

        /// <summary>
        /// Restores the latest snapshot as the working slope and reapplies it without repeating
        /// normalization notes.
        /// </summary>
        private void Undo()
        {
            if (_history.Count == 0) return;
            _work = _history[_history.Count - 1];
            _history.RemoveAt(_history.Count - 1);
            Apply(reportNotes: false);
        }

        private void Apply(bool reportNotes = true)
        {
            // Normalize returns notes about what it adjusted; Distinct keeps a repeated note from
            // being printed more than once.
            var notes = _work.Normalize();
            if (reportNotes)
                foreach (var note in notes.Distinct())
                    RhinoApp.WriteLine($"Welrolor_FloorSlope: {note}");

            // Assigned again because _work may now be a different instance after Undo or Clear.
            _feature.SurfaceSlope = _work;
            _feature.SurfaceSlopeDisplay.Invalidate();
            _feature.Boundary?.UpdateBoundary();
            UpdateTerrain();
        }

        private static void UpdateTerrain()
        {
            // Skipped when there is no terrain; a failure is only printed, so a broken preview
            // does not end the edit.
            if (Runtime.ShapeData.Terrain.Count == 0) return;
            try
            {
                Runtime.ComputeTerrain.UpdateTerrain(-1);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Welrolor_FloorSlope: terrain preview failed - {ex.Message}");
            }
        }

        // --- interaction ---
        private void SetTool(FloorSlopeTool tool)
        {
            // Changing tool always throws away the points of the feature being drawn.
            Pending.Clear();
            // Picking the same mode twice puts the pointer tool back - the HUD has no separate pointer button.
            Tool = Tool == tool && tool != FloorSlopeTool.Select ? FloorSlopeTool.Select : tool;
        }

        private void SetDefaultSlope(double slope)
        {
            // NaN or infinite input is ignored without adding a history entry.
            if (double.IsNaN(slope) || double.IsInfinity(slope)) return;
            Push();
            _work.DefaultSlope = slope;
            Apply();
        }

        // Lets the user type a new value into a label's box and applies it once the box reports that the
        // edit has ended.
        private void RunLabelEdit(SlopeLabel label, FloorSlopeConduit conduit)
        {
            // A label without an edit box is left alone.
            if (label?.Box == null) return;

            bool finished = false, committed = false;
            double value = 0;
            // Text that does not parse leaves committed false, so the edit ends without changing
            // anything.
            label.Box.CustomCommit = text =>
            {
                if (WelrolorRamp.TryParseNumber(text, out double v)) { value = v; committed = true; }
            };
            label.Box.CustomEditEnded = () => finished = true;
            label.Box.Focus();

            // Bounded, so an editor that never reports its end cannot hang the command.
            var deadline = DateTime.UtcNow;
            // Pumps Rhino's message loop in 5 ms steps for up to 180 seconds, measured from when
            // editing began.
            while (!finished && (DateTime.UtcNow - deadline).TotalSeconds < 180)
            {
                RhinoApp.Wait();
                System.Threading.Thread.Sleep(5);
            }

            label.Box.CustomCommit = null;
            label.Box.CustomEditEnded = null;
            // An editor that never reported its end still has to give the viewport back.
            if (!finished) label.Box.Cleanup();
            // Redraw is re-enabled and the overlay invalidated before the value is applied, so the
            // view is live again for Apply's refresh.
            _doc.Views.EnableRedraw(true, true, true);
            conduit.Display.Invalidate();

            // Only a successfully parsed value reaches the slope, and it goes through
            // ApplyLabelValue with its own history entry.
            if (committed) ApplyLabelValue(label, value);
        }

        internal void RunHudAction(FloorSlopeHudAction action)
        {
            switch (action)
            {
                case FloorSlopeHudAction.Arrow: SetTool(FloorSlopeTool.Arrow); break;
                case FloorSlopeHudAction.Ridge: SetTool(FloorSlopeTool.Ridge); break;
                case FloorSlopeHudAction.Delete: SetTool(FloorSlopeTool.Delete); break;
                case FloorSlopeHudAction.RidgeFromCurve:
                    // Clears a half-drawn feature before the curve is picked, so its points are
                    // not left behind.
                    Pending.Clear();
                    RidgeFromCurve();
                    break;

                case FloorSlopeHudAction.Slope:
                    // The slope is shown in percent, rounded to three decimals; a default of 0.02
                    // is offered as 2.
                    double slope = System.Math.Round(_work.DefaultSlope * 100, 3);
                    if (RhinoGet.GetNumber("Default slope for new arrows and for ridges without one, in percent", false, ref slope, -1000, 1000) == Rhino.Commands.Result.Success)
                        SetDefaultSlope(slope / 100.0);
                    break;

                case FloorSlopeHudAction.Clear:
                    // Clear does nothing on an inactive slope; otherwise it keeps the default
                    // slope, drops everything else, and pushes first so Undo can bring the arrows
                    // and ridges back.
                    if (_work.IsActive)
                    {
                        Push();
                        _work = new SurfaceSlope { DefaultSlope = _work.DefaultSlope };
                        Pending.Clear();
                        Apply();
                        RhinoApp.WriteLine("Welrolor_FloorSlope: all arrows and ridges removed - Done keeps the floor's current heights, unlocked.");
                    }
                    break;
            }
        }

        // Done first finishes an open ridge being drawn, so it is kept rather than thrown away on the way out.
        private bool FinishPendingAndDone()
        {
            // Only a ridge with at least two points is kept; a lone arrow tail or ridge point is
            // discarded. The method always returns true.
            if (Tool == FloorSlopeTool.Ridge && Pending.Count >= 2) FinishRidge(closed: false);
            Pending.Clear();
            return true;
        }

        /// <summary>
        /// Points on the outline count as inside, within the pick tolerance.
        /// </summary>
        private bool InsideOutline(double x, double y) => _outlineX.Count >= 3 && SlopeGeometry.InsideOrOn(_outlineX, _outlineY, x, y, _pickTolerance);

        private bool SegmentInsideOutline(Point3d a, Point3d b)
        {
            // Sample each segment so one that drifts outside the feature is caught, not just its two ends.
            const int samples = 32;
            // Checks 33 points, both ends included, at steps of 1/32 along the segment.
            for (int i = 0; i <= samples; i++)
            {
                var p = a + (b - a) * (i / (double)samples);
                if (!InsideOutline(p.X, p.Y)) return false;
            }
            return true;
        }

        private void OnClick(Point3d point, Guid hovered)
        {
            switch (Tool)
            {
                case FloorSlopeTool.Delete:
                    if (hovered != Guid.Empty) Delete(hovered);
                    break;

                case FloorSlopeTool.Arrow:
                    // Both the tail and the head must be inside, because each click passes through
                    // this check.
                    if (!InsideOutline(point.X, point.Y))
                    {
                        RhinoApp.WriteLine("Welrolor_FloorSlope: the slope arrow has to lie within the feature.");
                        break;
                    }
                    if (Pending.Count == 0)
                    {
                        Pending.Add(point);
                        // The ridge nearest the tail, if any, is the one the arrow starts from.
                        PendingArrowRidge = _work.HasRidges ? _work.NearestRidge(point.X, point.Y)?.Id ?? Guid.Empty : Guid.Empty;
                    }
                    else
                    {
                        // The second click completes the arrow; AddArrow clears the pending points
                        // whether or not the arrow is accepted.
                        AddArrow(Pending[0], point);
                    }
                    break;

                case FloorSlopeTool.Ridge:
                    if (!InsideOutline(point.X, point.Y))
                    {
                        RhinoApp.WriteLine("Welrolor_FloorSlope: the ridge has to lie within the feature.");
                        break;
                    }
                    // A second click on the same spot adds no zero-length segment.
                    if (Pending.Count > 0 && Pending[Pending.Count - 1].DistanceTo(point) <= _pickTolerance) break;
                    // Each new segment must stay inside the outline along its whole length; the
                    // first point has already passed InsideOutline.
                    if (Pending.Count > 0 && !SegmentInsideOutline(Pending[Pending.Count - 1], point))
                    {
                        RhinoApp.WriteLine("Welrolor_FloorSlope: that ridge segment leaves the feature.");
                        break;
                    }
                    Pending.Add(point);
                    break;
            }
        }

        // The point a slope arrow starts from: with a ridge, the point on the ridge closest to the head;
        // without one, the clicked tail.
        public Point3d ArrowTailFor(Point3d tail, Point3d head)
        {
            // When no ridge is found for the remembered id, the clicked tail is used unchanged.
            var ridge = _work.FindRidge(PendingArrowRidge);
            if (ridge == null) return tail;
            SlopeGeometry.ClosestPointOnRidge(ridge, head.X, head.Y, out double cx, out double cy, out _, out _, out _);
            // The snapped point keeps the clicked tail's Z, the session's plan plane.
            return new Point3d(cx, cy, tail.Z);
        }

        private void AddArrow(Point3d tail, Point3d head)
        {
            var ridge = _work.FindRidge(PendingArrowRidge);
            var t = ArrowTailFor(tail, head);
            // Measures length in plan only, from the possibly snapped tail to the head; an arrow
            // no longer than the pick tolerance is refused.
            if (System.Math.Sqrt((head.X - t.X) * (head.X - t.X) + (head.Y - t.Y) * (head.Y - t.Y)) <= _pickTolerance)
            {
                RhinoApp.WriteLine("Welrolor_FloorSlope: the arrow is too short.");
                Pending.Clear();
                return;
            }
            // An arrow pointing into a closed ridge is refused: the area inside it stays level.
            if (ridge != null && SlopeGeometry.SideOf(ridge, head.X, head.Y) == 0)
            {
                RhinoApp.WriteLine("Welrolor_FloorSlope: an arrow cannot point into a closed ridge - the area inside it stays level.");
                Pending.Clear();
                return;
            }

            Push();
            // The tail height is the ridge's elevation when the arrow starts on a ridge, and
            // otherwise the floor's current height at the tail; the head's Z is stored as 0.
            double heightAtTail = SurfaceSlopeTools.CurrentHeightAt(_feature, _work, t.X, t.Y);
            _work.Arrows.Add(new SlopeArrow
            {
                Tail = new SlopeVertex(t.X, t.Y, ridge?.Elevation ?? heightAtTail),
                Head = new SlopeVertex(head.X, head.Y, 0),
                Slope = _work.DefaultSlope,
                RidgeId = ridge?.Id ?? Guid.Empty,
            });
            Pending.Clear();
            Apply();
        }

        private void FinishRidge(bool closed)
        {
            // Copied before Pending is cleared, since the ridge is built from the copy.
            var points = Pending.ToList();
            Pending.Clear();
            // Open segments were checked as they were clicked; only the closing segment back to
            // the first point is checked here.
            if (closed && points.Count >= 3 && !SegmentInsideOutline(points[points.Count - 1], points[0]))
            {
                RhinoApp.WriteLine("Welrolor_FloorSlope: closing that ridge would leave the feature.");
                return;
            }
            AddRidge(points, closed);
        }

        private void RidgeFromCurve()
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select a curve inside the feature to use as a ridge");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.EnablePreSelect(false, true);
            if (go.Get() != GetResult.Object) return;

            var curve = go.Object(0).Curve();
            if (curve == null) return;
            // A curve that yields no polyline, or fewer than two points, is ignored without a
            // message.
            var pl = Geometry.ToPolyline(curve);
            if (pl == null || pl.Count < 2) return;

            var points = pl.ToList();
            bool closed = curve.IsClosed;
            // A closed curve's repeated end point is dropped, so the closing segment is not stored
            // twice.
            if (closed && points.Count > 1 && points[0].DistanceTo(points[points.Count - 1]) <= _pickTolerance) points.RemoveAt(points.Count - 1);

            for (int i = 0; i + 1 < points.Count; i++)
            {
                if (!SegmentInsideOutline(points[i], points[i + 1]))
                {
                    RhinoApp.WriteLine("Welrolor_FloorSlope: that curve leaves the feature - a ridge has to lie within it.");
                    return;
                }
            }
            if (closed && !SegmentInsideOutline(points[points.Count - 1], points[0]))
            {
                RhinoApp.WriteLine("Welrolor_FloorSlope: that curve leaves the feature - a ridge has to lie within it.");
                return;
            }

            AddRidge(points, closed);
        }

        private void AddRidge(List<Point3d> points, bool closed)
        {
            // An open ridge needs two points and a closed one three; fewer adds nothing and no
            // history entry.
            if (points.Count < (closed ? 3 : 2)) return;
            // The ridge starts at the highest current floor height among its points; heights of
            // 1.2 and 1.5 give 1.5.
            double elevation = points.Max(p => SurfaceSlopeTools.CurrentHeightAt(_feature, _work, p.X, p.Y));

            Push();
            _work.Ridges.Add(new SlopeRidge
            {
                Points = points.Select(p => new SlopeVertex(p.X, p.Y, 0)).ToList(),
                Closed = closed,
                Elevation = elevation,
            });
            Apply();
            // After a ridge is added, the tool switches to Arrow, ready for an arrow to start from
            // it.
            Tool = FloorSlopeTool.Arrow;
            RhinoApp.WriteLine($"Welrolor_FloorSlope: ridge added at {WelrolorRamp.FormatElevation(elevation)}, falling at {SurfaceSlopeDisplay.FormatSlope(_work.DefaultSlope)} until an arrow sets its slope.");
        }

        private void Delete(Guid id)
        {
            Push();
            var ridge = _work.FindRidge(id);
            if (ridge != null)
            {
                _work.Ridges.Remove(ridge);
                // While other ridges remain, the arrows that started from this ridge go with it.
                if (_work.Ridges.Count > 0 && _work.Arrows.Any(a => a.RidgeId == id)) _work.Arrows.RemoveAll(a => a.RidgeId == id);
            }
            else
            {
                // An id that is not a ridge is treated as an arrow id; an unknown id removes
                // nothing.
                _work.Arrows.RemoveAll(a => a.Id == id);
            }
            Apply();
        }

        // The editable values are the ones drawn on the labels: an arrow's slope and its two end heights,
        // and a ridge's elevation.

        private void ApplyLabelValue(SlopeLabel label, double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return;
            Push();
            SetLabelValue(_work, label, value);
            Apply();
        }

        // Writes a value typed into a label back to what it labels: an arrow's slope in percent, its start
        // height (its ridge's elevation for an arrow that starts from a ridge), its end height by changing
        // its slope, or a ridge's elevation.
        internal static void SetLabelValue(SurfaceSlope slope, SlopeLabel label, double value)
        {
            // The arrow is looked up by the label's owner for every kind; the ridge is the owner
            // itself for a ridge label, and otherwise the arrow's ridge.
            var arrow = slope.Arrows.FirstOrDefault(a => a.Id == label.OwnerId);
            var ridge = label.Kind == SlopeLabelKind.RidgeElevation
                ? slope.FindRidge(label.OwnerId)
                : (arrow != null ? slope.FindRidge(arrow.RidgeId) : null);

            switch (label.Kind)
            {
                case SlopeLabelKind.ArrowSlope:
                    // The two ends and the ridge stay put: changing the slope changes how quickly it gets there.
                    if (arrow != null) arrow.Slope = value / 100.0;
                    break;
                case SlopeLabelKind.ArrowStart:
                    // For an arrow that starts on a ridge, the start value moves the ridge's
                    // elevation rather than the arrow's stored tail height.
                    if (ridge != null) ridge.Elevation = value;
                    else if (arrow != null) arrow.Tail.Z = value;
                    break;
                case SlopeLabelKind.ArrowEnd:
                    if (arrow != null && arrow.PlanLength > 0)
                    {
                        double start = ridge != null ? ridge.Elevation : arrow.Tail.Z;
                        // A start of 10 and a typed end of 9.5 over a plan length of 25 gives a
                        // slope of (10 - 9.5) / 25 = 0.02, which is 2%; a zero plan length is
                        // skipped to avoid dividing by zero.
                        arrow.Slope = (start - value) / arrow.PlanLength;
                    }
                    break;
                case SlopeLabelKind.RidgeElevation:
                    if (ridge != null) ridge.Elevation = value;
                    break;
            }
        }

        private void Commit()
        {
            // Normalizing before comparing makes signatures match for slopes that normalize to the
            // same thing; an inactive result becomes null, which removes the slope.
            _work.Normalize();
            var result = _work.IsActive ? _work.Clone() : null;
            // Nothing has changed when both the original and the result are absent or inactive, or
            // when both are active with equal signatures.
            bool unchanged = result == null
                ? (_original == null || !_original.IsActive)
                : (_original != null && _original.IsActive && _original.Signature().Equals(result.Signature()));

            if (unchanged)
            {
                Revert();
                return;
            }

            // Both the original and the result are handed over, and a null result clears the
            // slope.
            Welrolor_FloorSlope.CommitSlope(_feature, _original, result);

            if (result == null)
                RhinoApp.WriteLine("Welrolor_FloorSlope: no slope - the floor keeps its heights and can be edited freely again.");
            else
                RhinoApp.WriteLine($"Welrolor_FloorSlope: floor sloped - {result.Arrows.Count} arrow(s), {result.Ridges.Count} ridge(s). Its heights are locked and follow any plan edit.");
        }
    }
}
