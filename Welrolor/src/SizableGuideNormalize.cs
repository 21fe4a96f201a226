/*
 * Moves a preset's usable sweeps by one rigid transform that the first sweep derives from a guide
 * curve.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace Welrolor
{
    public static class SizableGuideNormalize
    {
        public static void Apply(SizablePreset preset, Curve guide)
        {
            if (preset == null || guide == null) return;
            // Null Sweeps counts as empty, and sweeps with a missing or disposed profile curve are
            // skipped.
            var sweeps = (preset.Sweeps ?? new System.Collections.ObjectModel.ObservableCollection<object>())
                .OfType<SizableSweep>()
                .Where(x => x?.ProfileCurve != null && !x.ProfileCurve.Disposed)
                .ToList();
            if (sweeps.Count == 0) return;
            // Computed once so all sweeps move together; if it fails, nothing moves.
            if (!sweeps[0].TryGetGuideTransform(guide, out var transform, out var translation))
                return;
            foreach (var s in sweeps)
            {
                // A failure is logged without stopping the remaining sweeps.
                try { s.ApplyRigid(transform, translation); }
                catch (Exception ex) { RhinoApp.WriteLine("Normalize sweep failed: " + ex.Message); }
            }
        }
    }
}
