using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using ShapeUI;

namespace Welrolor.Commands
{
    /// <summary>
    /// Command that turns picked open curves into walls, or lets the user draw one over the terrain
    /// when nothing is picked.
    /// </summary>
    public class Welrolor_AddWall : Command
    {
        // stays in metres so the next wall starts with the thickness you last chose.
        // Lost again when Rhino restarts
        private static double _thicknessMetres = 0.2;

        public override string EnglishName => "Welrolor_AddWall";

        private static bool _cancelledOnWarning;
        private const double MinThicknessMetres = 0.01;
        private const double MaxThicknessMetres = 10.0;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Cleared before any prompt runs, and the cleanup call is made on every return path
            // below.
            Runtime.Busy = false;

            // The option works in document units, so the stored metres value and both limits are
            // converted going in and converted back after the prompt.
            var thicknessOption = new OptionDouble(ToDocument(_thicknessMetres),
                ToDocument(MinThicknessMetres), ToDocument(MaxThicknessMetres));

            var go = new GetObject();
            go.SetCommandPrompt("Select curves to turn into walls, or press Enter to draw one");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            go.EnablePreSelect(true, true);
            go.DeselectAllBeforePostSelect = false;
            // the whole curve has to be picked, not a part of it
            go.SubObjectSelect = false;
            // enter with nothing selected goes straight to drawing a wall
            go.AcceptNothing(true);
            go.AddOptionDouble("Thickness", ref thicknessOption);

            GetResult selectResult;
            do
            {
                // Choosing the Thickness option returns Option rather than ending the pick, so the
                // prompt is asked again until objects, Enter or Cancel come back.
                selectResult = go.GetMultiple(0, 0);
            } while (selectResult == GetResult.Option);

            if (selectResult == GetResult.Cancel)
            {
                Globals.EndCommandCleanUp();
                return Result.Cancel;
            }

            // Saved even when the user goes on to draw, so the sketch opens with the width just
            // typed in.
            _thicknessMetres = ToMetres(thicknessOption.CurrentValue);

            // Null when no terrain layer is active, and it is then passed on to the undo helper as
            // it stands.
            var activeLayer = Runtime.ShapeData.LayersCollection.Cast<TerrainLayer>()
                .FirstOrDefault(l => l.Active.Active);

            Wall wall;
            if (go.ObjectCount > 0)
            {
                wall = ConvertCurves(doc, go, activeLayer);
                // A null wall alone is not a cancel, since every curve may simply have been
                // skipped; only a No on the warning turns it into Result.Cancel.
                if (wall == null && _cancelledOnWarning)
                {
                    // Static, so it is reset here or the next run would report a cancel it never
                    // had.
                    _cancelledOnWarning = false;
                    Globals.EndCommandCleanUp();
                    return Result.Cancel;
                }
            }
            else
            {
                wall = DrawWall(activeLayer);
            }

            Globals.EndCommandCleanUp();
            doc.Views.Redraw();
            // Success means at least one wall was added; a run that skipped every curve reports
            // Cancel.
            return wall != null ? Result.Success : Result.Cancel;
        }

        // the wall width stays in metres, so half of it is converted to the document units only here
        private static double HalfThicknessDoc() => ToDocument(_thicknessMetres) * 0.5;

        /// <summary>
        /// Returns the last wall added, or null when none was, so the caller can only tell whether
        /// something was built, not how many.
        /// </summary>
        private static Wall ConvertCurves(RhinoDoc doc, GetObject go, TerrainLayer activeLayer)
        {
            var curves = go.Objects()
                .Select(o => o.Object())
                .OfType<CurveObject>()
                .ToList();

            // the densest curve decides whether the performance warning is shown
            var maxPoints = 0;
            foreach (var c in curves)
            {
                // Only NurbsCurve geometry is counted; other curve types leave the maximum
                // unchanged.
                if (c.CurveGeometry is NurbsCurve nurbs)
                    maxPoints = Math.Max(maxPoints, nurbs.Points.Count);
            }

            // Shown once for the whole batch, so one No cancels every curve, including those with
            // few points.
            if (maxPoints > 1000 && System.Windows.Forms.MessageBox.Show(
                    $"Warning: One or more curves have {maxPoints} control points.\n\n" +
                    "Curves with over 1000 control points may significantly impact performance.\n\n" +
                    "Do you want to proceed?",
                    "Performance Warning",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
            {
                _cancelledOnWarning = true;
                return null;
            }

            // curves that already belong to a feature are not turned into walls again
            var existing = new HashSet<Guid>(Runtime.ShapeData.GetAllFeatureBases()
                .Where(x => x.CustomCurve != null)
                .Select(x => x.CustomCurve.Id));

            var halfThickness = HalfThicknessDoc();
            Wall last = null;

            foreach (var cObj in curves)
            {
                // Checked against the set built before the loop, so a duplicate pick within this
                // batch is not caught here.
                if (existing.Contains(cObj.Id))
                    continue;

                // the wall is built from a copy, since the picked object is deleted afterwards
                var curve = cObj.CurveGeometry?.DuplicateCurve();
                if (curve == null)
                    continue;

                // walls are open curves
                if (curve.IsClosed)
                {
                    RhinoApp.WriteLine("Welrolor: a wall has to be an open curve - a closed curve was skipped.");
                    continue;
                }

                var wall = Wall.CreateFeatureFromCurve(curve, halfThickness);
                if (wall == null)
                    continue;

                // The wall is added before its source curve is deleted, so a failed creation
                // leaves the picked curve in place.
                UndoRedoHelpers.UndoAddShapeCurveToDocument(activeLayer, wall);
                // The second argument asks for a quiet delete, which still leaves the deletion on
                // the undo record.
                doc.Objects.Delete(cObj, true);
                last = wall;
            }

            return last;
        }

        /// <summary>
        /// Null when the sketch was cancelled or ended with fewer than two vertices.
        /// </summary>
        private static Wall DrawWall(TerrainLayer activeLayer)
        {
            var sketch = new WallSketch(_thicknessMetres);
            Polyline line;
            try
            {
                line = sketch.Draw();
                // Read before Close, so a width changed while drawing is kept even when the sketch
                // is cancelled.
                _thicknessMetres = sketch.ThicknessMetres;
            }
            finally
            {
                sketch.Close();
                sketch.Dispose();
            }

            if (line is not { Count: >= 2 })
                return null;

            // Degree 1 keeps the wall on the straight runs between the picked vertices.
            var curve = Curve.CreateControlPointCurve(line, 1);
            if (curve == null || !curve.IsValid)
                return null;

            var thickness = HalfThicknessDoc();
            var wall = Wall.CreateFeatureFromCurve(curve, thickness);
            if (wall == null)
                return null;

            UndoRedoHelpers.UndoAddShapeCurveToDocument(activeLayer, wall);
            return wall;
        }

        // in plan the footprint is the two lines either side of the centre one, joined by
        // the two ends - walk one side out, the other back, and close it
        private static Polyline Footprint(Polyline line, double half)
        {
            // Zero or negative width gives null, and the conduit then draws no footprint.
            if (line == null || line.Count < 2 || half <= 0)
                return null;

            var left = OffsetSide(line, half);
            var right = OffsetSide(line, -half);

            // Left side, right side reversed, and one closing point: for a 3-vertex line that is 3
            // + 3 + 1 = 7 points.
            var outline = new Polyline(left.Count + right.Count + 1);
            outline.AddRange(left);
            for (var i = right.Count - 1; i >= 0; i--)
                outline.Add(right[i]);
            outline.Add(outline[0]);   // close the ring
            return outline;
        }

        // one side of a run line, each vertex pushed out of the corners around it so it
        // stays at distance rather than cutting across the angle
        private static List<Point3d> OffsetSide(Polyline line, double distance)
        {
            var count = line.Count;
            var offsets = new List<Point3d>(count);

            for (var i = 0; i < count; i++)
            {
                // Unset at the ends, so the first and last vertices are pushed square to their
                // only segment.
                var incoming = i > 0 ? LeftNormal(line[i - 1], line[i]) : Vector3d.Unset;
                var outgoing = i < count - 1 ? LeftNormal(line[i], line[i + 1]) : Vector3d.Unset;

                Vector3d push;
                if (!incoming.IsValid && !outgoing.IsValid)
                    push = Vector3d.Zero;
                else if (!incoming.IsValid)
                    push = outgoing * distance;
                else if (!outgoing.IsValid)
                    push = incoming * distance;
                else
                {
                    var bisector = incoming + outgoing;
                    // The normals cancel where the line doubles back on itself, and a bisector of
                    // near-zero length cannot be unitized.
                    if (bisector.Length < 1e-9)
                    {
                        // straight back the way it came - one square end on that side
                        push = outgoing * distance;
                    }
                    else
                    {
                        bisector.Unitize();
                        // a corner sharper than this miters out into a spike too long to be a
                        // sensible footprint, so it is cut back instead
                        var fit = Math.Max(0.2, bisector * outgoing);
                        push = bisector * (distance / fit);
                    }
                }

                // Only X and Y move, so every footprint point stays at the height of the vertex it
                // comes from.
                offsets.Add(new Point3d(line[i].X + push.X, line[i].Y + push.Y, line[i].Z));
            }

            return offsets;
        }

        // the side pointing left as the line runs from a to b, in plan
        private static Vector3d LeftNormal(Point3d a, Point3d b)
        {
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var len = Math.Sqrt(dx * dx + dy * dy);
            // Unset for coincident points in plan, which the caller treats as a missing side.
            return len < 1e-12 ? Vector3d.Unset : new Vector3d(-dy / len, dx / len, 0.0);
        }

        private static System.Drawing.Color ToDrawing(Eto.Drawing.Color color)
            => System.Drawing.Color.FromArgb(color.Ab, color.Rb, color.Gb, color.Bb);

        private static double ToDocument(double metres)
        {
            UI.Units.ConvertUnit(metres, UI.Unit.Metre, Runtime.DocumentUnit.Unit, out var converted);
            return converted;
        }

        private static double ToMetres(double documentUnits)
        {
            UI.Units.ConvertUnit(documentUnits, Runtime.DocumentUnit.Unit, UI.Unit.Metre, out var converted);
            return converted;
        }

        // one GetPoint in a loop, with the thickness as an option, and the line swept out
        // as a width over the terrain as the next vertex follows the cursor
        private sealed class WallSketch : GetPoint
        {
            private readonly List<Point3d> _points = new();
            private readonly WallSketchConduit _conduit = new();
            private readonly Mesh _ground;
            private OptionDouble _thickness;
            private int _undoIndex = -1;
            private Point3d _lastCursor = Point3d.Unset;

            public double ThicknessMetres => ToMetres(_thickness.CurrentValue);

            public WallSketch(double thicknessMetres)
            {
                _thickness = new OptionDouble(ToDocument(thicknessMetres),
                    ToDocument(MinThicknessMetres), ToDocument(MaxThicknessMetres));

                // Null with no terrain, and then points are picked freely rather than snapped to
                // the ground.
                _ground = (Runtime.ShapeData.Terrain.FirstOrDefault() as Terrain)?.GetTopographyMesh();

                var terrain = Runtime.ShapeData.Terrain.FirstOrDefault() as Terrain;
                // Falls back to the palette colour when there is no terrain or it has no wall
                // colour set.
                _conduit.Color = ToDrawing(terrain?.WallColor != null ? terrain.WallColor.Color : FeaturePalette.Wall);
            }

            // switches the preview off and clears it, so the last preview does not keep
            // drawing over the finished wall
            public void Close()
            {
                _conduit.Enabled = false;
                _conduit.Clear();
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }

            public Polyline Draw()
            {
                _conduit.Enabled = true;

                GetResult result;
                for (;;)
                {
                    // Options are rebuilt on every pass so Undo appears or disappears as the
                    // vertex count changes, and its index is read again.
                    ClearCommandOptions();
                    AddOptionDouble("Thickness", ref _thickness);

                    // only once there is a vertex to take back
                    _undoIndex = _points.Count > 0 ? AddOption("Undo") : -1;

                    SetCommandPrompt(_points.Count == 0
                        ? "Start of the wall"
                        : _points.Count == 1
                            ? "Next point of the wall"
                            : "Next point of the wall. Press Enter when done");

                    ClearConstraints();
                    if (_ground != null)
                        Constrain(_ground, true);

                    AcceptNothing(true);
                    AcceptUndo(true);

                    result = Get();

                    if (result == GetResult.Point)
                    {
                        AddPoint(Point());
                        Refresh(_lastCursor);
                        continue;
                    }

                    if (result == GetResult.Option)
                    {
                        var option = Option();
                        // The index is compared because Thickness also returns Option; that choice
                        // just falls through to the refresh.
                        if (option != null && option.Index == _undoIndex && _points.Count > 0)
                            _points.RemoveAt(_points.Count - 1);

                        Refresh(_lastCursor);
                        continue;
                    }

                    if (result == GetResult.Undo)
                    {
                        if (_points.Count > 0)
                            _points.RemoveAt(_points.Count - 1);

                        Refresh(_lastCursor);
                        continue;
                    }

                    // Enter (Nothing), Cancel and anything else all end the loop; only Enter with
                    // two or more points gives a line.
                    break;
                }

                return result == GetResult.Nothing && _points.Count >= 2
                    ? new Polyline(_points)
                    : null;
            }

            protected override void OnMouseMove(GetPointMouseEventArgs e)
            {
                base.OnMouseMove(e);
                // Kept so a refresh after a click or option redraws the rubber-band to where the
                // cursor last was, not only to the vertices.
                _lastCursor = e.Point;
                Refresh(e.Point);
            }

            private void AddPoint(Point3d picked)
            {
                var point = Level(picked);

                // Falls back to a small fixed tolerance when there is no active document.
                var tolerance = RhinoDoc.ActiveDoc != null
                    ? RhinoDoc.ActiveDoc.ModelAbsoluteTolerance
                    : RhinoMath.SqrtEpsilon;

                // a pick taken twice over - a double click, or one that lands on the vertex it
                // just left - adds nothing, so the footprint is never drawn around a zero-length
                // run it cannot be offset along
                if (_points.Count > 0 && PlanDistance(_points[_points.Count - 1], point) <= tolerance)
                    return;

                // walls are open curves, so a pick back on the first vertex is refused
                if (_points.Count >= 2 && PlanDistance(_points[0], point) <= tolerance)
                {
                    RhinoApp.WriteLine("Welrolor: a wall has to be an open curve - press Enter to finish it instead of closing it.");
                    return;
                }

                _points.Add(point);
            }

            // every vertex keeps the height the first one was picked at
            private Point3d Level(Point3d picked)
            {
                // This also holds for the cursor preview, so the rubber-band segment sits at the
                // wall's level and not on the terrain under it.
                return _points.Count == 0
                    ? picked
                    : new Point3d(picked.X, picked.Y, _points[0].Z);
            }

            private void Refresh(Point3d cursor)
            {
                var line = new Polyline(_points);
                if (cursor.IsValid)
                {
                    var next = Level(cursor);
                    // The cursor is left out when it lies on the last vertex, since a zero-length
                    // segment has no side to offset.
                    if (line.Count == 0 || PlanDistance(line[line.Count - 1], next) > RhinoMath.SqrtEpsilon)
                        line.Add(next);
                }

                // asked for each time rather than captured: a change made to the thickness
                // option is live while this GetPoint is still in progress
                var half = ToDocument(ThicknessMetres) * 0.5;

                // A footprint needs at least two points, so it appears as soon as the first vertex
                // is set and the cursor moves away.
                _conduit.Set(line, _points, line.Count >= 2 ? Footprint(line, half) : null);
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }

            private static double PlanDistance(Point3d a, Point3d b)
            {
                var dx = a.X - b.X;
                var dy = a.Y - b.Y;
                return Math.Sqrt(dx * dx + dy * dy);
            }
        }

        // shows the run line being swept out, its picked vertices and the footprint it will leave behind
        private sealed class WallSketchConduit : Rhino.Display.DisplayConduit
        {
            private Polyline _line;
            private List<Point3d> _points = new();
            private Polyline _footprint;
            private BoundingBox _box = BoundingBox.Unset;

            public System.Drawing.Color Color = System.Drawing.Color.FromArgb(226, 178, 128);

            public void Set(Polyline line, List<Point3d> points, Polyline footprint)
            {
                _line = line;
                // Copied so later changes to the sketch's list do not alter what is being drawn
                // between Set calls.
                _points = new List<Point3d>(points);
                _footprint = footprint;

                var box = BoundingBox.Unset;
                if (line != null && line.Count > 0) box = line.BoundingBox;
                if (footprint != null && footprint.Count > 0)
                {
                    var fb = footprint.BoundingBox;
                    if (box.IsValid) box.Union(fb); else box = fb;
                }
                _box = box;
            }

            public void Clear()
            {
                _line = null;
                _points = new List<Point3d>();
                _footprint = null;
                _box = BoundingBox.Unset;
            }

            protected override void CalculateBoundingBox(Rhino.Display.CalculateBoundingBoxEventArgs e)
            {
                base.CalculateBoundingBox(e);
                // Without this the preview could be clipped when it reaches past the document's
                // own extents.
                if (_box.IsValid) e.IncludeBoundingBox(_box);
            }

            protected override void DrawForeground(Rhino.Display.DrawEventArgs e)
            {
                base.DrawForeground(e);

                if (_footprint != null && _footprint.Count > 1)
                    e.Display.DrawPolyline(_footprint, Color, 2);

                if (_line != null && _line.Count > 1)
                    e.Display.DrawPolyline(_line, Darker(Color, 0.55), 1);

                if (_points != null)
                    foreach (var pt in _points)
                        e.Display.DrawPoint(pt, Rhino.Display.PointStyle.ControlPoint, 4, Darker(Color, 0.35));
            }

            private static System.Drawing.Color Darker(System.Drawing.Color color, double factor) =>
                System.Drawing.Color.FromArgb(255, (int)(color.R * factor), (int)(color.G * factor), (int)(color.B * factor));
        }
    }
}
