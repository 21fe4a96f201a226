using Grasshopper.Kernel.Geometry;
using Grasshopper.Kernel.Geometry.Delaunay;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welrolor
{
    public partial class Geometry
    {
        /// <summary>
        /// Returns the 2-D (XY) distance from the point (x, y) to the nearest
        /// segment of <paramref name="poly"/>'s closed ring.
        /// Only the X and Y coordinates of each segment are considered; Z is ignored.
        /// <para>Mathematical basis:<br/>
        /// For segment P₀=(x₀,y₀), P₁=(x₁,y₁):<br/>
        /// dx=x₁−x₀, dy=y₁−y₀<br/>
        /// t = ((x−x₀)·dx + (y−y₀)·dy) / (dx²+dy²)  (clamped to [0,1])<br/>
        /// Closest point: Pc = (x₀+t·dx, y₀+t·dy), XY-distance = ‖(x,y)−Pc‖.<br/>
        /// Degenerate (dx²+dy² &lt; 1e-12): treated as a single point, t=0.
        /// </para>
        /// </summary>
        private static double DistanceToPolylineXY(Polyline poly, double x, double y)
        {
            double minDist = double.MaxValue;

            for (int i = 0; i < poly.Count - 1; i++)
            {
                double x0 = poly[i].X, y0 = poly[i].Y;
                double x1 = poly[i + 1].X, y1 = poly[i + 1].Y;

                // Segments run between consecutive vertices only, so the ring counts as closed
                // only if the last vertex repeats the first; an open polyline has no closing
                // segment. Fewer than two points leaves minDist at MaxValue.
                double dx = x1 - x0;
                double dy = y1 - y0;
                double lenSq = dx * dx + dy * dy;

                // A zero-length segment would divide by zero; t = 0 measures to its start point
                // instead.
                double t = lenSq <= 1e-12
                    ? 0.0
                    : ((x - x0) * dx + (y - y0) * dy) / lenSq;

                // Clamping keeps the foot of the perpendicular on the segment. Example: with
                // P₀=(0,0), P₁=(10,0) and the query point (15,3), t = 1.5 is clamped to 1 and the
                // distance is √(25+9) ≈ 5.83.
                if (t < 0.0) t = 0.0;
                else if (t > 1.0) t = 1.0;

                double ex = x0 + t * dx - x;
                double ey = y0 + t * dy - y;
                // Squared distances are compared here, and the single square root is taken once at
                // the end.
                double dist = ex * ex + ey * ey;

                if (dist < minDist) minDist = dist;
            }

            return System.Math.Sqrt(minDist);
        }


        public static Mesh BrepToMesh(Brep brep)
        {
            Mesh mesh = new Mesh();
            MeshingParameters mp = new MeshingParameters(1, 1);
            double max;
            // One fifth of the fidelity value is taken as metres and converted to a maximum edge
            // length; fidelity 5 gives 1 m.
            UI.Units.ConvertUnit(Runtime.ShapeData.Fidelity.CurrentValue / 5.0, UI.Unit.Meter, Runtime.DocumentUnit.Unit, out max);
            mp.MaximumEdgeLength = max;
            mp.GridAspectRatio = 0;
            Mesh[] meshArray = Mesh.CreateFromBrep(brep, mp) ?? new Mesh[0];

            foreach (Mesh m in meshArray)
            {
                // Quads are split so the combined mesh contains only triangles.
                if (m.Faces.QuadCount > 0)
                    m.Faces.ConvertQuadsToTriangles();
                mesh.Append(m);
            }

            mesh.Normals.ComputeNormals();
            mesh.UnifyNormals();
            return mesh;
        }
        public static List<Polyline> GetPolylineFromBoundaryPointsArray(IEnumerable<BoundaryPoint[]> boundaryPoints)
        {
            return boundaryPoints.Select(bpArray => new Polyline(bpArray.Select(bp => bp.Point).ToArray())).ToList();
        }
        public static List<BoundaryPoint[]> GetBoundaryPointsArrayFromPolyline(IEnumerable<Polyline> polylines)
        {
            var boundaryPointsArrays = new List<BoundaryPoint[]>();
            foreach (var polyline in polylines)
            {
                var bpArray = new BoundaryPoint[polyline.Count];
                for (int i = 0; i < polyline.Count; i++)
                {
                    // Every point is tagged Position.End, with its index within its own polyline.
                    bpArray[i] = new BoundaryPoint(polyline[i], Position.End, i);
                }
                boundaryPointsArrays.Add(bpArray);
            }
            return boundaryPointsArrays;
        }
        public static BoundingBox GetBoundingBoxUnion(List<Brep> brepList)
        {
            if ((brepList is not null) && (brepList.Count > 0))
            {
                if (brepList[0] is null)
                    return new BoundingBox();

                // The first box is the accurate one, while later ones use the estimated box. Index
                // 0 is unioned again, which has no effect. A null entry anywhere returns an empty
                // box.
                BoundingBox boundingBox = brepList[0].GetBoundingBox(true);
                for (int i = 0; i < brepList.Count; i++)
                {
                    if (brepList[i] is null)
                        return new BoundingBox();

                    BoundingBox currentBB = brepList[i].GetBoundingBox(false);
                    boundingBox.Union(currentBB);
                }
                return boundingBox;
            }
            return new BoundingBox();
        }

        /// <summary>
        /// Tessellates a Curve into a Polyline using absolute world-space unit values,
        /// converting the metre constants to the current document unit.
        ///
        /// Output type is Polyline (plain geometry).
        /// Caller wraps with new PolylineCurve(result) when a Curve object is required.
        /// </summary>
        public static Polyline ToPolyline(Curve curve)
        {
            if (curve is null) return null;

            // The angle tolerance is ten times the document's model angle tolerance.
            double angleTolerance = RhinoDoc.ActiveDoc.ModelAngleToleranceRadians * 10.0;

            // Convert world-unit constants to current document unit.
            double tolerance; UI.Units.ConvertUnit(TessellationSagMetres, UI.Unit.Meter, Runtime.DocumentUnit.Unit, out tolerance);
            double minEdge; UI.Units.ConvertUnit(TessellationMinEdgeMetres, UI.Unit.Meter, Runtime.DocumentUnit.Unit, out minEdge);
            // Segments are capped at 1 m, converted to document units.
            double maxEdge; UI.Units.ConvertUnit(1.0, UI.Unit.Meter, Runtime.DocumentUnit.Unit, out maxEdge);

            var rc = curve.ToPolyline(tolerance, angleTolerance, minEdge, maxEdge);
            if (rc is null) return null;

            Polyline poly = rc.ToPolyline();
            if (ClipperProbe.Enabled && poly is not null)
                RhinoApp.WriteLine($"[Clipper] ToPolyline  pts={poly.Count}  len={poly.Length:G6} doc  " +
                    $"tol={tolerance:G6}  minEdge={minEdge:G6}  maxEdge={maxEdge:G6}  " +
                    $"_polylineMinEdge={Runtime.Presets._polylineMinEdge:G6}");
            return poly;
        }
        public static Point3d[][] RecalculateGrevilleMatrix(Curve sc)
        {
            var segments = sc.DuplicateSegments();
            Point3d[][] mtrxInt = new Point3d[segments.Length][];
            for (int i = 0; i < segments.Length; i++)
            {
                var ctrlPts = segments[i].ToNurbsCurve().GrevillePoints(false).ToList();
                mtrxInt[i] = ctrlPts.ToArray();
            }

            if (sc.IsClosed)
            {
                var first = mtrxInt.First().First();
                var last = mtrxInt.Last().Last();
                // For a closed curve, the first point is appended to the last segment when it is
                // more than 0.0001 away. This keeps the ring closed.
                if (first.DistanceTo(last) > 0.0001)
                {
                    var lastArray = mtrxInt.Last().ToList();
                    lastArray.Add(mtrxInt.First().First());
                    mtrxInt[mtrxInt.Length - 1] = lastArray.ToArray();
                }
            }

            return mtrxInt;
        }
        public static Plane GetOrientedPlane(Vector3d normal, Point3d point)
        {
            // The normal is reversed before the frame is built. For normals parallel to Z, Y is
            // used as the helper axis, because the cross product with a parallel vector is zero.
            normal.Reverse();
            var axis = Vector3d.ZAxis;
            if (normal.IsParallelTo(axis) != 0)
                axis = Vector3d.YAxis;

            Vector3d axisX = Vector3d.CrossProduct(normal, axis);
            axisX.Unitize();
            axis = Vector3d.CrossProduct(axisX, normal);
            axis.Unitize();

            return new Plane(point, axisX, axis);
        }
        public static SubD CreateSubDFromMesh(Polyline boundaryLine, Mesh mesh)
        {

            // 1. تنظیم سرعت خلق مش‌های Quad
            QuadRemeshParameters remeshParams = new QuadRemeshParameters();

            // استفاده از محیط محلی برای طول خط
            double lineLength = boundaryLine.Length;

            // --- محاسبه تعداد مش بر اساس Fidelity ---
            double fidelity = Runtime.ShapeData.Fidelity.CurrentValue; // 1 to 10
            double minEdgeInMeter = 0.01;  // حداقل طول لبه مش به متر
            double maxEdgeInMeter = 1.0;  // حداکثر طول لبه مش به متر

            // نرمال‌سازی فیدلیتی به [0,1]
            double t = (fidelity - 1.0) / 9.0;

            // مقیاس بین min و max به صورت ژئومتریک
            double targetEdgeLength = maxEdgeInMeter * System.Math.Pow(minEdgeInMeter / maxEdgeInMeter, t);
            UI.Units.ConvertUnit(targetEdgeLength, UI.Unit.Meter, Runtime.DocumentUnit.Unit, out targetEdgeLength);

            // تعداد مش تقریبی
            int approxQuadCount = (int)System.Math.Ceiling(lineLength / targetEdgeLength);

            // حداقل تضمین مش
            approxQuadCount = System.Math.Max(10, approxQuadCount); // حداقل 10 مش

            // --- اعمال به پارامترهای Remesh ---
            remeshParams.TargetQuadCount = approxQuadCount;
            remeshParams.AdaptiveQuadCount = true;
            remeshParams.AdaptiveSize = 50;

            // برای ساختن SubD در نهایت با لبه‌های تیز
            remeshParams.DetectHardEdges = true;

            // 2. اجرای Quad Remesh
            Mesh seedMesh = mesh.QuadRemesh(remeshParams);

            // When remeshing fails, the original mesh seeds the SubD.
            if (seedMesh == null)
                seedMesh = mesh;

            // 4. ایجاد SubD
            SubDCreationOptions options = new SubDCreationOptions();
            options.InterpolateMeshVertices = false;
            options.ConvexCornerTest = SubDCreationOptions.ConvexCornerOption.AtMeshCorner;
            options.MaximumConvexCornerEdgeCount = 2;
            options.MaximumConvexCornerAngleRadians = RhinoMath.ToRadians(120);

            return Rhino.Geometry.SubD.CreateFromMesh(seedMesh, options);
        }
        public static Brep ConvertSubDToNurbs(SubD subD)
        {
            if (subD == null)
                return null;

            // Convert SubD to a polysurface (NURBS representation)
            SubDToBrepOptions conversionOptions = SubDToBrepOptions.Default;
            Brep brep = subD.ToBrep(conversionOptions);

            // Validate the result
            if (brep == null || brep.Faces.Count == 0)
                return null;


            return brep;
        }

        public static void DeepCleanMesh(ref Mesh mesh)
        {
            mesh.Faces.CullDegenerateFaces();
            mesh.Vertices.CombineIdentical(true, true);
            mesh.Vertices.CullUnused();
            // A weld angle of π merges the normals at every shared vertex regardless of crease
            // angle.
            mesh.Weld(System.Math.PI);
            mesh.FillHoles();
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            mesh.UnifyNormals();
            mesh.RebuildNormals();

        }

        public static bool TryRebuildMeshWithDelaunay(Mesh mesh, out Mesh resultMesh)
        {
            resultMesh = null;

            if (mesh == null || mesh.Faces.Count == 0)
                return false;
            // --- 1. Clean Input Mesh ---

            Mesh meshDupli = mesh.DuplicateMesh();
            meshDupli.Vertices.CombineIdentical(true, true);
            meshDupli.Vertices.CullUnused();
            meshDupli.Faces.CullDegenerateFaces();
            meshDupli.Compact();

            // --- 3. Find Outer Boundary ---
            Polyline[] edges = meshDupli.GetNakedEdges();
            // A single naked loop means the mesh already has one outer border, so it is returned
            // without retriangulation.
            if (edges != null && edges.Length == 1)
            {
                meshDupli.Normals.ComputeNormals();
                resultMesh = meshDupli;
                return true;
            }

            // No naked edges means a closed mesh; it is returned as cleaned, and success depends
            // only on its validity.
            if (edges == null || edges.Length == 0)
            {
                resultMesh = meshDupli;
                return meshDupli.IsValid;
            }


            mesh = meshDupli;

            // The naked edges are unioned and the first resulting loop is taken as the outer
            // boundary.
            var polyBoundary = ClipperHelpers.Union(Geometry.GetBoundaryPointsArrayFromPolyline(edges), true, ClipperHelpers.FillRule.NonZero);
            Polyline boundary = Geometry.GetPolylineFromBoundaryPointsArray(polyBoundary)[0]; // union will take care

            // --- 4. Generate Delaunay Mesh ---
            resultMesh = DelaunayFromPoints(mesh, boundary);

            // --- 5. Final Cleanup ---
            Geometry.DeepCleanMesh(ref resultMesh);
            return resultMesh.IsValid;
        }

        public static bool TryRebuildMeshWithDelaunay(IEnumerable<Point3d> pts, Polyline OuterEdge, out Mesh resultMesh)
        {
            resultMesh = DelaunayFromPoints(pts, OuterEdge);
            return resultMesh.IsValid;
        }

        public static Mesh DelaunayFromPoints(IEnumerable<Point3d> pts, Polyline boundary)
        {
            Mesh mesh = new Mesh();

            // 1. Collect interior vertex points
            var pointList = pts.ToList();

            // 2. Generate boundary buffer points using inflate polyline
            Polyline boundaryPoly = ClipperHelpers.InflatePolyline(
                boundary,
                ShapeUIHelpers.ConvertMeterToDocumentUnit(0.5),
                ClipperHelpers.JoinType.Round,
                ClipperHelpers.EndType.Polygon
            );

            var boundaryIndices = new HashSet<int>();
            int baseCount = pointList.Count;

            // 3. Append boundary buffer points (after interior points)
            if (boundaryPoly != null)
            {
                for (int i = 0; i < boundaryPoly.Count; i++)
                {
                    // remember the index of outer boundary points
                    boundaryIndices.Add(baseCount + i);
                    // Buffer points come after all interior points, so any index ≥ baseCount marks
                    // a buffer vertex.
                    pointList.Add(boundaryPoly[i]);
                }
            }

            // 4. Translate points before Delaunay to avoid float precision errors
            double tx = 0, ty = 0;
            if (pointList.Count > 0)
            {
                // The middle list element supplies the shift. Rounding it to whole units keeps the
                // offset exact, and the small coordinates reduce precision loss in the solver.
                var p = pointList[pointList.Count / 2];
                tx = System.Math.Round(p.X);
                ty = System.Math.Round(p.Y);
            }

            Node2List nodeList = new Node2List();
            foreach (var p in pointList)
            {
                nodeList.Append(new Node2(p.X - tx, p.Y - ty));
            }

            // 5. Generate Delaunay results
            var faces = Solver.Solve_Faces(nodeList, Geometry.TessellationSagMetres);

            // 6. Build mesh
            mesh = new Mesh();
            // Vertices keep their original, unshifted coordinates. Face indices from the solver
            // match pointList order, because the nodes were appended in that same order.
            mesh.Vertices.AddVertices(pointList);

            // 7. Add faces that don't include boundary vertices
            foreach (var face in faces)
            {
                // Triangles touching the inflated buffer ring are dropped. This leaves only the
                // hull of the real points, and the buffer vertices are removed by Compact.
                if (!boundaryIndices.Contains(face.A) &&
                    !boundaryIndices.Contains(face.B) &&
                    !boundaryIndices.Contains(face.C))
                {
                    mesh.Faces.AddFace(face.A, face.B, face.C);
                }
            }

            // 8. Compact mesh
            mesh.Compact();

            return mesh;
        }
        public static Mesh DelaunayFromPoints(Mesh mesh, Polyline boundary)
        {
            var points = new Point3dList();
            for (int i = 0; i < mesh.Vertices.Count; i++)
                points.Add(mesh.Vertices[i]);
            return DelaunayFromPoints(points, boundary);
        }

        public static Mesh TrimMeshToBoundary(Mesh mesh, Rectangle3d clipRect)
        {
            // 1. Define the boundary as a PolylineCurve from the Rectangle3d
            PolylineCurve clipRectCurve = new PolylineCurve(new Polyline(
                                        new Point3d[]
                                        {
                        clipRect.Corner(0), clipRect.Corner(1), clipRect.Corner(2),clipRect.Corner(3), clipRect.Corner(0)
                                        }));

            // 2. Extract the rectangle bounds
            double minX = System.Math.Min(clipRect.Corner(0).X, clipRect.Corner(2).X);
            double maxX = System.Math.Max(clipRect.Corner(0).X, clipRect.Corner(2).X);
            double minY = System.Math.Min(clipRect.Corner(0).Y, clipRect.Corner(2).Y);
            double maxY = System.Math.Max(clipRect.Corner(0).Y, clipRect.Corner(2).Y);

            // 3. Create a new mesh to store the trimmed result
            Mesh trimmedMesh = new Mesh();
            // All vertices are copied so the face indices stay valid. Compact later removes the
            // ones no kept face uses.
            trimmedMesh.Vertices.AddVertices(mesh.Vertices.ToPoint3dArray());

            // 4. Iterate over mesh faces
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                MeshFace face = mesh.Faces[i];

                // Compute face center (only using X and Y)
                Point3f p1 = mesh.Vertices[face.A];
                Point3f p2 = mesh.Vertices[face.B];
                Point3f p3 = mesh.Vertices[face.C];

                Point3d faceCenter;

                if (face.IsQuad)
                {
                    Point3f p4 = mesh.Vertices[face.D];
                    faceCenter = new Point3d(
                        (p1.X + p2.X + p3.X + p4.X) / 4.0,
                        (p1.Y + p2.Y + p3.Y + p4.Y) / 4.0,
                        0
                    );
                }
                else
                {
                    faceCenter = new Point3d(
                        (p1.X + p2.X + p3.X) / 3.0,
                        (p1.Y + p2.Y + p3.Y) / 3.0,
                        0
                    );
                }

                // Check if face center is inside the 2D rectangle (ignore Z)
                if (faceCenter.X >= minX && faceCenter.X <= maxX &&
                    faceCenter.Y >= minY && faceCenter.Y <= maxY)
                {
                    // If inside, add the face to the new mesh
                    trimmedMesh.Faces.AddFace(face);
                }
            }
            trimmedMesh.Compact();
            trimmedMesh.Normals.ComputeNormals();
            return trimmedMesh;
        }

        public static Mesh ConvertObjRefsToMesh(IEnumerable<ObjRef> objs)
        {
            // Use the analysis meshing preset
            var mp = Rhino.Geometry.MeshingParameters.DefaultAnalysisMesh;

            var outMesh = new Mesh();

            foreach (var rhObj in objs)
            {
                Mesh[] meshes = null;

                // 1) Direct mesh
                var m = rhObj.Mesh();
                if (m is not null)
                {
                    meshes = new[] { m };
                }
                else
                {
                    // 2) Brep → mesh pieces
                    var b = rhObj.Brep();
                    if (b is not null)
                    {
                        meshes = Rhino.Geometry.Mesh.CreateFromBrep(b, mp);
                    }
                    else
                    {
                        // 3) Extrusions are converted to a brep first
                        if (rhObj.Geometry() is Extrusion ex)
                        {
                            var b2 = ex.ToBrep();
                            if (b2 is not null)
                                meshes = Rhino.Geometry.Mesh.CreateFromBrep(b2, mp);
                        }
                    }
                }

                if (meshes is not null)
                {
                    foreach (var mm in meshes)
                        outMesh.Append(mm);
                }
                // else: not a mesh-able object (e.g. curve, point, etc.) → skip
            }

            // Post-cleanup
            outMesh.Faces.ConvertQuadsToTriangles();
            outMesh.Normals.ComputeNormals();
            outMesh.Compact();

            return outMesh;
        }

        public static void CleanMesh(ref Mesh mesh)
        {
            // The repairs run only on an invalid mesh; a valid mesh is left untouched.
            if (!mesh.IsValid)
            {
                mesh.UnifyNormals();
                mesh.RebuildNormals();
                mesh.Faces.CullDegenerateFaces();
                mesh.Compact();

                if (mesh.IsValid)
                {
                    mesh.Normals.ComputeNormals();
                }
            }
        }

        public static Mesh CreateExtrudedMeshFromPolyline(Polyline polyline, double totalHeightOverride = 0.0)
        {
            // نسخه برای دستکاری
            var polylineCopy = polyline.Duplicate();
            double minEdge;
            UI.Units.ConvertUnit(0.1, UI.Unit.Meter, Runtime.DocumentUnit.Unit, out minEdge);
            // The reduction tolerance is at least 0.1 m in document units. ReduceSegments is
            // called before the null and count check.
            polylineCopy.ReduceSegments(System.Math.Max(minEdge, Runtime.Presets._polylineMinEdge / 4.0));

            // A zero or negative override falls back to the preset distance.
            double totalHeight = totalHeightOverride > 0.0 ? totalHeightOverride : Runtime.Presets.ExtrusionDistance;

            if (polylineCopy == null || polylineCopy.Count < 3)
                return null;

            // --- تنظیم مختصات ---

            double offset = totalHeight / 2;

            if (!polylineCopy.IsClosed) polylineCopy.Add(polylineCopy[0]);
            PolylineCurve curve = new PolylineCurve(polylineCopy);
            // The profile is lowered by half the height, so the solid is centred on the polyline's
            // Z.
            curve.Translate(new Vector3d(0, 0, -offset));

            // --- قطعی: Extrusion با تبدیل به Brep ---
            Extrusion ext = Extrusion.Create(curve, totalHeight, true);
            if (ext == null) return null;

            // تبدیل قطعی به Brep (مهم برای سازگاری با Rhino 8 و pipeline)
            Brep brep = ext.ToBrep();
            if (brep == null) return null;

            // تبدیل به Mesh با تنظیمات حفظ تمامی جزئیات
            Mesh[] meshes = Mesh.CreateFromBrep(
                brep,
                Rhino.Geometry.MeshingParameters.FastRenderMesh
            );

            if (meshes == null || meshes.Length == 0) return null;

            Mesh finalMesh = new Mesh();
            foreach (Mesh m in meshes)
                finalMesh.Append(m);

            CleanMesh(ref finalMesh);

            return finalMesh;
        }

        public static Mesh ExtrudeMeshDownward(Mesh surfaceMesh)
        {
            if (surfaceMesh == null || surfaceMesh.Vertices.Count == 0 || surfaceMesh.Faces.Count == 0)
                return new Mesh();
            // The final half-height is the larger of half the preset extrusion distance and
            // max(10% of the surface Z span, 1 m). Example: a 50 m span with a preset of 4 m gives
            // a half-height of 5 m.
            var halfHeight = Runtime.Presets.ExtrusionDistance / 2;

            // The half-height is at least 10% of the surface's vertical span and never below 1 m.
            var bboxSurface = surfaceMesh.GetBoundingBox(false);
            double minH; UI.Units.ConvertUnit(1.0, UI.Unit.Meter, Runtime.DocumentUnit.Unit, out minH);
            double zSpan = System.Math.Max((bboxSurface.Max.Z - bboxSurface.Min.Z) * 0.1, minH);
            if (halfHeight < zSpan) halfHeight = zSpan;

            // Shift to a local origin so coordinates stay small at large georeferenced offsets;
            // the result is shifted back right before returning.
            Geometry.OriginShift shift = Geometry.OriginShift.For(surfaceMesh.GetBoundingBox(false));
            Mesh src = shift.Active ? surfaceMesh.DuplicateMesh() : surfaceMesh;
            // Translating a duplicate leaves the caller's mesh untouched. Without a shift the
            // original mesh is appended directly and is never modified.
            if (shift.Active) src.Translate(-shift.Offset);

            Mesh resultMesh = new Mesh();

            // اضافه کردن مش اصلی
            resultMesh.Append(src);

            int originalVertexCount = src.Vertices.Count;
            Point3d[] originalVertices = src.Vertices.ToPoint3dArray();

            // ایجاد رئوس جدید با آفست عمودی به پایین
            for (int i = 0; i < originalVertexCount; i++)
            {
                var orig = originalVertices[i];
                // Bottom vertices are appended in the same order as the top ones, so bottom index
                // = top index + originalVertexCount. The side and cap faces below depend on this
                // offset.
                resultMesh.Vertices.Add(orig.X, orig.Y, orig.Z - halfHeight);
            }

            // استفاده از TopologyEdges برای پیدا کردن لبه‌های باز مرزی
            var edges = src.TopologyEdges;
            var topoVertices = src.TopologyVertices;

            for (int i = 0; i < edges.Count; i++)
            {
                // چک می‌کنیم آیا این یال، یک یال باز مرزی (Naked Edge) است
                // GetConnectedFaces به ازای یک یال، ایندکس فیس‌هایی که به آن متصل هستند را برمی‌گرداند
                int[] connectedFaces = edges.GetConnectedFaces(i);

                // اگر یال متعلق به فقط یک فیس باشد، یعنی یک مرز باز است
                if (connectedFaces != null && connectedFaces.Length == 1)
                {
                    IndexPair topoPair = edges.GetTopologyVertices(i);
                    MeshFace face = src.Faces[connectedFaces[0]];

                    int faceVertexCount = face.IsQuad ? 4 : 3;
                    int foundIV1 = -1;
                    int foundIV2 = -1;

                    // پیدا کردن ایندکس‌های مشخص شده در فیس که دقیقاً روی همین یال هستند
                    for (int j = 0; j < faceVertexCount; j++)
                    {
                        int currentFaceVIdx = face[j];
                        int nextFaceVIdx = face[(j + 1) % faceVertexCount];

                        int tV1 = topoVertices.TopologyVertexIndex(currentFaceVIdx);
                        int tV2 = topoVertices.TopologyVertexIndex(nextFaceVIdx);

                        // Topology vertex indices are compared in both directions because the
                        // edge's I/J order need not follow the face's winding.
                        if ((tV1 == topoPair.I && tV2 == topoPair.J) || (tV1 == topoPair.J && tV2 == topoPair.I))
                        {
                            foundIV1 = currentFaceVIdx;
                            foundIV2 = nextFaceVIdx;
                            break;
                        }
                    }

                    if (foundIV1 >= 0 && foundIV2 >= 0 && foundIV1 != foundIV2)
                    {
                        // ایندکس رئوس مقابل در مش پایینی
                        int offsetV1 = foundIV1 + originalVertexCount;
                        int offsetV2 = foundIV2 + originalVertexCount;

                        // ردیف رئوس در این qd باعث که اضلاع رو به بیرون باشند:
                        // foundIV2 (Top) -> foundIV1 (Top) -> offsetV1 (Bottom) -> offsetV2 (Bottom)
                        resultMesh.Faces.AddFace(foundIV2, foundIV1, offsetV1, offsetV2);
                    }
                }
            }

            // اضافه کردن سقف پایینی (Bottom Cap) فقط با استفاده از داده‌های اصلی فیس‌ها
            for (int i = 0; i < src.Faces.Count; i++)
            {
                MeshFace oldFace = src.Faces[i];
                if (oldFace.IsTriangle)
                {
                    // Swapping B and C (or reversing a quad to A, D, C, B) flips the cap's
                    // winding, so it faces opposite to the top surface.
                    resultMesh.Faces.AddFace(
                        oldFace.A + originalVertexCount,
                        oldFace.C + originalVertexCount,
                        oldFace.B + originalVertexCount
                    );
                }
                else
                {
                    resultMesh.Faces.AddFace(
                        oldFace.A + originalVertexCount,
                        oldFace.D + originalVertexCount,
                        oldFace.C + originalVertexCount,
                        oldFace.B + originalVertexCount
                    );
                }
            }

            Geometry.DeepCleanMesh(ref resultMesh);

            // Restore the original georef placement (local → origin-shifted).
            if (shift.Active) resultMesh.Translate(shift.Offset);
            return resultMesh;
        }

        /// <summary>
        /// Inserts intermediate points along a Polyline so that no segment exceeds
        /// <paramref name="maxSegmentLength"/>.  All original vertices are preserved.
        /// </summary>
        public static Polyline DensifyPolyline(Polyline polyline, double maxSegmentLength)
        {
            var result = new Polyline();

            for (int i = 0; i < polyline.Count - 1; i++)
            {
                Point3d start = polyline[i];
                Point3d end   = polyline[i + 1];
                result.Add(start);

                double segLen = start.DistanceTo(end);
                if (segLen > maxSegmentLength)
                {
                    // numInserted is the number of sub-segments, so numInserted − 1 points are
                    // inserted. Example: a length of 3.5 with a maximum of 1 gives 3 sub-segments
                    // of about 1.17, which can still exceed the limit.
                    int numInserted = (int)(segLen / maxSegmentLength);
                    for (int j = 1; j < numInserted; j++)
                    {
                        double t = (double)j / numInserted;
                        result.Add(new Point3d(
                            start.X + t * (end.X - start.X),
                            start.Y + t * (end.Y - start.Y),
                            start.Z + t * (end.Z - start.Z)));
                    }
                }
            }
            // The last vertex is added separately because the loop adds only the start point of
            // each segment.
            result.Add(polyline[polyline.Count - 1]);
            return result;
        }

        /// <summary>
        /// Projects every vertex of <paramref name="polyline"/> onto <paramref name="mesh"/>
        /// surface downward along Z, returning a new Polyline whose Z values lie on the mesh.
        /// </summary>
        public static Polyline ProjectPolylineToMeshZ(Polyline polyline, Mesh mesh,
            double maxSegmentLength = 1.0, double rayOriginOffset = 10.0)
        {
            if (polyline == null || polyline.Count < 2 || mesh == null)
                return null;

            var dense = DensifyPolyline(polyline, maxSegmentLength);
            var projectedPoints = new System.Collections.Generic.List<Point3d>(dense.Count);

            // Direction: straight down along Z
            var dir = -Vector3d.ZAxis;
            dir.Unitize();

            var meshBBox = mesh.GetBoundingBox(true);
            double meshMaxZ = meshBBox.Max.Z;
            double meshMinZ = meshBBox.Min.Z;

            var heightSampler = new MeshHeightSampler(mesh);

            foreach (var pt in dense)
            {
                // Fast height lookup; falls back to ray casting below.
                if (heightSampler.IsValid && heightSampler.TryHeightAt(pt.X, pt.Y, out double hFast))
                {
                    projectedPoints.Add(new Point3d(pt.X, pt.Y, hFast));
                    continue;
                }

                var origin = new Point3d(pt.X, pt.Y, meshMaxZ + rayOriginOffset);
                var ray = new Ray3d(origin, dir);

                if (mesh.FaceNormals.Count == 0)
                    mesh.FaceNormals.ComputeFaceNormals();

                int[] faceIds;
                double t = Rhino.Geometry.Intersect.Intersection.MeshRay(mesh, ray, out faceIds);

                // A zero or negative t counts as a miss, so the point falls through to the line
                // intersection.
                if (t >= 0 && t > 1e-8)
                {
                    projectedPoints.Add(ray.PointAt(t));
                    continue;
                }

                var end = new Point3d(origin.X, origin.Y, meshMinZ - rayOriginOffset);
                var line = new Line(origin, end);

                var hits = Rhino.Geometry.Intersect.Intersection.MeshLine(
                               mesh, line, out int[] _);

                if (hits != null && hits.Length > 0)
                {
                    var highest = hits
                        .Where(hp => hp.Z < origin.Z + 1.0)
                        .OrderByDescending(hp => hp.Z)
                        .FirstOrDefault();
                    if (highest == default)
                        highest = hits.OrderByDescending(hp => hp.Z).First();
                    projectedPoints.Add(highest);
                }
                else
                {
                    // Where the mesh is missed entirely, the original point and its Z are kept, so
                    // the output has one point per densified vertex.
                    projectedPoints.Add(pt);
                }
            }

            return new Polyline(projectedPoints);
        }
    }
}
