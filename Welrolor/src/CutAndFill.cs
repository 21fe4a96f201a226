using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.Collections;

namespace Welrolor
{
    /// <summary>
    /// Computes a cut / fill split and the net soil movement between two surfaces.
    ///
    /// Height deltas are computed on a common XY grid:
    ///     delta = zResulted - zOriginal
    /// Each cell is classified by the signs of its four corner deltas, and the signed prismoid
    /// volume is accumulated from the corner deltas. Net soil = cut - fill, positive when there
    /// is net surplus soil.
    ///
    /// The result carries one closed shell per polarity (fill and cut), built from a top and a
    /// bottom vertex per footprint node with side walls along the region boundary, plus the
    /// daylight polylines where the two surfaces cross.
    /// </summary>
    public static class CutAndFill
    {
        /// <summary>Safety ceiling on total grid nodes.</summary>
        private const long MaxGridNodes = 4_000_000;

        /// <summary>Per-cell region membership flags.</summary>
        private const byte RegionFill  = 0x01;
        private const byte RegionCut   = 0x02;
        private const byte RegionFlat  = 0x04;
        /// <summary>No corner of the cell has data on both surfaces.</summary>
        private const byte RegionNoDataVoid = 0x08;
        /// <summary>
        /// Some, but not all, of the cell's four corners have data on both surfaces.
        /// </summary>
        private const byte RegionNoDataEdge = 0x10;

        public class Result
        {
            public double CutVolume;
            public double FillVolume;
            public Mesh CutMesh;
            public Mesh FillMesh;
            public double CellSize;
            public double CellSizeX;
            public double CellSizeY;
            public bool IsValid;
            public List<Polyline> DaylightLines;
            public Diagnostics Diag;
            public double NetSoil => CutVolume - FillVolume;
        }

        /// <summary>
        /// Diagnostic counters, to tell a raster defect apart from genuine stepped terrain.
        /// </summary>
        public class Diagnostics
        {
            public int GridX;
            public int GridY;
            public long NodesTotal;

            /// <summary>If large, the sample grid is failing to hit one or both surfaces.</summary>
            public long NodesMissingOriginal;
            public long NodesMissingResult;

            /// <summary>
            /// If large, a surface is not a single-valued height field and the raster is
            /// recording more than one height at a node.
            /// </summary>
            public long NodesOriginalStacked;
            public long NodesResultStacked;

            /// <summary>Raster misses that were patched from their neighbours.</summary>
            public long NodesHealedOriginal;
            public long NodesHealedResult;

            public long CellsFill;
            public long CellsCut;

            /// <summary>Cells whose corner deltas are all within the flat tolerance.</summary>
            public long CellsFlat;

            /// <summary>Cells without any corner that has data on both surfaces.</summary>
            public long CellsNoDataVoid;

            /// <summary>Cells where only some of the corners have data on both surfaces.</summary>
            public long CellsNoDataEdge;
            public long CellsNoData => CellsNoDataVoid + CellsNoDataEdge;

            /// <summary>Footprint of the partially covered cells.</summary>
            public BoundingBox NoDataEdgeFootprint;
            public BoundingBox StackedFootprint;

            public bool FillMeshClosed;
            public bool CutMeshClosed;
            public int FillMeshNakedLoops;
            public int CutMeshNakedLoops;

            /// <summary>
            /// The uncovered and flat cell masks as meshes, so they can be seen rather than only counted.
            /// </summary>
            public Mesh NoDataMesh;
            public Mesh NoDataEdgeMesh;
            public Mesh FlatMesh;

            public string Report()
            {
                var b = new System.Text.StringBuilder();
                b.AppendLine("Cut/Fill diagnostics");
                b.AppendLine($"  grid              : {GridX} x {GridY} nodes ({NodesTotal} total)");
                b.AppendLine($"  no original hit   : {NodesMissingOriginal} (healed {NodesHealedOriginal})");
                b.AppendLine($"  no result hit     : {NodesMissingResult} (healed {NodesHealedResult})");
                b.AppendLine($"  original stacked  : {NodesOriginalStacked}");
                b.AppendLine($"  result stacked    : {NodesResultStacked}");
                b.AppendLine($"  cells fill        : {CellsFill}");
                b.AppendLine($"  cells cut         : {CellsCut}");
                b.AppendLine($"  cells flat        : {CellsFlat}");
                b.AppendLine($"  cells outside     : {CellsNoDataVoid}");
                b.AppendLine($"  cells ragged edge : {CellsNoDataEdge}");
                b.AppendLine($"  fill shell        : closed={FillMeshClosed}, naked loops={FillMeshNakedLoops}");
                b.AppendLine($"  cut shell         : closed={CutMeshClosed}, naked loops={CutMeshNakedLoops}");
                if (NoDataEdgeFootprint.IsValid)
                    b.AppendLine($"  ragged footprint  : {Fmt(NoDataEdgeFootprint)}");
                if (StackedFootprint.IsValid)
                    b.AppendLine($"  stacked footprint : {Fmt(StackedFootprint)}");
                if (CellsNoDataEdge > 0)
                    b.AppendLine("  -> ragged cells survived the heal pass: a genuine gap wider than one cell in an input mesh, or a boundary the grid cannot resolve at this fidelity.");
                if (NodesOriginalStacked > 0 || NodesResultStacked > 0)
                    b.AppendLine("  -> an input is not a single-valued height field; the HIGHEST surface wins, so a solid (wall, kerb) reads as fill of its full height.");
                if (CellsFlat > 0)
                    b.AppendLine("  -> flat cells were suppressed by the flat tolerance; lower it if the hole sits here.");
                return b.ToString();
            }

            private static string Fmt(BoundingBox b)
                => $"({b.Min.X:0.##}, {b.Min.Y:0.##}) - ({b.Max.X:0.##}, {b.Max.Y:0.##})";
        }

        /// <param name="originalTop">Original (top) surface.</param>
        /// <param name="resultTop">Resulted (top) surface.</param>
        /// <param name="cellSize">Target grid pitch in document units.
        /// Non positive is rejected. Footprints too large for the node budget are coarsened.</param>
        /// <param name="flatTolerance">Per-node height deltas with absolute value at or below this
        /// are treated as flat. If a non positive value is given the absolute model tolerance is
        /// used.</param>
        /// <param name="minVisualThickness">Minimum shell thickness in document units for nodes
        /// that carry a non-zero delta. Non positive uses the delta alone.</param>
        /// <param name="diagnostics">When true, count raster problems and attach a
        /// <see cref="Diagnostics"/> to the result. Costs two extra doubles per grid node.</param>
        /// <param name="healGaps">When true, isolated raster misses are filled from their neighbours.</param>
        public static Result Compute(Mesh originalTop, Mesh resultTop, double cellSize,
            double flatTolerance = 0.0, double minVisualThickness = 0.05,
            bool diagnostics = false, bool healGaps = true)
        {
            var res = new Result
                {
                    CellSize = cellSize,
                    CellSizeX = cellSize,
                    CellSizeY = cellSize,
                };

            if (originalTop == null || resultTop == null) return res;
            if (originalTop.Faces.Count == 0 || resultTop.Faces.Count == 0) return res;
            if (cellSize <= 0.0) return res;

            // Fallback tolerance when none is given: the model tolerance, or 1e-6 without an
            // active document, and never below 1e-9.
            double tol = flatTolerance > 0.0
                ? flatTolerance
                : Math.Max(RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-6, 1e-9);

            minVisualThickness = Math.Max(0.0, minVisualThickness);

            // Overlap of the two footprints. No overlap, no cut or fill.
            BoundingBox bbA = originalTop.GetBoundingBox(true);
            BoundingBox bbB = resultTop.GetBoundingBox(true);
            double minX = Math.Max(bbA.Min.X, bbB.Min.X);
            double minY = Math.Max(bbA.Min.Y, bbB.Min.Y);
            double maxX = Math.Min(bbA.Max.X, bbB.Max.X);
            double maxY = Math.Min(bbA.Max.Y, bbB.Max.Y);
            // Footprints that do not overlap, or only touch, give an invalid result with zero
            // volumes.
            if (maxX <= minX || maxY <= minY) return res;

            // Ceiling makes sure the cells cover the whole overlap. The extent is later divided
            // evenly, so the last cell never hangs past maxX or maxY.
            int nx = (int)Math.Ceiling((maxX - minX) / cellSize);
            int ny = (int)Math.Ceiling((maxY - minY) / cellSize);
            if (nx < 1) nx = 1;
            if (ny < 1) ny = 1;

            // If the footprint is too large for the requested pitch, keep the footprint and
            // coarsen the pitch rather than capping the grid.
            long requested = (long)(nx + 1) * (ny + 1);
            if (requested > MaxGridNodes)
            {
                // Scale by the square root of the overshoot so that both axes coarsen evenly and
                // the node count lands near the budget. Example: 16,000,000 requested nodes give a
                // scale of 2, doubling the pitch and roughly quartering the node count.
                double scale = Math.Sqrt((double)requested / 4_000_000.0);
                cellSize *= scale;
                RhinoApp.WriteLine(
                    $"Cut/Fill: fidelity too fine for footprint; coarsened cell size to {cellSize:0.###} doc units.");
                // Counts are recomputed from the coarsened pitch. The ceiling plus the extra node
                // per axis can still leave the total slightly above the budget.
                nx = Math.Max(1, (int)Math.Ceiling((maxX - minX) / cellSize));
                ny = Math.Max(1, (int)Math.Ceiling((maxY - minY) / cellSize));
            }

            // The real pitch per axis is stretched so that exactly nx by ny cells span the
            // overlap. It is therefore at most the requested pitch and can differ between X and Y.
            // Example: a span of 10 at pitch 3 gives 4 cells of 2.5.
            double cellX = (maxX - minX) / nx;
            double cellY = (maxY - minY) / ny;
            res.CellSizeX  = cellX;
            res.CellSizeY  = cellY;
            res.CellSize   = 0.5 * (cellX + cellY);

            int gx = nx + 1;
            int gy = ny + 1;
            int nNodes = gx * gy;
            var oz = NewNaN(nNodes);
            var rz = NewNaN(nNodes);
            double[] oLo = diagnostics ? NewNaN(nNodes) : null;
            double[] rLo = diagnostics ? NewNaN(nNodes) : null;

            // Raster both surfaces onto the common grid, keeping the HIGHEST hit per node.
            Rasterise(originalTop, minX, minY, cellX, cellY, gx, gy, oz, oLo);
            Rasterise(resultTop,   minX, minY, cellX, cellY, gx, gy, rz, rLo);

            var diag = diagnostics ? new Diagnostics { GridX = gx, GridY = gy, NodesTotal = nNodes } : null;

            // A node that lands in the gap between two triangles is hit by none of them, leaving an
            // isolated NaN node inside an otherwise covered patch. Healing only happens where the
            // node had no hit at all.
            if (healGaps)
            {
                // Healing runs on each surface before the deltas and the ok mask are computed. A
                // patched node then counts as measured and feeds both the volumes and the shells.
                long hO = HealGaps(oz, gx, gy);
                long hR = HealGaps(rz, gx, gy);
                if (diag != null) { diag.NodesHealedOriginal = hO; diag.NodesHealedResult = hR; }
            }

            var dz = new double[nNodes];
            var ok = new bool[nNodes];
            double stackedMinX = double.MaxValue, stackedMinY = double.MaxValue;
            double stackedMaxX = double.MinValue, stackedMaxY = double.MinValue;
            bool anyStacked = false;

            for (int i = 0; i < gx; i++)
            {
                double x = minX + i * cellX;
                int row = i * gy;
                for (int j = 0; j < gy; j++)
                {
                    int n = row + j;
                    double a = oz[n];
                    double b = rz[n];
                    bool hasA = !double.IsNaN(a);
                    bool hasB = !double.IsNaN(b);
                    ok[n] = hasA && hasB;
                    // The delta is snapped to zero within the tolerance here, so that the volume,
                    // the cell flags and the shell thickness all see the same cleaned value.
                    dz[n] = ok[n] ? CleanDelta(b - a, tol) : 0.0;

                    if (diag != null)
                    {
                        if (!hasA) diag.NodesMissingOriginal++;
                        if (!hasB) diag.NodesMissingResult++;

                        // Only meaningful where a HIGHEST value exists.
                        bool stacked = false;
                        // Stacking is judged on the raw highest and lowest hits. oLo and rLo are
                        // not healed, so a healed node still has NaN there, the comparison is
                        // false, and it is not counted as stacked.
                        if (hasA && (oz[n] - oLo[n]) > tol) { diag.NodesOriginalStacked++; stacked = true; }
                        if (hasB && (rz[n] - rLo[n]) > tol) { diag.NodesResultStacked++;   stacked = true; }
                        if (stacked)
                        {
                            double y = minY + j * cellY;
                            if (x < stackedMinX) stackedMinX = x;
                            if (y < stackedMinY) stackedMinY = y;
                            if (x > stackedMaxX) stackedMaxX = x;
                            if (y > stackedMaxY) stackedMaxY = y;
                            anyStacked = true;
                        }
                    }
                }
            }

            // Classify each cell by its four corners and accumulate signed prismoid volume
            // (mean of corner deltas, times area).
            int cx = gx - 1;
            int cy = gy - 1;
            // Each of the four corners stands for a quarter of the cell area, so summing the
            // corner deltas times a quarter of the area equals the mean corner delta times the
            // full area.
            double quarterArea = cellX * cellY * 0.25;
            double cut = 0.0;
            double fill = 0.0;
            var cellFlags = new byte[cx * cy];
            double edgeMinX = double.MaxValue, edgeMinY = double.MaxValue;
            double edgeMaxX = double.MinValue, edgeMaxY = double.MinValue;
            bool anyEdge = false;

            for (int i = 0; i < cx; i++)
            {
                int r0 = i * gy;
                int r1 = (i + 1) * gy;
                int cr = i * cy;
                for (int j = 0; j < cy; j++)
                {
                    int n0 = r0 + j;        // (i,j)
                    int n1 = r1 + j;        // (i+1,j)
                    int n2 = r1 + j + 1;    // (i+1,j+1)
                    int n3 = r0 + j + 1;    // (i,j+1)

                    int okCorners = (ok[n0] ? 1 : 0) + (ok[n1] ? 1 : 0)
                                  + (ok[n2] ? 1 : 0) + (ok[n3] ? 1 : 0);
                    // A cell with any corner missing on either surface adds no volume and gets no
                    // shell. Partial edge cells are dropped from the totals completely.
                    if (okCorners < 4)
                    {
                        bool anyHole = okCorners > 0;
                        cellFlags[cr + j] = anyHole ? RegionNoDataEdge : RegionNoDataVoid;
                        if (diag != null)
                        {
                            if (anyHole)
                            {
                                diag.CellsNoDataEdge++;
                                // Measured as the cell's bounds, because that is the extent the
                                // hole occupies.
                                double x0 = minX + i * cellX, y0 = minY + j * cellY;
                                if (x0 < edgeMinX) edgeMinX = x0;
                                if (y0 < edgeMinY) edgeMinY = y0;
                                if (x0 + cellX > edgeMaxX) edgeMaxX = x0 + cellX;
                                if (y0 + cellY > edgeMaxY) edgeMaxY = y0 + cellY;
                                anyEdge = true;
                            }
                            else diag.CellsNoDataVoid++;
                        }
                        continue;
                    }

                    double d0 = dz[n0], d1 = dz[n1], d2 = dz[n2], d3 = dz[n3];

                    // Accumulate the signed prismoid volume over the whole cell (corner means).
                    AddSignedVolume(d0, quarterArea, ref cut, ref fill);
                    AddSignedVolume(d1, quarterArea, ref cut, ref fill);
                    AddSignedVolume(d2, quarterArea, ref cut, ref fill);
                    AddSignedVolume(d3, quarterArea, ref cut, ref fill);

                    bool anyFill = d0 > 0.0 || d1 > 0.0 || d2 > 0.0 || d3 > 0.0;
                    bool anyCut  = d0 < 0.0 || d1 < 0.0 || d2 < 0.0 || d3 < 0.0;
                    byte flags = 0;
                    if (anyFill) flags |= RegionFill;
                    if (anyCut)  flags |= RegionCut;
                    // A cell can carry both the fill and the cut flag, so it appears in both
                    // shells. Flat is only set when neither flag is set.
                    if (flags == 0) flags = RegionFlat;
                    cellFlags[cr + j] = flags;

                    if (diag != null)
                    {
                        if ((flags & RegionFill) != 0) diag.CellsFill++;
                        if ((flags & RegionCut)  != 0) diag.CellsCut++;
                        if (flags == RegionFlat) diag.CellsFlat++;
                    }
                }
            }

            res.CutVolume  = cut;
            res.FillVolume = fill;

            // Regional shells, one mesh per polarity.
            res.FillMesh = BuildRegionMesh(minX, minY, cellX, cellY, gx, gy, oz, dz, cellFlags, RegionFill, minVisualThickness);
            res.CutMesh  = BuildRegionMesh(minX, minY, cellX, cellY, gx, gy, oz, dz, cellFlags, RegionCut,  minVisualThickness);

            // Daylight: where the two surfaces cross.
            res.DaylightLines = ExtractDaylightLines(minX, minY, cellX, cellY, gx, gy, oz, rz, ok);
            res.IsValid = true;

            if (diag != null)
            {
                if (anyEdge)
                    diag.NoDataEdgeFootprint = new BoundingBox(edgeMinX, edgeMinY, 0, edgeMaxX, edgeMaxY, 0);
                if (anyStacked)
                    diag.StackedFootprint = new BoundingBox(stackedMinX, stackedMinY, 0, stackedMaxX, stackedMaxY, 0);

                // The midpoint of the combined Z range is used for nodes that neither surface hit.
                double zMid = 0.5 * (Math.Min(bbA.Min.Z, bbB.Min.Z) + Math.Max(bbA.Max.Z, bbB.Max.Z));
                diag.NoDataMesh     = BuildFlagMesh(minX, minY, cellX, cellY, gx, gy, oz, rz, cellFlags, RegionNoDataVoid, zMid);
                diag.NoDataEdgeMesh = BuildFlagMesh(minX, minY, cellX, cellY, gx, gy, oz, rz, cellFlags, RegionNoDataEdge, zMid);
                diag.FlatMesh       = BuildFlagMesh(minX, minY, cellX, cellY, gx, gy, oz, rz, cellFlags, RegionFlat,       zMid);

                res.Diag = diag;

                if (res.FillMesh != null)
                {
                    diag.FillMeshClosed  = res.FillMesh.IsClosed;
                    var naked = res.FillMesh.GetNakedEdges();
                    diag.FillMeshNakedLoops = naked == null ? 0 : naked.Length;
                }
                if (res.CutMesh != null)
                {
                    diag.CutMeshClosed  = res.CutMesh.IsClosed;
                    var naked = res.CutMesh.GetNakedEdges();
                    diag.CutMeshNakedLoops = naked == null ? 0 : naked.Length;
                }

                RhinoApp.WriteLine(diag.Report());
            }

            return res;
        }

        private static double[] NewNaN(int n)
        {
            var a = new double[n];
            for (int i = 0; i < n; i++) a[i] = double.NaN;
            return a;
        }

        /// <summary>
        /// Fills every NaN node that has at least one measured neighbour with the mean of its
        /// measured 3 x 3 neighbours.
        /// </summary>
        /// <returns>The number of nodes that were patched.</returns>
        private static long HealGaps(double[] z, int gx, int gy)
        {
            // Patches are collected first and written back afterwards. Writing them in place would
            // let a healed node seed its neighbours in the same pass and spread values across wide
            // gaps. This way only one ring is filled per call.
            var idx = new List<int>();
            var val = new List<double>();
            for (int i = 0; i < gx; i++)
            {
                int row = i * gy;
                for (int j = 0; j < gy; j++)
                {
                    int n = row + j;
                    if (!double.IsNaN(z[n])) continue;

                    double sum = 0.0;
                    int cnt = 0;
                    for (int a = -1; a <= 1; a++)
                    {
                        int ii = i + a;
                        if (ii < 0 || ii >= gx) continue;
                        int r2 = ii * gy;
                        for (int b = -1; b <= 1; b++)
                        {
                            int jj = j + b;
                            if (jj < 0 || jj >= gy) continue;
                            double v = z[r2 + jj];
                            if (double.IsNaN(v)) continue;
                            sum += v;
                            cnt++;
                        }
                    }

                    // A node with no measured neighbour stays NaN, so gaps wider than one node
                    // survive and later show up as ragged cells.
                    if (cnt == 0) continue;
                    idx.Add(n);
                    val.Add(sum / cnt);
                }
            }

            for (int k = 0; k < idx.Count; k++)
                z[idx[k]] = val[k];
            return idx.Count;
        }

        /// <summary>
        /// Rasterises a mesh's faces onto the node grid, recording the HIGHEST (and optionally
        /// lowest) height inside each triangle.
        ///
        /// Recording the lowest too lets the caller tell a stacked node, two sheets of geometry
        /// at different heights, from a single valued one.
        ///
        /// Pass null for <paramref name="zLo"/> to record the highest height only.
        /// </summary>
        private static void Rasterise(Mesh mesh, double minX, double minY, double cellX, double cellY,
            int gx, int gy, double[] zHi, double[] zLo)
        {
            int vc = mesh.Vertices.Count;
            var vp = new Point3d[vc];
            for (int i = 0; i < vc; i++) vp[i] = mesh.Vertices.Point3dAt(i);

            var faces = mesh.Faces;
            int fc = faces.Count;
            for (int f = 0; f < fc; f++)
            {
                MeshFace mf = faces[f];
                RasteriseTri(vp[mf.A], vp[mf.B], vp[mf.C], minX, minY, cellX, cellY, gx, gy, zHi, zLo);
                // A quad is split along A to C. Its height inside therefore follows those two
                // triangles, not a bilinear patch.
                if (mf.IsQuad)
                    RasteriseTri(vp[mf.A], vp[mf.C], vp[mf.D], minX, minY, cellX, cellY, gx, gy, zHi, zLo);
            }
        }

        private static void RasteriseTri(Point3d a, Point3d b, Point3d c,
            double minX, double minY, double cellX, double cellY, int gx, int gy,
            double[] zHi, double[] zLo)
        {
            double triMinX = Math.Min(a.X, Math.Min(b.X, c.X));
            double triMaxX = Math.Max(a.X, Math.Max(b.X, c.X));
            double triMinY = Math.Min(a.Y, Math.Min(b.Y, c.Y));
            double triMaxY = Math.Max(a.Y, Math.Max(b.Y, c.Y));

            // Floor on the low side and ceiling on the high side widen the node window to cover
            // the whole triangle footprint. It is then clamped to the grid.
            int i0 = (int)Math.Floor((triMinX - minX) / cellX);
            int i1 = (int)Math.Ceiling((triMaxX - minX) / cellX);
            int j0 = (int)Math.Floor((triMinY - minY) / cellY);
            int j1 = (int)Math.Ceiling((triMaxY - minY) / cellY);
            if (i0 < 0) i0 = 0;
            if (j0 < 0) j0 = 0;
            if (i1 > gx - 1) i1 = gx - 1;
            if (j1 > gy - 1) j1 = gy - 1;
            if (i0 > i1 || j0 > j1) return;

            double x0 = b.X - a.X;
            double y0 = b.Y - a.Y;
            double x1 = c.X - a.X;
            double y1 = c.Y - a.Y;
            double det = x0 * y1 - x1 * y0;
            // Reject near-collinear triangles by relative area; large coordinates need a little headroom.
            double scale = Math.Max(Math.Abs(x0) + Math.Abs(y0), Math.Abs(x1) + Math.Abs(y1));
            if (scale <= 0.0 || Math.Abs(det) <= 1e-12 * scale * scale) return;
            double invDet = 1.0 / det;

            for (int i = i0; i <= i1; i++)
            {
                double px = minX + i * cellX - a.X;
                int row = i * gy;
                for (int j = j0; j <= j1; j++)
                {
                    double py = minY + j * cellY - a.Y;
                    // The barycentric weights allow a slack of 1e-6, so a node lying exactly on a
                    // shared edge is accepted by both triangles instead of falling between them.
                    double w1 = (px * y1 - x1 * py) * invDet;
                    if (w1 < -1e-6) continue;
                    double w2 = (x0 * py - px * y0) * invDet;
                    if (w2 < -1e-6) continue;
                    double w3 = 1.0 - w1 - w2;
                    if (w3 < -1e-6) continue;
                    double z = w3 * a.Z + w1 * b.Z + w2 * c.Z;

                    int n = row + j;
                    double prevHi = zHi[n];
                    // The highest value wins when geometry overlaps. A NaN entry means the node
                    // has not been hit yet.
                    if (double.IsNaN(prevHi) || z > prevHi) zHi[n] = z;
                    if (zLo != null)
                    {
                        double prevLo = zLo[n];
                        if (double.IsNaN(prevLo) || z < prevLo) zLo[n] = z;
                    }
                }
            }
        }

        /// <summary>
        /// A per-node delta that is within the tolerance is treated as exactly zero, so that
        /// tiny residue from rasterising two coincident sheets does not read as cut or fill.
        /// </summary>
        private static double CleanDelta(double d, double tolerance)
        {
            return Math.Abs(d) <= tolerance ? 0.0 : d;
        }

        private static void AddSignedVolume(double d, double quarterArea, ref double cut, ref double fill)
        {
            if (d > 0.0) fill += d * quarterArea;
            else if (d < 0.0) cut += -d * quarterArea;
        }

        /// <summary>
        /// Builds one side of the split as a shell: every footprint node carries a top vertex and
        /// a bottom vertex <see cref="Thickness"/> apart, with side walls where a neighbouring
        /// cell does not belong to the region.
        /// </summary>
        private static Mesh BuildRegionMesh(double minX, double minY, double cellX, double cellY,
            int gx, int gy, double[] oz, double[] dz, byte[] cellFlags, byte want, double minVisualThickness)
        {
            int cx = gx - 1;
            int cy = gy - 1;

            bool any = false;
            for (int k = 0; k < cellFlags.Length; k++)
                if ((cellFlags[k] & want) != 0) { any = true; break; }
            // A null mesh means no cell on this side. Callers and the diagnostics check for null.
            if (!any) return null;

            var mesh = new Mesh();
            mesh.Vertices.UseDoublePrecisionVertices = true;

            // Each footprint node owns a top vertex and a bottom vertex. Where the thickness is
            // zero both maps point at the same vertex.
            int nodeCount = gx * gy;
            var topMap = new int[nodeCount];
            var botMap = new int[nodeCount];
            for (int i = 0; i < nodeCount; i++) { topMap[i] = -1; botMap[i] = -1; }

            for (int i = 0; i < cx; i++)
            {
                int r0 = i * gy;
                int r1 = (i + 1) * gy;
                int cr = i * cy;
                double x0 = minX + i * cellX;
                double x1 = minX + (i + 1) * cellX;
                for (int j = 0; j < cy; j++)
                {
                    if ((cellFlags[cr + j] & want) == 0) continue;

                    double y0 = minY + j * cellY;
                    double y1 = minY + (j + 1) * cellY;

                    int n0 = r0 + j;            // (i,j)
                    int n1 = r1 + j;            // (i+1,j)
                    int n2 = r1 + j + 1;        // (i+1,j+1)
                    int n3 = r0 + j + 1;        // (i,j+1)

                    NodeVertices(mesh, topMap, botMap, n0, x0, y0, oz, dz, want, minVisualThickness, out int t0, out int b0);
                    NodeVertices(mesh, topMap, botMap, n1, x1, y0, oz, dz, want, minVisualThickness, out int t1, out int b1);
                    NodeVertices(mesh, topMap, botMap, n2, x1, y1, oz, dz, want, minVisualThickness, out int t2, out int b2);
                    NodeVertices(mesh, topMap, botMap, n3, x0, y1, oz, dz, want, minVisualThickness, out int t3, out int b3);

                    // Top: one quad per region cell.
                    mesh.Faces.AddFace(t0, t1, t2, t3);
                    // Bottom: the same quad, reversed.
                    mesh.Faces.AddFace(b3, b2, b1, b0);

                    // Sides close the gap between them wherever the neighbour is not in the region.
                    if (!InRegion(cellFlags, cx, cy, i - 1, j, want)) AddWall(mesh, b3, t3, b0, t0);
                    if (!InRegion(cellFlags, cx, cy, i + 1, j, want)) AddWall(mesh, b1, t1, b2, t2);
                    if (!InRegion(cellFlags, cx, cy, i, j - 1, want)) AddWall(mesh, b0, t0, b1, t1);
                    if (!InRegion(cellFlags, cx, cy, i, j + 1, want)) AddWall(mesh, b2, t2, b3, t3);
                }
            }

            if (mesh.Faces.Count == 0) return null;

            mesh.Faces.CullDegenerateFaces();
            mesh.Vertices.CullUnused();
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            // The winding depends on how the walls and caps were laid out. If the closed shell
            // reports negative volume, it is turned so the normals face outward.
            if (mesh.IsClosed && mesh.Volume() < 0.0)
                mesh.Flip(true, true, true);

            return mesh.Faces.Count > 0 ? mesh : null;
        }

        /// <summary>
        /// Thickness of the shell at a footprint node: the size of the node's delta on the wanted
        /// side, raised to <paramref name="minVisualThickness"/> where positive, and zero where the
        /// node does not carry that side's delta.
        /// </summary>
        private static double Thickness(int idx, double[] dz, byte want, double minVisualThickness)
        {
            double d = dz[idx];
            double depth;
            if (want == RegionFill)
            {
                // A node on the other side of zero contributes zero thickness even inside a region
                // cell, so mixed cells taper to the original surface there.
                if (d <= 0.0) return 0.0;
                depth = d;
            }
            else
            {
                if (d >= 0.0) return 0.0;
                depth = -d;
            }
            // The minimum only inflates non-zero depths. A node with zero delta stays collapsed,
            // so the walls still close onto the surface.
            return minVisualThickness > 0.0 && depth < minVisualThickness ? minVisualThickness : depth;
        }

        /// <summary>
        /// Returns the top and bottom vertex indices for a node, creating them on first use.
        /// Fill: the top is raised above the original surface, the bottom sits on it.
        /// Cut: the top sits on the original surface, the bottom is lowered below it.
        /// Zero thickness: top and bottom are the same vertex on the original surface.
        /// </summary>
        private static void NodeVertices(Mesh mesh, int[] topMap, int[] botMap, int idx,
            double x, double y, double[] oz, double[] dz, byte want, double minVis,
            out int top, out int bot)
        {
            double t = Thickness(idx, dz, want, minVis);
            if (t <= 0.0)
            {
                int v = topMap[idx];
                if (v < 0) { v = mesh.Vertices.Add(x, y, oz[idx]); topMap[idx] = v; botMap[idx] = v; }
                top = v; bot = v;
                return;
            }

            int tv = topMap[idx];
            // Both shells are anchored to the original surface, not the result surface. Fill rises
            // from it and cut drops below it, so a raised minimum thickness shifts only the free
            // side.
            if (tv < 0) { tv = mesh.Vertices.Add(x, y, want == RegionFill ? oz[idx] + t : oz[idx]); topMap[idx] = tv; }
            int bv = botMap[idx];
            if (bv < 0) { bv = mesh.Vertices.Add(x, y, want == RegionFill ? oz[idx] : oz[idx] - t); botMap[idx] = bv; }
            top = tv; bot = bv;
        }

        /// <summary>
        /// Closes the gap between two low/high vertex pairs. A collapsed pair gives a single
        /// triangle, two collapsed pairs give nothing.
        /// </summary>
        private static void AddWall(Mesh m, int loA, int hiA, int loB, int hiB)
        {
            bool flatA = loA == hiA;
            bool flatB = loB == hiB;
            if (flatA && flatB) return;
            // A collapsed pair gives a triangle, so that no quad with a repeated vertex is
            // created.
            if (flatA) { m.Faces.AddFace(loA, loB, hiB); return; }
            if (flatB) { m.Faces.AddFace(loA, loB, hiA); return; }
            m.Faces.AddFace(loA, loB, hiB, hiA);
        }

        /// <summary>
        /// Whether the cell is selected by <paramref name="want"/>. Off grid counts as absent, so
        /// every footprint edge also emits its own wall.
        /// </summary>
        private static bool InRegion(byte[] cellFlags, int cx, int cy, int i, int j, byte want)
        {
            if (i < 0 || j < 0 || i >= cx || j >= cy) return false;
            return (cellFlags[i * cy + j] & want) != 0;
        }

        /// <summary>
        /// Traces the zero contour of (result - original) over fully measured cells with
        /// marching squares and chains the segments into polylines.
        /// </summary>
        private static List<Polyline> ExtractDaylightLines(double minX, double minY, double cellX, double cellY,
            int gx, int gy, double[] oz, double[] rz, bool[] ok)
        {
            int cx = gx - 1;
            int cy = gy - 1;
            // Horizontal edges are numbered first, cx per grid row, then vertical edges, gx per
            // column row. A cell's edges map to ids that the neighbouring cell shares.
            int hCount = cx * gy;
            int edgeCount = hCount + gx * cy;
            var edgePt = new int[edgeCount];
            for (int k = 0; k < edgeCount; k++) edgePt[k] = -1;

            var pts = new List<Point3d>();
            var segA = new List<int>();
            var segB = new List<int>();

            for (int i = 0; i < cx; i++)
            {
                int r0 = i * gy;
                int r1 = (i + 1) * gy;
                double x0 = minX + i * cellX;
                double x1 = minX + (i + 1) * cellX;
                for (int j = 0; j < cy; j++)
                {
                    int n0 = r0 + j;            // (i,j)
                    int n1 = r1 + j;            // (i+1,j)
                    int n2 = r1 + j + 1;        // (i+1,j+1)
                    int n3 = r0 + j + 1;        // (i,j+1)
                    if (!(ok[n0] && ok[n1] && ok[n2] && ok[n3])) continue;

                    // The raw, uncleaned deltas are used here. Daylight follows the true sign
                    // change even inside the flat tolerance.
                    double d0 = rz[n0] - oz[n0];
                    double d1 = rz[n1] - oz[n1];
                    double d2 = rz[n2] - oz[n2];
                    double d3 = rz[n3] - oz[n3];
                    // A node with a delta of exactly zero counts as non-positive, so the contour
                    // passes on the positive side of such nodes.
                    int mask = (d0 > 0.0 ? 1 : 0) | (d1 > 0.0 ? 2 : 0) | (d2 > 0.0 ? 4 : 0) | (d3 > 0.0 ? 8 : 0);
                    if (mask == 0 || mask == 15) continue;

                    double y0 = minY + j * cellY;
                    double y1 = minY + (j + 1) * cellY;

                    // Edges: 0 bottom, 1 right, 2 top, 3 left.
                    int E(int which)
                    {
                        switch (which)
                        {
                            case 0:
                                return EdgePoint(j * cx + i, edgePt, pts, x0, y0, d0, oz[n0], x1, y0, d1, oz[n1]);
                            case 1:
                                return EdgePoint(hCount + j * gx + (i + 1), edgePt, pts, x1, y0, d1, oz[n1], x1, y1, d2, oz[n2]);
                            case 2:
                                return EdgePoint((j + 1) * cx + i, edgePt, pts, x1, y1, d2, oz[n2], x0, y1, d3, oz[n3]);
                            default:
                                return EdgePoint(hCount + j * gx + i, edgePt, pts, x0, y1, d3, oz[n3], x0, y0, d0, oz[n0]);
                        }
                    }

                    void Seg(int ea, int eb)
                    {
                        segA.Add(E(ea));
                        segB.Add(E(eb));
                    }

                    // For the saddle cases 5 and 10, the sign of the mean corner delta decides
                    // which diagonal pair is joined. Neighbouring results stay consistent because
                    // each cell decides on its own data.
                    bool centreFill = 0.25 * (d0 + d1 + d2 + d3) > 0.0;
                    switch (mask)
                    {
                        case 1:
                        case 14:
                            Seg(3, 0);
                            break;
                        case 2:
                        case 13:
                            Seg(0, 1);
                            break;
                        case 3:
                        case 12:
                            Seg(3, 1);
                            break;
                        case 4:
                        case 11:
                            Seg(1, 2);
                            break;
                        case 6:
                        case 9:
                            Seg(0, 2);
                            break;
                        case 7:
                        case 8:
                            Seg(3, 2);
                            break;
                        case 5:
                            if (centreFill) { Seg(0, 1); Seg(2, 3); }
                            else { Seg(3, 0); Seg(1, 2); }
                            break;
                        case 10:
                            if (centreFill) { Seg(3, 0); Seg(1, 2); }
                            else { Seg(0, 1); Seg(2, 3); }
                            break;
                    }
                }
            }

            if (segA.Count == 0) return new List<Polyline>();

            var adj = new List<int>[pts.Count];
            for (int k = 0; k < segA.Count; k++)
            {
                int p = segA[k];
                int q = segB[k];
                // A segment whose ends collapsed onto one shared point is skipped, so the
                // adjacency never has self-loops.
                if (p == q) continue;
                if (adj[p] == null) adj[p] = new List<int>(2);
                if (adj[q] == null) adj[q] = new List<int>(2);
                adj[p].Add(q);
                adj[q].Add(p);
            }

            var lines = new List<Polyline>();
            // Open chains first, starting from their ends, then the remaining closed loops.
            for (int k = 0; k < pts.Count; k++)
                if (adj[k] != null && adj[k].Count == 1)
                    AddChain(Walk(k, adj, pts), lines);
            for (int k = 0; k < pts.Count; k++)
                if (adj[k] != null && adj[k].Count > 0)
                    AddChain(Walk(k, adj, pts), lines);
            return lines;
        }

        /// <summary>
        /// The zero crossing on a grid edge, interpolated from the deltas at its ends and shared
        /// between the two cells on either side of the edge.
        /// </summary>
        private static int EdgePoint(int edgeId, int[] edgePt, List<Point3d> pts,
            double xa, double ya, double da, double za, double xb, double yb, double db, double zb)
        {
            int v = edgePt[edgeId];
            if (v >= 0) return v;

            double denom = da - db;
            // Linear interpolation of the zero crossing. Example: deltas +1 and -3 give t = 0.25.
            // The clamp keeps the point on the edge when rounding drifts.
            double t = Math.Abs(denom) < 1e-30 ? 0.5 : da / denom;
            if (t < 0.0) t = 0.0;
            else if (t > 1.0) t = 1.0;

            v = pts.Count;
            // Z follows the original surface along the edge, which at the crossing equals the
            // result surface.
            pts.Add(new Point3d(xa + (xb - xa) * t, ya + (yb - ya) * t, za + (zb - za) * t));
            edgePt[edgeId] = v;
            return v;
        }

        /// <summary>
        /// Follows the adjacency from <paramref name="start"/>, consuming each edge it walks,
        /// until it runs out of edges or returns to the start.
        /// </summary>
        private static Polyline Walk(int start, List<int>[] adj, List<Point3d> pts)
        {
            var pl = new Polyline();
            int cur = start;
            pl.Add(pts[cur]);
            do
            {
                var next = adj[cur];
                if (next == null || next.Count == 0) break;
                int n = next[0];
                // Each step removes the edge in both directions, so later walks never reuse it and
                // closed loops end back at the start.
                next.RemoveAt(0);
                adj[n]?.Remove(cur);
                pl.Add(pts[n]);
                cur = n;
            } while (cur != start);
            return pl;
        }

        private static void AddChain(Polyline pl, List<Polyline> lines)
        {
            if (pl != null && pl.Count > 1) lines.Add(pl);
        }

        private static Mesh BuildFlagMesh(double minX, double minY, double cellX, double cellY,
            int gx, int gy, double[] oz, double[] rz, byte[] cellFlags, byte want, double fallbackZ)
        {
            int cx = gx - 1;
            int cy = gy - 1;

            bool any = false;
            for (int k = 0; k < cellFlags.Length; k++)
                if ((cellFlags[k] & want) != 0) { any = true; break; }
            if (!any) return null;

            var mesh = new Mesh();
            mesh.Vertices.UseDoublePrecisionVertices = true;

            int nodeCount = gx * gy;
            var map = new int[nodeCount];
            for (int i = 0; i < nodeCount; i++) map[i] = -1;

            for (int i = 0; i < cx; i++)
            {
                int r0 = i * gy;
                int r1 = (i + 1) * gy;
                int cr = i * cy;
                double x0 = minX + i * cellX;
                double x1 = minX + (i + 1) * cellX;
                for (int j = 0; j < cy; j++)
                {
                    if ((cellFlags[cr + j] & want) == 0) continue;
                    double y0 = minY + j * cellY;
                    double y1 = minY + (j + 1) * cellY;

                    int n0 = r0 + j;
                    int n1 = r1 + j;
                    int n2 = r1 + j + 1;
                    int n3 = r0 + j + 1;

                    int v0 = FlagVertex(mesh, map, n0, x0, y0, oz, rz, fallbackZ);
                    int v1 = FlagVertex(mesh, map, n1, x1, y0, oz, rz, fallbackZ);
                    int v2 = FlagVertex(mesh, map, n2, x1, y1, oz, rz, fallbackZ);
                    int v3 = FlagVertex(mesh, map, n3, x0, y1, oz, rz, fallbackZ);
                    mesh.Faces.AddFace(v0, v1, v2, v3);
                }
            }

            if (mesh.Faces.Count == 0) return null;
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }

        private static int FlagVertex(Mesh mesh, int[] map, int idx, double x, double y,
            double[] oz, double[] rz, double fallbackZ)
        {
            int v = map[idx];
            if (v >= 0) return v;
            double zz = oz[idx];
            // Where the original surface is missing, the result surface is used, and failing both
            // the midpoint height, so void cells can still be drawn.
            if (double.IsNaN(zz)) zz = rz[idx];
            if (double.IsNaN(zz)) zz = fallbackZ;
            v = mesh.Vertices.Add(x, y, zz);
            map[idx] = v;
            return v;
        }
    }
}
