/*
 * Builds a stair's steps, landings, tread meshes and plan footprint from a path curve, samples
 * them against a terrain mesh, and passes the footprint to the terrain boundary. Binding change
 * events mark a cached build dirty. EnsureBuilt then rebuilds through StairBuilder only when that
 * flag, the terrain mesh, the width, the join type or the centreline differs from what the cache
 * was built with. RefreshBoundary asks the Boundary to update and counts whether it calls back
 * into TryGetTreadBoundary during that update; if it does not, a shared flag switches every stair
 * to refreshing only when the fit length changes. A static live-preview flag holds back boundary
 * work during an interactive edit until FinishPendingLiveEdit. Static helpers bake stairs into the
 * document, cut stair outlines out of terrain drapes and feed tread meshes to one shared display
 * conduit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Welrolor
{
    /// <summary>
    /// Stair feature: a WelrolorPath whose steps, landings and tread meshes are rebuilt lazily by
    /// EnsureBuilt and whose terrain boundary follows the built tread footprint rather than the raw
    /// curve.
    /// </summary>
    public class Stair : WelrolorPath
    {
        /// <summary>
        /// Last StairBuildResult produced by EnsureBuilt. It is null before the first build and
        /// after deletion; after a failed build it holds an empty result instead of null.
        /// </summary>
        [JsonIgnore]
        private StairBuildResult _built;
        /// <summary>
        /// Set while StairBuilder.Build runs, so an EnsureBuilt call made from inside the build
        /// returns at once instead of recursing.
        /// </summary>
        [JsonIgnore]
        private bool _building;
        /// <summary>
        /// Terrain mesh the cache was built against. It is compared by reference, so a new mesh
        /// instance triggers a rebuild even when its shape is unchanged.
        /// </summary>
        [JsonIgnore]
        private Mesh _builtAgainst;
        /// <summary>
        /// True while Width and Offset are being copied into each other, so the change event raised
        /// on one side does not write back into the other.
        /// </summary>
        [JsonIgnore]
        private bool _syncingWidth;
        /// <summary>
        /// Guards TryGetTreadBoundary and BoundaryCentreline against re-entry. It also stops
        /// EnsureBuilt from queuing an idle refresh while the boundary is asking for the outline.
        /// </summary>
        [JsonIgnore]
        private bool _fittingBoundary;
        /// <summary>
        /// Centreline vertices recorded at the last build; CurveChanged compares them coordinate by
        /// coordinate for exact equality.
        /// </summary>
        [JsonIgnore]
        private Point3d[] _builtCurve;
        /// <summary>
        /// Join type at the last build. It is one of EnsureBuilt's cache keys because it changes
        /// the built outline.
        /// </summary>
        [JsonIgnore]
        private ClipperHelpers.JoinType _builtJoin;
        /// <summary>
        /// Footprint last handed to the boundary by TryGetTreadBoundary. OutlineMoved compares the
        /// current build against it to decide whether the boundary is out of date.
        /// </summary>
        [JsonIgnore]
        private StairFootprint _boundaryFootprint;
        /// <summary>
        /// Boundary instance that last took the outline. A different instance makes RefreshBoundary
        /// treat the boundary as stale; TryUpdate clears it after a failure so the next refresh
        /// retries.
        /// </summary>
        [JsonIgnore]
        private Boundary _boundaryOwner;
        /// <summary>
        /// Incremented on every TryGetTreadBoundary call. RefreshBoundary compares it before and
        /// after UpdateBoundary to tell whether the boundary asked the stair for its outline.
        /// </summary>
        [JsonIgnore]
        private int _hookCalls;
        /// <summary>
        /// Set around EnsureBuilt inside RefreshBoundary, so that build does not queue a second,
        /// idle-time refresh of the boundary that is already being refreshed.
        /// </summary>
        [JsonIgnore]
        private bool _refreshingBoundary;
        /// <summary>
        /// Whether BoundaryRefresh_Idle is attached to RhinoApp.Idle. It keeps the subscription to
        /// one per stair and lets UnhookStairEvents detach a pending one.
        /// </summary>
        [JsonIgnore]
        private bool _boundaryQueued;
        /// <summary>
        /// Static, so it is shared by all stairs: once any stair sets it, every stair uses the
        /// fit-length branch of RefreshBoundary, and EnsureBuilt stops queuing idle refreshes.
        /// </summary>
        private static bool _hookMissing;
        /// <summary>
        /// The four _checked fields cache ReadoutCompliance's text and worst result, keyed by the
        /// schedule object and the code key they were computed for.
        /// </summary>
        [JsonIgnore]
        private StairSchedule _checkedSchedule;
        [JsonIgnore]
        private string _checkedKey;
        [JsonIgnore]
        private string _checkedText;
        [JsonIgnore]
        private StairCheckResult _checkedWorst;
        /// <summary>
        /// True between BeginLiveEdit and FinishPendingLiveEdit or CancelPendingLiveEdit. While it
        /// is set, change handlers rebuild the stair but skip boundary refreshes, and idle
        /// refreshes return early.
        /// </summary>
        internal static bool LivePreview;
        /// <summary>
        /// Stair whose EndLiveEdit runs when FinishPendingLiveEdit is called. Only one stair is
        /// tracked at a time.
        /// </summary>
        private static Stair _liveStair;
        /// <summary>
        /// Holds a centreline only while BuildPreview runs StairBuilder.Build; it is reset to null
        /// in that method's finally block.
        /// </summary>
        [JsonIgnore]
        internal Polyline PreviewCentreline;
        /// <summary>
        /// Starts true, so the first EnsureBuilt always builds.
        /// </summary>
        [JsonIgnore]
        private bool _dirty = true;
        /// <summary>
        /// NaN compares unequal to any width, so EnsureBuilt's width test fails until a build
        /// records a real value.
        /// </summary>
        [JsonIgnore]
        private double _builtWidth = double.NaN;
        /// <summary>
        /// NaN means no fit length has been recorded yet; FitLengthChanged reports a change
        /// whenever it is NaN.
        /// </summary>
        [JsonIgnore]
        private double _boundaryFit = double.NaN;

        /// <summary>
        /// One conduit shared by all stairs. RefreshTreadConduit rebuilds its entry list from every
        /// visible stair's cached tread mesh.
        /// </summary>
        [JsonIgnore]
        public static readonly StairTreadConduit TreadConduit = new StairTreadConduit();

        /// <summary>
        /// Length bindings keep their values in the unit CreateDefaultBindings gives them (metres);
        /// the *Doc properties below convert those values to document units for building.
        /// </summary>
        public UI.NumericalBinding Riser { get; set; }
        public UI.NumericalBinding Run { get; set; }
        public UI.NumericalBinding Width { get; set; }
        public UI.NumericalBinding LandingLength { get; set; }
        public UI.NumericalBinding MaxRisersPerFlight { get; set; }
        public UI.NumericalBinding Thickness { get; set; }
        public UI.NumericalBinding RiseOverride { get; set; }
        public UI.BooleanBinding AutoLandings { get; set; }
        public UI.BooleanBinding CornerLandings { get; set; }
        public UI.ColorBinding TreadColor { get; set; }
        /// <summary>
        /// Explicit landings, each placed by riser index and length. AddLanding re-sorts the list
        /// by AtRiser.
        /// </summary>
        public List<StairLanding> Landings { get; set; }
        /// <summary>
        /// Serialized fit mode. Setting it directly only stores the value; FitChoice and SetFitMode
        /// also rebuild and refresh the boundary.
        /// </summary>
        public StairFitMode FitMode { get; set; }

        /// <summary>
        /// Not serialized. The setter goes through SetFitMode, which ends a pending live edit,
        /// marks the stair dirty and refreshes the boundary.
        /// </summary>
        [JsonIgnore]
        public StairFitMode FitChoice
        {
            get { return FitMode; }
            set { SetFitMode(value); }
        }

        /// <summary>
        /// Key looked up with StairCodes.Get for the compliance readout and the code button. New
        /// stairs, and deserialized stairs with an empty key, get "landscape-external".
        /// </summary>
        public string CodeKey { get; set; }

        /// <summary>
        /// Returns the cached mesh without building, so it can be stale, or null before the first
        /// build and after deletion.
        /// </summary>
        [JsonIgnore]
        public Mesh TreadMesh
        {
            get { return _built == null ? null : _built.TreadMesh; }
        }

        /// <summary>
        /// Builds if needed before returning the schedule. PeekSchedule below does not build, and
        /// the readouts use it so that producing display text never triggers a rebuild.
        /// </summary>
        [JsonIgnore]
        internal StairSchedule CurrentSchedule
        {
            get
            {
                EnsureBuilt();
                return _built == null ? null : _built.Schedule;
            }
        }

        [JsonIgnore]
        internal StairSchedule PeekSchedule
        {
            get { return _built == null ? null : _built.Schedule; }
        }

        /// <summary>
        /// Serializer constructor. It passes a null layer and subscribes no events; Deserialize
        /// later fills in missing defaults and subscribes.
        /// </summary>
        [JsonConstructor]
        private Stair() : base((TerrainLayer)null)
        {
            if (Landings == null)
                Landings = new List<StairLanding>();
        }

        /// <summary>
        /// Runtime.Busy is set during setup so binding handlers, which return early when Busy, stay
        /// quiet. The finally block sets Busy to false whatever it was before, which is why
        /// CreatePreview saves and restores it around this constructor.
        /// </summary>
        public Stair(TerrainLayer parentLayer) : base(parentLayer)
        {
            Runtime.Busy = true;
            try
            {
                Landings = new List<StairLanding>();
                FitMode = StairFitMode.RunFit;
                CodeKey = "landscape-external";
                CreateDefaultBindings();
            }
            finally
            {
                Runtime.Busy = false;
            }
            // Events are hooked only after Busy is cleared and all bindings exist, so every
            // non-null binding gets its handler.
            SubscribeEvents();
        }

        /// <summary>
        /// Creates only the bindings that are null, so a second call after deserialization keeps
        /// stored values. The Offset range, the Offset value and the end and join types below are
        /// overwritten on every call, including from Deserialize.
        /// </summary>
        private void CreateDefaultBindings()
        {
            if (Riser is null)
                Riser = new UI.NumericalBinding { Unit = UI.Unit.Meters, MinAllowedValue = 0.02, MinValue = 0.05, MaxValue = 0.3, CurrentValue = 0.15, Increment = 0.005 };
            if (Run is null)
                Run = new UI.NumericalBinding { Unit = UI.Unit.Meters, MinAllowedValue = 0.05, MinValue = 0.2, MaxValue = 0.8, CurrentValue = 0.35, Increment = 0.005 };
            if (Width is null)
                Width = new UI.NumericalBinding { Unit = UI.Unit.Meters, MinAllowedValue = 0.2, MinValue = 0.6, MaxValue = 6.0, CurrentValue = 1.8, Increment = 0.05 };
            if (LandingLength is null)
                LandingLength = new UI.NumericalBinding { Unit = UI.Unit.Meters, MinAllowedValue = 0.3, MinValue = 0.8, MaxValue = 4.0, CurrentValue = 1.2, Increment = 0.05 };
            if (MaxRisersPerFlight is null)
                MaxRisersPerFlight = new UI.NumericalBinding { Unit = UI.Unit.None, MinAllowedValue = 1.0, MinValue = 2.0, MaxValue = 20.0, CurrentValue = 12.0, Increment = 1.0 };
            if (Thickness is null)
                Thickness = new UI.NumericalBinding { Unit = UI.Unit.Meters, MinAllowedValue = 0.0, MinValue = 0.0, MaxValue = 1.0, CurrentValue = 0.0, Increment = 0.01 };
            if (RiseOverride is null)
                RiseOverride = new UI.NumericalBinding { Unit = UI.Unit.Meters, MinAllowedValue = -100.0, MinValue = -20.0, MaxValue = 20.0, CurrentValue = 0.0, Increment = 0.05 };
            if (AutoLandings is null)
                AutoLandings = new UI.BooleanBinding { Active = true };
            if (CornerLandings is null)
                CornerLandings = new UI.BooleanBinding { Active = false };
            if (TreadColor is null)
                TreadColor = new UI.ColorBinding { Color = FeaturePalette.Stair };

            if (Offset == null)
            {
                // A new Offset is created with half the width converted to document units.
                // Example: width 1.8 m in a millimetre document gives 900.
                UI.Units.ConvertUnit(Width.CurrentValue * 0.5, UI.Unit.Meters, Runtime.DocumentUnit.Unit, out double halfWidth);
                Offset = new VariableOffset(halfWidth);
            }
            // The Offset binding is then switched to metres and its value reset to half of Width's
            // metre value, e.g. 0.9 for a width of 1.8.
            Offset.Offset.Unit = UI.Unit.Meters;
            Offset.Offset.MinAllowedValue = 0.1;
            Offset.Offset.MinValue = 0.3;
            Offset.Offset.MaxValue = 3.0;
            Offset.Offset.CurrentValue = Width.CurrentValue * 0.5;

            // Butt ends and mitred joins, with the boundary switched on. These replace any stored
            // EndType and JoinType each time this runs.
            EndType = ClipperHelpers.EndType.Butt;
            JoinType = ClipperHelpers.JoinType.Miter;
            BoundaryEnabled = true;
        }

        /// <summary>
        /// Returns 0 for a null binding; otherwise converts from the binding's own unit. Example:
        /// Riser 0.15 m in a millimetre document gives 150.
        /// </summary>
        private static double ToDocument(UI.NumericalBinding binding)
        {
            if (binding is null)
                return 0.0;
            UI.Units.ConvertUnit(binding.CurrentValue, binding.Unit, Runtime.DocumentUnit.Unit, out double converted);
            return converted;
        }

        internal double RiserDoc => ToDocument(Riser);
        internal double RunDoc => ToDocument(Run);
        internal double WidthDoc => ToDocument(Width);
        internal double LandingLengthDoc => ToDocument(LandingLength);
        internal double ThicknessDoc => ToDocument(Thickness);
        internal double RiseOverrideDoc => ToDocument(RiseOverride);

        /// <summary>
        /// Each handler is removed before it is added, so the repeated calls from the constructor,
        /// Deserialize, OnReplaced, ReadFromDeepCopy and InitiateEventsAndBoundaries leave one
        /// subscription per binding. Width, Offset and TreadColor have their own handlers; the
        /// other bindings share Geometry_PropertyChanged.
        /// </summary>
        private void SubscribeEvents()
        {
            HookGeometry(Riser);
            HookGeometry(Run);
            HookGeometry(LandingLength);
            HookGeometry(MaxRisersPerFlight);
            HookGeometry(Thickness);
            HookGeometry(RiseOverride);
            if (Width is object)
            {
                Width.PropertyChanged -= Width_PropertyChanged;
                Width.PropertyChanged += Width_PropertyChanged;
            }
            if (Offset != null)
            {
                Offset.PropertyChanged -= Offset_PropertyChanged;
                Offset.PropertyChanged += Offset_PropertyChanged;
            }
            HookToggle(AutoLandings);
            HookToggle(CornerLandings);
            if (TreadColor is object)
            {
                TreadColor.PropertyChanged -= TreadColor_PropertyChanged;
                TreadColor.PropertyChanged += TreadColor_PropertyChanged;
            }
            EndTypeChanged -= Stair_EndTypeChanged;
            EndTypeChanged += Stair_EndTypeChanged;
            JoinTypeChanged -= Stair_JoinTypeChanged;
            JoinTypeChanged += Stair_JoinTypeChanged;
        }

        private void HookGeometry(UI.NumericalBinding binding)
        {
            if (binding is null)
                return;
            binding.PropertyChanged -= Geometry_PropertyChanged;
            binding.PropertyChanged += Geometry_PropertyChanged;
        }

        /// <summary>
        /// Boolean counterpart of HookGeometry; toggles share the geometry handler, which also ends
        /// a pending live edit for boolean senders.
        /// </summary>
        private void HookToggle(UI.BooleanBinding binding)
        {
            if (binding is null)
                return;
            binding.PropertyChanged -= Geometry_PropertyChanged;
            binding.PropertyChanged += Geometry_PropertyChanged;
        }

        /// <summary>
        /// Entry point for CreateDeepCopy, which copies values under Busy and then hooks the copy's
        /// handlers.
        /// </summary>
        internal void ResubscribeStairEvents()
        {
            SubscribeEvents();
        }

        /// <summary>
        /// Detaches every handler SubscribeEvents attaches and drops a pending idle refresh so it
        /// cannot run against a removed stair, then lets the base class unhook its own events.
        /// </summary>
        public void UnhookStairEvents()
        {
            if (Riser is object)
                Riser.PropertyChanged -= Geometry_PropertyChanged;
            if (Run is object)
                Run.PropertyChanged -= Geometry_PropertyChanged;
            if (LandingLength is object)
                LandingLength.PropertyChanged -= Geometry_PropertyChanged;
            if (MaxRisersPerFlight is object)
                MaxRisersPerFlight.PropertyChanged -= Geometry_PropertyChanged;
            if (Thickness is object)
                Thickness.PropertyChanged -= Geometry_PropertyChanged;
            if (RiseOverride is object)
                RiseOverride.PropertyChanged -= Geometry_PropertyChanged;
            if (AutoLandings is object)
                AutoLandings.PropertyChanged -= Geometry_PropertyChanged;
            if (CornerLandings is object)
                CornerLandings.PropertyChanged -= Geometry_PropertyChanged;
            if (Width is object)
                Width.PropertyChanged -= Width_PropertyChanged;
            if (Offset != null)
                Offset.PropertyChanged -= Offset_PropertyChanged;
            if (TreadColor is object)
                TreadColor.PropertyChanged -= TreadColor_PropertyChanged;
            EndTypeChanged -= Stair_EndTypeChanged;
            JoinTypeChanged -= Stair_JoinTypeChanged;
            if (_boundaryQueued)
            {
                RhinoApp.Idle -= BoundaryRefresh_Idle;
                _boundaryQueued = false;
            }
            UnhookEvents();
        }

        /// <summary>
        /// A MinValue or MaxValue change moves only a binding's range, not its value, so the
        /// handlers ignore it. Null event args count as a real change.
        /// </summary>
        private static bool IsRangeOnly(PropertyChangedEventArgs e)
        {
            return e != null && (e.PropertyName == "MinValue" || e.PropertyName == "MaxValue");
        }

        /// <summary>
        /// Shared handler for numeric and boolean geometry bindings. It is ignored while
        /// Runtime.Busy, so bulk updates such as ApplyCode mark the stair dirty once at the end.
        /// </summary>
        private void Geometry_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Runtime.Busy || IsRangeOnly(e))
                return;
            // Finishing a pending live edit also clears LivePreview, so a toggle always takes the
            // boundary-refresh branch below rather than the rebuild-only branch.
            if (sender is UI.BooleanBinding)
                FinishPendingLiveEdit();
            MarkDirty();
            // During a live drag only the stair is rebuilt; the terrain boundary waits until
            // EndLiveEdit.
            if (LivePreview)
                EnsureBuilt();
            else
                RefreshBoundary(false, false);
            WelrolorEditMode.QueueRedraw();
        }

        /// <summary>
        /// Outside live preview, Width is mirrored into Offset as a half width, and
        /// SyncWidthToOffset also refreshes the boundary. The _syncingWidth check ignores the echo
        /// caused by Offset_PropertyChanged writing Width.
        /// </summary>
        private void Width_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Runtime.Busy || _syncingWidth || IsRangeOnly(e))
                return;
            MarkDirty();
            if (LivePreview)
                EnsureBuilt();
            else
                SyncWidthToOffset();
            WelrolorEditMode.QueueRedraw();
        }

        /// <summary>
        /// Runs when the path offset changes. Width becomes twice the offset, e.g. an offset of 1.2
        /// gives a width of 2.4. Unlike the Width handler, this one does not filter range-only
        /// changes.
        /// </summary>
        private void Offset_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Runtime.Busy || _syncingWidth)
                return;
            if (Width is null || Offset == null)
                return;
            // _syncingWidth stops Width_PropertyChanged from copying the new width back into
            // Offset.
            _syncingWidth = true;
            try
            {
                Width.SoftClampSuspended = true;
                Width.CurrentValue = Offset.Offset.CurrentValue * 2.0;
                Width.SoftClampSuspended = false;
                Width.ReconcileRangeToValue();
            }
            finally
            {
                _syncingWidth = false;
            }
            // A zero offset switches the boundary off; any other value switches it on.
            BoundaryEnabled = Offset.Offset.CurrentValue != 0.0;
            MarkDirty();
            // The boundary is refreshed with offsetChanged set; in the fallback branch that is
            // enough to update, and in the normal branch the build's moved outline triggers it.
            RefreshBoundary(true, false);
            WelrolorEditMode.QueueRedraw();
        }

        /// <summary>
        /// Tread colour only affects the conduit display, so no rebuild or boundary work is needed.
        /// </summary>
        private void TreadColor_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Runtime.Busy)
                return;
            RefreshTreadConduit();
            WelrolorEditMode.QueueRedraw();
        }

        /// <summary>
        /// End and join types change the outline, so the stair is marked dirty and the boundary
        /// refreshed with offsetChanged set.
        /// </summary>
        private void Stair_EndTypeChanged(object sender, ClipperHelpers.EndType e)
        {
            if (Runtime.Busy)
                return;
            MarkDirty();
            RefreshBoundary(true, false);
        }

        private void Stair_JoinTypeChanged(object sender, ClipperHelpers.JoinType e)
        {
            if (Runtime.Busy)
                return;
            MarkDirty();
            RefreshBoundary(true, false);
        }

        /// <summary>
        /// Copies half of Width into Offset when they differ by more than 1e-12. Example: Width 1.8
        /// with Offset 0.9 leaves Offset alone and makes a non-forced refresh, which updates only
        /// if the outline moved.
        /// </summary>
        internal void SyncWidthToOffset()
        {
            if (Offset == null || Width is null)
                return;
            double halfWidth = Width.CurrentValue * 0.5;
            bool changed = Math.Abs(Offset.Offset.CurrentValue - halfWidth) > 1e-12;
            if (changed)
            {
                // Busy and _syncingWidth are both set while writing, so Offset_PropertyChanged and
                // other binding handlers skip. The caller's Busy value is restored in finally.
                bool wasBusy = Runtime.Busy;
                _syncingWidth = true;
                Runtime.Busy = true;
                try
                {
                    Offset.Offset.SoftClampSuspended = true;
                    Offset.Offset.CurrentValue = halfWidth;
                    Offset.Offset.SoftClampSuspended = false;
                    Offset.Offset.ReconcileRangeToValue();
                    Offset.InvalidateLengthCache();
                }
                catch (Exception ex)
                {
                    // A failed write is logged and the boundary is still refreshed below with
                    // whatever Offset holds.
                    RhinoApp.WriteLine("Welrolor stair: could not pass the width on to Offset - " + ex.Message);
                }
                finally
                {
                    Offset.Offset.SoftClampSuspended = false;
                    Runtime.Busy = wasBusy;
                    _syncingWidth = false;
                }
            }
            BoundaryEnabled = Offset.Offset.CurrentValue != 0.0;
            // A real change both flags the offset and forces the boundary update.
            RefreshBoundary(changed, changed);
        }

        /// <summary>
        /// Only sets the flag. The rebuild happens at the next EnsureBuilt, which drawing, schedule
        /// reads and boundary refreshes call.
        /// </summary>
        public void MarkDirty()
        {
            _dirty = true;
        }

        /// <summary>
        /// Does nothing when the mode is unchanged. Otherwise it ends any pending live edit first,
        /// so the boundary refresh below is not held back.
        /// </summary>
        internal void SetFitMode(StairFitMode mode)
        {
            if (FitMode == mode)
                return;
            FitMode = mode;
            FinishPendingLiveEdit();
            MarkDirty();
            RefreshBoundary(false, false);
            WelrolorEditMode.QueueRedraw();
        }

        internal void ToggleFitMode()
        {
            SetFitMode(FitMode == StairFitMode.LandingFit ? StairFitMode.RunFit : StairFitMode.LandingFit);
        }

        /// <summary>
        /// Each call increments _hookCalls. It returns false when re-entered, when the footprint
        /// has fewer than four points, or when building throws; in those cases _boundaryFootprint
        /// is cleared so OutlineMoved has nothing to match.
        /// </summary>
        internal bool TryGetTreadBoundary(Boundary caller, out BoundaryPoint[] points)
        {
            points = null;
            _hookCalls++;
            if (_fittingBoundary)
                return false;
            _fittingBoundary = true;
            try
            {
                EnsureBuilt();
                StairFootprint footprint = _built != null ? _built.Footprint : null;
                // The caller, or this stair's own Boundary when the caller is null, is recorded as
                // owner before the footprint check, so even a failed call makes that boundary
                // current.
                _boundaryOwner = caller ?? this.Boundary;
                _boundaryFootprint = null;
                if (footprint == null || footprint.Count < 4)
                    return false;
                points = ToBoundaryPoints(footprint);
                _boundaryFootprint = footprint;
                return true;
            }
            catch (Exception ex)
            {
                points = null;
                _boundaryFootprint = null;
                RhinoApp.WriteLine("Welrolor stair: could not build the tread boundary - " + ex.Message);
                return false;
            }
            finally
            {
                _fittingBoundary = false;
            }
        }

        /// <summary>
        /// Each footprint point is paired with the index of the last centreline vertex at or before
        /// its station, measured by plan distance along the stair's centreline.
        /// </summary>
        private BoundaryPoint[] ToBoundaryPoints(StairFootprint footprint)
        {
            double[] stations = PlanStations(StairBuilder.CentrelinePolyline(this));
            BoundaryPoint[] points = new BoundaryPoint[footprint.Count];
            for (int i = 0; i < footprint.Count; i++)
            {
                BoundaryPoint point = new BoundaryPoint(footprint.Points[i], footprint.Sides[i], IndexAtStation(stations, footprint.Stations[i]));
                point.ParentPath = this;
                points[i] = point;
            }
            return points;
        }

        /// <summary>
        /// Cumulative plan (XY) distance at each vertex; Z is ignored. Example: (0,0), (3,4),
        /// (3,10) gives [0, 5, 11]. A null or empty polyline gives an empty array.
        /// </summary>
        private static double[] PlanStations(Polyline polyline)
        {
            if (polyline is null || polyline.Count == 0)
                return new double[0];
            double[] stations = new double[polyline.Count];
            for (int i = 1; i < polyline.Count; i++)
            {
                double dx = polyline[i].X - polyline[i - 1].X;
                double dy = polyline[i].Y - polyline[i - 1].Y;
                stations[i] = stations[i - 1] + Math.Sqrt(dx * dx + dy * dy);
            }
            return stations;
        }

        /// <summary>
        /// Binary search for the last index whose station is at or below the given one, clamped to
        /// the ends. Example with [0, 5, 11]: 7 gives 1, 5 gives 1, -2 gives 0 and 20 gives 2.
        /// </summary>
        private static int IndexAtStation(double[] stations, double station)
        {
            int count = stations.Length;
            if (count == 0)
                return 0;
            if (station <= stations[0])
                return 0;
            if (station >= stations[count - 1])
                return count - 1;
            int low = 0;
            int high = count - 1;
            while (low < high)
            {
                // Taking the upper middle lets low = mid always move forward, so the loop ends.
                // With equal stations (a zero-length segment), [0, 5, 5, 11] and station 5 gives
                // the later index, 2.
                int mid = (low + high + 1) >> 1;
                if (stations[mid] <= station)
                    low = mid;
                else
                    high = mid - 1;
            }
            return low;
        }

        /// <summary>
        /// Rebuilds first, then decides whether Boundary.UpdateBoundary is needed. A stair without
        /// a Boundary does nothing.
        /// </summary>
        internal void RefreshBoundary(bool offsetChanged = false, bool force = false)
        {
            Boundary boundary = this.Boundary;
            if (boundary == null)
                return;
            // The flag stops this build from queuing an idle refresh of the boundary that is about
            // to be refreshed here.
            _refreshingBoundary = true;
            try
            {
                EnsureBuilt();
            }
            finally
            {
                _refreshingBoundary = false;
            }
            // The boundary is stale when forced, when it is a different object from the last
            // owner, or when it has no polyline yet.
            bool stale = force || !ReferenceEquals(_boundaryOwner, boundary) || boundary.BoundaryPolyline is null;
            // Fallback branch: updates only when stale, when the offset changed, or when the fit
            // length moved from the value last recorded.
            if (_hookMissing)
            {
                if (!stale && !offsetChanged && !FitLengthChanged())
                    return;
                _boundaryOwner = boundary;
                if (!TryUpdate(boundary))
                    return;
                RememberFitLength();
                return;
            }
            // Normal branch: updates only when stale or when the built footprint differs from the
            // one last handed over. offsetChanged has no effect here.
            if (!stale && !OutlineMoved())
                return;
            int callsBefore = _hookCalls;
            if (!TryUpdate(boundary))
                return;
            // A TryGetTreadBoundary call during the update means the boundary takes the tread
            // footprint, so the normal branch stays in use.
            if (_hookCalls != callsBefore)
                return;
            // No call arrived, so the shared flag is set and the fit length recorded. The message
            // is logged only on this transition, because this branch runs only while the flag is
            // still false.
            _hookMissing = true;
            _boundaryOwner = boundary;
            RememberFitLength();
            RhinoApp.WriteLine("Welrolor stair: Boundary.UpdateBoundary() does not ask the stair for its outline yet, so the terrain follows the curve instead of the treads. Add the stair block to Boundary.cs.");
        }

        /// <summary>
        /// On an exception, owner and footprint are cleared, so the next RefreshBoundary sees the
        /// boundary as stale and tries again.
        /// </summary>
        private bool TryUpdate(Boundary boundary)
        {
            try
            {
                boundary.UpdateBoundary();
                return true;
            }
            catch (Exception ex)
            {
                _boundaryOwner = null;
                _boundaryFootprint = null;
                RhinoApp.WriteLine("Welrolor stair: the terrain could not take the new outline - " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Records the fit length for the current schedule, 0 when no refit is needed, so
        /// FitLengthChanged can detect the next change.
        /// </summary>
        private void RememberFitLength()
        {
            StairSchedule schedule = _built != null ? _built.Schedule : null;
            _boundaryFit = FitLength(schedule, schedule != null ? schedule.CurveLength : 0.0);
        }

        /// <summary>
        /// A plain non-forced refresh: the fallback branch updates only on a fit-length change, the
        /// normal branch only on a moved outline.
        /// </summary>
        internal void RefreshBoundaryIfFitChanged()
        {
            RefreshBoundary(false, false);
        }

        /// <summary>
        /// With no footprint built, the outline counts as moved only if a footprint was handed over
        /// earlier.
        /// </summary>
        private bool OutlineMoved()
        {
            StairFootprint footprint = _built != null ? _built.Footprint : null;
            if (footprint == null)
                return _boundaryFootprint != null;
            return !SameFootprint(_boundaryFootprint, footprint);
        }

        /// <summary>
        /// Compares point by point with a tolerance of 1e-12 times the larger of 1 and the first
        /// footprint's |X| and |Y|. Example: a point at x = 5000 allows 5e-9. Sides must match
        /// exactly; stations are not compared.
        /// </summary>
        private static bool SameFootprint(StairFootprint first, StairFootprint second)
        {
            if (ReferenceEquals(first, second))
                return true;
            if (first == null || second == null || first.Count != second.Count)
                return false;
            for (int i = 0; i < first.Count; i++)
            {
                Point3d p = first.Points[i];
                Point3d q = second.Points[i];
                double tolerance = Math.Max(1.0, Math.Max(Math.Abs(p.X), Math.Abs(p.Y))) * 1e-12;
                if (Math.Abs(p.X - q.X) > tolerance || Math.Abs(p.Y - q.Y) > tolerance || Math.Abs(p.Z - q.Z) > tolerance)
                    return false;
                if (first.Sides[i] != second.Sides[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Attaches one idle handler per stair at most; further calls while it is pending do
        /// nothing.
        /// </summary>
        private void QueueBoundaryRefresh()
        {
            if (_boundaryQueued)
                return;
            _boundaryQueued = true;
            RhinoApp.Idle += BoundaryRefresh_Idle;
        }

        /// <summary>
        /// Detaches itself first so it runs once. A refresh skipped because of live preview, Busy
        /// or removal from the document is not re-queued; the next EnsureBuilt that finds a moved
        /// outline queues another.
        /// </summary>
        private void BoundaryRefresh_Idle(object sender, EventArgs e)
        {
            RhinoApp.Idle -= BoundaryRefresh_Idle;
            _boundaryQueued = false;
            if (LivePreview || Runtime.Busy || !IsInDocument())
                return;
            try
            {
                RefreshBoundary(false, false);
            }
            catch (Exception ex)
            {
                // Errors are logged here because nothing up the stack from the idle event would
                // report them.
                RhinoApp.WriteLine("Welrolor stair: boundary refresh failed - " + ex.Message);
            }
        }

        /// <summary>
        /// Requires a live, undeleted custom curve. A stair with no layer or no collection still
        /// counts as in the document, and any exception counts as not.
        /// </summary>
        private bool IsInDocument()
        {
            try
            {
                if (this.CustomCurve is null || this.CustomCurve.IsDeleted)
                    return false;
                // A missing layer or collection counts as present; otherwise the stair must be in
                // its layer's collection.
                return ParentLayer is null || ParentLayer.FeatureCollection == null || ParentLayer.FeatureCollection.Contains(this);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only one stair is tracked; a later call replaces the tracked stair.
        /// </summary>
        internal static void BeginLiveEdit(Stair stair)
        {
            LivePreview = true;
            _liveStair = stair;
        }

        /// <summary>
        /// Does nothing outside live preview. State is cleared before EndLiveEdit runs, so the
        /// handlers it triggers take their non-live branches.
        /// </summary>
        internal static void FinishPendingLiveEdit()
        {
            if (!LivePreview)
                return;
            Stair stair = _liveStair;
            LivePreview = false;
            _liveStair = null;
            if (stair is object)
                stair.EndLiveEdit();
        }

        /// <summary>
        /// Drops the live edit without the follow-up in EndLiveEdit, so the boundary is not
        /// refreshed for edits made during the preview.
        /// </summary>
        internal static void CancelPendingLiveEdit()
        {
            LivePreview = false;
            _liveStair = null;
        }

        /// <summary>
        /// Catch-up for edits made during live preview: SyncWidthToOffset both copies the width and
        /// refreshes the boundary. Skipped while Busy or once the stair has left its layer.
        /// </summary>
        internal void EndLiveEdit()
        {
            LivePreview = false;
            _liveStair = null;
            if (Runtime.Busy || IsRemoved())
                return;
            try
            {
                MarkDirty();
                SyncWidthToOffset();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Welrolor stair: the terrain could not follow the edit - " + ex.Message);
            }
            WelrolorEditMode.QueueRedraw();
        }

        /// <summary>
        /// Opposite default to IsInDocument: a missing layer or collection, or an exception, counts
        /// as not removed.
        /// </summary>
        private bool IsRemoved()
        {
            try
            {
                return ParentLayer is object && ParentLayer.FeatureCollection != null && !ParentLayer.FeatureCollection.Contains(this);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the source unchanged when it has fewer than two points, when re-entered, when no
        /// refit is needed, or on any exception. Otherwise it returns the centreline fitted by
        /// StairBuilder.FitToLength to the schedule's RequiredLength.
        /// </summary>
        internal Polyline BoundaryCentreline(Polyline source)
        {
            if (source is null || source.Count < 2)
                return source;
            if (_fittingBoundary)
                return source;
            _fittingBoundary = true;
            try
            {
                EnsureBuilt();
                // The fit length used here is also stored, so the fallback branch of
                // RefreshBoundary compares against what the boundary last received.
                double fit = FitLength(_built != null ? _built.Schedule : null, PlanLength(source));
                _boundaryFit = fit;
                if (fit <= 0.0)
                    return source;
                Polyline fitted = StairBuilder.FitToLength(source, fit);
                // A fitted result with fewer than two points is discarded in favour of the source.
                return fitted is object && fitted.Count > 1 ? fitted : source;
            }
            catch
            {
                return source;
            }
            finally
            {
                _fittingBoundary = false;
            }
        }

        /// <summary>
        /// Returns 0 for "no refit": a null or invalid schedule, or when StairBuilder.NeedsRefit
        /// says the available length is enough. Otherwise it returns the schedule's required
        /// length.
        /// </summary>
        private static double FitLength(StairSchedule schedule, double available)
        {
            if (schedule == null || !schedule.IsValid)
                return 0.0;
            if (!StairBuilder.NeedsRefit(schedule.RequiredLength, available))
                return 0.0;
            return schedule.RequiredLength;
        }

        /// <summary>
        /// Compares the current fit length with the recorded one. The tolerance is 1e-9 relative
        /// plus a small absolute floor, so 0 against 0 counts as unchanged. Example: 12.0 against
        /// 12.0000000001 allows about 1.2e-8, so no change.
        /// </summary>
        private bool FitLengthChanged()
        {
            StairSchedule schedule = _built != null ? _built.Schedule : null;
            double fit = FitLength(schedule, schedule != null ? schedule.CurveLength : 0.0);
            if (double.IsNaN(_boundaryFit))
                return true;
            double tolerance = Math.Max(Math.Abs(fit), Math.Abs(_boundaryFit)) * 1e-09 + 2.3283064365386963e-10;
            return Math.Abs(fit - _boundaryFit) > tolerance;
        }

        /// <summary>
        /// Plan length only. Example: a segment from (0,0,0) to (3,4,9) counts as 5, so a steep
        /// curve measures shorter here than in 3D.
        /// </summary>
        private static double PlanLength(Polyline polyline)
        {
            double length = 0.0;
            for (int i = 1; i < polyline.Count; i++)
            {
                double dx = polyline[i].X - polyline[i - 1].X;
                double dy = polyline[i].Y - polyline[i - 1].Y;
                length += Math.Sqrt(dx * dx + dy * dy);
            }
            return length;
        }

        /// <summary>
        /// Lazy rebuild. It returns early while building and fills any missing bindings or landing
        /// list before building.
        /// </summary>
        public void EnsureBuilt()
        {
            if (_building)
                return;
            if (Riser is null || Run is null || Width is null)
                CreateDefaultBindings();
            if (Landings == null)
                Landings = new List<StairLanding>();

            Mesh terrain = GetTerrainMeshForSampling();
            Polyline centreline = StairBuilder.CentrelinePolyline(this);
            double width = WidthDoc;
            ClipperHelpers.JoinType join = JoinType;
            // The cache is reused only when it is not dirty, exists, and was built against the
            // same terrain mesh instance, the same width, the same join type and an identical
            // centreline.
            if (!_dirty && _built != null && ReferenceEquals(terrain, _builtAgainst) && width == _builtWidth && join == _builtJoin && !CurveChanged(centreline))
                return;

            _building = true;
            try
            {
                _built = StairBuilder.Build(this);
                _builtAgainst = terrain;
                _builtCurve = centreline is object ? centreline.ToArray() : null;
                _builtWidth = width;
                _builtJoin = join;
                _dirty = false;
                // Uses the build's box when valid, otherwise the boundary polyline's box,
                // otherwise keeps the previous one.
                BoundingBox = _built.BoundingBox.IsValid
                    ? _built.BoundingBox
                    : this.Boundary != null && this.Boundary.BoundaryPolyline is object
                        ? this.Boundary.BoundaryPolyline.BoundingBox
                        : BoundingBox;
            }
            catch (Exception ex)
            {
                // A failed build stores an empty result and clears the dirty flag, so drawing does
                // not retry the build on every frame until an input changes.
                _built = new StairBuildResult();
                _dirty = false;
                RhinoApp.WriteLine("Welrolor stair: rebuild failed - " + ex.Message);
            }
            finally
            {
                _building = false;
            }

            // The conduit is refreshed only after a rebuild; the early return above skips it.
            RefreshTreadConduit();
            // After a rebuild, an outline that has moved from what the boundary holds is queued
            // for idle-time refresh. This is skipped during fitting, an outer refresh or live
            // preview, in fallback mode, and when no boundary has taken an outline yet.
            if (!_fittingBoundary && !_refreshingBoundary && !LivePreview && !_hookMissing && this.Boundary != null && _boundaryOwner != null && OutlineMoved())
                QueueBoundaryRefresh();
        }

        /// <summary>
        /// Null on one side only counts as changed, both null as unchanged. Coordinates must match
        /// exactly, so any vertex move forces a rebuild.
        /// </summary>
        private bool CurveChanged(Polyline centreline)
        {
            Point3d[] previous = _builtCurve;
            if (centreline is null || previous == null)
                return centreline is object || previous != null;
            if (centreline.Count != previous.Length)
                return true;
            for (int i = 0; i < previous.Length; i++)
            {
                Point3d current = centreline[i];
                Point3d before = previous[i];
                if (current.X != before.X || current.Y != before.Y || current.Z != before.Z)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Samples only the first Terrain entry. The layer's calculation position is clamped to
        /// 0..9 and treated as 0 if reading it throws. Returns null without terrain.
        /// </summary>
        internal Mesh GetTerrainMeshForSampling()
        {
            if (Runtime.ShapeData == null || Runtime.ShapeData.Terrain == null || Runtime.ShapeData.Terrain.Count == 0)
                return null;
            Terrain terrain = Runtime.ShapeData.Terrain[0] as Terrain;
            if (terrain is null)
                return null;
            int position = 0;
            if (ParentLayer is object)
            {
                try
                {
                    position = ParentLayer.GetPositionInLayerCalculation();
                }
                catch
                {
                    position = 0;
                }
            }
            if (position < 0)
                position = 0;
            if (position > 9)
                position = 9;
            Mesh mesh = terrain.GetTopographyMesh(position);
            // Falls back to the position-0 mesh when the clamped position has none.
            if (mesh is null && position != 0)
                mesh = terrain.GetTopographyMesh(0);
            return mesh;
        }

        /// <summary>
        /// Places a new landing in the middle of the widest gap between existing landing risers,
        /// counting the stretch from 0 and the stretch to the riser count. Example: 12 risers with
        /// a landing at 4 gives gaps of 4 and 8, so the new one goes at 8.
        /// </summary>
        public int AddLanding()
        {
            EnsureBuilt();
            int riserCount = _built != null && _built.Schedule != null ? _built.Schedule.RiserCount : 0;
            if (riserCount < 2)
            {
                RhinoApp.WriteLine("Welrolor stair: too few risers to take a landing.");
                return -1;
            }

            // A sorted set orders positions for the gap scan and collapses landings that share a
            // riser.
            SortedSet<int> taken = new SortedSet<int>();
            for (int i = 0; i < Landings.Count; i++)
            {
                if (Landings[i] != null)
                    taken.Add(Landings[i].AtRiser);
            }

            int atRiser = -1;
            int widestGap = 0;
            int previous = 0;
            foreach (int riser in taken)
            {
                // A strict comparison keeps the earlier of two equally wide gaps.
                if (riser - previous > widestGap)
                {
                    widestGap = riser - previous;
                    atRiser = previous + (riser - previous) / 2;
                }
                previous = riser;
            }
            if (riserCount - previous > widestGap)
            {
                widestGap = riserCount - previous;
                atRiser = previous + widestGap / 2;
            }
            // Clamps to 1..riserCount-1. Example: 2 risers with a landing at 1 gives a midpoint of
            // 0, which becomes max(1, 1) = 1.
            if (atRiser < 1)
                atRiser = Math.Max(1, riserCount / 2);
            if (atRiser >= riserCount)
                atRiser = riserCount - 1;
            if (atRiser < 1)
                return -1;

            StairLanding landing = new StairLanding(atRiser, 0.0);
            Landings.Add(landing);
            Landings.Sort((x, y) => x.AtRiser.CompareTo(y.AtRiser));
            OnLandingsEdited();
            // Looked up by reference after the sort, so the index reflects the landing's sorted
            // position.
            return Landings.IndexOf(landing);
        }

        /// <summary>
        /// Out-of-range indices are ignored.
        /// </summary>
        public void RemoveLanding(int index)
        {
            if (Landings == null || index < 0 || index >= Landings.Count)
                return;
            Landings.RemoveAt(index);
            OnLandingsEdited();
        }

        /// <summary>
        /// Clamps the riser to at least 1 and the length to at least 0, and does nothing when both
        /// are unchanged within 1e-12. Unlike AddLanding, it does not re-sort the list.
        /// </summary>
        internal void SetLanding(int index, int atRiser, double lengthMetres)
        {
            if (Landings == null || index < 0 || index >= Landings.Count)
                return;
            StairLanding landing = Landings[index];
            if (landing == null)
                return;
            if (atRiser < 1)
                atRiser = 1;
            if (lengthMetres < 0.0)
                lengthMetres = 0.0;
            if (landing.AtRiser == atRiser && Math.Abs(landing.Length - lengthMetres) < 1e-12)
                return;
            landing.AtRiser = atRiser;
            landing.Length = lengthMetres;
            OnLandingsEdited();
        }

        /// <summary>
        /// Same pattern as the geometry handler: rebuild only during live preview, otherwise
        /// refresh the boundary.
        /// </summary>
        private void OnLandingsEdited()
        {
            MarkDirty();
            if (LivePreview)
                EnsureBuilt();
            else
                RefreshBoundary(false, false);
            WelrolorEditMode.QueueRedraw();
        }

        /// <summary>
        /// Adjusts riser, going, width, flight size and landing length to a code's limits. Each
        /// write happens under Busy, then one MarkDirty and SyncWidthToOffset follow. A limit of
        /// zero or less counts as not set.
        /// </summary>
        public void ApplyCode(StairCode code)
        {
            if (code == null)
                return;
            CodeKey = code.Key;
            bool wasBusy = Runtime.Busy;
            Runtime.Busy = true;
            try
            {
                double riser = Riser.CurrentValue;
                // Outside the rise limits, the riser moves to the midpoint when both limits are
                // set, otherwise to the single limit. Example: limits 0.10–0.17 with riser 0.20
                // gives 0.135.
                if ((code.MinRise > 0.0 && riser < code.MinRise) || (code.MaxRise > 0.0 && riser > code.MaxRise))
                {
                    if (code.MinRise > 0.0 && code.MaxRise > 0.0)
                        riser = (code.MinRise + code.MaxRise) * 0.5;
                    else if (code.MaxRise > 0.0)
                        riser = Math.Min(riser, code.MaxRise);
                    else
                        riser = Math.Max(riser, code.MinRise);
                }

                double going = Run.CurrentValue;
                // The going is taken from the middle of the 2R+G band minus twice the riser.
                // Example: band 0.55–0.70 with riser 0.15 gives 0.625 − 0.30 = 0.325, which the
                // going limits then clamp.
                if (code.TwoRPlusGMin > 0.0 && code.TwoRPlusGMax > 0.0)
                    going = (code.TwoRPlusGMin + code.TwoRPlusGMax) * 0.5 - 2.0 * riser;
                if (code.MinGoing > 0.0 && going < code.MinGoing)
                    going = code.MinGoing;
                if (code.MaxGoing > 0.0 && going > code.MaxGoing)
                    going = code.MaxGoing;

                Set(Riser, riser);
                Set(Run, going);

                double width = Width.CurrentValue;
                // Width is only raised to the minimum; a wider stair is kept.
                if (code.MinWidth > 0.0 && width < code.MinWidth)
                {
                    width = code.MinWidth;
                    Set(Width, width);
                }

                // A code flight limit also turns auto landings on; the write happens under Busy,
                // so no handler fires.
                int maxRisers = StairCodes.RequiredMaxRisers(code, going);
                if (maxRisers > 0)
                {
                    Set(MaxRisersPerFlight, maxRisers);
                    AutoLandings.Active = true;
                }

                double landing = StairCodes.RequiredLanding(code, going, width);
                if (landing > 0.0)
                    Set(LandingLength, landing);
            }
            finally
            {
                Runtime.Busy = wasBusy;
            }
            // Runs after Busy is restored, so the offset sync and boundary refresh take effect
            // once for all changes.
            MarkDirty();
            SyncWidthToOffset();
            Interface.RefreshPropertyPanelFor(this);
            WelrolorEditMode.QueueRedraw();
        }

        /// <summary>
        /// Writes with soft clamping suspended and then reconciles the range to the value. Every
        /// caller in this class wraps it in Runtime.Busy, so no rebuild runs per value.
        /// </summary>
        private static void Set(UI.NumericalBinding binding, double value)
        {
            if (binding is null)
                return;
            binding.SoftClampSuspended = true;
            binding.CurrentValue = value;
            binding.SoftClampSuspended = false;
            binding.ReconcileRangeToValue();
        }

        /// <summary>
        /// Returns the active document's unit name from GetUnitSystemName, or an empty string when
        /// there is no document or the call throws.
        /// </summary>
        private static string UnitSuffix()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc is null)
                return string.Empty;
            try
            {
                return doc.GetUnitSystemName(true, false, false, true);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Decimals depend on magnitude: three below 10, one from 10, none from 100. Example: 0.15
        /// gives "0.150" and 152.4 gives "152", each followed by the unit name. ToString uses the
        /// current culture.
        /// </summary>
        internal static string FormatLength(double documentUnits)
        {
            double magnitude = Math.Abs(documentUnits);
            string format = magnitude >= 100.0 ? "0" : magnitude >= 10.0 ? "0.0" : "0.000";
            string suffix = UnitSuffix();
            return documentUnits.ToString(format) + (string.IsNullOrEmpty(suffix) ? "" : " " + suffix);
        }

        /// <summary>
        /// Same rounding without the unit, used for the lower end of a range so the unit appears
        /// once, e.g. "0.280-0.320 m".
        /// </summary>
        internal static string FormatNumber(double documentUnits)
        {
            double magnitude = Math.Abs(documentUnits);
            string format = magnitude >= 100.0 ? "0" : magnitude >= 10.0 ? "0.0" : "0.000";
            return documentUnits.ToString(format);
        }

        internal static string FormatMetres(double metres)
        {
            UI.Units.ConvertUnit(metres, UI.Unit.Meters, Runtime.DocumentUnit.Unit, out double documentUnits);
            return FormatLength(documentUnits);
        }

        /// <summary>
        /// Uses PeekSchedule, so it never triggers a build; before the first build it reports that
        /// there are no steps.
        /// </summary>
        internal string ReadoutSummary()
        {
            StairSchedule schedule = PeekSchedule;
            if (schedule == null || !schedule.IsValid)
                return "no steps yet";
            if (schedule.RiserCount == 0)
                return "ends are level - nothing to climb";

            string going;
            if (schedule.MaxGoing <= 0.0)
                going = "no tread";
            else if (schedule.GoingsVary)
                going = FormatNumber(schedule.MinGoing) + "-" + FormatLength(schedule.MaxGoing);
            else
                going = FormatLength(schedule.MinGoing);

            // The riser is shown as a range only when min and max differ after formatting, so
            // differences below display precision collapse to the single schedule riser.
            string riser = FormatNumber(schedule.MinRiser) != FormatNumber(schedule.MaxRiser)
                ? FormatNumber(schedule.MinRiser) + "-" + FormatLength(schedule.MaxRiser)
                : FormatLength(schedule.Riser);

            // Example: "12 x 0.150 m  |  going 0.350 m  |  2 flights".
            return schedule.RiserCount + " x " + riser + "  |  going " + going + "  |  " + schedule.FlightCount + (schedule.FlightCount == 1 ? " flight" : " flights");
        }

        internal string FitModeText()
        {
            if (FitMode != StairFitMode.LandingFit)
                return "Run fit - steps follow curve";
            return "Landing fit - landings stretch";
        }

        /// <summary>
        /// An unknown code key gives empty text and Pass, and nothing is cached. A null schedule is
        /// cached too, since the reference comparison matches null.
        /// </summary>
        internal string ReadoutCompliance(out StairCheckResult worst)
        {
            StairSchedule schedule = PeekSchedule;
            StairCode code = StairCodes.Get(CodeKey);
            if (code == null)
            {
                worst = StairCheckResult.Pass;
                return string.Empty;
            }
            // The cached text is reused while the same schedule object and code key are in place.
            if (ReferenceEquals(schedule, _checkedSchedule) && _checkedKey == code.Key && _checkedText != null)
            {
                worst = _checkedWorst;
                return _checkedText;
            }

            string text;
            StairCheckResult result = StairCheckResult.Pass;
            if (schedule == null || !schedule.IsValid)
            {
                text = code.Region + " - no steps to check";
            }
            else
            {
                List<StairCheckItem> items = StairCodes.Evaluate(code, schedule);
                result = StairCodes.Worst(items);
                int failing = StairCodes.CountFailing(items);
                if (items.Count == 0)
                    text = code.Region + " - nothing to check";
                else if (failing == 0)
                    text = code.Region + " - all " + items.Count + " checks pass";
                else
                    text = code.Region + " - " + failing + " of " + items.Count + " outside limits";
            }

            _checkedSchedule = schedule;
            _checkedKey = code.Key;
            _checkedText = text;
            _checkedWorst = result;
            worst = result;
            return text;
        }

        /// <summary>
        /// Labels over 26 characters are cut to 25 and end with a full stop, giving 26 characters
        /// after "Code: ".
        /// </summary>
        internal string CodeButtonText()
        {
            StairCode code = StairCodes.Get(CodeKey);
            if (code == null)
                return "Codes...";
            string label = code.Region + " " + code.Title;
            if (label.Length > 26)
                label = label.Substring(0, 25) + ".";
            return "Code: " + label;
        }

        internal string ScheduleMessage()
        {
            StairSchedule schedule = PeekSchedule;
            if (schedule == null)
                return string.Empty;
            return schedule.Message;
        }

        /// <summary>
        /// Drawing is one of the main triggers of the lazy rebuild. A hidden stair stops after the
        /// base draw, and clean-terrain mode hides the outlines.
        /// </summary>
        internal override void OnDraw(Rhino.Display.DrawEventArgs e)
        {
            base.OnDraw(e);
            if (!Visible.Active)
                return;
            EnsureBuilt();
            if (_built == null)
                return;
            if (Runtime.ShowCleanTerrain)
                return;
            // Outlines use the feature's base Color binding, or the inactive control-point colour
            // when locked; TreadColor colours only the conduit meshes.
            System.Drawing.Color colour = Locked.Active
                ? Runtime.Presets.Colors.ControlPointColorInactive
                : Rhino.UI.EtoExtensions.ToSystemDrawing(Color.Color);
            for (int i = 0; i < _built.TreadOutlines.Count; i++)
            {
                Polyline outline = _built.TreadOutlines[i];
                if (outline is object && outline.Count > 1)
                    e.Display.DrawPolyline(outline, colour, 1);
            }
        }

        public override void InitiateEventsAndBoundaries()
        {
            base.InitiateEventsAndBoundaries();
            SubscribeEvents();
        }

        /// <summary>
        /// Fills in defaults missing from saved data, rebinds the saved curve object and hooks
        /// events. Busy is set to false afterwards rather than restored to its earlier value.
        /// </summary>
        public override void Deserialize()
        {
            if (Landings == null)
                Landings = new List<StairLanding>();
            if (string.IsNullOrEmpty(CodeKey))
                CodeKey = "landscape-external";

            // Missing cutting and filling offsets default to 3 m with a 0.1 m minimum, both
            // converted to document units, and a slope of 0.3.
            UI.Units.ConvertUnit(3.0, UI.Unit.Meters, Runtime.DocumentUnit.Unit, out double defaultOffset);
            UI.Units.ConvertUnit(0.1, UI.Unit.Meters, Runtime.DocumentUnit.Unit, out double minimumOffset);
            if (CuttingOffset == null)
            {
                CuttingOffset = new VariableOffset(defaultOffset);
                CuttingOffset.Offset.MinAllowedValue = minimumOffset;
                CuttingOffset.Slope.CurrentValue = 0.3;
            }
            if (FillingOffset == null)
            {
                FillingOffset = new VariableOffset(defaultOffset);
                FillingOffset.Offset.MinAllowedValue = minimumOffset;
                FillingOffset.Slope.CurrentValue = 0.3;
            }
            if (SlopeOverrideEnabled is null)
                SlopeOverrideEnabled = new UI.BooleanBinding { Active = false };

            // Also reapplies the Offset range and the butt and miter end and join types to stored
            // stairs.
            CreateDefaultBindings();
            if (TreadColor is object && FeaturePalette.IsLegacyStair(TreadColor.Color))
                TreadColor.Color = FeaturePalette.Stair;

            // When the saved curve id points to a curve object in the active document, that object
            // is replaced by a CustomCurve bound to this stair, under Busy so handlers stay quiet.
            if (CustomCurveId != Guid.Empty)
            {
                CurveObject curveObject = RhinoDoc.ActiveDoc.Objects.FindId(CustomCurveId) as CurveObject;
                if (curveObject is object)
                {
                    CustomCurve customCurve = new CustomCurve(curveObject.CurveGeometry, this);
                    Runtime.Busy = true;
                    try
                    {
                        RhinoDoc.ActiveDoc.Objects.Replace(new ObjRef(curveObject), (RhinoObject)customCurve);
                        BindCustomCurve(customCurve);
                        this.CurveMatrices = new CurveMatrices(this);
                        ResetTextBox();
                    }
                    finally
                    {
                        Runtime.Busy = false;
                    }
                }
            }
            SubscribeEvents();
            MarkDirty();
        }

        /// <summary>
        /// Ensures a layer, puts the stair at the front of its collection and selects it when it is
        /// the only feature.
        /// </summary>
        internal override void OnAddingToDocument()
        {
            if (ParentLayer is null)
                ParentLayer = Runtime.ShapeData.GetActiveLayer(out _);
            base.OnAddingToDocument();
            if (this.CurveMatrices == null)
                this.CurveMatrices = new CurveMatrices(this);
            if (!ParentLayer.FeatureCollection.Contains(this))
                ParentLayer.FeatureCollection.Insert(0, this);
            InitiateEventsAndBoundaries();
            if (ParentLayer.FeatureCollection.Count == 1)
                Select(true);
            // The Boundary is replaced before SyncWidthToOffset, because RefreshBoundary does
            // nothing without one.
            this.Boundary?.Dispose();
            this.Boundary = new Boundary(this);
            MarkDirty();
            SyncWidthToOffset();
        }

        internal override void OnCopying(CustomCurve shapeCurve)
        {
            if (ParentLayer is null)
                ParentLayer = Runtime.ShapeData.GetActiveLayer(out _);
            base.OnCopying(shapeCurve);
            if (!ParentLayer.FeatureCollection.Contains(this))
                ParentLayer.FeatureCollection.Insert(0, this);
            MarkDirty();
        }

        /// <summary>
        /// When the new binding is not yet in the layer, it takes the old one's name and list
        /// position, the old stair's handlers are detached and the new binding becomes active. The
        /// property panel is rebound in either case.
        /// </summary>
        internal override void OnReplacing(CustomCurveBindableBase oldBinding, CustomCurveBindableBase newBinding)
        {
            if (ParentLayer is null)
                ParentLayer = Runtime.ShapeData.GetActiveLayer(out _);
            base.OnReplacing(oldBinding, newBinding);
            if (ParentLayer is null)
                return;
            if (!ParentLayer.FeatureCollection.Contains(newBinding))
            {
                newBinding.Name.Text = oldBinding.Name.Text;
                if (newBinding.CustomCurve is object)
                    newBinding.CustomCurve.TransformOperation = TransformOperation.Transforming;
                int index = ParentLayer.FeatureCollection.IndexOf(oldBinding);
                ParentLayer.FeatureCollection.Remove(oldBinding);
                if (oldBinding is Stair oldStair)
                    oldStair.UnhookStairEvents();
                // The old index is reused when it is still inside the list after removal; when the
                // old item was last, the new one is appended, which is the same position.
                if (index >= 0 && index < ParentLayer.FeatureCollection.Count && ParentLayer.FeatureCollection.Count != 0)
                    ParentLayer.FeatureCollection.Insert(index, newBinding);
                else
                    ParentLayer.FeatureCollection.Add(newBinding);
                Runtime.WelrolorEditMode.SetActiveBinding(newBinding);
            }
            Interface.RebindPropertyPanel(oldBinding as Stair, newBinding as Stair);
        }

        /// <summary>
        /// After replacement the handlers are re-hooked and the boundary brought in line with the
        /// width.
        /// </summary>
        internal override void OnReplaced()
        {
            base.OnReplaced();
            SubscribeEvents();
            MarkDirty();
            SyncWidthToOffset();
        }

        /// <summary>
        /// The curve check in EnsureBuilt notices the new centreline even without MarkDirty, so the
        /// stair rebuilds at once.
        /// </summary>
        public override void OnModifiedCurveChanged()
        {
            base.OnModifiedCurveChanged();
            EnsureBuilt();
        }

        /// <summary>
        /// Transforms only mark the stair dirty; the rebuild waits for the next EnsureBuilt.
        /// </summary>
        internal override void OnTransformed()
        {
            base.OnTransformed();
            MarkDirty();
        }

        internal override void OnTransform(Transform transform)
        {
            base.OnTransform(transform);
            MarkDirty();
        }

        /// <summary>
        /// After the build is dropped, TreadMesh returns null, so the conduit refresh leaves out
        /// this stair's treads.
        /// </summary>
        internal override void OnDeletingFromDocument()
        {
            base.OnDeletingFromDocument();
            if (ParentLayer is object)
                ParentLayer.FeatureCollection.Remove(this);
            UnhookStairEvents();
            _built = null;
            RefreshTreadConduit();
        }

        /// <summary>
        /// Starts from a new stair with default bindings and copies values into them, so the copy
        /// owns its own binding objects. Offsets and landings are copied into new objects.
        /// </summary>
        internal override CustomCurveBindableBase CreateDeepCopy()
        {
            Stair copy = new Stair(ParentLayer);
            // The constructor clears Busy, so the caller's state is saved after it and restored
            // once copying is done.
            bool wasBusy = Runtime.Busy;
            Runtime.Busy = true;
            try
            {
                copy.Name.Text = Name.Text;
                copy.Locked.Active = Locked.Active;
                copy.Visible.Active = Visible.Active;
                copy._textboxEnabled = false;
                copy.Offset = new VariableOffset(Offset);
                copy.Offset.Offset.Unit = UI.Unit.Meters;
                Set(copy.Riser, Riser.CurrentValue);
                Set(copy.Run, Run.CurrentValue);
                Set(copy.Width, Width.CurrentValue);
                Set(copy.LandingLength, LandingLength.CurrentValue);
                Set(copy.MaxRisersPerFlight, MaxRisersPerFlight.CurrentValue);
                Set(copy.Thickness, Thickness.CurrentValue);
                Set(copy.RiseOverride, RiseOverride.CurrentValue);
                copy.AutoLandings.Active = AutoLandings.Active;
                copy.CornerLandings.Active = CornerLandings.Active;
                copy.TreadColor.Color = TreadColor.Color;
                copy.FitMode = FitMode;
                copy.CodeKey = CodeKey;
                copy.CuttingOffset = new VariableOffset(CuttingOffset);
                copy.FillingOffset = new VariableOffset(FillingOffset);
                copy.SlopeOverrideEnabled.Active = SlopeOverrideEnabled.Active;
                copy.Profile = Profile;
                copy.Landings = new List<StairLanding>();
                for (int i = 0; i < Landings.Count; i++)
                {
                    if (Landings[i] != null)
                        copy.Landings.Add(Landings[i].Clone());
                }
                copy.EndType = EndType;
                copy.JoinType = JoinType;
                copy.BoundaryEnabled = BoundaryEnabled;
                if (this.CurveMatrices != null)
                    copy.CurveMatrices = new CurveMatrices(this.CurveMatrices);
            }
            finally
            {
                Runtime.Busy = wasBusy;
            }
            // Handlers are hooked once all values are in place, so copying triggers no rebuild on
            // the copy.
            copy.ResubscribeStairEvents();
            copy.MarkDirty();
            return copy;
        }

        /// <summary>
        /// Writes values into the existing bindings, keeping their subscriptions. A source without
        /// CornerLandings leaves that toggle as it is.
        /// </summary>
        internal override void ReadFromDeepCopy(CustomCurveBindableBase deepCopy)
        {
            Stair source = deepCopy as Stair;
            if (source is null)
                return;
            bool wasBusy = Runtime.Busy;
            Runtime.Busy = true;
            try
            {
                Name.Text = source.Name.Text;
                Locked.Active = source.Locked.Active;
                Visible.Active = source.Visible.Active;
                Offset.ReadDeepCopy(source.Offset);
                Offset.Offset.Unit = UI.Unit.Meters;
                Set(Riser, source.Riser.CurrentValue);
                Set(Run, source.Run.CurrentValue);
                Set(Width, source.Width.CurrentValue);
                Set(LandingLength, source.LandingLength.CurrentValue);
                Set(MaxRisersPerFlight, source.MaxRisersPerFlight.CurrentValue);
                Set(Thickness, source.Thickness.CurrentValue);
                Set(RiseOverride, source.RiseOverride.CurrentValue);
                AutoLandings.Active = source.AutoLandings.Active;
                if (source.CornerLandings is object)
                    CornerLandings.Active = source.CornerLandings.Active;
                TreadColor.Color = source.TreadColor.Color;
                FitMode = source.FitMode;
                CodeKey = source.CodeKey;
                CuttingOffset.ReadDeepCopy(source.CuttingOffset);
                FillingOffset.ReadDeepCopy(source.FillingOffset);
                SlopeOverrideEnabled.Active = source.SlopeOverrideEnabled.Active;
                Profile = source.Profile;
                Landings = new List<StairLanding>();
                for (int i = 0; i < source.Landings.Count; i++)
                {
                    if (source.Landings[i] != null)
                        Landings.Add(source.Landings[i].Clone());
                }
                EndType = source.EndType;
                JoinType = source.JoinType;
                BoundaryEnabled = source.BoundaryEnabled;
                if (source.CurveMatrices != null)
                    this.CurveMatrices = new CurveMatrices(source.CurveMatrices);
            }
            finally
            {
                Runtime.Busy = wasBusy;
            }
            // After copying, handlers are re-hooked and the stair rebuilt lazily, and the boundary
            // is refreshed with offsetChanged set.
            SubscribeEvents();
            ResetTextBox();
            MarkDirty();
            RefreshBoundary(true, false);
            Interface.RefreshPropertyPanelFor(this);
        }

        /// <summary>
        /// Returns null for a null or invalid curve. Metre arguments of zero or less keep the
        /// defaults, and a null smartLandings leaves both landing toggles unchanged.
        /// </summary>
        public static Stair CreateFeatureFromCurve(Curve curveGeometry, double riserMetres, double runMetres, double widthMetres, bool? smartLandings = null)
        {
            if (curveGeometry is null || !curveGeometry.IsValid)
                return null;

            Stair stair = new Stair(Runtime.ShapeData.GetActiveLayer(out _));
            UI.StringBinding name = new UI.StringBinding();
            // Names the stair "Stair n", with n the next unique index across all features.
            int index = ShapeUIHelpers.GetNextUniqueIndex(Runtime.ShapeData.GetAllFeatureBases().ToArray());
            name.Text = "Stair " + index;
            stair.Name = name;

            bool wasBusy = Runtime.Busy;
            Runtime.Busy = true;
            try
            {
                if (riserMetres > 0.0)
                    Set(stair.Riser, riserMetres);
                if (runMetres > 0.0)
                    Set(stair.Run, runMetres);
                if (widthMetres > 0.0)
                    Set(stair.Width, widthMetres);
                if (smartLandings.HasValue)
                {
                    stair.AutoLandings.Active = smartLandings.Value;
                    stair.CornerLandings.Active = smartLandings.Value;
                }
            }
            finally
            {
                Runtime.Busy = wasBusy;
            }
            // Copies the chosen width into Offset before the curve is bound.
            stair.SyncWidthToOffset();

            CustomCurve customCurve = new CustomCurve(curveGeometry, stair);
            stair.BindCustomCurve(customCurve);
            // The curve is added to the document inside an undoable action, and the stair is
            // returned straight away.
            customCurve.CreateUndoableAction(undo =>
            {
                RhinoDoc.ActiveDoc.Objects.AddRhinoObject(customCurve, null);
                RhinoDoc.ActiveDoc.Views.Redraw();
            }, TransformOperation.ReplacingCurveObjectWithCustomCurve);
            return stair;
        }

        /// <summary>
        /// Creates a stair that is not added to the document. A failing layer lookup leaves the
        /// layer null.
        /// </summary>
        internal static Stair CreatePreview(double riserMetres, double runMetres, double widthMetres, bool smartLandings)
        {
            TerrainLayer layer = null;
            try
            {
                if (Runtime.ShapeData != null)
                    layer = Runtime.ShapeData.GetActiveLayer(out _);
            }
            catch
            {
                layer = null;
            }
            bool wasBusy = Runtime.Busy;
            Stair preview = new Stair(layer);
            // Restores Busy, which the constructor cleared.
            Runtime.Busy = wasBusy;
            preview._textboxEnabled = false;
            preview.SetPreviewParameters(riserMetres, runMetres, widthMetres, smartLandings);
            return preview;
        }

        /// <summary>
        /// smartLandings sets both the auto and the corner landing toggles.
        /// </summary>
        internal void SetPreviewParameters(double riserMetres, double runMetres, double widthMetres, bool smartLandings)
        {
            bool wasBusy = Runtime.Busy;
            Runtime.Busy = true;
            try
            {
                if (riserMetres > 0.0)
                    Set(Riser, riserMetres);
                if (runMetres > 0.0)
                    Set(Run, runMetres);
                if (widthMetres > 0.0)
                    Set(Width, widthMetres);
                AutoLandings.Active = smartLandings;
                CornerLandings.Active = smartLandings;
            }
            finally
            {
                Runtime.Busy = wasBusy;
            }
        }

        /// <summary>
        /// Builds against the given centreline without touching the cache. Fewer than two points,
        /// or an exception, gives null.
        /// </summary>
        internal StairBuildResult BuildPreview(Polyline centreline)
        {
            if (centreline is null || centreline.Count < 2)
                return null;
            PreviewCentreline = centreline;
            try
            {
                return StairBuilder.Build(this);
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                PreviewCentreline = null;
            }
        }

        /// <summary>
        /// Detaches handlers from a preview stair; failures are ignored so releasing a partly
        /// set-up preview does not throw.
        /// </summary>
        internal void ReleasePreview()
        {
            try
            {
                UnhookStairEvents();
            }
            catch
            {
            }
            try
            {
                if (this.RiblineGroup != null)
                    this.RiblineGroup.UnsubscribeEvents();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Bakes every visible stair. A failure on one is logged and the rest continue, and all
        /// baked objects are selected together. No undo record is opened here, unlike BakeStair.
        /// </summary>
        public static void BakeAll()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc is null || Runtime.ShapeData == null)
                return;

            List<Stair> stairs;
            try
            {
                stairs = Runtime.ShapeData.GetAllFeatureBases().OfType<Stair>().Where(s => s is object && s.Visible.Active).ToList();
            }
            catch
            {
                return;
            }
            if (stairs.Count == 0)
                return;

            List<Guid> baked = new List<Guid>();
            for (int i = 0; i < stairs.Count; i++)
            {
                try
                {
                    stairs[i].BakeInto(doc, baked);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Welrolor stair: bake failed - " + ex.Message);
                }
            }
            if (baked.Count > 0)
                doc.Objects.Select(baked);
            RhinoApp.WriteLine("Welrolor: baked " + baked.Count + " stair object(s) from " + stairs.Count + " stair(s).");
        }

        public static void Bake(Stair stair)
        {
            if (stair is object)
                stair.BakeStair();
        }

        /// <summary>
        /// Wraps the bake in an undo record, which is ended in finally even when baking throws.
        /// </summary>
        public void BakeStair()
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc is null)
            {
                RhinoApp.WriteLine("Welrolor stair: nothing to bake.");
                return;
            }
            List<Guid> baked = new List<Guid>();
            Runtime.UndoRecord = doc.BeginUndoRecord("Bake Welrolor Stair");
            try
            {
                BakeInto(doc, baked);
            }
            finally
            {
                UndoRedoHelpers.EndUndoRedoRecord();
            }
            if (baked.Count > 0)
                doc.Objects.Select(baked);
            doc.Views.Redraw();
            RhinoApp.WriteLine("Welrolor stair: baked " + baked.Count + " object(s).");
        }

        /// <summary>
        /// Appends new object ids to the list. firstNew marks where this stair's ids start, so only
        /// they are grouped.
        /// </summary>
        internal void BakeInto(RhinoDoc doc, List<Guid> guids)
        {
            if (doc is null || guids == null)
                return;
            EnsureBuilt();
            if (_built == null)
                return;

            double tolerance = doc.ModelAbsoluteTolerance;
            bool asMesh = Runtime.Presets.BakeType == BakeType.Mesh;
            int firstNew = guids.Count;

            // Mesh bake adds one combined tread mesh; otherwise each tread becomes a Brep.
            if (asMesh)
            {
                if (_built.TreadMesh is object && _built.TreadMesh.Faces.Count > 0)
                    guids.Add(doc.Objects.AddMesh(_built.TreadMesh));
            }
            else
            {
                for (int i = 0; i < _built.TreadMeshes.Count; i++)
                {
                    Mesh tread = _built.TreadMeshes[i];
                    if (tread is null || tread.Faces.Count == 0)
                        continue;
                    Brep brep = null;
                    try
                    {
                        // Coplanar faces are merged at the model tolerance. A Brep that fails or
                        // is invalid falls back to adding the tread mesh.
                        brep = Brep.CreateFromMesh(tread, true);
                        if (brep is object && brep.IsValid)
                            brep.MergeCoplanarFaces(tolerance);
                    }
                    catch
                    {
                        brep = null;
                    }
                    if (brep is object && brep.IsValid)
                        guids.Add(doc.Objects.AddBrep(brep));
                    else
                        guids.Add(doc.Objects.AddMesh(tread));
                }
            }

            if (Runtime.Presets.BakeWithCurves.Active)
            {
                for (int i = 0; i < _built.TreadOutlines.Count; i++)
                {
                    Polyline outline = _built.TreadOutlines[i];
                    if (outline is object && outline.Count > 1)
                        guids.Add(doc.Objects.AddPolyline(outline));
                }
            }

            // No group is made when nothing was added, or when the group cannot be created.
            if (guids.Count <= firstNew)
                return;
            int group = doc.Groups.Add(Name is object && Name.Text != null ? Name.Text : "Stair");
            if (group < 0)
                return;
            for (int i = firstNew; i < guids.Count; i++)
                doc.Groups.AddToGroup(group, guids[i]);
        }

        /// <summary>
        /// Removes drape faces whose plan centroid lies inside the boundary polyline of a visible
        /// stair in the layer; outlines with fewer than four points are skipped. Returns the input
        /// when nothing falls inside, otherwise a trimmed copy, or null when every face was
        /// removed.
        /// </summary>
        public static Mesh PunchFootprints(TerrainLayer layer, Mesh drape)
        {
            if (drape is null || drape.Faces.Count == 0)
                return drape;
            if (layer is null || layer.FeatureCollection == null)
                return drape;

            List<Polyline> outlines = null;
            foreach (object feature in layer.FeatureCollection)
            {
                Stair stair = feature as Stair;
                if (stair is null || stair.Visible is null || !stair.Visible.Active || stair.Boundary == null)
                    continue;
                Polyline outline = stair.Boundary.BoundaryPolyline;
                if (outline is object && outline.Count >= 4)
                {
                    if (outlines == null)
                        outlines = new List<Polyline>();
                    outlines.Add(outline);
                }
            }
            if (outlines == null)
                return drape;

            Rhino.Geometry.BoundingBox[] boxes = new Rhino.Geometry.BoundingBox[outlines.Count];
            for (int i = 0; i < outlines.Count; i++)
                boxes[i] = outlines[i].BoundingBox;

            List<int> inside = null;
            for (int i = 0; i < drape.Faces.Count; i++)
            {
                FaceCentre(drape, drape.Faces[i], out double x, out double y);
                for (int j = 0; j < outlines.Count; j++)
                {
                    // A bounding-box test in plan rules out most outlines before the polygon test.
                    if (x < boxes[j].Min.X || x > boxes[j].Max.X || y < boxes[j].Min.Y || y > boxes[j].Max.Y)
                        continue;
                    if (ContainsInPlan(outlines[j], x, y))
                    {
                        if (inside == null)
                            inside = new List<int>();
                        inside.Add(i);
                        // One hit is enough; the face is recorded once.
                        break;
                    }
                }
            }
            if (inside == null)
                return drape;

            Mesh punched = drape.DuplicateMesh();
            punched.Faces.DeleteFaces(inside);
            punched.Vertices.CullUnused();
            punched.Compact();
            if (punched.Faces.Count == 0)
                return null;
            // Normals are recomputed when culling leaves their count out of step with the
            // vertices.
            if (punched.Normals.Count != punched.Vertices.Count)
                punched.Normals.ComputeNormals();
            return punched;
        }

        /// <summary>
        /// Trims each drape that overlaps the combined plan extent of all stair outlines, using the
        /// outline curves. Drapes outside that extent, failed trims and null results are kept
        /// whole; null or invalid drapes are dropped. The list is replaced in place.
        /// </summary>
        public static void PunchFootprints(TerrainLayer layer, List<Brep> drapes)
        {
            if (drapes == null || drapes.Count == 0)
                return;
            if (layer is null || layer.FeatureCollection == null)
                return;

            List<Curve> cutters = null;
            Rhino.Geometry.BoundingBox extent = Rhino.Geometry.BoundingBox.Unset;
            bool haveExtent = false;
            foreach (object feature in layer.FeatureCollection)
            {
                Stair stair = feature as Stair;
                if (stair is null || stair.Visible is null || !stair.Visible.Active || stair.Boundary == null)
                    continue;
                Polyline outline = stair.Boundary.BoundaryPolyline;
                if (outline is object && outline.Count >= 4)
                {
                    if (cutters == null)
                        cutters = new List<Curve>();
                    cutters.Add(outline.ToPolylineCurve());
                    Rhino.Geometry.BoundingBox box = outline.BoundingBox;
                    if (!haveExtent)
                    {
                        extent = box;
                        haveExtent = true;
                    }
                    else
                    {
                        extent.Union(box);
                    }
                }
            }
            if (cutters == null)
                return;

            List<Brep> result = new List<Brep>(drapes.Count);
            for (int i = 0; i < drapes.Count; i++)
            {
                Brep drape = drapes[i];
                if (drape is null || !drape.IsValid)
                    continue;
                Rhino.Geometry.BoundingBox box = drape.GetBoundingBox(false);
                // Plan overlap test against the combined extent of every outline, not each
                // outline's own box.
                bool overlaps = box.IsValid && box.Max.X >= extent.Min.X && box.Min.X <= extent.Max.X && box.Max.Y >= extent.Min.Y && box.Min.Y <= extent.Max.Y;
                if (!overlaps)
                {
                    result.Add(drape);
                    continue;
                }

                IEnumerable<Brep> trimmed;
                try
                {
                    trimmed = Geometry.TrimSurfaceByCurves(drape, cutters, false);
                }
                catch
                {
                    result.Add(drape);
                    continue;
                }
                if (trimmed == null)
                {
                    result.Add(drape);
                }
                else
                {
                    foreach (Brep piece in trimmed)
                    {
                        if (piece is object && piece.IsValid)
                            result.Add(piece);
                    }
                }
            }
            drapes.Clear();
            drapes.AddRange(result);
        }

        /// <summary>
        /// Plan average of the face's three or four vertices. Example: triangle (0,0), (3,0), (0,3)
        /// gives (1, 1).
        /// </summary>
        private static void FaceCentre(Mesh mesh, MeshFace face, out double x, out double y)
        {
            Point3f a = mesh.Vertices[face.A];
            Point3f b = mesh.Vertices[face.B];
            Point3f c = mesh.Vertices[face.C];
            if (face.IsQuad)
            {
                Point3f d = mesh.Vertices[face.D];
                x = (a.X + b.X + c.X + d.X) * 0.25;
                y = (a.Y + b.Y + c.Y + d.Y) * 0.25;
                return;
            }
            x = (a.X + b.X + c.X) / 3.0;
            y = (a.Y + b.Y + c.Y) / 3.0;
        }

        /// <summary>
        /// Even-odd ray cast towards +X. The division cannot be by zero, because the straddle test
        /// puts yi and yj on opposite sides of y. A closed polyline's repeated end point forms a
        /// zero-length edge that never straddles.
        /// </summary>
        private static bool ContainsInPlan(Polyline outline, double x, double y)
        {
            bool inside = false;
            int count = outline.Count;
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                double yi = outline[i].Y;
                double yj = outline[j].Y;
                if (yi > y != yj > y)
                {
                    double xi = outline[i].X;
                    double xj = outline[j].X;
                    // Counts edges crossed to the right of x. Example: the unit square and point
                    // (0.5, 0.5) crosses one edge, so the point is inside.
                    if (x < xi + (y - yi) / (yj - yi) * (xj - xi))
                        inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Rebuilds the conduit entries from every visible stair's cached tread mesh; TreadMesh
        /// does not build. The conduit is switched on when there are entries; an empty list clears
        /// the entries but leaves Enabled as it was.
        /// </summary>
        public static void RefreshTreadConduit()
        {
            List<StairTreadConduit.Entry> entries = new List<StairTreadConduit.Entry>();
            if (Runtime.ShapeData != null)
            {
                foreach (Stair stair in Runtime.ShapeData.GetAllFeatureBases().OfType<Stair>())
                {
                    if (stair is null || !stair.Visible.Active)
                        continue;
                    Mesh mesh = stair.TreadMesh;
                    if (mesh is object && mesh.Faces.Count != 0)
                        entries.Add(new StairTreadConduit.Entry(mesh, Rhino.UI.EtoExtensions.ToSystemDrawing(stair.TreadColor.Color)));
                }
            }
            TreadConduit.SetEntries(entries);
            if (entries.Count > 0 && !TreadConduit.Enabled)
                TreadConduit.Enabled = true;
        }
    }
}
