/*
 * Places library assets in a Rhino document from a list of pending assets left on a static bridge,
 * splitting them into sizable assets and block assets. Each sizable asset is loaded from the JSON
 * file of its first variant, checked on a guide curve the user picks, and then baked along that
 * curve. Block assets are imported together at the origin and hidden. The user then picks an
 * insertion point, with a box following the cursor, and the whole group is moved there. A material
 * count is taken before the block import and a material merge runs after it, both when the user
 * confirms and when the user cancels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Welrolor
{
    [CommandStyle(Style.Hidden | Style.Transparent | Style.DoNotRepeat)]
    public class Welrolor_AssetInsert : Command
    {
        public override string EnglishName => "Welrolor_AssetInsert";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The pending list is read and then cleared at once, so each batch is used by one run
            // only, even if that run returns early.
            var assets = Welrolor_AssetInsertBridge.PendingAssets;
            Welrolor_AssetInsertBridge.PendingAssets = null;
            if (assets == null || assets.Count == 0)
            {
                return Result.Cancel;
            }

            // Sizable assets are placed one by one, each with its own curve prompt. All other
            // assets share one import and one point pick.
            var sizable = assets.Where(Welrolor_AssetInsertBridge.IsSizable).ToList();
            var blocks = assets.Where(a => !Welrolor_AssetInsertBridge.IsSizable(a)).ToList();

            // The command succeeds if at least one placement worked, even when other assets failed
            // or were cancelled.
            bool placedAny = false;
            foreach (var asset in sizable)
            {
                if (InsertSizableAsset(doc, asset))
                {
                    placedAny = true;
                }
            }

            if (blocks.Count > 0 && InsertBlockAssets(doc, blocks))
            {
                placedAny = true;
            }

            return placedAny ? Result.Success : Result.Cancel;
        }

        private bool InsertSizableAsset(RhinoDoc doc, Welrolor.AssetLibrary.Asset asset)
        {
            // Only the first variant is used. Its GeometryFile is resolved relative to the asset's
            // folder, and a missing folder, variant or file ends this asset with a message.
            var variant = asset?.Variants?.FirstOrDefault();
            var gfile = variant?.GeometryFile;
            var jsonPath = gfile != null && asset.FolderPath != null
                ? Path.Combine(asset.FolderPath, gfile)
                : null;
            if (jsonPath == null || !File.Exists(jsonPath))
            {
                RhinoApp.WriteLine("Sizable asset file missing.");
                return false;
            }

            SizablePreset preset;
            try
            {
                // A read or parse exception skips only this asset. A null result is reported
                // separately below.
                preset = SizableSerialization.Deserialize(File.ReadAllText(jsonPath));
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Sizable read failed: " + ex.Message);
                return false;
            }

            if (preset == null)
            {
                RhinoApp.WriteLine("Sizable asset could not be parsed.");
                return false;
            }

            var gs = new GetObject();
            gs.SetCommandPrompt("Select guide curve for sizable '" + asset.Name + "'");
            gs.GeometryFilter = ObjectType.Curve;
            gs.SubObjectSelect = false;
            gs.Get();
            // Escape or cancel at the curve prompt returns false without a console message.
            if (gs.CommandResult() != Result.Success)
            {
                return false;
            }

            var guide = gs.ObjectCount > 0 ? gs.Object(0).Curve() : null;
            if (guide == null)
            {
                RhinoApp.WriteLine("No curve selected.");
                return false;
            }

            // These preview breps only test whether the preset gives any geometry on this curve
            // before baking. They are never added to the document.
            var previewBreps = new List<Brep>();
            try
            {
                var main = preset.GetSweepPreviewBreps(guide);
                if (main != null)
                {
                    previewBreps.AddRange(main.Where(b => b != null));
                }
                var arr = preset.GetArrayPreviewBreps(guide);
                if (arr != null)
                {
                    previewBreps.AddRange(arr.Where(b => b != null));
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Sizable build failed: " + ex.Message);
                return false;
            }

            if (previewBreps.Count == 0)
            {
                RhinoApp.WriteLine("Sizable produced no geometry on this curve.");
                return false;
            }

            List<Guid> ids;
            // Redraw is turned off while baking. The finally block turns it back on and redraws,
            // even when Bake throws.
            doc.Views.RedrawEnabled = false;
            try
            {
                ids = SizableBake.Bake(doc, preset, guide);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Sizable build failed: " + ex.Message);
                return false;
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }

            if (ids == null || ids.Count == 0)
            {
                RhinoApp.WriteLine("Sizable produced no geometry on this curve.");
                return false;
            }

            return true;
        }

        private bool InsertBlockAssets(RhinoDoc doc, IReadOnlyList<Welrolor.AssetLibrary.Asset> assets)
        {
            // The material count from before the import is passed to the merge on both the confirm
            // path and the cancel path.
            int matCountBefore = Welrolor_AssetLibrary.SnapshotMaterials(doc);
            var importedIds = new List<Guid>();
            // The finally block turns redraw back on even if an import throws, but it does not
            // redraw, because the imported objects are hidden next.
            doc.Views.RedrawEnabled = false;
            try
            {
                foreach (var asset in assets)
                {
                    importedIds.AddRange(Welrolor_AssetInsertBridge.ImportAssetAtOrigin(doc, asset));
                }
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
            }

            if (importedIds.Count == 0)
            {
                return false;
            }

            // The group's bounds are the union of the bounds of every imported object that can
            // still be found and has a valid box. Invalid boxes are skipped.
            var box = BoundingBox.Empty;
            foreach (var id in importedIds)
            {
                var ro = doc.Objects.FindId(id);
                var bb = ro?.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
                if (bb.IsValid)
                {
                    box.Union(bb);
                }
            }

            // The anchor is the bottom centre of the group. For example, bounds from (0,0,2) to
            // (4,6,10) give an anchor at (2,3,2). If no valid bounds exist, the origin is used.
            Point3d anchor = box.IsValid
                ? new Point3d((box.Min.X + box.Max.X) * 0.5, (box.Min.Y + box.Max.Y) * 0.5, box.Min.Z)
                : Point3d.Origin;

            // The imported objects stay hidden while picking, so only the dynamic box preview
            // shows where the group will land.
            foreach (var id in importedIds)
            {
                doc.Objects.Hide(id, true);
            }
            doc.Views.Redraw();

            var gp = new InsertPointGetter(box, anchor);
            gp.SetCommandPrompt("Insertion point");
            // Any result other than a point, such as a cancel, removes every imported object. An
            // empty catch lets the loop go on with the remaining ids.
            if (gp.Get() != GetResult.Point)
            {
                foreach (var id in importedIds)
                {
                    try
                    {
                        doc.Objects.Show(id, true);
                        doc.Objects.Delete(id, true);
                    }
                    catch
                    {
                    }
                }
                MergeAssetMaterials(doc, matCountBefore);
                doc.Views.Redraw();
                return false;
            }

            // The group moves by the offset from anchor to picked point. With anchor (2,3,2) and a
            // pick at (10,0,0), every object moves by (8,-3,-2).
            var xform = Transform.Translation(gp.Point() - anchor);
            doc.Views.RedrawEnabled = false;
            try
            {
                foreach (var id in importedIds)
                {
                    doc.Objects.Show(id, true);
                    // The transform replaces the original object and returns the new id. If that
                    // id is empty, the original id is shown again instead.
                    var newId = doc.Objects.Transform(id, xform, true);
                    doc.Objects.Show(newId == Guid.Empty ? id : newId, true);
                }
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
            }

            MergeAssetMaterials(doc, matCountBefore);
            doc.Views.Redraw();
            return true;
        }

        /// <summary>
        /// Merge errors are only written to the console, so a failure here never changes whether
        /// the placement counts as done.
        /// </summary>
        private static void MergeAssetMaterials(RhinoDoc doc, int matCountBefore)
        {
            try
            {
                int merged = Welrolor_AssetLibrary.MergeMaterialsAfterImport(doc, matCountBefore);
                if (merged > 0)
                {
                    RhinoApp.WriteLine($"[Asset] merged {merged} duplicate material(s).");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[Asset] material merge skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// This point getter previews the group's bounding box at the cursor. It uses the same
        /// anchor offset as the final translation, so the preview matches where the objects land.
        /// </summary>
        private class InsertPointGetter : GetPoint
        {
            private readonly BoundingBox _box;
            private readonly Point3d _anchor;

            public InsertPointGetter(BoundingBox box, Point3d anchor)
            {
                _box = box;
                _anchor = anchor;
            }

            protected override void OnDynamicDraw(GetPointDrawEventArgs e)
            {
                base.OnDynamicDraw(e);
                // If no imported object had valid bounds, only the default point feedback is
                // drawn.
                if (!_box.IsValid)
                {
                    return;
                }
                var dest = _box;
                dest.Transform(Transform.Translation(e.CurrentPoint - _anchor));
                e.Display.DrawBox(dest, System.Drawing.Color.FromArgb(120, 170, 255));
            }
        }
    }
}
