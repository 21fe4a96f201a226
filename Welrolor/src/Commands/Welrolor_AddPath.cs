/*
 * Turns curves into terrain Path or Wall features on the first active terrain layer, or, when
 * nothing is selected, lets the user draw one. Run handles the selection prompt and its Type
 * toggle, then rejects closed curves for walls and warns about very dense curves. Each selected
 * curve that no feature already uses is copied into a feature through UndoRedoHelpers, and the
 * source curve is then deleted. If nothing is selected, CreateFromScratch collects a new curve
 * instead. Every return from Run calls Globals.EndCommandCleanUp first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Welrolor.Commands
{
    public class Welrolor_AddPath : Command
    {
        /// <summary>
        /// Picks which feature type to create; the value passed to Run only sets the toggle's
        /// starting position.
        /// </summary>
        internal enum AddKind { Path, Wall }

        private const WallLevelSource WallLevel = WallLevelSource.Start;

        public override string EnglishName => "Welrolor_AddPath";

        // Flatten a curve to a horizontal plane at its own starting Z, keeping
        // every control point's X/Y untouched.
        private static Curve LevelCurveZ(Curve curve)
        {
            if (curve == null) return null;
            NurbsCurve nc = curve.ToNurbsCurve();
            if (nc == null || nc.Points.Count == 0) return curve;
            double z = nc.Points[0].Location.Z;
            for (int i = 0; i < nc.Points.Count; i++)
            {
                ControlPoint cp = nc.Points[i];
                Point3d p = cp.Location;
                nc.Points.SetPoint(i, new Point3d(p.X, p.Y, z), cp.Weight);
            }
            return nc;
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return Run(doc, AddKind.Path);
        }

        /// <summary>
        /// Shared entry point, so other callers can start with the toggle already on Wall.
        /// </summary>
        internal static Result Run(RhinoDoc doc, AddKind startKind)
        {
            Runtime.Busy = false;
            var go = new GetObject();
            go.SetCommandPrompt("Select curves to convert (Type switches between Path and Wall)");
            go.GeometryFilter = ObjectType.Curve;
            go.EnablePreSelect(true, true);
            go.DeselectAllBeforePostSelect = false;
            go.SubObjectSelect = false;
            // With AcceptNothing, pressing Enter without a selection ends the prompt with zero
            // objects, which sends control to CreateFromScratch below.
            go.AcceptNothing(true);
            var typeToggle = new OptionToggle(startKind == AddKind.Wall, "Path", "Wall");
            go.AddOptionToggle("Type", ref typeToggle);

            GetResult gres;
            // Clicking the Type option ends GetMultiple with GetResult.Option, so the prompt is
            // shown again until the user selects, accepts nothing or cancels.
            while (true)
            {
                gres = go.GetMultiple(0, 0);
                if (gres != GetResult.Option) break;
            }

            if (gres == GetResult.Cancel)
            {
                Globals.EndCommandCleanUp();
                return Result.Cancel;
            }

            // The toggle's true side is "Wall", so true maps to AddKind.Wall.
            AddKind kind = typeToggle.CurrentValue ? AddKind.Wall : AddKind.Path;

            // A Wall is built from an open curve only. A closed curve cannot be a Wall.
            if (kind == AddKind.Wall && go.ObjectCount > 0)
            {
                // One closed curve rejects the whole batch, so nothing is converted and nothing is
                // deleted.
                bool hasClosed = go.Objects().Select(o => (o.Object() as CurveObject)?.CurveGeometry).Any(c => c != null && c.IsClosed);
                if (hasClosed)
                {
                    RhinoApp.WriteLine("No — a wall needs an open curve. Closed curves cannot be converted to walls.");
                    Globals.EndCommandCleanUp();
                    return Result.Cancel;
                }
            }

            // FirstOrDefault gives null when no layer has Active.Active set, and that value is
            // passed straight to the undo helper.
            TerrainLayer layer0 = ((System.Collections.IEnumerable)Runtime.ShapeData.LayersCollection).Cast<TerrainLayer>().FirstOrDefault(l => l.Active.Active);

            if (go.ObjectCount > 0)
            {
                var objs = go.Objects()
                             .Select(o => o.Object())
                             .OfType<CurveObject>()
                             .ToList();

                // Only curves whose geometry is a NurbsCurve add to the count. Other curve types
                // count as zero, so they never trigger the warning.
                int maxPoints = 0;
                foreach (var crv in objs)
                {
                    if (crv.CurveGeometry is NurbsCurve ngeo)
                        maxPoints = Math.Max(maxPoints, ngeo.Points.Count);
                }

                // Example: curves with 300 and 1200 control points give maxPoints 1200, so the
                // dialog appears. Any answer other than Yes cancels before anything is created.
                if (maxPoints > 1000)
                {
                    DialogResult dialogResult = MessageBox.Show(
                        $"Warning: One or more curves have {maxPoints} control points.\n\n" +
                        "Curves with over 1000 control points may significantly impact performance.\n\n" +
                        "Do you want to proceed?",
                        "Performance Warning",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);

                    if (dialogResult != DialogResult.Yes)
                    {
                        Globals.EndCommandCleanUp();
                        return Result.Cancel;
                    }
                }

                // Ids of curves already used as a feature's CustomCurve. A selected curve on this
                // list is skipped and not deleted, so running the command again makes no duplicate
                // feature.
                var existingCurveGuids = new HashSet<Guid>(
                    Runtime.ShapeData.GetAllFeatureBases()
                          .Where(x => x.CustomCurve != null)
                          .Select(x => x.CustomCurve.Id));

                foreach (var objRef in go.Objects())
                {
                    if (!(objRef.Object() is CurveObject crvObj)) continue;
                    if (existingCurveGuids.Contains(crvObj.Id)) continue;

                    // The feature gets its own copy of the geometry, because the source object is
                    // deleted below.
                    Curve c = crvObj.CurveGeometry?.DuplicateCurve();
                    if (c == null) continue;

                    // Selected curves keep their own Z values. Only walls drawn from scratch are
                    // flattened with LevelCurveZ.
                    if (kind == AddKind.Wall)
                    {
                        Wall wall = Wall.CreateFeatureFromCurve(c, 1.0);
                        UndoRedoHelpers.UndoAddShapeCurveToDocument(layer0, wall);
                    }
                    else
                    {
                        WelrolorPath path = WelrolorPath.CreateFeatureFromCurve(c, 0);
                        UndoRedoHelpers.UndoAddShapeCurveToDocument(layer0, path);
                    }

                    // The source curve is removed only after its feature is added. Deleting it
                    // quietly gives no message for each object.
                    doc.Objects.Delete(crvObj, quiet: true);
                }
            }
            else
            {
                CreateFromScratch(kind);
            }

            Globals.EndCommandCleanUp();
            return Result.Success;
        }

        // No preselection: let the user draw a fresh curve.
        private static void CreateFromScratch(AddKind kind)
        {
            var createCurve = new CreateShapeCurve(
                kind == AddKind.Wall ? "Click space to create a Wall" : "Click space to create a Path",
                kind == AddKind.Wall);

            NurbsCurve curve;
            double elevation;
            Polyline poly;
            GetResult result = createCurve.Initiate(out curve, out elevation, out poly);
            // Any result other than Line2d, such as a cancel, ends the command without adding
            // anything.
            if (result != GetResult.Line2d) return;

            if (kind == AddKind.Wall && (curve == null || curve.IsClosed))
            {
                RhinoApp.WriteLine("No — a wall needs an open curve. Closed curves cannot be converted to walls.");
                return;
            }

            TerrainLayer layer0 = ((System.Collections.IEnumerable)Runtime.ShapeData.LayersCollection).Cast<TerrainLayer>().FirstOrDefault(l => l.Active.Active);

            if (kind == AddKind.Wall)
            {
                // Example: a picked elevation of 0 or -2 becomes 1.0, while 2.5 stays 2.5. Paths
                // below use the elevation exactly as picked.
                double wallElev = elevation <= 0 ? 1.0 : elevation; // default wall elevation 1.0 from ground
                Wall wall = Wall.CreateFeatureFromCurve(LevelCurveZ(curve), wallElev);
                UndoRedoHelpers.UndoAddShapeCurveToDocument(layer0, wall);
            }
            else
            {
                WelrolorPath path = WelrolorPath.CreateFeatureFromCurve(curve, elevation);
                UndoRedoHelpers.UndoAddShapeCurveToDocument(layer0, path);
            }
        }

        private enum WallLevelSource { Start, Lowest, Highest, Average }
    }
}
