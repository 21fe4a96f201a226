/*
 * Collects the curve objects in the active Rhino document's current selection into a new list,
 * skipping CustomCurve instances, and reports whether any were found.
 */
using Rhino.DocObjects;
using Rhino;
using Rhino.Geometry;
using System.Collections.Generic;

namespace Welrolor
{
    public class CreatingShapeCurve
    {
        public static bool GetCurves(out List<CurveObject> crvs)
        {
            crvs = new List<CurveObject>();
            var selection = RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(true, true);

            int i = 0;

            foreach (var crv in selection)
            {
                if (crv is CurveObject curve && crv is not CustomCurve)
                {
                    i++;
                    crvs.Add(curve);
                }
            }

            // The counter always equals crvs.Count, so the result is true exactly when the list is
            // non-empty, and the list is still assigned when false.
            if (i > 0)
                return true;

            return false;
        }
    }
}
