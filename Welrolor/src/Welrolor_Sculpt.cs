/*
 * Lets the user pick a mesh, surface or polysurface and sculpt it interactively. The source object
 * is hidden and turned into a double-precision mesh. Breps are meshed near the origin and moved
 * back, and disjoint pieces are welded. The mesh goes to SculptMouseCallBack and the GL shader,
 * while a GetString prompt keeps the command alive and passes Undo to the callback. After an
 * accepted session, an open surface is refit with Brep.CreatePatch and re-trimmed, and a closed
 * input is replaced by the sculpted mesh. A finally block restores the panel, cursor, key handlers
 * and Alt-widget preset, and HandleModifierKeys routes Shift, Ctrl, Alt and Tab to the UI events.
 */
using Eto.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;
using Welrolor;
using OpenGL;
using static Welrolor.Sculpting;

namespace Welrolor
{
    public class Welrolor_Sculpt : Command
    {
        /// <summary>
        /// Set by the constructor, so other code can reach the registered command object without a
        /// lookup.
        /// </summary>
        public static Welrolor_Sculpt Instance { get; private set; }

        // ── Instance ──────────────────────────────────────────────────────────
        public Welrolor_Sculpt()
        {
            Instance = this;
        }
        public override string EnglishName => "Welrolor_Sculpt";

        /// <summary>
        /// The live sculpt session; it is replaced on every run and read after the prompt ends for
        /// Undo, Cleanup and WasGrabbed.
        /// </summary>
        public static SculptMouseCallBack callback;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The user's Alt-widget setting is saved here and restored on the success paths and in
            // the finally block; the session itself forces it on.
            bool ui = Runtime.Presets.IsAltWidgetEnabled.Active;
            Runtime.Presets.IsAltWidgetEnabled.Active = true;

            // Subscribed before the try so the finally block, which unsubscribes them, runs on
            // every exit, including early returns after a failed pick.
            RhinoApp.KeyboardEvent += HandleModifierKeys;
            RhinoApp.EscapeKeyPressed += RhinoApp_EscapeKeyPressed;

            RhinoCommonHelpers.CheckUnit();

            try
            {
                GetObject getObj = new GetObject();
                getObj.SetCommandPrompt("Select mesh or surface to sculpt");
                getObj.GeometryFilter = ObjectType.Mesh | ObjectType.Surface | ObjectType.PolysrfFilter;
                getObj.Get();
                if (getObj.CommandResult() != Result.Success)
                    return getObj.CommandResult();

                ObjRef objRef = getObj.Object(0);
                // The source stays hidden while its mesh copy is sculpted; every failure return
                // below shows it again.
                RhinoDoc.ActiveDoc.Objects.Hide(objRef, true);

                bool wasSurface = false;
                bool wasClosed = false;
                Brep originalBrep = null;
                Mesh mesh;

                // Mesh input is duplicated and used directly; anything else goes through the Brep
                // branch, so wasSurface is true only there.
                if (objRef.Object().ObjectType == ObjectType.Mesh)
                {
                    var m = objRef.Mesh();
                    if (m == null) { RhinoDoc.ActiveDoc.Objects.Show(objRef, true); return Result.Failure; }
                    mesh = m.DuplicateMesh();
                    mesh.Vertices.UseDoublePrecisionVertices = true;
                    wasClosed = m.IsClosed;
                }
                else
                {
                    var brep = objRef.Brep();
                    if (brep == null) { RhinoDoc.ActiveDoc.Objects.Show(objRef, true); return Result.Failure; }
                    wasSurface = true;
                    wasClosed = brep.IsSolid;
                    originalBrep = brep.DuplicateBrep();

                    // Target edge length is a fortieth of the bounding-box diagonal; a 400-unit
                    // diagonal gives edges of at most 10 units.
                    var bbox = brep.GetBoundingBox(true);  // world-space
                    double edgeLen = bbox.Diagonal.Length / 40.0;

                    var mp = new MeshingParameters(0.0)
                    {
                        JaggedSeams = false,
                        SimplePlanes = false,
                        RefineGrid = true,
                        GridMinCount = 16,
                        MaximumEdgeLength = edgeLen
                    };

                    // Meshing runs on a copy moved near the origin when the shift is active; the
                    // original brep is left untouched.
                    var shift = Welrolor.Geometry.OriginShift.For(brep.GetBoundingBox(true));
                    var mapBrep = brep;
                    if (shift.Active)
                    {
                        mapBrep = brep.DuplicateBrep();
                        shift.ToLocal(mapBrep);
                    }
                    // CreateFromBrep yields separate pieces; they are appended, and coincident
                    // vertices are merged so neighbouring pieces share their seam vertices.
                    Mesh[] pieces = Mesh.CreateFromBrep(mapBrep, mp);
                    if (pieces == null || pieces.Length == 0)
                    {
                        RhinoDoc.ActiveDoc.Objects.Show(objRef, true);
                        return Result.Failure;
                    }

                    var combined = new Mesh();
                    foreach (var piece in pieces) combined.Append(piece);
                    combined.Vertices.CombineIdentical(true, true);
                    combined.Compact();
                    combined.Vertices.UseDoublePrecisionVertices = true;
                    if (shift.Active)
                        combined.Translate(shift.Offset);                  // back to world

                    mesh = combined;
                }

                // Weld disconnected components
                if (mesh.DisjointMeshCount > 1)
                {
                    // The weld distance is never below 1e-6, even when the model tolerance is zero
                    // or smaller.
                    double weldTol = System.Math.Max(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, 1e-6);
                    WeldByDistance(mesh, weldTol);
                }

                // RestoreOriginalOnCancel is set only for open meshes, the one input kind that is
                // not rebuilt or replaced below.
                callback = new SculptMouseCallBack(mesh, objRef.ObjectId, wasClosed);
                callback.RestoreOriginalOnCancel = !wasSurface && !wasClosed;
                callback.Enabled = true;

                // The GL model and shader are built from the same mesh instance that the callback
                // edits.
                GLShaderBase.CreateGLSLModel(mesh);
                GLShaderBase.CompileSculptProgram(mesh);
                GLShaderBase.IsSculpting = true;
                Runtime.CursorShown = false;

                Interface.ShowSculptingPanel();

                GetString getString = new GetString();
                getString.SetCommandPrompt("Sculpt: Shift=Smooth Ctrl=Down | Grab: Shift=Deselect Ctrl=Grab | Alt=Widget");
                getString.AcceptNothing(true);
                getString.AcceptUndo(true);

                GetResult res;
                // Undo keeps the prompt open; any other result ends the session.
                do
                {
                    res = getString.Get();
                    if (res == GetResult.Undo)
                        callback.Undo();
                } while (res == GetResult.Undo);

                // Only an explicit Cancel discards the session; Enter or an empty input is treated
                // as accepting it.
                bool cancelled = res == GetResult.Cancel;
                // Redraw stays off while the result is committed; it is turned back on at the end
                // of the try, in the early return, and in finally.
                RhinoDoc.ActiveDoc.Views.RedrawEnabled = false;

                // The flag is true only for an accepted open mesh, which gets no Replace call
                // below.
                callback.Cleanup(!cancelled && !wasSurface && !wasClosed);

                if (!cancelled)
                {
                    if (wasSurface && !wasClosed)
                    {
                        RhinoDoc.ActiveDoc.Objects.Show(objRef, true);
                        // 0.001 mm in document units, used as the tolerance for the patch, the
                        // trimmed surface and curve joining.
                        UI.Units.ConvertUnit(0.001, UI.Unit.Millimeters, Runtime.DocumentUnit.Unit, out double spacing);

                        // Spline tolerance (0.01mm in doc units).
                        UI.Units.ConvertUnit(0.01, UI.Unit.Millimeters, Runtime.DocumentUnit.Unit, out double splineTol);

                        // Patch grid size is the square root of the face count clamped to 6..100:
                        // 2500 faces give 50, 10 faces give 3 and then 6, and 40000 faces give
                        // 100.
                        int patchPts = (int)System.Math.Sqrt(mesh.Faces.Count);
                        patchPts = System.Math.Max(6, System.Math.Min(patchPts, 100));

                        // Surface-derived initial grid: rebuild the source NURBS instead of
                        // starting from a plain plane.
                        Surface initialGrid = null;
                        // Only a single-face brep can supply one guide surface; originalBrep is
                        // set because this branch runs only for surfaces.
                        if (originalBrep.Faces.Count == 1)
                        {
                            var nurbs = originalBrep.Faces[0].UnderlyingSurface().ToNurbsSurface();
                            if (nurbs != null)
                            {
                                // A degree-3 rebuild with patchPts + 3 control points per
                                // direction; the original domains are restored so parameters still
                                // match the source face.
                                int d = patchPts + 3;
                                var rebuilt = nurbs.Rebuild(3, 3, d, d);
                                if (rebuilt != null) { rebuilt.SetDomain(0, nurbs.Domain(0)); rebuilt.SetDomain(1, nurbs.Domain(1)); initialGrid = rebuilt; }
                                else initialGrid = nurbs;
                            }
                        }

                        // CreatePatch loses precision with large world offsets,
                        // so translate the inputs to a local origin first, then translate the
                        // result back.
                        var shiftP = Welrolor.Geometry.OriginShift.For(mesh.GetBoundingBox(false));
                        Mesh meshIn = mesh;
                        Surface guideIn = initialGrid;
                        if (shiftP.Active)
                        {
                            meshIn = mesh.DuplicateMesh();
                            meshIn.Translate(-shiftP.Offset);
                            if (initialGrid != null)
                            {
                                guideIn = initialGrid.Duplicate() as Surface;
                                shiftP.ToLocal(guideIn);
                            }
                        }

                        Brep patched = Brep.CreatePatch(
                            new GeometryBase[] { meshIn },
                            guideIn,
                            patchPts, patchPts, false, false, splineTol, 10.0, 1.0, new bool[] { false, false, false, false }, spacing);

                        shiftP.ToWorld(patched);

                        if (patched != null && patched.IsValid)
                        {
                            // If no grabbed regions, use original surface boundary so untouched
                            // portions keep their exact surface identity
                            if (originalBrep.Faces.Count == 1 && !callback.WasGrabbed)
                            {
                                var trimFace = originalBrep.Faces[0];
                                var oldSrf = trimFace.UnderlyingSurface();
                                var newSrf = patched.Faces[0].UnderlyingSurface().Duplicate() as Surface;
                                if (newSrf != null)
                                {
                                    newSrf.SetDomain(0, oldSrf.Domain(0));
                                    newSrf.SetDomain(1, oldSrf.Domain(1));
                                    var trimmed = Brep.CreateTrimmedSurface(trimFace, newSrf, spacing);
                                    if (trimmed != null && trimmed.IsValid)
                                    {
                                        RhinoDoc.ActiveDoc.Objects.Replace(objRef.ObjectId, trimmed);
                                        patched.Dispose();
                                        originalBrep.Dispose();
                                        RhinoDoc.ActiveDoc.Objects.Show(objRef, true);
                                        RhinoDoc.ActiveDoc.Views.RedrawEnabled = true;
                                        Runtime.Presets.IsAltWidgetEnabled.Active = ui;
                                        return Result.Success;
                                    }
                                }
                            }

                            // General path: the trim loops come from the sculpted mesh's naked
                            // edges when something was grabbed, otherwise from the original
                            // surface's own naked edges.
                            List<Curve> outerNaked;
                            List<Curve> innerNaked;
                            // After a grab the sculpted mesh's naked polylines define the
                            // boundary, and SplitOuterAndInner treats the largest one as the outer
                            // loop.
                            if (callback.WasGrabbed)
                            {
                                var patchNaked = mesh.GetNakedEdges();
                                SplitOuterAndInner(patchNaked == null
                                        ? new List<Curve>()
                                        : patchNaked.Select(pl => (Curve)new PolylineCurve(pl)).ToList(),
                                    out outerNaked, out innerNaked);
                            }
                            else
                            {
                                outerNaked = (originalBrep.DuplicateNakedEdgeCurves(true, false) ?? new Curve[0])
                                    .Where(c => c != null).ToList();
                                innerNaked = (originalBrep.DuplicateNakedEdgeCurves(false, true) ?? new Curve[0])
                                    .Where(c => c != null).ToList();
                            }

                            var result = patched;

                            if (outerNaked.Count > 0)
                            {
                                // The joined outer loops trim the patch with the inside kept; if
                                // several pieces result, one brep is chosen by ReduceToSingleBrep.
                                var joined = Curve.JoinCurves(outerNaked, spacing);
                                var withOriginalTrim = Welrolor.Geometry.TrimSurfaceByCurves(result, joined.ToList(), true);
                                var reduced = ReduceToSingleBrep(withOriginalTrim, spacing);
                                if (reduced != null) result = reduced;
                            }
                            else
                            {
                                // No outer naked loop: nothing to trim, accept as-is
                                RhinoApp.WriteLine("Welrolor: no naked boundary found, leaving patch untrimmed.");
                            }

                            // Each inner loop cuts a hole in turn; a trim that yields nothing
                            // leaves the current result unchanged.
                            foreach (var c in innerNaked)
                            {
                                var trimmed = ReduceToSingleBrep(
                                    Welrolor.Geometry.TrimSurfaceByCurves(result, new List<Curve> { c }, false), spacing);
                                if (trimmed != null) result = trimmed;
                            }

                            RhinoDoc.ActiveDoc.Objects.Replace(objRef.ObjectId, result);
                            // The untrimmed patch is disposed only if a trimmed brep replaced it
                            // in the document.
                            if (!ReferenceEquals(result, patched)) patched.Dispose();
                        }
                        else
                        {
                            // When CreatePatch gives nothing valid, the sculpted mesh takes the
                            // surface's place instead.
                            RhinoDoc.ActiveDoc.Objects.Replace(objRef.ObjectId, mesh);
                            RhinoApp.WriteLine("Welrolor: Surface reconstruction failed. Result saved as mesh.");
                        }

                        originalBrep.Dispose();
                        RhinoDoc.ActiveDoc.Objects.Show(objRef, true);
                    }
                    else if (wasClosed)
                    {
                        // A closed mesh or solid is always committed as the sculpted mesh, not
                        // refit as a surface.
                        RhinoDoc.ActiveDoc.Objects.Show(objRef, true);
                        RhinoDoc.ActiveDoc.Objects.Replace(objRef.ObjectId, mesh);
                    }
                }
                else
                {
                    RhinoDoc.ActiveDoc.Objects.Show(objRef, true);
                }

                RhinoDoc.ActiveDoc.Views.RedrawEnabled = true;
                Runtime.Presets.IsAltWidgetEnabled.Active = ui;
            }
            finally
            {
                // Runs on every exit, including the early returns, so the panel, cursor, key
                // handlers and preset never stay in sculpt state.
                Interface.MainPanel?.Dispose();
                Interface.MainPanel?.Close();
                Interface.MainPanel = null;
                GLShaderBase.IsSculpting = false;
                Runtime.CursorShown = true;
                RhinoApp.EscapeKeyPressed -= RhinoApp_EscapeKeyPressed;
                RhinoApp.EscapeKeyPressed -= RhinoApp_EscapeKeyPressed;
                RhinoApp.KeyboardEvent -= HandleModifierKeys;
                Runtime.CursorShown = true;
                Runtime.Presets.IsAltWidgetEnabled.Active = ui;
                RhinoDoc.ActiveDoc.Views.RedrawEnabled = true;
            }

            return Result.Success;
        }

        /// <summary>
        /// Greedy clustering by index: each vertex not yet claimed becomes a representative, and
        /// every unclaimed vertex within tol of it (found by an RTree sphere search) is mapped to
        /// it. If vertex 5 lies within tol of vertex 0, remap[5] becomes 0. A vertex close only to
        /// a non-representative member stays separate.
        /// </summary>
        static void WeldByDistance(Mesh mesh, double tol)
        {
            int n = mesh.Vertices.Count;
            var tree = new RTree();
            for (int i = 0; i < n; i++)
                tree.Insert(new Point3d(mesh.Vertices[i]), i);

            int[] remap = new int[n];
            // -1 marks a vertex no cluster has claimed yet.
            for (int i = 0; i < n; i++) remap[i] = -1;

            for (int i = 0; i < n; i++)
            {
                if (remap[i] != -1) continue;
                remap[i] = i;
                var center = new Point3d(mesh.Vertices[i]);
                tree.Search(new Sphere(center, tol), (s, e) =>
                {
                    if (remap[e.Id] == -1) remap[e.Id] = i;
                });
            }

            // Faces are rewritten to use representatives only; quads keep four corners and
            // triangles three.
            for (int f = 0; f < mesh.Faces.Count; f++)
            {
                var face = mesh.Faces[f];
                if (face.IsQuad)
                    mesh.Faces.SetFace(f,
                        remap[face.A], remap[face.B], remap[face.C], remap[face.D]);
                else
                    mesh.Faces.SetFace(f,
                        remap[face.A], remap[face.B], remap[face.C]);
            }

            // Merged duplicates are no longer referenced and are culled; faces whose corners
            // collapsed onto one vertex become degenerate and are removed.
            mesh.Vertices.CullUnused();
            mesh.Faces.CullDegenerateFaces();
            mesh.Compact();
        }

        /// <summary>
        /// The loop with the largest bounding-box diagonal is taken as outer, and all others as
        /// holes. With ties, the first loop wins because the comparison is strict; one loop is
        /// always outer, and an empty or null list yields two empty lists.
        /// </summary>
        static void SplitOuterAndInner(List<Curve> curves, out List<Curve> outer, out List<Curve> inner)
        {
            outer = new List<Curve>();
            inner = new List<Curve>();
            if (curves == null || curves.Count == 0) return;
            if (curves.Count == 1) { outer.Add(curves[0]); return; }

            int outerIdx = 0;
            double bestDiag = double.NegativeInfinity;
            for (int i = 0; i < curves.Count; i++)
            {
                double diag = curves[i].GetBoundingBox(true).Diagonal.Length;
                if (diag > bestDiag) { bestDiag = diag; outerIdx = i; }
            }

            for (int i = 0; i < curves.Count; i++)
            {
                if (i == outerIdx) outer.Add(curves[i]);
                else inner.Add(curves[i]);
            }
        }

        /// <summary>
        /// A single piece is returned as is. Otherwise joining is tried, and an exact single valid
        /// brep is kept. Failing that, the piece with the largest area wins, where a failed area
        /// calculation counts as zero.
        /// </summary>
        static Brep ReduceToSingleBrep(List<Brep> pieces, double tol)
        {
            if (pieces == null || pieces.Count == 0) return null;
            if (pieces.Count == 1) return pieces[0];

            // Try JoinBreps first — handles disjoint pieces that actually abut at shared edges
            var joined = Brep.JoinBreps(pieces, tol);
            if (joined != null && joined.Length == 1 && joined[0].IsValid)
                return joined[0];

            Brep best = null;
            double bestArea = double.NegativeInfinity;
            foreach (var p in pieces)
            {
                double a = Rhino.Geometry.AreaMassProperties.Compute(p)?.Area ?? 0.0;
                if (a > bestArea) { bestArea = a; best = p; }
            }
            if (pieces.Count > 1)
                RhinoApp.WriteLine($"Welrolor: trim left {pieces.Count} pieces, kept largest ({bestArea:F2}).");
            return best;
        }

        /// <summary>
        /// Escape also feeds an Enter keystroke to the command line, so the sculpt prompt receives
        /// Enter.
        /// </summary>
        private void RhinoApp_EscapeKeyPressed(object sender, EventArgs e)
        {
            RhinoApp.SendKeystrokes("\n", true);
        }

        /// <summary>
        /// Key codes are Windows virtual keys: 16 Shift, 17 Ctrl, 18 Alt, 9 Tab.
        /// </summary>
        public void HandleModifierKeys(int key)
        {
            switch (key)
            {
                case 16: UI.Settings.Instance.Events.HandleShiftKey(); break;
                case 17: UI.Settings.Instance.Events.HandleCtrlKey(); break;
                // Alt is handled only when the UI allows it. The top bar gets focus if it exists,
                // otherwise the main panel. After the Alt handler runs, focus is given again
                // unless the target already has it and Alt has been released.
                case 18:
                    if (!UI.Settings.Instance.Events.HandleAlt) return;
                    var focusTarget = (UI.Popup)Interface.TopBar ?? Interface.MainPanel;
                    focusTarget.Focus();

                    UI.Settings.Instance.Events.HandleAltKey();

                    // Don't steal focus away from Rhino's command prompt when the alt key is raised
                    if (focusTarget.HasFocus && UI.Events.IsAltKeyUp) 
                        break;

                    focusTarget.Focus();
                    break;

                case 9: UI.Settings.Instance.Events.HandleTabKey(); break;
            }
        }
    }
}
