/*
 * Shades each non-null Brep in the public Breps list with one fixed grey material after Rhino
 * draws document objects, and adds each Brep's quick bounding box to the scene bounds so the
 * viewport does not clip it.
 */
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Welrolor
{
    public class FeatureBaseSizableConduit : DisplayConduit
    {
        public List<Brep> Breps = new List<Brep>();

        /// <summary>
        /// Two-sided, so back faces are shaded too.
        /// </summary>
        private readonly DisplayMaterial _mat = new DisplayMaterial(Color.FromArgb(255, 150, 150, 155)) { IsTwoSided = true };

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            if (Breps is null) return;
            foreach (var b in Breps)
            {
                if (b != null)
                    e.IncludeBoundingBox(b.GetBoundingBox(accurate: false));
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (Breps is null) return;
            foreach (var b in Breps)
            {
                if (b != null)
                    e.Display.DrawBrepShaded(b, _mat);
            }
        }
    }
}
// End of File
