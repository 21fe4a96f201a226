using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using UI;
using BindableBase = UI.BindableBase;

namespace Welrolor
{
    /// <summary>
    /// One array of authored breps along a sweep curve. The breps are stored together with a
    /// base point and a base X axis that define the local frame; the rendered copies are
    /// rebuilt from the current binding values.
    /// </summary>
    public class SizableArray : ObjectBase
    {
        #region Properties

        [JsonIgnore]
        public SizablePreset ParentSizablePreset;

        private bool _redrawing;

        #region Time-varying UI bindings

        public NumericalBinding Spacing { get; set; }
        public NumericalBinding Height { get; set; }
        public NumericalBinding Size { get; set; }

        public NumericalBinding OffsetX { get; set; }
        public NumericalBinding OffsetY { get; set; }
        public NumericalBinding OffsetZ { get; set; }

        public BooleanBinding TrimEnd { get; set; }

        /// <summary>Skip mask is active when at least one object is spawned and one is skipped (including an all-skipped repeating block).</summary>
        [JsonIgnore]
        public bool HasSkipPattern
        {
            get
            {
                // A mask counts only when it mixes true and false. An all-true or all-false list
                // behaves like no mask and spawns every slot.
                if (SkipPattern != null && SkipPattern.Count > 0)
                    if (SkipPattern.Any(p => p == false) && SkipPattern.Any(p => p))
                        return true;

                return false;
            }
        }

        /// <summary>Space-separated instance mask for the slider row (e.g. "T T F T F"), or None when all instances exist.</summary>
        [JsonIgnore]
        public string SkipPatternText
        {
            get
            {
                if (SkipPattern == null || SkipPattern.Count == 0)
                    return "None";

                return string.Join(" ", SkipPattern.Select(p => p ? "T" : "F"));
            }
        }

        public void SetSkipPattern(IEnumerable<bool> pattern)
        {
            // A null pattern clears the mask. The list is copied so later changes to the caller's
            // sequence do not alter it.
            SkipPattern = pattern == null ? new List<bool>() : new List<bool>(pattern);
            CreateRenderedBreps();
            InvokePropertyChange(nameof(SkipPattern));
        }

        /// <summary>
        /// World-space pick location remembered from creation/editing; the origin of the local frame.
        /// </summary>
        [JsonProperty]
        public Point3d BasePoint { get; set; }

        /// <summary>
        /// Replaces the authored source geometry, keeping every time-varying binding. Size/Height
        /// are re-measured from the new plane bounds; offsets, spacing, skip pattern and trim are
        /// preserved.
        /// </summary>
        public void RefreshSourceGeometry(List<Brep> breps)
        {
            if (breps == null || breps.Count == 0) return;

            ArrayBreps = Consolidate(breps);

            // Re-measure Size/Height from the new plane bounds while preserving max ≥ min.
            Plane plane = BaseOrientationPlane(BasePoint);
            BoundingBox pb = PlaneBoundingBox(ArrayBreps, plane);
            // Source geometry with no measurable plane bounds keeps its previous Size and Height.
            if (pb.IsValid)
            {
                var w = Math.Abs(pb.Max.X - pb.Min.X);
                var h = Math.Abs(pb.Max.Z - pb.Min.Z);

                Units.ConvertUnit(w, Runtime.DocumentUnit.Unit, UI.Unit.Millimeter, out double wMm);
                Units.ConvertUnit(h, Runtime.DocumentUnit.Unit, UI.Unit.Millimeter, out double hMm);

                ApplyMeasured(Size, wMm);
                ApplyMeasured(Height, hMm);
            }

            CreateRenderedBreps();
            InvokePropertyChange(nameof(SizableArray));
        }

        static void ApplyMeasured(NumericalBinding b, double value)
        {
            // Zero or negative measurements, such as flat geometry, leave the binding unchanged.
            if (b == null || value <= 0) return;

            // The max only grows, to value / 0.75, so a new measurement sits at 75% of the slider
            // range. Example: 30 mm gives a max of 40. An existing larger max is kept.
            if (b.MaxValue < value)
                b.MaxValue = value / 0.75;

            // The min drops to 0 only when it would exceed the new value; the aim is to keep min ≤
            // value ≤ max.
            if (b.MinValue > value)
                b.MinValue = 0;

            b.CurrentValue = value;
        }

        #endregion

        public List<Brep> RenderedBrepsInViewportControl { get; set; } = new List<Brep>();

        #region Bindable Properties

        public BooleanBinding Visible { get; set; } = new BooleanBinding() { Active = true };

        /// <summary>
        /// Per-instance mask along the sweep curve, repeating like the DivideByLength count list.
        /// True = spawn that slot; false = leave a gap (skip). Empty list or all-false spawns
        /// everything.
        /// </summary>
        [JsonProperty]
        public List<bool> SkipPattern { get; set; } = new List<bool>();

        /// <summary>
        /// Phase along the sweep curve in millimeters. NaN derives the phase from the base point's
        /// closest position on the curve.
        /// </summary>
        [JsonProperty]
        public double PhaseOffset { get; set; } = double.NaN;

        /// <summary>
        /// When true (default) the phase is wrapped by the spacing so spawning covers the whole
        /// curve regardless of where the pick landed.
        /// </summary>
        [JsonProperty]
        public bool FullCoverage { get; set; } = true;

        #endregion

        #region Properties to persist

        #region Cutter

        /// <summary>
        /// Authored source geometry, consolidated once when stored.
        /// </summary>
        public List<Brep> ArrayBreps { get; set; } = new List<Brep>();

        #endregion

        /// <summary>
        /// Local X axis of the base frame; only its XY components are used.
        /// </summary>
        [JsonProperty]
        public Vector3d BaseXAxis { get; set; } = Vector3d.XAxis;

        [JsonIgnore]
        public List<System.Guid> SourceObjectIds { get; set; } = new List<System.Guid>();

        #endregion

        #endregion

        #region Constructors

        public SizableArray()
        {
        }

        public SizableArray(SizableArray parent)
        {
            Name = parent.Name;

            // Rendered and source breps are duplicated, giving the copy its own geometry instead
            // of sharing with the parent.
            RenderedBrepsInViewportControl = parent.RenderedBrepsInViewportControl
                .Select(brep => (Brep)brep.Duplicate()).ToList();

            Visible = new BooleanBinding(parent.Visible);
            Spacing = new NumericalBinding(parent.Spacing);
            Height = new NumericalBinding(parent.Height);
            Size = new NumericalBinding(parent.Size);
            OffsetX = new NumericalBinding(parent.OffsetX);
            OffsetY = new NumericalBinding(parent.OffsetY);
            OffsetZ = new NumericalBinding(parent.OffsetZ);
            TrimEnd = new BooleanBinding(parent.TrimEnd);
            SkipPattern = parent.SkipPattern == null ? new List<bool>() : new List<bool>(parent.SkipPattern);

            ArrayBreps = parent.ArrayBreps.Select(brep => (Brep)brep.Duplicate()).ToList();
            BasePoint = new Point3d(parent.BasePoint);
            BaseXAxis = new Vector3d(parent.BaseXAxis);
            PhaseOffset = parent.PhaseOffset;
            FullCoverage = parent.FullCoverage;

            // The copy subscribes its own bindings; the parent's handlers are not carried over
            // with the new binding objects.
            InitiateEventsAndBoundaries();
        }

        public SizableArray(List<Brep> breps, Point3d basePoint)
        {
            UpdateArrayBreps(breps, basePoint);
        }

        public SizableArray(List<Brep> breps, Point3d basePoint, Vector3d baseXAxis)
        {
            UpdateArrayBreps(breps, basePoint, baseXAxis);
        }

        #endregion

        public override void Deserialize()
        {
        }

        #region Update Functions

        /// <summary>
        /// Stores the authored breps with their base point and axis, and resets Size/Height to the
        /// measured plane bounds. Missing bindings get their defaults.
        /// </summary>
        public void UpdateArrayBreps(List<Brep> breps, Point3d basePoint)
        {
            UpdateArrayBreps(breps, basePoint, BaseXAxis);
        }

        public void UpdateArrayBreps(List<Brep> breps, Point3d basePoint, Vector3d baseXAxis)
        {
            ArrayBreps = Consolidate(breps);
            BasePoint = basePoint;
            // A zero or invalid axis falls back to world X so the orientation plane stays defined.
            BaseXAxis = baseXAxis.IsValid && !baseXAxis.IsTiny() ? baseXAxis : Vector3d.XAxis;

            Plane plane = BaseOrientationPlane(basePoint);
            // The raw breps are measured here, not the consolidated set. An empty set yields an
            // invalid box whose extents feed straight into the defaults below.
            BoundingBox planeBounds = PlaneBoundingBox(breps, plane);

            Units.ConvertUnit(Math.Abs(planeBounds.Max.X - planeBounds.Min.X), Runtime.DocumentUnit.Unit, UI.Unit.Millimeter, out double boundsWidth);
            Units.ConvertUnit(Math.Abs(planeBounds.Max.Z - planeBounds.Min.Z), Runtime.DocumentUnit.Unit, UI.Unit.Millimeter, out double boundsHeight);

            // Size and Height are always rebuilt from the new bounds, with max at twice the
            // measured extent. The other bindings are created only when missing, so their values
            // survive geometry updates.
            Height = new NumericalBinding()
            {
                Name = ShapeStrings.Height,
                MinValue = 0,
                MinAllowedValue = 0,
                MaxValue = boundsHeight * 2,
                Unit = UI.Unit.Millimeter,
                CurrentValue = boundsHeight,
            };
            Size = new NumericalBinding()
            {
                Name = ShapeStrings.Size,
                MinValue = 0,
                MinAllowedValue = 0,
                MaxValue = boundsWidth * 2,
                Unit = UI.Unit.Millimeter,
                CurrentValue = boundsWidth,
            };
            Spacing ??= new NumericalBinding()
            {
                Name = ShapeStrings.Spacing,
                MinValue = 0,
                MinAllowedValue = 0,
                MaxValue = 1,
                Unit = UI.Unit.Millimeter,
                CurrentValue = 0.1,
            };
            OffsetX ??= new NumericalBinding()
            {
                Name = ShapeStrings.OffsetX,
                MinValue = -boundsWidth * 5,
                MaxValue = boundsWidth * 5,
                Unit = UI.Unit.Millimeter,
                CurrentValue = 0,
            };
            OffsetY ??= new NumericalBinding()
            {
                Name = ShapeStrings.OffsetY,
                MinValue = -boundsHeight * 5,
                MaxValue = boundsHeight * 5,
                Unit = UI.Unit.Millimeter,
                CurrentValue = 0,
            };
            OffsetZ ??= new NumericalBinding()
            {
                Name = ShapeStrings.OffsetZ,
                MinValue = -boundsHeight * 5,
                MaxValue = boundsHeight * 5,
                Unit = UI.Unit.Millimeter,
                CurrentValue = 0,
            };
            TrimEnd ??= new BooleanBinding()
            {
                Active = false
            };

            InitiateEventsAndBoundaries();
            CreateRenderedBreps();
        }

        #endregion

        /// <summary>
        /// First-pick defaults along the drawn sweep curve, in the panel's millimeter UI space.
        /// Spacing defaults to exactly one-twentieth of the curve length with a slack max.
        /// </summary>
        public void ApplyCurveDefaults(Curve guide)
        {
            if (guide == null || Spacing == null) return;

            double length = guide.GetLength();
            // Degenerate curves keep the existing spacing.
            if (length <= RhinoMath.ZeroTolerance) return;

            Units.ConvertUnit(length / 20.0, Runtime.DocumentUnit.Unit, UI.Unit.Millimeter, out double spacingUi);
            if (spacingUi <= 0) return;

            Spacing.MinValue = 0;
            Spacing.MinAllowedValue = 0;
            // Current spacing is one-twentieth of the length, with max set so the default sits at
            // 75% of the slider. Example: a 200 mm curve gives spacing 10 and max about 13.33.
            Spacing.MaxValue = spacingUi / 0.75;
            Spacing.CurrentValue = spacingUi;
        }

        public override void InitiateEventsAndBoundaries()
        {
            if (SkipPattern == null) SkipPattern = new List<bool>();

            // Events
            if (Spacing != null)
            {
                // Unsubscribing before subscribing keeps the handler attached exactly once,
                // however many times this runs (copy constructor, updates, deserialization).
                Spacing.PropertyChanged -= Array_PropertyChanged;
                Spacing.PropertyChanged += Array_PropertyChanged;
            }
            if (Height != null)
            {
                Height.PropertyChanged -= Array_PropertyChanged;
                Height.PropertyChanged += Array_PropertyChanged;
            }
            if (Size != null)
            {
                Size.PropertyChanged -= Array_PropertyChanged;
                Size.PropertyChanged += Array_PropertyChanged;
            }
            if (OffsetX != null)
            {
                OffsetX.PropertyChanged -= Array_PropertyChanged;
                OffsetX.PropertyChanged += Array_PropertyChanged;
            }
            if (OffsetY != null)
            {
                OffsetY.PropertyChanged -= Array_PropertyChanged;
                OffsetY.PropertyChanged += Array_PropertyChanged;
            }
            if (OffsetZ != null)
            {
                OffsetZ.PropertyChanged -= Array_PropertyChanged;
                OffsetZ.PropertyChanged += Array_PropertyChanged;
            }
            if (TrimEnd != null)
            {
                TrimEnd.PropertyChanged -= Array_PropertyChanged;
                TrimEnd.PropertyChanged += Array_PropertyChanged;
            }

            Selected.PropertyChanged -= Selected_PropertyChanged;
            Selected.PropertyChanged += Selected_PropertyChanged;

            // Visible feeds both handlers: one rebuilds the geometry and one refreshes the builder
            // display.
            Visible.PropertyChanged -= Array_PropertyChanged;
            Visible.PropertyChanged += Array_PropertyChanged;
            Visible.PropertyChanged -= Visible_PropertyChanged;
            Visible.PropertyChanged += Visible_PropertyChanged;
        }

        private void Visible_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Welrolor_SizableBuilder.Instance.UpdateDisplay(false);
        }

        #region Property Changed Sub-methods
        /// <summary>
        /// Property Changed event handler for the Selected BooleanBinding
        /// </summary>
        private void Selected_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Redraw is deferred to the next idle tick. The flag ensures only one idle handler is
            // queued while several selection changes arrive together.
            if (!_redrawing)
            {
                RhinoApp.Idle += DelayToRedraw;
                _redrawing = true;
            }

            if (Selected.Active)
            {
                if (Welrolor_SizableBuilder.Instance.ActiveSizablePreset == null)
                    return;

                DeactivateBindings(Welrolor_SizableBuilder.Instance.ActiveSizablePreset.Sweeps);
                DeactivateBindings(Welrolor_SizableBuilder.Instance.ActiveSizablePreset.Arrays);
                Welrolor_SizableBuilder.Instance.UpdatePropertyLayout();

                // Deselect when neither an array nor a sweep remains selected
                if (Welrolor_SizableBuilder.Instance.ActiveSizablePreset.Arrays.Cast<ObjectBase>().Where(x => x.Selected.Active).Count() == 0)
                {
                    if (Welrolor_SizableBuilder.Instance.ActiveSizablePreset.Sweeps.Cast<ObjectBase>().Where(x => x.Selected.Active).Count() == 0)
                    {
                        Select(false);
                    }
                }

                CreateRenderedBreps();
                InvokePropertyChange(nameof(Selected));
            }
        }

        private void DelayToRedraw(object sender, EventArgs e)
        {
            // Detaching first makes the idle redraw fire once per queued request.
            Rhino.RhinoApp.Idle -= DelayToRedraw;
            _redrawing = false;

            Welrolor_SizableBuilder.Instance?.UpdatePreview();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Array PropertyChanged event handler, e.g. when the Spacing or Height value has changed.
        /// </summary>
        private void Array_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentValue" || e.PropertyName == "Active")
            {
                CreateRenderedBreps();

                // Only numerical bindings forward a named change; boolean toggles rebuild geometry
                // silently.
                if (sender is not NumericalBinding nb)
                    return;

                InvokePropertyChange(nb.Name);
            }
        }
        #endregion

        public void CreateRenderedBreps()
        {
            if (ParentSizablePreset == null) return;
            if (RhinoDoc.ActiveDoc == null) return;

            // The viewport preview lays a straight diagonal guide of the sweep length in the XY
            // plane, converted from millimetres to document units, instead of the real sweep
            // curve.
            Units.ConvertUnit(ParentSizablePreset.SweepCurveLengthInViewportControl, UI.Unit.Millimeter, Runtime.DocumentUnit.Unit, out double length);

            var guideDir = new Point3d(length / Math.Sqrt(2.0), length / Math.Sqrt(2.0), 0) - Point3d.Origin;
            var guideCurve = new LineCurve(new Line(Point3d.Origin, guideDir));

            RenderedBrepsInViewportControl = ExecuteArray(guideCurve);
        }


        /// <summary>
        /// Create a new array of the authored breps along the guide curve, in model units.
        /// </summary>
        /// <param name="curve">
        /// The guide / sweep curve. Spawn planes use the curve tangent projected to XY.
        /// </param>
        public List<Brep> ExecuteArray(Curve curve)
        {
            return ExecuteArray(curve, 0);
        }

        /// <param name="maxTotalInstances">
        /// When &gt; 0, the spawn plan is coarsened so unique breps × spawns stays below this cap.
        /// The stored data is untouched; only the returned plan thins. 0 = exact.
        /// </param>
        public List<Brep> ExecuteArray(Curve curve, int maxTotalInstances)
        {
            var directive = new List<Brep>();

            if (curve == null)
            {
                return directive;
            }

            // Times-varying evaluations / planning
            Units.ConvertUnit(Spacing.CurrentValue, UI.Unit.Millimeter, Runtime.DocumentUnit.Unit, out double spacingDocumentUnit);
            Units.ConvertUnit(Height.CurrentValue, UI.Unit.Millimeter, Runtime.DocumentUnit.Unit, out double height);
            Units.ConvertUnit(Size.CurrentValue, UI.Unit.Millimeter, Runtime.DocumentUnit.Unit, out double size);
            Units.ConvertUnit(OffsetX.CurrentValue, UI.Unit.Millimeter, Runtime.DocumentUnit.Unit, out double offsetX);
            Units.ConvertUnit(OffsetY.CurrentValue, UI.Unit.Millimeter, Runtime.DocumentUnit.Unit, out double offsetY);
            Units.ConvertUnit(OffsetZ.CurrentValue, UI.Unit.Millimeter, Runtime.DocumentUnit.Unit, out double offsetZ);
            var curveLegth = curve.GetLength();

            // A zero or negative spacing would make the division endless or undefined, so no
            // instances are produced.
            if (spacingDocumentUnit <= RhinoMath.ZeroTolerance)
                return directive;

            if (curveLegth < spacingDocumentUnit || curveLegth == 0)
                return directive;

            var breps = ArrayBreps?.Where(b => b != null).ToList();
            if (breps == null || breps.Count == 0)
                return directive;

            // Local frame at the base point, shifted by the offsets.
            Plane anchorPlane = BaseOrientationPlane(BasePoint);
            BoundingBox planeBounds0 = PlaneBoundingBox(breps, anchorPlane);

            // Offsets are subtracted from the anchor. Moving the frame origin the opposite way
            // makes the geometry land displaced by +offset once the frame is mapped onto each
            // spawn plane.
            var offsetOrigin = BasePoint - anchorPlane.XAxis * offsetX - anchorPlane.YAxis * offsetY - Vector3d.ZAxis * offsetZ;
            Plane arrayFrame = new Plane(offsetOrigin, anchorPlane.XAxis, anchorPlane.YAxis);

            // Scale the shape to the requested size/height about the local frame. Guards skip
            // degenerate bounds.
            double docTol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            double bw = Math.Abs(planeBounds0.Max.X - planeBounds0.Min.X);
            double bh = Math.Abs(planeBounds0.Max.Z - planeBounds0.Min.Z);
            // Scale factors are target size over measured extent. Size drives both plane X and Y,
            // keeping the footprint proportional, while height drives Z alone. Extents at or below
            // document tolerance keep scale 1 so a zero extent never divides.
            double scaleX = bw > docTol ? size / bw : 1.0;
            double scaleZ = bh > docTol ? height / bh : 1.0;

            Transform extrudetr = Rhino.Geometry.Transform.Scale(anchorPlane, scaleX, scaleX, scaleZ);

            // One reparameterized guide used for all spawn points.
            var sharedCurve = curve.DuplicateCurve();
            // Every spawn is evaluated on a copy reparameterized to 0..1, leaving the caller's
            // curve untouched.
            sharedCurve.Domain = new Interval(0.0, 1.0);

            double legth = sharedCurve.GetLength();
            if (legth <= RhinoMath.ZeroTolerance || legth == 0)
                return directive;

            // Phase along the curve: the stored PhaseOffset, or the base point's position on the
            // curve. FullCoverage wraps it by the spacing so spawns cover the whole curve.
            double pickPhase;
            if (!double.IsNaN(PhaseOffset))
            {
                Units.ConvertUnit(PhaseOffset, UI.Unit.Millimeter, Runtime.DocumentUnit.Unit, out pickPhase);
            }
            else
            {
                pickPhase = 0.0;
                if (sharedCurve.ClosestPoint(BasePoint, out double pickT))
                    pickPhase = sharedCurve.GetLength(new Interval(sharedCurve.Domain.Min, pickT));
            }

            double paintedPhase;
            if (FullCoverage)
            {
                // Wraps the phase into [0, spacing) so the first spawn lands within one spacing of
                // the curve start. The 1e-9 nudge keeps a phase sitting on an exact multiple from
                // flooring one step low. Example: spacing 10, phase 37 gives 7; phase 30 gives 0.
                double mod = pickPhase - Math.Floor(pickPhase / spacingDocumentUnit + 1e-9) * spacingDocumentUnit;
                // Floor already gives a non-negative remainder for positive spacing; this catches
                // a negative result left by the epsilon nudge.
                if (mod < 0) mod += spacingDocumentUnit;
                paintedPhase = mod;
            }
            else
            {
                // Without wrapping, spawning starts at the picked position, and a negative stored
                // phase is clamped to the curve start.
                paintedPhase = Math.Max(0, pickPhase); // legacy: start where picked, can clump
            }

            if (paintedPhase > legth)
                return directive;

            Curve trimmed = sharedCurve;
            if (paintedPhase > RhinoMath.ZeroTolerance)
            {
                if (!sharedCurve.LengthParameter(paintedPhase, out double paintedParam))
                    paintedParam = sharedCurve.Domain.Min + sharedCurve.Domain.Length * (paintedPhase / legth);

                var trimmedCurve = sharedCurve.Trim(paintedParam, sharedCurve.Domain.Max);
                // A remainder shorter than one spacing cannot hold a division step, so the array
                // is empty.
                if (trimmedCurve == null || trimmedCurve.GetLength() < spacingDocumentUnit)
                    return directive;

                trimmed = trimmedCurve;
            }

            // The true flag includes the start point, so the first spawn sits exactly at the
            // wrapped phase.
            double[] divisionParameters = trimmed.DivideByLength(spacingDocumentUnit, true);
            if (divisionParameters == null || divisionParameters.Length == 0)
                return directive;

            // Skip pattern thins the spawn plan along the curve (mask list cycles; empty = all)
            var spawnParameters = divisionParameters.ToList();
            // From here on, tangents and points are read from the trimmed curve, since the
            // division parameters belong to it.
            curve = trimmed;

            int slots = HasSkipPattern ? SkipPattern.Count : 1;
            int keepsPerCycle = HasSkipPattern ? SkipPattern.Count(v => v) : 1;

            // Instance cap: keep only every n-th pattern cycle (never altering the skip mask) so
            // the spawned instance count stays under the cap.
            int spawnStride = 1;
            if (maxTotalInstances > 0)
            {
                // The cap counts every brep at every position, so the position budget is the cap
                // divided by the number of breps. Example: cap 1000 with 4 breps allows 250
                // positions.
                int maxPositions = Math.Max(1, maxTotalInstances / breps.Count);
                // Ceiling division: a trailing partial pattern cycle still counts as a cycle.
                // Example: 23 positions with 5 slots gives 5 cycles.
                int denseCycles = (spawnParameters.Count + slots - 1) / slots;
                // Each kept cycle spawns only its true slots, so the cycle budget divides
                // positions by keeps per cycle. Both factors are held at 1 or more so a zero never
                // divides or yields zero cycles.
                int maxCycles = Math.Max(1, maxPositions / Math.Max(1, keepsPerCycle));
                if (denseCycles > maxCycles)
                    spawnStride = (int)Math.Ceiling((double)denseCycles / maxCycles);
            }

            if (HasSkipPattern || spawnStride > 1)
            {
                var filtered = new List<double>(spawnParameters.Count);
                for (int i = 0; i < spawnParameters.Count; i++)
                    if ((!HasSkipPattern || SkipPattern[i % slots]) && (spawnStride <= 1 || (i / slots) % spawnStride == 0))
                        filtered.Add(spawnParameters[i]);
                spawnParameters = filtered;
                if (spawnParameters.Count == 0)
                    return directive;
            }

            // skipping the instances on the boundaries
            if (TrimEnd.Active && spawnParameters.Count > 0)
            {
                // Ends are trimmed after skip and stride filtering, so they drop the first and
                // last spawned instance, not the first and last curve division. A single remaining
                // instance is removed and nothing is returned.
                spawnParameters.RemoveAt(0);
                if (spawnParameters.Count > 0)
                    spawnParameters.RemoveAt(spawnParameters.Count - 1);
            }

            if (spawnParameters.Count == 0)
                return directive;

            // One plane per spawn parameter, following the flattened curve tangent.
            var tilingPlanes = new List<Plane>(spawnParameters.Count);
            foreach (var param in spawnParameters)
            {
                Vector3d tangent = curve.TangentAt(param);
                var tileDir = new Vector3d(tangent.X, tangent.Y, 0);
                // A tangent parallel to world Z flattens to zero length; that spawn is dropped
                // instead of building a plane from an undefined direction.
                if (!tileDir.Unitize())
                    continue;

                // The up axis is the flattened tangent rotated in XY; the -1 sets its side so the
                // spawn frame matches the sign of arrayFrame's Y axis from BaseOrientationPlane.
                var tileUp = Vector3d.CrossProduct(tileDir, Vector3d.ZAxis) * -1;
                tilingPlanes.Add(new Plane(curve.PointAt(param), tileDir, tileUp));
            }

            // Duplicate each authored brep, apply the scale first, then move each scaled copy to
            // every spawn plane.
            foreach (var p in breps)
            {
                if (p == null) continue;

                var extruded = p.Duplicate() as Brep;
                if (extruded == null) continue;

                // Scaling is non-uniform in Z, so the copy is made deformable before the transform
                // is applied.
                extruded.MakeDeformable();
                extruded.Transform(extrudetr);

                foreach (var plane in tilingPlanes)
                {
                    var duplicate = extruded.Duplicate() as Brep;
                    if (duplicate == null) continue;
                    // Scale is applied once per brep, then each scaled copy is mapped from
                    // arrayFrame onto the spawn plane. This is why the offsets, built into
                    // arrayFrame's origin, shift every instance the same way relative to the
                    // curve.
                    duplicate.Transform(Transform.PlaneToPlane(arrayFrame, plane));
                    directive.Add(duplicate);
                }
            }

            return directive;
        }

        #region Helper Methods

        /// <summary>
        /// Joins the authored breps where possible; falls back to the separate pieces when joining
        /// does not reduce their number or fails.
        /// </summary>
        static List<Brep> Consolidate(List<Brep> breps)
        {
            var source = breps?.Where(b => b != null).ToList() ?? new List<Brep>();
            // With fewer than two pieces there is nothing to join.
            if (source.Count < 2)
                return source;

            try
            {
                double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
                var joined = Brep.JoinBreps(source, tol);
                // The joined result is used only when it actually merged pieces; otherwise the
                // separate originals are kept.
                if (joined != null && joined.Length > 0 && joined.Length < source.Count)
                    return joined.Where(b => b != null).ToList();
            }
            catch
            {
                // Fall back to the authored pieces.
            }

            return source;
        }

        /// <summary>
        /// Orientation plane at the anchor: X is BaseXAxis flattened to XY (world X as fallback),
        /// Y = cross(Z, X).
        /// </summary>
        public Plane BaseOrientationPlane(Point3d origin)
        {
            Vector3d x = new Vector3d(BaseXAxis.X, BaseXAxis.Y, 0);
            // A vertical or zero base axis flattens to nothing, so world X is used.
            if (!x.Unitize())
                x = Vector3d.XAxis;

            // Z × X gives a right-handed frame whose normal is world Z.
            Vector3d y = Vector3d.CrossProduct(Vector3d.ZAxis, x);
            return new Plane(origin, x, y);
        }

        /// <summary>
        /// Union bounding box measured in the given plane (not world XYZ).
        /// </summary>
        static BoundingBox PlaneBoundingBox(IEnumerable<Brep> breps, Plane plane)
        {
            var bounds = BoundingBox.Empty;

            if (breps == null)
                return bounds;

            foreach (var brep in breps)
            {
                if (brep == null)
                    continue;

                // Each box is measured in plane coordinates, so X is width along the base axis and
                // Z is height along world Z.
                bounds.Union(brep.GetBoundingBox(plane));
            }

            return bounds;
        }
        #endregion
    }
}
