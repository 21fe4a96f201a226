using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using static Welrolor.Constants;

namespace Welrolor
{
    // Commits a sizable preset along a guide curve as real geometry: every visible sweep
    // through SizableSweep.ExecuteSweep and every visible array through
    // SizableArray.ExecuteArray, exactly as the preview builds them. Sweeps go to the sweep
    // bake layer, arrays to the array bake layer, and the objects of one bake are grouped.
    public static class SizableBake
    {
        // Returns the ids of the objects created (empty if nothing was created).
        public static List<Guid> Bake(RhinoDoc doc, SizablePreset preset, Curve curve)
        {
            return Bake(doc, preset, curve, out _, out _);
        }

        // As above; sweepIds holds the sweep objects in sweep order, arrayIds the array objects.
        public static List<Guid> Bake(RhinoDoc doc, SizablePreset preset, Curve curve,
            out List<Guid> sweepIds, out List<Guid> arrayIds)
        {
            sweepIds = new List<Guid>();
            arrayIds = new List<Guid>();
            var ids = new List<Guid>();
            // A null document, preset or curve yields empty lists rather than throwing.
            if (doc == null || preset == null || curve == null) return ids;

            var sweepLayer = BakeLayer(Runtime.ShapeData.SweepLayer, DefaultSweepBakeLayerPath, Runtime.Presets.Colors.SweepColor);
            Runtime.ShapeData.SweepLayer = sweepLayer;
            var arrayLayer = BakeLayer(Runtime.ShapeData.ArrayLayer, DefaultArrayBakeLayerPath, Runtime.Presets.Colors.ArrayColor);
            Runtime.ShapeData.ArrayLayer = arrayLayer;

            foreach (var sweep in preset.Sweeps.OfType<SizableSweep>())
            {
                // A missing Visible flag counts as visible.
                if (sweep.Visible != null && !sweep.Visible.Active) continue;
                sweepIds.AddRange(AddBreps(doc, sweep.ExecuteSweep(curve), sweepLayer.Index));
            }

            foreach (var array in preset.Arrays.OfType<SizableArray>())
            {
                if (array.Visible != null && !array.Visible.Active) continue;
                arrayIds.AddRange(AddBreps(doc, array.ExecuteArray(curve), arrayLayer.Index));
            }

            ids.AddRange(sweepIds);
            ids.AddRange(arrayIds);
            // One group per bake, so the sizable on this curve is picked as one piece.
            if (ids.Count > 0)
                doc.Groups.Add(ids);
            return ids;
        }

        // The stored bake layer while it exists, otherwise the default path with the preset colour.
        private static Layer BakeLayer(Layer layer, string defaultPath, System.Drawing.Color color)
        {
            return layer?.IsDeleted == false ? layer : RhinoCommonHelpers.CreateLayerFromString(defaultPath, color);
        }

        private static List<Guid> AddBreps(RhinoDoc doc, List<Brep> breps, int layerIndex)
        {
            var added = new List<Guid>();
            if (breps == null) return added;
            var attributes = new ObjectAttributes { LayerIndex = layerIndex };
            foreach (var brep in breps)
            {
                if (brep == null) continue;
                // With mesh baking on, one brep can become several meshes, each its own object.
                if (Runtime.SizableBakeWithMesh.Active)
                {
                    foreach (var mesh in Mesh.CreateFromBrep(brep, new MeshingParameters(0.5, doc.ModelAbsoluteTolerance)) ?? new Mesh[0])
                    {
                        var meshId = doc.Objects.Add(mesh, attributes);
                        if (meshId != Guid.Empty) added.Add(meshId);
                    }
                    continue;
                }
                var id = doc.Objects.AddBrep(brep, attributes);
                if (id != Guid.Empty) added.Add(id);
            }
            return added;
        }
    }
}
