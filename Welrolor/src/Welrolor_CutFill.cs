/*
 * Compares two topography picks and previews their cut and fill volumes. Each pick is turned into
 * a mesh from a mesh, brep or surface. CutAndFill.Compute then runs with a cell size of 0.5 m and
 * a flat tolerance of 0.01 m, both converted to model units. The conduit draws the cut and fill
 * meshes while both source objects are hidden, and an option loop lets the user recompute with a
 * new cell size. Enter bakes the two meshes into a group and Esc cancels; either way the finally
 * block turns the conduit off and shows the sources again.
 */
using System;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Welrolor
{
    /// <summary>
    /// Draws the cut mesh red and the fill mesh green, semi-transparent, after the document
    /// objects; the original and result meshes are never drawn but still widen the bounding box.
    /// </summary>
    internal class CutFillPreviewConduit : DisplayConduit
    {
        public Mesh CutMesh;
        public Mesh FillMesh;
        public Mesh OriginalMesh;
        public Mesh ResultMesh;
        public Color CutColor = Color.FromArgb(220, 64, 64);
        public Color FillColor = Color.FromArgb(86, 176, 91);
        /// <summary>
        /// Cached box that RebuildBBox keeps current; it must be rebuilt whenever a mesh field
        /// changes, or views may clip the new meshes.
        /// </summary>
        private BoundingBox _bbox = BoundingBox.Empty;

        public void RebuildBBox()
        {
            // Starting from Empty means a conduit with no meshes keeps an invalid box, and
            // CalculateBoundingBox then adds nothing.
            _bbox = BoundingBox.Empty;
            if (CutMesh != null)
            {
                _bbox.Union(CutMesh.GetBoundingBox(false));
            }

            if (FillMesh != null)
            {
                _bbox.Union(FillMesh.GetBoundingBox(false));
            }

            if (OriginalMesh != null)
            {
                _bbox.Union(OriginalMesh.GetBoundingBox(false));
            }

            if (ResultMesh != null)
            {
                _bbox.Union(ResultMesh.GetBoundingBox(false));
            }
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            if (_bbox.IsValid)
            {
                e.IncludeBoundingBox(_bbox);
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // A transparency of 0.35 leaves the volumes partly see-through, so the terrain under
            // them stays visible.
            var alpha = 0.35;
            if (CutMesh != null && CutMesh.Faces.Count > 0)
            {
                e.Display.DrawMeshShaded(CutMesh, new DisplayMaterial(CutColor) { Transparency = alpha });
            }

            if (FillMesh != null && FillMesh.Faces.Count > 0)
            {
                e.Display.DrawMeshShaded(FillMesh, new DisplayMaterial(FillColor) { Transparency = alpha });
            }
        }
    }

    public class Welrolor_CutFill : Command
    {
        public override string EnglishName => "Welrolor_CutFill";
        /// <summary>
        /// Returns a mesh copy of the picked object, trying mesh, then brep, then surface. A brep's
        /// meshes from default parameters are appended into one mesh, and null is returned when no
        /// form yields a mesh.
        /// </summary>
        private static Mesh GetMesh(ObjRef oref)
        {
            var m = oref.Mesh();
            if (m != null)
            {
                // The mesh is duplicated so later work never changes the document's own mesh.
                return m.DuplicateMesh();
            }

            var b = oref.Brep();
            if (b != null)
            {
                var meshes = Mesh.CreateFromBrep(b, MeshingParameters.Default);
                if (meshes != null && meshes.Length > 0)
                {
                    var joined = new Mesh();
                    foreach (var part in meshes)
                    {
                        joined.Append(part);
                    }

                    return joined;
                }
            }

            var surf = oref.Surface();
            if (surf != null)
            {
                return Mesh.CreateFromSurface(surf, MeshingParameters.Default);
            }

            return null;
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go1 = new GetObject();
            go1.SetCommandPrompt("Select ORIGINAL topography");
            go1.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Mesh;
            if (go1.Get() != GetResult.Object)
            {
                return Result.Cancel;
            }

            // This may be null; the check waits until both picks are made.
            var originalTop = GetMesh(go1.Object(0));
            var originalTopId = go1.Object(0).ObjectId;
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            var go2 = new GetObject();
            go2.SetCommandPrompt("Select RESULT topography");
            go2.GeometryFilter = go1.GeometryFilter;
            if (go2.Get() != GetResult.Object)
            {
                return Result.Cancel;
            }

            var resultTop = GetMesh(go2.Object(0));
            var resultTopId = go2.Object(0).ObjectId;

            if (originalTop == null || resultTop == null)
            {
                return Result.Failure;
            }

            // UnitScale gives model units per metre, for example 1000 in a millimetre model, so
            // the cell becomes 500 and the flat tolerance 10 model units.
            var unitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            var cellSize = 0.5 * unitScale;
            var flatTol = 0.01 * unitScale;
            var result = CutAndFill.Compute(originalTop, resultTop, cellSize, flatTol);
            // A null or invalid first result ends the command with Nothing, before anything is
            // hidden.
            if (result == null || !result.IsValid)
            {
                return Result.Nothing;
            }

            return RunPreviewLoop(doc, originalTop, resultTop, result, cellSize, flatTol, unitScale, originalTopId, resultTopId);
        }

        private Result RunPreviewLoop(RhinoDoc doc, Mesh originalTop, Mesh resultTop, CutAndFill.Result result,
            double cellSize, double flatTol, double mToDoc, Guid originalTopId, Guid resultTopId)
        {
            var conduit = new CutFillPreviewConduit
            {
                CutMesh = result.CutMesh,
                FillMesh = result.FillMesh,
                OriginalMesh = originalTop,
                ResultMesh = resultTop,
            };
            conduit.RebuildBBox();

            doc.Objects.Hide(originalTopId, true);
            doc.Objects.Hide(resultTopId, true);
            conduit.Enabled = true;
            doc.Views.Redraw();

            // Volumes scale with the cube of length, so dividing by this turns model-unit volumes
            // back into cubic metres; in a millimetre model the divisor is 10^9.
            var mToDoc3 = mToDoc * mToDoc * mToDoc;
            try
            {
                // Loops until Enter or Esc; any other result from the prompt just repeats it.
                while (true)
                {
                    var cutVol = result.CutVolume / mToDoc3;
                    var fillVol = result.FillVolume / mToDoc3;

                    // A fresh GetOption on each pass keeps the prompt's volumes in step with the
                    // latest result.
                    var gp = new GetOption();
                    gp.SetCommandPrompt($"Cut (Red) {cutVol:0.0} m³ / Fill (Green) {fillVol:0.0} m³ — Enter = bake, Esc = cancel");
                    gp.AcceptNothing(true);
                    var optCell = gp.AddOption("CellSize");
                    var res = gp.Get();

                    if (res == GetResult.Option)
                    {
                        if (gp.Option().Index == optCell)
                        {
                            var gn = new GetNumber();
                            gn.SetCommandPrompt("Cell size (metres)");
                            // The default is shown in metres, the lower limit of 0.05 applies to
                            // the typed metre value, and the answer is scaled back to model units.
                            gn.SetDefaultNumber(cellSize / mToDoc);
                            gn.SetLowerLimit(0.05, false);
                            if (gn.Get() == GetResult.Number)
                            {
                                cellSize = gn.Number() * mToDoc;
                                // A non-null recomputed result replaces the earlier one; unlike the
                                // first computation, it is not checked for validity.
                                var newResult = CutAndFill.Compute(originalTop, resultTop, cellSize, flatTol);
                                if (newResult != null)
                                {
                                    result = newResult;
                                    conduit.CutMesh = result.CutMesh;
                                    conduit.FillMesh = result.FillMesh;
                                    conduit.RebuildBBox();
                                    doc.Views.Redraw();
                                }
                            }
                        }

                        // After an option, whether or not a new size was accepted, the loop
                        // prompts again.
                        continue;
                    }

                    if (res == GetResult.Cancel)
                    {
                        return Result.Cancel;
                    }

                    if (res == GetResult.Nothing)
                    {
                        // Enter bakes the current result, which is the latest successful
                        // recompute.
                        Bake(doc, result);
                        return Result.Success;
                    }
                }
            }
            finally
            {
                // This runs on every exit path, including exceptions, so the sources are not left
                // hidden and the preview is not left on.
                conduit.Enabled = false;
                doc.Objects.Show(originalTopId, true);
                doc.Objects.Show(resultTopId, true);
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Both meshes go into one new "Cut and Fill" group, and the group is created even if
        /// neither mesh is added.
        /// </summary>
        private static void Bake(RhinoDoc doc, CutAndFill.Result result)
        {
            var group = doc.Groups.Add("Cut and Fill");
            AddVol(doc, group, result.CutMesh, Color.Red);
            AddVol(doc, group, result.FillMesh, Color.Green);
            doc.Views.Redraw();
        }

        private static void AddVol(RhinoDoc doc, int grp, Mesh m, Color c)
        {
            // Null or faceless meshes are skipped.
            if (m == null || m.Faces.Count == 0)
            {
                return;
            }

            // ColorFromObject makes the object show its own red or green rather than its layer
            // color.
            var att = new ObjectAttributes
            {
                ColorSource = ObjectColorSource.ColorFromObject,
                ObjectColor = c,
            };
            var id = doc.Objects.AddMesh(m, att);
            // Only a successful add, one with a non-empty id, is put in the group.
            if (id != Guid.Empty)
            {
                doc.Groups.AddToGroup(grp, id);
            }
        }
    }
}
