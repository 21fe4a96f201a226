/*
 * Helpers that cut polyline holes into a terrain-like mesh, pick out the faces of a solid mesh
 * that lie inside the site's bounds, move a whole Rhino document nearer the origin when
 * coordinates are too large for single-precision vertices, and build patch surfaces from closed
 * boundary polylines. Hole cutting classifies mesh vertices against the cutters, keeps faces that
 * are not wholly enclosed, and snaps their enclosed vertices onto the nearest cutter edge.
 * Rebasing runs in order: FloatStepAt and NeedsRebase decide whether it is needed, RebaseOffsetFor
 * picks the shift, and RebaseDocument applies it and adds it to a running total kept in the
 * document's string table. Patching simplifies the boundary, heals self-intersections, fits
 * Brep.CreatePatch in shifted local coordinates, and self-trims the result when it looks
 * untrimmed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Linq;
using System.Runtime.InteropServices;
using Command = Rhino.Commands.Command;
using static Rhino.Input.Custom.GetOption;
using static Welrolor.Runtime;
using Point = Rhino.Geometry.Point;

namespace Welrolor
{
    public partial class Geometry
    {
        public static Mesh CutHolesByVertexSnap(Mesh topSurface, List<Polyline> cutters)
        {
            // Null input gives an empty mesh; a mesh without faces is returned as a copy.
            if (topSurface == null || topSurface.Faces.Count == 0)
                return topSurface != null ? topSurface.DuplicateMesh() : new Mesh();

            var activeCutters = new List<Polyline>();
            var cutterBoxes = new List<BoundingBox>();
            var cutterBounds = BoundingBox.Empty;
            if (cutters != null)
                foreach (var cutter in cutters)
                {
                    // A closed polyline needs at least four points (a triangle repeats its start
                    // point), so shorter or open cutters are ignored.
                    if (cutter == null || cutter.Count < 4 || !cutter.IsClosed)
                        continue;
                    var box = cutter.BoundingBox;
                    activeCutters.Add(cutter);
                    cutterBoxes.Add(box);
                    // The union of all cutter boxes gives a cheap first rejection for vertices far
                    // from every cutter.
                    cutterBounds.Union(box);
                }
            if (activeCutters.Count == 0)
                return topSurface.DuplicateMesh();

            var cut = topSurface.DuplicateMesh();
            int coarseVertexCount = cut.Vertices.Count;
            var vertexInsideCutter = new bool[coarseVertexCount];
            // A vertex counts as inside if any cutter encloses it in plan; Z is ignored and the
            // loop stops at the first enclosing cutter.
            for (int i = 0; i < coarseVertexCount; i++)
            {
                var point = cut.Vertices[i];
                if (point.X < cutterBounds.Min.X || point.X > cutterBounds.Max.X ||
                    point.Y < cutterBounds.Min.Y || point.Y > cutterBounds.Max.Y)
                    continue;

                for (int j = 0; j < activeCutters.Count; j++)
                {
                    var bounds = cutterBoxes[j];
                    if (point.X < bounds.Min.X || point.X > bounds.Max.X ||
                        point.Y < bounds.Min.Y || point.Y > bounds.Max.Y)
                        continue;

                    if (IsPointInsidePolylineXY(activeCutters[j], point.X, point.Y))
                    {
                        vertexInsideCutter[i] = true;
                        break;
                    }
                }
            }

            // faceRemoved marks the faces that go into the output: every face with at least one
            // vertex outside all cutters. Faces with every vertex inside some cutter are left out,
            // which opens the holes.
            var faceRemoved = new bool[cut.Faces.Count];
            var boundaryCandidate = new bool[coarseVertexCount];
            int removedFaceCount = 0;
            for (int f = 0; f < cut.Faces.Count; f++)
            {
                var face = cut.Faces[f];
                bool a = vertexInsideCutter[face.A];
                bool b = vertexInsideCutter[face.B];
                bool c = vertexInsideCutter[face.C];
                // For a triangle, d stays false, so a D index is never read.
                bool d = face.IsQuad && vertexInsideCutter[face.D];
                bool allInside = face.IsQuad ? (a && b && c && d) : (a && b && c);
                if (allInside)
                    continue;

                faceRemoved[f] = true;
                removedFaceCount++;
                // Only the enclosed vertices of kept faces are moved later; these lie along the
                // rim of a hole.
                if (a) boundaryCandidate[face.A] = true;
                if (b) boundaryCandidate[face.B] = true;
                if (c) boundaryCandidate[face.C] = true;
                if (d) boundaryCandidate[face.D] = true;
            }

            // Every face was enclosed, so nothing is left of the surface.
            if (removedFaceCount == 0)
                return new Mesh();

            // The sampler reads the unmodified input surface, so snapped vertices take heights
            // from the original terrain and not from the mesh being edited.
            var heightSampler = new MeshHeightSampler(topSurface);

            for (int i = 0; i < coarseVertexCount; i++)
            {
                if (!boundaryCandidate[i])
                    continue;

                var point = cut.Vertices[i];
                // Snaps to the nearest segment across all cutters, not only the cutter that
                // encloses the vertex.
                if (!TryClosestPointOnRingsXY(activeCutters, point.X, point.Y, out var snappedX, out var snappedY))
                    continue;

                double z = point.Z;
                // When no height can be sampled at the snapped point, the vertex keeps its old Z.
                if (heightSampler.IsValid && heightSampler.TryHeightAt(snappedX, snappedY, out var sampledZ))
                    z = sampledZ;

                cut.Vertices.SetVertex(i, snappedX, snappedY, z);
            }

            // The kept faces are copied into a fresh mesh. Vertices are numbered in the order kept
            // faces first use them, so vertices used only by dropped faces are not carried over.
            var output = new Mesh();
            var oldToNew = new int[coarseVertexCount];
            for (int i = 0; i < coarseVertexCount; i++)
                oldToNew[i] = -1;
            int nextVertex = 0;

            for (int f = 0; f < cut.Faces.Count; f++)
            {
                if (!faceRemoved[f])
                    continue;

                var face = cut.Faces[f];
                MapVertex(cut, output, oldToNew, face.A, ref nextVertex);
                MapVertex(cut, output, oldToNew, face.B, ref nextVertex);
                MapVertex(cut, output, oldToNew, face.C, ref nextVertex);
                if (face.IsQuad)
                    MapVertex(cut, output, oldToNew, face.D, ref nextVertex);
            }

            for (int f = 0; f < cut.Faces.Count; f++)
            {
                if (!faceRemoved[f])
                    continue;

                var face = cut.Faces[f];
                if (face.IsTriangle)
                    output.Faces.AddFace(oldToNew[face.A], oldToNew[face.B], oldToNew[face.C]);
                else
                    output.Faces.AddFace(oldToNew[face.A], oldToNew[face.B], oldToNew[face.C], oldToNew[face.D]);
            }

            // Snapping can pull two corners of a face onto the same point, so collapsed faces are
            // culled before unused vertices are removed.
            output.Faces.CullDegenerateFaces();
            output.Vertices.CullUnused();
            output.Compact();
            output.Normals.ComputeNormals();

            return output;
        }

        /// <summary>
        /// Finds the plan-view closest point over every segment of every ring by comparing squared
        /// distances. Example: for segment (0,0)-(10,0) and point (3,4), t = 30/100 = 0.3, giving
        /// (3,0) at d2 = 16. Returns false only when no ring has a segment, and then the out values
        /// equal the input point.
        /// </summary>
        private static bool TryClosestPointOnRingsXY(List<Polyline> rings, double x, double y, out double cx, out double cy)
        {
            cx = x;
            cy = y;
            double best = double.MaxValue;
            bool hasBest = false;
            for (int r = 0; r < rings.Count; r++)
            {
                var pl = rings[r];
                for (int i = 0; i < pl.Count - 1; i++)
                {
                    double ax = pl[i].X, ay = pl[i].Y;
                    double dx = pl[i + 1].X - ax;
                    double dy = pl[i + 1].Y - ay;
                    double len2 = dx * dx + dy * dy;
                    double px, py;
                    // A zero-length segment has no direction, so its start point is used as the
                    // candidate.
                    if (len2 < 1e-18)
                    {
                        px = ax;
                        py = ay;
                    }
                    else
                    {
                        double t = ((x - ax) * dx + (y - ay) * dy) / len2;
                        // Clamping t to 0..1 keeps the projection on the segment and not on its
                        // infinite line.
                        if (t < 0.0) t = 0.0; else if (t > 1.0) t = 1.0;
                        px = ax + t * dx;
                        py = ay + t * dy;
                    }
                    double ex = px - x, ey = py - y;
                    double d2 = ex * ex + ey * ey;
                    if (d2 < best)
                    {
                        best = d2;
                        cx = px;
                        cy = py;
                        hasBest = true;
                    }
                }
            }
            return hasBest;
        }

        /// <summary>
        /// Copies a source vertex into target once and records its new index. Indices that are out
        /// of range or already mapped are ignored, and next advances only when a vertex is added.
        /// </summary>
        private static void MapVertex(Mesh source, Mesh target, int[] map, int oldIndex, ref int next)
        {
            if (oldIndex < 0 || oldIndex >= map.Length || map[oldIndex] >= 0)
                return;
            var p = source.Vertices[oldIndex];
            target.Vertices.Add(p.X, p.Y, p.Z);
            map[oldIndex] = next++;
        }

        /// <summary>
        /// Linear search for the first vertex within 0.01 units of the point (squared distance
        /// below 0.0001), compared in single precision. Returns -1 if none is found.
        /// </summary>
        private static int FindVertexIndex(Mesh mesh, Point3d point)
        {
            var pointF = new Point3f((float)point.X, (float)point.Y, (float)point.Z);
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                if (mesh.Vertices[i].DistanceToSquared(pointF) < 0.0001) return i;
            }
            return -1;
        }

        /// <summary>
        /// The site box is the union of every feature boundary polyline, the first terrain's first
        /// naked-edge boundary and its first topography mesh. Faces of the solid are kept only when
        /// all their vertices fall inside that box.
        /// </summary>
        public static Mesh ExtractTopSurface(Mesh solidMesh)
        {
            if (solidMesh == null || solidMesh.Faces.Count == 0)
                return new Mesh();

            var topMesh = new Mesh();

            BoundingBox bounds = BoundingBox.Empty;
            foreach (var pl in Runtime.ShapeData.GetAllFeatureBases().Select(x => x.Boundary?.BoundaryPolyline).Where(p => p != null))
                bounds.Union(pl.BoundingBox);
            if (Runtime.ShapeData.Terrain[0] is Terrain terrain)
            {
                if (terrain.NakedEdgesBoundary != null && terrain.NakedEdgesBoundary.Count > 0
                    && terrain.NakedEdgesBoundary[0] != null)
                {
                    bounds.Union(terrain.NakedEdgesBoundary[0].BoundingBox);
                }

                var terrainMesh = terrain.GetTopographyMesh(0);
                if (terrainMesh != null)
                    bounds.Union(terrainMesh.GetBoundingBox(false));
            }

            // With no features and no terrain geometry the box stays empty and invalid, so nothing
            // is selected.
            if (!bounds.IsValid)
                return new Mesh();

            // The margin of twenty model tolerances keeps vertices lying exactly on the site edge
            // from being excluded.
            bounds.Inflate(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance * 20.0);
            var candidateVertex = new bool[solidMesh.Vertices.Count];
            for (int i = 0; i < solidMesh.Vertices.Count; i++)
                candidateVertex[i] = bounds.Contains(solidMesh.Vertices[i]);

            var selectedFaces = new List<int>();
            for (int i = 0; i < solidMesh.Faces.Count; i++)
            {
                var face = solidMesh.Faces[i];
                bool keep = candidateVertex[face.A] && candidateVertex[face.B] && candidateVertex[face.C];
                if (face.IsQuad)
                    keep = keep && candidateVertex[face.D];
                if (keep)
                    selectedFaces.Add(i);
            }

            var remap = new int[solidMesh.Vertices.Count];
            for (int i = 0; i < remap.Length; i++)
                remap[i] = -1;

            int nextVertex = 0;
            foreach (var faceIndex in selectedFaces)
            {
                var face = solidMesh.Faces[faceIndex];
                MapVertex(solidMesh, topMesh, remap, face.A, ref nextVertex);
                MapVertex(solidMesh, topMesh, remap, face.B, ref nextVertex);
                MapVertex(solidMesh, topMesh, remap, face.C, ref nextVertex);
                if (face.IsQuad)
                    MapVertex(solidMesh, topMesh, remap, face.D, ref nextVertex);
            }

            foreach (var faceIndex in selectedFaces)
            {
                var face = solidMesh.Faces[faceIndex];
                int a = remap[face.A];
                int b = remap[face.B];
                int c = remap[face.C];
                int d = face.IsQuad ? remap[face.D] : 0;
                // Guards against any index that MapVertex skipped as out of range, so no face
                // refers to a missing vertex.
                if (a < 0 || b < 0 || c < 0 || (face.IsQuad && d < 0))
                    continue;

                if (face.IsTriangle)
                    topMesh.Faces.AddFace(a, b, c);
                else
                    topMesh.Faces.AddFace(a, b, c, d);
            }

            if (topMesh.Vertices.Count > 0 && topMesh.Faces.Count > 0)
            {
                // Merges coincident vertices so that faces copied from the solid share vertices
                // where they meet.
                topMesh.Vertices.CombineIdentical(true, true);
                topMesh.Normals.ComputeNormals();
                topMesh.Compact();
            }

            return topMesh;
        }

        /// <summary>
        /// Shifts each BoundaryPoint in place. Null arrays and null entries are skipped.
        /// </summary>
        internal static void TranslateBoundaryPoints(
            IEnumerable<BoundaryPoint[]> arrays, Vector3d delta)
        {
            if (arrays == null) return;
            foreach (var arr in arrays)
            {
                if (arr == null) continue;
                for (int i = 0; i < arr.Length; i++)
                {
                    if (arr[i] != null)
                        arr[i].Point += delta;
                }
            }
        }

        /// <summary>
        /// Unions the points of every non-null entry across all sets. When there are no points the
        /// box stays empty and invalid.
        /// </summary>
        internal static BoundingBox BoundaryPointsBox(
            params IEnumerable<BoundaryPoint[]>[] sets)
        {
            var box = BoundingBox.Empty;
            if (sets == null) return box;
            foreach (var set in sets)
            {
                if (set == null) continue;
                foreach (var arr in set)
                {
                    if (arr == null) continue;
                    foreach (var bp in arr)
                        if (bp != null)
                            box.Union(bp.Point);
                }
            }
            return box;
        }

        /// <summary>
        /// Multiplies the largest absolute coordinate by single-precision machine epsilon (2^-23)
        /// to estimate the gap between adjacent float values at that distance from the origin.
        /// Example: a coordinate of 500000 gives about 0.06. An invalid box gives 0.
        /// </summary>
        public static double FloatStepAt(BoundingBox box)
        {
            if (!box.IsValid)
                return 0.0;
            double maxCoord = Math.Max(
                Math.Max(Math.Abs(box.Min.X), Math.Abs(box.Max.X)),
                Math.Max(Math.Abs(box.Min.Y), Math.Abs(box.Max.Y)));
            maxCoord = Math.Max(maxCoord,
                Math.Max(Math.Abs(box.Min.Z), Math.Abs(box.Max.Z)));
            return maxCoord * 1.1920928955078125e-07;
        }

        public static bool NeedsRebase(BoundingBox box, out double floatStep)
        {
            floatStep = FloatStepAt(box);
            // Falls back to TessellationSagMetres when there is no active document or its
            // tolerance is not positive.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? TessellationSagMetres;
            if (tol <= 0) tol = TessellationSagMetres;
            // Example: with tolerance 0.01, coordinates near 500000 give a step of about 0.06,
            // which exceeds 0.04, so a rebase is needed.
            return floatStep > tol * 4.0;
        }

        /// <summary>
        /// Rounds the box centre in X and Y to whole units and leaves Z at zero, so elevations are
        /// unchanged. Example: centre (512345.6, 6789012.4, 80) gives (512346, 6789012, 0).
        /// </summary>
        public static Vector3d RebaseOffsetFor(BoundingBox box)
        {
            if (!box.IsValid)
                return Vector3d.Zero;
            var c = box.Center;
            return new Vector3d(Math.Round(c.X), Math.Round(c.Y), 0.0);
        }

        /// <summary>
        /// Moves every live object by minus the offset inside one undo record and returns how many
        /// transforms failed. When the object with trackedId is moved, trackedId is updated to the
        /// id the transform returns.
        /// </summary>
        public static int RebaseDocument(
            RhinoDoc doc, Vector3d offset, ref Guid trackedId)
        {
            if (doc == null || offset.IsZero)
                return 0;

            var xform = Transform.Translation(-offset);
            int failed = 0;
            uint undo = doc.BeginUndoRecord("Welrolor: move site to origin");
            try
            {
                // Ids are copied to a list first because Transform with deleteOriginal set
                // replaces objects, which would change the table while it is being enumerated.
                var ids = doc.Objects
                    .Where(o => o != null && !o.IsDeleted)
                    .Select(o => o.Id)
                    .ToList();
                foreach (var id in ids)
                {
                    var result = doc.Objects.Transform(id, xform, true);
                    if (result == Guid.Empty)
                        failed++;
                    else if (id == trackedId)
                        trackedId = result;
                }

                var anchor = doc.EarthAnchorPoint;
                // Only a geolocated anchor (non-zero latitude or longitude) has its model base
                // point shifted by the same offset, so the site keeps its earth location after the
                // move.
                if (anchor != null
                    && (anchor.EarthBasepointLatitude != 0.0
                        || anchor.EarthBasepointLongitude != 0.0))
                {
                    anchor.ModelBasePoint = anchor.ModelBasePoint - offset;
                    doc.EarthAnchorPoint = anchor;
                }

                // The stored offset is cumulative: each rebase adds to the total already recorded.
                WriteRebaseOffset(doc, ReadRebaseOffset(doc) + offset);
            }
            finally
            {
                // Closing the record in finally keeps the undo record balanced even if a transform
                // throws.
                doc.EndUndoRecord(undo);
            }

            doc.Views.Redraw();
            return failed;
        }

        /// <summary>
        /// Parses the stored "x,y,z" with invariant culture. A null document, a missing or empty
        /// value, a value without exactly three parts, or any unparsable part gives Vector3d.Zero.
        /// </summary>
        public static Vector3d ReadRebaseOffset(RhinoDoc doc)
        {
            string s = doc?.Strings.GetValue(RebaseKey);
            if (string.IsNullOrEmpty(s))
                return Vector3d.Zero;
            var parts = s.Split(',');
            if (parts.Length != 3)
                return Vector3d.Zero;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var style = System.Globalization.NumberStyles.Float;
            if (double.TryParse(parts[0], style, inv, out double x)
                && double.TryParse(parts[1], style, inv, out double y)
                && double.TryParse(parts[2], style, inv, out double z))
                return new Vector3d(x, y, z);
            return Vector3d.Zero;
        }

        private static void WriteRebaseOffset(RhinoDoc doc, Vector3d offset)
        {
            // The round-trip "R" format lets ReadRebaseOffset recover the exact doubles. Invariant
            // culture keeps decimal commas from clashing with the comma separator, as in
            // "512346,6789012,0".
            doc?.Strings.SetString(RebaseKey,
                string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0:R},{1:R},{2:R}", offset.X, offset.Y, offset.Z));
        }

        /// <summary>
        /// Compares every pair of non-adjacent segments, roughly n²/2 tests. It reports only proper
        /// crossings in plan, where each segment's ends lie strictly on opposite sides of the
        /// other. Touching or collinear overlaps give a zero cross product and are not counted.
        /// </summary>
        public static bool PolylineSelfIntersectsXY(Polyline polyline)
        {
            if (polyline == null || polyline.Count < 4)
                return false;

            int segs = polyline.Count - 1;
            // Coordinates are taken relative to the first point, which keeps the cross products
            // small and precise at large world coordinates.
            double ox = polyline[0].X, oy = polyline[0].Y;
            for (int i = 0; i < segs - 1; i++)
            {
                double ax = polyline[i].X - ox, ay = polyline[i].Y - oy;
                double bx = polyline[i + 1].X - ox, by = polyline[i + 1].Y - oy;
                double a0 = Math.Min(ax, bx), a1 = Math.Max(ax, bx);
                double b0 = Math.Min(ay, by), b1 = Math.Max(ay, by);

                for (int j = i + 2; j < segs; j++)
                {
                    // The first and last segments share the closing vertex, so that pair is
                    // skipped like other neighbours.
                    if (i == 0 && j == segs - 1)
                        continue;

                    double cx = polyline[j].X - ox, cy = polyline[j].Y - oy;
                    double dx = polyline[j + 1].X - ox, dy = polyline[j + 1].Y - oy;
                    // A quick rejection when the two segments' plan bounding boxes do not overlap.
                    if (Math.Max(cx, dx) < a0 || Math.Min(cx, dx) > a1) continue;
                    if (Math.Max(cy, dy) < b0 || Math.Min(cy, dy) > b1) continue;

                    double d1 = CrossSign(cx, cy, dx, dy, ax, ay);
                    double d2 = CrossSign(cx, cy, dx, dy, bx, by);
                    double d3 = CrossSign(ax, ay, bx, by, cx, cy);
                    double d4 = CrossSign(ax, ay, bx, by, dx, dy);
                    if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0))
                        && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The Z component of (q−p)×(r−p): positive when r lies left of the direction p→q, negative
        /// when right, zero when collinear.
        /// </summary>
        private static double CrossSign(double px, double py, double qx, double qy, double rx, double ry) =>
            (qx - px) * (ry - py) - (qy - py) * (rx - px);

        /// <summary>
        /// Returns null for an open boundary or one with fewer than four points, and the same
        /// instance when it does not cross itself. Otherwise it tries a non-zero-fill union and
        /// keeps the closed piece with the largest area.
        /// </summary>
        public static Polyline PrepareBoundaryForPatch(Polyline boundary, string context)
        {
            if (boundary == null || !boundary.IsClosed || boundary.Count < 4)
                return null;
            if (!PolylineSelfIntersectsXY(boundary))
                return boundary;

            try
            {
                var unionPieces = ClipperHelpers.Union(
                    new List<Polyline> { boundary }, true, ClipperHelpers.FillRule.NonZero);
                Polyline healed = null;
                double best = 0.0;
                if (unionPieces != null)
                    foreach (var piece in unionPieces)
                    {
                        if (piece == null || !piece.IsClosed || piece.Count < 4)
                            continue;
                        double area = GetPolygonArea(piece);
                        if (area > best)
                        {
                            best = area;
                            healed = piece;
                        }
                    }
                if (healed != null)
                {
                    RhinoApp.WriteLine(
                        "Welrolor: " + context + " boundary self-intersected - healed before patching.");
                    return healed;
                }
            }
            catch
            {
            }

            RhinoApp.WriteLine(
                "Welrolor: " + context + " boundary self-intersects and could not be healed - skipped.");
            return null;
        }

        /// <summary>
        /// The minimum spacing is span count × 8 clamped to 200..1500, and the boundary length is
        /// divided by it. Example: 50 spans give 400, so a length of 12000 gives 30, which is
        /// returned in place of a request of 3. A non-positive length returns the request
        /// unchanged.
        /// </summary>
        private static double AdaptivePatchSpacing(double requestedSpacing, double totalCurveLength, int spanCount)
        {
            const double absoluteMinSpacing = 200.0;
            const double maxAutoSpacing = 1500.0;
            if (totalCurveLength <= 0.0) return requestedSpacing;
            double minSpacing = Math.Max(absoluteMinSpacing, Math.Min(maxAutoSpacing, spanCount * 8.0));
            double autoSpacing = totalCurveLength / minSpacing;
            return Math.Max(requestedSpacing, autoSpacing);
        }

        public static Brep CreateSimplePatch(Polyline closedPolyline, List<Point3d> controlPoints = null)
        {
            if (closedPolyline == null || !closedPolyline.IsClosed)
                return null;

            try
            {
                var simplePl = closedPolyline.Duplicate();
                // Segments shorter than the larger of 0.0525 m (in document units) and a quarter
                // of the preset minimum edge are merged before healing.
                UI.Units.ConvertUnit(0.0525, UI.Unit.Meters, Runtime.DocumentUnit.Unit, out double mapArtifactTolerance);
                simplePl.ReduceSegments(Math.Max(mapArtifactTolerance, Runtime.Presets._polylineMinEdge / 4));
                simplePl = PrepareBoundaryForPatch(simplePl, "patch");
                if (simplePl == null)
                    return null;
                // The trim curve is copied before the origin shift, so it stays in world
                // coordinates to match the patch after ToWorld.
                var trimCurve = simplePl.Duplicate();

                var shift = OriginShift.For(simplePl.BoundingBox);
                shift.ToLocal(simplePl);

                var bbox = simplePl.BoundingBox;
                var dims = bbox.Max - bbox.Min;
                double maxDim = Math.Max(dims.X, dims.Y);

                int fidelity = Math.Max(1, (int)Runtime.ShapeData.Fidelity.CurrentValue);
                double cellSize = ShapeUIHelpers.ConvertMeterToDocumentUnit(Runtime.Presets._patchBaseCellSize) / fidelity;
                // The span count is the larger plan extent divided by a cell size that shrinks as
                // fidelity rises.
                int resolution = (int)Math.Ceiling(maxDim / cellSize);

                // The cap is 12 × fidelity clamped to 24..150, and spans are then kept within
                // 4..cap. Example: fidelity 4 gives a cap of 48, so 1000 units with 10-unit cells
                // (100 spans) become 48.
                int maxRes = Math.Max(24, Math.Min(150, 12 * fidelity));
                resolution = Math.Max(4, Math.Min(resolution, maxRes));

                var curves = new List<GeometryBase> { simplePl.ToNurbsCurve() };
                if (controlPoints != null && controlPoints.Count > 0)
                {
                    const int constraintBudgetCap = 500;
                    int fullData = resolution * resolution * 2;
                    int denseBudget = Math.Max(constraintBudgetCap, fullData);
                    // A ceiling division picks a stride so the points used stay near the budget.
                    // Example: 48 spans give a budget of 4608, so 10000 points use step 3, which
                    // keeps 3334 points.
                    int step = Math.Max(1, (denseBudget + controlPoints.Count - 1) / denseBudget);
                    for (int i = 0; i < controlPoints.Count; i += step)
                        curves.Add(new Point(shift.ToLocal(controlPoints[i])));
                    PerfProbe.Count("    patch constraints (of supplied)", (controlPoints.Count + step - 1) / step);
                }

                double minEdgeLength = AdaptivePatchSpacing(3.0, simplePl.Length, resolution);
                UI.Units.ConvertUnit(TessellationSagMetres, UI.Unit.Meters, Runtime.DocumentUnit.Unit, out double toDocUnit);
                double tolerance = Math.Max(toDocUnit, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? toDocUnit);
                // All four fixEdges flags are false, so CreatePatch may move every edge; trimming
                // is requested in the call below.
                var trim = new[] { false, false, false, false };

                var patch = Brep.CreatePatch(
                    curves, null, resolution, resolution,
                    true, false, minEdgeLength, 10.0, 0.0, trim, tolerance);

                shift.ToWorld(patch);

                if (patch == null || !patch.IsValid)
                {
                    patch?.Dispose();
                    return null;
                }

                // The patch is self-trimmed against the boundary when the fit left it untrimmed.
                return TrimPatchToBoundary(patch, trimCurve, "patch");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Welrolor: CreateSimplePatch failed - " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Trim a freshly-patched brep to a closed boundary polyline when the
        /// result shows no sign of having been trimmed - either it has exactly
        /// four 2D curves, all of degree 1, or its area clearly exceeds the
        /// input boundary's polygon area. Of several resulting lobes the
        /// largest is kept.
        /// </summary>
        private static Brep TrimPatchToBoundary(Brep patch, Polyline boundary, string label)
        {
            if (patch == null || boundary == null || !boundary.IsClosed)
                return patch;

            // The 5% margin tolerates fitting error. Example: a boundary area of 1000 flags
            // patches larger than 1050.
            bool allCurves2DLinear = patch.Curves2D.Count == 4
                && patch.Curves2D.All(c => c.Degree == 1);
            double patchArea = AreaMassProperties.Compute(patch)?.Area ?? 0.0;
            double boundaryArea = GetPolygonArea(boundary);
            bool looksUntrimmed = boundaryArea > 0.0 && patchArea > boundaryArea * 1.05;
            if (!allCurves2DLinear && !looksUntrimmed)
                return patch;

            if (TrimDebug)
                RhinoApp.WriteLine($"Welrolor {label}: patch untrimmed (area {patchArea:F1} vs boundary {boundaryArea:F1}) - self-trimming.");
            var lobes = TrimSurfaceByCurves(
                patch,
                new List<Curve> { boundary.ToNurbsCurve() },
                keepInsidePiece: true);
            // When trimming yields nothing, the untrimmed patch is kept rather than losing the
            // surface.
            if (lobes == null || lobes.Count == 0)
            {
                RhinoApp.WriteLine("Welrolor " + label + ": self-trim produced nothing - keeping untrimmed surface.");
                return patch;
            }

            // The input patch is disposed only after trimming has produced replacements.
            patch.Dispose();
            if (lobes.Count == 1) return lobes[0];

            Brep largest = null;
            double largestArea = -1.0;
            foreach (var lobe in lobes)
            {
                double area = AreaMassProperties.Compute(lobe)?.Area ?? 0.0;
                // Strict comparison keeps the first lobe on ties. Every other lobe is disposed, so
                // the caller owns only the returned Brep.
                if (area > largestArea)
                {
                    largestArea = area;
                    largest = lobe;
                }
            }
            foreach (var lobe in lobes)
            {
                if (!ReferenceEquals(lobe, largest))
                    lobe.Dispose();
            }
            if (TrimDebug)
                RhinoApp.WriteLine(
                    $"Welrolor {label}: self-trim gave {lobes.Count} lobes - kept largest ({largestArea:F1}).");
            return largest;
        }

        /// <summary>
        /// Returns the absolute enclosed area, or 0 when area properties cannot be computed for the
        /// curve.
        /// </summary>
        public static double GetPolygonArea(Polyline polyline)
        {
            var mp = AreaMassProperties.Compute(new PolylineCurve(polyline));
            return mp != null ? Math.Abs(mp.Area) : 0.0;
        }

        /// <summary>
        /// Writes diagnostics to the command line and adds each non-null curve to the document as a
        /// magenta object named DBG_curve_ plus its index. It needs an active document, because its
        /// tolerance is read unconditionally. Missing area values print as -1.
        /// </summary>
        public static void DumpTrimDebug(
            Brep patch, List<Curve> curves, Brep originalBrep)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            double tol = doc.ModelAbsoluteTolerance;

            RhinoApp.WriteLine("===== WELROLOR TRIM DEBUG =====");

            if (originalBrep != null)
            {
                RhinoApp.WriteLine("originalBrep: faces={0} edges={1} solid={2}",
                    originalBrep.Faces.Count,
                    originalBrep.Edges.Count,
                    originalBrep.IsSolid);

                foreach (var face in originalBrep.Faces)
                    foreach (var loop in face.Loops)
                        RhinoApp.WriteLine("  face[{0}] loop[{1}] type={2}",
                            face.FaceIndex, loop.LoopIndex, loop.LoopType);
            }

            if (patch != null)
            {
                var mp = AreaMassProperties.Compute(patch);
                RhinoApp.WriteLine("patch: valid={0} area={1:F3}",
                    patch.IsValid, mp?.Area ?? -1);
            }

            RhinoApp.WriteLine("trim curves after JoinCurves: {0}", curves?.Count ?? 0);

            for (int i = 0; curves != null && i < curves.Count; i++)
            {
                var c = curves[i];
                if (c == null) { RhinoApp.WriteLine("  [{0}] NULL", i); continue; }

                bool planar = c.TryGetPlane(out Plane pl, tol);
                var mp = c.IsClosed ? AreaMassProperties.Compute(c) : null;

                RhinoApp.WriteLine(
                    $"  [{i}] closed={c.IsClosed} planar={planar} len={c.GetLength():F3} area={(mp?.Area ?? -1):F3}");

                doc.Objects.AddCurve(c, new ObjectAttributes
                {
                    Name = "DBG_curve_" + i,
                    ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject,
                    ObjectColor = Color.Magenta
                });
            }

            RhinoApp.WriteLine("============================");
        }

        /// <summary>
        /// Does nothing unless TrimDebug is set. It adds the curve as a red object whose name
        /// carries the reason.
        /// </summary>
        private static void AddFailedCurve(RhinoDoc doc, Curve curve, string reason)
        {
            if (!TrimDebug)
                return;

            if (doc == null || curve == null)
                return;

            var attrs = new ObjectAttributes
            {
                Name = "TrimFailed_" + reason,
                ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject,
                ObjectColor = Color.Red
            };

            doc.Objects.AddCurve(curve, attrs);
        }

        /// <summary>
        /// Splits one face by the cutters and explodes the result only when the split added faces.
        /// Null means the cutters did not divide the face.
        /// </summary>
        private static Brep[] TrySplit(
            Brep surfaceBrep, BrepFace face, List<Curve> cutters, double tol)
        {
            Brep split = face.Split(cutters, tol);
            return split != null && split.Faces.Count > surfaceBrep.Faces.Count
                ? ExplodeFaces(split)
                : null;
        }

    }
}
