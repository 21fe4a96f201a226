using Grasshopper.Kernel;
using Newtonsoft.Json;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using UI;
using Rhino.Runtime;

namespace Welrolor
{
    /// <summary>
    /// Layout preset holding array and sweep elements placed along a site curve. Elements are wired
    /// to it only by AddArray, AddSweep or InitiateEventsAndBoundaries, so items added straight to
    /// the collections get no parent or change handlers.
    /// </summary>
    public class SizablePreset : ObjectBase
    {
        public event PropertyChangedEventHandler RenderChanged;
        public Guid Guid { get; set; }

        /// <summary>
        /// Non-persisted: the parameter (SizableArray / SizableSweep) that is currently
        /// selected. Sweeps are checked before arrays. Use
        /// <see cref="EnsureActiveObject"/> to default to a sensible parameter when nothing is
        /// explicitly selected.
        /// </summary>
        [JsonIgnore]
        public object ActiveObjectBase
        {
            get
            {
                // Sweeps are searched first, so an active sweep hides any active array.
                object activeObject = Sweeps.Cast<ObjectBase>().FirstOrDefault(x => x.Selected.Active);
                return activeObject ?? Arrays.Cast<ObjectBase>().FirstOrDefault(x => x.Selected.Active);
            }
        }

        /// <summary>
        /// Ensures a candidate parameter is selected as active. Sweeps win over
        /// arrays when both exist. It is a no-op if something is already active.
        /// </summary>
        public void EnsureActiveObject()
        {
            if (ActiveObjectBase != null)
                return;

            // Fallback picks the first sweep, else the first array; with both collections empty
            // nothing is selected.
            var candidate = Sweeps.OfType<ObjectBase>().FirstOrDefault()
                         ?? Arrays.OfType<ObjectBase>().FirstOrDefault();
            candidate?.Select();
        }


        public ObservableCollection<object> Arrays { get; set; }= new ObservableCollection<object>();

        public ObservableCollection<Object> Sweeps { get; set; }= new ObservableCollection<object>();

		/// <summary>
		/// Arc length in metres from the guide curve start to the first array's
		/// base point. NaN means "never captured".
		/// </summary>
		[JsonProperty]
        public double AnchorLength { get; set; } = double.NaN;

		internal double SweepCurveLengthInViewportControl = 3.0;

        public SizablePreset()
        {
            Guid = Guid.NewGuid();
            InitiateEventsAndBoundaries();
        }

        /// <summary>
        /// Copy constructor: gets a fresh Guid and deep-copies only SizableArray and SizableSweep
        /// items; other objects in the collections are dropped.
        /// </summary>
        public SizablePreset(SizablePreset presetTag)
        {
            Guid = Guid.NewGuid();
            Name = new UI.StringBinding($"{presetTag.Name.Text} {ShapeStrings.Copy}");
            foreach (var at in presetTag.Arrays.OfType<SizableArray>())
            {
                this.Arrays.Add(new SizableArray(at));
            }
            foreach (var st in presetTag.Sweeps.OfType<SizableSweep>())
            {
                this.Sweeps.Add(new SizableSweep(st));
            }
            AnchorLength = presetTag.AnchorLength;
            InitiateEventsAndBoundaries();
		}

		public override void Deserialize()
        {
        }

        public void AddSweep(SizableSweep sweep)
        {
            // The parent must be set before building the rendered breps, because the element reads
            // preset state such as the viewport profile length while rendering.
            sweep.ParentSizablePreset = this; //before createbrep
            sweep.CreateRenderedBreps();
            this.Sweeps.Add(sweep);
            // Unsubscribing first keeps the handler attached once even if the same element is
            // added twice.
            sweep.PropertyChanged -= SweepTag_PropertyChanged;
            sweep.PropertyChanged += SweepTag_PropertyChanged;
		}
        public void AddArray(SizableArray array)
        {
            array.ParentSizablePreset = this; //before createbrep
            array.CreateRenderedBreps();
            this.Arrays.Add(array);
            array.PropertyChanged -= ArrayTag_PropertyChanged;
            array.PropertyChanged += ArrayTag_PropertyChanged;
		}

        /// <summary>
        /// Safe to call repeatedly, for example after deserialisation: every subscription is
        /// removed before it is added, so handlers never stack.
        /// </summary>
        public override void InitiateEventsAndBoundaries()
        {
            foreach (var sweepObj in Sweeps)
            {
                if (sweepObj is SizableSweep sweep)
                {
                    sweep.ParentSizablePreset = this;
                    sweep.InitiateEventsAndBoundaries();
                    sweep.CreateRenderedBreps();
                    sweep.PropertyChanged -= SweepTag_PropertyChanged;
                    sweep.PropertyChanged += SweepTag_PropertyChanged;
                }
            }
            foreach (var arrayObj in Arrays)
            {
                if (arrayObj is SizableArray array)
                {
                    array.ParentSizablePreset = this;
                    array.InitiateEventsAndBoundaries();
                    array.CreateRenderedBreps();
                    array.PropertyChanged -= ArrayTag_PropertyChanged;
                    array.PropertyChanged += ArrayTag_PropertyChanged;
                }
            }
            // Uses the spacing values, and may re-render every element if the length changes, so
            // it has to run after each element has its breps.
            SetProfileCurveLength(); // after CreateRenderedBreps (required)

            this.Selected.PropertyChanged -= Selected_PropertyChanged;
            this.Selected.PropertyChanged += Selected_PropertyChanged;

			this.PropertyChanged -= SizablePreset_PropertyChanged;
			this.PropertyChanged += SizablePreset_PropertyChanged;

            this.Arrays.CollectionChanged -= Arrays_CollectionChanged;
            this.Arrays.CollectionChanged += Arrays_CollectionChanged;
            this.Sweeps.CollectionChanged -= Sweeps_CollectionChanged;
            this.Sweeps.CollectionChanged += Sweeps_CollectionChanged;
        }

        private void Sweeps_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // The raised name is the element type name, not a property name; listeners see an
            // array or sweep list change under that name.
            this.InvokePropertyChange(nameof(SizableSweep));
        }

        private void Arrays_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.InvokePropertyChange(nameof(SizableArray));
        }

        private void SizablePreset_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // An empty brep list as sender tells RenderChanged listeners that the preset itself
            // changed, not one element.
            RenderChanged?.Invoke(new List<Rhino.Geometry.Brep>(), e);
            Welrolor_SizableBuilder.Instance?.UpdateDisplay();
        }

        private void Selected_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!Selected.Active)
                return;

            Welrolor_SizableBuilder.Instance?.ResetBuilder(this);
        }


        private void SweepTag_PropertyChanged(object sweepTag_obj, PropertyChangedEventArgs e)
        {
            if (sweepTag_obj is SizableSweep sweepTag)
            {
                var breps = sweepTag.RenderedBrepsInViewportControl;
                RenderChanged?.Invoke(sweepTag.Visible.Active ? breps : new List<Brep>(), e);
            }
        }


        private void ArrayTag_PropertyChanged(object arrayTag_obj, PropertyChangedEventArgs e)
        {
            if (arrayTag_obj is SizableArray arrayTag)
			{
				// Spacing drives the shared profile length, which must be updated before the
				// renderer reads the breps.
				if (e.PropertyName == ShapeStrings.Spacing)
					SetProfileCurveLength(); // before renderer
				var breps = arrayTag.RenderedBrepsInViewportControl;
                RenderChanged?.Invoke(arrayTag.Visible.Active ? breps : new List<Brep>(), e);
			}
        }

		/// <summary>
		/// Records where the arrays sit along the guide curve: the first array's base
		/// point arc length becomes <see cref="AnchorLength"/>, and each array's phase
		/// offset is its base point arc length relative to that anchor (in metres).
		/// With <paramref name="onlyUncaptured"/>, arrays that already have an offset are kept.
		/// </summary>
		public void CaptureCurveAnchors(Curve guide, bool onlyUncaptured = false)
		{
			if (guide == null) return;
			var arrays = Arrays.OfType<SizableArray>().ToList();
			if (arrays.Count == 0) return;
			// With onlyUncaptured, an anchor is recomputed only if at least one array still has a
			// NaN offset.
			if (onlyUncaptured && arrays.All(a => !double.IsNaN(a.PhaseOffset)))
				return; // every array already has an offset - leave it alone
			// The anchor always comes from the first array, so offsets are relative to arrays[0],
			// whose offset becomes 0.
			if (!TryArcLength(guide, arrays[0].BasePoint, out double anchorModel))
				return;
			UI.Units.ConvertUnit(anchorModel, Runtime.DocumentUnit.Unit,
				UI.Unit.m, out double anchorM);
			AnchorLength = anchorM;
			foreach (var a in arrays)
			{
				if (onlyUncaptured && !double.IsNaN(a.PhaseOffset))
					continue;
				if (!TryArcLength(guide, a.BasePoint, out double refLen))
				{
					// NaN marks an array whose base point could not be projected, so a later
					// onlyUncaptured pass retries it.
					a.PhaseOffset = double.NaN;
					continue;
				}
				// The difference is taken in model units and then converted; e.g. 12000 − 2000 mm
				// gives 10 m.
				UI.Units.ConvertUnit(refLen - anchorModel, Runtime.DocumentUnit.Unit,
					UI.Unit.m, out double offM);
				a.PhaseOffset = offM;
			}
		}

		/// <summary>
		/// Returns the guide curve oriented so the first array's base point lies in its
		/// first half. Otherwise a reversed copy is returned and every array's base X
		/// axis is negated so all elements keep facing the same way in plan.
		/// </summary>
		public Curve NormaliseGuideDirection(Curve guide, out bool reversed)
		{
			reversed = false;
			if (guide == null) return null;
			var arrays = Arrays.OfType<SizableArray>().ToList();
			if (arrays.Count == 0) return guide; // nothing positional to orient
			double guideLen = guide.GetLength();
			// Treats curves of near-zero length as degenerate and returns them unchanged, avoiding
			// a division by a tiny length.
			if (guideLen <= 2.3283064365386963e-10) return guide;
			if (!TryArcLength(guide, arrays[0].BasePoint, out double refLen))
				return guide;
			// At exactly half way the curve is kept, so only a ratio above 0.5 reverses it.
			if (refLen / guideLen <= 0.5) return guide;
			var flipped = guide.DuplicateCurve();
			// If reversal fails the original is returned and the X axes stay untouched, keeping
			// the curve and axes consistent.
			if (!flipped.Reverse()) return guide;
			reversed = true;
			foreach (var a in arrays)
				a.BaseXAxis = -a.BaseXAxis; // same elements in plan, new flow direction
			return flipped;
		}

		// Arc length of a point's projection onto the curve (model units); false
		// when the point is invalid or the projection fails.
		private static bool TryArcLength(Curve crv, Point3d pt, out double length)
		{
			length = 0;
			if (crv == null || !pt.IsValid) return false;
			if (!crv.ClosestPoint(pt, out double t)) return false;
			length = crv.GetLength(new Interval(crv.Domain.Min, t));
			// The length of the interval from Min to t is never negative, so this reports success
			// once ClosestPoint succeeds.
			return length >= 0;
		}

		private void SetProfileCurveLength()
        {
            double profileCurveLenghth_old = this.SweepCurveLengthInViewportControl;
            if (this.Arrays.Count > 0)
            {
                // Cast throws if Arrays holds anything other than SizableArray.
                double maxSpacing = this.Arrays.Cast<SizableArray>().Select(x => x.Spacing.CurrentValue).Max();
                double proposedProfileCurveLength = maxSpacing * 5;
                double unitSize = 3;
                // Five times the largest spacing, rounded to a multiple of 3 with a minimum of 3;
                // e.g. a spacing of 2.5 gives 12.5, then 12.
                this.SweepCurveLengthInViewportControl = Math.Max(unitSize, Math.Round(proposedProfileCurveLength / unitSize) * unitSize);

                // Re-renders only on a change, which avoids rebuilding every brep on each spacing
                // edit.
                if(this.SweepCurveLengthInViewportControl != profileCurveLenghth_old)
				{
                    this.ReRenderBrepsInViewportControls();
				}
            }
        }

        public void ReRenderBrepsInViewportControls()
        {
            foreach (var arrayObj in this.Arrays) if (arrayObj is SizableArray arrayTag) arrayTag.CreateRenderedBreps();
            foreach (var sweepObj in this.Sweeps) if (sweepObj is SizableSweep sweepTag) sweepTag.CreateRenderedBreps();
        }

        public List<Brep> GetRenderedBreps()
        {
            var arrayBreps = Arrays.OfType<SizableArray>()
                            .Where(x => x.Visible.Active)
                            .SelectMany(atag => atag.RenderedBrepsInViewportControl);

            var sweepBreps = Sweeps.OfType<SizableSweep>()
                            .Where(x => x.Visible.Active)
                            .SelectMany(stag => stag.RenderedBrepsInViewportControl);

            return arrayBreps.Concat(sweepBreps).ToList();
        }
        /// <summary>
        /// Executes the visible arrays on the given curve, unlike GetRenderedBreps, which returns
        /// cached viewport breps.
        /// </summary>
        public List<Brep> GetArrayPreviewBreps(Curve curve)
        {
            return Arrays.OfType<SizableArray>()
                .Where(x => x.Visible.Active)
                .SelectMany(x => x.ExecuteArray(curve))
                .ToList();
        }
        public List<Brep> GetSweepPreviewBreps(Curve curve)
        {
            return Sweeps.OfType<SizableSweep>()
                .Where(x => x.Visible.Active)
                .SelectMany(x => x.ExecuteSweep(curve))
                .ToList();
        }
    }
}
