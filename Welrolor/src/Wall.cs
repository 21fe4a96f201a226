/*
 * Models a retaining wall on a terrain layer as a centreline curve with a half-thickness offset, a
 * held side and an influence distance. TryDetectInfluence casts rays from stations along the
 * centreline against the boundaries of visible paths to pick the held side and reach, and
 * ApplyDetectedInfluence commits them to the bindings. While the cutting boundary is built,
 * ApplyWallsToCuttingBoundary finds path boundary samples inside each wall's influence band, joins
 * them into arcs and splices the wall's far-side offset into the cutting polygons, then unions
 * them and marks points that lie on a wall. AddWallControlPoints feeds the retained offset to
 * draping, and BuildWallSolid turns the wall outline into a closed mesh down to the ground for the
 * display conduit and for baking. Runtime.Busy is the shared flag that mutes every event handler
 * during programmatic edits, and _effectiveRetainSign carries the side resolved by the splice into
 * the later offset, mesh and display code.
 */
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Welrolor
{
    using UI;

    /// <summary>
    /// Members used here but not declared here, such as Offset, Boundary, ParentLayer, CustomCurve,
    /// ModifiedCurve, EndType and JoinType, come from FeatureBase or its bases. Each wall keeps its
    /// own bindings, while the display conduit and the debug switch are static and shared by every
    /// wall.
    /// </summary>
    public class Wall : FeatureBase
    {
        /// <summary>
        /// Shared conduit that draws the wall meshes and the hovered influence zone.
        /// </summary>
        public static readonly WallDisplayConduit FaceConduit = new WallDisplayConduit();
        /// <summary>
        /// When set, the raw and filled path hits of every wall are written to the
        /// command line while the cutting boundary is built.
        /// </summary>
        public static bool DebugWalls = false;
        public static bool WallFaceFlip = false;

        /// <summary>
        /// Backing field for Direction. It is only written through the setter, so each real change
        /// raises DirectionChanged.
        /// </summary>
        private RetainingDirection _direction;

        /// <summary>
        /// Raised when Direction changes.
        /// </summary>
        public event EventHandler<RetainingDirection> DirectionChanged;
        /// <summary>
        /// Which side the wall holds back.
        /// </summary>
        public RetainingDirection Direction
        {
            get => _direction;
            set
            {
                // Assigning the value the wall already holds raises nothing. Wall_DirChanged
                // therefore neither clears the resolved side nor reclips on a no-op assignment, as
                // happens when ApplyDetectedInfluence finds the same side again.
                if (_direction != value)
                {
                    _direction = value;
                    DirectionChanged?.Invoke(this, _direction);
                }
            }
        }
        /// <summary>
        /// When Active is false, the wall re-detects its side and influence before every
        /// cutting-boundary build. Walls made by the constructor start with detection on (Active
        /// false), while stored walls that carry no value fall back to manual (Active true) in
        /// Deserialize.
        /// </summary>
        public BooleanBinding ManualDetection { get; set; }
        /// <summary>
        /// Switching manual detection off re-detects the influence and reclips.
        /// </summary>
        private void Wall_ManualDetectionChanged(object s, PropertyChangedEventArgs e)
        {
            // Ignored while Busy is raised, for example while CreateDeepCopy copies the flag or an
            // undo snapshot is read under a busy caller, so a programmatic change does not start a
            // detection or reclip of its own.
            if (Runtime.Busy)
                return;

            if (!ManualDetection.Active)
            {
                // Detection runs quiet so that the Direction and Influence setters do not each
                // trigger their own rebuild. The single Reclip that follows then covers both
                // changes.
                ApplyDetectedInfluence(true);
                Reclip();
            }

            // The panel is rebuilt whether detection was switched on or off, so it shows the
            // freshly detected values or the editable fields for manual mode.
            if (Interface.CurrentSelectedObjectBase == this)
                Interface.CreateOrUpdatePropertyPanel(this);
        }
        /// <summary>
        /// How far the wall's influence reaches from the curve, in metres.
        /// </summary>
        public NumericalBinding Influence { get; set; }

        /// <summary>
        /// Number of ring samples by which FillHitArcs widens each hit arc on either side, so the
        /// splice joins the boundary slightly beyond the last sample that lay inside the band.
        /// </summary>
        private const int HitBuffer = 2;

        /// <summary>
        /// The default wall half-thickness in metres.
        /// </summary>
        public const double DefaultHalfThicknessMeters = 0.10;
        /// <summary>
        /// Upper bound of the offset slider, in metres.
        /// </summary>
        private const double MaxHalfThicknessMeters = 2.0;

        /// <summary>
        /// Largest gap, in metres, between ground samples along bottom edges of the wall solid.
        /// Longer edges get extra evenly spaced samples.
        /// </summary>
        private const double BottomSampleSpacingMeters = 1.0;
        /// <summary>
        /// Count of evenly spaced midpoint stations. WallStations adds both centreline ends, so
        /// each side casts up to 66 rays.
        /// </summary>
        private const int DetectionStations = 64;

        /// <summary>
        /// Converts the metre default into document units; in a millimetre document it returns 100.
        /// </summary>
        internal static double DefaultHalfThicknessDoc()
        {
            Units.ConvertUnit(DefaultHalfThicknessMeters, Unit.Meters, Runtime.DocumentUnit.Unit, out double doc);
            return doc;
        }
        /// <summary>
        /// Same conversion for the 2 m slider bound; in a millimetre document it returns 2000.
        /// </summary>
        private static double MaxHalfThicknessDoc()
        {
            Units.ConvertUnit(MaxHalfThicknessMeters, Unit.Meters, Runtime.DocumentUnit.Unit, out double doc);
            return doc;
        }

        /// <summary>
        /// Resolved hold direction found while splicing the cutting boundary:
        /// +1 or -1, 0 when not yet known (then Direction decides). Not serialised.
        /// </summary>
        [JsonIgnore]
        private int _effectiveRetainSign = 0;

        /// <summary>
        /// Used by Json.NET only. The bindings stay null here and are filled in or rehooked by
        /// Deserialize.
        /// </summary>
        [JsonConstructor]
        private Wall() { }

        /// <summary>
        /// Builds a fresh wall with default bindings. Busy is forced to false at the end rather
        /// than restored, which is why CreateDeepCopy saves and restores the flag around this call.
        /// </summary>
        public Wall(TerrainLayer parentLayer)
        {
            Runtime.Busy = true;

            // Default influence of 3 m, limited to 0–100 m. TryDetectInfluence uses MaxValue as
            // the ray reach, so this upper bound also limits how far detection looks.
            Influence = new NumericalBinding
            {
                Name = "Influence",
                Unit = Unit.Meters,
                MinValue = 0,
                MaxValue = 100,
                CurrentValue = 3
            };

            ManualDetection = new()
            {
                Active = false
            };

            // Subscriptions come after the bindings exist, because SubscribeEvents only hooks
            // bindings that are not null.
            SubscribeEvents();

            Runtime.Busy = false;

            ParentLayer = parentLayer;
        }
        /// <summary>
        /// Every handler is removed before it is added, so calls from the constructor, Deserialize
        /// and CreateDeepCopy never attach the same handler twice.
        /// </summary>
        private void SubscribeEvents()
        {
            Selected.PropertyChanged -= Selected_PropertyChanged;
            Selected.PropertyChanged += Selected_PropertyChanged;

            Visible.PropertyChanged -= Wall_VisibilityChanged;
            Visible.PropertyChanged += Wall_VisibilityChanged;

            EndTypeChanged -= Wall_ShapeChanged;
            EndTypeChanged += Wall_ShapeChanged;
            JoinTypeChanged -= Wall_JoinChanged;
            JoinTypeChanged += Wall_JoinChanged;
            DirectionChanged -= Wall_DirChanged;
            DirectionChanged += Wall_DirChanged;

            // The null checks let this run on a deserialised wall whose bindings may not have been
            // filled in yet.
            if (ManualDetection is not null)
            {
                ManualDetection.PropertyChanged -= Wall_ManualDetectionChanged;
                ManualDetection.PropertyChanged += Wall_ManualDetectionChanged;
            }

            if (Influence is not null)
            {
                Influence.PropertyChanged -= Wall_ClipChanged;
                Influence.PropertyChanged += Wall_ClipChanged;
                Influence.PropertyChanged -= Wall_InfluenceDisplay;
                Influence.PropertyChanged += Wall_InfluenceDisplay;
            }

            // Does nothing while Boundary is null. OnAddingToDocument and OnTransformed call it
            // again once a boundary exists.
            HookBoundaryEvents();
        }

        /// <summary>
        /// Ring samples of every path that lie inside the given band, per path.
        /// </summary>
        private static Dictionary<WelrolorPath, HashSet<int>> DetectPathHits(List<WelrolorPath> paths, Polyline band)
        {
            // Only paths with at least one vertex inside the band get an entry, so an empty
            // dictionary means the band touches no path. The ring indices refer to the path's own
            // boundary polyline and match the OriginalIndex of that path's boundary points used in
            // SpliceFullOffset.
            Dictionary<WelrolorPath, HashSet<int>> hits = new();
            foreach (WelrolorPath path in paths)
            {
                Polyline ring = path.Boundary.BoundaryPolyline;
                HashSet<int> indices = null;
                for (int i = 0; i < ring.Count; i++)
                {
                    if (!PointInPolygonXY(band, ring[i].X, ring[i].Y))
                        continue;

                    if (indices is null)
                    {
                        indices = new HashSet<int>();
                        hits[path] = indices;
                    }
                    indices.Add(i);
                    // On a closed ring the first and last vertex are the same point, so a hit on
                    // either one records both indices. This way a boundary point carrying either
                    // index is recognised as hit.
                    if (ring.IsClosed && (i == 0 || i == ring.Count - 1))
                    {
                        indices.Add(0);
                        indices.Add(ring.Count - 1);
                    }
                }
            }
            return hits;
        }

        /// <summary>
        /// End and join types change the outline of the wall's own boundary, so that boundary is
        /// rebuilt before the terrain is reclipped.
        /// </summary>
        private void Wall_ShapeChanged(object s, ClipperHelpers.EndType e) => RebuildAndReclip();
        private void Wall_JoinChanged(object s, ClipperHelpers.JoinType e) => RebuildAndReclip();
        /// <summary>
        /// Clearing the resolved side makes RetainSign follow Direction again until the next splice
        /// resolves it anew.
        /// </summary>
        private void Wall_DirChanged(object s, RetainingDirection e)
        {
            // A direction the user chose outranks the detected one.
            _effectiveRetainSign = 0;
            Reclip();
        }
        /// <summary>
        /// Rebuilds only the cutting boundary, without the delayed mesh update that Reclip also
        /// schedules.
        /// </summary>
        private void Wall_ClipChanged(object s, PropertyChangedEventArgs e)
        {
            if (Runtime.Busy)
                return;

            Runtime.ComputeTerrain.CreateBaseAndCuttingBoundaryPoints(-1);
        }
        /// <summary>
        /// Runs beside Wall_ClipChanged on the same binding. It only refreshes the hovered zone and
        /// touches no terrain data.
        /// </summary>
        private void Wall_InfluenceDisplay(object s, PropertyChangedEventArgs e)
        {
            if (Runtime.Busy)
                return;

            // The influence field is settable: typing a value shows its zone at once.
            FaceConduit.SetInfluenceWall(this);
        }
        /// <summary>
        /// Skipped while Busy, so batch edits that change the end or join type do not rebuild on
        /// every step.
        /// </summary>
        private void RebuildAndReclip()
        {
            if (Runtime.Busy)
                return;

            // Boundary may be null before the wall enters the document; then only the reclip runs.
            Boundary?.UpdateBoundary();
            Reclip();
        }
        /// <summary>
        /// Rebuilds the cutting boundary and schedules a terrain mesh update.
        /// </summary>
        private void Reclip()
        {
            if (Runtime.Busy)
                return;
            
            // The cutting boundary points must exist before the mesh update that is scheduled
            // next, which works from them.
            Runtime.ComputeTerrain.CreateBaseAndCuttingBoundaryPoints(-1);
            Runtime.ComputeTerrain.DelayToUpdateMesh(-1);
        }

        /// <summary>
        /// Brings a deserialised wall to the state the constructor would give it: default influence
        /// if none was stored, the stored curve rebound as this wall's custom curve, the offset
        /// handler reattached and all subscriptions made.
        /// </summary>
        public override void Deserialize()
        {
            if (Influence is null)
                Influence = new NumericalBinding
                {
                    Name = "Influence",
                    Unit = Unit.Meters,
                    MinValue = 0,
                    MaxValue = 100,
                    CurrentValue = 3
                };

            // Rebind the stored curve object as this wall's custom curve.
            if (CustomCurveId != System.Guid.Empty)
            {
                // The as-cast yields null when the id is not found or is not a curve object; the
                // wall is then left without a rebound curve.
                CurveObject crvObj = RhinoDoc.ActiveDoc.Objects.FindId(CustomCurveId) as CurveObject;
                if (crvObj is not null)
                {
                    CustomCurve newBinding = new(crvObj.CurveGeometry, this);
                    // Busy is held during the replace so the replace callbacks and binding events
                    // do not reclip halfway. The finally block clears it even when the replace
                    // throws.
                    Runtime.Busy = true;
                    try
                    {
                        // The document object is swapped for a CustomCurve bound to this wall,
                        // built from the same curve geometry.
                        _ = RhinoDoc.ActiveDoc.Objects.Replace(new ObjRef(crvObj), newBinding);
                        BindCustomCurve(newBinding);
                        CurveMatrices = new CurveMatrices(this);
                        ResetTextBox();
                    }
                    finally
                    {
                        Runtime.Busy = false;
                    }
                }
            }

            // Offset_PropertyChanged is static, so the remove-then-add pair keeps exactly one
            // subscription however often this runs.
            if (base.Offset is not null)
            {
                base.Offset.PropertyChanged -= Offset_PropertyChanged;
                base.Offset.PropertyChanged += Offset_PropertyChanged;
            }

            // Stored walls without this value get manual detection, so their stored influence and
            // side are kept rather than re-detected on the next build.
            ManualDetection ??= new()
            {
                Active = true
            };

            SizablePreset?.InitiateEventsAndBoundaries();
            SubscribeEvents();
        }
        private void Selected_PropertyChanged(object sender, PropertyChangedEventArgs e) =>
            Interface.NotifySelectionChanged(this);

        /// <summary>
        /// Called when the wall enters the document, also through redo and paste.
        /// </summary>
        internal override void OnAddingToDocument()
        {
            // Runs for a new wall and again on redo or paste. The Contains check keeps a redo from
            // listing the wall twice, and Insert at 0 places the wall at the front of the layer's
            // collection.
            base.OnAddingToDocument();

            CurveMatrices ??= new CurveMatrices(this);

            if (!ParentLayer.FeatureCollection.Contains(this))
                ParentLayer.FeatureCollection.Insert(0, this);

            if (BoundaryEnabled && Boundary is not null)
                Boundary.UpdateBoundary();

            InitiateEventsAndBoundaries();

            // A wall that is the only feature of its layer becomes selected.
            if (ParentLayer.FeatureCollection.Count == 1)
                Select(true);

            if (Selected.Active)
                Interface.CreateOrUpdatePropertyPanel(this);

            // The boundary is disposed and built anew for this wall, so its change event must be
            // hooked again on the new object.
            Boundary?.Dispose();
            Boundary = new(this);
            HookBoundaryEvents();

            // The wall's boundary is enabled only for a nonzero half-thickness.
            BoundaryEnabled = Offset.Offset.CurrentValue != 0;
            Boundary?.UpdateBoundary();
            Reclip();
        }
        /// <summary>
        /// The wall leaves the collection before Reclip, so the rebuilt cutting boundary no longer
        /// includes it.
        /// </summary>
        internal override void OnDeletingFromDocument()
        {
            base.OnDeletingFromDocument();

            _ = ParentLayer.FeatureCollection.Remove(this);
            Interface.RequestPropertyPanelSync();
            Reclip();

            // The wall's render meshes are not terrain output, so the bake does not
            // refresh them; rebuild so a removed wall stops being drawn.
            var topo = (Runtime.ShapeData.Terrain.FirstOrDefault() as Terrain)?
                .GetTopographyMesh(0);
            // Without a terrain topography mesh the wall meshes are not rebuilt here.
            if (ParentLayer is not null && topo is not null)
                BuildWallFaceMeshes(ParentLayer, topo);
        }
        /// <summary>
        /// Copies are placed at the front of the layer's collection, like newly added walls.
        /// </summary>
        internal override void OnCopying(CustomCurve shpCrv)
        {
            base.OnCopying(shpCrv);
            ParentLayer.FeatureCollection.Insert(0, this);
        }
        /// <summary>
        /// Swaps the old binding for the new one at the same place in the collection, unless the
        /// new one is already listed. Example: old binding at index 2 of 5; after removal 4 remain
        /// and it is inserted at 2. If it was last, at index 4 of 5, then 4 is not below the new
        /// count of 4, so Add appends it to the same place. A binding not found (index -1) is
        /// appended too.
        /// </summary>
        internal override void OnReplacing(CustomCurveBindableBase oldBinding, CustomCurveBindableBase newBinding)
        {
            base.OnReplacing(oldBinding, newBinding);

            if (ParentLayer.FeatureCollection.Contains(newBinding))
                return;

            // The new binding takes over the name and is marked as being transformed.
            newBinding.Name.Text = oldBinding.Name.Text;
            newBinding.CustomCurve.TransformOperation = TransformOperation.Transforming;

            int index = ParentLayer.FeatureCollection.IndexOf(oldBinding);
            _ = ParentLayer.FeatureCollection.Remove(oldBinding);
            if (index >= 0 && index < ParentLayer.FeatureCollection.Count && ParentLayer.FeatureCollection.Count != 0)
                ParentLayer.FeatureCollection.Insert(index, newBinding);
            else
                ParentLayer.FeatureCollection.Add(newBinding);

            // Without this the property panel reads out the binding that was just
            // thrown away.
            Runtime.WelrolorEditMode.SetActiveBinding(newBinding);
        }
        /// <summary>
        /// The replacement is complete here, so the terrain is clipped against the new curve.
        /// </summary>
        internal override void OnReplaced()
        {
            base.OnReplaced();
            Reclip();
        }

        /// <summary>Used for copying</summary>
        internal override CustomCurveBindableBase CreateDeepCopy()
        {
            // The flag is captured before the constructor runs, because the constructor ends with
            // Busy set to false.
            bool wasBusy = Runtime.Busy;
            Wall deepCopy = new(ParentLayer);

            // Busy is raised so each assignment below does not reclip or re-detect. The finally
            // block restores the caller's value.
            Runtime.Busy = true;
            try
            {
                deepCopy.Name.Text = Name.Text;
                deepCopy.Locked.Active = Locked.Active;
                deepCopy.Visible.Active = Visible.Active;
                deepCopy._textboxEnabled = false;
                // The copy gets its own binding objects built from this wall's, with the static
                // offset handler attached to the new offset.
                deepCopy.Offset = new VariableOffset(Offset);
                deepCopy.Offset.PropertyChanged -= Offset_PropertyChanged;
                deepCopy.Offset.PropertyChanged += Offset_PropertyChanged;
                // A source without a detection binding yields manual detection, matching what
                // Deserialize does.
                deepCopy.ManualDetection = new BooleanBinding { Active = ManualDetection?.Active ?? true };
                if (SizablePreset is not null)
                    deepCopy.SizablePreset = new SizablePreset(SizablePreset);
                deepCopy.EndType = EndType;
                deepCopy.JoinType = JoinType;
                // This raises DirectionChanged on the copy, whose Wall_DirChanged is already
                // subscribed; with Busy raised its Reclip returns at once.
                deepCopy.Direction = Direction;
                deepCopy.Influence = new NumericalBinding(Influence);
                if (CurveMatrices is not null)
                    deepCopy.CurveMatrices = new CurveMatrices(CurveMatrices);

                deepCopy.BoundaryEnabled = BoundaryEnabled;
                // Subscribes again because the Influence and ManualDetection bindings were
                // replaced after the constructor had hooked the old ones.
                deepCopy.SubscribeEvents();
            }
            finally
            {
                Runtime.Busy = wasBusy;
            }
            return deepCopy;
        }
        /// <summary>
        /// Restores this wall from a snapshot made by CreateDeepCopy, for undo. Nothing here raises
        /// Busy, so the Direction, ManualDetection and Influence changes fire their handlers unless
        /// the caller has set the flag. A snapshot that is not a Wall is ignored.
        /// </summary>
        internal override void ReadFromDeepCopy(CustomCurveBindableBase deepCopy)
        {
            Wall original = deepCopy as Wall;
            if (original is not null)
            {
                Name.Text = original.Name.Text;
                Locked.Active = original.Locked.Active;
                Visible.Active = original.Visible.Active;
                // The offset is read into the existing binding rather than replaced, so only the
                // handler needs reattaching.
                Offset.ReadDeepCopy(original.Offset);
                Offset.PropertyChanged -= Offset_PropertyChanged;
                Offset.PropertyChanged += Offset_PropertyChanged;

                Visible.PropertyChanged -= Wall_VisibilityChanged;
                Visible.PropertyChanged += Wall_VisibilityChanged;

                // ManualDetection.Active is part of the snapshot, so an undo restores
                // the detection state together with the value.
                if (original.ManualDetection is not null)
                    ManualDetection.Active = original.ManualDetection.Active;

                // The preset is rebuilt from the snapshot's, or cleared when the snapshot has
                // none.
                SizablePreset = original.SizablePreset is not null ? new SizablePreset(original.SizablePreset) : null;
                EndType = original.EndType;
                JoinType = original.JoinType;
                // Direction is part of the snapshot: an undo of a direction change must
                // bring the old side back.
                Direction = original.Direction;
                // Influence values are read into the existing binding, so its subscriptions stay
                // in place.
                Influence.ReadAllValuesFromBinding(original.Influence);
                if (original.CurveMatrices is not null)
                    CurveMatrices = new CurveMatrices(original.CurveMatrices);

                BoundaryEnabled = original.BoundaryEnabled;
                _effectiveRetainSign = 0;       // re-resolved by the rebuild below
                ResetTextBox();
                // The boundary is rebuilt last, after every value it depends on has been restored.
                Boundary?.UpdateBoundary();
            }
        }
        /// <summary>
        /// The wall's boundary is drawn on top of what the base class draws.
        /// </summary>
        internal override void OnDraw(DrawEventArgs e)
        {
            base.OnDraw(e);
            Boundary?.OnDraw(e);
        }

        // ====================================================================
        // Creation
        // ====================================================================

        /// <summary>
        /// Turn an existing Rhino CurveObject into a Wall. The object's
        /// geometry becomes the wall's centreline.
        /// </summary>
        public static Wall CreateFeatureFromCurveObject(CurveObject curveObject, double offset = 0.0)
        {
            // Named with the next free index across all features, so a document holding three
            // other features gives a name such as "Wall 4".
            Wall result = new(Runtime.ShapeData.GetActiveLayer(out _))
            {
                Name = new StringBinding
                {
                    Text = $"Wall {ShapeUIHelpers.GetNextUniqueIndex(Runtime.ShapeData.GetAllFeatureBases().ToArray())}"
                }
            };

            // The thickness is set before the curve is attached, and detection runs last because
            // it needs a centreline to cast from.
            result.AssignThickness(offset);
            result.ReplaceCurve(curveObject);
            result.SetInitialInfluenceFromClosestWelrolorPath();
            return result;
        }
        /// <summary>
        /// Like CreateFeatureFromCurveObject, but the wall is built from bare geometry. The
        /// document object is added through an undoable action of the new custom curve instead of
        /// replacing an existing object.
        /// </summary>
        public static Wall CreateFeatureFromCurve(Curve curveGeometry, double offset = 0.0)
        {
            Wall result = new(Runtime.ShapeData.GetActiveLayer(out _))
            {
                Name = new StringBinding
                {
                    Text = $"Wall {ShapeUIHelpers.GetNextUniqueIndex(Runtime.ShapeData.GetAllFeatureBases().ToArray())}"
                }
            };

            result.AssignThickness(offset);

            CustomCurve newBinding = new(curveGeometry, result);
            result.BindCustomCurve(newBinding);
            result.SetInitialInfluenceFromClosestWelrolorPath();

            newBinding.CreateUndoableAction(delegate (EventHandler<CustomUndoEventArgs> undo)
            {
                RhinoDoc.ActiveDoc.Objects.AddRhinoObject(newBinding, null);
                RhinoDoc.ActiveDoc.Views.Redraw();
            }, TransformOperation.ReplacingCurveObjectWithCustomCurve);

            return result;
        }

        /// <summary>
        /// A zero or negative request uses the default half-thickness. Example in a millimetre
        /// document: a request of 3000 gives a slider maximum of max(2000, 3000) = 3000, and a
        /// request of 0 gives 100 with maximum 2000.
        /// </summary>
        private void AssignThickness(double halfThicknessDoc)
        {
            double halfThickness = halfThicknessDoc > 0 ? halfThicknessDoc : DefaultHalfThicknessDoc();
            base.Offset = new(halfThickness);
            // The slider range grows with the value so it can hold it.
            base.Offset.Offset.MaxValue = Math.Max(MaxHalfThicknessDoc(), halfThickness);
            base.Offset.Offset.MinValue = 0.0;
            base.Offset.PropertyChanged -= Offset_PropertyChanged;
            base.Offset.PropertyChanged += Offset_PropertyChanged;
        }
        /// <summary>
        /// Static, so one delegate instance serves every wall and the remove-then-add pairs
        /// elsewhere never stack it. The owner is found from the sender, with the selected feature
        /// as the fallback, and only its boundary is rebuilt.
        /// </summary>
        private static void Offset_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Runtime.Busy)
                return;
            FeatureBase owner = WelrolorPath.FindOffsetOwner(sender) ?? Interface.CurrentSelectedObjectBase as FeatureBase;
            if (owner is null)
                return;
            owner.Boundary?.UpdateBoundary();
        }

        /// <summary>
        /// Offsets the centreline to one side by dist. dirSign = +1 offsets to the
        /// left of the curve direction, -1 to the right. Clipper does the offset;
        /// the per-vertex offset is the fallback when Clipper returns nothing usable.
        /// </summary>
        private static Polyline OffsetOneSide(Curve centralCurve, Polyline central, double dist, int dirSign)
        {
            // Fewer than two centreline points give an empty polyline, and a zero distance gives a
            // copy of the centreline. The side is the product of the distance's sign and dirSign:
            // dist -0.1 with dirSign +1 gives side -1, an offset of 0.1 to the right.
            if (central is null || central.Count < 2)
                return new Polyline();

            double absDist = Math.Abs(dist);
            int side = Math.Sign(dist) * dirSign;
            if (absDist < 1e-9 || side == 0)
                return new Polyline(central);

            if (ClipperHelpers.OffsetOpenPolylineOneSide(central, absDist, side, out Polyline offsetted) &&
                offsetted is not null && offsetted.Count >= 2)
                return offsetted;

            // The fallback receives the signed distance and dirSign separately; their product
            // selects the same side as above.
            return LegacyOffsetOneSide(centralCurve, central, dist, dirSign);
        }

        /// <summary>
        /// Moves every vertex independently along the curve's normal at that point.
        /// </summary>
        private static Polyline LegacyOffsetOneSide(Curve centralCurve, Polyline central, double dist, int dirSign)
        {
            // The normal is Z crossed with the tangent, the left-hand normal: a tangent along +X
            // gives +Y. A vertex whose tangent has no horizontal part keeps its place, and every
            // vertex keeps its own z.
            Polyline result = new(central.Count);
            for (int i = 0; i < central.Count; i++)
            {
                Point3d centre = central[i];
                _ = centralCurve.ClosestPoint(centre, out double param);
                Vector3d tangent = centralCurve.TangentAt(param);
                Vector3d normal = Vector3d.CrossProduct(Vector3d.ZAxis, tangent);
                normal.Z = 0.0;
                if (!normal.Unitize())
                {
                    result.Add(centre);
                    continue;
                }

                Vector3d shift = normal * (dist * dirSign);
                result.Add(new Point3d(centre.X + shift.X, centre.Y + shift.Y, centre.Z));
            }
            return result;
        }

        /// <summary>
        /// The closed band between the centreline and its offset to one side.
        /// </summary>
        private static Polyline BuildInfluenceBand(Curve centralCurve, Polyline central, double dist, int dirSign)
        {
            // The centreline runs forward and the offset backward, then the first point closes the
            // loop, so both sides join end to end into one polygon. For instance, three centreline
            // points and three offset points give seven points.
            Polyline offsetSide = OffsetOneSide(centralCurve, central, dist, dirSign);
            Polyline band = new();

            for (int i = 0; i < central.Count; i++)
                band.Add(central[i]);
            for (int i = offsetSide.Count - 1; i >= 0; i--)
                band.Add(offsetSide[i]);
            if (band.Count > 0)
                band.Add(band[0]);

            return band;
        }

        /// <summary>
        /// Even-odd point-in-polygon test in XY.
        /// </summary>
        private static bool PointInPolygonXY(Polyline poly, double px, double py)
        {
            // Casts a ray towards +X and toggles on each edge it crosses; j trails i, so the
            // closing edge from the last vertex to the first is included. A zero-length edge
            // between a closed ring's duplicate ends fails the straddle test, and that same test
            // ensures iy differs from jy before the division.
            bool inside = false;
            int count = poly.Count;
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                double iy = poly[i].Y, jy = poly[j].Y;
                double ix = poly[i].X, jx = poly[j].X;
                if ((iy > py) != (jy > py) &&
                    px < (jx - ix) * (py - iy) / (jy - iy) + ix)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Turns the scattered hit samples of each ring into one contiguous arc.
        /// On a closed ring the arc is opened at the largest gap between hits; the
        /// arc is then widened by a few samples on each side, as far as the ring allows.
        /// </summary>
        private static void FillHitArcs(Dictionary<WelrolorPath, HashSet<int>> hits)
        {
            // Works on a list copy so each dictionary entry can be replaced inside the loop.
            foreach (var entry in hits.ToList())
            {
                WelrolorPath path = entry.Key;
                Polyline ring = path.Boundary?.BoundaryPolyline;
                if (ring is null) continue;

                int total = ring.Count;
                bool isClosed = ring.IsClosed && total > 1;
                // n counts distinct samples: a closed ring's last point repeats its first.
                int n = isClosed ? total - 1 : total;
                // Rings of two or fewer distinct samples are left as they are.
                if (n <= 2) continue;

                // Folds indices into 0..n-1, so a closed ring's last index maps onto 0, then drops
                // duplicates and sorts.
                List<int> hit = entry.Value
                    .Select(i => ((i % n) + n) % n)
                    .Distinct()
                    .OrderBy(i => i)
                    .ToList();
                if (hit.Count < 1) continue;

                int hCount = hit.Count;
                int firstHit, lastHit;
                if (hCount == 1)
                {
                    firstHit = hit[0];
                    lastHit = hit[0];
                }
                else if (!isClosed)
                {
                    firstHit = hit[0];
                    lastHit = hit[hCount - 1];
                }
                else
                {
                    // The wrap gap runs from the last hit round to the first. Example for n = 10,
                    // hits {0,1,8,9}: wrap gap 0+10-9 = 1, the gap 1→8 is 7 and wins, so the arc
                    // runs from 8 round to 1. When the wrap gap is largest, bestK stays -1 and the
                    // arc runs from the first hit to the last.
                    int bestGap = hit[0] + n - hit[hCount - 1];
                    int bestK = -1;
                    for (int c = 0; c < hCount - 1; c++)
                    {
                        int gap = hit[c + 1] - hit[c];
                        if (gap > bestGap)
                        {
                            bestGap = gap;
                            bestK = c;
                        }
                    }
                    if (bestK == -1)
                    {
                        firstHit = hit[0];
                        lastHit = hit[hCount - 1];
                    }
                    else
                    {
                        firstHit = hit[bestK + 1];
                        lastHit = hit[bestK];
                    }
                }

                // Arc length in samples, counting both ends: from 8 to 1 with n = 10 gives
                // ((1-8+10) mod 10)+1 = 4, namely 8, 9, 0, 1.
                int span = ((lastHit - firstHit + n) % n) + 1;
                int inflateBy = HitBuffer;
                // The widening shrinks until at least one sample stays outside the arc, so the
                // splice always has a sample to join to. With n = 10 and span 4 it stays 2; with
                // span 8 it drops to 0, because 8+4 and 8+2 both exceed 9.
                while (span + 2 * inflateBy > n - 1 && inflateBy > 0)
                    inflateBy--;

                // Closed rings wrap the widened ends, so 8 and 1 become 6 and 3; open rings are
                // clamped to their first and last sample.
                if (isClosed)
                {
                    firstHit = ((firstHit - inflateBy) % n + n) % n;
                    lastHit = (lastHit + inflateBy) % n;
                }
                else
                {
                    firstHit = Math.Max(0, firstHit - inflateBy);
                    lastHit = Math.Min(n - 1, lastHit + inflateBy);
                }

                // Walks from firstHit to lastHit. On a closed ring, index 0 and the closing index
                // are added together, as in DetectPathHits.
                HashSet<int> filled = new();
                int cur = firstHit;
                while (true)
                {
                    filled.Add(cur);
                    if (isClosed)
                    {
                        if (cur == 0 || cur == total - 1)
                        {
                            filled.Add(0);
                            filled.Add(total - 1);
                        }
                    }
                    if (cur == lastHit) break;
                    cur = (cur + 1) % n;
                }
                hits[path] = filled;
            }
        }

        /// <summary>
        /// Prints each path's sorted indices for the debug output.
        /// </summary>
        private static void DumpHits(string tag, Wall wall, Dictionary<WelrolorPath, HashSet<int>> hits)
        {
            RhinoApp.WriteLine($"[Wall:{wall.Name?.Text}] {tag} across {hits.Count} path(s):");
            foreach (var kv in hits)
            {
                int[] arr = kv.Value.OrderBy(i => i).ToArray();
                RhinoApp.WriteLine($"   path '{kv.Key.Name?.Text}' n={kv.Key.Boundary?.BoundaryPolyline?.Count} count={arr.Length} idx=[{string.Join(",", arr)}]");
            }
        }

        /// <summary>
        /// Splices the offset of every visible wall into the cutting boundaries of the
        /// terrain paths inside its influence band, unions the edited boundaries and
        /// marks boundary points that lie on a wall offset as wall-snapped.
        /// Everything here works in XY; the caller restores z for the draping.
        /// </summary>
        public static void ApplyWallsToCuttingBoundary(TerrainLayer layer, List<BoundaryPoint[]> cuttingBoundaryPoints)
        {
            // Nothing changes when there is no layer, no cutting polygon, no visible wall or no
            // visible path with a boundary.
            if (layer is null || cuttingBoundaryPoints is null || cuttingBoundaryPoints.Count == 0)
                return;

            List<Wall> walls = layer.FeatureCollection.OfType<Wall>()
                .Where(w => w.Visible.Active)
                .ToList();
            if (walls.Count == 0)
                return;

            List<WelrolorPath> paths = layer.FeatureCollection.OfType<WelrolorPath>()
                .Where(p => p.Visible.Active && p.Boundary?.BoundaryPolyline is not null && p.Boundary.BoundaryPolyline.Count > 1)
                .ToList();
            if (paths.Count == 0)
                return;

            // Walls without manual detection re-detect their influence first.
            foreach (Wall wall in walls)
            {
                // Detection runs quiet so its own binding changes do not start a nested
                // cutting-boundary build through Wall_ClipChanged.
                if (wall.ManualDetection is null || !wall.ManualDetection.Active)
                    wall.ApplyDetectedInfluence(true);
            }

            double modelTol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            List<PolylineCurve> flatCutLines = new();
            List<PolylineCurve> cutLines = new();
            // Marks which cutting polygons received a splice; only those are unioned afterwards.
            bool[] spliced = new bool[cuttingBoundaryPoints.Count];
            bool anyEdit = false;

            foreach (Wall wall in walls)
            {
                // Reset on every build, so a wall that reaches no path leaves RetainSign following
                // Direction.
                wall._effectiveRetainSign = 0;
                if (!wall.TryGetCentral(out Curve centralCurve, out Polyline central))
                    continue;

                // +1 is the left of the curve direction, the side OffsetOneSide offsets to for a
                // positive sign.
                int holdSign = wall.Direction == RetainingDirection.Left ? 1 : -1;

                Units.ConvertUnit(wall.Influence.CurrentValue, wall.Influence.Unit,
                    Runtime.DocumentUnit.Unit, out double influenceDocUnits);
                double wallOffsetDocUnits = wall.Offset?.Offset?.CurrentValue ?? 0.0;

                // A wall with no influence adds neither a cut line nor a splice.
                if (influenceDocUnits <= 0.0)
                    continue;

                Dictionary<WelrolorPath, HashSet<int>> hits = DetectPathHits(paths,
                    BuildInfluenceBand(centralCurve, central, influenceDocUnits, holdSign));

                // When the chosen side finds no path, the other side is tried and the hold side
                // flips only if it does find one.
                if (hits.Count == 0)
                {
                    // Try the mirrored side, so a wall drawn in the other direction
                    // still finds its paths.
                    Dictionary<WelrolorPath, HashSet<int>> mirroredHits = DetectPathHits(paths,
                        BuildInfluenceBand(centralCurve, central, influenceDocUnits, -holdSign));
                    if (mirroredHits.Count > 0)
                    {
                        hits = mirroredHits;
                        holdSign = -holdSign;
                    }
                }
                int offsideSign = -holdSign;

                Polyline offsetSide = OffsetOneSide(centralCurve, central, wallOffsetDocUnits, offsideSign);
                // The flattened copy serves XY closest-point lookups; the other keeps its heights
                // for the spliced points.
                PolylineCurve cutFlat = new(Flatten(offsetSide));
                PolylineCurve cutReal = new(offsetSide);

                // Cut lines are kept even for walls that reach no path, so the snapping pass below
                // also considers them.
                flatCutLines.Add(cutFlat);
                cutLines.Add(cutReal);

                if (hits.Count == 0)
                    continue;
                wall._effectiveRetainSign = holdSign;

                if (DebugWalls)
                {
                    DumpHits("RAW", wall, hits);
                }
                // Joins the scattered hits of each path into one widened arc before splicing.
                FillHitArcs(hits);
                if (DebugWalls)
                {
                    DumpHits("FILLED", wall, hits);
                }

                // Each cutting polygon is tried in turn; a polygon with no hit samples comes back
                // as null and stays as it was. Several walls may splice the same polygon one after
                // another, and the inserted offset points have no parent path, so they never count
                // as hits for a later wall.
                for (int p = 0; p < cuttingBoundaryPoints.Count; p++)
                {
                    BoundaryPoint[] spliceSol =
                        SpliceFullOffset(cuttingBoundaryPoints[p], hits, cutFlat, cutReal);
                    if (spliceSol is not null)
                    {
                        cuttingBoundaryPoints[p] = spliceSol;
                        spliced[p] = true;
                        anyEdit = true;
                    }
                }
            }

            if (!anyEdit)
                return;

            List<BoundaryPoint[]> unioned = new(cuttingBoundaryPoints.Count);
            for (int p = 0; p < cuttingBoundaryPoints.Count; p++)
            {
                if (!spliced[p])
                {
                    unioned.Add(cuttingBoundaryPoints[p]);
                    continue;
                }
                // A NonZero union cleans up overlaps the splice may leave. It can return several
                // polygons, and all of them are kept; an empty result keeps the spliced polygon.
                List<BoundaryPoint[]> u = ClipperHelpers.Union(
                    new List<BoundaryPoint[]> { cuttingBoundaryPoints[p] },
                    true,
                    ClipperHelpers.FillRule.NonZero);
                if (u is { Count: > 0 })
                    unioned.AddRange(u);
                else
                    unioned.Add(cuttingBoundaryPoints[p]);
            }
            cuttingBoundaryPoints.Clear();
            cuttingBoundaryPoints.AddRange(unioned);

            // Points within 2 mm (or 20 model tolerances) of a wall offset are marked
            // as lying on the wall.
            Units.ConvertUnit(0.002, Unit.Meters, Runtime.DocumentUnit.Unit, out double mergeDocUnits);
            // In a millimetre document the limit is 2 mm, or twenty model tolerances when that is
            // larger.
            mergeDocUnits = Math.Max(mergeDocUnits, modelTol * 20);
            foreach (BoundaryPoint[] poly in cuttingBoundaryPoints)
                foreach (BoundaryPoint bp in poly)
                {
                    // z is dropped because the cut lines compared against are flattened.
                    Point3d pt = new(bp.Point.X, bp.Point.Y, 0.0);
                    for (int m = 0; m < flatCutLines.Count; m++)
                    {
                        _ = flatCutLines[m].ClosestPoint(pt, out double t);
                        if (pt.DistanceTo(flatCutLines[m].PointAt(t)) <= mergeDocUnits)
                        {
                            bp.WallSnapped = true;
                            break;
                        }
                    }
                }
        }

        /// <summary>
        /// Replaces the hit arc of a closed boundary by the wall's full offset between
        /// the two samples bordering the arc. Returns null when nothing on this
        /// boundary is hit, or when every sample is.
        /// </summary>
        private static BoundaryPoint[] SpliceFullOffset(BoundaryPoint[] poly, Dictionary<WelrolorPath, HashSet<int>> hits, PolylineCurve cutFlat, PolylineCurve cutReal)
        {
            // The polygon is closed, its last point repeating the first, so span counts distinct
            // points. A point is hit when its parent path has hits containing its OriginalIndex.
            int n = poly.Length;
            if (n < 2) return null;
            int span = n - 1;

            List<int> hitIdx = new();
            for (int i = 0; i < span; i++)
            {
                BoundaryPoint bp = poly[i];
                if (bp.ParentPath is not null && hits.TryGetValue(bp.ParentPath, out HashSet<int> hitBisection) &&
                    hitBisection.Contains(bp.OriginalIndex))
                    hitIdx.Add(i);
            }
            if (hitIdx.Count == 0) return null;
            // If every point is hit there is no point left to join the offset to.
            if (hitIdx.Count >= span) return null;

            hitIdx.Sort();
            int h = hitIdx.Count;

            // Same largest-gap choice as FillHitArcs. Example with span 10 and hits {3,4,5}: wrap
            // gap 3+10-5 = 8 beats the inner gaps of 1, so bestK stays 2, the arc is 3..5 and the
            // joins are points 2 and 6.
            int bestK = h - 1, bestGap = hitIdx[0] + span - hitIdx[h - 1];
            for (int k = 0; k < h - 1; k++)
            {
                int gap = hitIdx[k + 1] - hitIdx[k];
                if (gap > bestGap)
                {
                    bestGap = gap;
                    bestK = k;
                }
            }
            int arcStart = hitIdx[(bestK + 1) % h];
            int arcEnd = hitIdx[bestK];
            int joinPrev = (arcStart - 1 + span) % span;
            int joinNext = (arcEnd + 1) % span;
            Point3d innerPrev = poly[joinPrev].Point;
            Point3d innerNext = poly[joinNext].Point;

            List<BoundaryPoint> replaced = new(span + 8);
            // Keeps the unhit part, walking from joinNext round to joinPrev, here points
            // 6,7,8,9,0,1,2.
            for (int i = joinNext; ; i = (i + 1) % span)
            {
                replaced.Add(poly[i]);
                if (i == joinPrev) break;
            }
            // The offset stretch running from joinPrev back to joinNext closes the loop. Its
            // points carry index -1 and no parent path.
            foreach (Point3d pOff in OffsetBetween(cutFlat, cutReal, innerPrev, innerNext))
                replaced.Add(new BoundaryPoint(pOff, Position.End, -1) { ParentPath = null });

            var result = new BoundaryPoint[replaced.Count + 1];
            for (int i = 0; i < replaced.Count; i++) result[i] = replaced[i];
            var first = replaced[0];
            // The ring is closed again with a new point that has the first point's position, side,
            // index and parent.
            result[replaced.Count] = new BoundaryPoint(first.Point, first.Side, first.OriginalIndex) { ParentPath = first.ParentPath };
            return result;
        }

        /// <summary>
        /// Both points are projected onto the flattened cut line, and the real cut line is trimmed
        /// between the two parameters. If the parameters coincide or the trim yields no polyline,
        /// the whole cut line is used. It is reversed when A projects further along than B, so the
        /// points run from A to B.
        /// </summary>
        private static IEnumerable<Point3d> OffsetBetween(PolylineCurve cutFlat, PolylineCurve cutReal, Point3d A, Point3d B)
        {
            cutFlat.ClosestPoint(new Point3d(A.X, A.Y, 0), out double tA);
            cutFlat.ClosestPoint(new Point3d(B.X, B.Y, 0), out double tB);

            double tLo = Math.Min(tA, tB);
            double tHi = Math.Max(tA, tB);

            Polyline seg = null;
            if (tHi - tLo > 1e-9)
            {
                Curve trimmed = cutReal.Trim(tLo, tHi);
                if (trimmed is not null && trimmed.TryGetPolyline(out Polyline pl) && pl.Count >= 2)
                    seg = pl;
            }
            seg ??= cutReal.ToPolyline();

            if (tA > tB)
                seg.Reverse();
            return seg;
        }

        /// <summary>
        /// Returns the whole cut line with its heights, oriented like OffsetBetween so that it runs
        /// from the end nearer A to the end nearer B.
        /// </summary>
        private static IEnumerable<Point3d> FullOffsetOriented(PolylineCurve cutFlat, PolylineCurve cutReal, Point3d A, Point3d B)
        {
            cutFlat.ClosestPoint(new Point3d(A.X, A.Y, 0), out double tA);
            cutFlat.ClosestPoint(new Point3d(B.X, B.Y, 0), out double tB);

            Polyline full = cutReal.ToPolyline();
            if (tA > tB)
                full.Reverse();
            foreach (Point3d pt in full)
                yield return pt;
        }

        /// <summary>
        /// The offset on the retained side comes out as offsetA and the one on the other side as
        /// offsetC, both at the wall's half-thickness and both sides chosen through RetainSign.
        /// Returns false only when the wall has no centreline.
        /// </summary>
        private static bool ComputeWallOffsets(Wall wall, Mesh topo, out Polyline offsetA, out Polyline offsetB, out Polyline offsetC)
        {
            offsetA = offsetB = null;
            offsetC = null;
            if (!wall.TryGetCentral(out Curve centralCurve, out Polyline central))
                return false;

            int retainSign = wall.RetainSign();
            int otherSign = -retainSign;
            double dist = wall.Offset?.Offset?.CurrentValue ?? 0.0;

            offsetA = OffsetOneSide(centralCurve, central, dist, retainSign);
            offsetC = OffsetOneSide(centralCurve, central, dist, otherSign);
            ProjectPolylineToTopo(offsetB, topo);
            return true;
        }

        /// <summary>
        /// Rays start 100000 document units above each point and point straight down. A hit
        /// replaces the point's z, and a miss, which gives a negative parameter, leaves it
        /// unchanged.
        /// </summary>
        private static void ProjectPolylineToTopo(Polyline pl, Mesh topo)
        {
            if (pl is null || topo is null)
                return;

            for (int i = 0; i < pl.Count; i++)
            {
                Point3d pt = pl[i];
                Ray3d ray = new(new Point3d(pt.X, pt.Y, pt.Z + 100000.0), -Vector3d.ZAxis);
                double t = Intersection.MeshRay(topo, ray);
                if (t >= 0.0)
                    pl[i] = new Point3d(pt.X, pt.Y, ray.PointAt(t).Z);
            }
        }

        /// <summary>
        /// Lowest ground height under the point over the original terrain and the
        /// draping meshes. False when none of them lies under it.
        /// </summary>
        private static bool SampleGroundZ(Point3d p, Mesh originalTopo, IEnumerable<Mesh> drapingMeshes, out double z)
        {
            // Reports the lowest hit over all meshes; z stays double.MaxValue when nothing is hit.
            // Empty meshes are skipped.
            z = double.MaxValue;
            bool found = false;
            Ray3d ray = new(new Point3d(p.X, p.Y, p.Z + 100000.0), -Vector3d.ZAxis);

            if (originalTopo is not null)
            {
                double t = Intersection.MeshRay(originalTopo, ray);
                if (t >= 0.0)
                {
                    z = Math.Min(z, ray.PointAt(t).Z);
                    found = true;
                }
            }

            if (drapingMeshes is not null)
            {
                foreach (Mesh mesh in drapingMeshes)
                {
                    if (mesh is null || mesh.Faces.Count == 0)
                        continue;
                    double t = Intersection.MeshRay(mesh, ray);
                    if (t >= 0.0)
                    {
                        z = Math.Min(z, ray.PointAt(t).Z);
                        found = true;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// The boundary side label that lies on the retained side of the wall, by
        /// majority of the labelled boundary points found there.
        /// </summary>
        private static Position? GetInfluencedSide(Wall wall)
        {
            // Each labelled boundary point is compared with the centreline vertex at its
            // OriginalIndex, using the tangent at that parameter. It counts towards its label only
            // when it lies strictly on the retained side of that vertex. Points out of range, at
            // the centreline itself or with side None are skipped, and a tie goes to Left.
            if (wall is null || !wall.TryGetCentral(out _, out Polyline central))
                return null;

            BoundaryPoint[] points = wall.Boundary?.BoundaryPoints;
            if (points is null)
                return null;

            int retainSign = wall.RetainSign();
            int left = 0;
            int right = 0;
            foreach (BoundaryPoint bp in points)
            {
                if (bp is null || bp.Side == Position.None)
                    continue;

                int k = bp.OriginalIndex;
                if (k < 0 || k >= central.Count)
                    continue;

                Vector3d normal = Vector3d.CrossProduct(Vector3d.ZAxis, central.TangentAt(k));
                normal.Z = 0.0;
                if (!normal.Unitize())
                    continue;

                Vector3d retainDir = normal * retainSign;
                Vector3d fromCentre = new(bp.Point.X - central[k].X, bp.Point.Y - central[k].Y, 0.0);
                if (fromCentre.Length < 1e-9 || fromCentre * retainDir <= 0.0)
                    continue;

                if (bp.Side == Position.Left)
                    left++;
                else
                    right++;
            }

            if (left == 0 && right == 0)
                return null;
            return left >= right ? Position.Left : Position.Right;
        }

        /// <summary>
        /// Closed solid between the wall boundary and the ground below it: side faces
        /// from each boundary sample down to the ground, plus top and bottom caps.
        /// Samples on the non-influenced side are densified and measured against the
        /// ground; the rest borrow the height of their neighbours.
        /// </summary>
        private static Mesh BuildWallSolid(Wall wall, Mesh originalTopo, IEnumerable<Mesh> drapingMeshes)
        {
            // Needs at least three distinct outline points; the closing duplicate is dropped
            // before counting.
            Polyline outline = wall?.Boundary?.BoundaryPolyline;
            if (outline is null || outline.Count < 3)
                return null;

            List<Point3d> ring = new(outline);
            if (outline.IsClosed && ring.Count > 1)
                ring.RemoveAt(ring.Count - 1);
            int count = ring.Count;
            if (count < 3)
                return null;

            BoundaryPoint[] boundaryPoints = wall.Boundary.BoundaryPoints;
            Position? influencedSide = GetInfluencedSide(wall);
            // Sides are told apart only when the influenced side is known and there are at least
            // as many boundary points as ring points. Otherwise every point counts as a bottom
            // point.
            bool sided = boundaryPoints is not null && boundaryPoints.Length >= count && influencedSide.HasValue;

            int[] sourceIndex = new int[count];
            bool[] onBottom = new bool[count];
            for (int i = 0; i < count; i++)
            {
                if (!sided || boundaryPoints[i] is null)
                {
                    sourceIndex[i] = -1;
                    onBottom[i] = true;
                }
                else
                {
                    sourceIndex[i] = boundaryPoints[i].OriginalIndex;
                    // A bottom point is one labelled with the side that is not influenced. Points
                    // labelled None or with the influenced side take their ground height from the
                    // fill passes below.
                    onBottom[i] = boundaryPoints[i].Side != Position.None && boundaryPoints[i].Side != influencedSide.Value;
                }
            }

            List<Point3d> samples = new(count * 2);
            List<int> sampleSource = new(count * 2);
            List<bool> sampleBottom = new(count * 2);
            Units.ConvertUnit(BottomSampleSpacingMeters, Unit.Meters, Runtime.DocumentUnit.Unit, out double spacing);
            for (int i = 0; i < count; i++)
            {
                int next = (i + 1) % count;
                Point3d from = ring[i];
                Point3d to = ring[next];

                samples.Add(from);
                sampleSource.Add(sourceIndex[i]);
                sampleBottom.Add(onBottom[i]);

                // Only edges between two bottom points are densified, with floor(length/spacing)
                // extra points, at most 200. Example: a 3.5 m edge with 1 m spacing gets 3 points
                // at one quarter, one half and three quarters of the way.
                if (!(spacing <= 0.0) && onBottom[i] && onBottom[next])
                {
                    int extra = (int)Math.Floor(from.DistanceTo(to) / spacing);
                    if (extra > 200)
                        extra = 200;
                    for (int k = 1; k <= extra; k++)
                    {
                        samples.Add(from + (to - from) * ((double)k / (extra + 1)));
                        sampleSource.Add(-1);
                        sampleBottom.Add(true);
                    }
                }
            }

            int m = samples.Count;
            double[] groundZ = new double[m];
            bool[] known = new bool[m];
            Dictionary<int, double> groundBySource = new();
            bool anyGround = false;
            // Only bottom samples are measured. groundBySource keeps the lowest height found for
            // each boundary index, and densified samples (source -1) are not recorded there.
            for (int i = 0; i < m; i++)
            {
                if (!sampleBottom[i] || !SampleGroundZ(samples[i], originalTopo, drapingMeshes, out double z))
                    continue;

                groundZ[i] = z;
                known[i] = true;
                anyGround = true;
                int src = sampleSource[i];
                if (src >= 0)
                    groundBySource[src] = groundBySource.TryGetValue(src, out double prev) ? Math.Min(prev, z) : z;
            }
            // Without a ground hit under any bottom sample there is no solid.
            if (!anyGround)
                return null;

            // Unmeasured samples take the height measured for their own boundary index, or else
            // the height of the nearest recorded index by numeric difference. Samples without an
            // index, or any sample when nothing was recorded, cast their own ray.
            for (int i = 0; i < m; i++)
            {
                if (known[i])
                    continue;

                int src = sampleSource[i];
                if (src >= 0 && groundBySource.TryGetValue(src, out double same))
                {
                    groundZ[i] = same;
                    known[i] = true;
                }
                else if (src >= 0 && groundBySource.Count > 0)
                {
                    int bestDistance = int.MaxValue;
                    double bestZ = 0.0;
                    foreach (KeyValuePair<int, double> kv in groundBySource)
                    {
                        int distance = Math.Abs(kv.Key - src);
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            bestZ = kv.Value;
                        }
                    }
                    groundZ[i] = bestZ;
                    known[i] = true;
                }
                else if (SampleGroundZ(samples[i], originalTopo, drapingMeshes, out double sampled))
                {
                    groundZ[i] = sampled;
                    known[i] = true;
                }
            }

            // Whatever is still unknown takes the nearest known sample along the ring.
            for (int i = 0; i < m; i++)
            {
                if (known[i])
                    continue;

                // Searches outward one step at a time, trying forward before backward at each
                // step. A known sample exists because anyGround is true.
                for (int step = 1; step < m; step++)
                {
                    int forward = (i + step) % m;
                    int backward = (i - step + m) % m;
                    if (known[forward])
                    {
                        groundZ[i] = groundZ[forward];
                        break;
                    }
                    if (known[backward])
                    {
                        groundZ[i] = groundZ[backward];
                        break;
                    }
                }
            }

            // The bottom is never allowed above the top sample, so no side face turns upside down.
            for (int i = 0; i < m; i++)
                groundZ[i] = Math.Min(groundZ[i], samples[i].Z);

            // Vertices 0..m-1 form the top ring and m..2m-1 the ground ring beneath them; each
            // quad joins a top edge to the matching ground edge.
            Mesh solid = new();
            for (int i = 0; i < m; i++)
                solid.Vertices.Add(samples[i]);
            for (int i = 0; i < m; i++)
                solid.Vertices.Add(new Point3d(samples[i].X, samples[i].Y, groundZ[i]));
            for (int i = 0; i < m; i++)
            {
                int next = (i + 1) % m;
                solid.Faces.AddFace(i, next, m + next, m + i);
            }

            // The cap is triangulated in plan; the closing duplicate gives indices 0..m, which is
            // why each cap mesh adds samples[0] a second time.
            Polyline footprint = new(m + 1);
            for (int i = 0; i < m; i++)
                footprint.Add(new Point3d(samples[i].X, samples[i].Y, 0.0));
            footprint.Add(footprint[0]);

            MeshFace[] capFaces = footprint.TriangulateClosedPolyline();
            if (capFaces is not null)
            {
                Mesh top = new();
                for (int i = 0; i < m; i++)
                    top.Vertices.Add(samples[i]);
                top.Vertices.Add(samples[0]);
                top.Faces.AddFaces(capFaces);
                solid.Append(top);

                Mesh bottom = new();
                for (int i = 0; i < m; i++)
                    bottom.Vertices.Add(new Point3d(samples[i].X, samples[i].Y, groundZ[i]));
                bottom.Vertices.Add(new Point3d(samples[0].X, samples[0].Y, groundZ[0]));
                bottom.Faces.AddFaces(capFaces);
                // The bottom cap reuses the top's faces at ground height, so its faces, face
                // normals and vertex normals are flipped to point the other way.
                bottom.Flip(true, true, true);
                solid.Append(bottom);
            }

            // Compact drops vertices that no face uses before the mesh is handed out.
            solid.Normals.ComputeNormals();
            solid.Compact();
            return solid;
        }

        /// <summary>
        /// Adds each wall's retained-side offset as draping control points to the
        /// cutting polyline that runs along its other offset.
        /// </summary>
        public static void AddWallControlPoints(TerrainLayer layer, Mesh originalTopo)
        {
            // Each wall's other-side offset is flattened, and the first cutting polyline with any
            // point within max(20 model tolerances, 1 cm) of it receives the retained-side offset
            // points as draping control points. The control point list is padded with empty lists
            // so the index exists. Walls matching no cutting polyline add nothing.
            if (layer?.DrapingControlPoints is null || layer.CuttingPolylines is null)
                return;

            List<Wall> walls = layer.FeatureCollection.OfType<Wall>()
                .Where(w => w.Visible.Active)
                .ToList();
            if (walls.Count == 0)
                return;

            double modelTol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            Units.ConvertUnit(0.01, Unit.Meters, Runtime.DocumentUnit.Unit, out double matchDoc);

            foreach (Wall wall in walls)
            {
                if (!ComputeWallOffsets(wall, originalTopo, out Polyline retained, out _, out Polyline other))
                    continue;

                PolylineCurve otherFlat = new(Flatten(other));
                double tolerance = Math.Max(modelTol * 20, matchDoc);

                int cuttingIndex = -1;
                for (int k = 0; k < layer.CuttingPolylines.Count && cuttingIndex < 0; k++)
                {
                    foreach (Point3d pt in layer.CuttingPolylines[k])
                    {
                        Point3d flat = new(pt.X, pt.Y, 0.0);
                        otherFlat.ClosestPoint(flat, out double t);
                        if (flat.DistanceTo(otherFlat.PointAt(t)) <= tolerance)
                        {
                            cuttingIndex = k;
                            break;
                        }
                    }
                }

                if (cuttingIndex < 0)
                    continue;

                while (layer.DrapingControlPoints.Count <= cuttingIndex)
                    layer.DrapingControlPoints.Add(new List<Point3d>());
                layer.DrapingControlPoints[cuttingIndex].AddRange(retained);
            }
        }

        /// <summary>
        /// Rebuilds the solid meshes of all visible walls in the layer and hands them
        /// to the display conduit.
        /// </summary>
        public static void BuildWallFaceMeshes(TerrainLayer layer, Mesh originalTopo)
        {
            // The layer's mesh list is cleared and refilled, and the conduit gets the built walls
            // and their meshes in the same order, counting only walls that produced a solid.
            // Without a topography mesh both lists are empty and the conduit is disabled.
            if (layer is null)
                return;

            layer.WallMeshes ??= new List<Mesh>();
            layer.WallMeshes.Clear();

            List<Wall> built = new();
            if (originalTopo is not null)
            {
                foreach (Wall wall in layer.FeatureCollection.OfType<Wall>().Where(w => w.Visible.Active).ToList())
                {
                    Mesh solid = BuildWallSolid(wall, originalTopo, layer.DrapingMesh);
                    if (solid is not null && solid.Faces.Count > 0)
                    {
                        layer.WallMeshes.Add(solid);
                        built.Add(wall);
                    }
                }
            }

            FaceConduit.SetWalls(built, layer.WallMeshes);

            Terrain terrain = Runtime.ShapeData.Terrain.FirstOrDefault() as Terrain;
            if (terrain is not null)
            {
                // A wall colour that matches the palette's legacy wall colour is replaced by the
                // current palette colour before the conduit takes it.
                if (terrain.WallColor is not null && FeaturePalette.IsLegacyWall(terrain.WallColor.Color))
                    terrain.WallColor.Color = FeaturePalette.Wall;

                FaceConduit.Color = terrain.WallColor is not null
                    ? Rhino.UI.EtoExtensions.ToSystemDrawing(terrain.WallColor.Color)
                    : Rhino.UI.EtoExtensions.ToSystemDrawing(FeaturePalette.Wall);
            }

            FaceConduit.Enabled = layer.WallMeshes.Count > 0;
            FeatureBase.RefreshSizableVisuals(layer);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// The influence band on the retained side, lifted just above its highest point
        /// for display. Null when there is nothing to show.
        /// </summary>
        public Polyline GetInfluenceDisplayPolygon()
        {
            // The band is drawn on the retained side at the influence distance. Every point is set
            // to one height 1 mm above the band's highest point so the zone shows over the
            // terrain.
            if (Influence is null || !TryGetCentral(out Curve centralCurve, out Polyline central))
                return null;

            Units.ConvertUnit(Influence.CurrentValue, Influence.Unit, Runtime.DocumentUnit.Unit, out double influenceDoc);
            if (influenceDoc <= 0.0)
                return null;

            Polyline band = BuildInfluenceBand(centralCurve, central, influenceDoc, RetainSign());
            if (band is null || band.Count < 3)
                return null;

            Units.ConvertUnit(0.001, Unit.Meters, Runtime.DocumentUnit.Unit, out double lift);
            double z = band.BoundingBox.Max.Z + lift;
            for (int i = 0; i < band.Count; i++)
                band[i] = new Point3d(band[i].X, band[i].Y, z);
            return band;
        }

        /// <summary>
        /// The remove-then-add pair keeps a single subscription even when the boundary object stays
        /// the same between calls.
        /// </summary>
        private void HookBoundaryEvents()
        {
            if (Boundary is null)
                return;

            Boundary.BoundaryPolylineChanged -= Wall_BoundaryPolylineChanged;
            Boundary.BoundaryPolylineChanged += Wall_BoundaryPolylineChanged;
        }
        /// <summary>
        /// A changed outline rebuilds only the wall meshes; the cutting boundary is left to the
        /// handlers that change clipping inputs.
        /// </summary>
        private void Wall_BoundaryPolylineChanged(object sender, EventArgs e)
        {
            if (Runtime.Busy || ParentLayer is null)
                return;

            RebuildFaceMeshes();
        }
        /// <summary>
        /// Rebuilds the meshes of every visible wall in the layer, not only this one, against the
        /// first terrain's topography mesh.
        /// </summary>
        private void RebuildFaceMeshes()
        {
            if (ParentLayer is null)
                return;

            Mesh topo = (Runtime.ShapeData.Terrain.FirstOrDefault() as Terrain)?.GetTopographyMesh(0);
            if (topo is null)
                return;

            BuildWallFaceMeshes(ParentLayer, topo);
        }
        /// <summary>
        /// Rehooks because a transform may leave the wall with a new boundary object, and rebuilds
        /// the meshes unless a batch is in progress.
        /// </summary>
        internal override void OnTransformed()
        {
            base.OnTransformed();
            HookBoundaryEvents();
            if (!Runtime.Busy)
                RebuildFaceMeshes();
        }

        /// <summary>
        /// Adds the wall solid to the document as a selected mesh named after the wall.
        /// </summary>
        public void BakeWallObjects()
        {
            // Builds the same solid the conduit draws. A wall without topography or without a
            // solid adds nothing, and a wall with no name is named "Wall".
            Mesh topo = (Runtime.ShapeData.Terrain.FirstOrDefault() as Terrain)?.GetTopographyMesh(0);
            if (topo is null)
                return;

            Mesh solid = BuildWallSolid(this, topo, ParentLayer?.DrapingMesh);
            if (solid is null || solid.Faces.Count == 0)
                return;

            ObjectAttributes attributes = new() { Name = Name?.Text ?? "Wall" };
            Guid id = RhinoDoc.ActiveDoc.Objects.AddMesh(solid, attributes);
            RhinoDoc.ActiveDoc.Objects.Select(new[] { id });
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Runs detection without quiet mode, so a changed side or influence reaches its usual
        /// handlers.
        /// </summary>
        private void SetInitialInfluenceFromClosestWelrolorPath()
        {
            ApplyDetectedInfluence(false);
        }

        /// <summary>
        /// Any direction other than Left means -1, the right of the curve direction.
        /// </summary>
        private int RetainSign()
        {
            if (_effectiveRetainSign != 0)
                return _effectiveRetainSign;
            return Direction != RetainingDirection.Left ? -1 : 1;
        }

        /// <summary>
        /// The wall's centreline: the modified curve when there is one, otherwise the
        /// custom curve, with its polyline.
        /// </summary>
        private bool TryGetCentral(out Curve centralCurve, out Polyline central)
        {
            // The modified curve wins whenever it exists. When the cached polyline is missing or
            // shorter than two points, the curve is converted again, and false means no usable
            // centreline.
            central = null;
            centralCurve = ModifiedCurve ?? CustomCurve?.CurveGeometry;
            if (centralCurve is null)
                return false;
            central = ModifiedCurve is not null ? ModifiedCurvePolyline : CustomCurve?.CurvePolyline;
            if (central is null || central.Count < 2)
                central = Geometry.ToPolyline(centralCurve);
            return central is not null && central.Count >= 2;
        }

        /// <summary>
        /// Commits detected values to the bindings. quiet: Runtime.Busy is raised
        /// while setting them so no observer reacts.
        /// </summary>
        private bool ApplyDetectedInfluence(bool quiet)
        {
            // Returns false when nothing was detected or nothing changed. Example in a millimetre
            // document: a detected 1500 becomes 1.5 m, clamped to 0–100, and counts as changed
            // only if it differs from the current value by more than a relative 1e-9.
            if (Influence is null)
                return false;

            if (!TryDetectInfluence(out RetainingDirection direction, out double influenceDoc))
                return false;

            Units.ConvertUnit(influenceDoc, Runtime.DocumentUnit.Unit, Influence.Unit, out double influence);
            influence = System.Math.Max(Influence.MinValue, System.Math.Min(Influence.MaxValue, influence));

            // Only a value that actually changed is worth a recompute.
            bool directionChanged = direction != Direction;
            bool influenceChanged = Math.Abs(influence - Influence.CurrentValue) > 1e-9 * Math.Max(1.0, Math.Abs(influence));
            if (!directionChanged && !influenceChanged)
                return false;

            bool wasBusy = Runtime.Busy;
            // Quiet mode restores the caller's Busy value rather than clearing it.
            if (quiet)
                Runtime.Busy = true;

            try
            {
                if (directionChanged)
                    Direction = direction;
                if (influenceChanged)
                    Influence.CurrentValue = influence;
            }
            finally
            {
                if (quiet)
                    Runtime.Busy = wasBusy;
            }

            // The hovered zone is only redrawn when this wall is the one being shown.
            if (FaceConduit.InfluenceWall == this)
                FaceConduit.HoveredInfluence = GetInfluenceDisplayPolygon();

            return true;
        }

        /// <summary>
        /// Estimates which side the wall holds and how far its influence reaches.
        /// Rays are cast from stations along the centreline to both sides against the
        /// boundaries of the visible terrain paths. The side whose most frequently hit
        /// ring covers at least a quarter of the stations holds; if both do, the nearer
        /// one. The influence reaches past the farthest entry into that ring, halfway
        /// to where the ray leaves it again (at most 2 m), kept clear of the exit.
        /// </summary>
        private bool TryDetectInfluence(out RetainingDirection direction, out double influenceDocUnits)
        {
            // Rays reach as far as the influence maximum. Example: plus hits its best ring at 40%
            // of stations with median 1.2, minus at 30% with median 0.8; both reach 25%, so the
            // nearer minus side holds and the direction is Right. When neither reaches 25%, the
            // side with the higher share wins, ties going to the nearer one.
            direction = Direction;
            influenceDocUnits = 0.0;

            if (ParentLayer is null || Influence is null)
                return false;

            if (!TryGetCentral(out _, out Polyline central))
                return false;

            List<Polyline> rings = new();
            List<BoundingBox> ringBoxes = new();
            foreach (WelrolorPath tp in ParentLayer.FeatureCollection.OfType<WelrolorPath>())
            {
                if (tp is null || tp.Visible is null || !tp.Visible.Active) continue;
                Polyline ring = tp.Boundary?.BoundaryPolyline;
                if (ring is null || ring.Count < 3)
                    continue;
                rings.Add(ring);
                ringBoxes.Add(ring.BoundingBox);
            }
            if (rings.Count == 0)
                return false;

            Units.ConvertUnit(Influence.MaxValue, Influence.Unit, Runtime.DocumentUnit.Unit, out double reach);
            if (!(reach > 0.0))
                return false;

            List<WallStation> stations = WallStations(central, DetectionStations);
            if (stations.Count == 0)
                return false;

            WallSideHits plus = CastRays(stations, rings, ringBoxes, 1, reach);
            WallSideHits minus = CastRays(stations, rings, ringBoxes, -1, reach);

            double plusCoverage = BestRing(plus, stations.Count, out int plusRing, out double plusMedianNear);
            double minusCoverage = BestRing(minus, stations.Count, out int minusRing, out double minusMedianNear);

            if (plusRing < 0 && minusRing < 0)
                return false;

            bool plusOpen = plusRing >= 0 && plusCoverage >= 0.25;
            bool minusOpen = minusRing >= 0 && minusCoverage >= 0.25;

            bool plusHolds;
            if (plusOpen && minusOpen)
                plusHolds = plusMedianNear <= minusMedianNear;
            else if (plusOpen || minusOpen)
                plusHolds = plusOpen;
            else if (plusRing < 0)
                plusHolds = false;
            else if (minusRing < 0)
                plusHolds = true;
            else
                plusHolds = plusCoverage > minusCoverage ||
                            (plusCoverage == minusCoverage && plusMedianNear <= minusMedianNear);

            WallSideHits hits = plusHolds ? plus : minus;
            int heldRing = plusHolds ? plusRing : minusRing;

            // Over the stations that hit the held ring, this gathers the nearest and farthest
            // entry, the nearest exit and each ray's run through the ring.
            int held = 0;
            double firstNear = double.MaxValue;
            double lastNear = 0.0;
            double clearNear = double.PositiveInfinity;
            List<double> runs = new();
            for (int i = 0; i < hits.Ring.Count; i++)
            {
                if (hits.Ring[i] != heldRing)
                    continue;
                held++;
                double near = hits.Near[i];
                if (near < firstNear)
                    firstNear = near;
                if (near > lastNear)
                    lastNear = near;
                if (hits.Far[i] < clearNear)
                    clearNear = hits.Far[i];
                if (!double.IsPositiveInfinity(hits.Far[i]))
                    runs.Add(hits.Far[i] - near);
            }

            if (held == 0)
                return false;

            Units.ConvertUnit(2.0, Unit.Meters, Runtime.DocumentUnit.Unit, out double maxSpanDoc);
            Units.ConvertUnit(0.5, Unit.Meters, Runtime.DocumentUnit.Unit, out double openMarginDoc);
            Units.ConvertUnit(0.02, Unit.Meters, Runtime.DocumentUnit.Unit, out double minClearanceDoc);

            double influenceTarget;
            if (double.IsPositiveInfinity(clearNear))
            {
                // No ray leaves the ring again within reach.
                influenceTarget = lastNear + openMarginDoc;
            }
            else
            {
                // Example in metres: lastNear 1.0 and clearNear 3.0 give 1.0 + min(1.0, 2.0) =
                // 2.0; a median run of 2.0 gives a clearance of max(0.02, 0.5) = 0.5, and min(2.0,
                // 2.5) keeps 2.0. If the result falls to or below firstNear, the midpoint of
                // firstNear and clearNear is used.
                influenceTarget = lastNear + System.Math.Min(0.5 * System.Math.Max(0.0, clearNear - lastNear), maxSpanDoc);
                // runs is empty only when every exit is infinite, and that case takes the other
                // branch, so Median's empty result is not reached here.
                double clearance = System.Math.Max(minClearanceDoc, 0.25 * Median(runs));
                influenceTarget = System.Math.Min(influenceTarget, clearNear - clearance);
                if (influenceTarget <= firstNear)
                    influenceTarget = 0.5 * (firstNear + clearNear);
            }

            if (!(influenceTarget > 0.0))
                return false;

            direction = plusHolds ? RetainingDirection.Left : RetainingDirection.Right;
            influenceDocUnits = influenceTarget;
            return true;
        }

        /// <summary>
        /// Stations along the centreline: both ends plus count evenly spaced midpoints,
        /// each with the left-hand unit normal of its segment.
        /// </summary>
        private static List<WallStation> WallStations(Polyline central, int count)
        {
            // Targets are 0, (k+0.5)·L/count and L. Example with count 4 and length 8: 0, 1, 3, 5,
            // 7, 8. The normal (-ty, tx) is the left-hand unit normal of the direction segment.
            List<WallStation> stations = new();
            int n = central.Count;
            if (n < 2)
                return stations;

            double[] arc = new double[n];
            for (int i = 1; i < n; i++)
            {
                double dx = central[i].X - central[i - 1].X;
                double dy = central[i].Y - central[i - 1].Y;
                arc[i] = arc[i - 1] + Math.Sqrt(dx * dx + dy * dy);
            }

            double length = arc[n - 1];
            if (!(length > 1e-9))
                return stations;

            List<double> targets = new(count + 2) { 0.0 };
            for (int k = 0; k < count; k++)
                targets.Add((k + 0.5) * length / count);
            targets.Add(length);

            int seg = 0;
            foreach (double s in targets)
            {
                // seg stops at n-2 so seg+1 always indexes a vertex, even for the final target at
                // the full length.
                while (seg < n - 2 && arc[seg + 1] < s)
                    seg++;

                // The direction comes from the nearest segment with a length.
                int dirSeg = seg;
                // Zero-length segments give no direction: the search moves forward first, then
                // backward from seg, and a station whose every nearby segment is zero-length is
                // skipped.
                while (dirSeg < n - 2 && arc[dirSeg + 1] - arc[dirSeg] <= 1e-12)
                    dirSeg++;
                if (arc[dirSeg + 1] - arc[dirSeg] <= 1e-12)
                {
                    dirSeg = seg;
                    while (dirSeg > 0 && arc[dirSeg + 1] - arc[dirSeg] <= 1e-12)
                        dirSeg--;
                    if (arc[dirSeg + 1] - arc[dirSeg] <= 1e-12)
                        continue;
                }

                double dirLength = arc[dirSeg + 1] - arc[dirSeg];
                double tx = (central[dirSeg + 1].X - central[dirSeg].X) / dirLength;
                double ty = (central[dirSeg + 1].Y - central[dirSeg].Y) / dirLength;

                double segLength = arc[seg + 1] - arc[seg];
                double t = segLength > 1e-12 ? (s - arc[seg]) / segLength : 0.0;
                if (t < 0.0)
                    t = 0.0;
                else if (t > 1.0)
                    t = 1.0;

                stations.Add(new WallStation
                {
                    X = central[seg].X + (central[seg + 1].X - central[seg].X) * t,
                    Y = central[seg].Y + (central[seg + 1].Y - central[seg].Y) * t,
                    Nx = -ty,
                    Ny = tx
                });
            }
            return stations;
        }

        /// <summary>
        /// Casts one ray per station to the given side and records the nearest ring it
        /// enters within reach. Rings that contain the station are skipped.
        /// </summary>
        private static WallSideHits CastRays(List<WallStation> stations, List<Polyline> rings, List<BoundingBox> boxes, int side, double reach)
        {
            // A ring is tested only when its bounding box meets the ray's box, and rings
            // containing the station are skipped, so a station on a path does not count that path.
            // Stations without a hit add nothing, so the lists can be shorter than the station
            // list and their indices do not line up with stations.
            WallSideHits hits = new();
            foreach (WallStation station in stations)
            {
                double dx = station.Nx * side;
                double dy = station.Ny * side;
                double endX = station.X + dx * reach;
                double endY = station.Y + dy * reach;
                double minX = Math.Min(station.X, endX);
                double maxX = Math.Max(station.X, endX);
                double minY = Math.Min(station.Y, endY);
                double maxY = Math.Max(station.Y, endY);

                int bestRing = -1;
                double bestNear = double.MaxValue;
                double bestFar = double.PositiveInfinity;
                for (int r = 0; r < rings.Count; r++)
                {
                    BoundingBox box = boxes[r];
                    if (box.Max.X < minX || box.Min.X > maxX || box.Max.Y < minY || box.Min.Y > maxY)
                        continue;

                    bool inBox = station.X >= box.Min.X && station.X <= box.Max.X &&
                                 station.Y >= box.Min.Y && station.Y <= box.Max.Y;
                    if (inBox && PointInPolygonXY(rings[r], station.X, station.Y))
                        continue;

                    if (RayThroughRing(rings[r], station.X, station.Y, dx, dy, reach, out double near, out double far) &&
                        near < bestNear)
                    {
                        bestNear = near;
                        bestFar = far;
                        bestRing = r;
                    }
                }

                if (bestRing >= 0)
                {
                    hits.Ring.Add(bestRing);
                    hits.Near.Add(bestNear);
                    hits.Far.Add(bestFar);
                }
            }
            return hits;
        }

        /// <summary>
        /// Distances along the ray to the first crossing of the ring (near) and to the
        /// next distinct crossing (far, infinity when there is none) within reach.
        /// </summary>
        private static bool RayThroughRing(Polyline ring, double ox, double oy, double dx, double dy, double reach, out double near, out double far)
        {
            // Solves station + t·(dx,dy) = a + u·(b-a) with 2D cross products; t is a distance
            // because the direction is a unit normal. Crossings at the origin (t ≤ eps), beyond
            // reach or off the edge are dropped, and parallel edges are skipped.
            near = double.MaxValue;
            far = double.PositiveInfinity;
            double eps = Math.Max(1e-9, reach * 1e-9);

            List<double> crossings = null;
            int count = ring.Count;
            for (int i = 0; i < count; i++)
            {
                Point3d a = ring[i];
                Point3d b = ring[(i + 1) % count];
                double ex = b.X - a.X;
                double ey = b.Y - a.Y;
                double denom = dx * ey - dy * ex;
                if (Math.Abs(denom) < 1e-15)
                    continue;

                double wx = a.X - ox;
                double wy = a.Y - oy;
                double t = (wx * ey - wy * ex) / denom;
                double u = (wx * dy - wy * dx) / denom;
                if (u < 0.0 || u > 1.0 || t <= eps || t > reach)
                    continue;

                crossings ??= new List<double>();
                crossings.Add(t);
            }

            if (crossings is null)
                return false;

            crossings.Sort();
            near = crossings[0];
            for (int i = 1; i < crossings.Count; i++)
            {
                // A crossing within eps of near is the same vertex met by two edges, so far moves
                // on to the first crossing clearly beyond it.
                if (crossings[i] > near + eps)
                {
                    far = crossings[i];
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// The ring hit by the most stations (ties go to the smaller median near
        /// distance). Returns the share of stations that hit it.
        /// </summary>
        private static double BestRing(WallSideHits hits, int stationCount, out int ring, out double medianNear)
        {
            // The share is the winning ring's hit count over all stations: with 66 stations and a
            // ring hit 20 times it is about 0.30.
            ring = -1;
            medianNear = double.MaxValue;
            if (hits is null || hits.Ring.Count == 0 || stationCount <= 0)
                return 0.0;

            Dictionary<int, int> counts = new();
            foreach (int r in hits.Ring)
            {
                counts.TryGetValue(r, out int c);
                counts[r] = c + 1;
            }

            int bestCount = 0;
            foreach (KeyValuePair<int, int> kv in counts)
            {
                List<double> nears = new();
                for (int i = 0; i < hits.Ring.Count; i++)
                {
                    if (hits.Ring[i] == kv.Key)
                        nears.Add(hits.Near[i]);
                }

                double median = Median(nears);
                if (kv.Value > bestCount || (kv.Value == bestCount && median < medianNear))
                {
                    bestCount = kv.Value;
                    ring = kv.Key;
                    medianNear = median;
                }
            }
            return (double)bestCount / stationCount;
        }

        /// <summary>
        /// An empty list gives double.MaxValue, which loses every smaller-median comparison in
        /// BestRing.
        /// </summary>
        private static double Median(List<double> values)
        {
            if (values is null || values.Count == 0)
                return double.MaxValue;

            List<double> sorted = new(values);
            sorted.Sort();
            int mid = sorted.Count / 2;
            if (sorted.Count % 2 == 1)
                return sorted[mid];
            return 0.5 * (sorted[mid - 1] + sorted[mid]);
        }

        /// <summary>
        /// Copies the points with z set to 0 for plan-only distance checks.
        /// </summary>
        private static Polyline Flatten(Polyline src)
        {
            Polyline flat = new(src.Count);
            for (int i = 0; i < src.Count; i++)
                flat.Add(new Point3d(src[i].X, src[i].Y, 0.0));
            return flat;
        }

        /// <summary>
        /// Hidden walls are left out of the meshes, the splice and the snapping, so a visibility
        /// change rebuilds both the meshes and the cutting boundary.
        /// </summary>
        private void Wall_VisibilityChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Runtime.Busy)
                return;

            RebuildFaceMeshes();
            Reclip();
        }

        /// <summary>
        /// Parallel lists with one entry per station that hit a ring: the ring index, the entry
        /// distance and the exit distance, which is infinite when the ray does not leave the ring
        /// within reach.
        /// </summary>
        private sealed class WallSideHits
        {
            public readonly List<int> Ring = new();
            public readonly List<double> Near = new();
            public readonly List<double> Far = new();
        }

        /// <summary>
        /// A station point on the centreline with the unit left-hand normal of its segment, in
        /// plan.
        /// </summary>
        private struct WallStation
        {
            public double X;
            public double Y;
            public double Nx;
            public double Ny;
        }

    }
}
