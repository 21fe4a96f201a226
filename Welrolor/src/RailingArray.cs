/*
 * Repeats scaled copies of a set of source breps along a curve at a fixed spacing, as one array
 * element of a railing preset. UpdateArrayBreps measures the source bounding box and sets Height
 * and Size from it in millimetres. It also creates defaults for any unset spacing, offsets and
 * TrimEnd, wires change handlers, then renders. A change to any binding's CurrentValue or Active
 * re-runs CreateRenderedBreps, which builds a straight preview line whose length comes from
 * ParentRailingPreset and feeds it to ExecuteArray. Binding values are millimetres and are
 * converted to document units before any geometry is built.
 */
using Eto.Drawing;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using static Welrolor.Runtime;
using UI;

namespace Welrolor
{
	public class RailingArray : ObjectBase
	{
		#region Public Properties
		/// <summary>
		/// Not serialized; RailingPreset sets it in AddArray and when it rewires its children, and
		/// CreateRenderedBreps does nothing while it is null.
		/// </summary>
		[JsonIgnore]
		public RailingPreset ParentRailingPreset;

		public NumericalBinding Spacing { get; set; }
		public NumericalBinding Height { get; set; }
		public NumericalBinding Size { get; set; }
		public NumericalBinding OffsetX { get; set; }
		public NumericalBinding OffsetY { get; set; }
		public NumericalBinding OffsetZ { get; set; }
		public BooleanBinding TrimEnd { get; set; }
		/// <summary>
		/// Output of CreateRenderedBreps, laid along the preset's diagonal preview line; the whole
		/// list is replaced on each render.
		/// </summary>
		public List<Brep> RenderedBrepsInViewportControl { get; set; } = new List<Brep>();

		/// <summary>
		/// Anchor of the source breps: the offsets are subtracted from it and the scale is taken
		/// about the shifted point.
		/// </summary>
		[JsonProperty]
		public Point3d BasePoint { get; set; }
		public BooleanBinding Visible { get; set; } = new BooleanBinding() { Active = true };
		public List<Brep> ArrayBreps { get; set; } = new List<Brep>();
		#endregion

		#region Constructors
		public RailingArray()
		{
		}
		/// <summary>
		/// Deep copy: every binding is rebuilt through its copy constructor and every brep
		/// duplicated, so editing the copy leaves the parent's geometry untouched.
		/// ParentRailingPreset is not copied; the owning preset sets it when it wires its children.
		/// </summary>
		public RailingArray(RailingArray parent)
		{
			this.Name = parent.Name;
			this.RenderedBrepsInViewportControl = parent.RenderedBrepsInViewportControl.Select(brep => { return (brep.Duplicate() as Brep); }).ToList();
			this.Visible = new BooleanBinding(parent.Visible);
			this.Spacing = new NumericalBinding(parent.Spacing);
			this.Height = new NumericalBinding(parent.Height);
			this.Size = new NumericalBinding(parent.Size);
			this.OffsetX = new NumericalBinding(parent.OffsetX);
			this.OffsetY = new NumericalBinding(parent.OffsetY);
			this.OffsetZ = new NumericalBinding(parent.OffsetZ);
			this.TrimEnd = new BooleanBinding(parent.TrimEnd);
			this.ArrayBreps = parent.ArrayBreps.Select(brep => { return brep.Duplicate() as Brep; }).ToList();
			this.BasePoint = new Point3d(parent.BasePoint);

			// The bindings are new objects, so handlers must be attached to them here or edits
			// would not re-render.
			this.InitiateEventsAndBoundaries();
		}
		/// <summary>
		/// All bindings are still null here, so UpdateArrayBreps creates every default; with no
		/// parent yet, rendering is skipped until the array is added to a preset.
		/// </summary>
		public RailingArray(List<Brep> breps, Point3d basePoint)
		{
			UpdateArrayBreps(breps, basePoint);
		}
		#endregion
		public override void Deserialize()
		{

		}

		/// <summary>
		/// The list is stored, not copied. Height and Size are always replaced by the measured
		/// extents, while Spacing, offsets and TrimEnd are kept if already set. Example: a source
		/// 40 mm wide and 900 mm tall gives Size 40 (range 0 to 80), Height 900 (0 to 1800),
		/// OffsetX range ±200 and OffsetY and OffsetZ ranges ±4500.
		/// </summary>
		public void UpdateArrayBreps(List<Brep> breps, Point3d basePoint)
		{
			this.ArrayBreps = breps;
			this.BasePoint = basePoint;

			BoundingBox bbxUnion = Geometry.GetBoundingBoxUnion(breps);

			// Only the X and Z extents are measured; Size later scales X and Y by the same factor.
			var x = Math.Abs(bbxUnion.Max.X - bbxUnion.Min.X);
			var z = Math.Abs(bbxUnion.Max.Z - bbxUnion.Min.Z);

			Units.ConvertUnit(x, DocumentUnit.Unit, UI.Unit.Millimeter, out double x_converted);
			Units.ConvertUnit(z, DocumentUnit.Unit, UI.Unit.Millimeter, out double z_converted);

			// Replacing Height and Size leaves the old bindings' handlers behind; the
			// InitiateEventsAndBoundaries call below attaches handlers to the new ones.
			this.Height = new NumericalBinding() { Name = ShapeStrings.Height, MinValue = 0.0, MinAllowedValue = 0.0, MaxValue = z_converted * 2.0, Unit = UI.Unit.Millimeter, CurrentValue = z_converted };
			this.Size = new NumericalBinding() { Name = ShapeStrings.Size, MinValue = 0.0, MinAllowedValue = 0.0, MaxValue = x_converted * 2.0, Unit = UI.Unit.Millimeter, CurrentValue = x_converted };

			if (Spacing == null)
			{
				this.Spacing = new NumericalBinding() { Name = ShapeStrings.Spacing, MinValue = 0.0, MinAllowedValue = 0.0, MaxValue = 1000.0, Unit = UI.Unit.Millimeter, CurrentValue = 100.0 };
			}
			if (OffsetX == null)
			{
				this.OffsetX = new NumericalBinding() { Name = ShapeStrings.OffsetX, MinValue = -x_converted * 5.0, MaxValue = x_converted * 5.0, Unit = UI.Unit.Millimeter, CurrentValue = 0 };
			}
			if (OffsetY == null)
			{
				this.OffsetY = new NumericalBinding() { Name = ShapeStrings.OffsetY, MinValue = -z_converted * 5.0, MaxValue = z_converted * 5.0, Unit = UI.Unit.Millimeter, CurrentValue = 0 };
			}
			if (OffsetZ == null)
			{
				this.OffsetZ = new NumericalBinding() { Name = ShapeStrings.OffsetZ, MinValue = -z_converted * 5.0, MaxValue = z_converted * 5.0, Unit = UI.Unit.Millimeter, CurrentValue = 0 };
			}
			if (TrimEnd == null)
			{
				this.TrimEnd = new BooleanBinding() { Active = true };
			}
			this.InitiateEventsAndBoundaries();

			CreateRenderedBreps();
		}
		/// <summary>
		/// Each handler is removed before it is added, so repeated calls from constructors,
		/// UpdateArrayBreps and the preset leave one subscription per binding. The value bindings
		/// are null-checked; Selected and Visible are not.
		/// </summary>
		public override void InitiateEventsAndBoundaries()
		{
			if (Spacing != null)
			{
				this.Spacing.PropertyChanged -= Array_PropertyChanged;
				this.Spacing.PropertyChanged += Array_PropertyChanged;
			}
			if (Height != null)
			{
				this.Height.PropertyChanged -= Array_PropertyChanged;
				this.Height.PropertyChanged += Array_PropertyChanged;
			}
			if (Size != null)
			{
				this.Size.PropertyChanged -= Array_PropertyChanged;
				this.Size.PropertyChanged += Array_PropertyChanged;
			}
			if (OffsetX != null)
			{
				this.OffsetX.PropertyChanged -= Array_PropertyChanged;
				this.OffsetX.PropertyChanged += Array_PropertyChanged;
			}
			if (OffsetY != null)
			{
				this.OffsetY.PropertyChanged -= Array_PropertyChanged;
				this.OffsetY.PropertyChanged += Array_PropertyChanged;
			}
			if (OffsetZ != null)
			{
				this.OffsetZ.PropertyChanged -= Array_PropertyChanged;
				this.OffsetZ.PropertyChanged += Array_PropertyChanged;
			}
			if (TrimEnd != null)
			{
				this.TrimEnd.PropertyChanged -= Array_PropertyChanged;
				this.TrimEnd.PropertyChanged += Array_PropertyChanged;
			}

			this.Selected.PropertyChanged -= Selected_PropertyChanged;
			this.Selected.PropertyChanged += Selected_PropertyChanged;

			// Visible carries two handlers: one re-renders and passes the change up, the other
			// refreshes the builder display.
			this.Visible.PropertyChanged -= Array_PropertyChanged;
			this.Visible.PropertyChanged += Array_PropertyChanged;
			this.Visible.PropertyChanged -= Visible_PropertyChanged;
			this.Visible.PropertyChanged += Visible_PropertyChanged;
		}
		private void Visible_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			Welrolor_RailingBuilder.Instance.UpdateDisplay(false);
		}
		/// <summary>
		/// Acts only when this array becomes selected. It clears selection across the active
		/// preset's sweeps and arrays, refreshes the property layout, and reselects this array
		/// through Select(false) if nothing in the preset is left selected.
		/// </summary>
		private void Selected_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (this.Selected.Active)
			{
				if (Welrolor_RailingBuilder.Instance.ActiveRailingPreset == null) return;

				DeactivateBindings(Welrolor_RailingBuilder.Instance.ActiveRailingPreset.Sweeps);
				DeactivateBindings(Welrolor_RailingBuilder.Instance.ActiveRailingPreset.Arrays);

				Welrolor_RailingBuilder.Instance.UpdatePropertyLayout();

				if (Welrolor_RailingBuilder.Instance.ActiveRailingPreset.Arrays.Cast<ObjectBase>().Where(x => x.Selected.Active).Count() == 0)
				{
					if (Welrolor_RailingBuilder.Instance.ActiveRailingPreset.Sweeps.Cast<ObjectBase>().Where(x => x.Selected.Active).Count() == 0)
					{
						Select(false);
					}
				}

				CreateRenderedBreps();
				InvokePropertyChange(nameof(Selected));
			}
		}
		/// <summary>
		/// Other property names, such as range edits, are ignored. A numerical binding's Name is
		/// forwarded as the property name, which RailingPreset compares with ShapeStrings.Spacing
		/// to resize its preview line.
		/// </summary>
		private void Array_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(NumericalBinding.CurrentValue) || e.PropertyName == nameof(BooleanBinding.Active))
			{
				CreateRenderedBreps();
				if (sender is NumericalBinding nb)
				{
					InvokePropertyChange(nb.Name);
				}
			}
		}

		public void CreateRenderedBreps()
		{
			// Returning here keeps the previous preview breps.
			if (ParentRailingPreset == null) return;
			if (RhinoDoc.ActiveDoc == null) return;

			// The preset stores its preview length in millimetres.
			Units.ConvertUnit(ParentRailingPreset.SweepCurveLengthInViewportControl, UI.Unit.Millimeter, DocumentUnit.Unit, out var lengthConverted);

			// The line runs on the plan diagonal and is L long.
			Vector3d direction = new Point3d(lengthConverted / Math.Sqrt(2.0), lengthConverted / Math.Sqrt(2.0), 0.0) - Point3d.Origin;

			// Example: 300 mm in a millimetre document gives a direction of about (212.13, 212.13,
			// 0), whose length is 300.
			LineCurve curve = new LineCurve(new Line(Point3d.Origin, direction));

			RenderedBrepsInViewportControl = ExecuteArray(curve);
		}

		/// <summary>
		/// Returns an empty list when the curve is shorter than the spacing, has zero length, or
		/// the spacing is not positive. Otherwise each source brep is scaled once and copied onto a
		/// frame at every division point.
		/// </summary>
		public List<Brep> ExecuteArray(Curve curve)
		{
			var arrayBreps = new List<Brep>();

			Units.ConvertUnit(Spacing.CurrentValue, UI.Unit.Millimeter, DocumentUnit.Unit, out var spacingConverted);
			Units.ConvertUnit(Height.CurrentValue, UI.Unit.Millimeter, DocumentUnit.Unit, out var heightConverted);
			Units.ConvertUnit(Size.CurrentValue, UI.Unit.Millimeter, DocumentUnit.Unit, out var sizeConverted);
			Units.ConvertUnit(OffsetX.CurrentValue, UI.Unit.Millimeter, DocumentUnit.Unit, out var offsetXConverted);
			Units.ConvertUnit(OffsetY.CurrentValue, UI.Unit.Millimeter, DocumentUnit.Unit, out var offsetYConverted);
			Units.ConvertUnit(OffsetZ.CurrentValue, UI.Unit.Millimeter, DocumentUnit.Unit, out var offsetZConverted);

			var length = curve.GetLength();

			if (length < spacingConverted || length == 0 || spacingConverted <= 0) return new List<Brep>();

			var bbxUnion = Geometry.GetBoundingBoxUnion(ArrayBreps);

			// A point at BasePoint sits at +offset from this shifted origin, so after the
			// plane-to-plane move each copy lands offset along the tangent, the plan perpendicular
			// and the frame normal.
			var newBasePoint = new Point3d(BasePoint.X - offsetXConverted, BasePoint.Y - offsetYConverted, BasePoint.Z - offsetZConverted);

			Plane plane = new Plane(newBasePoint, Vector3d.XAxis, Vector3d.YAxis);

			// Size divided by the source X width scales X and Y, and Height divided by the source
			// Z height scales Z. Example: a 40-wide source with Size 20 scales 0.5 in plan; a
			// 900-tall source with Height 1100 scales about 1.222 vertically.
			Transform baseScale = Transform.Scale(plane, sizeConverted / Math.Abs(bbxUnion.Max.X - bbxUnion.Min.X), sizeConverted / Math.Abs(bbxUnion.Max.X - bbxUnion.Min.X), heightConverted / Math.Abs(bbxUnion.Max.Z - bbxUnion.Min.Z));

			foreach (var arrayBrep_orginal in ArrayBreps)
			{
				var arrayBrep = arrayBrep_orginal.Duplicate();
				// Lets the non-uniform scale be applied to the brep's surfaces.
				arrayBrep.MakeDeformable();

				arrayBrep.Transform(baseScale);

				// Reparameterizes the caller's curve in place to 0 to 1.
				curve.Domain = new Interval(0, 1);
				// Division includes both ends. Example: length 300 with spacing 100 gives t values
				// 0, 1/3, 2/3 and 1.
				List<double> t_values = curve.DivideByLength(spacingConverted, true).ToList();

				// Drops the two end points so no copy sits on the curve ends; the 300/100 example
				// keeps two copies, and a curve exactly one spacing long keeps none.
				if (TrimEnd.Active)
				{
					t_values.RemoveAt(0);
					t_values.RemoveAt(t_values.Count - 1);
				}

				List<Plane> planes = new List<Plane>();

				foreach (var t in t_values)
				{
					Vector3d tangent = curve.TangentAt(t);
					// Flattening the tangent keeps copies upright on sloping curves; the
					// perpendicular is horizontal, so the frame normal points up.
					var tangent_2d = new Vector3d(tangent.X, tangent.Y, 0);
					var perp = Vector3d.CrossProduct(tangent_2d, Vector3d.ZAxis) * -1;

					planes.Add(new Plane(curve.PointAt(t), tangent_2d, perp));
				}

				foreach (Plane targetPlane in planes)
				{
					Brep dupBrep = arrayBrep.Duplicate() as Brep;

					// Moves and turns the scaled brep from the shifted base plane onto the target
					// frame.
					Transform xform = Transform.PlaneToPlane(plane, targetPlane);

					dupBrep.Transform(xform);

					arrayBreps.Add(dupBrep);
				}
			}

			return arrayBreps;
		}
	}
}
