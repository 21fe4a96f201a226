using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Welrolor;

namespace Welrolor
{
    /// <summary>
    /// Builds the current Sizable preset along a chosen rail three ways and
    /// reports the results:
    ///
    ///   - Original : the rail exactly as picked.
    ///   - Flipped  : the same rail reversed. On a well-defined template the
    ///                geometry must be identical (up to sweep direction).
    ///   - Straight : a straight rail along the rail's start tangent. This
    ///                separates curvature/twist effects from the flip logic.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class Welrolor_SweepDebug : Command
    {
        public override string EnglishName => "Welrolor_SweepDebug";

        private const string DebugLayer = "Welrolor_Debug";

        // Precision headroom over the model tolerance for "the same geometry"
        // checks.
        private const double PassTolMultiplier = 10d;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // ---- guide --------------------------------------------------
            var go = new GetObject();
            go.SetCommandPrompt("Select the guide curve to debug");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            go.SubObjectSelect = false;
            go.EnablePreSelect(true, true);
            if (go.Get() != GetResult.Object) return Result.Cancel;

            var guide = go.Object(0)?.Curve()?.DuplicateCurve();
            if (guide == null) return Result.Cancel;

            doc.Objects.UnselectAll();

            // ---- preset -------------------------------------------------
            var preset = PickPreset(doc);
            if (preset == null) return Result.Cancel;

            // Only SizableSweep entries are tested, and other sweep types are skipped. A null or
            // empty list ends the command with Nothing.
            var sweeps = preset.Sweeps?.OfType<SizableSweep>().ToList() ?? new List<SizableSweep>();
            if (sweeps.Count == 0)
            {
                RhinoApp.WriteLine("Welrolor_SweepDebug: this preset has no sweeps.");
                return Result.Nothing;
            }

            double tol = doc.ModelAbsoluteTolerance;
            // Slack for "identical geometry": the breps are rebuilt per variant,
            // so exact zero is unreachable.
            double passTol = tol * PassTolMultiplier;

            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("================ Welrolor_SweepDebug ================");
            RhinoApp.WriteLine($"guide: length {guide.GetLength():0.###}, closed {guide.IsClosed}, planar {guide.IsPlanar(tol)}, degree {guide.Degree}");
            RhinoApp.WriteLine($"sweeps: {sweeps.Count}   model tolerance {tol}   pass tolerance {passTol:0.######}");

            // ---- build the three variants --------------------------------
            var flipped = guide.DuplicateCurve();
            flipped.Reverse();

            // The straight rail starts at the guide's start and runs along its unit start tangent,
            // with the same length as the guide. A 200-unit arc gives a 200-unit line.
            var straight = new Rhino.Geometry.LineCurve(
                guide.PointAtStart,
                guide.PointAtStart + guide.TangentAt(guide.Domain.Min) * guide.GetLength());

            int layOriginal = EnsureLayer(doc, DebugLayer + "::Frames", Color.Magenta);
            int layA = EnsureLayer(doc, DebugLayer + "::Original", Color.LimeGreen);
            int layF = EnsureLayer(doc, DebugLayer + "::Flipped", Color.OrangeRed);
            int layS = EnsureLayer(doc, DebugLayer + "::Straight", Color.DodgerBlue);

            // Redraw stays off while three bakes add objects. The finally block turns it back on
            // even if a case throws.
            doc.Views.RedrawEnabled = false;
            CaseResult rA, rF, rS;
            try
            {
                rA = RunCase(preset, guide, "ORIGINAL", doc, layA);
                rF = RunCase(preset, flipped, "FLIPPED", doc, layF);
                rS = RunCase(preset, straight, "STRAIGHT", doc, layS);
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
            }

            // Only the Flipped and Straight results can be removed. The Original bake always stays
            // in the document.
            bool keep = AskKeepControls();
            if (!keep)
            {
                foreach (var id in rF.Ids.Concat(rS.Ids))
                {
                    // A failed delete is ignored, so the report still runs.
                    try { doc.Objects.Delete(id, true); }
                    catch { }
                }
            }

            // ---- report --------------------------------------------------
            for (int i = 0; i < sweeps.Count; i++)
            {
                RhinoApp.WriteLine("");
                RhinoApp.WriteLine($"--- sweep [{i}] ---------------------------------");
                RhinoApp.Write(rA.Sweeps[i].DebugReport(guide));
            }

            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("Placement in the rail frame  (lateral, up, along)  - lateral sign IS left/right");
            RhinoApp.WriteLine("  idx |            ORIGINAL             |             FLIPPED            |  (informational)");

            // Each variant is measured in a frame at its own rail start.
            var fA = CommonFrame(guide);
            var fF = CommonFrame(flipped);

            for (int i = 0; i < sweeps.Count; i++)
            {
                var cA = Centroid(At(rA.Breps, i));
                var cF = Centroid(At(rF.Breps, i));
                RhinoApp.WriteLine($"  {i,3} | {Fmt(ToFrame(fA, cA))} | {Fmt(ToFrame(fF, cF))} |");
            }

            // ---- the three product assertions ----------------------------
            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("Flip invariance (geometry must be identical after reversing the guide)");
            for (int i = 0; i < sweeps.Count; i++)
            {
                double d = Deviation(At(rA.Breps, i), At(rF.Breps, i));
                // NaN means one side has no brep or no vertices. It is reported separately so it
                // is never counted as a pass.
                string okF = double.IsNaN(d) ? "NO GEOMETRY  <<<<" : d <= passTol ? "PASS" : "FAIL  <<<<";
                RhinoApp.WriteLine($"  sweep [{i}] max deviation {(double.IsNaN(d) ? "  n/a" : d.ToString("0.######"))}   {okF}");
            }

            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("Relative dislocation (sweep i measured against sweep 0 - this is what tears a template apart)");
            // These are Unset when sweep 0 produced no brep.
            var c0A = Centroid(At(rA.Breps, 0));
            var c0F = Centroid(At(rF.Breps, 0));
            for (int i = 1; i < sweeps.Count; i++)
            {
                var dA = Centroid(At(rA.Breps, i)) - c0A;
                var dF = Centroid(At(rF.Breps, i)) - c0F;
                var lA = ToFrameVec(fA, dA);
                var lFn = ToFrameVec(fF, dF);
                // The flipped set is ours, so its mirror is known: negate the
                // lateral and along axes before comparing.
                var lFcorr = new Point3d(-lFn.X, lFn.Y, -lFn.Z);
                // A result within passTol means sweep i sits in the same place relative to sweep 0
                // in both builds.
                var delta = lA - lFcorr;
                double dd = delta.Length;
                RhinoApp.WriteLine($"  sweep [{i}] vs [0]: original {Fmt(lA)}  flipped(corrected) {Fmt(lFcorr)}  delta {dd:0.######}  {(dd <= passTol ? "PASS" : "DISLOCATED  <<<<")}");
            }

            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("Straight-guide control (isolates curvature/twist from the flip logic)");
            for (int i = 0; i < sweeps.Count; i++)
            {
                var bb = At(rS.Breps, i)?.GetBoundingBox(false) ?? BoundingBox.Empty;
                RhinoApp.WriteLine($"  sweep [{i}] {(At(rS.Breps, i) != null ? $"ok, bbox diagonal {bb.Diagonal.Length:0.###}" : "NO GEOMETRY  <<<<")}");
            }

            // ---- assembly check ------------------------------------------
            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("ASSEMBLY CHECK - profile offset vs built offset, measured on the STRAIGHT control");
            // On a straight rail, a part offset from sweep 0 should land offset by the same
            // vector. A curve bends that offset.
            RhinoApp.WriteLine("  (a curved rail carries off-centre parts along different path lengths, so this is only exact when straight)");

            // Compare where each sweep's own profile sits with where its
            // result lands.
            var offA = rS.Sweeps.Count > 0 ? ProfileCentre(rS.Sweeps[0]) : Point3d.Unset;
            var offB = Centroid(At(rS.Breps, 0));
            for (int i = 1; i < rS.Sweeps.Count; i++)
            {
                var pThis = ProfileCentre(rS.Sweeps[i]);
                var bHere = Centroid(At(rS.Breps, i));
                // Any position we could not measure reports n/a rather than 0:
                // a tiny value must only ever mean "measured and small".
                if (!pThis.IsValid || !offA.IsValid || !bHere.IsValid || !offB.IsValid)
                {
                    RhinoApp.WriteLine($"  sweep [{i}] n/a");
                    continue;
                }

                var profileOffset = pThis - offA;
                var builtOffset = bHere - offB;
                var err = profileOffset - builtOffset;
                string okN = err.Length <= passTol ? "NESTED" : "SEPARATED  <<<<";
                RhinoApp.WriteLine($"  sweep [{i}] vs [0]: profile offset {profileOffset.Length:0.####}, built offset {builtOffset.Length:0.####}, error {err.Length:0.####}   {okN}");
            }

            // ---- the build path versus the extracted path ----------------
            // The committed geometry comes from SizableBake.Bake; compare it
            // with what SizableSweep.ExecuteSweep builds on the ORIGINAL rail.
            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("Build path check - SizableBake.Bake (what Welrolor_Array commits) vs SizableSweep.ExecuteSweep");
            for (int i = 0; i < sweeps.Count; i++)
            {
                var viaBake = At(rA.Breps, i);
                var viaSweep = At(rA.Direct, i);
                // -1 marks a missing brep, so it cannot be read as a real count of zero.
                int nb = viaBake?.Vertices?.Count ?? -1;
                int ns = viaSweep?.Vertices?.Count ?? -1;
                double dd = Deviation(viaBake, viaSweep);
                // A missing side is reported before the deviation, because Deviation returns NaN
                // and NaN never compares as within tolerance.
                string ok = viaBake == null || viaSweep == null
                    ? "one side missing  <<<<"
                    : dd <= passTol ? "same geometry"
                                    : "DIFFERENT  <<<< the commit path is NOT using ExecuteSweep";
                RhinoApp.WriteLine($"  sweep [{i}] bake verts {nb,5}  direct verts {ns,5}  deviation {(double.IsNaN(dd) ? "n/a" : dd.ToString("0.######"))}   {ok}");
            }

            // ---- fold-out test -------------------------------------------
            RhinoApp.WriteLine("");
            RhinoApp.WriteLine("Mirror test - reflect the flipped result across the rail and re-measure");
            for (int i = 0; i < sweeps.Count; i++)
            {
                var b0 = At(rA.Breps, i);
                var b1 = At(rF.Breps, i);
                if (b0 == null || b1 == null) { RhinoApp.WriteLine($"  sweep [{i}] n/a"); continue; }

                var n0 = b0.Vertices.Count;
                var n1 = b1.Vertices.Count;

                // Reflect the flipped result about the plane through the
                // flipped rail's start whose normal is the frame's X axis.
                var m1 = b1.DuplicateBrep();
                // The mirror plane passes through the flipped rail's start, with the frame's
                // lateral axis as its normal. It reflects left to right.
                var t1 = Transform.Mirror(new Rhino.Geometry.Plane(fF.Origin, fF.XAxis));
                m1.Transform(t1);

                double raw = Deviation(b0, b1);
                double mir = Deviation(b0, m1);
                // A result is called a mirror only when reflecting at least halves the deviation.
                // When the vertex counts differ, the vertex-based deviation cannot show placement.
                string okM = mir < raw * 0.5 ? "IT IS A MIRROR  <<<<"
                           : n0 != n1       ? "vertex counts differ - deviation is not a placement measure"
                                            : "not a simple mirror";
                RhinoApp.WriteLine($"  sweep [{i}] verts {n0}/{n1}  raw {raw:0.####}  mirrored {mir:0.####}   {okM}");
            }

            // ---- keep the assembled frames for inspection ----------------
            double sL = Math.Max(guide.GetLength() * 0.05, tol * 100d);
            for (int i = 0; i < rA.Sweeps.Count; i++)
            {
                foreach (var pair in rA.Sweeps[i].DebugFrameGeometry(guide, sL))
                {
                    doc.Objects.AddCurve(pair.Item1, new ObjectAttributes
                    {
                        LayerIndex = layOriginal,
                        Name = $"sweep{i} {pair.Item2}"
                    });
                }
            }
            doc.Views.Redraw();

            RhinoApp.WriteLine("");
            RhinoApp.WriteLine($"Layer '{DebugLayer}': Original = exactly what Welrolor_Array builds here{(keep ? ", plus the Flipped/Straight controls." : " (controls removed).")}");
            RhinoApp.WriteLine("==================================================");
            return Result.Success;
        }

// ==================================================================
//  Preset selection
// ==================================================================

        /// <summary>
        /// The document's active preset OR any stored template.
        /// </summary>
        private static SizablePreset PickPreset(RhinoDoc doc)
        {
            List<SizableTemplate> templates = new List<SizableTemplate>();
            // Any failure of the store leaves the list empty, so only the active preset can be
            // offered.
            try { templates = SizableTemplateStore.Instance.Templates.ToList(); }
            catch { /* store unavailable -> active preset only */ }

            bool hasActive = false;
            try { hasActive = Runtime.ActiveSizablePreset != null; }
            catch { }

            RhinoApp.WriteLine("Presets:");
            if (hasActive) RhinoApp.WriteLine("  0 : <active preset>");
            for (int i = 0; i < templates.Count; i++)
                RhinoApp.WriteLine($"  {i + 1} : {templates[i].Name}");

            var gi = new GetInteger();
            gi.SetCommandPrompt("Preset index to debug");
            // Index 0 is allowed only when an active preset exists. Indices 1 to Count map to
            // templates[n - 1].
            gi.SetLowerLimit(hasActive ? 0 : 1, false);
            gi.SetUpperLimit(templates.Count, false);
            gi.SetDefaultInteger(hasActive ? 0 : 1);
            if (gi.Get() != GetResult.Number) return null;

            int n = gi.Number();
            // The active preset is cloned, so the cases never edit the document's own preset.
            if (n == 0)
            {
                try { return ClonePreset(Runtime.ActiveSizablePreset); }
                catch { return null; }
            }

            var tpl = templates[n - 1];
            // Through the store, so the template's preset is loaded in full.
            try
            {
                var loaded = SizableTemplateStore.Instance.LoadPreset(tpl);
                if (loaded != null) return loaded;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("LoadPreset failed: " + ex.Message);
            }
            // Null here cancels the command. The caller treats it like the user backing out.
            return null;
        }

        /// <summary>A disposable copy, so running the test never edits the
        /// document's live preset. Returns null when the source is null,
        /// never the original.</summary>
        private static SizablePreset ClonePreset(SizablePreset src)
        {
            if (src == null) return null;
            // Auto type names keep the concrete sweep subclasses through the round trip. Replace
            // stops lists filled by constructors from gaining duplicate entries.
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                ObjectCreationHandling = ObjectCreationHandling.Replace
            };
            var clone = JsonConvert.DeserializeObject<SizablePreset>(
                JsonConvert.SerializeObject(src, settings), settings);
            // Wrapped in try/catch, so a broken clone can never take the
            // whole command down.
            try { clone?.InitiateEventsAndBoundaries(); } catch { }
            return clone;
        }

// ==================================================================
//  Sweep execution
// ==================================================================

        private class CaseResult
        {
            public string Label;
            public List<SizableSweep> Sweeps = new List<SizableSweep>();
            public List<Brep> Breps = new List<Brep>();
            /// <summary>The same sweeps run through
            /// <see cref="SizableSweep.ExecuteSweep"/> directly, for
            /// comparison against the committed geometry.</summary>
            public List<Brep> Direct = new List<Brep>();
            public List<Guid> Ids = new List<Guid>();
        }

        /// <summary>Builds the preset along <paramref name="guide"/> and
        /// returns the per-sweep results plus the committed object ids.</summary>
        private static CaseResult RunCase(SizablePreset preset, Curve guide, string label, RhinoDoc doc, int layerIndex)
        {
            var result = new CaseResult { Label = label };

            // Every case works on its own copy: a case must never mutate the
            // preset that the next one reads, and the document's live preset
            // is not touched at all.
            var work = ClonePreset(preset);
            // If the clone failed, the case returns empty lists and At() yields null for every
            // index.
            if (work == null) return result;

            // Applied to the case's COPY, never the document preset.
            SizableGuideNormalize.Apply(work, guide);

            work.InitiateEventsAndBoundaries();

            result.Sweeps.AddRange(work.Sweeps?.OfType<SizableSweep>() ?? Enumerable.Empty<SizableSweep>());

            // Per-sweep construction through ExecuteSweep.
            foreach (var s in result.Sweeps)
            {
                Brep built = null;
                try
                {
                    // Only the first non-null brep per sweep is kept. Null is still added below,
                    // so Direct stays index-aligned with Sweeps.
                    built = (s.ExecuteSweep(guide) ?? new List<Brep>()).FirstOrDefault(b => b != null);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"[{label}] direct ExecuteSweep threw: {ex.Message}");
                }
                result.Direct.Add(built);
            }

            // Assembly through the real commit path, SizableBake.Bake.
            List<Guid> objIds = null, arrIds = null;
            try
            {
                // If Bake throws, the out lists may stay null. The loops below treat that as no
                // objects.
                SizableBake.Bake(doc, work, guide, out objIds, out arrIds);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[{label}] SizableBake.Bake threw: {ex.Message}");
            }

            foreach (var gid in objIds ?? new List<Guid>())
            {
                var ro = doc.Objects.FindId(gid);
                if (ro == null) continue;

                var atts = ro.Attributes.Duplicate();
                atts.LayerIndex = layerIndex;
                atts.Name = $"{label} sweep";
                doc.Objects.ModifyAttributes(ro, atts, true);
                result.Ids.Add(gid);

                var b0 = ToBrep(ro.Geometry);
                // Added even when null (not a Brep or Extrusion), which keeps the later indices
                // aligned.
                result.Breps.Add(b0);
            }

            // The assembled arrays, on the same layer.
            foreach (var gid in arrIds ?? new List<Guid>())
            {
                var ro = doc.Objects.FindId(gid);
                if (ro == null) continue;
                var atts = ro.Attributes.Duplicate();
                atts.LayerIndex = layerIndex;
                atts.Name = $"{label} array";
                doc.Objects.ModifyAttributes(ro, atts, true);
                result.Ids.Add(gid);
            }

            return result;
        }

        private static Brep ToBrep(GeometryBase g)
        {
            // A copy is made so later measuring or mirroring never touches the document object.
            if (g is Brep b) return b.DuplicateBrep();
            if (g is Extrusion ex) return ex.ToBrep();
            return null;
        }

// ==================================================================
//  Rail frame and geometry measures
// ==================================================================

        /// <summary>A frame at the rail's start: X axis is the horizontal
        /// normal to the horizontalized start tangent, Y axis is perpendicular
        /// to both.</summary>
        private static Plane CommonFrame(Curve rail)
        {
            var t = rail.TangentAt(rail.Domain.Min);
            // Only the horizontal direction counts, so a sloping start does not tilt the frame. A
            // vertical tangent falls back to world X.
            var along = new Vector3d(t.X, t.Y, 0); // horizontalize
            if (!along.Unitize()) along = Vector3d.XAxis;
            // Z × along points to the left of travel, so a positive lateral value means left.
            var normal = Vector3d.CrossProduct(Vector3d.ZAxis, along);  // horizontal normal
            // For a unit horizontal along vector, this is world Z. The plane normal (X × Y) then
            // comes out as the along direction.
            var axis = Vector3d.CrossProduct(along, normal);
            return new Plane(rail.PointAtStart, normal, axis);
        }

        /// <summary>Where a sweep's own profile is: the centre of its
        /// bounding box, or Unset when it cannot be measured.</summary>
        private static Point3d ProfileCentre(SizableSweep s)
        {
            var c = s?.ProfileCurve;
            if (c == null || c.Disposed) return Point3d.Unset;
            var bb = c.GetBoundingBox(false);
            return bb.IsValid ? bb.Center : Point3d.Unset;
        }

        /// <summary>
        /// Returns null for out-of-range indices, so a case with fewer results than sweeps reports
        /// missing geometry instead of throwing.
        /// </summary>
        private static Brep At(List<Brep> list, int i) =>
            (list == null || i < 0 || i >= list.Count) ? null : list[i];

        /// <summary>
        /// This is the bounding-box centre, not a mass centroid. Unset for null or invalid boxes.
        /// </summary>
        private static Point3d Centroid(Brep b)
        {
            if (b == null) return Point3d.Unset;
            var bb = b.GetBoundingBox(false);
            return bb.IsValid ? bb.Center : Point3d.Unset;
        }

        /// <summary>A world point expressed in a rail frame: lateral (local X),
        /// up (local Y), along (local Z). Lateral is SIGNED.</summary>
        private static Point3d ToFrame(Plane f, Point3d p)
        {
            if (!p.IsValid) return Point3d.Unset;
            // Plane coordinates are the point's components along XAxis and YAxis measured from the
            // origin.
            f.ClosestParameter(p, out double x, out double y);
            double z = (p - f.Origin) * f.Normal;
            return new Point3d(x, y, z);
        }

        /// <summary>A world VECTOR expressed in a rail frame: its components
        /// along the frame's three axes.</summary>
        private static Point3d ToFrameVec(Plane f, Vector3d vec)
        {
            // Unlike ToFrame, there is no origin subtraction, because a difference vector is
            // independent of position.
            return new Point3d(vec * f.XAxis, vec * f.YAxis, vec * f.Normal);
        }

        /// <summary>Symmetric max distance between two breps' vertex sets.
        /// This is NOT Hausdorff: only vertices are compared.</summary>
        private static double Deviation(Brep a, Brep b)
        {
            if (a == null || b == null) return double.NaN;
            var va = a.Vertices.Select(v => v.Location).ToList();
            var vb = b.Vertices.Select(v => v.Location).ToList();
            // A brep with no vertices gives NaN instead of zero, so emptiness is never read as a
            // match.
            if (va.Count == 0 || vb.Count == 0) return double.NaN;
            return Math.Max(MaxNearest(va, vb), MaxNearest(vb, va));
        }

        /// <summary>
        /// This runs in O(n·m) time. For each source vertex it finds the nearest target vertex,
        /// then keeps the largest of those distances.
        /// </summary>
        private static double MaxNearest(List<Point3d> from, List<Point3d> to)
        {
            double worst = 0;
            foreach (var p in from)
            {
                double best = double.MaxValue;
                foreach (var q in to)
                {
                    double d = p.DistanceTo(q);
                    if (d < best) best = d;
                }
                if (best > worst) worst = best;
            }
            return worst;
        }

        private static double Round(double v, double tol) =>
            Math.Abs(v) < tol * PassTolMultiplier ? 0d : v;

        private static string Fmt(Point3d p)
        {
            if (!p.IsValid) return "   n/a  ,   n/a ,    n/a ";
            return $"{p.X,8:0.###},{p.Y,7:0.###},{p.Z,8:0.###}";
        }

        private static bool AskKeepControls()
        {
            var go = new GetOption();
            go.SetCommandPrompt("Keep the FLIPPED and STRAIGHT control geometry in the document?");
            go.AddOption("No");
            int yes = go.AddOption("Yes");
            go.AcceptNothing(true);
            // Enter, Escape or any non-option result means No, so the controls are removed.
            if (go.Get() != GetResult.Option) return false;
            return go.Option().Index == yes;
        }

// ==================================================================
//  Layers
// ==================================================================

        private static int EnsureLayer(RhinoDoc doc, string path, Color color)
        {
            // An existing path is returned as is, and its colour is left unchanged.
            int idx = doc.Layers.FindByFullPath(path, -1);
            if (idx >= 0) return idx;

            var parts = path.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
            Guid parentId = Guid.Empty;
            int current = -1;
            string accumulated = null;
            foreach (var part in parts)
            {
                accumulated = accumulated == null ? part : accumulated + "::" + part;
                // Each missing level is created under the previous one. Parent layers that did not
                // exist before get the leaf's colour.
                current = doc.Layers.FindByFullPath(accumulated, -1);
                if (current < 0)
                {
                    var layer = new Layer { Name = part, Color = color };
                    if (parentId != Guid.Empty) layer.ParentLayerId = parentId;
                    current = doc.Layers.Add(layer);
                }
                parentId = doc.Layers[current].Id;
            }
            return current;
        }
    }
}
