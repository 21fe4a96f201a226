/*
 * Repeats a set of breps along a curve, with spacing, size, height, X/Y/Z offset and end-trim
 * settings held in bindings whose values are in feet. UpdateArrayBreps stores the breps and base
 * point and sizes the bindings from their bounds. It then wires change events and rebuilds the
 * preview. Any change to a binding's CurrentValue or Active calls CreateRenderedBreps again. That
 * method lays the array along a straight diagonal line through ExecuteArray, which scales the
 * source breps and places a copy at each spacing step, oriented to the curve's plan direction.
 * Nothing is rendered until ParentRailingPreset is set and a Rhino document is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino;
using Rhino.Geometry;

using Newtonsoft.Json;

using UI;

namespace Welrolor
{
    /// <summary>
    /// The Selected binding used here comes from ObjectBase; its handler coordinates selection with
    /// every sweep and array in the active preset.
    /// </summary>
    public class Array : ObjectBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public Array()
        {

        }
        /// <summary>
        /// Duplication Constructor
        /// </summary>
        /// <param name="parent">Parent Array</param>
        public Array(Array parent)
        {
            // Builds a copy from another array. ParentRailingPreset is not copied, so the copy's
            // CreateRenderedBreps does nothing until a preset is assigned.
            Name = parent.Name;

            // The parent's preview breps are duplicated rather than recomputed, so the copy shows
            // the same geometry at once and later transforms on it leave the parent untouched.
            RenderedBrepsInViewportControl = parent.RenderedBrepsInViewportControl.Select(brep => (Brep)brep.Duplicate()).ToList(); ;
            Visible = new BooleanBinding(parent.Visible);

            Spacing = new NumericalBinding(parent.Spacing);
            Height = new NumericalBinding(parent.Height);
            Size = new NumericalBinding(parent.Size);
            OffsetX = new NumericalBinding(parent.OffsetX);
            OffsetY = new NumericalBinding(parent.OffsetY);
            OffsetZ = new NumericalBinding(parent.OffsetZ);
            TrimEnd = new BooleanBinding(parent.TrimEnd);

            ArrayBreps = parent.ArrayBreps.Select(brep => (Brep)brep.Duplicate()).ToList();

            _basePoint = new Point3d(parent._basePoint);

            // The bindings here are newly constructed objects, so change handlers have to be
            // attached to them again.
            InitiateEventsAndBoundaries();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Array(List<Brep> breps, Point3d basePoint)
        {
            // Runs while ParentRailingPreset is still null, so the preview built here stays empty
            // until CreateRenderedBreps is called again after a parent is set.
            UpdateArrayBreps(breps, basePoint);
        }
        public override void Deserialize()
        {
            
        }

        #region Data
        /// <summary>
        /// Spacing of Array
        /// </summary>
        public NumericalBinding Spacing { get; set; }
        /// <summary>
        /// Height of Array
        /// </summary>
        public NumericalBinding Height { get; set; }
        /// <summary>
        /// Size of Array
        /// </summary>
        public NumericalBinding Size { get; set; }
        /// <summary>
        /// X offset to absolute
        /// </summary>
        public NumericalBinding OffsetX { get; set; }
        /// <summary>
        /// Y offset to absolute
        /// </summary>
        public NumericalBinding OffsetY { get; set; }
        /// <summary>
        /// Z offset to absolute
        /// </summary>
        public NumericalBinding OffsetZ { get; set; }
        /// <summary>
        /// Trim the ends of the array
        /// </summary>
        public BooleanBinding TrimEnd { get; set; }

        /// <summary>
        /// Point the source breps are scaled about and mapped from. It is private, so Json.NET
        /// skips it by default.
        /// </summary>
        Point3d _basePoint { get; set; }

        /// <summary>
        /// Geometry to render in the viewport control
        /// </summary>
        public List<Brep> RenderedBrepsInViewportControl { get; set; } = new List<Brep>();

        /// <summary>
        /// Boolean determining whether or not to show this array
        /// </summary>
        public BooleanBinding Visible { get; set; } = new BooleanBinding() { Active = true };

        /// <summary>
        /// List of the breps in the array
        /// </summary>
        public List<Brep> ArrayBreps { get; set; } = new List<Brep>();

        /// <summary>
        /// Parent
        /// </summary>
        [JsonIgnore]
        public RailingPreset ParentRailingPreset;
        #endregion

        #region Setup
        /// <summary>
        /// Update array breps
        /// </summary>
        /// <param name="breps">Breps to array</param>
        /// <param name="basePoint">Point to orient from</param>
        public void UpdateArrayBreps(List<Brep> breps, Point3d basePoint)
        {
            // The caller's list is stored by reference, so later edits to that list change which
            // breps get arrayed.
            ArrayBreps = breps;
            _basePoint = basePoint;

            // Width comes from the X extent and height from the Z extent of all breps together;
            // the Y extent is not used. Example: breps spanning 2 in along X and 36 in along Z in
            // an inch document give w ≈ 0.167 ft and h = 3 ft.
            BoundingBox bounds = Geometry.GetBoundingBoxUnion(breps);

            double width = Math.Abs(bounds.Max.X - bounds.Min.X);
            double height = Math.Abs(bounds.Max.Z - bounds.Min.Z);

            Units.ConvertUnit(width, Runtime.DocumentUnit.Unit, Unit.Foot, out double w);
            Units.ConvertUnit(height, Runtime.DocumentUnit.Unit, Unit.Foot, out double h);

            // Height and Size are always rebuilt at the breps' natural dimensions, with a slider
            // range up to twice that. Example: h = 3 ft gives a range of 0 to 6 ft.
            Height = new NumericalBinding() { Name = ShapeStrings.Height, MinValue = 0, MinAllowedValue = 0, MaxValue = (h * 2), Unit = Unit.Foot, CurrentValue = h };
            Size = new NumericalBinding() { Name = ShapeStrings.Size, MinValue = 0, MinAllowedValue = 0, MaxValue = (w * 2), Unit = Unit.Foot, CurrentValue = w };
            // The other bindings are created only when missing, so user-set spacing, offsets and
            // trim survive a change of breps. Default spacing is 0.1 ft within 0 to 1 ft.
            if (Spacing is null)
                Spacing = new NumericalBinding() { Name = ShapeStrings.Spacing, MinValue = 0, MinAllowedValue = 0, MaxValue = 1, Unit = Unit.Foot, CurrentValue = 0.1 };
            // Offset ranges are five times the natural size either way. Example: h = 3 ft gives
            // OffsetY and OffsetZ a range of −15 to 15 ft.
            if (OffsetX is null)
                OffsetX = new NumericalBinding() { Name = ShapeStrings.OffsetX, MinValue = -(w) * 5, MaxValue = (w) * 5, Unit = Unit.Foot, CurrentValue = 0 };
            if (OffsetY is null)
                OffsetY = new NumericalBinding() { Name = ShapeStrings.OffsetY, MinValue = -h * 5, MaxValue = h * 5, Unit = Unit.Foot, CurrentValue = 0 };
            if (OffsetZ is null)
                OffsetZ = new NumericalBinding() { Name = ShapeStrings.OffsetZ, MinValue = -h * 5, MaxValue = (h) * 5, Unit = Unit.Foot, CurrentValue = 0 };
            if (TrimEnd is null)
                TrimEnd = new BooleanBinding() { Active = true };

            InitiateEventsAndBoundaries();

            CreateRenderedBreps();
        }

        /// <summary>
        /// Set up all events for properties with the value changed event
        /// </summary>
        public override void InitiateEventsAndBoundaries()
        {
            // Bindings can be null, for example after the parameterless constructor. Removing each
            // handler before adding it keeps repeated calls from stacking duplicate subscriptions.
            if (Spacing is not null)
            {
                Spacing.PropertyChanged -= Array_PropertyChanged;
                Spacing.PropertyChanged += Array_PropertyChanged;
            }
            if (Height is not null)
            {
                Height.PropertyChanged -= Array_PropertyChanged;
                Height.PropertyChanged += Array_PropertyChanged;
            }
            if (Size is not null)
            {
                Size.PropertyChanged -= Array_PropertyChanged;
                Size.PropertyChanged += Array_PropertyChanged;
            }
            if (OffsetX is not null)
            {
                OffsetX.PropertyChanged -= Array_PropertyChanged;
                OffsetX.PropertyChanged += Array_PropertyChanged;
            }
            if (OffsetY is not null)
            {
                OffsetY.PropertyChanged -= Array_PropertyChanged;
                OffsetY.PropertyChanged += Array_PropertyChanged;
            }
            if (OffsetZ is not null)
            {
                OffsetZ.PropertyChanged -= Array_PropertyChanged;
                OffsetZ.PropertyChanged += Array_PropertyChanged;
            }
            if (TrimEnd is not null)
            {
                TrimEnd.PropertyChanged -= Array_PropertyChanged;
                TrimEnd.PropertyChanged += Array_PropertyChanged;
            }

            Selected.PropertyChanged -= Selected_PropertyChanged;
            Selected.PropertyChanged += Selected_PropertyChanged;

            // Visible feeds two handlers: one rebuilds the preview and the other refreshes the
            // builder's display.
            Visible.PropertyChanged -= Array_PropertyChanged;
            Visible.PropertyChanged += Array_PropertyChanged;

            Visible.PropertyChanged -= Visible_PropertyChanged;
            Visible.PropertyChanged += Visible_PropertyChanged;
        }

        private void Visible_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Welrolor_RailingBuilder.Instance.UpdateDisplay(false);
        }

        /// <summary>
        /// Selected has changed to update the layout
        /// </summary>
        void Selected_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Reacts only when this array becomes selected; deselection is ignored.
            if (Selected.Active)
            {
                if (Welrolor_RailingBuilder.Instance.ActiveRailingPreset is null)
                    return;
                DeactivateBindings(Welrolor_RailingBuilder.Instance.ActiveRailingPreset.Sweeps);
                DeactivateBindings(Welrolor_RailingBuilder.Instance.ActiveRailingPreset.Arrays);

                Welrolor_RailingBuilder.Instance.UpdatePropertyLayout();
                // Select is called only if, after the bindings are deactivated, no array or sweep
                // in the active preset is still selected.
                if (Welrolor_RailingBuilder.Instance.ActiveRailingPreset.Arrays.Cast<ObjectBase>().Where(x => x.Selected.Active).Count() == 0)
                    if (Welrolor_RailingBuilder.Instance.ActiveRailingPreset.Sweeps.Cast<ObjectBase>().Where(x => x.Selected.Active).Count() == 0)
                        Select();

                // Render viewport look
                CreateRenderedBreps();
                InvokePropertyChange("Selected");
            }
        }

        /// <summary>
        /// Properties have changed so update the geometry
        /// </summary>
        private void Array_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only value or on/off changes rebuild geometry; changes to other binding properties
            // such as ranges are ignored.
            if (e.PropertyName == "CurrentValue" || e.PropertyName == "Active")
            {
                CreateRenderedBreps();

                // Boolean bindings such as TrimEnd and Visible rebuild the preview but raise no
                // named change; only numeric bindings forward their Name.
                NumericalBinding numericalBinding = sender as NumericalBinding;
                if (numericalBinding is not null)
                    InvokePropertyChange(numericalBinding.Name);
            }
        }
        #endregion
        #region GeometryCreation
        /// <summary>
        /// Create the Rendered Breps for this profile in this array to show in the 3D ViewportControl
        /// </summary>
        public void CreateRenderedBreps()
        {
            // With no parent or no document, the preview keeps whatever it held before.
            if (ParentRailingPreset == null)
                return;

            if (RhinoDoc.ActiveDoc == null)
                return;

            // The preview path runs from the origin to (len, len, 0), a 45° line in plan whose
            // length is len·√2. Example: 10 ft gives about 14.14 ft.
            Units.ConvertUnit(ParentRailingPreset.SweepCurveLengthInViewportControl, Unit.Foot, Runtime.DocumentUnit.Unit, out var len);
            Vector3d directionVector = new Point3d(len, len, 0.0) - Point3d.Origin;
            LineCurve lineCurve = new LineCurve(new Line(Point3d.Origin, directionVector));
            RenderedBrepsInViewportControl = ExecuteArray(lineCurve);
        }

        /// <summary>
        /// Execute an array
        /// </summary>
        /// <param name="curve">Curve to array along</param>
        /// <returns>A list of breps to preview or create</returns>
        public List<Brep> ExecuteArray(Curve curve)
        {
            List<Brep> breps = new List<Brep>();

            // Binding values are in feet and are converted to document units before any geometry
            // work. The bindings must already exist, as UpdateArrayBreps ensures.
            Units.ConvertUnit(Spacing.CurrentValue, Unit.Foot, Runtime.DocumentUnit.Unit, out var sp);
            Units.ConvertUnit(Height.CurrentValue, Unit.Foot, Runtime.DocumentUnit.Unit, out var h);
            Units.ConvertUnit(Size.CurrentValue, Unit.Foot, Runtime.DocumentUnit.Unit, out var w);
            Units.ConvertUnit(OffsetX.CurrentValue, Unit.Foot, Runtime.DocumentUnit.Unit, out var oX);
            Units.ConvertUnit(OffsetY.CurrentValue, Unit.Foot, Runtime.DocumentUnit.Unit, out var oY);
            Units.ConvertUnit(OffsetZ.CurrentValue, Unit.Foot, Runtime.DocumentUnit.Unit, out var oZ);

            double curveLength = curve.GetLength();

            // Cancel right away when there's no room for at least one tile
            if (curveLength < sp || curveLength == 0 || sp <= 0)
                return new List<Brep>();

            // The X and Z extents of the source breps are the divisors of the scale factors below.
            // An empty ArrayBreps skips the loop and returns an empty list.
            BoundingBox arrayObjectBounds = Geometry.GetBoundingBoxUnion(ArrayBreps);

            // The offsets are subtracted here, so the source geometry sits at +offset from this
            // plane's origin. After mapping, it lands oX along the tangent, oY to the side and oZ
            // upward from each division point.
            Point3d pt = new Point3d(_basePoint.X - oX, _basePoint.Y - oY, _basePoint.Z - oZ);
            Plane plane = new Plane(pt, Vector3d.XAxis, Vector3d.YAxis);
            // X and Y share the factor w / X-extent, keeping the plan shape uniform, while Z uses
            // h / Z-extent. Example: a 2 in extent with w = 4 in scales X and Y by 2. Because
            // scaling is centred on the offset point, the offset distances are multiplied by these
            // factors too.
            Transform trans = Transform.Scale(plane,
                w / Math.Abs(arrayObjectBounds.Max.X - arrayObjectBounds.Min.X),
                w / Math.Abs(arrayObjectBounds.Max.X - arrayObjectBounds.Min.X),
                h / Math.Abs(arrayObjectBounds.Max.Z - arrayObjectBounds.Min.Z));

            foreach (Brep brep in ArrayBreps)
            {
                // Brep proxy
                var proxy = brep.Duplicate();
                // Converts the copy to a form that can take the non-uniform scale.
                proxy.MakeDeformable();
                proxy.Transform(trans);

                // Sets the caller's curve domain to 0 to 1, so the parameters from DivideByLength
                // match those read by TangentAt and PointAt below.
                curve.Domain = new Interval(0.0, 1.0);

                // Gives curve parameters spaced sp apart by arc length.
                var divisions = curve.DivideByLength(sp, false).ToList();

                // Trimming drops the first and last division points, so a single point leaves
                // no divisions.
                if (TrimEnd.Active)
                {
                    divisions.RemoveAt(0);
                    if (divisions.Count > 0)
                        divisions.RemoveAt(divisions.Count - 1);
                }

                List<Plane> tilePlanes = new List<Plane>();

                foreach (var par in divisions)
                {
                    // The tangent is flattened to XY so tiles stay upright on a sloped curve. The
                    // side vector is the plan tangent turned 90° counter-clockwise. Example:
                    // tangent (1, 0, 0.5) gives X axis (1, 0, 0), side (0, 1, 0) and normal Z.
                    var tangentVector = curve.TangentAt(par);
                    var tangentNormalized = new Vector3d(tangentVector.X, tangentVector.Y, 0);
                    var sideVector = Vector3d.CrossProduct(tangentNormalized, Vector3d.ZAxis) * -1;
                    tilePlanes.Add(new Plane(curve.PointAt(par), tangentNormalized, sideVector));
                }

                foreach (var plane2 in tilePlanes)
                {
                    var newBrep = proxy.Duplicate() as Brep;
                    // Maps the scaling plane onto each tile plane, carrying the geometry's
                    // position relative to the offset base point to every division point.
                    Transform xformBrepTile = Transform.PlaneToPlane(plane, plane2);
                    newBrep.Transform(xformBrepTile);
                    breps.Add(newBrep);
                }
            }

            // Holds one copy per source brep per division, grouped source brep by source brep.
            return breps;
        }
        #endregion
    }
}
