/*
 * Represents a path feature whose curve is offset into a boundary, with cutting and filling
 * offsets that shape how the path marks the terrain. Property changes on the slopes, the slope
 * override, the profile, the end type and the join type are routed to handlers. These handlers
 * rebuild the boundary or the terrain unless the shared Runtime.Busy flag is set. Batch edits set
 * that flag so the handlers stay quiet until the edit is done. Lifecycle hooks for adding,
 * deleting, copying and replacing keep ParentLayer.FeatureCollection and the ribline group in step
 * with the document. ApplyOverriddenSlope samples slope-derived depths along the boundary, reduces
 * them to a set of anchor stations, and commits those anchors as per-station cutting factors in
 * one undoable action.
 */
using static Welrolor.ClipperHelpers;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;
using Rhino.Geometry;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Welrolor
{
    /// <summary>
    /// A feature used to represent paths as terrain marks.
    /// </summary>
    public class WelrolorPath : FeatureBase
    {
        /// <summary>
        /// Layer whose FeatureCollection the lifecycle hooks insert into and remove from; only the
        /// public constructor assigns it, as its last step.
        /// </summary>
        public TerrainLayer ParentLayer;

        /// <summary>
        /// The variable offset for the <see cref="WelrolorPath"/>'s cutting offset variable.
        /// </summary>
        public VariableOffset CuttingOffset { get; set; }
        /// <summary>
        /// The variable offset for the <see cref="WelrolorPath"/>'s filling offset variable.
        /// </summary>
        public VariableOffset FillingOffset { get; set; }

        /// <summary>
        /// <see cref="EventHandler"/> invoked whenever the <see cref="ProfileType"/> has changed.
        /// </summary>
        public event EventHandler<ProfileType> ProfileChanged;

        /// <summary>
        /// When active, the upslope and downslope will be overridden with the <see cref="VariableOffset.Slope"/> values of <see cref="CuttingOffset"/> and <see cref="FillingOffset"/> respectively.
        /// </summary>
        public UI.BooleanBinding SlopeOverrideEnabled { get; set; }

        /// <summary>
        /// Backing field for Profile; the setter raises ProfileChanged only when the value actually
        /// differs, so assigning the same profile does not rebuild the boundary.
        /// </summary>
        private ProfileType _profile;
        /// <summary>
        /// The <see cref="ProfileType"/> of the <see cref="WelrolorPath"/> with its parallel offset <see cref="Boundary"/>.
        /// </summary>
        public ProfileType Profile
        {
            get => _profile;
            set
            {
                if (_profile != value)
                {
                    _profile = value;
                    // Path_ProfileChanged, registered in SubscribeEvents, is one listener; it
                    // rebuilds the boundary and schedules a mesh update unless Runtime.Busy is
                    // set.
                    ProfileChanged?.Invoke(this, _profile);
                }
            }
        }

        /// <summary>
        /// Used only for deserialization.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        private WelrolorPath()
        {
            // Only the ribline group is created here; the remaining members come from the
            // serialized data, and Deserialize later fills a missing FillingOffset and registers
            // the event handlers.
            RiblineGroup = new RiblineGroup(this);
        }

        public RiblineGroup RiblineGroup;
        public WelrolorPath(TerrainLayer parentLayer)
        {
            // Busy is raised while defaults are assigned so that any Busy-guarded handler ignores
            // these initial values; it is cleared again before ParentLayer is set.
            Runtime.Busy = true;

            // Default thickness of 3 m and minimum of 0.1 m are expressed in the document unit, so
            // both offsets start with the same physical size whatever unit the document uses.
            UI.Units.ConvertUnit(3, UI.Unit.Meter, Runtime.DocumentUnit.Unit, out double thickness);
            UI.Units.ConvertUnit(0.1, UI.Unit.Meter, Runtime.DocumentUnit.Unit, out double minimum);

            CuttingOffset = new VariableOffset(thickness);
            CuttingOffset.Offset.MinAllowedValue = minimum;

            FillingOffset = new VariableOffset(thickness);
            FillingOffset.Offset.MinAllowedValue = minimum;

            // Both slopes start at 0.3; Deserialize does not reapply this value when it recreates
            // a missing FillingOffset.
            FillingOffset.Slope.CurrentValue = 0.3;
            CuttingOffset.Slope.CurrentValue = 0.3;
            SlopeOverrideEnabled ??= new UI.BooleanBinding() { Active = false };

            RiblineGroup = new RiblineGroup(this);

            // SubscribeEvents dereferences CuttingOffset, FillingOffset and SlopeOverrideEnabled,
            // so it must run after all three exist.
            SubscribeEvents();
            Runtime.Busy = false;

            ParentLayer = parentLayer;
        }

        /// <summary>
        /// Re-subscribes path-level events.
        /// </summary>
        internal void ResubscribeEvents() => SubscribeEvents();

        /// <inheritdoc/>
        protected override void OnOffsetAssigned(VariableOffset offset)
        {
            // Every non-null offset assigned to the path gets this path's anchor-frame function,
            // so its anchors follow the curve matrices of this feature.
            base.OnOffsetAssigned(offset);
            if (offset != null)
                offset.AnchorFrameProvider = ComputeOffsetAnchorFrame;
        }

        /// <summary>
        /// Computes the anchor frame from the union of the valid stations of all curve matrices.
        /// </summary>
        private double[] ComputeOffsetAnchorFrame(Polyline polyline)
        {
            // Returns null when there are no curve matrices, no polyline, or fewer than two
            // polyline points, leaving the offset without an anchor frame.
            var matrices = CurveMatrices?.GrevilleMatrixOriginal;
            if (matrices is null || polyline is null || polyline.Count < 2)
                return null;

            // Flattens all matrices into one ordered station list, in matrix order and then
            // station order, skipping invalid points.
            var union = new System.Collections.Generic.List<Point3d>();
            foreach (var matrix in matrices)
            {
                if (matrix is null)
                    continue;

                foreach (var station in matrix)
                {
                    if (!station.IsValid)
                        continue;

                    // A station within 1e-6 of the previously kept one (squared distance 1e-12) is
                    // dropped, so an end point shared by consecutive matrices appears once. Only
                    // the immediately preceding station is compared.
                    if (union.Count > 0 && union[union.Count - 1].DistanceToSquared(station) < 1e-12)
                        continue;

                    union.Add(station);
                }
            }

            return VariableOffset.ComputeAnchorFrame(polyline, union);
        }

        /// <summary>
        /// Syncs the anchors of the offset with the current curve polyline.
        /// </summary>
        private void SyncOffsetAnchors()
        {
            // Any exception from syncing is swallowed so the lifecycle hooks that call this keep
            // running; a null Offset skips the call entirely.
            try
            {
                Offset?.SyncAnchors(CustomCurve?.CurvePolyline);
            }
            catch (Exception)
            {
            }
        }

        /// <inheritdoc/>
        internal override void PrepareForCurveEdit()
        {
            base.PrepareForCurveEdit();
            SyncOffsetAnchors();
        }

        /// <summary>
        /// Fits per-station cutting offsets from the current slope and commits the result.
        /// </summary>
        /// <param name="simplifyFactor">How strongly the profile is simplified, between 0 and 1.</param>
        /// <returns><c>true</c> when anchors were committed and the terrain updated.</returns>
        public bool ApplyOverriddenSlope(double simplifyFactor = 0)
        {
            // Anchors are fitted only while the override is active, because the depths below come
            // from the override slopes.
            if (!SlopeOverrideEnabled.Active)
            {
                RhinoApp.WriteLine("Welrolor: slope override is not active on this path.");
                return false;
            }

            // Depths are sampled at the boundary polyline stations, not at the curve's own
            // polyline, and at least two stations are needed for a segment.
            var path = Boundary?.BoundaryPolyline;
            if (path is null || path.Count < 2)
                return false;

            if (Runtime.ShapeData.Terrain.Count == 0)
                return false;

            // Only the first terrain is used, and its topography mesh is taken for the currently
            // active layer index.
            var terrain = Runtime.ShapeData.Terrain[0];
            Runtime.ShapeData.GetActiveLayer(out int index);
            var mesh = (terrain as Terrain)?.GetTopographyMesh(index);
            if (mesh is null)
                return false;

            // Clamps to [0, 1]; for example 1.5 becomes 1 and -0.2 becomes 0.
            simplifyFactor = Math.Min(1, Math.Max(0, simplifyFactor));

            int count = path.Count;

            // Raw slope-derived depth at every station.
            var raw = new double[count];
            for (int i = 0; i < count; i++)
                raw[i] = VariableOffset.GetSlopeDerivedOffset(CuttingOffset, FillingOffset, path, i, mesh);

            // Arc-length parameterization (0..1).
            var param = new double[count];
            // Cumulative arc length per station. Stations spaced 1 and 3 apart give 0, 1, 4, which
            // the division below normalises to 0, 0.25, 1.
            double total = 0;
            for (int i = 0; i < count - 1; i++)
            {
                param[i] = total;
                total += path[i].DistanceTo(path[i + 1]);
            }
            param[count - 1] = total;

            // A zero-length path would make the normalisation divide by zero, so it is rejected
            // here.
            if (total <= RhinoMath.ZeroTolerance)
                return false;

            for (int i = 0; i < count; i++)
                param[i] /= total;

            // Base tolerance: 5 cm of depth.
            UI.Units.ConvertUnit(0.05, UI.Unit.Meter, Runtime.DocumentUnit.Unit, out double epsilon);

            // With factor 0 the tolerance is epsilon; with factor 1 it grows to the full depth
            // spread. For example, with epsilon 0.05, spread 1.05 and factor 0.5, the tolerance is
            // 0.05 + 0.5 × 1.0 = 0.55.
            double spread = raw.Max() - raw.Min();
            double baseTolerance = epsilon + simplifyFactor * Math.Max(spread - epsilon, 0);

            // Double the tolerance until the number of anchors fits the limit.
            List<int> anchors = null;
            // Each attempt fits anchors and then doubles the tolerance, never from below epsilon.
            // The loop stops at the first set of anchors within the limit. After 40 attempts the
            // last set is kept even if it is still too large.
            for (double tol = baseTolerance, attempt = 0; attempt < 40; attempt++)
            {
                anchors = SelectAnchorIndices(raw, param, tol);
                tol = Math.Max(tol, epsilon) * 2;

                // At most 200 anchors.
                if (anchors.Count > 200)
                    continue;

                break;
            }

            // The mean raw depth becomes the base cutting offset in the binding's own unit; each
            // anchor then stores its depth as a factor of that mean.
            UI.Units.ConvertUnit(raw.Average(), Runtime.DocumentUnit.Unit, CuttingOffset.Offset.Unit, out double meanInBindingUnit);

            bool committed = false;
            CustomCurve.CreateUndoableAction(delegate (EventHandler<CustomUndoEventArgs> undo)
            {
                // The previous Busy value is saved and restored in the finally block, so a caller
                // that was already busy stays busy, and handlers such as the slope-override toggle
                // stay silent meanwhile.
                bool temp = Runtime.Busy;
                Runtime.Busy = true;

                try
                {
                    CuttingOffset.Offset.CurrentValue = meanInBindingUnit;

                    // Per-station factors are computed against the offset as it was stored.
                    UI.Units.ConvertUnit(CuttingOffset.Offset.CurrentValue, CuttingOffset.Offset.Unit, Runtime.DocumentUnit.Unit, out double mean);
                    // A non-positive mean cannot serve as a divisor; the delegate then returns
                    // with committed still false, so neither the anchors nor the terrain are
                    // touched.
                    if (mean <= RhinoMath.ZeroTolerance)
                        return;

                    // CurveDomain and OffsetFactors are parallel lists rebuilt together. Index i
                    // of each describes the same anchor, for example raw depth 2 against mean 4
                    // gives factor 0.5 at that station.
                    CuttingOffset.CurveDomain.Clear();
                    CuttingOffset.OffsetFactors.Clear();

                    foreach (var anchor in anchors)
                    {
                        CuttingOffset.CurveDomain.Add(anchor);
                        CuttingOffset.OffsetFactors.Add(raw[anchor] / mean);
                    }

                    // Cached lengths depend on the domain just replaced, so they are invalidated
                    // before anything reads them.
                    CuttingOffset.InvalidateLengthCache();

                    // Anchored offsets take over from the uniform slope override.
                    SlopeOverrideEnabled.Active = false;
                    // All ribline states are cleared first so that only the new anchor stations
                    // end up active.
                    RiblineGroup?.ResetRiblineStates();

                    // Activate the riblines at the anchor stations.
                    if (RiblineGroup is not null)
                    {
                        foreach (var anchor in anchors)
                        {
                            RiblineGroup.ActiveRiblines.Add(anchor);
                        }
                    }

                    committed = true;
                }
                finally
                {
                    Runtime.Busy = temp;
                }

                // The terrain is rebuilt only after Busy is restored, so any handlers raised by
                // the rebuild behave normally.
                if (!committed)
                    return;

                Runtime.ComputeTerrain.CreateBaseAndCuttingBoundaryPoints(-1);
                Runtime.ComputeTerrain.UpdateTerrain(-1);
            }, TransformOperation.ModifyingCustomCurveBinding);

            // Clears the operation marker set for the undoable action, so later curve changes are
            // not treated as binding modifications.
            CustomCurve.TransformOperation = TransformOperation.None;

            // Refresh the property panel of the selected path.
            if (committed && Selected.Active)
                Interface.CreateOrUpdatePropertyPanel(this);

            // The views are redrawn even when nothing was committed; the return value reports
            // whether anchors were written.
            RhinoDoc.ActiveDoc.Views.Redraw();
            return committed;
        }

        /// <summary>
        /// Selects the station indices a profile needs so no station deviates from it by more
        /// than <paramref name="tolerance"/>. The profile blends between two selected anchors
        /// with a quintic ease.
        /// </summary>
        private static System.Collections.Generic.List<int> SelectAnchorIndices(double[] values, double[] param, double tolerance)
        {
            // The caller guarantees at least two values, so 0 and count − 1 are distinct anchors.
            int count = values.Length;

            // First and last stations are anchors by definition.
            var anchors = new System.Collections.Generic.SortedSet<int> { 0, count - 1 };
            // The stack holds segment pairs pushed as start then end, so they are popped as end
            // then start.
            var pending = new System.Collections.Generic.Stack<int>();

            // Recursive subdivision at the station furthest outside the accepted tolerance.
            pending.Push(0);
            pending.Push(count - 1);

            while (pending.Count > 0)
            {
                int end = pending.Pop();
                int start = pending.Pop();
                // A segment with no station strictly between its ends has nothing to test.
                if (end - start < 2)
                    continue;

                double startParam = param[start];
                double endParam = param[end];
                double startValue = values[start];
                double endValue = values[end];
                double span = endParam - startParam;

                double worstDeviation = 0;
                int worstIndex = -1;

                for (int i = start + 1; i < end; i++)
                {
                    // Position of the station within the segment, from 0 to 1; a segment of zero
                    // length maps every station to 0.
                    double t = span > RhinoMath.ZeroTolerance ? (param[i] - startParam) / span : 0;

                    // Quintic ease (6t^5 - 15t^4 + 10t^3).
                    double eased = t * t * t * (t * (t * 6 - 15) + 10);

                    // For example, start depth 2, end depth 4 and t = 0.5 predict 3; a station at
                    // 3.4 deviates by 0.4.
                    double predicted = startValue + eased * (endValue - startValue);
                    double deviation = Math.Abs(values[i] - predicted);

                    // A strict comparison keeps the earliest station on ties, and stations with
                    // zero deviation are never chosen.
                    if (deviation > worstDeviation)
                    {
                        worstDeviation = deviation;
                        worstIndex = i;
                    }
                }

                // The segment is accepted once its worst station lies within tolerance.
                if (worstIndex < 0 || worstDeviation <= tolerance)
                    continue;

                anchors.Add(worstIndex);
                // The segment is split at the worst station into two sub-segments that share it as
                // an end, and both go back on the stack.
                pending.Push(start);
                pending.Push(worstIndex);
                pending.Push(worstIndex);
                pending.Push(end);
            }

            return anchors.ToList();
        }

        private void SubscribeEvents()
        {
            // Each handler is removed before it is added, so repeated calls from the constructor,
            // Deserialize and ResubscribeEvents never register a handler twice.
            CuttingOffset.Slope.PropertyChanged -= Slope_PropertyChanged;
            CuttingOffset.Slope.PropertyChanged += Slope_PropertyChanged;
            FillingOffset.Slope.PropertyChanged -= Slope_PropertyChanged;
            FillingOffset.Slope.PropertyChanged += Slope_PropertyChanged;

            SlopeOverrideEnabled.PropertyChanged -= SlopeOverrideEnabled_PropertyChanged;
            SlopeOverrideEnabled.PropertyChanged += SlopeOverrideEnabled_PropertyChanged;

            Selected.PropertyChanged -= Selected_PropertyChanged;
            Selected.PropertyChanged += Selected_PropertyChanged;

            EndTypeChanged -= Path_EndTypeChanged;
            EndTypeChanged += Path_EndTypeChanged;

            JoinTypeChanged -= Path_JoinTypeChanged;
            JoinTypeChanged += Path_JoinTypeChanged;

            ProfileChanged -= Path_ProfileChanged;
            ProfileChanged += Path_ProfileChanged;
        }

        /// <summary>
        /// Toggling the override rebuilds the boundary points and the terrain. ApplyOverriddenSlope
        /// switches the override off while Busy, so its own toggle is ignored here.
        /// </summary>
        private void SlopeOverrideEnabled_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (Runtime.Busy)
                return;

            Runtime.ComputeTerrain.CreateBaseAndCuttingBoundaryPoints();
            Runtime.ComputeTerrain.UpdateTerrain();
        }

        /// <summary>
        /// A slope change recomputes the boundary points and redraws, but leaves the full terrain
        /// update to other triggers.
        /// </summary>
        private void Slope_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (Runtime.Busy)
                return;

            Runtime.ComputeTerrain.CreateBaseAndCuttingBoundaryPoints();
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        public override void Deserialize()
        {
            // Only FillingOffset is recreated when missing, with the same metre-based defaults as
            // the constructor but without the 0.3 slope.
            if (FillingOffset == null)
            {
                UI.Units.ConvertUnit(3, UI.Unit.Meter, Runtime.DocumentUnit.Unit, out double thickness);
                UI.Units.ConvertUnit(0.1, UI.Unit.Meter, Runtime.DocumentUnit.Unit, out double minimum);

                FillingOffset = new VariableOffset(thickness);
                FillingOffset.Offset.MinAllowedValue = minimum;
            }

            // The serialized curve id is resolved to a document curve, which is replaced in place
            // by a CustomCurve bound to this path, and then the matrices and text box are rebuilt.
            if (CustomCurveId != Guid.Empty)
            {
                if (RhinoDoc.ActiveDoc.Objects.FindId(CustomCurveId) is CurveObject curve)
                {
                    var c = new CustomCurve(curve.CurveGeometry, this);

                    Runtime.Busy = true;
                    try
                    {
                        RhinoDoc.ActiveDoc.Objects.Replace(new ObjRef(curve), c);
                        BindCustomCurve(c);
                        CurveMatrices = new CurveMatrices(this);
                        ResetTextBox();
                    }
                    finally
                    {
                        // Busy is set back to false here rather than to any earlier value.
                        Runtime.Busy = false;
                    }

                    // Anchors are synced after Busy is cleared and only when a curve was rebound.
                    SyncOffsetAnchors();
                }
            }

            // Handlers are registered even when no curve was found, because the offsets and
            // bindings exist regardless.
            SubscribeEvents();
        }

        private void Path_ProfileChanged(object sender, ProfileType e)
        {
            if (Runtime.Busy)
                return;

            // The profile, join type and end type all change the boundary shape, so each handler
            // rebuilds the boundary and defers the mesh update.
            Boundary?.UpdateBoundary();
            Runtime.ComputeTerrain.DelayToUpdateMesh();
        }

        private void Path_JoinTypeChanged(object sender, JoinType e)
        {
            if (Runtime.Busy)
                return;

            Boundary?.UpdateBoundary();
            Runtime.ComputeTerrain.DelayToUpdateMesh();
        }

        private void Path_EndTypeChanged(object sender, EndType e)
        {
            if (Runtime.Busy)
                return;

            Boundary?.UpdateBoundary();
            Runtime.ComputeTerrain.DelayToUpdateMesh();
        }

        private void Selected_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Selection changes are reported even while Busy, since they do not touch geometry.
            Interface.NotifySelectionChanged(this);
        }

        internal override void OnDeletingFromDocument()
        {
            base.OnDeletingFromDocument();

            // Removing the path from its layer and unsubscribing the ribline group keeps a deleted
            // path from reacting to later events.
            ParentLayer.FeatureCollection.Remove(this);
            RiblineGroup.UnsubscribeEvents();

            Interface.RequestPropertyPanelSync();
        }

        internal override void OnAddingToDocument()
        {
            base.OnAddingToDocument();

            // Matrices are created only if absent, so state restored by undo or deserialization is
            // kept.
            CurveMatrices ??= new CurveMatrices(this);
            SyncOffsetAnchors();

            // The Contains check stops a path that is re-added, for example by undo, from
            // appearing twice; new paths go to the front of the list.
            if (!ParentLayer.FeatureCollection.Contains(this))
                ParentLayer.FeatureCollection.Insert(0, this);

            if (BoundaryEnabled && Boundary != null)
                Boundary.UpdateBoundary();

            InitiateEventsAndBoundaries();

            // A path that is the only feature in its layer is selected automatically.
            if (ParentLayer.FeatureCollection.Count == 1)
                Select(true);

            if (Selected.Active)
                Interface.CreateOrUpdatePropertyPanel(this);

            // The boundary is always rebuilt from scratch at the end, and it is enabled only when
            // the offset is non-zero.
            Boundary?.Dispose();
            Boundary = new Boundary(this);
            BoundaryEnabled = Offset.Offset.CurrentValue != 0;
            Boundary?.UpdateBoundary();
        }

        internal override void OnCopying(CustomCurve shpCrv)
        {
            base.OnCopying(shpCrv);
            // Copies are inserted at the front without a Contains check.
            ParentLayer.FeatureCollection.Insert(0, this);
        }

        internal override void OnReplacing(CustomCurveBindableBase oldBinding, CustomCurveBindableBase newBinding)
        {
            base.OnReplacing(oldBinding, newBinding);

            // Does nothing when the new binding is already listed. Otherwise the new binding takes
            // the old one's name and position. With the old binding at index 2 of 5, removal
            // leaves 4 items and the new one is inserted at 2. If the old one was last (index 4),
            // 4 is not below 4, so it is appended, which is again the end. A missing old binding
            // (−1) is also appended.
            if (!ParentLayer.FeatureCollection.Contains(newBinding))
            {
                newBinding.Name.Text = oldBinding.Name.Text;
                newBinding.CustomCurve.TransformOperation = TransformOperation.Transforming;
                int oldIndex = ParentLayer.FeatureCollection.IndexOf(oldBinding);
                ParentLayer.FeatureCollection.Remove(oldBinding);
                if (oldBinding is WelrolorPath oldWelrolorPath)
                {
                    // The replaced path's riblines stop listening so that only the new binding
                    // responds.
                    oldWelrolorPath.RiblineGroup.UnsubscribeEvents();
                }
                if (oldIndex >= 0 && oldIndex < ParentLayer.FeatureCollection.Count && ParentLayer.FeatureCollection.Count != 0)
                {
                    ParentLayer.FeatureCollection.Insert(oldIndex, newBinding);
                }
                else
                {
                    ParentLayer.FeatureCollection.Add(newBinding);
                }
                // Edit mode now targets the new binding instead of the removed one.
                Runtime.WelrolorEditMode.SetActiveBinding(newBinding);
            }
        }

        internal override void OnReplaced()
        {
            base.OnReplaced();
            SyncOffsetAnchors();
        }

        internal override void OnTransform(Transform tranform)
        {
            base.OnTransform(tranform);
            // The boundary rebuild is deferred to the next idle event instead of running on every
            // transform step.
            RhinoApp.Idle += DelayToUpdateBoundaryMesh;
        }

        private void DelayToUpdateBoundaryMesh(object sender, EventArgs e)
        {
            // The handler unsubscribes itself first, so each subscription rebuilds the boundary
            // only once.
            RhinoApp.Idle -= DelayToUpdateBoundaryMesh;
            Boundary?.Dispose();
            Boundary = new Boundary(this);
            Boundary?.UpdateBoundary();
        }

        public static WelrolorPath CreateFeatureFromCurveObject(CurveObject curveObject, double offset = 3)
        {
            // The name takes the next unique index across all features, and the offset is limited
            // to 0.01–20. The static change handler is attached before the curve object is
            // replaced.
            var welrolorPath = new WelrolorPath(Runtime.ShapeData.GetActiveLayer(out _))
            {
                Name = new UI.StringBinding() { Text = $"{ShapeStrings.Path} {ShapeUIHelpers.GetNextUniqueIndex([.. Runtime.ShapeData.GetAllFeatureBases()])}" },
                Offset = new VariableOffset(offset)
            };
            welrolorPath.Offset.Offset.MaxValue = 20;
            welrolorPath.Offset.Offset.MinValue = 0.01;
            welrolorPath.Offset.PropertyChanged -= Offset_PropertyChanged;
            welrolorPath.Offset.PropertyChanged += Offset_PropertyChanged;

            welrolorPath.ReplaceCurve(curveObject);
            return welrolorPath;
        }

        public static WelrolorPath CreateFeatureFromCurve(Curve curveGeometry, double offset)
        {
            var welrolorPath = new WelrolorPath(Runtime.ShapeData.GetActiveLayer(out _))
            {
                Name = new UI.StringBinding() { Text = $"{ShapeStrings.Path} {ShapeUIHelpers.GetNextUniqueIndex([.. Runtime.ShapeData.GetAllFeatureBases()])}" }
            };

            // The curve is bound before the undoable action adds it to the document, so the path
            // and curve are linked when the object appears.
            welrolorPath.Offset = new VariableOffset(2);
            welrolorPath.Offset.Offset.MaxValue = 20;
            welrolorPath.Offset.Offset.MinValue = 0.01;
            welrolorPath.Offset.PropertyChanged -= Offset_PropertyChanged;
            welrolorPath.Offset.PropertyChanged += Offset_PropertyChanged;

            var customCurve = new CustomCurve(curveGeometry, welrolorPath);
            welrolorPath.BindCustomCurve(customCurve);
            customCurve.CreateUndoableAction(delegate (EventHandler<CustomUndoEventArgs> undo)
            {
                RhinoDoc.ActiveDoc.Objects.AddRhinoObject(customCurve, null);
                RhinoDoc.ActiveDoc.Views.Redraw();
            }, TransformOperation.ReplacingCurveObjectWithCustomCurve);

            return welrolorPath;
        }

        private static void Offset_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (Runtime.Busy)
                return;

            // The handler is static, so the owner is found by reference; if none matches, the
            // currently selected feature is used.
            var ownerFeature = FindOffsetOwner(sender) ?? Interface.CurrentSelectedObjectBase as FeatureBase;

            ownerFeature?.Boundary?.UpdateBoundary();
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        internal static FeatureBase FindOffsetOwner(object sender)
        {
            if (sender is null)
                return null;

            foreach (var feature in Runtime.ShapeData.GetAllFeatureBases())
            {
                var offset = feature?.Offset;
                if (offset is null)
                    continue;

                // Matches either the VariableOffset itself or its inner Offset binding, because
                // either can raise the change. The first matching feature is returned.
                if (ReferenceEquals(offset, sender) || ReferenceEquals(offset.Offset, sender))
                    return feature;
            }

            return null;
        }

        internal override void OnDraw(Rhino.Display.DrawEventArgs e)
        {
            // Each lap records the time since the previous mark under its section, so features,
            // boundaries and riblines are timed separately.
            long drawTimer = WelrolorDrawProfiler.Begin();
            base.OnDraw(e);
            drawTimer = WelrolorDrawProfiler.Lap(WelrolorDrawProfiler.Section.Features, drawTimer);
            Boundary?.OnDraw(e);
            drawTimer = WelrolorDrawProfiler.Lap(WelrolorDrawProfiler.Section.Boundaries, drawTimer);
            RiblineGroup?.OnDraw(e);
            WelrolorDrawProfiler.End(WelrolorDrawProfiler.Section.Riblines, drawTimer);
        }

        internal override CustomCurveBindableBase CreateDeepCopy()
        {
            // Busy is captured before construction because the constructor sets it to false. It is
            // then restored after the copy is filled.
            bool temp = Runtime.Busy;
            var tempPath = new WelrolorPath(ParentLayer);

            Runtime.Busy = true;
            try
            {
                FillDeepCopy(tempPath);
            }
            finally
            {
                Runtime.Busy = temp;
            }

            return tempPath;
        }

        private void FillDeepCopy(WelrolorPath path)
        {
            path.Name.Text = Name.Text;

            path.Locked.Active = Locked.Active;
            path.Visible.Active = Visible.Active;

            path._textboxEnabled = false;
            // New VariableOffset instances are built from the source ones, so the copy and the
            // original do not share offset objects.
            path.Offset = new VariableOffset(Offset);
            path.Offset.PropertyChanged -= Offset_PropertyChanged;
            path.Offset.PropertyChanged += Offset_PropertyChanged;

            path.CuttingOffset = new VariableOffset(CuttingOffset);
            path.FillingOffset = new VariableOffset(FillingOffset);
            path.SlopeOverrideEnabled.Active = SlopeOverrideEnabled.Active;

            path.EndType = EndType;
            path.JoinType = JoinType;

            if (CurveMatrices != null)
            {
                path.CurveMatrices = new CurveMatrices(CurveMatrices);
            }

            path.BoundaryEnabled = BoundaryEnabled;
            path.SurfaceSlope = SurfaceSlope?.Clone();

            // CuttingOffset and FillingOffset were replaced after the constructor subscribed to
            // the old ones' slopes, so the handlers must be attached again.
            path.ResubscribeEvents();
        }
        internal override void ReadFromDeepCopy(CustomCurveBindableBase deepCopy)
        {
            // Input that is not a WelrolorPath is ignored.
            if (deepCopy is WelrolorPath path)
            {
                Name.Text = path.Name.Text;

                Locked.Active = path.Locked.Active;
                Visible.Active = path.Visible.Active;

                // Values are read into the existing offset objects, so handlers already attached
                // to their slopes stay valid; the Offset handler is still re-attached once.
                Offset.ReadDeepCopy(path.Offset);
                Offset.PropertyChanged -= Offset_PropertyChanged;
                Offset.PropertyChanged += Offset_PropertyChanged;
                SlopeOverrideEnabled.Active = path.SlopeOverrideEnabled.Active;
                CuttingOffset.ReadDeepCopy(path.CuttingOffset);
                FillingOffset.ReadDeepCopy(path.FillingOffset);

                EndType = path.EndType;
                JoinType = path.JoinType;

                if (path.CurveMatrices != null)
                {
                    // The matrices are copied rather than shared, matching FillDeepCopy.
                    CurveMatrices = new CurveMatrices(path.CurveMatrices);
                    Point3d tempPoint = path.CurveMatrices.GrevilleMatrixOriginalDisplay[0][0];
                }
                BoundaryEnabled = path.BoundaryEnabled;
                SurfaceSlope = path.SurfaceSlope?.Clone();
                ResetTextBox();
                // The boundary is rebuilt last, after the offsets, end and join types, and
                // matrices are all in place.
                Boundary.UpdateBoundary();
            }
        }

        public void RemoveVariableOffsetPoint(int index)
        {
            CustomCurve.CreateUndoableAction(delegate (EventHandler<CustomUndoEventArgs> undo)
            {
                // On a closed curve any station's factor can be removed. On an open curve the two
                // end stations keep an entry, set to a factor of 1 through AddOffsetFactorsDomain,
                // because removing them would leave the path end without a factor.
                if (CustomCurve.CurvePolyline.IsClosed)
                {
                    Offset.RemoveOffsetFactorsDomain(index);
                }
                else
                {
                    int pathCountMinusOne = CustomCurve.CurvePolyline.Count - 1;
                    if (index == 0 || index == pathCountMinusOne)
                    {
                        Offset.AddOffsetFactorsDomain(this, 1, index, out _);
                    }
                    else
                    {
                        Offset.RemoveOffsetFactorsDomain(index);
                    }
                }
                Boundary.UpdateBoundary();
                Runtime.ComputeTerrain.UpdateTerrain();
            }, TransformOperation.ModifyingCustomCurveBinding);

            // After the action, the operation marker is reset and edit mode is left.
            CustomCurve.TransformOperation = TransformOperation.None;
            Runtime.WelrolorEditMode.Disable();
        }
    }
}
