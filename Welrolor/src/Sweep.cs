using System;
using System.Collections.Generic;
using System.Linq;

using Rhino;
using Rhino.Geometry;

using Newtonsoft.Json;

using UI;

namespace Welrolor
{
    public class Sweep : ObjectBase
    {
        // New Convention about Profile Curves
        // - All profile curves must start at 0,0 and top middle of the profile
        // - Profile curves will be positive WRT our railing objects base plane
        // - With this in mind, all sweeps will offset following the base plane 

        /// <summary>
        /// Constructor
        /// </summary>
        public Sweep()
        { }

        /// <summary>
        /// Duplication
        /// </summary>
        public Sweep(Sweep parent)
        {
            // Each copy gets its own curve, bindings and preview breps, so edits do not leak back
            // into the parent.
            Name = parent.Name;
            ProfileCurve = parent.ProfileCurve.DuplicateCurve();
            BasePoint = new Point3d(parent.BasePoint);
            Visible = new BooleanBinding(parent.Visible);
            OffsetX = new NumericalBinding(parent.OffsetX);
            OffsetY = new NumericalBinding(parent.OffsetY);
            Width = new NumericalBinding(parent.Width);
            Height = new NumericalBinding(parent.Height);
            RenderedBrepsInViewportControl = parent.RenderedBrepsInViewportControl?.Select(brep => (Brep)brep?.Duplicate()).ToList(); ;
            // Subscriptions are not copied with the bindings, so they are attached afresh for this
            // instance.
            InitiateEventsAndBoundaries();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Sweep(Curve profileCurve, Point3d basePoint)
        {
            // Bindings are sized from the profile's bounds, so a new sweep starts at the profile's
            // own width and height.
            UpdateProfileCurve(profileCurve, basePoint);
        }

        public override void Deserialize()
        {

        }

        #region Data
        /// <summary>
        /// Profile curve to sweep
        /// </summary>
        public Curve ProfileCurve { get; set; }

        /// <summary>
        /// Base Point
        /// </summary>
        public Point3d BasePoint { get; set; }
        /// <summary>
        /// Y value offset to absolute
        /// </summary>
        public NumericalBinding OffsetX { get; set; }
        /// <summary>
        /// Z value offset to absolute
        /// </summary>
        public NumericalBinding OffsetY { get; set; }
        /// <summary>
        /// Width
        /// </summary>
        public NumericalBinding Width { get; set; }
        /// <summary>
        /// Height
        /// </summary>
        public NumericalBinding Height { get; set; }

        /// <summary>
        /// Geometry to render in the viewport control
        /// </summary>
        public List<Brep> RenderedBrepsInViewportControl { get; set; }

        /// <summary>
        /// Boolean determining whether or not to show this profile
        /// </summary>
        public BooleanBinding Visible { get; set; } = new BooleanBinding() { Active = true };

        /// <summary>
        /// Parent
        /// </summary>
        [JsonIgnore]
        public RailingPreset ParentRailingPreset;
        #endregion

        #region Setup
        /// <summary>
        /// Set up the sweep's porperties
        /// </summary>
        /// <param name="profileCurve">Profile curve to sweep</param>
        /// <param name="basePoint">Base point to sweep from</param>
        public void UpdateProfileCurve(Curve profileCurve, Point3d basePoint)
        {
            ProfileCurve = profileCurve;
            BasePoint = basePoint;

            // A disposed curve leaves the bindings unset, and the later rebuild returns early
            // because of the same check.
            if (ProfileCurve.Disposed)
                return;

            BoundingBox bounds = ProfileCurve.DuplicateCurve().GetBoundingBox(true);

            // Width uses X and Height uses Y because profiles are drawn flat in the XY plane.
            double width = Math.Abs(bounds.Max.X - bounds.Min.X);
            double height = Math.Abs(bounds.Max.Y - bounds.Min.Y);

            // Values are stored in feet and converted back at execution, e.g. a 6 inch wide
            // profile becomes 0.5 ft.
            Units.ConvertUnit(width, ShapeUIHelpers.GetDocumentUnit(), Unit.Foot, out double w);
            Units.ConvertUnit(height, ShapeUIHelpers.GetDocumentUnit(), Unit.Foot, out double h);

            // Width and Height are always rebuilt from the new profile, with a range of zero to
            // twice the measured size.
            Width = new NumericalBinding() { Name = ShapeStrings.Width, MinValue = 0, MinAllowedValue = 0, MaxValue = (w * 2), Unit = Unit.Foot, CurrentValue = w };
            Height = new NumericalBinding() { Name = ShapeStrings.Height, MinValue = 0, MinAllowedValue = 0, MaxValue = (h * 2), Unit = Unit.Foot, CurrentValue = h };
            // Offsets are created only when missing, so user offsets survive a profile change.
            if (OffsetX is null)
                OffsetX = new NumericalBinding() { Name = ShapeStrings.OffsetX, MinValue = -(w) * 5, MaxValue = (w) * 5, Unit = Unit.Foot, CurrentValue = 0 };
            if (OffsetY is null)
                OffsetY = new NumericalBinding() { Name = ShapeStrings.OffsetY, MinValue = -h * 5, MaxValue = 2, Unit = Unit.Foot, CurrentValue = 0 };

            InitiateEventsAndBoundaries();

            CreateRenderedBreps();
        }

        /// <summary>
        /// Set up all events for properties with the value changed event
        /// </summary>
        public override void InitiateEventsAndBoundaries()
        {
            // No null checks here, so every binding must exist before this runs; handlers are
            // removed first to avoid double subscription.
            Width.PropertyChanged -= Sweep_PropertyChanged;
            Width.PropertyChanged += Sweep_PropertyChanged;

            Height.PropertyChanged -= Sweep_PropertyChanged;
            Height.PropertyChanged += Sweep_PropertyChanged;

            OffsetX.PropertyChanged -= Sweep_PropertyChanged;
            OffsetX.PropertyChanged += Sweep_PropertyChanged;

            OffsetY.PropertyChanged -= Sweep_PropertyChanged;
            OffsetY.PropertyChanged += Sweep_PropertyChanged;

            Visible.PropertyChanged -= Sweep_PropertyChanged;
            Visible.PropertyChanged += Sweep_PropertyChanged;

            Visible.PropertyChanged -= Visible_PropertyChanged;
            Visible.PropertyChanged += Visible_PropertyChanged;

            Selected.PropertyChanged -= Selected_PropertyChanged;
            Selected.PropertyChanged += Selected_PropertyChanged;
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
            // Only becoming selected triggers work; the rest mirrors the array handler so both
            // kinds stay mutually exclusive.
            if (Selected.Active)
            {
                if (Welrolor_RailingBuilder.Instance.ActiveRailingPreset is null)
                    return;
                DeactivateBindings(Welrolor_RailingBuilder.Instance.ActiveRailingPreset.Sweeps);
                DeactivateBindings(Welrolor_RailingBuilder.Instance.ActiveRailingPreset.Arrays);

                Welrolor_RailingBuilder.Instance.UpdatePropertyLayout();
                if (Welrolor_RailingBuilder.Instance.ActiveRailingPreset.Arrays.Cast<ObjectBase>().Where(x => x.Selected.Active).Count() == 0)
                    if (Welrolor_RailingBuilder.Instance.ActiveRailingPreset.Sweeps.Cast<ObjectBase>().Where(x => x.Selected.Active).Count() == 0)
                        Select();

                // Render viewport look
                CreateRenderedBreps();
                InvokePropertyChange("Selected");
            }
        }

        /// <summary>
        /// Properties have changed so update the geomtry
        /// </summary>
        private void Sweep_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentValue" || e.PropertyName == "Active")
            {
                CreateRenderedBreps();

                // Every change is reported under one name, unlike arrays which report the
                // binding's own name.
                InvokePropertyChange("Sweep");
            }
        }
        #endregion

        #region GeometryCreation
        /// <summary>
        /// Create the Rendered Breps for this profile in this array to show in the 3D ViewportControl
        /// </summary>
        public void CreateRenderedBreps()
        {
            if (ProfileCurve == null)
                return;

            if (ProfileCurve.Disposed)
                return;

            if (ParentRailingPreset == null)
                return;

            if (RhinoDoc.ActiveDoc == null)
                return;

            // The preview rail is the same diagonal XY line the arrays use, so sweeps and arrays
            // align in the preview.
            Units.ConvertUnit(ParentRailingPreset.SweepCurveLengthInViewportControl, Unit.Foot, ShapeUIHelpers.GetDocumentUnit(), out var len);
            Vector3d directionVector = new Point3d(len, len, 0.0) - Point3d.Origin;
            LineCurve lineCurve = new LineCurve(new Line(Point3d.Origin, directionVector));
            RenderedBrepsInViewportControl = ExecuteSweep(lineCurve);
        }

        /// <summary>
        /// Execute the sweep
        /// </summary>
        public List<Brep> ExecuteSweep(Curve guidingCurve)
        {
            List<Brep> breps = new List<Brep>();

            if (guidingCurve == null || ProfileCurve == null)
                return breps;

            // The guiding curve is duplicated because the offset below moves it, and the caller's
            // curve must stay unchanged.
            Curve intermediaryCurve = guidingCurve.DuplicateCurve();

            NurbsCurve pc = ProfileCurve.ToNurbsCurve();

            BoundingBox bounds = pc.GetBoundingBox(true);

            Plane basePlane = new Plane(BasePoint, Vector3d.XAxis, Vector3d.YAxis);

            Units.ConvertUnit(Width.CurrentValue, Unit.Foot, ShapeUIHelpers.GetDocumentUnit(), out var w);
            Units.ConvertUnit(Height.CurrentValue, Unit.Foot, ShapeUIHelpers.GetDocumentUnit(), out var h);
            Units.ConvertUnit(OffsetX.CurrentValue, Unit.Foot, ShapeUIHelpers.GetDocumentUnit(), out var ofX);
            Units.ConvertUnit(OffsetY.CurrentValue, Unit.Foot, ShapeUIHelpers.GetDocumentUnit(), out var ofY);

            // Scales about the base point so the profile keeps its anchor; Z stays 1 since the
            // profile is flat. A zero-width profile gives an infinite factor.
            Transform transformScale = Transform.Scale(basePlane, w / Math.Abs(bounds.Max.X - bounds.Min.X), h / Math.Abs(bounds.Max.Y - bounds.Min.Y), 1);
            NurbsCurve pcNurbs = pc.ToNurbsCurve();
            pcNurbs.MakeDeformable();
            pcNurbs.Transform(transformScale);

            Plane adjustedPlane = basePlane.Clone();
            adjustedPlane.Origin = BasePoint;

            // OffsetY lifts the rail vertically in world Z; OffsetX is applied to the profile below.
            Transform transformOffset = Transform.Translation(
                0,
                0.0,
                ofY);
            intermediaryCurve.Transform(transformOffset);

            Vector3d pastTangent = Vector3d.Unset;

            // OffsetX moves the profile along the base plane X axis, which orientation maps
            // across the rail.
            pcNurbs.Transform(Transform.Translation(ofX, 0.0, 0.0));
            {
                // Both ends share pastTangent, so the end section can flip to match the start or
                // be dropped.
                Curve start = OrientCurveToPerpendicularPlaneOfRail(ref pastTangent, pcNurbs, intermediaryCurve, adjustedPlane, intermediaryCurve.Domain.Min);
                Curve end = OrientCurveToPerpendicularPlaneOfRail(ref pastTangent, pcNurbs, intermediaryCurve, adjustedPlane, intermediaryCurve.Domain.Max);
                breps.Add(CreateSingleSweep(new List<Curve>() { start, end }, intermediaryCurve, true));
            }

            return breps;
        }

        /// <summary>
        /// Orient the profile to a perpendicular plane relative to the rail's tangent
        /// </summary>
        private Curve OrientCurveToPerpendicularPlaneOfRail(ref Vector3d previousTangentForCheck, Curve startingSection, Curve railCurve, Plane baseplane, double current_t)
        {
            Curve sectionCurve = startingSection.DuplicateCurve();

            // We check for direction of the derivative and normalize it as flowwing Z
            Vector3d derivativeVec = railCurve.TangentAt(current_t);
            // The tangent is reversed so the profile faces back along the rail.
            derivativeVec *= -1.0;

            if (previousTangentForCheck != Vector3d.Unset)
            {
                // A dot product between -0.5 and 0.2 against the previous tangent is treated as
                // too sharp a turn and yields no section.
                if (derivativeVec * previousTangentForCheck < 0.2
                    && derivativeVec * previousTangentForCheck > -0.5)
                {
                    previousTangentForCheck = derivativeVec;
                    return null;
                }

                // A strongly opposed tangent is flipped back so consecutive sections face the same
                // way.
                if (derivativeVec * previousTangentForCheck < -0.5)
                    derivativeVec *= -1.0;
            }

            previousTangentForCheck = derivativeVec;

            // The profile plane stands vertical with its X axis horizontal and across the rail; a
            // vertical rail tangent would give a zero vector.
            Vector3d yVector = Vector3d.CrossProduct(Vector3d.ZAxis, derivativeVec);
            Plane railsPlane = new Plane(railCurve.PointAt(current_t), yVector, Vector3d.ZAxis);


            // Orienting
            Transform orient = Transform.PlaneToPlane(baseplane, railsPlane);
            sectionCurve.Transform(orient);

            return sectionCurve;
        }

        /// <summary>
        /// Create sweep
        /// </summary>
        /// <param name="sectionCrvs">New profile curves for the sweep</param>
        /// <param name="railCrv">Rail curve</param>
        /// <param name="cap">True to cap planar holes of an open result</param>
        /// <returns>A brep resulting from the sweep</returns>
        private Brep CreateSingleSweep(List<Curve> sectionCrvs, Curve railCrv, bool cap)
        {
            // Only the first result is used; null or empty output returns null rather than
            // throwing.
            var breps = Brep.CreateFromSweepSegmented(railCrv, sectionCrvs, Point3d.Unset, Point3d.Unset, SweepFrame.Freeform, Vector3d.Unset, true, SweepBlend.Local, SweepMiter.Untrimmed, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, SweepRebuild.None, 0, 0.0);
            if (breps == null || breps.Length == 0)
                return null;
            var brep = breps[0];
            if (!brep.IsSolid && cap)
            {
                // Capping may fail and return null, in which case the open brep is kept.
                brep = brep.CapPlanarHoles(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance) ?? brep;
                // An inward-facing solid is flipped so its normals point outward.
                if (brep.SolidOrientation == BrepSolidOrientation.Inward)
                    brep.Flip();
            }
            return brep;
        }
        #endregion
    }
}
