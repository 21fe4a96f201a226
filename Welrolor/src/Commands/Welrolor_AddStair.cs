/*
 * Turns curves into stair features, or lets the user sketch a stair in the viewport when no curve
 * is picked. RunCommand collects curves and the riser, run, width and smart-landing options.
 * Picked curves go one by one through Stair.CreateFeatureFromCurve. With no pick, StairSketch
 * gathers clicked points, gives each a level, and keeps a preview Stair rebuilt on every change,
 * which StairSketchConduit draws. Dimensions are held in metres in static fields that carry over
 * between runs, and are converted to document units only for the prompts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Eto.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Welrolor.Commands
{
    /// <summary>
    /// Command for the Stair feature: converts selected curves to stairs, or sketches one with landings.
    /// </summary>
    public class Welrolor_AddStair : Command
    {
        /// <summary>
        /// Rise per unit of horizontal run that Leveled uses for a stair segment when there is no
        /// terrain mesh; a 10-unit run climbs 3 units.
        /// </summary>
        internal const double ClimbWithoutGround = 0.3;

        public override string EnglishName => "Welrolor_AddStair";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Runtime.Busy = false;

            // This only warns; the command still goes on and builds from the curve alone.
            if (Runtime.ShapeData.Terrain == null || Runtime.ShapeData.Terrain.Count == 0)
            {
                RhinoApp.WriteLine(
                    "Welrolor: no terrain in the document - the stair will take its levels from the curve alone and nothing will be trimmed to the ground.");
            }

            // The stored metre values and the bounds (0.02–0.5 m riser, 0.05–1.5 m run, 0.2–10 m
            // width) are converted to document units, so the limits hold in any document unit;
            // Remember converts the results back.
            var riserOption = new OptionDouble(ToDocument(_riserMetres), ToDocument(0.02), ToDocument(0.5));
            var runOption = new OptionDouble(ToDocument(_runMetres), ToDocument(0.05), ToDocument(1.5));
            var widthOption = new OptionDouble(ToDocument(_widthMetres), ToDocument(0.2), ToDocument(10.0));
            var smartLandingOption = new OptionToggle(_smartLandings, "Off", "On");

            GetObject selection = new GetObject();
            selection.SetCommandPrompt("Select curves to convert to stairs, or Enter to draw one");
            selection.GeometryFilter = ObjectType.Curve;
            selection.EnablePreSelect(true, true);
            selection.DeselectAllBeforePostSelect = false;
            selection.SubObjectSelect = false;
            selection.AcceptNothing(true);
            selection.AddOptionDouble("Riser", ref riserOption);
            selection.AddOptionDouble("Run", ref runOption);
            selection.AddOptionDouble("Width", ref widthOption);
            selection.AddOptionToggle("SmartLanding", ref smartLandingOption);

            GetResult selectionResult;
            // Each option change returns GetResult.Option, so the prompt repeats until the user
            // picks curves, presses Enter or cancels; GetMultiple(0, 0) accepts any number of
            // curves.
            do
            {
                selectionResult = selection.GetMultiple(0, 0);
            } while (selectionResult == GetResult.Option);

            // Enter with nothing picked is allowed by AcceptNothing and is not a cancel, so it
            // falls through to the sketch path with ObjectCount 0.
            if (selectionResult == GetResult.Cancel)
            {
                Globals.EndCommandCleanUp();
                return Result.Cancel;
            }

            // The static fields must be updated before building, because ConvertCurves reads them
            // and the StairSketch constructor seeds its own options from them.
            Remember(riserOption, runOption, widthOption, smartLandingOption);

            // FirstOrDefault yields null when no layer has its Active flag set, and that null is
            // passed on unchanged to the add helpers.
            TerrainLayer activeLayer = Runtime.ShapeData.LayersCollection
                .Cast<TerrainLayer>()
                .FirstOrDefault(l => l.Active.Active);

            Stair built;
            if (selection.ObjectCount > 0)
            {
                built = ConvertCurves(doc, selection, activeLayer, out bool cancelled);
                if (cancelled)
                {
                    Globals.EndCommandCleanUp();
                    return Result.Cancel;
                }
            }
            else
            {
                built = DrawStair(activeLayer);
            }

            // When several curves were converted, built holds only the last stair that
            // ConvertCurves added, so only that one is marked dirty and built here.
            if (built != null)
            {
                built.MarkDirty();
                built.EnsureBuilt();
                Stair.RefreshTreadConduit();
                Runtime.ComputeTerrain.DelayToUpdateMesh();
            }

            Globals.EndCommandCleanUp();
            doc.Views.Redraw();
            // Cancel is also returned when the command ran to the end without producing a stair,
            // for example when every picked curve was skipped.
            return built != null ? Result.Success : Result.Cancel;
        }

        /// <summary>Carries the options from one command to the next.</summary>
        private static void Remember(
            OptionDouble riserOption,
            OptionDouble runOption,
            OptionDouble widthOption,
            OptionToggle smartLandingOption)
        {
            // Option values are in document units; converting them to metres keeps the stored
            // values valid if the document unit changes between runs.
            _riserMetres = ToMetres(riserOption.CurrentValue);
            _runMetres = ToMetres(runOption.CurrentValue);
            _widthMetres = ToMetres(widthOption.CurrentValue);
            _smartLandings = smartLandingOption.CurrentValue;
        }

        /// <summary>Converts curves the user selected.</summary>
        private static Stair ConvertCurves(
            RhinoDoc doc,
            GetObject go,
            TerrainLayer activeLayer,
            out bool cancelled)
        {
            cancelled = false;

            // This list is used only to find the largest control-point count before anything is
            // converted.
            var curves = go.Objects()
                .Select(o => o.Object())
                .OfType<CurveObject>()
                .ToList();

            // Only NurbsCurve geometry is counted; a curve of any other type adds nothing to the
            // maximum.
            int heaviest = 0;
            foreach (CurveObject curve in curves)
            {
                if (curve.CurveGeometry is NurbsCurve nurbs)
                {
                    heaviest = Math.Max(heaviest, nurbs.Points.Count);
                }
            }

            // Any answer other than Yes cancels the whole command before any curve is converted or
            // deleted.
            if (heaviest > 1000)
            {
                DialogResult warningResult = System.Windows.Forms.MessageBox.Show(
                    $"Warning: One or more curves have {heaviest} control points.\n\nCurves with over 1000 control points may significantly impact performance.\n\nDo you want to proceed?",
                    "Performance Warning",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (warningResult != DialogResult.Yes)
                {
                    cancelled = true;
                    return null;
                }
            }

            // Ids of document curves that an existing feature already uses as its CustomCurve;
            // those curves are skipped below so the same curve is not turned into a second stair.
            HashSet<Guid> alreadyStairs = new HashSet<Guid>(Runtime.ShapeData
                .GetAllFeatureBases()
                .Where(x => x.CustomCurve != null)
                .Select(x => x.CustomCurve.Id));

            Stair last = null;

            foreach (ObjRef objRef in go.Objects())
            {
                CurveObject curveObject = objRef.Object() as CurveObject;
                if (curveObject == null || alreadyStairs.Contains(curveObject.Id))
                {
                    continue;
                }

                // The stair is built from a copy, so the source object can be deleted after the
                // stair is added.
                Curve duplicate = curveObject.CurveGeometry?.DuplicateCurve();
                if (duplicate == null)
                {
                    continue;
                }

                // A closed curve is still converted; the message only warns.
                if (duplicate.IsClosed)
                {
                    // A closed curve starts and ends on the same point, so its top and bottom sit on each other.
                    RhinoApp.WriteLine(
                        "Welrolor: that stair centreline is closed, so its top and bottom land on the same point. An open curve is usually what you want.");
                }

                // Reads the metre values Remember just stored, not the option objects.
                Stair stair = Stair.CreateFeatureFromCurve(
                    duplicate,
                    _riserMetres,
                    _runMetres,
                    _widthMetres,
                    _smartLandings);
                // When no stair can be made from the curve, the source curve is left in the
                // document.
                if (stair == null)
                {
                    continue;
                }

                // The source curve is deleted only after its stair has been added through the undo
                // helper.
                UndoRedoHelpers.UndoAddShapeCurveToDocument(activeLayer, stair);
                doc.Objects.Delete(curveObject, quiet: true);
                last = stair;
            }

            // Null when no curve produced a stair.
            return last;
        }

        /// <summary>Sketches a stair in the viewport.</summary>
        private static Stair DrawStair(TerrainLayer activeLayer)
        {
            // The finally block disables the conduit and releases the preview even if Draw throws,
            // so no sketch geometry stays on screen.
            StairSketch sketch = new StairSketch();

            Polyline line;
            try
            {
                line = sketch.Draw();
            }
            finally
            {
                sketch.Release();
                sketch.Dispose();
            }

            // Keep the dimensions that were still on the toggles when Enter was pressed.
            _riserMetres = sketch.RiserMetres;
            _runMetres = sketch.RunMetres;
            _widthMetres = sketch.WidthMetres;
            _smartLandings = sketch.SmartLandings;

            // Draw already returns null on cancel or with fewer than two points; this guard covers
            // both.
            if (line == null || line.Count < 2)
            {
                return null;
            }

            // Hands the sketch's leveled line to CreateFeatureFromCurve, so the stair that is added has exactly
            // the climb the user was shown.
            Curve curve = Curve.CreateControlPointCurve(line, 1);
            // Degree 1 makes a polyline-shaped curve, so each landing corner stays a sharp corner.
            if (curve == null || !curve.IsValid)
            {
                return null;
            }

            Stair stair = Stair.CreateFeatureFromCurve(
                curve,
                _riserMetres,
                _runMetres,
                _widthMetres,
                _smartLandings);
            if (stair == null)
            {
                return null;
            }

            // Unlike ConvertCurves there is no source object here to delete.
            UndoRedoHelpers.UndoAddShapeCurveToDocument(activeLayer, stair);
            return stair;
        }

        /// <summary>
        /// Copies the byte alpha, red, green and blue channels from the Eto colour into a
        /// System.Drawing colour.
        /// </summary>
        private static System.Drawing.Color ToDrawing(Eto.Drawing.Color color)
        {
            return System.Drawing.Color.FromArgb(
                color.Ab,
                color.Rb,
                color.Gb,
                color.Bb);
        }

        /// <summary>
        /// Converts metres into the document unit; in a millimetre document 0.15 becomes 150.
        /// </summary>
        private static double ToDocument(double metres)
        {
            UI.Units.ConvertUnit(metres, UI.Unit.Meters, Runtime.DocumentUnit.Unit, out double value);
            return value;
        }

        private static double ToMetres(double documentUnits)
        {
            UI.Units.ConvertUnit(documentUnits, Runtime.DocumentUnit.Unit, UI.Unit.Meters, out double value);
            return value;
        }

        // Carried between runs.
        private static double _riserMetres = 0.15;
        /// <summary>
        /// Defaults for the first run: 0.15 m riser, 0.35 m run, 1.8 m width, smart landings on;
        /// being static, they are shared by every run and by StairSketch.
        /// </summary>
        private static double _runMetres = 0.35;
        private static double _widthMetres = 1.8;
        private static bool _smartLandings = true;

        /// <summary>
        /// The viewport sketch. One click per landing end and stair end, Undo removes the last
        /// point, and Enter ends the line.
        /// </summary>
        internal sealed class StairSketch : GetPoint
        {
            /// <summary>
            /// The clicked points in order; only their X and Y reach the result, Z is replaced by
            /// Leveled.
            /// </summary>
            private readonly List<Point3d> _points = new List<Point3d>();
            /// <summary>
            /// Runs parallel to _points: entry i is true when the segment ending at point i is
            /// stairs and false for a landing; entry 0 is a placeholder.
            /// </summary>
            private readonly List<bool> _stairs = new List<bool>();
            private readonly StairSketchConduit _conduit = new StairSketchConduit();
            /// <summary>
            /// One preview Stair reused for every rebuild, so dimension changes go through
            /// SetPreviewParameters instead of a new object.
            /// </summary>
            private readonly Stair _preview;
            /// <summary>
            /// Terrain mesh used both to constrain picks and to decide levels; null means there is
            /// no terrain to sample.
            /// </summary>
            private readonly Mesh _ground;
            private readonly TerrainSampler _sampler;

            private OptionDouble _riser;
            private OptionDouble _run;
            private OptionDouble _width;
            private OptionToggle _segment;
            private OptionToggle _smart;
            /// <summary>
            /// Index of the Undo option in the current prompt, or -1 while there are no points to
            /// undo.
            /// </summary>
            private int _undoIndex = -1;
            /// <summary>
            /// Last mouse position, so an option change or undo can rebuild the preview without
            /// waiting for the mouse to move; Unset until the first move.
            /// </summary>
            private Point3d _lastCursor = Point3d.Unset;

            public StairSketch()
            {
                _riser = new OptionDouble(
                    ToDocument(_riserMetres),
                    ToDocument(0.02),
                    ToDocument(0.5));
                _run = new OptionDouble(
                    ToDocument(_runMetres),
                    ToDocument(0.05),
                    ToDocument(1.5));
                _width = new OptionDouble(
                    ToDocument(_widthMetres),
                    ToDocument(0.2),
                    ToDocument(10.0));
                // True shows "Stairs", so the first segment defaults to stairs.
                _segment = new OptionToggle(true, "Landing", "Stairs");
                _smart = new OptionToggle(_smartLandings, "Off", "On");

                _preview = Stair.CreatePreview(_riserMetres, _runMetres, _widthMetres, _smartLandings);
                // Uses the preview's tread colour when it has one, else FeaturePalette.Stair.
                _conduit.Color = ToDrawing(_preview.TreadColor != null
                    ? _preview.TreadColor.Color
                    : FeaturePalette.Stair);

                // The ground mesh comes from the preview stair, and the sampler reads heights from
                // that same mesh.
                _ground = _preview.GetTerrainMeshForSampling();
                _sampler = TerrainSampler.For(_ground);
            }

            /// <summary>
            /// These convert the current option values to metres each time they are read, so they
            /// follow the latest edits.
            /// </summary>
            public double RiserMetres => ToMetres(_riser.CurrentValue);
            public double RunMetres => ToMetres(_run.CurrentValue);
            public double WidthMetres => ToMetres(_width.CurrentValue);
            public bool SmartLandings => _smart.CurrentValue;
            public bool NextIsStairs => _segment.CurrentValue;

            /// <summary>The live build.</summary>
            internal StairBuildResult LastPreview { get; private set; }
            internal StairSketchConduit Conduit => _conduit;
            internal Stair PreviewStair => _preview;

            /// <summary>The segments the user picked, without the first point's placeholder.</summary>
            internal IList<bool> Segments => _stairs.Skip(1).ToList();

            /// <summary>
            /// Turns the conduit off, clears its geometry, releases the preview stair and redraws
            /// so the sketch leaves the screen.
            /// </summary>
            public void Release()
            {
                _conduit.Enabled = false;
                _conduit.Clear();
                _preview.ReleasePreview();
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }

            /// <summary>
            /// Returns the leveled line on Enter with at least two points, and null on cancel or
            /// with fewer points.
            /// </summary>
            public Polyline Draw()
            {
                _conduit.Enabled = true;

                GetResult result;
                for (;;)
                {
                    // Options are rebuilt on every pass because Undo is shown only once a point
                    // exists, and its index must be read again.
                    ClearCommandOptions();
                    AddOptionToggle("Segment", ref _segment);
                    AddOptionDouble("Riser", ref _riser);
                    AddOptionDouble("Run", ref _run);
                    AddOptionDouble("Width", ref _width);
                    AddOptionToggle("SmartLanding", ref _smart);
                    _undoIndex = _points.Count > 0 ? AddOption("Undo") : -1;

                    string next = NextIsStairs ? "End of the stairs" : "End of the landing";
                    SetCommandPrompt(_points.Count == 0
                        ? "Start of the stair"
                        : _points.Count == 1
                            ? next
                            : next + ". Press Enter when done");

                    // Picks are constrained to the terrain mesh when there is one; the true
                    // argument still lets a point be picked off the mesh.
                    ClearConstraints();
                    if (_ground != null)
                    {
                        Constrain(_ground, true);
                    }

                    // Enter then returns GetResult.Nothing, which ends the line, and the Undo key
                    // returns GetResult.Undo.
                    AcceptNothing(true);
                    AcceptUndo(true);

                    result = Get();

                    if (result == GetResult.Point)
                    {
                        AddPoint(Point());
                        continue;
                    }

                    if (result == GetResult.Option)
                    {
                        CommandLineOption option = Option();
                        // Undo removes the last point; any other option, the Segment toggle
                        // included, pushes all current dimensions to the preview stair.
                        if (option != null && option.Index == _undoIndex && _points.Count > 0)
                        {
                            RemoveLast();
                        }
                        else
                        {
                            ApplyParameters();
                        }
                        // Rebuilds with the last cursor position so the change shows at once.
                        Refresh(_lastCursor, null);
                        continue;
                    }

                    if (result == GetResult.Undo)
                    {
                        if (_points.Count > 0)
                        {
                            RemoveLast();
                        }
                        Refresh(_lastCursor, null);
                        continue;
                    }

                    // Any other result, such as Enter or Cancel, leaves the loop.
                    break;
                }

                // Only Enter yields a line; every other way out returns null.
                if (result != GetResult.Nothing)
                {
                    return null;
                }

                if (_points.Count < 2)
                {
                    return null;
                }

                // Enter has ended the line, so the cursor no longer takes the place of the last point.
                return Leveled(null);
            }

            /// <summary>
            /// Each move records the cursor and rebuilds the preview with the cursor as the
            /// provisional last point, redrawing only the view under the cursor.
            /// </summary>
            protected override void OnMouseMove(GetPointMouseEventArgs e)
            {
                base.OnMouseMove(e);
                _lastCursor = e.Point;
                Refresh(e.Point, e.Viewport?.ParentView);
            }

            /// <summary>
            /// A pick is dropped when it lies within SqrtEpsilon of the previous point in plan, Z
            /// ignored, so a repeated click makes no zero-length segment.
            /// </summary>
            private void AddPoint(Point3d picked)
            {
                if (_points.Count > 0)
                {
                    Point3d previous = _points[_points.Count - 1];
                    double dx = picked.X - previous.X;
                    double dy = picked.Y - previous.Y;
                    if (dx * dx + dy * dy < RhinoMath.SqrtEpsilon * RhinoMath.SqrtEpsilon)
                    {
                        return;
                    }
                }

                _points.Add(picked);
                // The first point gets the placeholder true; each later point records the Segment
                // toggle as chosen for the segment leading to it.
                _stairs.Add(_points.Count == 1 || NextIsStairs);
            }

            private void RemoveLast()
            {
                // Both lists shrink together to stay parallel; callers check that a point exists
                // first.
                _points.RemoveAt(_points.Count - 1);
                _stairs.RemoveAt(_stairs.Count - 1);
            }

            /// <summary>
            /// Gives every point its level. Landings keep the level the stair has reached; a stair joins the
            /// terrain. <paramref name="cursor"/> rests on the last point while the user is still choosing it.
            /// </summary>
            private Polyline Leveled(Point3d? cursor)
            {
                // Levels start at the first point's Z and change only on stair segments. Example
                // without terrain: start Z 2, stairs over a 5-unit run gives 3.5, then a landing 4
                // units long stays at 3.5. With terrain, a stair point takes its own Z, which the
                // pick constraint puts on the mesh.
                Polyline leveled = new Polyline();
                int placed = _points.Count;
                if (placed == 0)
                {
                    return leveled;
                }

                Point3d previous = _points[0];
                double level = previous.Z;
                leveled.Add(new Point3d(previous.X, previous.Y, level));

                // The extra pass at i == placed stands for the cursor, when one is given.
                for (int i = 1; i <= placed; i++)
                {
                    Point3d point;
                    bool stairs;
                    if (i < placed)
                    {
                        point = _points[i];
                        stairs = _stairs[i];
                    }
                    else
                    {
                        // Without a cursor, as after Enter, only the placed points are leveled.
                        if (cursor == null || !cursor.Value.IsValid)
                        {
                            break;
                        }
                        point = cursor.Value;
                        stairs = NextIsStairs;
                    }

                    double dx = point.X - previous.X;
                    double dy = point.Y - previous.Y;
                    double run = Math.Sqrt(dx * dx + dy * dy);
                    // Points on top of each other in plan are skipped, and previous is not moved,
                    // so the next run is measured from the last kept point.
                    if (run < RhinoMath.SqrtEpsilon)
                    {
                        continue;
                    }

                    if (stairs)
                    {
                        if (_ground == null)
                        {
                            // No terrain to sample, so the stair climbs at a fixed rate instead.
                            level += run * ClimbWithoutGround;
                        }
                        else if (!OffTheGround(point))
                        {
                            level = point.Z;
                        }
                    }

                    leveled.Add(new Point3d(point.X, point.Y, level));
                    previous = point;
                }

                return leveled;
            }

            /// <summary>Whether there is terrain under the point but no height can be taken from it there.</summary>
            private bool OffTheGround(Point3d point)
            {
                // False when there is no sampler or it is not valid, so in those cases the point's
                // own Z is used; the height itself is discarded.
                return _sampler != null && _sampler.IsValid && !_sampler.TryHeight(point.X, point.Y, out _);
            }

            /// <summary>Applies an option's value to the sketch's own stair, so the rebuild uses it.</summary>
            private void ApplyParameters()
            {
                _preview.SetPreviewParameters(RiserMetres, RunMetres, WidthMetres, SmartLandings);
            }

            /// <summary>
            /// Levels twice: with the cursor to build the preview and the drawn line, and without
            /// it for the point markers.
            /// </summary>
            private void Refresh(Point3d cursor, RhinoView view)
            {
                Polyline leveled = Leveled(cursor.IsValid ? cursor : (Point3d?)null);

                StairBuildResult built = null;
                // No build with fewer than two points, and LastPreview is then set to null.
                if (leveled.Count >= 2)
                {
                    built = _preview.BuildPreview(leveled);
                }
                LastPreview = built;

                Polyline line = Leveled(null);

                _conduit.Set(leveled, new List<Point3d>(line), built);

                // A mouse move supplies its own view; option and undo refreshes have none, so
                // every view is redrawn.
                if (view != null)
                {
                    view.Redraw();
                }
                else
                {
                    RhinoDoc.ActiveDoc?.Views.Redraw();
                }
            }
        }

        /// <summary>Draws the sketch as it goes: the landings and stairs, their tread outlines, and the points.</summary>
        internal sealed class StairSketchConduit : DisplayConduit
        {
            /// <summary>
            /// Public and changeable at any time; Material compares against it to know when to
            /// rebuild the shaded material.
            /// </summary>
            public System.Drawing.Color Color = System.Drawing.Color.FromArgb(226, 178, 128);

            private Polyline _line;
            private List<Point3d> _points = new List<Point3d>();
            private Mesh _treads;
            private List<Polyline> _outlines = new List<Polyline>();
            private BoundingBox _box = BoundingBox.Unset;
            private DisplayMaterial _material;
            private System.Drawing.Color _materialColor;

            /// <summary>The line exactly as it is being drawn, with the cursor resting on the last point.</summary>
            internal Polyline Line => _line;

            /// <summary>
            /// Copies the point and outline lists so later changes to the caller's lists don't
            /// reach the drawing; the stored box is the union of the line's and the treads' boxes.
            /// </summary>
            public void Set(Polyline line, List<Point3d> points, StairBuildResult built)
            {
                _line = line;
                _points = new List<Point3d>(points);
                _treads = built?.TreadMesh;
                _outlines = built != null
                    ? new List<Polyline>(built.TreadOutlines)
                    : new List<Polyline>();

                BoundingBox box = BoundingBox.Unset;
                if (line != null && line.Count > 0)
                {
                    box = line.BoundingBox;
                }
                if (_treads != null && _treads.Faces.Count > 0)
                {
                    BoundingBox treadBox = _treads.GetBoundingBox(false);
                    if (treadBox.IsValid)
                    {
                        if (box.IsValid)
                        {
                            box.Union(treadBox);
                        }
                        else
                        {
                            box = treadBox;
                        }
                    }
                }
                _box = box;
            }

            /// <summary>
            /// Also disposes the cached material, so a later draw makes a fresh one.
            /// </summary>
            public void Clear()
            {
                _line = null;
                _points = new List<Point3d>();
                _treads = null;
                _outlines = new List<Polyline>();
                _box = BoundingBox.Unset;

                if (_material != null)
                {
                    _material.Dispose();
                    _material = null;
                }
            }

            /// <summary>
            /// Adds the sketch's box to the viewport's bounds so the preview is taken into account
            /// when the view is framed and clipped.
            /// </summary>
            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                base.CalculateBoundingBox(e);
                if (_box.IsValid)
                {
                    e.IncludeBoundingBox(_box);
                }
            }

            /// <summary>
            /// Shaded treads are drawn with the document objects, after them, so they can be hidden
            /// by nearer geometry.
            /// </summary>
            protected override void PostDrawObjects(DrawEventArgs e)
            {
                base.PostDrawObjects(e);
                Mesh treads = _treads;
                if (treads == null || treads.Faces.Count == 0)
                {
                    return;
                }

                e.Display.DrawMeshShaded(treads, Material());
            }

            /// <summary>
            /// Outlines, line and points are drawn in the foreground, over all shaded geometry.
            /// </summary>
            protected override void DrawForeground(DrawEventArgs e)
            {
                base.DrawForeground(e);

                // The tread edges first, then the line over them.
                System.Drawing.Color edge = Darker(Color, 0.55);

                List<Polyline> outlines = _outlines;
                if (outlines != null)
                {
                    foreach (Polyline outline in outlines)
                    {
                        if (outline != null && outline.Count > 1)
                        {
                            e.Display.DrawPolyline(outline, edge, 1);
                        }
                    }
                }

                var line = _line;
                if (line != null && line.Count > 1)
                {
                    e.Display.DrawPolyline(line, Darker(Color, 0.35), 2);
                }

                var points = _points;
                if (points != null)
                {
                    foreach (Point3d point in points)
                    {
                        e.Display.DrawPoint(point, PointStyle.Simple, 4, Darker(Color, 0.35));
                    }
                }
            }

            /// <summary>
            /// The material is cached per colour; when Color has changed, the old one is disposed
            /// and a new one with 0.15 transparency is made.
            /// </summary>
            private DisplayMaterial Material()
            {
                if (_material != null && _materialColor == Color)
                {
                    return _material;
                }

                if (_material != null)
                {
                    _material.Dispose();
                }

                _material = new DisplayMaterial(Color)
                {
                    Diffuse = Color,
                    Specular = Color,
                    Shine = 0,
                    Transparency = 0.15,
                };
                _materialColor = Color;
                return _material;
            }

            /// <summary>
            /// Scales red, green and blue by the factor and forces full alpha; the default colour
            /// times 0.55 gives (124, 97, 70), and times 0.35 gives (79, 62, 44).
            /// </summary>
            private static System.Drawing.Color Darker(System.Drawing.Color color, double factor)
            {
                return System.Drawing.Color.FromArgb(
                    255,
                    (int)(color.R * factor),
                    (int)(color.G * factor),
                    (int)(color.B * factor));
            }
        }
    }
}
