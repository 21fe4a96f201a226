using System;
using System.Diagnostics;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace Welrolor
{
    /// <summary>
    /// Mirror of the native interop struct; it must keep the exact field order and types.
    /// </summary>
    public struct BoundaryPointInterop
    {
        public Point3d Point;
        public Int32 Side;
        public Int32 OriginalIndex;
        public Int32 PathIndex;

        public BoundaryPointInterop(Point3d point, int side, int originalIndex, int pathIndex)
        {
            Point = point;
            Side = side;
            OriginalIndex = originalIndex;
            PathIndex = pathIndex;
        }
    }

    /// <summary>
    /// Diagnostics for the Clipper polyline offsetting path.
    /// </summary>
    internal static class ClipperProbe
    {
        public static bool Enabled = false;

        /// <summary>Returns null unless the probe is switched on, so call sites cost nothing when off.</summary>
        public static Stopwatch Start()
        {
            // Callers pass this result to Report or ReportStage, which return at once on null.
            return Enabled ? Stopwatch.StartNew() : null;
        }

        /// <summary>Mean 3D distance between consecutive points.</summary>
        public static double MeanSpacingMetres(BoundaryPointInterop[] pts)
        {
            // Fewer than two points have no gaps, so 0 is returned instead of dividing by zero.
            if (pts == null || pts.Length < 2) return 0.0;

            double sum = 0.0;
            for (int i = 1; i < pts.Length; i++)
                sum += pts[i].Point.DistanceTo(pts[i - 1].Point);

            // The mean is over Length - 1 gaps; 4 points 1 m apart give 3 / 3 = 1 m.
            return sum / (pts.Length - 1);
        }

        public static void Report(Stopwatch sw, string label, BoundaryPointInterop[] input,
            int outputCount, double deltaDocUnits, double deltaMetres, double arcTolMetres)
        {
            // A null stopwatch means the probe was off when timing began, even if Enabled has
            // since changed.
            if (sw == null) return;
            sw.Stop();

            int inCount = input != null ? input.Length : 0;
            double absDelta = Math.Abs(deltaMetres);

            // Arc segments asked for a 360 degree circle at this delta and arc tolerance.
            double stepsFor360 = double.NaN;
            // The guard skips zero delta and non-positive tolerance, which would divide by zero or
            // make Acos meaningless; in those cases NaN is printed.
            if (absDelta > 1e-12 && arcTolMetres > 0.0)
                stepsFor360 = Math.PI / Math.Acos(1.0 - Math.Min(arcTolMetres, absDelta) / absDelta);

            RhinoApp.WriteLine(
                $"[Clipper] {label}  in={inCount} (mean gap {MeanSpacingMetres(input):F4} m)  " +
                $"out={outputCount}  x{(inCount > 0 ? (double)outputCount / inCount : 0.0):F1}  " +
                $"delta={deltaDocUnits:G6} doc -> {deltaMetres:G6} m  arcTol={arcTolMetres:G6} m  " +
                $"steps/360(asked)={stepsFor360:F0}  {sw.ElapsedMilliseconds} ms");
        }

        public static void ReportStage(Stopwatch sw, string label, int paths, int points)
        {
            if (sw == null) return;
            sw.Stop();
            RhinoApp.WriteLine($"[Clipper] {label}  paths={paths}  points={points}  {sw.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Logs the Welrolor document unit, the Rhino model unit system and the document-to-metre scale.
        /// </summary>
        public static void ReportUnits(double docToMetreScale)
        {
            if (!Enabled) return;

            var doc = RhinoDoc.ActiveDoc;
            string rhino = doc != null ? doc.ModelUnitSystem.ToString() : "no active doc";

            RhinoApp.WriteLine(
                $"[Clipper] units  Welrolor={Runtime.DocumentUnit.Unit}  Rhino={rhino}  " +
                $"docToMetre={docToMetreScale:G6}");
        }

        private static void Spread(double[] values, out double min, out double mean, out double max)
        {
            // Empty or null input reports all zeros rather than leaving min at MaxValue.
            min = 0; mean = 0; max = 0;
            if (values == null || values.Length == 0) return;

            min = double.MaxValue;
            double sum = 0;
            for (int i = 0; i < values.Length; i++)
            {
                // Spread works on absolute values, so inward and outward offsets of equal size
                // count the same.
                double a = Math.Abs(values[i]);
                if (a < min) min = a;
                if (a > max) max = a;
                sum += a;
            }
            mean = sum / values.Length;
        }

        /// <summary>
        /// Compares the spread (min/mean/max) of the raw deltas in document units with the converted
        /// deltas in metres, and counts converted deltas above ten times their mean.
        /// </summary>
        public static void ReportDeltas(string label, double[] deltasDocUnits, double[] deltasMetres)
        {
            // Raw deltas may be null or empty while the converted ones are not; Spread then
            // reports zeros for the raw side.
            if (!Enabled || deltasMetres == null || deltasMetres.Length == 0) return;

            Spread(deltasDocUnits, out double rawMin, out double rawMean, out double rawMax);
            Spread(deltasMetres, out double conMin, out double conMean, out double conMax);

            int outliers = 0;
            for (int i = 0; i < deltasMetres.Length; i++)
            {
                // If every converted delta is zero, the mean is zero and no value is counted as an
                // outlier.
                if (Math.Abs(deltasMetres[i]) > conMean * 10) outliers++;
            }

            RhinoApp.WriteLine(
                $"[Clipper] {label} deltas  n={deltasMetres.Length}  " +
                $"raw(doc) min/mean/max={rawMin:G6}/{rawMean:G6}/{rawMax:G6}  " +
                $"converted(m) min/mean/max={conMin:G6}/{conMean:G6}/{conMax:G6}  " +
                $"outliers(>10x mean)={outliers}");
        }
    }
}
