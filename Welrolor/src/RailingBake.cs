using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Welrolor
{
    // Pushes the generated railing breps into the active document as real geometry. The
    // breps of each visible sweep / array component are added as separate objects and
    // grouped together, using dedicated Welrolor materials.
    public static class RailingBake
    {
        private const string SweepMaterialName = "Welrolor Railing Sweep";
        private const string ArrayMaterialName = "Welrolor Railing Array";

        // Returns the ids of the objects created (empty if nothing was created).
        public static List<Guid> Bake(RhinoDoc doc, RailingPreset preset, Curve curve)
        {
            var ids = new List<Guid>();
            // A null document, preset or curve yields an empty list rather than throwing, so
            // callers can always iterate the result.
            if (doc == null || preset == null || curve == null) return ids;

            // Materials are resolved once per bake, so every group of one kind shares the same
            // material index.
            int sweepMatIndex = FindOrCreateMaterial(doc, SweepMaterialName, MakeSweepMaterial);
            int arrayMatIndex = FindOrCreateMaterial(doc, ArrayMaterialName, MakeArrayMaterial);

            // 1) Sweeps — one group per visible sweep.
            if (preset.Sweeps != null)
            {
                // OfType skips entries of other types and nulls, so a mixed or sparse collection
                // is tolerated.
                foreach (var sweep in preset.Sweeps.OfType<RailingSweep>())
                {
                    // A missing Visible flag counts as visible; only an explicit inactive flag
                    // hides a component.
                    if (sweep == null || (sweep.Visible != null && !sweep.Visible.Active))
                        continue;
                    // The display colour matches the sweep material's diffuse colour so wireframe
                    // and shaded views look alike.
                    ids.AddRange(AddGroup(doc, sweep.ExecuteSweep(curve), sweepMatIndex,
                        Color.FromArgb(178, 150, 110)));
                }
            }

            // 2) Arrays — one group per visible array.
            if (preset.Arrays != null)
            {
                foreach (var array in preset.Arrays.OfType<RailingArray>())
                {
                    if (array == null || (array.Visible != null && !array.Visible.Active))
                        continue;
                    ids.AddRange(AddGroup(doc, array.ExecuteArray(curve), arrayMatIndex,
                        Color.FromArgb(176, 178, 181)));
                }
            }

            return ids;
        }

        // Adds each brep of a component to the document as its own object carrying the
        // supplied Welrolor material, then groups them.
        private static List<Guid> AddGroup(RhinoDoc doc, List<Brep> breps,
            int materialIndex, Color displayColor)
        {
            var added = new List<Guid>();
            // A component that produced no geometry contributes no ids and no group.
            if (breps == null) return added;

            var attr = new ObjectAttributes
            {
                MaterialSource = ObjectMaterialSource.MaterialFromObject,
                MaterialIndex = materialIndex,
                ColorSource = ObjectColorSource.ColorFromObject,
                ObjectColor = displayColor
            };

            foreach (var brep in breps)
            {
                if (brep == null) continue;
                // All breps share one attributes instance; a failed add returns Guid.Empty and is
                // left out of the group.
                var id = doc.Objects.AddBrep(brep, attr);
                if (id != Guid.Empty)
                    added.Add(id);
            }

            // Grouping only when something was added avoids creating empty groups.
            if (added.Count > 0)
            {
                // Create a group so they can be selected together and moved cleanly as a single component
                doc.Groups.Add(added);
            }

            return added;
        }

        // Reuses an existing material with this name so repeated bakes don't keep piling
        // up duplicates in the document.
        private static int FindOrCreateMaterial(RhinoDoc doc, string name, Func<Material> factory)
        {
            // Matching is by exact, case-sensitive name; the first live match wins, and deleted
            // slots are skipped so a removed material is not revived.
            for (int i = 0; i < doc.Materials.Count; i++)
            {
                var mat = doc.Materials[i];
                if (mat is { IsDeleted: false } && mat.Name == name)
                    return i;
            }
            // The factory runs only when no live material has this name.
            return doc.Materials.Add(factory());
        }

        private static Material MakeSweepMaterial()
        {
            var mat = new Material { Name = SweepMaterialName };
            mat.DiffuseColor = Color.FromArgb(178, 150, 110);
            mat.Reflectivity = 0.05;
            // Shine is a fraction of MaxShine, so 0.15 gives 15% of the full highlight range.
            mat.Shine = 0.15 * Material.MaxShine;
            return mat;
        }

        private static Material MakeArrayMaterial()
        {
            var mat = new Material { Name = ArrayMaterialName };
            mat.DiffuseColor = Color.FromArgb(176, 178, 181);
            mat.ReflectionColor = Color.FromArgb(205, 207, 210);
            mat.Reflectivity = 0.45;
            // 0.7 of MaxShine with 0.45 reflectivity makes the array parts read as polished metal
            // next to the matte sweeps.
            mat.Shine = 0.7 * Material.MaxShine;
            return mat;
        }
    }
}
