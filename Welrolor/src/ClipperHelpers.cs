/*
 * Wraps a native Clipper2 library, bound through P/Invoke, to offset, union, intersect, split and
 * classify polylines. Each wrapper converts document-unit points to metres with DocToMetreScale
 * and turns boundary points into interop structs. In those structs, each point's parent path
 * becomes its position in the current list of feature-base paths. The wrappers pin or pass the
 * arrays to the native call and read the results back. Returned points are scaled to document
 * units, and parent paths are looked up in the same list again, so a list read once per call
 * serves both directions. OffsetOpenPolylineOneSide builds on InflatePolyline and keeps only the
 * part of the inflated outline on one side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino.Collections;

namespace Welrolor
{
    public class ClipperHelpers
    {
        /// <summary>
        /// Unmanaged byte size of one interop struct. UnmarshalBoundaryPoints uses it as the stride
        /// when it walks a native array, so it must match the element size the native side writes.
        /// </summary>
        static readonly int InteropSize = Marshal.SizeOf<BoundaryPointInterop>();

        /// <summary>
        /// Every import below binds to this one library name.
        /// </summary>
        const string DllName = "Clipper2_Z_64.dll";
        private static System.Diagnostics.Stopwatch _timer;

        // Arc tessellation constants for inflate/offset unions. Arc tolerance is derived from delta
        // so smaller offsets keep cleaner circular joins, while the max angular step bounds worst-case sharp joins.
        private const double MinArcSegmentsPerCircle = 8.0;     // 45 degrees/vertex worst-case arc step.
        private const double MaxArcSegmentsPerCircle = 32.0;    // 11.25 degrees/vertex cap.
        /// <summary>
        /// This floor applies both when the offset is near zero and to the lower tolerance bound in
        /// ArcToleranceMeters.
        /// </summary>
        private const double ArcToleranceFloorMetres = 0.001;   // 1 mm.

        #region Clipper DLL Import

        /// <summary>
        /// Releases one native point array. The single-polyline inflate wrappers call it right
        /// after they copy the array into managed boundary points.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void FreeBoundaryPoints(IntPtr ptr);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void FreeBoundaryPointsArray(IntPtr ptr, int count);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void FreeMemory(IntPtr ptr);

        /// <summary>
        /// Offsets a single point array by one constant delta in metres. It returns the outline
        /// through an out pointer and count, which the caller must read and then free with
        /// FreeBoundaryPoints.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void Inflate(
            [In] BoundaryPointInterop[] inputPoints,
            int inputCount,
            double delta,
            out IntPtr outputPoints,
            out int outputCount,
            double arc_tolerance,
            JoinType joinType = JoinType.Round,
            EndType endType = EndType.Butt);

        /// <summary>
        /// Same contract as Inflate, but deltas holds one offset per input point.
        /// InflatePolylineVariable enforces that length before the call.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void InflateVariable(
            [In] BoundaryPointInterop[] inputPoints,
            int inputCount,
            [In] double[] deltas,
            out IntPtr outputPoints,
            out int outputCount,
            double arc_tolerance,
            JoinType joinType = JoinType.Round,
            EndType endType = EndType.Butt);

        /// <summary>
        /// Same arguments as InflateVariable, but the join and end types have no defaults and must
        /// always be passed.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void InflateVariableWithoutUnion(
            [In] BoundaryPointInterop[] inputPoints,
            int inputCount,
            [In] double[] deltas,
            out IntPtr outputPoints,
            out int outputCount,
            double arc_tolerance,
            JoinType joinType,
            EndType endType);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void InflateVariableBothSide(
            [In] BoundaryPointInterop[] inputPoints,
            int inputCount,
            [In] double[] leftSideDeltas,
            [In] double[] rightSideDeltas,
            out IntPtr outputPoints,
            out int outputCount,
            double arc_tolerance,
            JoinType joinType,
            EndType endType);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void InflateVariableBothSideWithoutUnion(
            [In] BoundaryPointInterop[] inputPoints,
            int inputCount,
            [In] double[] leftSideDeltas,
            [In] double[] rightSideDeltas,
            out IntPtr outputPoints,
            out int outputCount,
            double arc_tolerance,
            JoinType joinType,
            EndType endType);

        /// <summary>
        /// Input is an array of pointers to pinned interop arrays plus a parallel count array.
        /// Output is a native array of polyline pointers and a native count array, and
        /// UnmarshalBoundaryPointsArray reads and releases both.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void Union(
            [In] IntPtr[] inputPolylines,
            [In] int[] inputCounts,
            int polylineCount,
            out IntPtr outputPolylines,
            out IntPtr outputCounts,
            out int outputPolylineCount,
            bool preserveCollinear,
            FillRule fillRule);

        /// <summary>
        /// Returns an integer code that the public overload casts to PolygonRelationship.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetPolygonRelationship(
            [In] BoundaryPointInterop[] polylineA,
            int countA,
            [In] BoundaryPointInterop[] polylineB,
            int countB);

        /// <summary>
        /// Subject polylines are passed as pointers to interop structs. Clip polylines are passed
        /// as whatever pinned arrays the caller supplies, and the output layout matches Union.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void UnionAndIntersection(
            [In] IntPtr[] subjectPolylines,
            [In] int[] subjectCounts,
            int subjectPolylineCount,
            [In] IntPtr[] clipPolylines,
            [In] int[] clipCounts,
            int clipPolylineCount,
            out IntPtr outputPolylines,
            out IntPtr outputCounts,
            out int outputPolylineCount,
            bool preserveCollinear,
            FillRule fillRule);

        /// <summary>
        /// Extends UnionAndIntersection with cutting lines. minArea and cuttingLineWidth are in
        /// metres, so the public wrapper converts them before calling.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void UnionAndIntersectionWithCuttingLines(
            [In] IntPtr[] subjectPolylines,
            [In] int[] subjectCounts,
            int subjectPolylineCount,
            [In] IntPtr[] clipPolylines,
            [In] int[] clipCounts,
            int clipPolylineCount,
            [In] IntPtr[] cuttingLines,
            [In] int[] cuttingLineCounts,
            int cuttingLineCount,
            out IntPtr outputPolylines,
            out IntPtr outputCounts,
            out int outputPolylineCount,
            bool preserveCollinear = false,
            FillRule fillRule = FillRule.NonZero,
            double minArea = 0.01,
            double cuttingLineWidth = 1e-3);

        #endregion

        /// <summary>
        /// Size of one document unit in metres, read from the current document unit on every call.
        /// For a document in millimetres it returns 0.001.
        /// </summary>
        static double DocToMetreScale()
        {
            // ConvertUnit writes the converted value of 1.0 into s. That value is the multiplier
            // for any length in document units.
            UI.Units.ConvertUnit(1.0, Runtime.DocumentUnit.Unit, UI.Unit.Metres, out double s);
            return s;
        }

        /// <summary>
        /// Builds the marshalled form of a point array: coordinates in metres, Side as an int, the
        /// original index, and the parent path as an index into allPaths. For example, in a
        /// millimetre document, point (1500, 20, 0) becomes (1.5, 0.02, 0).
        /// </summary>
        static BoundaryPointInterop[] ToBoundaryPointInterop(BoundaryPoint[] boundaryPoints, List<WelrolorPath> allPaths)
        {
            BoundaryPointInterop[] interops = new BoundaryPointInterop[boundaryPoints.Length];
            double docToMetre = DocToMetreScale();
            // The path-to-index lookup keeps the first index when a path appears twice in the
            // list, and null entries are never added. This makes the lookup O(1) per point instead
            // of searching the list.
            var pathToIndex = new Dictionary<WelrolorPath, int>(allPaths.Count);
            for (int j = 0; j < allPaths.Count; j++)
                if (allPaths[j] != null && !pathToIndex.ContainsKey(allPaths[j])) pathToIndex[allPaths[j]] = j;
            for (int i = 0; i < boundaryPoints.Length; i++)
            {
                // A point whose parent is null or absent from allPaths is sent with index -1.
                // FromBoundaryPointInterop turns that back into a null parent.
                int pathIndex = -1;
                WelrolorPath parent = boundaryPoints[i].ParentPath;
                if (parent != null && pathToIndex.TryGetValue(parent, out int idx)) pathIndex = idx;
                var p = boundaryPoints[i].Point;
                interops[i] = new BoundaryPointInterop(
                    new Rhino.Geometry.Point3d(p.X * docToMetre, p.Y * docToMetre, p.Z * docToMetre),
                    (int)boundaryPoints[i].Side,
                    boundaryPoints[i].OriginalIndex,
                    pathIndex);
            }
            // The result has exactly one struct per input point, in the same order.
            return interops;
        }

        // Adaptive arc tolerance in metres, bounded by the segment-count limits.
        static double ArcToleranceMeters(double deltaMetres)
        {
            // The preset tolerance is stored in document units, so it is converted to metres
            // before it is compared with the metre bounds below. A preset of zero or less is
            // treated as unset further down.
            UI.Units.ConvertUnit(Runtime.Presets._arcTolerance, Runtime.DocumentUnit.Unit, UI.Unit.Metres, out double preset);

            // Only the magnitude matters: a negative (inward) offset gets the same tolerance as a
            // positive one.
            double delta = Math.Abs(deltaMetres);
            // With a near-zero offset there is no arc radius to bound, so the function returns the
            // preset, raised to the 1 mm floor if needed.
            if (delta <= 1e-12) return Math.Max(preset, ArcToleranceFloorMetres);

            // The sagitta of a chord spanning 2π/N on a circle of radius delta is delta·(1 −
            // cos(π/N)). For N = 32 and delta = 1 m this is about 0.0048 m, so the tolerance can
            // never force more than 32 segments per circle. The floor still applies.
            double minTolerance = Math.Max(delta * (1.0 - Math.Cos(Math.PI / MaxArcSegmentsPerCircle)), ArcToleranceFloorMetres);
            // With N = 8, this bound keeps joins to at least 8 segments per circle. For delta = 1
            // m it is about 0.076 m.
            double maxTolerance = delta * (1.0 - Math.Cos(Math.PI / MinArcSegmentsPerCircle));

            if (preset <= 0)
            {
                // With no preset, the finest allowed tolerance is used, giving the smoothest arcs
                // the 32-segment cap permits.
                return minTolerance;
            }

            // The preset is clamped to [minTolerance, maxTolerance], with the upper bound applied
            // last. For delta = 1 m and a preset of 0.01 m the result stays 0.01. For delta = 0.01
            // m, maxTolerance is about 0.00076, which is below the 1 mm floor, so maxTolerance
            // wins.
            return Math.Min(Math.Max(preset, minTolerance), maxTolerance);
        }

        /// <summary>
        /// Largest absolute value in the array, or 0 when the array is null or empty. The
        /// variable-offset wrappers use it so one arc tolerance fits the widest offset.
        /// </summary>
        static double MaxAbs(double[] values)
        {
            double m = 0;
            if (values != null)
                for (int i = 0; i < values.Length; i++)
                {
                    double a = Math.Abs(values[i]);
                    if (a > m) m = a;
                }
            return m;
        }

        /// <summary>
        /// Inverse of ToBoundaryPointInterop: scales metres back to document units and resolves
        /// PathIndex against the same allPaths list. Any index outside the list, including -1,
        /// gives a null ParentPath.
        /// </summary>
        static BoundaryPoint[] FromBoundaryPointInterop(BoundaryPointInterop[] interop, List<WelrolorPath> allPaths)
        {
            BoundaryPoint[] boundaryPoints = new BoundaryPoint[interop.Length];
            // This reciprocal of the document-to-metre scale restores the original units. In a
            // millimetre document it is 1000, so a native x of 1.5 becomes 1500.
            double metreToDoc = 1.0 / DocToMetreScale();
            for (int i = 0; i < interop.Length; i++)
            {
                WelrolorPath parent = null;
                if (interop[i].PathIndex >= 0 && interop[i].PathIndex < allPaths.Count)
                    parent = allPaths[interop[i].PathIndex];
                Rhino.Geometry.Point3d p = interop[i].Point;
                boundaryPoints[i] = new BoundaryPoint(
                    new Rhino.Geometry.Point3d(p.X * metreToDoc, p.Y * metreToDoc, p.Z * metreToDoc),
                    (Position)interop[i].Side,
                    interop[i].OriginalIndex
                );
                boundaryPoints[i].ParentPath = parent;
            }
            return boundaryPoints;
        }

        /// <summary>
        /// Copies count structs from native memory at a stride of InteropSize and converts them. It
        /// does not release ptr; the caller frees it with the matching native free function. A zero
        /// pointer or zero count gives an empty array.
        /// </summary>
        static BoundaryPoint[] UnmarshalBoundaryPoints(IntPtr ptr, int count, List<WelrolorPath> allPaths)
        {
            if (ptr == IntPtr.Zero || count == 0)
                return new BoundaryPoint[0];

            BoundaryPointInterop[] boundaryPointsInterop = new BoundaryPointInterop[count];

            for (int i = 0; i < count; i++)
            {
                IntPtr structPtr = IntPtr.Add(ptr, i * InteropSize);
                boundaryPointsInterop[i] = Marshal.PtrToStructure<BoundaryPointInterop>(structPtr);
            }

            // Convert to BoundaryPoint[] (which contains Point3d, not the marshaled struct)
            return FromBoundaryPointInterop(boundaryPointsInterop, allPaths);
        }

        /// <summary>
        /// Reads a native list of polylines into managed arrays and releases each polyline buffer
        /// and both outer arrays with FreeCoTaskMem. Every returned array is closed by repeating
        /// its first point. When polylineCount is 0 it returns before touching either pointer.
        /// </summary>
        static List<BoundaryPoint[]> UnmarshalBoundaryPointsArray(IntPtr polylinesPtr, IntPtr countsPtr, int polylineCount, List<WelrolorPath> allPaths)
        {
            var results = new List<BoundaryPoint[]>();

            if (polylineCount == 0)
                return results;

            // Read counts array
            int[] counts = new int[polylineCount];
            // Both outer arrays must be copied before the loop, because each entry's count and
            // pointer are needed to unmarshal that polyline.
            Marshal.Copy(countsPtr, counts, 0, polylineCount);

            // Read pointers to polylines
            IntPtr[] polylinePtrs = new IntPtr[polylineCount];
            Marshal.Copy(polylinesPtr, polylinePtrs, 0, polylineCount);

            // Unmarshal each polyline
            for (int i = 0; i < polylineCount; i++)
            {
                // Each polyline is copied out before its buffer is released below, so no managed
                // data refers to native memory afterwards.
                BoundaryPoint[] boundaryPoints = UnmarshalBoundaryPoints(polylinePtrs[i], counts[i], allPaths);
                // Empty polylines are skipped but still freed
                if (boundaryPoints.Length == 0)
                {
                    if (polylinePtrs[i] != IntPtr.Zero)
                        Marshal.FreeCoTaskMem(polylinePtrs[i]);
                    continue;
                }
                else
                {
                    // The ring is closed with one extra slot. For example, a count of 4 from the
                    // native side gives a 5-point array whose last point copies point 0, including
                    // its Side, OriginalIndex and ParentPath.
                    BoundaryPoint[] bpClosed = new BoundaryPoint[counts[i] + 1];
                    System.Array.Copy(boundaryPoints, bpClosed, counts[i]);
                    bpClosed[counts[i]] = new BoundaryPoint(boundaryPoints[0].Point, boundaryPoints[0].Side, boundaryPoints[0].OriginalIndex)
                    {
                        ParentPath = boundaryPoints[0].ParentPath
                    };
                    results.Add(bpClosed);
                }
                // Released only after the copy above. The empty branch releases its own buffer
                // before continuing.
                Marshal.FreeCoTaskMem(polylinePtrs[i]);
            }

            // Free the arrays
            Marshal.FreeCoTaskMem(polylinesPtr);
            Marshal.FreeCoTaskMem(countsPtr);

            return results;
        }

        /// <summary>
        /// Sends one subject polygon, a set of clip polygons and a set of cutting lines to the
        /// native call in one pass and returns the resulting closed polylines in document units.
        /// Clip and cutting polylines are sent as bare scaled points, without side or path data.
        /// Widths and areas are converted to metres and floored before the call.
        /// </summary>
        public static List<Rhino.Geometry.Polyline> SplitPolygonWithCuttingLines(
            Rhino.Geometry.Polyline subjectPolyline,
            List<Rhino.Geometry.Polyline> clipPolylines,
            List<Rhino.Geometry.Polyline> cuttingLines,
            double cuttingLineWidth = 1e-3,
            double minArea = 1e-4)
        {
            var resultPolylines = new List<Rhino.Geometry.Polyline>();

            // All feature base paths, used to map each point's parent path to an index
            var allPaths = Runtime.ShapeData.GetAllFeatureBases().OfType<WelrolorPath>().ToList();

            // Convert subject polyline to boundary points
            var subjectBoundaryPoints = Welrolor.Geometry.GetBoundaryPointsArrayFromPolyline(new Rhino.Geometry.Polyline[] { subjectPolyline })[0];
            // The subject keeps its boundary-point metadata. In this method, only the subject
            // carries parent-path indices into the native call.
            var subjectInterop = ToBoundaryPointInterop(subjectBoundaryPoints, allPaths);

            // Pinned so the GC cannot move the array while the native side reads it. The handle is
            // freed in the finally block.
            var subjectHandle = GCHandle.Alloc(subjectInterop, GCHandleType.Pinned);
            var subjectPtr = new IntPtr[] { subjectHandle.AddrOfPinnedObject() };
            var subjectCounts = new int[] { subjectInterop.Length };

            // Convert clip polylines from document units to metres
            double docToMetre = DocToMetreScale();
            // Parallel arrays: pointer i, count i and handle i all describe clip polyline i.
            var clipPtrs = new IntPtr[clipPolylines.Count];
            var clipCounts = new int[clipPolylines.Count];
            var clipHandles = new GCHandle[clipPolylines.Count];

            for (int i = 0; i < clipPolylines.Count; i++)
            {
                var bpPts = clipPolylines[i];
                var scaled = new Rhino.Geometry.Point3d[bpPts.Count];
                for (int k = 0; k < bpPts.Count; k++)
                    scaled[k] = new Rhino.Geometry.Point3d(bpPts[k].X * docToMetre, bpPts[k].Y * docToMetre, bpPts[k].Z * docToMetre);
                // Each scaled copy is pinned separately, and its address goes into clipPtrs so the
                // native call receives an array of pointers.
                clipHandles[i] = GCHandle.Alloc(scaled, GCHandleType.Pinned);
                clipPtrs[i] = clipHandles[i].AddrOfPinnedObject();
                clipCounts[i] = scaled.Length;
            }

            // Convert cutting lines from document units to metres
            var cuttingPtrs = new IntPtr[cuttingLines.Count];
            var cuttingCounts = new int[cuttingLines.Count];
            var cuttingHandles = new GCHandle[cuttingLines.Count];

            for (int i = 0; i < cuttingLines.Count; i++)
            {
                var bpPts = cuttingLines[i];
                var scaled = new Rhino.Geometry.Point3d[bpPts.Count];
                for (int k = 0; k < bpPts.Count; k++)
                    scaled[k] = new Rhino.Geometry.Point3d(bpPts[k].X * docToMetre, bpPts[k].Y * docToMetre, bpPts[k].Z * docToMetre);
                cuttingHandles[i] = GCHandle.Alloc(scaled, GCHandleType.Pinned);
                cuttingPtrs[i] = cuttingHandles[i].AddrOfPinnedObject();
                cuttingCounts[i] = scaled.Length;
            }

            // Convert width and area to metres: cuttingLineWidth floored at 0.5 mm, minArea floored at 1 mm².
            double cuttingLineWidthM = Math.Max(cuttingLineWidth * docToMetre, 0.0005);
            // Area scales with the square of the length factor. In a millimetre document, minArea
            // 100 becomes 100 × 1e-6 = 1e-4 m², while the default 1e-4 becomes 1e-10 and is raised
            // to the 1e-6 floor.
            double minAreaM = Math.Max(minArea * docToMetre * docToMetre, 1e-6);

            try
            {
                // Exactly one subject polyline is passed, so the subject count argument is the
                // constant 1.
                UnionAndIntersectionWithCuttingLines(
                    subjectPtr, subjectCounts, 1,
                    clipPtrs, clipCounts, clipPolylines.Count,
                    cuttingPtrs, cuttingCounts, cuttingLines.Count,
                    out IntPtr outputPolylines, out IntPtr outputCounts, out int outputPolylineCount,
                    preserveCollinear: false, fillRule: FillRule.NonZero, minArea: minAreaM, cuttingLineWidth: cuttingLineWidthM);

                // A null pointer or zero count means no pieces were produced, and the method
                // returns an empty list.
                if (outputPolylines != IntPtr.Zero && outputPolylineCount > 0)
                {
                    IntPtr[] polylinePtrs = new IntPtr[outputPolylineCount];
                    Marshal.Copy(outputPolylines, polylinePtrs, 0, outputPolylineCount);

                    int[] counts = new int[outputPolylineCount];
                    Marshal.Copy(outputCounts, counts, 0, outputPolylineCount);

                    for (int i = 0; i < outputPolylineCount; i++)
                    {
                        // Pieces reported with zero points produce no polyline.
                        if (counts[i] > 0)
                        {
                            var boundaryPoints = UnmarshalBoundaryPoints(polylinePtrs[i], counts[i], allPaths);
                            Rhino.Geometry.Point3d[] pts = new Rhino.Geometry.Point3d[boundaryPoints.Length];
                            for (int k = 0; k < boundaryPoints.Length; k++)
                                pts[k] = boundaryPoints[k].Point;
                            Rhino.Geometry.Polyline polyline = new Rhino.Geometry.Polyline(pts);
                            // Native output rings are open, so the first point is appended to
                            // close each polyline. A ring that already ends on its start point is
                            // left as is.
                            if (!polyline.IsClosed) polyline.Add(polyline[0]);
                            resultPolylines.Add(polyline);
                        }
                    }

                    // Buffers are released only after every piece has been copied, because the
                    // copy loop reads them all.
                    for (int i = 0; i < outputPolylineCount; i++)
                    {
                        if (polylinePtrs[i] != IntPtr.Zero)
                            Marshal.FreeCoTaskMem(polylinePtrs[i]);
                    }

                    if (outputPolylines != IntPtr.Zero) Marshal.FreeCoTaskMem(outputPolylines);
                    if (outputCounts != IntPtr.Zero) Marshal.FreeCoTaskMem(outputCounts);
                }
            }
            finally
            {
                // Unpinning happens in finally, so an exception in the native call or the
                // unmarshalling still releases every handle.
                subjectHandle.Free();
                foreach (var h in clipHandles) h.Free();
                foreach (var h in cuttingHandles) h.Free();
            }

            return resultPolylines;
        }

        /// <summary>
        /// Converts both polylines to metre-scaled interop arrays and asks the native side how they
        /// relate. Both arrays are sent as they come from the boundary-point conversion.
        /// </summary>
        public static PolygonRelationship GetPolygonRelationship(Rhino.Geometry.Polyline a, Rhino.Geometry.Polyline b)
        {
            var allPaths = Runtime.ShapeData.GetAllFeatureBases().OfType<WelrolorPath>().ToList();
            BoundaryPoint[] aBp = Welrolor.Geometry.GetBoundaryPointsArrayFromPolyline(new Rhino.Geometry.Polyline[] { a })[0];
            BoundaryPoint[] bBp = Welrolor.Geometry.GetBoundaryPointsArrayFromPolyline(new Rhino.Geometry.Polyline[] { b })[0];
            var aInterop = ToBoundaryPointInterop(aBp, allPaths);
            var bInterop = ToBoundaryPointInterop(bBp, allPaths);
            return (PolygonRelationship)GetPolygonRelationship(aInterop, aInterop.Length, bInterop, bInterop.Length);
        }

        // Offsets an open polyline to one side only (dirSign > 0 left, < 0 right): inflates it with round joins
        // and butt ends, then keeps the arc of the outline that lies on the chosen side.
        public static bool OffsetOpenPolylineOneSide(
            Rhino.Geometry.Polyline central,
            double offsetDist,
            int dirSign,
            out Rhino.Geometry.Polyline oneSided)
        {
            // Set first so every early return leaves the out value null.
            oneSided = null;
            // Rejects input that cannot define a side: fewer than two points, a non-positive
            // distance, or no direction.
            if (central == null || central.Count < 2 || offsetDist <= 0 || dirSign == 0)
                return false;

            // With round joins and butt ends, the outline is a closed band of half-width
            // offsetDist around the path. It has one long side on the left and one on the right,
            // joined by flat ends.
            var outline = InflatePolyline(central, offsetDist, JoinType.Round, EndType.Butt);
            // Fewer than 4 points cannot hold two sides and two ends of a band.
            if (outline == null || outline.Count < 4)
                return false;

            var body = new Rhino.Geometry.Polyline(outline);
            // Drops any closing duplicates so the ring has each vertex once. Otherwise the modulo
            // walk in WalkRing would visit the same place twice.
            while (body.Count > 1 && body[0].DistanceTo(body[body.Count - 1]) < 1e-9)
                body.RemoveAt(body.Count - 1);
            if (body.Count < 3)
                return false;

            // The curve form of the central path is used for closest-point, tangent and evaluation
            // queries in the helpers.
            var cc = central.ToPolylineCurve();
            int last = central.Count - 1;
            int sgn = Math.Sign(dirSign);
            // The seeds are the expected corners of the butt ends on the chosen side: each end
            // point pushed sideways by offsetDist. The nearest ring vertices to them mark where
            // the wanted side starts and ends.
            Rhino.Geometry.Point3d entrySeed = central[0] + SideNormalAtXY(cc, central[0], sgn) * offsetDist;
            Rhino.Geometry.Point3d exitSeed = central[last] + SideNormalAtXY(cc, central[last], sgn) * offsetDist;

            int e = NearestVertexIndex(body, entrySeed);
            int x = NearestVertexIndex(body, exitSeed);
            // If both seeds snap to the same vertex, the ring cannot be split into two arcs.
            if (e == x)
                return false;

            // The two walks split the ring at e and x into complementary arcs, one per side of the
            // band. Both include their end vertices.
            var arcCCW = WalkRing(body, e, x);
            var arcCW = WalkRing(body, x, e);
            double fracCCW = SideFraction(arcCCW, cc, sgn);
            double fracCW = SideFraction(arcCW, cc, sgn);
            // Requires that at least half of the vertices with a defined side lie on the chosen
            // side. If neither arc meets this, the outline is rejected rather than returning the
            // wrong side.
            if (Math.Max(fracCCW, fracCW) < 0.5)
                return false;

            List<Rhino.Geometry.Point3d> band;
            // The arc with the larger on-side fraction wins. The clockwise arc runs from x to e,
            // so it is reversed to run from e to x like the other.
            if (fracCCW >= fracCW)
                band = arcCCW;
            else
            {
                arcCW.Reverse();
                band = arcCW;
            }
            // Ensures the band starts at the end nearer the entry seed, so its direction follows
            // the central path from its first point to its last.
            if (band.Count >= 2 && band[0].DistanceTo(entrySeed) > band[band.Count - 1].DistanceTo(entrySeed))
                band.Reverse();

            // The offset is computed in metres and may not keep the input heights. Each band point
            // takes the Z of the central path at its nearest XY location.
            for (int k = 0; k < band.Count; k++)
                band[k] = new Rhino.Geometry.Point3d(band[k].X, band[k].Y, ZAtXY(central, band[k]));

            oneSided = new Rhino.Geometry.Polyline(band);
            return oneSided.Count >= 2;
        }

        /// <summary>
        /// Horizontal unit normal to the central curve at the point nearest to near, rotated 90°
        /// counter-clockwise from the tangent for sgn = 1 and flipped for sgn = -1. It falls back
        /// to the X or Y axis when the tangent or normal has no horizontal length, such as a
        /// vertical segment.
        /// </summary>
        static Rhino.Geometry.Vector3d SideNormalAtXY(Rhino.Geometry.PolylineCurve cc, Rhino.Geometry.Point3d near, int sgn)
        {
            cc.ClosestPoint(near, out double t);
            var tan = cc.TangentAt(t);
            tan.Z = 0;
            if (!tan.Unitize()) tan = Rhino.Geometry.Vector3d.XAxis;
            var n = Rhino.Geometry.Vector3d.CrossProduct(Rhino.Geometry.Vector3d.ZAxis, tan);
            n.Z = 0;
            if (!n.Unitize()) n = Rhino.Geometry.Vector3d.YAxis;
            return n * sgn;
        }

        /// <summary>
        /// Index of the ring vertex closest to p in 3D. Ties keep the lower index, and an empty
        /// ring returns 0.
        /// </summary>
        static int NearestVertexIndex(Rhino.Geometry.Polyline ring, Rhino.Geometry.Point3d p)
        {
            int idx = 0;
            double best = double.MaxValue;
            for (int k = 0; k < ring.Count; k++)
            {
                double d = ring[k].DistanceTo(p);
                if (d < best) { best = d; idx = k; }
            }
            return idx;
        }

        /// <summary>
        /// Walks forward around the ring from from to to, inclusive, wrapping at the end. With 6
        /// vertices, from 4 to 1 gives 4, 5, 0, 1. Both indices must lie in 0..n-1, or the walk
        /// never reaches to.
        /// </summary>
        static List<Rhino.Geometry.Point3d> WalkRing(Rhino.Geometry.Polyline ring, int from, int to)
        {
            int n = ring.Count;
            var list = new List<Rhino.Geometry.Point3d>();
            int i = from;
            while (true)
            {
                list.Add(ring[i]);
                if (i == to) break;
                i = (i + 1) % n;
            }
            return list;
        }

        /// <summary>
        /// Share of arc vertices that lie on side sgn of the central curve. The side is the sign of
        /// the Z component of tangent × (vertex − foot point). Vertices where the tangent has no
        /// horizontal length or the vertex sits on the curve are not counted.
        /// </summary>
        static double SideFraction(List<Rhino.Geometry.Point3d> arc, Rhino.Geometry.PolylineCurve cc, int sgn)
        {
            if (arc == null || arc.Count == 0) return 0;

            int inSide = 0, defined = 0;
            foreach (var v in arc)
            {
                cc.ClosestPoint(v, out double t);
                var tan = cc.TangentAt(t);
                tan.Z = 0;
                if (!tan.Unitize()) continue;

                var foot = cc.PointAt(t);
                var dir = new Rhino.Geometry.Vector3d(v.X - foot.X, v.Y - foot.Y, 0);
                double cross = Rhino.Geometry.Vector3d.CrossProduct(tan, dir).Z;
                if (Math.Abs(cross) < 1e-12) continue;
                defined++;
                // A positive cross product means the vertex is left of the tangent, matching the
                // left normal that SideNormalAtXY gives for sgn = 1.
                if (Math.Sign(cross) == sgn) inSide++;
            }

            // Returns 0 when no vertex had a defined side, so the caller's 0.5 threshold rejects
            // that arc.
            return defined == 0 ? 0 : (double)inSide / defined;
        }

        /// <summary>
        /// Z of the central path at the point nearest to q in plan view. Each segment is projected
        /// in XY, clamped to its ends, and Z is interpolated at the best foot. For a = (0,0,0), b =
        /// (10,0,2) and q = (4,3,z), u = 0.4 and the result is 0.8. With fewer than two points, q.Z
        /// is returned.
        /// </summary>
        static double ZAtXY(Rhino.Geometry.Polyline central, Rhino.Geometry.Point3d q)
        {
            double bestSq = double.MaxValue;
            double bestZ = q.Z;
            for (int k = 0; k < central.Count - 1; k++)
            {
                var a = central[k];
                var b = central[k + 1];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double seg = dx * dx + dy * dy;
                // A segment with no length in XY is treated as its start point, which avoids
                // dividing by zero.
                double u = seg > 1e-18
                    ? ((q.X - a.X) * dx + (q.Y - a.Y) * dy) / seg
                    : 0.0;
                if (u < 0) u = 0;
                else if (u > 1) u = 1;

                double fx = a.X + dx * u;
                double fy = a.Y + dy * u;
                double ex = q.X - fx;
                double ey = q.Y - fy;
                double key = ex * ex + ey * ey;
                // Strict less-than keeps the earlier segment on ties, such as at a shared vertex.
                if (key < bestSq)
                {
                    bestSq = key;
                    bestZ = a.Z + (b.Z - a.Z) * u;
                }
            }
            return bestZ;
        }

        /// <summary>
        /// Convenience overload that returns the first outline as a Polyline in document units, or
        /// null when the offset produced nothing. Its default end type is Polygon, which treats the
        /// input as closed.
        /// </summary>
        public static Rhino.Geometry.Polyline InflatePolyline(
            Rhino.Geometry.Polyline inputPolyline,
            double offset,
            JoinType joinType = JoinType.Round,
            EndType endType = EndType.Polygon)
        {
            // The out array comes straight from UnmarshalBoundaryPoints and is open; the Geometry
            // conversion turns it into a polyline.
            if (!InflatePolyline(inputPolyline, offset, joinType, endType, out BoundaryPoint[] boundaryPoints) || boundaryPoints == null)
                return null;

            var outputPolylines = Geometry.GetPolylineFromBoundaryPointsArray(new BoundaryPoint[][] { boundaryPoints });
            return outputPolylines.Count > 0 ? outputPolylines[0] : null;
        }

        /// <summary>
        /// Offsets a polyline by one constant distance through the native Inflate call. It works on
        /// a copy, so the input is not modified. It returns false and an empty array when the
        /// native side returns nothing.
        /// </summary>
        public static bool InflatePolyline(
            Rhino.Geometry.Polyline inputPolyline,
            double offset,
            JoinType joinType,
            EndType endType,
            out BoundaryPoint[] outputBoundaryPoints)
        {
            outputBoundaryPoints = new BoundaryPoint[0];

            // Make a copy of the polyline
            Rhino.Geometry.Polyline polyline = inputPolyline.Duplicate();

            // If the polyline is closed, remove the last point to avoid duplication
            if (polyline.IsClosed)
            {
                // Closed polylines are sent without their repeated last point. The end type is
                // forced to Polygon, so a closed shape is always offset as a ring whatever the
                // caller asked for.
                polyline.RemoveAt(polyline.Count - 1);
                endType = EndType.Polygon; // Force EndType to Polygon for closed polylines
            }

            // Boundary points are built from the trimmed copy, so point count and order match the
            // native input.
            BoundaryPoint[] boundaryPoints = Welrolor.Geometry.GetBoundaryPointsArrayFromPolyline(new Rhino.Geometry.Polyline[] { polyline })[0];
            // All feature base paths, used to map each point's parent path to an index
            var allPaths = Runtime.ShapeData.GetAllFeatureBases().OfType<WelrolorPath>().ToList();
            BoundaryPointInterop[] interopPoints = ToBoundaryPointInterop(boundaryPoints, allPaths);

            // Clipper2 works in metres
            UI.Units.ConvertUnit(offset, Runtime.DocumentUnit.Unit, UI.Unit.Metres, out double offsetInMeters);

            // The tolerance is derived from the metre offset, so arc smoothness follows offset
            // size rather than document units.
            double arcTol    = ArcToleranceMeters(offsetInMeters);
            // Probe calls only report units, timing and sizes. They do not change any inputs or
            // outputs.
            ClipperProbe.ReportUnits(DocToMetreScale());
            var _pw = ClipperProbe.Start();
            Inflate(interopPoints, interopPoints.Length, offsetInMeters, out IntPtr outPtr, out int outCount, arcTol, joinType, endType);
            ClipperProbe.Report(_pw, "Inflate", interopPoints, outCount, offset, offsetInMeters, arcTol);
            // Native memory is released only after its contents are copied. Nothing is freed when
            // the pointer is null or the count is zero.
            if (outPtr != IntPtr.Zero && outCount > 0)
            {
                outputBoundaryPoints = UnmarshalBoundaryPoints(outPtr, outCount, allPaths);
                FreeBoundaryPoints(outPtr);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Variable-width version of InflatePolyline that takes one offset per polyline point. For
        /// closed input, offsets must have at least as many entries as the trimmed polyline, and
        /// the final check requires an exact match.
        /// </summary>
        public static bool InflatePolylineVariable(
            Rhino.Geometry.Polyline inputPolyline,
            double[] offsets,
            JoinType joinType,
            EndType endType,
            out BoundaryPoint[] outputBoundaryPoints)
        {
            outputBoundaryPoints = new BoundaryPoint[0];

            // Make a copy of the polyline
            Rhino.Geometry.Polyline polyline = inputPolyline.Duplicate();
            
            // If the polyline is closed, remove the last point to avoid duplication
            if (polyline.IsClosed)
            {
                // The closing point is dropped here, which is why the offsets are trimmed to the
                // same length on the next step.
                polyline.RemoveAt(polyline.Count - 1);
                endType = EndType.Polygon; // Force EndType to Polygon for closed polylines
                // The closing point's offset (CalculateOffset gives one per point) goes with it.
                offsets = offsets.Take(polyline.Count).ToArray();
            }

            // Validate that offsets array matches polyline points count
            if (offsets.Length != polyline.Count)
            {
                // Thrown before any conversion or native call, so a length mismatch never reaches
                // the native code.
                throw new ArgumentException($"Offsets array length ({offsets.Length}) must match polyline point count ({polyline.Count})");
            }

            // Convert polyline to boundary points
            BoundaryPoint[] boundaryPoints = Welrolor.Geometry.GetBoundaryPointsArrayFromPolyline(new Rhino.Geometry.Polyline[] { polyline })[0];
            
            // All feature base paths, used to map each point's parent path to an index
            var allPaths = Runtime.ShapeData.GetAllFeatureBases().OfType<WelrolorPath>().ToList();
            BoundaryPointInterop[] interopPoints = ToBoundaryPointInterop(boundaryPoints, allPaths);

            // Clipper2 works in metres; convert all offsets to metres
            double[] offsetsInMeters = new double[offsets.Length];
            // Each offset is converted separately from document units to metres, keeping its index
            // aligned with its point.
            for (int i = 0; i < offsets.Length; i++)
                UI.Units.ConvertUnit(offsets[i], Runtime.DocumentUnit.Unit, UI.Unit.Metres, out offsetsInMeters[i]);

            double maxOffsetM = MaxAbs(offsetsInMeters);
            // One tolerance is used for the whole call, sized from the largest absolute offset.
            // For offsets of 0.2, -0.5 and 0.3 m it is chosen for 0.5 m.
            double arcTol     = ArcToleranceMeters(maxOffsetM);

            ClipperProbe.ReportUnits(DocToMetreScale());
            ClipperProbe.ReportDeltas("InflateVariable", offsets, offsetsInMeters);
            var _pw = ClipperProbe.Start();
            // Each offset stays paired with the point at the same index in interopPoints.
            InflateVariable(interopPoints, interopPoints.Length, offsetsInMeters,
                out IntPtr outPtr, out int outCount, arcTol, joinType, endType);
            ClipperProbe.Report(_pw, "InflateVariable", interopPoints, outCount, MaxAbs(offsets), maxOffsetM, arcTol);

            // Same ownership rule as InflatePolyline: copy first, then free with
            // FreeBoundaryPoints.
            if (outPtr != IntPtr.Zero && outCount > 0)
            {
                outputBoundaryPoints = UnmarshalBoundaryPoints(outPtr, outCount, allPaths);
                FreeBoundaryPoints(outPtr);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Takes boundary points directly, keeping their side, index and parent metadata, and calls
        /// the native variable offset without union. Only in this method, a closing duplicate is
        /// stripped, and only for Polygon end types.
        /// </summary>
        public static bool InflateVariableWithoutUnion(
            BoundaryPoint[] inputBoundaryPoints,
            double[] offsets,
            JoinType joinType,
            EndType endType,
            out BoundaryPoint[] outputBoundaryPoints)
        {
            outputBoundaryPoints = new BoundaryPoint[0];

            // All feature base paths, used to map each point's parent path to an index
            var allPaths = Runtime.ShapeData.GetAllFeatureBases().OfType<WelrolorPath>().ToList();
            BoundaryPointInterop[] interopPoints;
            // The closing point is removed only when the end type is Polygon, there are at least
            // two points, and the first and last points are exactly equal. Other input is sent as
            // given.
            if (endType == EndType.Polygon && inputBoundaryPoints.Length > 1 &&
                inputBoundaryPoints[0].Point.Equals(inputBoundaryPoints[inputBoundaryPoints.Length - 1].Point))
                interopPoints = ToBoundaryPointInterop(inputBoundaryPoints.Take(inputBoundaryPoints.Length - 1).ToArray(), allPaths);
            else
                interopPoints = ToBoundaryPointInterop(inputBoundaryPoints, allPaths);

            // Clipper2 works in metres; convert all offsets to metres
            double[] offsetsInMeters = new double[offsets.Length];
            // Offsets are converted one by one in document units, like InflatePolylineVariable.
            // Their count is not adjusted here when a closing point was stripped.
            for (int i = 0; i < offsets.Length; i++)
                UI.Units.ConvertUnit(offsets[i], Runtime.DocumentUnit.Unit, UI.Unit.Metres, out offsetsInMeters[i]);

            // The widest absolute offset sets the single arc tolerance for the call.
            double maxOffsetM = MaxAbs(offsetsInMeters);
            double arcTol     = ArcToleranceMeters(maxOffsetM);

            ClipperProbe.ReportUnits(DocToMetreScale());
            ClipperProbe.ReportDeltas("InflateVariableWithoutUnion", offsets, offsetsInMeters);
            var _pw = ClipperProbe.Start();
            InflateVariableWithoutUnion(interopPoints, interopPoints.Length, offsetsInMeters,
                out IntPtr outPtr, out int outCount, arcTol, joinType, endType);
            ClipperProbe.Report(_pw, "InflateVariableWithoutUnion", interopPoints, outCount, MaxAbs(offsets), maxOffsetM, arcTol);

            // An empty native result leaves the out array empty and returns false.
            if (outPtr != IntPtr.Zero && outCount > 0)
            {
                outputBoundaryPoints = UnmarshalBoundaryPoints(outPtr, outCount, allPaths);
                FreeBoundaryPoints(outPtr);
                return true;
            }

            return false;
        }

        public static List<Rhino.Geometry.Polyline> Union(
            List<Rhino.Geometry.Polyline> inputPolylines,
            bool preserveCollinear = true,
            FillRule fillRule = FillRule.NonZero)
        {
            // Polylines go through the boundary-point overload and back. This overload's default
            // fill rule is NonZero, and it is passed on explicitly, so it overrides the other
            // overload's Positive default.
            return Welrolor.Geometry.GetPolylineFromBoundaryPointsArray(Union(Welrolor.Geometry.GetBoundaryPointsArrayFromPolyline(inputPolylines), preserveCollinear, fillRule));
        }

        /// <summary>
        /// Unions any number of boundary-point rings in one native call and returns closed rings
        /// with restored parent paths. Empty inputs are passed as a zero pointer with count 0, so
        /// indices stay aligned with the input list.
        /// </summary>
        public static List<BoundaryPoint[]> Union(
            List<BoundaryPoint[]> inputBoundaryPoints,
            bool preserveCollinear = true,
            FillRule fillRule = FillRule.Positive)
        {
            // All feature base paths, used to map each point's parent path to an index
            var allPaths = Runtime.ShapeData.GetAllFeatureBases().OfType<WelrolorPath>().ToList();

            // Three parallel arrays indexed by input ring: native pointer, point count and pin
            // handle.
            int count = inputBoundaryPoints.Count;
            IntPtr[] inputPolylines = new IntPtr[count];
            int[] inputCounts = new int[count];
            GCHandle[] handles = new GCHandle[count];

            // Count total points for logging
            int totalInputPoints = 0;
            // Null entries count as zero points here. The marshalling loop below passes them to
            // ToBoundaryPointInterop unchanged.
            for (int i = 0; i < count; i++)
                totalInputPoints += inputBoundaryPoints[i]?.Length ?? 0;

            try
            {
                // Marshal input — measure C# overhead here
                var _tMarshalIn = ClipperProbe.Start();
                for (int i = 0; i < count; i++)
                {
                    // Each ring is converted to metres and path indices before pinning. The pinned
                    // array must stay alive until after the native call, so it is held through its
                    // handle.
                    BoundaryPointInterop[] interop = ToBoundaryPointInterop(inputBoundaryPoints[i], allPaths);
                    inputCounts[i] = interop.Length;

                    // An empty ring still takes its slot, with a zero pointer and count 0. No
                    // handle is allocated for it.
                    if (interop.Length == 0)
                    {
                        inputPolylines[i] = IntPtr.Zero;
                        continue;
                    }

                    // Pinned copies are released in finally. Handles never allocated for empty
                    // rings are skipped by the IsAllocated check.
                    handles[i] = GCHandle.Alloc(interop, GCHandleType.Pinned);
                    inputPolylines[i] = handles[i].AddrOfPinnedObject();
                }
                ClipperProbe.ReportStage(_tMarshalIn, "Union marshal-in", count, totalInputPoints);

                // Native call — C++ Clipper2 work only
                var _tNative = ClipperProbe.Start();
                // Returns native arrays of polyline pointers and counts.
                // UnmarshalBoundaryPointsArray takes ownership of them and frees them.
                Union(inputPolylines, inputCounts, count, out IntPtr outputPolylines, out IntPtr outputCounts, out int outputPolylineCount, preserveCollinear, fillRule);
                ClipperProbe.ReportStage(_tNative, "Union native", count, totalInputPoints);

                // Unmarshal — measure C# overhead here
                var _tMarshalOut = ClipperProbe.Start();
                // Each returned ring is closed by repeating its first point.
                List<BoundaryPoint[]> result = UnmarshalBoundaryPointsArray(outputPolylines, outputCounts, outputPolylineCount, allPaths);
                ClipperProbe.ReportStage(_tMarshalOut, "Union unmarshal", result.Count, result.Sum(r => r.Length));

                return result;
            }
            finally
            {
                // Runs even when the native call throws, so no array stays pinned after the method
                // ends.
                foreach (var handle in handles)
                    if (handle.IsAllocated) handle.Free();
            }
        }

        /// <summary>
        /// Sends metre-scaled subject rings with metadata and clip rings as bare points to the
        /// native union-and-intersection call. It returns closed rings with parent paths restored.
        /// The minArea parameter is not included in the native call here.
        /// </summary>
        public static List<BoundaryPoint[]> UnionAndIntersection(
            List<BoundaryPoint[]> subjectBoundaryPoints,
            List<BoundaryPoint[]> clipBoundaryPoints,
            bool preserveCollinear = true,
            FillRule fillRule = FillRule.Positive,
            double minArea = 0.01)
        {
            // All feature base paths, used to map each point's parent path to an index
            var allPaths = Runtime.ShapeData.GetAllFeatureBases().OfType<WelrolorPath>().ToList();

            int subjectCount = subjectBoundaryPoints.Count;
            int clipCount = clipBoundaryPoints.Count;

            IntPtr[] subjectPolylines = new IntPtr[subjectCount];
            int[] subjectCounts = new int[subjectCount];
            IntPtr[] clipPolylines = new IntPtr[clipCount];
            int[] clipCounts = new int[clipCount];

            GCHandle[] subjectHandles = new GCHandle[subjectCount];
            GCHandle[] clipHandles = new GCHandle[clipCount];

            // One scale factor is read up front and reused for every clip point.
            double docToMetre = DocToMetreScale();

            // Total inputs for logging
            int totalInputPoints = 0;
            for (int i = 0; i < subjectCount; i++) totalInputPoints += subjectBoundaryPoints[i]?.Length ?? 0;
            for (int i = 0; i < clipCount; i++)    totalInputPoints += clipBoundaryPoints[i]?.Length ?? 0;

            try
            {
                // Marshal input — pure C# side
                var _tMarshalIn = ClipperProbe.Start();
                // Subjects are marshalled like Union: converted to interop structs and pinned,
                // with empty rings passed as a zero pointer and count 0.
                for (int i = 0; i < subjectCount; i++)
                {
                    BoundaryPointInterop[] interop = ToBoundaryPointInterop(subjectBoundaryPoints[i], allPaths);
                    subjectCounts[i] = interop.Length;

                    if (interop.Length == 0)
                    {
                        subjectPolylines[i] = IntPtr.Zero;
                        continue;
                    }

                    subjectHandles[i] = GCHandle.Alloc(interop, GCHandleType.Pinned);
                    subjectPolylines[i] = subjectHandles[i].AddrOfPinnedObject();
                }

                // Clip rings are copied as plain metre-scaled points, without side, original index
                // or parent path.
                for (int i = 0; i < clipCount; i++)
                {
                    BoundaryPoint[] bp = clipBoundaryPoints[i];
                    Rhino.Geometry.Point3d[] scaled = new Rhino.Geometry.Point3d[bp.Length];
                    for (int k = 0; k < bp.Length; k++)
                    {
                        Rhino.Geometry.Point3d p = bp[k].Point;
                        scaled[k] = new Rhino.Geometry.Point3d(p.X * docToMetre, p.Y * docToMetre, p.Z * docToMetre);
                    }

                    clipCounts[i] = scaled.Length;

                    // As with subjects, an empty clip ring keeps its slot with a zero pointer and
                    // no handle.
                    if (scaled.Length == 0)
                    {
                        clipPolylines[i] = IntPtr.Zero;
                        continue;
                    }

                    clipHandles[i] = GCHandle.Alloc(scaled, GCHandleType.Pinned);
                    clipPolylines[i] = clipHandles[i].AddrOfPinnedObject();
                }
                ClipperProbe.ReportStage(_tMarshalIn, "UnionAndIntersection marshal-in", subjectCount + clipCount, totalInputPoints);

                // Native — C++ Clipper2 work only
                var _tNative = ClipperProbe.Start();
                // Subjects and clips go in one native call. The output layout is the same as Union
                // and is read the same way.
                UnionAndIntersection(
                    subjectPolylines, subjectCounts, subjectCount,
                    clipPolylines, clipCounts, clipCount,
                    out IntPtr outputPolylines, out IntPtr outputCounts, out int outputPolylineCount,
                    preserveCollinear, fillRule);
                ClipperProbe.ReportStage(_tNative, "UnionAndIntersection native", subjectCount + clipCount, totalInputPoints);

                // Unmarshal — pure C# side
                var _tMarshalOut = ClipperProbe.Start();
                // The output and count arrays are owned by this helper from here on and freed
                // inside it.
                List<BoundaryPoint[]> result = UnmarshalBoundaryPointsArray(outputPolylines, outputCounts, outputPolylineCount, allPaths);
                ClipperProbe.ReportStage(_tMarshalOut, "UnionAndIntersection unmarshal", result.Count, result.Sum(r => r.Length));

                return result;
            }
            finally
            {
                // Both handle sets are released in finally. IsAllocated skips the unused slots of
                // empty rings.
                foreach (var handle in subjectHandles)
                    if (handle.IsAllocated) handle.Free();
                foreach (var handle in clipHandles)
                    if (handle.IsAllocated) handle.Free();
            }
        }

        /// <summary>
        /// Turns a circular array of ids into index intervals where the id equals target. Each
        /// interval is widened onto a neighbouring 0 entry and merged across the wrap point. For
        /// [0,5,5,0,3,3] and target 5 the result is (0,3): it starts on the 0 before the block and
        /// ends on the 0 after it.
        /// </summary>
        static List<Rhino.Geometry.Interval> ExtractDomains(int[] ids, int target)
        {
            int n = ids.Length;
            var results = new List<Rhino.Geometry.Interval>();

            // -1 means no block is open. Otherwise it holds the start index of the current block.
            int start = -1;

            // 1. Standard scan for internal blocks (finds Start, and End of Internal Blocks)
            for (int i = 0; i < n; i++)
            {
                // Only the first target index of a run opens a block. Later matches just extend
                // it.
                if (ids[i] == target)
                {
                    if (start == -1)
                    {
                        // Start of a block.
                        // LOOK-BACK: If the previous point is 0, start 1 index earlier.
                        // This closes the gap (e.g., [0.0 -> 1.0])
                        start = (i > 0 && ids[i - 1] == 0) ? i - 1 : i;
                    }
                }
                else if (start != -1)
                {
                    // End of a Target block.
                    // LOOK-AHEAD: If current point is 0, end here; otherwise end 1 index earlier.
                    int end = (ids[i] == 0) ? i : i - 1;

                    // A block closed inside the array. With [5,5,3,...] and target 5, index 2 is
                    // not 0, so the block ends at 1, giving (0,1).
                    results.Add(new Rhino.Geometry.Interval(start, end));
                    start = -1;
                }
            }

            // 2. Handle End of Circle (if the last block didn't close via scan)
            // This runs if the loop ended while 'start' was still active
            if (start != -1)
            {
                // A block still open at the end of the array runs to the last index by default.
                int end = n - 1;

                // If index 0 is 0 and the block runs to the end of the array, wrap the end to 0.
                if (n > 0 && ids[0] == 0 && ids[n - 1] == target)
                {
                    // The block continues into the 0 at index 0 across the wrap. For [0,3,5,5] and
                    // target 5 the result is (2,0): a decreasing interval that crosses the end.
                    end = 0;
                }

                // Added even when it wraps. Its T0 can then be greater than T1.
                results.Add(new Rhino.Geometry.Interval(start, end));
            }

            // 3. MERGE: Handle the circle wrap-around properly
            // If we have multiple intervals AND first point is target AND last point is target
            // This means the domain wraps around the circle and should be one continuous interval
            if (results.Count > 1 && ids[0] == target && ids[n - 1] == target)
            {
                // The first interval starts at 0, and the last interval ends at n-1
                // These should be merged into ONE continuous interval
                var firstInterval = results[0];
                // For [5,5,3,0,5,5] and target 5, the scan gives (0,1) and (3,5). They merge into
                // (3,1), a single interval running 3→5→0→1 across the wrap.
                var lastInterval = results[results.Count - 1];

                // Merge: extend the first interval to include the last
                results[0] = new Rhino.Geometry.Interval(lastInterval.T0, firstInterval.T1);

                // Remove the last interval since it's now merged into the first
                results.RemoveAt(results.Count - 1);
            }

            return results;
        }

        /// <summary>
        /// Values are passed to the native calls as ints, so each must equal the code the library
        /// expects for that end style.
        /// </summary>
        public enum EndType : int
        {
            Polygon = 0,
            Butt = 2,
            Round = 4,
        }

        /// <summary>
        /// Passed to the native union calls as an int. The numbering must match the library's
        /// fill-rule codes.
        /// </summary>
        public enum FillRule : int
        {
            EvenOdd = 0,
            NonZero = 1,
            Positive = 2,
            Negative = 3,
        }

        /// <summary>
        /// Only two join styles are exposed. Their integer values go straight to the native offset
        /// calls.
        /// </summary>
        public enum JoinType : int
        {
            Miter = 2,
            Round = 3,
        }
    }
}
