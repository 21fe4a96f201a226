/*
 * Keeps a terrain's topography as downward-extruded solids in ten fixed layer slots, derives
 * cached top surfaces and trimmed results from them, and builds the combined WorkingMesh that the
 * GL shader draws and analyses. The constructor seeds layer 0 and the outline loops, CommitTerrain
 * writes the solid of the next layer, AddTrimAction records each layer's cut boundaries, and
 * CalculateTopoMesh turns solid and boundaries into a trimmed surface that it reuses while both
 * are unchanged. UpdateGLDisplay appends topography, drapes, path features and walls with one tag
 * per vertex, then recomputes the active analysis, while gradient, contour and colour handlers
 * push uniforms and redraw. Several methods act on the first registered terrain in
 * Runtime.ShapeData.Terrain rather than on this instance. The bake methods turn the same data into
 * document meshes or surfaces, and OnTransform moves the geometry and clears the derived caches.
 */
using Newtonsoft.Json;
using OpenGL;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.Render;
using Rhino.Runtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;

namespace Welrolor
{
    /// <summary>
    /// Holds one terrain's geometry, per-layer caches, analysis settings and document hooks.
    /// Members marked JsonIgnore are not serialized, so after loading they start at their defaults
    /// until Deserialize, InitiateEventsAndBoundaries and a display rebuild fill them again.
    /// </summary>
    public class Terrain : ObjectBase
    {
        /// <summary>
        /// The document object this terrain draws through. BindCustomTerrain and Deserialize set
        /// it, and IsSelected, OnPick, Dispose and CreateDeepCopy dereference it, so those members
        /// throw a NullReferenceException while it is unset.
        /// </summary>
        [JsonIgnore]
        internal CustomTerrainObject CustomTerrain;
        #region Variables
        public BakeType OriginalObjectType;
        public bool PickDisabled = false;
        /// <summary>
        /// Set to true by OnMouseHover and back to false by OnMouseLeave.
        /// </summary>
        public bool Hovered = false;
        /// <summary>
        /// ON trims each layer through its boolean-difference action and then extracts
        /// the top surface; OFF cuts the holes into the cached top surface by vertex snapping.
        /// </summary>
        [JsonIgnore]
        public static bool UseLegacyBooleanTrim;

        /// <summary>
        /// Topography shown on screen with the trimmed holes. UpdateGLDisplay and
        /// UpdateGLDisplayForDrag place it first in WorkingMesh, OnDraw draws nothing while it is
        /// null, and OnTransform moves it in place.
        /// </summary>
        public Mesh TopoMeshWithHole;
        /// <summary>
        /// Combined display mesh that UpdateGLDisplay replaces with a new instance on every
        /// rebuild. Analyses, legend values, cut and fill and the analysis bake all read it, and
        /// the legend cache recognises it by reference.
        /// </summary>
        public Mesh WorkingMesh;
        /// <summary>
        /// Boundary loops shrunk inward by 0.6 m, converted to document units, one per loop of
        /// NakedEdgesBoundary; OnTransform keeps them in step with the terrain.
        /// </summary>
        public List<Polyline> NakedEdgesBoundaryDeflated;
        /// <summary>
        /// Built like NakedEdgesBoundaryDeflated, but shrunk by 0.3 m.
        /// </summary>
        public List<Polyline> NakedEdgesBoundaryDeflatedSmall;
        /// <summary>
        /// Union of the topography's naked edges. Element 0 bounds the Delaunay rebuild in
        /// CommitTerrain and the topography patch in BakeSurface, so both need at least one loop
        /// here.
        /// </summary>
        public List<Polyline> NakedEdgesBoundary;
        /// <summary>
        /// Extent of WorkingMesh. It is handed to the display pipeline so the view includes the
        /// shader-drawn mesh, and it supplies the default elevation gradient range.
        /// </summary>
        public BoundingBox BoundingBox;
        
        //GL_Display
        private DisplayMaterial _cachedBoundaryMaterial;
        #endregion

        /// <summary>
        /// Chooses which analysis UpdateGLDisplay recomputes, which colouring
        /// SetAnalysisColorToMesh bakes and which uniforms a gradient change sends to the shader.
        /// </summary>
        public AnalysisType Analysis { get; set; }
        /// <summary>
        /// Empty Guid if not attached to a custom terrain object
        /// </summary>
        public Guid TerrainId { get; set; }
        /// <summary>
        /// True only when the bound object's IsSelected(false) returns 2; any other return value
        /// reads as not selected.
        /// </summary>
        [JsonIgnore]
        public bool IsSelected => CustomTerrain.IsSelected(false) == 2;
        /// <summary>
        /// Starts active. When switched off, OnDraw returns before drawing the outline or the
        /// cutting polylines.
        /// </summary>
        public UI.BooleanBinding Visible { get; set; } = new UI.BooleanBinding { Active = true };

        /// <summary>
        /// InitializeAnalyses creates each gradient binding with its defaults only while it is
        /// still null, so values loaded from a saved file are kept.
        /// </summary>
        public UI.GradientBinding ElevationGradientControlBinding { get; set; }
        public UI.GradientBinding SlopeGradientControlBinding { get; set; }
        public UI.GradientBinding AspectGradientControlBinding { get; set; }
        public UI.GradientBinding SunlightGradientControlBinding { get; set; }
        public SunlightMode SunlightMode { get; set; }
        /// <summary>
        /// Sunlight sampling window in whole hours and months. ComputeSunlight truncates the values
        /// to integers and lifts the hour maximum to at least one above the minimum.
        /// </summary>
        public UI.NumericalBinding HourDurationMin { get; set; }
        public UI.NumericalBinding HourDurationMax { get; set; }
        public UI.NumericalBinding MonthDurationMin { get; set; }
        public UI.NumericalBinding MonthDurationMax { get; set; }
        /// <summary>
        /// Contour settings. The shader receives ContourInterval as the minor spacing and
        /// ContourMajorInterval times ContourInterval as the major spacing, so 0.5 and 4 give major
        /// lines every 2.
        /// </summary>
        public UI.BooleanBinding IsContourOn { get; set; }
        public UI.NumericalBinding ContourInterval { get; set; }
        public UI.NumericalBinding ContourMajorInterval { get; set; }
        public UI.ColorBinding ContourColor { get; set; }
        /// <summary>
        /// Direction taken as north, in degrees from 0 to 360. It is subtracted from each face's
        /// azimuth before aspect colours and legend values are derived.
        /// </summary>
        public UI.NumericalBinding AspectNorth { get; set; }
        /// <summary>
        /// Grid spacing for CutAndFill.Compute, given in metres and converted to document units
        /// there; 0.5 is used when the binding is missing.
        /// </summary>
        public UI.NumericalBinding CutFillFidelity { get; set; }
        /// <summary>
        /// A change to this value only redraws the views, through
        /// CutFill_RedrawOnly_PropertyChanged.
        /// </summary>
        public UI.NumericalBinding CutFillTransparency { get; set; }
        /// <summary>
        /// Results of the last ComputeCutAndFill. They are excluded from serialization, so after
        /// loading they stay at zero or null until the analysis runs again.
        /// </summary>
        [JsonIgnore]
        public double CutVolume;
        [JsonIgnore]
        public double FillVolume;
        [JsonIgnore]
        public Mesh CutVolumeMesh;
        [JsonIgnore]
        public Mesh FillVolumeMesh;
        [JsonIgnore]
        public Mesh CutFillResultMesh;
        [JsonIgnore]
        public Mesh CutFillFeatureMesh;
        /// <summary>
        /// Static, so one value is shared by every Terrain: each CreateNakedBoundaries call
        /// overwrites it with the downward extrusion of the mesh it was given.
        /// </summary>
        private static Mesh _originalMeshExtruded;
        /// <summary>
        /// True once the user edits the range themselves, which turns the
        /// auto-fit off. Set to false to have the next fit re-derive the
        /// range from the slopes present.
        /// </summary>
        public bool SlopeRangeUserOverridden { get; set; }
        /// <summary>
        /// True only while FitSlopeRangeToTerrain applies its own range. This lets
        /// SlopeRange_PropertyChanged tell that change apart from a user edit and leave
        /// SlopeRangeUserOverridden as it was.
        /// </summary>
        [JsonIgnore]
        private bool _applyingSlopeAutoRange = false;
        /// <summary>
        /// Legend values from the last GetLegendAnalysisValues call, together with the analysis
        /// type, unit, mesh instance and north angle they were computed for. A call that matches
        /// all of these returns the same array.
        /// </summary>
        [JsonIgnore]
        private float[] _cachedLegendValues;
        [JsonIgnore]
        private AnalysisType _cachedLegendValuesType;
        [JsonIgnore]
        private UI.Unit _cachedLegendValuesUnit;
        [JsonIgnore]
        private Mesh _cachedLegendValuesMesh;
        [JsonIgnore]
        private double _cachedLegendValuesNorth;

        /// <summary>
        /// Solid (downward-extruded) terrain per calculation layer: slot 0 comes from
        /// CreateNakedBoundaries and slot n + 1 from CommitTerrain on layer n. CalculateTopoMesh
        /// compares these by reference, so replacing a slot is what marks its derived results
        /// stale.
        /// </summary>
        public Mesh[] TopographyMeshesSolid = new Mesh[10];
        /// <summary>
        /// Top surfaces per layer. Slot 0 is seeded with the original topography mesh itself;
        /// GetTopographyMesh fills the other slots lazily from the solids.
        /// </summary>
        private Mesh[] _topographyMeshesCache = new Mesh[10];

        /// <summary>
        /// Indices whose top surface is being extracted right now. HashSet.Add returns false for an
        /// index already present, so a nested request for the same layer returns the current cache
        /// entry instead of starting a second extraction.
        /// </summary>
        private readonly HashSet<int> _topographyComputing = new HashSet<int>();
        /// <summary>
        /// Top-surface for the given calculation layer, from the cache when possible.
        /// Layer 0 is the topography itself (kept eagerly), every other layer is derived
        /// from its solid and then cached.
        /// </summary>
        public Mesh GetTopographyMesh(int index = 0)
        {
            // Extraction runs only when nothing is cached, a solid exists, and the index was not
            // already being computed.
            if (_topographyMeshesCache[index] == null
                && TopographyMeshesSolid[index] != null
                && _topographyComputing.Add(index))
            {
                // The finally clears the in-progress mark even if extraction throws; otherwise
                // that layer could never be extracted again.
                try { _topographyMeshesCache[index] = Geometry.ExtractTopSurface(TopographyMeshesSolid[index]); }
                finally { _topographyComputing.Remove(index); }
            }
            // Null when the layer has neither a cached top surface nor a solid, or while its
            // extraction is still in progress.
            return _topographyMeshesCache[index];
        }

        /// <summary>
        /// One boolean trim per layer, built by AddTrimAction. CalculateTopoMesh runs it only when
        /// UseLegacyBooleanTrim is on.
        /// </summary>
        [JsonIgnore]
        public Func<Mesh, Mesh>[] ActionStack = new Func<Mesh, Mesh>[10];

        [JsonIgnore]
        private readonly Mesh[] _topoResultCache = new Mesh[10];        // trimmed top surface per layer
        [JsonIgnore]
        private readonly Mesh[] _topoResultSource = new Mesh[10];       // the solid it was produced from
        [JsonIgnore]
        private readonly string[] _topoResultKey = new string[10];      // trim fingerprint it was produced with
        /// <summary>
        /// Fingerprint of the boundaries last given to AddTrimAction for each layer;
        /// CalculateTopoMesh reads a null entry as "none".
        /// </summary>
        [JsonIgnore]
        private readonly string[] _trimKey = new string[10];
        /// <summary>
        /// The boundary list itself for each layer, as passed to AddTrimAction; the vertex-snap
        /// trim uses it as its cutters.
        /// </summary>
        [JsonIgnore]
        private readonly List<Polyline>[] _trimBoundaries = new List<Polyline>[10];

        public List<Mesh> BoundaryMehes = new List<Mesh>();
        /// <summary>
        /// Document object ids whose meshes ComputeSunlight adds as occluding context. The
        /// CollectionChanged handler shows their count on the interface.
        /// </summary>
        public ObservableCollection<Guid> BlockingObjects { get; set; } = new ObservableCollection<Guid>();
        /// <summary>
        /// Document ids of meshes, breps or extrusions that ComputeSunlight meshes and passes as
        /// additional context. Other geometry kinds, and ids no longer in the document, are
        /// skipped.
        /// </summary>
        public ObservableCollection<Guid> AdditionalContextObjects { get; set; } = new ObservableCollection<Guid>();
        #region Colors
        /// <summary>
        /// These four colours go to the shader as the mesh_colors array in this order. The order
        /// matches the vertex tags 0 to 3 that UpdateGLDisplay writes for topography, drapes, path
        /// features and walls.
        /// </summary>
        public UI.ColorBinding TopographyColor { get; set; } = new UI.ColorBinding(Eto.Drawing.Color.FromArgb(156, 125, 94, 255));
        public UI.ColorBinding ConnectionMeshColor { get; set; } = new UI.ColorBinding(Eto.Drawing.Color.FromArgb(122, 102, 76, 255));
        public UI.ColorBinding FeatureColor { get; set; } = new UI.ColorBinding(Eto.Drawing.Color.FromArgb(244, 202, 153, 255));
        public UI.ColorBinding WallColor { get; set; } = new UI.ColorBinding(FeaturePalette.Wall);
        /// <summary>
        /// Used by BakeCutAndFill to give the volume meshes their object colours; a change to them
        /// only redraws the views.
        /// </summary>
        public UI.ColorBinding CutVolumeColor { get; set; } = new UI.ColorBinding(Eto.Drawing.Color.FromArgb(220, 64, 64, 255));
        public UI.ColorBinding FillVolumeColor { get; set; } = new UI.ColorBinding(Eto.Drawing.Color.FromArgb(86, 176, 91, 255));

        public UI.ColorBinding CutFillTerrainColor { get; set; } = new UI.ColorBinding(Eto.Drawing.Color.FromArgb(210, 210, 210, 255));
        #endregion

        /// <summary>
        /// Section drawers for the cut and fill volumes; ComputeCutAndFill invalidates both after
        /// every run.
        /// </summary>
        internal ClipSectionDrawer _cutSection = new ClipSectionDrawer();
        internal ClipSectionDrawer _fillSection = new ClipSectionDrawer();

        /// <summary>
        /// Sets up nothing: boundary polylines, layer-0 caches, the display material and event
        /// hooks stay empty until CreateNakedBoundaries and InitiateEventsAndBoundaries run.
        /// </summary>
        public Terrain()
        {
        }
        /// <summary>
        /// Boundaries and layer 0 come first, then the hooks. InitiateEventsAndBoundaries also
        /// creates the analysis bindings that UpdateGLDisplay and the handlers read.
        /// </summary>
        public Terrain(Mesh originalTopography)
        {
            CreateNakedBoundaries(originalTopography);
            InitiateEventsAndBoundaries();
        }

        /// <summary>
        /// World-space translation of this terrain.
        /// </summary>
        public Vector3d WorldOffset { get; set; } = Vector3d.Zero;

        /// <summary>
        /// Approximate spacing between single precision values at this terrain's
        /// distance from the world origin - how finely its mesh vertices can be stored.
        /// </summary>
        [JsonIgnore]
        public double MeshFloatStep { get; private set; }

        /// <summary>
        /// Sets MeshFloatStep to the largest absolute coordinate of the mesh bounds times 2^-23,
        /// the relative spacing of single precision values. It prints a notice when that step
        /// exceeds four times the document tolerance.
        /// </summary>
        private void ReportPrecision(Mesh topography)
        {
            // Reset first, so a null mesh or an invalid bounding box leaves the step at 0 instead
            // of at an earlier value.
            MeshFloatStep = 0;
            if (topography == null) return;
            BoundingBox bb = topography.GetBoundingBox(false);
            if (!bb.IsValid) return;

            // The largest absolute coordinate on any axis; for example, a box from (1,200,000,
            // 500, 0) to (1,250,000, 900, 80) gives 1,250,000.
            double maxExtent = Math.Max(Math.Max(Math.Abs(bb.Min.X), Math.Abs(bb.Max.X)), Math.Max(Math.Max(Math.Abs(bb.Min.Y), Math.Abs(bb.Max.Y)), Math.Max(Math.Abs(bb.Min.Z), Math.Abs(bb.Max.Z))));
            // 2^-23 times that extent: 1,250,000 gives about 0.149 units between neighbouring
            // single precision values.
            MeshFloatStep = maxExtent * 1.1920928955078125e-07;

            // Falls back to 0.001 when no document is active.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            // With a tolerance of 0.001 the threshold is 0.004, so the notice appears once
            // coordinates pass roughly 33,550 units from the origin.
            if (MeshFloatStep <= tol * 4) return;

            string unit = Runtime.DocumentUnit.Unit.ToString();
            RhinoApp.WriteLine(
                $"Welrolor: this terrain sits about {maxExtent:N0} {unit} from the world origin. " +
                $"Mesh vertices are single precision, so they can only be stored to roughly {MeshFloatStep:N1} {unit} at that distance - " +
                $"the document tolerance is {tol:N4} {unit}. " +
                $"Welrolor computes in a local frame, so this is a limit on how finely the terrain " +
                $"mesh itself is stored, not on the calculations.");
        }

        /// <summary>
        /// Seeds layer 0 and the boundary loops from the original topography. The mesh itself
        /// becomes the cached top surface and its downward extrusion the layer-0 solid. Its naked
        /// edges, unioned, give the outline and two inset copies of it.
        /// </summary>
        public void CreateNakedBoundaries(Mesh originalTopography)
        {
            ReportPrecision(originalTopography);
            _topographyMeshesCache[0] = originalTopography;
            _originalMeshExtruded = Geometry.ExtrudeMeshDownward(originalTopography);
            TopographyMeshesSolid[0] = _originalMeshExtruded;
            List<Polyline> polylineEdges = originalTopography.GetNakedEdges().ToList();

            // The NonZero union merges naked-edge loops that overlap or touch into single
            // outlines.
            NakedEdgesBoundary = ClipperHelpers.Union(polylineEdges, true, ClipperHelpers.FillRule.NonZero);

            NakedEdgesBoundaryDeflated = new List<Polyline>();
            NakedEdgesBoundaryDeflatedSmall = new List<Polyline>();

            foreach (var poly in NakedEdgesBoundary)
            {
                // -0.6 m in document units, for example -600 in a millimetre document. The
                // negative offset shrinks each loop, with rounded corners.
                UI.Units.ConvertUnit(-0.6, UI.Unit.Meter, ShapeUIHelpers.GetDocumentUnit(), out double val);
                ClipperHelpers.InflatePolyline(poly, val, ClipperHelpers.JoinType.Round, ClipperHelpers.EndType.Polygon, out BoundaryPoint[] boundary);
                // Keeps the first polyline of the offset result, so each outline contributes
                // exactly one inset loop.
                Polyline polyline = Geometry.GetPolylineFromBoundaryPointsArray(new BoundaryPoint[][] { boundary })[0];
                NakedEdgesBoundaryDeflated.Add(polyline);
            }

            // Second inset, at -0.3 m, built the same way as the first.
            foreach (var poly in NakedEdgesBoundary)
            {
                UI.Units.ConvertUnit(-0.3, UI.Unit.Meter, ShapeUIHelpers.GetDocumentUnit(), out double val);
                ClipperHelpers.InflatePolyline(poly, val, ClipperHelpers.JoinType.Round, ClipperHelpers.EndType.Polygon, out BoundaryPoint[] boundary);
                Polyline polyline = Geometry.GetPolylineFromBoundaryPointsArray(new BoundaryPoint[][] { boundary })[0];
                NakedEdgesBoundaryDeflatedSmall.Add(polyline);
            }
        }
        /// <summary>
        /// Rebinds a loaded terrain. When TerrainId names a document object, that object is
        /// converted into a custom terrain bound to this instance and swapped into the document
        /// under the same id; an empty id leaves the terrain unbound.
        /// </summary>
        public override void Deserialize()
        {
            if (TerrainId != Guid.Empty)
            {
                RhinoObject obj = RhinoDoc.ActiveDoc.Objects.FindId(TerrainId);
                Terrain terrain = this;
                // Passes this instance by ref and receives the new custom object into
                // CustomTerrain, which the Replace on the next line needs.
                Welrolor.Commands.Welrolor_AddTerrain.ConvertToCustomTerrain(obj, ref terrain, out CustomTerrain);
                RhinoDoc.ActiveDoc.Objects.Replace(new ObjRef(RhinoDoc.ActiveDoc, TerrainId), CustomTerrain);
                RhinoDoc.ActiveDoc.Views.Redraw();
            }
        }
        /// <summary>
        /// Drops a layer's solid and everything derived from it. With InvalidateAction set, it also
        /// forgets that layer's trim action, fingerprint and boundaries. Indices outside 0 to 9 are
        /// ignored.
        /// </summary>
        public void InvalidateTopographyMeshCache(int index, bool InvalidateAction = false)
        {
            if (index < 0 || index >= 10) return;
            if (InvalidateAction)
            {
                ActionStack[index] = null;
                _trimKey[index] = null;
                _trimBoundaries[index] = null;
            }
            // Because the solid is cleared too, GetTopographyMesh and CalculateTopoMesh return
            // nothing useful for this layer until a new solid is written.
            TopographyMeshesSolid[index] = null;
            _topographyMeshesCache[index] = null;
            _topoResultCache[index] = null;
            _topoResultSource[index] = null;
            _topoResultKey[index] = null;
        }

        /// <summary>
        /// One value describing a set of boundary polylines - count plus a coarse
        /// position hash - so a cache can tell "same boundaries" without holding
        /// on to a copy of the geometry. A drag rebuilds these every frame but
        /// usually does not actually change them, which is why this compares
        /// geometry rather than going by the count alone.
        /// </summary>
        private static string BoundaryFingerprint(List<Polyline> boundaries)
        {
            // Null and empty lists share the key "empty", so switching between them does not
            // invalidate a trim cache.
            if (boundaries == null || boundaries.Count == 0) return "empty";
            // A 31-based rolling hash seeded with 17 over every coordinate in order. The unchecked
            // block lets the long wrap on overflow instead of throwing in a checked build.
            long h = 17;
            int verts = 0;
            foreach (Polyline poly in boundaries)
            {
                // Null polylines add no vertices, but they still count in boundaries.Count.
                if (poly == null) continue;
                verts += poly.Count;
                for (int i = 0; i < poly.Count; i++)
                {
                    Point3d p = poly[i];
                    unchecked
                    {
                        // double.GetHashCode depends on the exact value, so moving any vertex,
                        // even slightly, normally changes the key.
                        h = h * 31 + p.X.GetHashCode();
                        h = h * 31 + p.Y.GetHashCode();
                        h = h * 31 + p.Z.GetHashCode();
                    }
                }
            }
            // Example: two polylines with nine vertices in total give a key starting "2:9:",
            // followed by the hash.
            return boundaries.Count + ":" + verts + ":" + h;
        }
        #region Analysis Mesh Generation
        /// <summary>
        /// Rebuilds the solid of the layer above layerIndex from the topography outside
        /// the cutting polylines, the draping meshes and the feature boundaries.
        /// </summary>
        /// <param name="layerIndex"></param>
        public void CommitTerrain(int layerIndex)
        {
            // Nothing to do while no terrain is registered.
            if (!Runtime.ShapeData.Terrain.Any()) return;
            // The registered terrain, whose caches are invalidated below; the new solid itself is
            // written to this instance.
            var terrainOriginal = Runtime.ShapeData.Terrain[0] as Terrain;
            // Layers are counted from the end of LayersCollection: with three layers, layerIndex 0
            // reads entry 2 and layerIndex 2 reads entry 0.
            var currentLayerFeatures = Runtime.ShapeData.LayersCollection[Runtime.ShapeData.LayersCollection.Count - layerIndex- 1] as TerrainLayer;
            List<Mesh> layerDrapes = currentLayerFeatures.DrapingMesh;
            // Top surface of the current layer; its vertices supply the ground outside the cutting
            // polylines.
            Mesh theTerrain = GetTopographyMesh(layerIndex);

            // Lazy query over the feature boundary meshes, enumerated once in the loop below.
            IEnumerable<Mesh> featureMeshes = currentLayerFeatures.FeatureCollection
                .OfType<FeatureBase>()
                .Where(x => x.Boundary != null)
                .Select(x => x.Boundary.BoundaryMesh);

            // ToArray fixes the set of boundary polylines before SelectMany flattens their
            // vertices into one point sequence.
            IEnumerable<Point3d> featureInternalPoints = currentLayerFeatures.FeatureCollection
                .OfType<FeatureBase>()
                .Where(x => x.Boundary != null)
                .Select(x => x.Boundary.BoundaryPolyline)
                .ToArray()
                .SelectMany(x => (IEnumerable<Point3d>)x);

            List<Point3d> baseTerrainPointCollection = new List<Point3d>();
            List<Polyline> allCuttingPolylines = currentLayerFeatures.CuttingPolylines;

            // Cutting polyline vertices go in first, so the rebuilt surface has vertices along
            // every cut edge.
            baseTerrainPointCollection.AddRange(allCuttingPolylines.SelectMany(x => (IEnumerable<Point3d>)x));

            if (theTerrain != null)
            {
                // Terrain vertices inside a cutting polyline are dropped; drapes and feature
                // meshes supply the surface there instead.
                List<Point3d> terrainPoints = Geometry.FilterPointsOutsideBoundaries(theTerrain.Vertices.ToPoint3dArray(), allCuttingPolylines);
                baseTerrainPointCollection.AddRange(terrainPoints);
            }

            // The draping list may be null or contain null entries; both cases are skipped.
            if (layerDrapes != null)
            {
                foreach (var drape in layerDrapes)
                {
                    if (drape != null)
                    {
                        baseTerrainPointCollection.AddRange(drape.Vertices.ToPoint3dArray());
                    }
                }
            }
            foreach (var drape in featureMeshes)
            {
                if (drape != null)
                {
                    baseTerrainPointCollection.AddRange(drape.Vertices.ToPoint3dArray());
                }
            }
            baseTerrainPointCollection.AddRange(featureInternalPoints);

            // Delaunay rebuild of all collected points, limited to the first outer boundary loop.
            Geometry.TryRebuildMeshWithDelaunay(baseTerrainPointCollection, NakedEdgesBoundary[0], out Mesh solidMesh);

            // The new surface is extruded downward into the solid form kept in
            // TopographyMeshesSolid.
            Mesh extrudedMesh = Geometry.ExtrudeMeshDownward(solidMesh);

            // Clears slot layerIndex + 1 on the registered terrain, including its cached top
            // surface and trim result, before the new solid is stored. layerIndex must therefore
            // be at most 8 so that this slot exists.
            terrainOriginal.InvalidateTopographyMeshCache(layerIndex + 1);
            // The new solid is a new reference, so CalculateTopoMesh no longer matches its cached
            // source and rebuilds.
            TopographyMeshesSolid[layerIndex + 1] = extrudedMesh;
        }

        /// <summary>
        /// Gives a mesh usable for display: the mesh itself when it is valid,
        /// otherwise a cleaned copy, or false when nothing usable is left.
        /// </summary>
        /// <param name="mesh"></param>
        /// <returns></returns>
        private static bool TryPrepareSubMesh(Mesh mesh, out Mesh cleaned)
        {
            cleaned = null;
            // A null mesh or one without faces is never usable.
            if (mesh == null) return false;
            if (mesh.Faces.Count == 0) return false;

            if (mesh.Vertices.Count > 0 && mesh.IsValid) // a valid mesh is used as is, without duplicating it
            {
                cleaned = mesh;
                return true;
            }

            // Works on a duplicate, so the caller's mesh is left as it was.
            Mesh cullChecked = mesh.DuplicateMesh();
            // Removes degenerate faces, then the vertices no longer used, then compacts the lists.
            // The copy is returned only if something is still left and the result is valid.
            cullChecked.Faces.CullDegenerateFaces();
            cullChecked.Vertices.CullUnused();
            cullChecked.Compact();

            if (cullChecked.Faces.Count == 0 || cullChecked.Vertices.Count == 0) return false;
            if (!cullChecked.IsValid) return false;

            cleaned = cullChecked;
            return true;
        }
        /// <summary>
        /// Rebuilds WorkingMesh and the GL model for a layer. Sub-meshes are appended in a fixed
        /// order: topography, drapes, path features, walls. For each appended vertex one tag (0, 1,
        /// 2 or 3) goes into originalColors, so the tag array lines up with WorkingMesh's vertex
        /// list. Afterwards the active analysis is recomputed and the shader programs are compiled.
        /// </summary>
        public void UpdateGLDisplay(TerrainLayer currentLayer)
        {
            // A null layer falls back to the active layer.
            currentLayer ??= Runtime.ShapeData.GetActiveLayer(out _);

            WorkingMesh = new Mesh();
            List<float> originalColors = new List<float>();

            // Invalid topography is replaced by a cleaned copy. If nothing usable is left, the
            // topography is left out and no tags are added for it.
            if (TryPrepareSubMesh(TopoMeshWithHole, out Mesh cleanTopoMesh))
            {
                WorkingMesh.Append(cleanTopoMesh);
                for (int i = 0; i < cleanTopoMesh.Vertices.Count; i++)
                    originalColors.Add(0);
            }

            foreach (var drape in currentLayer.DrapingMesh)
            {
                if (!TryPrepareSubMesh(drape, out Mesh cleanDrapeMesh)) continue;
                // Stair footprints of the layer are cut out of each drape; a drape left null or
                // without faces is skipped.
                cleanDrapeMesh = Stair.PunchFootprints(currentLayer, cleanDrapeMesh);
                if (cleanDrapeMesh == null || cleanDrapeMesh.Faces.Count == 0) continue;

                WorkingMesh.Append(cleanDrapeMesh);
                for (int i = 0; i < cleanDrapeMesh.Vertices.Count; i++)
                    originalColors.Add(1);
            }

            // Path features other than stairs.
            var featureSurfaces = currentLayer.FeatureCollection
                .OfType<WelrolorPath>()
                .Where(x => x.Boundary != null && x is not Stair)
                .Select(x => x.Boundary.BoundaryMesh);

            var wallMeshes = currentLayer.FeatureCollection
                .OfType<Wall>()
                .Where(x => x.Boundary != null)
                .Select(x => x.Boundary.BoundaryMesh);

            foreach (var feature in featureSurfaces)
            {
                if (!TryPrepareSubMesh(feature, out Mesh cleanFeatureMesh)) continue;
                WorkingMesh.Append(cleanFeatureMesh);
                for (int i = 0; i < cleanFeatureMesh.Vertices.Count; i++)
                    originalColors.Add(2);
            }
            foreach (var wall in wallMeshes)
            {
                // Walls are appended as they are, skipping only null or empty meshes, without the
                // cleaning step the other parts get.
                if (wall == null || wall.Vertices.Count == 0 || wall.Faces.Count == 0) continue;
                WorkingMesh.Append(wall);
                for (int i = 0; i < wall.Vertices.Count; i++)
                    originalColors.Add(3);
            }
            // Normals are computed only when some appended part lacked them and the counts no
            // longer match.
            if (WorkingMesh.Normals.Count != WorkingMesh.Vertices.Count)
            {
                WorkingMesh.Normals.ComputeNormals();
            }

            // Box of the combined mesh; it also feeds the display pipeline's scene bounds.
            BoundingBox = WorkingMesh.GetBoundingBox(false);
            // When a GL model already exists, the elevation gradient range is reset to the new
            // mesh's lowest and highest Z.
            if (GLShaderBase.HasGLLSModel())
            {
                ElevationGradientControlBinding.MinValue.CurrentValue = BoundingBox.Min.Z;
                ElevationGradientControlBinding.MaxValue.CurrentValue = BoundingBox.Max.Z;
            }
            // The tags are handed over as floats, one per WorkingMesh vertex.
            GLShaderBase.CreateGLSLModel(this, originalColors.ToArray());
            // Cached legend values belong to the previous mesh and are dropped.
            InvalidateLegendAnalysisValues();
            // Sunlight, slope and cut-and-fill are recomputed from the new mesh and the legend
            // refreshed; the other analyses are not recomputed here.
            if (Analysis == AnalysisType.Sunlight)
            {
                ComputeSunlight();
                Interface.UpdateLegend();
            }
            else if (Analysis == AnalysisType.Slope)
            {
                FitSlopeRangeToTerrain();
                Interface.UpdateLegend();
            }
            else if (Analysis == AnalysisType.CutAndFill)
            {
                ComputeCutAndFill();
                Interface.UpdateLegend();
            }
            GLShaderBase.CompileGLPrograms(this);//needed
        }
        /// <summary>
        /// Lighter rebuild used while a feature is dragged. The topography is appended as it is,
        /// followed by the first layer's feature surfaces without the dragged feature and without
        /// stairs. Drapes, walls, normals and analyses are left out, and the shader programs are
        /// not recompiled.
        /// </summary>
        public void UpdateGLDisplayForDrag(TerrainLayer currentLayer, FeatureBase draggedFeature)
        {
            WorkingMesh = new Mesh();
            List<float> originalColors = new List<float>();
            if (TopoMeshWithHole != null)
            {
                WorkingMesh.Append(TopoMeshWithHole);
                for (int i = 0; i < TopoMeshWithHole.Vertices.Count; i++)
                    originalColors.Add(0);
            }
            // Reads LayersCollection[0], not currentLayer.
            var featureSurfaces = (Runtime.ShapeData.LayersCollection[0] as TerrainLayer).FeatureCollection
                .OfType<FeatureBase>()
                .Where(x => x.Boundary != null && x != draggedFeature && x is not Stair)
                .Select(x => x.Boundary.BoundaryMesh).ToList();
            // feature surfaces of the first layer, except the dragged one
            foreach (var feature in featureSurfaces)
            {
                if (!TryPrepareSubMesh(feature, out Mesh cleanFeatureMesh)) continue;
                WorkingMesh.Append(cleanFeatureMesh);
                for (int i = 0; i < cleanFeatureMesh.Vertices.Count; i++)
                    originalColors.Add(2);
            }
            BoundingBox = WorkingMesh.GetBoundingBox(false);
            GLShaderBase.CreateGLSLModel(this, originalColors.ToArray());
        }

        /// <summary>
        /// Records the trim for a layer. The fingerprint of the boundaries decides whether the
        /// cached trim result is dropped, and the boundaries and a boolean-difference action are
        /// stored for CalculateTopoMesh. Indices outside 0 to 9 are ignored.
        /// </summary>
        public void AddTrimAction(List<Polyline> boundaries, int layerIndex)
        {
            if (layerIndex < 0 || layerIndex >= 10) return;

            // The trim is cached per layer, so it has to know when the boundary content
            // of a layer actually changed - comparing only the count misses a drag that
            // lands on the same number of polylines.
            string key = BoundaryFingerprint(boundaries);
            // A changed fingerprint drops the cached result. Identical boundaries keep it, so a
            // drag frame that changes nothing reuses the cached trim.
            if (_trimKey[layerIndex] != key)
            {
                _trimKey[layerIndex] = key;
                _topoResultCache[layerIndex] = null;
                _topoResultSource[layerIndex] = null;
                _topoResultKey[layerIndex] = null;
            }
            // No boundaries means no trim for this layer; the fingerprint was still updated above.
            if (boundaries.Count == 0)
            {
                ActionStack[layerIndex] = null;
                _trimBoundaries[layerIndex] = null;
                return;
            }
            // The list is kept as given, not copied; CalculateTopoMesh cuts with it directly.
            _trimBoundaries[layerIndex] = boundaries;
            // The closure captures boundaries and layerIndex. When run, it starts from the
            // registered terrain's solid for this layer rather than from its argument.
            ActionStack[layerIndex] = (mrMesh) =>
            {
                Mesh groundTopography = (Runtime.ShapeData.Terrain[0] as Terrain).TopographyMeshesSolid[layerIndex];
                // OriginShift.For picks a translation from the solid's bounds. When it is active,
                // cutters and terrain are moved into that local frame for the boolean, and the
                // result is moved back.
                Geometry.OriginShift shift = Geometry.OriginShift.For(groundTopography.GetBoundingBox(false));
                BoundingBox terrainBounds = groundTopography.GetBoundingBox(false);
                // Cutter height is four times the terrain's Z range but at least 10 m: in a metre
                // document, a 5 m range gives 20 and a 2 m range gives 10.
                UI.Units.ConvertUnit(10, UI.Unit.Meter, Runtime.DocumentUnit.Unit, out double minimumVolumeUnits);
                double volumeHeightUnits = Math.Max((terrainBounds.Max.Z - terrainBounds.Min.Z) * 4, minimumVolumeUnits);

                Mesh mesh = new Mesh();
                foreach (var poly in boundaries)
                {
                    // Bring the cutters into the local frame for the boolean.
                    Polyline local = poly;
                    if (shift.Active)
                    {
                        // Duplicated before shifting, so the stored boundary polylines stay in
                        // world coordinates.
                        local = poly.Duplicate();
                        shift.ToLocal(local);
                    }
                    // Each boundary becomes one extruded cutting volume; polylines that fail to
                    // extrude are skipped.
                    Mesh extMesh = Geometry.CreateExtrudedMeshFromPolyline(local, volumeHeightUnits);
                    if (extMesh == null) continue;
                    mesh.Append(extMesh);
                }
                // When no cutter could be built, the result is a copy of the untrimmed solid, made
                // by appending it to a new mesh.
                if (mesh.Faces.Count == 0)
                {
                    RhinoApp.WriteLine(
                        "Welrolor: trim volumes could not be built - keeping the untrimmed terrain.");
                    Mesh untrimmed = new Mesh();
                    untrimmed.Append(groundTopography);
                    return untrimmed;
                }

                // The terrain goes into the same local frame, on a duplicate.
                Mesh terrainInput = groundTopography;
                if (shift.Active)
                {
                    // Duplicated before translating, so the stored solid is not moved.
                    terrainInput = groundTopography.DuplicateMesh();
                    terrainInput.Translate(-shift.Offset);
                }
                PerfProbe.Count("  solid faces into boolean", terrainInput.Faces.Count);
                PerfProbe.Count("  cutter faces into boolean", mesh.Faces.Count);
                // Subtracts all cutters from the solid in one call; PerfProbe.Time only wraps the
                // call for timing.
                Mesh[] diffMeshes = PerfProbe.Time("  Mesh.CreateBooleanDifference", () =>
                    Mesh.CreateBooleanDifference(new[] { terrainInput }, new[] { mesh }));

                // A failed boolean returns null; a copy of the untrimmed solid is then returned.
                if (diffMeshes == null)
                {
                    RhinoApp.WriteLine(
                        "Welrolor: trim boolean failed - keeping the untrimmed terrain.");
                    Mesh untrimmed = new Mesh();
                    untrimmed.Append(groundTopography);
                    return untrimmed;
                }

                if (shift.Active)
                {
                    // Moves the pieces back by the same offset into world coordinates.
                    foreach (Mesh m in diffMeshes) m?.Translate(shift.Offset);
                }

                // All pieces of the difference are merged into one mesh.
                Mesh result = new Mesh();
                foreach (Mesh part in diffMeshes) result.Append(part);
                return result;
            };
        }
        /// <summary>
        /// The trimmed top surface of a layer, rebuilt only when its solid or its
        /// trim boundaries change.
        /// </summary>
        public Mesh CalculateTopoMesh(int targetIndex)
        {
            // Out-of-range indices and layers without a solid yield an empty mesh, which is not
            // cached.
            if (targetIndex < 0 || targetIndex >= 10) return new Mesh();
            Mesh theTerrain = TopographyMeshesSolid[targetIndex];
            if (theTerrain == null) return new Mesh();

            // Layers that never had a trim share the key "none".
            string key = _trimKey[targetIndex] ?? "none";

            // Reuse the cached result while the solid and the trim are unchanged.
            if (_topoResultCache[targetIndex] != null
                && _topoResultSource[targetIndex] == theTerrain
                && _topoResultKey[targetIndex] == key)
            {
                PerfProbe.Note($"CalculateTopoMesh({targetIndex}): served from cache");
                // Callers get a duplicate, so editing the returned mesh cannot alter the cached
                // one.
                return _topoResultCache[targetIndex].DuplicateMesh();
            }

            Mesh topoResult;
            // Legacy path: runs the layer's boolean action, then extracts the top surface of the
            // trimmed solid.
            if (UseLegacyBooleanTrim)
            {
                Mesh currentMesh = theTerrain;
                if (ActionStack[targetIndex] != null)
                {
                    currentMesh = ActionStack[targetIndex](currentMesh);
                }
                topoResult = PerfProbe.Time("  ExtractTopSurface", () => Geometry.ExtractTopSurface(currentMesh));
                
            }
            else
            {
                // Default path: takes the layer's cached top surface and cuts the trim boundaries
                // into it, avoiding a boolean on the solid.
                Mesh top = PerfProbe.Time("  top surface (cached)", () => GetTopographyMesh(targetIndex));
                var cutters = _trimBoundaries[targetIndex];
                // A missing top surface gives an empty mesh. Without cutters the top surface is
                // duplicated, so the result cache never shares an instance with
                // _topographyMeshesCache. Otherwise the holes are cut by vertex snapping.
                if (top == null)
                    topoResult = new Mesh();
                else if (cutters == null || cutters.Count == 0)
                    topoResult = top.DuplicateMesh();
                else
                    topoResult = PerfProbe.Time("  CutHolesByVertexSnap", () => Geometry.CutHolesByVertexSnap(top, cutters));

               
            }
            // Stored with the solid reference and the key it was produced from; these three
            // entries decide the next cache hit.
            _topoResultCache[targetIndex] = topoResult;
            _topoResultSource[targetIndex] = theTerrain;
            _topoResultKey[targetIndex] = key;
            return topoResult.DuplicateMesh();
        }
        #endregion

        /// <summary>
        /// Links both ways, so the custom object and this terrain can each reach the other.
        /// </summary>
        public void BindCustomTerrain(CustomTerrainObject customTerrain)
        {
            CustomTerrain = customTerrain;
            customTerrain.Terrain = this;
        }
        #region Analysis Bake Functions
        /// <summary>
        /// Bakes according to Runtime.Presets.BakeType. SurfacePlus runs its own command and the
        /// stairs without a progress dialog. Surface and Mesh run under a dialog that is closed,
        /// with the views redrawn, even when baking throws. Stairs are skipped once the bake is
        /// cancelled.
        /// </summary>
        public void Bake()
        {
            RhinoApp.WriteLine($"Baking the terrains.");
            if (Runtime.Presets.BakeType == BakeType.SurfacePlus)
            {
                RhinoApp.RunScript("Welrolor_BakeSurfacePlus", false);
                Stair.BakeAll();
                return;
            }

            UI.BakeProgressDialog progress = new UI.BakeProgressDialog("Baking terrain");
            progress.Show();
            progress.Report(0, "Starting bake...");

            try
            {
                switch (Runtime.Presets.BakeType)
                {
                    case BakeType.Surface:
                        BakeSurface(progress);
                        break;
                    case BakeType.Mesh:
                        BakeMesh();
                        break;
                }
                if (!progress.IsCancelled) Stair.BakeAll();
                RhinoApp.WriteLine(progress.IsCancelled ? "Bake cancelled." : "Bake complete.");
            }
            finally
            {
                progress.Finish();
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
        }
        public void BakeMesh()
        {
            TerrainLayer previewOne = Runtime.ShapeData.LayersCollection[0] as TerrainLayer;
            // The first layer's calculation position selects which trimmed top surface is baked.
            int layerIndex = previewOne.GetPositionInLayerCalculation();

            List<Guid> guids = new List<Guid>();
            if (this.Analysis == AnalysisType.None)
            {
                Mesh finalComputedTrimmedMesh = CalculateTopoMesh(layerIndex);
                // The outline polylines are added but not collected into guids, so they are not
                // selected afterwards.
                foreach (Polyline edge in NakedEdgesBoundary)
                {
                    RhinoDoc.ActiveDoc.Objects.AddPolyline(edge);
                }

                List<Mesh> drapes = previewOne.DrapingMesh;

                foreach (var drape in previewOne.FeatureCollection
                    .OfType<FeatureBase>()
                    .Where(x => x.Boundary != null && x is not Stair)
                    .Select(x => x.Boundary.BoundaryMesh))
                {
                    Guid g = RhinoDoc.ActiveDoc.Objects.AddMesh(drape);
                    guids.Add(g);
                }

                // Cleans the trimmed mesh in place before it may be added.
                Geometry.CleanMesh(ref finalComputedTrimmedMesh);

                // The trimmed topography is added only when the original-topography preset is on;
                // feature meshes and drapes are added regardless.
                if (Runtime.Presets.BakeWithOriginalTopography.Active)
                {
                    Guid g = RhinoDoc.ActiveDoc.Objects.AddMesh(finalComputedTrimmedMesh);
                    guids.Add(g);
                }

                foreach (var drape in drapes)
                {
                    Guid g = RhinoDoc.ActiveDoc.Objects.AddMesh(drape);
                    guids.Add(g);
                }
            }
            else
            {
                Mesh analysisMesh = new Mesh();
                // Works on a copy, so the colouring, which unwelds the mesh for slope and aspect,
                // leaves WorkingMesh untouched.
                analysisMesh.CopyFrom(WorkingMesh);
                SetAnalysisColorToMesh(ref analysisMesh);
                Guid guid = RhinoDoc.ActiveDoc.Objects.AddMesh(analysisMesh);
                guids.Add(guid);

                // Sunlight also bakes the additional context meshes with their exposure.
                if (Analysis == AnalysisType.Sunlight)
                {
                    List<Mesh> meshes = GLShaderBase.GetAdditionalMeshes();
                    List<float[]> ratios = GLShaderBase.GetAdditionalExposureRatios();
                    // The gradient is sampled at 100 steps; if conversion yields null, 100 default
                    // Vec4 entries are used instead.
                    Vec4[] gradient = ShapeUIHelpers.ConvertToVec4(SunlightGradientControlBinding.ToArray(100)) ?? new Vec4[100];
                    int maxIndex = gradient.Length - 1;

                    // Meshes and exposure ratios are paired by index, and the shorter list sets
                    // how many are baked.
                    for (int i = 0; i < meshes.Count && i < ratios.Count; i++)
                    {
                        Mesh copy = new Mesh();
                        copy.CopyFrom(meshes[i]);
                        copy.VertexColors.CreateMonotoneMesh(Color.Black);
                        float[] r = ratios[i];
                        for (int v = 0; v < copy.Vertices.Count && v < r.Length; v++)
                        {
                            // A ratio maps onto a gradient index: 0.5 with 100 entries gives
                            // (int)(0.5 × 99) = 49, and values outside 0 to 1 clamp to 0 or 99.
                            int idx = Math.Max(0, Math.Min(maxIndex, (int)(r[v] * maxIndex)));
                            copy.VertexColors[v] = ShapeUIHelpers.Vec4ToColor(gradient[idx]);
                        }
                        Guid g = RhinoDoc.ActiveDoc.Objects.AddMesh(copy);
                        guids.Add(g);
                    }
                }
            }

            // Cutting and union polylines of every layer are added and selected with the meshes.
            if (Runtime.Presets.BakeWithCurves.Active)
            {
                List<TerrainLayer> collection = Runtime.ShapeData.LayersCollection.Cast<TerrainLayer>().ToArray().ToList();
                foreach (var layer in collection)
                {
                    foreach (Polyline polyline in layer.CuttingPolylines)
                    {
                        Guid guid = RhinoDoc.ActiveDoc.Objects.AddPolyline(polyline);
                        guids.Add(guid);
                    }
                    foreach (var polyline in layer.UnionPolylines)
                    {
                        Guid guid = RhinoDoc.ActiveDoc.Objects.AddPolyline(polyline);
                        guids.Add(guid);
                    }
                }
            }

            RhinoDoc.ActiveDoc.Objects.Select(guids);
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Writes analysis colours into the mesh's vertex colours by sampling a 100-step gradient:
        /// per vertex for elevation, per face for slope and aspect, and from read-back exposure
        /// ratios for sunlight. Other analysis types leave the mesh unchanged.
        /// </summary>
        private void SetAnalysisColorToMesh(ref Mesh mesh)
        {
            if (mesh == null) return;
            switch (Analysis)
            {
                case AnalysisType.Elevation:
                {
                    Vec4[] gradient = ShapeUIHelpers.ConvertToVec4(ElevationGradientControlBinding.ToArray(100)) ?? new Vec4[100];
                    int maxIndex = gradient.Length - 1;
                    float min = (float)ElevationGradientControlBinding.MinValue.CurrentValue;
                    float range = (float)ElevationGradientControlBinding.MaxValue.CurrentValue - min;
                    bool stepped = ElevationGradientControlBinding.Stepped;
                    mesh.VertexColors.CreateMonotoneMesh(Color.Black);
                    for (int i = 0; i < mesh.Vertices.Count; i++)
                    {
                        // Z is normalised over the gradient range and clamped: with min 10 and
                        // range 20, Z 15 gives t 0.25. An empty or inverted range paints every
                        // vertex with the first colour.
                        float t = range > 0 ? Math.Max(0f, Math.Min(1f, (mesh.Vertices[i].Z - min) / range)) : 0f;
                        // A stepped gradient truncates and a smooth one rounds: t 0.25 × 99 =
                        // 24.75 gives index 24 stepped and 25 smooth.
                        int idx = stepped ? (int)(t * maxIndex) : (int)Math.Round((double)(t * maxIndex));
                        idx = Math.Max(0, Math.Min(maxIndex, idx));
                        mesh.VertexColors[i] = ShapeUIHelpers.Vec4ToColor(gradient[idx]);
                    }
                    return;
                }
                case AnalysisType.Slope:
                {
                    Vec4[] gradient = ShapeUIHelpers.ConvertToVec4(SlopeGradientControlBinding.ToArray(100)) ?? new Vec4[100];
                    int maxIndex = gradient.Length - 1;
                    // The stored range is converted to degrees so it can be compared with face
                    // angles.
                    UI.Units.ConvertUnit(SlopeGradientControlBinding.MinValue.CurrentValue, SlopeGradientControlBinding.Unit, UI.Unit.Degree, out double minimumAngle);
                    UI.Units.ConvertUnit(SlopeGradientControlBinding.MaxValue.CurrentValue, SlopeGradientControlBinding.Unit, UI.Unit.Degree, out double maximumAngle);
                    float min = (float)minimumAngle;
                    float range = (float)maximumAngle - min;
                    // Unwelding at angle 0 gives every face its own vertices, so each face can
                    // carry one flat colour without bleeding into its neighbours.
                    mesh.Unweld(0, true);
                    mesh.VertexColors.CreateMonotoneMesh(Color.Black);
                    mesh.FaceNormals.ComputeFaceNormals();
                    for (int i = 0; i < mesh.Faces.Count; i++)
                    {
                        Vector3f normal = mesh.FaceNormals[i];
                        // Angle between the face normal and vertical, in degrees. The absolute Z
                        // treats downward-facing faces like upward ones, so a normal with Z 0.866
                        // gives 30.
                        float slope = (float)(Math.Acos(Math.Abs(normal.Z)) * (180.0 / Math.PI));
                        // The slope is mapped into the range and then floored to an index: with a
                        // range of 0 to 20, 30 degrees clamps to t 1 and index 99.
                        float t = range > 0 ? Math.Max(0f, Math.Min(1f, (slope - min) / range)) : 0f;
                        int idx = Math.Max(0, Math.Min(maxIndex, (int)(t * maxIndex)));
                        Color color = ShapeUIHelpers.Vec4ToColor(gradient[idx]);
                        MeshFace face = mesh.Faces[i];
                        mesh.VertexColors[face.A] = color;
                        mesh.VertexColors[face.B] = color;
                        mesh.VertexColors[face.C] = color;
                        // Quad faces colour their fourth vertex too.
                        if (face.IsQuad) mesh.VertexColors[face.D] = color;
                    }
                    return;
                }
                case AnalysisType.Aspect:
                {
                    Vec4[] gradient = ShapeUIHelpers.ConvertToVec4(AspectGradientControlBinding.ToArray(100)) ?? new Vec4[100];
                    int maxIndex = gradient.Length - 1;
                    // North comes in as degrees and is subtracted in radians.
                    float northRad = (float)((float)AspectNorth.CurrentValue * Math.PI / 180.0);
                    mesh.Unweld(0, true);
                    mesh.VertexColors.CreateMonotoneMesh(Color.Black);
                    mesh.FaceNormals.ComputeFaceNormals();
                    for (int i = 0; i < mesh.Faces.Count; i++)
                    {
                        Vector3f normal = mesh.FaceNormals[i];
                        // Atan2(X, Y) measures the normal's azimuth clockwise from +Y. A normal
                        // along +X gives 90 degrees, which a north of 90 turns into 0.
                        float raw = (float)(Math.Atan2(normal.X, normal.Y) - northRad);
                        while (raw < 0) raw += (float)(2 * Math.PI);
                        // One full turn spans the whole gradient: 90 degrees gives t 0.25 and
                        // index 24.
                        float t = raw / (float)(2 * Math.PI);
                        t = Math.Max(0f, Math.Min(1f, t));
                        int idx = Math.Max(0, Math.Min(maxIndex, (int)(t * maxIndex)));
                        Color color = ShapeUIHelpers.Vec4ToColor(gradient[idx]);
                        MeshFace face = mesh.Faces[i];
                        mesh.VertexColors[face.A] = color;
                        mesh.VertexColors[face.B] = color;
                        mesh.VertexColors[face.C] = color;
                        if (face.IsQuad) mesh.VertexColors[face.D] = color;
                    }
                    return;
                }
                case AnalysisType.Sunlight:
                {
                    Vec4[] gradient = ShapeUIHelpers.ConvertToVec4(SunlightGradientControlBinding.ToArray(100)) ?? new Vec4[100];
                    int maxIndex = gradient.Length - 1;
                    // Ratios come back per vertex through GLShaderBase, and null leaves the mesh
                    // uncoloured. The array needs at least as many entries as the mesh has
                    // vertices.
                    float[] ratios = GLShaderBase.ReadSunlightExposureRatios(mesh);
                    if (ratios == null) return;
                    mesh.VertexColors.CreateMonotoneMesh(Color.Black);
                    for (int v = 0; v < mesh.Vertices.Count; v++)
                    {
                        int idx = Math.Max(0, Math.Min(maxIndex, (int)(ratios[v] * maxIndex)));
                        mesh.VertexColors[v] = ShapeUIHelpers.Vec4ToColor(gradient[idx]);
                    }
                    return;
                }
                default:
                    return;
            }
        }

        /// <summary>
        /// Bakes the cut and fill volume meshes in their colours, groups them and
        /// reports the volumes in cubic metres.
        /// </summary>
        public void BakeCutAndFill()
        {
            // Nothing is baked when neither volume mesh exists and is valid; one valid mesh is
            // enough to continue.
            if ((CutVolumeMesh == null || !CutVolumeMesh.IsValid) &&
                (FillVolumeMesh == null || !FillVolumeMesh.IsValid))
            {
                RhinoApp.WriteLine("Cut/Fill: nothing to bake. Run the analysis first.");
                return;
            }

            List<Guid> guids = new List<Guid>();

            if (FillVolumeMesh != null && FillVolumeMesh.IsValid)
            {
                // The colour comes from the binding's byte channels without alpha, so the object
                // colour is opaque.
                ObjectAttributes a = new ObjectAttributes
                {
                    ColorSource = ObjectColorSource.ColorFromObject,
                    ObjectColor = Color.FromArgb(FillVolumeColor.Color.Rb, FillVolumeColor.Color.Gb, FillVolumeColor.Color.Bb),
                    Name = "Fill Volume",
                };
                guids.Add(RhinoDoc.ActiveDoc.Objects.AddMesh(FillVolumeMesh, a));
            }
            if (CutVolumeMesh != null && CutVolumeMesh.IsValid)
            {
                ObjectAttributes a = new ObjectAttributes
                {
                    ColorSource = ObjectColorSource.ColorFromObject,
                    ObjectColor = Color.FromArgb(CutVolumeColor.Color.Rb, CutVolumeColor.Color.Gb, CutVolumeColor.Color.Bb),
                    Name = "Cut Volume",
                };
                guids.Add(RhinoDoc.ActiveDoc.Objects.AddMesh(CutVolumeMesh, a));
            }

            if (guids.Count > 0)
            {
                // A group is created only when at least one mesh was added.
                int group = RhinoDoc.ActiveDoc.Groups.Add("Cut and Fill Volumes");
                foreach (Guid g in guids) RhinoDoc.ActiveDoc.Groups.AddToGroup(group, g);
            }

            // m is metres per document unit, cubed for volume. In millimetres m is 0.001, so a cut
            // of 2,000,000,000 mm³ prints as 2.0 m3.
            UI.Units.ConvertUnit(1, Runtime.DocumentUnit.Unit, UI.Unit.Meter, out double m);
            double m3 = m * m * m;
            RhinoDoc.ActiveDoc.Objects.Select(guids);
            RhinoDoc.ActiveDoc.Views.Redraw();
            RhinoApp.WriteLine($"Cut/Fill baked. Cut: {CutVolume * m3:0.0} m3, Fill: {FillVolume * m3:0.0} m3.");
        }

        /// <summary>
        /// Bakes every layer's feature boundaries and draping patches as surfaces,
        /// trimmed by the cutting boundaries of the layers before it, and optionally
        /// the original topography outside all cutting boundaries.
        /// </summary>
        public void BakeSurface(UI.BakeProgressDialog progress)
        {
            Runtime._timer = new Stopwatch();
            Runtime._timer.Start();
            PerfProbe.Begin("BakeSurface");
            RhinoApp.WriteLine(
                "Welrolor bake: " +
                $"build {DateTime.Now:HHmmss} [trim-v5 + edge-refine]");
            List<Guid>
                guids = new List<Guid>(),
                boundaryGuids = new List<Guid>();
            List<Brep>
                boundarySurfaces = new List<Brep>(),
                drapeSurfaces = new List<Brep>();
            var layers = Runtime.ShapeData.LayersCollection.Cast<TerrainLayer>().ToArray();
            List<Polyline> accumulatedCutters = new List<Polyline>(),
                          completedBoundaryCutters = new List<Polyline>();

            // One progress step per layer, plus one for the topography when it is baked.
            int stageCount = layers.Length + (Runtime.Presets.BakeWithOriginalTopography.Active ? 1 : 0);
            int stage = 0;
            Func<string, bool> refineReport = delegate (string message)
            {
                if (progress == null) return true;
                // Percent done before the current stage, capped at 99: three layers plus the
                // topography make four stages, and stage 2 reports 50. The callback returns false
                // once the dialog is cancelled; with no dialog it always returns true.
                int overall = stageCount > 0 ? Math.Min(99, (int)(100.0 * stage / stageCount)) : 0;
                progress.Report(overall, message);
                return !progress.IsCancelled;
            };

            // Layers are baked in collection order. Each layer's path features (without stairs)
            // and its drapes are compared with the union of all earlier layers' cutting polylines:
            // pieces inside it are dropped, intersecting pieces are trimmed by it, and pieces
            // outside are kept. The layer's own cutting polylines then join that union for later
            // layers.
            for (int l = 0; l < layers.Length; l++)
            {
                TerrainLayer layer = layers[l];
                layer.GetPositionInLayerCalculation();
                stage = l;
                refineReport($"Baking {layer.Name.Text}...");

                List<Polyline> unionedCuttingBoundaries = null;
                List<Curve> trimmingCurves = null;
                // The first layer has no earlier cutters, so both stay null and its pieces count
                // as outside.
                if (accumulatedCutters.Count > 0)
                {
                    unionedCuttingBoundaries = ClipperHelpers.Union(accumulatedCutters, true);
                    trimmingCurves = unionedCuttingBoundaries
                        .Select(p => (Curve)p.ToNurbsCurve()).ToList();
                }
                foreach (var p in layer.FeatureCollection
                    .OfType<WelrolorPath>().Where(p => p is not Stair))
                {
                    if (p.Boundary == null) continue;
                    Polyline polyBoundary = p.Boundary.BoundaryPolyline;
                    // Inside any cutter wins and ends the search. Intersecting one cutter is kept
                    // as the result unless a later cutter contains the boundary.
                    PolygonRelationship carve = PolygonRelationship.Outside;
                    if (unionedCuttingBoundaries != null && unionedCuttingBoundaries.Count > 0)
                        foreach (Polyline cutBoundary in unionedCuttingBoundaries)
                        {
                            var rel = ClipperHelpers.GetPolygonRelationship(polyBoundary, cutBoundary);
                            if (rel == PolygonRelationship.Inside) { carve = PolygonRelationship.Inside; break; }
                            if (rel == PolygonRelationship.Intersecting) carve = PolygonRelationship.Intersecting;
                        }
                    // Features wholly covered by an earlier layer's cuts are not baked.
                    if (carve == PolygonRelationship.Inside) continue;
                    string pathLabel = layer.Name.Text + " / " + p.Name.Text;
                    // Refined patch surface for the feature boundary; it may come back as several
                    // pieces or none.
                    var pieces = PerfProbe.Time("  CreatePatchSurfaceFromBoundaryRefined",
                        () => Geometry.CreatePatchSurfaceFromBoundaryRefined(p.Boundary, pathLabel, refineReport));
                    if (pieces.Count == 0)
                        RhinoApp.WriteLine($"Welrolor boundary [{pathLabel}]: no surface produced.");
                    else if (carve == PolygonRelationship.Outside)
                        boundarySurfaces.AddRange(pieces);
                    else if (trimmingCurves == null || trimmingCurves.Count == 0)
                    {
                        // Pieces that intersect but have no trimming curves are baked untrimmed,
                        // with a message.
                        RhinoApp.WriteLine(
                            $"Welrolor boundary [{pathLabel}]: trimmingCurves is " +
                            $"{(trimmingCurves == null ? "NULL" : "empty")} - surface baked untrimmed.");
                        boundarySurfaces.AddRange(pieces);
                    }
                    else
                    {
                        if (Geometry.TrimDebug)
                            RhinoApp.WriteLine(
                                $"Welrolor boundary [{pathLabel}]: sending {trimmingCurves.Count} curve(s) to trim.");
                        boundarySurfaces.AddRange(
                            Geometry.TrimPiecesByCurves(pieces, trimmingCurves));
                    }
                }

                bool draped = false;
                // The layer's drape is skipped when every one of its cutting polylines lies inside
                // the earlier cuts. Because All is true for an empty sequence, a layer with no
                // cutting polylines also skips its drape once earlier cutters exist.
                if (unionedCuttingBoundaries != null && layer.CuttingPolylines != null)
                    draped = layer.CuttingPolylines.All(cuttingPoly => unionedCuttingBoundaries.Any(cutBoundary =>
                        ClipperHelpers.GetPolygonRelationship(cuttingPoly, cutBoundary) == PolygonRelationship.Inside));
                if (!draped)
                {
                    string layerLabel = layer.Name.Text;
                    // Refined draping patches built from the layer's union and cutting polylines,
                    // its control points and its draping meshes.
                    foreach (var draping in PerfProbe.Time("  CreateDrapingNurbsPatchRefined (layer)",
                        () => Geometry.CreateDrapingNurbsPatchRefined(layer.UnionPolylines,
                            layer.CuttingPolylines, layer.DrapingControlPoints, layer.DrapingMesh, layerLabel,
                            refineReport)))
                    {
                        if (draping == null || !draping.IsValid) continue;
                        PolygonRelationship related = PolygonRelationship.Outside;
                        if (unionedCuttingBoundaries != null)
                        {
                            // The drape's outer loop decides its relation to the earlier cuts; a
                            // drape without an outer loop counts as outside.
                            Polyline outer = Geometry.OuterLoopPolyline(draping);
                            if (outer != null)
                                foreach (Polyline cutBoundary in unionedCuttingBoundaries)
                                {
                                    var rel = ClipperHelpers.GetPolygonRelationship(outer, cutBoundary);
                                    if (rel == PolygonRelationship.Inside) { related = PolygonRelationship.Inside; break; }
                                    if (rel == PolygonRelationship.Intersecting) related = PolygonRelationship.Intersecting;
                                }
                        }
                        if (related == PolygonRelationship.Inside)
                        {
                            // Drapes covered by earlier cuts are disposed rather than baked.
                            draping.Dispose();
                            continue;
                        }
                        if (related == PolygonRelationship.Outside)
                            drapeSurfaces.Add(draping);
                        else
                            drapeSurfaces.AddRange(
                                Geometry.TrimPiecesByCurves(new List<Brep> { draping }, trimmingCurves));
                    }
                }
                // Stair footprints of this layer are cut out of the drapes.
                Stair.PunchFootprints(layer, drapeSurfaces);

                // Both lists get this layer's cutting polylines: accumulatedCutters trims later
                // layers, and completedBoundaryCutters bounds the topography patch.
                accumulatedCutters.AddRange(layer.CuttingPolylines);
                completedBoundaryCutters.AddRange(layer.CuttingPolylines);

                if (Runtime.Presets.BakeWithCurves.Active)
                {
                    foreach (Polyline polyline in layer.CuttingPolylines)
                        guids.Add(RhinoDoc.ActiveDoc.Objects.AddPolyline(polyline));
                    foreach (Polyline union in layer.UnionPolylines)
                        guids.Add(RhinoDoc.ActiveDoc.Objects.AddPolyline(union));
                }
            }
            if (Runtime.Presets.BakeWithOriginalTopography.Active)
            {
                stage = layers.Length;
                refineReport("Baking terrain...");

                // Union of every layer's cutting polylines. The loops are added to the document
                // but not to guids, so they are not selected.
                var completedBoundaryNaked = ClipperHelpers.Union(completedBoundaryCutters, true);
                foreach (Polyline polyline in completedBoundaryNaked)
                    RhinoDoc.ActiveDoc.Objects.AddPolyline(polyline);

                // Patches the original topography inside the first outline loop, leaving out the
                // unioned cut loops.
                foreach (var brep in PerfProbe.Time("CreatePatchFromMeshRefined (topography)",
                    () => Geometry.CreatePatchFromMeshRefined(NakedEdgesBoundary[0],
                        GetTopographyMesh(0),
                        completedBoundaryNaked,
                        refineReport)))
                {
                    if (brep != null && brep.IsValid)
                        guids.Add(RhinoDoc.ActiveDoc.Objects.AddBrep(brep));
                }
            }
            var boundaryGuidsList = new List<Guid>();
            var drapeGuidsList = new List<Guid>();

            PerfProbe.Count("boundary surfaces", boundarySurfaces.Count);
            PerfProbe.Count("draping surfaces", drapeSurfaces.Count);

            // Boundary surfaces and drapes are added to the document only now, after all layers,
            // and only when valid.
            foreach (var brep in boundarySurfaces)
            {
                if (brep == null || !brep.IsValid) continue;
                Guid id = RhinoDoc.ActiveDoc.Objects.AddBrep(brep);
                boundaryGuidsList.Add(id);
                guids.Add(id);
            }
            foreach (var brep in drapeSurfaces)
            {
                if (brep == null || !brep.IsValid) continue;
                Guid id = RhinoDoc.ActiveDoc.Objects.AddBrep(brep);
                drapeGuidsList.Add(id);
                guids.Add(id);
            }

            if (boundaryGuids.Count > 0)
            {
                int g = RhinoDoc.ActiveDoc.Groups.Add("check Surfaces");
                foreach (var a in boundaryGuids) RhinoDoc.ActiveDoc.Groups.AddToGroup(g, a);
            }
            // Feature surfaces and drapes get separate groups, each created only when it has
            // members.
            if (boundaryGuidsList.Count > 0)
            {
                int BoundaryGroup = RhinoDoc.ActiveDoc.Groups.Add("Boundary Surfaces");
                foreach (var id in boundaryGuidsList)
                    RhinoDoc.ActiveDoc.Groups.AddToGroup(BoundaryGroup, id);
            }
            if (drapeGuidsList.Count > 0)
            {
                int drapeGroup = RhinoDoc.ActiveDoc.Groups.Add("Draping Surfaces");
                foreach (var id in drapeGuidsList)
                    RhinoDoc.ActiveDoc.Groups.AddToGroup(drapeGroup, id);
            }
            Runtime._timer?.Stop();
            PerfProbe.End();
            // Elapsed time as hours, minutes, seconds and milliseconds; the colons are escaped
            // because TimeSpan custom formats require it.
            RhinoApp.WriteLine($"Finished Baking in {Runtime._timer.Elapsed:hh\\:mm\\:ss\\.fff}");
            RhinoDoc.ActiveDoc.Objects.Select(guids);
            RhinoDoc.ActiveDoc.Views.Redraw();
        }
        #endregion

        #region Visualisation / Bake Functions


        /// <summary>
        /// One-shot idle handler: it unsubscribes itself and turns redraw back on, ending the pause
        /// that OnTransform begins.
        /// </summary>
        private void DelayToRedraw(object sender, EventArgs e)
        {
            RhinoApp.Idle -= DelayToRedraw;
            RhinoDoc.ActiveDoc.Views.EnableRedraw(true, true, true);
        }
        /// <summary>
        /// Draws the outline loops in black at width 4 and, outside a drag, the active layer's
        /// cutting polylines; during a drag, DrawOverlay draws those instead. The terrain mesh
        /// itself is not drawn here.
        /// </summary>
        public void OnDraw(object sender, DrawEventArgs e)
        {
            if (!Visible.Active || TopoMeshWithHole == null) return;

            // Clean-terrain mode uses a fixed colour; otherwise the preset terrain colour is used.
            Color color = Runtime.ShowCleanTerrain ? Color.FromArgb(255, 229, 196, 168) : Runtime.Presets.Colors.TerrainMeshColorOrange;

            // The cached material is recoloured on each draw. It must already exist, so
            // InitiateEventsAndBoundaries has to have run first.
            _cachedBoundaryMaterial.Diffuse = color;
            _cachedBoundaryMaterial.Specular = color;

            if (NakedEdgesBoundary != null)
            {
                Color lineStroke = Color.Black;
                foreach (var poly in NakedEdgesBoundary)
                {
                    if (poly != null && poly.Count >= 2)
                        e.Display.DrawPolyline(poly, lineStroke, 4);
                }
            }
            if (!Runtime.WelrolorEditMode.Dragging) DrawCuttingPolyline(e);
        }

        /// <summary>
        /// Removes the display mesh, detaches the handlers, then disposes the bound custom object,
        /// which must be set.
        /// </summary>
        public void Dispose()
        {
            GLShaderBase.RemoveMeshForDisplay(this);
            UnhookEvents();
            CustomTerrain.Dispose();
        }

        public void ReplaceTerrain(Mesh mesh)
        {
        }
        #endregion Visualisation
        #region Event Methods

        internal void OnMouseHover(EventArgs e)
        {
            Hovered = true;
        }

        internal void OnMouseEnter(EventArgs e)
        {
        }

        internal void OnMouseLeave(EventArgs e)
        {
            Hovered = false;
        }

        internal void OnRightClicked(EventArgs e)
        {
        }

        internal void OnMouseDown(EventArgs e)
        {

        }

        internal void OnMouseUp(EventArgs e)
        {

        }

        /// <summary>
        /// Only one terrain is registered at a time: any existing first entry is removed before
        /// this one is added, then the interface button is refreshed and a mesh update is
        /// scheduled.
        /// </summary>
        internal void OnAddingToDocument()
        {
            if (Runtime.ShapeData.Terrain.Count > 0)
            {
                Runtime.ShapeData.Terrain.RemoveAt(0);
            }
            Runtime.ShapeData.Terrain.Add(this);
            // The outliner's header shows the terrain in place of its "Click To Set A Terrain!".
            Interface.ShapePanel?.UpdateTerrainButton();
            Runtime.ComputeTerrain.DelayToUpdateMesh(-1);
        }

        /// <summary>
        /// Samples sun directions over the chosen months and hours, gathers the occluding context
        /// meshes, and runs the sunlight analysis through GLShaderBase over WorkingMesh, which must
        /// already be built.
        /// </summary>
        public void ComputeSunlight()
        {
            double lat = Runtime.ShapeData.Latitude.CurrentValue;
            double lon = Runtime.ShapeData.Longitude.CurrentValue;
            UI.NumericalBinding utcBinding = Runtime.ShapeData.GetUtcOffset();
            double utcOffset = utcBinding.CurrentValue;

            int hourMin = (int)HourDurationMin.CurrentValue;
            // The hour range is half-open and at least one hour wide: 8 and 18 sample hours 8 to
            // 17, and equal values such as 12 and 12 still sample hour 12.
            int hourMax = Math.Max((int)HourDurationMax.CurrentValue, hourMin + 1);
            int monthMin = (int)MonthDurationMin.CurrentValue;
            // Months are inclusive. A minimum above the maximum gives no directions, and a month
            // outside 1 to 12 makes the DateTime constructor throw.
            int monthMax = (int)MonthDurationMax.CurrentValue;

            List<Vector3d> directions = new List<Vector3d>();

            for (int m = monthMin; m <= monthMax; m++)
            {
                // One fixed day per month at midnight UTC; the hours are added to it below.
                DateTime date = new DateTime(2020, m, 21, 0, 0, 0, DateTimeKind.Utc);

                for (int h = hourMin; h < hourMax; h++)
                {
                    // Adds half an hour to sample mid-hour and subtracts the UTC offset to get UTC
                    // time: at offset +2, hour 8 becomes 6.5 hours after UTC midnight, which is
                    // 08:30 local.
                    DateTime localTime = date.AddHours(h + 0.5 - utcOffset);
                    Vector3d dir = -Sun.SunDirection(lat, lon, localTime);

                    // Only samples whose negated direction points upward are kept, so hours 8 to
                    // 18 over twelve months give at most 120 directions.
                    if (dir.Z > 0)
                    {
                        directions.Add(dir);
                    }
                }
            }
            
            // ---- Context occlusion data ----
            GLShaderBase.AddContextMesh(
                Geometry.ConvertObjRefsToMesh(BlockingObjects.Select(id => new ObjRef(RhinoDoc.ActiveDoc, id))));

            // Additional context - meshes, breps and extrusions occlude too.
            List<Mesh> additional = new List<Mesh>();
            // Each additional context object is meshed according to its geometry kind; ids no
            // longer in the document are skipped.
            foreach (var id in AdditionalContextObjects)
            {
                RhinoObject ro = RhinoDoc.ActiveDoc.Objects.FindId(id);
                if (ro == null) continue;
                Mesh m = null;
                GeometryBase geo = ro.Geometry;
                if (geo is Mesh directMesh)
                    m = directMesh.DuplicateMesh();
                else if (geo is Brep brep)
                {
                    // Breps are meshed with density 0.1 and edges no longer than 2 units, and all
                    // resulting parts are merged into one mesh.
                    MeshingParameters mp = new MeshingParameters(0.1);
                    mp.MaximumEdgeLength = 2.0;
                    Mesh[] parts = Mesh.CreateFromBrep(brep, mp);
                    if (parts != null && parts.Length > 0)
                    {
                        m = new Mesh();
                        foreach (var part in parts) m.Append(part);
                    }
                }
                else if (geo is Extrusion extrusion)
                {
                    // Extrusions are turned into breps first and then meshed the same way.
                    Brep extrusionBrep = extrusion.ToBrep();
                    if (extrusionBrep != null)
                    {
                        MeshingParameters mp = new MeshingParameters(0.1);
                        mp.MaximumEdgeLength = 2.0;
                        Mesh[] parts = Mesh.CreateFromBrep(extrusionBrep, mp);
                        if (parts != null && parts.Length > 0)
                        {
                            m = new Mesh();
                            foreach (var part in parts) m.Append(part);
                        }
                    }
                }
                if (m == null) continue;
                // Normals are computed on every context mesh before it is handed over.
                m.Normals.ComputeNormals();
                additional.Add(m);
            }
            GLShaderBase.SetAdditionalMeshes(additional);
            GLShaderBase.ComputeSunlightAnalysis(directions.ToArray(), this);
            // Reads WorkingMesh, so this throws if no display mesh has been built yet.
            GLShaderBase.SetSunlightVertexCount(WorkingMesh.Vertices.Count);
        }
        /// <summary>
        /// Applies a document transform. Solids, display meshes, boundary loops and the bounding
        /// box are moved in place, while derived top surfaces and trim results are cleared so they
        /// are rebuilt from the moved solids. Redraw is paused until the next idle.
        /// </summary>
        internal void OnTransform(Transform transform)
        {
            // Hold redraws until the next idle so a drag does not redraw on every transform.
            RhinoDoc.ActiveDoc.Views.EnableRedraw(false, false, false);
            RhinoApp.Idle += DelayToRedraw;

            foreach (var tempMeshes in TopographyMeshesSolid)
            {
                // Solids are transformed rather than cleared, so the layer geometry survives the
                // move.
                tempMeshes?.Transform(transform);
            }
            // The derived caches are rebuilt from the transformed solids.
            for (int i = 0; i < _topographyMeshesCache.Length; i++)
            {
                _topographyMeshesCache[i] = null;
                _topoResultCache[i] = null;
                _topoResultSource[i] = null;
                _topoResultKey[i] = null;
            }
            TopoMeshWithHole?.Transform(transform);
            // The display mesh moves along so the GL display follows the terrain.
            WorkingMesh?.Transform(transform);
            TransformPolylines(NakedEdgesBoundary, transform);
            TransformPolylines(NakedEdgesBoundaryDeflated, transform);
            TransformPolylines(NakedEdgesBoundaryDeflatedSmall, transform);
            // BoundingBox is a field, so Transform updates the stored box itself, which becomes
            // the axis-aligned box around the transformed corners.
            BoundingBox.Transform(transform);
            InvalidateLegendAnalysisValues();
        }

        /// <summary>
        /// Transforms every polyline of the list in place.
        /// </summary>
        private static void TransformPolylines(List<Polyline> polylines, Transform transform)
        {
            // Polyline is a reference type, so the entries change in place. A null list and null
            // entries are skipped.
            if (polylines == null) return;
            for (int i = 0; i < polylines.Count; i++)
            {
                if (polylines[i] != null) polylines[i].Transform(transform);
            }
        }

        /// <summary>
        /// Detaches the handlers, removes the first registered terrain, refreshes the button and
        /// drops the display mesh.
        /// </summary>
        internal void OnDeletingFromDocument()
        {
            UnhookEvents();
            if (Runtime.ShapeData.Terrain.Count > 0)
            {
                Runtime.ShapeData.Terrain.RemoveAt(0);
            }
            Interface.ShapePanel?.UpdateTerrainButton();
            GLShaderBase.RemoveMeshForDisplay(this);
        }

        internal void OnReplacing()
        {
        }

        /// <param name="shpCrv"></param>
        internal void OnCopying(CustomTerrainObject shpCrv)
        {
        }

        /// <param name="context"></param>
        /// <returns></returns>
        internal IEnumerable<ObjRef> OnOverridePick(PickContext context)
        {
            return null;
        }

        /// <summary>
        /// A locked terrain cannot be picked; otherwise the pick returns the bound object.
        /// </summary>
        internal IEnumerable<ObjRef> OnPick(PickContext context)
        {
            if (Locked.Active)
            {
                return null;
            }

            return new ObjRef[] { new ObjRef(CustomTerrain) };
        }

        internal void OnSelectionChanged()
        {
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Builds a fresh Terrain from a copy of the bound object's mesh. Runtime.Busy is raised
        /// meanwhile, so GradientControlBinding_PropertyChanged ignores any events raised during
        /// construction.
        /// </summary>
        internal Terrain CreateDeepCopy()
        {
            Mesh mesh = new Mesh();
            mesh.CopyFrom(CustomTerrain.MeshGeometry);

            Runtime.Busy = true;
            Terrain Terrain = new Terrain(mesh);
            Runtime.Busy = false;

            return Terrain;
        }

        internal void ReadFromDeepCopy(Terrain deepCopy)
        {
        }
        #endregion

        /// <summary>
        /// Detaches the handlers that InitiateEventsAndBoundaries and InitializeAnalyses attach to
        /// the bindings, the display pipeline and the edit mode. The analysis and contour bindings
        /// must exist when it runs.
        /// </summary>
        public void UnhookEvents()
        {
            Selected.PropertyChanged -= Selected_PropertyChanged;
            DisplayPipeline.CalculateBoundingBox -= DisplayPipeline_CalculateBoundingBox;
            TopographyColor.PropertyChanged -= Color_PropertyChanged;
            ConnectionMeshColor.PropertyChanged -= Color_PropertyChanged;
            FeatureColor.PropertyChanged -= Color_PropertyChanged;
            Runtime.WelrolorEditMode.DraggingEnded -= WelrolorEditMode_DraggingEnded;
            Runtime.WelrolorEditMode.DraggingStarted -= WelrolorEditMode_DraggingStarted;
            ElevationGradientControlBinding.PropertyChanged -= GradientControlBinding_PropertyChanged;
            SlopeGradientControlBinding.PropertyChanged -= GradientControlBinding_PropertyChanged;
            SlopeGradientControlBinding.MinValue.PropertyChanged -= SlopeRange_PropertyChanged;
            SlopeGradientControlBinding.MaxValue.PropertyChanged -= SlopeRange_PropertyChanged;
            AspectGradientControlBinding.PropertyChanged -= GradientControlBinding_PropertyChanged;
            ContourMajorInterval.PropertyChanged -= ContourMajorInterval_PropertyChanged;
            ContourInterval.PropertyChanged -= ContourMinorInterval_PropertyChanged;
            IsContourOn.PropertyChanged -= IsContourOn_PropertyChanged;
            HourDurationMin.PropertyChanged -= GradientControlBinding_PropertyChanged;
            HourDurationMax.PropertyChanged -= GradientControlBinding_PropertyChanged;
            MonthDurationMin.PropertyChanged -= GradientControlBinding_PropertyChanged;
            MonthDurationMax.PropertyChanged -= GradientControlBinding_PropertyChanged;
        }
        /// <summary>
        /// Wires the handlers and creates the boundary material and the analysis bindings; it runs
        /// from the constructor and again after loading.
        /// </summary>
        public override void InitiateEventsAndBoundaries()
        {
            // Removing each handler before adding it keeps it attached only once, even when this
            // method runs repeatedly.
            TopographyColor.PropertyChanged -= Color_PropertyChanged;
            TopographyColor.PropertyChanged += Color_PropertyChanged;
            ConnectionMeshColor.PropertyChanged -= Color_PropertyChanged;
            ConnectionMeshColor.PropertyChanged += Color_PropertyChanged;
            FeatureColor.PropertyChanged -= Color_PropertyChanged;
            FeatureColor.PropertyChanged += Color_PropertyChanged;
            Selected.PropertyChanged -= Selected_PropertyChanged;
            Selected.PropertyChanged += Selected_PropertyChanged;
            DisplayPipeline.CalculateBoundingBox -= DisplayPipeline_CalculateBoundingBox;
            DisplayPipeline.CalculateBoundingBox += DisplayPipeline_CalculateBoundingBox;
            Runtime.WelrolorEditMode.DraggingEnded += WelrolorEditMode_DraggingEnded;
            Runtime.WelrolorEditMode.DraggingStarted += WelrolorEditMode_DraggingStarted;
            InitializeBoundaryDisplayMaterials();

            //Analysis - the gradient controls are created before their
            //PropertyChanged handlers are attached, so their initial
            //assignments do not fire the handlers.
            InitializeAnalyses();
        }

        /// <summary>
        /// When a drag starts, the registered terrain switches to the drag display without the
        /// dragged feature, which is taken from the hovered curve or boundary. An overlay then
        /// takes over drawing the cutting polylines.
        /// </summary>
        public void WelrolorEditMode_DraggingStarted(object sender, EventArgs e)
        {
            var terrain = Runtime.ShapeData.Terrain.FirstOrDefault() as Terrain;
            if (terrain == null) return;
            TerrainLayer active = Runtime.ShapeData.GetActiveLayer(out int _);
            if (active == null) return;

            FeatureBase draggedFeature = WelrolorCurveMouseInteractions.CurveHovered?.Binding as FeatureBase
                                         ?? WelrolorCurveMouseInteractions.BoundaryHovered?.ParentFeatureBase;
            terrain.UpdateGLDisplayForDrag(active, draggedFeature);
            // Removing before adding keeps a single overlay handler across repeated drag starts.
            DisplayPipeline.DrawOverlay -= DrawOverlay;
            DisplayPipeline.DrawOverlay += DrawOverlay;
        }

        /// <summary>
        /// Draws the cutting polylines during a drag and unsubscribes itself on the first draw
        /// after dragging ends.
        /// </summary>
        private void DrawOverlay(object sender, DrawEventArgs e)
        {
            if (!Runtime.WelrolorEditMode.Dragging)
            {
                DisplayPipeline.DrawOverlay -= DrawOverlay;
                return;
            }
            DrawCuttingPolyline(e);
        }

        /// <summary>
        /// After a drag the full display rebuild runs and the overlay is detached.
        /// </summary>
        public void WelrolorEditMode_DraggingEnded(object sender, EventArgs e)
        {
            var terrain = Runtime.ShapeData.Terrain.FirstOrDefault() as Terrain;
            if (terrain == null) return;
            TerrainLayer active = Runtime.ShapeData.GetActiveLayer(out int _);
            if (active == null) return;

            terrain.UpdateGLDisplay(active);
            DisplayPipeline.DrawOverlay -= DrawOverlay;
        }

        /// <summary>
        /// Draws the active layer's cutting polylines in the preset curve colour at width 4, unless
        /// clean-terrain mode is on.
        /// </summary>
        private void DrawCuttingPolyline(DrawEventArgs e)
        {
            TerrainLayer layer = Runtime.ShapeData.GetActiveLayer(out int _);
            if (!Runtime.ShowCleanTerrain)
            {
                if (layer?.CuttingPolylines != null)
                {
                    foreach (Polyline polyline in layer.CuttingPolylines)
                    {
                        e.Display.DrawPolyline(polyline.ToArray(), Runtime.Presets.Colors.CurveColor, 4);
                    }
                }
            }
        }
        #region Properties Changed - related methods

        /// <summary>
        /// Sends the registered terrain's four mesh colours, not necessarily this instance's, in
        /// tag order 0 to 3.
        /// </summary>
        private void Color_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(Runtime.ShapeData.Terrain.FirstOrDefault() is Terrain terrain)) return;

            GLShaderBase.UpdateVec4UniformValue("mesh_colors", new[] {
                ShapeUIHelpers.ConvertToVec4(terrain.TopographyColor.Color),
                ShapeUIHelpers.ConvertToVec4(terrain.ConnectionMeshColor.Color),
                ShapeUIHelpers.ConvertToVec4(terrain.FeatureColor.Color),
                ShapeUIHelpers.ConvertToVec4(terrain.WallColor.Color) }, terrain);


            RhinoDoc.ActiveDoc?.Views.Redraw();
        }
        /// <summary>
        /// Material coloured with the same choice OnDraw makes, without shine and single-sided.
        /// </summary>
        private void InitializeBoundaryDisplayMaterials()
        {
            Color color = Runtime.ShowCleanTerrain ? Color.FromArgb(255, 229, 196, 168) : Runtime.Presets.Colors.TerrainMeshColorOrange;
            _cachedBoundaryMaterial = new DisplayMaterial(color);
            _cachedBoundaryMaterial.Diffuse = color;
            _cachedBoundaryMaterial.Specular = color;
            _cachedBoundaryMaterial.Shine = 0;
            _cachedBoundaryMaterial.IsTwoSided = false;
        }
        /// <summary>
        /// Creates the analysis bindings that are missing and hooks their change handlers.
        /// </summary>
        private void InitializeAnalyses()
        {
            if (ElevationGradientControlBinding == null)
            {
                ElevationGradientControlBinding = new UI.GradientBinding(UI.Settings.Instance.Gradients.SpringFlowers);
            }
            if (SlopeGradientControlBinding == null)
            {
                SlopeGradientControlBinding = new UI.GradientBinding(UI.Settings.Instance.Gradients.Rastafari);
                // The default slope maximum is 2 percent converted to degrees, while the display
                // shows percent.
                UI.Units.ConvertUnit(2, UI.Unit.Percent, UI.Unit.Degree, out double currentMax);
                SlopeGradientControlBinding.Unit = UI.Unit.Degree;
                SlopeGradientControlBinding.MaxValue.CurrentValue = currentMax;
                SlopeGradientControlBinding.MinValue.CurrentValue = 0;
                SlopeGradientControlBinding.DisplayUnit = UI.Unit.Percent;
                SlopeGradientControlBinding.Decimal.CurrentValue = 0;
                SlopeGradientControlBinding.Stepped = true;
                // Stop positions along the gradient are 0, 0.055, 0.3, 0.5 and 1.
                SlopeGradientControlBinding.Stops[0] = new UI.GradientStop(0 / 20f, SlopeGradientControlBinding.Stops[0].Color);
                SlopeGradientControlBinding.Stops[1] = new UI.GradientStop(0.055f, SlopeGradientControlBinding.Stops[1].Color);
                SlopeGradientControlBinding.Stops[2] = new UI.GradientStop(6 / 20f, SlopeGradientControlBinding.Stops[2].Color);
                SlopeGradientControlBinding.Stops[3] = new UI.GradientStop(10 / 20f, SlopeGradientControlBinding.Stops[3].Color);
                SlopeGradientControlBinding.Stops[4] = new UI.GradientStop(20 / 20f, SlopeGradientControlBinding.Stops[3].Color);
            }

            //The slope range is kept in degrees - convert a range stored in another unit
            if (SlopeGradientControlBinding.Unit != UI.Unit.Degree)
            {
                UI.Unit toUnit = UI.Unit.Degree;
                UI.Unit fromUnit = SlopeGradientControlBinding.DisplayUnit;
                // Both ends are converted from the stored unit to degrees. The display unit keeps
                // the old setting unless it was degrees, in which case it becomes percent.
                UI.Units.ConvertUnit(SlopeGradientControlBinding.MinValue.CurrentValue, SlopeGradientControlBinding.Unit, toUnit, out double currentMin);
                UI.Units.ConvertUnit(SlopeGradientControlBinding.MaxValue.CurrentValue, SlopeGradientControlBinding.Unit, toUnit, out double currentMax);
                SlopeGradientControlBinding.Unit = UI.Unit.Degree;
                SlopeGradientControlBinding.MinValue.CurrentValue = currentMin;
                SlopeGradientControlBinding.MaxValue.CurrentValue = currentMax;
                SlopeGradientControlBinding.DisplayUnit = fromUnit == UI.Unit.Degree ? UI.Unit.Percent : fromUnit;
                SlopeGradientControlBinding.Decimal.CurrentValue = SlopeGradientControlBinding.DisplayUnit == UI.Unit.Degree ? 1 : 0;
            }

            if (AspectGradientControlBinding == null)
            {
                AspectGradientControlBinding = new UI.GradientBinding(UI.Settings.Instance.Gradients.Aspect);
                AspectGradientControlBinding.Stepped = true;
            }

            if(SunlightGradientControlBinding == null)
            {
                SunlightGradientControlBinding = new UI.GradientBinding(UI.Settings.Instance.Gradients.Sunlight);
                SunlightGradientControlBinding.Stepped = true;

                // The hour and month windows get their defaults only together with a new sunlight
                // gradient.
                HourDurationMin = new UI.NumericalBinding { CurrentValue = 8 };
                HourDurationMax = new UI.NumericalBinding { CurrentValue = 18 };
                MonthDurationMin = new UI.NumericalBinding { CurrentValue = 1 };
                MonthDurationMax = new UI.NumericalBinding { CurrentValue = 12 };
            }

            // Window changes go through the gradient handler, which recomputes sunlight when a
            // CurrentValue changes.
            HourDurationMin.PropertyChanged -= GradientControlBinding_PropertyChanged;
            HourDurationMin.PropertyChanged += GradientControlBinding_PropertyChanged;
            HourDurationMax.PropertyChanged -= GradientControlBinding_PropertyChanged;
            HourDurationMax.PropertyChanged += GradientControlBinding_PropertyChanged;
            MonthDurationMin.PropertyChanged -= GradientControlBinding_PropertyChanged;
            MonthDurationMin.PropertyChanged += GradientControlBinding_PropertyChanged;
            MonthDurationMax.PropertyChanged -= GradientControlBinding_PropertyChanged;
            MonthDurationMax.PropertyChanged += GradientControlBinding_PropertyChanged;

            ElevationGradientControlBinding.PropertyChanged -= GradientControlBinding_PropertyChanged;
            ElevationGradientControlBinding.PropertyChanged += GradientControlBinding_PropertyChanged;
            SlopeGradientControlBinding.PropertyChanged -= GradientControlBinding_PropertyChanged;
            SlopeGradientControlBinding.PropertyChanged += GradientControlBinding_PropertyChanged;
            AspectGradientControlBinding.PropertyChanged -= GradientControlBinding_PropertyChanged;
            AspectGradientControlBinding.PropertyChanged += GradientControlBinding_PropertyChanged;
            SunlightGradientControlBinding.PropertyChanged -= GradientControlBinding_PropertyChanged;
            SunlightGradientControlBinding.PropertyChanged += GradientControlBinding_PropertyChanged;
            // A manual range is the user's now - the automatic fit stops repeating itself.
            SlopeGradientControlBinding.MinValue.PropertyChanged -= SlopeRange_PropertyChanged;
            SlopeGradientControlBinding.MinValue.PropertyChanged += SlopeRange_PropertyChanged;
            SlopeGradientControlBinding.MaxValue.PropertyChanged -= SlopeRange_PropertyChanged;
            SlopeGradientControlBinding.MaxValue.PropertyChanged += SlopeRange_PropertyChanged;

            //Context
            BlockingObjects.CollectionChanged += (s, e) =>
            {
                // The button text follows the count, for example "(Total: 3)" for three objects.
                Interface.BlockingObjectsBinding.Text = BlockingObjects.Count == 0 ? "Select Blocking Objects" : $"(Total: {BlockingObjects.Count})";
            };
            AdditionalContextObjects.CollectionChanged += (s, e) =>
            {
                Interface.AdditionalContextBinding.Text = AdditionalContextObjects.Count == 0 ? "Select Additional Context" : $"(Total: {AdditionalContextObjects.Count})";
            };

            //Contours
            if(IsContourOn == null)
            {
                IsContourOn = new UI.BooleanBinding { Active = true };
            }
            if(ContourColor == null)
            {
                ContourColor = new UI.ColorBinding(Eto.Drawing.Color.FromArgb(25, 25, 25, 150));
            }
            if(ContourInterval == null)
            {
                // Minor interval from 0.01 to 2 m with a default of 0.5; with the major default of
                // 4, every fourth line is major.
                ContourInterval = new UI.NumericalBinding { Name = "Interval", Unit = UI.Unit.Meter, MinAllowedValue = 0.01, MinValue = 0.01, MaxValue = 2, CurrentValue = 0.5, Increment = 0.1, NonNegative = true };
            }
            if (ContourMajorInterval == null)
            {
                ContourMajorInterval = new UI.NumericalBinding { Name = "Major Interval", Unit = UI.Unit.None, MinAllowedValue = 1, MinValue = 2, MaxValue = 10, CurrentValue = 4, Increment = 1, NonNegative = true };
            }
            ContourColor.PropertyChanged += ContourColor_PropertyChanged;
            ContourMajorInterval.PropertyChanged += ContourMajorInterval_PropertyChanged;
            ContourInterval.PropertyChanged += ContourMinorInterval_PropertyChanged;
            IsContourOn.PropertyChanged += IsContourOn_PropertyChanged;

            //Aspect
            if(AspectNorth == null)
            {
                AspectNorth = new UI.NumericalBinding { Name = "North", Unit = UI.Unit.Degree, MinAllowedValue = 0, MinValue = 0, MaxValue = 360, MaxAllowedValue=360, CurrentValue = 0, Increment = 1, NonNegative = true };
            }

            //CutAndFill
            if(CutFillFidelity == null)
            {
                // Fidelity ranges from 0.01 to 1 m with a default of 0.5; transparency ranges from
                // 0 to 100 with a default of 25.
                CutFillFidelity = new UI.NumericalBinding { Name = "Fidelity", Unit = UI.Unit.Meter, MinAllowedValue = 0.01, MinValue = 0.01, MaxValue = 1, CurrentValue = 0.5, Increment = 0.01, NonNegative = true };
            }
            if(CutFillTransparency == null)
            {
                CutFillTransparency = new UI.NumericalBinding { Name = "Transparency", Unit = UI.Unit.None, MinAllowedValue = 0, MinValue = 0, MaxValue = 100, MaxAllowedValue=100, CurrentValue = 25, Increment = 5, NonNegative = true };
            }
            // Changes to the cut/fill colours or the transparency only need a redraw.
            CutVolumeColor.PropertyChanged -= CutFill_RedrawOnly_PropertyChanged;
            CutVolumeColor.PropertyChanged += CutFill_RedrawOnly_PropertyChanged;
            FillVolumeColor.PropertyChanged -= CutFill_RedrawOnly_PropertyChanged;
            FillVolumeColor.PropertyChanged += CutFill_RedrawOnly_PropertyChanged;
            CutFillTerrainColor.PropertyChanged -= CutFill_RedrawOnly_PropertyChanged;
            CutFillTerrainColor.PropertyChanged += CutFill_RedrawOnly_PropertyChanged;
            CutFillTransparency.PropertyChanged -= CutFill_RedrawOnly_PropertyChanged;
            CutFillTransparency.PropertyChanged += CutFill_RedrawOnly_PropertyChanged;
        }

        private void CutFill_RedrawOnly_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }
        /// <summary>
        /// Minor and major contour lines both take the single contour colour.
        /// </summary>
        private void ContourColor_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            GLShaderBase.UpdateVec4UniformValue("minorColor", new Vec4[] { ShapeUIHelpers.ConvertToVec4(ContourColor.Color) }, this);
            GLShaderBase.UpdateVec4UniformValue("majorColor", new Vec4[] { ShapeUIHelpers.ConvertToVec4(ContourColor.Color) }, this);
            RhinoDoc.ActiveDoc.Views.Redraw();
        }
        private void IsContourOn_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RhinoDoc.ActiveDoc.Views.Redraw();
        }
        /// <summary>
        /// The major spacing is the product of both values, so a minor change resends it as well:
        /// 0.25 × 4 gives 1.0.
        /// </summary>
        private void ContourMinorInterval_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            GLShaderBase.UpdateUniformValue("interval", (float)ContourInterval.CurrentValue, this);
            GLShaderBase.UpdateUniformValue("majorInterval", (float)(ContourMajorInterval.CurrentValue * ContourInterval.CurrentValue), this);
            RhinoDoc.ActiveDoc.Views.Redraw();
        }
        private void ContourMajorInterval_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            GLShaderBase.UpdateUniformValue("majorInterval", (float)(ContourMajorInterval.CurrentValue * ContourInterval.CurrentValue), this);
            RhinoDoc.ActiveDoc.Views.Redraw();


        }

        /// <summary>
        /// Only CurrentValue changes made outside the automatic fit mark the range as user-set.
        /// </summary>
        private void SlopeRange_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_applyingSlopeAutoRange) return;
            if (e.PropertyName != "CurrentValue") return;
            SlopeRangeUserOverridden = true;
        }

        /// <summary>
        /// Fits the maximum of the slope gradient to the slopes the ground actually has,
        /// read off the 98th percentile of the face slopes so a single cliff or overhang
        /// face cannot swallow the range, at least 2 and at most 75 degrees, and rounded
        /// up to a tidy value. Skipped once the user set the range, unless forced.
        /// </summary>
        internal void FitSlopeRangeToTerrain(bool force = false)
        {
            // Returns without fitting when the binding is missing, the user has set the range and
            // no force is given, or there is no mesh to measure.
            if (SlopeGradientControlBinding == null) return;
            if (SlopeRangeUserOverridden && !force) return;

            Mesh mesh = WorkingMesh;
            if (mesh == null || mesh.Faces.Count == 0) return;

            // Face normals are computed only when their count does not match the face count.
            if (mesh.FaceNormals.Count != mesh.Faces.Count)
                mesh.FaceNormals.ComputeFaceNormals();

            double[] slopes = new double[mesh.Faces.Count];
            for (int i = 0; i < slopes.Length; i++)
            {
                double z = Math.Abs(mesh.FaceNormals[i].Z);
                // Float normals can exceed 1 slightly, which would make Acos return NaN.
                if (z > 1) z = 1;
                slopes[i] = Math.Acos(z) * (180.0 / Math.PI);
            }
            // Sorting ascending lets a single index pick the percentile.
            System.Array.Sort(slopes);
            // 98th percentile rather than the maximum - one vertical wall or overhang
            // face in the mesh otherwise claims the whole band for itself.
            int idx = (int)Math.Floor(slopes.Length * 0.98);
            // Example: 1,000 faces give index 980 and a single face gives index 0; the clamps keep
            // the index inside the array.
            if (idx > slopes.Length - 1) idx = slopes.Length - 1;
            if (idx < 0) idx = 0;

            // The percentile slope is clamped to 2 to 75 degrees and converted to the binding's
            // stored unit.
            UI.Units.ConvertUnit(Math.Max(2, Math.Min(75, slopes[idx])), UI.Unit.Degree, SlopeGradientControlBinding.Unit, out double target);
            if (double.IsNaN(target) || double.IsInfinity(target) || target <= 0) return;

            // Adds 15 percent headroom, then rounds up: a 13 degree percentile gives 14.95 and
            // then 15.
            double snapped = RoundUpToNiceNumber(target * 1.15);
            // Leaves the range alone when it is within 2 percent of the new value, so small mesh
            // edits do not keep resetting it.
            if (Math.Abs(SlopeGradientControlBinding.MaxValue.CurrentValue - snapped) < snapped * 0.02) return;

            // The flag marks the change as automatic for SlopeRange_PropertyChanged, and the
            // finally clears it even if SetRange throws.
            _applyingSlopeAutoRange = true;
            try { SlopeGradientControlBinding.SetRange(SlopeGradientControlBinding.MinValue.CurrentValue, snapped, false); }
            finally { _applyingSlopeAutoRange = false; }
        }

        /// <summary>
        /// Rounds up to 1, 1.5, 2, 2.5, 3, 4, 5, 6, 8 or 10 times a power of ten: 0.034 becomes
        /// 0.04, 81 becomes 100, and zero or negative input gives 0.1.
        /// </summary>
        private static double RoundUpToNiceNumber(double value)
        {
            if (value <= 0) return 0.1;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(value)));
            double f = value / magnitude;
            double nice = f <= 1 ? 1 : f <= 1.5 ? 1.5 : f <= 2 ? 2 : f <= 2.5 ? 2.5 : f <= 3 ? 3 : f <= 4 ? 4 : f <= 5 ? 5 : f <= 6 ? 6 : f <= 8 ? 8 : 10;
            return nice * magnitude;
        }

        /// <summary>
        /// Per-element legend values: vertex elevations, face slopes in the requested unit, or face
        /// aspects in degrees from 0 to under 360. Other analysis types return null without
        /// caching.
        /// </summary>
        internal float[] GetLegendAnalysisValues(AnalysisType type, UI.Unit unit)
        {
            Mesh mesh = WorkingMesh;
            if (mesh == null) return null;
            // A repeat call for the same type, unit and mesh instance returns the cached array;
            // aspect also requires an unchanged north angle.
            if (_cachedLegendValues != null
                && _cachedLegendValuesType == type
                && _cachedLegendValuesUnit == unit
                && ReferenceEquals(_cachedLegendValuesMesh, mesh))
            {
                if (type != AnalysisType.Aspect || Math.Abs(_cachedLegendValuesNorth - (AspectNorth?.CurrentValue ?? 0)) < 1e-9)
                    return _cachedLegendValues;
            }

            float[] values;
            switch (type)
            {
                case AnalysisType.Elevation:
                {
                    values = new float[mesh.Vertices.Count];
                    for (int i = 0; i < values.Length; i++)
                        values[i] = mesh.Vertices[i].Z;
                    break;
                }
                case AnalysisType.Slope:
                {
                    if (mesh.FaceNormals.Count != mesh.Faces.Count)
                        mesh.FaceNormals.ComputeFaceNormals();

                    values = new float[mesh.Faces.Count];
                    for (int i = 0; i < values.Length; i++)
                    {
                        Vector3f n = mesh.FaceNormals[i];
                        double z = Math.Abs(n.Z);
                        if (z > 1) z = 1;
                        double slope = Math.Acos(z) * (180.0 / Math.PI);
                        UI.Units.ConvertUnit(slope, UI.Unit.Degree, unit, out double converted);
                        values[i] = (float)converted;
                    }
                    break;
                }
                case AnalysisType.Aspect:
                {
                    if (mesh.FaceNormals.Count != mesh.Faces.Count)
                        mesh.FaceNormals.ComputeFaceNormals();

                    float northRad = (float)(((AspectNorth?.CurrentValue ?? 0) * Math.PI) / 180.0);
                    values = new float[mesh.Faces.Count];
                    for (int i = 0; i < values.Length; i++)
                    {
                        Vector3f normal = mesh.FaceNormals[i];

                        float raw = (float)(Math.Atan2(normal.X, normal.Y) - northRad);
                        while (raw < 0) raw += (float)(2 * Math.PI);

                        // The same azimuth as the colouring, kept in degrees here: a +X normal
                        // with north 0 gives 90.
                        values[i] = (float)(raw * 180.0 / Math.PI);
                    }
                    break;
                }
                default:
                {
                    return null;
                }
            }

            // The cache stores the current north for every type, though only aspect compares it.
            _cachedLegendValues = values;
            _cachedLegendValuesType = type;
            _cachedLegendValuesUnit = unit;
            _cachedLegendValuesMesh = mesh;
            _cachedLegendValuesNorth = AspectNorth?.CurrentValue ?? 0;
            return values;
        }

        /// <summary>
        /// Forces the next legend request to recompute.
        /// </summary>
        internal void InvalidateLegendAnalysisValues()
        {
            _cachedLegendValues = null;
            _cachedLegendValuesMesh = null;
            _cachedLegendValuesType = AnalysisType.None;
        }
        /// <summary>
        /// Sends the uniforms for the active analysis and refreshes the legend; it returns at once
        /// while Runtime.Busy is set. For cut and fill, or no analysis, it only redraws.
        /// </summary>
        private void GradientControlBinding_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Runtime.Busy) return;
            switch (Analysis)
            {
                case AnalysisType.Elevation:
                {
                    // A "Batch" change resets the elevation range to the mesh's Z extent, and Busy
                    // stops the change events this raises from re-entering.
                    if (e.PropertyName == "Batch")
                    {
                        Runtime.Busy = true;
                        ElevationGradientControlBinding.MinValue.CurrentValue = BoundingBox.Min.Z;
                        ElevationGradientControlBinding.MaxValue.CurrentValue = BoundingBox.Max.Z;
                        Runtime.Busy = false;
                    }
                    Vec4[] vecColors = ShapeUIHelpers.ConvertToVec4(ElevationGradientControlBinding.ToArray(100)) ?? new Vec4[100];
                    GLShaderBase.UpdateVec4UniformValue("elevation_colors", vecColors, this);
                    // Blend is 0 for a stepped gradient and 1 for a smooth one.
                    GLShaderBase.UpdateUniformValue("elevation_blend", ElevationGradientControlBinding.Stepped ? 0 : 1, this);
                    GLShaderBase.UpdateUniformValue("startPoint", (float)ElevationGradientControlBinding.MinValue.CurrentValue, this);
                    GLShaderBase.UpdateUniformValue("endPoint", (float)ElevationGradientControlBinding.MaxValue.CurrentValue, this);

                    Interface.UpdateLegend();
                    break;
                }
                case AnalysisType.Slope:
                {
                    // Slope limits go to the shader in degrees, whatever unit the binding stores.
                    UI.Units.ConvertUnit(SlopeGradientControlBinding.MinValue.CurrentValue, SlopeGradientControlBinding.Unit, UI.Unit.Degree, out double minimumAngle);
                    UI.Units.ConvertUnit(SlopeGradientControlBinding.MaxValue.CurrentValue, SlopeGradientControlBinding.Unit, UI.Unit.Degree, out double maximumAngle);
                    Vec4[] slopeColors = ShapeUIHelpers.ConvertToVec4(SlopeGradientControlBinding.ToArray(100)) ?? new Vec4[100];
                    GLShaderBase.UpdateVec4UniformValue("slope_colors", slopeColors, this);
                    GLShaderBase.UpdateUniformValue("slope_blend", SlopeGradientControlBinding.Stepped ? 0 : 1, this);
                    GLShaderBase.UpdateUniformValue("slope_minimumAngle", (float)minimumAngle, this);
                    GLShaderBase.UpdateUniformValue("slope_maximumAngle", (float)maximumAngle, this);

                    //send it to legend
                    Interface.UpdateLegend();
                    break;
                }
                case AnalysisType.Aspect:
                {
                    Vec4[] aspectColors = ShapeUIHelpers.ConvertToVec4(AspectGradientControlBinding.ToArray(100)) ?? new Vec4[100];
                    GLShaderBase.UpdateVec4UniformValue("aspect_colors", aspectColors, this);
                    // North is sent in degrees.
                    GLShaderBase.UpdateUniformValue("aspect_north", (float)AspectNorth.CurrentValue, this);

                    Interface.UpdateLegend();
                    break;
                }
                case AnalysisType.Sunlight:
                {
                    // Only value changes, such as edits to the hour and month windows, rerun the
                    // sunlight computation; colour edits only resend the gradient.
                    if (e.PropertyName == "CurrentValue")
                    {
                        ComputeSunlight();
                    }

                    Vec4[] sunlightColors = ShapeUIHelpers.ConvertToVec4(SunlightGradientControlBinding.ToArray(100)) ?? new Vec4[100];
                    GLShaderBase.UpdateVec4UniformValue("sun_colors", sunlightColors, this);
                    Interface.UpdateLegend();
                    break;
                }
            }
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Adds the terrain's box to the scene bounds, so views fit and clip around the
        /// shader-drawn mesh.
        /// </summary>
        private void DisplayPipeline_CalculateBoundingBox(object sender, CalculateBoundingBoxEventArgs e)
        {
            e.IncludeBoundingBox(BoundingBox);
        }

   

     
        private void Bind_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        private void Selected_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Selecting the terrain calls ShapeData.DeselectBindingCollection(false, true, true).
            if (Selected.Active)
            {
                ShapeData.DeselectBindingCollection(false, true, true);
            }
        }

        #endregion
    
        #region Agitational Functions
        /// <summary>
        /// Compares the original topography with the working mesh and stores the cut and
        /// fill volumes and meshes. With diagnose set it also reports its inputs and adds
        /// the diagnostic meshes to the document.
        /// </summary>
        public void ComputeCutAndFill(bool diagnose = false)
        {
            // The original topography is the cached layer-0 top surface.
            Mesh original = GetTopographyMesh(0);
            // The comparison surface is a copy of the whole display mesh, drapes, features and
            // walls included.
            Mesh result = WorkingMesh != null && WorkingMesh.Faces.Count > 0
                ? WorkingMesh.DuplicateMesh() : null;

            // With either input missing, both volumes are zeroed and all result meshes are
            // cleared.
            if (original == null || result == null)
            {
                if (diagnose)
                    RhinoApp.WriteLine(
                        $"Cut/Fill: missing input (original {(original == null ? "null" : "ok")}, " +
                        $"working mesh {(result == null ? "null or empty" : "ok")}).");
                CutVolume = FillVolume = 0;
                CutVolumeMesh = FillVolumeMesh = CutFillResultMesh = CutFillFeatureMesh = null;
                return;
            }

            CutFillResultMesh = result;
            // Fidelity in metres, 0.5 when the binding is missing, becomes the grid step in
            // document units.
            double fidelityUnits = ShapeUIHelpers.ConvertMeterToDocumentUnit(CutFillFidelity != null ? CutFillFidelity.CurrentValue : 0.5);
            // Two further cell sizes, 0.01 m and 0.05 m converted to document units, are passed to
            // the computation in that order.
            double maxCell = ShapeUIHelpers.ConvertMeterToDocumentUnit(0.01);
            double minCell = ShapeUIHelpers.ConvertMeterToDocumentUnit(0.05);

            if (diagnose)
                RhinoApp.WriteLine(
                    $"Cut/Fill inputs -- " +
                    $"original: {original.Faces.Count} faces, {original.DisjointMeshCount} shells, " +
                    $"{(original.GetNakedEdges()?.Length ?? 0)} naked loops | " +
                    $"result: {result.Faces.Count} faces, {result.DisjointMeshCount} shells, " +
                    $"{(result.GetNakedEdges()?.Length ?? 0)} naked loops  " +
                    $"(more than 1 loop = hole in that mesh)");

            var r = CutAndFill.Compute(original, result, fidelityUnits, maxCell, minCell, diagnose);
            // An invalid result is only reported; its volumes and meshes are still stored below.
            if (!r.IsValid)
                RhinoApp.WriteLine(
                    "Cut/Fill: computation bailed -- no XY overlap between the meshes, or invalid cell size.");

            CutVolume = r.CutVolume;
            FillVolume = r.FillVolume;
            CutVolumeMesh = r.CutMesh;
            FillVolumeMesh = r.FillMesh;
            CutVolumeMesh = r.CutMesh;
            FillVolumeMesh = r.FillMesh;

            // Diagnostic meshes are added to the document with fixed names and colours.
            if (diagnose && r.Diag != null)
            {
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                if (doc != null)
                {
                    if (r.Diag.NoDataEdgeMesh != null)
                    {
                        var a = new ObjectAttributes { Name = "CutFill_Ragged", ObjectColor = Color.Cyan, ColorSource = ObjectColorSource.ColorFromObject };
                        doc.Objects.AddMesh(r.Diag.NoDataEdgeMesh, a);
                    }
                    if (r.Diag.NoDataMesh != null)
                    {
                        var a = new ObjectAttributes { Name = "CutFill_NoData", ObjectColor = Color.Magenta, ColorSource = ObjectColorSource.ColorFromObject };
                        doc.Objects.AddMesh(r.Diag.NoDataMesh, a);
                    }
                    if (r.Diag.FlatMesh != null)
                    {
                        var a = new ObjectAttributes { Name = "CutFill_Flat", ObjectColor = Color.Yellow, ColorSource = ObjectColorSource.ColorFromObject };
                        doc.Objects.AddMesh(r.Diag.FlatMesh, a);
                    }
                }
            }

            // The feature mesh is cleared, and both section drawers are invalidated so they
            // rebuild from the new volumes.
            CutFillFeatureMesh = null;
            RhinoDoc.ActiveDoc?.Views.Redraw();
            _cutSection.Invalidate();
            _fillSection.Invalidate();
        }
        #endregion
    }
}
