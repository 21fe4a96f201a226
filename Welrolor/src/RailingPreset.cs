/*
 * Groups railing arrays and sweeps into one preset, owns the preview line length they render
 * against, and relays their changes to the builder display and every Railing feature. The static
 * ActiveRailingPreset reads and writes selection across
 * Runtime.ShapeData.RailingPresetsCollection. InitiateEventsAndBoundaries, run by both
 * constructors, makes this preset each child's parent, rewires handlers, renders the children and
 * recomputes the preview length. AddArray and AddSweep do the same for single children. Child
 * events update every Railing feature's preview and raise RenderChanged with the child's breps, or
 * an empty list when it is hidden.
 */
using Eto.Forms;
using Newtonsoft.Json;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using static Welrolor.Runtime;
using UI;

namespace Welrolor
{
	public class RailingPreset : ObjectBase
	{
		/// <summary>
		/// The getter returns the first selected preset or null. The setter sets Active true on the
		/// given preset and false on all others, so setting null clears every selection.
		/// </summary>
		public static RailingPreset ActiveRailingPreset
		{
			get => Runtime.ShapeData.RailingPresetsCollection.Cast<RailingPreset>().Where(x => x.Selected.Active).FirstOrDefault();
			set => Runtime.ShapeData.RailingPresetsCollection.Cast<RailingPreset>().ToList().ForEach(x => x.Selected.Active = x == value);
		}

		#region Public Properties
		public Guid Guid { get; set; }
		public ObservableCollection<object> Arrays { get; set; } = new ObservableCollection<object>();
		public ObservableCollection<object> Sweeps { get; set; } = new ObservableCollection<object>();

		/// <summary>
		/// Looks for a selected sweep, then a selected array. If neither exists and there is a
		/// sweep, the getter itself selects the first sweep through Select(false) and returns it;
		/// otherwise it returns null.
		/// </summary>
		[JsonIgnore]
		public object ActiveObjectBase
		{
			get
			{
				var objectBase = Sweeps.Cast<ObjectBase>().Where(x => x.Selected.Active).FirstOrDefault();

				if (objectBase == null)
				{
					objectBase = Arrays.Cast<ObjectBase>().Where(x => x.Selected.Active).FirstOrDefault();
				}

				if (objectBase == null && Sweeps.Count > 0)
				{
					(Sweeps[0] as ObjectBase).Select(false);
					objectBase = Sweeps[0] as ObjectBase;
				}

				return objectBase;
			}
		}

		/// <summary>
		/// Preview line length in millimetres, read by RailingArray.CreateRenderedBreps and reset
		/// by SetProfileCurveLength.
		/// </summary>
		internal double SweepCurveLengthInViewportControl = 3;

		#endregion

		#region EventHandlers
		public event PropertyChangedEventHandler RenderChanged;
		#endregion
		#region Constructors
		public RailingPreset()
		{
			Guid = Guid.NewGuid();

			InitiateEventsAndBoundaries();
		}
		/// <summary>
		/// Copies get a new Guid and a name with the copy suffix, plus deep copies of the children
		/// made through their copy constructors; items that are not RailingArray or RailingSweep
		/// are dropped.
		/// </summary>
		public RailingPreset(RailingPreset presetTag)
		{
			this.Guid = Guid.NewGuid();
			this.Name = new UI.StringBinding(presetTag.Name.Text + " " + ShapeStrings.Copy);

			foreach (var item in presetTag.Arrays.OfType<RailingArray>())
			{
				Arrays.Add(new RailingArray(item));
			}
			foreach (var item in presetTag.Sweeps.OfType<RailingSweep>())
			{
				Sweeps.Add(new RailingSweep(item));
			}

			InitiateEventsAndBoundaries();
		}
		#endregion
		public override void Deserialize()
		{
		}
		/// <summary>
		/// The parent must be set before rendering, since children skip rendering without one.
		/// Rendering before Add means the collection-change handlers already see the new breps.
		/// </summary>
		public void AddSweep(RailingSweep sweep)
		{
			sweep.ParentRailingPreset = this;
			sweep.CreateRenderedBreps();
			Sweeps.Add(sweep);
			sweep.PropertyChanged -= SweepTag_PropertyChanged;
			sweep.PropertyChanged += SweepTag_PropertyChanged;
		}
		public void AddArray(RailingArray array)
		{
			array.ParentRailingPreset = this;
			array.CreateRenderedBreps();
			Arrays.Add(array);
			array.PropertyChanged -= ArrayTag_PropertyChanged;
			array.PropertyChanged += ArrayTag_PropertyChanged;
		}
		/// <summary>
		/// Children are parented and rendered before SetProfileCurveLength, which renders them
		/// again only if the length changes.
		/// </summary>
		public override void InitiateEventsAndBoundaries()
		{
			foreach (var item in this.Sweeps)
			{
				if (item is RailingSweep sweepTag)
				{
					sweepTag.ParentRailingPreset = this;
					sweepTag.InitiateEventsAndBoundaries();
					sweepTag.CreateRenderedBreps();

					sweepTag.PropertyChanged -= SweepTag_PropertyChanged;
					sweepTag.PropertyChanged += SweepTag_PropertyChanged;
				}
			}
			foreach (var item in this.Arrays)
			{
				if (item is RailingArray arrayTag)
				{
					arrayTag.ParentRailingPreset = this;
					arrayTag.InitiateEventsAndBoundaries();
					arrayTag.CreateRenderedBreps();
					arrayTag.PropertyChanged -= ArrayTag_PropertyChanged;
					arrayTag.PropertyChanged += ArrayTag_PropertyChanged;
				}
			}
			SetProfileCurveLength();

			this.Selected.PropertyChanged -= Selected_PropertyChanged;
			this.Selected.PropertyChanged += Selected_PropertyChanged;

			this.PropertyChanged -= RailingPreset_PropertyChanged;
			this.PropertyChanged += RailingPreset_PropertyChanged;

			this.Arrays.CollectionChanged -= Arrays_CollectionChanged;
			this.Arrays.CollectionChanged += Arrays_CollectionChanged;

			this.Sweeps.CollectionChanged -= Sweeps_CollectionChanged;
			this.Sweeps.CollectionChanged += Sweeps_CollectionChanged;

		}

		private void Sweeps_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			InvokePropertyChange(nameof(RailingSweep));
		}
		private void Arrays_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			InvokePropertyChange(nameof(RailingArray));
		}

		/// <summary>
		/// Any preset property change, including those raised by collection changes, sends an empty
		/// list through RenderChanged, updates every Railing feature's preview and refreshes the
		/// builder.
		/// </summary>
		private void RailingPreset_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			RenderChanged?.Invoke(new List<Brep>(), e);
			foreach (var feature in Runtime.ShapeData.GetAllFeatureBases())
			{
				var railingFeature = feature as Railing;
				if (railingFeature != null)
				{
					railingFeature.UpdatePreview();
				}
			}
			Welrolor_RailingBuilder.Instance.UpdateDisplay(false);
		}

		/// <summary>
		/// On selection, other presets are deactivated, the active Railing feature takes this
		/// preset, and the builder is reset to it.
		/// </summary>
		private void Selected_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (Selected.Active)
			{
				DeactivateBindings(Runtime.ShapeData.RailingPresetsCollection);
				var railing = FeatureBase.ActiveFeature as Railing;
				if (railing != null)
				{
					railing.SelectedPreset = this;
				}
				Welrolor_RailingBuilder.Instance.ResetBuilder(this);
			}
		}
		private void SweepTag_PropertyChanged(object sweepTag_obj, PropertyChangedEventArgs e)
		{
			if (sweepTag_obj is RailingSweep sweepTag)
			{
				var breps = sweepTag.RenderedBrepsInViewportControl;
				foreach (var feature in Runtime.ShapeData.GetAllFeatureBases())
				{
					var railingFeature = feature as Railing;
					if (railingFeature != null)
					{
						railingFeature.UpdatePreview();
					}
				}
				RenderChanged?.Invoke(sweepTag.Visible.Active ? breps : new List<Brep>(), e);
			}
		}
		private void ArrayTag_PropertyChanged(object arrayTag_obj, PropertyChangedEventArgs e)
		{
			if (arrayTag_obj is RailingArray arrayTag)
			{
				// Matches the Name that RailingArray gives its Spacing binding, so a spacing edit
				// can resize the preview line.
				if (e.PropertyName == ShapeStrings.Spacing)
				{
					SetProfileCurveLength();
				}
				var breps = arrayTag.RenderedBrepsInViewportControl;
				foreach (var feature in Runtime.ShapeData.GetAllFeatureBases())
				{
					var railingFeature = feature as Railing;
					if (railingFeature != null)
					{
						railingFeature.UpdatePreview();
					}
				}
				RenderChanged?.Invoke(arrayTag.Visible.Active ? breps : new List<Brep>(), e);
			}
		}

		/// <summary>
		/// Uses five times the largest array spacing, rounded to a multiple of 3 and never below 3.
		/// Example: spacing 100 gives 500, and 500/3 rounds to 167, so 501 mm; spacing 0 gives 3.
		/// With no arrays the length is left unchanged.
		/// </summary>
		private void SetProfileCurveLength()
		{
			var oldLength = SweepCurveLengthInViewportControl;

			if (Arrays.Count > 0)
			{
				var spacing = Arrays.Cast<RailingArray>().Select(x => { return x.Spacing.CurrentValue; }).Max();

				var newLength = spacing * 5.0;

				var targetStep = 3.0;

				SweepCurveLengthInViewportControl = Math.Max(targetStep, Math.Round(newLength / targetStep) * targetStep);

				if (SweepCurveLengthInViewportControl != oldLength)
				{
					ReRenderBrepsInViewportControls();
				}
			}
		}

		public void ReRenderBrepsInViewportControls()
		{
			foreach (var item in this.Arrays)
			{
				if (item is RailingArray arrayTag)
				{
					arrayTag.CreateRenderedBreps();
				}
			}
			foreach (var item in this.Sweeps)
			{
				if (item is RailingSweep sweepTag)
				{
					sweepTag.CreateRenderedBreps();
				}
			}
		}

		/// <summary>
		/// Visible arrays' preview breps come first, then visible sweeps'.
		/// </summary>
		public List<Brep> GetRenderedBreps()
		{
			return Arrays.OfType<RailingArray>()
				.Where(x => x.Visible.Active)
				.SelectMany(atag => atag.RenderedBrepsInViewportControl)
				.Concat(Sweeps.OfType<RailingSweep>()
				.Where(x => x.Visible.Active)
				.SelectMany(stag => stag.RenderedBrepsInViewportControl)).ToList();
		}
		/// <summary>
		/// Runs every visible array on the caller's curve, which ExecuteArray reparameterizes to 0
		/// to 1.
		/// </summary>
		public List<Brep> GetArrayPreviewBreps(Curve curve)
		{
			return Arrays.OfType<RailingArray>()
				.Where(x => x.Visible.Active == true)
				.SelectMany(x => x.ExecuteArray(curve)).ToList();
		}
		public List<Brep> GetSweepPreviewBreps(Curve curve)
		{
			return Sweeps.OfType<RailingSweep>()
				.Where(x => x.Visible.Active == true)
				.SelectMany(x => x.ExecuteSweep(curve)).ToList();
		}
	}
}
