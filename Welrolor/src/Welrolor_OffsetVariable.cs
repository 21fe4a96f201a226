/*
 * Reads the selected curves, turns the first into a polyline and builds two per-vertex factor
 * arrays that each ramp linearly from 0.8 to 1.2 times a base value. RunCommand then returns
 * success without passing those arrays on, and Simplify is a separate point thinner.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welrolor
{
    [CommandStyle(Style.Hidden | Style.Transparent | Style.DoNotRepeat)]
    public class Welrolor_OffsetVariable : Rhino.Commands.Command
    {
        public static Welrolor_OffsetVariable Instance { get; private set; }
        public override string EnglishName => "Welrolor_OffsetVariable";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            List<CurveObject> curveObjs;

            CreatingShapeCurve.GetCurves(out curveObjs);

            // With no curves selected, the command ends here before curveObjs[0] is read.
            if (curveObjs.Count == 0)
                return Result.Cancel;

            var generatrix = Geometry.ToPolyline(curveObjs[0].CurveGeometry);
            var gene = generatrix.ToArray();

            double vari = 5;
            double offsetFactor_right = 30;
            double minFactor = 0.8;
            double maxFactor = 1.2;

            // At i = 0 this gives 0.8 * 5 = 4, and each vertex adds 2 / max(polyline length - 1,
            // 1); a length of 11 adds 0.2 per vertex.
            double[] minFactors = Enumerable.Range(0, gene.Length).Select(i =>
                minFactor * vari + i * ((maxFactor - minFactor) * vari) / Math.Max(generatrix.Length - 1, 1)).ToArray();
            // This uses the same ramp on 30, starting at 24 and adding 12 / max(length - 1, 1) per
            // vertex.
            double[] maxFactors = Enumerable.Range(0, gene.Length).Select(i =>
                minFactor * offsetFactor_right + i * ((maxFactor - minFactor) * offsetFactor_right) / Math.Max(generatrix.Length - 1, 1)).ToArray();

            return Result.Success;
        }

        /// <summary>
        /// Keeps every fourth point of the polyline.
        /// </summary>
        public Rhino.Geometry.Point3d[] Simplify(Rhino.Geometry.Point3d[] polyline)
        {
            List<Rhino.Geometry.Point3d> pts = new List<Rhino.Geometry.Point3d>();
            // Indices 0, 4, 8 and so on are kept, so the last point survives only when its index
            // is a multiple of 4, and an empty input returns an empty array.
            for (int i = 0; i < polyline.Length; i += 4)
            {
                pts.Add(polyline[i]);
            }
            return pts.ToArray();
        }
    }
}
