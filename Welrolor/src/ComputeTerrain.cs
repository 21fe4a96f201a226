using Grasshopper.Kernel;
using Rhino;
using Rhino.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Point2d = Rhino.Geometry.Point2d;
using Unit = UI.Unit;
using Units = UI.Units;

namespace Welrolor
{
    public class ComputeTerrain
    {
        private List<BoundaryPoint[]> _baseBoundaryPointsList;
        private List<BoundaryPoint[]> _cuttingBoundaryPoints;
        internal List<Polyline> CheckCurves;

        /// <summary>True while a slider-drag update is queued on Idle - coalesces
        /// mouse-move events into one recompute per idle tick.</summary>
        private bool _updating;

        /// <summary>Rigid +Z shift of 1 cm, in the document's own unit.</summary>
        public Transform MoveUpSlightly
        {
            get
            {
                UI.Units.ConvertUnit(0.01, Unit.Meters, Runtime.DocumentUnit.Unit, out double oneCM);
                return Transform.Translation(0, 0, oneCM);
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "EmptyConstructor")]
        public ComputeTerrain()
        {
        }

        /// <summary>
        /// Builds the union outlines, the inflated and terrain-clipped cutting outlines and
        /// per-path riblines for a layer, and refreshes the terrain trim. With -1 the active layer
        /// is used and layerIndex is replaced by its index.
        /// </summary>
        public void CreateBaseAndCuttingBoundaryPoints(int layerIndex = -1)
        {
            // Set active terrain layer
            TerrainLayer activeTerrainLayer = null;
            if (layerIndex == -1)
            {
                activeTerrainLayer = Runtime.ShapeData.GetActiveLayer(out layerIndex);
            }
            else
            {
                //For some reason the layercollection is reversed when looping in Compute Terrain. Why? Not sure. Love? Yes.
                activeTerrainLayer = Runtime.ShapeData.LayersCollection[Runtime.ShapeData.LayersCollection.Count - layerIndex - 1] as TerrainLayer;
            }

            // Check if there are any paths in the layer.
            if (activeTerrainLayer == null || activeTerrainLayer.CuttingPolylines == null)
                return;

            WelrolorPath[] activeWelrolorPaths = activeTerrainLayer.FeatureCollection.OfType<WelrolorPath>().Where(x => x.Visible.Active).ToArray();

            //Opening polylines. This is where the magic will happen. Amazing circus music ...
            List<BoundaryPoint[]> baseBoundaryPointsList = new List<BoundaryPoint[]>();

            // Check if the path list is empty
            if (activeWelrolorPaths.Count() == 0)
            {
                // Clear existing unioned polylines and cutting polylines in preparation for the deletion of the boundary path.
                activeTerrainLayer.CuttingPolylines.Clear();
                activeTerrainLayer.UnionPolylines.Clear();

                // Update the 3D view and calculate the TopoMesh.
                if (Runtime.ShapeData.Terrain.Count > 0)
                {
                    // Add trim action with an empty polyline to clear the boundary path.
                    var tempTerrain = (Runtime.ShapeData.Terrain[0] as Terrain);
                    tempTerrain.AddTrimAction(new List<Polyline>(), layerIndex);
                    tempTerrain.TopoMeshWithHole = tempTerrain.CalculateTopoMesh(layerIndex);

                    // Redraw the 3D View
                    tempTerrain.UpdateGLDisplay(activeTerrainLayer);
                    RhinoDoc.ActiveDoc.Views.Redraw();
                }
                // Exit the function
                return;
            }

            //Create base boundary points from the polyline boundaries of each path
            for (var i = 0; i < activeWelrolorPaths.Length; i++)
            {
                WelrolorPath path = activeWelrolorPaths[i];
                if (path.Boundary != null)
                {
                    Polyline boundaryPolyline = path.Boundary.BoundaryPolyline;
                    BoundaryPoint[] boundaryPointsArray = new BoundaryPoint[boundaryPolyline.Count];

                    for (int j = 0; j < boundaryPolyline.Count; j++)
                    {
                        boundaryPointsArray[j] = new BoundaryPoint(boundaryPolyline[j], Position.Mid, j);
                        boundaryPointsArray[j].ParentPath = path;
                    }
                    baseBoundaryPointsList.Add(boundaryPointsArray);
                }
            }

            List<BoundaryPoint[]> endMultiPointsList = null;
            List<BoundaryPoint[]> endMultiPointsListDeflatedSmall = null;
            //Create end boundary points from the naked edges of the topo mesh
            if (Runtime.ShapeData.Terrain.Count > 0)
            {
                var terrain = (Runtime.ShapeData.Terrain[0]) as Terrain;
                if (terrain?.NakedEdgesBoundaryDeflated != null)
                {
                    endMultiPointsList = terrain.NakedEdgesBoundaryDeflated.Select(polyline =>
                                                polyline.ToArray().Select((pt, idx) => new BoundaryPoint(pt, Position.End, idx)).ToArray()).ToList();
                }

                // This checks and reads NakedEdgesBoundaryDeflatedSmall.
                if (terrain?.NakedEdgesBoundaryDeflatedSmall != null)
                {
                    endMultiPointsListDeflatedSmall = terrain.NakedEdgesBoundaryDeflatedSmall.Select(polyline =>
                                                         polyline.ToArray().Select((pt, idx) => new BoundaryPoint(pt, Position.End, idx)).ToArray()).ToList();
                }
            }

            // Precision shift: Clipper runs on int64. Coordinates over ~46 km
            // exceed its usable range (doubles become near-integral and the
            // sweep degenerates - silently wrong results downstream). Shift
            // the whole pipeline into the geometry's local frame first.
            var originShift = Geometry.OriginShift.For(Geometry.BoundaryPointsBox(
                baseBoundaryPointsList,
                endMultiPointsList,
                endMultiPointsListDeflatedSmall));
            if (originShift.Active)
            {
                Geometry.TranslateBoundaryPoints(baseBoundaryPointsList, -originShift.Offset);
                Geometry.TranslateBoundaryPoints(endMultiPointsList, -originShift.Offset);
                Geometry.TranslateBoundaryPoints(endMultiPointsListDeflatedSmall, -originShift.Offset);
            }

            //Create boundary polylines by union + intersection with the mesh hypsometry.
            //The union must precede the intersection: cardinally-placed boundaries (e.g.
            //Landscape's square house paths) don't overlap, so a bare intersection
            //silently discards one of them.
            if (endMultiPointsList != null)
            {
                _baseBoundaryPointsList = ClipperHelpers.UnionAndIntersection(baseBoundaryPointsList,
                                                                              endMultiPointsList,
                                                                              preserveCollinear: false,
                                                                              fillRule: ClipperHelpers.FillRule.NonZero);
            }
            else
            {
                _baseBoundaryPointsList = ClipperHelpers.Union(baseBoundaryPointsList,
                                                               preserveCollinear: false,
                                                               fillRule: ClipperHelpers.FillRule.Positive);
            }

            if (_baseBoundaryPointsList == null || _baseBoundaryPointsList.Count == 0)
            {
                // Early exit still undoes the in-place shift on the caller-visible base points,
                // since they were moved before the union ran.
                if (originShift.Active)
                    Geometry.TranslateBoundaryPoints(baseBoundaryPointsList, originShift.Offset);
                activeTerrainLayer.UnionPolylines = new List<Polyline>();
                return;
            }

            //Create an array of variable offset lists
            var offsets = new List<double>[_baseBoundaryPointsList.Count];

            // When some path has its slope override enabled, the cutting
            // offsets are sourced from the surface slope and depend on the
            // terrain. Prepare that fresh: flush each relevant group's
            // ribline states (so no Active ribline lingers out of the new
            // slope-determined set), wipe the offset so addPts regenerates
            // with the override's break invariant, and pull the terrain
            // topography mesh once for slope sampling.
            Mesh terrainMeshForSlope = null;
            WelrolorPath[] slopeOverridePaths = activeWelrolorPaths
                .Where(p => p.SlopeOverrideEnabled.Active)
                .ToArray();
            if (slopeOverridePaths.Length > 0)
            {
                foreach (var p in slopeOverridePaths)
                {
                    p.RiblineGroup?.ResetRiblineStates();
                    p.CuttingOffset?.ResetVariableOffsetData();
                    p.FillingOffset?.ResetVariableOffsetData();
                }
                if (Runtime.ShapeData.Terrain.Count > 0)
                {
                    terrainMeshForSlope = (Runtime.ShapeData.Terrain[0] as Terrain)
                        ?.GetTopographyMesh(layerIndex);
                }
            }

            //For every boundary a list. IMPORTANT: It goes from 0 to Count - 1, but the base points
            //are stored in React-order, that means from count - 1 to 0 ...
            for (var index = 0; index < _baseBoundaryPointsList.Count; index++)
            {
                offsets[index] = new List<double>();
                var boundaryPoints = _baseBoundaryPointsList[index];

                //Array elements. In React order ...
                for (var i = 0; i < boundaryPoints.Length - 1; i++)
                {
                    // Each instance (including one snapped to a WallLine) knows its own parent path,
                    // and its offset comes from that path's (possibly overridden) offset function.
                    var boundaryPoint = boundaryPoints[i];
                    WelrolorPath parentPath = boundaryPoint.ParentPath;
                    if (parentPath == null)
                    {
                        // A point without a parent path (for example one produced by the clip
                        // against the terrain edge) gets a fixed 0.5 m offset, converted to
                        // document units so the width is the same in any unit system.
                        UI.Units.ConvertUnit(0.5, Unit.Meters, Runtime.DocumentUnit.Unit, out double fallback);
                        offsets[index].Add(fallback);
                        continue;
                    }

                    var parentPolyline = boundaryPoint.GetParentPolyline();
                    double offset;
                    // The slope-derived offset is used only when a terrain mesh was found; without
                    // one the path falls back to its authored cutting offset even with the
                    // override on.
                    if (parentPath.SlopeOverrideEnabled.Active && terrainMeshForSlope != null)
                    {
                        offset = VariableOffset.GetSlopeDerivedOffset(
                            parentPath.CuttingOffset,
                            parentPath.FillingOffset,
                            parentPolyline,
                            boundaryPoint.OriginalIndex,
                            terrainMeshForSlope);
                    }
                    else
                    {
                        offset = parentPath.CuttingOffset.GetOffsetFromOriginalIndex(
                            parentPolyline,
                            boundaryPoint.OriginalIndex);
                    }
                    offsets[index].Add(offset);
                }
            }

            //Inflate the boundary points according to the offsets
            List<BoundaryPoint[]> inflatedBoundaryPointsLists = new List<BoundaryPoint[]>();
            PerfProbe.Run("  Clipper inflate + union", () =>
            {
                for (var index = 0; index < _baseBoundaryPointsList.Count; index++)
                {
                    // Each boundary is inflated on its own with its own offsets list, so
                    // offsets[index] must stay aligned with _baseBoundaryPointsList[index]; a
                    // boundary whose inflation fails is dropped rather than kept uninflated.
                    if (ClipperHelpers.InflateVariableWithoutUnion(_baseBoundaryPointsList[index].ToArray(),
                                                                   offsets[index].ToArray(),
                                                                   ClipperHelpers.JoinType.Round,
                                                                   ClipperHelpers.EndType.Polygon,
                                                                   out BoundaryPoint[] inflatedBoundaryPoints))
                    {
                        inflatedBoundaryPointsLists.Add(inflatedBoundaryPoints);
                    }
                }
            });

            //WALLS are considered as IntersectionCurves, but not as CuttingCurves
            if (endMultiPointsList == null)
            {
                //...if there are no naked-edge boundaries, we do not perform the intersection
                _cuttingBoundaryPoints = ClipperHelpers.Union(inflatedBoundaryPointsLists,
                                                               preserveCollinear: false,
                                                               fillRule: ClipperHelpers.FillRule.Positive);
            }
            else
            {
                // The inflated outlines are clipped to the smaller deflated edge, while the base
                // outlines were clipped to the regular deflated edge, so the cutting region stays
                // inside the terrain footprint.
                _cuttingBoundaryPoints = ClipperHelpers.UnionAndIntersection(inflatedBoundaryPointsLists,
                                                                              endMultiPointsListDeflatedSmall,
                                                                              preserveCollinear: false,
                                                                              fillRule: ClipperHelpers.FillRule.NonZero);
            }

            // Restore the geometry to its original location before publishing.
            if (originShift.Active)
            {
                // The input lists were shifted in place above, so they are shifted back too; their
                // BoundaryPoint instances may still be shared with downstream results.
                Geometry.TranslateBoundaryPoints(baseBoundaryPointsList, originShift.Offset);
                Geometry.TranslateBoundaryPoints(endMultiPointsList, originShift.Offset);
                Geometry.TranslateBoundaryPoints(endMultiPointsListDeflatedSmall, originShift.Offset);
                // The unioned base points are the published UnionPolylines and the Clipper output
                // is a separate collection, so each output list is shifted back on its own;
                // skipping one leaves it in the local frame.
                Geometry.TranslateBoundaryPoints(_baseBoundaryPointsList, originShift.Offset);
                Geometry.TranslateBoundaryPoints(inflatedBoundaryPointsLists, originShift.Offset);
                Geometry.TranslateBoundaryPoints(_cuttingBoundaryPoints, originShift.Offset);
            }

            //UnionPolylines - from unioned base boundary points polyline
            activeTerrainLayer.UnionPolylines = Geometry.GetPolylineFromBoundaryPointsArray(_baseBoundaryPointsList);

            CheckCurves = Geometry.GetPolylineFromBoundaryPointsArray(inflatedBoundaryPointsLists);

            // Remove any wall-derived boundary points that end up strictly outside the cutting region,
            // so no boundary point/ribline gets created (or animated) far away in empty space.
            Wall.ApplyWallsToCuttingBoundary(activeTerrainLayer, _cuttingBoundaryPoints);

            //CuttingPolylines - from unioned and intersected inflated boundary points
            activeTerrainLayer.CuttingPolylines = Geometry.GetPolylineFromBoundaryPointsArray(_cuttingBoundaryPoints);

            //Update mesh trim
            if (Runtime.ShapeData.Terrain.Count > 0)
            {
                if (activeTerrainLayer.CuttingPolylines?.Count > 0)
                {
                    //Add a TrimAction with the cutting polylines to the active terrain layer.
                    var tempTerrain = (Runtime.ShapeData.Terrain[0] as Terrain);
                    //The trim needs planar input line curves for RTree construction ("Found wrong shape
                    //in the RTCreateOption_DualRTree"), and a projection does not suffice: "The line is
                    //planar, but not parallel to the world XY plane." So all polylines share one
                    //cutting-region elevation (near its bottom - the trim only removes faces that have
                    //no vertex on the outside). The cutting polylines themselves, hence the drape, are
                    //untouched; the true elevation is re-established by ProjectToMesh below.
                    BoundingBox cuttingBox = BoundingBox.Empty;
                    foreach (var ply in activeTerrainLayer.CuttingPolylines)
                        cuttingBox.Union(ply.BoundingBox);
                    // Flattening to the lowest Z of all cutting polylines gives one shared plane;
                    // for example, boxes spanning Z 12 to 30 trim on the plane Z = 12.
                    Plane trimPlane = new Plane(new Point3d(0d, 0d, cuttingBox.Min.Z), Vector3d.ZAxis);
                    Transform trimPlanarProjection = Transform.PlanarProjection(trimPlane);
                    List<Polyline> flatTrimPolylines = new List<Polyline>(
                        activeTerrainLayer.CuttingPolylines.Select(ply =>
                        {
                            // The cutting polylines are duplicated before flattening so the stored
                            // polylines keep their elevations for ProjectToMesh.
                            Polyline flat = ply.Duplicate();
                            flat.Transform(trimPlanarProjection);
                            return flat;
                        }));
                    tempTerrain.AddTrimAction(flatTrimPolylines, layerIndex);

                    //Project the CuttingPolylines down to the geometry (TopoMesh CLONE — never the authored one).
                    PerfProbe.Run("  ProjectToMesh", () => ProjectToMesh(layerIndex));
                }
                else
                {
                    //Add an empty TrimAction to clear the terrain layer (useful when deleting the boundary path)
                    (Runtime.ShapeData.Terrain[0] as Terrain).AddTrimAction(new List<Polyline>(), layerIndex);
                }
            }

            //Create and fill list with CuttingRiblinesGroups
            activeTerrainLayer.CuttingRiblinesGroups = new List<List<Ribline>>();
            //Dictionary to keep track of assigned groups
            Dictionary<WelrolorPath, List<Ribline>> assignedGroups = new Dictionary<WelrolorPath, List<Ribline>>();

            //Go over every extrema point in both list and create a ribline per each of them, add it to CuttingRiblines.
            foreach (BoundaryPoint[] boundaryPoints in _cuttingBoundaryPoints)
            {
                //Make a list for each polygon. IMPORTANT: boundaryPoints needs to be in original order
                List<Ribline> cuttingRiblines = new List<Ribline>();

                //Add all riblines in all boundaryPoints polygons to a container for that layer
                foreach (BoundaryPoint point in boundaryPoints)
                {
                    WelrolorPath parentPath = point.ParentPath;
                    // Wall-snapped points get no ribline; they shape the outline only.
                    if (parentPath != null && !point.WallSnapped)
                    {
                        //Get the BasePoint of the parent path
                        Point3d basePoint = point.GetParentPolyline()[point.OriginalIndex];
                        Ribline tempRibline = new Ribline()
                            {
                                BoundaryPoint = point,
                                ParentRiblineGroup = parentPath.RiblineGroup,
                                BasePoint = basePoint,
                                RiblineProfile = parentPath.Profile
                            };
                        tempRibline.RibPolyline = new Polyline(new[] { basePoint, point.Point });
                        if (parentPath.SlopeOverrideEnabled.Active)
                        {
                            //The offset of a vertex default-toggled Active equals
                            //the regenerated slope break, so a slope override
                            //can surface ACTIVE riblines. In the final
                            //slope-guided carving those Active offsets are
                            //ignored per ribline (see Ribline.DisplayOnly), so
                            //they read as display-only.
                            tempRibline.DisplayOnly = true;
                        }
                        cuttingRiblines.Add(tempRibline);

                        //Check if a RiblineGroup exists for this ParentPath
                        if (!assignedGroups.ContainsKey(parentPath))
                        {
                            //Create a new RiblineGroup if it doesn't exist
                            assignedGroups[parentPath] = new List<Ribline>();
                        }

                        //Assign the current ribline to the corresponding RiblineGroup
                        assignedGroups[parentPath].Add(tempRibline);
                    }
                }
                activeTerrainLayer.CuttingRiblinesGroups.Add(cuttingRiblines);
            }

            //Assign Riblines to corresponding WelrolorPath RiblineGroup objects and update the ribline states
            foreach (WelrolorPath tempPath in activeWelrolorPaths)
            {
                //Assign the corresponding list of riblines to the current WelrolorPath.RiblineGroup
                tempPath.RiblineGroup.Riblines = assignedGroups.ContainsKey(tempPath) ? assignedGroups[tempPath] : new List<Ribline>();

                //Force "active" state on the middle ribline of each WelrolorPath.
                //Keyed on the vertex identity (OriginalIndex), not the point
                //position.
                foreach (var index in tempPath.CuttingOffset.CurveDomain)
                {
                    List<Ribline> riblines = tempPath.RiblineGroup.Riblines
                        .Where(r => r.BoundaryPoint.OriginalIndex == index)
                        .ToList();

                    if (riblines.Count > 0)
                    {
                        // Get the middle ribline AND change his state to active
                        int middleIndex = riblines.Count / 2;
                        riblines[middleIndex].Active = true;
                    }
                }
            }
        }

        /// <summary>
        /// Drapes every cutting boundary point onto the terrain topography mesh, writes the new
        /// positions back into the shared BoundaryPoint objects and replaces the layer's
        /// CuttingPolylines with the draped result.
        /// </summary>
        public void ProjectToMesh(int layerIndex)
        {
            //This action must be performed to compute some positions
            if (Runtime.ShapeData.Terrain.Count == 0)
                return;

            //Get the topomesh of the terrain
            TerrainLayer layer = Runtime.ShapeData.LayersCollection[Runtime.ShapeData.LayersCollection.Count - layerIndex - 1] as TerrainLayer;
            Terrain terrain = Runtime.ShapeData.Terrain[0] as Terrain;
            //The AUTHORED topomesh stays untouched — only this disposable clone gets mutated below.
            Mesh terrainMesh = terrain?.GetTopographyMesh(layerIndex);
            if (terrainMesh == null || _cuttingBoundaryPoints == null || _cuttingBoundaryPoints.Count == 0)
                return;

            BoundingBox terrainBox = terrainMesh.GetBoundingBox(false);
            if (!terrainBox.IsValid)
                return;

            UI.Units.ConvertUnit(1, Unit.Meters, Runtime.DocumentUnit.Unit, out double metre);
            // The ray starts above the highest terrain point by at least one metre or 1% of the
            // box diagonal, whichever is larger; a 500 m diagonal starts the ray 5 m above the
            // top.
            double rayStart = terrainBox.Max.Z + System.Math.Max(metre, terrainBox.Diagonal.Length * 0.01);

            //Point-in-triangle queries on the 2D face container: the previous
            //full-mesh Intersect.MeshRay per point degraded to O(points × faces),
            //which is a pathological trace stall for dense cutting polylines.
            //With the container each point costs O(log n) to (usually) a direct
            //height sample, so the MeshRay remains only as a fallback
            //(degenerate coincident vertex points, outside-footprint points).
            Geometry.MeshHeightSampler heightSampler = PerfProbe.Time(
                "  build face tree",
                () => new Geometry.MeshHeightSampler(terrainMesh));

            int projectedPointCount = 0;
            List<Polyline> polylines = new List<Polyline>();
            foreach (var pts in _cuttingBoundaryPoints)
            {
                Point3d[] tempArray = new Point3d[pts.Length];
                projectedPointCount += pts.Length;
                for (int i = 0; i < pts.Length; i++)
                {
                    var pos = pts[i].Point;
                    if (heightSampler.IsValid && heightSampler.TryHeightAt(pos.X, pos.Y, out double sampledHeight))
                    {
                        tempArray[i] = new Point3d(pos.X, pos.Y, sampledHeight);
                    }
                    else
                    {
                        //Project the current point downwards, towards the mesh
                        Ray3d downwardRay = new Ray3d(new Point3d(pos.X, pos.Y, rayStart), -Vector3d.ZAxis);

                        //Get the intersections of the ray with the mesh
                        double parameter = Intersection.MeshRay(terrainMesh, downwardRay);

                        //If the parameter is higher than 0, get the new width-wise position of the point
                        tempArray[i] = parameter >= 0 ? downwardRay.PointAt(parameter) : pos;
                    }

                    // Writing the draped point back into the BoundaryPoint keeps ribline end
                    // points, built later from point.Point, at terrain height.
                    pts[i].Point = tempArray[i];
                }

                //At the end, add the processed boundary point arrays to the returning list of polylines.
                polylines.Add(new Polyline(tempArray));
            }

            PerfProbe.Count("  points projected", projectedPointCount);
            layer.CuttingPolylines = polylines;
        }

        /// <summary>
        /// Coalesces repeated update requests into one UpdateTerrain on the next Idle event;
        /// requests arriving while one is queued are dropped, not merged, so their layerIndex is
        /// ignored.
        /// </summary>
        public void DelayToUpdateMesh(int layerIndex = -1)
        {
            // Slider drags fire a SelectionChanged event per mouse-move tick, and
            // a synchronous recompute on every one of them made dragging freeze.
            // Queue a single recompute for the next idle tick and drop the updates
            // that arrive while one is already queued.
            if (_updating)
                return;
            _updating = true;

            EventHandler handler = null;
            handler = (sender, e) =>
            {
                // Unsubscribe first, then clear the flag.
                RhinoApp.Idle -= handler;
                try
                {
                    if (Runtime.ShapeData.Terrain.Count > 0)
                        Runtime.ComputeTerrain.UpdateTerrain(layerIndex);
                }
                finally
                {
                    _updating = false;
                }
            };
            RhinoApp.Idle += handler;
        }

        /// <summary>
        /// Recomputes the topomesh with its hole, control points, wall data, cutting boundaries
        /// when none exist yet, the draping mesh and wall faces, then refreshes the display, in
        /// that order.
        /// </summary>
        public void UpdateTerrain(int layerIndex = -1)
        {
            // Set active terrain layer
            TerrainLayer activeTerrainLayer = null;
            if (layerIndex == -1)
            {
                activeTerrainLayer = Runtime.ShapeData.GetActiveLayer(out layerIndex);
            }
            else
            {
                //For some reason the layercollection is reversed when looping in Compute Terrain. Why? Not sure. Love? Yes.
                activeTerrainLayer = Runtime.ShapeData.LayersCollection[Runtime.ShapeData.LayersCollection.Count - layerIndex - 1] as TerrainLayer;
            }

            PerfProbe.Begin($"UpdateTerrain layer {layerIndex}");
            try
            {
                if (Runtime.ShapeData.Terrain.Count > 0)
                {
                    //Compute TopoMesh with hole
                    var terrain = (Runtime.ShapeData.Terrain[0] as Terrain);
                    terrain.TopoMeshWithHole = PerfProbe.Time("CalculateTopoMesh (boolean + extract)",
                        () => terrain.CalculateTopoMesh(layerIndex));
                    PerfProbe.Count("topo faces", terrain.TopoMeshWithHole?.Faces.Count ?? 0);

                    //If the activeTerrainLayer is null (because there is no active), this function will be called after some operations...
                    if (activeTerrainLayer == null) { return; }

                    //If there are no paths, reset variables and return
                    if (activeTerrainLayer.FeatureCollection.Count == 0)
                    {
                        activeTerrainLayer.DrapingControlPoints = new List<List<Point3d>>();
                        activeTerrainLayer.DrapingMesh = new List<Mesh>();
                        activeTerrainLayer.WallMeshes = new List<Mesh>();
                        PerfProbe.Run("UpdateGLDisplay (empty layer)", () => terrain.UpdateGLDisplay(activeTerrainLayer));
                        RhinoDoc.ActiveDoc.Views.Redraw();
                        return;
                    }
                    //Now, compute the draping patch that will be updated in computeFloatingPointsMedium if a ControlPoint changes ...
                    activeTerrainLayer.DrapingControlPoints = PerfProbe.Time("CalculateControlPoints (riblines)", () => CalculateControlPoints(activeTerrainLayer));
                    PerfProbe.Count("ribline control points", activeTerrainLayer.DrapingControlPoints.Sum(g => g.Count));

                    //Compute Walls Control Points (we are going to use them in the colored mesh)
                    PerfProbe.Run("Wall.AddWallControlPoints", () => Wall.AddWallControlPoints(activeTerrainLayer, terrain.GetTopographyMesh(layerIndex)));

                    //Compute Unioned and Cutting Boundary Points (also, check for paths and do things if the list is empty).
                    if (activeTerrainLayer.UnionPolylines.Count == 0)
                        PerfProbe.Run("CreateBaseAndCuttingBoundaryPoints", () => CreateBaseAndCuttingBoundaryPoints(layerIndex));

                    //Calculate draping mesh (list of meshes). Pass both union and cutting polylines
                    PerfProbe.Count("cutting boundary points",
                        activeTerrainLayer.CuttingPolylines?.Sum(p => p.Count) ?? 0);
                    activeTerrainLayer.DrapingMesh = PerfProbe.Time("CreateDrapingMesh (Mesh.CreatePatch)",
                        () => Geometry.CreateDrapingMesh(activeTerrainLayer.UnionPolylines,
                                                         activeTerrainLayer.CuttingPolylines,
                                                         activeTerrainLayer.DrapingControlPoints));
                    PerfProbe.Count("draping faces",
                        activeTerrainLayer.DrapingMesh?.Sum(m => m?.Faces.Count ?? 0) ?? 0);

                    //Calculate wall face meshes now that the draping mesh and master wall
                    //meshes are both up to date for this pass. Keep this after CreateDrapingMesh:
                    //discarding a top edge looks up the topmost ribline of the draping's
                    //junction run, which only exists once CreateDrapingMesh has run (and on the
                    //very first update, DrapingMesh is null until then either way).
                    PerfProbe.Run("Wall.BuildWallFaceMeshes",
                        () => Wall.BuildWallFaceMeshes(activeTerrainLayer, terrain.GetTopographyMesh(layerIndex)));

                    //Update display (this is the only thing that takes a while). UPDATE: It's because of baking and listing objects.
                    PerfProbe.Run("UpdateGLDisplay (incl. shader compile)", () => terrain.UpdateGLDisplay(activeTerrainLayer));
                }
                RhinoDoc.ActiveDoc.Views.Redraw();
            }
            finally
            {
                PerfProbe.End();
            }
        }

        /// <summary>
        /// Returns one list per cutting ribline group holding each ribline's interior profile
        /// points; the base point and the end point are left out, so two-point riblines add
        /// nothing.
        /// </summary>
        public List<List<Point3d>> CalculateControlPoints()
        {
            // Reads the active layer.
            return CalculateControlPoints(Runtime.ShapeData.GetActiveLayer(out int index));
        }

        private List<List<Point3d>> CalculateControlPoints(TerrainLayer activeTerrainLayer)
        {
            var toReturn = new List<List<Point3d>>();
            if (activeTerrainLayer.CuttingRiblinesGroups == null)
                return toReturn;
            foreach (var group in activeTerrainLayer.CuttingRiblinesGroups)
            {
                var controlPoints = new List<Point3d>();

                foreach (var ribline in group)
                {
                    ribline.CalculateRibLineProfile();

                    Point3d[] pointArray = ribline.RibPolyline.ToArray();
                    if (pointArray.Length > 2)
                    {
                        //Take the points after base point and before last point
                        IEnumerable<Point3d> controlPointsSegment = pointArray.Skip(1).Take(pointArray.Length - 2);

                        //Extend the points of that ribline
                        controlPoints.AddRange(controlPointsSegment);
                    }

                }
                toReturn.Add(controlPoints);
            }
            return toReturn;
        }
    }
}
